/*
 * Handles what a cart does when its route runs out, and turns the route into motion on the cart's
 * Rigidbody at each call. At the end of a route it may press the extraction, aim again at the
 * extraction's middle, drive a straight last stretch, start a flight, or finish. While driving,
 * WantedPace picks a speed, Steer and SetTurnRate set the yaw, ApplyVelocity sets horizontal speed
 * and RideHeight sets vertical speed. The flight path runs LandingOnRoute to find ground, HopClear
 * to find a free height, StartHop to enter St.Flying and EndHop to return to St.Planning. All
 * members are static and share the class's per-trip fields such as _cart, _rb, _path, _goal and
 * _st, so they act on one cart at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

using ExitGames.Client.Photon;

namespace LobbyWarden
{
    internal static partial class Autopilot
    {
        /// <summary>
        /// _extPressed is set before the attempt, so callers that check it never press twice, even
        /// when opening fails. The branch follows the extraction's state: Idle opens through
        /// Round.Open, Active counts as success, Complete counts as failure, and any other state
        /// falls back to OnClick, with an exception message as the reason.
        /// </summary>
        private static void PressExtraction()
        {
            _extPressed = true;
            string how = "";
            var s = Game.StateOfExtraction(_extraction);
            bool done;
            if (s == ExtractionPoint.State.Idle)
            {
                done = Round.Open(_extraction, out how);
            }
            else if (s == ExtractionPoint.State.Active)
            {
                done = true;
                how = "already open";
            }
            else if (s == ExtractionPoint.State.Complete)
            {
                done = false;
                how = "already done";
            }
            else
            {
                try { _extraction.OnClick(); done = true; how = "state " + s; }
                catch (Exception ex) { done = false; how = ex.Message; }
            }
            Plugin.Log.LogInfo("[AUTO] cart " + _number + " at the extraction (state " + s + "): "
                + (done ? "pressed the button (" + how + ")" : "could not open it (" + how + ")"));
            if (done) Tell("extraction switched on, rolling in", false);
            else Tell("extraction won't open: " + how, true);
        }

        /// <summary>
        /// Extra arrival slack used by ReachedEnd. It is half the cart length times CrawlPace, but
        /// only when FrontOn is set, no player is followed and the route has no end extension;
        /// otherwise it is zero. With _halfL 0.6 and CrawlPace 1, the 3 m reach check becomes 3.6
        /// m.
        /// </summary>
        private static float NoExtensionLead()
        {
            return (FrontOn && _follow == null && _endExt <= 0f) ? _halfL * CrawlPace : 0f;
        }

        /// <summary>
        /// Replaces the route with a two-point line from the cart to a goal inside the extraction,
        /// but only when the goal is 0.3 to 5 m away. _straightIn is set before the route is built,
        /// so later calls return false. Errors are logged and return false, so ReachedEnd moves on
        /// to flight.
        /// </summary>
        private static bool StraightIntoExtraction()
        {
            try
            {
                if (_extraction == null || !_extInside || _straightIn || _cart == null)
                    return false;
                Vector3 pos = _cart.transform.position;
                float dist = Flat(_goal, pos);
                if (dist > 5f || dist < 0.3f)
                    return false;
                _straightIn = true;
                // Both points take the height of the old route's last point, or the cart's own
                // height when there is no route, so the line stays level.
                float y = _path != null && _path.Count > 0 ? _path[_path.Count - 1].y : pos.y;
                _path = new List<Vector3> { new Vector3(pos.x, y, pos.z), new Vector3(_goal.x, y, _goal.z) };
                // Progress, end extension and blocked timers are reset so driving starts on the
                // first segment of the new line without an old stuck count.
                _endExt = 0f;
                _seg = 0;
                _segT = 0f;
                MarkRoute();
                _blockedSince = 0f;
                _clearSince = Time.time;
                _st = St.Driving;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": the last " + dist.ToString("0.0") + " m straight onto the extraction platform");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AUTO] straight in: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The order of the checks matters. First, an unreachable spot in front of the extraction
        /// falls back to its middle. Next comes giving up, then waiting in front, then entering, a
        /// retry towards a higher player, a short route, and finally arrival. Finish is given 1 for
        /// arrivals and 2 for failures. In the last branch, StartAir runs for its effect: if no
        /// flight starts, control falls through to finishing as arrived.
        /// </summary>
        private static void ReachedEnd()
        {
            float lead = NoExtensionLead();
            // Counts as out of reach when the goal is more than 3 m plus the lead away on the
            // flat. The goal then becomes the extraction's spot from Game.ExtractionSpot, or its
            // transform position, and a new route is made.
            if (_extraction != null && !_extInside && _frontGoal && Flat(_goal, _cart.transform.position) > 3f + lead)
            {
                _frontGoal = false;
                Vector3 mid;
                Quaternion rot;
                _goal = Game.ExtractionSpot(_extraction, out mid, out rot) ? mid : _extraction.transform.position;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": the spot in front of the extraction is out of reach - going to its middle as before");
                MakeNewRoute(false);
                return;
            }
            // The flag is read and then cleared, so later branches still know that this arrival
            // was at the front spot, while the next route starts without it.
            bool front = _frontGoal;
            _frontGoal = false;
            if (_extraction != null && Flat(_goal, _cart.transform.position) > 3f + lead)
            {
                Tell("the extraction is out of reach", true);
                Finish("the extraction is out of the cart's reach", 2);
                return;
            }
            if (_extraction != null && !_extInside && front && _job == Job.ToExtraction)
            {
                if (!_extPressed) PressExtraction();
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": at the extraction - pressed the button, staying outside (in front of it)");
                Finish("waiting in front of the extraction", 1);
                return;
            }
            // The button is pressed before entering. The goal then moves to the extraction's
            // centre with a tighter 0.5 m arrival radius, and _extInside keeps this branch from
            // running again.
            if (_extraction != null && !_extInside)
            {
                if (!_extPressed) PressExtraction();
                _extInside = true;
                _goal = _extraction.transform.position;
                _arrive = 0.5f;
                MakeNewRoute(false);
                return;
            }
            // The distance is measured to the followed player's live position when there is one,
            // otherwise to the fixed goal.
            float dist = Flat(_follow != null ? _follow.position : _goal, _cart.transform.position);
            // When the player stands more than 0.35 m above or below the cart's floor, the route
            // is retried towards him, at most three times, before arrival is judged.
            if (_job == Job.ToPlayer && _follow != null && Mathf.Abs(PlayerLevelGap()) > 0.35f && _climbTries < 3)
            {
                _climbTries++;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": the player stands " + PlayerLevelGap().ToString("0.0") + " m above the cart's floor - not arrived, driving on up to him (" + _climbTries + "/3)");
                _goal = _follow.position;
                MakeNewRoute(false);
                return;
            }
            // Counts as short when the end is farther than the arrival radius plus 1 m plus the
            // lead. With _arrive 0.5 and no lead, anything beyond 1.5 m counts.
            if (dist > _arrive + 1f + lead)
            {
                if (_follow != null && !FlightWorthIt())
                {
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": the ground route ends " + dist.ToString("0.0")
                        + " m from the player, who stands on the same floor (floor gap " + PlayerLevelGap().ToString("0.0")
                        + " m) - no flight, this is as close as the ground allows");
                    Finish("arrived (as close as the ground allows)", 1);
                    return;
                }
                // Fallbacks run in this order: straight onto the extraction, then a flight, then
                // finishing with failure.
                if (StraightIntoExtraction()) return;
                if (StartAir("the ground route ends short")) return;
                Tell("the route ends short of the target", true);
                Finish("route ended " + dist.ToString("0.0") + " m from the target", 2);
            }
            else if (_job == Job.ToPlayer && _follow != null && PlayerOnOtherLevel() && StartAir("the player is on another level"))
            {
            }
            else
                Finish("arrived", 1);
        }

        // ---------------------------------------------------------------- drive

        private static float WantedPace(float remaining, bool stairs)
        {
            // Flat ground runs at full pace.
            float pace = Mathf.Max(0.5f, Cfg.AutopilotSpeed.Value);
            // The careful pace is kept on the way to the extraction and
            // wherever something is being carried.
            float careful = CartStabilizer.On ? pace
                : Mathf.Max(2f, Cfg.AutopilotSpeed.Value * StepsAimDistance);
            // For both extraction jobs, and below when items are held, the pace is capped at the
            // careful value from above.
            if (_job == Job.ToExtraction || _job == Job.OpenExtraction)
                pace = Mathf.Min(pace, careful);
            if (_held != null && _held.Count > 0)
                pace = Mathf.Min(pace, careful);
            // A bend around a wall or a corner of room: slow down for it before
            // arriving there, so the cart turns it on the spot instead of
            // rolling wide into the obstacle.
            Vector3 a0 = AimPoint(0f);
            Vector3 a2 = AimPoint(2f);
            Vector3 a5 = AimPoint(5f);
            // The bend is the angle between the route's heading over its first 2 m and over the
            // next 3 m, taken on the flat.
            float bend = Vector3.Angle(F(a2 - a0), F(a5 - a2));
            // Full pace at 0°, BendPace at 90° or more, and a linear blend in between. Pace 4 with
            // BendPace 1 at 45° gives Lerp(4, 1, 0.5) = 2.5.
            pace = Mathf.Lerp(pace, Mathf.Min(pace, BendPace), Mathf.Clamp01(bend / 90f));
            if (stairs) pace = Mathf.Min(pace, StepsPace);
            if (HingeNearby(2.5f)) pace = Mathf.Min(pace, HingePace);
            if (Marked)
            {
                // Where the route is marked, a tight stretch slows the cart
                // down to as little as half pace, and a tight spot ahead to
                // the hinge pace.
                int rm = Mathf.Clamp(_seg, 0, _room.Count - 1);
                // A room value of 0 gives half pace, 1 gives 0.75 and 2 or more gives full pace
                // for the current segment.
                pace *= Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(_room[rm] * 0.5f));
                if (MarkAhead(2.5f, CartRoute.Door | CartRoute.Choke)) pace = Mathf.Min(pace, HingePace);
            }
            // Slow down in time to be able to stop at the end of the route.
            float stop = Mathf.Sqrt(2f * 1.8f * Mathf.Max(0f, remaining - _arrive)) + 0.4f;
            // The stopping limit is sqrt(2·1.8·d) + 0.4, a braking rate of 1.8 m/s² over the
            // distance left past the arrival radius. With 3 m left and _arrive 0.5, sqrt(9) + 0.4
            // = 3.4.
            pace = Mathf.Min(pace, stop);
            // The floor keeps the cart from being asked to stand still. It is CrawlPace, but never
            // more than 0.5.
            return Mathf.Max(pace, Mathf.Min(CrawlPace, 0.5f));
        }

        /// <summary>
        /// True when the route rises or falls by more than 0.22 per metre over the given distance,
        /// and only if that distance covers over 0.2 m on the flat. A 0.5 m rise over 2 m (0.25)
        /// counts.
        /// </summary>
        private static bool StepsNearby(float dist)
        {
            Vector3 a = AimPoint(0f);
            Vector3 b = AimPoint(dist);
            float h = F(b - a).magnitude;
            return h > 0.2f && Mathf.Abs(b.y - a.y) / h > 0.22f;
        }

        // Everything the cart is actually carrying weighs on its tyres, not just
        // the cart body - counting the load as well keeps the downforce honest
        // when the items are piled in rather than light.
        private static float LoadWeight()
        {
            // Starts from the cart body's own mass, so the result is never below it.
            float m = _rb.mass;
            try
            {
                // The item list is read by name through Game.Get. An exception part way through
                // keeps the sum counted so far.
                List<PhysGrabObject> items = Game.Get<List<PhysGrabObject>>(_cart, "itemsInCart", null);
                if (items != null)
                    foreach (PhysGrabObject pgo in items)
                    {
                        if (pgo == null) continue;
                        Rigidbody b = pgo.GetComponent<Rigidbody>();
                        if (b != null) m += b.mass;
                    }
            }
            catch { }
            return m;
        }

        // Pursuit steering: the cart follows a point a little ahead of the
        // route and turns towards it. It keeps the end it faces - the driven
        // front or the reversed back - and takes the opposite end instead of
        // a half-turn when the point is behind it.
        private static void Steer(Vector3 pursuit, float speed)
        {
            // Below 1 cm to the pursuit point the call returns at once, leaving the previous yaw
            // and speed commands in place.
            Vector3 rel = F(pursuit - Ref());
            if (rel.sqrMagnitude < 0.0001f) return;
            rel.Normalize();
            Vector3 face = F(_cart.transform.forward).normalized;
            float ang = Vector3.Angle(face, rel);
            // Hysteresis: the cart switches to its back only past 110° and back to its front only
            // below 70°, so a point near its side does not flip the end every step.
            if (_facingBack ? ang < 70f : ang > 110f) _facingBack = !_facingBack;
            float err = Vector3.SignedAngle(_facingBack ? -face : face, rel, Vector3.up);
            // The gain falls from 6 to 3 as _load goes from 0 to 1, and the rate is clamped to ±4
            // rad/s. A 30° error at no load asks for 0.52 · 6 ≈ 3.1 rad/s.
            SetTurnRate(Mathf.Clamp(err * Mathf.Deg2Rad * Mathf.Lerp(6f, 3f, _load),
                -4f, 4f));
            // Speed is kept in full up to a 25° heading error and drops to zero at 75°. A 50°
            // error halves it.
            float align = Mathf.Clamp01(1f - (Mathf.Abs(err) - 25f) / 50f);
            _cmdSpeed = speed * align;
            // Velocity points at the pursuit point itself, not along the body, so a reversed cart
            // travels towards its back.
            ApplyVelocity(rel * _cmdSpeed);
        }

        // The yaw rate is capped by the cart's length and speed, and eased
        // towards the asked one - more gently with players aboard.
        private static void SetTurnRate(float yaw)
        {
            Vector3 vh = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
            float v = vh.magnitude;
            // The yaw cap is the lower of 1.5 / half-length and 3 / speed. A half-length of 0.75
            // allows 2 rad/s, but at 2 m/s only 1.5 rad/s.
            float max = Mathf.Min(1.5f / Mathf.Max(0.5f, _halfL), 3f / Mathf.Max(0.1f, v));
            if (_riders > 0) max = Mathf.Min(max, CartStabilizer.On ? 1.2f : StepsAimDistance);
            yaw = Mathf.Clamp(yaw, -max, max);
            // The commanded yaw ramps at 4 rad/s², or 1.5 with riders and no stabilizer, so a
            // sharp request turns in gradually.
            _yawCmd = Mathf.MoveTowards(_yawCmd, yaw,
                (_riders > 0 && !CartStabilizer.On ? 1.5f : 4f) * Time.fixedDeltaTime);
            // The whole angular velocity is replaced, which also clears any pitch or roll rate at
            // each call.
            _rb.angularVelocity = new Vector3(0f, _yawCmd, 0f);
        }

        // The horizontal velocity is moved towards the wanted one, not set.
        private static void ApplyVelocity(Vector3 want)
        {
            Vector3 vel = _rb.linearVelocity;
            Vector3 vh = new Vector3(vel.x, 0f, vel.z);
            float v = vh.magnitude;
            // Gentler acceleration with players aboard.
            float accel = _climbing ? 30f : Mathf.Lerp(3f, 10f, Mathf.Clamp01(v / 2.5f));
            if (_riders > 0 && !CartStabilizer.On)
                accel = _climbing ? 12f : Mathf.Lerp(2.5f, 7f, Mathf.Clamp01(v / 2f));
            Vector3 nh = Vector3.MoveTowards(vh, want, accel * Time.fixedDeltaTime);
            // Vertical velocity is kept as it is; RideHeight sets it.
            _rb.linearVelocity = new Vector3(nh.x, vel.y, nh.z);
            float habs = want.magnitude;
            // A cart whose body does not follow its velocity is moved by
            // position for the rest of the trip.
            if (!_posDrive && _riders == 0)
            {
                float moved = Flat(_cart.transform.position, _diagPos);
                // The unresponsive timer grows while more than 1 m/s is asked but the cart moved
                // less than a quarter of that since the last call. At 2 m/s with a 0.02 s step,
                // less than 1 cm counts.
                _unresp = habs > 1f && moved < habs * Time.fixedDeltaTime * 0.25f
                    ? _unresp + Time.fixedDeltaTime : 0f;
                // Half a second right after the trip starts, 1.2 s after that.
                if (_unresp > (Time.time - _tripStart < 1.5f ? 0.5f : 1.2f))
                {
                    _posDrive = true;
                    LogBodyState("body did not follow velocity");
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": moving the body by position for the rest of this trip");
                }
            }
            // In position mode, MovePosition adds the horizontal step on top of the velocity, and
            // this mode is used only with no riders.
            if (_posDrive && _riders == 0 && habs > 0.05f)
            {
                Vector3 step = want * Time.fixedDeltaTime;
                _rb.MovePosition(_rb.position + new Vector3(step.x, 0f, step.z));
            }
            // This position is what the next call compares against.
            _diagPos = _cart.transform.position;
        }

        // Logs what is touching the cart box, at most every three seconds.
        private static void StuckDiag()
        {
            try
            {
                // Returns early within three seconds of the last dump; the time is stamped before
                // the scan.
                if (Time.time - _stuckDiagAt < 3f || _cart == null) return;
                _stuckDiagAt = Time.time;
                StringBuilder sb = new StringBuilder("[AUTO] cart " + _number + " stuck check at "
                    + _cart.transform.position.ToString("0.0") + ": ");
                // The box is a little wider and longer than the cart and raised 0.3 m. Hits go
                // into the shared _hits buffer, so any beyond its length are not seen.
                int n = Physics.OverlapBoxNonAlloc(_cart.transform.position + Vector3.up * 0.3f,
                    new Vector3(_halfW + 0.2f, 0.6f, _halfL + 0.3f), _hits, _cart.transform.rotation,
                    ~0, QueryTriggerInteraction.Ignore);
                int seen = 0;
                for (int i = 0; i < n && seen < 8; i++)
                {
                    Collider c = _hits[i];
                    // The cart's own colliders are skipped. At most eight others are listed, each
                    // marked when it belongs to a player lying in this cart.
                    if (c == null || c.attachedRigidbody == _rb || c.transform.IsChildOf(_cart.transform)) continue;
                    bool occupant = _lying != null && _lying.Any(l => l.Tum != null && c.transform.IsChildOf(l.Tum.transform));
                    Vector3 lp = _cart.transform.InverseTransformPoint(c.bounds.center);
                    sb.Append("'").Append(c.name).Append("' layer ")
                        .Append(LayerMask.LayerToName(c.gameObject.layer))
                        .Append(c.transform.parent != null ? " < " + c.transform.parent.name : "")
                        .Append(c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic ? " (dyn)" : "")
                        .Append(occupant ? " (player lying in this cart)" : "")
                        .Append(" at local ").Append(lp.ToString("0.00")).Append("; ");
                    seen++;
                }
                // Where the players lying in the cart are.
                if (_lying != null)
                    foreach (Lying l in _lying)
                        if (l.Tum != null)
                            sb.Append("lying body local ").Append(l.Local.ToString("0.00"))
                                .Append(" (cart bottom ").Append(_bottom.ToString("0.00")).Append("); ");
                // Buffer entries are cleared so the shared array keeps no colliders from this
                // scan.
                for (int i = 0; i < n; i++) _hits[i] = null;
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch { }
        }

        // Logs the cart body's physics state and what it is touching.
        private static void LogBodyState(string why)
        {
            try
            {
                StringBuilder sb = new StringBuilder("[AUTO] body state (" + why + "): ");
                sb.Append("kinematic=").Append(_rb.isKinematic);
                sb.Append(" sleeping=").Append(_rb.IsSleeping());
                sb.Append(" constraints=").Append(_rb.constraints);
                sb.Append(" gravity=").Append(_rb.useGravity);
                sb.Append(" mass=").Append(_rb.mass.ToString("0.0"));
                sb.Append(" damp=").Append(_rb.linearDamping.ToString("0.00")).Append("/").Append(_rb.angularDamping.ToString("0.00"));
                sb.Append(" vel=").Append(_rb.linearVelocity.ToString("0.00"));
                sb.Append(" interp=").Append(_rb.interpolation);
                // cartState and the fields below are read through Game.Get by name, and the dump
                // works even when a field cannot be read.
                sb.Append(" cartState=").Append(Game.Get<object>(_cart, "currentState", null));
                if (_pgo != null)
                {
                    sb.Append(" grabbers=").Append(_pgo.playerGrabbing != null ? _pgo.playerGrabbing.Count : -1);
                    sb.Append(" frozenTimer=").Append(Game.Get<float>(_pgo, "frozenTimer", -1f).ToString("0.00"));
                    sb.Append(" overrideKinematic=").Append(Game.Get<float>(_pgo, "overrideKinematicTimer", -1f).ToString("0.00"));
                    sb.Append(" deactivate=").Append(Game.Get<float>(_pgo, "timerAlterDeactivate", -1f).ToString("0.00"));
                    sb.Append(" active=").Append(Game.Get<bool>(_pgo, "isActive", true));
                }
                // What the cart box is touching right now.
                int n = Physics.OverlapBoxNonAlloc(_cart.transform.position + Vector3.up * 0.3f,
                    new Vector3(_halfW + 0.15f, 0.4f, _halfL + 0.15f), _hits, _cart.transform.rotation,
                    ~0, QueryTriggerInteraction.Ignore);
                List<string> touching = new List<string>();
                for (int i = 0; i < n && touching.Count < 6; i++)
                {
                    Collider c = _hits[i];
                    if (c == null || c.attachedRigidbody == _rb) continue;
                    touching.Add(c.name + (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic ? "(dyn)" : ""));
                }
                sb.Append(" touching=[").Append(string.Join(",", touching.ToArray())).Append("]");
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("[AUTO] state dump: " + e.Message); }
        }

        // Holds the cart on the height of its route: it follows the slope
        // ahead, is tethered to the route's height, steps up over a step it
        // stands still against, is pulled down onto the ground it rides over
        // and gets a lift while it is climbing.
        private static void RideHeight()
        {
            Vector3 here = AimPoint(0f);
            Vector3 near = AimPoint(1.2f);
            float len = F(near - here).magnitude;
            // The vertical speed that follows the ramp is rise per metre over the next 1.2 m times
            // the commanded speed, with at least 1 while climbing. A 0.3 m rise at 2 m/s asks for
            // 0.5 m/s.
            float slope = (len > 0.05f ? (near.y - here.y) / len : 0f) * Mathf.Max(_cmdSpeed, _climbing ? 1f : 0f);
            // The height tether against this route.
            float keep = float.IsNaN(_rest) ? 0f : _pathHeight - _rest;
            // The tether has a dead band from -0.05 to 0.15. keep 0.35 gives -0.9 and keep -0.1
            // gives +0.4.
            float hold = keep > 0.15f ? -(keep - 0.05f) * 3f : keep < -0.05f ? -keep * 4f : 0f;
            // The final target is clamped to between 2 m/s down and 4 m/s up.
            float want = Mathf.Clamp(slope * 1.15f + hold, -2f, 4f);
            float under = Support();
            // ride is the cart bottom's height above the support below it. With no support found
            // it is 0, which also leaves the lift below switched on.
            float ride = float.IsNaN(under) ? 0f : _cart.transform.position.y + _bottom - under;
            // --- notice standing still
            float fwd = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z).magnitude;
            // The stall timer grows while more than 0.4 m/s is asked but less than 0.2 m/s is
            // made, and resets otherwise.
            _stall = _cmdSpeed > 0.4f && fwd < 0.2f ? _stall + Time.fixedDeltaTime : 0f;
            // --- work over a step it is stopped against
            if (_stall > 0.5f && _stepUp <= 0f && keep < 0.3f)
            {
                float rise;
                bool measured = LedgeAhead(out rise);
                _stepUp = 0.35f;
                _stall = 0f;
                // Climb to just over what the step was measured as; an unmeasured
                // one (nothing found) is climbed a fixed amount.
                _stepCap = measured ? rise + 0.1f : 0.5f;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + " stood still against a step ("
                    + (measured ? rise.ToString("0.00") + " m" : "height unknown") + "), stepping up over it");
                StuckDiag();
            }
            if (_stepUp > 0f)
            {
                _stepUp -= Time.fixedDeltaTime;
                // During a step-up the cart rises at 2 m/s or more until ride reaches _stepCap,
                // and the step-up ends early once it does.
                if (ride < _stepCap)
                    want = Mathf.Max(want, 2f);
                else
                    _stepUp = 0f;
            }
            // --- pull the cart down onto the ground it rides over
            if (!float.IsNaN(under) && _stepUp <= 0f)
            {
                float slack = _climbing ? 0.35f : 0.12f;
                if (ride > slack)
                    want = Mathf.Min(want, -Mathf.Min((ride - 0.05f) * 6f, 3f));
                else if (!_climbing && ride > -0.02f)
                    want = Mathf.Min(want, 0f);
            }
            Vector3 v = _rb.linearVelocity;
            // The vertical speed is moved towards the target rather than set,
            // more gently with players aboard.
            float rate = _riders > 0 ? 8f : 25f;
            _rb.linearVelocity = new Vector3(v.x,
                Mathf.MoveTowards(v.y, want, rate * Time.fixedDeltaTime), v.z);
            // A lift against the weight of the cart, its load and its riders
            // while it is near the ground or stepping up.
            float clearing = ride > 0.15f && _stepUp <= 0f ? 0f : Cfg.ApStairsAssist.Value;
            _rb.AddForce(Vector3.up * (LoadWeight() + _riderMass) * -Physics.gravity.y * clearing, ForceMode.Force);
        }

        // The free distance from a point sideways to the nearest wall.
        private static float SideGap(Vector3 origin, Vector3 dir, float max)
        {
            // Rays hit only the Default layer. The nearest hit not on the cart wins, and max is
            // returned when there is none.
            int n = Physics.RaycastNonAlloc(origin, dir, _sideHits, max, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            float gap = max;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = _sideHits[i];
                if (hit.collider == null || hit.collider.transform.IsChildOf(_cart.transform)) continue;
                if (hit.distance < gap) gap = hit.distance;
            }
            return gap;
        }

        // In a narrow passage the cart is shifted towards its middle.
        private static float CenterShift(Vector3 dir, float remaining)
        {
            float want = 0f;
            try
            {
                // No shift with 1.5 m or less left, while climbing, or without a direction; the
                // target is then 0 and the offset eases back.
                if (remaining > 1.5f && !_climbing && dir.sqrMagnitude > 0.01f)
                {
                    // Cross(up, dir) is the right-hand side of the direction of travel in Unity's
                    // frame.
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    Vector3 from = _cart.transform.position + Vector3.up * (_bottom + 0.45f);
                    float left = SideGap(from, -side, 2.2f) - _halfW;
                    float right = SideGap(from, side, 2.2f) - _halfW;
                    // Half the difference of the clearances, within ±0.5 m, and only when one side
                    // has less than 1.2 m. Left 0.3 and right 0.9 gives +0.3.
                    if (Mathf.Min(left, right) < 1.2f)
                        want = Mathf.Clamp((right - left) * 0.5f, -0.5f, 0.5f);
                }
            }
            catch { want = 0f; }
            // The offset moves at 1.2 m/s at most, so the cart slides to the middle and does not
            // jump.
            _centerOff = Mathf.MoveTowards(_centerOff, want, 1.2f * Time.fixedDeltaTime);
            return _centerOff;
        }

        // Whether a box cast hits anything but the cart itself, players and
        // the items the cart holds.
        private static bool HopBlocked(Vector3 origin, Vector3 half, Vector3 dir, Quaternion rot, float dist, int mask, bool skipTouching)
        {
            int n = Physics.BoxCastNonAlloc(origin, half, dir, _hopHits, rot, dist, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _hopHits[i].collider;
                if (c == null) continue;
                // With skipTouching, hits at distance zero are ignored; the box already overlaps
                // these where the cast starts.
                if (skipTouching && _hopHits[i].distance <= 0.001f) continue;
                Rigidbody body = c.attachedRigidbody;
                if (body == _rb || c.transform.IsChildOf(_cart.transform)) continue;
                // Players, standing or tumbling, never block. Bodies the cart holds are skipped
                // through _held.
                if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerTumble>() != null) continue;
                if (body != null && _held != null)
                {
                    bool carried = false;
                    for (int k = 0; k < _held.Count; k++)
                        if (_held[k].Body == body) { carried = true; break; }
                    if (carried) continue;
                }
                return true;
            }
            return false;
        }

        // Looks for a height at which the cart can rise, fly over to the
        // landing spot and set down on it without hitting anything.
        private static bool HopClear(Vector3 land, out float hover)
        {
            hover = 0f;
            Vector3 pos = _cart.transform.position;
            int walls = LayerMask.GetMask("Default");
            int all = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
            Quaternion rot = Quaternion.Euler(0f, _cart.transform.eulerAngles.y, 0f);
            // The box is the cart padded 5 cm on each side and 15 cm in half-height.
            Vector3 half = new Vector3(_halfW + 0.05f, _height * 0.5f + 0.15f, _halfL + 0.05f);
            float lift = _bottom + 0.05f + half.y;
            Vector3 flat = F(land - pos);
            float dist = flat.magnitude;
            // A landing closer than 0.3 m on the flat is not worth a hop.
            if (dist < 0.3f) return false;
            // Tries up to 13 heights, 0.3 m apart, from 0.45 m above the higher of start and
            // landing. A blocked climb ends the search, since any higher try would climb through
            // the same ceiling. A blocked crossing or descent tries the next height.
            for (float extra = 0f; extra <= 3.6f; extra += 0.3f)
            {
                float top = Mathf.Max(pos.y, land.y) + 0.45f + extra;
                if (HopBlocked(pos + Vector3.up * lift, half, Vector3.up, rot, top - pos.y, walls, true))
                    break;
                if (HopBlocked(new Vector3(pos.x, top + lift, pos.z), half, flat / dist, rot, dist, all, false))
                    continue;
                float drop = top - land.y - 0.1f;
                if (drop > 0.05f && HopBlocked(new Vector3(land.x, top + lift, land.z), half, Vector3.down, rot, drop, all, false))
                    continue;
                hover = top;
                return true;
            }
            return false;
        }

        // Free, flat ground on the route to set the cart down on.
        private static bool LandingOnRoute(float from, float to, bool pastSlope, out Vector3 land)
        {
            land = Vector3.zero;
            float startY = AimPoint(0f).y;
            float yaw = _cart.transform.eulerAngles.y;
            // Route points are sampled every 0.4 m between from and to. The first that passes
            // every test is used.
            for (float along = from; along <= to; along += 0.4f)
            {
                Vector3 p = AimPoint(along);
                if (pastSlope)
                {
                    // Only past the slope, where the route is level again.
                    Vector3 back = AimPoint(along - _halfL - 0.2f);
                    Vector3 ahead = AimPoint(along + _halfL + 0.2f);
                    // Past a slope, the point half a cart length behind must sit at least 0.4 m
                    // off the start height, and the point as far ahead must be within 0.12 m of
                    // it, so the cart sets down on a level stretch beyond the climb.
                    if (Mathf.Abs(back.y - startY) < 0.4f || Mathf.Abs(ahead.y - back.y) > 0.12f) continue;
                }
                float ground = GroundAt(p, p.y + 1f, 2.5f);
                // Ground is searched from 1 m above the route down 2.5 m, and must lie within 0.5
                // m of the route's height.
                if (float.IsNaN(ground) || Mathf.Abs(ground - p.y) > 0.5f) continue;
                if (!FootFree(new Vector3(p.x, ground + 0.2f + _height * 0.5f, p.z), yaw)) continue;
                if (!GroundUnder(p, ground, 0.25f)) continue;
                // The landing point is the transform position that leaves the cart bottom 3 cm
                // above the ground.
                land = new Vector3(p.x, ground - _bottom + 0.03f, p.z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fails without any state change when no free height exists. Otherwise it stores landing,
        /// height, yaw and timers for the flight, waits for the pause through _airHoldUntil, clears
        /// climb, step and stall state and enters St.Flying. Exceptions return false.
        /// </summary>
        private static bool StartHop(Vector3 land, string why, string tell, float pause)
        {
            try
            {
                float hover;
                if (!HopClear(land, out hover))
                {
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + why + " - no free way through the air to "
                        + land.ToString("0.0") + " (a low ceiling or something in the way)");
                    return false;
                }
                _airHop = true;
                _airLand = land;
                _airHover = hover;
                _airYaw = _cart.transform.eulerAngles.y;
                _airPhase = 0;
                _airStart = Time.time;
                _airCheck = Time.time;
                _airStuck = 0f;
                _airWhy = null;
                _airHoldUntil = Time.time + pause;
                _climbing = false;
                _stepUp = 0f;
                _stall = 0f;
                _gas = 0f;
                _st = St.Flying;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + why + " - standing still " + pause.ToString("0.0")
                    + " s, then lifting " + (hover - _cart.transform.position.y).ToString("0.0") + " m and flying "
                    + Flat(land, _cart.transform.position).ToString("0.0") + " m along the route to " + land.ToString("0.0")
                    + (_riders > 0 ? ", " + _riders + " player(s) aboard" : "")
                    + (_held != null ? ", " + _held.Count + " item(s) held" : ""));
                Tell(tell, false);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AUTO] hop: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the current spot as the new stuck reference, takes one off _reverses but never
        /// below zero, and returns to planning from here.
        /// </summary>
        private static void EndHop(string how)
        {
            _airHop = false;
            _stuckRef = _cart.transform.position;
            _stuckRefTime = Time.time;
            _reverses = Mathf.Max(0, _reverses - 1);
            _lastPlan = Time.time;
            _st = St.Planning;
            _planStart = Time.time;
            Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + how + ", driving on from here");
        }

        // Flies over a cart standing in the way, unless that one is driven too.
        private static bool HopOverCart(PhysGrabCart other, float along)
        {
            try
            {
                // The 2 s throttle is stamped before the checks, so failed attempts wait too.
                if (other == null || Time.time < _hopNext) return false;
                _hopNext = Time.time + 2f;
                float otherAlong;
                // A cart that the autopilot drives is never flown over.
                if (AutopilotFleet.Driven(other, out otherAlong)) return false;
                // Landing is searched from two cart half-lengths plus 0.6 m past the other cart,
                // over 4 m. With along 1.5 and _halfL 0.6, that is 3.3 to 7.3 m.
                float from = along + _halfL * 2f + 0.6f;
                Vector3 land;
                if (!LandingOnRoute(from, from + 4f, false, out land))
                {
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": another cart in the way - no free ground behind it on the route to set down on");
                    return false;
                }
                return StartHop(land, "another cart in the way", "flying over the other cart", 0.3f);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches 1.2 to 16 m ahead for level ground past the slope, then pauses 0.6 s before
        /// lifting.
        /// </summary>
        private static bool HopStairs()
        {
            try
            {
                Vector3 land;
                if (!LandingOnRoute(1.2f, 16f, true, out land))
                {
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": the stairs can not be driven - no flat, free ground found behind them on the route");
                    return false;
                }
                return StartHop(land, "the stairs can not be driven", "flying up the stairs", 0.6f);
            }
            catch
            {
                return false;
            }
        }
    }
}
