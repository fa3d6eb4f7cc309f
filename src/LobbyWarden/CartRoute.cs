using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace LobbyWarden
{
    /// Fits a navigation route to a cart:
    ///   Smooth   pulls each corner point away from the mesh edge by the requested extra room. A point
    ///            moves only while it stays on the mesh and both legs next to it stay on the mesh.
    ///            Every leg is then split into pieces of at most 0.5 m.
    ///   Fit      sweeps the cart's box along each leg. A blocked leg is first nudged sideways, then
    ///            squared up to the opening it meets, and reported as failed when neither works.
    ///   Mark     flags each point as near a door, in a choke or on a steep stretch, and records the
    ///            room across it.
    internal static class CartRoute
    {
        private static readonly int Walls = LayerMask.GetMask("Default");
        private static readonly int Hinges = LayerMask.GetMask("PhysGrabObjectHinge");               /// door leaves and other hinged objects
        private static readonly float[] Nudges = { 0.2f, -0.2f, 0.4f, -0.4f, 0.6f, -0.6f };       /// tried nearest-first, on either side
        internal const byte Door = 1;             /// a hinged object is within reach of the point
        internal const byte Choke = 2;            /// at a door, or less than 0.5 m of room across the point
        internal const byte Stairs = 4;           /// on or beside a steep leg
        internal static int _lastPushed;          /// how many points the last smoothing moved away from the mesh edge

        /// <summary>
        /// Flattens a vector onto the ground plane, so lengths and distances below ignore height.
        /// </summary>
        private static Vector3 F(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        internal static List<Vector3> Smooth(List<Vector3> pts, NavMeshQueryFilter f, float extra)
        {
            // Works on a copy, so the caller's list is left as it is; the first and last points
            // are never moved.
            var a = new List<Vector3>(pts);
            int pushed = 0;
            for (int i = 1; i < a.Count - 1; i++)
            {
                Vector3 v = a[i];
                // A point is pushed at most three times. Each push must leave it farther from an
                // edge, so the loop stops once a push gains nothing.
                for (int k = 0; k < 3; k++)
                {
                    NavMeshHit e;
                    if (!NavMesh.FindClosestEdge(v, out e, f) || e.distance >= extra) break;
                    NavMeshHit s;
                    // The push is the shortfall along the edge normal. With extra 0.6 and the edge
                    // 0.2 away, the point moves 0.4, then snaps back to the mesh within 0.3 m.
                    if (!NavMesh.SamplePosition(v + e.normal * (extra - e.distance), out s, 0.3f, f)) break;
                    NavMeshHit e2;
                    if (!NavMesh.FindClosestEdge(s.position, out e2, f) || e2.distance <= e.distance) break;
                    NavMeshHit h;  /// both neighbouring legs must stay on the mesh
                    if (NavMesh.Raycast(a[i - 1], s.position, out h, f) || NavMesh.Raycast(s.position, a[i + 1], out h, f)) break;
                    v = s.position;
                }
                // A point counts as pushed when it moved more than 1 cm (0.01 squared is 0.0001).
                if ((v - a[i]).sqrMagnitude > 0.0001f) pushed++;
                a[i] = v;
            }
            /// Every leg is split into pieces of at most maxLeg; an inner piece point takes the height of
            /// the mesh where the mesh lies close to it.
            float maxLeg = 0.5f;
            // pts must hold at least one point; an empty list throws here.
            var b = new List<Vector3> { a[0] };
            for (int i = 1; i < a.Count; i++)
            {
                Vector3 p = a[i - 1], q = a[i];
                // The piece count comes from the leg's horizontal length: a 1.2 m leg gives
                // ceil(2.4) = 3 pieces of 0.4 m. A zero-length leg still gives one piece, so
                // repeated points are kept.
                int parts = Mathf.Max(1, Mathf.CeilToInt(F(q - p).magnitude / maxLeg));
                for (int j = 1; j <= parts; j++)
                {
                    // At j == parts the lerp lands exactly on q, so the original points keep their
                    // own height.
                    Vector3 m = Vector3.Lerp(p, q, (float)j / parts);
                    NavMeshHit n;
                    if (j < parts)  /// sampled at the height of the previous point
                    {
                        // Sampling from the previous point's height picks the mesh layer nearest
                        // the floor already being followed. A sample more than 0.2 m away sideways
                        // is ignored and the lerped height kept.
                        if (NavMesh.SamplePosition(new Vector3(m.x, b[b.Count - 1].y, m.z), out n, 1f, f)
                            && F(n.position - m).magnitude < 0.2f) m.y = n.position.y;
                    }
                    b.Add(m);
                }
            }
            // When nothing moved, _lastPushed keeps the count from an earlier call.
            if (pushed > 0) _lastPushed = pushed;
            return b;
        }

        /// Sweeps the cart's box from a to b above the step height; the box is width times the cart's
        /// half width to each side and reaches up to the cart's height.
        private static bool Hit(Vector3 a, Vector3 b, float halfW, float height, float step, float width, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 d = b - a;
            float len = d.magnitude;
            // A leg shorter than 1 cm counts as clear.
            if (len < 0.01f) return false;
            // The box spans from the step height up to the cart's height, at least 0.2 m tall.
            // Height 1.2 and step 0.3 give halfH 0.45, centred 0.75 above a.
            float halfH = Mathf.Max(0.1f, (height - step) * 0.5f);
            // The box is only 5 cm deep along the leg; width 0.9 makes it 10 % narrower than the
            // cart.
            var box = new Vector3(halfW * width, halfH, 0.05f);
            return Physics.BoxCast(a + Vector3.up * (step + halfH), box, d / len, out hit, Quaternion.LookRotation(d), len, Walls, QueryTriggerInteraction.Ignore);
        }

        private static bool Clear(Vector3 a, Vector3 b, float halfW, float height, float step, float width)
        {
            RaycastHit h;
            return !Hit(a, b, halfW, height, step, width, out h);
        }

        /// A leg that rises or falls more than 0.22 m per metre.
        private static bool Steep(List<Vector3> p, int i)
        {
            // An index outside the legs gives false, so callers may pass i - 1 and i + 1 freely.
            if (i < 0 || i + 1 >= p.Count) return false;
            float run = F(p[i + 1] - p[i]).magnitude;
            // A run under 5 cm is never steep. A 0.3 m rise over a 1 m run gives 0.3, which is
            // steep.
            return run > 0.05f && Mathf.Abs(p[i + 1].y - p[i].y) / run > 0.22f;
        }

        /// Checks every leg with the cart's full width. A blocked leg is nudged sideways first, then
        /// squared up to the opening it meets; when neither works the result is marked failed and names
        /// the blocking object. A short first leg and a leg ending near the goal are left as they are.
        internal static FitResult Fit(List<Vector3> p, NavMeshQueryFilter f, float halfW, float halfL, float height, Vector3 goal)
        {
            var r = new FitResult();
            int fixes = 0;
            // At most 60 blocked legs are handled per call; this also bounds the loop while Square
            // inserts points.
            for (int i = 0; i < p.Count - 1 && fixes < 60; i++)
            {
                // A leg that is steep, or next to a steep one, is swept from higher off the floor
                // and with a narrower box.
                bool steep = Steep(p, i) || Steep(p, i - 1) || Steep(p, i + 1);
                float step = steep ? 0.45f : 0.3f, width = steep ? 0.8f : 0.9f;
                if (Clear(p[i], p[i + 1], halfW, height, step, width)) continue;
                if (i == 0 && F(p[1] - p[0]).magnitude < 1.5f) continue;   /// the first leg is too short to fix
                if (F(p[i + 1] - goal).magnitude < 1.2f) continue;         /// the leg ends at the goal
                // Counts every blocked leg that is worked on, whether it is fixed or not.
                fixes++;
                // The leg's end point is tried first, then its start. Nudge never moves the first
                // or last point of the route.
                if (Nudge(p, i + 1, f, halfW, height, step, width) || Nudge(p, i, f, halfW, height, step, width)) { r.Nudged++; continue; }  /// a sideways nudge comes first
                RaycastHit hit;
                Hit(p[i], p[i + 1], halfW, height, step, width, out hit);   /// the object that blocks the leg
                float gap;
                // gap is set even when nothing is inserted; the failure message uses it.
                int added = Square(p, i, hit.point, f, halfW, halfL, height, step, width, out gap);
                if (added > 0)
                {
                    r.Squared++;
                    Plugin.Log.LogInfo("[AUTO] route fit: lined up square to an opening of " + gap.ToString("0.00") + " m (cart "
                        + (halfW * 2f).ToString("0.00") + " m) near " + hit.point.ToString("0.0") + ", " + added + " point(s)");
                    // Square already checked the inserted legs clear, so the loop resumes at the
                    // leg after the original end point.
                    i += added;
                    continue;
                }
                /// neither nudged nor squared: the leg cannot be fitted
                r.Failed = true;
                r.FailAt = (p[i] + p[i + 1]) * 0.5f;
                Collider c0 = hit.collider;
                r.Why = "'" + (c0 != null ? c0.name : "?") + "' at " + hit.point.ToString("0.0")
                    + (gap > 0f ? ", opening " + gap.ToString("0.00") + " m for a " + (halfW * 2f).ToString("0.00") + " m cart" : "");
                // Stops at the first failure, so later legs are not checked; changes already made
                // to p are kept.
                break;
            }
            return r;
        }
        /// <summary>
        /// Why stays empty unless the fit failed.
        /// </summary>
        internal class FitResult { public int Nudged, Squared; public bool Failed; public Vector3 FailAt; public string Why = ""; }

        /// Moves the point sideways across the line between its neighbours, nearest offset first, to a
        /// mesh position from which both legs stay on the mesh and are clear.
        private static bool Nudge(List<Vector3> p, int idx, NavMeshQueryFilter f, float halfW, float height, float step, float width)
        {
            if (idx <= 0 || idx >= p.Count - 1) return false;
            Vector3 a = p[idx - 1], b = p[idx + 1];
            Vector3 d = F(b - a);
            if (d.sqrMagnitude < 0.0001f) return false;
            // side is horizontal and square to the line between the neighbours.
            Vector3 side = Vector3.Cross(Vector3.up, d.normalized);
            foreach (float n in Nudges)
            {
                NavMeshHit h;
                if (!NavMesh.SamplePosition(p[idx] + side * n, out h, 0.3f, f)) continue;
                NavMeshHit j;
                Vector3 nw = h.position;
                // Both new legs must stay on the mesh and pass the same box sweep as Fit. The
                // first offset that passes wins.
                if (NavMesh.Raycast(a, nw, out j, f) || NavMesh.Raycast(nw, b, out j, f)) continue;
                if (Clear(a, nw, halfW, height, step, width) && Clear(nw, b, halfW, height, step, width))
                { p[idx] = nw; return true; }
            }
            return false;
        }

        /// Squares the cart up to the opening it touched. Rays around the leg at the touch height find the
        /// nearest wall piece and the nearest piece at least 130 degrees away from it; the span between
        /// the two is the opening. When the cart fits across it, a point before and/or after the opening's
        /// centre along the crossing direction is inserted, provided the point is on the mesh and every
        /// new leg is clear. Returns the number of points inserted.
        private static int Square(List<Vector3> p, int i, Vector3 touch, NavMeshQueryFilter f, float halfW, float halfL, float height, float step, float width, out float gap)
        {
            gap = 0f;
            Vector3 a = p[i], b = p[i + 1];
            Vector3 d = b - a;
            // A zero touch point is treated as no touch at all.
            if (d.sqrMagnitude < 0.01f || touch == Vector3.zero) return 0;
            /// the point of the leg nearest the touch
            var ax = a + d * Mathf.Clamp01(Vector3.Dot(touch - a, d) / d.sqrMagnitude);
            var axis = new Vector3(ax.x, Mathf.Clamp(touch.y, ax.y + 0.3f, ax.y + 1.2f), ax.z);  /// kept between 0.3 m and 1.2 m above the leg
            const int N = 36;  /// 10 degree spokes
            var rays = new Vector3?[N];
            int edge = -1;
            float edgeD = float.MaxValue;
            for (int k = 0; k < N; k++)
            {
                float ang = k * Mathf.PI * 2f / N;
                RaycastHit h;
                // Spokes are horizontal, 2 m long, and see only the Default layer.
                if (!Physics.Raycast(axis, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)), out h, 2f, Walls, QueryTriggerInteraction.Ignore)) continue;
                rays[k] = h.point;
                if (h.distance < edgeD) { edgeD = h.distance; edge = k; }
            }
            if (edge < 0) return 0;
            Vector3? far = null;
            float best = float.MaxValue;
            for (int k = 0; k < N; k++)
            {
                int diff = Mathf.Abs(k - edge) % N;
                if (!rays[k].HasValue || Mathf.Min(diff, N - diff) < N * 13 / 36) continue;  /// at least 130 degrees from the nearest hit
                float m = F(rays[k].Value - axis).magnitude;
                if (m < best) { best = m; far = rays[k]; }
            }
            if (far == null) return 0;   /// no opposite wall: there is nothing to square up to
            var edgeP = rays[edge].Value;
            var otherP = far.Value;
            // The gap is measured flat between the two hits. Hits 0.6 m and 0.7 m to either side
            // of the axis give about 1.3 m.
            gap = F(otherP - edgeP).magnitude;
            // With halfW 0.5 and width 0.9, the opening must be at least 0.9 m.
            if (gap < 2f * halfW * width) return 0;   /// the cart does not fit across the opening
            Vector3 onto = F(otherP - edgeP).normalized;            /// along the opening
            Vector3 across = Vector3.Cross(Vector3.up, onto);
            if (Vector3.Dot(across, d) < 0f) across = -across;      /// on the side the route goes through
            Vector3 centre = (edgeP + otherP) * 0.5f;
            centre.y = ax.y;                                        /// the leg's own height, not a scan hit

            /// points before and after the opening's centre, a cart's half length plus a margin away,
            /// both together first, then each alone; the nearer margin is tried first
            foreach (float off in new[] { halfL + 0.4f, halfL + 0.9f })
            {
                Vector3 before, after;
                // The point before must lie more than 0.1 m past a along the crossing direction,
                // and the point after more than 0.1 m short of b, so the route never turns back.
                bool inFront = Near(centre - across * off, f, out before) && Vector3.Dot(before - a, across) > 0.1f;
                bool behind = Near(centre + across * off, f, out after) && Vector3.Dot(b - after, across) > 0.1f;
                var lines = new List<Vector3[]>();
                // Tried in order: both points, then the one before alone, then the one after
                // alone.
                if (inFront && behind) lines.Add(new[] { before, after });
                if (inFront) lines.Add(new[] { before });
                if (behind) lines.Add(new[] { after });
                foreach (Vector3[] line in lines)
                {
                    bool ok = true;
                    // Chains from a through each new point, sweeping every leg.
                    Vector3 e0 = a;
                    foreach (Vector3 w in line)
                    {
                        ok &= Clear(e0, w, halfW, height, step, width);
                        e0 = w;
                    }
                    if (ok && Clear(e0, b, halfW, height, step, width))                         /// and the leg home to the route
                    {
                        // The points go in right after a; the caller shifts its index by the
                        // returned count.
                        p.InsertRange(i + 1, line);
                        return line.Length;
                    }
                }
            }
            return 0;
        }

        /// The mesh point within 0.3 m across of q, sampled within 0.5 m; q itself when there is none.
        private static bool Near(Vector3 q, NavMeshQueryFilter f, out Vector3 on)
        {
            NavMeshHit h;
            bool ok = NavMesh.SamplePosition(q, out h, 0.5f, f) && F(h.position - q).magnitude < 0.3f;
            on = ok ? h.position : q;
            return ok;
        }

        /// Flags each point and records the room across it: the mesh distance to either side, up to 2 m
        /// each, plus the mesh radius beyond the cart's half width on both sides.
        internal static void Mark(List<Vector3> p, NavMeshQueryFilter f, float halfW, float meshRadius, List<byte> flags, List<float> room)
        {
            // Both lists are rebuilt with one entry per point, in route order.
            flags.Clear(); room.Clear();
            // With meshRadius 0.6 and halfW 0.4, the room gains 2 × 0.2 = 0.4 m.
            float pad = 2f * Mathf.Max(0f, meshRadius - halfW);
            for (int i = 0; i < p.Count; i++)
            {
                byte fl = 0;
                // The direction runs from the previous point to the next one; an end point uses
                // its single neighbour.
                Vector3 dir = F(p[Mathf.Min(i + 1, p.Count - 1)] - p[Mathf.Max(i - 1, 0)]);
                // When the neighbours coincide, no direction exists and the room is taken as 2 m.
                float w = 2f;
                if (dir.sqrMagnitude > 0.0001f)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, dir.normalized);
                    w = Mathf.Max(0f, Side(p[i], side, f) + Side(p[i], -side, f) + pad);
                }
                // The sphere sits 0.8 m up and reaches 0.4 m past the cart's half width.
                if (Physics.CheckSphere(p[i] + Vector3.up * 0.8f, halfW + 0.4f, Hinges, QueryTriggerInteraction.Ignore)) fl |= Door;
                if ((fl & Door) != 0 || w < 0.5f) fl |= Choke;
                if (Steep(p, i) || Steep(p, i - 1)) fl |= Stairs;   /// on or beside a steep leg
                flags.Add(fl); room.Add(w);
            }
        }

        /// Mesh distance from p along dir, up to 2 m.
        private static float Side(Vector3 p, Vector3 dir, NavMeshQueryFilter f)
        {
            NavMeshHit h;
            return NavMesh.Raycast(p, p + dir * 2f, out h, f) ? h.distance : 2f;
        }
    }
}
