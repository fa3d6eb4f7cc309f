// Stand-in for Unity's UnityEngine (the engine is not rebuilt): physics. Casts and overlaps test the
// colliders' world bounds as axis-aligned boxes; a Rigidbody moves by its velocity each fixed step and
// nothing collides or bounces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every query walks the live GameObjects registered in StandIn, keeps the colliders whose
    /// layer bit is in the mask and that pass the trigger setting, tests each one's world bounds in
    /// Hit, and returns the hits ordered by distance. The single-hit forms take the nearest hit,
    /// and the NonAlloc forms copy as many hits as the array can hold. Simulate must be called by
    /// the host loop, and it only integrates Rigidbody velocities.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public class PhysicsMaterial : Object { public PhysicsMaterial() { StandIn._assets.Add(this); } }

    public struct LayerMask
    {
        internal static readonly string[] _names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table rather than from the project's layer
            // settings, so renaming a layer in Unity has no effect here.
            var n = new[] { (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"), (8, "Player"), (9, "Enemy"), (10, "World"), (11, "Terrain"), (12, "StaticGrabObject"), (13, "PlayerOnlyCollision"), (16, "PhysGrabObject"), (17, "PhysGrabObjectCart"), (18, "PhysGrabObjectHinge"), (19, "CollisionCheck"), (20, "RoomVolume"), (21, "Triggers") };
            foreach (var (i, s) in n) _names[i] = s;
        }
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static string LayerToName(int l) => l >= 0 && l < 32 ? _names[l] ?? "" : "";
        public static int NameToLayer(string n) => Array.IndexOf(_names, n);
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct RaycastHit
    {
        internal Collider _c;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _c;
        public Transform transform => _c ? _c.transform : null;
        public Rigidbody rigidbody => _c ? _c.attachedRigidbody : null;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public Transform transform => rigidbody ? rigidbody.transform : collider ? collider.transform : null;
        public GameObject gameObject => transform ? transform.gameObject : null;
    }
    public class Collider : Component
    {
        bool _on = true;
        public bool enabled { get => _on; set => _on = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial material { get; set; }
        public PhysicsMaterial sharedMaterial { get => material; set => material = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal virtual Bounds Local => new Bounds(Vector3.zero, Vector3.zero);
        internal bool Live => !_dead && _on && _go.activeInHierarchy;
        public Bounds bounds => World(Local, transform);
        internal static Bounds World(Bounds l, Transform t)
        {
            var e = l.extents; var b = new Bounds(t.TransformPoint(l.center), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(t.TransformPoint(l.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        /// <summary>
        /// Unity uses the collider's actual shape, but this gives the nearest point on the
        /// world-space bounding box, so for capsules, meshes and rotated boxes the point can lie
        /// off the real surface.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray r, out RaycastHit hit, float max) { hit = default; return Physics.Hit(this, r.origin, r.direction, Vector3.zero, max, ref hit); }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;
        internal override Bounds Local { get { var s = Vector3.one * radius * 2; s[direction] = Math.Max(height, radius * 2); return new Bounds(center, s); } }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds Local => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
    public class Rigidbody : Component
    {
        Vector3 _v, _w; bool _sleep;
        public Vector3 linearVelocity { get => _v; set { _v = value; if (value != Vector3.zero) _sleep = false; } }
        public Vector3 angularVelocity { get => _w; set { _w = value; if (value != Vector3.zero) _sleep = false; } }
        public float mass { get; set; } = 1;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public float maxAngularVelocity { get; set; } = 7;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        /// <summary>
        /// This moves the transform at once, while Unity applies the move during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void Sleep() { _sleep = true; _v = _w = Vector3.zero; }
        public void WakeUp() => _sleep = false;
        public bool IsSleeping() => _sleep;
        /// <summary>
        /// Force and Acceleration change the velocity immediately here, while Unity accumulates
        /// them and applies them in the next physics step.
        /// </summary>
        static Vector3 Delta(Vector3 f, ForceMode m, float mass) => m == ForceMode.Force ? f / mass * Time.fixedDeltaTime : m == ForceMode.Acceleration ? f * Time.fixedDeltaTime : m == ForceMode.Impulse ? f / mass : f;
        public void AddForce(Vector3 f, ForceMode m = ForceMode.Force) { if (!isKinematic) linearVelocity += Delta(f, m, mass); }
        /// <summary>
        /// Torque is divided by mass here, not by the inertia tensor that Unity uses, so angular
        /// results differ from Unity's.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode m = ForceMode.Force) { if (!isKinematic) angularVelocity += Delta(t, m, mass); }
        internal void Integrate(float dt)
        {
            if (isKinematic || _sleep) return;
            if (useGravity) _v += Physics.gravity * dt;
            _v *= 1f / (1f + linearDamping * dt); _w *= 1f / (1f + angularDamping * dt);
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) _v.x = 0;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) _v.y = 0;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) _v.z = 0;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) _w.x = 0;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) _w.y = 0;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) _w.z = 0;
            _w = Vector3.ClampMagnitude(_w, maxAngularVelocity);
            var t = transform;
            if (_v != Vector3.zero) t.position += _v * dt;
            if (_w != Vector3.zero) t.rotation = Quaternion.AngleAxis(_w.magnitude * dt * Mathf.Rad2Deg, _w) * t.rotation;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static float sleepThreshold { get; set; } = 0.005f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(int, int)> _ignore = new HashSet<(int, int)>();
        internal static void ResetStandIn() { _ignore.Clear(); gravity = new Vector3(0, -9.81f, 0); }
        public static void Simulate(float dt)
        {
            foreach (var g in StandIn._gos.ToArray())
                if (!g._dead && g.activeInHierarchy) foreach (var c in g._c.ToArray()) if (c is Rigidbody r && !r._dead) r.Integrate(dt);
        }
        static (int, int) Key(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (!a || !b) return; if (ignore) _ignore.Add(Key(a, b)); else _ignore.Remove(Key(a, b)); }
        public static bool GetIgnoreCollision(Collider a, Collider b) => a && b && _ignore.Contains(Key(a, b));

        static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q)
        {
            var trig = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var g in StandIn._gos.ToArray())
            {
                if (g._dead || (mask & (1 << g.layer)) == 0 || !g.activeInHierarchy) continue;
                foreach (var c in g._c) if (c is Collider k && !k._dead && k.enabled && (trig || !k.isTrigger)) yield return k;
            }
        }
        internal static bool Hit(Collider c, Vector3 o, Vector3 d, Vector3 grow, float max, ref RaycastHit hit)
        {
            var b = c.bounds; b.extents += grow; d = d.normalized; if (d == Vector3.zero) return false;
            Vector3 mn = b.min, mx = b.max; double t0 = double.NegativeInfinity, t1 = double.PositiveInfinity; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                double u0 = (mn[i] - o[i]) / d[i], u1 = (mx[i] - o[i]) / d[i]; if (u0 > u1) { var t = u0; u0 = u1; u1 = t; }
                if (u0 > t0) { t0 = u0; axis = i; }
                t1 = Math.Min(t1, u1);
            }
            if (t0 > t1 || t0 < 0 || t0 > max || axis < 0) return false;
            var n = Vector3.zero; n[axis] = d[axis] > 0 ? -1 : 1;
            var p = o + d * (float)t0;
            hit = new RaycastHit { _c = c, distance = (float)t0, normal = n, point = grow == Vector3.zero ? p : c.bounds.ClosestPoint(p) };
            return true;
        }
        static RaycastHit[] Cast(Vector3 o, Vector3 d, Vector3 grow, float max, int mask, QueryTriggerInteraction q)
        {
            var r = new List<RaycastHit>();
            foreach (var c in All(mask, q)) { var h = default(RaycastHit); if (Hit(c, o, d, grow, max, ref h)) r.Add(h); }
            return r.OrderBy(h => h.distance).ToArray();
        }
        static int Fill<T>(T[] all, T[] into) { int n = Math.Min(all.Length, into.Length); Array.Copy(all, into, n); return n; }
        static bool First(RaycastHit[] a, out RaycastHit h) { h = a.Length > 0 ? a[0] : default; return a.Length > 0; }
        static Vector3 BoxGrow(Vector3 half, Quaternion r) { var b = new Bounds(); for (int i = 0; i < 8; i++) b.Encapsulate(r * new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z)); return b.extents; }

        public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(o, d, Vector3.zero, max, mask, q).Length > 0;
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(Cast(o, d, Vector3.zero, max, mask, q), out hit);
        public static bool Raycast(Ray r, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(r.origin, r.direction, max, mask, q);
        public static bool Raycast(Ray r, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(r.origin, r.direction, out hit, max, mask, q);
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(o, d, Vector3.zero, max, mask, q);
        public static RaycastHit[] RaycastAll(Ray r, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(r.origin, r.direction, max, mask, q);
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] res, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(o, d, max, mask, q), res);
        public static int RaycastNonAlloc(Ray r, RaycastHit[] res, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(r, max, mask, q), res);
        public static bool Linecast(Vector3 a, Vector3 b, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, (b - a).magnitude, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
        /// <summary>
        /// The sphere is widened into a cube of half-size r, so it can hit near box corners where
        /// Unity's true sphere sweep would pass by.
        /// </summary>
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(Cast(o, d, Vector3.one * r, max, mask, q), out hit);
        public static bool BoxCast(Vector3 c, Vector3 half, Vector3 d, Quaternion rot = default, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => BoxCastAll(c, half, d, rot, max, mask, q).Length > 0;
        public static bool BoxCast(Vector3 c, Vector3 half, Vector3 d, out RaycastHit hit, Quaternion rot = default, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(BoxCastAll(c, half, d, rot, max, mask, q), out hit);
        public static RaycastHit[] BoxCastAll(Vector3 c, Vector3 half, Vector3 d, Quaternion rot = default, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(c, d, BoxGrow(half, Q(rot)), max, mask, q);
        public static int BoxCastNonAlloc(Vector3 c, Vector3 half, Vector3 d, RaycastHit[] res, Quaternion rot = default, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(BoxCastAll(c, half, d, rot, max, mask, q), res);
        static Quaternion Q(Quaternion r) => r.x == 0 && r.y == 0 && r.z == 0 && r.w == 0 ? Quaternion.identity : r;
        static Bounds Capsule(Vector3 p0, Vector3 p1, float r) { var b = new Bounds(p0, Vector3.one * r * 2); b.Encapsulate(new Bounds(p1, Vector3.one * r * 2)); return b; }

        static Collider[] Overlap(Bounds b, Func<Collider, bool> exact, int mask, QueryTriggerInteraction q) => All(mask, q).Where(c => c.bounds.Intersects(b) && (exact == null || exact(c))).ToArray();
        static Func<Collider, bool> Sphere(Vector3 p, float r) => c => c.bounds.SqrDistance(p) <= r * r;
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(new Bounds(p, Vector3.one * r * 2), Sphere(p, r), mask, q);
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] res, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphere(p, r, mask, q), res);
        public static Collider[] OverlapBox(Vector3 c, Vector3 half, Quaternion rot = default, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(new Bounds(c, BoxGrow(half, Q(rot)) * 2), null, mask, q);
        public static int OverlapBoxNonAlloc(Vector3 c, Vector3 half, Collider[] res, Quaternion rot = default, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(OverlapBox(c, half, rot, mask, q), res);
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float r, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(Capsule(p0, p1, r), null, mask, q);
        public static bool CheckSphere(Vector3 p, float r, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(p, r, mask, q).Length > 0;
        public static bool CheckCapsule(Vector3 p0, Vector3 p1, float r, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(p0, p1, r, mask, q).Length > 0;
        /// <summary>
        /// Unity tests the collider's real shape placed at pos and rot, but this uses its local
        /// bounding box scaled by the transform's lossy scale, so capsules and meshes act as boxes.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 p, Collider c, Vector3 pos, Quaternion rot)
        {
            var t = c.transform; var l = c.Local;
            var local = Vector3.Scale(Quaternion.Inverse(rot) * (p - pos), new Vector3(1 / Nz(t.lossyScale.x), 1 / Nz(t.lossyScale.y), 1 / Nz(t.lossyScale.z)));
            return pos + rot * Vector3.Scale(l.ClosestPoint(local), t.lossyScale);
        }
        static float Nz(float f) => f == 0 ? 1 : f;
    }
}
