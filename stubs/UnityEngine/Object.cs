// Stand-in for Unity's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, ScriptableObject, Time, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextId = 1;
        int id = nextId++;
        internal void NewId() => id = nextId++;
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && destroyed);
        public override int GetHashCode() => id;
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(b, null)) return !Alive(a);
            if (ReferenceEquals(a, null)) return !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (!Alive(o)) return;
            Engine.pendingDestroy.Add((o, Time.time + t));
        }
        public static void DestroyImmediate(Object o) => DestroyImmediate(o, false);
        /// <summary>
        /// allowAssets is ignored, so an asset is destroyed like any object; Unity refuses to
        /// destroy assets unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.DestroyNow();
            else if (o is Component c) c.DestroyNow();
            else o.destroyed = true;
        }
        /// <summary>
        /// This does nothing in this stub; Unity marks the object so that loading a scene does not
        /// destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)InstantiateCore(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var o = InstantiateCore(original, parent, false, position, rotation);
            return (T)o;
        }
        static Object InstantiateCore(Object original, Transform parent, bool stays, Vector3? pos = null, Quaternion? rot = null)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // A plain asset (material, mesh, scriptable object) is copied field by field.
                var copy = (Object)Cloner.Shallow(original, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var clone = Cloner.CloneHierarchy(src, parent, stays, pos, rot);
            if (original is Component comp) return clone.GetComponents<Component>()[Array.IndexOf(src.GetComponents<Component>(), comp)];
            return clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => !(c is Behaviour b) || b.enabled).ToArray();
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var o = (ScriptableObject)Activator.CreateInstance(t, true);
            Engine.Message(o, "Awake"); Engine.Message(o, "OnEnable");
            return o;
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool selfActive = true;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)components[0];
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            Engine.roots.Add(this);
            foreach (var t in types) AddComponent(t);
        }
        internal GameObject(string name, bool bare) { this.name = name; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy;
            selfActive = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.Activate(this);
            else if (was && !now) Engine.Deactivate(this);
        }
        /// <summary>
        /// A tag that is not defined just compares false here; Unity reports an error for such a
        /// tag.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t) && components.Count > 0)
            {
                // A RectTransform replaces the plain Transform in place.
                if (t == components[0].GetType()) return null;
                var old = (Transform)components[0];
                var rt = (Transform)Activator.CreateInstance(t, true);
                rt.gameObject = this; rt.CopyFrom(old);
                components[0] = rt;
                return rt;
            }
            foreach (var req in t.GetCustomAttributes<RequireComponent>(true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null && !(c is Object o && !o); }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> into)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            into.AddRange(t.gameObject.GetComponents<T>());
            foreach (var c in t.children.ToArray()) Collect(c, inactive, into);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.Teardown(wasActive);
            destroyed = true;
            foreach (var c in components) c.destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            Engine.roots.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        /// <summary>
        /// Only the one-type constructor exists here, so m_Type1 stays null; Unity also has two-
        /// and three-type forms.
        /// </summary>
        public RequireComponent(Type t) { m_Type0 = t; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal virtual void Teardown(bool wasActive) { destroyed = true; }
        internal void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform component and logs an error.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            Teardown(gameObject.activeInHierarchy);
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool on = true;
        internal bool awoken, started, enabledCalled;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken)
                {
                    if (value && !enabledCalled) { enabledCalled = true; Engine.Message(this, "OnEnable"); }
                    else if (!value && enabledCalled) { enabledCalled = false; Engine.Message(this, "OnDisable"); }
                }
            }
        }
        internal override void Teardown(bool wasActive)
        {
            if (wasActive && enabledCalled) { enabledCalled = false; Engine.Message(this, "OnDisable"); }
            if (awoken) Engine.Message(this, "OnDestroy");
            destroyed = true;
        }
    }

    public partial class MonoBehaviour : Behaviour { }

    public static partial class Time
    {
        static float frameTime, frameDelta = 1f / 60f;
        /// <summary>As in Unity, inside a fixed step these give the fixed step's clock (fixedTime, fixedDeltaTime).</summary>
        public static float time { get => inFixedTimeStep ? fixedTime : frameTime; internal set => frameTime = value; }
        public static float deltaTime { get => inFixedTimeStep ? fixedDeltaTime : frameDelta; internal set => frameDelta = value; }
        public static float unscaledTime => time;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Engine.clock.Elapsed.TotalSeconds;
        public static bool inFixedTimeStep { get; internal set; }
    }

    public static partial class Debug
    {
        /// <summary>Where engine log lines go; the host may replace it.</summary>
        public static Action<string, string> Sink = (level, msg) => Console.Error.WriteLine("[" + level + "] " + msg);
        public static void LogError(object o) => Sink("Error", o?.ToString());
        public static void LogException(Exception e) => Sink("Exception", e.ToString());
    }

    /// <summary>
    /// The frame loop. The host calls <see cref="Frame"/> once per rendered frame; it runs the fixed
    /// steps that fall inside it, Update, LateUpdate and delayed destroys.
    /// </summary>
    public static class Engine
    {
        internal static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<(Object, float)> pendingDestroy = new List<(Object, float)>();
        static float fixedAccumulator;
        /// <summary>A hook the other stand-ins run once per frame, before the scripts' Update.</summary>
        public static event Action BeforeUpdate;

        internal static IEnumerable<GameObject> AllObjects()
        {
            foreach (var r in roots.ToArray())
                foreach (var g in Walk(r.transform)) yield return g;
        }
        static IEnumerable<GameObject> Walk(Transform t)
        {
            yield return t.gameObject;
            foreach (var c in t.children.ToArray()) foreach (var g in Walk(c)) yield return g;
        }

        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Find(Type t, string name)
        {
            if (cache.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return cache[(t, name)] = m;
        }
        internal static void Message(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken) { b.awoken = true; if (b is MonoBehaviour) Message(b, "Awake"); }
            if (b.enabled && !b.enabledCalled && !b.destroyed && b.gameObject.activeInHierarchy) { b.enabledCalled = true; Message(b, "OnEnable"); }
        }
        internal static void Activate(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (!c.destroyed && g.activeInHierarchy) Wake(c);
            foreach (var child in g.transform.children.ToArray()) if (child.gameObject.activeSelf) Activate(child.gameObject);
        }
        internal static void Deactivate(GameObject g)
        {
            foreach (var child in g.transform.children.ToArray()) if (child.gameObject.activeSelf) Deactivate(child.gameObject);
            foreach (var c in g.components.ToArray())
                if (c is Behaviour b && b.enabledCalled) { b.enabledCalled = false; Message(b, "OnDisable"); }
        }

        static List<Behaviour> Live()
        {
            var list = new List<Behaviour>();
            foreach (var g in AllObjects())
                if (g.activeInHierarchy)
                    foreach (var c in g.components) if (c is Behaviour b && b.enabled && b.awoken && !b.destroyed) list.Add(b);
            return list.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
        }
        static void Run(List<Behaviour> list, string message)
        {
            // A behaviour gets no update before its Start has run (one added later in the frame waits).
            foreach (var b in list)
                if (b && b.started && b.enabled && b.gameObject.activeInHierarchy) Message(b, message);
        }

        /// <summary>Runs one frame of <paramref name="dt"/> seconds.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            var live = Live();
            foreach (var b in live)
                if (!b.started && b.enabled && b.gameObject.activeInHierarchy) { b.started = true; Message(b, "Start"); }
            fixedAccumulator += dt;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                var fixedList = Live();
                foreach (var b in fixedList)
                    if (!b.started && b.enabled && b.gameObject.activeInHierarchy) { b.started = true; Message(b, "Start"); }
                Run(fixedList, "FixedUpdate");
                Time.inFixedTimeStep = false;
            }
            BeforeUpdate?.Invoke();
            live = Live();
            foreach (var b in live)
                if (!b.started && b.enabled && b.gameObject.activeInHierarchy) { b.started = true; Message(b, "Start"); }
            Run(live, "Update");
            Run(Live(), "LateUpdate");
            foreach (var d in pendingDestroy.Where(p => p.Item2 <= Time.time).ToArray())
            {
                pendingDestroy.Remove(d);
                Object.DestroyImmediate(d.Item1);
            }
        }
    }

    /// <summary>Copies a hierarchy as Instantiate does: serialised fields, references inside the copy remapped.</summary>
    static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<object, object>();
            var root = Shell(src, map, true);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform)) Fill(c, (Component)pair.Value, map);
            var rt = root.transform;
            rt.localPosition = pos ?? src.transform.position;
            rt.localRotation = rot ?? src.transform.rotation;
            rt.localScale = src.transform.localScale;
            if (parent != null) rt.SetParent(parent, pos.HasValue || stays);
            if (root.activeInHierarchy) Engine.Activate(root);
            return root;
        }
        static GameObject Shell(GameObject src, Dictionary<object, object> map, bool root)
        {
            var g = new GameObject(root ? src.name + "(Clone)" : src.name, true) { layer = src.layer, tag = src.tag };
            map[src] = g;
            g.SetActiveSilently(src.activeSelf);
            var srcT = src.transform;
            var t = (Transform)Activator.CreateInstance(srcT.GetType(), true);
            t.gameObject = g; t.CopyFrom(srcT);
            g.components.Add(t);
            map[srcT] = t;
            if (root) Engine.roots.Add(g);
            foreach (var c in src.components.Skip(1))
            {
                if (c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = g;
                g.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in srcT.children)
            {
                var cg = Shell(child.gameObject, map, false);
                cg.transform.parentInternal = t;
                t.children.Add(cg.transform);
            }
            return g;
        }
        static bool Serialised(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)));
        static void Fill(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialised(f)) f.SetValue(to, Copy(f.GetValue(from), map));
            if (from is Behaviour a && to is Behaviour b) b.enabled = a.enabled;
        }
        internal static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : (o ? o : null);
            var type = v.GetType();
            if (type.IsPrimitive || v is string || type.IsEnum || v is Delegate || v is Type) return v;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Copy(arr.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) list.Add(Copy(e, map));
                return list;
            }
            if (type.IsValueType || type.IsSerializable) return Shallow(v, map);
            return v;
        }
        internal static object Shallow(object v, Dictionary<object, object> map)
        {
            var type = v.GetType();
            object copy = type.IsValueType ? v : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Copy(f.GetValue(v), map));
            if (copy is Object o) o.NewId();
            return copy;
        }
    }

    public partial class GameObject
    {
        internal void SetActiveSilently(bool v) { var f = typeof(GameObject).GetField("selfActive", BindingFlags.Instance | BindingFlags.NonPublic); f.SetValue(this, v); }
    }
}
