// Stand-in for Unity's UnityEngine (the engine is not rebuilt): the frame loop (StandIn driver calls),
// Unity messages found by name, coroutines and yield instructions, Time, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StandIn
    {
        /// <summary>
        /// Simulates the frame loop. Each OneFrame advances Time by one fixed 0.02 s step, then
        /// calls Start, FixedUpdate (running as many fixed steps as time allows), Update,
        /// LateUpdate and OnGUI. These calls go only to behaviours that are alive, enabled and
        /// awake; their methods are found by name through reflection. Coroutines resume at the
        /// matching points of the frame, and delayed destroys run at its end. Reset tears down
        /// every object and restores the defaults. Clone copies a GameObject tree and points
        /// references inside the copy at the copied objects.
        /// </summary>
        internal static readonly List<GameObject> _gos = new List<GameObject>();
        internal static readonly List<MonoBehaviour> _mbs = new List<MonoBehaviour>();
        internal static readonly List<Object> _assets = new List<Object>();
        internal static readonly List<Coroutine> _cos = new List<Coroutine>();
        internal static readonly List<(Object o, double at)> _kill = new List<(Object, double)>();
        [ThreadStatic] internal static GameObject _making;
        internal static int _fixedSteps;
        public const float Step = 0.02f;

        // Hooks the other parts of the stand-in (input, IMGUI) may implement.
        static partial void OnReset();
        static partial void OnFrameStart();
        static partial void OnFrameEnd();

        public static void Reset()
        {
            foreach (var g in _gos.ToArray()) if (g._t._p == null) Kill(g);
            foreach (var g in _gos.ToArray()) Kill(g);
            foreach (var a in _assets) a._dead = true;
            _gos.Clear(); _mbs.Clear(); _assets.Clear(); _cos.Clear(); _kill.Clear();
            Time.Reset(); _fixedSteps = 0; Physics.ResetStandIn(); Random.InitState(12345);
            SceneManagement.SceneManager.ResetStandIn();
            // The screen size is always reset to a fixed 1920 by 1080 here, unlike Unity, where
            // Screen reports the actual window or display size.
            AI.NavMesh._data.Clear(); Application.isQuitting = false; Screen.width = 1920; Screen.height = 1080; Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            OnReset();
        }

        public static void Frame(int n = 1) { for (int i = 0; i < n; i++) OneFrame(); }
        public static void Seconds(float s) => Frame(Math.Max(1, (int)Math.Ceiling(s / Step - 1e-4)));

        static MonoBehaviour[] Live() { _mbs.RemoveAll(m => m._dead); return _mbs.ToArray(); }
        static bool Runs(MonoBehaviour m) => !m._dead && m._en && m._awoken && m._go.activeInHierarchy;

        static void OneFrame()
        {
            OnFrameStart();
            Time.Advance();
            foreach (var m in Live()) if (Runs(m) && !m._started) { m._started = true; Call(m, M.Start); }
            while (Time._fixed + Math.Round(Time.fixedDeltaTime, 6) <= Time._t + 1e-6)
            {
                Time._fixed += Math.Round(Time.fixedDeltaTime, 6); Time._inFixed = true;
                try
                {
                    foreach (var m in Live()) if (Runs(m)) { if (!m._started) { m._started = true; Call(m, M.Start); } Call(m, M.FixedUpdate); }
                    Physics.Simulate(Time.fixedDeltaTime);
                    _fixedSteps++;
                    Resume(c => c._wait is WaitForFixedUpdate && c._fixedAt < _fixedSteps);
                }
                finally { Time._inFixed = false; }
            }
            foreach (var m in Live()) if (Runs(m)) { if (!m._started) { m._started = true; Call(m, M.Start); } Call(m, M.Update); }
            Resume(Ready);
            foreach (var m in Live()) if (Runs(m) && m._started) Call(m, M.LateUpdate);
            GUI.BeginPass();
            try { foreach (var m in Live()) if (Runs(m) && m._started) Call(m, M.OnGUI); }
            finally { GUI.EndPass(); }
            Resume(c => c._wait is WaitForEndOfFrame);
            var now = _kill.Where(k => k.at <= Time._t + 1e-6).ToArray();
            _kill.RemoveAll(k => k.at <= Time._t + 1e-6);
            foreach (var k in now) Kill(k.o);
            _gos.RemoveAll(g => g._dead);
            OnFrameEnd();
        }

        static bool Ready(Coroutine c)
        {
            var w = c._wait;
            if (w is WaitForFixedUpdate || w is WaitForEndOfFrame || c._frame >= Time.frameCount) return false;
            switch (w)
            {
                case WaitForSeconds s: return Time._t + 1e-6 >= c._until;
                case CustomYieldInstruction y: return !y.keepWaiting;
                case Coroutine o: return o._done;
                case AsyncOperation a: return a.isDone;
                default: return true;
            }
        }

        static void Resume(Func<Coroutine, bool> ready)
        {
            _cos.RemoveAll(c => c._done);
            foreach (var c in _cos.ToArray())
            {
                if (c._done) continue;
                if (!Object.Alive(c._owner) || !c._owner._go.activeInHierarchy) { c.Stop(); continue; }
                bool go;
                try { go = ready(c); } catch (Exception e) { Debug.LogException(e); c.Stop(); continue; }
                if (go) Run(c);
            }
        }

        internal static Coroutine Start(MonoBehaviour m, IEnumerator e)
        {
            if (e == null) throw new NullReferenceException("routine is null");
            if (!Object.Alive(m) || !m._go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{(m ? m.name : "null")}' is inactive!");
                return null;
            }
            var c = new Coroutine { _owner = m, _root = e };
            c._st.Push(e); _cos.Add(c); Run(c);
            return c;
        }

        static void Run(Coroutine c)
        {
            while (!c._done)
            {
                if (c._st.Count == 0) { c.Stop(); return; }
                var e = c._st.Peek(); bool more;
                try { more = e.MoveNext(); }
                catch (Exception x) { Debug.LogException(x, c._owner); c.Stop(); return; }
                if (c._done) return;
                if (!more) { c._st.Pop(); continue; }
                var y = e.Current;
                if (y is CustomYieldInstruction cy)
                {
                    bool kw; try { kw = cy.keepWaiting; } catch (Exception x) { Debug.LogException(x, c._owner); c.Stop(); return; }
                    if (!kw) continue;
                }
                else if (y is IEnumerator n) { c._st.Push(n); continue; }
                c._wait = y; c._frame = Time.frameCount; c._fixedAt = _fixedSteps;
                if (y is WaitForSeconds s) c._until = Time._t + s.m_Seconds;
                return;
            }
        }

        // ---- messages
        internal enum M { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit }
        static readonly string[] _names = Enum.GetNames(typeof(M));
        static readonly Dictionary<Type, MethodInfo[]> _types = new Dictionary<Type, MethodInfo[]>();
        internal static MethodInfo Find(Type t, string name, int args)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == args && !mi.ContainsGenericParameters) return mi;
            return null;
        }
        static Action Msg(MonoBehaviour m, M k)
        {
            if (m._msg == null)
            {
                var t = m.GetType();
                if (!_types.TryGetValue(t, out var mis)) _types[t] = mis = _names.Select(n => Find(t, n, 0)).ToArray();
                m._msg = new Action[mis.Length];
                for (int i = 0; i < mis.Length; i++)
                {
                    var mi = mis[i]; if (mi == null) continue;
                    if (mi.ReturnType == typeof(void)) m._msg[i] = (Action)Delegate.CreateDelegate(typeof(Action), m, mi);
                    else if (typeof(IEnumerator).IsAssignableFrom(mi.ReturnType)) m._msg[i] = () => { if (mi.Invoke(m, null) is IEnumerator e) m.StartCoroutine(e); };
                    else m._msg[i] = () => mi.Invoke(m, null);
                }
            }
            return m._msg[(int)k];
        }
        internal static void Call(MonoBehaviour m, M k)
        {
            var a = Msg(m, k); if (a == null) return;
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, m); }
            catch (Exception e) { Debug.LogException(e, m); }
        }
        public static void Quit() { foreach (var m in Live()) if (m._awoken) Call(m, M.OnApplicationQuit); }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour m)) return;
            _mbs.Add(m);
            if (m._go.activeInHierarchy) Wake(m);
        }
        internal static void Wake(MonoBehaviour m)
        {
            if (!m._awoken) { m._awoken = true; Call(m, M.Awake); }
            if (!m._on && m._en && !m._dead && m._go.activeInHierarchy) { m._on = true; Call(m, M.OnEnable); }
        }
        internal static void Sleep(MonoBehaviour m) { if (m._on) { m._on = false; Call(m, M.OnDisable); } }

        internal static IEnumerable<GameObject> Tree(GameObject g, bool activeOnly)
        {
            yield return g;
            foreach (var c in g._t._ch.ToArray()) if (!activeOnly || c._go._self) foreach (var x in Tree(c._go, activeOnly)) yield return x;
        }
        internal static void ActiveChanged(GameObject g, bool active)
        {
            foreach (var x in Tree(g, true).ToArray())
                foreach (var c in x._c.ToArray())
                {
                    if (!(c is MonoBehaviour m) || m._dead) continue;
                    if (active) { if (x.activeInHierarchy) Wake(m); }
                    else { Sleep(m); m.StopAllCoroutines(); }
                }
        }

        internal static List<Transform> Roots() => _gos.Where(g => !g._dead && g._t._p == null).Select(g => g._t).ToList();

        internal static void Kill(Object o)
        {
            if (!Object.Alive(o) || o._dying) return;
            o._dying = true;
            if (o is GameObject g)
            {
                var tree = Tree(g, false).ToArray();
                if (g.activeInHierarchy) ActiveChanged(g, false);
                foreach (var x in tree) foreach (var c in x._c.ToArray()) if (c is MonoBehaviour m && m._awoken && !m._dead && !m._dying) { m._dying = true; Call(m, M.OnDestroy); }
                foreach (var x in tree) { foreach (var c in x._c) c._dead = true; x._dead = true; }
                g._t._p?._ch.Remove(g._t);
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour m)
                {
                    Sleep(m); m.StopAllCoroutines();
                    if (m._awoken) Call(m, M.OnDestroy);
                }
                c._dead = true; c._go._c.Remove(c);
            }
            else { o._dead = true; _assets.Remove(o); }
        }

        // ---- Instantiate
        static bool Serialized(FieldInfo f) => !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));
        internal static Object Clone(Object o, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Object.Alive(o)) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = o as GameObject ?? (o as Component)?._go;
            if (src == null) { var a = o.CloneRaw(); a.name = o.name + "(Clone)"; _assets.Add(a); return a; }
            var map = new Dictionary<Object, Object>();
            var made = new List<(Component from, Component to)>();
            GameObject Copy(GameObject s, Transform p)
            {
                var t = (Transform)s._t.CloneRaw(); t._ch = new List<Transform>(); t._p = p; p?._ch.Add(t);
                var g = new GameObject(s.name, t) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags }; g._self = s._self;
                map[s] = g; map[s._t] = t;
                foreach (var c in s._c.ToArray())
                {
                    if (c is Transform || c._dead) continue;
                    Component n;
                    if (c.GetType().Assembly == typeof(Object).Assembly) n = (Component)c.CloneRaw();
                    else
                    {
                        var prev = _making; _making = g;
                        try { n = (Component)Activator.CreateInstance(c.GetType(), true); } finally { _making = prev; }
                        for (var ty = c.GetType(); ty != null && ty.Assembly != typeof(Object).Assembly; ty = ty.BaseType)
                            foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                                if (Serialized(f)) f.SetValue(n, f.GetValue(c));
                    }
                    n._go = g;
                    if (c is Behaviour b) ((Behaviour)n)._en = b._en;
                    if (n is MonoBehaviour m) { m._awoken = m._started = m._on = false; m._msg = null; }
                    if (n is Renderer r) r.Cloned();
                    g._c.Add(n); map[c] = n; made.Add((c, n));
                }
                foreach (var ch in s._t._ch.ToArray()) if (!ch._dead) Copy(ch._go, t);
                return g;
            }
            var root = Copy(src, null);
            root.name = src.name + "(Clone)";
            foreach (var (from, to) in made)
                for (var ty = to.GetType(); ty != null && ty != typeof(Object); ty = ty.BaseType)
                    foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.Name == "_go" || (ty.Assembly != typeof(Object).Assembly && !Serialized(f))) continue;
                        var v = f.GetValue(to);
                        // References to objects inside the copied tree are pointed at their
                        // copies. The next branch replaces UnityEvent fields with new empty
                        // instances, unlike Unity, which copies an event's serialized persistent
                        // listeners into the clone.
                        if (v is Object ov) { if (map.TryGetValue(ov, out var nv)) f.SetValue(to, nv); }
                        else if (v is Events.UnityEventBase) f.SetValue(to, Activator.CreateInstance(v.GetType()));
                        else if (v is Array arr)
                        {
                            var na = (Array)arr.Clone();
                            if (na.Rank == 1) for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out var ne)) na.SetValue(ne, i);
                            f.SetValue(to, na);
                        }
                        else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                        {
                            var nl = (IList)Activator.CreateInstance(v.GetType());
                            foreach (var e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out var ne) ? ne : e);
                            f.SetValue(to, nl);
                        }
                    }
            var rt = root._t; var st = src._t;
            if (parent != null)
            {
                rt._p = parent; parent._ch.Add(rt);
                if (worldStays && pos == null) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            else { rt._lp = st.position; rt._lr = st.rotation; rt._ls = st.lossyScale; }
            if (pos != null) { rt.position = pos.Value; rt.rotation = rot.Value; }
            foreach (var (_, to) in made) if (to is MonoBehaviour m) _mbs.Add(m);
            if (root.activeInHierarchy) ActiveChanged(root, true);
            return map[o];
        }
    }

    public static class Time
    {
        internal static double _t, _ut, _fixed, _real;
        internal static float _dt, _udt;
        internal static bool _inFixed;
        static float _scale = 1;
        internal static void Reset() { _t = _ut = _real = _fixed = 0; _dt = _udt = 0; frameCount = 0; _scale = 1; fixedDeltaTime = 0.02f; maximumDeltaTime = 0.3333333f; _inFixed = false; }
        internal static void Advance()
        {
            // Every frame lasts exactly 0.02 s of unscaled time, unlike Unity, where deltaTime
            // follows the real frame duration. Scaled time adds min(0.02, maximumDeltaTime) ×
            // timeScale; for example, timeScale 0.5 gives deltaTime 0.01 while unscaled time still
            // gains 0.02.
            frameCount++; _udt = StandIn.Step; var d = Math.Min(0.02, maximumDeltaTime) * _scale; _dt = (float)d;
            _ut += 0.02; _real += 0.02; _t += d;
        }
        public static float time => _inFixed ? (float)_fixed : (float)_t;
        public static float deltaTime => _inFixed ? fixedDeltaTime : _dt;
        public static float unscaledTime => (float)_ut;
        public static float unscaledDeltaTime => _udt;
        /// <summary>
        /// Reports simulated time, which grows by 0.02 each frame, unlike Unity, where
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)_real;
        public static float fixedTime => (float)_fixed;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get => _scale; set => _scale = Math.Max(0, value); }
        public static int frameCount { get; private set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner; internal IEnumerator _root;
        internal readonly Stack<IEnumerator> _st = new Stack<IEnumerator>();
        internal object _wait; internal int _frame, _fixedAt; internal double _until; internal bool _done;
        internal void Stop() { _done = true; _st.Clear(); }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> _f; public WaitUntil(Func<bool> f) { _f = f; } public override bool keepWaiting => !_f(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> _f; public WaitWhile(Func<bool> f) { _f = f; } public override bool keepWaiting => _f(); }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double _end = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float t) { waitTime = t; }
        public override bool keepWaiting
        {
            get
            {
                // Waits on the simulated real time, which only moves as frames run, not on
                // wall-clock time as in Unity.
                if (_end < 0) _end = Time._real + waitTime;
                if (Time._real + 1e-6 < _end) return true;
                _end = -1; return false;
            }
        }
        public override void Reset() => _end = -1;
    }
    public class AsyncOperation : YieldInstruction
    {
        internal bool _done = true;
        public virtual bool isDone => _done;
        public virtual float progress => isDone ? 1 : 0;
    }
}
