/*
 * Keeps a Photon room and the game's Steam lobby in the state the host has configured, working
 * only through reflection on the game's types. Tick runs on the host at most once a second. It
 * opens or closes both sides through SetOpen, corrects the room's recorded scene, follows up on
 * joiners missing from the Steam lobby and reapplies the chosen size through ApplySize. Apply must
 * run first so that Harmony prefixes on the game's LockLobby and UnlockLobby can record the Steam
 * state in _steamLocked and _lastPublic and can block the game's own lock while the lobby is kept
 * open. All state is held in static fields shared by the patches and the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LobbyWarden
{
    /// <summary>
    /// Status and Max are written by Refresh, and cleared by Refresh and Tick when there is no
    /// room.
    /// </summary>
    internal static class Lobby
    {
        internal static string Status = "";
        /// <summary>
        /// Refresh sets this from the Photon room's MaxPlayers, so it is 0 when there is no room or
        /// the property cannot be read.
        /// </summary>
        internal static int Max; /* the room's player limit, when it is known */

        /// <summary>
        /// These flags let reflection reach private and static members of the game's types as well
        /// as public ones.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic
                                       | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Unscaled time of the last full Tick pass; it throttles Tick to once a second and ignores
        /// the game's time scale.
        /// </summary>
        private static float _at;
        /// <summary>
        /// Time of the last size attempt from Tick, so a size that does not take is retried at most
        /// every five seconds.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Zero means no mismatch is pending; otherwise it holds the unscaled time when the
        /// mismatch was first seen.
        /// </summary>
        private static float _sceneBadSince; /* server scene mismatch must persist before we overwrite */
        /// <summary>
        /// The listing (IsVisible) to give back when the room is reopened; it is refreshed from the
        /// room while it is open.
        /// </summary>
        private static bool _advertised = true;
        /// <summary>
        /// The lock setting seen on the previous Tick, so turning the lock off reopens the room
        /// once even when keep-open is off.
        /// </summary>
        private static bool _lockWasOn;
        private static bool _lastPublic = true;    /* whether the game last unlocked the lobby as public */
        /// <summary>
        /// Keyed by Photon actor number: the unscaled time when that joiner's next Steam membership
        /// check is due.
        /// </summary>
        private static readonly Dictionary<int, float> _steamDue = new Dictionary<int, float>();
        /// <summary>
        /// A per-actor counter shared by two paths: retries while the Steam id is missing, and the
        /// single resend, both add to it.
        /// </summary>
        private static readonly Dictionary<int, int> _steamTries = new Dictionary<int, int>();

        /// <summary>
        /// Searches every loaded assembly by full type name and returns the first match, or null;
        /// errors from a single assembly are ignored.
        /// </summary>
        internal static Type FindType(string full)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { var t = a.GetType(full, false); if (t != null) return t; } catch { }
            }
            return null;
        }

        /// <summary>
        /// True only while SteamLock is invoking the game's call, so the prefixes let that call
        /// through and do not record it as the game's own.
        /// </summary>
        private static bool _allowLock;
        /// <summary>
        /// The last known Steam lock state, set by SteamLock and by the prefixes, and cleared by
        /// Tick outside a room; SetOpen compares it with the wanted state.
        /// </summary>
        private static bool _steamLocked;
        /// <summary>
        /// Set on the first SteamLock failure in SetOpen; that failure also records the wanted
        /// state so the same call is not retried every second.
        /// </summary>
        private static bool _loggedMissing;
        private static Type _mgrType;
        /// <summary>
        /// Marks that the lookup has been done, so a type that is not found is not searched for
        /// again.
        /// </summary>
        private static bool _mgrLooked;

        /// <summary>
        /// Looks up the type only once; a null result stays cached, so a type that becomes loadable
        /// later is still reported as missing.
        /// </summary>
        private static Type ManagerType()
        {
            if (_mgrType == null && !_mgrLooked)
            {
                _mgrLooked = true;
                _mgrType = FindType("SteamLobbyManager");
            }
            return _mgrType;
        }

        private static object Manager()
        {
            // Reads the static "instance" field and falls back to a property of that name; any
            // reflection failure gives null.
            try
            {
                var t = ManagerType();
                if (t == null) return null;
                var f = t.GetField("instance", All);
                object m = f != null ? f.GetValue(null) : null;
                if (m == null) { var p = t.GetProperty("instance", All); m = p == null ? null : p.GetValue(null, null); }
                var obj = m as UnityEngine.Object;
                return (obj != null && obj == null) ? null : m;
            }
            catch { return null; }
        }

        /// <summary>
        /// Three-valued: null when the manager or a bool "privateLobby" field cannot be read,
        /// otherwise that field's value.
        /// </summary>
        internal static bool? IsPrivate()
        {
            try
            {
                var m = Manager();
                if (m == null) return null;
                var f = m.GetType().GetField("privateLobby", All);
                return (f != null && f.FieldType == typeof(bool)) ? (bool?)(bool)f.GetValue(m) : null;
            }
            catch { return null; }
        }

        /// <summary>The game's own Steam lobby object, if there is one.</summary>
        private static object SteamLobby()
        {
            try
            {
                var m = Manager();
                if (m == null) return null;
                var f = m.GetType().GetField("currentLobby", All);
                var lob = f == null ? null : f.GetValue(m);
                if (lob == null) return null;
                var pr = lob.GetType().GetProperty("Id", All);
                var id = pr == null ? null : pr.GetValue(lob, null);
                var fv = id == null ? null : id.GetType().GetField("Value", All);
                // An Id.Value of zero is treated as no lobby, so a lobby value that was never
                // filled in counts as absent to every caller.
                if (fv == null || Convert.ToUInt64(fv.GetValue(id)) == 0UL) return null;
                return lob;
            }
            catch { return null; }
        }

        /// <summary>
        /// Lock or unlock the Steam lobby through the game's own call, which also adjusts
        /// the privacy. IsOpen on its own does not stop Steam from listing the room.
        /// </summary>
        private static bool SteamLock(bool locked)
        {
            try
            {
                var m = Manager();
                if (m == null) return false;
                // Set before the invoke so LockLobbyPre does not skip this call and UnlockLobbyPre
                // does not overwrite _lastPublic; the finally clears it even when the invoke
                // throws.
                _allowLock = true;
                try
                {
                    if (locked)
                    {
                        var lk = m.GetType().GetMethod("LockLobby", All, null, Type.EmptyTypes, null);
                        if (lk == null) return false;
                        lk.Invoke(m, null);
                    }
                    else
                    {
                        var un = m.GetType().GetMethod("UnlockLobby", All, null, new[] { typeof(bool) }, null);
                        // The bool overload is passed _lastPublic, so unlocking brings back the
                        // public or private choice the game last made; the parameterless overload
                        // is the fallback.
                        if (un != null) un.Invoke(m, new object[] { _lastPublic });
                        else
                        {
                            un = m.GetType().GetMethod("UnlockLobby", All, null, Type.EmptyTypes, null);
                            if (un == null) return false;
                            un.Invoke(m, null);
                        }
                    }
                }
                finally { _allowLock = false; }
                // Recorded only when the game's call returned without throwing.
                _steamLocked = locked;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[LOBBY] steam call failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Installs the Harmony prefixes and postfixes once. If a target is missing, a warning is
        /// logged and the timer in Tick keeps the state on its own.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var t = ManagerType();
                if (t == null) { Plugin.Log.LogWarning($"[LOBBY] SteamLobbyManager not found; the open state is kept by the timer only"); return; }
                var lk = t.GetMethod("LockLobby", All, null, Type.EmptyTypes, null);
                if (lk != null) h.Patch(lk, prefix: new HarmonyMethod(typeof(Lobby), nameof(LockLobbyPre)));
                else Plugin.Log.LogWarning($"[LOBBY] could not find the game's lobby lock");
                var un = t.GetMethod("UnlockLobby", All, null, new[] { typeof(bool) }, null);
                // Only the bool overload is patched, because the prefix reads that argument.
                if (un != null) h.Patch(un, prefix: new HarmonyMethod(typeof(Lobby), nameof(UnlockLobbyPre)));
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[LOBBY] could not hook the Steam lobby: {ex.Message}"); }

            try
            {
                var mp = FindType("MenuPageLobby");
                var m = mp == null ? null : mp.GetMethod("ButtonStart", All, null, Type.EmptyTypes, null);
                // The prefix runs before the game handles Start and the postfix runs after it, so
                // visibility is saved first and the room is reopened afterwards.
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(Lobby), nameof(StartPre)),
                                          postfix: new HarmonyMethod(typeof(Lobby), nameof(StartPost)));
                else Plugin.Log.LogWarning($"[LOBBY] could not find the Start button; the timer reopens the lobby instead");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[LOBBY] could not hook the Start button: {ex.Message}"); }
        }

        /// <summary>
        /// True only when keep-open is on and the lock is off; the lock always wins over keep-open.
        /// </summary>
        private static bool Keep()
        {
            return Cfg.LobbyKeepOpen != null && Cfg.LobbyKeepOpen.Value && !Cfg.LobbyLock.Value;
        }

        /// <summary>The game's own lobby lock goes through here; it is skipped while the lobby is kept open.</summary>
        private static bool LockLobbyPre()
        {
            try
            {
                // Returning true runs the game's original method and false skips it; this class's
                // own calls always pass.
                if (_allowLock) return true;
                if (Game.IsHost() && Keep())
                {
                    Plugin.Log.LogInfo($"[LOBBY] the game wanted to lock the Steam lobby: skipped, because 'Let players join any time' is on");
                    // Skipping the original keeps the Steam lobby joinable, and _steamLocked stays
                    // false.
                    return false;
                }
                // The game's own lock is recorded, so that SetOpen later sees the Steam lobby as
                // locked.
                _steamLocked = true;
            }
            catch { }
            return true;
        }

        /// <summary>Remember whether the game unlocked the lobby as public.</summary>
        private static void UnlockLobbyPre(bool __0)
        {
            // __0 is Harmony's name for the first argument by position, here the public flag
            // passed to UnlockLobby.
            try { if (!_allowLock) { _lastPublic = __0; _steamLocked = false; } } catch { }
        }

        /// <summary>Remember whether the open room was listed before the game starts.</summary>
        private static void StartPre()
        {
            try
            {
                var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                // Visibility is saved only while the room is still open, because a closed room is
                // always hidden by SetOpen.
                if (room != null && room.IsOpen) _advertised = room.IsVisible;
            }
            catch { }
        }

        /// <summary>Straight after Start, reopen the lobby when it is kept open.</summary>
        private static void StartPost()
        {
            try
            {
                // SetOpen(true) reopens the room and restores the listing saved by StartPre.
                if (!Game.IsHost() || !Keep()) return;
                SetOpen(true, "start pressed");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[LOBBY] after Start: {ex.Message}"); }
        }

        /// <summary>
        /// Reads MaxPlayers through reflection whatever its numeric type; returns 0 if it is
        /// missing or cannot be read.
        /// </summary>
        private static int RoomMax(Room room)
        {
            try
            {
                var p = room.GetType().GetProperty("MaxPlayers");
                return p == null ? 0 : Convert.ToInt32(p.GetValue(room, null));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Uses the limit from the last Refresh, then the game's own maxPlayers, and returns 6 if
        /// reading that throws.
        /// </summary>
        internal static int CurrentMax()
        {
            if (Max > 0) return Max;
            try { return GameManager.instance.maxPlayers; } catch { return 6; }
        }

        /// <summary>Set the current room's player limit, the way the game does for itself.</summary>
        internal static void ApplySize(int n)
        {
            // Makes three independent attempts (the game, Photon and Steam); a failure in one does
            // not stop the others, and each result goes into a single log line.
            var done = new List<string>();
            try { GameManager.instance.SetMaxPlayers(n); done.Add("game ok"); }
            catch (Exception ex) { done.Add($"game failed ({ex.Message})"); }
            /* also do it on Photon's side, in case the room object is used directly */
            try
            {
                var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                if (room == null) done.Add("photon: no room");
                else
                {
                    var p = room.GetType().GetProperty("MaxPlayers");
                    // Convert.ChangeType fits the int to whatever numeric type the MaxPlayers
                    // property has.
                    if (p != null && p.CanWrite) { p.SetValue(room, Convert.ChangeType(n, p.PropertyType), null); done.Add("photon " + n); }
                    else done.Add("photon: MaxPlayers not writable");
                }
            }
            catch (Exception ex) { done.Add($"photon failed ({ex.Message})"); }
            /* and Steam's own lobby limit, which is what browsers show and count against */
            try
            {
                var lob = SteamLobby();
                if (lob == null) done.Add("steam: lobby not found");
                else
                {
                    var p = lob.GetType().GetProperty("MaxMembers", All);
                    if (p != null && p.CanWrite) { p.SetValue(lob, n, null); done.Add("steam limit " + n); }
                    else done.Add("steam: limit not writable");
                }
            }
            catch (Exception ex) { done.Add($"steam failed ({ex.Message})"); }
            Plugin.Log.LogInfo($"[LOBBY] size {n}: " + string.Join(", ", done.ToArray()));
            // Refresh updates Max, so when Photon accepted the new limit Tick stops retrying.
            Refresh();
        }

        /// <summary>Open or close the room, on Photon's side and on Steam's.</summary>
        internal static void SetOpen(bool open, string why)
        {
            // Changes only what differs and logs only when something changed, so the per-second
            // calls from Tick stay quiet once the state matches.
            var done = new List<string>();
            try
            {
                var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                if (room != null)
                {
                    if (room.IsOpen != open) { room.IsOpen = open; done.Add("photon " + (open ? "open" : "closed")); }
                    /* An opened room gets back the listing it had while it was open; a closed
                       room is hidden. */
                    if (open && room.IsVisible != _advertised) { room.IsVisible = _advertised; done.Add(_advertised ? "listed" : "hidden"); }
                    else if (!open && room.IsVisible) { _advertised = true; room.IsVisible = false; done.Add("hidden"); }
                }
            }
            catch (Exception ex) { done.Add($"photon failed ({ex.Message})"); }
            /* Steam's own lobby too, which is what people without this installed see when they
               browse for a game: without this a closed room still looked joinable there.
               Through the game's own call, IsOpen on its own does not stop Steam listing it. */
            try
            {
                // _steamLocked equal to open means Steam is in the opposite state; for example,
                // open true with _steamLocked true calls SteamLock(false).
                if (SteamLobby() != null && _steamLocked == open)
                {
                    bool ok = SteamLock(!open);
                    done.Add(ok ? "steam " + (open ? "unlocked" : "locked") : "steam: the game's lobby call was not found");
                    if (!ok && !_loggedMissing) { _loggedMissing = true; _steamLocked = !open; }
                }
            }
            catch (Exception ex) { done.Add($"steam failed ({ex.Message})"); }
            if (done.Count > 0) Plugin.Log.LogInfo($"[LOBBY] {why}: " + string.Join(", ", done.ToArray()));
        }

        /// <summary>
        /// Make sure the room's recorded scene is the one the host is actually in right now,
        /// so joiners load the right scene. A mismatch must last four seconds before the
        /// record is overwritten.
        /// </summary>
        private static void EnsureScene(Room room)
        {
            try
            {
                // The timer is reset whenever the host is not in a level or the active scene is
                // not yet loaded, so loading screens never count as a mismatch.
                if (!Game.InLevel()) { _sceneBadSince = 0f; return; }
                var scn = SceneManager.GetActiveScene();
                if (!scn.isLoaded) { _sceneBadSince = 0f; return; }

                object cur = null;
                var props = room.CustomProperties;
                if (props != null && props.ContainsKey("curScn")) cur = props["curScn"];
                string recorded = cur as string;
                // A missing or non-string "curScn" value counts as a mismatch.
                if (recorded != null && recorded == scn.name) { _sceneBadSince = 0f; return; }

                // The first mismatch only starts the clock. With Tick running once a second, a
                // mismatch first seen at t=10 is written at about t=14.
                if (_sceneBadSince <= 0f) { _sceneBadSince = UnityEngine.Time.unscaledTime; return; }
                if (UnityEngine.Time.unscaledTime - _sceneBadSince < 4f) return;
                _sceneBadSince = 0f;
                // Only the "curScn" key is sent, and the clock is reset so the next mismatch waits
                // again.
                room.SetCustomProperties(new Hashtable { { "curScn", scn.name } });
                Plugin.Log.LogInfo($"[LOBBY] room scene was '{recorded ?? "unset"}' while the game is in '{scn.name}': corrected, so joiners load the right scene");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[LOBBY] scene check: {ex.Message}"); }
        }

        /// <summary>
        /// Put the game's own invite window on Steam's overlay. Returns false and says
        /// nothing to the player when there is no lobby to invite them to, in which case
        /// nothing is drawn.
        /// </summary>
        internal static bool OpenInvite()
        {
            try
            {
                // Invoking requires both the manager and a lobby with a non-zero id; each missing
                // piece is logged and returns false.
                var m = Manager();
                if (m == null) { Plugin.Log.LogInfo($"[LOBBY] invite: the game has no Steam lobby manager (offline or singleplayer?)"); return false; }
                if (SteamLobby() == null) { Plugin.Log.LogInfo($"[LOBBY] invite: there is no Steam lobby to invite to"); return false; }
                var open = m.GetType().GetMethod("OpenSteamOverlayToInvite", All, null, Type.EmptyTypes, null);
                if (open == null) { Plugin.Log.LogWarning($"[LOBBY] invite: the game's invite call was not found"); return false; }
                open.Invoke(m, null);
                Plugin.Log.LogInfo($"[LOBBY] invite: Steam friends window opened");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[LOBBY] invite failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>True when an invite can work at all right now.</summary>
        internal static bool CanInvite()
        {
            // Offline mode is excluded even when a room exists.
            try { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && SteamLobby() != null; }
            catch { return false; }
        }

        /// <summary>
        /// Host only. The first membership check is 25 seconds after the join, and a rejoin under
        /// the same actor number resets both the time and the counter.
        /// </summary>
        internal static void PlayerJoined(int actor, string name)
        {
            try
            {
                if (!Game.IsHost()) return;
                _steamDue[actor] = UnityEngine.Time.unscaledTime + 25f;
                _steamTries[actor] = 0;
            }
            catch { }
        }

        /// <summary>Our Steam lobby's own 64-bit id, if there is one.</summary>
        private static ulong LobbyIdValue(object lob)
        {
            try
            {
                // Follows the same Id.Value path as SteamLobby, but returns 0 when it cannot be
                // read; SendSteamLobby refuses 0.
                var ip = lob.GetType().GetProperty("Id", All);
                var id = ip == null ? null : ip.GetValue(lob, null);
                var f = id == null ? null : id.GetType().GetField("Value", All);
                return f == null ? 0UL : Convert.ToUInt64(f.GetValue(id));
            }
            catch { return 0UL; }
        }

        /// <summary>The Steam ids standing in the lobby this client has been shown, raw.</summary>
        private static HashSet<ulong> LobbyMembers(object lob)
        {
            // Each member's Id may be a field or a property; members whose id cannot be read are
            // skipped, and an exception returns the ids collected so far.
            var set = new HashSet<ulong>();
            try
            {
                var p = lob.GetType().GetProperty("Members", All);
                var list = p == null ? null : p.GetValue(lob, null) as System.Collections.IEnumerable;
                if (list == null) return set;
                foreach (var m in list)
                {
                    if (m == null) continue;
                    var fid = m.GetType().GetField("Id", All);
                    var id = fid == null ? null : fid.GetValue(m);
                    if (id == null) { var ip = m.GetType().GetProperty("Id", All); id = ip == null ? null : ip.GetValue(m, null); }
                    var f = id == null ? null : id.GetType().GetField("Value", All);
                    if (f != null) set.Add(Convert.ToUInt64(f.GetValue(id)));
                }
            }
            catch { }
            return set;
        }

        /// <summary>Check each joiner's Steam lobby membership 25 seconds in, and once more 20 seconds after a resend.</summary>
        private static void SteamResendTick()
        {
            // Each due actor ends one of four ways: it is found in the lobby, its id is retried,
            // the lobby id is resent once, or it is dropped.
            if (_steamDue.Count == 0) return;
            // Iterates over a copy of the keys because the loop removes and rewrites entries.
            foreach (var actor in _steamDue.Keys.ToList())
            {
                if (UnityEngine.Time.unscaledTime < _steamDue[actor]) continue;
                var room = PhotonNetwork.CurrentRoom;
                var p = room == null ? null : room.GetPlayer(actor);
                var lob = SteamLobby();
                // Drops the actor when it has left the Photon room or when there is no Steam lobby
                // to compare against.
                if (p == null || lob == null) { _steamDue.Remove(actor); _steamTries.Remove(actor); continue; }
                string steam = null, name = p.NickName ?? "?";
                try
                {
                    var owner = Game.Players().FirstOrDefault(pl =>
                    { try { return pl.photonView.Owner.ActorNumber == actor; } catch { return false; } });
                    if (owner != null) steam = Extras.SteamId(owner);
                }
                catch { }
                // A missing id is rechecked every 4 seconds. On the sixth miss the counter reaches
                // 6 and the actor is dropped, so there are six checks in all.
                if (string.IsNullOrEmpty(steam) || !ulong.TryParse(steam, out ulong sid))
                {
                    /* no Steam id yet: look again shortly, at most six times */
                    _steamTries[actor]++;
                    if (_steamTries[actor] >= 6) { _steamDue.Remove(actor); _steamTries.Remove(actor); }
                    else _steamDue[actor] = UnityEngine.Time.unscaledTime + 4f;
                    continue;
                }
                // The actor is found in the lobby, so it is done.
                if (LobbyMembers(lob).Contains(sid))
                {
                    Plugin.Log.LogInfo($"[LOBBY] {name} is in the Steam lobby");
                    _steamDue.Remove(actor);
                    _steamTries.Remove(actor);
                    continue;
                }
                int tries = _steamTries[actor];
                // A counter of 1 or more ends the follow-up without a resend, which covers the
                // check 20 seconds after a resend.
                if (tries >= 1)
                {
                    Plugin.Log.LogInfo($"[LOBBY] {name} is still not in the Steam lobby; leaving it as it is");
                    _steamDue.Remove(actor);
                    _steamTries.Remove(actor);
                    continue;
                }
                // The lobby id is resent only once, and the next check comes 20 seconds later.
                bool sent = SendSteamLobby(p, LobbyIdValue(lob));
                Plugin.Log.LogInfo($"[LOBBY] {name} was not in the Steam lobby: lobby id {(sent ? "sent again" : "could not be sent")}");
                _steamTries[actor] = tries + 1;
                _steamDue[actor] = UnityEngine.Time.unscaledTime + 20f;
            }
        }

        /// <summary>Send our Steam lobby id through the game's own RPC to one player.</summary>
        private static bool SendSteamLobby(Player target, ulong lobbyId)
        {
            try
            {
                // Looks up the RunManagerPUN instance on every call; the PhotonView is taken from
                // its field, or else from the component.
                if (lobbyId == 0UL) return false;
                var t = FindType("RunManagerPUN");
                if (t == null) return false;
                var inst = UnityEngine.Object.FindObjectOfType(t);
                if (inst == null) return false;
                var pvf = t.GetField("photonView", All);
                PhotonView pv = pvf == null ? null : pvf.GetValue(inst) as PhotonView;
                if (pv == null) { var c = inst as Component; pv = c == null ? null : c.GetComponent<PhotonView>(); }
                if (pv == null) return false;
                // The RPC goes to the target player only, with the id as a decimal string.
                pv.RPC("JoinSteamLobbyRPC", target, lobbyId.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[LOBBY] could not send the Steam lobby: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds a status string such as "open, 3 in, room limit 6, Steam limit 6, Steam open";
        /// outside a room, Status and Max are cleared.
        /// </summary>
        internal static void Refresh()
        {
            try
            {
                var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                if (room == null) { Status = ""; Max = 0; return; }
                Max = RoomMax(room);
                string extra = "";
                var lob = SteamLobby();
                if (lob != null)
                {
                    var p = lob.GetType().GetProperty("MaxMembers", All);
                    if (p != null) extra = ", Steam limit " + p.GetValue(lob, null)
                        + (_steamLocked ? ", Steam locked" : ", Steam open");
                }
                Status = (room.IsOpen ? "open" : "closed") + ", "
                       + room.PlayerCount + " in, room limit " + Max + extra;
            }
            catch { }
        }

        /// <summary>
        /// Once a second, on the host: keep the room locked or open as set, correct its
        /// recorded scene, follow up on joiners missing from the Steam lobby, and keep the
        /// chosen room size.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // Leaving the room resets the shown state and _steamLocked. A client that is not
                // the host returns before the throttle.
                if (!PhotonNetwork.InRoom) { Status = ""; Max = 0; _steamLocked = false; return; }
                if (!Game.IsHost()) return;
                if (UnityEngine.Time.unscaledTime - _at < 1f) return;
                _at = UnityEngine.Time.unscaledTime;

                var photonRoom = PhotonNetwork.CurrentRoom;
                bool locked = Cfg.LobbyLock.Value;
                bool keep = Cfg.LobbyKeepOpen.Value;
                // The listing is saved only while the room is open and unlocked, so listing
                // changes the host makes are kept for reopening.
                if (photonRoom != null && photonRoom.IsOpen && !locked) _advertised = photonRoom.IsVisible;
                // Lock beats keep-open. When neither is set, the room is reopened only on the
                // first tick after the lock is turned off; otherwise the game's own state is left
                // alone.
                if (locked) SetOpen(false, "lock");
                else if (keep)
                {
                    SetOpen(true, "keep open");
                    if (photonRoom != null) EnsureScene(photonRoom);
                }
                else if (_lockWasOn) SetOpen(true, "unlock");
                _lockWasOn = locked;

                // Refresh runs before the size check, so Max is current.
                Refresh();
                SteamResendTick();
                int size = Rules.LobbySize.Value;
                // A size of 0 turns resizing off. For example, with size 8 and Max 6, ApplySize(8)
                // runs, and it is tried again every five seconds until Max reads 8.
                if (size > 0 && Max != size && UnityEngine.Time.unscaledTime - _retryAt > 5f)
                {
                    _retryAt = UnityEngine.Time.unscaledTime;
                    ApplySize(size);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[LOBBY] tick: {ex.Message}"); }
        }
    }
}
