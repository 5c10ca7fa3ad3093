// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects and components, a simulated frame loop with coroutines, time, math, scenes, Application, Animator, ParticleSystem, Debug, Cursor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum CursorLockMode { None, Locked, Confined }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        internal string _name;
        internal virtual Object Named => this;
        public string name { get => Named._name; set => Named._name = value; }
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";
        /// <summary>
        /// The sortMode argument is ignored, so results always come in the order the objects were
        /// created. Unity sorts them by instance ID when InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Simulation.Live<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Simulation.Live<T>().FirstOrDefault();
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Simulation.Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object => Simulation.Clone(original, parent, null, null, worldPositionStays);
        public static void Destroy(Object obj) { if (!Dead(obj) && !Simulation.doomed.Contains(obj)) Simulation.doomed.Add(obj); }
        /// <summary>
        /// The target's root gets the scene mark, so a child or a component on a child carries its
        /// whole hierarchy along. Unity only accepts root objects, or components on them, and
        /// otherwise logs a warning and keeps nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { var g = target as GameObject ?? (target as Component)?.gameObject; if (g != null) g.transform.root.gameObject.sceneField = SceneManager.ddol; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> comps = new();
        internal bool self = true, prefab;
        internal Scene sceneField = SceneManager.active;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name) { _name = name; transform = new Transform { go = this }; comps.Add(transform); All.Add(this); }
        public GameObject gameObject => this;
        public bool activeSelf => self;
        public bool activeInHierarchy => !destroyed && self && (transform.parent is Transform p ? p.gameObject.activeInHierarchy : !prefab);
        public Scene scene => transform.root.gameObject.sceneField;
        public void SetActive(bool value) { if (self != value) Simulation.Activation(this, () => self = value); }
        public GameObject AsPrefab() { transform.SetParent(null); Simulation.Activation(this, () => { prefab = true; sceneField = default; }); return this; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) { var c = Attach(type); if (activeInHierarchy) Simulation.Wake(c); return c; }
        internal Component Attach(Type type) { var c = (Component)Activator.CreateInstance(type, true); c.go = this; comps.Add(c); return c; }
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) { for (var t = transform; t != null; t = t.parent) if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T c) return c; return default; }
        internal List<GameObject> Subtree() { var l = new List<GameObject> { this }; foreach (var c in transform.children) l.AddRange(c.gameObject.Subtree()); return l; }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal override Object Named => go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public sealed class Transform : Component
    {
        Transform p;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent { get => p; set => SetParent(value); }
        public Transform root => p == null ? this : p.root;
        public Vector3 position { get => p == null ? localPosition : p.position + p.rotation * localPosition; set => localPosition = p == null ? value : Quaternion.Inverse(p.rotation) * (value - p.position); }
        public Quaternion rotation { get => p == null ? localRotation : p.rotation * localRotation; set => localRotation = p == null ? value : Quaternion.Inverse(p.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// This stub's Transform has no scale. The point is only rotated and offset, whereas
        /// Unity's TransformPoint also applies the hierarchy's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public void SetParent(Transform parent, bool worldPositionStays = true) { Vector3 pos = position; Quaternion rot = rotation; Simulation.Activation(go, () => { p?.children.Remove(this); p = parent; p?.children.Add(this); }); if (worldPositionStays) { position = pos; rotation = rot; } }
    }

    public class Behaviour : Component
    {
        internal bool on = true, awoken;
        public bool enabled { get => on; set { if (on == value) return; on = value; if (awoken && go.activeInHierarchy) Simulation.Send(this, value ? "OnEnable" : "OnDisable"); } }
        public bool isActiveAndEnabled => on && !destroyed && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> routines = new();
        public Coroutine StartCoroutine(IEnumerator routine) => Simulation.Start(this, routine ?? throw new ArgumentNullException(nameof(routine)));
        public void StopCoroutine(Coroutine routine) { if (routine != null) Simulation.Finish(routine); }
        public void StopAllCoroutines() { foreach (var r in routines.ToArray()) Simulation.Finish(r); }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new(); internal object wait; internal double due; internal int frame; internal bool done; }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public sealed class WaitForSecondsRealtime { internal readonly float seconds; public WaitForSecondsRealtime(float time) => seconds = time; }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } }

    // Host-facing engine loop: a fixed simulated step per frame.
    public static class Simulation
    {
        public const float Step = 1f / 30f;
        public static event Action Resetting;
        internal static double now;
        internal static int frames;
        internal static readonly List<Object> doomed = new();
        internal static readonly List<(AsyncOperation op, string scene, int due)> loads = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static void RunSeconds(float seconds) => RunFrames((int)Math.Ceiling(seconds / Step - 1e-4));
        public static void RunFrames(int n) { for (var i = 0; i < n; i++) Frame(); }

        public static void Reset()
        {
            foreach (var g in GameObject.All.Where(g => g.transform.parent == null).ToList()) Kill(g);
            GameObject.All.Clear(); doomed.Clear(); loads.Clear(); now = 0; frames = 0;
            SceneManager.Reset(); GUI.Reset(); Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            Resetting?.Invoke();
        }

        /// <summary>
        /// Each simulated frame sends only Start, Update, animator ticks, coroutine resumption and
        /// a single OnGUI call per behaviour. Unity also sends FixedUpdate and LateUpdate and calls
        /// OnGUI once per GUI event, which is often several times a frame.
        /// </summary>
        static void Frame()
        {
            frames++; now += Step;
            var live = Live<MonoBehaviour>();
            foreach (var b in live) if (b.isActiveAndEnabled && !b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var a in Live<Animator>()) if (a.isActiveAndEnabled) a.Update(Step);
            foreach (var c in Live<MonoBehaviour>().SelectMany(b => b.routines).ToList()) if (!c.done && c.frame < frames && Ready(c)) Advance(c);
            GUI.BeginFrame();
            foreach (var b in Live<MonoBehaviour>()) if (b.isActiveAndEnabled) { GUI.Prepare(); Send(b, "OnGUI"); }
            GUI.EndFrame();
            while (doomed.Count > 0) { var list = doomed.ToList(); doomed.Clear(); list.ForEach(Kill); }
            foreach (var l in loads.Where(l => l.due <= frames).ToList()) { loads.Remove(l); SceneManager.Load(l.op, l.scene); }
        }

        internal static List<T> Live<T>() => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g is T t ? new[] { t } : g.comps.OfType<T>()).ToList();

        internal static void Send(Behaviour b, string name)
        {
            if (b is not MonoBehaviour m) return;
            var type = b.GetType();
            if (!messages.TryGetValue((type, name), out var method))
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    messages[(type, name)] = method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (method == null) return;
            try { if (method.Invoke(b, null) is IEnumerator e) m.StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (c is not Behaviour b || b.destroyed) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        static void Sleep(Component c)
        {
            if (c is Behaviour { awoken: true, on: true } b) Send(b, "OnDisable");
            if (c is MonoBehaviour m) m.StopAllCoroutines();
        }

        internal static void Activation(GameObject g, Action change)
        {
            var before = g.Subtree().Select(x => (x, was: x.activeInHierarchy)).ToList();
            change();
            foreach (var (x, was) in before)
                if (x.activeInHierarchy != was) foreach (var c in x.comps.ToArray()) if (was) Sleep(c); else Wake(c);
        }

        internal static void Kill(Object o)
        {
            if (o.destroyed) return;
            if (o is Component c and not Transform) { if (c.go.activeInHierarchy) Sleep(c); else if (c is MonoBehaviour m) m.StopAllCoroutines(); if (c is Behaviour { awoken: true } b) Send(b, "OnDestroy"); c.destroyed = true; c.go.comps.Remove(c); }
            if (o is not GameObject g) { o.destroyed = o.destroyed || o is not Transform; return; }
            var tree = g.Subtree();
            var active = tree.Select(x => x.activeInHierarchy).ToList();
            for (var i = 0; i < tree.Count; i++)
                foreach (var comp in tree[i].comps.ToArray())
                {
                    if (active[i]) Sleep(comp); else if (comp is MonoBehaviour m) m.StopAllCoroutines();
                    if (comp is Behaviour { awoken: true } b) Send(b, "OnDestroy");
                    comp.destroyed = true;
                }
            g.transform.parent?.children.Remove(g.transform);
            foreach (var x in tree) { x.destroyed = true; GameObject.All.Remove(x); }
        }

        internal static Coroutine Start(MonoBehaviour m, IEnumerator routine)
        {
            if (m.destroyed || !m.go.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{m.name}' is inactive!"); return null; }
            var c = new Coroutine { owner = m };
            c.stack.Push(routine); m.routines.Add(c); Advance(c);
            return c;
        }

        internal static void Finish(Coroutine c) { c.done = true; c.owner.routines.Remove(c); }

        static bool Ready(Coroutine c) => c.wait switch
        {
            WaitForSeconds or WaitForSecondsRealtime => now + 1e-6 >= c.due,
            Coroutine other => other.done,
            AsyncOperation op => op.isDone,
            _ => true
        };

        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); if (c.stack.Count == 0) { Finish(c); return; } continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y; c.frame = frames;
                c.due = now + (y is WaitForSeconds w ? w.seconds : y is WaitForSecondsRealtime r ? r.seconds : 0);
                return;
            }
        }

        // Instantiate: copies the hierarchy; fields are copied by Unity's serialization rules (public or [SerializeField], not delegates,
        // [Serializable] classes by value, lists/arrays element-wise, references into the copied hierarchy remapped); Awake/OnEnable run after.
        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) { var copy = (T)MemberwiseCopy(original); copy.name = original.name + "(Clone)"; return copy; }
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(src, map);
            foreach (var (from, to) in map) if (from is Behaviour fb) ((Behaviour)to).on = fb.on;
            foreach (var (from, to) in map) if (from is Component and not Transform) CopyFields(from, to, map, 0);
            root._name = src._name + "(Clone)";
            var rt = root.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (position.HasValue) { rt.position = position.Value; rt.rotation = rotation.Value; }
            else if (parent == null || worldPositionStays) { rt.position = src.transform.position; rt.rotation = src.transform.rotation; }
            foreach (var g in root.Subtree()) if (g.activeInHierarchy) foreach (var c in g.comps.ToArray()) Wake(c);
            return (T)(src == (Object)original ? root : map[original]);
        }

        static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s._name) { layer = s.layer, self = s.self };
            map[s] = g; map[s.transform] = g.transform;
            g.transform.localPosition = s.transform.localPosition; g.transform.localRotation = s.transform.localRotation;
            foreach (var c in s.comps) if (c is not Transform) map[c] = g.Attach(c.GetType());
            foreach (var child in s.transform.children) CopyTree(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }

        static object MemberwiseCopy(object o) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (var t = from.GetType(); t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && CopyValue(f.GetValue(from), map, depth, out var v)) f.SetValue(to, v);
        }

        static bool CopyValue(object v, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = v;
            switch (v)
            {
                case null or string or ValueType: return true;
                case Object o: result = map.TryGetValue(o, out var m) ? m : o; return true;
                case Delegate: return false;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (var i = 0; i < a.Length; i++) if (CopyValue(a.GetValue(i), map, depth, out var e)) arr.SetValue(e, i);
                    result = arr; return true;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) if (CopyValue(x, map, depth, out var e) && !(x != null && e == null)) list.Add(e);
                    result = list; return true;
            }
            var type = v.GetType();
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.Assembly == typeof(object).Assembly || depth > 10) return false;
            result = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is { } ctor ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(v, result, map, depth + 1);
            return true;
        }
    }

    public static class Time
    {
        public static float time => (float)Simulation.now;
        public static float deltaTime => Simulation.Step;
        public static float unscaledDeltaTime => Simulation.Step;
        /// <summary>
        /// This is the simulated clock, the same value as Time.time. In Unity it is wall-clock time
        /// since startup.
        /// </summary>
        public static float realtimeSinceStartup => time;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages are written to standard output with a text prefix, not to a Unity console. They
        /// carry no context object or captured stack trace.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Cursor { public static bool visible = true; public static CursorLockMode lockState; }

    public static class Application
    {
        /// <summary>
        /// In Unity this property is read-only and the platform sets its folder. Here it can be
        /// set, and it defaults to a subfolder of the system temp directory.
        /// </summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PEAK");
        public static bool CanStreamedLevelBeLoaded(string levelName) => levelName != null && SceneManager.registered.TryGetValue(levelName, out var ok) && ok;
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x.ToString("F2", CultureInfo.InvariantCulture)}, {y.ToString("F2", CultureInfo.InvariantCulture)})";
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Any index other than 0 or 1 returns z. Unity throws IndexOutOfRangeException for indexes
        /// outside 0 to 2.
        /// </summary>
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => ToString("F2");
        public string ToString(string format) => $"({x.ToString(format, CultureInfo.InvariantCulture)}, {y.ToString(format, CultureInfo.InvariantCulture)}, {z.ToString(format, CultureInfo.InvariantCulture)})";
    }

    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion AngleAxis(float angle, Vector3 axis) { var n = axis.normalized; float h = angle * Mathf.Deg2Rad / 2, s = MathF.Sin(h); return new(n.x * s, n.y * s, n.z * s, MathF.Cos(h)); }
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public static Quaternion Inverse(Quaternion q) { var n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; return new(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v) { var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q); return new(r.x, r.y, r.z); }
        public Vector3 eulerAngles
        {
            get
            {
                float m12 = 2 * (y * z - w * x), m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y), m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z);
                float cx = MathF.Sqrt(m10 * m10 + m11 * m11), ex = MathF.Atan2(-m12, cx), ey, ez;
                if (cx > 1e-4f) { ey = MathF.Atan2(m02, m22); ez = MathF.Atan2(m10, m11); }
                else { ey = MathF.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z)); ez = 0; }
                static float Deg(float r) => (r * Mathf.Rad2Deg % 360f + 360f) % 360f;
                return new(Deg(ex), Deg(ey), Deg(ez));
            }
        }
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color red => new(1, 0, 0);
        public static Color green => new(0, 1, 0);
        public static Color yellow => new(1, 0.92156863f, 0.015686275f);
        public static Color cyan => new(0, 1, 1);
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    // Animator: plain state machine over the states the host/game adds to a RuntimeAnimatorController (first state = default).
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<(string name, float length)> states = new();
        public RuntimeAnimatorController AddState(string stateName, float length = 1f) { states.Add((stateName, length)); return this; }
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool fireEvents = true;
        string state;
        float length = 1f;
        public string currentStateName => state ?? runtimeAnimatorController?.states.Select(s => s.name).FirstOrDefault();
        public float normalizedTime { get; private set; }
        public static int StringToHash(string name) { unchecked { var h = (int)2166136261; foreach (var ch in name) h = (h ^ ch) * 16777619; return h; } }
        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && runtimeAnimatorController != null && runtimeAnimatorController.states.Any(s => StringToHash(s.name) == stateID);
        public void Rebind() { state = null; normalizedTime = 0f; length = runtimeAnimatorController?.states.Select(s => s.length).FirstOrDefault() ?? 1f; }
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var s = runtimeAnimatorController?.states.FirstOrDefault(x => x.name == stateName);
            if (s?.name == null) { Debug.LogWarning($"Animator.GotoState: State could not be found ({stateName})"); return; }
            this.normalizedTime = float.IsNegativeInfinity(normalizedTime) ? (currentStateName == stateName ? this.normalizedTime : 0f) : normalizedTime;
            state = stateName; length = Math.Max(s.Value.length, 1e-3f);
        }
        public void Update(float deltaTime) { if (currentStateName != null) normalizedTime += deltaTime / length; }
    }

    /// <summary>
    /// Play and Stop only flip isPlaying, and no particles are emitted or simulated, unlike Unity's
    /// particle system.
    /// </summary>
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int handles;
        internal static Scene active = New("Untitled"), ddol = New("DontDestroyOnLoad");
        internal static readonly Dictionary<string, bool> registered = new(StringComparer.OrdinalIgnoreCase);
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        static Scene New(string name) => new() { handle = ++handles, name = name };
        public static Scene GetActiveScene() => active;
        public static void RegisterScene(string name, bool loadable) => registered[name] = loadable;
        public static void SetLoadable(string name, bool loadable) => registered[name] = loadable;
        public static void LoadScene(string sceneName) => Queue(sceneName, 0);
        /// <summary>
        /// The load always finishes after a fixed three frames, and the operation exposes only
        /// isDone. In Unity the duration depends on the actual loading, and the operation also
        /// reports progress and allows activation to be held back.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName) => Queue(sceneName, 3);

        static AsyncOperation Queue(string name, int frames)
        {
            if (!Application.CanStreamedLevelBeLoaded(name)) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded."); return null; }
            var op = new AsyncOperation();
            Simulation.loads.Add((op, registered.Keys.First(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)), Simulation.frames + frames));
            return op;
        }

        internal static void Load(AsyncOperation op, string name)
        {
            foreach (var g in GameObject.All.Where(g => g.transform.parent == null && g.sceneField == active).ToList()) Simulation.Kill(g);
            active = New(name); op.isDone = true;
            foreach (var handler in sceneLoaded?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { ((Action<Scene, LoadSceneMode>)handler)(active, LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Reset() { active = New("Untitled"); ddol = New("DontDestroyOnLoad"); registered.Clear(); sceneLoaded = null; }
    }
}
