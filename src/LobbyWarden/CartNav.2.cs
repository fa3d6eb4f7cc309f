using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace LobbyWarden
{
    internal static class CartNav
    {
        internal static readonly Layer[] Layers = new Layer[]
        {
            new Layer { Name = "comfortable" },
            new Layer { Name = "tight" },
            new Layer { Name = "squeeze" },
        };

        internal const float Margin = 0.15f;
        // Why the cart map was last unavailable.
        internal static string LastProblem = "";

        private static float _bakedHalf = -1f;
        private static int _nextLayer = 99;
        internal static int GameAgentType;
        // The sources collected from the current level's surface. Kept so a new blocked area
        // can be added by rebuilding once, without walking the level again.
        private static System.Collections.Generic.List<NavMeshBuildSource> _sources;
        private static Bounds _bounds;
        private static UnityEngine.Object _bakedFrom;
        private static bool _started;

        // Found once through reflection.
        private static Type _surfType;
        private static MethodInfo _mSettings, _mCollect, _mBounds;
        private static PropertyInfo _pData, _pCollect, _pCenter, _pSize;

        // The comfort margin. Read where it is needed, so it takes effect right away.
        internal static float ExtraComfort { get { return Cfg.ApComfort.Value; } }

        internal static bool Pending { get { return _pending; } }
        internal static bool HasBlocked { get { return _blocked.Count > 0; } }

        // ---- the game's own map, with what is blocking added ---------------------------

        private static Type FindType(string full)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { var t = a.GetType(full, false); if (t != null) return t; } catch { }
            }
            return null;
        }

        // The level's NavMeshSurface, only looked for once the level has been generated:
        // between levels the component is not there at all, which is not a failure.
        private static Component Surface()
        {
            try
            {
                var lg = LevelGenerator.Instance;
                if (lg == null || !lg.Generated) return null;
                if (_surfType == null)
                {
                    _surfType = FindType("Unity.AI.Navigation.NavMeshSurface");
                    if (_surfType == null) { Problem("the level's NavMeshSurface type was not found"); return null; }
                    _mSettings = _surfType.GetMethod("GetBuildSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _mCollect = _surfType.GetMethod("CollectSources", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _mBounds = _surfType.GetMethod("CalculateWorldBounds", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new Type[] { typeof(List<NavMeshBuildSource>) }, null);
                    _pData = _surfType.GetProperty("navMeshData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _pCollect = _surfType.GetProperty("collectObjects", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _pCenter = _surfType.GetProperty("center", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _pSize = _surfType.GetProperty("size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (_mSettings == null || _mCollect == null || _pData == null)
                    { Problem("the level's NavMeshSurface does not have the expected methods"); _surfType = null; return null; }
                }
                var got = lg.GetComponent(_surfType);
                if (got == null) got = Game.Get<Component>(lg, "NavMeshSurface");
                return got;
            }
            catch (Exception e) { Problem("surface lookup: " + e.Message); return null; }
        }

        private static bool _warned;
        private static void Problem(string why)
        {
            LastProblem = why;
            if (_warned) return; _warned = true;
            Plugin.Log.LogWarning("[AUTO] cart map unavailable (" + why + "); using the monsters' map instead");
        }

        // A finished task keeps its AsyncOperation, so "ready" has to come from isDone.
        private static bool Running(AsyncOperation op) { return op != null && !op.isDone; }

        internal static bool Busy
        {
            get { return _nextLayer < Layers.Length || Layers.Any(l => Running(l.Op)); }
        }
        internal static bool Ready
        {
            get
            {
                if (!_started || Busy) return false;
                return Layers.All(l => l.Data != null && l.Op != null && l.AgentType >= 0);
            }
        }

        // Bakes the level map if there is not one yet, re-bakes it if the level changed.
        // Returns true once the bake has finished.
        internal static bool MakeSureMapReady(float halfWidth)
        {
            try
            {
                var s = Surface(); if (s == null) return false;
                var data = _pData.GetValue(s, null) as UnityEngine.Object;
                // A missing navMeshData means this level has no map to bake from.
                if (data == null) return false;
                // Re-bake when the surface's navMeshData object changed, which means a new level,
                // or when the cart's half width changed. Approximately keeps float noise in the
                // width from starting a bake every call.
                bool wrongMap = data != _bakedFrom || !Mathf.Approximately(halfWidth, _bakedHalf);
                // A bake is never started while another is in flight, so a level change seen
                // mid-bake waits until Busy clears, and this call reports not ready.
                if ((!_started || wrongMap) && !Busy) { Start(s, data, halfWidth); return false; }
                return Ready;
            }
            catch (Exception e) { Problem("bake: " + e.Message); return false; }
        }

        private static void Start(Component s, UnityEngine.Object data, float half)
        {
            // A new level drops all blocked areas. A width-only re-bake on the same level keeps
            // them.
            if (data != _bakedFrom) _blocked.Clear();   // blocked areas belong to one level
            _bakedFrom = data; _bakedHalf = half;
            // Every layer's radius starts from half width plus Margin. With a half width of 0.5 m,
            // tight is 0.65 m and comfortable is 0.65 m plus the comfort setting.
            float r = half + Margin;
            Layers[0].Radius = r + ExtraComfort;      // comfortable: leave room on each side
            Layers[1].Radius = r;                     // tight: the cart only just fits
            // The squeeze radius is half the tight radius but never under 0.25 m. A tight radius
            // of 0.8 m gives 0.4 m; a tight radius of 0.3 m gives 0.25 m, not 0.15 m.
            Layers[2].Radius = Mathf.Max(0.25f, r * 0.5f); // squeeze: between the monsters

            foreach (var l in Layers) l.Data = null;
            _sources = (List<NavMeshBuildSource>)_mCollect.Invoke(s, null);
            bool scene = false;
            // collectObjects equal to 1 is read as the surface's volume mode, where the surface's
            // own center and size give the bounds. Any failure reading it falls back to bounds
            // from the sources.
            try { scene = _pCollect != null && (int)_pCollect.GetValue(s, null) == 1; } catch { }
            if (scene && _pCenter != null && _pSize != null)
            {
                var c = (Vector3)_pCenter.GetValue(s, null);
                var sz = (Vector3)_pSize.GetValue(s, null);
                // Size components are made positive because a Bounds with a negative extent would
                // not enclose anything.
                _bounds = new Bounds(c, new Vector3(Mathf.Abs(sz.x), Mathf.Abs(sz.y), Mathf.Abs(sz.z)));
            }
            else if (_mBounds != null)
            {
                // Otherwise the bounds are worked out from the collected sources.
                _bounds = (Bounds)_mBounds.Invoke(s, new object[] { _sources });
            }
            else
            {
                Problem("no way to get the bounds of the level");
                return;
            }
            // _started is set only once bounds exist. A failed bounds lookup leaves it false, so
            // the next call tries again.
            _started = true;
            Rebuild(s);
            Plugin.Log.LogInfo("[AUTO] baking the cart map (tight radius " + Layers[1].Radius.ToString("0.00")
                + " m, comfortable " + Layers[0].Radius.ToString("0.00") + " m)");
        }

        // Builds the build settings and sources for the current level and blocked areas.
        // The per-layer builds are started one at a time by Pump, between frames, so
        // entering a level costs a few small spikes instead of one big one.
        private static void Rebuild(Component s)
        {
            // The sources are copied so the modifier boxes added below never accumulate in
            // _sources across rebuilds.
            var sources = new List<NavMeshBuildSource>(_sources);
            foreach (var b in _blocked)
            {
                var src = new NavMeshBuildSource();
                src.shape = NavMeshBuildSourceShape.ModifierBox;
                // The box is only translated, not rotated, so HalfX and HalfZ run along the world
                // X and Z axes.
                src.transform = Matrix4x4.Translate(b.Pos);
                // A narrower footprint along the run is what makes failing to get through a
                // doorway say so, instead of the cart being able to back up and keep going.
                src.size = b.HalfX > 0f ? new Vector3(b.HalfX * 2f, 4f, b.HalfZ * 2f)
                                        : new Vector3(b.Radius * 2f, 4f, b.Radius * 2f);
                // Area 1 is used for the blocked marking. Queries here use AllAreas, so blocked
                // ground stays reachable and only costs more.
                src.area = 1;   // blocked
                sources.Add(src);
            }
            var bs = (NavMeshBuildSettings)_mSettings.Invoke(s, null);
            // The game's agent type is refreshed on every rebuild, so Plan queries the game's map
            // with whatever the surface currently reports.
            GameAgentType = bs.agentTypeID;
            _buildSources = sources; _buildSettings = bs;
            _buildPos = s.transform.position; _buildRot = s.transform.rotation;
            // Resetting to 0 makes Busy true until Pump has launched all three layers.
            _nextLayer = 0;
        }

        private static void Pump()
        {
            // Pump only launches builds. Each launch leaves its AsyncOperation in Op, which Busy
            // and Ready watch.
            if (_nextLayer >= Layers.Length || _buildSources == null) return;
            var l = Layers[_nextLayer++];
            // An agent type is created once per layer and kept, so later rebuilds update the same
            // data instead of creating new settings.
            if (l.AgentType < 0) l.AgentType = NavMesh.CreateSettings().agentTypeID;
            var bs = _buildSettings; bs.agentTypeID = l.AgentType; bs.agentRadius = l.Radius;
            // NavMeshData is reused when present and updated in place. Start nulls it, so a new
            // level or width gets fresh data at the surface's transform.
            if (l.Data == null) { l.Data = new NavMeshData(l.AgentType); l.Data.position = _buildPos; l.Data.rotation = _buildRot; }
            l.Op = NavMeshBuilder.UpdateNavMeshDataAsync(l.Data, bs, _buildSources, _bounds);
            // Clearing the sources after the last layer keeps Pump from launching again until the
            // next Rebuild.
            if (_nextLayer >= Layers.Length) _buildSources = null;
        }
        private static List<NavMeshBuildSource> _buildSources;
        private static NavMeshBuildSettings _buildSettings;
        private static Vector3 _buildPos;
        private static Quaternion _buildRot;
        internal class Layer { public string Name; public float Radius; public NavMeshData Data; public AsyncOperation Op; public NavMeshDataInstance Inst; public int AgentType = -1; }

        // ---- blocked areas -------------------------------------------------------------

        private class BlockedArea { public Vector3 Pos; public float Radius; public float Until;
            public float HalfX; public float HalfZ; }
        private static readonly List<BlockedArea> _blocked = new List<BlockedArea>();

        // A rectangle, where it can tell which way the gap between two monsters runs: 2 m
        // across going up the corridor is worth nothing, 2 m along it is always wide enough.
        internal static void AddBlockedBox(Vector3 center, float halfX, float halfZ, float seconds)
        {
            for (int k = 0; k < _blocked.Count; k++)
            {
                var b = _blocked[k];
                // Only rectangles are merged here. Circles added by AddBlocked are skipped, so a
                // box and a circle at the same spot both stay.
                if (b.HalfX <= 0f) continue;
                // Boxes whose centers are within 0.2 m count as the same area. Their lifetime is
                // extended and each half-extent grows to the larger one, but no rebuild is
                // flagged. Radius is left at its first value, so InBlocked and CutsThroughBlock
                // keep using the old circle.
                if ((b.Pos - center).sqrMagnitude < 0.2f * 0.2f)
                {
                    b.Until = Time.time + seconds;
                    b.HalfX = Mathf.Max(b.HalfX, halfX);
                    b.HalfZ = Mathf.Max(b.HalfZ, halfZ);
                    return;
                }
            }
            _blocked.Add(new BlockedArea { Pos = center, Radius = Mathf.Max(halfX, halfZ),
                HalfX = halfX, HalfZ = halfZ, Until = Time.time + seconds });
            _pending = true;
        }


        internal static void AddBlocked(Vector3 pos, float radius, float seconds)
        {
            // Circles within 1 m of an existing area, box or circle, only refresh its expiry and
            // never change its size, so no rebuild is flagged.
            for (int k = 0; k < _blocked.Count; k++)
                if ((_blocked[k].Pos - pos).sqrMagnitude < 1f)
                { _blocked[k].Until = Time.time + seconds; return; }
            _blocked.Add(new BlockedArea { Pos = pos, Radius = radius, Until = Time.time + seconds });
            _pending = true;   // applied on the next Tick
        }

        internal static void ClearBlocked()
        {
            if (_blocked.Count == 0) return;
            _blocked.Clear();
            _pending = true;
        }

        // Every frame: start the next layer's build, drop expired blocked areas, and
        // rebuild once a blocked-area change is due and the map is ready.
        internal static void Tick()
        {
            try
            {
                Pump();                            // one launch per frame, whatever else is due
                // Expired areas are dropped even while a bake runs. The rebuild they need waits
                // until Ready.
                if (_blocked.RemoveAll(b => Time.time > b.Until) > 0) _pending = true;
                if (!_pending || !Ready) return;
                var s = Surface();
                if (s == null) return;
                // _pending is cleared only once a surface exists, so a change made between levels
                // is applied when the next level is ready.
                _pending = false;
                Rebuild(s);   // prepares the build; Pump launches it layer by layer
            }
            catch (Exception e) { _pending = false; Plugin.Log.LogWarning("[AUTO] rebuild: " + e.Message); }
        }
        private static bool _pending;

        // Whether a point lies inside a blocked area.
        internal static bool InBlocked(Vector3 p)
        {
            for (int k = 0; k < _blocked.Count; k++)
                if (Flat(_blocked[k].Pos - p).magnitude < _blocked[k].Radius) return true;
            return false;
        }

        // A straight from one corner to the next that passes through a blocked area is not
        // a crossing the cart can make, even with the corners sitting outside the circle.
        internal static bool CutsThroughBlock(IList<Vector3> pts)
        {
            if (_blocked.Count == 0 || pts == null) return false;
            for (int i = 0; i + 1 < pts.Count; i++)
                foreach (var b in _blocked)
                {
                    var a = Flat(pts[i]); var c = Flat(pts[i + 1]); var p = Flat(b.Pos);
                    // Projection of the area's center onto the segment, clamped to its ends. A
                    // segment shorter than 1 cm is tested at its first point.
                    var ab = c - a; float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                    if ((a + ab * t - p).magnitude < b.Radius) return true;
                }
            return false;
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        internal class RouteResult { public List<Vector3> Pts; public string Mesh = ""; public bool Incomplete; public string Error; public float Short; }

        // The query filter for one agent type, over all areas.
        private static NavMeshQueryFilter FilterFor(int agent)
        {
            var f = new NavMeshQueryFilter();
            f.agentTypeID = agent;
            f.areaMask = NavMesh.AllAreas;
            return f;
        }

        internal static float Length(System.Collections.Generic.IList<UnityEngine.Vector3> p)
        {
            float s = 0;
            for (int i = 0; i + 1 < p.Count; i++) s += Vector3.Distance(p[i], p[i + 1]);
            return s;
        }

        private class Cand
        {
            public string Mesh;
            public List<Vector3> Pts;
            public bool Complete;
            public float Len, Short;
        }

        // One mesh's answer, or null. Never throws: this is called for every layer and
        // the game's map, every time a route is planned.
        private static Cand TryMesh(string name, int agent, Vector3 from, Vector3 goal, float goalReach)
        {
            try
            {
                var f = FilterFor(agent);
                NavMeshHit hit;
                // The start may snap up to 3.5 m onto the mesh; the goal may snap as far as
                // goalReach.
                if (!NavMesh.SamplePosition(from, out hit, 3.5f, f)) return null;
                NavMeshHit gh;
                if (!NavMesh.SamplePosition(goal, out gh, goalReach, f)) return null;
                var path = new NavMeshPath();
                if (!NavMesh.CalculatePath(hit.position, gh.position, f, path)) return null;
                var corners = path.corners;
                // Partial paths are kept as candidates: Complete records the status, and Plan
                // falls back to them.
                if (corners == null || corners.Length == 0) return null;
                var c = new Cand { Mesh = name, Pts = new List<Vector3>(corners), Complete = path.status == NavMeshPathStatus.PathComplete };
                c.Len = Length(c.Pts);
                // Flat, on purpose: the route is surface-to-surface, so how far its last
                // corner sits above or below the real goal is not what it misses it by.
                c.Short = Vector3.Distance(Flat(c.Pts[c.Pts.Count - 1]), Flat(goal));
                return c;
            }
            catch { return null; }
        }

        // Is a straight line from a to b free, at knee height and at torso height, along
        // the line and by "half" either side of it?
        private static bool LineClear(Vector3 a, Vector3 b, float half)
        {
            try
            {
                // Only colliders on the Default layer block the straight. Triggers are ignored.
                int mask = LayerMask.GetMask("Default");
                var d = b - a; float len = d.magnitude;
                // Under 5 cm there is nothing to test.
                if (len < 0.05f) return true;
                d /= len;
                var side = Vector3.Cross(Vector3.up, d) * half;
                foreach (float h in new float[] { 0.35f, 0.9f })
                    foreach (float s in new float[] { -1f, 0f, 1f })
                        if (Physics.Raycast(a + Vector3.up * h + side * s, d, len, mask, QueryTriggerInteraction.Ignore))
                            return false;
                return true;
            }
            catch { return true; }   // unable to check counts as clear
        }

        // Path queries only see the map data that is loaded, so the cart's own layers are
        // loaded while planning, a path is looked for on each of them and on the game's
        // map, and the best complete one wins.
        internal static RouteResult Plan(Vector3 from, Vector3 goal, float half)
        {
            var R = new RouteResult();
            bool loaded = false;
            var cands = new List<Cand>();
            try
            {
                if (Ready)
                {
                    // Each layer is loaded only for these queries and removed in finally, so the
                    // game's own agents never path on the cart's layers.
                    foreach (var l in Layers) l.Inst = NavMesh.AddNavMeshData(l.Data);
                    loaded = true;
                    foreach (var l in Layers)
                    {
                        var c = TryMesh(l.Name, l.AgentType, from, goal, 10f);
                        if (c != null) cands.Add(c);
                    }
                }
                var g = TryMesh("game", GameAgentType, from, goal, 10f);
                if (g != null) cands.Add(g);
            }
            catch (Exception e) { R.Error = e.Message; }
            finally
            {
                // Each removal is tried on its own, so one failure does not leave the other layers
                // loaded.
                if (loaded) foreach (var l in Layers) { try { l.Inst.Remove(); } catch { } }
            }
            // Every mesh failed to snap the start or the goal, or threw. Pts stays null in that
            // case.
            if (cands.Count == 0) { R.Error = "no walkable ground near the start or the goal"; return R; }

            // The comfortable layer unless it is much longer than the tight one, then the
            // squeeze layer, then the game's map; failing all, the one ending nearest the goal.
            var best = null as Cand;
            // The tight route is the yardstick: comfortable wins while its length is at most 1.5
            // times tight's plus 6 m. With tight at 20 m, comfortable wins up to 36 m; if tight
            // found no complete path, any complete comfortable route wins.
            var tight = cands.FirstOrDefault(c => c.Mesh == "tight" && c.Complete);
            var comfortable = cands.FirstOrDefault(c => c.Mesh == "comfortable" && c.Complete);
            if (comfortable != null && (tight == null || comfortable.Len <= tight.Len * 1.5f + 6f)) best = comfortable;
            else if (tight != null) best = tight;
            if (best == null) best = cands.FirstOrDefault(c => c.Mesh == "squeeze" && c.Complete);
            if (best == null)
            {
                var game = cands.FirstOrDefault(c => c.Mesh == "game" && c.Complete);
                if (game != null && CutsThroughBlock(game.Pts))
                    Plugin.Log.LogInfo("[AUTO] the monsters' route goes through a blocked area; used only as a last resort");
                best = game;
            }
            // No complete route on any mesh: take the candidate whose last corner sits
            // flat-nearest the goal. On a tie the earliest in the list wins, so the cart's layers
            // come before the game's map.
            if (best == null) { best = cands.First(c => c.Short == cands.Min(x => x.Short)); R.Incomplete = true; }

            var pts = new List<Vector3>(best.Pts);
            R.Mesh = best.Mesh;
            // A complete route that stops short of the goal gets a last straight to it,
            // but only if that straight is clear; otherwise it counts as incomplete.
            if (!R.Incomplete)
            {
                var last = pts[pts.Count - 1];
                float gap = Vector3.Distance(Flat(last), Flat(goal));
                // Gaps up to 0.8 m are left as is. A clear straight is added only up to 14 m; a
                // longer or blocked one makes the route incomplete, keeping its own last corner.
                if (gap > 0.8f)
                {
                    // The goal height is used up to half a meter, because on a
                    // descent a path's last corner can stop before the slope's foot.
                    var rough = new Vector3(goal.x, last.y + Mathf.Clamp(goal.y - last.y, -0.5f, 0.5f), goal.z);
                    if (gap <= 14f && LineClear(last, rough, half)) pts.Add(rough);
                    else R.Incomplete = true;
                }
            }
            // The cart's real position goes in front when the path start snapped more than 0.3 m
            // away, at the path's height.
            if (Vector3.Distance(Flat(pts[0]), Flat(from)) > 0.3f)
                pts.Insert(0, new Vector3(from.x, pts[0].y, from.z));
            R.Pts = AddMidpoints(pts, 1.0f);    // roughly one point per meter
            // Short is measured after the added straight, so a route closed by it reports nearly
            // zero.
            R.Short = Vector3.Distance(Flat(R.Pts[R.Pts.Count - 1]), Flat(goal));
            return R;
        }

        // The drive tugs the cart the straight way from one corner to the next, so a
        // long stretch with no point between them can pull the cart off a ledge on its
        // way. Points are added along each stretch, at most "step" apart.
        private static List<Vector3> AddMidpoints(List<Vector3> p, float step)
        {
            var q = new List<Vector3>();
            for (int i = 0; i < p.Count; i++)
            {
                if (i == 0) { q.Add(p[0]); continue; }
                var a = p[i - 1]; var b = p[i];
                float d = Vector3.Distance(a, b);
                // At least one point per stretch, and the stretch end is always added. A 2.5 m
                // stretch with step 1 gives three points, 0.83 m apart; the first point of the
                // route is added once.
                int n = Mathf.Max(1, Mathf.CeilToInt(d / step));
                for (int k = 1; k <= n; k++) q.Add(Vector3.Lerp(a, b, k / (float)n));
            }
            return q;
        }
    }
}
