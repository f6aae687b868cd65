// Stand-in for the game engine: objects, game objects, components, transforms, the frame loop,
// time, screen, input and the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        int id = --nextId;
        string objectName = "";
        internal bool destroyed;
        internal bool keepOnLoad;

        public string name { get => NameOf(); set => SetName(value); }
        internal virtual string NameOf() => objectName;
        internal virtual void SetName(string v) => objectName = v ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        internal bool Alive => !destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : (o == null && destroyed);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object o) { if (!ReferenceEquals(o, null)) EngineLoop.QueueDestroy(o); }
        /// <summary>
        /// The delay is ignored, so the object is queued for the same end-of-frame flush as an
        /// undelayed Destroy, unlike Unity, which waits that many seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is Component c) o = c.gameObject;
            if (o is GameObject g) g.transform.root.gameObject.keepOnLoad = true;
            else if (!ReferenceEquals(o, null)) o.keepOnLoad = true;
        }

        /// <summary>A copy of an asset (mesh, texture, material) with its own instance id.</summary>
        internal virtual Object CloneObject()
        {
            var o = (Object)MemberwiseClone();
            o.id = --nextId;
            o.keepOnLoad = false;
            return o;
        }

        /// <summary>Copies an asset, or a game object with its whole hierarchy (for a component: its game object's,
        /// returning the copy's matching component), as the engine does.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component oc)
            {
                var map = ObjectCopier.Copy(oc.gameObject);
                return (T)map[oc];
            }
            if (original is GameObject og) return (T)(Object)ObjectCopier.Copy(og)[og];
            var copy = (T)original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = Instantiate(original);
            var t = copy is Component c ? c.transform : copy is GameObject g ? g.transform : null;
            t?.SetParent(parent, false);
            return copy;
        }

        /// <summary>Game objects active in the hierarchy and their components, as the engine finds them (no inactive
        /// objects such as prefabs, no assets).</summary>
        public static Object[] FindObjectsOfType(Type type) =>
            EngineLoop.AllObjects().Where(o => type.IsInstanceOfType(o)).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.AllOf<T>();

        internal virtual void OnDestroyed() { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool selfActive = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            EngineLoop.Register(this);
            AddComponent<Transform>();
        }
        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (var t in types) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        internal void SetActiveQuiet(bool value) => selfActive = value;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !selfActive) return false;
                var p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }
        /// <summary>Objects that become active in the hierarchy get Awake (the first time) and OnEnable;
        /// those that stop being active get OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            var before = transform.Descendants().Prepend(transform).Where(t => t.gameObject.activeInHierarchy).Select(t => t.gameObject).ToList();
            selfActive = value;
            if (value)
            {
                foreach (var t in transform.Descendants().Prepend(transform).ToList())
                    if (t.gameObject.activeInHierarchy && !before.Contains(t.gameObject))
                        foreach (var c in t.gameObject.components.ToArray()) EngineLoop.Activated(c);
            }
            else
            {
                foreach (var g in before)
                    foreach (var c in g.components.ToArray())
                        if (c is Behaviour b && b.enabled) EngineLoop.Send(c, "OnDisable");
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            EngineLoop.Added(c);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c.Alive).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => c.Alive && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c.Alive).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, List<T> list, bool includeInactive)
        {
            if (!t.Alive || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            list.AddRange(t.gameObject.components.Where(c => c.Alive).OfType<T>());
            foreach (var ch in t.children.ToArray()) Collect(ch, list, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }

        internal override Object CloneObject() => ObjectCopier.Copy(this)[this];
    }

    public class Component : Object
    {
        internal GameObject owner;
        /// <summary>Copies what the engine keeps of an engine component (its own state) onto a copy.</summary>
        internal virtual void CopyState(Component from, Func<Object, Object> map) { }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        internal override string NameOf() => owner != null ? owner.name : base.NameOf();
        internal override void SetName(string v) { if (owner != null) owner.name = v; else base.SetName(v); }
        public string tag => owner?.tag;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal override void CopyState(Component from, Func<Object, Object> map) => on = ((Behaviour)from).on;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject != null && gameObject.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal bool awoken;
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp = Vector3.zero, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal override void CopyState(Component from, Func<Object, Object> map)
        {
            var t = (Transform)from;
            lp = t.lp; lr = t.lr; ls = t.ls;
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public IEnumerator<Transform> GetEnumerator() => children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(lp, lr, ls);
                return parentT != null ? parentT.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(lp) : lp;
            set => lp = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = ls;
                for (var p = parentT; p != null; p = p.parentT) s = Vector3.Scale(s, p.ls);
                return s;
            }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void Translate(Vector3 d) => position += rotation * d;
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.Alive && c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal IEnumerable<Transform> Descendants()
        {
            foreach (var c in children.ToArray())
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }
    }

    /// <summary>Runs the engine's frame: Start, Update, LateUpdate, cameras, OnGUI, then destroys.
    /// The example calls Frame once per frame; nothing else advances time.</summary>
    public static class EngineLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Object> pending = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>
        /// Every Frame advances time by this fixed step, 1/30 of a second by default, unlike Unity,
        /// whose frame time follows the real clock and varies from frame to frame.
        /// </summary>
        public static float SecondsPerFrame = 1f / 30f;
        /// <summary>Log of exceptions thrown by behaviours, as the engine prints them.</summary>
        public static Action<Exception> OnException = e => Debug.LogException(e);

        internal static void Register(GameObject g) { objects.Add(g); }

        internal static IEnumerable<Object> AllObjects()
        {
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                yield return g;
                foreach (var c in g.components.ToArray()) if (!c.destroyed) yield return c;
            }
        }

        /// <summary>AllObjects of one type, gathered in one pass (nothing runs meanwhile, so no copies are needed).</summary>
        internal static T[] AllOf<T>() where T : Object
        {
            var found = new List<T>();
            AllOf(found);
            return found.ToArray();
        }

        /// <summary>AllOf into a list the caller keeps, so that a ray cast allocates nothing for it.</summary>
        internal static void AllOf<T>(List<T> found) where T : Object
        {
            found.Clear();
            foreach (var g in objects)
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                if (g is T self) found.Add(self);
                foreach (var c in g.components) if (!c.destroyed && c is T t) found.Add(t);
            }
        }


        static MethodInfo Message(Type t, string name)
        {
            if (!messages.TryGetValue((t, name), out var m))
            {
                for (var k = t; k != null && m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, name)] = m;
            }
            return m;
        }

        public static bool Has(Component c, string name) => c is MonoBehaviour && Message(c.GetType(), name) != null;

        public static void Send(Component c, string name)
        {
            if (!(c is MonoBehaviour) || c.destroyed) return;
            var m = Message(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { throw e.InnerException; }
            catch (TargetInvocationException e) { OnException(e.InnerException ?? e); }
        }

        internal static void Added(Component c)
        {
            if (c.gameObject.activeInHierarchy) Activated(c);
        }

        /// <summary>A behaviour on an object now active: Awake once, then OnEnable when enabled.</summary>
        internal static void Activated(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed) return;
            if (!mb.awoken) { mb.awoken = true; Send(c, "Awake"); }
            if (mb.enabled && !mb.destroyed) Send(c, "OnEnable");
        }

        /// <summary>Awake for a behaviour on an inactive object, as the game forces it for modules added to prefabs.</summary>
        public static void ForceAwake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        static List<MonoBehaviour> Live() =>
            objects.ToArray().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>()
                .Where(b => !b.destroyed && b.enabled).ToList();

        /// <summary>One frame of the engine.</summary>
        public static void Frame()
        {
            Time.Advance(SecondsPerFrame);
            Graphics.Drawn.Clear();
            foreach (var b in Live())
                if (!b.started && !b.destroyed) { b.started = true; Send(b, "Start"); }
            foreach (var b in Live()) if (b.started) Send(b, "Update");
            foreach (var b in Live()) if (b.started) Send(b, "LateUpdate");
            Camera.RunCameras();
            GUIPass.Run(Live().Where(b => b.started && Has(b, "OnGUI")).ToList());
            Input.EndFrame();
            FlushDestroys();
        }

        internal static void QueueDestroy(Object o) { if (!pending.Contains(o)) pending.Add(o); }

        public static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var ch in g.transform.children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in g.components.ToArray().Reverse()) DestroyComponent(c);
                g.destroyed = true;
                g.transform.parent?.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c) { DestroyComponent(c); c.gameObject?.components.Remove(c); }
            else { o.destroyed = true; o.OnDestroyed(); }
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b && b.awoken)
            {
                if (b.enabled && b.gameObject.activeInHierarchy) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }
            c.destroyed = true;
            c.OnDestroyed();
        }

        /// <summary>A scene change: every root object not kept with DontDestroyOnLoad goes.</summary>
        public static void UnloadScene()
        {
            foreach (var g in objects.ToArray())
                if (!g.destroyed && g.transform.parent == null && !g.keepOnLoad) DestroyNow(g);
        }
    }

    /// <summary>Instantiate of a game object: the hierarchy is rebuilt, each component made anew (so its field
    /// initialisers run) and given what the engine serialises: public and [SerializeField] fields of plain
    /// values, engine structs, object references, and arrays or lists of them; references into the copied
    /// hierarchy point at the copies. Awake runs once the whole copy exists, if it is active.</summary>
    internal static class ObjectCopier
    {
        internal static Dictionary<Object, Object> Copy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var made = new List<(Component from, Component to)>();
            var root = Build(original, null, map, made);
            Func<Object, Object> remap = o => !ReferenceEquals(o, null) && map.TryGetValue(o, out var c) ? c : o;
            foreach (var (from, to) in made)
            {
                to.CopyState(from, remap);
                if (!(from.GetType().Namespace ?? "").StartsWith("UnityEngine")) CopyFields(from, to, remap);
            }
            var rt = root.transform; var ot = original.transform;
            rt.localPosition = ot.position; rt.localRotation = ot.rotation;
            root.name = original.name + "(Clone)";
            if (root.activeInHierarchy)
                foreach (var (from, to) in made.ToList()) EngineLoop.Activated(to);
            return map;
        }

        static GameObject Build(GameObject g, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> made)
        {
            var copy = new GameObject(g.name) { layer = g.layer, tag = g.tag };
            copy.SetActiveQuiet(g.activeSelf);
            map[g] = copy;
            map[g.transform] = copy.transform;
            made.Add((g.transform, copy.transform));
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in g.components.Where(c => c.Alive && !(c is Transform)).ToArray())
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.owner = copy;
                copy.components.Add(n);
                map[c] = n;
                made.Add((c, n));
            }
            foreach (var ch in g.transform.children.Where(t => t.Alive).ToArray()) Build(ch.gameObject, copy.transform, map, made);
            return copy;
        }

        static void CopyFields(Component from, Component to, Func<Object, Object> remap)
        {
            for (var t = from.GetType(); t != null && (t.Namespace ?? "") != "UnityEngine"; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serialised(f.FieldType)) continue;
                    f.SetValue(to, Value(f.GetValue(from), remap));
                }
        }

        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsValueType && (t.Namespace ?? "").StartsWith("UnityEngine"));
        /// <summary>
        /// Only plain values, engine structs, object references and arrays or lists of those count
        /// as serialised here, so fields holding user-defined serializable classes or structs keep
        /// their initialiser values on a copy, unlike Unity, which copies them.
        /// </summary>
        static bool Serialised(Type t) => Plain(t) || (t.IsArray && Plain(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Plain(t.GetGenericArguments()[0]));

        static object Value(object v, Func<Object, Object> remap)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return remap(o);
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e) na.SetValue(remap(e), i);
                    return na;
                case System.Collections.IList l when v.GetType().IsGenericType:
                    var nl = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(e is Object eo ? remap(eo) : e);
                    return nl;
                default: return v;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Both values change only in Advance, once per EngineLoop.Frame, so time is always
        /// frameCount times the step size: after 30 frames at 1/30 it reads 1. In Unity, time
        /// follows the real clock between frames.
        /// </summary>
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime => time;
        /// <summary>Real time, but never behind the frames that have run.</summary>
        public static float realtimeSinceStartup => Math.Max((float)clock.Elapsed.TotalSeconds, time);
        internal static void Advance(float dt) { frameCount++; time += dt; }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed numbers that code may set, unlike Unity, where width and height are
        /// read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1600;
        public static int height { get; set; } = 900;
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        /// <summary>
        /// The platform is always LinuxPlayer in this stub, unlike Unity, which reports the
        /// platform the player actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// No browser is opened in this stub; the URL is only written to the log, unlike Unity,
        /// which opens it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[OpenURL] " + url);
    }

    public static class Debug
    {
        /// <summary>Where log lines go; the example prints them.</summary>
        public static Action<string> Sink = s => Console.WriteLine(s);
        public static void Log(object m) => Sink(m?.ToString() ?? "Null");
        /// <summary>
        /// Warnings and errors reach the same sink as plain log lines and are told apart only by a
        /// text prefix, unlike Unity, which keeps a log type for each message and adds no prefix.
        /// </summary>
        public static void LogWarning(object m) => Sink("[WRN] " + (m?.ToString() ?? "Null"));
        public static void LogError(object m) => Sink("[ERR] " + (m?.ToString() ?? "Null"));
        public static void LogException(Exception e) => Sink("[EXC] " + e);
    }

    public static class Input
    {
        /// <summary>
        /// Code may set the mouse position here, unlike Unity, where it is read-only and comes from
        /// the real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        static readonly bool[] buttons = new bool[3];
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        public static bool GetMouseButton(int b) => b >= 0 && b < 3 && buttons[b];
        public static bool GetKey(KeyCode k) => keys.Contains(k);
        /// <summary>Set by the example.</summary>
        public static void SetMouseButton(int b, bool down) => buttons[b] = down;
        public static void SetKey(KeyCode k, bool down)
        {
            if (down) keys.Add(k);
            else keys.Remove(k);
        }
        /// <summary>
        /// Only the scroll delta is cleared at the end of a frame; buttons and keys stay as they
        /// were last set until SetMouseButton or SetKey changes them.
        /// </summary>
        public static void EndFrame()
        {
            mouseScrollDelta = Vector2.zero;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59, Less = 60,
        Equals = 61, Greater = 62, Question = 63, At = 64, LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94,
        Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
