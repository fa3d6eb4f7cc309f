/*
 * Extends the host's charging station so that every battery item in the truck is charged, not only
 * the ones the game already puts on it. A Harmony prefix on ChargingStation.ChargeAreaCheck drops
 * all cached state when the LevelGenerator instance changes. It then rescans every ItemBattery at
 * most once a second and records whether each one counts as in the truck. While chargeFloat is
 * above zero, it adds each eligible battery to the station's itemsCharging list. Bind must run
 * before the prefix, and the skip list is cached in normalized form and rebuilt whenever the
 * SkipItems setting changes.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden
{
    // every item with a battery that is in the truck gets charged by the charging station by itself.
    // a prefix on ChargingStation.ChargeAreaCheck tops the station's itemsCharging list up with all the
    // other batteries in the truck on the host; the game then charges them as usual (only while chargeFloat > 0).
    // items that must not be charged are listed in SkipItems (Map tab > Automatic items recharging).
    // carried items count when the player holding or carrying them is in the truck.
    internal static class AutoRecharge
    {
        /// <summary>
        /// Active tests On for null, so the prefix does nothing until Bind has run.
        /// </summary>
        internal static ConfigEntry<bool> On, InLevels, OnlyInTruck, OncePerVisit, LogIt;
        internal static ConfigEntry<string> Skip;                    // item names, comma separated
        /// <summary>
        /// Cache of normalized skip entries; null means SkipList rebuilds it on its next call.
        /// </summary>
        private static List<string> _skip;
        /// <summary>
        /// Batteries from the last Scan, which may include destroyed objects; Unity's == null
        /// catches those in ChargePre.
        /// </summary>
        private static readonly List<ItemBattery> _all = new List<ItemBattery>();
        /// <summary>
        /// Battery instance id maps to its in-truck state at the last scan; an id missing from the
        /// map counts as out of the truck.
        /// </summary>
        private static readonly Dictionary<int, bool> _inTruck = new Dictionary<int, bool>();
        private static readonly HashSet<int> _charging = new HashSet<int>();     // being charged
        /// <summary>
        /// An id leaves this set when its item is out of the truck at a scan, or when the scene
        /// changes.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();         // full, must leave the truck first
        /// <summary>
        /// Time.time when the next scan is due; 0 forces a scan on the first call after a scene
        /// change.
        /// </summary>
        private static float _scanAt;
        private static List<KeyValuePair<string, string>> _items;   // item name -> display name
        /// <summary>
        /// Instance id of LevelGenerator.Instance at the last call, 0 when there is none; a
        /// different id means a new scene.
        /// </summary>
        private static int _scene;
        /// <summary>
        /// Makes ChargePre log only its first exception, so a failing prefix doesn't log on every
        /// call.
        /// </summary>
        private static bool _err;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("AutoRecharge", "Enabled", false, "Host: everything with a battery in the truck is charged by the charging station by itself (also what players carry in their slots).");
            InLevels = c.Bind("AutoRecharge", "InLevels", true, "Also in a level (the truck in the level), not only in the truck between levels.");
            OnlyInTruck = c.Bind("AutoRecharge", "OnlyInTheTruck", true, "In a level only items in the truck (or carried by a player in the truck) are charged.");
            OncePerVisit = c.Bind("AutoRecharge", "OncePerVisit", true, "An item that was charged full is left alone until it has left the truck (or the next level).");
            Skip = c.Bind("AutoRecharge", "SkipItems", "Rubber Duck", "Items that are never charged by themselves (names, comma separated). Set them with the switches on the Map tab > Automatic items recharging.");
            LogIt = c.Bind("AutoRecharge", "Log", false, "Writes [RECHARGE] lines to the log.");
            // The next IsSkipped call then rebuilds the list from the new value.
            Skip.SettingChanged += (s, e) => _skip = null;
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                var m = AccessTools.Method(typeof(ChargingStation), "ChargeAreaCheck");
                if (m == null)
                {
                    Plugin.Log.LogWarning("[RECHARGE] ChargingStation.ChargeAreaCheck not found - auto recharge cannot work in this game version");
                    return;
                }
                // The prefix returns void, so the original ChargeAreaCheck still runs afterwards
                // with the list this prefix filled.
                h.Patch(m, prefix: new HarmonyMethod(typeof(AutoRecharge), nameof(ChargePre)));
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[RECHARGE] patch: " + ex.Message); }
        }

        /// <summary>
        /// "Item Rubber Duck(Clone)" becomes "Item Rubber Duck", then "item rubber duck", then
        /// "rubber duck", then "rubberduck".
        /// </summary>
        private static string Norm(string s)
        {
            s = (s ?? "").Replace("(Clone)", "").Trim().ToLowerInvariant();
            if (s.StartsWith("item ")) s = s.Substring(5);
            return s.Replace(" ", "");
        }
        private static List<string> SkipList()
        {
            // "Rubber Duck, , rubber duck" gives the single entry "rubberduck"; empty entries are
            // dropped, because Contains would match every name against an empty string.
            return _skip ?? (_skip = (Skip.Value ?? "").Split(',').Select(Norm).Where(x => x.Length > 0).Distinct().ToList());
        }
        private static string NameOf(ItemBattery b)
        {
            try
            {
                var a = b.GetComponent<ItemAttributes>();
                // Prefers the item asset name; the GameObject name may carry "(Clone)", which Norm
                // strips.
                if (a != null && a.item != null) return a.item.name;
            }
            catch { }
            return b.name;
        }
        internal static bool IsSkipped(string itemName)
        {
            var name = Norm(itemName);
            // An empty name is never skipped.
            if (name.Length == 0) return false;
            // Substring match on normalized text, so the entry "rubberduck" also matches
            // "rubberduckbattery".
            foreach (var s in SkipList()) if (name.Contains(s)) return true;   // "Rubber Duck" also covers "Rubber Duck Battery"
            return false;
        }
        internal static void SetSkipped(string itemName, bool skip)
        {
            var name = Norm(itemName);
            // Unskipping "Rubber Duck Battery" also drops the entry "rubberduck", because the name
            // contains it.
            var l = SkipList().Where(s => !name.Contains(s)).ToList();   // entries that already cover this name are dropped, no duplicates
            if (skip) l.Add(name);
            // Entries are stored in normalized form; setting Value raises SettingChanged, which
            // clears the cache too.
            Skip.Value = string.Join(", ", l.ToArray());
            _skip = null;
        }

        // items that have a battery, from every item in the game (StatsManager.itemDictionary).
        // the list is built once and then kept.
        internal static List<KeyValuePair<string, string>> BatteryItems()
        {
            // An empty list is not kept, so a call made before StatsManager is ready is tried
            // again later.
            if (_items != null && _items.Count > 0) return _items;
            var l = new List<KeyValuePair<string, string>>();
            try
            {
                var sm = StatsManager.instance;
                if (sm == null || sm.itemDictionary == null) return l;
                foreach (var it in sm.itemDictionary.Values)
                {
                    if (it == null || it.prefab == null) continue;
                    GameObject prefab = null;
                    // If reading the prefab throws, prefab stays null and the item is left out.
                    try { prefab = it.prefab.Prefab; } catch { }
                    // includeInactive is true, so batteries on inactive child objects still count.
                    if (prefab == null || prefab.GetComponentInChildren<ItemBattery>(true) == null) continue;
                    var asset = it.name;
                    l.Add(new KeyValuePair<string, string>(asset, Spawner.ShortItemName(asset)));
                }
                // Sorted by display name, ignoring case.
                l.Sort((a, b) => string.Compare(a.Value, b.Value, System.StringComparison.OrdinalIgnoreCase));
                if (l.Count > 0) Plugin.Log.LogInfo("[RECHARGE] " + l.Count + " item(s) with a battery in the game's list");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[RECHARGE] item list: " + ex.Message); }
            _items = l;
            return l;
        }

        internal static bool Active { get { return On != null && On.Value && Game.IsHost(); } }

        internal static void ChargePre(ChargingStation __instance)
        {
            try
            {
                if (!Active || __instance == null) return;
                // The station is never topped up in the shop; in a level only when InLevels is on;
                // any other run state is ignored.
                if (SemiFunc.RunIsShop()) return;
                bool lobby = SemiFunc.RunIsLobby();
                if (!lobby && (!InLevels.Value || !SemiFunc.RunIsLevel())) return;

                int scene = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
                if (scene != _scene)
                {
                    _scene = scene;
                    // A new scene clears the charging and done marks too, so OncePerVisit marks
                    // end with the level.
                    _all.Clear(); _inTruck.Clear(); _charging.Clear(); _done.Clear();
                    _scanAt = 0f;
                }
                if (Time.time >= _scanAt)
                {
                    // Scanning happens before the chargeFloat check, so in-truck data stays
                    // current while the station is idle.
                    _scanAt = Time.time + 1f;      // battery list + where the items are; re-looking at them is not cheap
                    Scan(lobby);
                }
                if (__instance.chargeFloat <= 0f) return;     // the station is not charging
                var charging = __instance.itemsCharging;
                if (charging == null) return;
                bool once = OncePerVisit.Value;
                foreach (var b in _all)
                {
                    if (b == null) continue;
                    int id = b.GetInstanceID();
                    bool inTruck;
                    // Out of the truck or not yet scanned: both marks are removed, so the item can
                    // be charged again when it comes back.
                    if (!_inTruck.TryGetValue(id, out inTruck) || !inTruck) { _done.Remove(id); _charging.Remove(id); continue; }
                    if (IsSkipped(NameOf(b))) continue;
                    if (b.batteryLife >= 100f)
                    {
                        // Only an item this code marked as charging becomes done; one that was
                        // already full on arrival is never added to _done.
                        if (_charging.Remove(id))
                        {
                            if (once) _done.Add(id);
                            if (LogIt.Value) Plugin.Log.LogInfo("[RECHARGE] " + Spawner.ShortItemName(NameOf(b)) + " is full");
                        }
                        continue;
                    }
                    if (once && _done.Contains(id)) continue;
                    // The Contains check keeps the battery from being added to the station's list
                    // twice.
                    if (!charging.Contains(b)) charging.Add(b);
                    // HashSet.Add returns true only on first insertion, so each charge start is
                    // logged once.
                    if (_charging.Add(id) && LogIt.Value)
                        Plugin.Log.LogInfo("[RECHARGE] charging " + Spawner.ShortItemName(NameOf(b)) + " (" + Mathf.RoundToInt(b.batteryLife) + "%)");
                }
            }
            catch (System.Exception ex) { if (!_err) { _err = true; Plugin.Log.LogWarning("[RECHARGE] " + ex.Message); } }
        }

        private static void Scan(bool lobby)
        {
            _all.Clear();
            // FindObjectsByType with only a sort mode excludes inactive objects.
            _all.AddRange(Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None));
            _inTruck.Clear();
            // In the lobby, or with OnlyInTheTruck off, every battery counts as in the truck
            // without a position check.
            bool want = lobby || !OnlyInTruck.Value;
            foreach (var b in _all)
                if (b != null) _inTruck[b.GetInstanceID()] = want || InTruck(b);
        }

        private static bool InTruck(ItemBattery b)
        {
            try
            {
                // where the item is
                RoomVolume rv;
                Vector3 bounds;
                // The item counts as in the truck when the room volume at its position has Truck
                // set.
                if (SemiFunc.GetRoomVolumeAtPosition(b.transform.position, out rv, out bounds) && rv != null && rv.Truck) return true;
            }
            catch { }
            try
            {
                // carried items: where the player holding it is
                var eq = b.GetComponent<ItemEquippable>();
                // An equipped item takes the in-truck state of the player whose photon ViewID
                // equals ownerPlayerId; if no player matches, the grab check below is tried.
                if (eq != null && eq.isEquipped)
                {
                    int owner = Game.Get<int>(eq, "ownerPlayerId", -1);
                    foreach (var pa in Game.Players())
                        if (pa != null && pa.photonView != null && pa.photonView.ViewID == owner)
                            return pa.RoomVolumeCheck != null && pa.RoomVolumeCheck.inTruck;
                }
                var pgo = b.GetComponent<PhysGrabObject>();
                // With several players grabbing, one grabber in the truck is enough.
                if (pgo != null && pgo.playerGrabbing != null)
                    foreach (var g in pgo.playerGrabbing)
                        if (g != null && g.playerAvatar != null && g.playerAvatar.RoomVolumeCheck != null && g.playerAvatar.RoomVolumeCheck.inTruck)
                            return true;
            }
            catch { }
            // Reached when neither lookup succeeds or both throw.
            return false;
        }
    }
}
