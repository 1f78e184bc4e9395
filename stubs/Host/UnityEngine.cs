// Stand-in for Unity's engine (UnityEngine): objects and the scene, behaviours and their lifecycle,
// time, random numbers, asset bundles, textures and materials. Time.Pass is the stand-in's own step
// that lets game time pass; the engine would run it every frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object; a destroyed one leaves it.
        private static readonly List<Object> scene = new List<Object>();
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;
        internal bool destroyed;

        public Object()
        {
            scene.Add(this);
        }

        public virtual string name { get; set; }

        public int GetInstanceID() => instanceId;

        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            scene.Remove(obj);
            obj.OnDestroyed();
        }

        public static void Destroy(Object obj, float t) => Time.pendingDestroys.Add((obj, Time.time + t));

        internal virtual void OnDestroyed() { }

        public static T[] FindObjectsOfType<T>() where T : Object => scene.OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => scene.OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Awake runs at once, as in the engine.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal override void OnDestroyed()
        {
            foreach (var component in components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>
        /// Looks on this object first, then up its parents.
        /// </summary>
        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent(type);
                if (found != null) return found;
            }
            return null;
        }

        // Calls one of the engine's messages (Awake, Start, Update, OnDestroy) where the class has it.
        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
            Call("OnDestroy");
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }

        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void StartCoroutine(IEnumerator routine) => Time.Run(this, routine);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine, float resumeAt)> coroutines = new List<(MonoBehaviour, IEnumerator, float)>();
        internal static readonly List<(Object obj, float dueAt)> pendingDestroys = new List<(Object, float)>();

        public static float time { get; private set; }

        // Runs a coroutine up to its next yield and keeps it until its wait is over.
        internal static void Run(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                coroutines.Add((owner, routine, time + ((routine.Current as WaitForSeconds)?.seconds ?? 0f)));
            }
        }

        /// <summary>
        /// Stand-in only: one frame after the given game time: Start once and Update on live
        /// behaviours, coroutines whose wait is over, then the delayed Destroy calls that are due.
        /// </summary>
        public static void Pass(float seconds)
        {
            time += seconds;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            foreach (var behaviour in behaviours.Where(b => !b.destroyed)) behaviour.Call("Update");
            foreach (var coroutine in coroutines.Where(c => c.resumeAt <= time).ToArray())
            {
                coroutines.Remove(coroutine);
                if (!coroutine.owner.destroyed) Run(coroutine.owner, coroutine.routine);
            }
            foreach (var pending in pendingDestroys.Where(d => d.dueAt <= time).ToArray())
            {
                pendingDestroys.Remove(pending);
                Object.Destroy(pending.obj);
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    /// <summary>
    /// A bundle here is a text file of asset paths, one a line: a .png line is a placeholder
    /// texture, any other a silent one-second clip, each named after its file.
    /// </summary>
    public class AssetBundle : Object
    {
        private string[] assetNames;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            return new AssetBundle { assetNames = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() };
        }

        public string[] GetAllAssetNames() => assetNames;

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assetNames.Contains(name)) return null;
            Object asset = name.EndsWith(".png") ? new Texture2D() : new AudioClip();
            asset.name = Path.GetFileNameWithoutExtension(name);
            return asset as T;
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public bool HasProperty(string name) => textures.ContainsKey(name);

        public Texture GetTexture(string name) => textures.TryGetValue(name, out var texture) ? texture : null;

        /// <summary>
        /// Prints what the material now shows, in place of drawing it.
        /// </summary>
        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
            Console.WriteLine($"[Render] material '{this.name}' shows '{value?.name}' as {name}");
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; }
    }
}
