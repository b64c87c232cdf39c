// Stand-in for the Unity engine's core: objects, the GameObject hierarchy, components, the
// MonoBehaviour messages and coroutines, Time, scenes, and the frame loop the host steps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static readonly List<WeakReference<Object>> all = new List<WeakReference<Object>>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objName = "";

        public Object() { if (!(this is Component) && !(this is GameObject)) lock (all) all.Add(new WeakReference<Object>(this)); }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (Dead(obj)) return;
            if (t > 0f) { PlayerLoop.After(t, () => Destroy(obj)); return; }
            if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (Dead(obj)) return;
            obj.OnDestroyObject();
        }

        internal static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                var o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (!Dead(o)) o.OnDestroyObject();
            }
        }

        internal virtual void OnDestroyObject() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Moves the root of whatever hierarchy the object belongs to, whereas Unity applies
            // DontDestroyOnLoad only to root GameObjects (or components on them) and logs a
            // warning for others.
            if (go != null) go.transform.root.gameObject.sceneName = "DontDestroyOnLoad";
        }

        /// <summary>Copies a plain object; GameObjects and components clone their hierarchy.</summary>
        protected virtual Object CloneObject() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);

        static Object Clone(Object original, Transform parent, bool stays, (Vector3, Quaternion)? pose)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = original.CloneObject();
                copy.destroyed = false;
                copy.objName = original.name + "(Clone)";
                lock (all) all.Add(new WeakReference<Object>(copy));
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = GameObject.CloneTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map) if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            var t = root.transform;
            if (pose.HasValue && parent == null) { t.SetParent(null, false); t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2); }
            else if (pose.HasValue) { t.SetParent(parent, false); t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2); }
            else if (parent != null)
            {
                Vector3 p = src.transform.position; Quaternion r = src.transform.rotation;
                t.SetParent(parent, false);
                if (stays) t.SetPositionAndRotation(p, r);
            }
            root.SyncTree();
            return original is Component oc ? map[oc] : root;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsDefined(typeof(NoCloneAttribute), false)) list.Add(fi);
            return fieldCache[type] = list.ToArray();
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Copies every instance field not marked NoClone, including private and non-serialized
            // ones; Unity's Instantiate copies only serialized fields and leaves the rest as a
            // freshly created instance has them.
            foreach (var fi in FieldsOf(from.GetType())) fi.SetValue(to, Remap(fi.GetValue(from), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a when a.Rank == 1:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(Remap(e, map));
                    return nl;
                default: return v;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var res = new List<T>();
            foreach (var go in GameObject.Live)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) res.Add(g);
                foreach (var c in go.components)
                    if (c is T tc && !c.destroyed) res.Add(tc);
            }
            if (!typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject)) res.AddRange(AllAssets<T>());
            return res.ToArray();
        }

        internal static IEnumerable<T> AllAssets<T>() where T : Object
        {
            lock (all)
            {
                all.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
                return all.Select(w => w.TryGetTarget(out var o) ? o : null).OfType<T>().ToList();
            }
        }
    }

    /// <summary>Stand-in only: a field that Instantiate leaves out of the copy.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NoCloneAttribute : Attribute { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
        /// <summary>
        /// Unloads nothing and returns an operation that is already done, unlike Unity, which frees
        /// assets no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        Transform tr;
        bool active = true;
        internal string sceneName = SceneManager.ActiveName;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var rt = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            tr = (Transform)Activator.CreateInstance(rt);
            tr.go = this;
            components.Add(tr);
            Live.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        GameObject(bool bare) { }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true) { name = src.name, active = src.active, layer = src.layer, tag = src.tag, sceneName = SceneManager.ActiveName };
            go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (var c in src.components)
            {
                var nc = (Component)Activator.CreateInstance(c.GetType());
                nc.go = go;
                if (nc is Transform t) go.tr = t;
                go.components.Add(nc);
                map[c] = nc;
            }
            Live.Add(go);
            foreach (Transform child in src.tr)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.tr.AttachTo(go.tr);
            }
            return go;
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Accepts any string, whereas Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public Scene scene => new Scene(tr.root.gameObject.sceneName);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            SyncTree();
        }

        /// <summary>Runs Awake/OnEnable/OnDisable for every behaviour below whose state changed.</summary>
        internal void SyncTree()
        {
            foreach (var c in components.ToArray()) (c as Behaviour)?.Sync();
            foreach (Transform child in tr) child.gameObject.SyncTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.go = this;
            if (c is Transform t)
            {
                components[components.IndexOf(tr)] = t;
                tr.ReplaceWith(t);
                tr = t;
                return t;
            }
            components.Add(c);
            (c as Behaviour)?.Sync();
            return c;
        }

        public T GetComponent<T>() => tr.GetComponent<T>();
        public Component GetComponent(Type t) => tr.GetComponent(t);
        public T[] GetComponents<T>() => tr.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => tr.TryGetComponent(out c);
        public T GetComponentInChildren<T>(bool includeInactive = false) => tr.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => tr.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => tr.GetComponentInParent<T>(includeInactive);

        /// <summary>
        /// Matches the whole name only, unlike Unity, which treats a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        /// <summary>
        /// A tag that is not defined gives an empty array in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Live.Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            foreach (Transform child in tr.Cast<Transform>().ToArray()) child.gameObject.OnDestroyObject();
            bool wasActive = activeInHierarchy;
            foreach (var c in components.ToArray()) c.OnDestroyObject();
            tr.AttachTo(null);
            Live.Remove(this);
            base.OnDestroyObject();
        }
    }

    public partial class Component : Object
    {
        [NoClone] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;

        public T GetComponent<T>() { foreach (var c in go.components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) => go.components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => go.components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var res = new List<T>();
            Collect(go.transform, includeInactive, res);
            return res.ToArray();
        }

        static void Collect<T>(Transform t, bool inactive, List<T> res)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            res.AddRange(t.GetComponents<T>());
            foreach (Transform c in t) Collect(c, inactive, res);
        }

        /// <summary>
        /// Both this and GetComponentsInParent ignore includeInactive and search inactive parents
        /// too, whereas Unity skips components on inactive GameObjects unless includeInactive is
        /// true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var res = new List<T>();
            for (var t = transform; t != null; t = t.parent) res.AddRange(t.GetComponents<T>());
            return res.ToArray();
        }

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            if (this is Behaviour b) b.Sync(true);
            go?.components.Remove(this);
            base.OnDestroyObject();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        [NoClone] internal bool awoken, onEnabled;

        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; OnEnabledChanged(); Sync(); }
        }

        public bool isActiveAndEnabled => isEnabled && go != null && go.activeInHierarchy;
        protected virtual void OnEnabledChanged() { }

        internal virtual void Sync(bool dying = false) { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        [NoClone] internal bool started;
        [NoClone] internal readonly List<Coroutine> routines = new List<Coroutine>();

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            // A message method returning IEnumerator, such as a coroutine Start, is only invoked
            // and its enumerator discarded, so its body never runs; Unity starts such a method as
            // a coroutine.
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void Sync(bool dying = false)
        {
            if (go == null) return;
            bool goActive = !dying && go.activeInHierarchy;
            if (goActive && !awoken) { awoken = true; Live.Add(this); Send("Awake"); if (destroyed || go == null) return; }
            bool on = goActive && enabled && !destroyed;
            if (on != onEnabled)
            {
                onEnabled = on;
                if (on) Send("OnEnable");
                else { routines.Clear(); Send("OnDisable"); }
            }
            if (dying)
            {
                if (awoken) Send("OnDestroy");
                Live.Remove(this);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even when the GameObject is inactive, where Unity refuses and logs an error.
            var co = new Coroutine(routine);
            routines.Add(co);
            co.Step();
            if (co.Done) routines.Remove(co);
            return co;
        }

        public void StopCoroutine(Coroutine co) { if (co != null) { co.Done = true; routines.Remove(co); } }
        public void StopCoroutine(IEnumerator routine) { routines.RemoveAll(c => c.Root == routine && (c.Done = true)); }
        public void StopAllCoroutines() { foreach (var c in routines) c.Done = true; routines.Clear(); }

        public void Invoke(string methodName, float time)
        {
            PlayerLoop.After(time, () => { if (this != null) Send(methodName); });
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    /// <summary>
    /// The loop treats this like any unrecognised yield and resumes in the next frame's coroutine
    /// pass, whereas Unity resumes at the end of the same frame.
    /// </summary>
    public class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// Frame has no fixed-timestep phase, so this only waits until the next frame's coroutine pass.
    /// </summary>
    public class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
        public float progress => isDone ? 1f : 0f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator Root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float waitUntil;
        object waitOn;
        internal bool Done;

        internal Coroutine(IEnumerator routine) { Root = routine; stack.Push(routine); }

        /// <summary>Runs the routine up to its next yield, unless what it waits for is still pending.</summary>
        internal void Step()
        {
            if (Time.time < waitUntil) return;
            if (waitOn is Coroutine c && !c.Done) return;
            if (waitOn is AsyncOperation op && !op.isDone) return;
            waitOn = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: waitUntil = Time.time + w.Seconds; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    case Coroutine co: if (co.Done) continue; waitOn = co; return;
                    case AsyncOperation ao: if (ao.isDone) continue; waitOn = ao; return;
                    default: return;
                }
            }
            Done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Advances only by the dt passed to each Frame, not by wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        /// <summary>
        /// Never resets on LoadScene, unlike Unity, which restarts it when a level loads.
        /// </summary>
        public static float timeSinceLevelLoad => time;
    }

    /// <summary>Stand-in only: the engine's frame loop, stepped by the host.</summary>
    public static class PlayerLoop
    {
        static readonly List<(float at, Action act)> timers = new List<(float, Action)>();

        internal static void After(float seconds, Action act) => timers.Add((Time.time + seconds, act));

        /// <summary>Advances one frame: Start, Update, coroutines, LateUpdate, timers, then destroys.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.unscaledDeltaTime = dt;
            // There is no maximumDeltaTime clamp, so a large dt passes straight into deltaTime,
            // whereas Unity caps deltaTime.
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            var live = MonoBehaviour.Live.ToArray();
            foreach (var m in live)
                if (m.onEnabled && !m.started && m) { m.started = true; m.Send("Start"); }
            // No FixedUpdate message is ever sent; Unity calls it at fixedDeltaTime intervals.
            foreach (var m in live) if (m.onEnabled && m.started && m) m.Send("Update");
            foreach (var m in live)
                if (m.onEnabled && m)
                    foreach (var co in m.routines.ToArray()) { if (!co.Done) co.Step(); if (co.Done) m.routines.Remove(co); }
            foreach (var m in live) if (m.onEnabled && m.started && m) m.Send("LateUpdate");
            var due = timers.Where(t => t.at <= Time.time).ToList();
            timers.RemoveAll(t => t.at <= Time.time);
            foreach (var t in due) t.act();
            Object.FlushDestroyed();
            FrameEnded?.Invoke();
        }

        /// <summary>Raised at the very end of each frame (input stand-ins clear their per-frame state).</summary>
        public static event Action FrameEnded;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Awake and OnEnable are not sent to the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity:Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity:Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity:Exception] " + e);
    }

    public static class Application
    {
        /// <summary>
        /// Always true, whereas Unity reports false outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Settable and defaults to the system temp folder; in Unity it is read-only and points to
        /// a per-application folder.
        /// </summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        /// <summary>
        /// Defaults to 60 and nothing in the frame loop reads it; Unity's default is -1.
        /// </summary>
        public static int targetFrameRate { get; set; } = 60;
    }

    public partial class Transform : Component, IEnumerable
    {
        [NoClone] Transform parentT;
        [NoClone] readonly List<Transform> children = new List<Transform>();
        Vector3 lpos;
        Quaternion lrot = Quaternion.identity;
        Vector3 lscale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 localPosition { get => lpos; set => lpos = value; }
        public Quaternion localRotation { get => lrot; set => lrot = value; }
        public Vector3 localScale { get => lscale; set => lscale = value; }
        public Vector3 localEulerAngles { get => lrot.eulerAngles; set => lrot = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(lpos, lrot, lscale);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT == null ? lpos : parentT.localToWorldMatrix.MultiplyPoint3x4(lpos);
            set => lpos = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? lrot : parentT.rotation * lrot;
            set => lrot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? lscale : Vector3.Scale(parentT.lossyScale, lscale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { lpos = p; lrot = r; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) lrot = lrot * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) lrot = lrot * q; else rotation = q * rotation;
        }

        public void Translate(Vector3 t, Space relativeTo = Space.Self) => position += relativeTo == Space.Self ? TransformDirection(t) : t;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            AttachTo(p);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                var ps = p == null ? Vector3.one : p.lossyScale;
                lscale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            gameObject.SyncTree();
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void AttachTo(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (p != null) gameObject.sceneName = p.root.gameObject.sceneName;
        }

        internal void ReplaceWith(Transform t)
        {
            t.lpos = lpos; t.lrot = lrot; t.lscale = lscale;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = t;
            t.parentT = parentT;
            foreach (var c in children) { c.parentT = t; t.children.Add(c); }
            children.Clear();
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (parentT == null) return; var l = parentT.children; l.Remove(this); l.Insert(Mathf.Clamp(i, 0, l.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }
    }

    public enum Space { World, Self }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly string sceneName;
        internal Scene(string n) { sceneName = n; }
        public string name => sceneName;
        public bool isLoaded => sceneName != null && SceneManager.Loaded.Contains(sceneName);
        public bool IsValid() => isLoaded;
        public GameObject[] GetRootGameObjects() { var n = sceneName; return GameObject.Live.Where(g => g.transform.parent == null && g.scene.name == n).ToArray(); }
    }

    public static class SceneManager
    {
        internal static readonly List<string> Loaded = new List<string> { "SampleScene", "DontDestroyOnLoad" };
        internal static string ActiveName = "SampleScene";

        public static Scene GetSceneByName(string name) => new Scene(Loaded.Contains(name) ? name : null);
        public static Scene GetActiveScene() => new Scene(ActiveName);
        /// <summary>
        /// Counts the DontDestroyOnLoad entry as well, giving 2 at start, while Unity's sceneCount
        /// leaves that scene out.
        /// </summary>
        public static int sceneCount => Loaded.Count;

        /// <summary>
        /// Any object may be moved, and its children keep their own scene name; Unity accepts only
        /// root GameObjects here.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.sceneName = scene.name; }

        /// <summary>Stand-in only: the host loads a level scene additively.</summary>
        public static void LoadScene(string name) { if (!Loaded.Contains(name)) Loaded.Add(name); }

        /// <summary>Stand-in only: unloading destroys the scene's root objects.</summary>
        public static void UnloadScene(string name)
        {
            foreach (var g in new Scene(name).GetRootGameObjects()) Object.Destroy(g);
            Loaded.Remove(name);
        }
    }
}
