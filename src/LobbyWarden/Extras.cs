using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;
using Object = UnityEngine.Object;

namespace LobbyWarden
{
    // Player-upgrade, money, run-level, item-finder, module-destroy and groups —
    // the action layer behind the extras window.
    internal static class Extras
    {
        // in-game names (used for the RPC/STAT envelope) -> the menu's names
        private static readonly Dictionary<string, string> Display = new() {
            { "Health", "Health" }, { "Stamina", "Stamina" }, { "ExtraJump", "Extra Jump" },
            { "Launch", "Tumble Launch" }, { "TumbleClimb", "Tumble Climb" }, { "TumbleWings", "Tumble Wings" },
            { "Speed", "Sprint Speed" }, { "CrouchRest", "Crouch Rest" }, { "Strength", "Strength" },
            { "Throw", "Throw" }, { "Range", "Range" }, { "MapPlayerCount", "Map Player Count" },
            { "DeathHeadBattery", "Death Head Battery" }
        };
        internal static readonly string[] UpgradeNames = { "Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb", "TumbleWings",
            "Speed", "CrouchRest", "Strength", "Throw", "Range", "MapPlayerCount", "DeathHeadBattery" };
        internal static readonly Dictionary<string, string> Methods = new() {
            { "Health", "UpgradePlayerHealth" }, { "Stamina", "UpgradePlayerEnergy" }, { "ExtraJump", "UpgradePlayerExtraJump" },
            { "Launch", "UpgradePlayerTumbleLaunch" }, { "TumbleClimb", "UpgradePlayerTumbleClimb" }, { "TumbleWings", "UpgradePlayerTumbleWings" },
            { "Speed", "UpgradePlayerSprintSpeed" }, { "CrouchRest", "UpgradePlayerCrouchRest" }, { "Strength", "UpgradePlayerGrabStrength" },
            { "Throw", "UpgradePlayerThrowStrength" }, { "Range", "UpgradePlayerGrabRange" }, { "MapPlayerCount", "UpgradeMapPlayerCount" },
            { "DeathHeadBattery", "UpgradeDeathHeadBattery" }
        };

        private static HashSet<string> _upNames;
        /// <summary>
        /// Null and unknown names come back unchanged.
        /// </summary>
        internal static string Pretty(string name) => name != null && Display.TryGetValue(name, out var p) ? p : name;
        /// <summary>
        /// The set is built on first use. It matches both the in-game and the menu names, in any
        /// letter case, so "extra jump" and "ExtraJump" both count.
        /// </summary>
        internal static bool IsUpgradeName(string s) => (_upNames ??= new HashSet<string>(
            System.Linq.Enumerable.Concat(Display.Values, Display.Keys), StringComparer.OrdinalIgnoreCase)).Contains(s);

        internal static bool InShare;                // set while our own upgrade grants are being sent
        internal static float LastGrant;             // when the last upgrade left this client

        internal static string SteamId(PlayerAvatar p)
        {
            // A missing field or a failed read gives null. Upgrade then refuses the player.
            try { var f = Game.FieldOf(typeof(PlayerAvatar), "steamID"); return f == null ? null : (string)f.GetValue(p); }
            catch { return null; }
        }

        // ---- grant ranges (basis for SyncTeam) ----
        // one per (player, type): how much of his level did THIS client grant in person
        private static readonly Dictionary<string, int> _private = new();
        private static string GrantKey(string id, string name) => id + "|" + name;
        // how much of his level is from THIS client (cleared upgrades do not count)
        internal static int PrivateLevel(string id, string name) =>
            _private.TryGetValue(GrantKey(id, name), out var v) && v > 0 ? v : 0;
        // his level without the part this client granted
        internal static int TeamLevelById(string id, string name) =>
            Math.Max(0, UpgradeLevelById(id, name) - PrivateLevel(id, name));
        /// <summary>The file restored the level and with it the file's own share - old counters no longer fit.</summary>
        internal static void ForgetPrivate() { _private.Clear(); _mine.Clear(); }

