// Stand-in for the Unity engine, written for this project, which cannot have the real Unity here.
// Plain behaviour only (objects, components, hierarchy, lifecycle calls, maths); there is no renderer.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        string objectName = "";
        internal bool destroyed, destroying;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null (and to any other destroyed object).
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object
            => Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, false, position, rotation);

        static T Clone<T>(T original, Transform parent, bool stays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var copy = (T)original.MemberwiseClone();
                copy.name = original.name + "(Clone)";
                copy.destroyed = copy.destroying = false;
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copied = new List<Component>();
            GameObject root = CloneTree(source, map, copied);
            root.name = source.name + "(Clone)";
            foreach (var c in copied) Remap(c, map);

            Transform t = root.transform;
            t.localPosition = source.transform.position;
            t.rotation = source.transform.rotation;
            if (parent == null) EngineLoop.roots.Add(root);
            else t.Attach(parent, stays);
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            if (root.activeInHierarchy) GameObject.AwakeTree(root);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        // Copies a GameObject and its children; the copy is not yet placed in the scene.
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<Component> copied)
        {
            var copy = new GameObject(source.name, false) { hideFlags = source.hideFlags };
            copy.active = source.activeSelf;
            map[source] = copy;
            foreach (var c in source.components)
            {
                Component cc;
                if (c is Transform st)
                {
                    var nt = new Transform { localPosition = st.localPosition, rotation = st.rotation, localScale = st.localScale };
                    copy.transform = nt;
                    cc = nt;
                }
                else
                {
                    cc = (Component)c.MemberwiseClone();
                    cc.awakened = false;
                    copied.Add(cc);
                }
                map[c] = cc;
                copy.AttachComponent(cc);
            }
            foreach (var child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map, copied);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> objectFields = new();

        // Points fields that reference something inside the original hierarchy at the matching copy.
        static void Remap(Component copy, Dictionary<Object, Object> map)
        {
            Type type = copy.GetType();
            if (!objectFields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t is not null && t != typeof(object); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => typeof(Object).IsAssignableFrom(f.FieldType)));
                objectFields[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
                if (f.GetValue(copy) is Object value && map.TryGetValue(value, out var replacement))
                    f.SetValue(copy, replacement);
        }

        /// <summary>
        /// Destroys the object at once; Unity only marks it and destroys it after the current
        /// Update loop, so the object still compares unequal to null there until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void Destroy(Object obj, float t)
        {
            if (t <= 0) DestroyImmediate(obj);
            else if (obj is not null) EngineLoop.scheduled.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroying) return;
            // A Transform on its own is silently ignored below; Unity refuses to destroy a
            // Transform and logs an error.
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Transform) return;
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }

        /// <summary>
        /// Empty body; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = "" };
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;

        public Transform transform { get; internal set; }
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (GameObject g = this; g is not null; g = g.transform?.parentTransform?.gameObject)
                    if (!g.active) return false;
                return true;
            }
        }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }

        // register = false builds a bare object (no Transform, not in the scene) for Instantiate.
        internal GameObject(string name, bool register)
        {
            this.name = name;
            if (!register) return;
            transform = new Transform();
            AttachComponent(transform);
            EngineLoop.roots.Add(this);
        }

        internal void AttachComponent(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.behaviours.Add(mb);
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) AwakeTree(this);
        }

        // Runs Awake on components not yet awakened, here and in descendants active in hierarchy.
        internal static void AwakeTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) return;
                if (!c.awakened && !c.destroyed) c.RunAwake();
            }
            foreach (var child in go.transform.children.ToArray())
                if (!go.destroyed && child.gameObject.activeInHierarchy) AwakeTree(child.gameObject);
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        // Self first, then children depth-first.
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(list, includeInactive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("Cannot add component of type " + type);
            var c = (Component)Activator.CreateInstance(type, true);
            AttachComponent(c);
            if (activeInHierarchy) c.RunAwake();
            return c;
        }

        public static GameObject Find(string name)
        {
            foreach (var root in EngineLoop.roots.ToArray())
            {
                GameObject found = FindIn(root, name);
                if (found is not null) return found;
            }
            return null;
        }

        static GameObject FindIn(GameObject go, string name)
        {
            if (go.destroyed || !go.activeInHierarchy) return null;
            if (go.name == name) return go;
            foreach (var child in go.transform.children)
            {
                GameObject found = FindIn(child.gameObject, name);
                if (found is not null) return found;
            }
            return null;
        }

        internal void DestroyNow()
        {
            destroying = true;
            foreach (var child in transform.children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (var c in components.ToArray())
                if (c is not Transform && !c.destroyed && !c.destroying) c.DestroyNow();
            if (transform.parentTransform is not null) transform.parentTransform.children.Remove(transform);
            else EngineLoop.roots.Remove(this);
            transform.parentTransform = null;
            transform.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal bool awakened;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => gameObject is null ? base.name : gameObject.name;
            set { if (gameObject is null) base.name = value; else gameObject.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void RunAwake()
        {
            awakened = true;
            EngineLoop.Call(this, "Awake");
        }

        internal void DestroyNow()
        {
            destroying = true;
            if (awakened) EngineLoop.Call(this, "OnDestroy");
            gameObject?.components.Remove(this);
            if (this is MonoBehaviour mb) EngineLoop.behaviours.Remove(mb);
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();

        public Transform parent => parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * Vector3.forward;

        // No rotation or scale in the hierarchy: world position is the parent's plus the local one.
        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform is null ? value : value - parentTransform.position;
        }

        // Direct child by name; "a/b/c" walks a path.
        public Transform Find(string name)
        {
            Transform current = this;
            foreach (var part in name.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Attach(parent, worldPositionStays);
            if (gameObject.activeInHierarchy) GameObject.AwakeTree(gameObject);
        }

        // Re-parents without running Awake.
        internal void Attach(Transform newParent, bool worldPositionStays)
        {
            if (newParent is not null && newParent.destroyed) newParent = null;
            if (ReferenceEquals(newParent, parentTransform)) return;
            for (Transform p = newParent; p is not null; p = p.parentTransform)
                if (ReferenceEquals(p, this)) return;
            Vector3 world = position;
            if (parentTransform is not null) parentTransform.children.Remove(this);
            else EngineLoop.roots.Remove(gameObject);
            parentTransform = newParent;
            if (newParent is null) EngineLoop.roots.Add(gameObject);
            else newParent.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Animator : Behaviour
    {
        public static int StringToHash(string name) => name.GetStableHashCode();
    }

    public enum AnimatorControllerParameterType { Int = 3, Bool = 4 }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 up => new(0, 1, 0);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0, 0, 0, 1);

        // v' = v + 2w(q x v) + 2 q x (q x v)
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float tx = 2 * (q.y * v.z - q.z * v.y);
            float ty = 2 * (q.z * v.x - q.x * v.z);
            float tz = 2 * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        // No decoding: only checks the PNG header and takes the size from the IHDR chunk.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // JPG data is rejected here, while Unity's LoadImage also loads JPG; markNonReadable
            // is ignored.
            if (data is null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16, 4));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20, 4));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public static class SystemInfo
    {
        // Settable by the host; Null means headless.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Advances only by the deltaTime passed to each frame; Unity's value follows the real
        /// clock.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 0 at load, so every run repeats the same numbers; Unity picks a different
        /// seed at each start.
        /// </summary>
        static System.Random rng = new(0);

        /// <summary>
        /// NextSingle never returns 1, while Unity's value can be 1.
        /// </summary>
        public static float value => rng.NextSingle();
        public static void InitState(int seed) => rng = new System.Random(seed);
    }

    // Not Unity API: the stand-in's own frame driver, called by the host.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> roots = new();
        internal static readonly List<MonoBehaviour> behaviours = new(); // in creation order
        internal static readonly List<(Object obj, float due)> scheduled = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;

            var due = scheduled.Where(s => s.due <= Time.time).ToList();
            scheduled.RemoveAll(s => s.due <= Time.time);
            foreach (var s in due) Object.DestroyImmediate(s.obj);

            // Only Update is called; unlike Unity, Start, LateUpdate, OnEnable and OnDisable never
            // run.
            foreach (var b in behaviours.ToArray())
                if (!b.destroyed && b.awakened && b.enabled && b.gameObject.activeInHierarchy)
                    Call(b, "Update");
        }

        public static void Clear()
        {
            foreach (var go in roots.ToArray()) Object.DestroyImmediate(go);
            scheduled.Clear();
        }

        // Invokes a parameterless instance method (any visibility, most derived declaration), if any.
        internal static void Call(Component target, string methodName)
        {
            var key = (target.GetType(), methodName);
            if (!methods.TryGetValue(key, out var method))
            {
                for (Type t = key.Item1; t is not null && t != typeof(Object) && method is null; t = t.BaseType)
                    method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            if (method is null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e) when (e.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
