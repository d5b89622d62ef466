// Stand-in for the Jotunn modding library, which no registry here serves: the managers, configs and
// entities that the plug-in calls, working on the game stand-in's ObjectDB and ZNetScene. The host
// raises OnVanillaPrefabsAvailable through PrefabManager.InvokeOnVanillaPrefabsAvailable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        /// <summary>
        /// Writes to the console, whereas Jotunn's logger writes through a BepInEx log source.
        /// </summary>
        public static void LogInfo(object data) => Console.WriteLine("[Info   ] " + data);
        public static void LogWarning(object data) => Console.WriteLine("[Warning] " + data);
        public static void LogError(object data) => Console.WriteLine("[Error  ] " + data);
    }
}

namespace Jotunn.Utils
{
    public static class TranslationJson
    {
        // A flat JSON object of token to text; throws JsonException on text that does not parse.
        public static Dictionary<string, string> Read(string json) => JsonSerializer.Deserialize<Dictionary<string, string>>(json);
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class ItemConfig
    {
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemConfig Config { get; }

        /// <summary>
        /// fixReference is ignored here. In Jotunn it marks the prefab so that its mock references
        /// are resolved to the game's objects.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            Config = itemConfig;
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddJsonFile(string language, string content)
        {
            Dictionary<string, string> read = TranslationJson.Read(content);
            if (!languages.TryGetValue(language, out Dictionary<string, string> texts)) languages[language] = texts = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> entry in read) texts[entry.Key] = entry.Value;
        }

        internal string Translate(string language, string token) =>
            languages.TryGetValue(language, out Dictionary<string, string> texts) && texts.TryGetValue(token, out string text) ? text : null;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // The host's part: called once the game's vanilla prefabs are loaded.
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        // Prefabs registered here first, then the game's.
        public GameObject GetPrefab(string name) =>
            prefabs.TryGetValue(name, out GameObject prefab) ? prefab : ZNetScene.instance?.GetPrefab(name);

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab);
            clone.name = name;
            prefabs[name] = clone;
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        // Adds the item's prefab to the game's items; a config with requirements also becomes the game's recipe for it.
        public bool AddItem(CustomItem customItem)
        {
            // Adds to the current ObjectDB at once and returns true on every call, even for an
            // item added before. Jotunn holds added items and registers them when the game's
            // ObjectDB loads, and it refuses an item it already has.
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ItemConfig config = customItem.Config;
            if (config.Requirements.Count == 0) return true;

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + customItem.ItemPrefab.name;
            recipe.m_item = customItem.ItemPrefab.GetComponent<ItemDrop>();
            recipe.m_amount = config.Amount;
            recipe.m_craftingStation = config.CraftingStation;
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover,
            }).ToArray();
            ObjectDB.instance.m_recipes.Add(recipe);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;

        // The English text of a "$token", or the token itself where there is none.
        public string TryTranslate(string word) => localization.Translate("English", word.TrimStart('$')) ?? word;
    }
}
