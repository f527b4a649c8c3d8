/*
 * Stand-in for the Unity engine (UnityEngine): only the members the kit, the mod and the example
 * call. Objects live in one registry; a destroyed object compares equal to null as in the engine.
 * Engine.Tick is the frame loop the host drives: it advances Time, then calls every live
 * behaviour's Update and then LateUpdate, found by name. Engine.Reset starts a fresh host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }

    public class Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _id = ++_nextId;
        internal bool Destroyed;
        private string _name = "";
        public Object() { Live.Add(this); }
        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        /// <summary>
        /// This stub destroys the object at once: OnDestroy runs, children and components go, and
        /// the object compares equal to null straight away. Unity instead defers the destruction
        /// until after the current frame's updates.
        /// </summary>
        public static void Destroy(Object o)
        {
            if ((object)o == null || o.Destroyed) return;
            if (o is GameObject go)
            {
                go.transform.parent = null;
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.Components.ToArray()) Destroy(c);
            }
            else if (o is Component comp) comp.gameObject.Components.Remove(comp);
            if (o is MonoBehaviour) Engine.Call(o, "OnDestroy");
            o.Destroyed = true;
            Live.Remove(o);
        }

        /// <summary>
        /// The sort mode is ignored and objects come back in creation order. Every live Object of
        /// the type is returned, materials and clips included, while Unity returns only objects in
        /// loaded scenes.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Live.OfType<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();

        private static bool Gone(Object o) => (object)o == null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => _id;
        /// <summary>
        /// The result is the bare name. Unity's ToString adds the type in parentheses, so printed
        /// objects read differently there.
        /// </summary>
        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public GameObject(string name = "GameObject") { this.name = name; transform = AddComponent<Transform>(); }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            Components.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored because nothing in this stub can be inactive. Unity skips
        /// inactive objects unless the argument is true.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent
        {
            get => _parent;
            set { _parent?.Children.Remove(this); _parent = value; value?.Children.Add(this); }
        }
        /// <summary>
        /// For World space this stub multiplies onto the local rotation, which matches Unity only
        /// for an object that has no parent.
        /// </summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            localRotation = relativeTo == Space.Self ? localRotation * q : q * localRotation;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle * Mathf.PI / 360f, s = Mathf.Sin(half) / axis.magnitude;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00}, {w:0.00})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color cyan => new Color(0, 1, 1);
        public static Color operator *(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a * k);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})");
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
    }

    public static class Random
    {
        internal static System.Random Source = new System.Random();
        /// <summary>
        /// Values fall in [0, 1) and repeat for the seed Engine.Reset sets. Unity's Random.value
        /// can return 1 as well.
        /// </summary>
        public static float value => (float)Source.NextDouble();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.WriteLine("Error: " + m);
    }

    public class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void EnableKeyword(string k) => _keywords.Add(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void SetColor(string prop, Color c) => _colors[prop] = c;
        public Color GetColor(string prop) => _colors.TryGetValue(prop, out Color c) ? c : new Color(0, 0, 0, 0);
    }

    public class Renderer : Component
    {
        private Material _material;
        public Material material { get => _material ?? (_material = new Material { name = name + " (Instance)" }); set => _material = value; }
    }

    public class CanvasGroup : Component { public float alpha = 1f; }

    public class AnimationClip : Object { }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    // Maps each clip of the controller it is built on to an override clip, or null for none.
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, _overrides.TryGetValue(clip, out AnimationClip o) ? o : null));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> p in overrides)
                if (runtimeAnimatorController.animationClips.Contains(p.Key)) _overrides[p.Key] = p.Value;
        }
    }

    // The frame loop and reset that the engine's player loop would do.
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Object o, string method)
        {
            (Type, string) key = (o.GetType(), method);
            if (!Methods.TryGetValue(key, out MethodInfo m))
                Methods[key] = m = key.Item1.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(o, null);
        }

        /// <summary>
        /// Only the behaviours alive when the tick starts get Update and then LateUpdate. Start and
        /// FixedUpdate are never called, although Unity's player loop calls both.
        /// </summary>
        public static void Tick(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            MonoBehaviour[] live = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (MonoBehaviour b in live) if (!b.Destroyed) Call(b, "Update");
            foreach (MonoBehaviour b in live) if (!b.Destroyed) Call(b, "LateUpdate");
        }

        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Tick(dt);
        }

        public static void Reset(int seed = 0)
        {
            foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
                if (go.transform.parent == null) Object.Destroy(go);
            Object.Live.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = 0f;
            Random.Source = new System.Random(seed);
            FishNet.InstanceFinder.IsServerStarted = false;
        }
    }
}
