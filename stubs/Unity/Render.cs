// Stand-in for Unity's UnityEngine (the engine is not rebuilt): rendering objects store what is set
// (Mesh, Material, Shader, Texture2D, renderers, Light, Camera); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        internal readonly HashSet<int> _props = new HashSet<int>();
        static readonly string[] Std = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_OcclusionMap", "_OcclusionStrength" };
        static readonly string[] Lit = { "_BaseColor", "_BaseMap", "_Cutoff", "_Smoothness", "_Metallic", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" };
        public int renderQueue { get; } = 2000;
        Shader(string n)
        {
            name = n;
            var p = n == "Standard" || n.StartsWith("Standard (") ? Std
                : n.Contains("Universal Render Pipeline") ? Lit
                : n.StartsWith("Legacy Shaders/") || n.StartsWith("Unlit/") || n.StartsWith("Sprites/") || n.StartsWith("UI/") || n.StartsWith("Particles/") ? new[] { "_Color", "_MainTex", "_TintColor", "_Cutoff" }
                : n.StartsWith("Hidden/Internal-Colored") ? new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest" } : new string[0];
            foreach (var s in p) _props.Add(PropertyToID(s));
            if (n.Contains("Transparent") || n.StartsWith("Sprites/") || n.StartsWith("UI/")) renderQueue = 3000;
        }
        /// <summary>
        /// Unity returns null for a shader it does not know, but this creates and caches a shader
        /// for any non-empty name, with its properties and render queue guessed from the name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!_byName.TryGetValue(name, out var s) || !s) _byName[name] = s = new Shader(name);
            return s;
        }
        /// <summary>
        /// IDs are handed out in order of first request, starting at 1, so they match Unity's IDs
        /// only in staying stable within a run.
        /// </summary>
        public static int PropertyToID(string name) { lock (_ids) { if (!_ids.TryGetValue(name, out var i)) _ids[name] = i = _ids.Count + 1; return i; } }
    }

    public class Material : Object
    {
        Dictionary<int, object> _p = new Dictionary<int, object>();
        HashSet<string> _kw = new HashSet<string>();
        Dictionary<string, string> _tags = new Dictionary<string, string>();
        int _queue = -1;
        public Material(Shader shader) { this.shader = shader; StandIn._assets.Add(this); }
        public Material(Material m) : this(m.shader)
        {
            name = m.name; _p = new Dictionary<int, object>(m._p); _kw = new HashSet<string>(m._kw); _tags = new Dictionary<string, string>(m._tags);
            _queue = m._queue; globalIlluminationFlags = m.globalIlluminationFlags;
        }
        internal override Object CloneRaw()
        {
            var c = (Material)base.CloneRaw();
            c._p = new Dictionary<int, object>(_p); c._kw = new HashSet<string>(_kw); c._tags = new Dictionary<string, string>(_tags); return c;
        }
        public Shader shader { get; set; }
        public int renderQueue { get => _queue >= 0 ? _queue : shader ? shader.renderQueue : 2000; set => _queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(int id) => _p.ContainsKey(id) || (shader && shader._props.Contains(id));
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        public void SetColor(int id, Color c) => _p[id] = c;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        /// <summary>
        /// An unset property gives white for _Color and _BaseColor and black otherwise, and
        /// GetFloat gives 0, where Unity returns the default declared by the shader.
        /// </summary>
        public Color GetColor(int id) => _p.TryGetValue(id, out var v) && v is Color c ? c : id == Shader.PropertyToID("_Color") || id == Shader.PropertyToID("_BaseColor") ? Color.white : default;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public void SetFloat(int id, float f) => _p[id] = f;
        public void SetFloat(string n, float f) => SetFloat(Shader.PropertyToID(n), f);
        public float GetFloat(int id) => _p.TryGetValue(id, out var v) && v is float f ? f : 0;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public void SetInt(int id, int i) => _p[id] = (float)i;
        public void SetInt(string n, int i) => SetInt(Shader.PropertyToID(n), i);
        public int GetInt(int id) => (int)GetFloat(id);
        public int GetInt(string n) => GetInt(Shader.PropertyToID(n));
        public void SetTexture(int id, Texture t) => _p[id] = t;
        public void SetTexture(string n, Texture t) => SetTexture(Shader.PropertyToID(n), t);
        public Texture GetTexture(int id) => _p.TryGetValue(id, out var v) ? v as Texture : null;
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        public void EnableKeyword(string k) => _kw.Add(k);
        public void DisableKeyword(string k) => _kw.Remove(k);
        public bool IsKeywordEnabled(string k) => _kw.Contains(k);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) _tags.Remove(tag); else _tags[tag] = val; }
        /// <summary>
        /// searchFallbacks is ignored and only tags set through SetOverrideTag are found, while
        /// Unity also reads the tags declared in the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string def = "") => _tags.TryGetValue(tag, out var v) ? v : def;
    }

    public class Texture : Object
    {
        internal int _w, _h;
        public virtual int width { get => _w; set => _w = value; }
        public virtual int height { get => _h; set => _h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public Texture() { StandIn._assets.Add(this); }
    }

    public class Texture2D : Texture
    {
        Color[] _px;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            _w = Math.Max(1, width); _h = Math.Max(1, height); this.format = format;
            _px = Enumerable.Repeat(Color.white, _w * _h).ToArray();
        }
        internal override Object CloneRaw() { var c = (Texture2D)base.CloneRaw(); c._px = (Color[])_px.Clone(); return c; }
        static Texture2D _white;
        public static Texture2D whiteTexture { get { if (!_white) { _white = new Texture2D(4, 4); _white.hideFlags = HideFlags.HideAndDontSave; } return _white; } }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = c; }
        public Color GetPixel(int x, int y)
        {
            bool rep = wrapMode == TextureWrapMode.Repeat;
            x = rep ? (x % _w + _w) % _w : Mathf.Clamp(x, 0, _w - 1); y = rep ? (y % _h + _h) % _h : Mathf.Clamp(y, 0, _h - 1);
            return _px[y * _w + x];
        }
        public void SetPixels(Color[] c) => SetPixels(0, 0, _w, _h, c);
        public void SetPixels(int x, int y, int w, int h, Color[] c)
        {
            if (c == null || c.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]);
        }
        public void SetPixels32(Color32[] c) => SetPixels(c.Select(p => (Color)p).ToArray());
        public Color[] GetPixels() => (Color[])_px.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot argument is ignored and not stored, unlike Unity's Sprite.Create.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) { var s = new Sprite { texture = t, rect = r }; StandIn._assets.Add(s); return s; }
    }

    public class RenderTexture : Texture { public RenderTexture(int w, int h, int depth) { _w = w; _h = h; } }

    public class Mesh : Object
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        List<int[]> _sub = new List<int[]> { new int[0] };
        public Bounds bounds { get; set; }
        public Mesh() { StandIn._assets.Add(this); }
        internal override Object CloneRaw()
        {
            var m = (Mesh)base.CloneRaw(); m._v = (Vector3[])_v.Clone(); m._n = (Vector3[])_n.Clone(); m._uv = (Vector2[])_uv.Clone();
            m._sub = _sub.Select(s => (int[])s.Clone()).ToList(); return m;
        }
        public int subMeshCount { get => _sub.Count; set { while (_sub.Count < value) _sub.Add(new int[0]); if (value >= 1 && value < _sub.Count) _sub.RemoveRange(value, _sub.Count - value); } }
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public int[] triangles
        {
            get => _sub.SelectMany(s => s).ToArray();
            set { if (!Check(value)) return; _sub = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; RecalculateBounds(); }
        }
        bool Check(int[] idx)
        {
            if (idx != null) foreach (var i in idx) if (i < 0 || i >= _v.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + idx.Length + ", VertexCount: " + _v.Length); return false; }
            if (idx != null && idx.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            return true;
        }
        public void Clear() { _v = new Vector3[0]; _n = new Vector3[0]; _uv = new Vector2[0]; _sub = new List<int[]> { new int[0] }; bounds = default; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetUVs(int ch, List<Vector2> u) => SetUVs(ch, u.ToArray());
        /// <summary>
        /// Only UV channel 0 is kept and other channels are dropped, while Unity stores up to eight
        /// channels.
        /// </summary>
        public void SetUVs(int ch, Vector2[] u) { if (ch == 0) uv = u; }
        public void SetTriangles(int[] t, int sub, bool calculateBounds = true)
        {
            if (sub < 0 || sub >= _sub.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!Check(t)) return;
            _sub[sub] = (int[])t.Clone(); if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int sub, bool calculateBounds = true) => SetTriangles(t.ToArray(), sub, calculateBounds);
        public int[] GetTriangles(int sub) => (int[])_sub[sub].Clone();
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero); foreach (var v in _v) b.Encapsulate(v); bounds = b;
        }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class MeshFilter : Component
    {
        Mesh _m; bool _own;
        public Mesh sharedMesh { get => _m; set { _m = value; _own = false; } }
        public Mesh mesh
        {
            get { if (!_m) { _m = new Mesh(); _own = true; } else if (!_own) { _m = (Mesh)Object.Instantiate(_m); _own = true; } return _m; }
            set { _m = value; _own = true; }
        }
    }

    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        bool[] _own = new bool[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity sets isVisible only when some camera sees the renderer, but here it is true
        /// whenever the renderer is enabled, not forced off and active in the hierarchy.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && _go.activeInHierarchy;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) { _mats = new Material[1]; _own = new bool[1]; } _mats[0] = value; _own[0] = false; } }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set { _mats = (Material[])(value ?? new Material[0]).Clone(); _own = new bool[_mats.Length]; } }
        public Material material
        {
            get { if (_mats.Length == 0) return null; Own(0); return _mats[0]; }
            set { sharedMaterial = value; _own[0] = true; }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < _mats.Length; i++) Own(i); return (Material[])_mats.Clone(); }
            set { sharedMaterials = value; for (int i = 0; i < _own.Length; i++) _own[i] = true; }
        }
        void Own(int i)
        {
            if (_own[i] || !_mats[i]) return;
            _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" }; _own[i] = true;
        }
        internal void Cloned() => _own = new bool[_mats.Length];
        /// <summary>
        /// Only a MeshFilter's mesh bounds are used, so line and particle renderers report empty
        /// bounds, unlike Unity.
        /// </summary>
        public Bounds localBounds { get { var m = GetComponent<MeshFilter>(); return m && m.sharedMesh ? m.sharedMesh.bounds : default; } }
        public Bounds bounds => Collider.World(localBounds, transform);
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10;
        public float intensity { get; set; } = 1;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1 : (float)pixelWidth / pixelHeight;
        static IEnumerable<Camera> Live() => Object.Live(typeof(Camera), false).Cast<Camera>().Where(c => c.enabled);
        public static Camera main => Live().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Live().ToArray();
        float F => 1f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToViewportPoint(Vector3 w)
        {
            var t = transform; var p = Quaternion.Inverse(t.rotation) * (w - t.position); var z = Math.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(p.x * F / aspect / z * 0.5f + 0.5f, p.y * F / z * 0.5f + 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 w) { var v = WorldToViewportPoint(w); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Ray ViewportPointToRay(Vector3 v)
        {
            var t = transform; var d = new Vector3((v.x - 0.5f) * 2 / F * aspect, (v.y - 0.5f) * 2 / F, 1);
            return new Ray(t.position, t.rotation * d);
        }
        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
    }
}
