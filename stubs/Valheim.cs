// Stand-in for the game's own classes (Valheim, global namespace), which cannot run here: the
// members that the plug-in, the example and the tests call, and VanillaContent.Load, which makes the
// vanilla content that the plug-in looks up by name, as the game has it loaded.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // Two accumulators, one over the even and one over the odd characters: x = x * 33 ^ c.
    public static int GetStableHashCode(this string str)
    {
        int even = 5381, odd = 5381;
        for (int j = 0; j < str.Length; j += 2)
        {
            even = ((even << 5) + even) ^ str[j];
            if (j + 1 < str.Length) odd = ((odd << 5) + odd) ^ str[j + 1];
        }
        return even + odd * 1566083941;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;

    public int NameHash() => name.GetStableHashCode();
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    // Both overloads stay out of line so that a Harmony patch reaches every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect statusEffect = ObjectDB.instance.GetStatusEffect(nameHash);
        return statusEffect == null ? null : AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect active = m_statusEffects.Find(e => e.NameHash() == statusEffect.NameHash());
        if (active != null) return active;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(e => e.NameHash() == nameHash);
}

public class Character : MonoBehaviour
{
    // Set by the host while the character swims.
    public bool m_swimming;
    private SEMan m_seman;

    private void Awake() { m_seman = new SEMan(this); }

    public SEMan GetSEMan() => m_seman;
    public bool IsSwimming() => m_swimming;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;

            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }
    }

    // A copied item has item data and shared data of its own.
    internal override Object Clone()
    {
        ItemDrop copy = (ItemDrop)base.Clone();
        copy.m_itemData = new ItemData { m_shared = m_itemData.m_shared.Copy() };
        return copy;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    // The station's prefab name, where the game holds the station itself.
    public string m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

// The game's items, recipes and status effects.
public class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

// Every prefab the game has loaded, items and creatures alike.
public class ZNetScene
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public static class VanillaContent
{
    // Loads the game's content that the plug-in builds on, replacing any loaded before.
    public static void Load()
    {
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        Item("LeatherScraps", new Color(0.55f, 0.40f, 0.28f, 1f), 1);
        Item("TrollHide", new Color(0.30f, 0.42f, 0.65f, 1f), 1);
        Item("CapeTrollHide", new Color(0.35f, 0.50f, 0.72f, 1f), 2);
        Item("HelmetTrollLeather", new Color(0.40f, 0.48f, 0.70f, 1f), 1);
        GameObject neckTail = Item("NeckTail", new Color(0.45f, 0.50f, 0.30f, 1f), 1);

        GameObject neck = new GameObject("Neck");
        neck.AddComponent<Character>();
        neck.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = neckTail });
        ZNetScene.instance.m_prefabs.Add(neck);

        StatusEffect wet = ScriptableObject.CreateInstance<StatusEffect>();
        wet.name = "Wet";
        wet.m_name = "$se_wet_name";
        ObjectDB.instance.m_StatusEffects.Add(wet);
    }

    private static GameObject Item(string name, Color color, int iconFrames)
    {
        GameObject prefab = new GameObject(name);
        ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        Sprite icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        shared.m_icons = Enumerable.Repeat(icon, iconFrames).ToArray();
        prefab.AddComponent<SkinnedMeshRenderer>().materials = new[] { new Material(name) { color = color } };
        ZNetScene.instance.m_prefabs.Add(prefab);
        ObjectDB.instance.m_items.Add(prefab);
        return prefab;
    }
}
