/*
 * Adds a green two-piece armor set and its crafting material through Jotunn, and uses a Harmony
 * prefix to keep the Wet status effect off a player who has the set bonus. Awake loads
 * translations, applies the patches and waits for Jotunn's vanilla-prefabs event. That one-time
 * callback builds a single StatusEffect template, clones and tints vanilla prefabs into the new
 * items, and adds the material to a creature's drop table. The set bonus has no logic of its own:
 * WetBlockPatch intercepts every SEMan.AddStatusEffect overload and, through RaincoatSEUtil,
 * refuses Wet while an effect whose name begins with SE_RainResistant is active and the character
 * is not swimming. The effect's name string is therefore the only link between the items and the
 * patch.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RaincoatMod
{
    /// <summary>
    /// BepInEx plugin entry point. The BepInDependency on Jotunn's GUID makes BepInEx load Jotunn
    /// first, so PrefabManager, ItemManager and LocalizationManager exist when Awake runs.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class RaincoatMod : BaseUnityPlugin
    {
        public const string PluginGUID = "yourname.valheim.raincoat";
        public const string PluginName = "Raincoat";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Used as the Unity object name of the template and of every per-item copy.
        /// RaincoatSEUtil.HasRaincoatEffect matches a separate literal with the same text, so both
        /// must change together or rain protection silently stops.
        /// </summary>
        private const string StatusEffectName = "SE_RainResistant";

        /// <summary>
        /// These are manifest names, not file names. Each must equal the resource's LogicalName in
        /// the assembly, or GetManifestResourceStream returns null and the loaders fall back: no
        /// translations, or the vanilla icon.
        /// </summary>
        private const string TranslationResourceName = "RaincoatMod.English.json";
        private const string NeckSkinIconResourceName = "RaincoatMod.NeckSkin.png";
        private const string NeckTailIconResourceName = "RaincoatMod.NeckTail.png";
        private const string BodyIconResourceName = "RaincoatMod.RaincoatBody.png";
        private const string HoodIconResourceName = "RaincoatMod.RaincoatHood.png";

        // Multiplier applied to the vanilla armor's colors to produce
        // a green tint. The G channel is boosted above 1 to compensate for
        // white/dark base colors losing their green component when multiplied;
        // brighter base colors will come out visibly greener than darker
        // ones - unavoidable with a plain color multiply.
        private static readonly Color TintMultiplier = new Color(0.6f, 1.15f, 0.5f, 1f);
        // Shifts the neck skin's base color toward green the same way
        // TintMultiplier does.
        private static readonly Color NeckSkinTintMultiplier = new Color(0.30f, 0.75f, 0.30f, 1f);
        // Same green shift, for the neck tail.
        private static readonly Color NeckTailTintMultiplier = new Color(0.30f, 0.75f, 0.30f, 1f);

        // The shared StatusEffect template; each Raincoat piece gets its own
        // copy as its set-bonus effect.
        private static StatusEffect RaincoatStatusEffect;

        // Translations are registered first, before the prefabs that use
        // the $item_* keys are created.
        private void Awake()
        {
            AddLocalizations();

            // Register the callback that creates our prefabs, statuseffect
            // and recipes once Jotunn has the vanilla prefabs ready.
            PrefabManager.OnVanillaPrefabsAvailable += CreateRaincoatSet;

            // Harmony patches: Wet blocking while the set is worn
            try
            {
                // Scans this assembly for [HarmonyPatch] classes, which applies WetBlockPatch,
                // using the plugin GUID as the Harmony id. Any exception during patching,
                // including one from WetBlockPatch.TargetMethods, lands in the catch below.
                new Harmony(PluginGUID).PatchAll(Assembly.GetExecutingAssembly());
            }
            catch (Exception e)
            {
                // Only the patch is lost. The event subscription above still creates the items, so
                // the set can be crafted and worn but gives no rain protection.
                Jotunn.Logger.LogError("[Raincoat] Could not apply Harmony patches - rain will still make you wet: " + e);
            }
        }

        /// <summary>
        /// Loads the English translations from the embedded resource
        /// RaincoatMod.English.json, so they ship inside the single DLL.
        /// </summary>
        private void AddLocalizations()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            try
            {
                // GetManifestResourceStream returns null rather than throwing when no resource has
                // exactly this name, hence the explicit check below.
                using (Stream stream = asm.GetManifestResourceStream(TranslationResourceName))
                {
                    if (stream == null)
                    {
                        // Log the actual manifest so a typo/mismatch is obvious.
                        string names = string.Join(", ", asm.GetManifestResourceNames());
                        Jotunn.Logger.LogError(
                            "[Raincoat] Embedded resource 'RaincoatMod.English.json' not found. " +
                            "Resources actually in this DLL: [" + names + "]. " +
                            "Make sure English.json has an <EmbeddedResource> entry in the .csproj with LogicalName 'RaincoatMod.English.json'.");
                        return;
                    }
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string json = reader.ReadToEnd();
                        // Registers the JSON text under the "English" language; the $-prefixed
                        // keys set on the items, the set and the status effect are resolved
                        // through this localization.
                        LocalizationManager.Instance.GetLocalization().AddJsonFile("English", json);
                        Jotunn.Logger.LogInfo("[Raincoat] Loaded translations from embedded resource.");
                    }
                }
            }
            catch (Exception e)
            {
                // Covers both a read failure and a parse failure. The mod carries on, and the
                // items are still created, only without these translations.
                Jotunn.Logger.LogError($"[Raincoat] Failed to load/parse embedded translation JSON: {e}");
            }
        }

        /// <summary>
        /// Writes the mesh of a Valheim prefab to a stand-alone .obj
        /// file (positions/normals/UVs/triangles), so it can be opened in
        /// an external 3D tool to inspect its topology.
        /// </summary>
        private static void ExportMeshToObj(string prefabName, string outputPath)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Jotunn.Logger.LogError($"[Raincoat][MeshExport] Could not find prefab '{prefabName}'.");
                return;
            }

            // Prefer a skinned mesh (worn cape/armor is usually
            // SkinnedMeshRenderer), fall back to a plain MeshFilter.
            SkinnedMeshRenderer smr = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            if (mesh == null)
            {
                MeshFilter mf = prefab.GetComponentInChildren<MeshFilter>(true);
                mesh = mf != null ? mf.sharedMesh : null;
            }
            if (mesh == null)
            {
                Jotunn.Logger.LogError($"[Raincoat][MeshExport] No mesh found on '{prefabName}' or its children.");
                return;
            }

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"# Exported from Valheim prefab '{prefabName}' by RaincoatMod");
                sb.AppendLine($"o {prefabName}");

                // Negate X to convert from Unity's left-handed coordinate
                // system to OBJ's right-handed one.
                Vector3[] vertices = mesh.vertices;
                foreach (Vector3 v in vertices)
                    sb.AppendLine($"v {-v.x} {v.y} {v.z}");

                Vector3[] normals = mesh.normals;
                foreach (Vector3 n in normals)
                    sb.AppendLine($"vn {-n.x} {n.y} {n.z}");

                Vector2[] uvs = mesh.uv;
                foreach (Vector2 uv in uvs)
                    sb.AppendLine($"vt {uv.x} {uv.y}");

                // OBJ indices are 1-based and global (all groups share one index space).
                // Only emit UV/normal indices if the arrays are actually the same
                // length as vertices - some meshes legitimately have none.
                bool hasNormals = normals != null && normals.Length == vertices.Length;
                bool hasUVs = uvs != null && uvs.Length == vertices.Length;

                string FaceVertex(int idx)
                {
                    if (hasUVs && hasNormals) return $"{idx}/{idx}/{idx}";
                    if (hasUVs) return $"{idx}/{idx}";
                    if (hasNormals) return $"{idx}//{idx}";
                    return $"{idx}";
                }

                int[] tris = mesh.triangles;
                // Negating X flips handedness, so swap the last two indices
                // of each face to keep the winding consistent.
                for (int i = 0; i < tris.Length; i += 3)
                {
                    int a = tris[i] + 1, b = tris[i + 1] + 1, c = tris[i + 2] + 1;
                    sb.AppendLine($"f {FaceVertex(a)} {FaceVertex(c)} {FaceVertex(b)}");
                }

                File.WriteAllText(outputPath, sb.ToString());
                Jotunn.Logger.LogInfo($"[Raincoat][MeshExport] Wrote '{prefabName}' ({vertices.Length} verts, {tris.Length / 3} tris) to: {outputPath}");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"[Raincoat][MeshExport] Failed to export '{prefabName}': {e}");
            }
        }

        /// <summary>
        /// Creates the shared status effect, the Neck Skin material and its
        /// drop, then clones and tints the vanilla pieces used for the
        /// raincoat body and hood, registering each as a new custom item.
        /// </summary>
        private void CreateRaincoatSet()
        {
            // Create the status effect first so it's available to assign
            // to each item as it's cloned/registered below.
            try
            {
                // Runs in its own try block. If it fails, RaincoatStatusEffect stays null and
                // CloneArmorPiece still registers both pieces, just with a warning and no set
                // effect.
                CreateStatusEffect();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"[Raincoat] CreateStatusEffect failed: {e}");
            }

            // Neck Skin intermediate must exist before the Raincoat recipes
            // that require it are registered below.
            try
            {
                // AddNeckDropTableEntry looks the material up by the prefab name "NeckSkin", so it
                // must run after the clone is made. The shared try skips the drop when item
                // creation throws.
                CreateNeckSkinItem();
                AddNeckDropTableEntry();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"[Raincoat] Failed to set up Neck Skin: {e}");
            }

            // Raincoat body is a recolored version of the vanilla
            // CapeTrollHide prefab.
            try
            {
                // Body recipe: 5 NeckSkin, 5 LeatherScraps and 5 TrollHide at a level 2 workbench,
                // with 2 of each as the per-level upgrade amount.
                CloneArmorPiece(
                    sourcePrefabName: "CapeTrollHide",
                    newPrefabName: "RaincoatBody",
                    displayName: "$item_raincoat_body",
                    description: "$item_raincoat_body_desc",
                    iconResourceName: BodyIconResourceName,
                    recipeAmount: 5,
                    recipeAmountPerLevel: 2,
                    stationName: "piece_workbench",
                    stationLevel: 2
                );
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"[Raincoat] Failed to register RaincoatBody: {e}");
            }


            // Hood is a recolored version of the vanilla HelmetTrollLeather.
            try
            {
                // Hood recipe: 3 of each of the same three materials, with 1 of each per upgrade
                // level, at the same station and level.
                CloneArmorPiece(
                    sourcePrefabName: "HelmetTrollLeather",
                    newPrefabName: "RaincoatHood",
                    displayName: "$item_raincoat_hood",
                    description: "$item_raincoat_hood_desc",
                    iconResourceName: HoodIconResourceName,
                    recipeAmount: 3,
                    recipeAmountPerLevel: 1,
                    stationName: "piece_workbench",
                    stationLevel: 2
                );
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"[Raincoat] Failed to register RaincoatHood: {e}");
            }

            // Tear down this one-time callback so the same prefabs can't
            // be registered twice if the event is invoked again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateRaincoatSet;
        }

        /// <summary>
        /// Creates the intermediate NeckSkin item as a clone of the vanilla
        /// LeatherScraps item, tinted green to match the raincoat's
        /// aesthetic. Must be registered before the Raincoat items, since
        /// their recipes reference it by prefab name.
        /// </summary>
        private void CreateNeckSkinItem()
        {
            GameObject sourcePrefab = PrefabManager.Instance.GetPrefab("LeatherScraps");
            if (sourcePrefab == null)
            {
                Jotunn.Logger.LogError("[Raincoat] Could not find source prefab 'LeatherScraps' for Neck Skin.");
                return;
            }

            // The new prefab is named "NeckSkin", which is the name both the armor recipes and the
            // drop-table lookup use to find it.
            GameObject neckSkinPrefab = PrefabManager.Instance.CreateClonedPrefab("NeckSkin", sourcePrefab);

            // Tint the item green by multiplying its material colors
            foreach (Renderer r in neckSkinPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // renderer.materials hands back this renderer's own material
                // instances, so each one's color is multiplied in place.
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    // Only materials whose shader exposes _Color are tinted. Unity multiplies
                    // Color component-wise, so a white base (1,1,1) becomes (0.30, 0.75, 0.30),
                    // and alpha is kept by the 1 in the multiplier.
                    if (m.HasProperty("_Color"))
                        m.color = m.color * NeckSkinTintMultiplier;
                }
            }

            // Without an ItemDrop the method returns before AddItem, so no custom item is
            // registered.
            ItemDrop itemDrop = neckSkinPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Jotunn.Logger.LogError("[Raincoat] Cloned 'NeckSkin' prefab has no ItemDrop component.");
                return;
            }

            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            // These are localization keys, not display text.
            shared.m_name = "$item_neckskin";
            shared.m_description = "$item_neckskin_desc";

            // Replace the icon too, same as the armor pieces.
            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // The first vanilla icon serves only as the size and pivot reference, and as the
                // fallback if loading fails. Every slot of the new array then holds the same
                // sprite, and the array keeps its original length. If m_icons is null or empty,
                // the vanilla icon stays.
                Sprite neckSkinIcon = LoadEmbeddedIconSprite(NeckSkinIconResourceName, shared.m_icons[0]);
                Sprite[] newIcons = new Sprite[shared.m_icons.Length];
                for (int i = 0; i < newIcons.Length; i++) newIcons[i] = neckSkinIcon;
                shared.m_icons = newIcons;
            }

            ItemConfig config = new ItemConfig();
            config.Amount = 1;

            // The second argument is Jotunn's fixReference flag, left off here. The ItemConfig
            // sets no station or requirements, so no recipe is added for NeckSkin here.
            CustomItem customItem = new CustomItem(neckSkinPrefab, false, config);
            ItemManager.Instance.AddItem(customItem);

            Jotunn.Logger.LogInfo("[Raincoat] Registered NeckSkin item.");
        }

        /// <summary>
        /// Adds NeckSkin (1-3, scaled by creature level) as a drop to the
        /// vanilla Neck enemy's loot table.
        /// </summary>
        private void AddNeckDropTableEntry()
        {
            GameObject neckPrefab = PrefabManager.Instance.GetPrefab("Neck");
            if (neckPrefab == null)
            {
                Jotunn.Logger.LogError("[Raincoat] Could not find 'Neck' prefab to add Neck Skin drop.");
                return;
            }

            // The entry goes onto the prefab's component, so it applies to every creature spawned
            // from that prefab rather than to a single instance.
            CharacterDrop characterDrop = neckPrefab.GetComponent<CharacterDrop>();
            if (characterDrop == null)
            {
                Jotunn.Logger.LogError("[Raincoat] 'Neck' prefab has no CharacterDrop component.");
                return;
            }

            // Looked up by name rather than passed in, so this depends on CreateNeckSkinItem
            // having run first in CreateRaincoatSet.
            GameObject neckSkinPrefab = PrefabManager.Instance.GetPrefab("NeckSkin");
            if (neckSkinPrefab == null)
            {
                Jotunn.Logger.LogError("[Raincoat] Could not find the newly created 'NeckSkin' prefab to add as a drop.");
                return;
            }

            CharacterDrop.Drop drop = new CharacterDrop.Drop();
            drop.m_prefab = neckSkinPrefab;
            drop.m_amountMin = 1;
            drop.m_amountMax = 3;
            // A chance of 1 means the roll always succeeds, giving 1 to 3 items before the level
            // multiplier is applied.
            drop.m_chance = 1f;
            drop.m_onePerPlayer = false;
            drop.m_levelMultiplier = true;

            // The entry is appended, so existing drops are kept. This runs only once because
            // CreateRaincoatSet unsubscribes itself, which prevents duplicate entries.
            characterDrop.m_drops.Add(drop);
            Jotunn.Logger.LogInfo("[Raincoat] Added NeckSkin to Neck's drop table.");
        }

        /// <summary>
        /// Loads an icon PNG embedded in this DLL and wraps it in a Sprite
        /// matching the visual properties of a vanilla item's existing icon
        /// (pixel density and pivot) so it renders the same size/center as
        /// native items in the inventory/hotbar/crafting list.
        /// </summary>
        private static Sprite LoadEmbeddedIconSprite(string resourceName, Sprite referenceSprite)
        {
            Assembly asm = Assembly.GetExecutingAssembly();

            try
            {
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        string names = string.Join(", ", asm.GetManifestResourceNames());
                        Jotunn.Logger.LogError(
                            $"[Raincoat] Embedded icon resource '{resourceName}' not found. Resources actually in this DLL: [{names}]. " +
                            "Falling back to the original icon.");
                        // When referenceSprite is also null, this returns null.
                        return referenceSprite;
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        byte[] bytes = ms.ToArray();

                        // The 2x2 size is a placeholder: LoadImage replaces the texture's size and
                        // pixels with the decoded PNG. The mip chain is off, so only the full-size
                        // level exists.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!ImageConversion.LoadImage(texture, bytes))
                        {
                            Jotunn.Logger.LogError($"[Raincoat] Failed to decode embedded icon PNG '{resourceName}'. Falling back to the original icon.");
                            return referenceSprite;
                        }

                        // Sprite.Create wants a pivot normalized to 0..1, while Sprite.pivot is
                        // given in pixels of the rect, hence the division. For example, a 64x64
                        // reference with pivot (32, 32) gives (0.5, 0.5). Without a usable
                        // reference, the pivot is the center.
                        Vector2 pivot = referenceSprite != null && referenceSprite.rect.width > 0 && referenceSprite.rect.height > 0
                            ? new Vector2(referenceSprite.pivot.x / referenceSprite.rect.width, referenceSprite.pivot.y / referenceSprite.rect.height)
                            : new Vector2(0.5f, 0.5f);

                        // Copying pixelsPerUnit keeps the new sprite's world size in step with the
                        // vanilla icon's. When there is no reference, 100 is used.
                        float pixelsPerUnit = referenceSprite != null ? referenceSprite.pixelsPerUnit : 100f;

                        // The rect spans the whole decoded texture, so the PNG's own dimensions
                        // set the sprite size.
                        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), pivot, pixelsPerUnit);
                    }
                }
            }
            catch (Exception e)
            {
                // Read or decode exceptions also fall back to the reference sprite, so callers
                // never see an exception from this method.
                Jotunn.Logger.LogError($"[Raincoat] Failed to load embedded icon '{resourceName}': {e}. Falling back to the original icon.");
                return referenceSprite;
            }
        }

        /// <summary>
        /// Finds the loaded vanilla Recipe that crafts the given item and
        /// returns its requirements, or null if there is none.
        /// </summary>
        private static Piece.Requirement[] GetSourceRecipeRequirements(string sourcePrefabName, ItemDrop sourceItemDrop)
        {
            if (sourceItemDrop == null)
            {
                Jotunn.Logger.LogWarning($"[Raincoat] sourceItemDrop was null when looking up recipe for '{sourcePrefabName}'.");
                return null;
            }

            // Search every Recipe object currently in memory.
            Recipe[] allRecipes = Resources.FindObjectsOfTypeAll<Recipe>();
            foreach (Recipe r in allRecipes)
            {
                if (r != null && r.m_item == sourceItemDrop)
                {
                    return r.m_resources;
                }
            }

            Jotunn.Logger.LogWarning($"[Raincoat] No loaded Recipe found whose m_item is '{sourcePrefabName}' " +
                $"(searched {allRecipes.Length} Recipe objects in memory).");
            return null;
        }

        /// <summary>
        /// Clones a vanilla armor prefab under a new name and tints its materials with
        /// TintMultiplier. It then points the name and description at localization keys, swaps the
        /// icons for an embedded PNG, and attaches the set name and a copy of the status effect.
        /// Finally it registers the item with Jotunn using a fresh three-material recipe. It logs
        /// and returns early when the source prefab or the clone's ItemDrop is missing; in the
        /// second case the cloned prefab exists but no item is added. Both set pieces go through
        /// here, and both use the same hard-coded set name so that the size-2 set can complete.
        /// </summary>
        private void CloneArmorPiece(
            string sourcePrefabName,
            string newPrefabName,
            string displayName,
            string description,
            string iconResourceName,
            int recipeAmount,
            int recipeAmountPerLevel,
            string stationName,
            int stationLevel)
        {
            GameObject sourcePrefab = PrefabManager.Instance.GetPrefab(sourcePrefabName);
            if (sourcePrefab == null)
            {
                Jotunn.Logger.LogError($"[Raincoat] Could not find source prefab '{sourcePrefabName}'. Check that the prefab name matches your game version.");
                return;
            }

            // Clone the source prefab so all the visual/mesh/skinning data comes along for free
            GameObject newPrefab = PrefabManager.Instance.CreateClonedPrefab(newPrefabName, sourcePrefab);

            // Tint every renderer's material(s) green, the same way as the
            // neck-skin tint above.
            foreach (Renderer r in newPrefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.materials;
                // Example: on a mid-gray (0.5, 0.5, 0.5) the multiplier gives (0.30, 0.575, 0.25).
                // On white, the green channel reaches 1.15, because Unity's Color multiply does
                // not clamp.
                foreach (Material m in mats)
                {
                    // Multiply by the tint color; _Color is the usual property for these simple cloth shaders
                    if (m.HasProperty("_Color"))
                        m.color = m.color * TintMultiplier;
                }
            }

            // Rename the ItemDrop's internal display name + description so it shows up
            // correctly in the workbench/upgrade lists without colliding with the original
            ItemDrop itemDrop = newPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Jotunn.Logger.LogError($"[Raincoat] Cloned prefab '{newPrefabName}' has no ItemDrop component - source prefab '{sourcePrefabName}' may not be a valid item prefab.");
                return;
            }

            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_description = description;

            // Replace every icon frame with this item's own sprite, so no
            // frame still shows the cloned vanilla item's icon.
            if (shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // Same icon handling as NeckSkin. The first vanilla icon supplies the pivot and
                // pixel density, and it is also the fallback if loading fails.
                Sprite raincoatIcon = LoadEmbeddedIconSprite(iconResourceName, shared.m_icons[0]);
                Sprite[] newIcons = new Sprite[shared.m_icons.Length];
                for (int i = 0; i < newIcons.Length; i++) newIcons[i] = raincoatIcon;
                shared.m_icons = newIcons;
            }

            // Attach the set-bonus status effect while the full set is worn
            shared.m_setName = "$item_set_raincoat";
            // Body and hood share this set name and a size of 2, so the set effect belongs to the
            // pair worn together.
            shared.m_setSize = 2;
            if (RaincoatStatusEffect == null)
            {
                Jotunn.Logger.LogWarning($"[Raincoat] RaincoatStatusEffect was not created before cloning '{newPrefabName}' - set bonus will not have an effect assigned.");
            }
            else
            {
                // Each item gets its own copy of the shared status effect,
                // with identical settings and name.
                shared.m_setStatusEffect = UnityEngine.Object.Instantiate(RaincoatStatusEffect);
                // Instantiate names its copy with a "(Clone)" suffix, so the name is reset to the
                // plain constant. HasRaincoatEffect's prefix match accepts either form.
                shared.m_setStatusEffect.name = StatusEffectName;
            }

            // Recipe: NeckSkin + LeatherScraps + TrollHide, each
            // recipeAmount per craft and recipeAmountPerLevel per upgrade,
            // at a workbench. The source's ingredient list is not carried over.
            ItemConfig config = new ItemConfig();
            config.Amount = 1;
            config.CraftingStation = stationName;
            config.MinStationLevel = stationLevel;
            config.AddRequirement(new RequirementConfig("NeckSkin", recipeAmount, recipeAmountPerLevel, true));
            config.AddRequirement(new RequirementConfig("LeatherScraps", recipeAmount, recipeAmountPerLevel, true));
            config.AddRequirement(new RequirementConfig("TrollHide", recipeAmount, recipeAmountPerLevel, true));

            // As with NeckSkin, fixReference is off. AddItem registers the prefab together with
            // the recipe described by the config.
            CustomItem customItem = new CustomItem(newPrefab, false, config);
            ItemManager.Instance.AddItem(customItem);

            Jotunn.Logger.LogInfo($"[Raincoat] Registered {newPrefabName}");
        }

        /// <summary>
        /// Builds the plain StatusEffect template for both pieces. It has no behavior of its own;
        /// WetBlockPatch only checks its name. It runs first in CreateRaincoatSet so that
        /// CloneArmorPiece can copy it, and the template itself is never attached to an item.
        /// </summary>
        private void CreateStatusEffect()
        {
            StatusEffect raincoatSE = ScriptableObject.CreateInstance<StatusEffect>();
            raincoatSE.name = StatusEffectName;

            // Shown in the character HUD / set-bonus tooltip
            raincoatSE.m_name = "$se_raincoat_name";
            // Localization keys, resolved through the translations loaded in Awake.
            raincoatSE.m_tooltip = "$se_raincoat_tooltip";

            // Use the raincoat body's embedded icon for the status effect,
            // sized after the vanilla cape's icon.
            ItemDrop.ItemData.SharedData capeShared = PrefabManager.Instance.GetPrefab("CapeTrollHide")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // Any missing link in the null-conditional chain leaves m_icon unset. The cape's icon
            // is used only as the size and pivot reference, and as the fallback.
            if (capeShared != null && capeShared.m_icons != null && capeShared.m_icons.Length > 0)
                raincoatSE.m_icon = LoadEmbeddedIconSprite(BodyIconResourceName, capeShared.m_icons[0]);

            // The field is assigned only after full setup, so a throw above leaves it null, which
            // triggers the warning in CloneArmorPiece.
            RaincoatStatusEffect = raincoatSE;
        }
    }

    /// <summary>
    /// Reads private SEMan state through Harmony's reflection helpers so that WetBlockPatch can
    /// tell whether an incoming effect is Wet, whether the raincoat effect is active, and whether
    /// the character is swimming.
    /// </summary>
    internal static class RaincoatSEUtil
    {
        /// <summary>
        /// Each flag makes its reflection-failure warning appear once, instead of on every
        /// AddStatusEffect call.
        /// </summary>
        private static bool warnedStatusEffects;
        private static bool warnedCharacter;

        /// <summary>
        /// Resolved once, at type initialization, before the first IsWet comparison.
        /// </summary>
        private static readonly int WetHash = ResolveWetHash();

        /// <summary>
        /// Reads the SEMan static Wet hash by reflection. If the field is missing, or its value is
        /// not an int, execution falls through to computing the hash locally, so the comparison
        /// still has a value.
        /// </summary>
        private static int ResolveWetHash()
        {
            try
            {
                FieldInfo field = AccessTools.Field(typeof(SEMan), "s_statusEffectWet");
                if (field != null) return (int)field.GetValue(null);
            }
            catch (Exception) { }
            // Matches SEMan.s_statusEffectWet = StableHash("Wet")
            return StableHash("Wet");
        }

        /// <summary>
        /// Uses two interleaved accumulators: evenHash takes the characters at even positions and
        /// oddHash takes those at odd positions. Each step multiplies by 33 via (x &lt;&lt; 5) + x
        /// and then XORs in the character, because + binds tighter than ^. For "ab", evenHash takes
        /// 'a' and oddHash takes 'b'. The result combines them as evenHash + oddHash * 1566083941,
        /// and int overflow wraps.
        /// </summary>
        private static int StableHash(string str)
        {
            int evenHash = 5381;
            int oddHash = evenHash;
            for (int j = 0; j < str.Length && str[j] != '\0'; j += 2)
            {
                evenHash = (evenHash << 5) + evenHash ^ str[j];
                // Breaks after the last character of an odd-length string, so str[j + 1] is never
                // read past the end.
                if (j == str.Length - 1 || str[j + 1] == '\0') break;
                oddHash = (oddHash << 5) + oddHash ^ str[j + 1];
            }
            return evenHash + oddHash * 1566083941;
        }

        internal static bool IsWet(object firstArg)
        {
            // The is pattern rejects a null reference, and Unity's overloaded != also rejects a
            // destroyed StatusEffect. The match is on the object name.
            if (firstArg is StatusEffect se && se != null) return se.name == "Wet";
            // The int overloads pass a name hash, which is compared with the resolved Wet hash.
            // Any other argument type counts as not Wet.
            if (firstArg is int hash) return hash == WetHash;
            return false;
        }

        internal static bool HasRaincoatEffect(SEMan seman)
        {
            Traverse t = Traverse.Create(seman);
            // Traverse reads the private list by name. A missing field yields null instead of an
            // exception, and that case is handled just below.
            List<StatusEffect> effects = t.Field<List<StatusEffect>>("m_statusEffects").Value;
            if (effects == null)
            {
                if (!warnedStatusEffects)
                {
                    warnedStatusEffects = true;
                    Jotunn.Logger.LogWarning("[Raincoat] Could not read SEMan.m_statusEffects - the field may have changed in this Valheim version. Rain protection will not work.");
                }
                return false;
            }
            foreach (StatusEffect e in effects)
            {
                // The prefix match accepts the plain name as well as a copy carrying Unity's
                // "(Clone)" suffix.
                if (e != null && e.name.StartsWith("SE_RainResistant")) return true;
            }
            return false;
        }

        internal static bool IsSwimmingOrSubmerged(SEMan seman)
        {
            Traverse t = Traverse.Create(seman);
            // Read the same way as m_statusEffects, so a renamed field gives null here.
            Character character = t.Field<Character>("m_character").Value;
            if (character == null)
            {
                if (!warnedCharacter)
                {
                    warnedCharacter = true;
                    Jotunn.Logger.LogWarning("[Raincoat] Could not read SEMan.m_character - swimming will be treated as rain.");
                }
                // Returning false means Wet stays blocked when the character cannot be read.
                return false;
            }
            // Only actual swimming lets Wet through; wading does not.
            return character.IsSwimming();
        }
    }

    // Blocks the "Wet" status effect from being applied via
    // SEMan.AddStatusEffect while our status effect is active, covering
    // every overload (int nameHash / StatusEffect) via __args rather than
    // per-overload patches.
    [HarmonyPatch]
    public static class WetBlockPatch
    {
        /// <summary>
        /// Makes only the first successful block get logged.
        /// </summary>
        private static bool loggedFirstBlock;

        /// <summary>
        /// Harmony calls this for a [HarmonyPatch] class that names no target, and applies Prefix
        /// to each method returned. GetDeclaredMethods looks only at SEMan itself, not at its base
        /// classes.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Patch EVERY AddStatusEffect overload declared on SEMan.
            var methods = AccessTools.GetDeclaredMethods(typeof(SEMan))
                .Where(m => m.Name == "AddStatusEffect")
                .Cast<MethodBase>()
                .ToList();

            foreach (var m in methods)
            {
                Jotunn.Logger.LogInfo($"[Raincoat] Patching SEMan.AddStatusEffect({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name).ToArray())})");
            }

            if (methods.Count == 0)
            {
                Jotunn.Logger.LogError("[Raincoat] Found no SEMan.AddStatusEffect method to patch - rain protection will not work.");
            }

            return methods;
        }

        /// <summary>
        /// Returning false makes Harmony skip the original AddStatusEffect, so Wet is not added;
        /// returning true runs the original unchanged. __args holds the call's arguments whatever
        /// the overload, which is why the first argument is tested as either a StatusEffect or an
        /// int hash. The checks run cheapest first: argument shape, Wet match, active raincoat
        /// effect, then swimming.
        /// </summary>
        static bool Prefix(SEMan __instance, object[] __args)
        {
            try
            {
                // With no arguments there is nothing to inspect, so the call proceeds normally.
                if (__args == null || __args.Length == 0) return true;
                if (!RaincoatSEUtil.IsWet(__args[0])) return true;
                if (!RaincoatSEUtil.HasRaincoatEffect(__instance)) return true;
                if (RaincoatSEUtil.IsSwimmingOrSubmerged(__instance)) return true;
                if (!loggedFirstBlock)
                {
                    loggedFirstBlock = true;
                    Jotunn.Logger.LogInfo("[Raincoat] Blocked Wet while wearing the Raincoat (further blocks not logged).");
                }
                return false;
            }
            catch (Exception e)
            {
                // Any failure lets Wet through, so an error in this check never stops the game's
                // own status-effect handling.
                Jotunn.Logger.LogError("[Raincoat] Wet check failed, letting the game apply Wet: " + e);
                return true;
            }
        }
    }
}
