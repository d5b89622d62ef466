// The host's part, which the game, BepInEx and Jotunn play in the real game: load the vanilla
// content, load the plug-in, raise Jotunn's vanilla-prefabs event, print what the plug-in made, then
// let rain and water fall on three players.
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

// VanillaContent.Load has to run first: it makes new ZNetScene and ObjectDB instances holding the
// vanilla items, the Neck creature and Wet. PrefabManager.GetPrefab falls back to
// ZNetScene.instance for any name it did not clone itself.
VanillaContent.Load();
// In the Unity stub, AddComponent calls the plug-in's Awake straight away, so the plug-in is
// started before the event on the next line is raised.
new GameObject("BepInEx_Manager").AddComponent<RaincoatMod.RaincoatMod>();
// Runs every handler the plug-in subscribed. With no subscribers, the null-conditional invoke does
// nothing.
PrefabManager.InvokeOnVanillaPrefabsAvailable();

LocalizationManager localization = LocalizationManager.Instance;
foreach ((string name, string source) in new[] { ("NeckSkin", "LeatherScraps"), ("RaincoatBody", "CapeTrollHide"), ("RaincoatHood", "HelmetTrollLeather") })
{
    // GetPrefab looks in the clones that PrefabManager made before it looks in ZNetScene. A name
    // found in neither gives null, and this line then throws.
    ItemDrop.ItemData.SharedData shared = PrefabManager.Instance.GetPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
    Console.WriteLine($"{name}: {localization.TryTranslate(shared.m_name)} - {localization.TryTranslate(shared.m_description)}");
    // The source's colour is printed next to the clone's. Cloning a Renderer instantiates its
    // materials, so a tint on the clone leaves the source as loaded.
    Console.WriteLine($"  colour {Colour(source)} -> {Colour(name)}; icon {shared.m_icons[0].texture.width}x{shared.m_icons[0].texture.height}, {shared.m_icons.Length} frame(s)");
    // None of the vanilla items is given a set effect, so only items the plug-in gave one print
    // this line.
    if (shared.m_setStatusEffect != null)
        Console.WriteLine($"  set {localization.TryTranslate(shared.m_setName)} of {shared.m_setSize}, effect {shared.m_setStatusEffect.name} ({localization.TryTranslate(shared.m_setStatusEffect.m_name)})");
}

// VanillaContent.Load adds no recipes, so each one listed here came from ItemManager.AddItem.
foreach (Recipe recipe in ObjectDB.instance.m_recipes)
    Console.WriteLine($"Recipe {recipe.m_item.name}: {recipe.m_craftingStation} level {recipe.m_minStationLevel}, " +
        string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name} (+{r.m_amountPerLevel} a level)")));
// Neck is loaded with a single NeckTail drop. Any other drop listed was added by the plug-in.
foreach (CharacterDrop.Drop drop in PrefabManager.Instance.GetPrefab("Neck").GetComponent<CharacterDrop>().m_drops)
    Console.WriteLine($"Neck drops {drop.m_prefab.name} x{drop.m_amountMin}-{drop.m_amountMax}, chance {drop.m_chance}, by level {drop.m_levelMultiplier}");

Rain("Player wearing the raincoat", wearing: true, swimming: false);
Rain("Player without the raincoat", wearing: false, swimming: false);
Rain("Player wearing the raincoat and swimming", wearing: true, swimming: true);

// Throws if the prefab has no Renderer or its materials array is empty.
static Color Colour(string prefab) => PrefabManager.Instance.GetPrefab(prefab).GetComponentInChildren<Renderer>(true).materials[0].color;

// Wearing both pieces, the game adds their set effect; rain then adds Wet.
static void Rain(string who, bool wearing, bool swimming)
{
    Character player = new GameObject("Player").AddComponent<Character>();
    // Read through IsSwimming. The third call expects Wet to get through the set because the
    // player swims.
    player.m_swimming = swimming;
    SEMan seman = player.GetSEMan();
    // The body's set effect alone stands in for the whole set here.
    if (wearing) seman.AddStatusEffect(PrefabManager.Instance.GetPrefab("RaincoatBody").GetComponent<ItemDrop>().m_itemData.m_shared.m_setStatusEffect);
    // WetTests expects dry for the first call and wet for the other two.
    seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
    Console.WriteLine($"{who} in the rain: {(seman.HaveStatusEffect(SEMan.s_statusEffectWet) ? "wet" : "dry")}");
}
