using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace LobbyWarden
{
    // A second set of NavMesh maps for moving the cart around the level.
    //
    // The monsters' NavMesh is built with the game's own agent radius, which does not match the
    // cart's width. So this bakes its own maps from the level's NavMeshSurface sources, with agent
    // radii taken from the cart's measured half-width plus a margin:
    //   "comfortable" = the tight radius plus the Comfort setting;
    //   "tight" = the cart half-width plus the 0.15 m margin;
    //   "squeeze" = half the tight radius (at least 0.25 m);
    //   "game" = the stock NavMesh, only as a last resort.
    // Each map is built over several frames and is only added to the NavMesh while a query runs.
    //
    // The route picked is the comfortable one when it reaches the goal and is not much longer
    // than the tight one, then the tight one, then the squeeze one, then the stock map (see Plan).
    internal static class CartNav
    {
        internal class Layer
        {
            public string Name;
            public float Radius;
            public int AgentType = -1;
            public NavMeshData Data;
            public AsyncOperation Op;
            public NavMeshDataInstance Inst;
        }
        /// <summary>
        /// The order is fixed: Start sets the radii by index, and Detour and the comments elsewhere
        /// take [0] as comfortable, [1] as tight and [2] as squeeze. The names must stay
        /// "comfortable", "tight" and "squeeze", because Plan and FilterOfMesh match on them.
        /// </summary>
        internal static readonly Layer[] Layers = new Layer[]
        {
            new Layer{Name = "comfortable"},
            new Layer{Name = "tight"},
            new Layer{Name = "squeeze"},
        };
        internal const float Margin = 0.15f;          // side margin of the tight map and base of the comfortable one (plus Comfort)
        internal static float ExtraComfort => Cfg.ApComfort.Value;

        // Hands back the first loaded type with that full name (first match wins), or null.
        private static Type FindType(string full)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetType with false does not throw for a missing type. The catch covers
                    // assemblies that cannot be searched.
                    Type t = asm.GetType(full, false);
                    if (t != null)
                        return t;
                }
                catch
                {
                }
            }
            return null;
        }

        internal static int GameAgentType;
        // The level's NavMeshSurface (a MonoBehaviour), found by reflection since that package is
        // not referenced here (public and non-public members alike).
        private static Type _surfType;
        private static MethodInfo _mSettings, _mCollect, _mBounds;
        private static PropertyInfo _pData, _pCollect, _pCenter, _pSize;
        private static List<NavMeshBuildSource> _sources;
        private static Bounds _bounds;
        private static UnityEngine.Object _bakedFrom;
        private static float _bakedHalf = -1f;
        private static bool _started;
        private static bool _pending;

        private static Component Surface()
        {
            try
            {
                LevelGenerator g = LevelGenerator.Instance;
                // There is no surface until the level has been generated. Each call then returns
                // null without logging.
                if (g == null || !g.Generated)
                    return null;
                if (_surfType == null)
                {
                    _surfType = FindType("Unity.AI.Navigation.NavMeshSurface");
                    if (_surfType == null)
                    {
                        Problem("the level's NavMeshSurface type was not found");
                        return null;
                    }
                    _mSettings = _surfType.GetMethod("GetBuildSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _mCollect = _surfType.GetMethod("CollectSources", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _mBounds = _surfType.GetMethod("CalculateWorldBounds", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(List<NavMeshBuildSource>) }, null);
                    _pData = _surfType.GetProperty("navMeshData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _pCollect = _surfType.GetProperty("collectObjects", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _pCenter = _surfType.GetProperty("center", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _pSize = _surfType.GetProperty("size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (_mSettings == null || _mCollect == null || _pData == null)
                    {
                        Problem("the level's NavMeshSurface does not have the expected methods");
                        // Reset so that the next call looks the type up again.
                        _surfType = null;
                        return null;
                    }
                }
                Component c = g.GetComponent(_surfType);
                if (c == null)
                    c = Game.Get<Component>(g, "NavMeshSurface", null);
                return c;
            }
            catch (Exception e)
            {
                Problem("surface lookup: " + e.Message);
                return null;
            }
        }
        private static bool _warned;
        private static void Problem(string why)
        {
            LastProblem = why;
            // The warning is logged once. LastProblem still holds the latest reason.
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("[AUTO] cart map unavailable (" + why + "); using the monsters' map instead");
        }

        private static bool Running(AsyncOperation op) => op != null && !op.isDone;
        internal static bool Pending => _pending;
        internal static bool HasBlocked => _blocked.Count > 0;
        // Still building one of the maps.
        internal static bool Busy
        {
            // Busy until Pump has started all three builds and each async operation has finished.
            // Rebake and rebuild both wait on this, so a build never restarts halfway through.
            get { return _nextLayer < Layers.Length || Layers.Any(l => Running(l.Op)); }
        }
        // Every map is ready to add next to the stock one, not building any more.
        internal static bool Ready
        {
            get
            {
                return _started && !Busy
                    && Layers.All(l => l.Data != null && l.Op != null && l.AgentType >= 0);
            }
        }

        // Called every frame while something needs the best map: makes sure the level's surface
        // has been located and a baking has started (without waiting), and returns whether all
        // of them are ready as this frame has them.
        internal static bool MakeSureMapReady(float halfWidth)
        {
            try
            {
                Component s = Surface();
                if (s == null)
                    return false;
                // There is no baked stock NavMesh yet, so nothing can be baked from it.
                UnityEngine.Object data = _pData.GetValue(s, null) as UnityEngine.Object;
                if (data == null)
                    return false;
                // Rebake if it is a different level or the cart's width changed.
                if ((!_started || data != _bakedFrom || Mathf.Abs(halfWidth - _bakedHalf) > 0.03f) && !Busy)
                {
                    Start(s, data, halfWidth);
                    return false;
                }
                return Ready;
            }
            catch (Exception e)
            {
                Problem("bake: " + e.Message);
                return false;
            }
        }

        // Spread the build over several frames: each map takes its turn in the queue to start a
        // NavMeshBuilder.UpdateNavMeshDataAsync, so no single update hitches the game.
        private static int _nextLayer = 99;
        private static List<NavMeshBuildSource> _buildSources;
        private static NavMeshBuildSettings _buildSettings;
        private static Vector3 _buildPos;
        private static Quaternion _buildRot;
        private static void Start(Component s, UnityEngine.Object data, float half)
        {
            // The blocked areas live on the new level's coordinates, so they start empty again.
            if (data != _bakedFrom)
                _blocked.Clear();
            _bakedFrom = data;
            _bakedHalf = half;
            float tightRadius = half + Margin;
            Layers[0].Radius = tightRadius + ExtraComfort;
            Layers[1].Radius = tightRadius;
            // Example: half-width 0.35 gives 0.5 tight and max(0.25, 0.25) = 0.25 squeeze. With
            // Comfort at 0.3 it gives 0.8 comfortable.
            Layers[2].Radius = Mathf.Max(0.25f, tightRadius * 0.5f);
            foreach (var l in Layers)
                l.Data = null;
            // The sources are collected once per bake. Later rebuilds reuse this list with the
            // current blocked areas added on top.
            _sources = (List<NavMeshBuildSource>)_mCollect.Invoke(s, null);
            // The source bounds tell NavMeshBuilder.UpdateNavMeshDataAsync where the build volume
            // is (it is required). collectObjects == Volume.
            bool inBounds = false;
            try { inBounds = _pCollect != null && (int)_pCollect.GetValue(s, null) == 1; } catch { }
            if (inBounds && _pCenter != null && _pSize != null)
            {
                Vector3 ctr = (Vector3)_pCenter.GetValue(s, null);
                Vector3 size = (Vector3)_pSize.GetValue(s, null);
                // Abs so that a negative size on the surface still gives a valid box.
                _bounds = new Bounds(ctr, new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
            }
            else if (_mBounds != null)
                _bounds = (Bounds)_mBounds.Invoke(s, new object[] { _sources });
            else
            {
                Problem("no way to get the bounds of the level");
                // _started is left as it was, and no build is queued.
                return;
            }
            _started = true;
            Rebuild(s);
            Plugin.Log.LogInfo("[AUTO] baking the cart map (tight radius " + Layers[1].Radius.ToString("0.00")
                               + " m, comfortable " + Layers[0].Radius.ToString("0.00") + " m)");
        }
        private static void Rebuild(Component s)
        {
            // A copy, so the blocked boxes never pile up in _sources from one rebuild to the next.
            var sources = new List<NavMeshBuildSource>(_sources);
            foreach (var a in _blocked)
            {
                var src = new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.ModifierBox,
                    transform = Matrix4x4.Translate(a.Pos),
                    size = a.HalfX > 0f ? new Vector3(a.HalfX * 2f, 4f, a.HalfZ * 2f) : new Vector3(a.Radius * 2f, 4f, a.Radius * 2f),
                    area = 1, // not walkable: never stand or walk there
                };
                sources.Add(src);
            }
            var bs = (NavMeshBuildSettings)_mSettings.Invoke(s, null);
            // Refreshed on each rebuild. Plan's fallback and FilterOfMesh query the stock map with
            // it.
            GameAgentType = bs.agentTypeID;
            _buildSources = sources;
            _buildSettings = bs;
            _buildPos = s.transform.position;
            _buildRot = s.transform.rotation;
            _nextLayer = 0; // hand them to Pump one per frame again
        }

        // Starts the next map's build (one per call).
        private static void Pump()
        {
            if (_nextLayer >= Layers.Length || _buildSources == null)
                return;
            var l = Layers[_nextLayer];
            _nextLayer++;
            // Each layer registers its own agent type once, and it reuses that type on every later
            // rebake or rebuild.
            if (l.AgentType < 0)
                l.AgentType = NavMesh.CreateSettings().agentTypeID;
            var bs = _buildSettings;
            bs.agentTypeID = l.AgentType;   // a new agent for this copy
            bs.agentRadius = l.Radius;      // and its radius
            // After Start cleared Data, a new NavMeshData is made at the surface's pose. A rebuild
            // from Tick updates the existing one in place.
            if (l.Data == null)
            {
                l.Data = new NavMeshData(l.AgentType);
                l.Data.position = _buildPos;
                l.Data.rotation = _buildRot;
            }
            l.Op = NavMeshBuilder.UpdateNavMeshDataAsync(l.Data, bs, _buildSources, _bounds);
            // This drops the shared source list after the last layer has started. Pump then does
            // nothing until the next Rebuild.
            if (_nextLayer >= Layers.Length)
                _buildSources = null;
        }
        // Mark a spot as not crossable for a while: it goes into every map the next time they are
        // rebuilt (once the current build is done).
        internal static void AddBlocked(Vector3 pos, float radius, float seconds)
        {
            foreach (var a in _blocked)
                if ((a.Pos - pos).sqrMagnitude < 1f)
                {
                    a.Until = Time.time + seconds;
                    return;
                }
            _blocked.Add(new BlockedArea { Pos = pos, Radius = radius, Until = Time.time + seconds });
            _pending = true;
        }
        // A box instead of a circle, for something long and thin such as a door: it shuts off a
        // strip instead of a circle that would also cut off the rest of the passage.
        internal static void AddBlockedBox(Vector3 center, float halfX, float halfZ, float seconds)
        {
            foreach (var a in _blocked)
                if (a.HalfX > 0f && (a.Pos - center).sqrMagnitude < 0.04f)
                {
                    a.Until = Time.time + seconds;
                    a.HalfX = Mathf.Max(a.HalfX, halfX);
                    a.HalfZ = Mathf.Max(a.HalfZ, halfZ);
                    return;
                }
            // Radius is what InBlocked and CutsThroughBlock test against, as a circle. Example:
            // half-sizes 0.1 and 1 give a 1 m circle.
            _blocked.Add(new BlockedArea { Pos = center, Radius = Mathf.Max(halfX, halfZ),
                HalfX = halfX, HalfZ = halfZ, Until = Time.time + seconds });
            _pending = true;
        }
        internal static void ClearBlocked()
        {
            if (_blocked.Count == 0)
                return;
            _blocked.Clear();
            _pending = true;
        }
        // Called a few times a second: starts at most one map build per call (so they are spread
        // over several frames), expires the blocked areas so an old memory does not shut off the
        // way for ever, and rebuilds the maps when they changed (if none is building right now).
        internal static void Tick()
        {
            try
            {
                Pump();
                // Forget the blocked areas whose time is up.
                int before = _blocked.Count;
                // An area lasts while Time.time is at or below Until.
                _blocked.RemoveAll(b => Time.time > b.Until);
                if (_blocked.Count != before)
                    _pending = true;
                // A change made during a build leaves _pending set, so it is applied by the first
                // tick after every map is Ready.
                if (!_pending || !Ready)
                    return;
                Component s = Surface();
                if (s == null)
                    return;
                // _pending is cleared before Rebuild, and the catch clears it too. A rebuild that
                // throws is not tried again on every tick, only after the next change.
                _pending = false;
                Rebuild(s);
            }
            catch (Exception e)
            {
                _pending = false;
                Plugin.Log.LogWarning("[AUTO] rebuild: " + e.Message);
            }
        }
        internal static bool InBlocked(Vector3 p)
        {
            foreach (var a in _blocked)
                if (Flat(a.Pos - p).magnitude < a.Radius)
                    return true;
            return false;
        }
        // Whether any leg of the path goes within a blocked area's radius of its centre: it is a
        // route that passes through the very thing the cart had to go around.
        internal static bool CutsThroughBlock(IList<Vector3> pts)
        {
            if (_blocked.Count == 0 || pts == null)
                return false;
            for (int i = 0; i + 1 < pts.Count; i++)
                foreach (var a in _blocked)
                {
                    Vector3 s = Flat(pts[i]), q = Flat(pts[i + 1]), c = Flat(a.Pos);
                    Vector3 seg = q - s;
                    // When a leg is shorter than 1 cm, the distance is taken from its start point.
                    float t = seg.sqrMagnitude > 1e-4f
                        ? Mathf.Clamp01(Vector3.Dot(c - s, seg) / seg.sqrMagnitude) : 0f;
                    if ((s + seg * t - c).magnitude < a.Radius)
                        return true;
                }
            return false;
        }

        private static readonly List<BlockedArea> _blocked = new List<BlockedArea>();

        private class BlockedArea
        {
            public Vector3 Pos;
            public float Radius;
            public float Until;
            // >0: a box with these half-sizes along x and z instead of a circle.
            public float HalfX;
            public float HalfZ;
        }

        private static NavMeshQueryFilter FilterFor(int agent)
        {
            return new NavMeshQueryFilter { agentTypeID = agent, areaMask = NavMesh.AllAreas };
        }


        internal static float Length(IList<Vector3> p)
        {
            float total = 0f;
            for (int i = 0; i + 1 < p.Count; i++)
                total += Vector3.Distance(p[i], p[i + 1]);
            return total;
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        // One NavMesh query on one agent type (instances must be added first, Ready): sample the
        // start and the goal, path between them, measure the distance from the last corner to
        // the goal.
        private static Cand TryMesh(string name, int agent, Vector3 from, Vector3 goal, float goalReach)
        {
            try
            {
                var filter = FilterFor(agent);
                // The start must be on the map within 3.5 m, and the goal within goalReach, which
                // Plan passes as 10 m. Otherwise this map gives no candidate.
                if (!NavMesh.SamplePosition(from, out NavMeshHit start, 3.5f, filter))
                    return null;
                if (!NavMesh.SamplePosition(goal, out NavMeshHit end, goalReach, filter))
                    return null;
                var path = new NavMeshPath();
                if (!NavMesh.CalculatePath(start.position, end.position, filter, path))
                    return null;
                var c = path.corners;
                if (c == null || c.Length == 0)
                    return null;
                var cand = new Cand{ Mesh = name, Pts = new List<Vector3>(c), Complete = path.status == NavMeshPathStatus.PathComplete };
                cand.Len = Length(cand.Pts);
                // Short is measured flat, so a goal above or below the last corner does not count
                // as a gap.
                cand.Short = Vector3.Distance(Flat(cand.Pts[cand.Pts.Count - 1]), Flat(goal));
                return cand;
            }
            catch
            {
                return null;
            }
        }

        // A candidate route, measured: the corners, whether it reaches the goal, its length, and by
        // how much it stops short of it.
        private class Cand
        {
            public string Mesh;
            public List<Vector3> Pts;
            public bool Complete;
            public float Len, Short;
        }

        // Whether a straight segment is free of walls: rays at two heights, along the centre and
        // along both sides at the half-width.
        private static bool LineClear(Vector3 a, Vector3 b, float half)
        {
            try
            {
                // Only colliders on the "Default" layer stop the line. Triggers are ignored.
                int mask = LayerMask.GetMask("Default");
                Vector3 d = b - a;
                float len = d.magnitude;
                // Segments shorter than 5 cm always count as clear.
                if (len < 0.05f)
                    return true;
                d /= len;
                // perp is horizontal, at right angles to the travel direction, with a length of
                // the half-width. This gives six rays: three lines at 0.35 m and at 0.9 m.
                Vector3 perp = Vector3.Cross(Vector3.up, d) * half;
                foreach (float y in new float[]{ 0.35f, 0.9f })
                    foreach (float s in new float[]{ -1f, 0f, 1f })                   // centre + both sides (feelers)
                        if (Physics.Raycast(a + Vector3.up * y + perp * s, d, len, mask, QueryTriggerInteraction.Ignore))
                            return false;
                return true;
            }
            catch
            {
                return true; // if raycasting is not possible, do not block over it
            }
        }

        // Another route to `rejoin` that goes around `thing`, off to either side of the direction
        // of travel `along`: samples a point `clear` (plus a little) away from it, routes through
        // that point, and keeps the shortest route that stays well clear of it.
        internal static List<Vector3> Detour(Vector3 from, Vector3 thing, Vector3 along, Vector3 rejoin, float clear, out string how)
        {
            how = "";
            if (!Ready)
                return null;
            List<Vector3> best = null;
            float bestLen = float.MaxValue;
            bool put = false;
            try
            {
                // As in Plan, the maps are added only here. The finally removes them only if the
                // add loop got through.
                foreach (var l in Layers) l.Inst = NavMesh.AddNavMeshData(l.Data);
                put = true;
                along.y = 0f;
                // A vertical or zero direction falls back to world forward, so toSide is always a
                // unit horizontal vector.
                if (along.sqrMagnitude < 1e-4f)
                    along = Vector3.forward;
                along.Normalize();
                Vector3 toSide = Vector3.Cross(Vector3.up, along);
                // the tight map first, then the comfortable one
                foreach (var l in new[]{ Layers[1], Layers[0] })
                {
                    var filt = FilterFor(l.AgentType);
                    if (!NavMesh.SamplePosition(from, out NavMeshHit begin, 3.5f, filt))
                        continue;
                    if (!NavMesh.SamplePosition(rejoin, out NavMeshHit end, 2.5f, filt))
                        continue;
                    foreach (float side in new float[]{ 1f, -1f })
                        foreach (float reach in new float[] { clear + 0.1f, clear + 0.7f })
                        {
                            if (!NavMesh.SamplePosition(thing + toSide * side * reach, out NavMeshHit gap, 0.5f, filt))
                                continue;
                            // Example: clear 1 rejects a sample that snapped to within 0.85 m of
                            // the thing.
                            if (Flat(gap.position - thing).magnitude < clear * 0.85f)
                                continue; // the sample is not really out of its reach
                            var p1 = new NavMeshPath();
                            var p2 = new NavMeshPath();
                            if (!NavMesh.CalculatePath(begin.position, gap.position, filt, p1) || p1.status != NavMeshPathStatus.PathComplete)
                                continue;
                            if (!NavMesh.CalculatePath(gap.position, end.position, filt, p2) || p2.status != NavMeshPathStatus.PathComplete)
                                continue;
                            var both = new List<Vector3>(p1.corners);
                            // p2 starts at the gap point, which p1 already ends on, so it is
                            // skipped.
                            for (int i = 1; i < p2.corners.Length; i++)
                                both.Add(p2.corners[i]);
                            // Example: clear 1 rejects routes whose horizontal legs pass within
                            // 0.75 m of the thing.
                            if (both.Count < 2 || MinDistance(both, thing) < clear * 0.75f)
                                continue; // the route passes too close to what it goes around
                            float len = Length(both);
                            if (len < bestLen)
                            {
                                bestLen = len;
                                best = both;
                                how = (side > 0f ? "right" : "left") + ", " + (reach - clear).ToString("0.0") + " m wider, " + l.Name + " map";
                            }
                        }
                    // The comfortable map is tried only when the tight one gave no usable detour.
                    if (best != null)
                        break;
                }
            }
            catch (Exception)
            {
                best = null;
            }
            finally
            {
                if (put)
                    foreach (var l in Layers)
                        try { l.Inst.Remove(); }
                        catch { }
            }
            // The detour comes back with a point at least every metre.
            return best != null ? AddMidpoints(best, 1f) : null;
        }

        // Closest approach of a route's horizontal legs to a point.
        private static float MinDistance(IList<Vector3> pts, Vector3 p)
        {
            float best = float.MaxValue;
            Vector3 a = Flat(p);
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector3 s = Flat(pts[i]), d = Flat(pts[i + 1]) - s;
                float t = d.sqrMagnitude > 1e-4f
                    ? Mathf.Clamp01(Vector3.Dot(a - s, d) / d.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (s + d * t - a).magnitude);
            }
            return best;
        }

        internal class RouteResult
        {
            public List<Vector3> Pts;
            public string Mesh = "";
            public bool Incomplete;
            // null when a route was found; otherwise why not
            public string Error;
            public float Short; // the difference between the last corner and the goal, in m
        }

        // Whether the route is refined for the cart (CartRoute.Smooth); on unless the setting
        // turns it off.
        internal static bool SmartRoute => Cfg.ApSmartRoute == null || Cfg.ApSmartRoute.Value;

        internal static T WithMaps<T>(Func<T> f) where T : class
        {
            bool put = false;
            try
            {
                if (Ready)
                {
                    // If nothing is Ready, nothing is added, but f still runs, with only the stock
                    // map loaded.
                    foreach (var l in Layers) l.Inst = NavMesh.AddNavMeshData(l.Data);
                    put = true;
                }
                return f();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[AUTO] route fit: " + e.Message);
                return null;
            }
            finally
            {
                if (put)
                    foreach (var l in Layers)
                        try { l.Inst.Remove(); } catch { }
            }
        }

        // The matching map: agent type and radius, so the fit test uses exactly the area the layer
        // was built for.
        internal static NavMeshQueryFilter FilterOfMesh(string mesh)
        {
            foreach (var l in Layers)
                if (l.Name == mesh && l.AgentType >= 0 && Ready)
                    return FilterFor(l.AgentType);
            return FilterFor(GameAgentType);
        }
        internal static float RadiusOfMesh(string mesh)
        {
            foreach (var l in Layers)
                if (l.Name == mesh && l.AgentType >= 0 && Ready)
                    return l.Radius;
            // On the same fallback, this uses the stock agent's radius. If that lookup throws, it
            // uses 0.4 m.
            try
            {
                return NavMesh.GetSettingsByID(GameAgentType).agentRadius;
            }
            catch
            {
                return 0.4f;
            }
        }

        // A point at least every `step` metres along the route.
        private static List<Vector3> AddMidpoints(List<Vector3> p, float step)
        {
            var outp = new List<Vector3>();
            for (int i = 0; i < p.Count; i++)
            {
                if (i == 0)
                {
                    outp.Add(p[0]);
                    continue;
                }
                Vector3 a = p[i - 1], b = p[i];
                float len = Vector3.Distance(a, b);
                // Every leg gives at least one point, its end. Example: a 2.5 m leg with step 1
                // gives 3 points, at 1/3, 2/3 and the end.
                int extra = Mathf.Max(1, Mathf.CeilToInt(len / step));
                for (int e = 1; e <= extra; e++)
                    outp.Add(Vector3.Lerp(a, b, (float)e / extra));
            }
            return outp;
        }

        internal static string LastProblem = "";

        // Routes on every cart map that is built plus the monsters' one, and picks one of them.
        internal static RouteResult Plan(Vector3 from, Vector3 goal, float half)
        {
            var res = new RouteResult();
            bool put = false;
            var cands = new List<Cand>();
            try
            {
                if (Ready)
                {
                    // The cart maps are added only for the length of these queries. Setting put
                    // right after the adds makes the finally remove exactly what was added, and it
                    // does so even when a query throws.
                    foreach (var l in Layers) l.Inst = NavMesh.AddNavMeshData(l.Data);
                    put = true;
                    foreach (var l in Layers)
                    {
                        var c = TryMesh(l.Name, l.AgentType, from, goal, 10f);
                        if (c != null) cands.Add(c);
                    }
                }
                // The stock map is always queried, even while the cart maps are not ready. In that
                // case it is the only candidate.
                var g = TryMesh("game", GameAgentType, from, goal, 10f);
                if (g != null) cands.Add(g);
            }
            catch (Exception e)
            {
                res.Error = e.Message;
            }
            finally
            {
                if (put)
                    foreach (var l in Layers)
                        try { l.Inst.Remove(); } catch { }
            }
            // This is also reached when a query threw, with Error then replaced by this message.
            if (cands.Count == 0)
            {
                res.Error = "no walkable ground near the start or the goal";
                return res;
            }
            // The route actually used: if the comfortable map reaches the goal, use it (it keeps
            // the side margin); the tight route is taken when the comfortable one is much longer
            // (a far detour); then the squeeze route; the monsters' map only when no cart map
            // reaches the goal.
            Cand chosen = null;
            var comfortable = cands.FirstOrDefault(c => c.Mesh == "comfortable" && c.Complete);
            var tight = cands.FirstOrDefault(c => c.Mesh == "tight" && c.Complete);
            // Example: a 20 m tight route allows a comfortable one up to 20 × 1.5 + 6 = 36 m.
            if (comfortable != null && (tight == null || comfortable.Len <= tight.Len * 1.5f + 6f))
                chosen = comfortable;
            if (chosen == null && tight != null)
                chosen = tight;
            if (chosen == null)
                // the squeeze map, half the tight radius
                chosen = cands.FirstOrDefault(c => c.Mesh == "squeeze" && c.Complete);
            if (chosen == null)
            {
                var g = cands.FirstOrDefault(c => c.Mesh == "game" && c.Complete);
                if (g != null && CutsThroughBlock(g.Pts))
                    // The monsters' route goes through a blocked area: still taken, as a last
                    // resort.
                    Plugin.Log.LogInfo("[AUTO] the monsters' route goes through a blocked area; used only as a last resort");
                chosen = g;
            }
            if (chosen == null)
            {
                // nothing reaches the goal: the candidate with the shortest leftover gap to the
                // goal, flagged as not reaching it
                chosen = cands.OrderBy(c => c.Short).First();
                res.Incomplete = true;
            }
            var pts = new List<Vector3>(chosen.Pts);
            res.Mesh = chosen.Mesh;
            if (!res.Incomplete)
            {
                Vector3 last = pts[pts.Count - 1];
                float gap = Vector3.Distance(Flat(last), Flat(goal));
                // the route ends short of the goal: add a straight last leg if it is clear,
                // otherwise flag the route as not reaching it
                if (gap > 0.8f)
                {
                    // The added leg changes height by at most 0.5 m from the last corner.
                    var add = new Vector3(goal.x, last.y + Mathf.Clamp(goal.y - last.y, -0.5f, 0.5f), goal.z);
                    if (gap <= 14f && LineClear(last, add, half))
                        pts.Add(add);
                    else
                        res.Incomplete = true;
                }
            }
            // The cart's own position goes first when the route starts more than 0.3 m away, at
            // the first corner's height.
            if (Vector3.Distance(Flat(pts[0]), Flat(from)) > 0.3f)
                pts.Insert(0, new Vector3(from.x, pts[0].y, from.z));
            // refine the route for the cart (CartRoute.Smooth) on the map behind the route;
            // otherwise a point at least every metre
            List<Vector3> mids = null;
            if (SmartRoute)
            {
                string layerName = res.Mesh;
                mids = WithMaps(() => CartRoute.Smooth(pts, FilterOfMesh(layerName),
                    Mathf.Clamp(ExtraComfort, 0.2f, 0.5f)));
            }
            // When refining is off, returns null, or throws inside WithMaps, this falls back to
            // plain midpoints.
            res.Pts = mids ?? AddMidpoints(pts, 1f);
            res.Short = Vector3.Distance(Flat(res.Pts[res.Pts.Count - 1]), Flat(goal));
            return res;
        }
    }
}