        // ---- "mine" marker: lets the menu trust its own RPCs without knowing the level ----
        private static readonly Dictionary<string, float> _mine = new(); // id|name -> marker valid until
        internal static bool FromMenu(string id, string name)
        {
            try { var k = GrantKey(id, name); if (!_mine.TryGetValue(k, out var until)) return false;
                // An expired marker is removed the moment it is read.
                if (Time.unscaledTime > until) { _mine.Remove(k); return false; } return true; }
            catch { return false; }
        }
        // a menu grant is marked for 10 s and added to this client's own share
        private static void MarkMine(string id, string name, int amount)
        {
            try {
                // Unscaled time keeps the 10 s window the same when the game's time scale changes.
                _mine[GrantKey(id, name)] = Time.unscaledTime + 10f;
                var k = GrantKey(id, name);
                // The share is floored at 0, so a clear bigger than this client's grants cannot go
                // negative: 2 plus -5 stores 0.
                _private.TryGetValue(k, out var mine); _private[k] = Math.Max(0, mine + amount);
                // Only expired markers are pruned, so while many markers are live the count can
                // stay above 256.
                if (_mine.Count > 256) foreach (var k2 in _mine.Where(x => Time.unscaledTime > x.Value).Select(x => x.Key).ToList()) _mine.Remove(k2);
            } catch { }
        }

        /// <summary>The one upgrade change used by the menu, the survival layer and SyncTeam. The host alone grants.</summary>
        internal static bool Upgrade(PlayerAvatar p, string name, int amount, bool fromMenu = false)
        {
            try {
                // stats are host-owned: guests see the change live but the next RunStats snapshot resets it - say so honestly
                if (!Game.IsHost()) { Plugin.Log.LogWarning("[UP] blocked: only the host can change upgrades"); return false; }
                var id = SteamId(p);
                if (string.IsNullOrEmpty(id)) { Plugin.Log.LogWarning("[UP] no steam id for " + Game.NameOf(p)); return false; }
                if (!Methods.ContainsKey(name)) return false; // unknown name -> no call
                var pun = PunManager.instance;
                if (pun == null) { Plugin.Log.LogWarning("[UP] no PunManager"); return false; }
                // never past the cap the host set as the rule
                if (amount > 0) { int cap = RulePatches.HostCap(name);
                    // A positive grant is capped by the host rule, and a cap of 0 or less means no
                    // cap. At or above the cap it returns true without sending, so callers see
                    // success. Otherwise the amount is cut to what is left: cap 5, level 3, +4
                    // becomes +2. Negative amounts are never capped.
                    if (cap > 0) { int now = UpgradeLevelById(id, name); if (now >= cap) return true; amount = Math.Min(amount, cap - now); } }
                // The mark happens after the cap, so this client's share counts only what is
                // actually sent.
                if (fromMenu) MarkMine(id, name, amount);
                // The previous value is saved and restored in the finally, so a nested call keeps
                // the outer state, even when the send throws.
                bool wasShare = InShare; InShare = true;
                LastGrant = Time.unscaledTime;
                try {
                    // The RPC goes to All, so the host applies the change too. Offline, the same
                    // handler is called directly with an empty message info.
                    if (SemiFunc.IsMultiplayer()) { var view = pun.GetComponent<PhotonView>(); if (view == null) { Plugin.Log.LogWarning("[UP] PunManager has no PhotonView"); return false; } view.RPC("TesterUpgradeCommandRPC", RpcTarget.All, id, name, amount); }
                    else pun.TesterUpgradeCommandRPC(id, name, amount, default(PhotonMessageInfo));
                } finally { InShare = wasShare; }
                Plugin.Log.LogInfo("[UP] " + Game.NameOf(p) + " " + name + " " + (amount >= 0 ? "+" : "") + amount);
                return true;
            } catch (Exception e) { Plugin.Log.LogWarning("[UP] " + name + ": " + e.Message); return false; }
        }

        internal static int UpgradeLevel(PlayerAvatar p, string name) => UpgradeLevelById(SteamId(p), name);
        internal static int UpgradeLevelById(string id, string name)
        {
            try {
                // The stats table is read by reflection under "playerUpgrade" + name. A missing
                // table, type or player reads as 0, and the cap check then treats the level as 0
                // too.
                var dod = (Dictionary<string, Dictionary<string, int>>)AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries").GetValue(StatsManager.instance);
                return dod.TryGetValue("playerUpgrade" + name, out var d) && d.TryGetValue(id, out var lvl) ? lvl : 0;
            } catch { return 0; }
        }

        internal static void ClearUpgrades(PlayerAvatar p, bool fromMenu = false)
        {
            // Each non-zero level is sent as its own negative. Levels already at 0 send nothing.
            foreach (var u in UpgradeNames) { var cur = UpgradeLevel(p, u); if (cur > 0) Upgrade(p, u, -cur, fromMenu); }
        }

