// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, components and the
// frame loop). The engine cannot be had here; this is a small working replacement written from the
// calls the plug-in makes, not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        static int lastId;
        internal static readonly List<Object> all = new List<Object>();
        [NonSerialized] internal int id = ++lastId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";

        public Object() { all.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public int GetInstanceID() { return id; }
        public override string ToString() { return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object o) { return o is Object other ? this == other : o == null && IsNull(this); }
        public override int GetHashCode() { return id; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original, null, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Cloner.Clone(original, parent, false, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Cloner.Clone(original, null, true, position, rotation); }

        /// <summary>Destroyed at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) Engine.toDestroy.Add(obj); }
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) Engine.timed.Add(new KeyValuePair<Object, float>(obj, Time.time + t)); }
        /// <summary>
        /// The body is empty because there are no scenes here, so nothing is ever unloaded; Unity
        /// moves the object into its DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType(typeof(T), sortMode).Cast<T>().ToArray();
        }
        /// <summary>Live objects on active GameObjects only.</summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            return all.Where(o => !o.destroyed && type.IsInstanceOfType(o)
                && (o is Component c ? c.gameObject.activeInHierarchy : o is GameObject g && g.activeInHierarchy)).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public sealed class GameObject : Object
    {
        internal static GameObject adding;
        internal readonly List<Component> comps = new List<Component>();
        bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            adding = this;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            comps.Add(transform);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            adding = this;
            var c = (Component)Activator.CreateInstance(type, true);
            comps.Add(c);
            Engine.RefreshComponent(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return comps.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return Walk(type, includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Walk(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return Walk(type, includeInactive).ToArray(); }
        public T[] GetComponents<T>() { return comps.Where(typeof(T).IsInstanceOfType).Cast<T>().ToArray(); }
        /// <summary>
        /// This also looks on inactive GameObjects, unlike Unity, whose GetComponentInParent skips
        /// them unless includeInactive is set.
        /// </summary>
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        internal IEnumerable<Component> Walk(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in comps.ToArray()) if (type.IsInstanceOfType(c)) yield return c;
            foreach (Transform k in transform.children.ToArray())
                foreach (Component c in k.gameObject.Walk(type, includeInactive)) yield return c;
        }

        /// <summary>
        /// This adds a bare Collider and no MeshFilter, while Unity gives a primitive a MeshFilter
        /// with its mesh and a matching collider such as a BoxCollider or SphereCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] readonly GameObject owner;
        protected Component() { owner = GameObject.adding; }

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return owner.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return owner.GetComponentsInChildren(type, includeInactive); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInParent<T>() { return (T)(object)owner.GetComponentInParent(typeof(T)); }
        public Component GetComponentInParent(Type type) { return owner.GetComponentInParent(type); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        [NonSerialized] internal bool enabledState;
        public bool enabled
        {
            get { return isEnabled; }
            set { if (isEnabled == value) return; isEnabled = value; Engine.RefreshComponent(this); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        protected MonoBehaviour() { Engine.behaviours.Add(this); }
    }

    public class Transform : Component
    {
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        [NonSerialized] Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        /// <summary>
        /// With worldPositionStays only the world position and rotation are kept and the local
        /// scale is left as it was, while Unity also adjusts the scale to keep the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
            Engine.Refresh(gameObject);
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }
        /// <summary>
        /// On a root object this does nothing, while Unity moves the object last among the scene's
        /// roots.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }
        public Vector3 position
        {
            get { return parentT == null ? localPos : parentT.TransformPoint(localPos); }
            set { localPos = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRot : parentT.rotation * localRot; }
            set { localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 lossyScale { get { return parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl); } }
        public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localRot * Vector3.Scale(localScl, p) + localPos;
            return parentT == null ? v : parentT.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRot) * (p - localPos);
            return new Vector3(v.x / localScl.x, v.y / localScl.y, v.z / localScl.z);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Bottom-left, top-left, top-right, bottom-right of the rect, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // The rect's size is always sizeDelta because the anchors are ignored; in Unity that
            // holds only when anchorMin equals anchorMax, and otherwise the parent's size is added
            // in.
            float x0 = -pivot.x * sizeDelta.x, y0 = -pivot.y * sizeDelta.y;
            float x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            corners[0] = TransformPoint(new Vector3(x0, y0, 0f));
            corners[1] = TransformPoint(new Vector3(x0, y1, 0f));
            corners[2] = TransformPoint(new Vector3(x1, y1, 0f));
            corners[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return Engine.keys.Contains(key); }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// This draws from [0, 1) with an unseeded generator, while Unity's Random.value can also
        /// return 1 and can be seeded through InitState.
        /// </summary>
        public static float value { get { return (float)rng.NextDouble(); } }
    }

    public static class Debug
    {
        public static void Log(object message) { Engine.Write("Info", "Unity Log", message); }
        public static void LogWarning(object message) { Engine.Write("Warning", "Unity Log", message); }
        public static void LogError(object message) { Engine.Write("Error", "Unity Log", message); }
    }

    public static class Resources
    {
        static Font builtinFont;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.all.OfType<T>().Where(o => !o.destroyed).ToArray(); }
        /// <summary>
        /// Only the LegacyRuntime.ttf font is known here, so every other path throws, including
        /// ones Unity does provide.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf")
                return (T)(object)(builtinFont ?? (builtinFont = Font.CreateDynamicFontFromOSFont("LegacyRuntime", 16)));
            throw new ArgumentException(path + " is not a valid builtin resource.");
        }
    }

    /// <summary>
    /// The host's side of the engine: runs frames, presses keys and carries log lines out.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> toDestroy = new List<Object>();
        internal static readonly List<KeyValuePair<Object, float>> timed = new List<KeyValuePair<Object, float>>();
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        internal static bool building;
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        static readonly string[] frameMessages = { "FixedUpdate", "Update", "LateUpdate" };

        /// <summary>level, source, text of every log line (Debug.Log and plug-in loggers).</summary>
        public static event Action<string, string, string> LogWritten;
        public static void Write(string level, string source, object message) { LogWritten?.Invoke(level, source, message == null ? "Null" : message.ToString()); }

        /// <summary>The key counts as pressed during the next frame only.</summary>
        public static void PressKey(KeyCode key) { keys.Add(key); }

        /// <summary>Runs one frame: Start, FixedUpdate, Update, LateUpdate, then end-of-frame destroys.</summary>
        public static void Step(float dt)
        {
            // FixedUpdate runs exactly once per step with the same deltaTime as Update, while
            // Unity runs it zero or more times on a fixed timestep and reports fixedDeltaTime
            // inside it.
            Time.deltaTime = dt; Time.time += dt; Time.unscaledTime += dt; Time.frameCount++;
            List<MonoBehaviour> list = behaviours.Where(Runs).OrderBy(Order).ToList();
            foreach (MonoBehaviour b in list) if (!b.started && Runs(b)) { b.started = true; Send(b, "Start"); }
            foreach (string m in frameMessages)
                foreach (MonoBehaviour b in list) if (Runs(b)) Send(b, m);
            keys.Clear();
            foreach (var kv in timed.Where(kv => kv.Value <= Time.time).ToList()) { timed.Remove(kv); toDestroy.Add(kv.Key); }
            while (toDestroy.Count > 0)
            {
                Object[] batch = toDestroy.ToArray();
                toDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        static bool Runs(MonoBehaviour b) { return b.awoken && !b.destroyed && b.enabled && b.gameObject.activeInHierarchy; }
        static int Order(MonoBehaviour b)
        {
            var a = b.GetType().GetCustomAttribute<DefaultExecutionOrder>();
            return a != null ? a.order : 0;
        }

        /// <summary>Calls a message method (private ones too, base classes included) by reflection.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            string key = b.GetType().FullName + "." + message;
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        /// <summary>Awake (once, when first active in hierarchy), then OnEnable/OnDisable as the state changes.</summary>
        internal static void RefreshComponent(Component c)
        {
            if (building || c.destroyed) return;
            bool active = c.gameObject.activeInHierarchy;
            var mb = c as MonoBehaviour;
            if (mb != null && active && !mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            var b = c as Behaviour;
            if (b == null || b.destroyed) return;
            bool on = active && b.enabled && (mb == null || mb.awoken);
            if (on == b.enabledState) return;
            b.enabledState = on;
            if (mb != null) Send(mb, on ? "OnEnable" : "OnDisable");
        }

        internal static void Refresh(GameObject go)
        {
            if (building) return;
            foreach (Component c in go.comps.ToArray()) RefreshComponent(c);
            foreach (Transform k in go.transform.children.ToArray()) Refresh(k.gameObject);
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform k in go.transform.children.ToArray()) DestroyNow(k.gameObject);
                foreach (Component c in go.comps.ToArray()) Kill(c);
                go.transform.SetParent(null, false);
            }
            else if (o is Component comp)
            {
                // Destroying a Transform is ignored without a word here; Unity also refuses it but
                // logs an error.
                if (o is Transform) return;
                Kill(comp);
                comp.gameObject.comps.Remove(comp);
                return;
            }
            o.destroyed = true;
            Object.all.Remove(o);
        }

        static void Kill(Component c)
        {
            if (c is Behaviour b && b.enabledState) { b.enabledState = false; if (c is MonoBehaviour m0) Send(m0, "OnDisable"); }
            if (c is MonoBehaviour mb) { if (mb.awoken) Send(mb, "OnDestroy"); behaviours.Remove(mb); }
            c.destroyed = true;
            Object.all.Remove(c);
        }
    }

    /// <summary>
    /// Instantiate: a GameObject hierarchy gets fresh components (field initialisers run), their
    /// serialised fields copied (every field of engine types, public ones of the rest, never
    /// [NonSerialized] or readonly ones), references inside the hierarchy remapped and lists copied.
    /// Awake runs only once the whole copy stands, and only where it is active in hierarchy.
    /// </summary>
    static class Cloner
    {
        internal static Object Clone(Object src, Transform parent, bool placed, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (!(src is GameObject sgo))
            {
                // A component passed alone becomes a bare copy attached to whichever GameObject
                // was last being built, while Unity clones the component's whole GameObject and
                // returns the matching component.
                var copy = (Object)Activator.CreateInstance(src.GetType(), true);
                Copy(src, copy, map);
                copy.name = src.name + "(Clone)";
                return copy;
            }
            Engine.building = true;
            GameObject root;
            try
            {
                root = Build(sgo, map);
                foreach (var kv in map) if (kv.Key is Component) Copy(kv.Key, kv.Value, map);
                if (parent != null) root.transform.SetParent(parent, false);
                if (placed) { root.transform.position = pos.Value; root.transform.rotation = rot.Value; }
                root.name = sgo.name + "(Clone)";
            }
            finally { Engine.building = false; }
            Engine.Refresh(root);
            return root;
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.comps) if (!(c is Transform)) map[c] = go.AddComponent(c.GetType());
            foreach (Transform k in src.transform.children)
            {
                GameObject kid = Build(k.gameObject, map);
                kid.transform.SetParent(go.transform, false);
            }
            if (!src.activeSelf) go.SetActive(false);
            return go;
        }

        static void Copy(Object src, Object dst, Dictionary<Object, Object> map)
        {
            Assembly engine = typeof(Object).Assembly;
            for (Type t = src.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // For types outside the engine, private fields marked [SerializeField] are
                    // skipped, though Unity copies them.
                    if (f.IsNotSerialized || f.IsInitOnly || (!f.IsPublic && t.Assembly != engine)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object r) ? r : o;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList l && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object x in l) copy.Add(Remap(x, map));
                return copy;
            }
            // Objects of plain classes are returned as they are, so the source and the clone share
            // one instance, while Unity copies a [Serializable] class field by value.
            return v;
        }
    }
}
