/*
 * Keeps the host's per-lobby permission lists, keyed by Steam id, and carries permissions and
 * requests between host and guests through published "lw." properties. The host writes each set as
 * a sorted, semicolon-joined string. Once a second it also writes a live block: who the cart
 * cannot hit, who enemies ignore, the cart runner's status and a marker that the host runs the
 * mod. A guest reads the master client's properties at most once a second into cached flags. It
 * asks for an action by writing a numbered request string under its own key. HostTick polls those
 * strings every 0.2 s and hands each new one to Execute, which checks the permission again on the
 * host before acting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    /// <summary>
    /// All state is static, so each game process has one copy: the host fills the sets, and a guest
    /// only fills the cached _am… flags and lists read from the host.
    /// </summary>
    internal static class Perms
    {
        // MY LOBBY — what the host allows for this lobby, and the list.
        internal static readonly HashSet<string> Allowed = new HashSet<string>();
        /// <summary>
        /// The scope sets below only count for Can() together with Allowed; AllowFull stands in for
        /// every scope.
        /// </summary>
        internal static readonly HashSet<string> AllowValuables = new HashSet<string>();
        internal static readonly HashSet<string> AllowOtherPlayers = new HashSet<string>();
        internal static readonly HashSet<string> AllowExtraction = new HashSet<string>();
        internal static readonly HashSet<string> AllowFull = new HashSet<string>();
        /// <summary>
        /// Unlike the scope sets, AllowCart works on its own without the basic Allowed list; see
        /// CanCart.
        /// </summary>
        internal static readonly HashSet<string> AllowCart = new HashSet<string>();
        internal static readonly HashSet<string> AllowCarry = new HashSet<string>();
        internal static readonly HashSet<string> AllowWings = new HashSet<string>();
        internal static readonly HashSet<string> AllowKill = new HashSet<string>();
        /// <summary>
        /// Signature of the last successful Publish; it is cleared when out of a room so the first
        /// call in a new room always writes.
        /// </summary>
        private static string _pubSig = "";
        /// <summary>
        /// Starts at -10 so the very first AmAllowed call reads the host's data instead of
        /// returning the cached false.
        /// </summary>
        private static float _chkAt = -10f;
        /// <summary>
        /// Human-readable outcome of the last request the host handled, with LastAt holding when it
        /// was set.
        /// </summary>
        internal static string LastLine = "";
        internal static float LastAt;
        // REQUEST (non-host)
        private static float _lastSend = -10f;
        private static int _seq;
        /// <summary>
        /// Together with _seq this makes the first field of every request string different, so the
        /// host's "string changed" test sees each send as new. After a restart _seq begins at 1
        /// again, but the fresh Session keeps the string from matching what the host remembers.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// Host side: the last request string seen per Steam id; a request runs only when the
        /// string differs from this entry.
        /// </summary>
        private static readonly Dictionary<string, string> _seen = new Dictionary<string, string>();
        // HOST
        private static readonly Dictionary<string, float> _lastDo = new Dictionary<string, float>();
        private static float _pollAt;

        /// <summary>
        /// Action codes travel as the second '|' field of the request string, so guest and host
        /// must use the same numbers.
        /// </summary>
        internal const int MeToTruck = 0, MeToExtraction = 1, MeToPlayer = 2, BringPlayer = 3, PlayerToTruck = 4, PlayerToExtraction = 5, BringValuables = 6, OpenExtraction = 7, FinishExtraction = 8;
        internal const int CartCome = 9, CartExtraction = 10, CartTruck = 11, CartOpen = 12, CartNext = 13, CartStop = 14;
        internal const int CartSafeSet = 15;
        internal const int ReviveSelf = 16, ReviveOther = 17, KickPlayer = 18, WingsOther = 19, MonKill = 20, MonBring = 21, MonDespawn = 22;
        internal const int IgnoreSelf = 23;
        internal const int KillOther = 24;

        private const string AllowKey = "lw.allow";
        /// <summary>
        /// The guest's own request slot, written as "session+seq|action|targetId|point".
        /// </summary>
        private const string ReqKey = "lw.q";
        private const string AllowValKey = "lw.allowV";
        private const string AllowOthKey = "lw.allowO";
        private const string AllowExKey = "lw.allowE";
        private const string AllowFullKey = "lw.allowF";
        private const string AllowCartKey = "lw.allowC";
        /// <summary>
        /// The remaining keys belong to the host's live block written by PublishLive, except the
        /// carry, wings and kill lists, which Publish writes.
        /// </summary>
        private const string SafeKey = "lw.cs";
        private const string CartNowKey = "lw.cart";
        private const string IgnoreKey = "lw.ig";
        private const string AllowCarryKey = "lw.allowK";
        private const string AllowWingsKey = "lw.allowG";
        private const string AllowKillKey = "lw.allowX";

        // ── MY LOBBY ─────────────────────────────────────────────────────────
        internal static bool CanKill(string id)
            => !string.IsNullOrEmpty(id) && (AllowKill.Contains(id) || CanFull(id));

        /// <summary>
        /// Checks only the explicit kill set, not the full allowance, so it reports the switch
        /// itself; CanKill is the check that also counts full.
        /// </summary>
        internal static bool IsKill(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            return !string.IsNullOrEmpty(id) && AllowKill.Contains(id);
        }

        /// <summary>
        /// Only the host can change it, never for himself and never for an avatar without a Steam
        /// id; every change is published at once.
        /// </summary>
        internal static void SetKill(PlayerAvatar p, bool on)
        {
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id) || Game.IsLocal(p) || !Game.IsHost()) return;
            if (on) AllowKill.Add(id); else AllowKill.Remove(id);
            Plugin.Log.LogInfo("[PERM] " + Game.NameOf(p) + (on ? " may now kill other players" : " may no longer kill other players"));
            // Forced, so the lists are written again even if the signature happens to match the
            // last one.
            Publish(true);
        }

        /// <summary>
        /// Guest-side cache of the kill switch, filled by AmAllowed.
        /// </summary>
        private static bool _amKill;
        internal static bool AmAllowedKill() { AmAllowed(); return _amKill; }

        /// <summary>
        /// Granted by the wings set alone or by full (which itself needs the basic list).
        /// </summary>
        internal static bool CanWings(string id)
            => !string.IsNullOrEmpty(id) && (AllowWings.Contains(id) || CanFull(id));

        internal static bool IsWings(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            return !string.IsNullOrEmpty(id) && AllowWings.Contains(id);
        }

        internal static void SetWings(PlayerAvatar p, bool on)
        {
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id) || Game.IsLocal(p) || !Game.IsHost()) return;
            if (on) AllowWings.Add(id); else AllowWings.Remove(id);
            Plugin.Log.LogInfo("[PERM] " + Game.NameOf(p) + (on ? " may now give wings to other players" : " may no longer give wings to other players"));
            Publish(true);
        }

        // Carrying — a person picking up and moving another player — gets its
        // own switch.
        internal static bool CanCarry(string id) => !string.IsNullOrEmpty(id) && (AllowCarry.Contains(id) || CanFull(id));

        /// <summary>
        /// Reports only the carry set itself; CanCarry also accepts full.
        /// </summary>
        internal static bool IsCarry(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            return !string.IsNullOrEmpty(id) && AllowCarry.Contains(id);
        }

        /// <summary>
        /// Same host-only guards and forced publish as the other switches.
        /// </summary>
        internal static void SetCarry(PlayerAvatar p, bool on)
        {
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id) || Game.IsLocal(p) || !Game.IsHost()) return;
            if (on) AllowCarry.Add(id); else AllowCarry.Remove(id);
            Plugin.Log.LogInfo("[PERM] " + Game.NameOf(p) + (on ? " may now carry players" : " may no longer carry players"));
            Publish(true);
        }

        /// <summary>
        /// Needs the basic list and then either full or the given scope. For example, an id in
        /// AllowValuables but not in Allowed gets false.
        /// </summary>
        internal static bool Can(string id, HashSet<string> scope)
            => !string.IsNullOrEmpty(id) && Allowed.Contains(id) && (AllowFull.Contains(id) || scope.Contains(id));

        /// <summary>
        /// An id in AllowCart passes alone; otherwise it needs both Allowed and AllowFull.
        /// </summary>
        internal static bool CanCart(string id)
            => !string.IsNullOrEmpty(id) && (AllowCart.Contains(id) || (Allowed.Contains(id) && AllowFull.Contains(id)));

        // Full needs the basic list too — "everything" is not much good without it.
        internal static bool CanFull(string id) => !string.IsNullOrEmpty(id) && Allowed.Contains(id) && AllowFull.Contains(id);

        // Version numbers compare properly — a lexical compare would say 1.0.9
        // is newer than 1.0.10.
        internal static bool VersionOk(string v)
        {
            // Null becomes "", which fails to parse. A two-part string such as "1.0" has an
            // undefined build part (-1), so it compares below 1.0.0 and is refused.
            if (!Version.TryParse(v ?? "", out Version x)) return false;
            return x >= new Version(1, 0, 0);
        }

        /// <summary>
        /// Basic list only; scopes and full are not consulted.
        /// </summary>
        internal static bool IsAllowed(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            return !string.IsNullOrEmpty(id) && Allowed.Contains(id);
        }

        internal static void SetAllowed(PlayerAvatar p, bool on)
        {
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id) || Game.IsLocal(p) || !Game.IsHost()) return;
            // Switching off also drops the valuables, other-player, extraction and full scopes,
            // but the cart, carry, wings and kill sets keep their own entries.
            if (on) { Allowed.Add(id); _seen[id] = CurrentRequest(p) ?? ""; }   // existing requests are not replayed
            else { Allowed.Remove(id); AllowValuables.Remove(id); AllowOtherPlayers.Remove(id); AllowExtraction.Remove(id); AllowFull.Remove(id); }
            Plugin.Log.LogInfo("[PERM] " + Game.NameOf(p) + (on ? " may now use the Lobby Warden teleports" : " may no longer use Lobby Warden"));
            Publish(true);
        }

        /// <summary>
        /// Reports the cart set alone; CanCart also counts basic plus full.
        /// </summary>
        internal static bool IsCart(PlayerAvatar p)
        {
            string id = Extras.SteamId(p);
            return !string.IsNullOrEmpty(id) && AllowCart.Contains(id);
        }

        internal static void SetCart(PlayerAvatar p, bool on)
        {
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id) || Game.IsLocal(p) || !Game.IsHost()) return;
            // Recording the current request in _seen means a request already waiting is not run
            // the moment the cart switch is turned on.
            if (on) { AllowCart.Add(id); _seen[id] = CurrentRequest(p) ?? ""; }
            else AllowCart.Remove(id);
            Plugin.Log.LogInfo("[PERM] " + Game.NameOf(p) + (on ? " may now use the cart runner" : " may no longer use the cart runner"));
            Publish(true);
        }

        /// <summary>
        /// Works on whichever set is passed in. It logs nothing, but it has the same host-only
        /// guards and forced publish.
        /// </summary>
        internal static void SetScope(PlayerAvatar p, HashSet<string> scope, bool on)
        {
            string id = Extras.SteamId(p);
            if (string.IsNullOrEmpty(id) || Game.IsLocal(p) || !Game.IsHost()) return;
            if (on) scope.Add(id); else scope.Remove(id);
            Publish(true);
        }

        /// <summary>
        /// Runs for host and guest alike: a guest builds all-empty lists, so it writes nulls under
        /// the keys. The signature holds the room name and the h/g role, so joining another room or
        /// becoming host also causes a write.
        /// </summary>
        internal static void Publish(bool force = false)
        {
            try
            {
                // Clearing the signature out of a room makes the next room get a fresh write.
                if (!PhotonNetwork.InRoom) { _pubSig = ""; return; }
                bool host = Game.IsHost();
                // Sorting makes the same set always give the same string, so an unchanged set
                // gives an unchanged signature and no write.
                string a = host ? string.Join(";", Allowed.OrderBy(x => x).ToArray()) : "";
                string v = host ? string.Join(";", AllowValuables.OrderBy(x => x).ToArray()) : "";
                string o = host ? string.Join(";", AllowOtherPlayers.OrderBy(x => x).ToArray()) : "";
                string e = host ? string.Join(";", AllowExtraction.OrderBy(x => x).ToArray()) : "";
                string f = host ? string.Join(";", AllowFull.OrderBy(x => x).ToArray()) : "";
                string c = host ? string.Join(";", AllowCart.OrderBy(x => x).ToArray()) : "";
                string k = host ? string.Join(";", AllowCarry.OrderBy(x => x).ToArray()) : "";
                string g = host ? string.Join(";", AllowWings.OrderBy(x => x).ToArray()) : "";
                string x = host ? string.Join(";", AllowKill.OrderBy(y => y).ToArray()) : "";
                string sig = PhotonNetwork.CurrentRoom.Name + "|" + (host ? "h" : "g") + "|" + a + "|" + v + "|" + o + "|" + e + "|" + f + "|" + c + "|" + k + "|" + g + "|" + x;
                // Without force, nothing is written while room, role and every list are the same
                // as at the last successful write.
                if (!force && sig == _pubSig) return;
                IDictionary props = Mods.NewProps(); if (props == null) return;
                // An empty list is written as null, not as an empty string.
                props[AllowKey] = a.Length > 0 ? a : null; props[AllowValKey] = v.Length > 0 ? v : null;
                props[AllowOthKey] = o.Length > 0 ? o : null; props[AllowExKey] = e.Length > 0 ? e : null;
                props[AllowFullKey] = f.Length > 0 ? f : null; props[AllowCartKey] = c.Length > 0 ? c : null;
                props[AllowCarryKey] = k.Length > 0 ? k : null;
                props[AllowWingsKey] = g.Length > 0 ? g : null; props[AllowKillKey] = x.Length > 0 ? x : null;
                // The signature is only remembered on success, so a failed write is tried again on
                // the next call.
                if (Mods.SetLocalProps(props)) _pubSig = sig;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[PERM] publish: " + ex.Message); }
        }

        /// <summary>
        /// Guest-side cached answers, all refreshed together by AmAllowed.
        /// </summary>
        private static bool _am = false; private static bool _amValuables, _amOtherPlayers, _amExtraction, _amFull, _amCart, _amCarry, _amWings;
        internal static bool AmAllowed()
        {
            // The host's settings arrive when somebody JOINS too, not only when
            // the host changes something. AmAllowed is asked many times a frame
            // (every crown hover, every menu paint), so the host's lobby data is
            // read at most once a second.
            if (Time.unscaledTime - _chkAt < 1f) return _am;
            // The time is stored before reading, so even a failed or early-out check waits a full
            // second before the next try.
            _chkAt = Time.unscaledTime;
            // Everything is reset first, so any early return below leaves every flag false.
            _am = false; _amValuables = false; _amOtherPlayers = false; _amExtraction = false; _amFull = false; _amCart = false; _amCarry = false; _amWings = false; _amKill = false;
            _hostHasMod = false;
            try
            {
                // The host never relies on these flags; he checks his own sets directly.
                if (Game.IsHost() || !PhotonNetwork.InRoom) return false;
                string id = Extras.SteamId(Game.Me()); if (string.IsNullOrEmpty(id)) return false;
                // Everything a guest knows comes from the master client's published properties.
                IDictionary props = Mods.PropsOf(PhotonNetwork.MasterClient); if (props == null) return false;
                _am = InList(props, AllowKey, id);
                _amValuables = InList(props, AllowValKey, id);
                _amOtherPlayers = InList(props, AllowOthKey, id);
                _amExtraction = InList(props, AllowExKey, id);
                _amFull = InList(props, AllowFullKey, id);
                // Cart, carry, wings and kill are also granted by basic plus full, matching
                // CanCart, CanCarry, CanWings and CanKill on the host.
                _amCart = InList(props, AllowCartKey, id) || (_am && _amFull);
                _amCarry = InList(props, AllowCarryKey, id) || (_am && _amFull);
                _amWings = InList(props, AllowWingsKey, id) || (_am && _amFull);
                _amKill = InList(props, AllowKillKey, id) || (_am && _amFull);
                // The live block from PublishLive is refreshed in the same read, so CartStatus,
                // AmCartSafe and AmIgnored share the one-second cache.
                _cartNow = props.Contains(CartNowKey) ? props[CartNowKey] as string : null;
                _safeList = props.Contains(SafeKey) ? props[SafeKey] as string : null;
                _ignoreList = props.Contains(IgnoreKey) ? props[IgnoreKey] as string : null;
                _hostHasMod = props.Contains(HostKey);
            }
            catch { _am = false; _amCart = false; _amFull = false; _amExtraction = false; _amOtherPlayers = false; _amValuables = false; }
            return _am;
        }

        /// <summary>
        /// Matches whole ids only. For example, list "a;bc" with id "b" gives false, because the
        /// split yields "a" and "bc".
        /// </summary>
        private static bool InList(IDictionary dict, string key, string id)
        {
            if (!dict.Contains(key)) return false;
            string list = dict[key] as string;
            return !string.IsNullOrEmpty(list) && list.Split(';').Contains(id);
        }

        // Whether the host's lobby data shows that his game runs the mod.
        internal static bool HostHasMod()
        {
            // Forces the once-a-second refresh, since the marker is only read there.
            AmAllowed();
            return _hostHasMod;
        }

        // The guest cannot turn the enemies' scripts off — only the host's
        // simulation can — so the host keeps a list of the guests his enemies
        // ignore and publishes it live.
        internal static bool AmIgnored()
        {
            // The ignore list comes from the cached host data; no list or no own id gives false.
            AmAllowed();
            string id = Extras.SteamId(Game.Me());
            return !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(_ignoreList) && _ignoreList.Split(';').Contains(id);
        }

        /// <summary>
        /// True for the cart set or for basic plus full, as worked out in AmAllowed.
        /// </summary>
        internal static bool AmAllowedCart()
        {
            AmAllowed();
            return _amCart;
        }

        /// <summary>
        /// Carry set, or basic plus full.
        /// </summary>
        internal static bool AmAllowedCarry() { AmAllowed(); return _amCarry; }

        internal static bool AmAllowedWings() { AmAllowed(); return _amWings; }

        // ── CART STATUS (set by the host while his runner is going) ──────────
        private static string _cartNow;
        /// <summary>
        /// Returns "" instead of null when the host publishes no status.
        /// </summary>
        internal static string CartStatus() { AmAllowed(); return string.IsNullOrEmpty(_cartNow) ? "" : _cartNow; }

        // ── SUIT: "cart can't hit me", asked of the host ─────────────────────
        private static bool? _ownSafeSent;
        /// <summary>
        /// Earliest time the next OwnCartSafeTick may do its work.
        /// </summary>
        private static float _ownSafeAt;
        /// <summary>
        /// The room the toggle was last handled for; a different name means a new room.
        /// </summary>
        private static string _ownSafeRoom;

        /// <summary>
        /// Semicolon-joined Steam ids, copied from the host's live block by AmAllowed.
        /// </summary>
        private static string _safeList;
        private static string _ignoreList;
        // Marks the toggle as changed, so the next tick asks the host again.
        internal static void OwnCartSafeChanged(bool now) { _ownSafeSent = !now; }

        // Whether the host's list of guests the cart cannot knock over holds me.
        internal static bool AmCartSafe()
        {
            // Reads the cached host list, so a change on the host shows up within about a second.
            AmAllowed();
            string id = Extras.SteamId(Game.Me());
            return !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(_safeList) && _safeList.Split(';').Contains(id);
        }

        // The guest's own toggle, asked of the host from the tick, once a second.
        internal static void OwnCartSafeTick()
        {
            // Each guest runs this from a tick. It sends "cart can't hit me" to the host only when
            // the wanted value differs from what was last sent, or when the room has changed.
            try
            {
                // Leaving a room or becoming host clears the room name, so the next room counts as
                // new.
                if (Game.IsHost() || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || Cfg.OwnCartSafe == null) { _ownSafeRoom = null; return; }
                if (Time.unscaledTime < _ownSafeAt) return;
                _ownSafeAt = Time.unscaledTime + 1f;
                // With no host marker there is nobody to ask; the one-second wait has already been
                // set, so the check repeats next second.
                if (Game.Me() == null || !HostHasMod()) return;
                // The setting remembers what was last sent, and a host who is absent when it changes is never
                // asked — so on joining a new room, send the toggle again.
                string room = PhotonNetwork.CurrentRoom.Name;
                // In a new room, a last-sent value equal to the setting is forgotten so it is sent
                // again. A different value is kept and is sent anyway by the mismatch test below.
                if (room != _ownSafeRoom) { _ownSafeRoom = room; if (_ownSafeSent.HasValue && _ownSafeSent.Value == Cfg.OwnCartSafe.Value) _ownSafeSent = null; }
                bool want = Cfg.OwnCartSafe.Value;
                if (_ownSafeSent.HasValue && _ownSafeSent.Value == want) return;
                // When nothing was sent yet and the toggle is off, the host has nothing to remove,
                // so false is just recorded. For example, joining with the toggle off sends
                // nothing.
                if (!_ownSafeSent.HasValue && !want) { _ownSafeSent = false; return; }
                // The host already lists him — nothing to ask.
                if (want && AmCartSafe()) { _ownSafeSent = true; return; }
                // The point field carries 1 for on and 0 for off. If Request returns false
                // (spacing, no props), _ownSafeSent is left alone and the next tick tries again.
                if (Request(CartSafeSet, "", want ? 1 : 0))
                { _ownSafeSent = want; Plugin.Log.LogInfo("[TUMBLE] asked the host (Lobby Warden): 'Cart can't hit' " + (want ? "on" : "off") + " for me - his game blocks the knock-over itself"); }
            }
            catch { }
        }

        // Whether the host's game publishes its live data, i.e. runs the mod.
        private static bool _hostHasMod;
        /// <summary>
        /// PublishLive writes "1" here; guests only test whether the key is present.
        /// </summary>
        private const string HostKey = "lw.host";

        /// <summary>
        /// True for the basic list or the cart runner, the two switches that open anything on their
        /// own.
        /// </summary>
        internal static bool AmAnything()
        {
            AmAllowed();
            return _am || _amCart;
        }

        /// <summary>
        /// Full or the valuables scope; the host's Can also demands the basic list, so a scope
        /// without it is refused there.
        /// </summary>
        internal static bool AmAllowedValuables()
        {
            AmAllowed();
            return _amFull || _amValuables;
        }

        /// <summary>
        /// Full or the other-players scope, with the same extra basic-list test on the host.
        /// </summary>
        internal static bool AmAllowedOtherPlayers()
        {
            AmAllowed();
            return _amFull || _amOtherPlayers;
        }

        /// <summary>
        /// Full or the extraction scope, with the same extra basic-list test on the host.
        /// </summary>
        internal static bool AmAllowedExtraction()
        {
            AmAllowed();
            return _amFull || _amExtraction;
        }

        /// <summary>
        /// True only when the host lists the guest in both basic and full.
        /// </summary>
        internal static bool AmAllowedFull()
        {
            AmAllowed();
            return _amFull;
        }

        /// <summary>
        /// Guest side: writes one request string and returns whether it went out. The host is
        /// refused here because he acts directly.
        /// </summary>
        internal static bool Request(int action, string targetId = "", int point = -1)
        {
            try
            {
                // Guests with no allowance may still send their own two toggles, and a kill or
                // wings if that switch is theirs. The host checks every action again in Execute, so this
                // only stops pointless sends.
                if (Game.IsHost() || (!AmAllowed() && !AmAllowedCart() && action != IgnoreSelf && action != CartSafeSet && !(action == KillOther && _amKill) && !(action == WingsOther && _amWings))) return false;
                // At most one request every 0.5 s; a refused call returns false and the caller
                // must ask again.
                if (Time.unscaledTime - _lastSend < 0.5f) return false;
                IDictionary props = Mods.NewProps(); if (props == null) return false;
                _seq++;
                // For example, session "ab12cd", seq 3, action BringValuables (6), no target and
                // point 2 give "ab12cd3|6||2". The host ignores the first field.
                props[ReqKey] = Session + _seq + "|" + action + "|" + targetId + "|" + point;
                if (!Mods.SetLocalProps(props)) return false;
                // The spacing clock only starts on a successful write.
                _lastSend = Time.unscaledTime;
                Plugin.Log.LogInfo("[PERM] request sent (action " + action + ")");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PERM] request: " + e.Message); return false; }
        }

        /// <summary>
        /// Reads the request slot from the properties of the owner of the avatar's PhotonView; a
        /// missing view, no properties, no key or any error gives null.
        /// </summary>
        private static string CurrentRequest(PlayerAvatar p)
        {
            try
            {
                PhotonView view = p.GetComponent<PhotonView>();
                IDictionary props = Mods.PropsOf(view == null ? (Photon.Realtime.Player)null : view.Owner);
                return (props != null && props.Contains(ReqKey)) ? props[ReqKey] as string : null;
            }
            catch { return null; }
        }

        // ── HOST SIDE ────────────────────────────────────────────────────────
        internal static void HostTick()
        {
            // Called for everyone: Publish runs on host and guest, and the rest only on the host.
            try
            {
                if (!PhotonNetwork.InRoom) return;
                // Not forced, so it only writes when room, role or a list has changed.
                Publish();
                if (!Game.IsHost()) return;
                PublishLive();
                // Requests are polled every 0.2 s, not every frame.
                if (Time.unscaledTime - _pollAt < 0.2f) return;
                _pollAt = Time.unscaledTime;
                foreach (PlayerAvatar p in Game.Players())
                {
                    if (p == null || Game.IsLocal(p)) continue;
                    string id = Extras.SteamId(p); if (string.IsNullOrEmpty(id)) continue;
                    string q = CurrentRequest(p);
                    // A player seen for the first time has his current request remembered but not
                    // run, so a leftover request is never executed.
                    if (!_seen.ContainsKey(id)) { _seen[id] = q ?? ""; continue; }
                    if (string.IsNullOrEmpty(q) || _seen[id] == q) continue;
                    // _seen is updated before the 0.4 s check, so a request inside that window is
                    // dropped, not saved for later.
                    _seen[id] = q;
                    float last; if (_lastDo.TryGetValue(id, out last) && Time.unscaledTime - last < 0.4f) continue;
                    _lastDo[id] = Time.unscaledTime;
                    Execute(p, q);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PERM] host tick: " + e.Message); }
        }

        // Monsters are asked for by the view number of their network view.
        internal static int MonsterId(EnemyParent ep)
        {
            // Any missing link on the way to the view gives 0, and MonsterById refuses 0, so 0
            // never selects a monster.
            try
            {
                Enemy e = Game.Get<Enemy>(ep, "Enemy");
                PhotonView v = (e == null) ? null : Game.Get<PhotonView>(e, "PhotonView");
                return (v == null) ? 0 : v.ViewID;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The target field holds the view id as text; unparsable text or 0 gives null, and
        /// otherwise the monster list is searched for a match.
        /// </summary>
        private static EnemyParent MonsterById(string id)
        {
            if (!int.TryParse(id ?? "", out int vid) || vid == 0) return null;
            return Actions.Monsters().FirstOrDefault(m => MonsterId(m) == vid);
        }

        // ── ENEMIES IGNORE ME / CART CAN'T HIT ME — kept in step while they are wanted.
        private static string _liveSig = "";
        /// <summary>
        /// Time of the last live write check; the block is looked at no more than once a second.
        /// </summary>
        private static float _liveAt;
        /// <summary>
        /// Host side: writes the cart-safe list, the runner's status (only while someone holds cart
        /// or full) and the ignore list, plus the host marker. It only writes when the room or any
        /// of these values changed.
        /// </summary>
        private static void PublishLive()
        {
            try
            {
                if (Time.unscaledTime - _liveAt < 1f) return;
                _liveAt = Time.unscaledTime;
                // Sorted so that an unchanged set gives an unchanged signature.
                string safe = string.Join(";", PlayerPowers.CartSafe.OrderBy(x => x).ToArray());
                // What the host's runner is doing — worked out here, where the
                // runner really is, and handed to the people it is working for.
                string now = (AllowCart.Count > 0 || AllowFull.Count > 0) ? Autopilot.Status : "";
                // The ignore list is filled on the host by Execute's IgnoreSelf case.
                string ign = string.Join(";", PlayerPowers.EnemiesIgnore.OrderBy(x => x).ToArray());
                string sig = PhotonNetwork.CurrentRoom.Name + "|" + safe + "|" + now + "|" + ign;
                // _liveSig is cleared by Execute after a toggle, so the next pass always writes.
                if (sig == _liveSig) return;
                IDictionary props = Mods.NewProps(); if (props == null) return;
                props[SafeKey] = safe.Length > 0 ? safe : null;
                props[CartNowKey] = now.Length > 0 ? now : null;
                props[IgnoreKey] = ign.Length > 0 ? ign : null;
                // Marks that the host's game runs the mod.
                props[HostKey] = "1";
                // The signature is only kept on success, so a failed write is tried again after
                // the next second.
                if (Mods.SetLocalProps(props)) _liveSig = sig;
            }
            catch { }
        }

        /// <summary>
        /// Extraction points are chosen by their Number; a negative or unknown number gives null,
        /// which is then passed on to the action.
        /// </summary>
        private static ExtractionPoint PointByNumber(int n)
        {
            if (n < 0) return null;
            Round.Ex f = Round.Extractions().FirstOrDefault(x => x.Number == n);
            return f == null ? null : f.Point;
        }

        /// <summary>
        /// Host side: parses one request, finds the target player, checks the sender's permission
        /// for that action in the host's own sets, then acts and records the result in LastLine.
        /// </summary>
        private static void Execute(PlayerAvatar sender, string q)
        {
            string who = Game.NameOf(sender);
            try
            {
                string[] p = q.Split('|');
                // Needs at least four fields with a numeric action and point; the first field
                // (session and sequence) is not used here.
                if (p.Length < 4 || !int.TryParse(p[1], out int action) || !int.TryParse(p[3], out int point))
                { Plugin.Log.LogWarning("[PERM] " + who + ": unreadable request ignored"); return; }
                string target = p[2];
                PlayerAvatar other = null;
                // The target is found by Steam id among current players; an empty target, or one
                // who has left, leaves other null.
                if (target.Length > 0) other = Game.Players().FirstOrDefault(x => x != null && Extras.SteamId(x) == target);
                string id = Extras.SteamId(sender);
                bool ok = false; string what = "";

                // An unknown action, or a failed permission check, leaves ok false, and the
                // outcome line reads "not possible".
                switch (action)
                {
                    case MeToTruck:
                        // Moving oneself needs only the basic list, not a scope.
                        if (Allowed.Contains(id)) { ok = Actions.ToTruck(sender, 0); what = "went to the truck"; }
                        break;
                    case MeToExtraction:
                        if (Allowed.Contains(id)) { ok = Actions.ToExtraction(sender, PointByNumber(point)); what = "went to an extraction point"; }
                        break;
                    case MeToPlayer:
                        // Places the sender one unit to the other player's right and 0.3 up,
                        // facing the same way.
                        if (Allowed.Contains(id) && other != null && other != sender)
                        { ok = Game.TeleportPlayer(sender, other.transform.position + other.transform.right * 1.0f + Vector3.up * 0.3f, other.transform.rotation, "allowed: to player", true); what = "went to " + Game.NameOf(other); }
                        break;
                    // The host's cart runner, pressed on behalf of the sender.
                    case CartCome: case CartExtraction: case CartTruck: case CartOpen:
                        // These four map to runner jobs: come to me, go to extraction, go to
                        // truck, open extraction; the runner is started for the sender.
                        if (CanCart(id))
                        {
                            Autopilot.Job job = action == CartCome ? Autopilot.Job.ToPlayer : action == CartExtraction ? Autopilot.Job.ToExtraction : action == CartTruck ? Autopilot.Job.ToTruck : Autopilot.Job.OpenExtraction;
                            // PressFor returns the runner's status text, which goes into the
                            // outcome line.
                            string now = Autopilot.PressFor(job, sender);
                            ok = true; what = "cart runner: " + now;
                        }
                        break;
                    case CartNext:
                        // Only the runner's own answer is logged; ok is true whatever it returns.
                        if (CanCart(id)) { ok = true; what = "cart runner: " + Autopilot.NextCartFor(sender); }
                        break;
                    case CartStop:
                        // Allowed for the people who are allowed to use the runner,
                        // or a cart might never stop being driven.
                        if (CanCart(id)) { Autopilot.Stop("stopped by " + who); ok = true; what = "stopped the cart"; }
                        break;
                    case IgnoreSelf:
                        // Their OWN toggle — no allowance needed, because nobody
                        // else is affected by it. On sends a 1, off sends a 0.
                        if (!string.IsNullOrEmpty(id) && !Game.IsLocal(sender))
                        {
                            // A point of 1 means on, and any other value means off.
                            if (point == 1) PlayerPowers.EnemiesIgnore.Add(id);
                            else PlayerPowers.EnemiesIgnore.Remove(id);
                            ok = true; what = point == 1 ? "switched 'Enemies ignore me' on for himself" : "switched 'Enemies ignore me' off for himself";
                            // Clearing the signature makes the next PublishLive write even if the
                            // set came out unchanged, for example an "on" for someone already
                            // listed.
                            _liveSig = "";
                        }
                        break;
                    case CartSafeSet:
                        // A person's OWN menu switch — not a role, so nobody's allowance is
                        // asked for. On sends a 1, off sends a 0.
                        if (!string.IsNullOrEmpty(id) && !Game.IsLocal(sender))
                        {
                            // A point of 1 adds the sender; anything else removes him.
                            if (point == 1) PlayerPowers.CartSafe.Add(id);
                            else PlayerPowers.CartSafe.Remove(id);
                            ok = true; what = point == 1 ? "switched 'Cart can't hit' on for himself" : "switched 'Cart can't hit' off for himself";
                            // Forces the live block to be written on the next one-second pass.
                            _liveSig = "";
                        }
                        break;
                    case ReviveSelf:
                        // Reviving needs basic plus full; ok takes the result of Actions.Revive.
                        if (CanFull(id)) { ok = Actions.Revive(sender); what = "revived himself"; }
                        break;
                    case ReviveOther:
                        // Unlike kick or kill, the target may be the sender or the host himself.
                        if (CanFull(id) && other != null) { ok = Actions.Revive(other); what = "revived " + Game.NameOf(other); }
                        break;
                    case KickPlayer:
                        // Never the sender and never the host; the kick's error text is put into
                        // the outcome line.
                        if (CanFull(id) && other != null && other != sender && !Game.IsLocal(other))
                        { string name = Game.NameOf(other); ok = Moderation.Kick(other); what = ok ? "kicked " + name : "could not kick " + name + " (" + Game.LastError + ")"; }
                        break;
                    case KillOther:
                        // Only a living target other than the sender and the host.
                        if (CanKill(id) && other != null && other != sender && !Game.IsLocal(other) && !Game.IsDead(other))
                        { ok = Actions.Kill(other); what = ok ? "killed " + Game.NameOf(other) : "could not kill " + Game.NameOf(other); }
                        break;
                    case WingsOther:
                        if (CanWings(id) && other != null)
                        { Wings.SetMode(other, point); ok = true; what = "gave " + Game.NameOf(other) + (point == 2 ? " pink wings" : point == 1 ? " blue wings" : " no wings"); }
                        break;
                    case MonKill: case MonBring: case MonDespawn:
                        // Monsters need the full allowance.
                        if (CanFull(id))
                        {
                            // For monster actions the target field holds the monster's view id,
                            // not a Steam id.
                            EnemyParent em = MonsterById(target);
                            if (em != null)
                            {
                                string mname = Bestiary.TitleOf(em);
                                if (action == MonKill) ok = Actions.KillMonster(em);
                                else if (action == MonBring) ok = Actions.BringMonster(em, sender.transform.position + sender.transform.forward * 3f);
                                else ok = Actions.DespawnMonster(em);
                                what = (action == MonKill ? "killed " : action == MonBring ? "brought " : "despawned ") + mname;
                            }
                        }
                        break;
                    case BringValuables: // 6
                        // A positive point is passed on as the count argument; zero or negative
                        // becomes 0.
                        if (Can(id, AllowValuables) && Teleporter.Instance != null)
                        { Teleporter.Instance.BringValuablesTo(sender, Plugin.ValuableFilter.Value, point > 0 ? point : 0); ok = true; what = "brought valuables to themselves"; }
                        break;
                    case BringPlayer: // 3
                        // The other player lands 1.5 units ahead of the sender, facing the
                        // sender's way.
                        if (Can(id, AllowOtherPlayers) && other != null && other != sender && !Game.IsLocal(other))
                        { ok = Game.TeleportPlayer(other, sender.transform.position + sender.transform.forward * 1.5f, sender.transform.rotation, "allowed: bring", false); what = "brought " + Game.NameOf(other) + " to themselves"; }
                        break;
                    case PlayerToTruck: // 4
                        if (Can(id, AllowOtherPlayers) && other != null && !Game.IsLocal(other))
                        { ok = Actions.ToTruck(other, 0); what = "sent " + Game.NameOf(other) + " to the truck"; }
                        break;
                    case PlayerToExtraction: // 5
                        if (Can(id, AllowOtherPlayers) && other != null && !Game.IsLocal(other))
                        { ok = Actions.ToExtraction(other, PointByNumber(point)); what = "sent " + Game.NameOf(other) + " to an extraction point"; }
                        break;
                    case OpenExtraction: // 7
                        if (Can(id, AllowExtraction))
                        { string why; ok = Round.Open(PointByNumber(point), out why); what = ok ? "opened an extraction point" : "could not open it: " + why; }
                        break;
                    case FinishExtraction: // 8
                        if (Can(id, AllowExtraction) && Plugin.Instance != null)
                        { Plugin.Instance.StartCoroutine(Round.Complete(PointByNumber(point), m => { LastLine = who + ": " + m; LastAt = Time.unscaledTime; })); ok = true; what = "started finishing an extraction point (no money)"; }
                        break;
                }
                // Every handled request overwrites the previous outcome line and time.
                LastLine = ok ? who + " (allowed) " + what : who + " asked for something that was not possible";
                LastAt = Time.unscaledTime;
                Plugin.Log.LogInfo("[PERM] " + LastLine);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PERM] " + who + ": " + e.Message); }
        }
    }
}
