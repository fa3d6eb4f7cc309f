/*
 * Drives one chosen cart for the host and keeps every piece of its state in static fields: the
 * cart, its goal and route, per-run timers, and the riders it is carrying. Carts finds the active
 * carts at most every half second and numbers them per level through LabelCarts. Select and
 * PickNextCart choose a cart by its 1-based place in that list. Keys reads the host's keys each
 * frame, starts building the cart map 2 s into a level, and passes jobs to Command; GuestKeys
 * sends the same keys to the host as request codes. While a cart drives, MarkRoute grades the
 * route's waypoints for MarkAhead, UpdateRiders weighs the players standing on top, and HoldLying
 * pins lying players in place until LetGoOfLying releases them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace LobbyWarden
{
    internal static partial class Autopilot
    {
        private const float StepsAimDistance = 0.7f;                 // aim this far past the top of a step face
        /// <summary>
        /// Ref multiplies the half length by this to get the lead offset, so a cart with _halfL 0.8
        /// measures its range from 0.72 m ahead of its middle.
        /// </summary>
        private const float CrawlPace = 0.9f;                        // the reference point sits this share of the half length ahead of the middle

        private static string _blockerDesc; // plain words for what the bumped piece stopped on (why diagnostics)
        private static PhysGrabCart _cart;
        private static Rigidbody _rb;
        private static PhysGrabObject _pgo;
        private static int _number;
        private static Vector3 _goal;
        private static Transform _follow;   // a drifting transform (the truck) outranks _goal every tick
        private static PlayerAvatar _followAvatar; // a player to follow outranks _goal every tick
        private static ExtractionPoint _extraction;
        private static bool _extInside;
        private static bool _extPressed;
        private static bool _straightIn;
        private static float _planStart;    // when this run started
        private static float _lastPlan;
        private static float _prebakeTry;   // when the early build of this level's map may be tried next
        private static int _doorTries;
        private static int _stairTries;
        private static int _climbTries;
        private static Vector3 _doorSpot;
        private static Vector3 _stairSpot;
        private static bool _reverseStraight;
        private static List<Vector3> _path;
        private static int _seg;             // following from _path[_seg - 1] to _path[_seg]
        private static float _segT;
        private static float _offPath;
        private static float _pathHeight;
        private static int _rejected;
        private static float _failTime;
        private static Vector3 _failGoal;
        private static Vector3 _failPos;
        private static float _followCheck;
        /// <summary>
        /// Ref flips the sign of the lead offset and Support flips its look-ahead direction from
        /// this flag.
        /// </summary>
        private static bool _facingBack;    // the cart is running base-first
        /// <summary>
        /// While set, Support also reads both ends of the cart and one point ahead of it.
        /// </summary>
        private static bool _climbing;      // true while crossing steps
        private static float _yawCmd;
        /// <summary>
        /// Support stretches its look-ahead with this value while climbing, and DrivenSpeed hands
        /// it out.
        /// </summary>
        private static float _cmdSpeed;      // drive speed this tick
        private static float _load;
        private static float _stall;
        private static float _stepUp;
        private static float _nextProbe;
        private static float _blockedSince;
        private static float _clearSince;
        private static float _lastYieldMsg;
        private static float _reverseUntil;
        private static float _lastDoor;
        private static float _lastStraight;
        private static Vector3 _blockerPos;
        private static bool _blockerAtGoal;
        private static Vector3 _stuckRef;
        private static float _stuckRefTime;
        private static int _reverses;
        private static Vector3 _reverseDir;
        private static float _lastDiag;
        private static bool _prebaked;       // the map for this level was asked for ahead of time
        /// <summary>
        /// Keys builds it as generator id * 31 + level id * 7 + levels completed. A change clears
        /// _inLevelFrom, _prebaked and _prebakeTry, so the early map build is tried again for the
        /// new level.
        /// </summary>
        private static int _levelId;         // run + generator fingerprint: reset here when a level gets rebuilt
        private static bool _slippery;
        private static bool _posDrive;
        private static float _unresp;
        private static float _diagNext;
        private static float _tripStart;
        private static Vector3 _diagPos;
        /// <summary>
        /// UpdateRiders compares the new count with this one, so its log line is written only when
        /// the number of riders changes.
        /// </summary>
        private static int _riders;          // players standing/riding on the cart right now (recounted by UpdateRiders)
        private static float _riderMass;     // weight of the riders
        private static Rigidbody _dampRb;     // the rigidbody whose damping was dialed down (null = nothing dialed down now)
        private static float _dampLin;         // that body's own linear damping, put back when nothing is held
        private static float _slowUntil;
        private static float _lastDetour;
        private static float _crawlSince;
        private static float _endExt;
        private static float _paceWant;
        private static float _creatureLog;
        private static int _detours;
        private static float _noticeEnd;
        private static float _hudTotal;
        private static float _hudRemaining;
        private static float _hudUntil;
        private static int _hudMode;
        // The level generator the current cart numbering was made for.
        private static object _labelGen;
        /// <summary>
        /// PressFor sets this only while one Press call runs and clears it in a finally block.
        /// </summary>
        private static PlayerAvatar _commandAs; // the avatar a host command is for (null = the host)
        private static GUIStyle _hudText;   // cached label style for the mode line
        private const string HudKey = "lw.hud";
        private static float _hudPubAt;
        private static int _gMode;
        private static float _gRemaining;
        private static float _gTotal;
        private static float _gNoticeEnd;
        private static float _gReadAt;       // last read, unscaled
        private const float OpenDistance = 5f;
        private const float FrontDistance = 4f;
        private static bool _frontGoal;
        private static bool _viaOn;
        private static Vector3 _via;
        private static float _ownRouteAt;
        private static float _cargoAt;
        private static List<Held> _held;
        private static float _stuckDiagAt;
        private static float _gas;
        private static float _centerOff;
        private static bool _airUsed;
        private static int _airPhase;
        private static Vector3 _airLand;
        private static Vector3 _airPlayerAt;
        private static float _airHover;
        private static float _airStart;
        private static float _airCheck;
        private static float _airStuck;
        private static float _stepCap;
        private static string _airWhy;
        private static bool _airHop;
        private static float _airHoldUntil;
        private static float _hopNext;
        private static float _airYaw;
        private static bool _blockerLiving;
        private static Collider _blockerCol;
        private static float _ramUntil;
        private static float _ramLog;

        private const int MaxPoleFixes = 8;

        private static int _poleFixes;
        private static bool _cleanRetry;
        private static float _edgeLog;     // last edge-shift line (anti-spam)
        private static Vector3 _dropSpot;
        private static int _dropTries;
        private static float _pushLog;      // last push diagnostics (anti-spam)

        private const int DoorRetries = 3;

        private static bool _trailBack;
        /// <summary>
        /// Each of these reads its config entry on every access, so a change in the options applies
        /// the next time it is read.
        /// </summary>
        private static float Lookahead { get { return Cfg.ApLookahead.Value; } }
        private static float BendPace { get { return Cfg.ApCornerSpeed.Value; } }                      // drive speed at a sharp corner
        private static float StepsPace { get { return Cfg.ApStairsSpeed.Value; } }
        private static float HingePace { get { return Cfg.ApDoorSpeed.Value; } }                      // drive speed while a door is pushed open
        private static float BlockedReplan { get { return Cfg.ApBlockedReplan.Value; } }                   // how long the way must stay blocked
        private static float QuickReplan { get { return Cfg.ApQuickReplan.Value; } }
        private static float ClearBeforeResume { get { return Cfg.ApClearTime.Value; } }
        private static float BlockedAreaLife { get { return Cfg.ApBlockedLife.Value; } }


        /// <summary>
        /// Falls through three cases: no cart yet, a cart with no job (idle), or the job's wording
        /// followed by the cart's label number and value.
        /// </summary>
        internal static string Status
        {
            get
            {
                if (_cart == null) return "no cart picked";
                if (_job == Job.None) return "idle (cart " + _number + ", " + CartName(_cart) + ")";
                return JobName(_job) + " (cart " + _number + ", " + CartName(_cart) + ")";
            }
        }
        /// <summary>The cart the autopilot is driving right now, or null when it
        /// is doing nothing.</summary>
        internal static PhysGrabCart DrivenCart
        {
            // Null unless a job is set and the state is Driving or Flying, so a cart that is only
            // picked, or whose job is winding down in another state, is not reported.
            get { return _job != Job.None && (_st == St.Driving || _st == St.Flying) ? _cart : null; }
        }
        /// <summary>The speed the driven cart is being set to this tick.</summary>
        internal static float DrivenSpeed { get { return _cmdSpeed; } }
        /// <summary>True while the given job is running.</summary>
        internal static bool IsActive(Job j) { return _job == j && _st != St.Idle; }
        /// <summary>
        /// A missing config entry counts as off.
        /// </summary>
        private static bool FrontOn { get { return Cfg.ApLeadFront != null && Cfg.ApLeadFront.Value; } }
        internal static PhysGrabCart CurrentCart { get { return _cart; } }
        /// <summary>
        /// True only when the flag and width lists both hold exactly one entry per waypoint.
        /// MarkAhead relies on this before it indexes _flags by waypoint.
        /// </summary>
        private static bool Marked
        {
            get
            {
                return _path != null && _flags != null && _room != null
                   && _flags.Count == _path.Count && _room.Count == _path.Count;
            }
        }

        /// <summary>Whether a waypoint inside <paramref name="ahead"/> metres
        /// along the path from the cart carries the given flag (1 = door,
        /// 2 = narrow); always false while nothing has been marked for this
        /// route yet.</summary>
        private static bool MarkAhead(float ahead, byte mask)
        {
            if (!Marked)
            {
                return false;
            }
            Vector3 at = F(_cart.transform.position);
            // The scan starts at the waypoint the cart is heading for. The i > _seg + 1 test means
            // that waypoint and the next one are always checked whatever their distance. After
            // them the scan stops at the first waypoint farther than ahead from the cart. Example:
            // with ahead 3 and _seg 2, waypoints 2 and 3 are always read, 4 only when it is within
            // 3 m, and a closer waypoint 5 behind a far waypoint 4 is never reached.
            for (int i = Mathf.Max(0, _seg); i < _path.Count; i++)
            {
                if (i > _seg + 1 && (F(_path[i]) - at).magnitude > ahead)
                {
                    break;
                }
                if ((_flags[i] & mask) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Grades the route's waypoints into one byte each (door/narrow)
        /// and one clear width each.</summary>
        private static void MarkRoute()
        {
            // Both lists are emptied on every call, so marks from an earlier route never carry
            // over to the new one.
            if (_flags == null) _flags = new List<byte>();
            if (_room == null) _room = new List<float>();
            _flags.Clear();
            _room.Clear();
            // Returns with both lists empty when smart routing is off or the route has fewer than
            // two points, and MarkAhead then finds no flag.
            if (!CartNav.SmartRoute || _path == null || _path.Count < 2) return;
            NavMeshQueryFilter qf = CartNav.FilterOfMesh(_mesh);
            float radius = CartNav.RadiusOfMesh(_mesh);
            // The marking runs inside CartNav.WithMaps with the filter and radius of the mesh this
            // route was planned on; the delegate hands back _flags as its result.
            CartNav.WithMaps(delegate()
            {
                CartRoute.Mark(_path, qf, _halfW, radius, _flags, _room);
                return _flags;
            });
            // Clearing both lists together keeps them the same length.
            if (!Marked) // a door/narrow count must match path length
            {
                _flags.Clear();
                _room.Clear();
                return;
            }
            int doorCount = 0;
            int narrowCount = 0;
            // A waypoint carrying both the door bit and the choke bit is counted as a door only,
            // because of the else-if.
            for (int i = 0; i < _flags.Count; i++)
            {
                if ((_flags[i] & CartRoute.Door) != 0)
                {
                    doorCount++;
                }
                else if ((_flags[i] & CartRoute.Choke) != 0)
                {
                    narrowCount++;
                }
            }
            if (doorCount + narrowCount > 0)
            {
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": route marks - " + doorCount + " point(s) at a door, " + narrowCount + " narrow point(s): slower there");
            }
        }

        /// <summary>World position the cart's range is measured from: the
        /// middle, or a point toward the leading end when that option is on.</summary>
        private static Vector3 Ref()
        {
            Vector3 center = _cart.transform.position;
            if (!FrontOn)
            {
                return center;
            }
            // Falls back to the middle when the forward vector read through F is near zero length.
            Vector3 towards = F(_cart.transform.forward);
            if (towards.sqrMagnitude < 0.0001f)
            {
                return center;
            }
            // Example: with _halfL 1.0 the point sits 0.9 m forward of the middle, or 0.9 m behind
            // it while running base-first.
            return center + towards.normalized * ((_facingBack ? -_halfL : _halfL) * CrawlPace);
        }

        /// <summary>How many players are standing on top of the cart and the weight
        /// they add, throttled to about once every <c>0.15 s</c>.</summary>
        private static void UpdateRiders()
        {
            // Uses scaled Time.time, so the 0.15 s spacing stretches or shrinks with the game's
            // time scale.
            if (Time.time - _ridersAt < 0.15f)
            {
                return;
            }
            _ridersAt = Time.time;
            int riders = 0;
            float mass = 0f;
            // The id set is rebuilt from scratch on each pass, so a player who steps off drops out
            // of it on the next recount.
            _riderIds.Clear();
            try
            {
                foreach (PlayerAvatar avatar in Game.Players())
                {
                    if (avatar == null || Game.IsDead(avatar))
                    {
                        continue;
                    }
                    // A player counts when his position, in the cart's own space, lies inside its
                    // footprint plus 0.05 m and between 0.3 m below and 1.6 m above the cart's
                    // bottom. With _halfW 0.5, x 0.54 counts and x 0.56 does not.
                    Vector3 loc = _cart.transform.InverseTransformPoint(avatar.transform.position);
                    if (Mathf.Abs(loc.x) > _halfW + 0.05f
                        || Mathf.Abs(loc.z) > _halfL + 0.05f
                        || loc.y < _bottom - 0.3f || loc.y > _bottom + 1.6f)
                    {
                        continue;
                    }
                    riders++;
                    _riderIds.Add(avatar.GetInstanceID());
                    Rigidbody body = Game.Get<Rigidbody>(avatar, "rb", null);
                    if (body == null)
                    {
                        body = avatar.GetComponentInChildren<Rigidbody>();
                    }
                    // A found body adds its mass, raised to at least 0.5, and a player with no
                    // body found adds 1.5. Example: bodies of 0.3 and 2.0 give 0.5 + 2.0 = 2.5.
                    mass += body != null ? Mathf.Max(0.5f, body.mass) : 1.5f;
                }
            }
            catch
            {
            }
            // An exception inside the loop ends the count early, and whatever was counted up to
            // that point is stored below.
            if (riders != _riders)
            {
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + riders + " player(s) in the cart" + (riders > 0 ? " - carried as if weightless (+" + mass.ToString("0.0") + " cancelled), full speed, a softer pull-away and braking" : ""));
            }
            _riders = riders;
            _riderMass = mass;
        }

        /// <summary>Switches off collisions between a lying player's colliders and
        /// the cart's own colliders, remembering each pair (Off) so they can be
        /// switched back on later.</summary>
        private static void NoTouch(Lying l)
        {
            try
            {
                // Uses the tumble's own collider array when it has entries, and otherwise every
                // collider under it, inactive ones included.
                Collider[] bits = l.Tum.colliders != null && l.Tum.colliders.Length > 0
                   ? l.Tum.colliders : l.Tum.GetComponentsInChildren<Collider>(true);
                // Every cart collider is paired with every body collider, skipping a collider
                // paired with itself. Six cart colliders and four body colliders give 24 pairs,
                // each recorded in l.Off so exactly those pairs can be handed back later.
                foreach (Collider mine in _cart.GetComponentsInChildren<Collider>(true))
                {
                    foreach (Collider bit in bits)
                    {
                        if (mine != null && bit != null && mine != bit)
                        {
                            Physics.IgnoreCollision(mine, bit, true);
                            PinRestore.Retake(mine, bit);
                            l.Off.Add(new KeyValuePair<Collider, Collider>(mine, bit));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Every player lying down inside the cart is held at the spot
        /// where he lay down, moving with the cart, with collisions against the
        /// cart switched off. Let go of as soon as he stands up, is grabbed or dies.</summary>
        private static void HoldLying()
        {
            try
            {
                if (_lying == null)
                {
                    _lying = new List<Lying>();
                }
                foreach (PlayerAvatar avatar in Game.Players())
                {
                    // Only a living player who is tumbling and has a tumble rigidbody can be taken
                    // up.
                    if (avatar == null || Game.IsDead(avatar) || avatar.tumble == null || !avatar.tumble.isTumbling || avatar.tumble.rb == null)
                    {
                        continue;
                    }
                    // A player who is already held is skipped, so he is never added twice and his
                    // first pose is kept.
                    if (_lying.Any(l => l.Tum == avatar.tumble))
                    {
                        continue;
                    }
                    // Uses a looser box than UpdateRiders: 0.1 m past the footprint and up to 1.8
                    // m above the bottom.
                    Vector3 local = _cart.transform.InverseTransformPoint(avatar.tumble.rb.position);
                    if (Mathf.Abs(local.x) > _halfW + 0.1f || Mathf.Abs(local.z) > _halfL + 0.1f || local.y < _bottom - 0.3f || local.y > _bottom + 1.8f)
                    {
                        continue;
                    }
                    // Position and rotation are stored relative to the cart. Each later pass
                    // rebuilds the world pose from them, so the body moves and turns with the
                    // cart.
                    var l = new Lying { Tum = avatar.tumble, Local = local, Turn = Quaternion.Inverse(_cart.transform.rotation) * avatar.tumble.rb.rotation };
                    NoTouch(l);
                    _lying.Add(l);
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + Game.NameOf(avatar) + " lies down in the cart - held in the cart while it drives (cart and body do not bump, so he can stand up any time)");
                }
                // Walks backwards so that RemoveAt does not shift an entry that has not been
                // visited yet.
                for (int i = _lying.Count - 1; i >= 0; i--)
                {
                    Lying l = _lying[i];
                    PlayerTumble tum = l.Tum;
                    // The player counts as taken as soon as anyone grabs his body.
                    bool taken = tum != null && tum.physGrabObject != null && tum.physGrabObject.playerGrabbing != null && tum.physGrabObject.playerGrabbing.Count > 0;
                    if (tum == null || tum.rb == null || !tum.isTumbling || taken || tum.playerAvatar == null || Game.IsDead(tum.playerAvatar))
                    {
                        PinRestore.Later(l.Off);
                        _lying.RemoveAt(i);
                        continue;
                    }
                    tum.rb.position = _cart.transform.TransformPoint(l.Local);
                    tum.rb.rotation = _cart.transform.rotation * l.Turn;
                    // Velocities are copied from the cart only when the body is not kinematic.
                    if (!tum.rb.isKinematic)
                    {
                        tum.rb.linearVelocity = _rb.linearVelocity;
                        tum.rb.angularVelocity = _rb.angularVelocity;
                    }
                    if (tum.physGrabObject != null)
                    {
                        // Re-applied on every pass with short times (0.1 s and 0.15 s).
                        tum.physGrabObject.OverrideZeroGravity(0.1f);
                        if (tum.physGrabObject.impactDetector != null)
                        {
                            tum.physGrabObject.impactDetector.ImpactDisable(0.15f);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[AUTO] lying riders: " + e.Message);
                // After an error, holding starts over with an empty list; the players it held are
                // not given back to PinRestore here.
                _lying = new List<Lying>();
            }
        }

        /// <summary>Every player still lying in the cart is let go of: given the
        /// cart's speed, settled back in the cart when still lying, and his
        /// collisions with the cart put back.</summary>
        private static void LetGoOfLying()
        {
            try
            {
                if (_lying != null)
                {
                    foreach (Lying l in _lying)
                    {
                        // The cart's velocity is handed over so the body does not stop dead when
                        // the cart is moving.
                        if (_rb != null && l.Tum != null && l.Tum.rb != null && !l.Tum.rb.isKinematic)
                        {
                            l.Tum.rb.linearVelocity = _rb.linearVelocity;
                        }
                        // A player still lying is settled back at his stored spot in the cart.
                        // Anyone else only gets his collider pairs queued with PinRestore.Later.
                        if (_cart != null && l.Tum != null && l.Tum.isTumbling)
                        {
                            PinRestore.SettleInCart(l.Off, l.Tum, _cart.transform, l.Local, l.Turn);
                        }
                        else
                        {
                            PinRestore.Later(l.Off);
                        }
                    }
                }
            }
            catch
            {
            }
            // The list is replaced even after an exception, so the next HoldLying starts with
            // nobody held.
            _lying = new List<Lying>();
        }

        /// <summary>The highest surface directly below a world point (rays start
        /// 1.4 m above it and reach 3.6 m down), or NaN when nothing hard is there.
        /// The cart's own colliders are skipped.</summary>
        private static float FloorUnder(Vector3 p)
        {
            // The ray reaches from 1.4 m above p to 2.2 m below it, on the Default layer only,
            // with triggers ignored. At most _rayHits.Length hits are read.
            int count = Physics.RaycastNonAlloc(p + Vector3.up * 1.4f, Vector3.down, _rayHits, 3.6f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            float best = float.NaN;
            for (int j = 0; j < count; j++)
            {
                RaycastHit h = _rayHits[j];
                // IsChildOf is also true for the cart's root itself, so every collider on the cart
                // is skipped.
                if (h.collider == null || h.collider.transform.IsChildOf(_cart.transform))
                {
                    continue;
                }
                if (float.IsNaN(best) || h.point.y > best)
                {
                    best = h.point.y;
                }
            }
            return best;
        }

        /// <summary>The highest floor under the cart, sampled along its length;
        /// while climbing the ends and a point ahead are read too.</summary>
        private static float Support()
        {
            Vector3 at = _cart.transform.position;
            Vector3 fwd = F(_cart.transform.forward);
            if (fwd.sqrMagnitude < 0.0001f)
            {
                fwd = Vector3.forward;
            }
            fwd.Normalize();
            float best = float.NaN;
            // Samples points spread along the cart's length at _halfL times each factor in
            // SupportAt and keeps the highest floor found.
            foreach (float f in SupportAt)
            {
                float h = FloorUnder(at + fwd * (_halfL * f));
                if (!float.IsNaN(h) && (float.IsNaN(best) || h > best))
                {
                    best = h;
                }
            }
            // While climbing, a higher reading from an end or the look-ahead point is taken only
            // if it is at most 0.6 m above the base result. Example: base 1.0, an end reads 1.3
            // and is taken, then the point ahead reads 1.5; it is above 1.3 and only 0.5 over the
            // base, so the result is 1.5. A reading of 1.7 would be ignored.
            if (_climbing && !float.IsNaN(best))
            {
                Vector3 towards = _facingBack ? -fwd : fwd;
                // The look-ahead reach grows with drive speed: 0.35 m at 0.5, 0.55 m at 1.5, and
                // capped at 0.6 m from 1.75 up.
                float near = Mathf.Clamp(0.25f + 0.2f * _cmdSpeed, 0.25f, 0.6f);
                float updated = best;
                foreach (float s in new float[] { _halfL, -_halfL })
                {
                    float h = FloorUnder(at + fwd * s);
                    if (!float.IsNaN(h) && h > updated && h - best <= 0.6f)
                    {
                        updated = h;
                    }
                }
                {
                    float ahead = FloorUnder(at + towards * (_halfL + near));
                    if (!float.IsNaN(ahead) && ahead > updated && ahead - best <= 0.6f)
                    {
                        updated = ahead;
                    }
                }
                best = updated;
            }
            return best;
        }

        /// <summary>Switches the driven body's linear damping down to zero, or puts
        /// back what was there before (<paramref name="zero"/> = false).</summary>
        private static void SetDamping(bool zero)
        {
            try
            {
                if (zero)
                {
                    // If a different body was dialed down earlier, for example before the cart
                    // changed, its own damping is put back first.
                    if (_dampRb != null && _dampRb != _rb)
                    {
                        _dampRb.linearDamping = _dampLin;
                        _dampRb = null;
                    }
                    if (_rb == null)
                    {
                        return;
                    }
                    // The original value is stored only once, so repeated zero calls never save 0
                    // as the value to restore.
                    if (_dampRb == null)
                    {
                        _dampRb = _rb;
                        _dampLin = _rb.linearDamping;
                    }
                    _rb.linearDamping = 0f;
                }
                else if (_dampRb != null)
                {
                    _dampRb.linearDamping = _dampLin;
                    _dampRb = null;
                }
            }
            catch
            {
                // After an exception the tracked body is forgotten and is not restored later.
                _dampRb = null;
            }
        }

        private static string JobName(Job j)
        {
            // Job.None and any other job fall to "idle". Press passes these strings through
            // Lang.T.
            switch (j)
            {
                case Job.ToPlayer:
                    return "rolling to you";
                case Job.ToExtraction:
                    return "heading for the extraction";
                case Job.ToTruck:
                    return "heading for the truck";
                case Job.OpenExtraction:
                    return "opening the extraction and driving in";
                default:
                    return "idle";
            }
        }

        /// <summary>The value the cart holds, as shown to the players.</summary>
        private static string CartName(PhysGrabCart c)
        {
            if (c == null)
            {
                return "-";
            }
            // Adds the banked amount to the cart's current haul, with a negative haul counted as
            // 0.
            float total = Round.BankedFor(c) + Mathf.Max(0, c.haulCurrent);
            // The negated test also catches NaN. A total of 0.6 shows "empty", and 1234.7 shows
            // "$1,235" in an English culture.
            if (!(total >= 1f))
            {
                return "empty";
            }
            return "$" + total.ToString("N0");
        }

        internal static string CartLabel(PhysGrabCart c)
        {
            if (c == null)
            {
                return "-";
            }
            // Carts is refreshed first so that a newly appeared cart already has its number.
            Carts();
            // A cart without a number still shows as 1.
            return (c.isSmallCart ? "Pocket cart " : "Cart ") + Mathf.Max(1, LabelOf(c));
        }

        private static int LabelOf(PhysGrabCart c)
        {
            int label;
            if (c == null || !_label.TryGetValue(c.GetInstanceID(), out label))
            {
                return 0;
            }
            return label;
        }

        /// <summary>Gives every cart that has no number yet the next one of its
        /// group (big carts and pocket carts are counted apart). The numbering
        /// starts over when the level changes.</summary>
        private static void LabelCarts(List<PhysGrabCart> carts)
        {
            int levelNo = 0;
            try
            {
                // If the call throws, levelNo stays 0, which still differs from a real level's
                // value.
                levelNo = SemiFunc.RunGetLevelsCompleted() + 1;
            }
            catch
            {
            }
            object gen = LevelGenerator.Instance;
            // A new level number or a different generator object wipes every number, and both
            // groups count again from 1.
            if (levelNo != _labelLevelNo || gen != _labelGen)
            {
                _labelLevelNo = levelNo;
                _labelGen = gen;
                _label.Clear();
                _nextBig = 1;
                _nextSmall = 1;
            }
            // Big carts are numbered first, then pocket carts, each from its own counter.
            foreach (bool small in new bool[] { false, true })
            {
                // Only carts with no number yet are ordered, by x, then z, then instance id. Two
                // new big carts at x -3 and x 5 get 1 and 2, while a third found later gets 3
                // wherever it stands.
                List<PhysGrabCart> fresh = carts
                    .Where(c => c.isSmallCart == small && !_label.ContainsKey(c.GetInstanceID()))
                    .OrderBy(c => c.transform.position.x)
                    .ThenBy(c => c.transform.position.z)
                    .ThenBy(c => c.GetInstanceID())
                    .ToList();
                foreach (PhysGrabCart c in fresh)
                {
                    int number;
                    if (!small)
                    {
                        number = _nextBig;
                        _nextBig = number + 1;
                    }
                    else
                    {
                        number = _nextSmall;
                        _nextSmall = number + 1;
                    }
                    _label[c.GetInstanceID()] = number;
                }
            }
        }

        private static bool InSlot(PhysGrabCart c)
        {
            try
            {
                // Any exception while reading the equip state counts as not equipped.
                ItemEquippable equippable = c.GetComponent<ItemEquippable>();
                return equippable != null && equippable.IsEquipped();
            }
            catch
            {
                return false;
            }
        }

        private static int CartOrder(PhysGrabCart c)
        {
            int label = LabelOf(c);
            if (label <= 0)
            {
                // A cart with no number sorts after every numbered one.
                return int.MaxValue;
            }
            return label;
        }

        /// <summary>The carts in this level, big ones first, then by number;
        /// refreshed at most every 0.5 s.</summary>
        internal static List<PhysGrabCart> Carts()
        {
            try
            {
                // Throttled on unscaled time, so the half-second spacing holds even when the
                // game's time scale changes.
                if (Time.unscaledTime - _cartListAt > 0.5f)
                {
                    _cartListAt = Time.unscaledTime;
                    // A missing config entry counts as pocket carts allowed.
                    bool pockets = Cfg.ApPocketCarts == null || Cfg.ApPocketCarts.Value;
                    List<PhysGrabCart> found = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)
                        .Where(c => c != null && c.gameObject.activeInHierarchy)
                        .ToList();
                    // Numbers are handed out over every active cart, pocket carts included, before
                    // the option filters them, so pocket numbering does not depend on the option.
                    LabelCarts(found);
                    // Big carts first, then by number, with ties broken by descending instance id.
                    // If an exception occurs, the previous list is returned.
                    _cartList = found
                        .Where(c => pockets || !c.isSmallCart)
                        .OrderBy(c => c.isSmallCart ? 1 : 0)
                        .ThenBy(c => CartOrder(c))
                        .ThenByDescending(c => c.GetInstanceID())
                        .ToList();
                }
            }
            catch
            {
            }
            return _cartList;
        }

        internal static int SelectedNumber()
        {
            if (_cart == null)
            {
                return 0;
            }
            // Returns the cart's 1-based place in the list, or 0 when no cart is picked or the
            // picked cart has been filtered out.
            int index = Carts().IndexOf(_cart);
            if (index >= 0)
            {
                return index + 1;
            }
            return 0;
        }

        internal static string Select(int number)
        {
            List<PhysGrabCart> carts = Carts();
            // number is a place in the Carts list, not a cart's label.
            if (number < 1 || number > carts.Count)
            {
                return "There is no cart " + number + ".";
            }
            // With the fleet on, switching is left to AutopilotFleet. Otherwise a running job is
            // stopped before the cart changes.
            if (AutopilotFleet.On)
            {
                if (_cart != carts[number - 1])
                {
                    AutopilotFleet.SwitchTo(carts[number - 1]);
                }
            }
            else if (_cart != null && _cart != carts[number - 1] && _job != Job.None)
            {
                Stop("picked another cart");
            }
            _cart = carts[number - 1];
            // _number comes from the label and not from the list place, so list place 3 can show
            // as "Pocket cart 1".
            _number = Math.Max(1, LabelOf(_cart));
            Plugin.Log.LogInfo("[AUTO] controlling " + CartLabel(_cart) + " (" + CartName(_cart) + ")");
            return CartLabel(_cart) + ": " + CartName(_cart);
        }

        internal static string PickNextCart()
        {
            List<PhysGrabCart> carts = Carts();
            if (carts.Count == 0)
            {
                _cart = null;
                return "No cart in this level.";
            }
            // Moves to the next place and wraps around. With 3 carts and the current one at index
            // 2, (2 + 1) % 3 + 1 = 1. With no cart picked, or a cart not in the list, IndexOf
            // gives -1 and place 1 is chosen.
            string msg = Select(((_cart == null ? -1 : carts.IndexOf(_cart)) + 1) % carts.Count + 1);
            Tell(msg, false);
            return msg;
        }

        private static bool Pressed(KeyCode key)
        {
            // A key set to None never fires.
            return key != KeyCode.None && InputCompat.GetKeyDown(key);
        }

        /// <summary>The host's keys, read every frame; also starts the cart map
        /// early once a level has been up for 2 s.</summary>
        internal static void Keys()
        {
            try
            {
                // Runs before the enable check, so it is called on every frame even when the
                // autopilot is off.
                DrawNoticeLine();
                // The keys work only with the option on, as host, and inside a level. Leaving any
                // of these clears the early-build state.
                bool on = Cfg.AutopilotEnabled != null && Cfg.AutopilotEnabled.Value && Game.IsHost() && Game.InLevel();
                if (!on)
                {
                    _inLevelFrom = -1f;
                    _prebaked = false;
                }
                int levelId = 0;
                try
                {
                    LevelGenerator gen = LevelGenerator.Instance;
                    RunManager run = RunManager.instance;
                    levelId = (gen != null ? gen.GetInstanceID() : 0) * 31
                        + (run != null && run.levelCurrent != null ? run.levelCurrent.GetInstanceID() : 0) * 7
                        + (run != null ? run.levelsCompleted : 0);
                }
                catch
                {
                }
                if (levelId != _levelId)
                {
                    _levelId = levelId;
                    _inLevelFrom = -1f;
                    _prebaked = false;
                    _prebakeTry = 0f;
                }
                // Navigation keeps ticking while a job is still set, even after the autopilot is
                // switched off.
                if (on || _job != Job.None)
                {
                    CartNav.Tick();
                }
                if (!on)
                {
                    return;
                }
                if (!_prebaked)
                {
                    if (_inLevelFrom < 0f)
                    {
                        _inLevelFrom = Time.unscaledTime;
                    }
                    else if (Time.unscaledTime - _inLevelFrom > 2f && Time.unscaledTime > _prebakeTry && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
                    {
                        _prebakeTry = Time.unscaledTime + 1f;
                        CartNav.MakeSureMapReady(_halfW);
                        // The build counts as started only if the map is busy or ready; otherwise
                        // it is retried a second later.
                        if (CartNav.Busy || CartNav.Ready)
                        {
                            _prebaked = true;
                            Plugin.Log.LogInfo("[AUTO] cart map is being made ahead, " + (Time.unscaledTime - _inLevelFrom).ToString("0.0") + " s into the level (the first key press does not have to wait for it)");
                        }
                    }
                }
                // Open menus, typing and chat block the command keys, but the early build above
                // has already run.
                if (HostMenu.IsOpen || HostMenu.Typing || Game.ChatOpen())
                {
                    return;
                }
                // Each key is checked on its own, so several commands can fire in the same frame.
                if (Pressed(Cfg.KeyCartToMe.Value))
                {
                    Command(Job.ToPlayer);
                }
                if (Pressed(Cfg.KeyCartToExtraction.Value))
                {
                    Command(Job.ToExtraction);
                }
                if (Pressed(Cfg.KeyCartToTruck.Value))
                {
                    Command(Job.ToTruck);
                }
                if (Pressed(Cfg.KeyCartOpenExtraction.Value))
                {
                    Command(Job.OpenExtraction);
                }
                if (Pressed(Cfg.KeyCartSelect.Value))
                {
                    PickNextCart();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[AUTO] keys: " + e.Message);
            }
        }

        /// <summary>A guest's keys: each one is sent to the host as a request.</summary>
        internal static void GuestKeys()
        {
            try
            {
                if (!PhotonNetwork.InRoom || !Game.InLevel() || HostMenu.IsOpen || HostMenu.Typing || Game.ChatOpen())
                {
                    return;
                }
                int request = -1;
                // The else-if chain sends at most one request per frame; the first key in this
                // order wins.
                if (Pressed(Cfg.KeyCartToMe.Value))
                {
                    request = 9;
                }
                else if (Pressed(Cfg.KeyCartToExtraction.Value))
                {
                    request = 10;
                }
                else if (Pressed(Cfg.KeyCartToTruck.Value))
                {
                    request = 11;
                }
                else if (Pressed(Cfg.KeyCartOpenExtraction.Value))
                {
                    request = 12;
                }
                else if (Pressed(Cfg.KeyCartSelect.Value))
                {
                    request = 13;
                }
                // Permission is checked only after a key was pressed, and an unallowed guest sends
                // nothing and logs nothing.
                if (request < 0 || !Perms.AmAllowedCart())
                {
                    return;
                }
                bool sent = Perms.Request(request, "", -1);
                Plugin.Log.LogInfo("[AUTO] guest key: cart request " + request + (sent ? " sent to the host" : " not sent (wait a moment)"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[AUTO] guest keys: " + e.Message);
            }
        }

        internal static string Press(Job job)
        {
            // Each refusal returns the text shown to the player instead of starting anything.
            if (Cfg.AutopilotEnabled == null || !Cfg.AutopilotEnabled.Value)
            {
                return "Turn Cart runner ON  (Cart options)";
            }
            if (!Game.IsHost())
            {
                return "Only the host can drive carts.";
            }
            if (!Game.InLevel())
            {
                return "Start a level first.";
            }
            // A press for the job that is already running is reported as "Cart stopped".
            bool wasActive = IsActive(job);
            Command(job);
            if (wasActive)
            {
                return "Cart stopped.";
            }
            // When the job did not start, the latest notice, if there is one, explains why.
            if (!IsActive(job))
            {
                if (!string.IsNullOrEmpty(_notice))
                {
                    return _notice;
                }
                return "Could not start.";
            }
            return "Cart " + _number + ": " + Lang.T(JobName(job));
        }

        internal static void Stop(string why)
        {
            // Finishes the run with code 0.
            Finish(why, 0);
        }

        internal static string PressFor(Job job, PlayerAvatar who)
        {
            try
            {
                // The avatar is set only for this one call, and the finally block clears it even
                // if Press throws, so later host key presses act for the host.
                _commandAs = who;
                return Press(job);
            }
            finally
            {
                _commandAs = null;
            }
        }
    }
}
