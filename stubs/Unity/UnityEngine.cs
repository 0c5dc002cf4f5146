// Stand-in for the Unity engine (UnityEngine): a plain object model, not the engine. GameObjects hold components;
// Awake runs when a component is added or a prefab is instantiated (its fields copied first), Start before its first
// frame, Update each frame, OnDestroy on Destroy; coroutines step once a frame. Whoever plays the host (the example or
// a test) drives the frames through PlayerLoop.RunFrame. No rendering, physics or input devices.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Insert = 277, Home, End, PageUp, PageDown, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Object
    {
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        public static implicit operator bool(Object? obj) => obj is not null && !obj.m_destroyed;
        public static bool operator ==(Object? a, Object? b) => (a is null || a.m_destroyed) ? (b is null || b.m_destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null);
        /// <summary>
        /// The rotation argument is ignored, while Unity places the copy at both the given position
        /// and rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position);

        /// <summary>
        /// Only GameObjects and components can be copied here, and any other Object fails the cast,
        /// while Unity also copies assets such as ScriptableObjects.
        /// </summary>
        private static T Clone<T>(T original, Transform? parent, Vector3? position) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>();
            GameObject copy = source.CloneTree(map, parent);
            copy.name = source.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            // References to objects inside the copied tree point at their copies, as in Unity.
            foreach (Component clone in map.Values.OfType<Component>().Where(c => c is not Transform))
                for (Type? type = clone.GetType(); type != typeof(Object); type = type.BaseType!)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(clone) is object value && map.TryGetValue(value, out object? remapped))
                            field.SetValue(clone, remapped);
            copy.Activate();
            return (T)map[original];
        }

        /// <summary>
        /// Destruction happens at once, with OnDestroy called before this returns, while Unity only
        /// marks the object and destroys it after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component component && !component.m_destroyed)
            {
                component.gameObject.m_components.Remove(component);
                component.Destroyed();
            }
            else obj.m_destroyed = true;
        }

        /// <summary>
        /// The sort mode is ignored, and results follow the order in which the GameObjects were
        /// created.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_live.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();

        public override string ToString() => name;
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new();
        internal readonly List<Component> m_components = new();
        private bool m_active = true;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            s_live.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is called, while Unity calls them when the active state
        /// changes.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (value) Activate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type)!);
            if (activeInHierarchy) component.Awaken();
            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault()!;
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            !includeInactive && !activeInHierarchy ? Array.Empty<T>()
                : m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform? t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default!;
        }

        internal GameObject CloneTree(Dictionary<object, object> map, Transform? parent)
        {
            var copy = new GameObject(name) { m_active = m_active };
            copy.m_components.Clear();
            map[this] = copy;
            foreach (Component component in m_components)
            {
                Component clone = component.CloneFor(copy);
                if (clone is Transform t) copy.transform = t;
                map[component] = clone;
            }
            copy.transform.SetParent(parent);
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.CloneTree(map, copy.transform);
            return copy;
        }

        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in m_components.ToList()) component.Awaken();
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.Activate();
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyTree();
            foreach (Component component in m_components.ToList()) component.Destroyed();
            transform.SetParent(null);
            m_destroyed = true;
            s_live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual Component CloneFor(GameObject owner)
        {
            // Every field is copied, private ones included, and references such as lists are
            // shared with the original. Unity's Instantiate copies serialized fields only, so
            // there the other fields start from their initial values.
            var clone = (Component)MemberwiseClone();
            clone.gameObject = owner;
            clone.m_awoken = clone.m_started = false;
            owner.m_components.Add(clone);
            return clone;
        }

        internal void Awaken()
        {
            if (m_awoken) return;
            m_awoken = true;
            PlayerLoop.Call(this, "Awake");
        }

        internal void Destroyed()
        {
            if (m_awoken) PlayerLoop.Call(this, "OnDestroy");
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Whatever the routine yields is ignored and it resumes on the next frame, while Unity
        /// honours yield instructions such as WaitForSeconds.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) PlayerLoop.s_coroutines.Add((this, routine));
            return new Coroutine();
        }
    }

    public class Transform : Component
    {
        internal Transform? m_parent;
        internal List<Transform> m_children = new();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform? parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform? newParent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }

        // The stand-in keeps no world layout, so whether the world position stays makes no difference here.
        public void SetParent(Transform? newParent, bool worldPositionStays) => SetParent(newParent);

        internal override Component CloneFor(GameObject owner)
        {
            var clone = (Transform)base.CloneFor(owner);
            clone.m_parent = null;
            clone.m_children = new List<Transform>();
            return clone;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Collider : Component { }
    public class SphereCollider : Collider { public float radius = 0.5f; }
    public class CapsuleCollider : Collider { public float radius = 0.5f; }
    public class Rigidbody : Component { }
    public class Sprite : Object { }

    // The bundle stand-in reads the plainest form: a text file that names one blank sprite a line.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new();

        public static AssetBundle? LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (string line in System.Text.Encoding.UTF8.GetString(binary).Split('\n'))
                if (line.Trim().Length > 0) bundle.m_assets[line.Trim()] = new Sprite { name = line.Trim() };
            return bundle.m_assets.Count > 0 ? bundle : null;
        }

        public T? LoadAsset<T>(string name) where T : Object => m_assets.TryGetValue(name, out Object? asset) ? asset as T : null;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float time { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new();
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        // Host side: the key counts as pressed during the next frame.
        public static void PressKey(KeyCode key) => s_down.Add(key);
    }

    // Host side: the frame loop that Unity runs, stepped by whoever plays the host.
    public static class PlayerLoop
    {
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> s_coroutines = new();
        internal static readonly ConcurrentQueue<Action> s_mainThread = new();

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            while (s_mainThread.TryDequeue(out Action? action)) action();
            List<Behaviour> running = GameObject.s_live.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.m_components.OfType<Behaviour>()).Where(b => b.enabled && b.m_awoken).ToList();
            foreach (Behaviour behaviour in running.Where(b => !b.m_started))
            {
                behaviour.m_started = true;
                Call(behaviour, "Start");
            }
            // Only Start, Update and coroutines run here, while Unity also calls FixedUpdate and
            // LateUpdate.
            foreach (Behaviour behaviour in running.Where(b => !b.m_destroyed)) Call(behaviour, "Update");
            foreach ((MonoBehaviour Owner, IEnumerator Routine) coroutine in s_coroutines.ToList())
                if (coroutine.Owner.m_destroyed || !coroutine.Routine.MoveNext()) s_coroutines.Remove(coroutine);
            Input.s_down.Clear();
        }

        internal static void Call(Component component, string method)
        {
            for (Type? type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo? found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (found == null) continue;
                found.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new(1f, 1f);
        public static Vector2 operator *(Vector2 v, float f) => new(v.x * f, v.y * f);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1f };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1E-44f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke() { foreach (UnityAction call in m_listeners.ToList()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
    }

    public class Image : Graphic
    {
        public Sprite? sprite;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; private set; } = new();

        internal override Component CloneFor(GameObject owner)
        {
            var clone = (Button)base.CloneFor(owner);
            clone.onClick = new ButtonClickedEvent();
            return clone;
        }
    }

    public class Slider : Behaviour
    {
        /// <summary>
        /// These are plain fields, so value is not held between minValue and maxValue, while
        /// Unity's Slider clamps it when set.
        /// </summary>
        public float minValue, maxValue = 1f, value;
    }
}
