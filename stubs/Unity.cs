// Stand-in for the Unity engine (namespace UnityEngine), which cannot run here. It renders nothing:
// objects live in memory, and only the members that the plug-in, the game stand-in and the example
// call are here. A GameObject holds no child objects, so the *InChildren lookups search its own
// components. Instantiate copies what each kind of object owns, as Unity's does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        // Every object made so far, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> all = new List<Object>();

        public virtual string name { get; set; }

        protected Object() { lock (all) all.Add(this); }

        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.Clone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal virtual Object Clone()
        {
            Object copy = (Object)MemberwiseClone();
            lock (all) all.Add(copy);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        private List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        // Unity runs a MonoBehaviour's Awake as it is added; BepInEx starts a plug-in this way.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().ToArray();

        internal override Object Clone()
        {
            GameObject copy = (GameObject)base.Clone();
            copy.components = components.Select(c => (Component)c.Clone()).ToList();
            copy.components.ForEach(c => c.gameObject = copy);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // A component goes by the name of its GameObject.
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Renderer : Component
    {
        public Material[] materials { get; set; } = new Material[0];

        // The copy gets material instances of its own, so tinting it leaves the original alone.
        internal override Object Clone()
        {
            Renderer copy = (Renderer)base.Clone();
            copy.materials = materials.Select(m => Instantiate(m)).ToArray();
            return copy;
        }
    }

    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
    }

    public class Material : Object
    {
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(string name) { this.name = name; }

        public bool HasProperty(string name) => colors.ContainsKey(name);

        // The _Color property; setting it gives the material that property.
        public Color color
        {
            get => colors["_Color"];
            set => colors["_Color"] = value;
        }

        internal override Object Clone()
        {
            Material copy = (Material)base.Clone();
            copy.colors = new Dictionary<string, Color>(colors);
            return copy;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        // Channel by channel, unclamped.
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG bytes and gives the texture their size; false for bytes that are no image.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels of the rect; Create takes it normalized.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.all) return Object.all.OfType<T>().ToArray();
        }
    }
}
