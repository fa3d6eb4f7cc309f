/*
 * Keeps the cart moving when driving fails: it can lift the cart, carry it across to free ground
 * beside the followed player and set it down. It also sorts colliders for the route finder and
 * marks fixed hazards as no-go areas. StartAir picks a landing through FindLanding, which tests
 * spots with GroundAt, FootFree and HoverClear; it then fills the shared _air* fields and switches
 * the state to St.Flying. DriveAir then reads those fields on each fixed step and moves through
 * the phases until Finish or EndHop. The physics probes share the static hit buffers _groundHits,
 * _hits and _extHits, so a result must be read before the next probe that uses the same buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LobbyWarden;

internal static partial class Autopilot
{
    /// <summary>
    /// Casts a ray down from height `from` at p's x and z, up to `reach` metres long. It returns
    /// the height of the nearest hit that a cart could stand on, or NaN if there is none. For
    /// example, from = y + 0.4 with reach 4 finds ground down to 3.6 m below y.
    /// </summary>
    private static float GroundAt(Vector3 p, float from, float reach)
    {
        int count = Physics.RaycastNonAlloc(new Vector3(p.x, from, p.z), Vector3.down, _groundHits, reach, ~0, QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        float y = float.NaN;
        for (int i = 0; i < count; i++)
        {
            var hit = _groundHits[i];
            // RaycastNonAlloc does not sort its hits, so the loop keeps the smallest distance it
            // has seen.
            if (hit.collider == null || hit.distance >= best) continue;
            if (hit.collider.transform.IsChildOf(_cart.transform)) continue;
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
            if (hit.collider.GetComponentInParent<EnemyParent>() != null) continue;
            // A normal with y below 0.5 is a slope steeper than 60 degrees.
            if (hit.normal.y < 0.5f) continue;               // too steep to stand on
            best = hit.distance;
            y = hit.point.y;
        }
        return y;
    }

    /// <summary>
    /// Returns true when a box the size of the cart, turned to `yaw`, overlaps nothing solid.
    /// Colliders of the cart itself and of players are ignored, so a spot next to the player still
    /// counts as free.
    /// </summary>
    private static bool FootFree(Vector3 centre, float yaw)
    {
        // Width and length get a 0.1 margin on each side; the height gets no margin.
        var half = new Vector3(_halfW + 0.1f, _height * 0.5f, _halfL + 0.1f);
        int count = Physics.OverlapBoxNonAlloc(centre, half, _hits, Quaternion.Euler(0f, yaw, 0f), ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var c = _hits[i];
            if (c == null || c.isTrigger || c.transform.IsChildOf(_cart.transform)) continue;
            if (c.GetComponentInParent<PlayerAvatar>() != null) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Looks at the floor a short way beyond the cart's front, in the flat direction of the aim
    /// point 0.8 ahead. It reports a step as a ledge when its rise is between 0.04 and 0.6. For
    /// example, cart underside at 1.0 and floor ahead at 1.3 gives rise 0.3, which is true.
    /// </summary>
    private static bool LedgeAhead(out float rise)
    {
        rise = 0f;
        var dir = F(AimPoint(0.8f) - _cart.transform.position);
        // An aim point straight above, straight below or on the cart leaves no flat direction to
        // probe.
        if (dir.sqrMagnitude < 0.01f) return false;
        dir.Normalize();
        float floor = FloorUnder(_cart.transform.position + dir * (_halfL + 0.35f));
        if (float.IsNaN(floor)) return false;
        // position.y + _bottom is the world height of the cart's underside; the same sum is used
        // throughout this class.
        rise = floor - (_cart.transform.position.y + _bottom);
        return rise > 0.04f && rise < 0.6f;
    }

    /// <summary>
    /// Signed height of the ground under the followed player minus the cart's underside; it is
    /// positive when the player stands higher. A missing reference, missing ground or an exception
    /// all give 0.
    /// </summary>
    private static float PlayerLevelGap()
    {
        try
        {
            if (_follow == null || _cart == null) return 0f;
            var at = _follow.position;
            float ground = GroundAt(at, at.y + 0.4f, 4f);
            if (float.IsNaN(ground)) return 0f;
            return ground - (_cart.transform.position.y + _bottom);
        }
        catch { return 0f; }
    }

    /// <summary>
    /// Flight counts only when the levels differ by more than 0.6 m, either upward or downward.
    /// </summary>
    private static bool FlightWorthIt() => Mathf.Abs(PlayerLevelGap()) > 0.6f;

    /// <summary>
    /// Unlike PlayerLevelGap, this only counts a player more than 0.6 m above the cart, and only
    /// within _arrive + 6 m horizontally.
    /// </summary>
    private static bool PlayerOnOtherLevel()
    {
        try
        {
            if (_follow == null) return false;
            var at = _follow.position;
            float ground = GroundAt(at, at.y + 0.4f, 4f);
            if (float.IsNaN(ground)) return false;
            return ground - (_cart.transform.position.y + _bottom) > 0.6f && Flat(at, _cart.transform.position) < _arrive + 6f;
        }
        catch { return false; }
    }

    // finds a height at which the cart can rise straight up, cross over to the landing spot and
    // come straight down onto it without touching anything
    private static bool HoverClear(Vector3 land, out float hover)
    {
        // Tries heights from 0.8 m above the higher of the two ends upward in steps of
        // StepsAimDistance, up to 4.2 m extra. Each height needs three clear box casts on the
        // Default layer: up from the cart, across at that height, then down onto the landing. For
        // example, cart at y 0 and landing at y 1.5 gives a first height of 2.3.
        var from = _cart.transform.position;
        int mask = LayerMask.GetMask("Default");
        var rot = Quaternion.Euler(0f, _cart.transform.eulerAngles.y, 0f);
        // The box is square in plan, using the larger half extent, so it stays clear whatever yaw
        // the cart turns to on the way.
        float half = Mathf.Max(_halfW, _halfL);
        var box = new Vector3(half, _height * 0.5f, half);
        // Moves the cast from the cart's pivot to the middle of its body.
        float lift = _bottom + _height * 0.5f;
        hover = 0f;
        for (float extra = 0f; extra <= 4.2f; extra += StepsAimDistance)
        {
            float h = Mathf.Max(from.y, land.y) + 0.8f + extra;
            // If the straight climb is blocked, a higher hover only sweeps through the same
            // obstacle, so the loop stops instead of continuing.
            if (h - from.y > 0.05f && Physics.BoxCast(from + Vector3.up * lift, box, Vector3.up, rot, h - from.y, mask, QueryTriggerInteraction.Ignore)) break;
            var across = F(land - from);
            float dist = across.magnitude;
            // A blocked crossing or descent may clear at a greater height, so the loop goes on to
            // the next step.
            if (dist > 0.05f && Physics.BoxCast(new Vector3(from.x, h + lift, from.z), box, across / dist, rot, dist, mask, QueryTriggerInteraction.Ignore)) continue;
            if (h - land.y > 0.05f && Physics.BoxCast(new Vector3(land.x, h + lift, land.z), box, Vector3.down, rot, h - land.y, mask, QueryTriggerInteraction.Ignore)) continue;
            hover = h;
            return true;
        }
        return false;
    }

    // rings of spots round the player on their own floor level; the nearest ones the cart fits on
    // and can fly to are tried first
    private static bool FindLanding(Vector3 player, out Vector3 land, out float hover, out float yaw)
    {
        // These defaults are what the caller gets when no landing is found.
        land = player;
        hover = 0f;
        yaw = _cart.transform.eulerAngles.y;
        float floor = GroundAt(player, player.y + 0.4f, 4f);
        // If there is no ground under the player, the floor is assumed to be 1 m below their
        // position.
        if (float.IsNaN(floor)) floor = player.y - 1f;
        var cartPos = _cart.transform.position;
        float cartYaw = _cart.transform.eulerAngles.y;
        // The first ring keeps the cart's largest half extent plus 0.45 m clear of the player.
        float inner = Mathf.Max(_halfL, _halfW) + 0.45f;
        var spots = new List<KeyValuePair<float, Vector4>>();
        // Four rings of 16 directions, 22.5 degrees apart, give 64 candidate spots.
        for (int ring = 0; ring < 4; ring++)
        {
            for (int step = 0; step < 16; step++)
            {
                float angle = step * 22.5f * Mathf.Deg2Rad;
                float radius = inner + ring * StepsAimDistance;
                float x = player.x + Mathf.Cos(angle) * radius;
                float z = player.z + Mathf.Sin(angle) * radius;
                // The ray covers from 1.2 m above to 1.2 m below the player's floor. The next line
                // keeps only ground within 0.45 m of that floor, which rejects other storeys.
                float ground = GroundAt(new Vector3(x, 0f, z), floor + 1.2f, 2.4f);
                if (float.IsNaN(ground) || Mathf.Abs(ground - floor) > 0.45f) continue;
                // The test box is raised 0.2 m off the ground so the floor itself does not count
                // as an overlap.
                var centre = new Vector3(x, ground + 0.2f + _height * 0.5f, z);
                // Atan2(dx, dz) is the Unity yaw that points from the spot toward the player.
                float facing = Mathf.Atan2(player.x - x, player.z - z) * Mathf.Rad2Deg;
                // Eight headings are tried in order: facing the player, then keeping the cart's
                // own heading, then the diagonals. The first that fits is used.
                float[] tries = { facing, facing + 90f, cartYaw, cartYaw + 90f, cartYaw + 45f, cartYaw + 135f, facing + 45f, facing + 135f };
                float fit = float.NaN;
                foreach (float t in tries)
                {
                    if (FootFree(centre, t)) { fit = t; break; }
                }
                if (float.IsNaN(fit)) continue;
                // This is the pivot height that puts the cart's underside 0.03 m above the ground.
                var spot = new Vector3(x, ground - _bottom + 0.03f, z);
                // Score is the distance to the player plus half the distance to the cart, and
                // lower is better. For example, 2 m from the player and 10 m from the cart scores
                // 7.
                spots.Add(new KeyValuePair<float, Vector4>(Flat(spot, player) + Flat(spot, cartPos) * 0.5f, new Vector4(spot.x, spot.y, spot.z, fit)));
            }
        }
        spots.Sort((m, n) => m.Key.CompareTo(n.Key));
        // Only the eight best-scoring spots get the costlier HoverClear test.
        for (int i = 0; i < spots.Count && i < 8; i++)
        {
            var v = spots[i].Value;
            var spot = new Vector3(v.x, v.y, v.z);
            if (HoverClear(spot, out var h))
            {
                land = spot;
                hover = h;
                yaw = v.w;
                return true;
            }
        }
        return false;
    }

    private static bool StartAir(string why)
    {
        try
        {
            // _airUsed is set before the search, so a failed search also uses up the one attempt.
            // A flight only starts while the job is ToPlayer.
            if (_airUsed || _job != Job.ToPlayer || _follow == null || _cart == null || _rb == null) return false;
            _airUsed = true;
            var player = _follow.position;
            if (!FindLanding(player, out var land, out var hover, out var yaw))
            {
                Plugin.Log.LogInfo($"[AUTO] cart {_number}: {why} - and no free ground to fly to near the player");
                return false;
            }
            // A flight started here is never a hop; the _airHop branches in DriveAir serve hops
            // started elsewhere.
            _airHop = false;
            _airHoldUntil = 0f;
            _airLand = land;
            _airHover = hover;
            _airYaw = yaw;
            _airPlayerAt = player;
            _airPhase = 0;
            _airStart = Time.time;
            _airCheck = Time.time;
            _airStuck = 0f;
            _airWhy = null;
            // Clears the ground-driving state so it cannot pull against the flight.
            _path = null;
            _climbing = false;
            _stepUp = 0f;
            _stall = 0f;
            _st = St.Flying;
            Plugin.Log.LogInfo($"[AUTO] cart {_number}: {why} - lifting to {hover:0.0} and flying to solid ground at {land:0.0}");
            Tell("no way on the ground: flying over to you", false);
            HudMode(Hud.Run, 0f);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[AUTO] air start: {e.Message}");
            return false;
        }
    }

    // phases: 0 rise, 1 fly across, 2 set down, 3 flight given up - sink to the ground
    private static void DriveAir()
    {
        // Runs once per fixed step and sets the body's velocity directly, easing it toward a
        // target. It also applies an upward force equal to the load and rider mass times gravity,
        // scaled by the stairs-assist setting, which partly or fully holds up the cart's weight.
        var pos = _cart.transform.position;
        float dt = Time.fixedDeltaTime;
        // While a hop is held, horizontal and vertical speed are bled toward zero and spin is
        // stopped.
        if (_airHop && Time.time < _airHoldUntil)
        {
            var v = _rb.linearVelocity;
            var flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, (_riders > 0 ? 4f : 12f) * dt);
            _rb.linearVelocity = new Vector3(flat.x, Mathf.MoveTowards(v.y, 0f, 10f * dt), flat.z);
            _rb.angularVelocity = Vector3.zero;
            _cmdSpeed = 0f;
            _rb.AddForce(Vector3.up * (LoadWeight() + _riderMass) * -Physics.gravity.y * Cfg.ApStairsAssist.Value, ForceMode.Force);
            return;
        }
        // Once a second, the landing is planned again if the player has moved more than 1.2 m
        // across or 1 m vertically. If the new search fails, the old target is kept.
        if (!_airHop && _airPhase < 3 && Time.time - _airCheck > 1f)
        {
            _airCheck = Time.time;
            if (_follow == null)
            {
                _airWhy = "the player is gone";
                _airPhase = 3;
            }
            else
            {
                var player = _follow.position;
                if (Flat(player, _airPlayerAt) > 1.2f || Mathf.Abs(player.y - _airPlayerAt.y) > 1f)
                {
                    if (FindLanding(player, out var land, out var hover, out var yaw))
                    {
                        _airLand = land;
                        _airHover = hover;
                        _airYaw = yaw;
                        _airPlayerAt = player;
                    }
                }
            }
        }
        // A flight lasting over 25 s moves to phase 3 and sinks.
        if (_airPhase < 3 && Time.time - _airStart > 25f)
        {
            _airWhy = "the flight took too long";
            _airPhase = 3;
            _airStuck = 0f;
        }
        var vel = _rb.linearVelocity;
        var want = Vector3.zero;
        float climb = 0f;
        // Top speed: with riders it comes from the config, with a floor of 0.5; without riders it
        // is 2.2. A hop caps it at 1.5.
        float top = _riders > 0 ? Mathf.Max(0.5f, Cfg.ApRiderSpeed.Value) : 2.2f;
        if (_airHop) top = Mathf.Min(top, 1.5f);
        float turn = Mathf.DeltaAngle(_cart.transform.eulerAngles.y, _airYaw);
        // The cart is treated as the same front and back, so it turns to whichever end is nearer.
        // For example, a turn of 150 degrees becomes -30.
        if (turn > 90f) turn -= 180f;
        else if (turn < -90f) turn += 180f;
        float maxSpin = _riders > 0 ? 0.6f : 1.5f;
        // Yaw rate is 2.5 times the remaining angle in radians, clamped to maxSpin. It is applied
        // only while crossing or setting down.
        float spin = _airPhase >= 1 && _airPhase <= 2 ? Mathf.Clamp(turn * Mathf.Deg2Rad * 2.5f, -maxSpin, maxSpin) : 0f;
        float speed = new Vector3(vel.x, 0f, vel.z).magnitude;
        float support = Support();
        // Support is NaN when nothing is below; otherwise the cart counts as down once its
        // underside is within 0.06 m of it.
        bool down = !float.IsNaN(support) && pos.y + _bottom - support < 0.06f;
        if (_airPhase == 0)
        {
            float left = _airHover - pos.y;
            // The climb rate is three times the remaining height, never below 0.5 so the last
            // stretch is not slow. Within 0.1 m of the hover height the cart starts crossing.
            climb = Mathf.Clamp(left * 3f, 0.5f, _airHop ? (_riders > 0 ? 1.2f : 1.6f) : 2.2f);
            if (left < 0.1f) _airPhase = 1;
        }
        else if (_airPhase == 1)
        {
            var to = F(_airLand - pos);
            float dist = to.magnitude;
            // Speed grows with distance, 0.4 + dist * CrawlPace, capped at top, so the cart slows
            // as it nears the landing.
            if (dist > 0.01f) want = to / dist * Mathf.Min(top, 0.4f + dist * CrawlPace);
            // Holds the hover height with a gain of 4, clamped to plus or minus 1 m/s.
            climb = Mathf.Clamp((_airHover - pos.y) * 4f, -1f, 1f);
            // The stuck timer runs only while the cart is more than 0.5 m away and slower than
            // 0.15 m/s. After 1.5 s the flight is given up.
            _airStuck = dist > 0.5f && speed < 0.15f ? _airStuck + dt : 0f;
            if (_airStuck > 1.5f)
            {
                _airWhy = "blocked in the air";
                _airPhase = 3;
                _airStuck = 0f;
            }
            else if (dist < 0.25f)
            {
                _airPhase = 2;
            }
        }
        else if (_airPhase == 2)
        {
            var to = F(_airLand - pos);
            float dist = to.magnitude;
            // A gentle horizontal correction, at most 0.6 m/s, keeps the cart over the spot while
            // it sinks.
            if (dist > 0.02f) want = to / dist * Mathf.Min(0.6f, dist * 2f);
            float drop = _airLand.y - pos.y;
            // The upper clamp of -0.25 means the cart always keeps descending. For example, drop
            // -2 gives -5, which is clamped to -1.5.
            climb = Mathf.Clamp(drop * 2.5f, -1.5f, -0.25f);
            // climb is 0 here, so while the cart is still turning and more than 0.7 m up, it holds
            // its height.
            if (Mathf.Abs(turn) > 8f && drop < -0.7f) climb = 0f;   // finish turning before coming down
            if (_airHop) climb = Mathf.Clamp(drop * 2.5f, _riders > 0 ? -1f : -1.5f, -0.25f);
            // Landed once the cart is within 0.06 m of the landing height, or it is resting on
            // support.
            if (drop > -0.06f || down)
            {
                if (_airHop)
                {
                    EndHop("set down after the flight");
                    return;
                }
                Finish("arrived (flew over)", 1);
                return;
            }
        }
        else
        {
            // The given-up phase sinks at 1 m/s until the cart touches down or nothing is found
            // below it.
            climb = -1f;
            // A hop also ends if vertical speed has stayed under 0.05 for more than a second.
            _airStuck = Mathf.Abs(vel.y) < 0.05f ? _airStuck + dt : 0f;
            if (_airHop && _airStuck > 1f)
            {
                EndHop("flight stopped (" + (_airWhy ?? "?") + "), came to rest");
                return;
            }
            if (_airHop && (down || float.IsNaN(support)))
            {
                EndHop("flight stopped (" + (_airWhy ?? "?") + "), set down");
                return;
            }
            if (down || float.IsNaN(support))
            {
                Finish(_airWhy ?? "flight stopped", 2);
                return;
            }
        }
        // Changes in speed are gentler when riders are aboard, both across and up or down.
        var flatVel = Vector3.MoveTowards(new Vector3(vel.x, 0f, vel.z), want, (_riders > 0 ? 2f : 5f) * dt);
        float vy = Mathf.MoveTowards(vel.y, climb, (_riders > 0 ? 4f : 10f) * dt);
        _rb.linearVelocity = new Vector3(flatVel.x, vy, flatVel.z);
        _rb.angularVelocity = new Vector3(0f, spin, 0f);
        _cmdSpeed = flatVel.magnitude;
        _rb.AddForce(Vector3.up * (LoadWeight() + _riderMass) * -Physics.gravity.y * Cfg.ApStairsAssist.Value, ForceMode.Force);
    }

    /// <summary>
    /// Returns the first hinge found in the sphere, including trigger colliders, on the
    /// PhysGrabObjectHinge layer. It skips any hinge whose broken or dead field reads true through
    /// Game.Get, which defaults to false.
    /// </summary>
    private static PhysGrabHinge HingeAt(Vector3 pos, float radius)
    {
        int count = Physics.OverlapSphereNonAlloc(pos, radius, _hits, LayerMask.GetMask("PhysGrabObjectHinge"), QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var hinge = _hits[i] != null ? _hits[i].GetComponentInParent<PhysGrabHinge>() : null;
            if (hinge == null || Game.Get<bool>(hinge, "broken", false) || Game.Get<bool>(hinge, "dead", false)) continue;
            return hinge;
        }
        return null;
    }

    private static bool HingeNearby(float dist)
    {
        try
        {
            // Probes at the nearer of 1 m and dist along the aim, then at dist itself; any
            // exception counts as no hinge.
            return HingeAt(AimPoint(Mathf.Min(1f, dist)), 1.2f) != null || HingeAt(AimPoint(dist), 1.2f) != null;
        }
        catch { return false; }
    }

    private static void BreakHingeAhead(Vector3 dir)
    {
        // _lastDoor is updated even when no hinge is found, so the probe runs at most once every
        // 0.3 s.
        if (Time.time - _lastDoor < 0.3f) return;
        _lastDoor = Time.time;
        // The probe sphere sits just beyond the cart's front, with a radius slightly wider than
        // the cart.
        var hinge = HingeAt(_cart.transform.position + dir * (_halfL + 0.6f), _halfW + 0.3f);
        if (hinge == null) return;
        Plugin.Log.LogInfo($"[AUTO] cart {_number}: smashing door '{hinge.name}'");
        hinge.DestroyHinge();
    }

    /// <summary>
    /// A grabbable loose object of 15 mass or less, or one with no Rigidbody, counts as something
    /// the cart can shove aside. Carts, doors, enemies and players never count.
    /// </summary>
    private static bool IsPushable(Collider c)
    {
        var po = c.GetComponentInParent<PhysGrabObject>();
        if (po == null) return false;
        if (c.GetComponentInParent<PhysGrabCart>() != null) return false;
        if (c.GetComponentInParent<PhysGrabHinge>() != null) return false;
        if (c.GetComponentInParent<EnemyParent>() != null) return false;
        if (c.GetComponentInParent<PlayerAvatar>() != null) return false;
        var rb = po.GetComponent<Rigidbody>();
        return rb == null || rb.mass <= 15f;
    }

    /// <summary>
    /// Carts are grouped with players and enemies here, so the extraction marking and the no-go
    /// check treat them alike.
    /// </summary>
    private static bool IsLiving(Collider c)
    {
        return c.GetComponentInParent<PlayerAvatar>() != null
            || c.GetComponentInParent<EnemyParent>() != null
            || c.GetComponentInParent<PhysGrabCart>() != null;
    }

    /// <summary>
    /// With this fixed at true, every enemy collider goes to the ram branch in IgnoreCollider.
    /// </summary>
    internal static bool RamsMonsters => true;
    internal static bool Ramming => Time.time < _ramUntil;
    private static void RamNow(Collider c)
    {
        // Ramming stays true for 0.7 s after the latest enemy contact. The log line appears at
        // most every 2 s.
        _ramUntil = Time.time + 0.7f;
        if (Time.time - _ramLog > 2f)
        {
            _ramLog = Time.time;
            Plugin.Log.LogInfo($"[AUTO] cart {_number}: {Describe(c)} in the way - driving into it on purpose to crush it");
        }
    }

    /// <summary>
    /// True means the route finder should not treat the collider as an obstacle. Checking an enemy
    /// also starts the ram window as a side effect.
    /// </summary>
    private static bool IgnoreCollider(Collider c)
    {
        if (RamsMonsters && c.GetComponentInParent<EnemyParent>() != null)
        {
            RamNow(c);
            return true;
        }
        // anything lifeless standing inside a marked no-go area is already routed round
        if (!IsLiving(c) && CartNav.InBlocked(c.bounds.center)) { return true; }
        if (c.attachedRigidbody == _rb || c.transform.IsChildOf(_cart.transform)) { return true; }
        if (_riderIds.Count > 0)
        {
            var av = c.GetComponentInParent<PlayerAvatar>();
            if (av != null && _riderIds.Contains(av.GetInstanceID())) { return true; }
        }
        var tum = c.GetComponentInParent<PlayerTumble>();
        if (tum != null)
        {
            // A tumbled player is ignored if they are in _lying, are a rider, or are lying inside
            // this cart.
            if (_lying != null && _lying.Any(l => l.Tum == tum)) { return true; }
            if (tum.playerAvatar != null && _riderIds.Contains(tum.playerAvatar.GetInstanceID())) { return true; }
            if (InMyCart(tum.transform.position)) { return true; }
        }
        if (IsPushable(c)) { return true; }
        if (c.GetComponentInParent<PhysGrabHinge>() != null) { return true; }
        var po = c.GetComponentInParent<PhysGrabObject>();
        if (po != null && _ignoredObj.Contains(po.GetInstanceID())) { return true; }
        if (po != null)
        {
            // Objects already carried in the cart are read from its itemsInCart field and ignored.
            var items = Game.Get<List<PhysGrabObject>>(_cart, "itemsInCart");
            if (items != null && items.Contains(po)) { return true; }
        }
        // the player we're chasing, once close, is not a wall to pathfind round - they're the
        // very thing the cart exists to reach
        var av2 = c.GetComponentInParent<PlayerAvatar>();
        // The followed player stops counting as an obstacle within _arrive + 3 m.
        if (av2 != null && av2 == _followAvatar && Flat(_cart.transform.position, av2.transform.position) < _arrive + 3f) { return true; }
        return false;
    }

    /// <summary>
    /// Builds a log line with the collider's name, layer, up to five names up its hierarchy joined
    /// by " &lt; ", mass and kinematic flag if there is a Rigidbody, and bounds size. Any exception
    /// gives "no details".
    /// </summary>
    private static string DescribeDetail(Collider c, PhysGrabObject po)
    {
        try
        {
            var chain = new List<string>();
            for (var t = c.transform; t != null && chain.Count < 5; t = t.parent) { chain.Add(t.name); }
            var rb = po != null ? po.GetComponent<Rigidbody>() : null;
            return $"collider '{c.name}' layer {LayerMask.LayerToName(c.gameObject.layer)} parents [{string.Join(" < ", chain.ToArray())}]"
                + (rb != null ? $", mass {rb.mass:0.0}{(rb.isKinematic ? ", kinematic" : "")}" : "")
                + $", size {c.bounds.size:0.0}";
        }
        catch { return "no details"; }
    }

    /// <summary>
    /// For each extraction point, finds static non-trigger colliders within 9 m that belong to it.
    /// It marks the tall, narrow ones that do not lie under its centre as blocked boxes with a 0.12
    /// m margin. The total is capped at 60 across all points.
    /// </summary>
    private static void MarkExtractionParts()
    {
        try
        {
            int n = 0;
            foreach (var ep in Game.ExtractionPoints())
            {
                if (ep == null) continue;
                var centre = ep.transform.position;
                int count = Physics.OverlapSphereNonAlloc(centre, 9f, _extHits, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count && n < 60; i++)
                {
                    var c = _extHits[i];
                    // Clears the entry so the buffer holds no stale collider.
                    _extHits[i] = null;
                    if (c == null || c.isTrigger || c.attachedRigidbody != null) { continue; }
                    if (c.transform.IsChildOf(_cart.transform) || IsLiving(c)) { continue; }
                    var epOwner = c.GetComponentInParent<ExtractionPoint>();
                    if (epOwner == null) { continue; }                       // not part of an extraction point
                    if (c.GetComponentInParent<PhysGrabHinge>() != null) { continue; } // hinge handling already deals with doors
                    var b = c.bounds;
                    if (b.max.y < centre.y + 0.15f) { continue; }          // tops at or below the point - floor/frame
                    if (b.size.y < 0.2f) { continue; }                    // a thin floor section is not what blocks us
                    if (Mathf.Max(b.size.x, b.size.z) > 4f) { continue; }  // too big to be a pillar or rail
                    if (Mathf.Abs(centre.x - b.center.x) < b.extents.x && Mathf.Abs(centre.z - b.center.z) < b.extents.z) { continue; } // standing over it - that's the floor
                    CartNav.AddBlockedBox(b.center, b.extents.x + 0.12f, b.extents.z + 0.12f, 150f);
                    // Detail lines appear only on the first run, at most eight of them.
                    if (_markLog && n < 8) Plugin.Log.LogInfo($"[AUTO]   marked '{c.name}' ({c.transform.parent?.name}) at {b.center:0.0} size {b.size:0.0}");
                    n++;
                }
            }
            if (n > 0) Plugin.Log.LogInfo($"[AUTO] cart {_number}: {n} part(s) of the extraction (pillars, rails) marked as areas to stay out of");
            _markLog = false;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[AUTO] extraction parts: {e.Message}"); }
    }

    // an active section laser: spots on the floor along its beam are marked, so the route goes round
    private static void MarkLasers()
    {
        try
        {
            // Finds every active laser, samples points along its beam and marks the floor under
            // each one as a blocked spot of radius 0.55.
            int shown = 0, boxes = 0;
            foreach (var logic in UnityEngine.Object.FindObjectsByType<MuseumLaserLogic>(FindObjectsSortMode.None))
            {
                if (logic == null || !logic.gameObject.activeInHierarchy) continue;
                if (logic.laserBall1Transform == null) continue;
                var a = logic.laserBall1Transform.position;
                // The far end is the second ball if there is one, otherwise the hit point. With
                // neither, the span is 0 and the beam is skipped.
                var b = logic.laserBall2Transform != null ? logic.laserBall2Transform.position
                      : logic.laserHitPosTransform != null ? logic.laserHitPosTransform.position : a;
                var span = Vector3.Distance(a, b);
                if (span < 0.2f || span > 40f) continue;

                // Samples one point per StepsAimDistance plus the end point; for example, a span
                // of 5 with a step of 1 gives six points.
                int steps = Mathf.Max(1, Mathf.CeilToInt(span / StepsAimDistance));
                bool drawn = false;
                for (int i = 0; i <= steps; i++)
                {
                    var p = Vector3.Lerp(a, b, (float)i / steps);
                    // The ray starts just above the sample so it can hit a floor the beam lies on.
                    if (!Physics.Raycast(p + Vector3.up * 0.05f, Vector3.down, out var hit, 6f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) continue;
                    if (p.y - hit.point.y > _height + 0.5f) continue;       // too high above the floor to touch the cart
                    CartNav.AddBlocked(new Vector3(p.x, hit.point.y, p.z), 0.55f, 600f);
                    boxes++;
                    drawn = true;
                }
                if (drawn) shown++;
            }
            if (shown > 0)
                Plugin.Log.LogInfo($"[AUTO] cart {_number}: {shown} laser beam(s) marked as areas to stay out of ({boxes} spot(s)) - the route goes round them");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[AUTO] lasers: {e.Message}"); }
    }

    /// <summary>
    /// A post is a static non-trigger collider on a non-moving layer, at least 0.9 m tall, at most
    /// 1.6 m across and 1 m thick. For example, a 0.3 × 2 × 0.3 pole counts, but a 2 m wide counter
    /// does not.
    /// </summary>
    private static bool IsFixedPost(Collider col)
    {
        if (col == null || col.isTrigger || col.attachedRigidbody != null) return false;
        // The layer mask is built once; a value below zero means it has not been built yet.
        if (_movingMask < 0) _movingMask = LayerMask.GetMask("Player", "Enemy", "PhysGrabObject", "PhysGrabObjectCart");
        if ((_movingMask & (1 << col.gameObject.layer)) != 0) return false;
        // a post stands tall and is thin in both horizontal directions
        var s = col.bounds.size;
        float wide = Mathf.Max(s.x, s.z), narrow = Mathf.Min(s.x, s.z);
        if (s.y < 0.9f || wide > 1.6f || narrow > 1f) return false;
        if (col.transform.IsChildOf(_cart.transform)) return false;               // our own cart
        if (col.GetComponentInParent<PhysGrabObject>() != null) return false;     // gear: never obstacles
        return true;
    }
}
