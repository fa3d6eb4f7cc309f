/*
 * Keeps players who join a running session in step with the host, driven by repeated calls to
 * LateSync.Tick rather than by join events. On the host, Tick notices actor numbers it has not
 * seen and tells the lobby and level code about them. A few seconds later it re-sends carried
 * items with the game's item RPC and publishes the explored rooms and the extra-slot list as
 * strings under lw.map and lw.slots. Guests read those strings from the master client and apply
 * them, matching rooms by a hash of their rounded position rather than by object identity.
 * LevelEndWait patches RunManager.RestartScene so a player who is still loading, or who has not
 * finished the outro within a minute, no longer holds the level change, and LevelSync re-sends
 * every module's connection flags to a newcomer in four spaced passes and then asks his client to
 * rebuild its walkable area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    // Keeps late joiners in step with the state the host already holds.
    //  - Host side: spot players who newly appear, and own the host-only state:
    //    carried items, explored rooms, extra slots.
    //  - Non-host side: receive the extra-slot setup and the explored rooms.
    internal static class LateSync
    {
        internal static ConfigEntry<bool> AutoItems;
        internal static ConfigEntry<bool> AutoMap;
        internal static ConfigEntry<bool> AutoSlots;
        /// <summary>
        /// SteamIDs of guests granted extra slots; published by PublishSlots and checked by guests
        /// against their own SteamID.
        /// </summary>
        internal static readonly HashSet<string> SlotsFor = new HashSet<string>();

        /// <summary>
        /// Actor numbers already handled on the host; a number is acted on once, until leaving the
        /// room clears the set.
        /// </summary>
        private static readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Actor number to the unscaled time at which his items and the map are sent.
        /// </summary>
        private static readonly Dictionary<int, float> _due = new Dictionary<int, float>();
        /// <summary>
        /// Last slot signature that was published successfully, so unchanged state is not sent
        /// again every tick.
        /// </summary>
        private static string _slotSig = "";
        internal static string LastJoiner = "";
        internal static int LastJoinerActor = -1;
        /// <summary>
        /// Four hex characters from a fresh GUID, fixed for the life of the process; it prefixes
        /// every map stamp, so stamps from another run differ even when the counter starts at 1
        /// again.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 4);
        private const string MapKey = "lw.map";
        private const string SlotsKey = "lw.slots";
        private static int _mapSeq;
        /// <summary>
        /// Room keys a guest still has to mark explored; filled only when a new stamp arrives and
        /// retried until _mapUntil.
        /// </summary>
        private static HashSet<int> _mapWanted;
        private static float _mapUntil;
        private static string _lastMapStamp = "";

        internal static void Bind(ConfigFile c)
        {
            AutoItems = c.Bind("LateJoin", "SyncItemsForNewPlayers", false,
                "When a player joins, the host sends them what the others carry in their "
                + "slots, so those items don't vanish. Uses the game's own message.");
            AutoSlots = c.Bind("LateJoin", "ExtraSlotsForNewPlayers", false,
                "When a player joins, they get the extra inventory slots too. The slots "
                + "start empty: no items are copied. They need Lobby Warden.");
            AutoMap = c.Bind("LateJoin", "SyncMapForNewPlayers", true,
                "When a player joins, the host shares which rooms are explored. "
                + "Only players with Lobby Warden see it.");
        }

        internal static void Tick()
        {
            try
            {
                // Leaving the room drops all tracking and clears _primed, so the next room is
                // primed afresh instead of treating its whole roster as newcomers.
                if (!PhotonNetwork.InRoom) { _seen.Clear(); _due.Clear(); _primed = false;
                    Slots.Remote = 0; return; }
                // Exactly one side runs each tick: the host detects joiners and publishes, a guest
                // reads the host's slot setup.
                if (Game.IsHost()) HostTick(); else GuestTick();
                MapApplyTick();
                Slots.EnsureLive();
                LevelSync.Tick();
                JoinSync.Tick();
                RoomCache.Tick();
                Fixes.Tick();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LATE] tick: " + e.Message); }
        }

        private static int ActorOf(PlayerAvatar p)
        {
            // Any missing view or owner yields -1, which HostTick skips without marking it seen,
            // so that player is retried on a later tick.
            try { return p.photonView.Owner.ActorNumber; } catch { return -1; }
        }

        private static bool _primed;

        private static void HostTick()
        {
            var list = Game.Players();
            // First pass after joining a room: everyone already there is known,
            // otherwise a whole shift of people counts as "new" and gets items.
            if (!_primed)
            {
                foreach (var p in list) _seen.Add(ActorOf(p));
                // An empty list leaves _primed false, so priming is tried again next tick rather
                // than treating the first players to appear as joiners.
                _primed = list.Count > 0;
                // The roster is known: now the level can be sent at once.
                if (_primed) JoinSync.Seed(list.Select(ActorOf));
            }
            else foreach (var p in list)
            {
                int a = ActorOf(p);
                // The host's own avatar is never a joiner.
                if (a < 0 || _seen.Contains(a) || Game.IsLocal(p)) continue;
                _seen.Add(a);
                // Extra slots are tied to the SteamID and are published at once.
                if (AutoSlots.Value)
                {
                    string s = Extras.SteamId(p);
                    // HashSet.Add returns false for an ID already granted, so a rejoining player
                    // triggers no second forced publish.
                    if (!string.IsNullOrEmpty(s) && SlotsFor.Add(s))
                    {
                        PublishSlots(true);
                        Plugin.Log.LogInfo("[LATE] " + Game.NameOf(p) + " joined: extra slots given (empty)");
                    }
                }
                LastJoiner = Game.NameOf(p);
                LastJoinerActor = a;
                Plugin.Log.LogInfo($"[LATE] {LastJoiner} joined; items "
                    + (AutoItems.Value ? "will be sent" : "not sent (off)")
                    + (AutoMap.Value ? ", map will be shared" : ", map not shared (off)"));
                Lobby.PlayerJoined(a, LastJoiner);
                LevelSync.PlayerJoined(a, LastJoiner);
                JoinSync.PlayerJoined(a, LastJoiner);
                // The first item and map send waits four seconds of unscaled time after detection.
                _due[a] = Time.unscaledTime + 4f;  // give him a moment to spawn
            }

            foreach (var a in _due.Keys.ToList())
            {
                // Entries stay queued until their time passes; keys are copied with ToList because
                // entries are removed inside the loop.
                if (Time.unscaledTime < _due[a]) continue;
                _due.Remove(a);
                var p = list.FirstOrDefault(x => ActorOf(x) == a);
                // A player who left before his time came is dropped, since his entry was already
                // removed above.
                if (p == null) continue;
                if (AutoItems.Value) SyncItems(p);
                if (AutoMap.Value) SyncMap();
            }

            // Unforced: sends only when the signature changed, for example after Slots.Extra was
            // edited.
            PublishSlots();
            // While any guest holds extra slots, the host sets Slots.Remote to its own clamped
            // Extra value; otherwise it is 0.
            Slots.Remote = SlotsFor.Count > 0 ? Mathf.Clamp(Slots.Extra.Value, 0, Slots.MaxExtra) : 0;
        }

        // Copy what the target's avatar carries in his slots onto his client.
        // The game's own message: RPC_UpdateItemState.
        internal static int SyncItems(PlayerAvatar target)
        {
            int sent = 0;
            try
            {
                // Only the host sends, and never to itself; a null target also returns 0.
                if (!Game.IsHost() || target == null || Game.IsLocal(target)) return 0;
                var owner = target.photonView.Owner;
                // AccessTools.Field returns null for a missing field, so the GetValue calls below
                // would throw; the catch then logs and returns the count reached so far.
                var currentState = AccessTools.Field(typeof(ItemEquippable), "currentState");
                var inventorySpotIndex = AccessTools.Field(typeof(ItemEquippable), "inventorySpotIndex");
                var ownerPlayerId = AccessTools.Field(typeof(ItemEquippable), "ownerPlayerId");
                foreach (var ie in UnityEngine.Object.FindObjectsByType<ItemEquippable>(
                    FindObjectsSortMode.None))
                {
                    // Only items whose currentState reads as 2 are sent, and that same 2 is passed
                    // as the state argument of the RPC.
                    if (ie == null || Convert.ToInt32(currentState.GetValue(ie)) != 2) continue;
                    var pv = ie.GetComponent<PhotonView>();
                    if (pv == null) continue;
                    int spot = Convert.ToInt32(inventorySpotIndex.GetValue(ie));
                    int owToken = Convert.ToInt32(ownerPlayerId.GetValue(ie));
                    // Sent to the target's client only, for every item found in that state,
                    // whoever holds it.
                    pv.RPC("RPC_UpdateItemState", owner, 2, spot, owToken);
                    sent++;
                }
                Plugin.Log.LogInfo($"[LATE] sent {sent} carried item(s) to {Game.NameOf(target)}");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LATE] items: " + e.Message); }
            return sent;
        }

        private static int RoomKey(RoomVolume r)
        {
            Vector3 p = r.transform.position;
            // Position is doubled and rounded, so rooms are matched on a half-unit grid: (1.26, 0,
            // -3.7) gives the text "3,0,-7".
            string s = Mathf.RoundToInt(p.x * 2) + "," + Mathf.RoundToInt(p.y * 2) + ","
                       + Mathf.RoundToInt(p.z * 2);
            // 32-bit FNV-1a over that text; host and guests compute the same key for a room at the
            // same spot without sharing any object id.
            int h = unchecked((int)2166136261);
            foreach (char c in s) h = unchecked((h ^ c) * 16777619);
            return h;
        }

        // The host's explored rooms, shared with a fresh stamp each time.
        internal static int SyncMap()
        {
            try
            {
                if (!Game.IsHost() || !PhotonNetwork.InRoom) return 0;
                var ex = new List<string>();
                foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(
                    FindObjectsSortMode.None))
                    if (r != null && Game.Get(r, "Explored", false)) ex.Add(RoomKey(r).ToString("x"));
                var props = Mods.NewProps();
                if (props == null) return 0;
                _mapSeq++;
                // Value is stamp|keys, for example "ab123|1f,9c0a" for Session "ab12" and sequence
                // 3; the counter bump makes each call a new stamp, so guests apply it again.
                props[MapKey] = Session + _mapSeq + "|" + string.Join(",", ex.Distinct().ToArray());
                Mods.SetLocalProps(props);
                Plugin.Log.LogInfo($"[LATE] map shared: {ex.Count} explored room(s)");
                // Counts explored rooms before duplicates are removed, so it can exceed the number
                // of keys sent.
                return ex.Count;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LATE] map: " + e.Message); return 0; }
        }

        private static void MapApplyTick()
        {
            // Only a guest reads the host's map; the apply loop below runs for whichever side
            // holds wanted keys.
            if (!Game.IsHost())
            {
                string stamp = null;
                var mp = Mods.PropsOf(PhotonNetwork.MasterClient);
                string v = mp != null && mp.Contains(MapKey) ? mp[MapKey] as string : null;
                if (!string.IsNullOrEmpty(v))
                {
                    int i = v.IndexOf('|');
                    // Without a '|', or with one at position 0, the whole value is the stamp and
                    // the key list is empty.
                    stamp = i > 0 ? v.Substring(0, i) : v;
                    string full = i > 0 ? v.Substring(i + 1) : "";
                    // A stamp seen before is ignored, so a re-sent map replaces the wanted set
                    // only when SyncMap ran again.
                    if (stamp != _lastMapStamp)
                    {
                        _lastMapStamp = stamp;
                        _mapWanted = new HashSet<int>();
                        foreach (var t in full.Split(','))
                        {
                            int k;
                            // HexNumber parses "ffffffff" back to -1, so negative keys survive the
                            // round trip; an empty or bad token is skipped.
                            if (int.TryParse(t, System.Globalization.NumberStyles.HexNumber, null, out k))
                                _mapWanted.Add(k);
                        }
                        // Each new map is retried for 40 seconds.
                        _mapUntil = Time.unscaledTime + 40f;
                        Plugin.Log.LogInfo($"[LATE] map received: {_mapWanted.Count} explored room(s)");
                    }
                }
            }

            // Kept going for a while, in case rooms turn up later or the host re-sends.
            if (_mapWanted == null || _mapWanted.Count == 0 || Time.unscaledTime > _mapUntil) return;
            int uncovered = 0, failed = 0;
            foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            {
                // Rooms already explored, or not in the host's list, are left alone.
                if (r == null || Game.Get(r, "Explored", false) || !_mapWanted.Contains(RoomKey(r))) continue;
                try { if (r.SetExplored()) uncovered++; }
                catch { failed++; }
            }
            if (uncovered > 0) Plugin.Log.LogInfo($"[LATE] map: uncovered {uncovered} room(s)");
        }

        internal static void ToggleSlots(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            // Rejects the local player and avatars with no SteamID.
            if (string.IsNullOrEmpty(id) || Game.IsLocal(p)) return;
            // Toggle: adding a present ID fails, so it is removed instead.
            if (!SlotsFor.Add(id)) SlotsFor.Remove(id);
            Plugin.Log.LogInfo($"[LATE] extra slots for {Game.NameOf(p)}: "
                + (SlotsFor.Contains(id) ? "ON (" + Slots.Extra.Value + " slots)" : "off")
                + "; he must run the same Lobby Warden and gets the slots in the level "
                + "that is loading / live once the level is built");
            PublishSlots(force: true);
        }

        private static void PublishSlots(bool force = false)
        {
            try
            {
                // IDs are sorted so the same set always gives the same text: Extra 2 with
                // {"b","a"} gives "2|a;b".
                string sig = Slots.Extra.Value + "|" + string.Join(";", SlotsFor.OrderBy(x => x).ToArray());
                if (!force && sig == _slotSig) return;
                var props = Mods.NewProps();
                if (props == null) return;
                // With no IDs left, null is published instead of a signature.
                props[SlotsKey] = SlotsFor.Count > 0 ? sig : null;
                // _slotSig is updated only when setting succeeded, so a failed publish is tried
                // again on the next tick.
                if (Mods.SetLocalProps(props)) _slotSig = sig;
            }
            catch { }
        }

        private static void GuestTick()
        {
            // Anything that fails or does not match leaves the guest at 0 extra slots.
            int extra = 0;
            try
            {
                string mine = Extras.SteamId(Game.Me());
                var mp = Mods.PropsOf(PhotonNetwork.MasterClient);
                string v = mp != null && mp.Contains(SlotsKey) ? mp[SlotsKey] as string : null;
                if (!string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(mine))
                {
                    int i = v.IndexOf('|');
                    // Parses "n|id;id": with "3|a;b" and mine "b", the result is 3, clamped to
                    // 0..MaxExtra.
                    if (i > 0 && int.TryParse(v.Substring(0, i), out int n)
                        && v.Substring(i + 1).Split(';').Contains(mine))
                        extra = Mathf.Clamp(n, 0, Slots.MaxExtra);
                }
            }
            catch { }
            // Logged only when the value changes, not on every tick.
            if (extra != Slots.Remote)
                Plugin.Log.LogInfo($"[LATE] the host set your extra slots to {extra}");
            Slots.Remote = extra;
        }
    }

    // At the end of a level the host waits for every player to finish the
    // outro. A late joiner must not be waited for while his own game is still
    // loading - the next scene loads for him as well.
    internal static class LevelEndWait
    {
        // Anyone who has not finished after a while is given up on too, so the
        // host is never held.
        private const float GiveUpAfter = 60f;
        /// <summary>
        /// Unscaled time of the last call before restarting began, or -1 until a call is seen.
        /// </summary>
        private static float _since = -1f;

        internal static void Apply(Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(RunManager), "RestartScene");
                // Prefix runs on every RestartScene call; if the method is missing, nothing is
                // patched and only a warning is logged.
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(LevelEndWait), nameof(Pre)));
                else Plugin.Log.LogWarning("[JOIN] RunManager.RestartScene not found: a loading "
                    + "player may still hold up a level change");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[JOIN] end-of-level wait: " + e.Message); }
        }

        private static void Pre(RunManager __instance)
        {
            try
            {
                // Only the master client decides whom to stop waiting for.
                if (__instance == null || !PhotonNetwork.IsMasterClient
                    || GameDirector.instance == null) return;
                // While no restart is under way the clock is reset on each call, so the 60 s count
                // starts from the last call before the restart.
                if (!Game.Get(__instance, "restarting", false)) { _since = Time.unscaledTime; return; }
                // Once the restart is finished there is nothing left to release.
                if (Game.Get(__instance, "restartingDone", false)) return;
                if (_since < 0f) _since = Time.unscaledTime;
                bool tired = Time.unscaledTime - _since > GiveUpAfter;
                foreach (var pa in GameDirector.instance.PlayerList)
                {
                    // A missing outroDone reads as true, so such avatars are never forced.
                    if (pa == null || Game.Get(pa, "outroDone", true)) continue;
                    // Still loading, or already given up on: either way he does
                    // not get to hold the level change.
                    bool loading = !Game.Get(pa, "levelAnimationCompleted", true);
                    if (loading || tired)
                    {
                        // Marking the outro done lets the game's own wait loop pass over this
                        // player.
                        Game.Set(pa, "outroDone", true);
                        Plugin.Log.LogInfo(loading
                            ? $"[JOIN] end of level: not waiting for {Game.NameOf(pa)} - his "
                              + "game is still loading; the next scene loads for him as well"
                            : $"[JOIN] end of level: {Game.NameOf(pa)} did not finish the "
                              + $"outro within {GiveUpAfter} s - going on without waiting");
                    }
                }
            }
            catch { }
        }
    }

    // A late joiner meets a level that is already built, and his client does not
    // know how the rooms connect: every room just stands there with no passage
    // into its neighbours, all looking like a dead end. So the host sends each
    // room's connection flags again with the game's own call, only to him.
    internal static class LevelSync
    {
        // Basic holds the flags of ModuleConnectionSetRPC; Mega the nine flags
        // of ModuleConnectionSetMegaRPC.

        private static readonly string[] Basic = { "ConnectingTop", "ConnectingBottom",
            "ConnectingRight", "ConnectingLeft", "First" };

        /// <summary>
        /// The last entry, First, is sent in the RPC but not counted when deciding whether a module
        /// has big connections.
        /// </summary>
        private static readonly string[] Mega = { "ConnectingTopRight", "ConnectingTopLeft",
            "ConnectingRightTop", "ConnectingRightBot", "ConnectingBottomRight",
            "ConnectingBottomLeft", "ConnectingLeftTop", "ConnectingLeftBot", "First" };
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Actor to the unscaled time of his next pass; _round holds the index of that pass.
        /// </summary>
        private static readonly Dictionary<int, float> _next = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> _round = new Dictionary<int, int>();

        // Late joiners that land right in the moment a level builds have their
        // rooms remade a few times over: the first passes can run before all of
        // their modules exist on their client. Re-sending only the connection
        // flags is harmless and cheap, so three more passes follow.
        private static readonly float[] Delays = { 4f, 9f, 18f, 32f };

        /// <summary>
        /// Summary of the most recent pass, rebuilt at the end of each Send.
        /// </summary>
        internal static string LastLine = "";

        // Once every pass is out the game is asked to build its walkable area
        // again, so it follows the rooms as they are now connected.
        private static readonly Dictionary<int, float> _navAt = new Dictionary<int, float>();

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("LateJoin", "SendLevelToNewPlayers", true,
                "When a player joins while a level is running, the host sends them how "
                + "the rooms connect (walls and doors), so they don't see empty rooms. "
                + "Uses the game's own message, only to that player.");
        }

        internal static void PlayerJoined(int actor, string name)
        {
            try
            {
                if (Enabled == null || !Enabled.Value || !Game.IsHost()) return;
                if (!Game.InLevel())
                {
                    Plugin.Log.LogInfo($"[LEVEL] {name} joined, no level is running: nothing to send");
                    return;
                }
                // Passes run 4, 9, 18 and 32 s apart, each delay counted from the previous send,
                // so for a join at t they fall near t+4, t+13, t+31 and t+63.
                _next[actor] = Time.unscaledTime + Delays[0];
                _round[actor] = 0;
                Plugin.Log.LogInfo($"[LEVEL] {name} joined a running level: rooms will be sent in {Delays[0]}s");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] " + e.Message); }
        }

        // Send the rooms now, whoever else is scheduled: the player who asked
        // should not have to wait for the remaining passes.
        internal static void SendNow(int actor)
        {
            try
            {
                // Does nothing unless the feature is on, this client is host and a level is
                // running.
                if (Enabled == null || !Enabled.Value || !Game.IsHost() || !Game.InLevel()) return;
                var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
                if (p == null) return;
                // Round 9 only affects the log line, which reads round 10.
                Plugin.Instance.StartCoroutine(Send(p, 9));
                // Dropping the schedule also means no navmesh rebuild is queued for this actor,
                // since that is only queued after the last scheduled pass.
                _next.Remove(actor); _round.Remove(actor);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                if (_next.Count == 0) return;
                // Losing the room or host role discards all pending passes.
                if (!PhotonNetwork.InRoom || !Game.IsHost()) { _next.Clear(); _round.Clear(); return; }
                foreach (var actor in new List<int>(_next.Keys))
                {
                    if (Time.unscaledTime < _next[actor]) continue;
                    var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
                    int round = _round[actor];
                    // A player who left, or a level that ended, ends his schedule without sending.
                    if (p == null || !Game.InLevel()) { _next.Remove(actor); _round.Remove(actor); continue; }
                    Plugin.Instance.StartCoroutine(Send(p, round));
                    round++;
                    if (round >= Delays.Length) { _next.Remove(actor); _round.Remove(actor);
                        // After the fourth pass the schedule ends and a navmesh rebuild is queued
                        // two seconds later.
                        _navAt[actor] = Time.unscaledTime + 2f;/* let his own game set the rooms up first */ }
                    else { _round[actor] = round; _next[actor] = Time.unscaledTime + Delays[round]; }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] tick: " + e.Message); }
            // Runs even when no passes are pending, so queued rebuilds still fire.
            NavTick();
        }

        private static void NavTick()
        {
            try
            {
                if (_navAt.Count == 0) return;
                if (!PhotonNetwork.InRoom || !Game.IsHost() || !Game.InLevel()) { _navAt.Clear(); return; }
                var gen = LevelGenerator.Instance;
                // If the generator or its view is missing, due entries are removed below without
                // sending anything.
                var pv = gen != null ? Game.Get<PhotonView>(gen, "PhotonView", null) : null;
                foreach (var actor in new List<int>(_navAt.Keys))
                {
                    if (Time.unscaledTime < _navAt[actor]) continue;
                    _navAt.Remove(actor);
                    var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
                    if (pv == null || p == null) continue;
                    try
                    {
                        // Sent to that one player only.
                        pv.RPC("NavMeshSetupRPC", p);
                        Plugin.Log.LogInfo($"[LEVEL] {p.NickName ?? "?"} has every room now: asked his game "
                            + "to build its walkable area again, so the guide line on his map follows the real doorways");
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] navmesh: " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] navmesh tick: " + e.Message); }
        }

        private static bool Flag(object module, string field)
        {
            var f = AccessTools.Field(module.GetType(), field);
            // A missing or non-bool field reads as false.
            return f != null && f.GetValue(module) is bool b && b;
        }

        private static IEnumerator Send(Player target, int round)
        {
            int sent = 0, mega = 0, failed = 0;
            Module[] mod = null;
            try { mod = UnityEngine.Object.FindObjectsOfType<Module>(); }
            catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] could not list rooms: " + e.Message); }
            // Without a module list the coroutine ends and LastLine is not updated.
            if (mod == null) yield break;
            // Six modules are sent per frame: 20 modules go out over four frames.
            int perFrame = 6, n = 0;
            foreach (var m in mod)
            {
                try
                {
                    // This continue skips the yield counter too, so modules with no view do not
                    // count toward the six.
                    if (m == null) continue;
                    var f = AccessTools.Field(m.GetType(), "photonView");
                    var pv = f == null ? null : f.GetValue(m) as PhotonView;
                    if (pv == null) continue;
                    var basicArgs = new object[Basic.Length];
                    for (int i = 0; i < Basic.Length; i++) basicArgs[i] = Flag(m, Basic[i]);
                    pv.RPC("ModuleConnectionSetRPC", target, basicArgs);
                    sent++;
                    bool bigConnection = false;
                    // The Mega RPC is sent only when one of the first eight mega flags is set.
                    for (int i = 0; i < Mega.Length - 1; i++) bigConnection |= Flag(m, Mega[i]);
                    if (bigConnection)
                    {
                        var megaArgs = new object[Mega.Length];
                        for (int i = 0; i < Mega.Length; i++) megaArgs[i] = Flag(m, Mega[i]);
                        pv.RPC("ModuleConnectionSetMegaRPC", target, megaArgs);
                        mega++;
                    }
                }
                catch (Exception e)
                {
                    failed++;
                    // Only the first three failures per pass are logged.
                    if (failed <= 3) Plugin.Log.LogWarning("[LEVEL] room send failed: " + e.Message);
                }
                // Kept outside the try because C# forbids yield return inside a try block that has
                // a catch clause.
                if (++n % perFrame == 0) yield return null;
            }
            LastLine = "round " + (round + 1) + ": " + sent + " room(s) sent (" + mega + " big), "
                + failed + " failed";
            Plugin.Log.LogInfo($"[LEVEL] to {target.NickName ?? "?"} {LastLine}");
        }
    }
}
