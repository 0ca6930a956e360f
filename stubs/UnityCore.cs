// Stand-in for the Unity engine's core types: objects in one scene list, components, transforms,
// vector maths, time and a frame runner (StubEngine) that calls the behaviours' Start and Update
// as the engine would. Plain state; no rendering or physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private static int _nextId = 1;
        private int _id = _nextId++;

        private string _name;

        /// <summary>A component's name is its GameObject's, read and set.</summary>
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : _name;
            set
            {
                if (this is Component c && c.gameObject != null) c.gameObject.name = value;
                else _name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destruction happens at once and calls no OnDisable or OnDestroy; Unity defers it to the
        /// end of the frame and calls both.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                go.transform.SetParent(null);
                GameObject.All.Remove(go);
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                }
            }
            else if (obj is Component c && obj is not Transform)
            {
                c.gameObject.components.Remove(c);
            }
            if (obj != null)
            {
                obj.destroyed = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go)
            {
                return (T)(Object)Cloner.Clone(go, null);
            }
            if (original is Component c)
            {
                GameObject copy = Cloner.Clone(c.gameObject, null);
                return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)];
            }
            // This is a shallow copy, so reference fields such as lists stay shared with the
            // original; Unity's Instantiate copies the object's serialized data.
            var clone = (T)original.MemberwiseClone();
            clone._id = _nextId++;
            (clone as ScriptableObject)?.MarkLoaded();
            return clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            t.position = position;
            t.rotation = rotation;
            return clone;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        {
            T clone = Instantiate(original);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            t.SetParent(parent, worldPositionStays);
            return clone;
        }

        /// <summary>Destroys the object once the delay has passed, at the end of a frame.</summary>
        public static void Destroy(Object obj, float t)
        {
            StubEngine.Later.Add((Time.time + t, obj));
        }

        /// <summary>Keeps the object's root through scene loads.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null)
            {
                // For a child object, its root is kept here; Unity applies DontDestroyOnLoad only
                // to root objects and warns for others.
                go.transform.root.gameObject.kept = true;
            }
        }

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object
        {
            return FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if ((!includeInactive && !go.activeInHierarchy) || go.transform.root.gameObject.isAsset)
                {
                    continue;
                }
                if (go is T g)
                {
                    found.Add(g);
                }
                found.AddRange(go.components.OfType<T>());
            }
            return found.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : base.Equals(other);

        public override int GetHashCode() => _id;

        public override string ToString() => name;
    }

    /// <summary>Copies a GameObject hierarchy: components' fields are copied, references inside the hierarchy remapped.</summary>
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, parent, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component src && !(src is Transform))
                {
                    CopyFields(src, (Component)pair.Value, map);
                    if (pair.Value is Behaviour fresh)
                    {
                        fresh.started = false;
                    }
                }
            }
            foreach (Object o in map.Values)
            {
                if (o is Behaviour b && b.gameObject.activeInHierarchy)
                {
                    StubEngine.Invoke(b, "Awake");
                    StubEngine.Invoke(b, "OnEnable");
                }
            }
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(parent == null ? original.name + "(Clone)" : original.name);
            map[original] = go;
            if (original.transform is RectTransform)
            {
                go.AddComponent(typeof(RectTransform));
            }
            map[original.transform] = go.transform;
            go.tag = original.tag;
            go.layer = original.layer;
            go.SetActive(original.activeSelf);
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.Attach(go);
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in original.transform.children)
            {
                Copy(child.gameObject, go.transform, map);
            }
            return go;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>) && f.DeclaringType.Namespace == "UnityEngine")
                    {
                        continue;
                    }
                    // Every field is copied, private and unserialized ones too, and arrays or
                    // dictionaries stay shared; Unity copies only serialized fields, duplicating
                    // serialized arrays, and leaves the rest at their initial values.
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o)
            {
                return map.TryGetValue(o, out Object m) ? m : o;
            }
            if (v is ICloneable c && v.GetType().Namespace == "Unity.Netcode")
            {
                return c.Clone();
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list)
                {
                    copy.Add(Remap(e, map));
                }
                return copy;
            }
            return v;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class ScriptableObject : Object
    {
        /// <summary>Every definition that exists, as the engine's loaded assets.</summary>
        internal static readonly List<ScriptableObject> Loaded = new List<ScriptableObject>();

        public ScriptableObject() => MarkLoaded();

        internal void MarkLoaded() => Loaded.Add(this);

        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        /// <summary>A prefab asset: instantiated from, never found in the scene.</summary>
        internal bool isAsset;

        /// <summary>Marked DontDestroyOnLoad: a scene load leaves it.</summary>
        internal bool kept;

        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            All.Add(this);
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours, and Awake on first activation.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, keeping its parent and children.
                Transform old = transform;
                t.localPosition = old.localPosition;
                t.SetParent(old.parent, false);
                old.SetParent(null, false);
                foreach (Transform child in old.children.ToArray())
                {
                    child.SetParent(t, false);
                }
                components.Remove(old);
                transform = t;
            }
            components.Add(c);
            // Awake and OnEnable run even on an inactive object or a disabled behaviour; Unity
            // holds Awake until the object is active and OnEnable until the behaviour is enabled.
            if (c is Behaviour mb)
            {
                StubEngine.Invoke(mb, "Awake");
                StubEngine.Invoke(mb, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        /// <summary>
        /// Every primitive gets a BoxCollider here; Unity gives a sphere a SphereCollider, a
        /// capsule a CapsuleCollider, and a plane or quad a MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// Only an exact name matches; Unity's GameObject.Find also accepts a slash-separated path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject[] FindGameObjectsWithTag(string tag) => All.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject.transform;

        public string tag => gameObject.tag;

        internal void Attach(GameObject go)
        {
            gameObject = go;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children)
            {
                Collect(child, found, includeInactive);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            // Inactive parents are searched whatever includeInactive says; Unity skips components
            // on inactive objects unless it is true.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default(T);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            // Parent rotation and scale are ignored, so a child at local (1,0,0) under a parent at
            // (5,0,0) turned 90 degrees about y sits at (6,0,0); Unity would place it at (5,0,-1).
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Quaternion rotation
        {
            // The world rotation equals the local one, whatever the parents' rotation; Unity
            // composes it with every parent's rotation.
            get => localRotation;
            set => localRotation = value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        public void LookAt(Vector3 target, Vector3 worldUp) => LookAt(target);

        public void LookAt(Transform target) => LookAt(target.position);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == p)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null)
            {
                return;
            }
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Min(index, _parent.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Only a direct child's exact name matches; Unity's Transform.Find also follows
        /// slash-separated paths to deeper children.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        internal bool started;

        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine does not run now: its first step comes in the LateUpdate pass of the
            // next frame; Unity runs it up to its first yield inside StartCoroutine.
            coroutines.Add(routine);
            return new Coroutine();
        }

        public void StopAllCoroutines() => coroutines.Clear();
    }

    public class Coroutine
    {
    }

    public class WaitForSeconds
    {
        internal readonly float until;

        public WaitForSeconds(float seconds)
        {
            until = Time.time + seconds;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3(float x, float y) : this(x, y, 0f)
        {
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => ToString("F2");

        public string ToString(string format) => $"({x.ToString(format)}, {y.ToString(format)}, {z.ToString(format)})";

        public void Normalize() => this = normalized;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
        {
            Vector3 d = target - current;
            float m = d.magnitude;
            return m <= maxDelta || m == 0f ? target : current + d / m * maxDelta;
        }
    }

    /// <summary>A rotation kept as Euler angles in degrees; multiplying a vector turns it about the y axis.</summary>
    public struct Quaternion
    {
        private Vector3 _euler;

        public static Quaternion identity => new Quaternion();

        public Vector3 eulerAngles => _euler;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { _euler = new Vector3(x, y, z) };

        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        /// <summary>
        /// Only the heading about the vertical axis is kept, so pitch toward the target and the up
        /// vector are lost; Unity's LookRotation gives the full rotation.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward) => Euler(0f, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 0f);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => LookRotation(forward);

        // Rotations here are turns about the vertical axis, so they combine by adding angles.
        public static Quaternion operator *(Quaternion a, Quaternion b) => Euler(a._euler + b._euler);

        public static Quaternion Inverse(Quaternion q) => Euler(-q._euler);

        public static float Angle(Quaternion a, Quaternion b) => Mathf.Abs(DeltaYaw(a, b));

        /// <summary>
        /// Only the y angle is interpolated, along the shorter way, and x and z become zero;
        /// Unity's Slerp blends full rotations.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => Euler(0f, a._euler.y + DeltaYaw(a, b) * Mathf.Clamp01(t), 0f);

        private static float DeltaYaw(Quaternion a, Quaternion b)
        {
            float d = (b._euler.y - a._euler.y) % 360f;
            return d > 180f ? d - 360f : d < -180f ? d + 360f : d;
        }

        public override string ToString() => _euler.ToString();

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float r = q._euler.y * Mathf.Deg2Rad;
            float c = Mathf.Cos(r);
            float s = Mathf.Sin(r);
            // The x and z angles are ignored and only the turn about y is applied; y=90 maps
            // (1,0,0) to (0,0,-1), as in Unity, but Unity would also apply pitch and roll.
            return new Vector3(v.x * c + v.z * s, v.y, -v.x * s + v.z * c);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Infinity = float.PositiveInfinity;

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>
        /// This uses a fixed absolute tolerance of 1e-5; Unity's Approximately scales its tolerance
        /// with the larger operand's magnitude.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime => time;
        /// <summary>
        /// timeScale is stored but never applied, since RunFrame uses deltaTime as given; in Unity,
        /// deltaTime and time scale with it.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>Where the game keeps its saves; the host sets it.</summary>
        public static bool isFocused { get; set; } = true;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "saves");
    }

    /// <summary>The engine's player loop: each frame advances time, runs Start once, Update, LateUpdate and coroutines.</summary>
    public static class StubEngine
    {
        internal static readonly List<(float, Object)> Later = new List<(float, Object)>();

        /// <summary>Destroys every object but the given ones and the assets, as a new game start would, and moves time on.</summary>
        public static void Reset(params GameObject[] keep)
        {
            Unload(g => keep.Contains(g));
            Later.Clear();
            Unity.Netcode.NetworkManager.Singleton = null;
            Time.time += 60f;
        }

        /// <summary>Destroys the scene's root objects but the assets and those kept.</summary>
        internal static void Unload(Func<GameObject, bool> kept)
        {
            foreach (GameObject g in GameObject.All.Where(g => g.transform.parent == null && !g.isAsset && !kept(g)).ToArray())
            {
                Object.Destroy(g);
            }
        }

        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Behaviour[] live = Object.FindObjectsOfType<Behaviour>().Where(b => b.enabled).ToArray();
            foreach (Behaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                Invoke(b, "Start");
            }
            foreach (Behaviour b in live)
            {
                Invoke(b, "Update");
            }
            foreach (Behaviour b in live)
            {
                Invoke(b, "LateUpdate");
                if (b is not MonoBehaviour mb)
                {
                    continue;
                }
                foreach (IEnumerator routine in mb.coroutines.ToArray())
                {
                    // Unity waits for a yielded Coroutine or nested routine to finish, but here
                    // the next step comes one frame later; routines of disabled behaviours also
                    // pause here, while in Unity they keep running.
                    if (routine.Current is WaitForSeconds w && Time.time < w.until)
                    {
                        continue;
                    }
                    if (!routine.MoveNext())
                    {
                        mb.coroutines.Remove(routine);
                    }
                }
            }
            DestroyDue();
        }

        private static void DestroyDue()
        {
            foreach ((float, Object) d in Later.Where(d => d.Item1 <= Time.time).ToArray())
            {
                Later.Remove(d);
                Object.Destroy(d.Item2);
            }
        }

        internal static void Invoke(Behaviour b, string method)
        {
            for (Type t = b.GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(b, null);
                    return;
                }
            }
        }
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code;
    }

    public class Locale
    {
        public LocaleIdentifier Identifier;
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        public List<Locale> Locales = new List<Locale>();
    }

    public static class LocalizationSettings
    {
        /// <summary>The languages the game ships.</summary>
        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider
        {
            Locales = "zh-Hans zh-Hant en fr de it ja ko pt ru es tr uk".Split(' ').Select(c => new Locale { Identifier = { Code = c } }).ToList()
        };

        /// <summary>The language chosen in the game's settings.</summary>
        public static Locale SelectedLocale { get; set; }
    }
}
