/*
 * Shares a room-wide list of players who should wear pink or blue wings, and puts a recoloured
 * copy of the game's own wing model on each of them. The list and the wing placement travel
 * through Photon room properties, and each client's own wings and gifts travel through its player
 * properties. Tick runs on an unscaled-time throttle and is the main path: the host merges guest
 * wishes into _guestWant and switches the game's wings on for each chosen player. It also resends
 * the colour RPC and publishes the list. Then every client publishes its own choices and calls
 * Paint, which builds or destroys WingFlap copies kept in _clones and fills _chosen for the
 * Harmony sound prefix. Bind must run first because it creates the config entries the other
 * methods read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    /// Wings for a player who does not have them. The host picks a player for pink or blue
    /// wings, and Lobby Warden puts a coloured copy of the game's own wings object on him.
    /// The host also sends the game's own "wings on" message, so that players without
    /// Lobby Warden see wings as well.
    internal static class Wings
    {
        /// The place of the wings is the host's to choose. They send it together with the
        /// colours, and it goes to his config, so he can keep it by default.
        internal static BepInEx.Configuration.ConfigEntry<float> PosHeight;   // over the back
        /// <summary>
        /// All three entries are joined by PosSig, published by the host under PosKey, and clamped
        /// by ReadPlace to the same ranges Bind declares.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> PosBack;     // behind the body (negative = further back)
        internal static BepInEx.Configuration.ConfigEntry<float> PosSize;     // size

        /// <summary>
        /// Read only by RealWings on the host; while it is false, Set never grants the game's own
        /// upgrade.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> RealForAll;

        /// <summary>
        /// Builds the placement text height|behind|size with two decimals in invariant culture, so
        /// a comma-decimal host still yields text a guest can parse; the defaults give
        /// "0.25|-0.20|1.00". ReadPlace splits it on '|'.
        /// </summary>
        static string PosSig()
        {
            var u = CultureInfo.InvariantCulture;
            return PosHeight.Value.ToString("0.00", u) + "|" + PosBack.Value.ToString("0.00", u)
                 + "|" + PosSize.Value.ToString("0.00", u);
        }

        /// <summary>
        /// lw_wingpos and lw_wing are room properties that only the host writes; lw.wing and
        /// lw.wingfor are player properties that each client writes for itself.
        /// </summary>
        const string PosKey = "lw_wingpos";
        const string Key = "lw_wing";
        const string OwnKey = "lw.wing";
        const string ForKey = "lw.wingfor";
        /// <summary>
        /// _posPub holds the room name plus the last published placement, so moving to a new room
        /// publishes again; _posSeen starts as "?", which PosSig never produces, so the first
        /// ReadPlace always parses.
        /// </summary>
        static string _posPub = "";
        static string _posSeen = "?";
        /// <summary>
        /// Working placement used by EnsureWings; it starts at the config defaults and changes only
        /// when a signature parses into exactly three numbers.
        /// </summary>
        static float _ph = 0.25f, _pb = -0.2f, _ps = 1f;
        static string _posLogged = "";

        /// <summary>
        /// Time of the next Tick pass; Set, SetMode, Pick, SetOwn and LetGameFly zero it so the
        /// next Tick runs at once.
        /// </summary>
        private static float _next;
        private static MethodInfo _override;
        /// <summary>
        /// Persists For across sessions in the same text form ListSig produces.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<string> _saved;
        /// <summary>
        /// Last host list text a guest's Poll acted on; DetectNewBodies clears it so the list is
        /// read again.
        /// </summary>
        private static string _seenSig = "";
        /// <summary>
        /// Holds room name plus the published value; "?" can never match such a signature, so
        /// setting it forces PublishOwn to write again.
        /// </summary>
        private static string _ownPub = "?";
        /// <summary>
        /// A guest's gifts to other players: SteamId to true for pink, false for blue, published
        /// under ForKey by PublishPicks.
        /// </summary>
        internal static readonly Dictionary<string, bool> Picks = new Dictionary<string, bool>();
        private static string _picksPub = "?";
        /// <summary>
        /// Rebuilt by the host on every Tick from the wishes guests publish; HostHas consults it
        /// only after For.
        /// </summary>
        private static readonly Dictionary<string, bool> _guestWant = new Dictionary<string, bool>();
        /// <summary>
        /// Only keeps the PublishPicks log line from repeating while the picks stay the same.
        /// </summary>
        private static string _lastList = "?";

        /// The place of the wings lives on the host's PC and travels with the colours.
        /// On a guest it comes from the room; without it, his own config is used.
        static void ReadPlace()
        {
            try
            {
                string sig = null;
                // A guest takes the host's placement from the room; the host, or a guest whose
                // room has no such value, uses its own config.
                if (!Game.IsHost() && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.CustomProperties != null
                    && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PosKey, out object v))
                    sig = v as string;
                if (string.IsNullOrEmpty(sig)) sig = PosSig();
                // An unchanged signature returns here, so calling this on every Paint costs
                // little.
                if (sig == _posSeen) return;
                _posSeen = sig;
                var u = CultureInfo.InvariantCulture;
                string[] p = sig.Split('|');
                // Only an exact three-part parse changes the place; a malformed signature is still
                // stored in _posSeen, so the previous values stay until the text changes.
                if (p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, u, out float h)
                    && float.TryParse(p[1], NumberStyles.Float, u, out float b)
                    && float.TryParse(p[2], NumberStyles.Float, u, out float s))
                {
                    // Clamped because a room value never passes the config's range check; for
                    // example a height of 3 becomes 1 and a size of 0.1 becomes 0.4.
                    _ph = Mathf.Clamp(h, -0.5f, 1f);
                    _pb = Mathf.Clamp(b, -0.6f, 0.3f);
                    _ps = Mathf.Clamp(s, 0.4f, 2f);
                }
                // Logs once per distinct signature.
                if (_posLogged != sig)
                {
                    _posLogged = sig;
                    Plugin.Log.LogInfo("[WINGS] place of the wings: height " + _ph.ToString("0.00")
                        + ", behind the body " + _pb.ToString("0.00") + ", size " + _ps.ToString("0.00")
                        + (Game.IsHost() ? "" : " (from the host when he sends it)"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates every config entry of this class and loads the remembered list into For; PosSig,
        /// Save and RealWings read entries that only exist after this runs.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            try
            {
                PosHeight = c.Bind("Wings", "Height", 0.25f,
                    new BepInEx.Configuration.ConfigDescription(
                        "How high the wings sit on the body (0.25 = on the neck, 0 = on the back).",
                        new BepInEx.Configuration.AcceptableValueRange<float>(-0.5f, 1f)));
                PosBack = c.Bind("Wings", "BehindBody", -0.2f,
                    new BepInEx.Configuration.ConfigDescription(
                        "How far behind the body the wings sit (negative = further back).",
                        new BepInEx.Configuration.AcceptableValueRange<float>(-0.6f, 0.3f)));
                PosSize = c.Bind("Wings", "Size", 1f,
                    new BepInEx.Configuration.ConfigDescription(
                        "Size of the wings (1 = the game's own size).",
                        new BepInEx.Configuration.AcceptableValueRange<float>(0.4f, 2f)));
                RealForAll = c.Bind("Wings", "AlsoForPlayersWithoutTheMod", false,
                    "Host: on top of the painted wings, give that player the game's own Tumble Wings "
                    + "upgrade, so players WITHOUT Lobby Warden see the wings too. The price is the "
                    + "game's own flapping sound: a player without the mod then hears his own wings, "
                    + "and nothing on your side can switch that off for him. "
                    + "Off = only the painted wings: completely silent, but only players with "
                    + "Lobby Warden see them.");
                _saved = c.Bind("Wings", "Remembered", "",
                    "Who has wings and in which colour (steam id:p = pink, steam id:b = blue). "
                    + "Written by Lobby Warden itself, so the colours survive the shop, a new level "
                    + "and a restart.");
                // Each entry is id:p or id:b, split at the last colon; entries with no colon, a
                // leading colon or nothing after it are skipped. For example "123:p;456:b" gives
                // 123 pink and 456 blue, and any letter other than p counts as blue.
                foreach (string part in (_saved.Value ?? "").Split(';'))
                {
                    int colon = part.LastIndexOf(':');
                    if (colon > 0 && part.Length > colon + 1)
                        For[part.Substring(0, colon)] = part.Substring(colon + 1) == "p";
                }
                // Starting _savedSig at the loaded text keeps Save from writing back an unchanged
                // list.
                _savedSig = ListSig();
            }
            catch { }
        }

        /// <summary>
        /// Sorted by id so the same set always gives the same text, which the equality checks in
        /// Save and Tick rely on; {456 blue, 123 pink} gives "123:p;456:b".
        /// </summary>
        static string ListSig()
        {
            return string.Join(";", For.OrderBy(x => x.Key).Select(x => x.Key + (x.Value ? ":p" : ":b")).ToArray());
        }

        static void Save()
        {
            try
            {
                if (_saved == null) return;
                string sig = ListSig();
                // Writes the config only when the list text differs from the last text written.
                if (sig == _savedSig) return;
                _savedSig = sig;
                _saved.Value = sig;
            }
            catch { }
        }

        /// Read the wings the host has set in the room properties.
        internal static void Poll()
        {
            try
            {
                // The host owns the list, so only a guest in a room reads it here.
                if (!PhotonNetwork.InRoom || Game.IsHost()) return;
                Room r = PhotonNetwork.CurrentRoom;
                string sig = r != null && r.CustomProperties != null
                    && r.CustomProperties.TryGetValue(Key, out object v) ? v as string : "";
                // A value that is not a string becomes empty and is treated like no list.
                if (sig == null) sig = "";
                // Paint runs from here only when the host's list text has changed since the last
                // Poll.
                if (sig == _seenSig) return;
                _seenSig = sig;
                Paint();
            }
            catch { }
        }

        /// <summary>
        /// Looks only at For, not at guest wishes or the room's list.
        /// </summary>
        internal static bool Has(PlayerAvatar p)
        {
            string s = Extras.SteamId(p);
            return !string.IsNullOrEmpty(s) && For.ContainsKey(s);
        }

        internal static bool IsPink(PlayerAvatar p)
        {
            string s = Extras.SteamId(p);
            return !string.IsNullOrEmpty(s) && For.TryGetValue(s, out bool pink) && pink;
        }

        /// <summary>
        /// IsPink and IsBlue both read For; a player absent from For is neither.
        /// </summary>
        internal static bool IsBlue(PlayerAvatar p)
        {
            string s = Extras.SteamId(p);
            return !string.IsNullOrEmpty(s) && For.TryGetValue(s, out bool pink) && !pink;
        }

        internal static void Set(PlayerAvatar p, bool pink)
        {
            string s = Extras.SteamId(p);
            if (string.IsNullOrEmpty(s)) return;
            // Toggle: choosing the colour a player already has removes his wings, while choosing
            // the other colour or a new player stores it. A pink player set pink again loses his
            // wings; set blue he turns blue.
            if (For.TryGetValue(s, out bool cur) && cur == pink) For.Remove(s);
            else For[s] = pink;
            // Zeroing both timers makes the next Tick run and resend colours without waiting.
            _next = 0f;
            _resendNext = 0f;
            Save();
            // Only a player who still has wings after the toggle is offered the game's own
            // upgrade.
            if (For.ContainsKey(s)) RealWings(p);
        }

        /// Off by default: giving somebody the game's own item costs the flapping sound.
        static void RealWings(PlayerAvatar p)
        {
            try
            {
                // Upgrades are granted only from the host.
                if (!Game.IsHost() || p == null) return;
                if (RealForAll == null || !RealForAll.Value) return;     // only the painted wings, COMPLETELY
                // A player who already owns at least one level of the upgrade is skipped.
                if (Extras.UpgradeLevel(p, "TumbleWings") > 0) return;   // he has them himself
                if (Extras.Upgrade(p, "TumbleWings", 1, false))
                    Plugin.Log.LogInfo("[WINGS] " + Game.NameOf(p) + " got the game's own wings (Tumble Wings), so every player sees them, with or without the mod");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[WINGS] real wings: " + e.Message); }
        }

        /// This player's wings: 1 = blue (the game's own colour), 2 = pink, 0 = none.
        internal static int ModeOf(PlayerAvatar p)
        {
            try
            {
                string s = Extras.SteamId(p);
                if (string.IsNullOrEmpty(s)) return 0;
                // The host answers from For; a guest parses the list the host published in the
                // room instead.
                if (Game.IsHost()) return For.TryGetValue(s, out bool ph) ? (ph ? 2 : 1) : 0;
                Room r = PhotonNetwork.CurrentRoom;
                string sig = r != null && r.CustomProperties != null
                    && r.CustomProperties.TryGetValue(Key, out object v) ? v as string : null;
                if (string.IsNullOrEmpty(sig)) return 0;
                // Entries are matched by exact id and the first match decides; anything after the
                // colon other than p counts as blue.
                foreach (string part in sig.Split(';'))
                {
                    int colon = part.LastIndexOf(':');
                    if (colon <= 0 || part.Substring(0, colon) != s) continue;
                    return part.Substring(colon + 1) == "p" ? 2 : 1;
                }
            }
            catch { }
            // A missing id, no list, no matching entry or any exception all give 0.
            return 0;
        }

        /// <summary>
        /// Unlike Set this is no toggle: 1 stores blue, 2 stores pink, and any other value removes.
        /// It never grants the game's own upgrade.
        /// </summary>
        internal static void SetMode(PlayerAvatar p, int mode)
        {
            string s = Extras.SteamId(p);
            if (string.IsNullOrEmpty(s)) return;
            if (mode == 1) For[s] = false;
            else if (mode == 2) For[s] = true;
            else For.Remove(s);
            _next = 0f;
            _resendNext = 0f;
            Save();
        }

        /// <summary>
        /// The host's list: SteamId to true for pink, false for blue; saved by Save and published
        /// by Tick under Key.
        /// </summary>
        internal static readonly Dictionary<string, bool> For = new Dictionary<string, bool>();

        internal static void Apply(Harmony h)
        {
            try
            {
                // The wing logic type is looked up by name in the game's assembly; if it or
                // LoopSound is missing, nothing is patched and the sound keeps playing.
                Type logic = typeof(PlayerAvatar).Assembly.GetType("ItemUpgradePlayerTumbleWingsLogic");
                MethodInfo loop = logic == null ? null : AccessTools.Method(logic, "LoopSound");
                if (loop == null) { Plugin.Log.LogWarning("[WINGS] the wing sound was not found, it stays on"); return; }
                // LoopPre may skip LoopSound; HideOwnPost runs after every Update of each wing
                // logic.
                h.Patch(loop, prefix: new HarmonyMethod(typeof(Wings), nameof(LoopPre)));
                MethodInfo upd = AccessTools.Method(logic, "Update");
                if (upd != null)
                    h.Patch(upd, postfix: new HarmonyMethod(typeof(Wings), nameof(HideOwnPost)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[WINGS] could not switch the wing sound off: " + e.Message); }
        }

        internal static bool Tumbling(PlayerAvatar a)
        {
            try
            {
                // Reads the private tumble component and its isTumbling flag; a null avatar, a
                // missing component or any exception counts as standing.
                PlayerTumble t = a == null ? null : Game.Get<PlayerTumble>(a, "tumble", null);
                return t != null && Game.Get<bool>(t, "isTumbling", false);
            }
            catch { return false; }
        }

        /// <summary>
        /// Pink base, fresnel and light colours; BuildProto also uses PinkLight to avoid recording
        /// a light already turned pink as the game's colour.
        /// </summary>
        private static readonly Color PinkCol = new Color(0.5f, 0.1f, 0.4f, 1f);
        private static readonly Color PinkFres = new Color(1f, 0.1f, 0.4f, 1f);
        private static readonly Color PinkLight = new Color(1f, 0.3f, 0.8f, 1f);
        /// <summary>
        /// Stays clear until BuildProto reads the model's light; EnsureWings restores a light
        /// colour only after one was read.
        /// </summary>
        private static Color _origLight = Color.clear;

        /// <summary>
        /// Keys of one-time log lines used by Once, Probe and LetGameFly; removing a key lets that
        /// line log again.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();
        private static string _savedSig = "";
        /// <summary>
        /// Sorted instance ids of the bodies last seen, as text; DetectNewBodies compares against
        /// it.
        /// </summary>
        private static string _avatarSig = "";
        /// <summary>
        /// The list text last written to the room; clearing it forces Tick to publish again.
        /// </summary>
        private static string _published = "";
        /// <summary>
        /// Every id Paint decided should wear painted wings; LoopPre silences the wing loop for
        /// exactly these ids.
        /// </summary>
        private static HashSet<string> _chosen = new HashSet<string>();

        /// Host: while a wings player tumbles, the game's own wings are left to the game;
        /// when he gets up, the painted wings are put on again.
        static void LetGameFly(PlayerAvatar av)
        {
            // Quick exit while nobody is listed at all.
            if (For.Count == 0 && _guestWant.Count == 0) return;
            // Only the master client or a single player acts on tumbling.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!HostHas(av, out bool pink)) return;
            // Tumble state is tracked per avatar instance id so that only a change, standing to
            // down or down to standing, does anything.
            int k = av.GetInstanceID();
            bool down = Tumbling(av);
            // An avatar not seen before counts as standing, so a first call while he stands does
            // nothing.
            _wasTumbling.TryGetValue(k, out bool prev);
            if (prev == down) return;
            _wasTumbling[k] = down;
            // Standing up zeroes _next so the next Tick calls OverrideTumbleWings again at once;
            // Tick skips him while he is down.
            if (!down) { _next = 0f; return; }          // get up: put the painted wings on again
            Game.Set(av, "upgradeTumbleWingsVisualsTimer", 0f);
            Game.Set(av, "upgradeTumbleWingsPinkTimer", 0f);
            if (_logged.Add("fly_" + k)) Plugin.Log.LogInfo("[WINGS] " + Game.NameOf(av)
                + " tumbles: the game's own wings are left to the game while he is down (the Tumble Wings upgrade flies as usual)");
        }
        private static readonly Dictionary<int, bool> _wasTumbling = new Dictionary<int, bool>();

        /// The painted copy is hidden while the game's own wings are up on that player, and
        /// shown while they are down, so the two never show at the same time.
        private static readonly Dictionary<int, Renderer[]> _ownParts = new Dictionary<int, Renderer[]>();
        /// <summary>
        /// Harmony postfix on the wing logic's Update. It runs LetGameFly for that avatar, then,
        /// for an avatar with a painted copy, decides whether the copy or the game's wings show.
        /// </summary>
        internal static void HideOwnPost(object __instance)
        {
            try
            {
                // Nothing to do without any copy and with nobody listed.
                if (_clones.Count == 0 && For.Count == 0 && _guestWant.Count == 0) return;
                PlayerAvatar a = Game.Get<PlayerAvatar>(__instance, "playerAvatar", null);
                if (a == null) return;
                LetGameFly(a);                                  // the game's own wings get off the way when he tumbles
                if (_clones.Count == 0) return;
                if (!_clones.TryGetValue(a.GetInstanceID(), out WingFlap c) || c == null) return;
                Component logic = __instance as Component;      // the game's own wings object
                Transform w = Game.Get<Transform>(__instance, "transformWings", null);
                if (logic == null || w == null) return;
                // Renderers are cached per wing logic instance and refetched when the cache is
                // empty or its first entry was destroyed; RestoreOwn drops the entry.
                int k = logic.GetInstanceID();
                if (!_ownParts.TryGetValue(k, out Renderer[] mine) || mine == null || mine.Length == 0 || mine[0] == null)
                {
                    mine = w.GetComponentsInChildren<Renderer>(true);
                    _ownParts[k] = mine;
                }
                // The game's wings count as up when active and scaled past half; a scale x of 0.3
                // while they grow counts as down, so the copy stays visible meanwhile.
                bool mineUp = w.gameObject.activeInHierarchy && w.localScale.x > 0.5f;
                for (int j = 0; j < mine.Length; j++)
                    if (mine[j] != null && !mine[j].enabled) mine[j].enabled = true;    // the game's own renderers stay on
                // SetActive is called only when the copy's state must change.
                if (c.gameObject.activeSelf == mineUp) c.gameObject.SetActive(!mineUp); // my wings OR the painted ones, never both
            }
            catch { }
        }

        /// <summary>
        /// Harmony prefix on LoopSound: for a player in _chosen it stops the loop, mutes and stops
        /// the source, and returns false so the game's method is skipped; for anyone else it
        /// unmutes the source and lets the method run.
        /// </summary>
        internal static bool LoopPre(object __instance)
        {
            try
            {
                PlayerAvatar a = Game.Get<PlayerAvatar>(__instance, "playerAvatar", null);
                AudioSource src = Game.Get<AudioSource>(__instance, "localAudioSource", null);
                if (a != null && _chosen.Count > 0 && _chosen.Contains(Extras.SteamId(a) ?? ""))
                {
                    object loop = Game.Get<object>(__instance, "soundWingsLoop", null);
                    if (loop != null)
                    {
                        // The Stop method is looked up once by reflection on the sound object's
                        // type and cached in _soundStop.
                        if (_soundStop == null)
                            _soundStop = loop.GetType().GetMethod("Stop", Type.EmptyTypes);
                        if (_soundStop != null) _soundStop.Invoke(loop, null);
                    }
                    if (src != null)
                    {
                        if (!src.mute) src.mute = true;
                        if (src.isPlaying) src.Stop();
                    }
                    return false;                       // no wing sound for a player with painted wings
                }
                // A source muted while its player had wings gets its sound back once he leaves
                // _chosen.
                if (src != null && src.mute) src.mute = false;
                return true;
            }
            catch { return true; }
        }
        private static MethodInfo _soundStop;
        /// <summary>
        /// Stores a guest's own wings choice clamped to 0..2, so 5 becomes 2, and forces PublishOwn
        /// and the next Tick to run at once.
        /// </summary>
        internal static void SetOwn(int mode)
        {
            if (Cfg.OwnWings != null) Cfg.OwnWings.Value = Mathf.Clamp(mode, 0, 2);
            _ownPub = "?";
            _next = 0f;
        }

        /// A guest's own wings travel in his player properties, for players with Lobby Warden.
        private static void PublishOwn()
        {
            try
            {
                // Leaving the room resets _ownPub so the choice is written again after the next
                // join.
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) { _ownPub = "?"; return; }
                // The host's own mode is always taken as 0, so it publishes no own wings.
                int mode = Cfg.OwnWings == null || Game.IsHost() ? 0 : Cfg.OwnWings.Value;
                string col = mode == 2 ? "p" : mode == 1 ? "b" : "";
                // The room name is part of the signature, so a new room publishes again even with
                // the same colour.
                string sig = PhotonNetwork.CurrentRoom.Name + "|" + col;
                if (sig == _ownPub) return;
                System.Collections.IDictionary props = Mods.NewProps();
                if (props == null) return;
                // Off is written as null rather than as an empty string.
                props[OwnKey] = col.Length > 0 ? col : null;
                // _ownPub moves only when the write reports success, so a failed write is tried
                // again next Tick.
                if (Mods.SetLocalProps(props))
                {
                    _ownPub = sig;
                    Plugin.Log.LogInfo("[WINGS] my own wings: " + (col == "p" ? "pink" : col == "b" ? "blue" : "off")
                        + " (shown to players with Lobby Warden)");
                }
            }
            catch (Exception e) { Once("own", "[WINGS] own wings: " + e.Message); }
        }

        // --- wings a guest gives to other players ---------------------------------------------
        internal static void Pick(PlayerAvatar p, bool pink)
        {
            // Same toggle as Set but on the guest's Picks; "?" in _picksPub makes PublishPicks
            // write again.
            string s = Extras.SteamId(p);
            if (string.IsNullOrEmpty(s)) return;
            if (Picks.TryGetValue(s, out bool cur) && cur == pink) Picks.Remove(s);
            else Picks[s] = pink;
            _picksPub = "?";
            _next = 0f;
            Plugin.Log.LogInfo("[WINGS] wings for " + Game.NameOf(p) + ": " + (Picks.ContainsKey(s) ? (pink ? "pink" : "blue") : "off") + " (as a guest)");
        }
        internal static int PickOf(PlayerAvatar p)
        {
            string s = Extras.SteamId(p);
            // 1 for blue, 2 for pink, 0 for none, as in ModeOf.
            return !string.IsNullOrEmpty(s) && Picks.TryGetValue(s, out bool pink) ? (pink ? 2 : 1) : 0;
        }

        /// A guest's picks travel in his own player properties.
        private static void PublishPicks()
        {
            try
            {
                // A host, or a client outside a room, resets _picksPub so the picks are written
                // after the next join.
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || Game.IsHost()) { _picksPub = "?"; return; }
                // Same sorted id:p;id:b form as ListSig.
                string list = string.Join(";", Picks.OrderBy(x => x.Key).Select(x => x.Key + (x.Value ? ":p" : ":b")).ToArray());
                if (list != _lastList)
                {
                    _lastList = list;
                    Plugin.Log.LogInfo("[WINGS] told the other players what I gave away: " + (list.Length > 0 ? list : "nothing"));
                }
                string sig = PhotonNetwork.CurrentRoom.Name + "|" + list;
                if (sig == _picksPub) return;
                System.Collections.IDictionary props = Mods.NewProps();
                if (props == null) return;
                props[ForKey] = list.Length > 0 ? list : null;
                // _picksPub moves only on a successful write, so a failed one is retried.
                if (Mods.SetLocalProps(props)) _picksPub = sig;
            }
            catch { }
        }

        /// <summary>
        /// Painted copies keyed by avatar instance id; Paint adds and removes them and HideOwnPost
        /// shows or hides them.
        /// </summary>
        private static readonly Dictionary<int, WingFlap> _clones = new Dictionary<int, WingFlap>();
        /// The wishes the players send themselves: their own wings, and the wings they gave
        /// to others, from each player's own properties.
        static void AddGuestWishes(Dictionary<string, bool> ids)
        {
            // Entries already in ids always win: the caller's list first, then, player by player,
            // each one's own wings and then the wings he gave away.
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null) continue;
                try
                {
                    string sid = Extras.SteamId(p) ?? "";
                    bool iAmLocal = Game.IsLocal(p);
                    // the person himself: mine from the config, otherwise what he sends in his own properties
                    string own = null;
                    if (iAmLocal)
                    {
                        // The local client takes its own wish from config, except the host, whose
                        // own wings are not used.
                        if (!Game.IsHost() && Cfg.OwnWings != null && Cfg.OwnWings.Value > 0)
                            own = Cfg.OwnWings.Value == 2 ? "p" : "b";
                    }
                    else own = OwnOf(p);
                    // Own wings count only with a known id and a value of exactly p or b.
                    if (sid.Length > 0 && !ids.ContainsKey(sid) && (own == "p" || own == "b")) ids[sid] = own == "p";
                    // the wings this player gave to others
                    string sig = null;
                    if (iAmLocal)
                    {
                        // my own picks
                        if (!Game.IsHost())
                            foreach (var w in Picks) if (!ids.ContainsKey(w.Key)) ids[w.Key] = w.Value;
                    }
                    else
                    {
                        // The owner comes from the avatar's photonView field or component, taking
                        // Owner and falling back to Controller.
                        PhotonView pv = Game.Get<PhotonView>(p, "photonView", null) ?? p.GetComponent<PhotonView>();
                        Player owner = pv == null ? null : (pv.Owner ?? pv.Controller);
                        System.Collections.IDictionary props = owner == null ? null : Mods.PropsOf(owner);
                        sig = props != null && props.Contains(ForKey) ? props[ForKey] as string : null;
                    }
                    if (!string.IsNullOrEmpty(sig))
                        foreach (string part in sig.Split(';'))
                        {
                            int colon = part.LastIndexOf(':');
                            // Same parse as the host list: split at the last colon, and anything
                            // but p is blue.
                            if (colon > 0 && !ids.ContainsKey(part.Substring(0, colon))) ids[part.Substring(0, colon)] = part.Substring(colon + 1) == "p";
                        }
                }
                catch { }
            }
        }

        private static bool HostHas(PlayerAvatar p, out bool pink)
        {
            pink = false;
            string sid = Extras.SteamId(p);
            if (string.IsNullOrEmpty(sid)) return false;
            // For is checked first and short-circuits, so the host's colour wins; pink comes from
            // whichever dictionary holds the id.
            return For.TryGetValue(sid, out pink) || _guestWant.TryGetValue(sid, out pink);
        }

        private static string OwnOf(PlayerAvatar a)
        {
            try
            {
                // Reads another player's lw.wing value through the owner of the avatar's
                // PhotonView; any failure gives null.
                PhotonView pv = a.GetComponent<PhotonView>();
                System.Collections.IDictionary props = pv == null ? null : Mods.PropsOf(pv.Owner);
                return props != null && props.Contains(OwnKey) ? props[OwnKey] as string : null;
            }
            catch { return null; }
        }

        // --- main -------------------------------------------------------------------------
        internal static void Tick()
        {
            // Throttled on unscaled time, so the pace holds while the game is paused or slowed.
            if (Time.unscaledTime < _next) return;
            // At 12.0 s with _burstUntil at 15 the next pass is at 12.2; after 15 passes come
            // every 0.5 s.
            _next = Time.unscaledTime + (Time.unscaledTime < _burstUntil ? 0.2f : 0.5f);   // twice a second normally, five times just after somebody joins
            try
            {
                // Outside a room with an empty list there is nothing to publish or paint.
                if (!PhotonNetwork.InRoom && For.Count == 0) return;
                PublishPicks();
                bool host = Game.IsHost();
                DetectNewBodies(host);
                if (host)
                {
                    if (_override == null)
                        _override = AccessTools.Method(typeof(PlayerAvatar), "OverrideTumbleWings");
                    // Guest wishes are rebuilt from scratch each pass, so a wish a guest withdraws
                    // drops out at the next Tick.
                    _guestWant.Clear();
                    AddGuestWishes(_guestWant);
                    foreach (PlayerAvatar p in Game.Players())
                    {
                        // Dead and tumbling players are skipped; LetGameFly zeroes _next when a
                        // listed player gets up.
                        if (p == null || !HostHas(p, out bool pink) || Game.IsDead(p)) continue;
                        if (Tumbling(p)) continue;      // up again: the painted wings come back then
                        // OverrideTumbleWings is called with the colour flag and 1.5 on every
                        // pass; a failure is logged once.
                        try { if (_override != null) _override.Invoke(p, new object[] { pink, 1.5f }); }
                        catch (Exception e) { Once("override", "[WINGS] could not switch the wings on: " + e.Message); }
                        Probe(p);
                    }
                    ResendColours();
                    MuteForVanilla();
                    // The room list holds only For; guest wishes reach other clients through
                    // player properties.
                    string sig = ListSig();
                    // Written only when the text changes or DetectNewBodies has cleared
                    // _published.
                    if (sig != _published && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                    {
                        _published = sig;
                        Room r = PhotonNetwork.CurrentRoom;
                        var h = new Hashtable();
                        h.Add(Key, sig);
                        r.SetCustomProperties(h);
                    }
                    string pos = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                        ? PhotonNetwork.CurrentRoom.Name + "#" + PosSig() : "";
                    // The placement is published only while For has entries, and again after a
                    // room change because the room name is part of _posPub.
                    if (pos.Length > 0 && pos != _posPub && For.Count > 0)
                    {
                        _posPub = pos;
                        Room r = PhotonNetwork.CurrentRoom;
                        var h = new Hashtable();
                        h.Add(PosKey, PosSig());
                        r.SetCustomProperties(h);
                    }
                }
                // Every client, host included, then publishes its own choice, sends its own wings
                // RPC and paints.
                PublishOwn();
                ShowOwnToEverybody();
                Paint();
            }
            catch (Exception e) { Once("tick", "[WINGS] " + e.Message); }
        }

        /// A body appears when a run is generated or a level is loaded. Then everything is
        /// sent again, faster for a few seconds.
        private static void DetectNewBodies(bool host)
        {
            // Sorted instance ids joined as text; any spawn or despawn changes it.
            int[] ids = Game.Players().Where(a => a != null).Select(a => a.GetInstanceID()).OrderBy(x => x).ToArray();
            string sig = string.Join(",", ids.Select(x => x.ToString()).ToArray());
            if (sig == _avatarSig) return;
            bool first = _avatarSig.Length == 0;
            _avatarSig = sig;
            // An empty scene updates the signature but starts no burst.
            if (ids.Length == 0) return;            // nothing spawned yet
            // A new set of bodies starts a 10 s burst: Tick every 0.2 s, ResendColours every 1 s,
            // MuteForVanilla every 1.5 s.
            _burstUntil = Time.unscaledTime + BurstTime;
            _resendNext = 0f;
            _published = "";                        // publish the list again
            // Clearing _seenSig makes a guest's Poll act on the list at once, even if its text is
            // unchanged.
            _seenSig = "";                          // and read it back at once
            if (!first || ids.Length > 0)
            {
                List<string> w = new List<string>();
                foreach (var kv in For) w.Add(kv.Key + (kv.Value ? ":pink" : ":blue"));
                Plugin.Log.LogInfo("[WINGS] new bodies in the scene (" + ids.Length + " players): "
                    + (host ? "wings list " + (w.Count == 0 ? "empty" : string.Join(", ", w.ToArray()))
                            : "the host's list follows from the room")
                    + " - putting the wings and their colours on again");
            }
        }

        /// <summary>
        /// Next time ShowOwnToEverybody may send; it is spaced 3 s apart.
        /// </summary>
        private static float _ownNext;

        /// <summary>
        /// Next time MuteForVanilla may run: 1.5 s apart during a burst, otherwise 5 s.
        /// </summary>
        static float _muteNext;

        /// Host: for players without Lobby Warden, the Tumble Wings upgrade of every wings
        /// player is set to off on their PC, so they do not hear its flapping.
        static void MuteForVanilla()
        {
            // Throttled like ResendColours, but the timer only advances once a room and the
            // PunManager exist.
            if (Time.unscaledTime < _muteNext) return;
            if (!PhotonNetwork.InRoom || PunManager.instance == null) return;
            _muteNext = Time.unscaledTime + (Time.unscaledTime < _burstUntil ? 1.5f : 5f);
            try
            {
                List<Player> bare = null;
                foreach (PlayerAvatar a in Game.Players())
                {
                    // Collects the remote owners whose properties lack the lw.v mark; each owner
                    // is listed once.
                    if (a == null || Game.IsLocal(a)) continue;
                    PhotonView pv = a.GetComponent<PhotonView>();
                    Player owner = pv != null ? pv.Owner : null;
                    if (owner == null || owner.IsLocal) continue;
                    // Lobby Warden always sends its own mark in the player properties:
                    // only somebody WITHOUT the mod is switched off here
                    System.Collections.IDictionary props = Mods.PropsOf(owner);
                    if (props != null && props.Contains("lw.v")) continue;
                    if (bare == null) bare = new List<Player>();
                    if (!bare.Contains(owner)) bare.Add(owner);
                }
                if (bare == null) return;
                // The RPCs go through the PunManager's PhotonView.
                PhotonView host = PunManager.instance.GetComponent<PhotonView>();
                if (host == null) return;
                foreach (PlayerAvatar p in Game.Players())
                {
                    // Only listed players who own the game's upgrade are handled.
                    if (p == null || !HostHas(p, out bool wantWings)) continue;
                    if (Extras.UpgradeLevel(p, "TumbleWings") <= 0) continue;        // his own wings are off already
                    string id = Extras.SteamId(p);
                    if (string.IsNullOrEmpty(id)) continue;
                    foreach (Player t in bare)
                        host.RPC("TesterUpgradeCommandRPC", t, id, "TumbleWings", -999);
                    Once("mute_" + id, "[WINGS] " + Game.NameOf(p) + " has the real Tumble Wings upgrade: "
                        + "its flapping sound is switched off for the " + bare.Count + " player(s) without the mod "
                        + "(his own upgrade stays, only on their PC the sound number is 0)");
                }
            }
            catch (Exception e) { Once("mute", "[WINGS] could not switch the sound off for players without the mod: " + e.Message); }
        }

        /// A guest's own wings: every 3 seconds the game's own "wings on" message goes to every
        /// player, in his chosen colour, while the game has them switched on.
        private static void ShowOwnToEverybody()
        {
            try
            {
                // Own wings here are a guest's choice only, and mode 0 means off.
                if (Game.IsHost() || !PhotonNetwork.InRoom) return;
                if (Cfg.OwnWings == null || Cfg.OwnWings.Value <= 0) return;    // 0 = off
                if (Time.unscaledTime < _ownNext) return;
                _ownNext = Time.unscaledTime + 3f;
                PlayerAvatar a = Game.Me();
                // Nothing is sent while the player is dead or tumbling.
                if (a == null || Game.IsDead(a) || Tumbling(a)) return;    // they come back up with him
                // The RPC goes out only while the game's own visuals flag is already on for this
                // avatar; otherwise the reason is logged once.
                bool onNow = Game.Get<bool>(a, "upgradeTumbleWingsVisualsActive", false);
                PhotonView pv = Game.Get<PhotonView>(a, "photonView", null);
                string why = a == null ? "no player" : !onNow ? "the game has not switched its own wings on (do you have the Tumble Wings upgrade?)"
                    : pv == null ? "no photonView" : !pv.IsMine ? "the view is not mine" : "";
                if (why.Length > 0) { Once("ownwhy", "[WINGS] my own wings are not sent to everybody: " + why); return; }
                // The second argument is true for pink, mode 2.
                pv.RPC("UpgradeTumbleWingsVisualsActiveRPC", RpcTarget.All, true, Cfg.OwnWings.Value == 2);
                Once("ownok", "[WINGS] my own wings are sent to EVERY player (the game's own message), colour "
                    + (Cfg.OwnWings.Value == 2 ? "pink" : "blue"));
            }
            catch (Exception e) { Once("ownrpc", "[WINGS] own wings for everybody: " + e.Message); }
        }

        private static float _resendNext;
        private static float _burstUntil;        // the first seconds after anybody joins are run faster
        /// <summary>
        /// Burst length in seconds after a new set of bodies appears.
        /// </summary>
        const float BurstTime = 10f;

        /// Every few seconds (every second just after somebody joins) the colour of every
        /// wings player whose game wings are on is sent again to everybody, so a player who
        /// missed it at first gets it too.
        private static void ResendColours()
        {
            if (Time.unscaledTime < _resendNext) return;
            if (!PhotonNetwork.InRoom) return;
            // Every 1 s during a burst, otherwise every 6 s.
            _resendNext = Time.unscaledTime + (Time.unscaledTime < _burstUntil ? 1f : 6f);
            foreach (PlayerAvatar a in Game.Players())
            {
                if (a == null || !HostHas(a, out bool pink) || Game.IsDead(a)) continue;
                // Tumbling players are left alone so the game's wings are not switched on while
                // they are down.
                if (Tumbling(a)) continue;      // do not switch the game's own wings back on while he is down
                try
                {
                    PhotonView pv = Game.Get<PhotonView>(a, "photonView", null);
                    if (pv == null) continue;
                    // Resent only for players the host already sees with the game's visuals flag
                    // on.
                    if (!Game.Get<bool>(a, "upgradeTumbleWingsVisualsActive", false)) continue;
                    pv.RPC("UpgradeTumbleWingsVisualsActiveRPC", RpcTarget.All, true, pink);
                }
                catch (Exception e) { Once("resend", "[WINGS] could not send the colour again: " + e.Message); }
            }
        }

        // --- painted wings, everybody -------------------------------------------------------
        private static void Paint()
        {
            // The placement is refreshed first so new and existing copies use it.
            ReadPlace();
            // the host's list, plus the wishes the players send themselves
            string sig = null;
            // The host reads its own For; a guest reads the list from the room.
            if (Game.IsHost())
                sig = ListSig();
            else
            {
                Room r = PhotonNetwork.CurrentRoom;
                if (r != null && r.CustomProperties != null
                    && r.CustomProperties.TryGetValue(Key, out object v)) sig = v as string;
            }
            Dictionary<string, bool> want = new Dictionary<string, bool>();
            if (!string.IsNullOrEmpty(sig))
                foreach (string part in sig.Split(';'))
                {
                    int colon = part.LastIndexOf(':');
                    // Within the host list a later duplicate id replaces an earlier one, unlike
                    // AddGuestWishes, which keeps the first.
                    if (colon > 0) want[part.Substring(0, colon)] = part.Substring(colon + 1) == "p";
                }
            // Guest wishes only fill ids the host list lacks, so the host's colour wins.
            AddGuestWishes(want);
            // the wing sound of these players stays off
            _chosen = new HashSet<string>(want.Keys);
            HashSet<int> now = new HashSet<int>();
            foreach (PlayerAvatar a in Game.Players())
            {
                if (a == null || Game.IsDead(a)) continue;
                int k = a.GetInstanceID();
                // A player without an id, or not wanted, gets no copy and is cleaned up below.
                if (!want.TryGetValue(Extras.SteamId(a) ?? "", out bool pink)) continue;
                now.Add(k);
                // Pink maps to "Pink" and blue to "Original", the two names EnsureWings compares.
                try { EnsureWings(a, k, pink ? "Pink" : "Original"); }
                catch (Exception e) { Once("ensure", "[WINGS] " + e.Message); }
            }
            // Copies whose avatar is gone, dead or no longer wanted are destroyed, and that
            // player's game wings are restored; the key list is copied first because entries are
            // removed inside the loop.
            foreach (int k in _clones.Keys.ToList())
                if (!now.Contains(k))
                {
                    if (_clones[k] != null) UnityEngine.Object.Destroy(_clones[k].gameObject);
                    _clones.Remove(k);
                    RestoreOwn(k);
                }
        }

        /// The painted copy is gone: switch the player's own wings renderers back on.
        private static void RestoreOwn(int avatarKey)
        {
            try
            {
                // The avatar is found again by instance id; if it no longer exists nothing is
                // restored.
                foreach (PlayerAvatar a in Game.Players())
                {
                    if (a == null || a.GetInstanceID() != avatarKey) continue;
                    Component logic = Game.Get<Component>(a, "upgradeTumbleWingsLogic", null);
                    Transform t = logic == null ? null : Game.Get<Transform>(logic, "transformWings", null);
                    if (t != null)
                        foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                            if (r != null) r.enabled = true;
                    // Dropping the cache entry makes HideOwnPost fetch the renderers again.
                    if (logic != null) _ownParts.Remove(logic.GetInstanceID());
                }
            }
            catch { }
        }

        /// The game's own wings object, found from any player who has it.
        private static Transform Template()
        {
            // Returns the wing transform of the first player, in Game.Players order, that has one;
            // null until any player has a wing logic with its wings.
            foreach (PlayerAvatar a in Game.Players())
            {
                Component l = Game.Get<Component>(a, "upgradeTumbleWingsLogic", null);
                Transform t = l == null ? null : Game.Get<Transform>(l, "transformWings", null);
                if (t != null) return t;
            }
            return null;
        }

        private static GameObject _proto;
        private static string _pathL, _pathR;

        /// Slash-joined route from root down to a part, or null when the part is not below root.
        private static string PathFrom(Transform root, Transform t)
        {
            // For a root R with child A holding L this gives "A/L"; t equal to root gives "",
            // which EnsureWings reads as the copy's own root; a null t or one outside root gives
            // null.
            List<string> parts = new List<string>();
            while (t != null && t != root) { parts.Add(t.name); t = t.parent; }
            if (t != root) return null;
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// One copy of the game's own wing model, used as a template. The game's own wing
        /// colours are recorded on the way.
        private static Color _origBase = Color.clear;
        private static Color _origFres = Color.clear;
        /// <summary>
        /// Builds _proto once and reuses it afterwards; returns false until some player has the
        /// wing model.
        /// </summary>
        private static bool BuildProto()
        {
            if (_proto != null) return true;
            Transform src = Template();
            if (src == null) return false;
            // whose script holds that object
            Component logic = null;
            // Finds the wing logic that owns the chosen model, to read its left and right wing
            // parts and the original colours.
            foreach (PlayerAvatar a in Game.Players())
            {
                Component l = Game.Get<Component>(a, "upgradeTumbleWingsLogic", null);
                if (l != null && Game.Get<Transform>(l, "transformWings", null) == src) { logic = l; break; }
            }
            Transform swL = logic == null ? null : Game.Get<Transform>(logic, "transformWingLeft", null);
            Transform swR = logic == null ? null : Game.Get<Transform>(logic, "transformWingRight", null);
            if (logic != null)
            {
                _origBase = Game.Get<Color>(logic, "originalWingBaseColor", Color.clear);
                _origFres = Game.Get<Color>(logic, "originalWingFresnelColor", Color.clear);
            }
            // Paths are stored relative to the model so the same parts can be found on every copy.
            _pathL = PathFrom(src, swL);
            _pathR = PathFrom(src, swR);
            // The holder is inactive and kept across scene loads, so the prototype stays hidden
            // and survives level changes.
            GameObject holder = new GameObject("LW Wings Holder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject m = UnityEngine.Object.Instantiate(src.gameObject, holder.transform, false);
            m.name = "LW Wings Model";
            // Only the rendering parts are kept; the flapping is our own. A second pass takes
            // what could not go in the first.
            foreach (Component c in m.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is Transform) && !(c is Renderer) && !(c is MeshFilter))
                    { try { UnityEngine.Object.DestroyImmediate(c); } catch { } }
            foreach (Component c in m.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is Transform) && !(c is Renderer) && !(c is MeshFilter))
                    { try { UnityEngine.Object.DestroyImmediate(c); } catch { } }
            // The model is active itself but hidden under the inactive holder; each copy
            // EnsureWings makes is set active on its own.
            m.SetActive(true);
            // the copy is scaled by EnsureWings
            m.transform.localScale = Vector3.one;
            foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            foreach (Transform t in m.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
            _proto = m;
            // The prototype gets the game's colours only when they were read.
            if (_origBase != Color.clear) ApplyColor(m, _origBase, _origFres);
            try
            {
                // the light is part of the wing colour
                Light li = m.GetComponentInChildren<Light>(true);
                // The light colour is recorded only when it is not already pink.
                if (li != null && li.color != PinkLight) _origLight = li.color;
            }
            catch { }
            Plugin.Log.LogInfo("[WINGS] the game's wing model copied (" + m.GetComponentsInChildren<Renderer>(true).Length
                + " parts, left " + (_pathL == null ? "NOT found" : "'" + _pathL + "'") + ", right "
                + (_pathR == null ? "NOT found" : "'" + _pathR + "'") + ", model sits at " + src.localPosition
                + " inside '" + (src.parent == null ? "-" : src.parent.name) + "')");
            return true;
        }
        /// Puts a painted copy on the player's upper body and keeps its place, size and colour.
        private static void EnsureWings(PlayerAvatar a, int key, string colorName)
        {
            Component visuals = Game.Get<Component>(a, "playerAvatarVisuals", null);
            if (visuals == null) return;
            // Copies hang under bodyTopUpTransform when present, otherwise under the visuals root.
            Transform head = Game.Get<Transform>(visuals, "bodyTopUpTransform", null) ?? visuals.transform;
            if (!_clones.TryGetValue(key, out WingFlap w) || w == null)
            {
                // Without a prototype no copy is made; the warning logs once, and its key is
                // cleared once a prototype exists so it can warn again later.
                if (!BuildProto()) { Once("notpl", "[WINGS] the game's wing model is not loaded yet, trying again in a moment"); return; }
                _logged.Remove("notpl");
                GameObject c = UnityEngine.Object.Instantiate(_proto, head, false);
                c.name = "LW Wings";
                c.SetActive(true);
                // on the layer of the player's body
                try
                {
                    // The copy takes the layer of the first enabled, non-particle renderer of the
                    // body.
                    Renderer tgt = visuals.GetComponentsInChildren<Renderer>(true)
                        .FirstOrDefault(x => x != null && x.enabled && !(x is ParticleSystemRenderer));
                    if (tgt != null)
                        foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
                            t.gameObject.layer = tgt.gameObject.layer;
                }
                catch { }
                w = c.AddComponent<WingFlap>();
                w.Who = Game.NameOf(a);
                // An empty path means the copy's root is that wing; a missing path leaves it null,
                // and the log says NOT found.
                w.Left = _pathL == null ? null : (_pathL.Length == 0 ? c.transform : c.transform.Find(_pathL));
                w.Right = _pathR == null ? null : (_pathR.Length == 0 ? c.transform : c.transform.Find(_pathR));
                _clones[key] = w;
                List<string> route = new List<string>();
                // Up to six names of the parent chain go into the log.
                for (Transform t = head; t != null && route.Count < 6; t = t.parent) route.Add(t.name);
                Plugin.Log.LogInfo("[WINGS] wings put on " + Game.NameOf(a) + "'s back (on " + string.Join(" < ", route.ToArray()) + "), wings "
                    + (w.Left != null && w.Right != null ? "found" : "NOT found"));
            }
            // Re-parented when the body transform has changed.
            if (w.transform.parent != head) w.transform.SetParent(head, false);
            // The place comes from the settings.
            w.transform.localPosition = new Vector3(0f, _ph, _pb);
            w.transform.localRotation = Quaternion.identity;
            w.transform.localScale = Vector3.one * _ps;
            Color want = colorName == "Pink" ? PinkCol : _origBase;
            // Colour is reapplied when the wanted name changed or when the checked material strays
            // more than 0.02 from the target; Original with no recorded colour skips the drift
            // check.
            if (w.Applied != colorName || (want != Color.clear && !ColorIs(w.gameObject, want)))
            {
                if (w.Applied != colorName)
                    Plugin.Log.LogInfo("[WINGS] " + Game.NameOf(a) + ": wings " + (colorName.ToLower().Replace("original", "blue")));
                w.Applied = colorName;
                if (colorName == "Pink")
                {
                    ApplyColor(w.gameObject, PinkCol, PinkFres);
                    LightTo(w.gameObject, PinkLight);
                }
                // back to the colour the game's own wings have
                else if (_origBase != Color.clear)
                {
                    ApplyColor(w.gameObject, _origBase, _origFres);
                    if (_origLight != Color.clear) LightTo(w.gameObject, _origLight);
                }
            }
        }

        private static void LightTo(GameObject root, Color c)
        {
            // Recolours every light under root, inactive ones included; errors are ignored.
            try { foreach (Light li in root.GetComponentsInChildren<Light>(true)) li.color = c; }
            catch { }
        }

        /// <summary>
        /// Only the first renderer whose shared material has _BaseColor is compared, per channel
        /// within 0.02 with alpha ignored; with no such renderer it reports true, so nothing is
        /// reapplied.
        /// </summary>
        private static bool ColorIs(GameObject root, Color want)
        {
            try
            {
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    Material m = r.sharedMaterial;
                    if (m == null || !m.HasProperty("_BaseColor")) continue;
                    Color c = m.GetColor("_BaseColor");
                    return Mathf.Abs(c.r - want.r) < 0.02f && Mathf.Abs(c.g - want.g) < 0.02f
                        && Mathf.Abs(c.b - want.b) < 0.02f;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Sets base and fresnel colours on every renderer's material, skipping any property the
        /// shader lacks.
        /// </summary>
        private static void ApplyColor(GameObject root, Color baseColor, Color fresnel)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.material; // an instance only for our own copy, never the shared one
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", baseColor);
                if (m.HasProperty("_FresnelColor")) m.SetColor("_FresnelColor", fresnel);
            }
        }

        /// First look at a new player: is his own wings object there, and is it visible?
        private static void Probe(PlayerAvatar a)
        {
            string who = Game.NameOf(a);
            // Runs once per player name, tracked through _logged.
            if (!_logged.Add("probe_" + who)) return;
            try
            {
                Component logic = Game.Get<Component>(a, "upgradeTumbleWingsLogic", null);
                Transform t = logic == null ? null : Game.Get<Transform>(logic, "transformWings", null);
                Plugin.Log.LogInfo("[WINGS] " + who + ": game wings object "
                    + (logic == null ? "NOT FOUND" : "found") + ", wings "
                    + (t == null ? "missing" : (t.gameObject.activeInHierarchy ? "visible" : "hidden (parent " + (t.parent == null ? "-" : t.parent.name) + ")")));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[WINGS] probe: " + e.Message); }
        }

        /// <summary>
        /// Warns once per key; the key stays in _logged for the session unless removed.
        /// </summary>
        private static void Once(string key, string msg)
        {
            if (_logged.Add(key)) Plugin.Log.LogWarning(msg);
        }
    }
}
