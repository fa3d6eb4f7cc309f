/*
 * Keeps a host-side ban list and a history of moderation actions, both mirrored to pipe-separated
 * text files in a LobbyWarden folder under the BepInEx config path, and removes players from the
 * Photon room. Loading happens once, lazily, through EnsureLoaded, which every ban operation and
 * Tick call first; after that the in-memory lists are what counts, and each change rewrites
 * bans.txt or appends to history.txt. BanPlayer records the ban through BanId, then kicks with
 * _quiet set, so the status shows only the ban notice. Tick runs at most one pass a second, prunes
 * expired bans and kicks any banned player still in the room.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Host moderation. Kick, and ban by Steam id so the same person cannot just get back in.
    /// Everything is logged with who did it and when, so the host can see what happened after.
    /// Players are removed with PhotonNetwork.CloseConnection.
    /// </summary>
    internal static class Moderation
    {
        /// <summary>
        /// Load, SaveBans and LogHistory each create this folder before touching it, so nothing has
        /// to exist beforehand.
        /// </summary>
        private static string FolderPath { get { return Path.Combine(Paths.ConfigPath, "LobbyWarden"); } }
        private static string BansPath    { get { return Path.Combine(FolderPath, "bans.txt"); } }
        private static string HistoryPath { get { return Path.Combine(FolderPath, "history.txt"); } }

        internal class BanEntry
        {
            public string Id = "", Name = "";
            /// <summary>
            /// Stored as UTC ticks in the third field of a bans.txt line; any value at or below
            /// zero counts as permanent.
            /// </summary>
            public long ExpiresUtcTicks;           // 0 = forever
            public bool Forever { get { return ExpiresUtcTicks <= 0; } }
            /// <summary>
            /// Checked against the clock on every read, so a ban lapses without any write; Load and
            /// Tick later prune it from the list.
            /// </summary>
            public bool Expired { get { return !Forever && DateTime.UtcNow.Ticks >= ExpiresUtcTicks; } }
        }

        internal class HistoryEntry
        {
            public DateTime WhenUtc;
            public string Action = "";             // Kicked, Banned, Unbanned
            public string Name = "";
            public string Id = "";
            public string By = "";                 // the host name, or "Host"
            public string Note = "";
        }

        /// <summary>
        /// Shared by every method here without locking, and only filled from disk once EnsureLoaded
        /// has run.
        /// </summary>
        internal static readonly List<BanEntry> Bans = new List<BanEntry>();
        internal static readonly List<HistoryEntry> History = new List<HistoryEntry>();

        /// <summary>
        /// Time.unscaledTime of the last full Tick pass; it starts at 0, so the first pass waits
        /// until the game clock is past one second.
        /// </summary>
        private static float _at;
        /// <summary>
        /// Set before the read is attempted, so a failed load is not retried and the lists stay as
        /// they were.
        /// </summary>
        private static bool _loaded;

        private static Player OwnerOf(PlayerAvatar p)
        {
            try
            {
                var pv = p.GetComponent<PhotonView>();
                return pv == null ? null : pv.Owner;
            }
            catch { return null; }
        }

        /// <summary>True if there is a live (unexpired) ban record for this Steam id.</summary>
        internal static bool IsBanned(string id)
        {
            // Exact string match on the id; an expired entry still in the list does not count as
            // banned.
            return !string.IsNullOrEmpty(id) && Bans.Any(b => b.Id == id && !b.Expired);
        }

        /// <summary>
        /// Make sure the ban list and history are read in. Called before anything reads Bans.
        /// </summary>
        internal static void EnsureLoaded()
        {
            if (!_loaded) Load();
        }

        /// <summary>
        /// Read by Kick; callers set it around the call and reset it in finally, so an exception
        /// cannot leave later kicks silent.
        /// </summary>
        private static bool _quiet;   // kicks that are part of a ban or a re-kick skip the status notice

        // ---------------------------------------------------------- files

        private static void Load()
        {
            _loaded = true;
            try
            {
                Directory.CreateDirectory(FolderPath);
                if (File.Exists(BansPath))
                {
                    // The list is cleared only when the file exists, so with no file any bans
                    // already in memory are kept.
                    Bans.Clear();
                    foreach (var line in File.ReadAllLines(BansPath))
                    {
                        var p = (line ?? "").Split('|');
                        // Lines with fewer than two fields or a blank id are skipped. "123|Bob"
                        // gives a forever ban because t stays 0; "123|Bob|abc" does too, since a
                        // failed TryParse sets t to 0.
                        if (p.Length < 2 || string.IsNullOrWhiteSpace(p[0])) continue;
                        long t = 0; if (p.Length >= 3) long.TryParse(p[2], out t);
                        Bans.Add(new BanEntry { Id = p[0], Name = p[1], ExpiresUtcTicks = t });
                    }
                    // Expired entries leave memory here, but the file keeps them until the next
                    // SaveBans.
                    Bans.RemoveAll(b => b.Expired);
                }
                if (File.Exists(HistoryPath))
                {
                    History.Clear();
                    foreach (var line in File.ReadAllLines(HistoryPath))
                    {
                        // when | action | name | id | by | note
                        var p = (line ?? "").Split('|');
                        if (p.Length < 5) continue;
                        // A row whose first field is not a tick count is dropped.
                        long ticks; if (!long.TryParse(p[0], out ticks)) continue;
                        History.Add(new HistoryEntry
                        {
                            WhenUtc = new DateTime(ticks, DateTimeKind.Utc),
                            Action = p[1], Name = p[2], Id = p[3], By = p[4],
                            Note = p.Length > 5 ? p[5] : ""
                        });
                    }
                    // The file is oldest first, so removing from the front keeps the newest 500.
                    if (History.Count > 500) History.RemoveRange(0, History.Count - 500);
                }
                Plugin.Log.LogInfo("[MOD] loaded " + Bans.Count + " ban(s), " + History.Count + " history line(s)");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MOD] load: " + e.Message); }
        }

        private static void SaveBans()
        {
            try
            {
                Directory.CreateDirectory(FolderPath);
                // Rewrites the whole file from memory in the id|name|ticks layout that Load reads
                // back.
                File.WriteAllLines(BansPath, Bans.Select(b => b.Id + "|" + b.Name + "|" + b.ExpiresUtcTicks));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MOD] save bans: " + e.Message); }
        }

        private static string MeName()
        {
            var me = Game.Me();
            return me == null ? "Host" : Game.NameOf(me);
        }

        private static void LogHistory(string action, string name, string id, string note = "")
        {
            try
            {
                string by = MeName();
                History.Add(new HistoryEntry { WhenUtc = DateTime.UtcNow, Action = action, Name = name, Id = id, By = by, Note = note });
                // Memory is capped at 500, but the file only grows by appending; Load trims it to
                // 500 again on the next read.
                if (History.Count > 500) History.RemoveAt(0);
                Directory.CreateDirectory(FolderPath);
                // Reads the clock a second time, so the stored time can differ slightly from
                // WhenUtc in memory.
                File.AppendAllLines(HistoryPath, new[] { DateTime.UtcNow.Ticks + "|" + action + "|" + name + "|" + id + "|" + by + "|" + note });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MOD] history: " + e.Message); }
        }

        // ---------------------------------------------------------- actions

        /// <summary>Kick: remove the player from the room now. Host only.</summary>
        internal static bool Kick(PlayerAvatar p)
        {
            // Worked out before the try so the catch can still name the player.
            string who = p == null ? "?" : Game.NameOf(p);
            try
            {
                if (p == null) { Game.LastError = "player missing"; return false; }
                if (!Game.IsHost()) { Game.LastError = "only the host can kick"; return false; }
                if (Game.IsLocal(p)) { Game.LastError = "that is you"; return false; }
                if (!PhotonNetwork.InRoom) { Game.LastError = "not in a room"; return false; }
                var owner = OwnerOf(p);
                if (owner == null) { Game.LastError = "player not found"; return false; }
                // The owner is checked as well as the avatar, so the master client is refused even
                // when the avatar is not the local one.
                if (owner.IsMasterClient || owner.IsLocal) { Game.LastError = "that is the host"; return false; }

                // Tell only that client they are removed, then close their connection.
                var opts = new RaiseEventOptions { TargetActors = new[] { owner.ActorNumber } };
                // The event goes only to the target's actor number, and is sent before the
                // connection is closed.
                PhotonNetwork.RaiseEvent(LobbyGuard.CloseConnectionEvent, null, opts, SendOptions.SendReliable);
                PhotonNetwork.CloseConnection(owner);

                // Logged with the avatar's Steam id as Extras returns it, which can be empty.
                LogHistory("Kicked", who, Extras.SteamId(p), "");
                Plugin.Log.LogInfo("[MOD] kicked " + who);
                // Quiet during a ban or a re-kick, so those raise a single notice.
                if (!_quiet) LobbyStatus.Moderated(false, 0);
                return true;
            }
            catch (Exception e)
            {
                Game.LastError = e.Message;
                Plugin.Log.LogWarning("[MOD] kick " + who + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Ban: register the Steam id, then remove them. Host only.</summary>
        internal static bool BanPlayer(PlayerAvatar p, int days = 0)
        {
            EnsureLoaded();
            try
            {
                if (p == null || !Game.IsHost() || Game.IsLocal(p)) { Game.LastError = "not possible"; return false; }
                string sid = Extras.SteamId(p);
                // Refuses rather than banning an empty id while the Steam id is not known yet.
                if (string.IsNullOrEmpty(sid)) { Game.LastError = "no Steam id yet, try again in a second"; return false; }
                // The ban is saved before the kick and Kick's result is ignored, so this returns
                // true even if the kick fails; Tick then removes the player on a later pass.
                BanId(sid, Game.NameOf(p), days);
                _quiet = true;                   // one ban, one notice - not ban + kick
                try { Kick(p); } finally { _quiet = false; }
                return true;
            }
            catch (Exception e) { Game.LastError = e.Message; Plugin.Log.LogWarning("[MOD] ban: " + e.Message); return false; }
        }

        /// <summary>
        /// Register a ban by Steam id without kicking anyone. For banning somebody who
        /// already left.
        /// </summary>
        internal static void BanId(string id, string name, int days = 0)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(id)) return;
            // Old entries for the id go first, so banning again replaces the length: a forever ban
            // followed by a 3-day ban leaves only the 3-day one.
            Bans.RemoveAll(b => b.Id == id);
            Bans.Add(new BanEntry { Id = id, Name = string.IsNullOrEmpty(name) ? id : name,
                ExpiresUtcTicks = days > 0 ? DateTime.UtcNow.AddDays(days).Ticks : 0 });
            SaveBans();
            LogHistory("Banned", name, id, days <= 0 ? "forever" : days + " day(s)");
            LobbyStatus.Moderated(true, days);
            Plugin.Log.LogInfo("[MOD] banned " + name + " (" + id + ") " + (days <= 0 ? "forever" : "for " + days + " day(s)"));
        }

        internal static void Unban(string id)
        {
            EnsureLoaded();
            // The stored name is read before removal for the history line; an unknown id still
            // logs and rewrites the file.
            var e = Bans.FirstOrDefault(x => x.Id == id);
            Bans.RemoveAll(x => x.Id == id);
            SaveBans();
            LogHistory("Unbanned", e != null ? e.Name : id, id, "");
            Plugin.Log.LogInfo("[MOD] unbanned " + id);
        }

        internal static void UnbanAll()
        {
            EnsureLoaded();
            // Unlike Unban, clearing the whole list adds no history line.
            Bans.Clear();
            SaveBans();
            Plugin.Log.LogInfo("[MOD] ban list cleared");
        }

        // ---------------------------------------------------------- watch

        // A banned person who gets back into the lobby is removed again. The host checks
        // once a second, and kicks the same person at most every 4 seconds.
        private static readonly Dictionary<string, float> _lastKick = new Dictionary<string, float>();

        internal static void Tick()
        {
            EnsureLoaded();
            try
            {
                // The timestamp is updated before the host and room checks below, so the
                // one-second spacing holds for non-hosts too.
                if (Time.unscaledTime - _at < 1f) return;
                _at = Time.unscaledTime;
                // The file is rewritten only when something actually expired.
                if (Bans.RemoveAll(b => b.Expired) > 0) SaveBans();
                if (Bans.Count == 0 || !Game.IsHost() || !PhotonNetwork.InRoom) return;

                // A snapshot, so kicks during the loop cannot change the collection being walked.
                foreach (var p in Game.Players().ToList())
                {
                    if (p == null || Game.IsLocal(p)) continue;
                    string sid = Extras.SteamId(p);
                    if (!IsBanned(sid)) continue;
                    float at;
                    // Per-id spacing of 4 seconds: kicked at 10.0, seen again at 12.0 it is
                    // skipped, seen at 14.0 it is kicked again.
                    if (_lastKick.TryGetValue(sid, out at) && Time.unscaledTime - at < 4f) continue;
                    _lastKick[sid] = Time.unscaledTime;
                    Plugin.Log.LogInfo("[MOD] banned player " + Game.NameOf(p) + " is back - kicked again");
                    _quiet = true;
                    try { Kick(p); } finally { _quiet = false; }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MOD] tick: " + e.Message); }
        }
    }
}
