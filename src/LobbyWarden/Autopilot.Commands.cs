using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LobbyWarden;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace LobbyWarden
{
    /// <summary>
    /// Autonomous cart control.
    /// </summary>
    internal static partial class Autopilot
    {
        /// <summary>
        /// A route for one cart, by number, for the browser.
        /// </summary>
        internal static string NextCartFor(PlayerAvatar who)
        {
            // A setting that has not been created counts as off.
            if (Cfg.AutopilotEnabled == null || !Cfg.AutopilotEnabled.Value) return "Cart runner is off";
            if (!Game.IsHost() || !Game.InLevel())                           return "Start a level first.";
            return PickNextCart();
        }

        // -----------------------------------------------------------------------------------------
        // Notice and HUD.
        // -----------------------------------------------------------------------------------------

        private static void Tell(string msg, bool failure)
        {
            _notice = msg;
            // A notice lasts 3 seconds of game time.
            _noticeEnd = Time.time + 3f;
            if (failure) Plugin.Log.LogWarning("[AUTO] cart " + _number + ": " + msg);
        }

        /// <summary>
        /// The notice as one lone orange line.
        /// </summary>
        private static void DrawNoticeLine()
        {
            try
            {
                if (string.IsNullOrEmpty(_notice) || Time.time > _noticeEnd) return;
                SemiFunc.UIBigMessage(Lang.T("Runner:") + " " + Lang.T(_notice), "{:O}", 20f,
                    Color.white, new Color(1f, 0.55f, 0f, 1f));
            }
            catch { _noticeEnd = 0f; }
        }

        /// <summary>
        /// What the host is doing, for the others to see too.
        /// 
        /// The cart line and the notice are written onto the host's own player properties, so
        /// guests running the mod can read and draw them. Sent only when changed, and at most
        /// every half second.
        /// </summary>
        internal static void PublishHud()
        {
            try
            {
                if (!Game.IsHost() || !PhotonNetwork.InRoom || !SemiFunc.IsMultiplayer()) return;

                // A run line lasts as long as a job is running. Done and error lines last until
                // _hudUntil.
                bool active = _hudMode != Hud.None && (_hudMode == Hud.Run ? _job != Job.None : Time.time <= _hudUntil);
                string n = !string.IsNullOrEmpty(_notice) && Time.time <= _noticeEnd ? _notice : "";
                // The shared line is "mode|remaining|total|notice", with remaining and total
                // rounded to whole metres. For example, 12.4 m left of 39.6 m gives "…|12|40|…".
                // The notice goes last because the guest splits into at most four parts, so a '|'
                // inside the notice stays part of it.
                string raw = (active || n.Length > 0)
                    ? (active ? _hudMode : Hud.None) + "|" + Mathf.RoundToInt(_hudRemaining)
                        + "|" + Mathf.RoundToInt(_hudTotal) + "|" + n
                    : "";
                // A change that comes within half a second of the last send is not lost. _hudPub
                // still holds the old text, so a later call sends it once the half second has
                // passed.
                if (raw == _hudPub || Time.unscaledTime - _hudPubAt < 0.5f) return;    // unchanged, or sent too recently: nothing to send

                var props = Mods.NewProps();
                if (props == null) return;
                props[HudKey] = raw.Length > 0 ? (object)raw : null;  // null removes it: the cart line ended
                // _hudPub and the send time move only when the properties were set, so a failed
                // send is tried again on the next call.
                if (Mods.SetLocalProps(props))
                {
                    if (_hudPub.Length == 0 && raw.Length > 0) Plugin.Log.LogInfo("[AUTO] cart line shared with the players who run Lobby Warden");
                    _hudPub = raw; _hudPubAt = Time.unscaledTime;
                }
            }
            catch { /* best effort: a guest without the mod simply does not see it */ }
        }

        /// <summary>
        /// Draws what the host publishes, for a guest. Runs every frame and reads the host's
        /// properties at most every quarter second.
        /// </summary>
        internal static void GuestHudTick()
        {
            try
            {
                // On the host, or outside a room, the guest state is cleared. A later join then
                // starts from nothing, and the first-show log fires again.
                if (Game.IsHost() || !PhotonNetwork.InRoom) { _gMode = Hud.None; _gRaw = ""; _gNoticeEnd = 0f; return; }

                if (Time.unscaledTime - _gReadAt > 0.25f)
                {
                    _gReadAt = Time.unscaledTime;
                    var props = Mods.PropsOf(PhotonNetwork.MasterClient);
                    // A value that is not a string becomes null through "as", and the next line
                    // turns that into an empty line.
                    string raw = props != null && props.Contains(HudKey) ? props[HudKey] as string : "";
                    if (raw == null) raw = "";
                    if (raw != _gRaw)
                    {
                        // Logged once, when the host's line first shows up.
                        if (_gRaw.Length == 0 && raw.Length > 0) Plugin.Log.LogInfo("[AUTO] the host's cart line is shown on this screen");
                        _gRaw = raw;
                        // The limit of four parts keeps any '|' in the notice inside the last
                        // part.
                        var parts = raw.Split(new[] { '|' }, 4);
                        _gMode = parts.Length > 0 && int.TryParse(parts[0], out int m) ? m : Hud.None;
                        _gRemaining = parts.Length > 1 && float.TryParse(parts[1], out float r) ? r : 0f;
                        _gTotal     = parts.Length > 2 && float.TryParse(parts[2], out float t) ? t : 0f;
                        string nt = parts.Length > 3 ? parts[3] : "";
                        if (nt.Length > 0 && nt != _gNotice) _gNoticeEnd = Time.time + 3f;   // a line new to the screen, not one re-read from the old packet
                        _gNotice = nt;
                    }
                }

                if (_gNotice.Length > 0 && Time.time <= _gNoticeEnd)
                    SemiFunc.UIBigMessage(Lang.T("Runner:") + " " + Lang.T(_gNotice), "{:O}", 20f,
                        Color.white, new Color(1f, 0.55f, 0f, 1f));
            }
            catch { _gNoticeEnd = 0f; }
        }

        /// <summary>
        /// The cart line: on the host its own cart, if it is running one, with its background
        /// carts below; on a guest the line the host shares. Rounded fills are drawn by the
        /// caller's fill.
        /// </summary>
        internal static void DrawHud(Action<Rect, Color, int> fill)
        {
            try
            {
                bool guest = !Game.IsHost();
                int mode = guest ? _gMode : _hudMode;
                float remaining = guest ? _gRemaining : _hudRemaining, total = guest ? _gTotal : _hudTotal;

                var rows = new List<Autopilot.HudRow>();
                // A guest shows any mode but None, because the host already drops lines that have
                // ended.
                if (mode != Autopilot.Hud.None && (guest || (mode == Autopilot.Hud.Run && _job != Autopilot.Job.None) || (mode != Autopilot.Hud.Run && Time.time <= _hudUntil)))
                    rows.Add(new Autopilot.HudRow { Label = guest ? "" : Autopilot.CartLabel(_cart), Remaining = remaining, Total = total, Mode = mode });
                if (!guest) rows.AddRange(AutopilotFleet.BackgroundHud());    // the host's background carts, under its own
                if (rows.Count == 0) return;

                // Scaled to a 1080p screen: on a 1920x1080 display this changes nothing.
                float s = Screen.height / 1080f;
                // Every size scales with the screen height. At 1440p, s is about 1.33, so the 500
                // px row becomes about 667 px.
                float labelW = 110f * s, gapW = 260f * s, rightW = 130f * s, rowH = 40f * s, gap = 4f * s;
                if (_hudText == null) _hudText = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                _hudText.fontSize = Mathf.RoundToInt(20f * s);
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    // Rows are centred and start 8% down the screen. Each row sits rowH + gap
                    // below the one before, which is 44 px at 1080p.
                    var r = new Rect(Screen.width * 0.5f - (labelW + gapW + rightW) * 0.5f,
                                     Screen.height * 0.08f + i * (rowH + gap), labelW + gapW + rightW, rowH);
                    Color fillCol = row.Mode == Hud.Done ? new Color(0.3f, 0.85f, 0.4f, 1f)
                                  : row.Mode == Hud.Error ? new Color(0.95f, 0.3f, 0.3f, 1f)
                                  : new Color(1f, 0.6f, 0.15f, 1f);
                    float cy = r.y + rowH * 0.5f;

                    if (!string.IsNullOrEmpty(row.Label))
                        Shadowed(new Rect(r.x, r.y, labelW, rowH), row.Label, new Color(0.95f, 0.95f, 1f, 1f));

                    float trackH = 6f * s, dotD = 14f * s;
                    var track = new Rect(r.x + labelW, cy - trackH * 0.5f, gapW - 16f * s, trackH);
                    int radius = Mathf.Max(1, Mathf.RoundToInt(trackH * 0.5f));
                    // A dark rim under the track, so the bar reads in any scene.
                    fill(new Rect(track.x - 2f * s, track.y - 2f * s, track.width + 4f * s, track.height + 4f * s), new Color(0f, 0f, 0f, 0.5f), radius + 2);
                    fill(track, new Color(1f, 1f, 1f, 0.28f), radius);
                    // The fill is the share already driven. With 30 m left of 40 m, it is 0.25. A
                    // total under 0.1 m draws no fill, so a near-zero divisor is never used.
                    float frac = row.Mode == Hud.Done ? 1f : row.Mode == Hud.Error ? 0f
                                 : (row.Total > 0.1f ? Mathf.Clamp01(1f - row.Remaining / row.Total) : 0f);
                    // The fill is drawn only once it is at least as long as the track is tall, so
                    // the rounded ends never overhang. At 1080p this needs about 6 of the 244 px.
                    if (track.width * frac >= trackH) fill(new Rect(track.x, track.y, track.width * frac, track.height), fillCol, radius);
                    float dx = track.x + track.width * frac;
                    var dot = new Rect(dx - dotD * 0.5f, cy - dotD * 0.5f, dotD, dotD);
                    fill(new Rect(dot.x - 1.5f * s, dot.y - 1.5f * s, dotD + 3f * s, dotD + 3f * s), new Color(0f, 0f, 0f, 0.5f), Mathf.RoundToInt((dotD + 3f * s) * 0.5f));
                    fill(dot, fillCol, Mathf.RoundToInt(dotD * 0.5f));

                    string right = row.Mode == Hud.Done ? "Parked" : row.Mode == Hud.Error ? "No route" : row.Remaining.ToString("0") + " m";
                    Shadowed(new Rect(r.x + labelW + gapW, r.y, rightW, rowH), right, row.Mode == Hud.Run ? new Color(0.95f, 0.95f, 1f, 1f) : fillCol);
                }
                // Drawing changes GUI.color, so it is put back here and in the catch. Otherwise
                // later GUI would be tinted.
                GUI.color = Color.white;
            }
            catch { GUI.color = Color.white; }
        }

        private static void Shadowed(Rect r, string t, Color c)
        {
            _hudText.normal.textColor = new Color(0f, 0f, 0f, StepsAimDistance);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), t, _hudText);
            _hudText.normal.textColor = c;
            GUI.Label(r, t, _hudText);
        }

        /// <summary>
        /// A run line ignores the seconds. Done and error lines end after them.
        /// </summary>
        private static void HudMode(int mode, float seconds) { _hudMode = mode; _hudUntil = Time.time + seconds; }

        // -----------------------------------------------------------------------------------------
        // Commands.
        // -----------------------------------------------------------------------------------------

        private static PhysGrabCart Nearest(Vector3 from)
        {
            PhysGrabCart best = null; float bd = float.MaxValue;
            // Squared distances keep the same order without square roots. With no carts, the
            // result is null.
            foreach (var c in Carts()) { if (c == null) continue; float d = (c.transform.position - from).sqrMagnitude; if (d < bd) { bd = d; best = c; } }
            return best;
        }


        private static bool HeldByPlayer()
        {
            try { return _pgo != null && _pgo.playerGrabbing != null && _pgo.playerGrabbing.Count > 0; }
            catch { return false; }   // if the list cannot be read, do not refuse the command
        }

        private static void Command(Job job)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Giving the same command while it is active stops it.
                if (IsActive(job)) { Finish("stopped by you", 0); return; }

                var me = _commandAs != null ? _commandAs : Game.Me();
                // When no player is found, the nearest cart is taken from the world origin.
                if (_cart == null) _cart = Nearest(me != null ? me.transform.position : Vector3.zero);
                if (_cart == null) { Tell("no cart in reach", true); return; }
                // The cart number is at least 1.
                var carts = Carts(); _number = Math.Max(1, LabelOf(_cart));
                _rb = _cart.GetComponent<Rigidbody>();
                _pgo = _cart.GetComponent<PhysGrabObject>();
                if (_rb == null) { Tell("that cart has no physics body", true); return; }

                // This needs _pgo, which is set just above.
                if (HeldByPlayer()) { Tell("hands on the cart, can't drive it", true); return; }
                // Kind -1 leaves _job, glide, damping and cargo as they are. The lines below set
                // them again for the new job.
                bool preempted = _job != Job.None;
                if (preempted) Finish("new command", -1);   // replacing a job that was running: nothing to answer here

                // This comes before the sizes are used by _arrive, the log line and the map's
                // width.
                MeasureCart();
                // _job is set before FindDestination, which reads it to tell an open-extraction
                // run from the others. _follow is cleared here because only a player run sets it
                // again.
                _job = job; _extraction = null; _extInside = false; _extPressed = false; _straightIn = false; _ignoredObj.Clear(); _follow = null; _followAvatar = null;
                _rejected = 0; _reverses = 0; _poleFixes = 0; _cleanRetry = false; _climbTries = 0; _trail.Clear(); _trailBack = false;
                CartNav.ClearBlocked();
                MarkExtractionParts();
                string fail;
                if (!FindDestination(job, me, out fail))
                {
                    _job = Job.None; _st = St.Idle;
                    if (preempted) Finish(fail, 0);   // the replaced job's glide, damping and cargo are let go
                    Tell(fail, true);
                    HudMode(Hud.Error, 2.5f);      // the alert on the cart line too, not only the notice
                    return;
                }

                // The same goal failed from the same spot moments ago: don't try again yet.
                Vector3 goalNow = _follow != null ? _follow.position : _goal;
                // This is the repeat guard fed by Finish(…, 2). It refuses the same command within
                // 3 s if the goal is within 1 m of the failed one and the cart has moved less than
                // 0.5 m.
                if (Time.time - _failTime < 3f && (goalNow - _failGoal).magnitude < 1f && (_cart.transform.position - _failPos).magnitude < 0.5f)
                { if (preempted) Finish("still no route there", 0); Tell("still no route there", true); HudMode(Hud.Error, 2.5f); _job = Job.None; _st = St.Idle; _follow = null; _followAvatar = null; return; }
                // Following a player, a cart's half length plus a little counts as arrived;
                // a fixed point needs the cart close.
                _arrive = _follow != null ? _halfL + 0.55f : 0.8f;
                _rest = float.NaN; _path = null; _hudTotal = 0f; _hudRemaining = 0f;   // a new trip: the first bar is measured on its own route
                SetGlide(true);
                SetDamping(true);
                _riders = 0; _riderMass = 0f; _ridersAt = -99f; _slowUntil = 0f; _crawlSince = 0f; _lastDetour = 0f;
                _detours = 0;
                _endExt = 0f;
                _paceWant = 0f;
                _st = St.Planning; _planStart = Time.time; _followCheck = 2f;
                _yawCmd = 0f; _cmdSpeed = 0f; _facingBack = false; _stall = 0f; _stepUp = 0f; _airUsed = false; _airHop = false; _hopNext = 0f;
                _viaOn = false;
                _ownRouteAt = 0f;
                _gas = 0f;
                _centerOff = 0f; _held = null; _posDrive = false; _unresp = 0f; _tripStart = Time.time; _diagNext = 0f; _diagPos = _cart.transform.position;
                _blockedSince = 0f;
                _clearSince = Time.time;
                _ramUntil = 0f; _dropTries = 0; _dropSpot = Vector3.zero; _stuckRef = _cart.transform.position; _stuckRefTime = Time.time;
                HudMode(Hud.Run, 0f);     // the cart line, from the first frame: planning has no bar yet, but it is a job and it shows
                Plugin.Log.LogInfo("[AUTO] cart " + _number + " (" + CartName(_cart) + ") -> " + JobName(job) + " at " + _goal.ToString("0.0")
                                 + ", cart size w" + (_halfW * 2f).ToString("0.00") + " l" + (_halfL * 2f).ToString("0.00"));
                CartNav.MakeSureMapReady(_halfW);
                MarkExtractionParts();
                MarkLasers();
                Plugin.Log.LogInfo("[AUTO] key press handled in " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[AUTO] command: " + e.Message); }
        }

        /// <summary>Resolves the command to a goal point. For a player, also starts following.</summary>
        private static bool FindDestination(Job job, PlayerAvatar me, out string why)
        {
            why = "";
            switch (job)
            {
                case Job.ToPlayer:
                    if (me == null) { why = "can't locate you"; return false; }
                    _followAvatar = me;
                    _follow = me.transform; _goal = me.transform.position;
                    return true;

                case Job.ToTruck:
                    if (!Game.TruckSpot(out var truckPos, out _)) { why = "can't locate the truck"; return false; }
                    _goal = truckPos; return true;

                default:                                  // extraction runs of every kind
                    _extraction = ChooseExtraction(_job == Job.OpenExtraction);
                    if (_extraction == null) { why = "no extraction point to go to"; return false; }
                    _frontGoal = false;
                    // First a spot with floor in front of the extraction; failing that, the
                    // game's own spot, or the point itself.
                    if (FrontOfExtraction(_extraction, out var front)) { _goal = front; _frontGoal = true; }
                    else if (Game.ExtractionSpot(_extraction, out var spot, out _)) { _goal = spot; }
                    else _goal = _extraction.transform.position;
                    return true;
            }
        }

        /// <summary>
        /// A spot a few metres out from the extraction, along its forward side, on real floor.
        /// First stop only; see FindDestination. False when there is no floor there or it is
        /// more than a step from the extraction's height, so the plain goal applies.
        /// </summary>
        private static bool FrontOfExtraction(ExtractionPoint ep, out Vector3 spot)
        {
            spot = Vector3.zero;
            try
            {
                if (ep == null) return false;
                // The forward direction is flattened. A forward that points almost straight up or
                // down leaves no front side to use.
                var f = new Vector3(ep.transform.forward.x, 0f, ep.transform.forward.z);
                if (f.sqrMagnitude < 0.01f) return false;
                // The ray starts 2 m above a point 4 m out and reaches 4 m down. It only finds
                // floor from 2 m above to 2 m below that height, and the next check narrows this
                // to 1.5 m.
                var from = ep.transform.position + f.normalized * FrontDistance + Vector3.up * 2f;
                if (!Physics.Raycast(from, Vector3.down, out var hit, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(hit.point.y - ep.transform.position.y) > 1.5f)
                { Plugin.Log.LogInfo("[AUTO] cart " + _number + ": no floor 4 m in front of the extraction - going to its middle as before"); return false; }
                spot = hit.point;
                Plugin.Log.LogInfo("[AUTO] cart " + _number + ": first to 4 m in front of the extraction at " + spot.ToString("0.0") + ", then straight in");
                return true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[AUTO] front of extraction: " + e.Message); return false; }
        }

        /// <summary>Logs every extraction point, its state, and how far it is from the truck.</summary>
        private static void LogExtractionList()
        {
            try
            {
                var sb = new System.Text.StringBuilder("[AUTO] extraction points: ");
                bool hasTruck = Game.TruckSpot(out var tp, out _);
                foreach (var e in Round.Extractions())
                {
                    sb.Append("#").Append(e.Number).Append(" ").Append(Round.StateText(e));
                    if (hasTruck && e.Point != null) sb.Append(" ").Append(Mathf.RoundToInt((e.Point.transform.position - tp).magnitude)).Append(" m from the truck");
                    sb.Append("; ");
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Which extraction to drive to: the round's current one unless it is complete;
        /// otherwise an active one, unlocked ones first - the furthest from the truck when
        /// asked or set so, else the one closest to the cart.
        /// </summary>
        private static ExtractionPoint ChooseExtraction(bool alwaysFurthest)
        {
            LogExtractionList();
            var active = Game.ActiveExtraction();
            // The round's current extraction wins unless it is complete.
            if (active != null && Game.StateOfExtraction(active) != ExtractionPoint.State.Complete) return active;
            // Unlocked active points come first. Only when there are none do locked active points
            // count. With no active point at all there is no target.
            var active_open = Game.ExtractionPoints().Where(p => p != null && !p.isLocked && Game.StateOfExtraction(p) == ExtractionPoint.State.Active).ToList();
            if (active_open.Count == 0) { active_open = Game.ExtractionPoints().Where(p => p != null && Game.StateOfExtraction(p) == ExtractionPoint.State.Active).ToList(); if (active_open.Count == 0) return null; }

            var from = _cart.transform.position;
            if (alwaysFurthest || (Cfg.CartExtractionFurthest != null && Cfg.CartExtractionFurthest.Value))
            {
                // The list is never empty here, so First() is safe. Without a truck, the choice
                // falls through to the point closest to the cart.
                if (Game.TruckSpot(out var truck, out _)) return active_open.OrderByDescending(p => (p.transform.position - truck).sqrMagnitude).First();
                Plugin.Log.LogInfo("[AUTO] no truck found; picking the extraction closest to the cart");
            }
            return active_open.OrderBy(p => (p.transform.position - from).sqrMagnitude).First();
        }

        /// <summary>
        /// Works out the cart's size from its own colliders, in its local frame. Any
        /// measurement out of range keeps the default.
        /// </summary>
        private static void MeasureCart()
        {
            // w and l are half sizes, while h is the full height.
            float w = 0.62f, l = 1.13f, h = 1.05f, bottom = -0.5f;   // defaults
            try
            {
                var root = _cart.transform;
                Vector3 ls = root.lossyScale;
                // These far sentinels let the first corner replace both min and max.
                var min = new Vector3(1e9f, 1e9f, 1e9f);
                var max = new Vector3(-1e9f, -1e9f, -1e9f);
                int n = 0;
                // Body colliders only: trigger zones are not part of the cart's shape.
                foreach (var col in _cart.GetComponentsInChildren<Collider>())
                {
                    if (col == null || col.isTrigger || !col.enabled) continue;
                    Vector3 c, e;   // centre and half-size, in the collider's own scale
                    // A capsule reaches along its axis to the larger of half its height and its
                    // radius. With radius 0.3 and height 0.4, that is 0.3, not 0.2.
                    if (col is BoxCollider box)           { c = box.center; e = box.size * 0.5f; }
                    else if (col is CapsuleCollider cap)  { c = cap.center; e = new Vector3(cap.radius, cap.radius, cap.radius); e[cap.direction] = Mathf.Max(cap.height * 0.5f, cap.radius); }
                    else if (col is MeshCollider mesh && mesh.sharedMesh != null) { c = mesh.sharedMesh.bounds.center; e = mesh.sharedMesh.bounds.extents; }
                    else continue;

                    // All eight corners: under the cart's rotation the extremes are wherever they are.
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                        // InverseTransformPoint gives the point in the cart's local units, which
                        // leave out the cart's scale. Multiplying by lossyScale turns them back
                        // into metres: a local 0.5 under a scale of 2 is 1 m.
                        var lp = root.InverseTransformPoint(col.transform.TransformPoint(corner));  // world point -> cart frame
                        lp = new Vector3(lp.x * ls.x, lp.y * ls.y, lp.z * ls.z);
                        min = Vector3.Min(min, lp); max = Vector3.Max(max, lp);
                    }
                    n++;
                }
                // When no usable collider was found, the defaults stand.
                if (n > 0)
                {
                    // hh is max minus min, the full height, unlike the two halves beside it.
                    float hw = (max.x - min.x) * 0.5f, hl = (max.z - min.z) * 0.5f, hh = max.y - min.y;
                    // Sanity range: a cart is not 4 m wide and not 10 cm wide. Outside the range is a bad measurement, keep defaults.
                    if (hw >= 0.3f && hw <= 1.3f) w = hw;
                    if (hl >= 0.4f && hl <= 2.0f) l = hl;
                    if (hh >= 0.4f && hh <= 2.5f) h = hh;
                    if (min.y >= -1.5f && min.y <= 0.2f) bottom = min.y;   // the cart's own floor
                }
            }
            catch { }
            // This runs after the catch as well, so a failed measurement still leaves the defaults
            // in place.
            _halfW = w; _halfL = l; _height = h; _bottom = bottom;
            Plugin.Log.LogInfo("[AUTO] cart '" + _cart.name + "' measured: halfWidth=" + w.ToString("0.00") + " halfLength=" + l.ToString("0.00") + " height=" + h.ToString("0.00") + " bottomY=" + bottom.ToString("0.00"));
        }

        /// <summary>End the job. 0 = the player stopped it, 1 = done, 2 = gave up, -1 = internal.</summary>
        private static void Finish(string why, int kind)
        {
            try
            {
                bool was = _job != Job.None;
                UnpublishRoute();   // the other carts no longer plan around this route
                _viaOn = false;
                if (was && kind >= 0) Plugin.Log.LogInfo("[AUTO] cart " + _number + ": " + why);
                // This records the failure for the repeat guard in Command. A follow run stores
                // the player's position at that moment.
                if (kind == 2) { _failTime = Time.time; _failGoal = _follow != null ? _follow.position : _goal; _failPos = _cart != null ? _cart.transform.position : Vector3.zero; }
                _st = St.Idle;
                // A kind of -1 keeps _job, because the caller replaces it right after.
                if (kind >= 0) _job = Job.None;   // -1 is a preemption, handled where it is decided
                _path = null;
                _follow = null; _followAvatar = null;
                // Velocities are set only on a body that is not kinematic.
                if (_rb != null && !_rb.isKinematic)
                {
                    Vector3 v = _rb.linearVelocity;
                    _rb.linearVelocity = new Vector3(0f, v.y, 0f);   // stop sliding, keep falling
                    _rb.angularVelocity = Vector3.zero;
                }
                _yawCmd = 0f; _cmdSpeed = 0f;
                // Only a real end releases glide, cargo, lying bodies and damping. A preemption
                // keeps them for the job that takes over.
                if (kind >= 0)
                {
                    SetGlide(false);
                    LetGoOfCargo();
                    LetGoOfLying();
                    SetDamping(false);
                    _riders = 0; _riderMass = 0f; _riderIds.Clear(); _slowUntil = 0f; _crawlSince = 0f;   // one job's standstills are not the next one's
                }
                // A preemption leaves the cart line to the job that replaces it.
                if (kind == 1) HudMode(Hud.Done, 2f);
                else if (kind == 2) HudMode(Hud.Error, 3f);
                else if (kind == 0) HudMode(Hud.None, 0f);    // stopped by the player: the line goes
            }
            catch (Exception e) { Plugin.Log.LogWarning("[AUTO] stop: " + e.Message); }
        }

        private static void SetGlide(bool on)
        {
            try
            {
                // If the cart is already in the wanted state, there is nothing to do.
                if (_cart == null || _slippery == on) return;
                if (!on && Game.Get<PhysGrabCart.State>(_cart, "currentState", PhysGrabCart.State.Idle) != PhysGrabCart.State.Idle) { _slippery = false; return; }   // the cart is being handled: leave its colliders as they are
                var cols = Game.Get<System.Collections.Generic.List<Collider>>(_cart, "capsuleColliders", null);
                if (cols != null) { var mat = on ? _cart.physMaterialSlippery : _cart.physMaterialNormal; foreach (var c in cols) if (c != null) c.material = mat; }
                // The flag is set only after the materials are changed. If an exception comes
                // first, the next call tries again.
                _slippery = on;
            }
            catch { }
        }

        // -----------------------------------------------------------------------------------------
        // Driving.
        // -----------------------------------------------------------------------------------------

        /// <summary>No route at all, or an incomplete one whose end is more than 1.5 m from the goal.</summary>
        private static bool NotReached(CartNav.RouteResult r, Vector3 goal)
        {
            if (r.Pts == null) return true;
            if (!r.Incomplete) return false;
            // An incomplete route still counts as reaching the goal when its end is within 1.5 m
            // of it.
            return Vector3.Distance(r.Pts[r.Pts.Count - 1], goal) > 1.5f;
        }

        // Flat (XZ) distance: the route points are at floor level and the cart's position is
        // not, so a 3D distance would add the height difference.
        private static float Flat(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude; }
        /// <summary>Whether a point is on this cart's body.</summary>
        private static bool InMyCart(Vector3 p) { Vector3 lp = _cart.transform.InverseTransformPoint(p); return Mathf.Abs(lp.x) < 0.95f && Mathf.Abs(lp.z) < 1.5f && lp.y > -1f && lp.y < 2.5f; }
        /// <summary>
        /// This drops the height and keeps the flat direction.
        /// </summary>
        private static Vector3 F(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        // -----------------------------------------------------------------------------------------
        // Fleet coordination: the routes of the carts being driven, registered per cart and
        // removed when a job ends.
        // -----------------------------------------------------------------------------------------

        private static void PublishRoute()
        {
            // Entries are keyed by instance id, so each cart has one entry and a new path replaces
            // the old one.
            try { if (_cart != null && _path != null) _fleetRoutes[_cart.GetInstanceID()] = new FleetRoute { Cart = _cart, Pts = _path, Number = _number }; }
            catch { }
        }

        private static void UnpublishRoute()
        {
            try { if (_cart != null) _fleetRoutes.Remove(_cart.GetInstanceID()); }
            catch { }
        }

        /// <summary>What is left of every other cart's route, from the point nearest to where that cart is now. Entries whose cart is gone are dropped.</summary>
        private static List<List<Vector3>> OtherRoutes()
        {
            var res = new List<List<Vector3>>();
            int mine = _cart != null ? _cart.GetInstanceID() : 0;
            // The loop runs over a copy of the keys, so entries can be removed during it.
            foreach (int id in new List<int>(_fleetRoutes.Keys))
            {
                var fr = _fleetRoutes[id];
                // A destroyed cart compares equal to null, and this is how stale entries get
                // dropped.
                if (fr == null || fr.Cart == null || fr.Pts == null) { _fleetRoutes.Remove(id); continue; }
                if (id == mine) continue;
                int i0 = 0; float best = float.MaxValue; var at = fr.Cart.transform.position;
                // This searches by flat distance, so a cart above or below its floor-level route
                // still matches the right point.
                for (int i = 0; i < fr.Pts.Count; i++) { float d = Flat(fr.Pts[i], at); if (d < best) { best = d; i0 = i; } }
                // The nearest point itself is kept. For 10 points with the nearest at index 3, 7
                // points remain.
                res.Add(fr.Pts.GetRange(i0, fr.Pts.Count - i0));
            }
            return res;
        }
    }
}
