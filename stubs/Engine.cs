// Stand-in for the game engine (UnityEngine): the object model, copies, life cycle and frames.
// Plain: it does the least that lets the plugin's code run and its results show.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        // every live object that is no component, assets included
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        static int _nextId;
        internal bool m_destroyed;
        readonly int m_id = ++_nextId;
        string m_name = "";

        public Object() { if (!(this is Component)) Live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) =>
            IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => m_id;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) Frames.Pending.Add((Time.time + t, obj));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.Remove();
            else if (obj is Component c) c.Remove();
            else { obj.m_destroyed = true; Live.Remove(obj); }
        }

        /// <summary>
        /// This does nothing in the stub, which has no scene loads; Unity moves the object's root
        /// into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sort mode is ignored, so results always come in the order of GameObject.All; Unity
        /// sorts them by instance ID when InstanceID is given.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var scene = GameObject.All.Where(g => g.InScene && g.activeInHierarchy).ToList();
            if (typeof(T) == typeof(GameObject)) return scene.Cast<T>().ToArray();
            return scene.SelectMany(g => g.Components.OfType<T>()).ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Clone(original, parent, false, position, rotation);

        static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (original is Material mat) return (T)(Object)new Material(mat) { name = mat.name + "(Clone)" };
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (src == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                // A copy of anything but a GameObject, Material or component takes every instance
                // field here, private and non-serialized ones too; Unity's Instantiate of, say, a
                // ScriptableObject copies only its serialized fields.
                CopyFields(original, copy, map, false);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject dst = CloneTree(src, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map, true);
            dst.name = src.name + "(Clone)";
            Transform t = dst.transform;
            t.SetParentRaw(parent);
            if (pos.HasValue)
            {
                t.position = pos.Value;
                t.rotation = rot.Value;
            }
            else if (parent != null && worldStays)
            {
                t.position = src.transform.position;
                t.rotation = src.transform.rotation;
            }
            GameObject.Activate(dst);
            return original is GameObject ? (T)(Object)dst : (T)map[original];
        }

        static GameObject CloneTree(GameObject s, Dictionary<object, object> map)
        {
            var g = new GameObject(s.name) { layer = s.layer };
            g.m_active = s.m_active;
            map[s] = g;
            map[s.transform] = g.transform;
            g.transform.localPosition = s.transform.localPosition;
            g.transform.localRotation = s.transform.localRotation;
            g.transform.localScale = s.transform.localScale;
            foreach (var c in s.Components.Skip(1))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (Transform ch in s.transform)
                CloneTree(ch.gameObject, map).transform.SetParentRaw(g.transform);
            return g;
        }

        static readonly Dictionary<(Type, bool), FieldInfo[]> FieldCache = new Dictionary<(Type, bool), FieldInfo[]>();

        // serializedOnly: the fields a copy of a component takes (public or [SerializeField], of a
        // type that Serialized keeps); a plain class is copied whole.
        static FieldInfo[] Fields(Type t, bool serializedOnly)
        {
            if (FieldCache.TryGetValue((t, serializedOnly), out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type x = t; x != null && x != typeof(Object) && x != typeof(object); x = x.BaseType)
                foreach (var f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && serializedOnly || f.IsLiteral) continue;
                    if (f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (serializedOnly && (!f.IsPublic && !f.IsDefined(typeof(SerializeField)) || !Serialized(f.FieldType))) continue;
                    if (x == typeof(Component) || x == typeof(Behaviour) && f.Name != "m_enabled") continue;
                    list.Add(f);
                }
            return FieldCache[(t, serializedOnly)] = list.ToArray();
        }

        // A field of a plain class or struct of the game's or the plug-in's own, or a list or
        // array of them, is copied only when that type is [Serializable]; else the copy keeps the
        // value its own initializer gives.
        static bool Serialized(Type t)
        {
            if (t.IsArray) t = t.GetElementType();
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) t = t.GetGenericArguments()[0];
            // Any type in a System namespace passes, so a Dictionary or HashSet field is taken,
            // and CopyValue then hands the clone the original's own instance; Unity does not
            // serialize such collections, so its clone keeps what the field initializer gives.
            return t.IsSerializable || typeof(Object).IsAssignableFrom(t)
                || t.Namespace != null && (t.Namespace.StartsWith("System") || t.Namespace.StartsWith("UnityEngine"));
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map, bool serializedOnly)
        {
            foreach (var f in Fields(from.GetType(), serializedOnly))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal || v is Delegate || v is Type) return v;
            if (t.IsValueType)
            {
                if (Fields(t, false).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum)) return v;
                object box = RuntimeHelpers.GetUninitializedObject(t);
                foreach (var f in Fields(t, false)) f.SetValue(box, CopyValue(f.GetValue(v), map));
                return box;
            }
            // A plain object reached twice is copied once, so the clone keeps shared references
            // and cycles; Unity's serializer, without [SerializeReference], gives each field its
            // own copy.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in (IList)v) nl.Add(CopyValue(e, map));
                return nl;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return v;
            // The copy keeps the runtime type of the value; Unity serializes a plain field by its
            // declared type, so a subclass instance comes back as the base class.
            object c = RuntimeHelpers.GetUninitializedObject(t);
            map[v] = c;
            foreach (var f in Fields(t, false)) f.SetValue(c, CopyValue(f.GetValue(v), map));
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool m_active = true;
        // bundle assets and the game's prefabs: never in the scene
        internal bool m_asset;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            All.Add(this);
        }

        public int layer;
        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !m_destroyed && !transform.root.gameObject.m_asset;

        internal void Attach(Component c)
        {
            c.m_go = this;
            Components.Add(c);
        }

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            if (!value) Deactivate(this);
            m_active = value;
            if (value) Activate(this);
        }

        // Awake and OnEnable for every component that becomes active in the scene
        internal static void Activate(GameObject go)
        {
            if (!go.InScene || !go.activeInHierarchy) return;
            foreach (var c in go.Components.ToList()) if (!c.m_destroyed) Wake(c);
            foreach (var ch in go.transform.Children.ToList()) Activate(ch.gameObject);
        }

        static void Wake(Component c)
        {
            if (!c.m_awoken) { c.m_awoken = true; Frames.Call(c, "Awake"); }
            if (!c.m_enabledCalled && (!(c is Behaviour b) || b.enabled) && !c.m_destroyed)
            { c.m_enabledCalled = true; Frames.Call(c, "OnEnable"); }
        }

        internal static void Deactivate(GameObject go, bool check = true)
        {
            if (check && (!go.InScene || !go.activeInHierarchy)) return;
            foreach (var c in go.Components.ToList())
                if (c.m_enabledCalled) { c.m_enabledCalled = false; Frames.Call(c, "OnDisable"); }
            foreach (var ch in go.transform.Children.ToList()) Deactivate(ch.gameObject, false);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (InScene && activeInHierarchy) Wake(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(t.IsInstanceOfType);
        public Component GetComponent(string type) => Components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// Only activeSelf is checked, so an object under an inactive parent still returns its
        /// components; Unity's default excludes objects that are not active in the hierarchy.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(this, r, includeInactive);
            return r.ToArray();
        }
        static void Collect<T>(GameObject g, List<T> r, bool inactive)
        {
            if (!inactive && !g.m_active) return;
            r.AddRange(g.Components.OfType<T>());
            foreach (var ch in g.transform.Children) Collect(ch.gameObject, r, inactive);
        }
        /// <summary>
        /// Inactive objects are searched too; Unity's GetComponentInParent without includeInactive
        /// skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void Remove()
        {
            if (m_destroyed) return;
            foreach (var ch in transform.Children.ToList()) ch.gameObject.Remove();
            bool scene = InScene && activeInHierarchy;
            foreach (var c in Components.ToList())
            {
                if (scene && c.m_enabledCalled) Frames.Call(c, "OnDisable");
                if (c.m_awoken) Frames.Call(c, "OnDestroy");
                c.m_destroyed = true;
            }
            transform.SetParentRaw(null);
            m_destroyed = true;
            All.Remove(this);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        internal bool m_awoken, m_enabledCalled, m_started;

        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
        public override string name { get => m_go.name; set => m_go.name = value; }
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();

        internal void Remove()
        {
            if (m_destroyed || this is Transform) return;
            if (m_enabledCalled && m_go.InScene && m_go.activeInHierarchy) Frames.Call(this, "OnDisable");
            if (m_awoken) Frames.Call(this, "OnDestroy");
            m_destroyed = true;
            m_go.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!m_awoken || !m_go.InScene || !m_go.activeInHierarchy) return;
                if (value && !m_enabledCalled) { m_enabledCalled = true; Frames.Call(this, "OnEnable"); }
                if (!value && m_enabledCalled) { m_enabledCalled = false; Frames.Call(this, "OnDisable"); }
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The stub only constructs the object; Unity's CreateInstance also calls Awake and
        /// OnEnable on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            bool was = m_go.InScene && m_go.activeInHierarchy;
            SetParentRaw(p);
            // Only position and rotation are kept; Unity, with worldPositionStays, also adjusts
            // localScale so that the world scale stays.
            if (worldPositionStays) { position = pos; rotation = rot; }
            bool now = m_go.InScene && m_go.activeInHierarchy;
            if (was && !now) GameObject.Deactivate(m_go, false);
            if (now) GameObject.Activate(m_go);
        }

        internal void SetParentRaw(Transform p)
        {
            m_parent?.Children.Remove(this);
            m_parent = p;
            p?.Children.Add(this);
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 localEulerAngles => localRotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are plain fields that only Frames.Step advances; in Unity all but timeScale are
        /// read-only properties driven by the engine's clock.
        /// </summary>
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, timeScale = 1f;
    }

    // The frame the host drives: time, due destroys, Start and Update, then the cameras.
    public static class Frames
    {
        internal static readonly List<(float due, Object obj)> Pending = new List<(float, Object)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out var m)) return m;
            for (Type x = t; x != null && m == null; x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(t, name)] = m;
        }

        /// <summary>
        /// Only a method without parameters is found, and an IEnumerator Start is invoked but its
        /// body never runs; Unity runs such a Start as a coroutine.
        /// </summary>
        internal static void Call(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public static void Step(float dt = 0.05f)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            var live = GameObject.All.Where(g => g.InScene && g.activeInHierarchy)
                .SelectMany(g => g.Components).Where(c => c.m_awoken).ToList();
            foreach (var c in live)
            {
                if (c.m_destroyed || c is Behaviour b && !b.enabled || !c.m_go.activeInHierarchy) continue;
                if (!c.m_started) { c.m_started = true; Call(c, "Start"); }
                if (!c.m_destroyed) Call(c, "Update");
            }
            foreach (var p in Pending.Where(p => p.due <= Time.time).ToList())
            {
                Pending.Remove(p);
                Object.DestroyImmediate(p.obj);
            }
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled))
                Camera.onPreCull?.Invoke(cam);
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => System.Console.WriteLine("Exception: " + e);
    }
}
