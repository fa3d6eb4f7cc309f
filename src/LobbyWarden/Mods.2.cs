/*
 * Gathers the local mod list, shares it with the other players in a Photon room through the local
 * player's custom properties, reads it back from everyone, and reports other mods whose Harmony
 * patches land on the same game methods as this plugin's. Mine builds the local list once and
 * caches it. PublishIfNeeded packs that list into numbered string chunks and sends them through
 * NewProps and SetLocalProps, and it publishes again only when the room or the share setting
 * changes. All walks the players and takes each one's property dictionary, and Read turns the
 * chunks back into ModInfo entries while sorting the remaining keys into game keys and unknown
 * keys. ActiveClashes groups Harmony patch owners per patched method, and Explain and UseOf turn
 * each overlap into readable text with a risk level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace LobbyWarden
{
    /// <summary>Every mod each player has, by reading Lobby Warden's own
    /// custom properties.</summary>
    internal static class Mods
    {
        /// <summary>
        /// All of this plugin's keys share the "lw." prefix, so Read can tell them apart from
        /// properties set by the game or other mods. A chunk key is, for example, "lw.m.0", then
        /// "lw.m.1".
        /// </summary>
        private const string ChunkKey = "lw.m.";   // + chunk index
        /// <summary>
        /// Read never uses this count. It rebuilds the list from whichever chunk keys are present.
        /// </summary>
        private const string CountKey = "lw.n";    // total chunk count
        /// <summary>
        /// This key is written on every publish, even when the list is not shared. Peers can then
        /// see that the plugin is installed without seeing its mod list.
        /// </summary>
        private const string VerKey   = "lw.v";    // we are installed

        /// <summary>One chunk value stays inside Photon's limits.</summary>
        private const int ChunkMax = 180;

        /// <summary>Descriptions for the game's own properties, so nobody
        /// wonders if it is a mod.</summary>
        internal static readonly Dictionary<string, string> GameData =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "PUNPersistentObjects", "The game's own data on every player, set when it connects to the Photon server (NetworkConnect). It is not a mod." },
        };

        /// <summary>
        /// One mod entry. Guid is filled only for the local list, because the shared text carries
        /// just the name and the version, so entries read from peers keep an empty Guid.
        /// </summary>
        internal class ModInfo
        {
            public string Name = "";
            public string Version = "";
            public string Guid = "";
        }

        /// <summary>
        /// What one player is known to run, built fresh by All on each call.
        /// </summary>
        internal class PlayerMods
        {
            /// <summary>
            /// Marks the local player. All uses it to fall back to the live local list when nothing
            /// could be read from the properties.
            /// </summary>
            public bool   IsMe;
            /// <summary>
            /// Set when the version key is present in the player's properties, or for the local
            /// fallback.
            /// </summary>
            public bool   LobbyWarden;
            public string Player = "";
            public string Id     = "";
            /// <summary>
            /// The raw text of the version key's value, or empty if the value is null.
            /// </summary>
            public string HtVersion = "";
            /// <summary>Mods Lobby Warden reported.</summary>
            public List<ModInfo> List = new List<ModInfo>();
            /// <summary>Properties no known game mod uses.</summary>
            public List<string> RawKeys  = new List<string>();
            /// <summary>Known game properties this player still has.</summary>
            public List<string> GameKeys = new List<string>();
        }

        /// <summary>
        /// The room the list was last published to successfully. It is reset to empty whenever we
        /// are not in a room, so rejoining the same room publishes again.
        /// </summary>
        private static string _room = "";
        /// <summary>
        /// "on" or "off" for the share setting at the last successful publish. A change of the
        /// setting alone triggers a new publish.
        /// </summary>
        private static string _sig  = "";
        /// <summary>
        /// How many chunks the previous publish wrote. A shorter list needs this number so it can
        /// blank the leftover chunk keys.
        /// </summary>
        private static int _prevChunks;

        // ---------------------------------------------------------- my list

        private static List<ModInfo> _mine;

        /// <summary>Every enabled BepInEx plugin plus every mod the game
        /// itself reports, de-duplicated by assembly/guid.</summary>
        internal static List<ModInfo> Mine(bool refresh = false)
        {
            // Later calls return the cached list unless refresh is true. Callers share this list
            // instance, so it should not be modified.
            if (_mine != null && !refresh) return _mine;

            var list = new List<ModInfo>();

            try
            {
                // The game's own mod list goes in first and is not de-duplicated against itself.
                // If it throws, only this source is lost, and the plugin list below is still read.
                foreach (var md in ModdedCheck.GetLoadedMods())
                {
                    if (md == null) continue;
                    list.Add(new ModInfo { Name = md.modName ?? "", Version = md.modVersion ?? "", Guid = md.modGuid ?? "" });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] game mod list: " + e.Message); }

            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var info = kv.Value;
                    if (info == null || info.Metadata == null) continue;
                    var guid = info.Metadata.GUID ?? "";
                    // A plugin whose GUID, ignoring case, already appeared in the game's list is
                    // skipped, so each such mod shows up once.
                    if (list.Any(x => string.Equals(x.Guid, guid, StringComparison.OrdinalIgnoreCase))) continue;
                    list.Add(new ModInfo
                    {
                        Name    = info.Metadata.Name ?? guid,
                        Version = info.Metadata.Version == null ? "" : info.Metadata.Version.ToString(),
                        Guid    = guid,
                    });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] bepinex mod list: " + e.Message); }

            // The list is sorted by name, ignoring case, so the published order and the displayed
            // order stay stable between calls.
            _mine = list.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return _mine;
        }

        /// <summary>“NoIngameChatButton” from “NoIngameChatButton - Demod”.</summary>
        internal static string NiceName(string owner)
        {
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    // Keys in PluginInfos are plugin GUIDs. An owner id that matches one
                    // case-insensitively and has a non-empty metadata name returns that name
                    // directly.
                    if (!string.Equals(kv.Key, owner, StringComparison.OrdinalIgnoreCase)) continue;
                    if (kv.Value != null && kv.Value.Metadata != null && !string.IsNullOrEmpty(kv.Value.Metadata.Name))
                        return kv.Value.Metadata.Name;
                }
            }
            catch { }

            // Fallback for ids that are not loaded plugins. It keeps the text after the last dot,
            // turns underscores into spaces and capitalises the first letter, so
            // "com.example.keep_inventory" gives "Keep inventory". If the id ends in a dot, the
            // whole id is kept.
            var o = owner ?? "";
            var dot = o.LastIndexOf('.');
            if (dot >= 0 && dot < o.Length - 1) o = o.Substring(dot + 1);
            o = o.Replace('_', ' ');
            // A null or empty owner is returned unchanged.
            return o.Length == 0 ? owner : char.ToUpperInvariant(o[0]) + o.Substring(1);
        }

        // -------------------------------------------------- clash analysis

        // The options a clashing patch can affect, by the patched
        // "Class.Method".
        private static readonly Dictionary<string, string> Uses = new Dictionary<string, string>
        {
            { "CosmeticShopMachine.Update",                  "Cosmetic token speed" },
            { "ValueScreen.UpdateValue",                     "Cart bank" },
            { "SemiFunc.PlayerGetAllPlayerAvatarWithinRange", "Enemies ignore me" },
            { "SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision", "Enemies ignore me" },
            { "SemiFunc.PlayerGetNearestPlayerAvatarWithinRange", "Enemies ignore me" },
            { "EnemyOnScreen.GetOnScreen",                   "Enemies ignore me" },
            { "EnemyThinMan.SetTarget",                      "Enemies ignore me" },
            { "EnemyVision.VisionTrigger",                   "Enemies ignore me" },
            { "Enemy.SetChaseTarget",                        "Enemies ignore me" },
            { "EnemyDirector.SetInvestigate",                "Enemies ignore me" },
            { "HurtCollider.PlayerHurt",                     "Enemies ignore me" },
            { "ItemGrenade.TickEndRPC",                      "Grenades set each other off" },
            { "ItemBattery.Update",                          "Items never run empty" },
            { "ItemGun.ShootBulletRPC",                      "Gun rules" },
            { "ItemGun.ShootRPC",                            "Gun rules" },
            { "RunManager.SetRunLevel",                      "Next map / Go to a level" },
            { "PlayerController.FixedUpdate",                "Fly and noclip" },
            { "EnemyHealth.Hurt",                            "One-shot" },
            { "PlayerTumble.TumbleSet",                      "No tumbling" },
            { "PhysGrabObjectImpactDetector.DestroyObject",  "Cart recovery" },
            { "NetworkManager.OnPlayerLeftRoom",             "Leaver loot goes to the truck" },
            { "RoundDirector.Update",                        "Cart bank" },
            { "RoundDirector.HaulCheck",                     "Cart bank" },
            { "ExtractionPoint.DestroyTheFirstPhysObjectsInHaulList", "Cart bank pay-out" },
            { "ExtractionPoint.DestroyAllPhysObjectsInHaulList",      "Cart bank pay-out" },
            { "RoundDirector.RequestExtractionPointActivationRPC",    "Late join in a level" },
            { "StatsManager.PlayerInventoryUpdate",          "Extra inventory slots" },
            { "PlayerAvatar.PlayerDeath",                    "Keep inventory" },
            { "PlayerAvatar.PlayerDeathDone",                "Keep inventory" },
            { "MainMenuOpen.Start",                          "Keep inventory" },
            { "StatsManager.ResetAllStats",                  "Extra inventory slots" },
            { "PunManager.SetItemNameLOGIC",                 "Spawned items stay" },
            { "NetworkConnect.OnJoinRoomFailed",             "Join retry" },
            { "PhysGrabBeam.DrawCurve",                      "Error fixes" },
            { "SpectateCamera.StopSpectate",                 "Error fixes" },
            { "SlowWalkerAttack.SuckInListPlayerUpdate",     "Error fixes" },
            { "PlayerHealth.Update",                         "Error fixes" },
            { "PlayerHealth.HurtOther",                      "God mode (other players)" },
            { "ItemReviveItem.Update",                       "Error fixes" },
            { "ItemReviveItem.FixedUpdate",                  "Error fixes" },
            { "EnemySlowMouthAttached.Update",               "Error fixes" },
            { "PhysGrabHinge.Update",                        "Error fixes" },
            { "PhysGrabHinge.FixedUpdate",                   "Error fixes" },
            { "InventoryUI.Awake",                           "Extra inventory slots" },
            { "Inventory.InventorySpotAddAtIndex",           "Extra inventory slots" },
            { "InventorySpot.Update",                        "Extra inventory slots" },
            { "PlayerAvatar.PlayerDeathRPC",                 "Allow their mods" },
            { "PlayerAvatar.ReviveRPC",                      "Allow their mods" },
            { "PlayerAvatar.FinalHealRPC",                   "Allow their mods" },
            { "SteamLobbyManager.LockLobby",                 "Let players join any time" },
            { "SteamLobbyManager.UnlockLobby",               "Let players join any time" },
            { "MenuPageLobby.ButtonStart",                   "Let players join any time" },
            { "PhotonNetwork.CreateRoom",                    "Server name tag" },
            { "PhotonNetwork.JoinOrCreateRoom",              "Server name tag" },
            { "PhotonNetwork.JoinRandomOrCreateRoom",        "Server name tag" },
            { "MenuPageEsc.Start",                           "INVITE button" },
            { "MenuPageServerList.ButtonCreateNew",          "Public lobby saves" },
            { "MenuPageSaves.OnNewGame",                     "Public lobby saves" },
            { "MenuPageSaves.OnLoadGame",                    "Public lobby saves" },
            { "MenuPageSaves.OnGoBack",                      "Public lobby saves" },
            { "StatsManager.SaveFileSave",                   "Public lobby saves" },
            { "DataDirector.SaveDeleteCheck",                "Public lobby saves" },
            { "MenuManager.PagePopUpTextInput",              "Remember server name" },
            { "PlayerAvatar.Spawn",                          "Late join in a level" },
            { "PlayerAvatar.LoadingLevelAnimationCompletedRPC", "Late join in a level" },
            { "EnergyUI.Update",                             "Extraction destroy list" },
        };

        /// <summary>Mod ids we cooperate with. Their patches on our methods
        /// are not a clash.</summary>
        private static readonly string[] Compatible = { "carryfriend", "keepinventory" };

        internal class Clash
        {
            public string Mod;
            public string Does;
            public string Ours;
            public string Where;
            /// <summary>
            /// Only pairs with at least two shared methods reach the list, so ActiveClashes sets
            /// this to 2 for two methods and 3 for three or more.
            /// </summary>
            public int    Risk;   // 0 none, 1 low, 2 medium, 3 high
            public string Why = "";
        }

        /// <summary>
        /// Together with _active this forms a cache. The result is reused for five seconds of
        /// unscaled time, so pausing or slowing the game does not stretch that window.
        /// </summary>
        private static float _activeAt = -999f;
        private static List<Clash> _active;

        /// <summary>Other mods whose Harmony patches overlap ours. Read from
        /// Harmony's own patch records, on the game's method objects.</summary>
        internal static List<Clash> ActiveClashes()
        {
            try
            {
                if (_active != null && Time.unscaledTime - _activeAt < 5f) return _active;

                // Which of their methods each other mod patches.
                var hits = new Dictionary<string, List<string>>();
                // Only methods that this plugin itself patches, under the Harmony id
                // "lobbywarden", are considered. Every other owner of a prefix, postfix,
                // transpiler or finalizer on such a method is recorded against it.
                foreach (var m in Harmony.GetAllPatchedMethods())
                {
                    var info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;

                    // A HashSet counts an owner once per method even if it adds several patch
                    // kinds, so each shared method is counted once per mod.
                    var owners = new HashSet<string>();
                    foreach (var p in info.Prefixes)   owners.Add(p.owner);
                    foreach (var p in info.Postfixes)  owners.Add(p.owner);
                    foreach (var p in info.Transpilers) owners.Add(p.owner);
                    foreach (var p in info.Finalizers) owners.Add(p.owner);

                    if (!owners.Contains("lobbywarden")) continue;

                    foreach (var o in owners)
                    {
                        if (o == "lobbywarden" || string.IsNullOrEmpty(o)) continue;
                        List<string> l;
                        if (!hits.TryGetValue(o, out l)) hits[o] = l = new List<string>();
                        // Names take the "Type.Method" form so they can be looked up in the Uses
                        // table.
                        l.Add((m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name);
                    }
                }

                var list = new List<Clash>();
                foreach (var kv in hits)
                {
                    var methods = kv.Value;
                    var n = methods.Count;
                    // A mod sharing only one method is ignored, and so are mods that
                    // KnownCompatible recognises. For example, a mod patching both
                    // PlayerAvatar.Spawn and EnemyHealth.Hurt gets risk 2.
                    if (n < 2 || KnownCompatible(kv.Key)) continue;

                    list.Add(new Clash
                    {
                        Mod   = NiceName(kv.Key),
                        Does  = "also changes " + string.Join(", ", methods.Take(4).ToArray()) +
                                (n > 4 ? " and " + (n - 4) + " more" : ""),
                        Ours  = "the same game methods as some of the options",
                        Where = "",
                        Risk  = n >= 3 ? 3 : (n == 2 ? 2 : 1),
                        Why   = Explain(methods, n >= 3 ? 3 : (n == 2 ? 2 : 1)),
                    });
                }
                // The list is sorted by risk, highest first. Mods with the same risk do not keep a
                // guaranteed order.
                list.Sort((x, y) => y.Risk.CompareTo(x.Risk));
                _active = list;
                _activeAt = Time.unscaledTime;
            }
            catch { if (_active == null) _active = new List<Clash>(); }
            return _active;
        }

        /// <summary>
        /// Gives the option a patched "Class.Method" affects, or null when it is unknown. The exact
        /// table is tried first, then two broad rules: any PunManager method counts as team
        /// upgrades, and Update or FixedUpdate on a class whose name starts with "Enemy" counts as
        /// enemies ignoring the player.
        /// </summary>
        private static string UseOf(string method)
        {
            string s;
            if (Uses.TryGetValue(method, out s)) return s;

            // The name is split at the first dot. With no dot, or a leading dot, the whole string
            // is treated as the class and the method part is empty.
            var dot = method.IndexOf('.');
            var cls = dot > 0 ? method.Substring(0, dot) : method;
            var nm  = dot > 0 ? method.Substring(dot + 1) : "";

            if (cls == "PunManager") return "Team upgrades";
            if (cls.StartsWith("Enemy", StringComparison.Ordinal) && (nm == "Update" || nm == "FixedUpdate"))
                return "Enemies ignore me";
            return null;
        }

        /// <summary>
        /// Builds the sentence shown for a clash. It lists up to three method names, then up to
        /// four distinct affected options with their effect, worded more strongly when the risk is
        /// 3 or higher.
        /// </summary>
        internal static string Explain(List<string> methods, int risk)
        {
            var names = new List<string>();
            foreach (var m in methods)
            {
                var u = UseOf(m);
                if (!string.IsNullOrEmpty(u) && !names.Contains(u)) names.Add(u);
            }

            // For example, five methods give "Both mods change 5 of the same game methods (a, b, c
            // and 2 more)."
            var what = "Both mods change " + (methods.Count == 1 ? "the same game method (" :
                       (methods.Count + " of the same game methods (")) +
                       string.Join(", ", methods.Take(3).ToArray()) +
                       (methods.Count > 3 ? " and " + (methods.Count - 3) + " more" : "") + ").";

            // When none of the methods maps to a known option, a generic warning is returned
            // instead.
            if (names.Count == 0)
                return what + " Some options of Lobby Warden can stop working or run twice.";

            var effect = string.Join(", ", names.Take(4).ToArray()) + (names.Count > 4 ? " and more" : "");

            return what + (risk >= 3
                ? " This can break: " + effect + ". They may stop working, run twice or be undone by the other mod."
                : " This can affect: " + effect + ". They may stop working or run twice when both mods react.");
        }

        /// <summary>
        /// Any value of 3 or more reads as high risk, and any value below 1 reads as no risk.
        /// </summary>
        internal static string RiskLabel(int r)
        {
            return r >= 3 ? "High risk" : r == 2 ? "Medium risk" : r == 1 ? "Low risk" : "No risk";
        }

        private static bool KnownCompatible(string owner)
        {
            // The id and its display name are both lowercased and stripped of spaces, underscores
            // and hyphens, then searched for a listed id as a substring. For example,
            // "x.keep_inventory" with "Keep inventory" becomes "x.keepinventorykeepinventory",
            // which contains "keepinventory".
            var o = (owner + " " + NiceName(owner)).ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
            foreach (var id in Compatible) if (o.Contains(id)) return true;
            return false;
        }

        /// <summary>Publish the mod list chunked into string properties,
        /// retracting chunks a shorter list no longer needs.</summary>
        internal static void PublishIfNeeded()
        {
            try
            {
                // Outside a room nothing is sent. Clearing _room makes the next room entry
                // publish.
                if (!PhotonNetwork.InRoom) { _room = ""; return; }

                var share = Rules.ShareModList.Value;
                var room  = PhotonNetwork.CurrentRoom.Name;
                var sig   = share ? "on" : "off";
                // Nothing has changed since the last successful publish. Later changes to the mod
                // list are not noticed here, because only the room and the setting are compared.
                if (room == _room && sig == _sig) return;

                var h = NewProps();
                if (h == null) return;

                int chunks = 0;
                if (share)
                {
                    var text = new StringBuilder();
                    var items = new List<string>();
                    // Each item is "name|version" taken from the cached local list, after Clean
                    // has removed the separator characters.
                    foreach (var m in Mine(false))
                        items.Add(Clean(m.Name) + "|" + Clean(m.Version));

                    for (int i = 0; i < items.Count; i++)
                    {
                        var item = items[i];
                        // The +1 allows for the ';' separator. For example, with 175 characters
                        // buffered, a 9-character item gives 185, which is more than 180, so the
                        // buffer is stored as the next chunk and the item starts a new one.
                        if (text.Length + item.Length + 1 > ChunkMax)
                        {
                            h[ChunkKey + chunks] = text.ToString();
                            chunks++;
                            text.Length = 0;
                        }
                        if (text.Length > 0) text.Append(';');
                        text.Append(item);
                    }
                    // The last partly filled chunk is flushed here. An empty list writes no chunks
                    // and sets the count to 0.
                    if (text.Length > 0) { h[ChunkKey + chunks] = text.ToString(); chunks++; }
                    h[CountKey] = chunks;
                }
                else
                {
                    // With sharing off, a null count asks Photon to remove the key. The chunk keys
                    // are removed by the loop below, since chunks stays 0.
                    h[CountKey] = null;
                }

                h[VerKey] = "1.3.0";

                // Indexes from the new count up to the old one are set to null, so peers do not
                // keep showing mods from a longer earlier list.
                for (int i = chunks; i < _prevChunks; i++) h[ChunkKey + i] = null;
                _prevChunks = chunks;

                // _room and _sig are updated only after a successful send, so a failed send is
                // attempted again on the next call.
                if (!SetLocalProps(h)) return;   // not fatal, retried next tick

                _room = room;
                _sig  = sig;
                Plugin.Log.LogInfo("[MODS] " + (share ? "shared my mod list (" + Mine(false).Count + " mods)" : "announced Lobby Warden 1.3.0 (mod list not shared)"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] publish: " + e.Message); }
        }

        // ';' separates items, '|' separates name and version, so
        // normalise anything that could collide with them.
        private static string Clean(string s)
        {
            // A semicolon becomes a comma and a bar becomes a slash, so a name can never split an
            // item or its name/version pair when Read parses it.
            return (s ?? "").Replace(";", ",").Replace("|", "/");
        }

        /// <summary>A new object of PUN's own property dictionary type, so
        /// it is never the player's own instance.</summary>
        internal static IDictionary NewProps()
        {
            try
            {
                var p = PhotonNetwork.LocalPlayer;
                if (p == null) return null;
                var prop = p.GetType().GetProperty("CustomProperties");
                var existing = prop == null ? null : prop.GetValue(p, null);
                // A new instance of the live dictionary's runtime type is created through its
                // parameterless constructor, so it matches what SetCustomProperties expects while
                // edits never touch the player's current properties. It returns null when there is
                // no local player or property.
                return existing == null ? null : (IDictionary)Activator.CreateInstance(existing.GetType());
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] properties: " + e.Message); }
            return null;
        }

        internal static bool SetLocalProps(IDictionary h)
        {
            try
            {
                var p = PhotonNetwork.LocalPlayer;
                if (p == null || h == null) return false;
                // The player's SetCustomProperties method is found by reflection. The first
                // overload by that name is used, and every parameter after the dictionary gets its
                // declared default, or null.
                var m = p.GetType().GetMethods().FirstOrDefault(x => x.Name == "SetCustomProperties");
                if (m == null) { Plugin.Log.LogWarning("[MODS] SetCustomProperties not found"); return false; }

                var ps = m.GetParameters();
                var args = new object[ps.Length];
                args[0] = h;
                for (int i = 1; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                m.Invoke(p, args);
                // True here only means the call returned without throwing.
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] set properties: " + e.Message); }
            return false;
        }

        /// <summary>Every player and what their properties say they run.</summary>
        internal static List<PlayerMods> All()
        {
            var list = new List<PlayerMods>();
            try
            {
                foreach (var p in Game.Players())
                {
                    if (p == null) continue;

                    var pm = new PlayerMods
                    {
                        Player = Game.NameOf(p),
                        Id     = Extras.SteamId(p) ?? "",
                        IsMe   = Game.IsLocal(p),
                    };

                    try
                    {
                        // The properties come from the PhotonView's owner, so a player object
                        // without a view, or without an owner, gives no data beyond its name and
                        // id.
                        var pv = p.GetComponent<PhotonView>();
                        var owner = pv == null ? null : pv.Owner;
                        var dict = owner == null ? null : Props(owner);
                        if (dict != null) Read(dict, pm);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[MODS] read " + pm.Player + ": " + e.Message); }

                    // My own instance: the value in the room's copy can be
                    // stale for a moment, so show what is actually set.
                    if (pm.IsMe && pm.List.Count == 0)
                    {
                        pm.LobbyWarden = true;
                        pm.HtVersion   = "1.3.0";
                        pm.List        = Mine(false).ToList();
                    }

                    list.Add(pm);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MODS] all: " + e.Message); }
            return list;
        }

        /// <summary>A view owner's own property dictionary.</summary>
        internal static IDictionary PropsOf(object owner)
        {
            // Null-safe wrapper over Props for callers outside this class.
            return owner == null ? null : Props(owner);
        }

        private static IDictionary Props(object owner)
        {
            // Reads CustomProperties by reflection. It returns null if the property is missing or
            // its value is not an IDictionary.
            var prop = owner.GetType().GetProperty("CustomProperties");
            return prop == null ? null : prop.GetValue(owner, null) as IDictionary;
        }

        private static void Read(IDictionary dict, PlayerMods pm)
        {
            // Reassemble the chunks in order rather than trusting the count,
            // so a peer that lost one still shows the rest.
            var chunks = new SortedDictionary<int, string>();
            foreach (DictionaryEntry de in dict)
            {
                var key = de.Key as string;
                if (key == null) continue;

                if (key.StartsWith(ChunkKey, StringComparison.Ordinal))
                {
                    int idx;
                    // Keys with a non-numeric suffix or a non-string value are dropped. Parsed
                    // indexes sort numerically in the SortedDictionary, so "lw.m.2" comes before
                    // "lw.m.10" even though the text would sort the other way.
                    if (int.TryParse(key.Substring(ChunkKey.Length), out idx) && de.Value is string)
                        chunks[idx] = (string)de.Value;
                }
                else if (key == VerKey)
                {
                    pm.LobbyWarden = true;
                    pm.HtVersion   = de.Value == null ? "" : de.Value.ToString();
                }
                else if (GameData.ContainsKey(key))
                {
                    pm.GameKeys.Add(key);
                }
                else if (key != CountKey && !key.StartsWith("lw.", StringComparison.Ordinal))
                {
                    pm.RawKeys.Add(key);
                }
            }

            foreach (var v in chunks.Values)
            {
                // Empty items are skipped. A missing '|' gives an empty version, and any text
                // after a second '|' is ignored.
                foreach (var item in v.Split(';'))
                {
                    if (item.Length == 0) continue;
                    var bits = item.Split('|');
                    pm.List.Add(new ModInfo { Name = bits[0], Version = bits.Length > 1 ? bits[1] : "" });
                }
            }

            // Unknown keys are sorted case-insensitively so the display order does not depend on
            // dictionary enumeration order.
            pm.RawKeys.Sort(StringComparer.OrdinalIgnoreCase);
        }
    }
}
