// Stand-in for Unity's UnityEngine (the engine is not rebuilt): the object model - Object with
// "destroyed equals null", GameObject/Transform tree, components, Find, Instantiate, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int _ids;
        internal int _id = ++_ids;
        internal bool _dead, _dying;
        string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";
        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._dead;
        public static bool operator ==(Object a, Object b) { bool x = Alive(a), y = Alive(b); return x && y ? ReferenceEquals(a, b) : x == y; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        internal virtual Object CloneRaw() { var c = (Object)MemberwiseClone(); c._id = ++_ids; c._dead = c._dying = false; return c; }

        public static void Destroy(Object o) => Destroy(o, 0);
        public static void Destroy(Object o, float t) { if (Alive(o)) StandIn._kill.Add((o, Time._t + t)); }
        public static void DestroyImmediate(Object o) => StandIn.Kill(o);
        /// <summary>
        /// allowAssets is ignored and the object is killed either way, unlike Unity, which refuses
        /// to destroy an asset unless allowAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowAssets) => StandIn.Kill(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var g = o as GameObject ?? (o as Component)?.gameObject;
            if (g) g.transform.root.gameObject._ddol = true;
        }

        public static T Instantiate<T>(T o) where T : Object => (T)StandIn.Clone(o, null, true, null, null);
        public static T Instantiate<T>(T o, Transform parent) where T : Object => (T)StandIn.Clone(o, parent, false, null, null);
        public static T Instantiate<T>(T o, Transform parent, bool worldStays) where T : Object => (T)StandIn.Clone(o, parent, worldStays, null, null);
        public static T Instantiate<T>(T o, Vector3 pos, Quaternion rot) where T : Object => (T)StandIn.Clone(o, null, true, pos, rot);
        public static T Instantiate<T>(T o, Vector3 pos, Quaternion rot, Transform parent) where T : Object => (T)StandIn.Clone(o, parent, true, pos, rot);
        public static Object Instantiate(Object o) => StandIn.Clone(o, null, true, null, null);
        public static Object Instantiate(Object o, Transform parent) => StandIn.Clone(o, parent, false, null, null);
        public static Object Instantiate(Object o, Transform parent, bool worldStays) => StandIn.Clone(o, parent, worldStays, null, null);
        public static Object Instantiate(Object o, Vector3 pos, Quaternion rot) => StandIn.Clone(o, null, true, pos, rot);
        public static Object Instantiate(Object o, Vector3 pos, Quaternion rot, Transform parent) => StandIn.Clone(o, parent, true, pos, rot);

        internal static IEnumerable<Object> Live(Type t, bool inactive)
        {
            foreach (var g in StandIn._gos.ToArray())
            {
                if (g._dead || (!inactive && !g.activeInHierarchy)) continue;
                if (t.IsInstanceOfType(g)) yield return g;
                foreach (var c in g._c.ToArray()) if (!c._dead && t.IsInstanceOfType(c)) yield return c;
            }
            if (!typeof(Component).IsAssignableFrom(t) && t != typeof(GameObject))
                foreach (var o in StandIn._assets.ToArray()) if (!o._dead && t.IsInstanceOfType(o)) yield return o;
        }
        public static T FindObjectOfType<T>() where T : Object => Live(typeof(T), false).OfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool inactive) where T : Object => Live(typeof(T), inactive).OfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type t) => Live(t, false).FirstOrDefault();
        public static Object FindObjectOfType(Type t, bool inactive) => Live(t, inactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => Live(typeof(T), false).OfType<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool inactive) where T : Object => Live(typeof(T), inactive).OfType<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t) => Live(t, false).ToArray();
        public static Object[] FindObjectsOfType(Type t, bool inactive) => Live(t, inactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode s) where T : Object => Sort(FindObjectsOfType<T>(), s);
        public static T[] FindObjectsByType<T>(FindObjectsInactive i, FindObjectsSortMode s) where T : Object => Sort(FindObjectsOfType<T>(i == FindObjectsInactive.Include), s);
        public static Object[] FindObjectsByType(Type t, FindObjectsSortMode s) => Sort(FindObjectsOfType(t), s);
        public static Object[] FindObjectsByType(Type t, FindObjectsInactive i, FindObjectsSortMode s) => Sort(FindObjectsOfType(t, i == FindObjectsInactive.Include), s);
        static T[] Sort<T>(T[] a, FindObjectsSortMode s) where T : Object { if (s == FindObjectsSortMode.InstanceID) Array.Sort(a, (p, q) => p._id.CompareTo(q._id)); return a; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _c = new List<Component>();
        internal Transform _t;
        internal bool _self = true, _ddol;
        string _tag = "Untagged";
        /// <summary>
        /// Any int is accepted, unlike Unity, which only allows layers 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and null becomes "Untagged", unlike Unity, which throws
        /// when the tag is not defined in the project.
        /// </summary>
        public string tag { get => _tag; set => _tag = value ?? "Untagged"; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components != null && components.Contains(typeof(RectTransform)))
        {
            foreach (var t in components) AddComponent(t);
        }
        GameObject(string name, bool rect)
        {
            this.name = name;
            _t = rect ? new RectTransform() : new Transform();
            _t._go = this; _c.Add(_t);
            StandIn._gos.Add(this);
        }
        internal GameObject(string name, Transform t) { this.name = name; _t = t; t._go = this; _c.Add(t); StandIn._gos.Add(this); }
        public Transform transform => _t;
        public GameObject gameObject => this;
        public Scene scene => _t.root._go._ddol ? Scene.DontDestroy : SceneManager.GetActiveScene();
        public bool activeSelf => _self;
        public bool activeInHierarchy { get { for (var t = _t; t != null; t = t._p) if (!t._go._self) return false; return !_dead; } }
        public void SetActive(bool v)
        {
            if (_self == v || _dead) return;
            var was = activeInHierarchy; _self = v;
            if (was != activeInHierarchy) StandIn.ActiveChanged(this, !was);
        }
        /// <summary>
        /// A plain string comparison, so an undefined tag just gives false, unlike Unity, which
        /// also reports the undefined tag as an error.
        /// </summary>
        public bool CompareTag(string t) => _tag == t;

        public static GameObject Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var rooted = path[0] == '/'; var parts = path.Trim('/').Split('/');
            foreach (var g in StandIn._gos.ToArray())
            {
                if (g._dead || g.name != parts[parts.Length - 1] || !g.activeInHierarchy) continue;
                var t = g._t; var ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--) { t = t._p; ok = t != null && t._go.name == parts[i]; }
                if (ok && (!rooted || t._p == null)) return g;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// An undefined tag gives an empty array here, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => StandIn._gos.Where(g => !g._dead && g._tag == tag && g.activeInHierarchy).ToArray();
        /// <summary>
        /// The mesh has only a name and bounds and no vertices, unlike Unity, which builds full
        /// primitive geometry. Bounds sizes are Plane 10x0x10, Quad 1x1x0, Capsule and Cylinder
        /// 1x2x1, and 1x1x1 otherwise. A Cylinder gets a BoxCollider here, unlike Unity, which
        /// gives it a CapsuleCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            var s = type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            mesh.bounds = new Bounds(Vector3.zero, s);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane) g.AddComponent<MeshCollider>().sharedMesh = mesh;
            else if (type == PrimitiveType.Capsule) g.AddComponent<CapsuleCollider>();
            else g.AddComponent<BoxCollider>();
            return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (_dead) return null;
            if (t == typeof(Transform)) return _t;
            if (t == typeof(RectTransform)) { if (!(_t is RectTransform)) ReplaceTransform(new RectTransform()); return _t; }
            if (t.IsAbstract) { Debug.LogError("Cannot add component of abstract type " + t.Name); return null; }
            foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var q in new[] { r.m_Type0, r.m_Type1, r.m_Type2 }) if (q != null && GetComponent(q) == null) AddComponent(q);
            var prev = StandIn._making; StandIn._making = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(t, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { StandIn._making = prev; }
            c._go = this; _c.Add(c);
            StandIn.Added(c);
            return c;
        }
        void ReplaceTransform(Transform n)
        {
            var o = _t; n._go = this; n._lp = o._lp; n._lr = o._lr; n._ls = o._ls; n._p = o._p;
            if (o._p != null) o._p._ch[o._p._ch.IndexOf(o)] = n;
            foreach (var ch in o._ch) { ch._p = n; n._ch.Add(ch); }
            _c[_c.IndexOf(o)] = n; _t = n; o._dead = true;
        }

        internal static bool Is(Component c, Type t) => !c._dead && t.IsInstanceOfType(c);
        public T GetComponent<T>() { foreach (var c in _c) if (!c._dead && c is T x) return x; return default; }
        public Component GetComponent(Type t) { foreach (var c in _c) if (Is(c, t)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in _c) if (!c._dead && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public bool TryGetComponent(Type t, out Component c) { c = GetComponent(t); return c != null; }
        public T[] GetComponents<T>() => _c.Where(c => !c._dead).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> r) { r.Clear(); r.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type t) => _c.Where(c => Is(c, t)).ToArray();
        internal IEnumerable<Component> Below(bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            var st = new Stack<Transform>(); st.Push(_t);
            while (st.Count > 0)
            {
                var t = st.Pop();
                if (t._dead || (!inactive && !t._go._self)) continue;
                foreach (var c in t._go._c.ToArray()) if (!c._dead) yield return c;
                for (int i = t._ch.Count - 1; i >= 0; i--) st.Push(t._ch[i]);
            }
        }
        internal IEnumerable<Component> Above(bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            for (var t = _t; t != null; t = t._p) foreach (var c in t._go._c.ToArray()) if (!c._dead) yield return c;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive) => Below(inactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInChildren(Type t) => GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool inactive) => Below(inactive).FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive) => Below(inactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool inactive, List<T> r) { r.Clear(); r.AddRange(GetComponentsInChildren<T>(inactive)); }
        public void GetComponentsInChildren<T>(List<T> r) => GetComponentsInChildren(false, r);
        public Component[] GetComponentsInChildren(Type t, bool inactive = false) => Below(inactive).Where(t.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool inactive) => Above(inactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInParent(Type t) => GetComponentInParent(t, false);
        public Component GetComponentInParent(Type t, bool inactive) => Above(inactive).FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool inactive) => Above(inactive).OfType<T>().ToArray();
        public Component[] GetComponentsInParent(Type t, bool inactive = false) => Above(inactive).Where(t.IsInstanceOfType).ToArray();
    }

    public class Component : Object
    {
        internal GameObject _go;
        protected Component() { _go = StandIn._making; }
        public GameObject gameObject => _go;
        public Transform transform => _go?._t;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string t) => _go.CompareTag(t);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type t) => _go.GetComponent(t);
        public Component GetComponent(string t) => _go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => _go.TryGetComponent(out c);
        public bool TryGetComponent(Type t, out Component c) => _go.TryGetComponent(t, out c);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public void GetComponents<T>(List<T> r) => _go.GetComponents(r);
        public Component[] GetComponents(Type t) => _go.GetComponents(t);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool i) => _go.GetComponentInChildren<T>(i);
        public Component GetComponentInChildren(Type t) => _go.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool i) => _go.GetComponentInChildren(t, i);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool i) => _go.GetComponentsInChildren<T>(i);
        public void GetComponentsInChildren<T>(bool i, List<T> r) => _go.GetComponentsInChildren(i, r);
        public void GetComponentsInChildren<T>(List<T> r) => _go.GetComponentsInChildren(r);
        public Component[] GetComponentsInChildren(Type t, bool i = false) => _go.GetComponentsInChildren(t, i);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool i) => _go.GetComponentInParent<T>(i);
        public Component GetComponentInParent(Type t) => _go.GetComponentInParent(t);
        public Component GetComponentInParent(Type t, bool i) => _go.GetComponentInParent(t, i);
        public T[] GetComponentsInParent<T>() => _go.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool i) => _go.GetComponentsInParent<T>(i);
        public Component[] GetComponentsInParent(Type t, bool i = false) => _go.GetComponentsInParent(t, i);
    }

    public class Behaviour : Component
    {
        internal bool _en = true;
        public bool enabled
        {
            get => _en;
            set
            {
                if (_en == value) return; _en = value;
                if (this is MonoBehaviour m && m._awoken) { if (value) StandIn.Wake(m); else StandIn.Sleep(m); }
            }
        }
        public bool isActiveAndEnabled => _en && _go != null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _on;
        internal Action[] _msg;
        public Coroutine StartCoroutine(IEnumerator e) => StandIn.Start(this, e);
        public void StopCoroutine(Coroutine c) { if (c != null && c._owner == this) c.Stop(); }
        public void StopCoroutine(IEnumerator e) { foreach (var c in StandIn._cos.ToArray()) if (c._owner == this && c._root == e) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in StandIn._cos.ToArray()) if (c._owner == this) c.Stop(); }
        public static void print(object m) => Debug.Log(m);
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 _lp, _ls = Vector3.one;
        internal Quaternion _lr = Quaternion.identity;
        internal Transform _p;
        internal List<Transform> _ch = new List<Transform>();
        public Transform parent { get => _p; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldStays)
        {
            if (ReferenceEquals(p, _p) || _dead) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to its own child"); return; }
            var was = _go.activeInHierarchy; Vector3 wp = position, ws = lossyScale; var wr = rotation;
            _p?._ch.Remove(this); _p = p; p?._ch.Add(this);
            if (p != null) _go._ddol = false;
            if (worldStays) { position = wp; rotation = wr; localScale = p == null ? ws : Div(ws, p.lossyScale); }
            if (was != _go.activeInHierarchy) StandIn.ActiveChanged(_go, !was);
        }
        static float D(float a, float b) => b == 0 ? 0 : a / b;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(D(a.x, b.x), D(a.y, b.y), D(a.z, b.z));
        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position { get => _p == null ? _lp : _p.TransformPoint(_lp); set => localPosition = _p == null ? value : _p.InverseTransformPoint(value); }
        public Quaternion rotation { get => _p == null ? _lr : _p.rotation * _lr; set => localRotation = _p == null ? value : Quaternion.Inverse(_p.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _p == null ? _ls : Vector3.Scale(_p.lossyScale, _ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => _p == null ? Matrix4x4.TRS(_lp, _lr, _ls) : _p.localToWorldMatrix * Matrix4x4.TRS(_lp, _lr, _ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 v) { var l = _lp + _lr * Vector3.Scale(_ls, v); return _p == null ? l : _p.TransformPoint(l); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 v) { var l = _p == null ? v : _p.InverseTransformPoint(v); return Div(Quaternion.Inverse(_lr) * (l - _lp), _ls); }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 v) { var l = _lr * Vector3.Scale(_ls, v); return _p == null ? l : _p.TransformVector(l); }
        public Vector3 InverseTransformVector(Vector3 v) { var l = _p == null ? v : _p.InverseTransformVector(v); return Div(Quaternion.Inverse(_lr) * l, _ls); }
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;
        public void Translate(Vector3 v) => Translate(v, Space.Self);
        public void Translate(Vector3 v, Space s) => position += s == Space.Self ? TransformDirection(v) : v;
        public void Translate(float x, float y, float z, Space s = Space.Self) => Translate(new Vector3(x, y, z), s);
        public void Translate(Vector3 v, Transform rel) => position += rel ? rel.TransformDirection(v) : v;
        public void Rotate(Vector3 e, Space s = Space.Self) { var q = Quaternion.Euler(e); if (s == Space.Self) localRotation = _lr * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z, Space s = Space.Self) => Rotate(new Vector3(x, y, z), s);
        public void Rotate(Vector3 axis, float angle, Space s = Space.Self) { if (s == Space.Self) localRotation = _lr * Quaternion.AngleAxis(angle, axis); else rotation = Quaternion.AngleAxis(angle, axis) * rotation; }
        public void LookAt(Transform t) => LookAt(t.position, Vector3.up);
        public void LookAt(Transform t, Vector3 up) => LookAt(t.position, up);
        public void LookAt(Vector3 p) => LookAt(p, Vector3.up);
        public void LookAt(Vector3 p, Vector3 up) { var d = p - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, up); }
        public int childCount => _ch.Count;
        public Transform GetChild(int i) => _ch[i];
        public Transform root { get { var t = this; while (t._p != null) t = t._p; return t; } }
        public bool IsChildOf(Transform p) { if (p == null) return false; for (var t = this; t != null; t = t._p) if (ReferenceEquals(t, p)) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { t = t._p; if (t == null) return null; continue; }
                t = t._ch.FirstOrDefault(c => !c._dead && c._go.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public int GetSiblingIndex() => _p == null ? StandIn.Roots().IndexOf(this) : _p._ch.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (_p == null) { var g = StandIn._gos; g.Remove(_go); var r = StandIn.Roots(); g.Insert(i >= r.Count ? g.Count : g.IndexOf(r[Math.Max(0, i)]._go), _go); return; }
            _p._ch.Remove(this); _p._ch.Insert(Mathf.Clamp(i, 0, _p._ch.Count), this);
        }
        public void DetachChildren() { foreach (var c in _ch.ToArray()) c.SetParent(null, true); }
        public IEnumerator GetEnumerator() => _ch.ToArray().GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type a) { m_Type0 = a; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { StandIn._assets.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live(typeof(T), true).Concat(StandIn._assets.Where(a => !a._dead && !(a is GameObject) && !(a is Component))).OfType<T>().Distinct().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type t) => Object.Live(t, true).Concat(StandIn._assets.Where(a => !a._dead && t.IsInstanceOfType(a))).Distinct().ToArray();
    }
}
