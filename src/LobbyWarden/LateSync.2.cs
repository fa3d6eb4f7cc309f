/*
 * Runs the late-join support on top of Photon player properties and RPCs, each time Tick is
 * called. On the host, LateSync spots actor numbers it has not seen yet and passes each joiner to
 * Lobby, LevelSync and JoinSync. Four seconds later it resends the carried item states to that
 * player and republishes the explored-room keys. Guests read the master client's properties on
 * every tick: the slot entry sets Slots.Remote, and a new map stamp replaces the set of rooms to
 * uncover for the next 40 seconds. LevelSync keeps timers per actor and, over up to four rounds,
 * sends each Module's connection flags to the joiner a few modules per frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden {

// Some game messages are sent to a player who joins the host 4 seconds after he joins.
// If turned on, every carried item is sent again. The rooms explored so far are shared
// with him.
internal static class LateSync {

    // ---------- what it offers ----------
    internal static ConfigEntry<bool> AutoItems, AutoMap, AutoSlots;
    /// <summary>
    /// Holds the strings from Extras.SteamId of the players who get extra slots; leaving the room
    /// does not clear it in this code.
    /// </summary>
    internal static readonly HashSet<string> SlotsFor = new HashSet<string>();

    /// <summary>
    /// Both keys live in the host's player properties, and guests look them up under the same
    /// names.
    /// </summary>
    private const string MapKey = "lw.map";
    private const string SlotsKey = "lw.slots";

    internal static string LastJoiner = "";
    internal static int LastJoinerActor = -1;
    /// <summary>
    /// Four hex characters that change on each run and prefix the map stamp, so a host that
    /// restarts its sequence at 1 still produces stamps that guests have not seen.
    /// </summary>
    private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 4);

    /// <summary>
    /// Must run before Tick, since HostTick reads AutoSlots and AutoItems without a null check.
    /// </summary>
    internal static void Bind(ConfigFile c) {
        AutoItems = c.Bind("LateJoin", "SyncItemsForNewPlayers", false,
            "When a player joins, the host sends them what the others carry in their slots, " +
            "so those items don't vanish. Uses the game's own message.");
        AutoSlots = c.Bind("LateJoin", "ExtraSlotsForNewPlayers", false,
            "When a player joins, they get the extra inventory slots too. The slots start " +
            "empty: no items are copied. They need Lobby Warden.");
        AutoMap = c.Bind("LateJoin", "SyncMapForNewPlayers", true,
            "When a player joins, the host shares which rooms are explored. Only players " +
            "with Lobby Warden see it.");
    }

    // ---------------- the host's side ----------------
    private static readonly HashSet<int>          _seen = new HashSet<int>();
    /// <summary>
    /// Maps an actor number to the unscaled time when its delayed item and map sync is due.
    /// </summary>
    private static readonly Dictionary<int, float> _due = new Dictionary<int, float>();
    /// <summary>
    /// Stays false until a host tick sees at least one player; that tick marks everyone already
    /// present as seen, so only later arrivals count as joiners.
    /// </summary>
    private static bool _primed;
    /// <summary>
    /// The last slot string that was written successfully, used to skip publishes that would change
    /// nothing.
    /// </summary>
    private static string _slotSig = "";

    internal static void Tick() {
        try {
            // Leaving clears the join tracking, so the next room is primed afresh, and removes any
            // extra slots granted by a host.
            if (!PhotonNetwork.InRoom) { _seen.Clear(); _due.Clear(); _primed = false; Slots.Remote = 0; return; }

            // Exactly one of the host or guest halves runs; everything after it runs on both
            // sides.
            if (Game.IsHost()) HostTick(); else GuestTick();

            MapApplyTick();

            Slots.EnsureLive();

            LevelSync.Tick();

            JoinSync.Tick();

            RoomCache.Tick();

            Fixes.Tick();
        } catch (Exception e) { Plugin.Log.LogWarning("[LATE] tick: " + e.Message); }
    }

    private static int ActorOf(PlayerAvatar p) {
        // Returns -1 when the view or owner is missing; HostTick skips such avatars.
        try { return p.photonView.Owner.ActorNumber; } catch { return -1; }
    }

    private static void HostTick() {
        var all = Game.Players();
        // The first non-empty tick records everyone present without treating them as joiners, then
        // seeds JoinSync with the same actors.
        if (!_primed) { foreach (var p in all) _seen.Add(ActorOf(p)); _primed = all.Count > 0;
            if (_primed) JoinSync.Seed(all.Select(ActorOf)); }
        else {
            foreach (var p in all) {
                int a = ActorOf(p);
                if (a < 0 || _seen.Contains(a)) continue;
                if (Game.IsLocal(p)) continue;
                _seen.Add(a);

                // Extra slots are tied to the SteamID and are published at once.
                if (AutoSlots.Value) {
                    string s = Extras.SteamId(p);
                    // Add returns false if the player is already listed, so the publish and the
                    // log happen only on the first grant.
                    if (!string.IsNullOrEmpty(s) && SlotsFor.Add(s)) {
                        PublishSlots(true);
                        Plugin.Log.LogInfo("[LATE] " + Game.NameOf(p) + " joined: extra slots given (empty)");
                    }
                }

                LastJoiner = Game.NameOf(p); LastJoinerActor = a;
                Plugin.Log.LogInfo("[LATE] " + LastJoiner + " joined; items " +
                                   (AutoItems.Value ? "will be sent" : "not sent (off)") + ", map " + (AutoMap.Value ? "will be shared" : "not shared (off)")); Lobby.PlayerJoined(a, LastJoiner);
                LevelSync.PlayerJoined(a, LastJoiner);
                JoinSync.PlayerJoined(a, LastJoiner);
                // The 4-second delay gives the joiner time to set up before the item and map sync.
                _due[a] = Time.unscaledTime + 4f;
            }
        }

        // Iterates over a copy, because due entries are removed inside the loop.
        foreach (int a in _due.Keys.ToList()) {
            if (Time.unscaledTime < _due[a]) continue;
            _due.Remove(a);
            var p = all.FirstOrDefault(x => ActorOf(x) == a);
            // A joiner who leaves before the delay ends is dropped without any sync.
            if (p == null) continue;
            if (AutoItems.Value) SyncItems(p);
            if (AutoMap.Value) SyncMap();
        }

        // The unforced call writes only when the slot count or the list has changed since the last
        // successful write.
        PublishSlots();

        // The host has the extra slots as long as anyone is on the list
        Slots.Remote = SlotsFor.Count > 0 ? Mathf.Clamp(Slots.Extra.Value, 0, 7) : 0;
    }

    // Host: sends the target player the state of every carried item
    internal static int SyncItems(PlayerAvatar target) {
        int sent = 0;
        try {
            // Returns 0 for guests, for a null target and for the host's own avatar.
            if (!Game.IsHost() || target == null || Game.IsLocal(target)) return 0;
            var owner = target.photonView.Owner;

            var fState = AccessTools.Field(typeof(ItemEquippable), "currentState");
            var fSpot  = AccessTools.Field(typeof(ItemEquippable), "inventorySpotIndex");
            var fOwner = AccessTools.Field(typeof(ItemEquippable), "ownerPlayerId");

            // Covers every carried item in the scene, whoever holds it; each RPC goes only to the
            // target's Player.
            foreach (var it in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None)) {
                if (it == null) continue;
                if (Convert.ToInt32(fState.GetValue(it)) != 2) continue;     // 2 = Carried
                var pv = it.GetComponent<PhotonView>();
                if (pv == null) continue;
                int spot  = Convert.ToInt32(fSpot.GetValue(it));
                int owner_ = Convert.ToInt32(fOwner.GetValue(it));
                // the item's own message: state, which spot, who carries it
                pv.RPC("RPC_UpdateItemState", owner, 2, spot, owner_);
                // Counts the RPCs issued, not ones confirmed as delivered.
                sent++;
            }
            Plugin.Log.LogInfo("[LATE] sent " + sent + " carried item(s) to " + Game.NameOf(target));
        } catch (Exception e) { Plugin.Log.LogWarning("[LATE] items: " + e.Message); }
        return sent;
    }

    private static int RoomKey(RoomVolume r) {
        // The key depends only on world position, so host and guest agree as long as the level is
        // laid out the same. For example, (1.26, 0, -3.7) doubles to (2.52, 0, -7.4) and rounds to
        // the cell "3,0,-7".
        var p = r.transform.position;
        // A cell in a 0.5 grid: enough for a given level, without needing any special field
        string cell = $"{Mathf.RoundToInt(p.x * 2)},{Mathf.RoundToInt(p.y * 2)},{Mathf.RoundToInt(p.z * 2)}";
        // FNV-1a, so every player gets the same key
        int h = -2128831035;
        // Integer overflow wraps in C#'s default unchecked context, and the hash depends on
        // nothing local to the process.
        foreach (char ch in cell) h = (h ^ ch) * 16777619;
        return h;
    }

    // Host: publishes the keys of the explored rooms in its props.
    private static int _mapSeq;

    internal static int SyncMap() {
        try {
            if (!Game.IsHost() || !PhotonNetwork.InRoom) return 0;
            var marked = new List<string>();
            foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                if (r != null && Game.Get<bool>(r, "Explored", false)) marked.Add(RoomKey(r).ToString("x"));

            var props = Mods.NewProps();
            // If no property table is available, nothing is published and 0 is returned.
            if (props == null) return 0;
            // Bumping the sequence on every call changes the stamp even when the set is unchanged,
            // so guests parse it again and restart their 40-second window. With session "ab12" and
            // sequence 3, the value starts "ab123|".
            _mapSeq++;
            props[MapKey] = Session + _mapSeq + "|" + string.Join(",", marked.Distinct().ToArray());
            Mods.SetLocalProps(props);
            Plugin.Log.LogInfo("[LATE] map shared: " + marked.Count + " explored room(s)");
            return marked.Count;
        } catch (Exception e) { Plugin.Log.LogWarning("[LATE] map: " + e.Message); return 0; }
    }

    // ---------------- the receiving side ----------------
    private static string _lastMapStamp = "";
    /// <summary>
    /// Holds the room keys from the last map received; it stays null on the host and until a map
    /// arrives.
    /// </summary>
    private static HashSet<int> _mapWanted;
    private static float _mapUntil;

    // A guest reads the host's props to learn whether he gets the extra slots.
    private static void GuestTick() {
        // Slots: the host publishes the list and the number; I apply if I'm on the list
        int want = 0;
        // Parses "count|id;id". For example, "3|111;222" with my ID "222" gives 3, and "9|222"
        // clamps to 7. A missing key, an empty count, a parse failure or not being listed all give
        // 0.
        try {
            string me = Extras.SteamId(Game.Me());
            var hp = Mods.PropsOf(PhotonNetwork.MasterClient);
            string v = hp != null && hp.Contains(SlotsKey) ? hp[SlotsKey] as string : null;
            if (!string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(me)) {
                int bar = v.IndexOf('|');
                int n;
                if (bar > 0 && int.TryParse(v.Substring(0, bar), out n)
                    && v.Substring(bar + 1).Split(';').Contains(me))
                    want = Mathf.Clamp(n, 0, 7);
            }
        } catch { }
        // Logs only when the value changes, not on every tick.
        if (want != Slots.Remote) Plugin.Log.LogInfo("[LATE] the host set your extra slots to " + want);
        Slots.Remote = want;
    }

    private static void MapApplyTick() {
        if (!Game.IsHost()) {
            var mp = Mods.PropsOf(PhotonNetwork.MasterClient);
            string blob = mp != null && mp.Contains(MapKey) ? mp[MapKey] as string : null;
            if (!string.IsNullOrEmpty(blob)) {
                int bar = blob.IndexOf('|');
                // A blob with no '|' is taken as a bare stamp with no keys.
                string stamp = bar > 0 ? blob.Substring(0, bar) : blob;        // session + seq
                // If the stamp repeats, parsing is skipped and the existing deadline is kept.
                if (stamp != _lastMapStamp) {
                    _lastMapStamp = stamp;
                    _mapWanted = new HashSet<int>();
                    string rest = bar > 0 ? blob.Substring(bar + 1) : "";
                    foreach (var s in rest.Split(','))
                        if (int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out int k))
                            _mapWanted.Add(k);
                    // Retrying until the deadline also uncovers rooms that appear after the
                    // properties arrived.
                    _mapUntil = Time.unscaledTime + 40f;
                    Plugin.Log.LogInfo("[LATE] map received: " + _mapWanted.Count + " explored room(s)");
                }
            }
        }

        if (_mapWanted == null || _mapWanted.Count == 0 || Time.unscaledTime > _mapUntil) return;

        int applied = 0, failed = 0;
        foreach (var r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None)) {
            if (r == null) continue;
            // Skipping rooms that are already explored means SetExplored is not called again for
            // them.
            if (Game.Get<bool>(r, "Explored", false)) continue;
            if (!_mapWanted.Contains(RoomKey(r))) continue;
            // Counts only calls that return true; an exception in one room does not stop the loop.
            try { if (r.SetExplored()) applied++; } catch { failed++; }
        }
        if (applied > 0) Plugin.Log.LogInfo("[LATE] map: uncovered " + applied + " room(s)");
    }

    // ---------------- extra slots ----------------

    internal static void ToggleSlots(PlayerAvatar p) {
        string s = Extras.SteamId(p);
        // Players without an ID and the host's own avatar are ignored.
        if (string.IsNullOrEmpty(s) || Game.IsLocal(p)) return;
        // Adds the player if absent and removes them otherwise.
        if (!SlotsFor.Add(s)) SlotsFor.Remove(s);
        Plugin.Log.LogInfo("[LATE] extra slots for " + Game.NameOf(p) + ": " + (SlotsFor.Contains(s) ? "ON (" + Slots.Extra.Value + " slots)" : "off") +
                           "; he must run the same Lobby Warden and gets the slots in the level that is loading / live once the level is built");
        // Forced, so the write happens even if the string matches the last signature.
        PublishSlots(true);
    }

    // The list goes into the host's props as "count|steamid;steamid"
    private static void PublishSlots(bool force = false) {
        try {
            // Sorting makes the same set produce the same string in any insertion order. For
            // example, Extra 3 and {"b","a"} give "3|a;b".
            string v = Slots.Extra.Value.ToString() + "|" + string.Join(";", SlotsFor.OrderBy(x => x).ToArray());
            if (!force && v == _slotSig) return;
            var props = Mods.NewProps();
            if (props == null) return;
            // An empty list writes null, which Photon treats as removing the key.
            props[SlotsKey] = SlotsFor.Count > 0 ? v : null;
            // The signature is updated only after a successful write, so a failed write is retried
            // on the next tick.
            if (Mods.SetLocalProps(props)) _slotSig = v;
        } catch { }
    }
}

// Sends the connections of every room to a player who joins a running level.
// The flags are read from each Module and sent with the game's own messages, only to that player.
internal static class LevelSync {
    // Plain connections
    private static readonly string[] Basic = { "ConnectingTop", "ConnectingBottom",
        "ConnectingRight", "ConnectingLeft", "First" };
    // Big rooms
    private static readonly string[] Mega = { "ConnectingTopRight", "ConnectingTopLeft",
        "ConnectingRightTop", "ConnectingRightBot", "ConnectingBottomRight",
        "ConnectingBottomLeft", "ConnectingLeftTop", "ConnectingLeftBot", "First" };

    private static readonly Dictionary<int, float> _next = new Dictionary<int, float>();
    /// <summary>
    /// Index into Delays of the next round for each actor.
    /// </summary>
    private static readonly Dictionary<int, int> _round = new Dictionary<int, int>();
    /// <summary>
    /// Gaps between rounds. Sends go out about 4, 13, 31 and 63 seconds after the join.
    /// </summary>
    private static readonly float[] Delays = { 4f, 9f, 18f, 32f };

    internal static ConfigEntry<bool> Enabled;

    internal static void Bind(ConfigFile c) {
        Enabled = c.Bind("LateJoin", "SendLevelToNewPlayers", true,
            "When a player joins while a level is running, the host sends them how the rooms " +
            "connect (walls and doors), so they don't see empty rooms. Uses the game's own " +
            "message, only to that player.");
    }

    /// <summary>
    /// Summary of the most recently completed Send.
    /// </summary>
    internal static string LastLine = "";

    internal static void PlayerJoined(int actor, string name) {
        try {
            if (Enabled == null || !Enabled.Value || !Game.IsHost()) return;
            if (!Game.InLevel()) { Plugin.Log.LogInfo("[LEVEL] " + name + " joined, no level is running: nothing to send"); return; }
            _next[actor] = Time.unscaledTime + Delays[0];
            _round[actor] = 0;
            Plugin.Log.LogInfo("[LEVEL] " + name + " joined a running level: rooms will be sent in " + Delays[0] + "s");
        } catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] " + e.Message); }
    }

    // Sends the rooms right away and drops the pending rounds.
    internal static void SendNow(int actor) {
        try {
            if (Enabled == null || !Enabled.Value || !Game.IsHost() || !Game.InLevel()) return;
            var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (p == null) return;
            // Round 9 only affects the label, which reads "round 10".
            Plugin.Instance.StartCoroutine(Send(p, 9));
            _next.Remove(actor); _round.Remove(actor);
        } catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] " + e.Message); }
    }

    internal static void Tick() {
        try {
            if (_next.Count == 0) return;
            // Losing the room or the host role drops every pending schedule.
            if (!PhotonNetwork.InRoom || !Game.IsHost()) { _next.Clear(); _round.Clear(); return; }

            // Iterates over a copy, because entries are removed or updated inside the loop.
            foreach (int actor in new List<int>(_next.Keys)) {
                if (Time.unscaledTime < _next[actor]) continue;
                var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                int round = _round[actor];
                if (p == null) { _next.Remove(actor); _round.Remove(actor); continue; }
                if (!Game.InLevel()) { _next.Remove(actor); _round.Remove(actor); continue; }   // the run ended

                Plugin.Instance.StartCoroutine(Send(p, round));
                round++;
                // After the fourth send the actor is dropped.
                if (round >= Delays.Length) { _next.Remove(actor); _round.Remove(actor); }
                else { _round[actor] = round; _next[actor] = Time.unscaledTime + Delays[round]; }
            }
        } catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] tick: " + e.Message); }
    }

    /// <summary>
    /// Returns false when the field is missing or is not a bool.
    /// </summary>
    private static bool Flag(object module, string field) {
        var f = AccessTools.Field(module.GetType(), field);
        return f != null && f.GetValue(module) is bool b && b;
    }

    private static IEnumerator Send(Player target, int round) {
        int sent = 0, mega = 0, failed = 0;
        Module[] all = null;
        try { all = UnityEngine.Object.FindObjectsOfType<Module>(); }
        catch (Exception e) { Plugin.Log.LogWarning("[LEVEL] could not list rooms: " + e.Message); }
        if (all == null) yield break;

        // Six modules per frame spreads the reflection work and the RPC bursts across frames. The
        // yield sits outside the try, since C# does not allow yield return inside a try that has a
        // catch.
        const int perFrame = 6;
        int n = 0;
        foreach (var m in all) {
            try {
                if (m == null) continue;
                var pvField = AccessTools.Field(m.GetType(), "photonView");
                var pv = pvField == null ? null : pvField.GetValue(m) as PhotonView;
                if (pv == null) continue;

                var basic = new object[Basic.Length];
                for (int i = 0; i < Basic.Length; i++) basic[i] = Flag(m, Basic[i]);
                pv.RPC("ModuleConnectionSetRPC", target, basic);
                sent++;

                bool anyMega = false;
                // The final "First" entry is left out of the test, so a module with only First set
                // gets no mega RPC; when the RPC is sent, First is included.
                for (int i = 0; i < Mega.Length - 1; i++) anyMega |= Flag(m, Mega[i]);
                if (anyMega) {
                    var mg = new object[Mega.Length];
                    for (int i = 0; i < Mega.Length; i++) mg[i] = Flag(m, Mega[i]);
                    pv.RPC("ModuleConnectionSetMegaRPC", target, mg);
                    mega++;
                }
            } catch (Exception e) { if (++failed <= 3) Plugin.Log.LogWarning("[LEVEL] room send failed: " + e.Message); }
            if (++n % perFrame == 0) yield return null;
        }
        LastLine = "round " + (round + 1) + ": " + sent + " room(s) sent (" + mega + " big), " + failed + " failed";
        Plugin.Log.LogInfo("[LEVEL] to " + (target.NickName ?? "?") + " " + LastLine);
    }
}
}
