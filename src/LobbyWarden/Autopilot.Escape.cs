using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden
{
    internal static partial class Autopilot
    {
        // The cart's own box, used to test where it can stand.
        private static float _halfW = 0.62f;
        /// <summary>
        /// _halfL, _height and _bottom follow the same box; FootHalf and FootCentre build the test
        /// box from them.
        /// </summary>
        private static float _halfL = 1.13f;
        private static float _height = 1.05f;
        /// <summary>
        /// The test box's underside sits at position.y + _bottom + 0.25, which is 0.25 m below the
        /// cart position with these values.
        /// </summary>
        private static float _bottom = -0.5f;

        /// <summary>
        /// _cartList and _cartListAt are in AutopilotFleet's Shared set, so every cart sees the
        /// same list.
        /// </summary>
        private static List<PhysGrabCart> _cartList = new List<PhysGrabCart>();
        private static float _cartListAt = -99f;

        private enum St { Idle, Planning, Driving, Waiting, BackingUp, Flying }
        internal enum Job { None, ToPlayer, ToExtraction, ToTruck, OpenExtraction }

        private static Job _job = Job.None;
        private static St _st = St.Idle;
        /// <summary>
        /// A readonly HashSet&lt;int&gt;, like _riderIds: AutopilotFleet copies its contents per
        /// cart and never replaces the set itself.
        /// </summary>
        private static readonly HashSet<int> _ignoredObj = new HashSet<int>();
        private static float _arrive = 0.8f;
        private static float _rest = float.NaN;
        private static float _inLevelFrom = -1f;

        /// <summary>
        /// Readonly query buffers like this one are never swapped, so all carts use the same ones.
        /// Hits beyond the array length are dropped.
        /// </summary>
        private static readonly Collider[] _hits = new Collider[24];

        private static readonly HashSet<int> _riderIds = new HashSet<int>();
        private static float _ridersAt = -99f;

        private static float _slowSpeed = 9f;

        private static string _crawlDesc = "";

        private static readonly RaycastHit[] _rayHits = new RaycastHit[8];

        private static string _notice = "";
        /// <summary>
        /// These collections are not readonly, so each cart gets its own new empty instance on its
        /// first drive.
        /// </summary>
        private static List<byte> _flags = new List<byte>();
        private static List<float> _room = new List<float>();
        private static string _mesh = "";
        private class Held { public Rigidbody Body; public Vector3 Local; public Quaternion Turn; }
        private static List<Lying> _lying = new List<Lying>();

        private static readonly float[] SupportAt = { 0f, 0.85f, -0.85f };

        private class Lying
        {
            public PlayerTumble Tum;
            public Vector3 Local;
            public Quaternion Turn;
            public List<KeyValuePair<Collider, Collider>> Off = new List<KeyValuePair<Collider, Collider>>();
        }

        internal struct HudRow { public string Label; public float Remaining, Total; public int Mode; }
        // HUD modes, ints because they travel in "lw.hud" and HudRow.Mode
        internal static class Hud { internal const int None = 0, Run = 1, Done = 2, Error = 3; }
        private static readonly Dictionary<int, int> _label = new Dictionary<int, int>();
        private static int _nextBig = 1, _nextSmall = 1;
        private static int _labelLevelNo = -1;

        private static string _hudPub = "";
        private static string _gRaw = "", _gNotice = "";

        private static readonly Dictionary<int, FleetRoute> _fleetRoutes = new Dictionary<int, FleetRoute>();
        private static readonly RaycastHit[] _sideHits = new RaycastHit[8];
        private static readonly bool FlyOverCarts = false;
        private static readonly RaycastHit[] _hopHits = new RaycastHit[32];
        private static readonly RaycastHit[] _groundHits = new RaycastHit[40];
        private static int _movingMask = -1;
        private static readonly Collider[] _fixedHits = new Collider[64];
        private static readonly Collider[] _extHits = new Collider[256];
        private static bool _markLog = true;
        private static int _blockerMask = -1;

        // Where the cart has been, newest last, for backing out the way it came.
        private static readonly List<Vector3> _trail = new List<Vector3>();
        /// <summary>
        /// Starts true. BestEscape sets it false on entry and true only when some direction had
        /// free ground.
        /// </summary>
        private static bool _escapeFound = true;

        private class FleetRoute
        {
            public PhysGrabCart Cart;
            public List<Vector3> Pts;
            public int Number;
        }

        /// <summary>
        /// A point is added only after a flat move of more than 0.3 m, and only the newest 30 are
        /// kept. A full trail spans over 8.7 m (29 gaps above 0.3 m each).
        /// </summary>
        private static void RecordTrail()
        {
            if (_cart == null)
            {
                return;
            }
            Vector3 here = _cart.transform.position;
            if (_trail.Count == 0 || Flat(_trail[_trail.Count - 1], here) > 0.3f)
            {
                _trail.Add(here);
                if (_trail.Count > 30)
                {
                    _trail.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Works from the newest end and takes the first point between 1.5 and 3.2 m away on the
        /// flat. Nearer points are skipped. If the first farther point is past 3.2 m, the search
        /// ends with false and older points are not tried. Needs at least three points.
        /// </summary>
        private static bool TrailBack(out Vector3 dir, out float dist)
        {
            dir = Vector3.zero;
            dist = 0f;
            if (_cart == null || _trail.Count < 3)
            {
                return false;
            }
            Vector3 here = _cart.transform.position;
            for (int i = _trail.Count - 1; i >= 0; i--)
            {
                float d = Flat(_trail[i], here);
                if (d < 1.5f)
                {
                    continue;
                }
                if (d > 3.2f)
                {
                    return false;
                }
                Vector3 way = F(_trail[i] - here);
                if (way.sqrMagnitude < 0.01f)
                {
                    return false;
                }
                dir = way.normalized;
                dist = d;
                return true;
            }
            return false;
        }

        private static Vector3 FootHalf()
        {
            // Example: _height 1.05 gives (1.05 - 0.35) * 0.5 = 0.35. The result never goes below
            // 0.15.
            float halfH = Mathf.Max(0.15f, (_height - 0.35f) * 0.5f);
            return new Vector3(_halfW, halfH, _halfL);
        }

        private static Vector3 FootCentre()
        {
            // With the values above, -0.5 + 0.25 + 0.35 = 0.1, so the box centre is 0.1 m above
            // the cart position.
            return _cart.transform.position + Vector3.up * (_bottom + 0.25f + FootHalf().y);
        }

        private static Quaternion FootRot()
        {
            Vector3 fwd = F(_cart.transform.forward);
            // A cart pointing straight up or down has no flat forward. World forward is used then,
            // so LookRotation gets a non-zero vector.
            return Quaternion.LookRotation(fwd.sqrMagnitude < 0.0001f ? Vector3.forward : fwd.normalized);
        }

        // Whether the cart's box at this spot would overlap anything fixed (no rigidbody, not the cart itself).
        private static bool FootBlocked(Vector3 centre, float grow)
        {
            Vector3 half = FootHalf() + new Vector3(grow, 0f, grow);
            int n = Physics.OverlapBoxNonAlloc(centre, half, _fixedHits, FootRot(), LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            bool blocked = false;
            for (int i = 0; i < n; i++)
            {
                Collider c = _fixedHits[i];
                // Only colliders without a rigidbody count, so anything physics-driven never
                // blocks. The cart's own parts are skipped.
                if (c != null && !c.transform.IsChildOf(_cart.transform) && c.attachedRigidbody == null)
                {
                    blocked = true;
                }
                // The slot is cleared so the buffer keeps no collider references after the call.
                _fixedHits[i] = null;
            }
            return blocked;
        }

        private static bool TouchingFixed()
        {
            try
            {
                return FootBlocked(FootCentre(), 0.1f);
            }
            catch
            {
                return false;
            }
        }

        // Tries eight directions around straight back and picks the one with free ground nearest,
        // leaning towards the goal and slightly towards straight back.
        private static Vector3 BestEscape(Vector3 back, out float need)
        {
            need = 1f;
            _escapeFound = false;
            try
            {
                Vector3 foot = FootCentre();
                Vector3 toGoal = F(_goal - _cart.transform.position);
                toGoal = toGoal.sqrMagnitude > 0.01f ? toGoal.normalized : Vector3.zero;
                float bestScore = float.MinValue;
                Vector3 best = back;
                float bestDist = 1f;
                string desc = "";
                float floor = FloorY(_cart.transform.position);
                // This is the same step DriveReverse passes to GroundUnder, so both checks judge
                // ground alike.
                float step = CrawlPace + (_climbing ? 1.6f : 0f);
                for (int i = 0; i < 8; i++)
                {
                    // i = 0 is straight back. The rest turn in 45-degree steps through a full
                    // circle, with i = 4 straight ahead.
                    Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * back;
                    float free = -1f;
                    for (float m = 0.25f; m <= 2.5f; m += 0.25f)
                    {
                        // A distance counts as free only when the box there, and 0.25 m and 0.5 m
                        // further on, are all clear.
                        if (FootBlocked(foot + dir * m, 0.05f) || FootBlocked(foot + dir * (m + 0.25f), 0.05f) || FootBlocked(foot + dir * (m + 0.5f), 0.05f))
                        {
                            continue;
                        }
                        if (!float.IsNaN(floor))
                        {
                            bool ground = true;
                            // Ground is sampled every 0.25 m from the cart out to m + 0.5. One gap
                            // abandons the whole direction, so free space beyond a pit is never
                            // chosen.
                            for (float o = 0.25f; o <= m + 0.5f && ground; o += 0.25f)
                            {
                                ground = GroundUnder(_cart.transform.position + dir * o, floor, step);
                            }
                            if (!ground)
                            {
                                break;
                            }
                        }
                        free = m;
                        break;
                    }
                    desc += (i * 45) + ":" + (free < 0f ? "x" : free.ToString("0.0")) + " ";
                    if (free < 0f)
                    {
                        continue;
                    }
                    // Example: free ground 0.5 m away, pointing straight away from the goal,
                    // scores -0.5 - 0.5 = -1.0, or -0.85 if straight back. Free ground 1.0 m away,
                    // pointing at the goal, scores -1.0 + 0.5 = -0.5 and wins.
                    float score = -free + 0.5f * Vector3.Dot(dir, toGoal) + (i == 0 ? 0.15f : 0f);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = dir;
                        bestDist = free;
                    }
                }
                need = bestDist;
                // If no direction is free, the result is straight back, need stays 1 and
                // _escapeFound stays false.
                _escapeFound = bestScore > float.MinValue;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": ways out (degrees from straight back : metres to free ground) " + desc.Trim()
                    + " -> " + Vector3.Angle(back, best).ToString("0") + " deg, " + bestDist.ToString("0.0") + " m");
                return best.normalized;
            }
            catch
            {
                return back;
            }
        }

        // The first seconds of a trip, four times a second: commanded against real speed.
        private static void TripDiag()
        {
            float t = Time.time - _tripStart;
            if (t > 5f || Time.time < _diagNext)
            {
                return;
            }
            _diagNext = Time.time + 0.25f;
            Vector3 v = _rb.linearVelocity;
            Plugin.Log.LogInfo("[AUTO] t+" + t.ToString("0.00") + " cmd " + _cmdSpeed.ToString("0.00")
                + " m/s, real " + new Vector3(v.x, 0f, v.z).magnitude.ToString("0.00")
                + " m/s, yaw " + _rb.angularVelocity.y.ToString("0.00") + ", " + (_posDrive ? "by position" : "by velocity"));
            // Samples come about 0.25 s apart, so this logs at most twice.
            if (t < 0.3f)
            {
                LogBodyState("start of the trip");
            }
        }

        private static void DriveReverse()
        {
            if (Time.time < _reverseUntil)
            {
                float floor = FloorY(_cart.transform.position);
                // Each step checks for ground 0.5 m out in the reverse direction, using the same
                // step as BestEscape.
                if (!float.IsNaN(floor) && !GroundUnder(_cart.transform.position + _reverseDir * 0.5f, floor, CrawlPace + (_climbing ? 1.6f : 0f)))
                {
                    Plugin.Log.LogInfo("[AUTO] cart " + _number + ": backing out would go over an edge (a pit) - stopped, planning again from here");
                    Brake();
                    _reverseUntil = 0f;
                    _st = St.Planning;
                    _planStart = Time.time;
                    return;
                }
                // From the third reverse on (count 2), the cart also yaws at CrawlPace, turning
                // the opposite way each time, unless told to go straight.
                _rb.angularVelocity = _reverses >= 2 && !_reverseStraight
                    ? new Vector3(0f, (_reverses % 2 == 0 ? 1f : -1f) * CrawlPace, 0f)
                    : Vector3.zero;
                Vector3 v = _rb.linearVelocity;
                // Only the flat velocity is eased towards 1.5 m/s backwards; the vertical part is
                // kept. With a 0.02 s fixed step, it changes by 0.1 m/s per step with riders and
                // 0.4 m/s without.
                Vector3 flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), _reverseDir * 1.5f, (_riders > 0 ? 5f : 20f) * Time.fixedDeltaTime);
                _rb.linearVelocity = new Vector3(flat.x, v.y, flat.z);
                return;
            }
            // When time is up, trail-following also ends and planning starts over.
            _trailBack = false;
            _st = St.Planning;
            _planStart = Time.time;
        }
    }
}
