// Stand-in for the engine: Object, GameObject, Component, Behaviour, MonoBehaviour and the lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        int id;
        string objName = "";
        internal bool destroyed;

        public Object() => Register();

        internal void Register() { id = ++nextId; live[id] = this; }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Uses the bare type name, such as "Cube (GameObject)", whereas Unity's text carries the
        /// full type name, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original);
            copy.transform.SetParent(parent, false);
            GameObject.Wake(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            GameObject.Wake(copy);
            return copy;
        }

        static GameObject Copy(GameObject source)
        {
            if (source == null) throw new ArgumentException("The object to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject root = source.CopyTree(map);
            foreach (var pair in map)
                if (pair.Value is Component c) Remap(c, map);
            root.name = source.name + "(Clone)";
            return root;
        }

        static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        static void Remap(Component copy, Dictionary<Object, Object> map)
        {
            var type = copy.GetType();
            if (!fieldCache.TryGetValue(type, out var fields))
            {
                fields = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType && !f.IsDefined(typeof(EngineStateAttribute)))
                            fields.Add(f);
                fieldCache[type] = fields;
            }
            // Lists and dictionaries are copied (not shared), their references into the copied hierarchy remapped.
            foreach (var f in fields)
            {
                object v = f.GetValue(copy);
                if (v is Object o) { if (map.TryGetValue(o, out var mapped)) f.SetValue(copy, mapped); }
                else if (v is IList list && Is(v, typeof(List<>)))
                {
                    var fresh = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) fresh.Add(Map(item, map));
                    f.SetValue(copy, fresh);
                }
                else if (v is IDictionary dict && Is(v, typeof(Dictionary<,>)))
                {
                    var fresh = (IDictionary)Activator.CreateInstance(v.GetType(), v.GetType().GetProperty("Comparer").GetValue(v));
                    foreach (DictionaryEntry e in dict) fresh[Map(e.Key, map)] = Map(e.Value, map);
                    f.SetValue(copy, fresh);
                }
            }
        }

        static bool Is(object v, Type generic) => v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == generic;

        static object Map(object item, Dictionary<Object, Object> map) =>
            item is Object o && map.TryGetValue(o, out var m) ? m : item;

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null) EngineHost.pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else ((Component)obj).DestroyComponent();
        }

        internal void MarkDestroyed() { destroyed = true; live.Remove(id); }
    }

    // Marks engine bookkeeping fields that Instantiate must not remap.
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class EngineStateAttribute : Attribute { }

    public sealed class GameObject : Object
    {
        [EngineState] internal readonly List<Component> components = new List<Component>();
        [EngineState] Transform tf;
        bool selfActive = true;
        bool destroying;
        public int layer;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            tf = rect ? new RectTransform() : new Transform();
            Attach(tf);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) Add(t);
        }

        GameObject(bool bare) { }

        public Transform transform => tf;
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (tf.parent == null || tf.parent.gameObject.activeInHierarchy);

        void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.behaviours.Add(mb);
        }

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));

        Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is TextMesh && GetComponent<MeshRenderer>() == null) Add(typeof(MeshRenderer));
            Wake(this);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(r, includeInactive, true);
            return r.Count > 0 ? r[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(r, includeInactive, false);
            return r.ToArray();
        }

        bool Collect<T>(List<T> r, bool includeInactive, bool first)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (var c in components)
                if (c is T t) { r.Add(t); if (first) return true; }
            foreach (var child in tf.children)
                if (child.gameObject.Collect(r, includeInactive, first) && first) return true;
            return false;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = tf; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components) if (c is T found) return found;
            return default;
        }

        /// <summary>
        /// Only Awake runs when an object becomes active; OnEnable and OnDisable, which Unity calls
        /// on activation, deactivation and destruction, are never called by this stub.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == selfActive) return;
            selfActive = value;
            Wake(this);
        }

        // Runs Awake once for every component of every object active in the hierarchy.
        internal static void Wake(GameObject go)
        {
            if (go.destroyed || !go.activeInHierarchy) return;
            for (int i = 0; i < go.components.Count; i++)
            {
                var c = go.components[i];
                if (c.awoken || c.destroyed) continue;
                c.awoken = true;
                if (c is MonoBehaviour mb) Lifecycle.Call(mb, "Awake");
                if (!go.activeInHierarchy) return;
            }
            foreach (var child in go.tf.children.ToArray()) Wake(child.gameObject);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = name, layer = layer, selfActive = selfActive };
            map[this] = copy;
            foreach (var c in components)
            {
                var cc = c.CloneComponent();
                copy.Attach(cc);
                if (cc is Transform t) copy.tf = t;
                map[c] = cc;
            }
            foreach (var child in tf.children)
            {
                var cg = child.gameObject.CopyTree(map);
                cg.tf.parent_ = copy.tf;
                copy.tf.children.Add(cg.tf);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            if (destroying || destroyed) return;
            destroying = true;
            foreach (var c in components.ToArray()) c.DestroyComponent();
            foreach (var child in tf.children.ToArray()) child.gameObject.DestroyTree();
            tf.Detach();
            tf.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        [EngineState] internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        /// <summary>
        /// MemberwiseClone copies every field, private and non-serialized ones included, whereas
        /// Unity's Instantiate copies only serialized fields and leaves the rest at their
        /// initializer values.
        /// </summary>
        internal virtual Component CloneComponent()
        {
            var c = (Component)MemberwiseClone();
            c.Register();
            c.awoken = false;
            c.go = null;
            return c;
        }

        internal virtual void DestroyComponent()
        {
            // A Transform is skipped silently, whereas Unity refuses to destroy a Transform and
            // logs an error.
            if (destroyed || this is Transform) return;
            if (awoken && this is MonoBehaviour mb) Lifecycle.Call(mb, "OnDestroy");
            go?.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        [EngineState] internal List<InvokeTimer> timers = new List<InvokeTimer>();
        [EngineState] internal List<Coroutine> routines = new List<Coroutine>();

        internal override Component CloneComponent()
        {
            var c = (MonoBehaviour)base.CloneComponent();
            c.started = false;
            c.timers = new List<InvokeTimer>();
            c.routines = new List<Coroutine>();
            return c;
        }

        public void Invoke(string methodName, float time) => timers.Add(new InvokeTimer { method = methodName, due = Time.time + time, rate = -1f });
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            timers.Add(new InvokeTimer { method = methodName, due = Time.time + time, rate = repeatRate });
        public void CancelInvoke(string methodName) => timers.RemoveAll(t => t.method == methodName);

        /// <summary>
        /// Returns nothing, whereas Unity's StartCoroutine returns a Coroutine handle; it also
        /// starts the routine on an inactive object, where Unity refuses and logs an error.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            routines.Add(co);
            co.Step();
        }

        internal void RunTimers()
        {
            if (timers.Count == 0 && routines.Count == 0) return;
            foreach (var t in timers.ToArray())
            {
                if (destroyed || !go.activeInHierarchy) return;
                if (!timers.Contains(t) || Time.time < t.due) continue;
                if (t.rate < 0f) timers.Remove(t); else t.due += Math.Max(t.rate, 0.0001f);
                Lifecycle.Call(this, t.method);
            }
            foreach (var co in routines.ToArray())
            {
                // An inactive object only pauses its coroutines here, and they resume on
                // reactivation, whereas Unity stops them for good when the GameObject is
                // deactivated.
                if (destroyed || !go.activeInHierarchy) return;
                if (!co.done) co.Step();
            }
            routines.RemoveAll(r => r.done);
        }
    }

    internal sealed class InvokeTimer { public string method; public float due; public float rate; }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    // A running coroutine: one step a frame, paused by WaitForSeconds.
    internal sealed class Coroutine
    {
        readonly IEnumerator routine;
        internal bool done;
        int frame = -1;
        float until;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        internal void Step()
        {
            if (Time.frameCount <= frame || Time.time < until) return;
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { done = true; return; }
            frame = Time.frameCount;
            // Any other yielded value, a yielded IEnumerator included, just waits one frame,
            // whereas Unity runs a yielded IEnumerator as a nested coroutine and waits for it to
            // finish.
            if (routine.Current is WaitForSeconds w) until = Time.time + w.seconds;
        }
    }

    // Finds lifecycle methods by name (no parameters, any visibility, runtime type first, then base types).
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var cand in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (cand.Name == name && cand.GetParameters().Length == 0 && !cand.ContainsGenericParameters) { m = cand; break; }
            return cache[(type, name)] = m;
        }

        internal static void Call(MonoBehaviour target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public static class EngineHost
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly HashSet<KeyCode> keysNext = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        // Exceptions thrown by lifecycle methods, timers and coroutines (they are also logged).
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void PressKey(KeyCode key) => keysNext.Add(key);

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            keysDown.Clear();
            keysDown.UnionWith(keysNext);
            keysNext.Clear();

            var all = behaviours.ToArray();
            foreach (var b in all)
                if (!b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; Lifecycle.Call(b, "Start"); }
            foreach (var b in all)
                if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "Update");
            foreach (var b in all)
                if (!b.destroyed && b.go != null && b.go.activeInHierarchy) b.RunTimers();
            foreach (var b in all)
                if (b.started && b.isActiveAndEnabled) Lifecycle.Call(b, "LateUpdate");

            for (int guard = 0; guard < 100 && pendingDestroys.Count > 0; guard++)
            {
                var due = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (var o in due) Object.DestroyImmediate(o);
            }
            behaviours.RemoveAll(b => b.destroyed);
            keysDown.Clear();
        }

        public static void Reset()
        {
            foreach (var o in new List<Object>(Object.live.Values))
                if (o is GameObject go) Object.DestroyImmediate(go);
            behaviours.Clear();
            pendingDestroys.Clear();
            keysNext.Clear();
            keysDown.Clear();
            Exceptions.Clear();
            Physics.ignored.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// This stub has no time scale, so unscaledTime is simply time; in Unity the two can
        /// differ, for instance when Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        /// <summary>
        /// True only for keys passed to EngineHost.PressKey before the current Step, and only while
        /// that Step runs, since keysDown is emptied when it ends; Unity reports real key presses
        /// for the whole frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => EngineHost.keysDown.Contains(key);
    }

    public static class Debug
    {
        public static void LogException(Exception e)
        {
            EngineHost.Exceptions.Add(e);
            Console.Error.WriteLine(e);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var o in Object.live.Values) if (o is T t) r.Add(t);
            return r.ToArray();
        }
    }
}
