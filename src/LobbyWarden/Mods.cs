using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    // Shares each player's mod list with the lobby and reads the lists of the others.
    //
    // Every Lobby Warden player publishes the names and versions of their mods as compact strings in
    // numbered chunk properties, followed by a count, and announces the build version. Chunks left over
    // from a longer earlier list are cleared when a shorter list is published.
    //
    // It also reports other mods that patch the same game methods as this one, and which of our options
    // those methods serve.
    internal static class Mods
    {
        /// <summary>
        /// Chunks are numbered from 0 upward, with no gaps within one publish.
        /// </summary>
        private const string ChunkKey = "lw.m.";     // "lw.m.2" holds chunk 2
        private const string CountKey = "lw.n";
        private const string VerKey = "lw.v";
        private static int _prevChunks;
        private static System.Collections.Generic.List<Mods.ModInfo> _mine;
        private static System.Collections.Generic.List<Mods.Clash> _active;

        // Every non-host player also sends their mod list straight to the host over room event code 176,
        // as a reliable event targeted at the host only. The chunked roster property stays as the other path.
        private const byte HostListCode = 176;
        private static bool _hostHooked;

        private static string _room = "";
        private static string _sig = "";
        private static float _activeAt = -999f;
        private static string _hostSentTo = "";
        private static float _hostSentAt = -999f;
        /// <summary>
        /// Keyed by the sender's actor number; the value pairs the sender's build version with
        /// their mod list.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<string, System.Collections.Generic.List<Mods.ModInfo>>> _toHost = new Dictionary<int, KeyValuePair<string, System.Collections.Generic.List<Mods.ModInfo>>>();

        // Property keys the game itself sets on every player; these are not mod data.
        internal static readonly Dictionary<string, string> GameData = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "PUNPersistentObjects", "The game's own data on every player, set when it connects to the Photon server (NetworkConnect). It is not a mod." },
        };

        // Each feature name: whether its option is switched on, and the label of that option
        private static readonly Dictionary<string, KeyValuePair<Func<bool>, string>> Switches = new Dictionary<string, KeyValuePair<Func<bool>, string>>
        {
            { "Cart bank", new KeyValuePair<Func<bool>, string>(() => Rules.CartStorage != null && Rules.CartStorage.Value, "Cart bank") },
            { "Cart bank pay-out", new KeyValuePair<Func<bool>, string>(() => Rules.CartStorage != null && Rules.CartStorage.Value, "Cart bank") },
            { "Items never run empty", new KeyValuePair<Func<bool>, string>(() => Rules.ItemsNeverEmpty != null && Rules.ItemsNeverEmpty.Value, "Weapons and drones never run empty") },
            { "Keep inventory", new KeyValuePair<Func<bool>, string>(() => Rules.KeepInv != null && Rules.KeepInv.Value, "Keep inventory") },
            { "Spawned items stay", new KeyValuePair<Func<bool>, string>(() => Fixes.SpawnedKeep != null && Fixes.SpawnedKeep.Value, "Spawned items stay") },
            { "Extraction crush list", new KeyValuePair<Func<bool>, string>(() => DestroyList.On != null && DestroyList.On.Value, "Show the crush list") },
            { "Team upgrades", new KeyValuePair<Func<bool>, string>(() => Rules.SharedUpgrades != null && Rules.SharedUpgrades.Value, "Team upgrades") },
            { "Late join", new KeyValuePair<Func<bool>, string>(() => Cfg.LobbyKeepOpen != null && Cfg.LobbyKeepOpen.Value, "Late join") },
            { "Lobby size", new KeyValuePair<Func<bool>, string>(() => Rules.LobbySize != null && Rules.LobbySize.Value > 0, "Lobby size") },
            { "Extra inventory slots", new KeyValuePair<Func<bool>, string>(() => Slots.Enabled != null && Slots.Enabled.Value, "More inventory slots") },
            { "Server name tag", new KeyValuePair<Func<bool>, string>(() => Cfg.TagServerName != null && Cfg.TagServerName.Value, "Show [LOBBY WARDEN] in the server name") },
            { "Enemies ignore me", new KeyValuePair<Func<bool>, string>(() => Powers.NoAggro, "Enemies ignore me") },
            { "No tumbling", new KeyValuePair<Func<bool>, string>(() => Powers.NoTumble, "No tumbling") },
            { "Fly and noclip", new KeyValuePair<Func<bool>, string>(() => Powers.Fly || Powers.Noclip, "Fly") },
            { "One-shot", new KeyValuePair<Func<bool>, string>(() => Powers.OneShot, "One shot kills monsters") },
            { "Carry on back", new KeyValuePair<Func<bool>, string>(() => BackCarry.On != null && BackCarry.On.Value, "Carry players and heads on your back") },
        };

        // Which feature each patched game method serves
        private static readonly Dictionary<string, string> Uses = new Dictionary<string, string>
        {
            { "CosmeticShopMachine.Update", "Cosmetic token speed" },
            { "ValueScreen.UpdateValue", "Cart bank" },
            { "SemiFunc.PlayerGetAllPlayerAvatarWithinRange", "Enemies ignore me" },
            { "SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision", "Enemies ignore me" },
            { "SemiFunc.PlayerGetNearestPlayerAvatarWithinRange", "Enemies ignore me" },
            { "EnemyOnScreen.GetOnScreen", "Enemies ignore me" },
            { "EnemyThinMan.SetTarget", "Enemies ignore me" },
            { "EnemyVision.VisionTrigger", "Enemies ignore me" },
            { "Enemy.SetChaseTarget", "Enemies ignore me" },
            { "EnemyDirector.SetInvestigate", "Enemies ignore me" },
            { "HurtCollider.PlayerHurt", "Enemies ignore me" },
            { "ItemGrenade.TickEndRPC", "Grenades set each other off" },
            { "ItemBattery.Update", "Items never run empty" },
            { "ItemGun.ShootBulletRPC", "Gun rules" },
            { "ItemGun.ShootRPC", "Gun rules" },
            { "RunManager.SetRunLevel", "Next map / Go to a level" },
            { "PlayerController.FixedUpdate", "Fly and noclip" },
            { "EnemyHealth.Hurt", "One-shot" },
            { "PlayerTumble.TumbleSet", "No tumbling" },
            { "PhysGrabObjectImpactDetector.DestroyObject", "Cart recovery" },
            { "NetworkManager.OnPlayerLeftRoom", "Leaver loot goes to the truck" },
            { "RoundDirector.RequestExtractionPointActivationRPC", "Late join in a level" },
            { "StatsManager.PlayerInventoryUpdate", "Extra inventory slots" },
            { "PlayerAvatar.PlayerDeath", "Keep inventory" },
            { "PlayerAvatar.PlayerDeathDone", "Keep inventory" },
            { "MainMenuOpen.Start", "Keep inventory" },
            { "StatsManager.ResetAllStats", "Extra inventory slots" },
            { "PunManager.SetItemNameLOGIC", "Spawned items stay" },
            { "NetworkConnect.OnJoinRoomFailed", "Join retry" },
            { "PhysGrabBeam.DrawCurve", "Error fixes" },
            { "SpectateCamera.StopSpectate", "Error fixes" },
            { "SlowWalkerAttack.SuckInListPlayerUpdate", "Error fixes" },
            { "PlayerHealth.Update", "Error fixes" },
            { "PlayerHealth.HurtOther", "God mode (other players)" },
            { "ItemReviveItem.Update", "Error fixes" },
            { "ItemReviveItem.FixedUpdate", "Error fixes" },
            { "EnemySlowMouthAttached.Update", "Error fixes" },
            { "PhysGrabHinge.Update", "Error fixes" },
            { "PhysGrabHinge.FixedUpdate", "Error fixes" },
            { "InventoryUI.Awake", "Extra inventory slots" },
            { "Inventory.InventorySpotAddAtIndex", "Extra inventory slots" },
            { "InventorySpot.Update", "Extra inventory slots" },
            { "PlayerAvatar.PlayerDeathRPC", "Allow their mods" },
            { "PlayerAvatar.ReviveRPC", "Allow their mods" },
            { "PlayerAvatar.FinalHealRPC", "Allow their mods" },
            { "SteamLobbyManager.LockLobby", "Let players join any time" },
            { "SteamLobbyManager.UnlockLobby", "Let players join any time" },
            { "MenuPageLobby.ButtonStart", "Let players join any time" },
            { "PhotonNetwork.CreateRoom", "Server name tag" },
            { "PhotonNetwork.JoinOrCreateRoom", "Server name tag" },
            { "PhotonNetwork.JoinRandomOrCreateRoom", "Server name tag" },
            { "MenuPageEsc.Start", "INVITE button" },
            { "MenuPageServerList.ButtonCreateNew", "Public lobby saves" },
            { "MenuPageSaves.OnNewGame", "Public lobby saves" },
            { "MenuPageSaves.OnLoadGame", "Public lobby saves" },
            { "MenuPageSaves.OnGoBack", "Public lobby saves" },
            { "StatsManager.SaveFileSave", "Public lobby saves" },
            { "DataDirector.SaveDeleteCheck", "Public lobby saves" },
            { "MenuManager.PagePopUpTextInput", "Remember server name" },
            { "PlayerAvatar.Spawn", "Late join in a level" },
            { "PlayerAvatar.LoadingLevelAnimationCompletedRPC", "Late join in a level" },
            { "EnergyUI.Update", "Extraction crush list" },
            { "ShopManager.ShopInitialize", "More items in the shop" },
            { "ShopManager.GetAllItemsFromStatsManager", "More items in the shop" },
        };

        internal static System.Collections.Generic.List<Mods.ModInfo> Mine(bool refresh = false)
        {
            // The list is built once and kept unless a refresh is asked for
            if (_mine != null && !refresh) return _mine;
            var list = new System.Collections.Generic.List<Mods.ModInfo>();
            // The game's own mod list is first and provides the names the game writes; BepInEx adds any other plugins
            try
            {
                // Each source has its own try block, so a failure in one still keeps the mods
                // found by the other.
                foreach (var m in ModdedCheck.GetLoadedMods())
                    if (m != null) list.Add(new Mods.ModInfo { Name = m.modName ?? "", Version = m.modVersion ?? "", Guid = m.modGuid ?? "" });
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[MODS] game mod list: " + e.Message); }
            try
            {
                foreach (var p in Chainloader.PluginInfos.Values)
                {
                    if (p == null || p.Metadata == null) continue;
                    var g = p.Metadata.GUID ?? "";
                    // GUIDs are compared without regard to case, and the game's list was filled
                    // first, so its entry wins over the BepInEx plugin with the same GUID.
                    if (list.Any(x => string.Equals(x.Guid, g, StringComparison.OrdinalIgnoreCase))) continue;
                    // The name falls back to the GUID when the plugin metadata has none.
                    list.Add(new Mods.ModInfo { Name = p.Metadata.Name ?? g, Version = p.Metadata.Version == null ? "" : p.Metadata.Version.ToString(), Guid = g });
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[MODS] bepinex mod list: " + e.Message); }
            // Sorted by name without regard to case. The cached list keeps this order for every
            // caller.
            _mine = list.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return _mine;
        }

        // The row label for a switchable option, or "" if it has none
        internal static string SwitchLabel(string feature)
        {
            KeyValuePair<Func<bool>, string> s;
            // A null feature, or one without a switch, gives "".
            return feature != null && Switches.TryGetValue(feature, out s) ? s.Value : "";
        }

        // Is the option for this feature switched on
        private static bool FeatureOn(string feature)
        {
            KeyValuePair<Func<bool>, string> s;
            // Features with no switch, and switches that throw, count as on. The clash filter then
            // reports the mod rather than hiding it.
            if (feature == null || !Switches.TryGetValue(feature, out s)) return true; // core features: always in use
            try { return s.Key(); }
            catch { return true; }
        }

        // A readable mod name for a Harmony owner id: the BepInEx plugin name if there is one,
        // otherwise the last part of the id with underscores as spaces and a capital first letter.
        internal static string NiceName(string owner)
        {
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                    if (string.Equals(kv.Key, owner, StringComparison.OrdinalIgnoreCase)
                        && kv.Value != null && kv.Value.Metadata != null
                        && !string.IsNullOrEmpty(kv.Value.Metadata.Name))
                        return kv.Value.Metadata.Name;
            }
            catch { }
            string n = owner ?? "";
            int dot = n.LastIndexOf('.');
            if (dot >= 0 && dot < n.Length - 1) n = n.Substring(dot + 1);
            n = n.Replace('_', ' ');
            // For example, "a.b.cool_mod" becomes "Cool mod". A trailing dot keeps the whole id,
            // and an empty id returns the owner as given.
            return n.Length > 0 ? char.ToUpperInvariant(n[0]) + n.Substring(1) : owner;
        }

        // The feature a patched method is used for, or null
        private static string UseOf(string method)
        {
            string u;
            if (Uses.TryGetValue(method, out u)) return u;
            // The type is split at the first dot. A name with no dot is taken as the type, with an
            // empty method name.
            int dot = method.IndexOf('.');
            string type = dot > 0 ? method.Substring(0, dot) : method;
            string name = dot > 0 ? method.Substring(dot + 1) : "";
            if (type == "PunManager") return "Team upgrades";
            // The exact table is checked first, so "EnemyHealth.Hurt" stays "One-shot". Any other
            // Update or FixedUpdate on a type whose name starts with "Enemy" falls back to
            // "Enemies ignore me".
            if (type.StartsWith("Enemy", StringComparison.Ordinal) && (name == "Update" || name == "FixedUpdate")) return "Enemies ignore me";
            return null;
        }

        // A short note on how many game methods the two mods both change
        internal static string Explain(System.Collections.Generic.List<string> methods, int risk)
        {
            return "Both mods change " + methods.Count + " game method" + (methods.Count == 1 ? "" : "s") + ".";
        }

        internal static string RiskLabel(int r)
        {
            // 3 and above are high; 0 and negatives read as no risk.
            return r >= 3 ? "High risk" : r == 2 ? "Medium risk" : r == 1 ? "Low risk" : "No risk";
        }

        // Mods known to clash with a feature without sharing a patched method, matched by their id or name
        private static readonly Dictionary<string, string[]> AlsoClashes = new Dictionary<string, string[]>
        {
            { "latejoinplus", new[] { "Late join", "Lobby size" } },
            { "hostonlystart", new[] { "Late join" } },
            { "carryfriend", new[] { "Carry on back" } },
        };

        private static void AddKnownClashes(string owner, System.Collections.Generic.List<string> feats)
        {
            try
            {
                // The id and readable name are joined, lower-cased, and stripped of spaces, '_'
                // and '-' before a substring match. For example, "Late_Join-Plus" becomes
                // "latejoinplus".
                string an = ((owner ?? "") + " " + NiceName(owner)).ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
                foreach (var kv in AlsoClashes)
                    if (an.IndexOf(kv.Key, StringComparison.Ordinal) >= 0)
                        foreach (var f in kv.Value)
                            if (!feats.Contains(f)) feats.Add(f);
            }
            catch { }
        }

        // Mods that share patched methods with us but are known to work alongside; never reported
        private static readonly string[] Compatible = { "keepinventory", "valuablehaul", "moreshopitems", "noitemspawnlimit", "repoconfig", "menulib", "repolib", "monodetour", "unitask", "synclib", "steamnetworking", "fixplugintypes", "autohookgen", "asynclogger", "bepinexpack" };
        private static bool KnownCompatible(string owner)
        {
            // Same normalising as AddKnownClashes. Any listed word appearing anywhere in the
            // result marks the mod as compatible.
            var n = ((owner ?? "") + " " + NiceName(owner)).ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
            foreach (string p in Compatible) if (n.Contains(p)) return true;
            return false;
        }

        // Mods that patch at least two of the game methods we patch, read from Harmony's game-wide list of
        // patched methods. The result is kept for 5 seconds.
        internal static System.Collections.Generic.List<Mods.Clash> ActiveClashes()
        {
            try
            {
                // Unscaled time keeps the 5-second window the same under pause or slow motion. The
                // initial -999 forces a full scan on the first call.
                if (_active != null && UnityEngine.Time.unscaledTime - _activeAt < 5f) return _active;
                // Per other patch owner, the methods it patches that we patch too
                var record = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
                foreach (var m in HarmonyLib.Harmony.GetAllPatchedMethods())
                {
                    var info = HarmonyLib.Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    // A set, so an owner with a prefix and a postfix on the same method counts
                    // that method once.
                    var owners = new System.Collections.Generic.HashSet<string>();
                    foreach (var p in info.Prefixes) owners.Add(p.owner);
                    foreach (var p in info.Postfixes) owners.Add(p.owner);
                    foreach (var p in info.Transpilers) owners.Add(p.owner);
                    foreach (var p in info.Finalizers) owners.Add(p.owner);
                    // Only methods carrying a patch from the "lobbywarden" owner count as shared.
                    if (!owners.Contains("lobbywarden")) continue;
                    foreach (var o in owners)
                    {
                        if (o == "lobbywarden" || string.IsNullOrEmpty(o)) continue;
                        System.Collections.Generic.List<string> l;
                        if (!record.TryGetValue(o, out l)) record[o] = l = new System.Collections.Generic.List<string>();
                        // Stored as "Type.Method", the form the Uses table is keyed by. The type
                        // is left out when the method has no declaring type.
                        l.Add((m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name);
                    }
                }
                var found = new System.Collections.Generic.List<Mods.Clash>();
                foreach (var kv in record)
                {
                    int shared = kv.Value.Count;
                    // A single shared method is never reported, and owners matched by
                    // KnownCompatible are skipped whatever they share.
                    if (shared < 2 || KnownCompatible(kv.Key)) continue;
                    var feats = new System.Collections.Generic.List<string>();
                    bool unknown = false; // a patch we cannot place: keep it rather than hide a blocking problem
                    foreach (var m in kv.Value)
                    {
                        var u = UseOf(m);
                        if (u == null) unknown = true;
                        else if (!feats.Contains(u)) feats.Add(u);
                    }
                    AddKnownClashes(kv.Key, feats);
                    // every option the shared methods serve is switched off: nothing to report
                    if (!unknown && feats.Count > 0 && feats.All(f => !FeatureOn(f))) continue;
                    int risk = shared >= 3 ? 3 : shared == 2 ? 2 : 1;
                    found.Add(new Mods.Clash
                    {
                        Features = feats.Where(FeatureOn).ToList(),
                        Mod = NiceName(kv.Key),
                        Does = "also changes " + string.Join(", ", kv.Value.Take(4).ToArray()) + (shared > 4 ? " and " + (shared - 4) + " more" : ""),
                        Ours = "the same game methods as some of the options",
                        Where = "",
                        Risk = risk,
                        Why = Explain(kv.Value, risk)
                    });
                }
                // Highest risk first
                found.Sort((x, y) => y.Risk.CompareTo(x.Risk));
                _active = found;
                _activeAt = UnityEngine.Time.unscaledTime;
            }
            catch { if (_active == null) _active = new System.Collections.Generic.List<Mods.Clash>(); }
            return _active;
        }

        /// <summary>
        /// Replaces the two separators used in the list format: ';' between entries and '|' between
        /// name and version.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace(";", ",").Replace("|", "/"); }

        // Send this player's mod list to the host only. Sent again when the room or host changes, and at most
        // once a minute otherwise.
        private static void SendToHost()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.MasterClient == null) return;
                string route = PhotonNetwork.CurrentRoom.Name + "|" + PhotonNetwork.MasterClient.ActorNumber;
                // The route includes the host's actor number, so a new host in the same room gets
                // the list without waiting out the 60 seconds.
                if (route == _hostSentTo && UnityEngine.Time.unscaledTime - _hostSentAt < 60f) return;
                // "LWMODS#<version>#" followed by name|version entries separated by ';'
                var sb = new System.Text.StringBuilder("LWMODS#2.2.0#");
                bool first = true;
                // Clean removes ';' and '|' from names and versions, so they cannot split an entry
                // or the list.
                if (Rules.ShareModList.Value) foreach (var m in Mine()) { if (!first) sb.Append(';'); first = false; sb.Append(Clean(m.Name)).Append('|').Append(Clean(m.Version)); }
                var o = new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } };
                PhotonNetwork.RaiseEvent(HostListCode, sb.ToString(), o, SendOptions.SendReliable);
                bool log = route != _hostSentTo;
                _hostSentTo = route; _hostSentAt = UnityEngine.Time.unscaledTime;
                if (log) Plugin.Log.LogInfo("[MODS] my mod list was sent to the host only (" + Mine().Count + " mods)");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[MODS] to host: " + e.Message); }
        }

        private static void HookHost()
        {
            // The flag is set only after the subscription succeeds, so a failed attempt is tried
            // again on the next call.
            if (_hostHooked) return;
            try { PhotonNetwork.NetworkingClient.EventReceived += OnHostEvent; _hostHooked = true; } catch { }
        }

        // A mod list from another player. Only handled on the host; stored per sender
        private static void OnHostEvent(EventData ev)
        {
            try
            {
                // Only the host stores these lists. Other players ignore the event code even if it
                // reaches them.
                if (ev == null || ev.Code != HostListCode || !PhotonNetwork.IsMasterClient) return;
                var s = ev.CustomData as string;
                if (string.IsNullOrEmpty(s) || !s.StartsWith("LWMODS#")) return;
                // The limit of 3 keeps any '#' inside mod names in the list part. Only ';' and '|'
                // are replaced by Clean.
                var parts = s.Split(new[] { '#' }, 3);
                if (parts.Length < 3) return;
                var mods = new System.Collections.Generic.List<Mods.ModInfo>();
                foreach (var x in parts[2].Split(';'))
                {
                    if (x.Length == 0) continue;
                    var pp = x.Split('|');
                    mods.Add(new Mods.ModInfo { Name = pp[0], Version = pp.Length > 1 ? pp[1] : "" });
                    // Further entries in the same message are ignored.
                    if (mods.Count >= 500) break; // at most 500 entries
                }
                // A later list from the same sender replaces the earlier one. Lists are kept until
                // the player leaves the room.
                _toHost[ev.Sender] = new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<Mods.ModInfo>>(parts[1], mods);
            }
            catch { }
        }

        internal static void PublishIfNeeded()
        {
            try
            {
                HookHost();
                NetSeen.Hook();
                // Out of a room, all per-room state is dropped, so host lists from an old room are
                // never shown.
                if (!PhotonNetwork.InRoom) { _room = ""; _hostSentTo = ""; _toHost.Clear(); return; }
                SendToHost();
                bool share = Rules.ShareModList.Value;
                string room = PhotonNetwork.CurrentRoom.Name, sig = share ? "on" : "off";
                // Properties are rewritten only when the room or the sharing setting changes.
                // Leaving the room resets _room, so rejoining the same room publishes again.
                if (room == _room && sig == _sig) return; // already published for this room and setting
                var dict = NewProps();
                if (dict == null) return;
                int parts = 0;
                if (share)
                {
                    var sb = new StringBuilder();
                    var entries = new System.Collections.Generic.List<string>();
                    foreach (var m in Mine()) entries.Add(Clean(m.Name) + "|" + Clean(m.Version));
                    foreach (var e in entries)
                    {
                        // The +1 is the ';' that joins an entry to the chunk. For example, a chunk
                        // of 178 characters and a 5-character entry give 184, which is over 180.
                        // The chunk is stored and the entry starts the next one.
                        if (sb.Length + e.Length + 1 > 180) { dict[(object)(ChunkKey + parts)] = (object)sb.ToString(); parts++; sb.Length = 0; }
                        if (sb.Length > 0) sb.Append(';');
                        sb.Append(e);
                    }
                    if (sb.Length > 0) { dict[(object)(ChunkKey + parts)] = (object)sb.ToString(); parts++; }
                    dict[(object)CountKey] = (object)parts; // after the chunks
                }
                else
                {
                    // "Show mod list to other players" off: clear the count; the version is still announced below
                    dict[(object)CountKey] = (object)null;
                }
                // Sent in both branches. Read marks a player as Lobby Warden from this key alone,
                // even when their list is not shared.
                dict[(object)VerKey] = (object)"2.2.0"; // announces this build to other players
                // Publishing 1 chunk after 3 nulls "lw.m.1" and "lw.m.2", so readers don't append
                // stale entries to the new list.
                for (int i = parts; i < _prevChunks; i++) dict[(object)(ChunkKey + i)] = (object)null; // clear chunks left from a longer list
                _prevChunks = parts;
                if (!SetLocalProps(dict)) return; // retried on the next call
                // Clearing the host route makes the next SendToHost call send again at once, even
                // within its 60-second window.
                _room = room; _sig = sig; _hostSentTo = "";
                Plugin.Log.LogInfo("[MODS] " + (share ? "shared my mod list (" + Mine().Count + " mods)" : "announced Lobby Warden 2.2.0 (mod list not shared)"));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[MODS] publish: " + e.Message); }
        }

        // An empty table of the same type as the local player's properties. Found with reflection so nothing
        // here needs to name Photon's properties type
        internal static System.Collections.IDictionary NewProps()
        {
            try
            {
                var lp = PhotonNetwork.LocalPlayer; if (lp == null) return null;
                var p = lp.GetType().GetProperty("CustomProperties");
                var h = p == null ? null : p.GetValue(lp);
                // The new table has the same runtime type as the player's CustomProperties, so
                // SetCustomProperties accepts it.
                return h == null ? null : (System.Collections.IDictionary)Activator.CreateInstance(h.GetType());
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[MODS] properties: " + e.Message); return null; }
        }

        // Set the given properties on the local player through reflection. Returns false if that could not be done
        internal static bool SetLocalProps(System.Collections.IDictionary h)
        {
            try
            {
                var lp = PhotonNetwork.LocalPlayer; if (lp == null || h == null) return false;
                var m = System.Linq.Enumerable.FirstOrDefault(lp.GetType().GetMethods(), x => x.Name == "SetCustomProperties");
                if (m == null) { Plugin.Log.LogWarning("[MODS] SetCustomProperties not found"); return false; }
                var ps = m.GetParameters();
                var args = new object[ps.Length];  // later parameters get their defaults
                // The properties go first. Every later parameter gets its declared default, or
                // null when it has none.
                args[0] = h; for (int i = 1; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                m.Invoke(lp, args);
                return true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[MODS] set properties: " + e.Message); return false; }
        }

        internal static System.Collections.Generic.List<Mods.PlayerMods> All()
        {
            var result = new System.Collections.Generic.List<Mods.PlayerMods>();
            try
            {
                foreach (var pa in Game.Players())
                {
                    if (pa == null) continue;
                    var pm = new Mods.PlayerMods { Player = Game.NameOf(pa), Id = Extras.SteamId(pa) ?? "", IsMe = Game.IsLocal(pa) };
                    try
                    {
                        var pv = pa.GetComponent<PhotonView>();
                        var owner = pv == null ? null : pv.Owner;
                        var dict = owner == null ? null : Props(owner);
                        if (dict != null) Read(dict, pm);
                        // On the host, a list sent by this player over the host event fills an empty roster list
                        Photon.Realtime.Player pvOwner = pv != null ? pv.Owner : null;
                        System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<Mods.ModInfo>> told;
                        // A list from the roster properties takes precedence. The host-event list
                        // is used only when the roster gave no entries.
                        if (PhotonNetwork.IsMasterClient && pvOwner != null && pm.List.Count == 0
                            && _toHost.TryGetValue(pvOwner.ActorNumber, out told))
                        {
                            pm.LobbyWarden = true;
                            pm.HtVersion = told.Key;
                            pm.List = told.Value.ToList();
                        }
                        // and the mods the game has seen from this actor on the network (see NetSeen)
                        if (!pm.LobbyWarden && !pm.IsMe && pvOwner != null)
                            pm.NetMods = NetSeen.Names(pvOwner.ActorNumber);
                    }
                    catch (System.Exception e) { Plugin.Log.LogWarning("[MODS] read " + pm.Player + ": " + e.Message); }
                    // The local player always shows a list. If their own properties have none, for
                    // example with sharing off, the cached local list and this build's version are
                    // used.
                    if (pm.IsMe && pm.List.Count == 0)
                    {
                        pm.LobbyWarden = true; pm.HtVersion = "2.2.0";
                        pm.List = Mine().ToList();
                    }
                    result.Add(pm);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[MODS] all: " + e.Message); }
            return result;
        }

        // for the browser scan: read a player's mod list straight from their Photon object
        internal static System.Collections.IDictionary PropsOf(object owner) { return owner == null ? null : Props(owner); }

        private static System.Collections.IDictionary Props(object owner)
        {
            var p = owner.GetType().GetProperty("CustomProperties");
            return p == null ? null : p.GetValue(owner, null) as System.Collections.IDictionary;
        }

        // chunk keys are read in numeric order regardless of the order the properties arrive in
        private static void Read(System.Collections.IDictionary dict, Mods.PlayerMods pm)
        {
            // Ordered by chunk number, not key text, so chunk 10 follows chunk 9 rather than chunk
            // 1.
            var chunks = new System.Collections.Generic.SortedDictionary<int, string>();
            foreach (System.Collections.DictionaryEntry e in dict)
            {
                var k = e.Key as string;
                if (k == null) continue;
                if (k.StartsWith(ChunkKey, StringComparison.Ordinal))
                {
                    // Keys with a non-numeric suffix, or with a value that is not a string, are
                    // skipped.
                    int i; if (int.TryParse(k.Substring(ChunkKey.Length), out i) && e.Value is string) chunks[i] = (string)e.Value;
                }
                else if (k == VerKey)
                {
                    pm.LobbyWarden = true; pm.HtVersion = e.Value == null ? "" : e.Value.ToString();
                }
                else if (GameData.ContainsKey(k))
                {
                    pm.GameKeys.Add(k); // the game sets this itself, on every player, not a mod's list, no warning
                }
                else if (k != CountKey && !k.StartsWith("lw.", StringComparison.Ordinal)) pm.RawKeys.Add(k);
            }
            foreach (var b in chunks.Values)
                foreach (var x in b.Split(';'))
                {
                    if (x.Length == 0) continue;
                    var p = x.Split('|');
                    pm.List.Add(new Mods.ModInfo { Name = p[0], Version = p.Length > 1 ? p[1] : "" });
                }
            pm.RawKeys.Sort(StringComparer.OrdinalIgnoreCase);
        }

        internal class ModInfo
        {
            public string Name = "";
            public string Version = "";
            /// <summary>
            /// Filled only for the local list; entries read from other players keep "".
            /// </summary>
            public string Guid = "";
        }

        internal class PlayerMods
        {
            public bool IsMe;
            public bool LobbyWarden;
            public string Player = "";
            public string Id = "";
            public string HtVersion = "";
            public System.Collections.Generic.List<Mods.ModInfo> List = new System.Collections.Generic.List<Mods.ModInfo>();
            public System.Collections.Generic.List<string> RawKeys = new System.Collections.Generic.List<string>();
            public System.Collections.Generic.List<string> GameKeys = new System.Collections.Generic.List<string>();
            public System.Collections.Generic.List<string> NetMods = new System.Collections.Generic.List<string>();
        }

        internal class Clash
        {
            public string Mod;
            public string Does;
            public string Ours;
            public string Where;
            public int Risk;
            public string Why = "";
            public System.Collections.Generic.List<string> Features = new System.Collections.Generic.List<string>();
        }
    }
}
