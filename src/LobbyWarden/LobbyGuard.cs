/*
 * Guards a Photon lobby with Harmony prefixes and a periodic check. Bind creates the config
 * switches and Apply attaches the prefixes to NetworkManager and PlayerAvatar methods. Each prefix
 * reads its switch through On and returns false, which stops the original, only when it decides to
 * block. Blocked fake kicks and host takeovers go through Report into the shared Offences list,
 * which IsCheater and Reason read. Tick records the current host in _lastMaster for HostStealPre
 * to compare against, and every half second the host moves players who fell far below the lowest
 * remembered floor back to a safe spot or the truck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// Lobby protection patches:
    ///
    ///   FakeKickPre        a close-connection event whose sender is not the host (and not this PC) is dropped and the
    ///                      sender is reported, and banned by the host when enabled.
    ///   HostStealPre       somebody took the host role from a host who is still in the lobby: the switch is not handed to
    ///                      the game and the role is asked back.
    ///   ReviveLivingPre    the host refuses PlayerAvatar.Revive on a living player (it would send him to his death head).
    ///                      Reviving a dead player is still allowed.
    ///   DeathLogPre        PlayerDeathRPC is logged with the monster, the PC that sent it, the spot and who was near.
    ///   Tick               a player who is far below the level with no floor under him goes back to his last safe spot.
    /// </summary>
    internal static class LobbyGuard
    {
        /// <summary>
        /// Config switches created by Bind; they stay null until Bind runs, and On treats null as
        /// off.
        /// </summary>
        internal static ConfigEntry<bool> FakeKick, HostSteal, ReviveLiving, FallRescue, AutoBan;
        /// <summary>
        /// Shared offence log, oldest first; Report caps it at 60 entries by dropping index 0, and
        /// only Clear empties it.
        /// </summary>
        internal static readonly List<Offence> Offences = new List<Offence>();
        /// <summary>
        /// One entry per player id and offence kind: At is the Time.unscaledTime of the latest
        /// report, Count is how many reports were merged into it, and Why is the latest full text.
        /// </summary>
        internal class Offence { public float At; public string Id = "", Name = "", Why = ""; public int Count = 1; }

        /// <summary>
        /// Event code that FakeKickPre filters on EventData.Code and that HostStealPre raises
        /// toward the thief.
        /// </summary>
        internal const byte CloseConnectionEvent = 199;

        /// <summary>
        /// Every entry defaults to true, so all protections start enabled unless the config file
        /// says otherwise.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            FakeKick     = c.Bind("LobbyGuard","IgnoreFakeKicks",true,"Only believe a 'you were kicked' message when the host of the lobby sent it.");
            HostSteal    = c.Bind("LobbyGuard","HostStealProtection",true,"When somebody takes the host role from a host who is still in the lobby: keep the lobby, ask the host role back and ban the thief.");
            ReviveLiving = c.Bind("LobbyGuard","RefuseReviveOfLivingPlayers",true,"Host: a revive of a player who is alive is refused (it would send him to his death head, high above the level, and he would fall forever).");
            FallRescue   = c.Bind("LobbyGuard","FallRescue",true,"Host: a player who is far below the level with no floor under him is put back on his last safe spot (or the truck).");
            AutoBan      = c.Bind("LobbyGuard","BanAttackers",true,"Host: a player who sends a fake kick or steals the host role is banned (saved in the ban list).");
        }

        /// <summary>
        /// Each target is patched on its own through P, so a method that cannot be found or patched
        /// only disables its own protection.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            P(h, typeof(NetworkManager), "OnEventReceivedCustom", "FakeKickPre");
            P(h, typeof(NetworkManager), "OnMasterClientSwitched", "HostStealPre");
            P(h, typeof(PlayerAvatar), "Revive", "ReviveLivingPre");
            P(h, typeof(PlayerAvatar), "PlayerDeathRPC", "DeathLogPre");
        }
        static void P(Harmony h, Type t, string method, string pre)
        {
            try
            {
                var m = AccessTools.Method(t, method);
                // AccessTools.Method also finds non-public methods; a lookup that returns null is
                // logged and skipped rather than thrown.
                if (m == null) { Plugin.Log.LogWarning("Patch skipped (method not found): " + t.Name + "." + method); return; }
                h.Patch(m, prefix: new HarmonyMethod(typeof(LobbyGuard), pre));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Patch FAILED: " + t.Name + "." + method + " -> " + e.Message); }
        }
        /// <summary>
        /// An unbound (null) entry counts as disabled, so a prefix that runs before Bind lets the
        /// game proceed.
        /// </summary>
        static bool On(ConfigEntry<bool> e) { return e != null && e.Value; }

        // ---------------- offender list ----------------

        /// <summary>True when this player was flagged during the lobby.</summary>
        internal static bool IsCheater(PlayerAvatar p)
        {
            // Players without a Steam id are never flagged here, even though Report stores them
            // under an "n:" name key.
            string id = Extras.SteamId(p);
            return !string.IsNullOrEmpty(id) && Offences.Any(o => o.Id == id);
        }

        /// <summary>
        /// Why this player has been flagged (his latest offence), or empty when he is fine.
        /// </summary>
        internal static string Reason(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            // When one id has several offences of different kinds, the one with the largest At is
            // shown.
            var o = string.IsNullOrEmpty(id) ? null : Offences.Where(x => x.Id == id).OrderByDescending(x => x.At).FirstOrDefault();
            if (o == null) return "";
            // Example: Name "Bob", Why "fake kick ignored", Count 3 gives "Bob: fake kick ignored
            // (x3). Nobody is kicked…".
            return o.Name + ": " + o.Why + (o.Count > 1 ? " (x" + o.Count + ")" : "") + ". Nobody is kicked for this unless it is a fake kick or a host steal.";
        }

        internal static void Clear() { Offences.Clear(); }

        internal static void Report(string id, string name, string why)
        {
            try
            {
                // Without an id the player is keyed by name, e.g. "n:Bob", so reports about the
                // same name merge.
                if (string.IsNullOrEmpty(id)) id = "n:" + name;
                // The first word of why is the offence kind. An entry with the same id whose Why
                // starts with that word is updated instead of a new one being added, so "fake
                // kick…" and "host steal…" stay separate for one player.
                string kind = why.Split(' ')[0];
                var o = Offences.FirstOrDefault(x => x.Id == id && x.Why.StartsWith(kind, StringComparison.Ordinal));
                bool fresh = true;
                // A repeat raises the on-screen notice only after more than 5 seconds since the
                // last report of that kind. Reports at 10.0 s and 12.0 s give one notice, and a
                // third at 18.0 s gives another; the log line is written every time.
                if (o != null) { fresh = Time.unscaledTime - o.At > 5f; o.Count++; o.At = Time.unscaledTime; o.Why = why; }
                else
                {
                    Offences.Add(new Offence { Id = id, Name = name, Why = why, At = Time.unscaledTime });
                    // The oldest added entry goes first; merged entries keep their original
                    // position in the list.
                    if (Offences.Count > 60) Offences.RemoveAt(0);
                }
                Plugin.Log.LogInfo("[GUARD] " + name + " (" + id + "): " + why);
                if (fresh) LobbyStatus.Notice("CHEAT  " + name + ": " + why, new Color(1f, 0.25f, 0.25f), 8f);
            }
            catch { }
        }

        /// <summary>
        /// Reads EventData.Sender by reflection. If the property is absent, or the read or the int
        /// cast throws, 0 is returned, which FakeKickPre treats as no sender.
        /// </summary>
        static int SenderOf(EventData e)
        {
            try { PropertyInfo p = typeof(EventData).GetProperty("Sender"); if (p != null) return (int)p.GetValue(e, null); }
            catch { }
            return 0;
        }

        // ---------------- 1. no fake kicks ----------------

        internal static bool FakeKickPre(EventData __0)
        {
            try
            {
                // Only this event code is examined; every other event, a null event or a disabled
                // switch passes straight to the original handler. __0 is the patched method's
                // first argument, by Harmony convention.
                if (!On(FakeKick) || __0 == null || __0.Code != CloseConnectionEvent) return true;
                int actor = SenderOf(__0);
                if (actor <= 0) return true; // an event with no sender is left to the game
                Player master = PhotonNetwork.MasterClient;
                if (master != null && master.ActorNumber == actor) return true; // the real kick, sent by the host
                if (PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == actor) return true;

                // The sender is named even when no avatar matches him, using his room nickname or
                // "player N".
                string name; PlayerAvatar who = AvatarOfActor(actor, out name);
                string id = who == null ? null : Extras.SteamId(who);
                Report(id, name, "fake kick ignored");
                // Banning needs this PC to be host and an avatar for the sender, and never targets
                // this PC's own avatar; the event is dropped either way.
                if (On(AutoBan) && Game.IsHost() && who != null && !Game.IsLocal(who)) Moderation.BanPlayer(who, 0);
                // Returning false skips the original handler, so this client does not act on the
                // close request.
                return false;
            }
            catch { }
            // On any exception the event goes to the game unchanged.
            return true;
        }

        /// <summary>The avatar and the display name of a player from his photon actor number.</summary>
        internal static PlayerAvatar AvatarOfActor(int actor, out string name)
        {
            // Default name for an actor who is neither in the room nor owns an avatar; actor 7
            // gives "player 7".
            name = "player " + actor;
            try
            {
                Room r = PhotonNetwork.CurrentRoom;
                Player rp = r == null ? null : r.GetPlayer(actor);
                if (rp != null && !string.IsNullOrEmpty(rp.NickName)) name = rp.NickName;
                // The first avatar whose PhotonView owner has this actor number wins, and its game
                // name replaces the nickname; an avatar that throws is skipped.
                foreach (PlayerAvatar p in Game.Players())
                {
                    try { if (p.photonView != null && p.photonView.Owner != null && p.photonView.Owner.ActorNumber == actor) { name = Game.NameOf(p); return p; } } catch { }
                }
            }
            catch { }
            return null;
        }

        // ---------------- last known host (set in Tick) and the pending restore ----------------

        static int _restoreTo = -1;
        /// <summary>
        /// Together with _restoreTo, this marks a host change requested here: the actor asked to
        /// become host and the time of the request. A _restoreTo of -1 means none is pending.
        /// </summary>
        static float _restoreAt = -99f;
        /// <summary>
        /// Host actor last seen by Tick, or by HostStealPre after a blocked switch; -1 outside a
        /// room, and HostStealPre does nothing until it is positive.
        /// </summary>
        static int _lastMaster = -1;

        // ---------------- 2. the host of a lobby cannot be taken away while he is there ----------------

        internal static bool HostStealPre(Player __0)
        {
            try
            {
                // Without a host recorded earlier there is nothing to compare against, so the
                // switch is let through.
                if (!On(HostSteal) || __0 == null || !PhotonNetwork.InRoom || _lastMaster <= 0) return true;
                // A switch to the requested actor within 15 seconds is accepted once and clears
                // the pending restore, so the restore itself is not treated as a steal.
                if (__0.ActorNumber == _restoreTo && Time.unscaledTime - _restoreAt < 15f) { _restoreTo = -1; return true; } // our own restore, or the owner's, coming round
                Room r = PhotonNetwork.CurrentRoom;
                Player old = r == null ? null : r.GetPlayer(_lastMaster);
                if (old == null || old.IsInactive || old.ActorNumber == __0.ActorNumber) return true; // real change of host: the owner is gone
                Player me = PhotonNetwork.LocalPlayer;
                if (me != null && __0.ActorNumber == me.ActorNumber) return true; // this PC is the new host
                bool iLost = me != null && old.ActorNumber == me.ActorNumber; // this PC is the one being robbed
                int oldActor = old.ActorNumber;

                // _lastMaster takes the new holder at once instead of waiting for the next Tick.
                _lastMaster = __0.ActorNumber;
                string thief; PlayerAvatar av = AvatarOfActor(__0.ActorNumber, out thief);
                string id = av == null ? null : Extras.SteamId(av);
                Report(id, thief, "host steal stopped");

                // The role is asked back for the previous host: this PC when it was the one
                // robbed, otherwise the old actor. The timestamp opens the 15-second window
                // checked above.
                _restoreTo = iLost ? me.ActorNumber : old.ActorNumber; _restoreAt = Time.unscaledTime;
                bool sent = false;
                // SetMasterClient reports whether the request could be sent; an exception is
                // logged and counts as not sent.
                try { sent = PhotonNetwork.SetMasterClient(iLost ? me : old); }
                catch (Exception e) { Plugin.Log.LogWarning("[GUARD] SetMasterClient: " + e.Message); }
                Plugin.Log.LogInfo("[GUARD] host role taken by " + thief + " from " + (iLost ? "me" : "actor " + oldActor) + " - asked it back: " + (sent ? "request sent" : "not sent") + "; staying in the lobby");
                // Banning and closing the thief's connection happen only on the PC that lost the
                // role, not on onlookers. A thief without a Steam id is not banned by id.
                if (iLost && On(AutoBan))
                {
                    if (!string.IsNullOrEmpty(id)) Moderation.BanId(id, thief, 0);
                    try // the thief's connection is closed as well
                    {
                        // The close event is raised only to the thief's actor number.
                        RaiseEventOptions o = new RaiseEventOptions { TargetActors = new[] { __0.ActorNumber } };
                        PhotonNetwork.RaiseEvent(CloseConnectionEvent, null, o, SendOptions.SendReliable);
                    }
                    catch { }
                }
                return false; // lobby count and control stay untouched
            }
            catch { }
            // Any error falls back to letting the game process the switch.
            return true;
        }

        // ---------------- 3. a living player is never revived ----------------

        internal static bool ReviveLivingPre(PlayerAvatar __instance)
        {
            try
            {
                // Refuses only when this PC is host and the target is alive; a dead target, a
                // client PC or a disabled switch runs the original Revive.
                if (!On(ReviveLiving) || __instance == null || !Game.IsHost() || Game.IsDead(__instance)) return true;
                Plugin.Log.LogInfo("[GUARD] revive of " + Game.NameOf(__instance) + " refused: he is alive (it would send him to his death head)");
                return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Stamps the current time against a player's Steam id so DeathLogPre can blame this mod
        /// for a death within the next 2 seconds; players without an id are not stamped.
        /// </summary>
        internal static void NoteKill(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            if (!string.IsNullOrEmpty(id)) _lwKill[id] = Time.unscaledTime;
        }
        /// <summary>
        /// Entries are overwritten, never removed.
        /// </summary>
        static readonly Dictionary<string, float> _lwKill = new Dictionary<string, float>();

        // ---------------- 4. a death line that says what really killed him and how he had been reached ----------------

        internal static void DeathLogPre(PlayerAvatar __instance, int __0, PhotonMessageInfo __1)
        {
            try
            {
                // A void prefix, so it only logs and never blocks PlayerDeathRPC. __0 is the RPC's
                // int argument, used as an index into the spawned-enemy list, and __1 is its
                // message info.
                if (__instance == null) return;
                string name = Game.NameOf(__instance), id = Extras.SteamId(__instance);
                Vector3 at = __instance.transform.position;

                string sender = "unknown";
                try
                {
                    // Labels the sender as "this PC" when the info has no sender, "the host" for
                    // the master client, "the player's own PC" when the sender owns the victim's
                    // view, and otherwise by nickname.
                    Player s = __1.Sender;
                    if (s == null) sender = "this PC";
                    else if (s.IsMasterClient) sender = "the host";
                    else if (__instance.photonView != null && __instance.photonView.Owner != null && __instance.photonView.Owner.ActorNumber == s.ActorNumber) sender = "the player's own PC";
                    else sender = "player " + s.NickName;
                }
                catch { }

                // A negative __0 means no monster index, so the cause stays this default.
                string cause = "no monster (a fall, a trap/pit, an explosion, a thrown object or a player)";
                if (__0 >= 0)
                {
                    try
                    {
                        List<EnemyParent> all = EnemyDirector.instance.enemiesSpawned;
                        // An index past the end or pointing to a null slot keeps only the number;
                        // index 5 in a 3-entry list gives "monster #5".
                        if (__0 < all.Count && all[__0] != null) cause = "monster " + Bestiary.NameOf(all[__0]);
                        else cause = "monster #" + __0;
                    }
                    catch { cause = "monster #" + __0; }
                }
                float killedAt;
                // A kill stamped by NoteKill less than 2 seconds ago overrides any monster cause.
                if (!string.IsNullOrEmpty(id) && _lwKill.TryGetValue(id, out killedAt) && Time.unscaledTime - killedAt < 2f) cause = "Lobby Warden (Kill / punish by the host)";

                // nearby monsters and players
                string near = "";
                try
                {
                    // Lists monsters within 12 m, and living players other than the victim within
                    // 6 m, of the death spot, with distances rounded to whole metres.
                    foreach (EnemyParent m in Actions.ActiveMonsters())
                    {
                        float d = Vector3.Distance(Actions.MonsterPos(m), at);
                        if (d < 12f) near += Bestiary.NameOf(m) + " " + d.ToString("0") + "m, ";
                    }
                }
                catch { }
                string nearPl = "";
                try
                {
                    foreach (PlayerAvatar o in Game.Players())
                    {
                        if (o == null || o == __instance || Game.IsDead(o)) continue;
                        float d = Vector3.Distance(o.transform.position, at);
                        if (d < 6f) nearPl += Game.NameOf(o) + " " + d.ToString("0") + "m, ";
                    }
                }
                catch { }

                // Each list loses its trailing ", " and shows "none" when empty; the god-mode tag
                // is added when the victim's id is in Actions.GodSet.
                Plugin.Log.LogInfo("[DEATH] " + name + " at (" + at.x.ToString("0") + "," + at.y.ToString("0") + "," + at.z.ToString("0") + ")  cause: " + cause + "  sent by: " + sender + "  monsters near: " + (near.Length == 0 ? "none" : near.TrimEnd(',', ' ')) + "  players near: " + (nearPl.Length == 0 ? "none" : nearPl.TrimEnd(',', ' ')) + (Actions.GodSet.Contains(id ?? "") ? "  [god mode was on]" : ""));
            }
            catch { }
        }

        // ---------------- 5. a player never falls out of the level ----------------

        static readonly Dictionary<string, Vector3> _good = new Dictionary<string, Vector3>();
        /// <summary>
        /// Next to _good, which holds the last safe spot per Steam id: _lowTicks counts consecutive
        /// checks a player spent low with no floor, and _rescued holds when he was last moved.
        /// </summary>
        static readonly Dictionary<string, int> _lowTicks = new Dictionary<string, int>();
        static readonly Dictionary<string, float> _rescued = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer for RaycastNonAlloc; at most 16 hits per cast are seen.
        /// </summary>
        static readonly RaycastHit[] _floorHits = new RaycastHit[16];
        /// <summary>
        /// Time of the last fall check, which throttles checks to one every 0.5 s.
        /// </summary>
        static float _fallAt;

        internal static void Tick()
        {
            try
            {
                // Host tracking runs before the throttle, so _lastMaster is refreshed on every
                // call even when the fall check is skipped.
                if (!PhotonNetwork.InRoom) _lastMaster = -1;
                else if (PhotonNetwork.MasterClient != null) _lastMaster = PhotonNetwork.MasterClient.ActorNumber;

                if (Time.unscaledTime - _fallAt < 0.5f) return;
                _fallAt = Time.unscaledTime;
                // When the switch is off, this PC is not host, or it is outside a level or in the
                // arena, saved spots and counters are dropped so positions from an earlier level
                // are not reused.
                if (!On(FallRescue) || !Game.IsHost() || !Game.InLevel() || Game.IsArena()) { if (_good.Count > 0 || _lowTicks.Count > 0) { _good.Clear(); _lowTicks.Clear(); } return; }

                // remember the last place each player stood on a floor while he was alive and not falling fast
                var live = new List<KeyValuePair<PlayerAvatar, string>>();
                foreach (PlayerAvatar p in Game.Players())
                {
                    if (p == null || Game.IsDead(p)) continue;
                    string id = Extras.SteamId(p);
                    if (string.IsNullOrEmpty(id)) continue;
                    live.Add(new KeyValuePair<PlayerAvatar, string>(p, id));
                    Vector3 floor;
                    // Vertical velocity is read from the avatar field rbVelocityRaw; if the read
                    // fails it stays 0, which counts as not falling.
                    float vy = 0f; try { vy = Game.Get<Vector3>(p, "rbVelocityRaw", Vector3.zero).y; } catch { }
                    // A spot is saved only while the player falls slower than 6 m/s and a floor
                    // lies within 3 m below a point 0.6 m above his position. It is stored 0.3 m
                    // above the hit, so a hit at y=10 is saved as y=10.3.
                    if (vy > -6f && LevelFloorBelow(p.transform.position + Vector3.up * 0.6f, 3f, out floor))
                    {
                        _good[id] = floor + Vector3.up * 0.3f;
                        _lowTicks.Remove(id);
                    }
                }
                // With no saved spot there is no level height to judge by.
                if (_good.Count == 0) return;
                // The lowest saved spot stands for the level floor, and anyone more than 12 m
                // below it is a candidate; a levelY of 10.3 puts the line at -1.7.
                float levelY = _good.Values.Min(v => v.y);

                foreach (var pair in live)
                {
                    PlayerAvatar p = pair.Key; string id = pair.Value;
                    Vector3 at = p.transform.position;
                    if (at.y > levelY - 12f) { _lowTicks.Remove(id); continue; }
                    Vector3 floor;
                    // A floor within 60 m below means the player is only low, not out of the
                    // level.
                    if (LevelFloorBelow(at + Vector3.up * 0.6f, 60f, out floor)) { _lowTicks.Remove(id); continue; }
                    int n; _lowTicks.TryGetValue(id, out n);
                    _lowTicks[id] = ++n;
                    // Two consecutive low checks, about a second apart at the 0.5 s throttle, are
                    // needed before a move.
                    if (n < 2) continue;
                    float last;
                    // A player moved less than 3 seconds ago is left alone, while his counter
                    // keeps rising.
                    if (_rescued.TryGetValue(id, out last) && Time.unscaledTime - last < 3f) continue;
                    _rescued[id] = Time.unscaledTime;
                    _lowTicks.Remove(id);

                    string name = Game.NameOf(p);
                    string fact = FallFacts(p);
                    Vector3 dest;
                    bool ok;
                    // His saved spot is used only when it is more than 12 m above where he is now;
                    // otherwise, or with no saved spot, he goes to the truck.
                    if (_good.TryGetValue(id, out dest) && dest.y > at.y + 12f) ok = Game.TeleportPlayer(p, dest, p.transform.rotation, "fall rescue", true);
                    else ok = Actions.ToTruck(p, 0); // no safe spot well above him: the truck
                    Plugin.Log.LogInfo("[FALL] " + name + " fell out of the level at (" + at.x.ToString("0") + "," + at.y.ToString("0") + "," + at.z.ToString("0") + "), level floor about y=" + levelY.ToString("0") + " - "
                        + (ok ? "put back" : "could not be moved: " + Game.LastError) + " | " + fact);
                    // The notice appears only on success; a failure is only logged, with
                    // Game.LastError.
                    if (ok) LobbyStatus.Notice(name + " fell off the map - put back", new Color(1f, 0.72f, 0.25f), 6f);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[GUARD] tick: " + e.Message); }
        }

        /// <summary>What the avatar and the carried tumble body look like, for the log (diagnostics only).</summary>
        static string FallFacts(PlayerAvatar p)
        {
            try
            {
                // Reads the tumble component and its isTumbling flag by field name, defaulting to
                // null and false. Any exception becomes the returned text instead of being thrown.
                PlayerTumble t = Game.Get<PlayerTumble>(p, "tumble", null);
                bool tumbling = t != null && Game.Get<bool>(t, "isTumbling", false);
                string body = "";
                if (t != null && t.rb != null) body = ", tumble body y=" + t.rb.position.y.ToString("0.0") + (t.rb.isKinematic ? " (held)" : "");
                string carried = t != null && BackCarry.IsCarriedPlayer(t) ? ", carried on a back" : "";
                return "was " + (tumbling ? "lying" : "standing") + body + carried + (Game.InVehicle(p) ? ", seated in a vehicle" : "") + "; last Lobby Warden action on him: " + Game.LastAct(p, 15f);
            }
            catch (Exception e) { return "facts: " + e.Message; }
        }

        /// <summary>
        /// Casts straight down, ignoring triggers, and keeps the nearest hit that counts as level
        /// geometry. Hits on non-kinematic rigidbodies, players, tumble bodies, player controllers
        /// and grabbable objects are skipped, so standing on a loose object or another player does
        /// not count as floor.
        /// </summary>
        static bool LevelFloorBelow(Vector3 from, float dist, out Vector3 point)
        {
            point = Vector3.zero;
            int n = Physics.RaycastNonAlloc(from, Vector3.down, _floorHits, dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _floorHits[i];
                Collider col = h.collider;
                // Hits are not in distance order, so each one is compared with the best distance
                // so far.
                if (col == null || h.distance >= best) continue;
                Rigidbody rb = col.attachedRigidbody;
                if (rb != null && !rb.isKinematic) continue;
                if (col.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (col.GetComponentInParent<PlayerTumble>() != null) continue;
                if (col.GetComponentInParent<PlayerController>() != null) continue;
                if (col.GetComponentInParent<PhysGrabObject>() != null) continue;
                best = h.distance; point = h.point;
            }
            // Clears the used slots of the shared buffer so hits from this cast do not remain in
            // it.
            for (int i = 0; i < n; i++) _floorHits[i] = default(RaycastHit);
            // Returns false when no hit qualified, and point then stays Vector3.zero.
            return best < float.MaxValue;
        }
    }
}
