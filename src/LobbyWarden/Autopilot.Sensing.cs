/*
 * Detects what stands in a cart's way by using physics overlap boxes and downward floor raycasts,
 * then turns those findings into driving-state changes. FixedOnRoute and FixedAt look for fixed
 * posts along a list of points. FindBlocker and Occupied look for occupied footprints on the
 * current route, and FloorY underlies the pit, edge and ledge checks. WatchObstacles runs while
 * driving: it throttles probes to ten a second and moves _st between Driving, Waiting and
 * Planning, handing nearby living blockers to LiveBlocker, PushAside and TryDetour. WatchProgress
 * is the stall watchdog that sets up BackingUp. Each replan first registers a blocked area with
 * CartNav.AddBlocked, then sets _st to Planning and stamps _lastPlan, which also throttles replans
 * to at most about one per second.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LobbyWarden;

internal static partial class Autopilot
{
    // ---------- sensing ----------

    /// <summary>A fixed post standing in the cart's body when it sits at <paramref name="floorPoint"/> facing <paramref name="dir"/>.</summary>
    private static Collider FixedAt(Vector3 floorPoint, Vector3 dir)
    {
        float height = Mathf.Max(0.8f, _height - 0.1f);
        // The box leaves out the lowest 0.45 m above the floor. Example: with _height 1.2, height
        // is 1.1 and half.y is 0.325, so the box is centred 0.775 up and spans 0.45 to 1.1; it is
        // 0.6 m deep along dir.
        var half = new Vector3(Mathf.Max(0.2f, _halfW - 0.03f), (height - 0.45f) * 0.5f, 0.3f);
        // Layer mask -1 tests every layer, and trigger colliders are skipped; hits land in the
        // shared _fixedHits buffer.
        int count = Physics.OverlapBoxNonAlloc(floorPoint + Vector3.up * (0.45f + half.y), half, _fixedHits, Quaternion.LookRotation(dir), -1, QueryTriggerInteraction.Ignore);
        Collider found = null;
        for (int i = 0; i < count; i++)
        {
            // Only the first post-like hit is kept, but the loop still runs to count so that every
            // used slot gets nulled.
            if (found == null && IsFixedPost(_fixedHits[i])) found = _fixedHits[i];
            // Nulling the slots keeps colliders from this query out of later reads of the shared
            // buffer.
            _fixedHits[i] = null;
        }
        return found;
    }

    /// <summary>Walks the route in half-metre steps (the goal's own surroundings left out) and reports the first fixed post on it.</summary>
    private static bool FixedOnRoute(IList<Vector3> pts, out Vector3 at, out Collider col)
    {
        at = Vector3.zero;
        col = null;
        // A route with fewer than two points has no segment to walk, so the method reports nothing
        // and leaves at at zero.
        if (pts == null || pts.Count < 2) return false;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            Vector3 from = pts[i];
            Vector3 to = pts[i + 1];
            Vector3 flat = F(to - from);
            float len = flat.magnitude;
            // Segments shorter than 0.05 m on the flat (for example stacked or vertical points)
            // are skipped; this also keeps the division on the next line away from zero.
            if (len < 0.05f) continue;
            Vector3 dir = flat / len;
            // Samples start at each segment's own start and stop before its end; for example, len
            // 1.3 gives samples at 0, 0.5 and 1.0.
            for (float s = 0f; s < len; s += 0.5f)
            {
                // The sample point keeps the segment's height change, while dir stays flattened so
                // the post box is never tilted.
                Vector3 p = from + (to - from) * (s / len);
                // Samples within 1.2 of _goal by Flat are passed over.
                if (Flat(p, _goal) < 1.2f) continue;
                Collider hit = FixedAt(p, dir);
                if (hit != null)
                {
                    at = p;
                    col = hit;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Logs up to eight colliders touching a stuck cart, for working out what it is caught on.</summary>
    private static void LogStuckSurroundings()
    {
        // Exceptions are swallowed, so this diagnostic never interrupts the stall handling that
        // calls it.
        try
        {
            Transform tr = _cart.transform;
            // The box reaches 0.3 beyond the cart's half width and half length on each side and
            // sits 0.2 above the cart's origin.
            var half = new Vector3(_halfW + 0.3f, _height * 0.5f + 0.15f, _halfL + 0.3f);
            int count = Physics.OverlapBoxNonAlloc(tr.position + Vector3.up * 0.2f, half, _fixedHits, tr.rotation, -1, QueryTriggerInteraction.Ignore);
            // The logged counter is kept apart from i because skipped colliders don't use up any
            // of the eight lines.
            for (int i = 0, logged = 0; i < count && logged < 8; i++)
            {
                Collider c = _fixedHits[i];
                // The cart's own child colliders and anything on its own rigidbody are left out.
                if (c == null || c.transform.IsChildOf(tr) || c.attachedRigidbody == _rb) continue;
                var obj = c.GetComponentInParent<PhysGrabObject>();
                Plugin.Log.LogInfo($"[AUTO] cart {_number} touches: {DescribeDetail(c, obj)}" + (c.attachedRigidbody == null ? ", fixed" : ", moving")
                    + ", centre " + c.bounds.center.ToString("0.0") + (IsFixedPost(c) ? ", post-like" : ""));
                logged++;
            }
            // Every filled slot is cleared, including those past the eighth logged collider.
            for (int i = 0; i < count; i++) _fixedHits[i] = null;
        }
        catch { }
    }

    /// <summary>
    /// Checks run in order: player, enemy, cart, then the root object's name. WatchObstacles
    /// matches the "another cart", "player" and "enemy" prefixes to pick the shorter replan delay.
    /// "(Clone)" is stripped from names.
    /// </summary>
    private static string Describe(Collider c)
    {
        var player = c.GetComponentInParent<PlayerAvatar>();
        if (player != null) return "player '" + Game.NameOf(player) + "'";
        var enemy = c.GetComponentInParent<EnemyParent>();
        if (enemy != null) return "enemy '" + enemy.name.Replace("(Clone)", "").Trim() + "'";
        if (c.GetComponentInParent<PhysGrabCart>() != null) return "another cart";
        return "object '" + c.transform.root.name.Replace("(Clone)", "").Trim() + "'";
    }

    private static int ObstacleLayers
    {
        get
        {
            // A negative _blockerMask means the mask has not been built yet; the first read builds
            // it and later reads reuse it.
            if (_blockerMask < 0) _blockerMask = LayerMask.GetMask("Player", "Enemy", "PhysGrabObject", "PhysGrabObjectCart");
            return _blockerMask;
        }
    }

    /// <summary>Is the cart's footprint at <paramref name="center"/> taken by a player, enemy, object or cart?</summary>
    private static bool Occupied(Vector3 center, Vector3 dir, out string desc)
    {
        desc = null;
        // The footprint is 0.05 wider and 0.2 longer per side than the cart, starting 0.3 up.
        // Example: with _height 1.0, half.y is 0.35 and the box spans 0.3 to 1.0 above the centre
        // point.
        var half = new Vector3(_halfW + 0.05f, Mathf.Max(0.1f, (_height - 0.3f) * 0.5f), _halfL + 0.2f);
        // A near-zero dir falls back to world forward, because LookRotation needs a non-zero
        // direction.
        int count = Physics.OverlapBoxNonAlloc(center + Vector3.up * (0.3f + half.y), half, _hits,
            Quaternion.LookRotation(dir.sqrMagnitude < 0.0001f ? Vector3.forward : dir), ObstacleLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider c = _hits[i];
            // The first collider that IgnoreCollider doesn't drop decides the answer;
            // _blockerLiving and _blockerCol are set for WatchObstacles and LiveBlocker to read.
            if (c == null || IgnoreCollider(c)) continue;
            desc = Describe(c);
            _blockerLiving = IsLiving(c);
            _blockerCol = c;
            return true;
        }
        return false;
    }

    /// <summary>The first taken spot along the route, looked for every metre up to 6 m ahead.</summary>
    private static bool FindBlocker(out string desc, out Vector3 pos, out float along)
    {
        desc = null;
        pos = Vector3.zero;
        along = 0f;
        // Samples fall at 0.5, 1.5, 2.5 and so on up to reach. With less than 0.5 m left to go,
        // nothing is sampled and no blocker is found.
        float reach = Mathf.Min(6f, LeftToGo());
        for (float s = 0.5f; s <= reach; s++)
        {
            Vector3 p = AimPoint(s);
            // The footprint faces along the route toward a point half a metre further on, or along
            // the cart's forward when the two points coincide on the flat.
            Vector3 dir = F(AimPoint(s + 0.5f) - p);
            if (dir.sqrMagnitude < 0.0001f) dir = F(_cart.transform.forward);
            if (Occupied(p, dir.normalized, out desc))
            {
                pos = p;
                along = s;
                return true;
            }
        }
        return false;
    }

    private static float FloorY(Vector3 p)
    {
        // The ray starts 0.6 above p and runs 6 m down on the Default layer only, so it finds
        // floor down to 5.4 below p. A miss returns NaN, which callers read as no floor.
        if (Physics.Raycast(p + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 6f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return float.NaN;
    }

    /// <summary>Floor under the centre and all four corners, none of it more than <paramref name="maxDrop"/> below <paramref name="here"/>.</summary>
    private static bool GroundUnder(Vector3 centre, float here, float maxDrop)
    {
        // Corners are laid out from the cart's own heading, not from the route.
        Vector3 fwd = F(_cart.transform.forward);
        if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
        fwd.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        float along = _halfL * 0.8f;
        float across = _halfW * 0.8f;
        for (int i = 0; i < 5; i++)
        {
            // i 0 is the centre, 1 and 2 are front right and front left, and 3 and 4 are rear
            // right and rear left, each at 80% of the half extents.
            Vector3 p = i == 0 ? centre : centre + fwd * (i < 3 ? along : -along) + right * (i % 2 == 1 ? across : -across);
            float y = FloorY(p);
            // A single missing floor or a single drop beyond maxDrop fails the whole check; floor
            // higher than here always passes.
            if (float.IsNaN(y) || here - y > maxDrop) return false;
        }
        return true;
    }

    /// <summary>How far the route itself goes down over the next <paramref name="dist"/> metres.</summary>
    private static float RouteDrop(float dist)
    {
        // A rising route counts as no drop, and any exception from AimPoint is treated as 0.
        try { return Mathf.Max(0f, AimPoint(0f).y - AimPoint(dist).y); }
        catch { return 0f; }
    }

    /// <summary>Brakes in front of a pit and replans; steers away from an open edge on one side.</summary>
    private static bool KeepOutOfPits(Vector3 dir)
    {
        try
        {
            Vector3 pos = _cart.transform.position;
            float here = FloorY(pos);
            // Without floor under the cart there is no height to compare against, so no check is
            // made.
            if (float.IsNaN(here)) return false;
            float reach = _halfL + 0.45f;
            // Pit and edge checks are switched off while _climbing is set or while StepsNearby
            // reports steps, so stairs aren't taken for pits.
            if (_climbing || StepsNearby(reach + 1f)) return false;
            // The allowed drop grows with the route's own descent. Example: a route that goes 1 m
            // down gives 1.2 + 1.3 = 2.5; a flat route gives 1.2.
            float maxDrop = 1.2f + RouteDrop(reach + 0.5f) * 1.3f;
            Vector3 ahead = pos + dir * reach;
            float floorAhead = FloorY(ahead);
            bool pit = float.IsNaN(floorAhead) || here - floorAhead > maxDrop;
            if (pit)
            {
                // Further floor samples past the probe point: if any of them finds floor within
                // maxDrop, a narrow gap or a missed ray is not treated as a pit.
                for (float o = 0.2f; o <= 0.8f; o += 0.2f)
                {
                    float y = FloorY(ahead + dir * o);
                    if (!float.IsNaN(y) && here - y <= maxDrop)
                    {
                        pit = false;
                        break;
                    }
                }
            }
            if (pit)
            {
                Vector3 v = _rb.linearVelocity;
                // Horizontal speed is bled off at 25 m/s² per fixed step while vertical speed is
                // kept; for example, a 0.02 s step removes up to 0.5 m/s.
                Vector3 flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, 25f * Time.fixedDeltaTime);
                _rb.linearVelocity = new Vector3(flat.x, v.y, flat.z);
                _cmdSpeed = 0f;
                // This message is logged at most once every 2 s.
                if (Time.time - _edgeLog > 2f)
                {
                    _edgeLog = Time.time;
                    Plugin.Log.LogInfo($"[AUTO] cart {_number}: a pit ahead at {ahead.ToString("0.0")} (" + (float.IsNaN(floorAhead) ? "no floor" : (here - floorAhead).ToString("0.0") + " m down") + ") - not driving in, planning another way");
                }
                // The area is marked and a replan started at most once per second; between replans
                // the method still returns true and keeps braking.
                if (Time.time - _lastPlan > 1f)
                {
                    CartNav.AddBlocked(ahead, _halfW + 0.5f, BlockedAreaLife);
                    _lastPlan = Time.time;
                    _st = St.Planning;
                    _planStart = Time.time;
                }
                return true;
            }
            // With dir pointing along +z, this gives +x, the cart's right-hand side.
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            float side = Mathf.Max(_halfW, 0.4f) + 0.3f;
            float leftY = FloorY(pos - right * side);
            float rightY = FloorY(pos + right * side);
            bool leftOpen = float.IsNaN(leftY) || here - leftY > maxDrop;
            bool rightOpen = float.IsNaN(rightY) || here - rightY > maxDrop;
            // Steering happens only when exactly one side is open; with both sides open or both
            // closed, nothing changes.
            if (leftOpen != rightOpen)
            {
                Vector3 away = leftOpen ? right : -right;
                Vector3 v = _rb.linearVelocity;
                // Sideways speed away from the edge is at least 0.5 m/s and keeps any larger speed
                // already heading that way. Forward speed along dir is kept, and any other
                // horizontal part is dropped.
                Vector3 sideways = away * Mathf.Max(0.5f, Vector3.Dot(v, away));
                Vector3 forward = dir * Vector3.Dot(new Vector3(v.x, 0f, v.z), dir);
                _rb.linearVelocity = new Vector3(forward.x + sideways.x, v.y, forward.z + sideways.z);
                if (Time.time - _edgeLog > 2f)
                {
                    _edgeLog = Time.time;
                    Plugin.Log.LogInfo($"[AUTO] cart {_number}: an open edge on the " + (leftOpen ? "left" : "right") + " - keeping away from it");
                }
            }
        }
        catch { }
        // An edge correction still returns false, so driving goes on.
        return false;
    }

    /// <summary>A drop just ahead that the route itself doesn't go down.</summary>
    private static bool LedgeAhead(Vector3 dir)
    {
        try
        {
            // As in KeepOutOfPits, stairs and climbing turn the ledge check off.
            if (_climbing || StepsNearby(_halfL + 1.5f)) return false;
            Vector3 pos = _cart.transform.position;
            float here = FloorY(pos);
            if (float.IsNaN(here)) return false;
            float reach = _halfL + 1f;
            float maxDrop = 1.2f + RouteDrop(reach + 0.5f) * 1.3f;
            // When the route runs on past reach + 1 and its point at reach + 0.5 is within maxDrop
            // of the cart's floor in either direction, the route is trusted and no ledge is
            // reported.
            if (LeftToGo() > reach + 1f && Mathf.Abs(AimPoint(reach + 0.5f).y - here) <= maxDrop) return false;
            float ahead = FloorY(pos + dir * reach);
            // Floor found ahead within maxDrop means no ledge.
            if (!float.IsNaN(ahead) && here - ahead <= maxDrop) return false;
            for (float o = 0.2f; o <= 0.8f; o += 0.2f)
            {
                float y = FloorY(pos + dir * (reach + o));
                if (!float.IsNaN(y) && here - y <= maxDrop) return false;
            }
            // True only when the main probe and every further sample missed floor or found it too
            // far down.
            return true;
        }
        catch { return false; }
    }

    /// <summary>Per frame while driving: looks ahead ten times a second and decides to wait, crawl, break a hinge or replan.
    /// True while the cart is held.</summary>
    private static bool WatchObstacles(Vector3 dir)
    {
        // Hinge breaking runs on every call, outside the 0.1 s probe throttle.
        BreakHingeAhead(dir);
        if (Time.time >= _nextProbe)
        {
            _nextProbe = Time.time + 0.1f;
            bool blocked = FindBlocker(out string desc, out Vector3 pos, out float along);
            // A ledge is looked for only when nothing occupies the route. It is then passed on as
            // a pseudo-blocker named "a drop", 1 m along.
            if (!blocked && !_climbing && LedgeAhead(dir))
            {
                blocked = true;
                desc = "a drop";
                pos = _cart.transform.position + dir * (_halfL + 1f);
                along = 1f;
            }
            if (blocked && desc == "a drop")
            {
                // A drop more than 2 away from the last one counts as a new spot and resets the
                // try counter.
                if (Flat(pos, _dropSpot) > 2f)
                {
                    _dropSpot = pos;
                    _dropTries = 0;
                }
                _dropTries++;
                // The first three sightings at one spot mark the area and replan (at most once per
                // second) and hold the cart. The fourth logs and drives down, and later sightings
                // drive down without logging.
                if (_dropTries <= 3)
                {
                    if (Time.time - _lastPlan > 1f)
                    {
                        CartNav.AddBlocked(pos, _halfW + 0.5f, BlockedAreaLife);
                        _lastPlan = Time.time;
                        _st = St.Planning;
                        _planStart = Time.time;
                        Plugin.Log.LogInfo($"[AUTO] cart {_number}: a ledge ahead at {pos.ToString("0.0")} - planning another way ({_dropTries}/3)");
                    }
                    return true;
                }
                if (_dropTries == 4)
                    Plugin.Log.LogInfo($"[AUTO] cart {_number}: a ledge ahead at {pos.ToString("0.0")} and no way round it - driving down it");
                blocked = false;
            }
            // Non-living blockers never lead to waiting: they are handled here and then cleared.
            if (blocked && !_blockerLiving && desc != "a drop")
            {
                if (along <= 3.5f)
                {
                    PhysGrabObject obj = _blockerCol != null ? _blockerCol.GetComponentInParent<PhysGrabObject>() : null;
                    int id = obj != null ? obj.GetInstanceID() : 0;
                    // HashSet.Add returning false means this object was already handled, so each
                    // object is dealt with only once. Colliders without a PhysGrabObject give id 0
                    // and are skipped.
                    if (id != 0 && _ignoredObj.Add(id))
                    {
                        Plugin.Log.LogInfo($"[AUTO] cart {_number}: {desc} in the way at {pos.ToString("0.0")} - {DescribeDetail(_blockerCol, obj)}");
                        PhysGrabHinge hinge = obj.GetComponentInChildren<PhysGrabHinge>();
                        if (hinge == null) hinge = obj.GetComponentInParent<PhysGrabHinge>();
                        // The hinge is broken only while its broken and dead flags, read through
                        // Game.Get, are both false.
                        if (hinge != null && !Game.Get<bool>(hinge, "broken", false) && !Game.Get<bool>(hinge, "dead", false))
                        {
                            Plugin.Log.LogInfo($"[AUTO] cart {_number}: it has a hinge ('{hinge.name}'), breaking it");
                            try { hinge.DestroyHinge(); } catch { }
                        }
                        else if (Time.time - _lastPlan > 1f)
                        {
                            CartNav.AddBlocked(pos, _halfW + 0.4f, BlockedAreaLife);
                            _lastPlan = Time.time;
                            _st = St.Planning;
                            _planStart = Time.time;
                            return true;
                        }
                    }
                }
                // Whatever happened above, the non-living blocker no longer holds the cart back.
                blocked = false;
            }
            // A living blocker met while not already waiting is handed to the crawl logic and does
            // not start a wait.
            if (blocked && desc != "a drop" && _blockerLiving && _st != St.Waiting)
            {
                LiveBlocker(desc, pos, along);
                blocked = false;
            }
            else if (!blocked || desc == "a drop" || !_blockerLiving)
            {
                // Nothing living ahead, so the crawl timer is reset and the replan patience in
                // LiveBlocker starts over next time.
                _crawlSince = 0f;
            }
            // Living blockers only reach this point while already waiting, because the crawl
            // branch above clears them otherwise. Any blocked probe restarts the clear timer.
            if (blocked && (along <= 3.5f || _st == St.Waiting))
            {
                // _blockedSince is stamped only on entering Waiting, so the replan delay counts
                // from the start of the whole wait.
                if (_st != St.Waiting)
                {
                    _st = St.Waiting;
                    _blockedSince = Time.time;
                }
                _clearSince = 0f;
                _blockerPos = pos;
                _blockerDesc = desc;
                // A blocker within 1.5 of _goal keeps the cart waiting without ever replanning,
                // because the replan check below needs _blockerAtGoal to be false.
                _blockerAtGoal = Flat(pos, _goal) < 1.5f;
                // The chat message and log line repeat at most every 6 s while waiting.
                if (Time.time - _lastYieldMsg > 6f)
                {
                    _lastYieldMsg = Time.time;
                    Tell(_blockerAtGoal ? "target spot is taken, waiting" : desc == "a drop" ? "ledge ahead, holding back" : "giving way to " + desc, false);
                    Plugin.Log.LogInfo($"[AUTO] cart {_number} yielding: {desc} at {pos.ToString("0.0")}");
                }
            }
            else if (_st == St.Waiting)
            {
                // The clear timer starts at the first clear probe; any blocked probe before
                // ClearBeforeResume has passed resets it to zero.
                if (_clearSince <= 0f) _clearSince = Time.time;
                if (Time.time - _clearSince >= ClearBeforeResume)
                {
                    _st = St.Driving;
                    _blockedSince = 0f;
                    Plugin.Log.LogInfo($"[AUTO] cart {_number} path clear, resuming");
                }
            }
        }
        // Only the Waiting state holds the cart; every other state returns false, so the caller
        // drives on.
        if (_st != St.Waiting) return false;
        Brake();
        // Carts, players and enemies may move off, but a replan round them comes sooner than round a solid block.
        float replanAfter = _blockerDesc != null && (_blockerDesc.StartsWith("another cart") || _blockerDesc.StartsWith("player") || _blockerDesc.StartsWith("enemy"))
            ? QuickReplan : BlockedReplan;
        // _blockedSince is re-stamped at the replan, so a cart that is still blocked waits another
        // full interval before the next replan.
        if (!_blockerAtGoal && Time.time - _blockedSince > replanAfter && Time.time - _lastPlan > replanAfter)
        {
            Plugin.Log.LogInfo($"[AUTO] cart {_number}: blocked for {(Time.time - _blockedSince).ToString("0")} s, planning around it");
            CartNav.AddBlocked(_blockerPos, _halfW + 0.5f, BlockedAreaLife);
            _lastPlan = Time.time;
            _st = St.Planning;
            _planStart = Time.time;
            _blockedSince = Time.time;
        }
        return true;
    }

    /// <summary>Nudges a loose cart in the way sideways, towards whichever side has more room. Carts that are driven or
    /// held by a player are left alone.</summary>
    private static void PushAside(PhysGrabCart other, float along)
    {
        try
        {
            // Only carts within 3 m along the route are pushed.
            if (along > 3f || other == null) return;
            var body = other.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic) return;
            var otherCart = other.GetComponent<PhysGrabCart>();
            // Carts that AutopilotFleet reports as driven are left alone.
            if (otherCart != null && AutopilotFleet.Driven(otherCart, out _)) return;
            var grab = other.GetComponent<PhysGrabObject>();
            // A cart that any player is grabbing is left alone.
            if (grab != null && grab.playerGrabbing != null && grab.playerGrabbing.Count > 0) return;
            // The push frame is built from the direction toward an aim point 0.3 to 1.5 m ahead,
            // falling back to the cart's forward when that point is too close.
            Vector3 fwd = F(AimPoint(Mathf.Min(1.5f, Mathf.Max(0.3f, LeftToGo()))) - _cart.transform.position);
            if (fwd.sqrMagnitude < 0.01f) fwd = F(_cart.transform.forward);
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 mid = other.transform.position + Vector3.up * 0.4f;
            float leftRoom = SideGap(mid, -right, 3f);
            float rightRoom = SideGap(mid, right, 3f);
            // The push goes toward the side with more room, and ties go right.
            Vector3 side = rightRoom >= leftRoom ? right : -right;
            // The target is 1.8 m/s sideways plus 0.6 m/s forward. Each call moves x and z by at
            // most 1.2 m/s toward it, so a resting cart needs two calls to reach full speed.
            Vector3 want = side * 1.8f + fwd * 0.6f;
            Vector3 v = body.linearVelocity;
            body.linearVelocity = new Vector3(Mathf.MoveTowards(v.x, want.x, 1.2f), v.y, Mathf.MoveTowards(v.z, want.z, 1.2f));
            // The push message is logged at most once every 3 s.
            if (Time.time - _pushLog > 3f)
            {
                _pushLog = Time.time;
                Plugin.Log.LogInfo($"[AUTO] cart {_number}: pushing the other cart slowly to the " + (side == right ? "right" : "left") + $" (room {Mathf.Max(leftRoom, rightRoom).ToString("0.0")} m)");
            }
        }
        catch { }
    }

    /// <summary>Something that may move off is ahead: crawl with the room left, try a swerve, hop over or push a cart,
    /// and replan round it once the crawl has gone on too long.</summary>
    private static void LiveBlocker(string desc, Vector3 pos, float along)
    {
        // Blockers more than 4.5 m along are ignored here.
        if (along > 4.5f) return;
        PhysGrabCart otherCart = _blockerCol != null ? _blockerCol.GetComponentInParent<PhysGrabCart>() : null;
        // The cart's own colliders are never treated as another cart.
        if (otherCart != null && otherCart == _cart) otherCart = null;
        float room = Mathf.Max(0f, along - 0.5f);
        // Crawl speed grows with the room left. Example: along 2.5 gives room 2 and speed 1.0;
        // along 0.5 or less gives 0.4; along 4.5 would give 1.6, clamped to 1.2. Each probe
        // extends the slow window by 0.5 s.
        _slowSpeed = Mathf.Clamp(0.4f + 0.3f * room, 0.4f, 1.2f);
        _slowUntil = Time.time + 0.5f;
        // The crawl timer starts at the first sighting and keeps running across probes until
        // WatchObstacles clears it.
        if (_crawlSince <= 0f)
        {
            _crawlSince = Time.time;
            _crawlDesc = desc;
        }
        // Swerves are tried at most once per StepsAimDistance seconds.
        if (Time.time - _lastDetour > StepsAimDistance)
        {
            _lastDetour = Time.time;
            TryDetour(desc, pos, along);
        }
        if (otherCart != null)
        {
            // Hopping is allowed once the crawl has lasted over 0.8 s with the cart within 3 m; a
            // successful hop skips pushing and the replan check.
            if (FlyOverCarts && along <= 3f && Time.time - _crawlSince > 0.8f && HopOverCart(otherCart, along)) return;
            // With flying off, pushing starts at once; with flying on, it starts only after 4 s of
            // crawling.
            if (!FlyOverCarts || Time.time - _crawlSince > 4f) PushAside(otherCart, along);
        }
        // Carts get three times the QuickReplan patience, which leaves time to hop or push them
        // first.
        float patience = otherCart != null ? QuickReplan * 3f : QuickReplan;
        if (Time.time - _crawlSince > patience && Time.time - _lastPlan > QuickReplan && !BlockerAtGoalNow(pos))
        {
            Plugin.Log.LogInfo($"[AUTO] cart {_number}: {desc} still in the way after {(Time.time - _crawlSince).ToString("0.0")} s of crawling, planning the route round it");
            // This marked area uses a short life of 4 rather than BlockedAreaLife.
            CartNav.AddBlocked(pos, _halfW + 0.5f, 4f);
            _lastPlan = Time.time;
            _crawlSince = 0f;
            _st = St.Planning;
            _planStart = Time.time;
        }
    }

    private static bool BlockerAtGoalNow(Vector3 pos) => Flat(pos, _goal) < 1.5f;

    /// <summary>Swerves the route round the obstacle and rejoins it a little past it.</summary>
    private static void TryDetour(string desc, Vector3 pos, float along)
    {
        try
        {
            // A detour needs at least one route segment.
            if (_path == null || _path.Count < 2) return;
            // The swerve starts half a metre before the blocker and is aimed along the route's
            // heading there.
            Vector3 start = AimPoint(Mathf.Max(0f, along - 0.5f));
            Vector3 heading = F(AimPoint(along + 0.5f) - start);
            // The swerve keeps 0.55 beyond the cart's half width clear of the blocker.
            float clearance = _halfW + 0.55f;
            // The route is rejoined 2.8 m past the blocker's distance along it.
            float rejoin = along + 2.8f;
            List<Vector3> swerve = CartNav.Detour(Ref(), pos, heading, AimPoint(rejoin), clearance, out string how);
            if (swerve == null)
            {
                if (Time.time - _creatureLog > 3f)
                {
                    _creatureLog = Time.time;
                    Plugin.Log.LogInfo($"[AUTO] cart {_number}: {desc} ahead at {along.ToString("0.0")} m, no room to swerve - crawling past");
                }
                return;
            }
            var path = new List<Vector3>(swerve);
            // The swerve is joined to the original route points that lie beyond the rejoin
            // distance.
            path.AddRange(PathBeyond(rejoin));
            if (path.Count < 2) return;
            _path = path;
            // Segment progress restarts because the new path begins at the swerve.
            _seg = 0;
            _segT = 0f;
            _detours++;
            // The HUD total only grows, so the longer route never makes the progress readout jump
            // backwards.
            _hudTotal = Mathf.Max(_hudTotal, LeftToGo());
            Plugin.Log.LogInfo($"[AUTO] cart {_number}: {desc} ahead at {along.ToString("0.0")} m - swerving round it ({how}), crawling past");
        }
        catch (Exception e)
        {
            // An exception is logged as a warning, and a route that was not yet replaced stays as
            // it was.
            Plugin.Log.LogWarning("[AUTO] swerve: " + e.Message);
        }
    }

    /// <summary>The route's points lying more than <paramref name="dist"/> metres ahead of the cart's place on it.</summary>
    private static List<Vector3> PathBeyond(float dist)
    {
        var beyond = new List<Vector3>();
        // seg is clamped so that seg + 1 is a valid index; _path must hold at least two points.
        int seg = Mathf.Min(_seg, _path.Count - 2);
        // Distances are measured from the cart's current place on its segment.
        Vector3 prev = Vector3.Lerp(_path[seg], _path[seg + 1], _segT);
        float travelled = 0f;
        for (int i = seg + 1; i < _path.Count; i++)
        {
            travelled += F(_path[i] - prev).magnitude;
            prev = _path[i];
            // Example: with the cart at a segment start, points 1 m apart and dist 2.8, the points
            // 3 m and more ahead are kept.
            if (travelled > dist) beyond.Add(_path[i]);
        }
        return beyond;
    }

    /// <summary>Stall watchdog: a cart that hasn't moved lifts over a stair step, backs straight out of a doorway,
    /// or backs out the freest way and plans round the spot; too many stalls give up.</summary>
    private static void WatchProgress(Vector3 dir)
    {
        // While the commanded speed is under 0.4, the reference keeps moving with the cart, so
        // braking or waiting never counts as a stall.
        if (_cmdSpeed < 0.4f)
        {
            _stuckRef = _cart.transform.position;
            _stuckRefTime = Time.time;
            return;
        }
        float timeout = Mathf.Max(1.5f, Cfg.AutopilotStuckTimeout.Value);
        // After 1.5 s with under 0.15 of movement while TouchingFixed reports contact, the timeout
        // is cut to 1.5 s.
        if (timeout > 1.5f && Time.time - _stuckRefTime >= 1.5f && Flat(_cart.transform.position, _stuckRef) < 0.15f && TouchingFixed())
            timeout = 1.5f;
        if (Time.time - _stuckRefTime < timeout) return;
        float moved = Flat(_cart.transform.position, _stuckRef);
        Vector3 here = _cart.transform.position;
        _stuckRef = here;
        _stuckRefTime = Time.time;
        // The reference is reset before this check, so each window is judged on its own; more than
        // 0.4 of movement is progress.
        if (moved > 0.4f) return;
        _reverses++;
        _trailBack = false;
        Plugin.Log.LogInfo($"[AUTO] cart {_number} stuck (moved {moved.ToString("0.00")} m in {timeout.ToString("0.0")} s), backing out");
        LogStuckSurroundings();
        if (_climbing || StepsNearby(2f))
        {
            // A stall more than 1.2 from the last stair stall starts a new count at 1; otherwise
            // the count goes up.
            _stairTries = Flat(here, _stairSpot) > 1.2f ? 1 : _stairTries + 1;
            _stairSpot = here;
            // The first stair stall lifts the cart instead of backing up, and it is taken off
            // _reverses so it doesn't count toward giving up.
            if (_stairTries <= 1)
            {
                _reverses = Mathf.Max(0, _reverses - 1);
                _stepUp = 0.6f;
                // On the first try this gives a step cap of 0.25.
                _stepCap = 0.15f + 0.1f * _stairTries;
                _stall = 0f;
                Plugin.Log.LogInfo($"[AUTO] cart {_number}: hangs on the stairs - lifting over the step and driving on, no backing down ({_stairTries}/1)");
                return;
            }
            // A second stall at the same stair spot is taken as a corner: the area ahead is marked
            // and the cart backs straight out for 1 s.
            if (_stairTries == 2)
            {
                Vector3 corner = here + dir * (_halfL + 0.3f);
                CartNav.AddBlocked(corner, _halfW + 0.4f, BlockedAreaLife * 0.4f);
                _reverseStraight = true;
                Vector3 back = -dir;
                back.y = 0f;
                _reverseDir = back.sqrMagnitude > 0.001f ? back.normalized : -F(_cart.transform.forward);
                _reverseUntil = Time.time + 1f;
                _st = St.BackingUp;
                Plugin.Log.LogInfo($"[AUTO] cart {_number}: stuck again at the same spot on the stairs (a corner, not a step) - marked {corner.ToString("0.0")}, backing up 1 s and planning round it");
                return;
            }
            // Third and fourth tries hop the stairs when HopStairs succeeds; otherwise handling
            // falls through to the general escape.
            if (_stairTries <= 4 && HopStairs())
            {
                _reverses = Mathf.Max(0, _reverses - 1);
                return;
            }
        }
        // More than five counted stalls end the drive.
        if (_reverses > 5)
        {
            Tell("wedged in, giving up", true);
            Finish("stuck too many times", 2);
            return;
        }
        Vector3 front = here + dir * (_halfL + 0.5f);
        bool narrow = false;
        try
        {
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            Vector3 mid = front + Vector3.up * 0.4f;
            // The passage counts as narrow when the free room on both sides together is under the
            // cart's width plus 1.6 (for example under 2.6 for a _halfW of 0.5), or when a hinge
            // lies within 1.5 of the front.
            narrow = SideGap(mid, -right, 3f) + SideGap(mid, right, 3f) < _halfW * 2f + 1.6f || HingeAt(front, 1.5f) != null;
        }
        catch { }
        if (narrow)
        {
            // Door tries count per spot, and a stall more than 1.5 away starts again at 1.
            _doorTries = Flat(here, _doorSpot) > 1.5f ? 1 : _doorTries + 1;
            _doorSpot = here;
        }
        _trailBack = false;
        // Door stalls up to DoorRetries back straight out and keep the same route, without adding
        // to _reverses.
        if (narrow && _doorTries <= DoorRetries)
        {
            Plugin.Log.LogInfo($"[AUTO] cart {_number}: caught in a narrow passage (door) - backing straight out and trying the same way again ({_doorTries}/3)");
            _reverses = Mathf.Max(0, _reverses - 1);
            _reverseStraight = true;
            Vector3 back = -dir;
            back.y = 0f;
            _reverseDir = back.sqrMagnitude > 0.001f ? back.normalized : -F(_cart.transform.forward);
            _reverseUntil = Time.time + 1f;
            if (TrailBack(out Vector3 trailDir, out float trailLen))
            {
                _reverseDir = trailDir;
                // Backing along the trail lasts trailLen / 1.5 s, clamped to 1 to 2.6 s; for
                // example a 3 m trail gives 2 s.
                _reverseUntil = Time.time + Mathf.Clamp(trailLen / 1.5f, 1f, 2.6f);
                _trailBack = true;
            }
            _st = St.BackingUp;
            return;
        }
        _reverseStraight = false;
        // In the general case the spot ahead is marked for 40% of the usual life, so the next plan
        // avoids it.
        CartNav.AddBlocked(front, _halfW + 0.4f, BlockedAreaLife * 0.4f);
        Vector3 rear = -F(_cart.transform.forward);
        // With _facingBack set, the cart's forward is the way out.
        if (_facingBack) rear = -rear;
        _reverseDir = BestEscape(rear, out float room);
        // The reverse time follows the room found. Example: room 1.6 gives 2.4 / 1.5 = 1.6 s.
        _reverseUntil = Time.time + Mathf.Clamp((room + 0.8f) / 1.5f, 1f, 2.6f);
        // When BestEscape leaves _escapeFound false, the cart backs along its own recorded track
        // instead, if one exists.
        if (!_escapeFound && TrailBack(out Vector3 trackDir, out float trackLen))
        {
            _reverseDir = trackDir;
            _reverseUntil = Time.time + Mathf.Clamp(trackLen / 1.5f, 1f, 2.6f);
            _trailBack = true;
            _reverseStraight = true;
            Plugin.Log.LogInfo($"[AUTO] cart {_number}: no free way out all round - backing {trackLen.ToString("0.0")} m along its own track, then trying again");
        }
        _st = St.BackingUp;
    }
}
