// Stand-in for the Unity engine (UnityEngine): a plain in-process object model with components,
// frames, coroutines, input and simple box physics, written from what src/ calls. It is not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        static bool Alive(Object o) => !(o is null) && !o.m_destroyed;
        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, position, rotation, false);

        // Clones a whole GameObject tree (components copied member-wise, references inside the tree
        // pointed at the copies), names the clone "X(Clone)" and runs Awake on its components.
        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation, bool asPrefab) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(object)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            copy.m_isPrefab = asPrefab;
            // Every instance field is copied, private, unserialized and dictionary fields
            // included. Unity's Instantiate carries over only serialized fields and leaves the
            // rest at their defaults.
            foreach (var pair in map.ToList())
                if (pair.Value is Component comp && !(comp is Transform))
                    foreach (var field in Engine.Fields(comp.GetType()))
                        field.SetValue(comp, Engine.CopyValue(field.GetValue(comp), map));
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            // Awake runs on every component in the clone, inactive children too. Unity sends Awake
            // only to objects that are active, and to the others when they first become active.
            if (!asPrefab)
                foreach (var comp in copy.GetComponentsInChildren<Component>(true)) Engine.Register(comp);
            return original is Component oc ? (T)(object)map[oc] : (T)(object)copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var comp in source.m_components)
            {
                if (comp is Transform) continue;
                var clone = (Component)Engine.Shallow(comp);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[comp] = clone;
            }
            foreach (var child in source.transform.m_children.ToList())
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// Destruction takes effect at once here: the object equals null on the very next line, and
        /// OnDestroy is never sent. Unity delays destruction until after the current Update loop
        /// and then calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go)
            {
                var tree = go.GetComponentsInChildren<Transform>(true);
                foreach (var comp in go.GetComponentsInChildren<Component>(true)) if (!(comp is Transform)) Destroy(comp);
                foreach (var t in tree) t.gameObject.m_destroyed = t.m_destroyed = true;
                go.transform.SetParent(null, true);
            }
            else if (obj is Component comp)
            {
                if (comp is Behaviour b && b.enabled && comp.gameObject.IsLive) Engine.Message(b, "OnDisable");
                comp.gameObject.m_components.Remove(comp);
            }
            obj.m_destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only calls the constructor, so no Awake or OnEnable is sent, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Sprite : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_isPrefab;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
        }

        public bool activeSelf => m_active;
        /// <summary>
        /// Only flips the flag: no OnEnable or OnDisable is sent, as Unity would send.
        /// </summary>
        public void SetActive(bool value) => m_active = value;
        internal bool IsLive => this && !transform.root.gameObject.m_isPrefab;
        internal bool ActiveInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.ActiveInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var comp = (Component)Activator.CreateInstance(type);
            comp.m_gameObject = this;
            m_components.Add(comp);
            if (IsLive) Engine.Register(comp);
            return comp;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (!includeInactive && !m_active) return found.ToArray();
            found.AddRange(m_components.OfType<T>());
            foreach (var child in transform.m_children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var comp = t.gameObject.GetComponent<T>();
                if (comp != null) return comp;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                // OnDisable is sent on disabling, but OnEnable is never sent here, neither on
                // enabling nor on creation, unlike Unity.
                if (m_enabled && !value && gameObject.IsLive) Engine.Message(this, "OnDisable");
                m_enabled = value;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_routine = routine, m_owner = this };
            Engine.s_coroutines.Add(co);
            Engine.Step(co);
            return co;
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator m_routine;
        internal MonoBehaviour m_owner;
        internal float m_resumeAt;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    // The frame loop: the host calls RunFrame (one frame of 0.02 s) or Run (some seconds).
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Run(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds / Time.deltaTime); i < n; i++) RunFrame();
        }

        /// <summary>
        /// Each frame sends only Start and Update, in registration order. There is no FixedUpdate
        /// or LateUpdate pass, unlike Unity's frame.
        /// </summary>
        public static void RunFrame()
        {
            Time.time += Time.deltaTime;
            s_behaviours.RemoveAll(b => !b);
            foreach (var b in s_behaviours.ToList())
            {
                if (!b || !b.enabled || !b.gameObject.ActiveInHierarchy) continue;
                if (!b.m_started) { b.m_started = true; Message(b, "Start"); }
                if (b) Message(b, "Update");
            }
            foreach (var co in s_coroutines.ToList())
                if (Time.time >= co.m_resumeAt - 0.0001f) Step(co);
            Input.EndFrame();
        }

        internal static void Step(Coroutine co)
        {
            if (!co.m_owner || !co.m_owner.gameObject.ActiveInHierarchy || !co.m_routine.MoveNext()) { s_coroutines.Remove(co); return; }
            // Only WaitForSeconds delays a coroutine. Any other yielded value, WaitForFixedUpdate
            // or a Coroutine included, resumes one frame later, whereas Unity waits for the next
            // physics step or for that coroutine to finish.
            co.m_resumeAt = co.m_routine.Current is WaitForSeconds w ? Time.time + w.m_seconds : Time.time + Time.deltaTime;
        }

        internal static void Register(Component comp)
        {
            if (comp is Collider col) s_colliders.Add(col);
            if (comp is MonoBehaviour mb)
            {
                s_behaviours.Add(mb);
                Message(mb, "Awake");
            }
        }

        // Calls a Unity message (Awake, Start, Update...) declared on the behaviour's most derived type.
        internal static void Message(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{b.GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object Shallow(object value) => s_memberwise.Invoke(value, null);

        // Member-wise copy as Unity's serializer would: objects inside the cloned tree are mapped to
        // their copies, other engine objects stay shared, collections and [Serializable] data are copied.
        internal static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType || value is Delegate) return value;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                return copy;
            }
            var type = value.GetType();
            if (type.IsGenericType && value is IEnumerable && type.Namespace == "System.Collections.Generic")
                return Activator.CreateInstance(type, value);
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return value;
            var clone = Shallow(value);
            foreach (var f in Fields(type)) f.SetValue(clone, CopyValue(f.GetValue(value), map));
            return clone;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Every frame lasts exactly 0.02 s, and time starts at 0 and advances only when the host
        /// runs frames. In Unity, deltaTime varies from frame to frame.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float fixedDeltaTime => 0.02f;
    }

    public enum KeyCode
    {
        None = 0, Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8,
        E = 101, G = 103, H = 104, O = 111,
    }

    // Fed by the host: a press lasts one frame, a held mouse button until released.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
        static readonly HashSet<int> s_mouseDown = new HashSet<int>();
        static readonly HashSet<int> s_mouseHeld = new HashSet<int>();

        public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);
        public static bool GetMouseButtonDown(int button) => s_mouseDown.Contains(button);
        public static bool GetMouseButton(int button) => s_mouseHeld.Contains(button);

        public static void PressKey(KeyCode key) => s_keysDown.Add(key);
        public static void PressMouse(int button) { s_mouseDown.Add(button); s_mouseHeld.Add(button); }
        public static void ReleaseMouse(int button) => s_mouseHeld.Remove(button);
        internal static void EndFrame()
        {
            s_keysDown.Clear();
            s_mouseDown.Clear();
        }
    }

    public static class Random
    {
        static System.Random s_random = new System.Random();
        public static void InitState(int seed) => s_random = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[error] " + message);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = from.magnitude * to.magnitude;
            return d < 1e-10f ? 0f : (float)(Math.Acos(Math.Clamp(Dot(from, to) / d, -1f, 1f)) * 180.0 / Math.PI);
        }
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Cross(u, v);
            return v + q.w * t + Cross(u, t);
        }
        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            // Neither getter nor setter applies any parent's localScale. In Unity, a scaled parent
            // also scales its children's world offsets.
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Inverse(m_parent.rotation) * (value - m_parent.position);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Inverse(m_parent.rotation) * value;
        }
        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public Vector3 forward => rotation * Vector3.forward;

        // A direct child by name.
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.gameObject && c.name == n);
    }

    public struct AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4, Trigger = 9 }

    // Holds the parameters its placeholder declares; setting a trigger prints it.
    public class Animator : Behaviour
    {
        public List<AnimatorControllerParameter> m_declared = new List<AnimatorControllerParameter>();
        private Dictionary<int, float> m_values = new Dictionary<int, float>();

        public AnimatorControllerParameter[] parameters => m_declared.ToArray();
        public static int StringToHash(string name) => name.GetStableHashCode();

        public void Declare(AnimatorControllerParameterType type, params string[] names)
        {
            foreach (var n in names) m_declared.Add(new AnimatorControllerParameter { name = n, type = type });
        }
        bool Has(int id) => m_declared.Any(p => StringToHash(p.name) == id);

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) { if (Has(id)) m_values[id] = value; }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_values.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(string name, bool value) => SetFloat(name, value ? 1f : 0f);
        public void SetBool(int id, bool value) => SetFloat(id, value ? 1f : 0f);
        public bool GetBool(string name) => GetFloat(name) != 0f;
        public bool GetBool(int id) => GetFloat(id) != 0f;
        public void SetTrigger(string name)
        {
            if (!Has(StringToHash(name))) return;
            m_values[StringToHash(name)] = 1f;
            Console.WriteLine($"[anim] {transform.root.name}: {name}");
        }
        public void ResetTrigger(string name) => m_values.Remove(StringToHash(name));
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Vector3 extents => size * 0.5f;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    // A box collider: a center offset and a size in the object's space (scale ignored).
    public class Collider : Component
    {
        public Vector3 m_center;
        public Vector3 m_size = Vector3.one;
        /// <summary>
        /// The box keeps its local size, unrotated. Unity's bounds enclose the rotated and scaled
        /// collider.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + transform.rotation * m_center, m_size);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        // Moves there unless the object's collider would overlap another solid one, as the physics would stop it.
        public void MovePosition(Vector3 target)
        {
            var own = GetComponent<Collider>();
            if (own == null || !Physics.Overlaps(own, target - transform.position)) transform.position = target;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class LayerMask
    {
        static readonly string[] s_layers =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character",
            "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle",
        };
        public static int NameToLayer(string name) => Array.IndexOf(s_layers, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live(int mask)
        {
            Engine.s_colliders.RemoveAll(c => !c);
            return Engine.s_colliders.Where(c => c.gameObject.IsLive && c.gameObject.ActiveInHierarchy && (mask & (1 << c.gameObject.layer)) != 0).ToList();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return Live(layerMask).Where(c =>
            {
                var b = c.bounds;
                var e = b.extents;
                var closest = new Vector3(Math.Clamp(position.x, b.center.x - e.x, b.center.x + e.x),
                    Math.Clamp(position.y, b.center.y - e.y, b.center.y + e.y), Math.Clamp(position.z, b.center.z - e.z, b.center.z + e.z));
                return Vector3.Distance(closest, position) <= radius;
            }).ToArray();
        }

        internal static bool Overlaps(Collider collider, Vector3 offset)
        {
            var a = collider.bounds;
            return Live(LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "character")).Any(c =>
            {
                var b = c.bounds;
                return c.transform.root != collider.transform.root && Math.Abs(a.center.x + offset.x - b.center.x) < a.extents.x + b.extents.x
                    && Math.Abs(a.center.y + offset.y - b.center.y) < a.extents.y + b.extents.y && Math.Abs(a.center.z + offset.z - b.center.z) < a.extents.z + b.extents.z;
            });
        }

        // True when the segment enters a collider's box; one it starts inside is not hit, as in Unity.
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
        {
            hitInfo = default;
            float best = float.MaxValue;
            var dir = end - start;
            foreach (var c in Live(layerMask))
            {
                var b = c.bounds;
                float tMin = 0f, tMax = 1f;
                bool inside = true;
                float[] s = { start.x, start.y, start.z }, d = { dir.x, dir.y, dir.z }, lo = { b.center.x - b.extents.x, b.center.y - b.extents.y, b.center.z - b.extents.z }, hi = { b.center.x + b.extents.x, b.center.y + b.extents.y, b.center.z + b.extents.z };
                for (int i = 0; i < 3 && tMin <= tMax; i++)
                {
                    inside &= s[i] >= lo[i] && s[i] <= hi[i];
                    if (Math.Abs(d[i]) < 1e-6f) { if (s[i] < lo[i] || s[i] > hi[i]) tMax = -1f; continue; }
                    float t1 = (lo[i] - s[i]) / d[i], t2 = (hi[i] - s[i]) / d[i];
                    tMin = Math.Max(tMin, Math.Min(t1, t2));
                    tMax = Math.Min(tMax, Math.Max(t1, t2));
                }
                if (inside || tMin > tMax || tMin >= best) continue;
                best = tMin;
                hitInfo = new RaycastHit { collider = c, point = start + dir * tMin, distance = dir.magnitude * tMin };
            }
            return hitInfo.collider != null;
        }
    }

    public class ParticleSystem : Component
    {
        public float m_startLifetimeMultiplier = 1f;
        public MainModule main => new MainModule(this);
        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public float startLifetimeMultiplier { get => m_system.m_startLifetimeMultiplier; set => m_system.m_startLifetimeMultiplier = value; }
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.SceneManagement
{
    // Placeholder: src/ names this namespace and uses nothing from it.
    public struct Scene { }
}
