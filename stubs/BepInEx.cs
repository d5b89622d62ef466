// Stand-in for BepInEx, the plug-in loader, which cannot run here: the plug-in's base class and the
// two attributes it carries, which nothing here reads. The host loads a plug-in as
// new GameObject(...).AddComponent<T>(), which runs its Awake.
using System;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }
}