        /// <summary>Brings me to the whole levels the host granted me. Used at a clear, when I step out of SyncTeam,
        /// and when an old download ADDED levels (the counters were empty then and a clear would wipe them).</summary>
        internal static void ClearToTeam(PlayerAvatar me)
        {
            try {
                var id = SteamId(me);
                // With no steam id there is no share to compare with, so everything is cleared to
                // 0.
                if (string.IsNullOrEmpty(id)) { ClearUpgrades(me, true); return; }
                bool share = Rules.SharedUpgrades != null && Rules.SharedUpgrades.Value;
                var all = Game.Players(); var note = new List<string>();
                foreach (var u in UpgradeNames) {
                    int team = 0;
                    // the team's share - the host's rules decide, exclusions keep their own level
                    if (share && !Cfg.ShareExcluded(u)) foreach (var q in all) { var qid = q != null ? SteamId(q) : null;
                        if (!string.IsNullOrEmpty(qid)) team = Math.Max(team, TeamLevelById(qid, u)); }
                    int mine = UpgradeLevelById(id, u);
                    // One call moves the level by the difference, up or down. Equal levels send
                    // nothing.
                    if (mine != team) Upgrade(me, u, team - mine, true);
                    // everything above the team's share is mine now: my grants are zero - the file's share carries the rest
                    _private[GrantKey(id, u)] = 0;
                    if (team > 0) note.Add(Pretty(u) + " " + team);
                }
                Plugin.Log.LogInfo("[UP] cleared my upgrades" + (note.Count > 0 ? "; back to the team's: " + string.Join(", ", note) : " (all 0)"));
            } catch (Exception e) { Plugin.Log.LogWarning("[UP] clear: " + e.Message); }
        }
        internal static bool AllUpgrades(PlayerAvatar p, int amount, bool fromMenu = false)
        {
            // The operator is |= and not ||, so every upgrade is tried even after one succeeds.
            // The result is true if any call succeeded.
            bool any = false; foreach (var u in UpgradeNames) any |= Upgrade(p, u, amount, fromMenu); return any;
        }

        // ---- money: host sets the run bank (stored in thousands, 25000 = $25M) ----
        internal static bool SetCash(int thousands)
        {
            if (!Game.IsHost()) return false;
            // A negative amount is stored as 0. FetchCurrency makes the on-screen bank show the
            // new value.
            try { SemiFunc.StatSetRunCurrency(Mathf.Max(0, thousands));
                var cu = CurrencyUI.instance; if (cu != null) cu.FetchCurrency();
                Plugin.Log.LogInfo("[ME] cash set to " + thousands + "K"); return true; }
            catch (Exception e) { Plugin.Log.LogWarning("[ME] cash: " + e.Message); return false; }
        }

        // ---- level: run depth and the next shop, same envelope as the game's level command ----
        // The number is showed 1-based everywhere: levels already completed = menu number - 1.
        internal static bool SetLevel(int level)
        {
            if (!Game.IsHost()) return false;
            try {
                var rm = RunManager.instance; if (rm == null) return false;
                // The menu is 1-based: 5 stores 4 levels completed. A value of 0 or below is
                // treated as 1, which stores 0.
                int completed = Mathf.Max(1, level) - 1;
                // Both the counter and the run stat are written before the change, so the shop
                // that loads next sees the new depth.
                rm.levelsCompleted = completed;              // game's own level command writes this directly
                SemiFunc.StatSetRunLevel(completed);
                rm.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
                Plugin.Log.LogInfo("[ME] level set to " + level + " (sent to shop)");
                return true;
            } catch (Exception e) { Plugin.Log.LogWarning("[ME] level: " + e.Message); return false; }
        }

        // ---- module doors: destroy (item stays) ----
        internal static int DestroyDoors()
        {
            int n = 0;
            try {
                foreach (var h in Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None)) {
                    if (h == null) continue;
                    // Each door has its own try, so one failing hinge does not stop the rest. Only
                    // hinges that did not throw are counted.
                    try { h.DestroyHinge(); n++; } catch { }
                }
            } catch (Exception e) { Plugin.Log.LogWarning("[WORLD] doors: " + e.Message); }
            return n;
        }

