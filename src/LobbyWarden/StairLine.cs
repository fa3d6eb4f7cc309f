using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace LobbyWarden
{
    /// <summary>
    /// A route that wanders about to cross a staircase is straightened to carry straight through
    /// it - up to the mouth, straight up the middle, out the far side.
    /// </summary>
    internal static class StairLine
    {
        const float SlopeDeg = 15f;   // how steep counts as stairs
        const float MinRise  = 0.4f;  // and how high they have to climb to matter
        static Vector3 F(Vector3 v) { v.y = 0; return v; }

        /// <summary>
        /// Rewrites pts in place and returns how many flights were straightened. halfL is added to
        /// the run-up before the foot and the run-out past the top. An exception is logged and
        /// stops further work, but flights already rewritten stay rewritten.
        /// </summary>
        internal static int Straighten(List<Vector3> pts, float halfL)
        {
            int did = 0;
            try
            {
                // With fewer than three points there is no middle point to reshape.
                if (pts == null || pts.Count < 3) return 0;

                // runs of steep points
                var runs = new List<int[]>();
                // gap adds up the flat horizontal distance since the last steep segment, so a
                // landing shorter than 0.6 m does not split one flight into two.
                int start = -1, end = -1; float gap = 0f;
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var d = pts[i + 1] - pts[i];
                    float run = F(d).magnitude;
                    // A rise of 0.3 m over 0.8 m gives about 20.6 degrees, which counts as steep.
                    // A segment with almost no horizontal run is never steep, which also keeps it
                    // out of the angle test.
                    bool steep = run > 0.01f && Mathf.Atan2(Mathf.Abs(d.y), run) * Mathf.Rad2Deg > SlopeDeg;
                    if (steep) { if (start < 0) start = i; end = i + 1; gap = 0f; }
                    else if (start >= 0) { gap += run; if (gap > 0.6f) { runs.Add(new[] { start, end }); start = -1; gap = 0f; } }
                }
                // A flight that is still open when the route ends is closed here.
                if (start >= 0) runs.Add(new[] { start, end });

                // last first, so the others keep their place
                for (int r = runs.Count - 1; r >= 0; r--)
                {
                    int a = runs[r][0], b = runs[r][1];
                    var pb = pts[a]; var pe = pts[b];
                    if (Mathf.Abs(pe.y - pb.y) < MinRise) continue;     // not really a flight

                    var dir = F(pe - pb);
                    // Under 0.5 m of horizontal travel gives no reliable climbing direction.
                    if (dir.magnitude < 0.5f) continue;
                    dir.Normalize();
                    // This is the horizontal axis across the stairs, at right angles to the climb.
                    var side = Vector3.Cross(Vector3.up, dir);

                    NavMeshHit mh;
                    // The midpoint must have navmesh within 1 m, or the flight is left as it was.
                    if (!NavMesh.SamplePosition((pb + pe) * 0.5f, out mh, 1f, -1)) continue;

                    // where the stair mouth really sits around the middle, across its width
                    NavMeshHit ha, hb;
                    // These are distances from the middle to the walkable edge on each side, up to
                    // 6 m. A side with no edge hit counts as 0.
                    float wa = (NavMesh.Raycast(mh.position, mh.position - side * 6f, out ha, -1) ? ha.distance : 0f);
                    float wb = (NavMesh.Raycast(mh.position, mh.position + side * 6f, out hb, -1) ? hb.distance : 0f);
                    // This moves halfway toward the wider side, capped at 1 m. With 0.5 m on one
                    // side and 2.5 m on the other, the shift is 1.0 m toward the 2.5 m side.
                    float shift = Mathf.Clamp((wb - wa) * 0.5f, -1f, 1f);
                    var centre = F(mh.position) + side * shift;

                    // along is the signed horizontal distance along the centre line. at builds a
                    // point on that line at a given height.
                    System.Func<Vector3, float> along = v => Vector3.Dot(F(v) - centre, dir);
                    System.Func<float, float, Vector3> at = (al, y) => { var p = centre + dir * al; p.y = y; return p; };

                    var fit = new List<Vector3>();
                    float lo = along(pb), hi = along(pe);

                    // flat approach at the foot
                    var foot = at(lo - (halfL + 0.8f), pb.y);
                    // The foot point is only used if there is floor close under it.
                    bool footOk = OnGround(ref foot);
                    if (footOk) fit.Add(foot);

                    // up the middle
                    for (int k = a; k <= b; k++) fit.Add(at(along(pts[k]), pts[k].y));

                    // flat off the top
                    var top = at(hi + (halfL + 0.5f), pe.y);
                    bool topOk = OnGround(ref top);
                    if (topOk) fit.Add(top);

                    // and arrive straight too
                    int sa = a, sb = b;
                    // This widens the replaced span to swallow nearby flat points, within 0.3 m of
                    // the flight's height, that the new end point takes over from. It only happens
                    // when that end point was added. The widening stops short of the route's first
                    // and last points.
                    if (footOk) while (sa > 1 && Vector3.Distance(F(pts[sa - 1]), F(pb)) < halfL + 0.8f && Mathf.Abs(pts[sa - 1].y - pb.y) < 0.3f) sa--;
                    if (topOk)  while (sb < pts.Count - 2 && Vector3.Distance(F(pts[sb + 1]), F(pe)) < halfL + 0.5f && Mathf.Abs(pts[sb + 1].y - pe.y) < 0.3f) sb++;

                    // Runs are handled from last to first, so indices a and b of earlier runs are
                    // still valid here.
                    pts.RemoveRange(sa, sb - sa + 1);
                    pts.InsertRange(sa, fit);
                    did++;
                    Plugin.Log.LogInfo($"[AUTO] stairs {(pe.y > pb.y ? "up" : "down")}: route laid straight through the middle (rise {Mathf.Abs(pe.y - pb.y):0.0} m, moved {shift:0.00} m sideways, line-up point {(footOk ? "yes" : "no room")}, leave point {(topOk ? "yes" : "no room")})");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[AUTO] stairs: {e.Message}"); }
            return did;
        }

        /// <summary>pulls a point back down to the floor if it sits up off it</summary>
        static bool OnGround(ref Vector3 p)
        {
            NavMeshHit h;
            // Fails when there is no navmesh within 0.8 m.
            if (!NavMesh.SamplePosition(p, out h, 0.8f, -1)) return false;
            // Rejects a floor point more than 0.4 m away sideways or 0.5 m away vertically. Only a
            // point that passes is snapped.
            if (F(h.position - p).magnitude > MinRise || Mathf.Abs(h.position.y - p.y) > 0.5f) return false;
            p = h.position;
            return true;
        }
    }
}
