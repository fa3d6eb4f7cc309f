// Stand-in for Unity's UnityEngine (the engine is not rebuilt): scenes, NavMesh with straight-line
// paths (and the AI package's NavMeshSurface), UnityEvent, Application, Debug (to the console),
// Screen, Cursor, RectTransform, Canvas.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Debug
    {
        static void Write(LogType t, string msg, string stack)
        {
            Console.WriteLine(t == LogType.Log ? msg : t == LogType.Warning ? "Warning: " + msg : t == LogType.Exception ? msg + "\n" + stack : "Error: " + msg);
            Application.Raise(msg, stack, t);
        }
        public static void Log(object m) => Write(LogType.Log, m?.ToString() ?? "Null", "");
        public static void Log(object m, Object ctx) => Log(m);
        public static void LogWarning(object m) => Write(LogType.Warning, m?.ToString() ?? "Null", "");
        public static void LogWarning(object m, Object ctx) => LogWarning(m);
        public static void LogError(object m) => Write(LogType.Error, m?.ToString() ?? "Null", "");
        public static void LogError(object m, Object ctx) => LogError(m);
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
        public static void LogException(Exception e, Object ctx) => LogException(e);
        /// <summary>
        /// DrawLine and DrawRay have empty bodies here and draw nothing, unlike Unity, which draws
        /// the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color c = default, float d = 0, bool depth = true) { }
        public static void DrawRay(Vector3 a, Vector3 dir, Color c = default, float d = 0, bool depth = true) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived, logMessageReceivedThreaded;
        public static event Action quitting;
        static readonly Dictionary<LogType, StackTraceLogType> _st = new Dictionary<LogType, StackTraceLogType>();
        internal static void Raise(string m, string s, LogType t) { try { logMessageReceived?.Invoke(m, s, t); logMessageReceivedThreaded?.Invoke(m, s, t); } catch { } }
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Always true here, unlike Unity, where it is false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string version { get; set; } = "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        /// <summary>
        /// Points under the working folder here, unlike Unity, which gives a per-user folder chosen
        /// by platform.
        /// </summary>
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "persistent");
        public static bool isQuitting { get; internal set; }
        public static void Quit() => Quit(0);
        public static void Quit(int code) { if (isQuitting) return; isQuitting = true; StandIn.Quit(); quitting?.Invoke(); }
        public static void SetStackTraceLogType(LogType t, StackTraceLogType s) => _st[t] = s;
        public static StackTraceLogType GetStackTraceLogType(LogType t) => _st.TryGetValue(t, out var s) ? s : StackTraceLogType.ScriptOnly;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, unlike Unity, where width and height are read-only and change through
        /// SetResolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        public void GetLocalCorners(Vector3[] c) { var r = rect; c[0] = new Vector3(r.xMin, r.yMin); c[1] = new Vector3(r.xMin, r.yMax); c[2] = new Vector3(r.xMax, r.yMax); c[3] = new Vector3(r.xMax, r.yMin); }
        public void GetWorldCorners(Vector3[] c) { GetLocalCorners(c); for (int i = 0; i < 4; i++) c[i] = TransformPoint(c[i]); }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas { get { Canvas r = this; for (var t = transform._p; t != null; t = t._p) { var c = t.GetComponent<Canvas>(); if (c) r = c; } return r; } }
    }
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 p) => cam ? (Vector2)cam.WorldToScreenPoint(p) : new Vector2(p.x, p.y);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> _l = new List<Delegate>();
        public void RemoveAllListeners() => _l.Clear();
        internal void Fire(Action<Delegate> call) { foreach (var d in _l.ToArray()) try { call(d); } catch (Exception e) { Debug.LogException(e); } }
    }
    [Serializable] public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction a) => _l.Add(a);
        public void RemoveListener(UnityAction a) => _l.Remove(a);
        public void Invoke() => Fire(d => ((UnityAction)d)());
    }
    [Serializable] public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> a) => _l.Add(a);
        public void RemoveListener(UnityAction<T0> a) => _l.Remove(a);
        public void Invoke(T0 x) => Fire(d => ((UnityAction<T0>)d)(x));
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene : IEquatable<Scene>
    {
        internal int _h;
        internal static Scene DontDestroy => new Scene { _h = -1 };
        public string name => _h == -1 ? "DontDestroyOnLoad" : _h > 0 && _h <= SceneManager._names.Count ? SceneManager._names[_h - 1] : null;
        public int buildIndex => _h > 0 ? _h - 1 : -1;
        public bool isLoaded => _h == -1 || _h == SceneManager._active;
        public bool IsValid() => _h != 0;
        public static bool operator ==(Scene a, Scene b) => a._h == b._h;
        public static bool operator !=(Scene a, Scene b) => a._h != b._h;
        public bool Equals(Scene o) => _h == o._h;
        public override bool Equals(object o) => o is Scene s && s._h == _h;
        public override int GetHashCode() => _h;
    }
    public static class SceneManager
    {
        internal static readonly List<string> _names = new List<string> { "Main" };
        internal static int _active = 1;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        internal static void ResetStandIn() => _active = 1;
        public static Scene GetActiveScene() => new Scene { _h = _active };
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(int index) => LoadScene(index, LoadSceneMode.Single);
        public static void LoadScene(int index, LoadSceneMode mode) { while (_names.Count <= index) _names.Add("Scene" + _names.Count); LoadScene(_names[index], mode); }
        /// <summary>
        /// Loads at once and adds any unknown name, unlike Unity, which finishes the load in the
        /// next frame and logs an error for a scene not in the build.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            if (!_names.Contains(name)) _names.Add(name);
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in StandIn._gos.ToArray()) if (!g._dead && g._t._p == null && !g._ddol) StandIn.Kill(g);
                StandIn._gos.RemoveAll(g => g._dead);
            }
            _active = _names.IndexOf(name) + 1;
            var s = GetActiveScene();
            sceneLoaded?.Invoke(s, mode);
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }
    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }
    public sealed class NavMeshPath
    {
        internal Vector3[] _c = new Vector3[0];
        public Vector3[] corners => (Vector3[])_c.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
    }
    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
    }
    public sealed class NavMeshData : Object
    {
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        public int agentTypeID { get; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }
    public struct NavMeshDataInstance
    {
        internal NavMeshData _d;
        public bool valid => _d != null && NavMesh._data.Contains(_d);
        public void Remove() { if (_d != null) NavMesh._data.Remove(_d); }
    }
    public static class NavMeshBuilder
    {
        /// <summary>
        /// Builds nothing and returns a fresh operation, unlike Unity, which updates the data from
        /// the sources.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings s, List<NavMeshBuildSource> sources, Bounds b) => new AsyncOperation();
    }
    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> _data = new List<NavMeshData>();
        static readonly List<NavMeshBuildSettings> _settings = new List<NavMeshBuildSettings> { new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f } };
        public static NavMeshBuildSettings CreateSettings() { var s = new NavMeshBuildSettings { agentTypeID = _settings.Max(x => x.agentTypeID) + 1, agentRadius = 0.5f }; _settings.Add(s); return s; }
        /// <summary>
        /// Always succeeds at the given point, ignoring maxDistance and the mask, unlike Unity,
        /// which returns false when no NavMesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask) { hit = new NavMeshHit { position = p, normal = Vector3.up, distance = 0, hit = true }; return true; }
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter f) => SamplePosition(p, out hit, maxDistance, f.areaMask);
        /// <summary>
        /// Always gives a complete two-corner straight path, unlike Unity, which routes over the
        /// NavMesh and may give a partial or invalid path.
        /// </summary>
        public static bool CalculatePath(Vector3 a, Vector3 b, int areaMask, NavMeshPath path) { path._c = new[] { a, b }; path.status = NavMeshPathStatus.PathComplete; return true; }
        public static bool CalculatePath(Vector3 a, Vector3 b, NavMeshQueryFilter f, NavMeshPath path) => CalculatePath(a, b, f.areaMask, path);
        /// <summary>
        /// Always returns false, as if nothing blocked the line, unlike Unity, which returns true
        /// when the line hits a NavMesh edge.
        /// </summary>
        public static bool Raycast(Vector3 a, Vector3 b, out NavMeshHit hit, int areaMask) { hit = new NavMeshHit { position = b, normal = Vector3.zero, distance = Vector3.Distance(a, b) }; return false; }
        public static bool Raycast(Vector3 a, Vector3 b, out NavMeshHit hit, NavMeshQueryFilter f) => Raycast(a, b, out hit, f.areaMask);
        public static bool FindClosestEdge(Vector3 p, out NavMeshHit hit, int areaMask) { hit = new NavMeshHit { position = p, distance = float.PositiveInfinity }; return false; }
        public static bool FindClosestEdge(Vector3 p, out NavMeshHit hit, NavMeshQueryFilter f) => FindClosestEdge(p, out hit, f.areaMask);
        public static NavMeshDataInstance AddNavMeshData(NavMeshData d) { _data.Add(d); return new NavMeshDataInstance { _d = d }; }
        public static NavMeshBuildSettings GetSettingsByID(int id) => _settings.FirstOrDefault(s => s.agentTypeID == id) is var s && s.agentTypeID == id ? s : new NavMeshBuildSettings { agentTypeID = -1 };
    }
}

// The AI Navigation package's surface, which LobbyWarden finds by its name: its baked map and the sources a bake collects.
namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;
    public class NavMeshSurface : MonoBehaviour
    {
        public NavMeshData navMeshData { get; set; }
        public NavMeshBuildSettings GetBuildSettings() => NavMesh.GetSettingsByID(0);
        /// <summary>
        /// CollectSources always returns an empty list here, and CalculateWorldBounds a fixed
        /// 100-unit box. The package instead gathers the scene's geometry and bounds it.
        /// </summary>
        public List<NavMeshBuildSource> CollectSources() => new List<NavMeshBuildSource>();
        public Bounds CalculateWorldBounds(List<NavMeshBuildSource> sources) => new Bounds(transform.position, Vector3.one * 100);
    }
}
