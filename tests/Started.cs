using Jotunn.Managers;
using UnityEngine;

namespace RaincoatMod.Tests
{
    // Starts the plug-in once for every test, as the example does: the game's vanilla content,
    // BepInEx loading the plug-in, then Jotunn's vanilla-prefabs event.
    internal static class Started
    {
        static Started()
        {
            VanillaContent.Load();
            new GameObject("BepInEx_Manager").AddComponent<RaincoatMod>();
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
        }

        internal static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);

        internal static ItemDrop.ItemData.SharedData Shared(string name) => Prefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
    }
}