        internal static bool NextLevel()
        {
            // A missing RunManager throws here and comes back as false.
            try { RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal); return true; }
            catch (Exception e) { Plugin.Log.LogWarning("[WORLD] next level: " + e.Message); return false; }
        }

        // ---- item finder: ItemAttributes carry all shop items; group by item type ----
        internal static readonly string[] ItemCategories = { "Melee", "Guns", "Grenades", "Mines", "Void Staff", "Drones", "Orbs",
            "Carts", "Upgrades", "Health", "Crystals", "Hauler / Scout", "Tools" };
        /// <summary>
        /// Any type not listed falls under "Tools". Both cart kinds share "Carts".
        /// </summary>
        internal static string CategoryOf(SemiFunc.itemType t) => t switch {
            SemiFunc.itemType.melee => "Melee",
            SemiFunc.itemType.gun => "Guns",
            SemiFunc.itemType.grenade => "Grenades",
            SemiFunc.itemType.mine => "Mines",
            SemiFunc.itemType.staff => "Void Staff",
            SemiFunc.itemType.drone => "Drones",
            SemiFunc.itemType.orb => "Orbs",
            SemiFunc.itemType.cart or SemiFunc.itemType.pocket_cart => "Carts",
            SemiFunc.itemType.item_upgrade or SemiFunc.itemType.player_upgrade => "Upgrades",
            SemiFunc.itemType.healthPack => "Health",
            SemiFunc.itemType.power_crystal => "Crystals",
            SemiFunc.itemType.hauler => "Hauler / Scout",
            _ => "Tools",
        };
        // ---- reward tokens: give / take the game's own reward-token list (saved to the file) ----
        internal static int GiveCosmeticTokens(SemiFunc.Rarity rarity, int amount)
        {
            try {
                var mm = MetaManager.instance;
                if (mm == null) { Plugin.Log.LogWarning("[TOKENS] no MetaManager (not in a run?)"); return 0; }
                var list = Game.Get<List<int>>(mm, "cosmeticTokens", null);
                if (list == null) { Plugin.Log.LogWarning("[TOKENS] the game's token list was not found"); return 0; }
                // The amount is clamped to 1..999, so 0 or a negative number still gives one
                // token.
                int n = Mathf.Clamp(amount, 1, 999);
                // Each token is stored as the rarity's int value.
                for (int i = 0; i < n; i++) list.Add((int)rarity);
                // make the counter on the token shelf show them right away, and keep them in the file
                try { if (CosmeticTokenUI.instance != null) CosmeticTokenUI.instance.Setup(); } catch { }
                // A failed save is only logged. The tokens stay in the list and the count is still
                // returned.
                try { mm.Save(); } catch (Exception e) { Plugin.Log.LogWarning("[TOKENS] save: " + e.Message); }
                Plugin.Log.LogInfo("[TOKENS] gave yourself " + n + " " + rarity + " token(s) (now " + list.Count + " in total)");
                return n;
            } catch (Exception e) { Plugin.Log.LogWarning("[TOKENS] " + e.Message); return 0; }
        }

        /// <summary>Removes up to <paramref name="amount"/> tokens of the given rarity. Returns how many went.</summary>
        internal static int TakeCosmeticTokens(SemiFunc.Rarity rarity, int amount)
        {
            try {
                var mm = MetaManager.instance; if (mm == null) return 0;
                var list = Game.Get<List<int>>(mm, "cosmeticTokens", null); if (list == null) return 0;
                int want = Mathf.Clamp(amount, 1, 999), gone = 0;
                // Walking backwards keeps RemoveAt from shifting entries not yet visited. If too
                // few tokens of that rarity exist, fewer are removed.
                for (int i = list.Count - 1; i >= 0 && gone < want; i--)
                    if (list[i] == (int)rarity) { list.RemoveAt(i); gone++; }
                // The display is refreshed and the file saved only when something was removed.
                if (gone > 0) { try { if (CosmeticTokenUI.instance != null) CosmeticTokenUI.instance.Setup(); } catch { }
                    try { mm.Save(); } catch (Exception e) { Plugin.Log.LogWarning("[TOKENS] save: " + e.Message); } }
                Plugin.Log.LogInfo("[TOKENS] took " + gone + " " + rarity + " token(s) away (now " + list.Count + " in total)");
                return gone;
            } catch (Exception e) { Plugin.Log.LogWarning("[TOKENS] " + e.Message); return 0; }
        }

        // friendly labels for groups whose key is not a readable name
        internal static string GroupLabel(string g) => g switch {
            "Orbs" => "Monster soul orbs",
            "Crates" => "Cosmetic boxes",
            _ => g,
        };

        // What finding a whole group means: "Valuables" reads the shared value floor (sized=false: no floor),
        // "Crates" reads crate components, "Orbs" the soul orbs, the rest read the item type.
        internal static readonly string[] Groups = { "Valuables", "Orbs", "Weapons", "Carts", "Crates", "Other" };
        internal static List<PhysGrabObject> FindGroup(string group, bool sized = true)
        {
            // When unsized, a floor of 0 is passed, so every valuable is found.
            if (group == "Valuables") return Game.FindValuables(sized ? Plugin.ValuableFilter.Value : 0, false);
            if (group == "Crates") return FindCrates();
            if (group == "Orbs") return Game.FindSoulOrbs();
            // Shop-bought orbs are merged into "Other", which keeps the "Orbs" group for soul orbs
            // alone.
            if (group == "Other") { var o = FindItems("Other"); o.AddRange(FindItems("ShopOrbs")); return o; }
            // "Weapons" and "Carts" go through GroupOf. Any other name matches no item and gives
            // an empty list.
            return FindItems(group);
        }

        /// <summary>
        /// Every cosmetic reward crate in the level. The grab object sits on the crate itself or on a parent,
        /// so both are searched, and a crate is not added twice.
        /// </summary>
        internal static List<PhysGrabObject> FindCrates()
        {
            var list = new List<PhysGrabObject>();
            try {
                foreach (var cw in Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None)) {
                    if (cw == null) continue;
                    var pg = cw.GetComponent<PhysGrabObject>();
                    if (pg == null) pg = cw.GetComponentInParent<PhysGrabObject>();
                    // The Contains check keeps one entry when several crate parts share a parent
                    // grab object.
                    if (pg != null && !list.Contains(pg)) list.Add(pg);
                }
            } catch (Exception e) { Plugin.Log.LogWarning("[WORLD] FindCrates: " + e.Message); }
            return list;
        }

        /// <summary>Every cash bag in the level, carried or not. The game counts them into the exit quota.</summary>
        internal static List<PhysGrabObject> FindCashBags()
        {
            var list = new List<PhysGrabObject>();
            try {
                foreach (var mv in Object.FindObjectsByType<MoneyValuable>(FindObjectsSortMode.None)) {
                    if (mv == null) continue;
                    var pg = mv.GetComponent<PhysGrabObject>() ?? mv.GetComponentInParent<PhysGrabObject>();
                    if (pg != null && !list.Contains(pg)) list.Add(pg);
                }
                foreach (var sv in Object.FindObjectsByType<SurplusValuable>(FindObjectsSortMode.None)) {
                    if (sv == null) continue;
                    var pg = sv.GetComponent<PhysGrabObject>() ?? sv.GetComponentInParent<PhysGrabObject>();
                    // The list is shared across both searches, so a bag that carries both
                    // components is listed once.
                    if (pg != null && !list.Contains(pg)) list.Add(pg);
                }
            } catch (Exception e) { Plugin.Log.LogWarning("[WORLD] FindCashBags: " + e.Message); }
            return list;
        }

        internal static List<PhysGrabObject> FindItems(string group)
        {
            var list = new List<PhysGrabObject>();
            try {
                foreach (var a in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
                    if (a != null && a.item != null && GroupOf(a.item.itemType) == group) {
                        // Only a grab object on the same object counts. Parents are not searched
                        // here, unlike for crates and bags.
                        var pg = a.GetComponent<PhysGrabObject>(); if (pg != null) list.Add(pg);
                    }
            } catch (Exception e) { Plugin.Log.LogWarning("[WORLD] FindItems: " + e.Message); }
            return list;
        }

        // group of an item type, one level above the category: Weapons/Carts/ShopOrbs/Other
        internal static string GroupOf(SemiFunc.itemType t) => t switch {
            SemiFunc.itemType.orb => "ShopOrbs",
            SemiFunc.itemType.grenade or SemiFunc.itemType.melee or SemiFunc.itemType.gun
                or SemiFunc.itemType.mine or SemiFunc.itemType.staff => "Weapons",
            SemiFunc.itemType.cart or SemiFunc.itemType.pocket_cart => "Carts",
            _ => "Other",
        };
    }
}
