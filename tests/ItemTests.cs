/*
 * Checks what the started plug-in leaves in the shared game state: English texts for its tokens,
 * the NeckSkin item and its drop from Neck, the two raincoat pieces with their workbench recipes
 * and set effects, vanilla prefabs left as loaded, and icons decoded as a 128 by 128 image. Each
 * test reaches the state through Started, whose static constructor loads the vanilla content,
 * starts the plug-in and raises the vanilla-prefabs event once per process. All tests therefore
 * share one ObjectDB and one PrefabManager, and none may change them in a way that another relies
 * on.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace RaincoatMod.Tests
{
    public class ItemTests
    {
        [Fact]
        public void TranslationsAreLoadedAtStart()
        {
            // Touching Started first makes sure the plug-in has loaded its translations before
            // TryTranslate runs.
            Started.Prefab("NeckSkin");
            string[] tokens = { "item_neckskin", "item_neckskin_desc", "item_raincoat_body", "item_raincoat_body_desc", "item_raincoat_hood",
                "item_raincoat_hood_desc", "item_set_raincoat", "se_raincoat_name", "se_raincoat_tooltip" };
            // TryTranslate gives the $token back unchanged when English has no text for it, so
            // inequality proves each token was translated.
            Assert.All(tokens, token => Assert.NotEqual("$" + token, LocalizationManager.Instance.TryTranslate("$" + token)));
            Assert.Equal("Neck Skin", LocalizationManager.Instance.TryTranslate("$item_neckskin"));
        }

        [Fact]
        public void NeckSkinIsMadeAndDropsFromNeck()
        {
            GameObject neckSkin = Started.Prefab("NeckSkin");
            Assert.Equal("$item_neckskin", Started.Shared("NeckSkin").m_name);
            Assert.Contains(neckSkin, ObjectDB.instance.m_items);
            // Without requirements, AddItem returns before it makes a recipe.
            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.m_item.name == "NeckSkin");

            CharacterDrop.Drop drop = Started.Prefab("Neck").GetComponent<CharacterDrop>().m_drops.Single(d => d.m_prefab == neckSkin);
            // Only the maximum of 3 differs from the Drop defaults of 1, 1, 1f, false and true.
            Assert.Equal((1, 3, 1f, false, true), (drop.m_amountMin, drop.m_amountMax, drop.m_chance, drop.m_onePerPlayer, drop.m_levelMultiplier));
        }

        [Fact]
        public void BodyAndHoodAreMadeWithRecipesAndSetEffect()
        {
            foreach ((string name, int amount, int perLevel) in new[] { ("RaincoatBody", 5, 2), ("RaincoatHood", 3, 1) })
            {
                ItemDrop.ItemData.SharedData shared = Started.Shared(name);
                // Substring(8) drops "Raincoat", so RaincoatBody is expected as
                // $item_raincoat_body.
                Assert.Equal($"$item_raincoat_{name.Substring(8).ToLowerInvariant()}", shared.m_name);
                Assert.Equal(("$item_set_raincoat", 2), (shared.m_setName, shared.m_setSize));
                Assert.Equal(("SE_RainResistant", "$se_raincoat_name"), (shared.m_setStatusEffect.name, shared.m_setStatusEffect.m_name));

                // FindObjectsOfTypeAll searches every Object ever made, so Single also proves that
                // no second recipe for this item exists, not even one left out of ObjectDB.
                Recipe recipe = Resources.FindObjectsOfTypeAll<Recipe>().Single(r => r.m_item == Started.Prefab(name).GetComponent<ItemDrop>());
                Assert.Contains(recipe, ObjectDB.instance.m_recipes);
                // An amount of 1 is ItemConfig's default.
                Assert.Equal(("piece_workbench", 2, 1), (recipe.m_craftingStation, recipe.m_minStationLevel, recipe.m_amount));
                // A non-null m_resItem name shows that each requirement's item name was resolved
                // through GetPrefab, in config order.
                Assert.Equal(new[] { $"NeckSkin {amount} {perLevel} True", $"LeatherScraps {amount} {perLevel} True", $"TrollHide {amount} {perLevel} True" },
                    recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} {r.m_amountPerLevel} {r.m_recover}"));
            }
            // The two pieces each hold their own set effect instance.
            Assert.NotSame(Started.Shared("RaincoatBody").m_setStatusEffect, Started.Shared("RaincoatHood").m_setStatusEffect);
        }

        [Fact]
        public void VanillaPrefabsKeepTheirColourAndNames()
        {
            foreach ((string name, string source, Color tint) in new[] { ("NeckSkin", "LeatherScraps", new Color(0.30f, 0.75f, 0.30f, 1f)),
                ("RaincoatBody", "CapeTrollHide", new Color(0.6f, 1.15f, 0.5f, 1f)), ("RaincoatHood", "HelmetTrollLeather", new Color(0.6f, 1.15f, 0.5f, 1f)) })
            {
                // Color multiplication is per channel and unclamped, so green may go above 1. For
                // example, CapeTrollHide's (0.35, 0.50, 0.72, 1) times (0.6, 1.15, 0.5, 1) gives
                // (0.21, 0.575, 0.36, 1).
                Assert.Equal(Colour(source) * tint, Colour(name));
                // A cloned ItemDrop copies its shared data, so the clone's name and set fields
                // must not reach the source.
                Assert.Equal("$item_" + source.ToLowerInvariant(), Started.Shared(source).m_name);
                Assert.Null(Started.Shared(source).m_setStatusEffect);
            }
        }

        [Fact]
        public void RaisingTheEventAgainAddsNothingTwice()
        {
            GameObject neckSkin = Started.Prefab("NeckSkin");
            int items = ObjectDB.instance.m_items.Count;
            // A second event must not add the item or its drop again.
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            Assert.Single(Started.Prefab("Neck").GetComponent<CharacterDrop>().m_drops, d => d.m_prefab == neckSkin);
            Assert.Equal(items, ObjectDB.instance.m_items.Count);
        }

        [Fact]
        public void EveryIconFrameIsTheEmbeddedPng()
        {
            foreach (string name in new[] { "NeckSkin", "RaincoatBody", "RaincoatHood" })
            {
                Sprite[] icons = Started.Shared(name).m_icons;
                Assert.All(icons, icon => Assert.Same(icons[0], icon));
                // The pivot of 64 is 0.5 times the 128-pixel rect, since Sprite.Create turns a
                // normalized pivot into pixels.
                Assert.Equal((128, 128, 64f, 64f, 100f), (icons[0].texture.width, icons[0].texture.height, icons[0].pivot.x, icons[0].pivot.y, icons[0].pixelsPerUnit));
            }
            // This matches the two icon frames CapeTrollHide is loaded with.
            Assert.Equal(2, Started.Shared("RaincoatBody").m_icons.Length);
            Assert.Equal(128, Started.Shared("RaincoatBody").m_setStatusEffect.m_icon.texture.width);
        }

        private static Color Colour(string name) => Started.Prefab(name).GetComponentInChildren<Renderer>(true).materials[0].color;
    }
}
