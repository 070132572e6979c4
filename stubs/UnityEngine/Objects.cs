// Stand-in for the Unity engine: objects, components, behaviours and the frames that drive them,
// with the engine's settings and input kept as plain state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed or missing object is false, as in Unity.
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        /// <summary>
        /// Destroys at once, where Unity waits until the end of the frame; an object destroyed
        /// during Update already tests false, and its OnDestroy has already run, before the
        /// caller's next line.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var c in g.components.ToList()) Destroy(c);
                g.transform.SetParent(null);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b)
                {
                    MonoBehaviour.Live.Remove(b);
                    b.Call("OnDestroy");
                }
            }
            o.destroyed = true;
        }
    }

    public enum PrimitiveType { Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public string tag = "Untagged";
        // A blank model from Resources: every part asked for exists.
        internal bool model;

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            if (c is MonoBehaviour b) b.Added();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// The Quad here has an empty mesh whose bounds have zero size, unlike Unity's, which is a
        /// one-unit square.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material();
            g.AddComponent<MeshCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        Vector3 Scale => parent == null ? localScale : Vector3.Scale(parent.Scale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.Scale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                var local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                var s = parent.Scale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetParent(Transform next, bool worldPositionStays = true)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = next;
            next?.children.Add(this);
            // Only position and rotation are kept; unlike Unity, the local scale is left as it
            // was, so the world scale changes under a scaled parent.
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Transform Find(string child)
        {
            // Only a direct child's name matches; a path like a/b, which Unity follows, is not
            // split, and a loaded model then makes a part under that whole name.
            var found = children.FirstOrDefault(c => c.gameObject.name == child);
            if (found != null || !gameObject.model) return found;
            // A part of missing art: a blank mesh with a renderer of one material.
            var part = new GameObject(child);
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            part.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { name = "Body" } };
            part.transform.SetParent(this, false);
            return part.transform;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: changing it sends no OnEnable or OnDisable, and neither message is ever
        /// sent here, unlike Unity.
        /// </summary>
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int frame;
        internal bool Done => stack.Count == 0;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        readonly List<Coroutine> coroutines = new List<Coroutine>();
        bool started;

        internal void Added()
        {
            Live.Add(this);
            Call("Awake");
        }

        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
                messages[key] = method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            method?.Invoke(this, null);
        }

        // The first step runs at once; the rest run one each frame, a yielded enumerator inside.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { frame = Time.frameCount };
            c.stack.Push(routine);
            Step(c);
            if (!c.Done) coroutines.Add(c);
            return c;
        }

        public void StopAllCoroutines() => coroutines.Clear();

        static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c.stack.Push(inner); continue; }
                return;
            }
        }

        // One frame of every live behaviour, in Unity's order.
        internal static void Frame()
        {
            foreach (var b in Live.ToList())
                if (b && b.enabled && !b.started) { b.started = true; b.Call("Start"); }
            foreach (var b in Live.ToList())
                if (b && b.enabled) b.Call("Update");
            foreach (var b in Live.ToList())
                foreach (var c in b.coroutines.ToList())
                    if (c.frame != Time.frameCount && b) { Step(c); if (c.Done) b.coroutines.Remove(c); }
            foreach (var b in Live.ToList())
                if (b && b.enabled) b.Call("LateUpdate");
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static int frameCount { get; private set; }

        // Not in Unity: what the engine does for one frame of the given length.
        public static void Frame(float seconds)
        {
            // Not capped, unlike Unity's deltaTime, which is held to Time.maximumDeltaTime.
            deltaTime = seconds;
            time += seconds;
            frameCount++;
            MonoBehaviour.Frame();
            UIElements.VisualElement.RunScheduled();
            Input.EndFrame();
        }
    }

    public enum KeyCode { Return, KeypadEnter }

    public static class Input
    {
        static bool down;
        public static Vector3 mousePosition { get; private set; }
        public static bool GetMouseButtonDown(int button) => button == 0 && down;

        // Not in Unity: a click of the left button at a screen point, seen by the next frame.
        public static void Click(Vector2 at)
        {
            mousePosition = at;
            down = true;
        }

        internal static void EndFrame() => down = false;
    }

    public enum SystemLanguage { English, Romanian, Spanish, French, German, Italian }

    public static class Application
    {
        public static event Action quitting;
        // The folder of PlayerPrefs; the host may point it elsewhere.
        public static string persistentDataPath = AppContext.BaseDirectory;

        public static SystemLanguage systemLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "ro" => SystemLanguage.Romanian,
            "es" => SystemLanguage.Spanish,
            "fr" => SystemLanguage.French,
            "de" => SystemLanguage.German,
            "it" => SystemLanguage.Italian,
            _ => SystemLanguage.English
        };

        public static void Quit() => quitting?.Invoke();
    }

    public enum FullScreenMode { FullScreenWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1600;
        public static int height { get; private set; } = 900;
        public static bool fullScreen;

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w;
            height = h;
            fullScreen = mode == FullScreenMode.FullScreenWindow;
        }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// A fixed size, not the monitor's.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    // Kept in a file, so a choice survives a restart.
    public static class PlayerPrefs
    {
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, string> Read() => File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split('\t')).ToDictionary(f => f[0], f => f[1])
            : new Dictionary<string, string>();

        static string Get(string key) => Read().TryGetValue(key, out var v) ? v : null;

        static void Set(string key, string value)
        {
            var all = Read();
            if (value == null) all.Remove(key);
            else all[key] = value;
            File.WriteAllLines(FilePath, all.Select(p => p.Key + "\t" + p.Value));
        }

        /// <summary>
        /// A value stored with SetString that parses is returned here, and one that does not
        /// throws; Unity gives the fallback for a key set with another type.
        /// </summary>
        public static int GetInt(string key, int fallback = 0) => Get(key) is string v ? int.Parse(v, CultureInfo.InvariantCulture) : fallback;
        public static float GetFloat(string key, float fallback = 0f) => Get(key) is string v ? float.Parse(v, CultureInfo.InvariantCulture) : fallback;
        public static string GetString(string key, string fallback = "") => Get(key) ?? fallback;
        public static void SetInt(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, value);
        public static void DeleteKey(string key) => Set(key, null);
    }

    // Missing art: any path gives a blank asset of the asked type.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            // Never null, unlike Unity, which returns null for a path with no asset.
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = path.Substring(path.LastIndexOf('/') + 1);
            if (asset is GameObject model) model.model = true;
            return asset;
        }
    }
}
