/*
 * Plans a route for a cart, tries to move it off routes other carts already use, and then drives
 * the cart along it while keeping the cargo fixed in place. MakeNewRoute asks CartNav for a route
 * and runs it through a chain of checks: a fallback goal at the extraction, a detour via OwnRoute,
 * PlanVia and SharedLength, and a drop to the ground under a followed player. A route that fails
 * these checks marks blocked areas and goes back to St.Planning; one that passes becomes _path and
 * the state switches to St.Driving. Drive runs on every step: it stops the job, waits while
 * planning, or hands off to DriveAlong. RefreshProgress keeps _seg and _segT current, and
 * AimPoint, LeftToGo and DriveAlong read both, so it must run first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LobbyWarden
{
    // The cart driving: planning a route for the cart, following it, and keeping the
    // cargo steady while it goes.
    internal static partial class Autopilot
    {
        // How much of a route runs along the routes of the other carts (points near the start
        // and the goal do not count). Also gives the middle of that shared part and the way
        // the route runs there.
        private static float SharedLength(List<Vector3> mine, List<List<Vector3>> others, Vector3 from, Vector3 goal, out Vector3 mid, out Vector3 dirAt)
        {
            // These defaults come back unchanged when no segment is shared.
            mid = Vector3.zero;
            dirAt = Vector3.forward;
            float shared = 0f;
            List<int> sharedSegs = new List<int>();
            for (int i = 0; i + 1 < mine.Count; i++)
            {
                Vector3 center = (mine[i] + mine[i + 1]) * 0.5f;
                // Example: a segment whose midpoint is 2 m flat from the start is skipped even
                // when it lies on another route.
                if (Flat(center, from) < 3f || Flat(center, goal) < 3f) continue;
                bool near = false;
                for (int o = 0; o < others.Count && !near; o++)
                {
                    List<Vector3> other = others[o];
                    // Only every second point of each other route is tested; a segment counts as
                    // shared when its midpoint lies within 1.3 m flat and 1.5 m in height of one
                    // of them.
                    for (int p = 0; p < other.Count; p += 2)
                    {
                        if (Mathf.Abs(center.y - other[p].y) < 1.5f && Flat(center, other[p]) < 1.3f) { near = true; break; }
                    }
                }
                if (near)
                {
                    // The whole flat length of a shared segment is added, not only the part that
                    // lies near the other route.
                    shared += Flat(mine[i], mine[i + 1]);
                    sharedSegs.Add(i);
                }
            }
            if (sharedSegs.Count > 0)
            {
                // The middle entry of the list of shared segment indices is used. Example: shared
                // segments 3, 4 and 9 give index 1, which is segment 4.
                int s = sharedSegs[sharedSegs.Count / 2];
                mid = (mine[s] + mine[s + 1]) * 0.5f;
                Vector3 dir = F(mine[s + 1] - mine[s]);
                // If the resulting direction is near zero, dirAt keeps its forward default, so the
                // caller always gets a usable side direction.
                if (dir.sqrMagnitude > 0.0001f) dirAt = dir.normalized;
            }
            return shared;
        }

        // A route through a point on the way: both legs complete, on the same cart map, and the
        // second leg must not come back over the first.
        private static CartNav.RouteResult PlanVia(Vector3 from, Vector3 via, Vector3 goal)
        {
            CartNav.RouteResult first = CartNav.Plan(from, via, _halfW);
            // A first leg that is missing, incomplete or a single point rejects the whole detour.
            if (first.Pts == null || first.Incomplete || first.Pts.Count < 2) return null;
            // The second leg starts where the first leg really ended, not at the via point, so the
            // two legs meet exactly.
            CartNav.RouteResult second = CartNav.Plan(first.Pts[first.Pts.Count - 1], goal, _halfW);
            // Both legs must come from the same map, and a route on the "game" map is never used
            // as a detour.
            if (second.Pts == null || second.Incomplete || second.Pts.Count < 2 || second.Mesh != first.Mesh || first.Mesh == "game") return null;

            float along = 0f;
            int back = 0;
            // Walks the second leg until at least 3 m is covered. With points 1 m apart this stops
            // with back = 3.
            for (int i = 1; i < second.Pts.Count && along < 3f; i++)
            {
                along += Flat(second.Pts[i], second.Pts[i - 1]);
                back = i;
            }
            // The last six points of the first leg are left out because both legs meet there. If
            // the second leg's point about 3 m in lies within 0.8 m flat and 1 m height of any
            // earlier point of the first leg, the detour turns back on itself and is rejected.
            for (int i = 0; i < first.Pts.Count - 6; i++)
            {
                if (Flat(first.Pts[i], second.Pts[back]) < 0.8f && Mathf.Abs(first.Pts[i].y - second.Pts[back].y) < 1f) return null;
            }
            List<Vector3> joined = new List<Vector3>(first.Pts);
            // Starts at index 1 because the second leg's first point is the same as the first
            // leg's last point.
            for (int i = 1; i < second.Pts.Count; i++) joined.Add(second.Pts[i]);
            // The returned object is the second leg's result, so its Mesh and Incomplete values
            // describe the joined route.
            second.Pts = joined;
            return second;
        }

        // When a long stretch of the route is the route of another cart, look for a way round
        // to the side that is not much longer.
        private static CartNav.RouteResult OwnRoute(CartNav.RouteResult res, Vector3 from, bool mayLook)
        {
            try
            {
                if (res.Pts == null || res.Incomplete || _fleetRoutes.Count == 0)
                {
                    _viaOn = false;
                    return res;
                }
                // While a detour is active, each replan goes through the same via point. Within 3
                // m of it the detour ends and the normal route is used.
                if (_viaOn)
                {
                    if (Flat(from, _via) < 3f)
                        _viaOn = false;
                    else
                    {
                        CartNav.RouteResult again = PlanVia(from, _via, _goal);
                        if (again != null) return again;
                        _viaOn = false;
                    }
                }
                // A new search runs only when the caller allows it and at least 3 s have passed
                // since the last search that found 4 m or more shared.
                if (!mayLook || Time.time - _ownRouteAt < 3f) return res;

                List<List<Vector3>> others = OtherRoutes();
                if (others.Count == 0) return res;
                Vector3 mid, dirAt;
                float shared = SharedLength(res.Pts, others, from, _goal, out mid, out dirAt);
                if (shared < 4f) return res;

                _ownRouteAt = Time.time;
                float length = CartNav.Length(res.Pts);
                // The detour may be up to 1.8 times as long or 15 m longer, whichever is more. A
                // 10 m route allows 25 m; a 50 m route allows 90 m.
                float maxLength = Mathf.Max(length * 1.8f, length + 15f);
                // This is the horizontal perpendicular to the route at the middle of the shared
                // part. Each via point is offset along it.
                Vector3 side = Vector3.Cross(Vector3.up, dirAt);
                CartNav.RouteResult best = null;
                float bestShared = shared, bestLength = 0f;
                Vector3 bestVia = Vector3.zero;
                // Tries offsets in turn on alternating sides, moving further out each time.
                foreach (float offset in new float[] { 5f, -5f, 9f, -9f, 14f, -14f })
                {
                    Vector3 via = mid + side * offset;
                    CartNav.RouteResult r = PlanVia(from, via, _goal);
                    if (r == null) continue;
                    float len = CartNav.Length(r.Pts);
                    if (len > maxLength) continue;
                    Vector3 otherMid, otherDir;
                    float sh = SharedLength(r.Pts, others, from, _goal, out otherMid, out otherDir);
                    // bestShared starts at the original shared length, so a candidate must cut it
                    // by more than 0.5 m to win. A later candidate within 0.5 m of the best wins
                    // only if it is shorter.
                    if (sh < bestShared - 0.5f || (best != null && Mathf.Abs(sh - bestShared) <= 0.5f && len < bestLength))
                    {
                        best = r;
                        bestShared = sh;
                        bestLength = len;
                        bestVia = via;
                    }
                }
                // The detour is kept only if at most 60% of the shared length is left. With 20 m
                // shared, the best detour must share 12 m or less.
                if (best == null || bestShared > shared * 0.6f)
                {
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + shared.ToString("0") + " m of its route is also the route of another cart - no other way found that is not much longer, sharing it");
                    return res;
                }
                _viaOn = true;
                // Kept so that later calls replan through this same point instead of searching
                // again.
                _via = bestVia;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": its own route - " + shared.ToString("0") + " m ran along another cart's route, now " + bestShared.ToString("0") + " m (" + length.ToString("0") + " m -> " + bestLength.ToString("0") + " m long)");
                return best;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[AUTO] own route: " + e.Message);
                // Any error drops the detour and returns the route as it was given.
                _viaOn = false;
                return res;
            }
        }

        /// <summary>
        /// Builds a route from the cart to _goal and either adopts it, keeps the old one, or sets
        /// the state so a later Drive call plans again. keepIfWorse also stops OwnRoute from
        /// searching for a new detour.
        /// </summary>
        private static void MakeNewRoute(bool keepIfWorse)
        {
            // DriveAlong reads this time to allow an off-route replan only after 0.5 s have
            // passed.
            _lastPlan = Time.time;
            // Saved so the old goal can be restored when keepIfWorse turns the new route down.
            Vector3 oldGoal = _goal;
            if (_follow != null) _goal = _follow.position;
            Vector3 start = _cart.transform.position + Vector3.up * _bottom;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            CartNav.RouteResult res = CartNav.Plan(start, _goal, _halfW);

            // When no full route reaches the spot in front of the extraction, the goal falls back
            // for good to the extraction spot, or to the extraction's position if there is no
            // spot, and the route is planned again.
            if (_frontGoal && _extraction != null && !_extInside)
            {
                if (res.Pts == null || NotReached(res, _goal))
                {
                    _frontGoal = false;
                    Vector3 spot;
                    Quaternion spotTurn;
                    _goal = Game.ExtractionSpot(_extraction, out spot, out spotTurn) ? spot : _extraction.transform.position;
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": no full route to the spot in front of the extraction - going to its middle as before");
                    res = CartNav.Plan(start, _goal, _halfW);
                }
            }
            res = OwnRoute(res, start, !keepIfWorse);

            // A followed player standing on something above the floor: head for the ground under them.
            RaycastHit hit;
            // Casts 25 m down from 0.2 m above the followed player. If the player stands more than
            // 1 m above the ground hit, a route to that ground point is tried and used only if it
            // reaches it.
            if (_follow != null && NotReached(res, _goal)
                && Physics.Raycast(_goal + Vector3.up * 0.2f, Vector3.down, out hit, 25f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)
                && _goal.y - hit.point.y > 1f)
            {
                CartNav.RouteResult below = CartNav.Plan(start, hit.point, _halfW);
                if (!NotReached(below, hit.point))
                {
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": target is above the cart; heading for the ground under it at " + hit.point.ToString("0.0"));
                    res = below;
                    _goal = hit.point;
                }
            }
            watch.Stop();

            if (keepIfWorse && _path != null && res.Pts != null && !res.Incomplete)
            {
                // The new route may be longer than what is left of the old route by at most how
                // far the goal moved plus 4 m. Example: 12 m left and the goal moved 3 m give a
                // limit of 19 m, so a 22 m route is dropped and the old path and goal stay.
                float worst = LeftToGo() + Flat(_goal, oldGoal) + 4f;
                if (CartNav.Length(res.Pts) > worst)
                {
                    _goal = oldGoal;
                    return;
                }
            }

            if (res.Pts == null)
            {
                Plugin.Log.LogWarning("[AUTO] cart " + _number + ": route rejected (" + res.Error + ")");
                bool startOrGoal = res.Error != null && res.Error.StartsWith("start or goal");
                // A start-or-goal error, or the third rejection, tries flight first and ends the
                // job if flight does not start.
                if ((++_rejected > 2 || startOrGoal) && StartAir("no route on the ground")) return;
                if (_rejected > 2 || startOrGoal)
                {
                    Tell("no route fits this cart", true);
                    Finish("no route", 2);
                    return;
                }
                _st = St.Planning;
                // Setting _planStart 5 s in the past makes Drive's 6 s wait run out after about 1
                // s, so the retry comes soon.
                _planStart = Time.time - 5f;
                return;
            }

            // A cart-sized route that was found only on the "game" map while blocked areas exist
            // leads to one retry with those areas cleared. _cleanRetry allows this only once.
            if (res.Mesh == "game" && CartNav.HasBlocked && !_cleanRetry)
            {
                _cleanRetry = true;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": no cart-sized route with the marked areas; clearing them and planning again on the cart maps");
                CartNav.ClearBlocked();
                _st = St.Planning;
                _planStart = Time.time;
                return;
            }

            if (res.Incomplete)
            {
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": no complete path for the cart; taking the nearest point (" + res.Short.ToString("0.0") + " m short)");
                // An incomplete route shorter than 1 m while the goal is still more than _arrive +
                // 1 m away means the ground gets no closer. The code tries going straight into the
                // extraction or flying, unless it is following a player who stands on the same
                // floor.
                if (CartNav.Length(res.Pts) < 1f && Flat(_goal, _cart.transform.position) > _arrive + 1f)
                {
                    if (_follow != null && !FlightWorthIt())
                    {
                        Plugin.Log.LogInfo("[AUTO] cart " + _number + ": the player stands on the same floor (floor gap " + PlayerLevelGap().ToString("0.0") + " m) - no flight");
                    }
                    else
                    {
                        if (StraightIntoExtraction()) return;
                        if (StartAir("no way closer on the ground")) return;
                    }
                    Tell("the route ends short of the target", true);
                    Finish("can't get closer", 2);
                    return;
                }
            }

            // A missing setting counts as on.
            if (Cfg.ApStairsStraight == null || Cfg.ApStairsStraight.Value)
                StairLine.Straighten(res.Pts, _halfL);

            if (CartNav.SmartRoute && res.Pts.Count >= 2)
            {
                CartRoute.FitResult fit = CartNav.WithMaps<CartRoute.FitResult>(() => CartRoute.Fit(res.Pts, CartNav.FilterOfMesh(res.Mesh), _halfW, _halfL, _height, _goal));
                if (fit != null)
                {
                    if (fit.Nudged > 0 || fit.Squared > 0)
                        Plugin.Log.LogInfo("[AUTO] cart " + _number + ": route fit to the cart - " + fit.Nudged + " point(s) moved off a wall, " + fit.Squared + " opening(s) lined up square");
                    if (fit.Failed)
                    {
                        Plugin.Log.LogInfo("[AUTO] cart " + _number + ": route fit - the cart's box touches " + fit.Why + " and no way round it was found there");
                        // The fit failure becomes a blocked circle of radius _halfW + 0.5 and the
                        // route is planned again. This happens only away from the start and goal,
                        // within the MaxPoleFixes limit, for a complete route, and not on the
                        // "game" map.
                        if (!(Flat(fit.FailAt, start) < 2.5f || Flat(fit.FailAt, _goal) < 2.5f) && _poleFixes < MaxPoleFixes && !res.Incomplete && res.Mesh != "game")
                        {
                            _poleFixes++;
                            Plugin.Log.LogInfo("[AUTO] cart " + _number + ": planning around that spot (" + _poleFixes + "/" + MaxPoleFixes + ")");
                            CartNav.AddBlocked(fit.FailAt, _halfW + 0.5f, BlockedAreaLife);
                            _st = St.Planning;
                            _planStart = Time.time;
                            return;
                        }
                    }
                }
            }

            Vector3 fixedAt;
            Collider fixedCol;
            // MaxPoleFixes caps replans from this check and from the fit check together, because
            // both raise _poleFixes.
            if (_poleFixes < MaxPoleFixes && !res.Incomplete && res.Mesh != "game" && FixedOnRoute(res.Pts, out fixedAt, out fixedCol))
            {
                _poleFixes++;
                float size = Mathf.Max(fixedCol.bounds.extents.x, fixedCol.bounds.extents.z);
                float radius = Mathf.Min(2.5f, size + 0.25f);
                float toGoal = Flat(fixedCol.bounds.center, _goal);
                // Example: size 1.5, _halfW 0.5 and toGoal 2.2 give a radius of min(2.5, 1.75) =
                // 1.75. Since 2.2 − 1.75 < 0.8, the radius becomes max(2.1, 1.4) = 2.1.
                if (toGoal - radius < 0.8f) radius = Mathf.Max(size + _halfW + 0.1f, toGoal - 0.8f);
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": fixed object on the route at " + fixedAt.ToString("0.0") + " - " + DescribeDetail(fixedCol, null) + " - planning around it (" + _poleFixes + "/" + MaxPoleFixes + ")");
                CartNav.AddBlocked(fixedCol.bounds.center, radius, BlockedAreaLife * 2f);
                _st = St.Planning;
                _planStart = Time.time;
                return;
            }

            _path = res.Pts;
            _mesh = res.Mesh;
            // Reset here and set again below only when the route is extended past the goal.
            _endExt = 0f;

            // Carry on a little past the goal when nothing is in the way there.
            if (FrontOn && _follow == null && !res.Incomplete && _path.Count >= 2)
            {
                // The route is extended by _halfL × CrawlPace in its last direction. This happens
                // only when the route ends within 1.5 m of the goal and rays at 0.5 m and 1 m
                // height find nothing over that distance plus 0.3 m. DriveAlong's end-short test
                // uses _endExt to allow for this.
                Vector3 end = _path[_path.Count - 1];
                Vector3 dir = F(end - _path[_path.Count - 2]);
                float ext = _halfL * CrawlPace;
                if (dir.sqrMagnitude > 0.01f && Flat(end, _goal) < 1.5f)
                {
                    dir.Normalize();
                    int mask = LayerMask.GetMask("Default");
                    if (!Physics.Raycast(end + Vector3.up * 0.5f, dir, ext + 0.3f, mask, QueryTriggerInteraction.Ignore)
                        && !Physics.Raycast(end + Vector3.up * 1f, dir, ext + 0.3f, mask, QueryTriggerInteraction.Ignore))
                    {
                        _path.Add(end + dir * ext);
                        _endExt = ext;
                    }
                }
            }

            // Progress starts again at the beginning of the new route.
            _seg = 0;
            _segT = 0f;
            PublishRoute();
            MarkRoute();
            // NaN marks the value as not yet set, so it is taken only once: the cart's height
            // above the route's first point.
            if (float.IsNaN(_rest)) _rest = _cart.transform.position.y - _path[0].y;
            _blockedSince = 0f;
            _clearSince = Time.time;
            _st = St.Driving;
            _hudRemaining = LeftToGo();
            // The total shown only grows, so a shorter new route keeps the larger earlier total.
            if (_hudRemaining > _hudTotal) _hudTotal = _hudRemaining;
            Plugin.Log.LogInfo("[AUTO] cart " + _number + ": route of " + _path.Count + " points, " + CartNav.Length(_path).ToString("0.0") + " m on the " + res.Mesh + " map" + (res.Incomplete ? " (partial)" : "") + ", planned in " + watch.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
        }

        // Where along the route the cart is, how far off it and how high above it.
        private static void RefreshProgress()
        {
            // The first search looks only at up to 10 segments from _seg onward, so _seg and _segT
            // never move back along the route.
            Vector3 rf = F(Ref());
            float bestRef = float.MaxValue;
            // The loop stops below _path.Count − 1, so i + 1 is always a valid index.
            int to = Mathf.Min(_seg + 10, _path.Count - 1);
            for (int i = _seg; i < to; i++)
            {
                Vector3 a = F(_path[i]), d = F(_path[i + 1]) - a;
                // Projects the point onto the segment and clamps it to the segment's ends. A
                // zero-length segment gives t = 0.
                float t = d.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(rf - a, d) / d.sqrMagnitude) : 0f;
                float dd = (a + d * t - rf).magnitude;
                if (dd < bestRef) { bestRef = dd; _seg = i; _segT = t; }
            }

            Vector3 cf = F(_cart.transform.position);
            float bestD = float.MaxValue;
            int best = _seg;
            float bestT = _segT;
            // This second search measures from the cart's own position and may start up to 4
            // segments back. It sets only _offPath and _pathHeight, not the progress.
            for (int i = Mathf.Max(0, _seg - 4); i < to; i++)
            {
                Vector3 a = F(_path[i]), d = F(_path[i + 1]) - a;
                float t = d.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(cf - a, d) / d.sqrMagnitude) : 0f;
                float dd = (a + d * t - cf).magnitude;
                if (dd < bestD) { bestD = dd; best = i; bestT = t; }
            }
            _offPath = bestD;
            // Clamped so that best + 1 is a valid index even on a two-point route.
            best = Mathf.Clamp(best, 0, _path.Count - 2);
            _pathHeight = _cart.transform.position.y - Mathf.Lerp(_path[best].y, _path[best + 1].y, bestT);
        }

        private static Vector3 AimPoint(float dist)
        {
            // Walks dist from the current progress point along later points. Example: with legs of
            // 1 m and 2 m ahead and dist 2.5, the first leg uses 1 m and the point lands 1.5/2
            // along the second.
            int seg = Mathf.Min(_seg, _path.Count - 2);
            // A route with fewer than two points has seg below zero, and its first point is
            // returned.
            if (seg < 0) return _path[0];
            Vector3 at = Vector3.Lerp(_path[seg], _path[seg + 1], _segT);
            for (int i = seg + 1; i < _path.Count; i++)
            {
                Vector3 next = _path[i];
                float len = F(next - at).magnitude;
                if (len >= dist && len > 0f) return Vector3.Lerp(at, next, dist / len);
                dist -= len;
                at = next;
            }
            // A route shorter than dist returns its last point.
            return _path[_path.Count - 1];
        }

        private static float LeftToGo()
        {
            // LeftToGo sums the leg lengths from the current progress point to the end, and gives
            // 0 for a missing route or one with fewer than two points.
            if (_path == null || _path.Count < 2) return 0f;
            int seg = Mathf.Min(_seg, _path.Count - 2);
            Vector3 at = Vector3.Lerp(_path[seg], _path[seg + 1], _segT);
            float left = 0f;
            for (int i = seg + 1; i < _path.Count; i++)
            {
                left += F(_path[i] - at).magnitude;
                at = _path[i];
            }
            return left;
        }

        internal static void Drive()
        {
            try
            {
                if (_job == Job.None || _st == St.Idle) return;
                // These stop checks come before any physics is touched, and each one ends the job
                // through Finish.
                if (Cfg.AutopilotEnabled == null || !Cfg.AutopilotEnabled.Value) { Finish("autopilot switched off", 0); return; }
                if (!Game.IsHost() || !Game.InLevel()) { Finish("not in a level any more", 0); return; }
                if (_cart == null || _rb == null) { Finish("the cart is gone", 0); return; }
                if (HeldByPlayer()) { Tell("cart grabbed, handing control back", false); Finish("someone else grabbed the cart", 0); return; }
                // The body is woken before the velocity writes that follow in this step.
                if (_rb.IsSleeping()) _rb.WakeUp();
                UpdateRiders();
                ProtectCargo();
                HoldCargo();
                // The mass override is renewed on every call, so it needs to last only about 0.1.
                if (CartStabilizer.On && _pgo != null) _pgo.OverrideMass(CartStabilizer.Heavier(_cart, 4f), 0.1f);
                if (_st == St.Driving || _st == St.BackingUp || _st == St.Flying) HoldLying();

                if (_st == St.Planning)
                {
                    // Planning waits until the map for this cart width is ready with no work
                    // pending, or a build has failed with nothing else running, or 6 s have
                    // passed. The cart brakes while it waits.
                    bool mapDone = CartNav.MakeSureMapReady(_halfW) && !CartNav.Pending;
                    // a failed map build is not waited on - the route is planned at once
                    bool peekFailed = !CartNav.Busy && !CartNav.Ready && !string.IsNullOrEmpty(CartNav.LastProblem); // failed build, nothing else running
                    if (mapDone || peekFailed || Time.time - _planStart > 6f) MakeNewRoute(false);
                    else Brake();
                    return;
                }

                if (_st == St.Flying) { DriveAir(); return; }

                if (_path == null || _path.Count < 2) { Finish("no route", 2); return; }
                if (_st == St.BackingUp) { DriveReverse(); return; }
                DriveAlong();
            }
            catch (Exception e)
            {
                // Any error ends the drive. Only the first line of the stack trace is logged.
                Plugin.Log.LogWarning("[AUTO] drive: " + e.Message + " " + e.StackTrace.Split('\n', StringSplitOptions.None)[0]);
                Finish("an error stopped it", 0);
            }
        }

        // The items in the cart are held where they lay when the drive began.
        private static void HoldCargo()
        {
            try
            {
                // The first call after _held is cleared takes a snapshot of each loose item's pose
                // in the cart's own space and moves nothing.
                if (_held == null)
                {
                    _held = new List<Held>();
                    List<PhysGrabObject> items = Game.Get<List<PhysGrabObject>>(_cart, "itemsInCart", null);
                    if (items != null)
                    {
                        foreach (PhysGrabObject item in items)
                        {
                            // Items that are grabbed or kinematic are skipped, and so is the body
                            // in _rb.
                            if (item == null || Game.IsHeld(item)) continue;
                            Rigidbody body = item.GetComponent<Rigidbody>();
                            if (body == null || body.isKinematic || body == _rb) continue;
                            _held.Add(new Held
                            {
                                Body = body,
                                Local = _cart.transform.InverseTransformPoint(body.position),
                                Turn = Quaternion.Inverse(_cart.transform.rotation) * body.rotation
                            });
                        }
                    }
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + _held.Count + " item(s) held in place while it drives");
                    return;
                }
                // Later calls loop backwards so RemoveAt is safe. They drop items that are gone,
                // grabbed or kinematic, then pin the rest to the snapshot pose and give them _rb's
                // velocities.
                for (int i = _held.Count - 1; i >= 0; i--)
                {
                    Held h = _held[i];
                    if (h.Body == null) { _held.RemoveAt(i); continue; }
                    PhysGrabObject pgo = h.Body.GetComponent<PhysGrabObject>();
                    if (pgo != null && Game.IsHeld(pgo)) { _held.RemoveAt(i); continue; }
                    if (h.Body.isKinematic) { _held.RemoveAt(i); continue; }
                    h.Body.position = _cart.transform.TransformPoint(h.Local);
                    h.Body.rotation = _cart.transform.rotation * h.Turn;
                    h.Body.linearVelocity = _rb.linearVelocity;
                    h.Body.angularVelocity = _rb.angularVelocity;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[AUTO] hold cargo: " + e.Message);
                // Clearing the list makes the next call take a fresh snapshot from wherever the
                // items are then.
                _held = null;
            }
        }

        private static void LetGoOfCargo()
        {
            try
            {
                if (_held == null) return;
                foreach (Held h in _held)
                {
                    // Each item leaves with _rb's current linear velocity. The list is then
                    // cleared, so a later HoldCargo starts with a new snapshot.
                    if (h.Body != null && _rb != null && !h.Body.isKinematic) h.Body.linearVelocity = _rb.linearVelocity;
                }
            }
            catch { }
            _held = null;
        }

        private static void ProtectCargo()
        {
            // Runs at most every 0.3 s. Each run renews the indestructible override on every item
            // in the cart, and errors are ignored.
            if (Time.time - _cargoAt < 0.3f) return;
            _cargoAt = Time.time;
            try
            {
                List<PhysGrabObject> items = Game.Get<List<PhysGrabObject>>(_cart, "itemsInCart", null);
                if (items == null) return;
                foreach (PhysGrabObject item in items)
                {
                    if (item != null) item.OverrideIndestructible(0.8f);
                }
            }
            catch { }
        }

        private static void Brake()
        {
            Vector3 v = _rb.linearVelocity;
            // Horizontal speed falls at 4 m/s² with passengers and 12 m/s² without, and vertical
            // speed is kept. Example: with a 0.02 s step and no passengers, speed drops 0.24 m/s
            // per step.
            Vector3 flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, (_riders > 0 ? 4f : 12f) * Time.fixedDeltaTime);
            _rb.linearVelocity = new Vector3(flat.x, v.y, flat.z);
            _rb.angularVelocity = Vector3.zero;
            _cmdSpeed = 0f;
        }

        private static void DriveAlong()
        {
            RefreshProgress();
            RecordTrail();
            // A replan for being off the route happens at most once every 0.5 s after the last
            // plan.
            if (_offPath > 1.2f && Time.time - _lastPlan > 0.5f)
            {
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + _offPath.ToString("0.0") + " m off the route, planning again");
                MakeNewRoute(false);
                return;
            }
            if (_follow != null)
            {
                // Every 2 s, if the followed player has moved more than 3 m from the goal, a
                // replan runs that keeps the old route when the new one is much longer.
                _followCheck -= Time.fixedDeltaTime;
                if (_followCheck < 0f)
                {
                    _followCheck = 2f;
                    if (Flat(_follow.position, _goal) > 3f)
                    {
                        MakeNewRoute(true);
                        return;
                    }
                }
            }

            float left = LeftToGo();
            // A followed player within _arrive + 0.3 m flat and 0.35 m height, and on the same
            // level, counts as reached.
            if (_follow != null && Flat(_follow.position, _cart.transform.position) < _arrive + 0.3f
                && Mathf.Abs(_follow.position.y - _cart.transform.position.y) < 0.35f && !PlayerOnOtherLevel())
                left = 0f;
            // The route ends short when its last point is more than 1 m plus the extension from
            // the goal. The cart must then get within 0.5 m of the end instead of _arrive.
            bool endShort = Flat(_path[_path.Count - 1], _goal) > 1f + _endExt;
            _hudRemaining = left;
            if (left > _hudTotal) _hudTotal = left;
            if (_extraction != null && !_extPressed && Flat(_goal, _cart.transform.position) < OpenDistance) PressExtraction();

            float arriveAt = endShort ? 0.5f : _arrive;
            if (NoExtensionLead() > 0f) arriveAt = Mathf.Min(arriveAt, 0.3f);
            if (left < arriveAt)
            {
                ReachedEnd();
                return;
            }

            bool stepsNear = StepsNearby(1.5f);
            float pace = WantedPace(left, stepsNear);
            _load = 0f;
            if (_riders > 0 && stepsNear && !CartStabilizer.On) pace *= 0.85f;
            float change = Mathf.Max(2.5f, Cfg.AutopilotSpeed.Value * 0.8f);
            // The first value is taken at once. After that, the pace rises at change per second
            // and falls at change × StepsAimDistance per second, with change at least 2.5. A speed
            // setting of 5 gives change = 4.
            _paceWant = _paceWant <= 0.01f ? pace : Mathf.MoveTowards(_paceWant, pace, (pace > _paceWant ? change : change * StepsAimDistance) * Time.fixedDeltaTime);
            pace = _paceWant;
            if (Time.time < _slowUntil)
            {
                pace = Mathf.Min(pace, _slowSpeed);
                // _paceWant is capped too, so once the slow window ends the pace climbs again from
                // the slow speed.
                _paceWant = pace;
            }
            // During the ram window the pace is at least min(4, max(speed setting, 3)).
            if (Time.time < _ramUntil) pace = Mathf.Max(pace, Mathf.Min(4f, Mathf.Max(Cfg.AutopilotSpeed.Value, 3f)));

            bool doorway = !stepsNear && MarkAhead(2.5f, CartRoute.Door);
            // On open ground the aim distance is 0.8 + 0.5 × pace, clamped between 0.8 and
            // max(Lookahead, 3). Pace 2 gives 1.8. _load was just set to 0, so its factor is 1
            // here.
            float aimDist = stepsNear ? StepsAimDistance : Mathf.Clamp(0.8f + 0.5f * pace, 0.8f, Mathf.Max(Lookahead, 3f)) * (1f + 0.6f * _load);
            if (doorway)
            {
                // At a doorway the aim distance is at most 1.4 but never below CrawlPace.
                aimDist = Mathf.Max(CrawlPace, Mathf.Min(aimDist, 1.4f));
                if (Time.time - _lastStraight > 2f)
                {
                    _lastStraight = Time.time;
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": doorway ahead - aiming straight at the middle of the opening, no sideways shift");
                }
            }

            Vector3 aim = AimPoint(aimDist);
            Vector3 dir = F(aim - Ref());
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : F(_cart.transform.forward);

            // More gas while climbing and falling behind the wanted speed.
            float speed = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z).magnitude;
            // _climbing still holds the previous step's value because it is updated further down.
            // The cart lags when the commanded speed is above 0.5 and the real speed is under 60%
            // of it.
            bool lagging = _climbing && _cmdSpeed > 0.5f && speed < _cmdSpeed * 0.6f;
            // The gas rises at 3 per second while lagging and falls at 1.5 per second otherwise.
            // It raises the pace by up to 15% with passengers and 35% without.
            _gas = Mathf.MoveTowards(_gas, lagging ? 1f : 0f, Time.fixedDeltaTime * (lagging ? 3f : 1.5f));
            if (_gas > 0.01f) pace *= 1f + (_riders > 0 ? 0.15f : 0.35f) * _gas;

            // At a doorway the sideways offset fades to zero at 3 m/s. Elsewhere the aim point
            // shifts sideways by CenterShift.
            if (doorway)
                _centerOff = Mathf.MoveTowards(_centerOff, 0f, 3f * Time.fixedDeltaTime);
            else
                aim += Vector3.Cross(Vector3.up, dir) * CenterShift(dir, left);

            // When WatchObstacles takes over, this step does no steering.
            if (WatchObstacles(dir)) return;
            // The cart counts as climbing near steps, or when the route rises more than 5 cm over
            // the next 1.2 m.
            _climbing = stepsNear || AimPoint(1.2f).y > AimPoint(0f).y + 0.05f;
            Steer(aim, pace);
            RideHeight();
            if (KeepOutOfPits(dir)) return;
            WatchProgress(dir);
            TripDiag();

            // The status line uses unscaled time, so it is written every 2 real seconds whatever
            // the time scale.
            if (Time.unscaledTime - _lastDiag > 2f)
            {
                _lastDiag = Time.unscaledTime;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + " " + JobName(_job) + ": " + left.ToString("0.0") + " m left, speed "
                    + new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z).magnitude.ToString("0.0") + " (wanted " + _cmdSpeed.ToString("0.0") + ") m/s, off route "
                    + _offPath.ToString("0.0") + " m, " + (_facingBack ? "backwards" : "forwards") + (_climbing ? ", climbing" : "")
                    + (_riders > 0 ? ", " + _riders + " passenger(s)" : "") + (Time.time < _slowUntil ? ", crawling past a creature" : ""));
            }
        }
    }
}
