/*
 * Host-side handling for players who join a level or shop that is already running, a rule that
 * keeps a dead player's slot items, and the plug-in entry point that binds every setting, installs
 * every patch and starts the runners. Harmony prefixes and postfixes on PlayerAvatar and
 * RoundDirector record spawns and 'loaded' signals and refuse bad requests, and each late joiner
 * gets a Joiner record in a shared table. Tick then walks that table and sends rooms, extraction
 * state, a placement check, paths and catch-up at fixed delays after the signal. KeepInventory
 * swaps the death-time unequip call and filters slot-clearing stats updates. Plugin.Awake binds
 * all settings before any patch or runner can read them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LobbyWarden
{
    // ==================================================================================
    // New players: the level the others are already running is sent to him
    // ==================================================================================
    internal static class JoinSync
    {
        /// <summary>
        /// Filled by Bind; the patches read their Value on each call, so Bind must run before
        /// Apply.
        /// </summary>
        internal static ConfigEntry<bool> SafeSpawn, SendExtraction, SendPaths, GuardExtraction,
            VouchNew;
        internal static ConfigEntry<string> SpawnAt;

        /// <summary>
        /// Seconds Tick waits for a 'loaded' signal before it starts the send schedule anyway.
        /// </summary>
        private const float NoSignalSeconds = 30f;

        internal static void Bind(ConfigFile c)
        {
            SafeSpawn = c.Bind("LateJoin", "SafeJoinSpawn", true,
                "When a player joins in the middle of a level, the rest of the team stays where it is " +
                "(the game would send everybody back to the start) and the new player is placed by the truck.");
            SpawnAt = c.Bind("LateJoin", "JoinSpawnAt", "Truck",
                new ConfigDescription(
                    "Where a player who joins during a level appears: by the truck, or next to you (the host).",
                    new AcceptableValueList<string>("Truck", "Host")));
            SendExtraction = c.Bind("LateJoin", "SendExtractionToNewPlayers", true,
                "When a player joins during a level, the host sends them the state of the extraction points " +
                "(done, open, goal), with the game's own messages.");
            SendPaths = c.Bind("LateJoin", "SendPathsToNewPlayers", true,
                "After the rooms are sent, the new player's map paths are rebuilt so the guide line follows the real doorways.");
            GuardExtraction = c.Bind("LateJoin", "GuardExtractionRequests", true,
                "The host ignores a request to start an extraction point that is not free (done or busy), " +
                "so a new player cannot mix up the extraction.");
            VouchNew = c.Bind("LateJoin", "LetNewPlayersFinishLoading", true,
                "The game never tells a late joiner that the others finished loading (his loading screen stays up) " +
                "or which voice belongs to whom. The host tells his game, with the game's own messages, " +
                "so he gets in and the voices work.");
        }

        /// <summary>
        /// Each hook is installed on its own inside a try, so a missing or changed game method
        /// disables only that feature and logs a warning.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            // from here on a player who joins does not start the level again
            try
            {
                MethodInfo m = AccessTools.Method(typeof(PlayerAvatar), "Spawn");
                if (m != null)
                    h.Patch(m, prefix: new HarmonyMethod(typeof(JoinSync), nameof(SpawnPre)));
                else Plugin.Log.LogWarning("[JOIN] PlayerAvatar.Spawn not found: the team is not protected from a respawn");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] spawn guard: " + e.Message); }

            // the host knows when a new player's game has finished loading the level
            try
            {
                MethodInfo m = AccessTools.Method(typeof(PlayerAvatar), "LoadingLevelAnimationCompletedRPC");
                if (m != null)
                    h.Patch(m, postfix: new HarmonyMethod(typeof(JoinSync), nameof(ReadyPost)));
                else Plugin.Log.LogWarning("[JOIN] 'loaded' signal not found: the fixed timers are used instead");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] loaded signal: " + e.Message); }

            // the new player must not be able to open an extraction point that is already taken
            try
            {
                MethodInfo m = AccessTools.Method(typeof(RoundDirector), "RequestExtractionPointActivationRPC");
                if (m != null)
                    h.Patch(m, prefix: new HarmonyMethod(typeof(JoinSync), nameof(RequestPre)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] extraction guard: " + e.Message); }
        }

        /// <summary>
        /// Returns -1 when the avatar, its view or its owner is missing, and every caller treats a
        /// negative actor as 'not a player'.
        /// </summary>
        private static int ActorOf(PlayerAvatar p)
        { try { return p.photonView.Owner.ActorNumber; } catch { return -1; } }

        /// <summary>
        /// Actor numbers that have already spawned. Any spawn outside a generated level adds one,
        /// and Seed adds more from outside this class; inside a generated level, a listed actor's
        /// next spawn is refused.
        /// </summary>
        private static readonly HashSet<int> _spawned = new HashSet<int>();
        /// <summary>
        /// One Joiner per late joiner, keyed by actor number. SpawnPre or PlayerJoined creates the
        /// entry, whichever runs first, and Tick removes it once everything has been sent or the
        /// joiner is gone.
        /// </summary>
        private static readonly Dictionary<int, Joiner> _joiners = new Dictionary<int, Joiner>();
        /// <summary>
        /// Count of refused respawns, used only to thin out the log.
        /// </summary>
        private static int _kept;
        private static bool _bypass;     // our own, deliberate spawns of late joiners (CheckPlace)

        // A spawn of a player who already spawned in the generated level would send the team back to the start:
        // this guard stops it. A first spawn is only placed ONLY during a run (RunIsLevel), never in the lobby or a shop.
        private static bool SpawnPre(PlayerAvatar __instance, ref Vector3 __0, ref Quaternion __1)
        {
            try
            {
                // Returning true lets the game's Spawn run unchanged; the guard acts only on the
                // host, with the setting on and outside the bypass set by CheckPlace.
                if (_bypass || SafeSpawn == null || !SafeSpawn.Value || !Game.IsHost()) return true;
                int actor = ActorOf(__instance);
                if (actor < 0) return true;
                LevelGenerator lvl = LevelGenerator.Instance;
                // Outside a generated level the actor is only recorded; this is what makes a later
                // spawn in the level count as a second one.
                if (lvl == null || !lvl.Generated) { _spawned.Add(actor); return true; }   // not in a level
                if (_spawned.Contains(actor))
                {
                    // a player who already spawned here is not spawned again
                    _kept++;
                    // Logs the 1st, 2nd and 3rd refusal, then only every 20th (20, 40, 60...), so
                    // a client that keeps asking does not flood the log.
                    if (_kept <= 3 || _kept % 20 == 0)
                        Plugin.Log.LogInfo("[JOIN] a player who joined wanted everybody back at the start: " +
                            Game.NameOf(__instance) + " stays where he is (" + _kept + " kept)");
                    return false;
                }
                _spawned.Add(actor);
                // The actor is already recorded here, so a second spawn in a lobby or shop level
                // would be refused as well.
                if (!SemiFunc.RunIsLevel()) return true;          // lobby / shop: the game sets the teams

                bool host = false;
                // __0 and __1 are the position and rotation that Spawn will use; overwriting them
                // by ref moves the joiner. If HostSpot fails, the game's own truck spot stays.
                if (SpawnAt.Value == "Host" && HostSpot(out var p, out var r))            // next to the host
                {
                    __0 = p; __1 = r; host = true;
                }
                // The Joiner may already exist if PlayerJoined ran first; reusing it keeps its
                // schedule and adds only the spawn data.
                if (!_joiners.TryGetValue(actor, out Joiner j))
                    _joiners[actor] = j = new Joiner { JoinedAt = Time.unscaledTime, Name = Game.NameOf(__instance) };
                // The spot actually used is stored so that CheckPlace can compare against it a
                // second after the 'loaded' signal.
                j.HasSpawn = true; j.SpawnPos = __0; j.SpawnRot = __1; j.Spawned = true;
                Plugin.Log.LogInfo("[JOIN] " + j.Name + " is placed " + (host ? "next to the host" : "by the truck")
                    + " at " + __0);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] spawn: " + e.Message); }
            return true;
        }

        // a spot next to the host: on the NavMesh beside or behind him, otherwise where he stands
        private static bool HostSpot(out Vector3 pos, out Quaternion rot)
        {
            // Defaults for the failure path: the caller ignores them when false is returned.
            pos = Vector3.zero; rot = Quaternion.identity;
            try
            {
                PlayerAvatar me = Game.Me();
                if (me == null) return false;
                Transform mt = me.transform;
                rot = Quaternion.Euler(0, mt.eulerAngles.y, 0);
                // Tried in this order: right, left, behind, in front, each 1.4 m from the avatar
                // returned by Game.Me(). The first that lies within 0.8 m of the NavMesh wins and
                // is raised 0.15 m so the body does not start inside the floor.
                Vector3[] sides = { mt.right, -mt.right, -mt.forward, mt.forward };
                foreach (Vector3 s in sides)
                {
                    if (UnityEngine.AI.NavMesh.SamplePosition(mt.position + s * 1.4f,
                        out UnityEngine.AI.NavMeshHit hit, 0.8f, UnityEngine.AI.NavMesh.AllAreas))
                    { pos = hit.position + Vector3.up * 0.15f; return true; }
                }
                // No NavMesh point near any side: the avatar's own position raised 0.2 m is used,
                // so the method returns false only on a missing avatar or an exception.
                pos = mt.position + Vector3.up * 0.2f;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Marks actors as already spawned from outside, so their next spawn in a generated level
        /// is refused; negative actors (failed lookups) are dropped.
        /// </summary>
        internal static void Seed(IEnumerable<int> actors)
        { foreach (int a in actors) if (a >= 0) _spawned.Add(a); }

        /// <summary>
        /// Holds the last completion message ('name: level sent'); Tick writes it when a joiner's
        /// record is finished.
        /// </summary>
        internal static string LastLine = "";

        // ------------------------------------------------------------------ a new player has joined
        internal static void PlayerJoined(int actor, string name)
        {
            try
            {
                if (!Game.IsHost()) return;                       // only the host does the work
                bool level = Game.InLevel() && SemiFunc.RunIsLevel();
                bool shop = !level && SemiFunc.RunIsShop();
                if (!level && !shop) return;            // lobby or truck: the game already syncs it

                // SpawnPre may have created the record already with spawn data; it is reused, and
                // the join time is reset here to the moment of joining.
                if (!_joiners.TryGetValue(actor, out Joiner j)) _joiners[actor] = j = new Joiner();
                j.Name = name; j.JoinedAt = Time.unscaledTime; j.Level = level;
                // The first vouch round is 1.5 s after joining; ReadyPost can pull it forward.
                j.NextVouch = Time.unscaledTime + 1.5f;
                if (!level) { j.RoomsDone = true; j.ExtractionDone = true; j.CheckDone = true; j.PathsDone = true; }
                // in the shop there is no level to send: only the vouching and the catch-up remain

                _watch[actor] = new Watch { Name = name, At = Time.unscaledTime, Next = Time.unscaledTime + WatchAt[0] };
                Plugin.Log.LogInfo("[JOIN] " + name + " joined " + (level ? "a running level" : "the shop")
                    + ": waiting for the 'loaded' signal of their game");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] " + e.Message); }
        }

        // his game reports that its level animation is over: the level is sent shortly after
        private static void ReadyPost(PlayerAvatar __instance, PhotonMessageInfo __0)
        {
            try
            {
                if (!Game.IsHost()) return;
                int actor = ActorOf(__instance);
                // A joiner is handled once: after ReadyAt is set (here or by Tick's timeout),
                // further signals are ignored.
                if (actor < 0 || !_joiners.TryGetValue(actor, out Joiner j) || j.ReadyAt >= 0f) return;
                // The RPC reaches the host from any client; only the copy sent by the avatar's own
                // owner counts, so another player's game cannot mark him as loaded.
                if (__0.Sender == null || __0.Sender.ActorNumber != actor) return;   // only his own game counts
                j.ReadyAt = Time.unscaledTime;
                // Math.Min only ever brings the next vouch forward, to 0.3 s from now at the
                // latest, and never delays it.
                j.NextVouch = Math.Min(j.NextVouch, Time.unscaledTime + 0.3f);
                if (_watch.TryGetValue(actor, out Watch w)) { w.Loaded = true; w.LoadedAt = Time.unscaledTime; }
                Plugin.Log.LogInfo("[JOIN] " + j.Name + "'s game finished loading ("
                    + (Time.unscaledTime - j.JoinedAt).ToString("0.0") + " s after joining): the level is sent in a moment");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] ready: " + e.Message); }
        }

        // for two minutes after joining, the host's log shows at fixed moments how far the new player's game has got
        private static readonly float[] WatchAt = { 3f, 8f, 15f, 30f, 60f, 120f };
        /// <summary>
        /// One Watch per joiner, for log lines only; it does not affect what is sent.
        /// </summary>
        private static readonly Dictionary<int, Watch> _watch = new Dictionary<int, Watch>();
        /// <summary>
        /// At is the join time, Next the next report time, and Step the index into WatchAt;
        /// LoadedAt stays -1 until ReadyPost sets it.
        /// </summary>
        private class Watch { internal float At, Next; internal int Step; internal bool Loaded; internal string Name = "?"; internal float LoadedAt = -1f;                 }

        /// <summary>
        /// Example: a joiner at t=50 is reported at 53, 58, 65, 80, 110 and 170, since Next = At +
        /// WatchAt[Step]; after the sixth report the entry is removed. A player who leaves the room
        /// is logged once and removed at once.
        /// </summary>
        private static void WatchTick()
        {
            if (_watch.Count == 0) return;
            float now = Time.unscaledTime;
            Room room = PhotonNetwork.CurrentRoom;
            // Iterates a copy of the keys because entries are removed inside the loop.
            foreach (int actor in _watch.Keys.ToList())
            {
                Watch w = _watch[actor];
                // The early log and remove here must come before room.PlayerCount is read further
                // down, which needs a room.
                if (room?.GetPlayer(actor) == null || !PhotonNetwork.InRoom)
                { Plugin.Log.LogInfo("[JOIN] watch " + w.Name + ": left the room " + (now - w.At).ToString("0")
                    + " s after joining (loaded signal " + (w.Loaded ? "yes" : "NEVER") + ")"); _watch.Remove(actor); continue; }
                if (now < w.Next) continue;
                PlayerAvatar p = Game.Players().FirstOrDefault(q => ActorOf(q) == actor);
                string pos = p == null ? "no character yet" : "character at " + p.transform.position.ToString("0.0")
                    + ", level animation " + (Game.Get<bool>(p, "levelAnimationCompleted") ? "done" : "NOT done")
                    + (Game.IsDead(p) ? ", dead" : "");
                Plugin.Log.LogInfo("[JOIN] watch " + w.Name + " after " + (now - w.At).ToString("0") + " s: "
                    + "loaded signal " + (w.Loaded ? "yes (" + (w.LoadedAt - w.At).ToString("0.0") + " s)" : "NOT YET") + ", "
                    + pos + ", " + room.PlayerCount + " player(s) in the room");

                // Step counts reports made; reaching WatchAt.Length (6) ends the watch.
                w.Step++;
                if (w.Step >= WatchAt.Length) _watch.Remove(actor);
                else w.Next = w.At + WatchAt[w.Step];
            }
        }

        /// <summary>
        /// Drives every joiner's schedule. With ReadyAt = R, rooms go at R+0.1 s, extraction at
        /// R+0.6, the placement check at R+1.0 and paths at R+1.5, and catch-up starts at R+2.2
        /// once paths are done. Each step has a Done flag, so it runs once however often Tick is
        /// called.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                WatchTick();
                if (_joiners.Count == 0) return;
                // Losing the room or host role drops all pending joiners, since every step below
                // is a host-only send.
                if (!PhotonNetwork.InRoom || !Game.IsHost()) { _joiners.Clear(); return; }
                float now = Time.unscaledTime;
                foreach (int actor in _joiners.Keys.ToList())
                {
                    Joiner j = _joiners[actor];
                    Room room = PhotonNetwork.CurrentRoom;
                    Player target = room?.GetPlayer(actor);
                    bool here = j.Level ? Game.InLevel() && SemiFunc.RunIsLevel() : SemiFunc.RunIsShop();
                    // A record is dropped if the player has left, if the run is no longer the kind
                    // it was on joining (level or shop), or 240 s after joining, whatever is still
                    // unsent.
                    if (target == null || !here || now - j.JoinedAt > 240f)
                    { _joiners.Remove(actor); continue; }

                    // vouching can be switched off: then it is simply not needed any more
                    bool vouch = VouchNew != null && VouchNew.Value;
                    // Setting the flags keeps the completion check below reachable when vouching
                    // is off.
                    if (!vouch) { j.VouchDone = true; j.VoiceOwnDone = true; j.Voice1Done = true; j.Voice2Done = true; }
                    if (!j.VouchDone && now >= j.NextVouch) VouchRound(actor, target, j, now);

                    // the voice links, after the level animation has really ended
                    if (vouch && j.ReadyAt >= 0f) VoiceSteps(actor, target, j, now);

                    // Until the signal arrives, nothing below runs; after NoSignalSeconds the
                    // current time is taken as ReadyAt, so the schedule starts 30 s after joining.
                    if (j.ReadyAt < 0f)
                    {
                        if (now - j.JoinedAt < NoSignalSeconds) continue;
                        j.ReadyAt = now;                                      // no signal: try anyway
                        Plugin.Log.LogInfo("[JOIN] " + j.Name + ": no 'loaded' signal after "
                            + NoSignalSeconds + "s, sending anyway");
                    }
                    // All delays below are measured from ReadyAt, real or assumed.
                    float dt = now - j.ReadyAt;
                    if (!j.RoomsDone && dt >= 0.1f) { j.RoomsDone = true; LevelSync.SendNow(actor); }
                    if (!j.ExtractionDone && dt >= 0.6f) { j.ExtractionDone = true; if (SendExtraction.Value) SendExtractionState(target, j.Name); }
                    if (!j.CheckDone && dt >= 1.0f) { j.CheckDone = true; CheckPlace(actor, j); }
                    if (!j.PathsDone && dt >= 1.5f) { j.PathsDone = true; if (SendPaths.Value) SendNavMesh(target, j.Name); }
                    // CatchUp.NewPlan runs once per joiner; CatchUp.Advance is then called on each
                    // Tick until it returns true.
                    if (j.PathsDone && !j.CatchDone && dt >= 2.2f)
                    {
                        if (j.Catch == null) { j.Catch = CatchUp.NewPlan(j.Level, now); Plugin.Log.LogInfo("[CATCHUP] " + j.Name + ": the state of the running world is sent step by step"); }
                        if (CatchUp.Advance(target, j.Catch, j.Name, now)) j.CatchDone = true;
                    }
                    // Voice2Done is set only 6 s after ReadyAt, so with vouching on a record lives
                    // at least that long after the signal.
                    if (j.RoomsDone && j.ExtractionDone && j.CheckDone && j.PathsDone && j.CatchDone && j.VouchDone && j.Voice2Done)
                    { LastLine = j.Name + ": level sent"; _joiners.Remove(actor); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] tick: " + e.Message); }
        }

        // every 2.5 s (2 s once he has loaded): 'loading is over' + a voice link per player;
        // the rounds stop 9 s after his 'loaded' signal, or after 40 rounds
        private static void VouchRound(int actor, Player target, Joiner j, float now)
        {
            try
            {
                // If the joiner has no avatar yet, the round is retried in 1 s without counting
                // it.
                PlayerAvatar me = Game.Players().FirstOrDefault(p => ActorOf(p) == actor);
                if (me == null) { j.NextVouch = now + 1f; return; }
                int linked = Vouch.ForOthers(target);
                j.Vouches++;
                if (j.Vouches <= 2 || j.Vouches % 5 == 0)
                    Plugin.Log.LogInfo("[VOUCH] to " + j.Name + ": 'loading is over' + voice link of "
                        + linked + " player(s) (round " + j.Vouches + ", "
                        + (now - j.JoinedAt).ToString("0") + " s after joining)");
                // Example: joined at t=100, so the first round is at 101.5; rounds follow every
                // 2.5 s until the signal at 110, which pulls the next one to 110.3, then every 2
                // s. The first round more than 9 s after the signal (after 119) is the last; 40
                // rounds end it anyway.
                j.NextVouch = now + (j.ReadyAt >= 0f ? 2.0f : 2.5f);
                if ((j.ReadyAt >= 0f && now - j.ReadyAt > 9f) || j.Vouches >= 40)
                { j.VouchDone = true;
                    Plugin.Log.LogInfo("[VOUCH] " + j.Name + ": done after " + j.Vouches + " round(s)"); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[VOUCH] round: " + e.Message); j.VouchDone = true; }
        }

        // the voice links after the loading is over: his voice on the others' games,
        // then the others' voices on his game, once and again a little later
        private static void VoiceSteps(int actor, Player target, Joiner j, float now)
        {
            try
            {
                // From ReadyAt: own voice at +1 s, others' voices at +2.5 s, and again at +6 s;
                // each step runs once by its flag.
                float dt = now - j.ReadyAt;
                if (!j.VoiceOwnDone && dt >= 1f)
                {
                    j.VoiceOwnDone = true;
                    // his avatar's voice is linked on the games of the others
                    int got = Vouch.VoiceToOthers(Game.Players().FirstOrDefault(p => ActorOf(p) == actor), target);
                    Plugin.Log.LogInfo("[VOUCH] " + j.Name + "'s voice linked on " + got + " game(s)");
                }
                if (!j.Voice1Done && dt >= 2.5f) { j.Voice1Done = true;
                    int got = Vouch.VoicesToJoiner(target);
                    Plugin.Log.LogInfo("[VOUCH] voice links of " + got + " player(s) sent to " + j.Name); }
                // An exception marks all three steps done, so one failure cannot block the
                // record's completion.
                if (!j.Voice2Done && dt >= 6f) { j.Voice2Done = true; Vouch.VoicesToJoiner(target); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[VOUCH] voice steps: " + e.Message);
                j.VoiceOwnDone = true; j.Voice1Done = true; j.Voice2Done = true; }
        }

        // a joiner who ended up far from his spawn spot is placed there again
        private static void CheckPlace(int actor, Joiner j)
        {
            try
            {
                // Only joiners whose spawn was recorded by SpawnPre are checked.
                if (!SafeSpawn.Value || !j.HasSpawn) return;
                PlayerAvatar p = Game.Players().FirstOrDefault(q => ActorOf(q) == actor);
                if (p == null) return;
                // Example: 4.0 m from the recorded spot is only logged; 8.3 m triggers a respawn
                // at that spot.
                float d = Vector3.Distance(p.transform.position, j.SpawnPos);
                if (d <= 6f) { Plugin.Log.LogInfo("[JOIN] " + j.Name + " stands at the right place (" + d.ToString("0.0") + " m off)"); return; }
                // _bypass lets this Spawn through SpawnPre, which would otherwise refuse it as a
                // second spawn; finally resets it even if Spawn throws.
                _bypass = true;
                try { p.Spawn(j.SpawnPos, j.SpawnRot, false); }
                finally { _bypass = false; }
                Plugin.Log.LogInfo("[JOIN] " + j.Name + " was " + d.ToString("0") + " m from the spawn: placed again");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] place check: " + e.Message); }
        }

        // ------------------------------------------------------------------ extraction points
        internal static void SendExtractionState(Player target, string name)
        {
            try
            {
                // Sends four groups of targeted RPCs in this order: goals, the running point, the
                // remaining point states, and 'all completed'. Each RPC goes only to the joiner.
                RoundDirector rd = RoundDirector.instance;
                if (rd == null) return;
                var points = Game.ExtractionPoints();
                if (points.Count == 0) { Plugin.Log.LogInfo("[JOIN] no extraction points in this level"); return; }

                int sent = 0, msgs = 0;
                // 1. the goal of each point that still has one
                foreach (ExtractionPoint ep in points)
                {
                    PhotonView pv = ep.GetComponent<PhotonView>();
                    if (pv == null) continue;
                    // Goals are read from the field by name; zero or less means none is left to
                    // show.
                    int goal = Game.Get<int>(ep, "haulGoal");
                    if (goal <= 0) continue;                             // visited already, or not counted
                    pv.RPC("HaulGoalSetRPC", target, goal);
                    sent++;
                }
                // 2. the running point, with the game's own message
                ExtractionPoint current = Game.ActiveExtraction();
                bool active = Game.Get<bool>(rd, "extractionPointActive");
                PhotonView rdPv = rd.GetComponent<PhotonView>();
                // Sent only if the director's flag and the active point agree, and both views
                // exist.
                if (active && current != null && rdPv != null)
                {
                    PhotonView epPv = current.GetComponent<PhotonView>();
                    if (epPv != null)
                    { rdPv.RPC("ExtractionPointActivateRPC", target, epPv.ViewID); msgs++; }
                }
                // 3. the state of every point that is neither idle nor active
                foreach (ExtractionPoint ep in points)
                {
                    ExtractionPoint.State s = Game.StateOfExtraction(ep);
                    // Idle needs no message and Active was covered by step 2, so only the other
                    // states are sent here.
                    if (s == ExtractionPoint.State.Idle || s == ExtractionPoint.State.Active) continue;
                    PhotonView pv = ep.GetComponent<PhotonView>();
                    if (pv == null) continue;
                    pv.RPC("StateSetRPC", target, s);
                    msgs++;
                }
                // 4. 'everything is done'
                bool all = Game.Get<bool>(rd, "allExtractionPointsCompleted");
                // msgs counts steps 2 to 4 and sent counts step 1; both only feed the log line.
                if (all && rdPv != null) { rdPv.RPC("ExtractionCompletedAllRPC", target); msgs++; }

                Plugin.Log.LogInfo("[JOIN] to " + name + ": " + points.Count + " extraction point(s), "
                    + sent + " goal(s), " + msgs + " state message(s)" + (all ? ", all done" : ""));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] extraction state: " + e.Message); }
        }

        // ------------------------------------------------------------------ map paths
        internal static void SendNavMesh(Player target, string name)
        {
            try
            {
                LevelGenerator gen = LevelGenerator.Instance;
                if (gen == null) return;
                PhotonView pv = gen.GetComponent<PhotonView>();
                if (pv == null) return;
                // A targeted RPC asks only the joiner's game to run the path setup again.
                pv.RPC("NavMeshSetupRPC", target);
                Plugin.Log.LogInfo("[JOIN] to " + name + ": map paths rebuilt");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] paths: " + e.Message); }
        }

        // ------------------------------------------------------------------ the running point is never opened twice
        private static bool RequestPre(int __0)
        {
            try
            {
                // Returning true lets the game's RequestExtractionPointActivationRPC run; false
                // drops the request on the host.
                if (!Game.IsHost() || !GuardExtraction.Value) return true;
                // __0 is the first argument of the request, looked up as a PhotonView id; a value
                // that finds no view or no ExtractionPoint is let through.
                PhotonView v = PhotonView.Find(__0);
                ExtractionPoint ep = v == null ? null : v.GetComponent<ExtractionPoint>();
                if (ep == null) return true;
                ExtractionPoint.State s = Game.StateOfExtraction(ep);
                // Only idle or active points let the request through. Any other state is refused
                // while this game is host and GuardExtractionRequests is on.
                if (s == ExtractionPoint.State.Idle || s == ExtractionPoint.State.Active) return true;
                Plugin.Log.LogInfo("[JOIN] ignored a request to start extraction point '" + ep.name
                    + "': it is not free (" + s + ")");
                // Example: a request for a point whose state is neither Idle nor Active is dropped
                // and only logged.
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] extraction guard: " + e.Message); }
            return true;
        }

        // ------------------------------------------------------------------ state per joiner
        private class Joiner
        {
            /// <summary>
            /// ReadyAt stays -1 until ReadyPost sets it or Tick's timeout does; Tick and VoiceSteps
            /// test for it with &gt;= 0.
            /// </summary>
            internal float JoinedAt, ReadyAt = -1f;
            internal bool Spawned, ExtractionDone, PathsDone, RoomsDone, CheckDone,
                VouchDone, VoiceOwnDone, Voice1Done, Voice2Done;
            internal int Vouches;
            internal float NextVouch;        // next loading-is-over vouch / voice link
            internal bool HasSpawn;
            /// <summary>
            /// Created by Tick once paths are done, then advanced by CatchUp until it reports
            /// completion.
            /// </summary>
            internal CatchUp.Plan Catch;
            internal bool CatchDone;
            internal Vector3 SpawnPos;
            internal Quaternion SpawnRot = Quaternion.identity;
            internal string Name = "?";
            internal bool Level = true;      // in a running level (otherwise: the shop)
        }
    }

    // ==================================================================================
    // 'Keep the inventory when you die'
    //      the game drops the slot items of a dying player (ForceUnequip in PlayerAvatar.PlayerDeathDone)
    //      and clears their slots in the statistics (PlayerInventoryUpdate with an empty name)
    // ==================================================================================
    internal static class KeepInventory
    {
        /// <summary>
        /// _dead is one flag for this game: any death sets it, and revive, the main menu or a new
        /// level clears it. _deadIds holds the steam ids of the players who died, whose slots are kept.
        /// </summary>
        private static bool _dead, _logged;
        /// <summary>
        /// Steam ids of players seen dying since the last level start, revive or main menu; ids are
        /// recorded even with the rule off.
        /// </summary>
        private static readonly HashSet<string> _deadIds = new HashSet<string>();
        private const string Id = "lobbywarden.keepinventory";

        /// <summary>
        /// Read on each call rather than at patch time, so switching the rule takes effect at the
        /// next death.
        /// </summary>
        internal static bool On => Rules.KeepInv != null && Rules.KeepInv.Value;

        internal static void Apply()
        {
            try
            {
                // A separate Harmony instance with its own id; each hook is installed by Hook on
                // its own, so one missing method skips only that hook.
                Harmony h = new Harmony(Id);
                Hook(h, typeof(PlayerAvatar), "PlayerDeath", null, nameof(DeathPost), null);
                Hook(h, typeof(PlayerAvatar), "ReviveRPC", null, nameof(RevivePost), null);
                Hook(h, typeof(PlayerAvatar), "PlayerDeathDone", null, null, nameof(DeathDoneTranspiler));
                Hook(h, typeof(StatsManager), "PlayerInventoryUpdate", nameof(StatsPre), null, null);
                // MainMenuOpen is looked up by name in the game's assembly; if it is absent, only
                // the main-menu reset is skipped.
                Type mmo = typeof(PlayerAvatar).Assembly.GetType("MainMenuOpen");
                if (mmo != null) Hook(h, mmo, "Start", null, nameof(MenuPost), null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[KEEPINV] " + e.Message); }
        }

        /// <summary>
        /// pre, post and trans name static methods of this class; a null name means that kind of
        /// patch is not installed.
        /// </summary>
        private static void Hook(Harmony h, Type t, string method, string pre, string post, string trans)
        {
            try
            {
                MethodInfo m = AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning("[KEEPINV] method not found: " + t.Name + "." + method); return; }
                h.Patch(m,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(KeepInventory), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(KeepInventory), post),
                    transpiler: trans == null ? null : new HarmonyMethod(typeof(KeepInventory), trans));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[KEEPINV] could not patch " + t.Name + "." + method + ": " + e.Message); }
        }

        // a new level has started: nobody counts as dead any more
        internal static void OnLevelStart() { _dead = false; _deadIds.Clear(); }

        /// <summary>
        /// Postfix of PlayerAvatar.PlayerDeath. The id is stored before the On check, while _dead
        /// is set only with the rule on.
        /// </summary>
        internal static void DeathPost(PlayerAvatar __instance)
        {
            try
            {
                // An empty or missing id is not stored, so StatsPre cannot match that player.
                string id = Extras.SteamId(__instance);
                if (!string.IsNullOrEmpty(id)) _deadIds.Add(id);
                if (!On) return;
                _dead = true;
                if (!_logged) { _logged = true; Plugin.Log.LogInfo("[KEEPINV] a player died: slot items are kept"); }
            }
            catch { }
        }
        /// <summary>
        /// Any revive clears the shared _dead flag, and with it the slot protection for every
        /// player still dead.
        /// </summary>
        internal static void RevivePost(PlayerAvatar __instance) { _dead = false; string id = Extras.SteamId(__instance); if (id != null) _deadIds.Remove(id); }
        /// <summary>
        /// Postfix on the main menu's Start: leaving to the menu forgets all deaths.
        /// </summary>
        internal static void MenuPost() { _dead = false; _deadIds.Clear(); }

        // every ForceUnequip call in PlayerDeathDone is replaced by one that skips it while the rule is on
        internal static IEnumerable<CodeInstruction> DeathDoneTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Both methods are found by reflection; if ForceUnequip is missing, every instruction
            // passes unchanged and the log reports 0.
            MethodInfo original = AccessTools.Method(typeof(Inventory), "ForceUnequip");
            MethodInfo replacement = AccessTools.Method(typeof(KeepInventory), nameof(ForceUnequipUnlessKept));
            int n = 0;
            foreach (CodeInstruction ci in instructions)
            {
                // The call to the instance method is replaced by a static call: the Inventory
                // already on the stack as the receiver becomes the argument of
                // ForceUnequipUnlessKept.
                if (original != null && ci.Calls(original)) { n++; yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement); continue; }
                yield return ci;
            }
            Plugin.Log.LogInfo("[KEEPINV] death handling: " + n + " slot drop(s) can now be skipped");
        }

        /// <summary>
        /// Decides at death time: with the rule on the unequip is skipped, otherwise the game's own
        /// ForceUnequip runs as before.
        /// </summary>
        internal static void ForceUnequipUnlessKept(Inventory inv)
        {
            if (On) return;
            inv.ForceUnequip();
        }

        /// <summary>
        /// Prefix on StatsManager.PlayerInventoryUpdate; Harmony matches its parameters to the
        /// original's by name. Returning false skips the update.
        /// </summary>
        internal static bool StatsPre(string _steamID, string itemName, int spot)
        {
            try
            {
                // The empty-name updates that clear slots are skipped only while the rule is on
                // and a death of that player has been seen. Updates with a real item name always pass.
                if (On && _dead && string.IsNullOrEmpty(itemName) && _deadIds.Contains(_steamID)) return false;
            }
            catch { }
            return true;
        }
    }

    // ==================================================================================
    // The plug-in: its own settings, then every part bound, patched and started
    // ==================================================================================
    [BepInPlugin("lobbywarden", "Lobby Warden", "2.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and kept for the lifetime of the plug-in.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<float> UiScale, UiOpacity, BatchDelay;
        internal static ConfigEntry<int> ValuableFilter, ValuableAmount, ItemsPerBatch;

        /// <summary>
        /// Called once by BepInEx when the plug-in loads; it binds settings, installs patches,
        /// loads resources and creates the runner object, in that order.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ConfigFile c = Config;
            MenuKey = c.Bind("Menu", "MenuKey", KeyCode.F1, "The key that opens and closes the menu.");
            UiScale = c.Bind("Menu", "Scale", 1f, new ConfigDescription("Size of the menu's text and buttons.",
                new AcceptableValueRange<float>(0.75f, 2f)));
            UiOpacity = c.Bind("Menu", "Opacity", 0.95f, new ConfigDescription("How solid the menu background is.",
                new AcceptableValueRange<float>(0.2f, 1f)));
            ValuableFilter = c.Bind("Valuables", "BringWhich", 0, new ConfigDescription(
                "Which valuables 'Bring valuables to me' takes: 0 = all, 1 = small ones, 2 = big ones.", new AcceptableValueRange<int>(0, 2)));
            ValuableAmount = c.Bind("Valuables", "BringHowMany", 0, new ConfigDescription(
                "How many valuables 'Bring valuables to me' takes, nearest first. 0 = all of them.", new AcceptableValueRange<int>(0, 50)));
            ItemsPerBatch = c.Bind("Teleport", "ItemsPerStep", 5, new ConfigDescription(
                "How many items are moved at a time, so the game never stutters.", new AcceptableValueRange<int>(1, 100)));
            BatchDelay = c.Bind("Teleport", "PauseBetweenSteps", 0.1f, new ConfigDescription(
                "Seconds between two steps of moving items.", new AcceptableValueRange<float>(0.02f, 2f)));
            // Every setting is bound before any patch or runner reads one.
            Cfg.Bind(c); Rules.Bind(c); ThirdPerson.Bind(c); AutoRecharge.Bind(c); LateSync.Bind(c); LevelSync.Bind(c);
            // Each Bind only registers entries in the shared config file; no patch is active yet.
            JoinSync.Bind(c); LobbyGuard.Bind(c); VoiceSuppress.Bind(c); BackCarry.Bind(c); OrbTools.Bind(c); Wings.Bind(c);
            PublicSave.Bind(c); Slots.Bind(c); VoiceMod.Bind(c); CatchUp.Bind(c); ExtraShop.Bind(c); DestroyList.Bind(c);
            MoreTools.Bind(c); Fixes.Bind(c); ExtractionCommander.ECfg.Bind(c);
            // One owner for every patch: Mods.ActiveClashes looks for "lobbywarden".
            Harmony h = new Harmony("lobbywarden");
            // All these patches share the one Harmony instance h; KeepInventory installs its own
            // afterwards.
            ThirdPerson.Apply(h); AutoRecharge.Apply(h); LobbyStatus.Apply(h); PauseMenu.Apply(h); FeaturePatches.Apply(h);
            ModGate.Apply(h); RoomCache.Apply(h); JoinSync.Apply(h); LobbyGuard.Apply(h); VoiceSuppress.Apply(h);
            BackCarry.Apply(h); Fixes.Apply(h); Spawner.Apply(h); Lobby.Apply(h); OrbTools.Apply(h); Wings.Apply(h);
            PublicSave.Apply(h); Slots.Apply(h); CartPatches.Apply(h); BeamGuard.Apply(h); ExtraShop.Apply(h);
            DestroyList.Apply(h); MoreTools.Apply(h); LevelEndWait.Apply(h); ExtractionCommander.Button.Apply(h); RulePatches.Apply(h);
            KeepInventory.Apply();
            // typing in the menu is no game input
            MethodInfo typing = AccessTools.Method(typeof(SemiFunc), "NoTextInputsActive");
            // The menu's postfix changes the result of NoTextInputsActive; without it, keys typed
            // in the menu also act in the game, as the warning says.
            if (typing != null) h.Patch(typing, postfix: new HarmonyMethod(typeof(HostMenu), nameof(HostMenu.NoTextInputsPost)));
            else Log.LogWarning("[MENU] SemiFunc.NoTextInputsActive not found: typing in the menu also reaches the game");
            AutopilotFleet.Prepare();
            JoinSound.Load(this);
            // The object survives scene loads, so the runners keep going across levels and menus.
            GameObject go = new GameObject("LobbyWarden");
            DontDestroyOnLoad(go);
            // The menu runs after the runners that read hotkeys, so a key chosen in it is not also pressed for them.
            go.AddComponent<FeatureRunner>(); go.AddComponent<RuleRunner>();
            go.AddComponent<CarryRunner>(); go.AddComponent<VoiceRunner>(); go.AddComponent<VoiceModRunner>(); go.AddComponent<HostMenu>();
            Log.LogInfo("Lobby Warden 2.2.0 started");
        }
    }
}
