/*
 * Adds three options to the game through Harmony patches and polled ticks: every valuable is put
 * on the local map, the items other players hold in their inventory slots are read, and
 * bought-item counts are restored before the truck is filled. Bind must run before Apply and Tick
 * so that the config entries exist, and every handler also checks them for null. LevelDonePost,
 * Tick, ValuableStartPost, MarkAllLoot and HideModLoot share the loot state (_modShown and the
 * _loot schedule fields), so turning the option off can undo only what the mod itself marked. The
 * slot readers share one cache that is refreshed at most every 0.25 seconds. The bought-item
 * patches keep a per-item count in _bought, which BeforeTruckPre writes back into the game's
 * purchase table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden
{
    internal static class MoreTools
    {
        /// <summary>
        /// The three switches stay null until Bind runs, which is why every reader checks them for
        /// null before reading Value.
        /// </summary>
        internal static ConfigEntry<bool> LootOnMap, SlotView, KeepBought;

        // ---- config entry ----
        internal static void Bind(ConfigFile c)
        {
            LootOnMap = c.Bind("Valuables", "AllLootOnMap", true,
                "Every valuable is marked as found and shows on your map from the start of the level. Only your own map.");
            // On the first run this flag is false, so LootOnMap is forced on and the flag is
            // stored as true; a user who switches the loot map off later keeps that choice on
            // later starts.
            var once = c.Bind("Valuables", "AllLootOnMapDefaultOnce", false,
                "Internal: All loot on the map was switched on once as the new default.");
            // This runs before the SettingChanged handler is attached below, so forcing the value
            // here neither marks loot nor logs anything.
            if (!once.Value) { once.Value = true; LootOnMap.Value = true; }
            LootOnMap.SettingChanged += (s, e) =>
            {
                try
                {
                    // Outside a level there is nothing to mark or hide; the next level's
                    // LevelDonePost and Tick read the current value anyway.
                    if (!Game.InLevel()) return;
                    Plugin.Log.LogInfo(LootOnMap.Value
                        ? "[LOOTMAP] switched on: " + MarkAllLoot() + " valuable(s) put on the map"
                        : "[LOOTMAP] switched off: " + HideModLoot() + " valuable(s) the mod had shown are off your map again (the loot you had seen yourself stays)");
                }
                catch { }
            };
            SlotView = c.Bind("Moderation", "ShowPlayerSlots", false,
                "Host: the Players tab and the standalone panel show what every player carries in his inventory slots.");
            KeepBought = c.Bind("Rules", "KeepBoughtItems", false,
                "Host: bought items stay bought. When the game lowers the count of something that was bought (and not used), it is put back before the truck is filled.");
        }

        /// <summary>
        /// Each patch goes through Try on its own, so a method the game lacks costs only that one
        /// feature and is logged.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            // round start and loot
            Try(h, typeof(LevelGenerator), "GenerateDone", null, nameof(LevelDonePost));
            // This postfix catches valuables that start after generation; the handler skips
            // earlier ones, which MarkAllLoot covers.
            Try(h, typeof(ValuableObject), "Start", null, nameof(ValuableStartPost));
            // bought items: count after a purchase / removal, so a used or returned item is not restored
            Try(h, typeof(StatsManager), "ItemPurchase", null, nameof(BoughtPost));
            Try(h, typeof(StatsManager), "SetItemPurchase", null, nameof(BoughtSetPost));
            // The prefix stores the count before removal and the postfix compares it afterwards,
            // so only a real change updates _bought.
            Try(h, typeof(StatsManager), "ItemRemove", nameof(RemovePre), nameof(RemovePost));
            Try(h, typeof(ItemUpgrade), "PlayerUpgrade", nameof(UpgradeUsePre), nameof(UpgradeUsePost));
            Try(h, typeof(StatsManager), "ResetAllStats", null, nameof(StatsResetPost));
            // A prefix, so BeforeTruckPre can restore counts before the game reads its purchased
            // items.
            Try(h, typeof(ItemManager), "GetPurchasedItems", nameof(BeforeTruckPre), null);
        }

        private static void Try(Harmony h, Type t, string method, string pre, string post)
        {
            try
            {
                // AccessTools.Method also finds non-public methods and returns null on a miss,
                // which is logged instead of thrown.
                var m = AccessTools.Method(t, method);
                if (m == null) { Plugin.Log.LogWarning("[TOOLS] method not found: " + t.Name + "." + method); return; }
                // The prefix and postfix names refer to static methods of this class; a null name
                // leaves that side unpatched.
                h.Patch(m,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(MoreTools), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(MoreTools), post));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TOOLS] could not patch " + t.Name + "." + method + ": " + e.Message); }
        }

        /// <summary>Switched off: every valuable the mod had marked is unmarked again and its marker is removed from the map.</summary>
        internal static int HideModLoot()
        {
            // Counts every non-null valuable in _modShown, whether or not a marker was found for
            // it.
            int hidden = 0;
            try
            {
                // FindObjectsOfTypeAll also returns objects outside loaded scenes; the scene check
                // keeps only scene markers, so prefabs are never destroyed.
                var valid = Resources.FindObjectsOfTypeAll<MapValuable>().Where(x => x != null && x.gameObject.scene.IsValid()).ToList();
                foreach (var v in _modShown)
                {
                    if (v == null) continue;
                    // Only valuables the mod itself switched from undiscovered are in _modShown,
                    // so loot the player had found stays marked.
                    Game.Set(v, "discovered", false);
                    Game.Set(v, "discoveredReminder", false);
                    foreach (var mv in valid)
                        if (mv != null && mv.target == v) UnityEngine.Object.Destroy(mv.gameObject);
                    hidden++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOOTMAP] hide: " + e.Message); }
            // The set is cleared even when an exception stopped the loop, so a later switch-on
            // starts from an empty set.
            _modShown.Clear();
            return hidden;
        }

        // a new round: forget what the mod had shown and, when the loot map is
        // switched on, mark the new round's loot as soon as the level is generated.
        // A valuable that appears later is caught by ValuableStartPost.
        internal static void LevelDonePost()
        {
            // The previous level's set is dropped first, so HideModLoot never reaches back into an
            // earlier round.
            _modShown.Clear();
            try
            {
                if (LootOnMap != null && LootOnMap.Value)
                    Plugin.Log.LogInfo("[LOOTMAP] level ready: " + MarkAllLoot() + " valuable(s) put on the map");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOOTMAP] " + e.Message); }
        }

        /// <summary>
        /// Holds the valuables that MarkLoot changed from undiscovered to discovered in this level;
        /// it is the only record HideModLoot uses to undo the marking.
        /// </summary>
        private static readonly HashSet<ValuableObject> _modShown = new HashSet<ValuableObject>();
        // seconds after the level is generated at which the loot is marked again
        private static readonly float[] LootAt = { 0.5f, 2f, 5f, 10f };
        /// <summary>
        /// _lootLevel is the instance id of the LevelGenerator whose schedule is running, and 0
        /// means no level; _lootStep is the next index into LootAt; _lootStart is the Time.time at
        /// which that generator was first seen.
        /// </summary>
        private static int _lootLevel;
        private static int _lootStep;
        private static float _lootStart;

        /// <summary>Marks the loot again at the times in LootAt after a level is generated,
        /// once per level.</summary>
        internal static void Tick()
        {
            // Any exception moves _lootStep past the end of LootAt, so a failing level stops
            // retrying until a new generator appears.
            try
            {
                if (LootOnMap == null || !LootOnMap.Value) return;
                var lg = LevelGenerator.Instance;
                // Leaving the level resets the id, so coming back to the same generator object
                // restarts the schedule.
                if (lg == null || !lg.Generated || !Game.InLevel()) { _lootLevel = 0; return; }
                int id = lg.GetInstanceID();
                // A new generator starts the schedule. If it is first seen at Time.time 100,
                // marking runs at 100.5, 102, 105 and 110.
                if (id != _lootLevel) { _lootLevel = id; _lootStart = Time.time; _lootStep = 0; }
                // One step runs per call at most, so when several times have passed at once the
                // remaining steps catch up over the following calls.
                if (_lootStep >= LootAt.Length || Time.time - _lootStart < LootAt[_lootStep]) return;
                _lootStep++;
                int n = MarkAllLoot();
                // Only the first and last passes (1/4 and 4/4) are logged.
                if (_lootStep == 1 || _lootStep == LootAt.Length)
                    Plugin.Log.LogInfo("[LOOTMAP] round start (" + _lootStep + "/" + LootAt.Length + "): " + n + " valuable(s) on the map");
            }
            catch (Exception e) { _lootStep = LootAt.Length; Plugin.Log.LogWarning("[LOOTMAP] " + e.Message); }
        }

        /// <summary>A valuable that appears later in the round is marked too.</summary>
        internal static void ValuableStartPost(ValuableObject __instance)
        {
            try
            {
                if (LootOnMap == null || !LootOnMap.Value) return;
                // Start calls before generation finishes are skipped; LevelDonePost and Tick mark
                // those valuables once the level is ready.
                if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
                MarkLoot(__instance);
            }
            catch { }
        }

        /// <summary>Mark every valuable as found and put it on the map. Runs again when the switch is turned on.</summary>
        internal static int MarkAllLoot()
        {
            int n = 0;
            // have stays null if the scan fails, and MarkLoot then scans the markers once for each
            // valuable.
            HashSet<ValuableObject> have = null;
            try
            {
                have = new HashSet<ValuableObject>(
                    Resources.FindObjectsOfTypeAll<MapValuable>().Where(x => x != null && x.target != null).Select(x => x.target));
            }
            catch { }
            // FindObjectsByType returns only active objects in loaded scenes. n counts every
            // valuable MarkLoot accepts, including ones that were already discovered or already on
            // the map.
            foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                if (MarkLoot(v, have)) n++;
            return n;
        }

        /// <summary>
        /// The game's Discover method and its argument are looked up once they are first needed and
        /// then reused.
        /// </summary>
        private static MethodInfo _mDiscover;
        private static object _discoverArg;

        /// <param name="have">The valuables that already have a marker, so the scene's markers are not scanned again for every one of them.</param>
        private static bool MarkLoot(ValuableObject v, HashSet<ValuableObject> have = null)
        {
            // Inactive or disabled valuables are skipped and not counted.
            if (v == null || !v.gameObject.activeInHierarchy || !v.enabled) return false;
            try
            {
                // The previous value of discovered decides whether this is the mod's own discovery
                // and so belongs in _modShown.
                bool was = Game.Get<bool>(v, "discovered", false);
                Game.Set(v, "discovered", true);
                if (!was)
                {
                    _modShown.Add(v);
                    if (_mDiscover == null)
                    {
                        _mDiscover = AccessTools.Method(typeof(ValuableObject), "Discover");
                        var pp = _mDiscover?.GetParameters();
                        // Discover is called only when it takes exactly one enum parameter, and it
                        // is passed that enum's value 0; otherwise _discoverArg stays null and
                        // only the field is set.
                        _discoverArg = pp != null && pp.Length == 1 && pp[0].ParameterType.IsEnum
                            ? Enum.ToObject(pp[0].ParameterType, 0) : null;
                    }
                    if (_mDiscover != null && _discoverArg != null) _mDiscover.Invoke(v, new object[] { _discoverArg });
                }
                // and onto the map
                var map = Map.Instance;
                if (map != null)
                {
                    bool has;
                    // ValuableStartPost passes no set and takes the fallback, scanning every
                    // marker once for its single valuable.
                    if (have != null) has = have.Contains(v);
                    else has = Resources.FindObjectsOfTypeAll<MapValuable>().Any(x => x != null && x.target == v);
                    // A marker is added only when none targets this valuable yet, so the repeated
                    // passes from Tick do not stack markers.
                    if (!has) map.AddValuable(v);
                }
                // Returns true even for valuables that were already discovered and mapped, which
                // is why MarkAllLoot's count includes them.
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[LOOTMAP] " + v.name + ": " + e.Message); return false; }
        }

        // ---- key: open the standalone slot window (works in the lobby too) ----
        internal static bool SlotWindowOpen;
        /// <summary>
        /// A key press toggles SlotWindowOpen. Presses are ignored while the host menu is open,
        /// text is being typed or chat is open, so the key can still be typed as a letter.
        /// </summary>
        internal static void SlotKeyTick()
        {
            try
            {
                if (Cfg.SlotViewKey == null || Cfg.SlotViewKey.Value == KeyCode.None) return;
                if (HostMenu.IsOpen || HostMenu.Typing || Game.ChatOpen()) return;
                if (InputCompat.GetKeyDown(Cfg.SlotViewKey.Value)) SlotWindowOpen = !SlotWindowOpen;
            }
            catch { }
        }

        // ---- inventory slots of the other players ----
        // slot index -> name of the held item; kind -> "Melee"/"Guns"/"Grenades"/...
        private static readonly Dictionary<int, SortedDictionary<int, string>> _slots = new Dictionary<int, SortedDictionary<int, string>>();
        /// <summary>
        /// Starts at -9 so that the first call always reads the slots: any unscaledTime minus -9
        /// exceeds 0.25.
        /// </summary>
        private static float _slotsAt = -9f;
        // a player's colour, read once per player
        private static readonly Dictionary<int, Color> _nameCol = new Dictionary<int, Color>();
        /// <summary>
        /// Uses the same owner keys and slot indices as _slots and holds the KindName of each
        /// slot's item.
        /// </summary>
        private static readonly Dictionary<int, SortedDictionary<int, string>> _slotKinds = new Dictionary<int, SortedDictionary<int, string>>();
        internal static List<string> SlotsOf(PlayerAvatar p)
        {
            var l = new List<string>();
            try
            {
                // The shared cache is reread at most every 0.25 seconds of unscaled time, so
                // several callers in one frame read the items only once.
                if (Time.unscaledTime - _slotsAt > 0.25f) { _slotsAt = Time.unscaledTime; ReadSlots(); }
                // Looks up _slots, which ReadSlots keys by ownerPlayerId; the 0 returned on
                // failure normally finds no entry, which gives empty lines.
                int id = OwnerIdOf(p);
                SortedDictionary<int, string> d;
                if (!_slots.TryGetValue(id, out d)) d = new SortedDictionary<int, string>();
                // At least three lines are shown, and a higher filled slot extends the list. Items
                // in slots 0 and 4 give five lines, [1] to [5], with [2] to [4] empty.
                int max = 3;
                foreach (var kv in d) if (kv.Key + 1 > max) max = kv.Key + 1;
                for (int s = 0; s < max; s++)
                {
                    string nm; bool has = d.TryGetValue(s, out nm) && !string.IsNullOrEmpty(nm);
                    l.Add("[" + (s + 1) + "] " + (has ? nm : Lang.T("empty")));
                }
                return l;
            }
            catch { }
            return l;
        }

        /// <summary>
        /// One row of CarriedOf: an item name, its kind label from KindName, and the number of
        /// slots holding it.
        /// </summary>
        internal class Carried
        {
            public string Name;
            public string Kind;
            public int Count;
        }

        /// <summary>What a player carries: every item in his slots, once, with how many.</summary>
        internal static List<Carried> CarriedOf(PlayerAvatar p)
        {
            var list = new List<Carried>();
            try
            {
                if (Time.unscaledTime - _slotsAt > 0.25f) { _slotsAt = Time.unscaledTime; ReadSlots(); }
                int id = OwnerIdOf(p);
                SortedDictionary<int, string> slots;
                // A player with no equipped items gets an empty list.
                if (!_slots.TryGetValue(id, out slots)) return list;
                SortedDictionary<int, string> kinds;
                _slotKinds.TryGetValue(id, out kinds);
                foreach (var kv in slots)
                {
                    if (string.IsNullOrEmpty(kv.Value)) continue;
                    // Items are grouped by name only, and the kind comes from the first slot with
                    // that name; two slots holding the same named item give one entry with Count
                    // 2.
                    var c = list.Find(x => x.Name == kv.Value);
                    if (c != null) c.Count++;
                    else { string kind; list.Add(new Carried { Name = kv.Value, Kind = kinds != null && kinds.TryGetValue(kv.Key, out kind) ? kind : "", Count = 1 }); }
                }
            }
            catch { }
            return list;
        }

        /// <summary>A player's colour: the first colour field of his visuals that is not nearly black. A colour that is too bright or too dark is replaced by one made from his name. Read once per player.</summary>
        internal static Color ColourOf(PlayerAvatar p)
        {
            var col = new Color(0.85f, 0.87f, 0.95f);
            if (p == null) return col;
            // The cache key is the avatar's instance id, so a colour is computed once per avatar
            // object and never refreshed.
            int pid = p.GetInstanceID();
            // On a miss, TryGetValue sets col to default(Color), so the default colour is
            // assigned again below.
            if (_nameCol.TryGetValue(pid, out col)) return col;
            col = new Color(0.85f, 0.87f, 0.95f);
            try
            {
                // Read it from the player visuals' own colour fields; nothing usable there
                // means a colour from the player's name.
                var vis = Game.Get<Component>(p, "playerAvatarVisuals", null);
                if (vis != null)
                {
                    // Every Color field whose name contains "color" is tried in the order
                    // reflection returns them, and the first with r+g+b above 0.15 wins.
                    foreach (var f in vis.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        if (f.FieldType != typeof(Color)) continue;
                        if (f.Name.ToLowerInvariant().IndexOf("color", StringComparison.Ordinal) < 0) continue;
                        var c = (Color)f.GetValue(vis);
                        if (c.r + c.g + c.b > 0.15f) { col = c; break; }
                    }
                }
            }
            catch { }
            // A sum over 2.5 (too bright) or under 0.2 (too dark) falls back to a name colour. The
            // default sums to 0.85+0.87+0.95 = 2.67, so a player with no usable field always gets
            // a name colour.
            if (col.r + col.g + col.b > 2.5f || col.r + col.g + col.b < 0.2f)
            {
                var nm = Game.NameOf(p) ?? "?";
                int h = 0;
                // A factor-31 string hash that wraps on overflow in unchecked C#, so h can be
                // negative. "A" gives 65; "AB" gives 65*31+66 = 2081, and 2081 % 360 = 281.
                foreach (char ch in nm) h = h * 31 + ch;
                // C#'s % keeps the sign, so a negative remainder is negated to give a hue from 0
                // up to just under 1; saturation 0.45 and value 1 keep the colour light.
                col = Color.HSVToRGB(((h % 360) < 0 ? -(h % 360) : h % 360) / 360f, 0.45f, 1f);
            }
            _nameCol[pid] = col;
            return col;
        }

        /// <summary>
        /// Returns kind labels aligned with SlotsOf (same length and slot order), with "" for empty
        /// slots and items that have no kind.
        /// </summary>
        internal static List<string> SlotKindsOf(PlayerAvatar p)
        {
            var l = new List<string>();
            try
            {
                if (Time.unscaledTime - _slotsAt > 0.25f) { _slotsAt = Time.unscaledTime; ReadSlots(); }
                int id = OwnerIdOf(p);
                SortedDictionary<int, string> d;
                if (!_slots.TryGetValue(id, out d)) d = new SortedDictionary<int, string>();
                SortedDictionary<int, string> k;
                _slotKinds.TryGetValue(id, out k);
                int max = 3;
                foreach (var kv in d) if (kv.Key + 1 > max) max = kv.Key + 1;
                for (int s = 0; s < max; s++)
                {
                    string nm;
                    l.Add(k != null && k.TryGetValue(s, out nm) ? nm : "");
                }
            }
            catch { }
            return l;
        }

        /// <summary>
        /// Reads the PhotonView on the player's physGrabber and returns 0 when the field, the
        /// component or the view is missing.
        /// </summary>
        private static int OwnerIdOf(PlayerAvatar p)
        {
            try
            {
                var g = Game.Get<Component>(p, "physGrabber", null);
                var pv = g == null ? null : g.GetComponent<Photon.Pun.PhotonView>();
                return pv == null ? 0 : pv.ViewID;
            }
            catch { return 0; }
        }

        private static string KindName(ItemAttributes ia)
        {
            try
            {
                // item_else is passed as the fallback when itemType cannot be read; like any type
                // not listed, it gives "".
                switch (Game.Get(ia, "itemType", SemiFunc.itemType.item_else))
                {
                    case SemiFunc.itemType.item_melee: return "Melee";
                    case SemiFunc.itemType.item_gun: return "Guns";
                    case SemiFunc.itemType.item_grenade: return "Grenades";
                    case SemiFunc.itemType.item_mine: return "Mines";
                    case SemiFunc.itemType.item_health: return "Health";
                    case SemiFunc.itemType.item_drone: return "Drones";
                    case SemiFunc.itemType.item_orb: return "Orbs";
                    case SemiFunc.itemType.item_crystal: return "Crystals";
                    case SemiFunc.itemType.item_tracker: return "Trackers";
                    case SemiFunc.itemType.item_cart_small: case SemiFunc.itemType.item_cart_medium: return "Carts";
                    case SemiFunc.itemType.item_upgrade: return "Upgrades";
                    case SemiFunc.itemType.item_valuable_staff: return "Void Staff";
                    case SemiFunc.itemType.item_cheese_hauler: return "Hauler / Scout";
                    default: return "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Both caches are cleared first, so without an ItemManager or its list they stay empty
        /// rather than stale.
        /// </summary>
        private static void ReadSlots()
        {
            _slots.Clear();
            _slotKinds.Clear();
            var im = ItemManager.instance;
            var list = im == null ? null : Game.Get<System.Collections.IEnumerable>(im, "spawnedItems", null);
            if (list == null) return;
            int found = 0;
            foreach (var o in list)
            {
                var ia = o as ItemAttributes;
                if (ia == null) continue;
                var eq = ia.GetComponent<ItemEquippable>();
                if (eq == null || !eq.IsEquipped()) continue;
                int owner = Game.Get<int>(eq, "ownerPlayerId", -1);
                int slot = Game.Get<int>(eq, "inventorySpotIndex", -1);
                // Items with an owner of -1 or a slot outside 0 to 12 are skipped.
                if (owner == -1 || slot < 0 || slot > 12) continue;
                SortedDictionary<int, string> d;
                if (!_slots.TryGetValue(owner, out d)) { d = new SortedDictionary<int, string>(); _slots[owner] = d; }
                string nm = Game.Get<string>(ia, "itemName", null);
                // Falls back to the object's name when itemName is empty.
                if (string.IsNullOrEmpty(nm)) nm = ia.name;
                // If two items claim the same slot, the later one in the list wins.
                d[slot] = nm;
                SortedDictionary<int, string> k;
                if (!_slotKinds.TryGetValue(owner, out k)) { k = new SortedDictionary<int, string>(); _slotKinds[owner] = k; }
                k[slot] = KindName(ia);
                found++;
            }
            // Only the first read that finds any items is logged.
            if (!_slotsLogged && found > 0)
            {
                _slotsLogged = true;
                Plugin.Log.LogInfo("[SLOTVIEW] reading the players' slots: " + found + " item(s) in slots right now");
            }
        }
        private static bool _slotsLogged;

        // ---- bought items you did not use come back to you ----
        private static readonly Dictionary<string, int> _bought = new Dictionary<string, int>();
        /// <summary>
        /// Active only on the host, and only when KeepBoughtItems or Fixes.SpawnedKeep is on;
        /// counts are recorded either way, but only BeforeTruckPre checks this.
        /// </summary>
        private static bool BoughtOn { get { return Game.IsHost() && ((KeepBought != null && KeepBought.Value) || (Fixes.SpawnedKeep != null && Fixes.SpawnedKeep.Value)); } }

        /// <summary>
        /// Returns -1 when there is no stats manager, no item name or no entry, which keeps these
        /// cases apart from a real count of 0.
        /// </summary>
        private static int CountOf(string item)
        {
            var sm = StatsManager.instance;
            int n;
            return sm != null && item != null && sm.itemsPurchased != null && sm.itemsPurchased.TryGetValue(item, out n) ? n : -1;
        }
        /// <summary>
        /// The item name is the part before the first '/', so "Grenade/3" gives "Grenade"; a name
        /// without '/' is used whole.
        /// </summary>
        private static string ItemOfInstance(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName)) return null;
            int i = instanceName.IndexOf('/');
            return i < 0 ? instanceName : instanceName.Substring(0, i);
        }

        /// <summary>
        /// Records the count after the purchase, and a missing entry (-1) is stored as 0.
        /// </summary>
        internal static void BoughtPost(string itemName)
        {
            try { if (!string.IsNullOrEmpty(itemName)) _bought[itemName] = Mathf.Max(0, CountOf(itemName)); } catch { }
        }
        /// <summary>
        /// When the game sets a purchase count directly, that value is recorded as bought under the
        /// Item's object name.
        /// </summary>
        internal static void BoughtSetPost(Item _item, int value)
        {
            try { if (_item != null) _bought[_item.name] = value; } catch { }
        }

        // Follow a used or returned item: when its count changed, the new count is what stays bought;
        // nothing left means it is no longer tracked.
        private static void Follow(string item, int before)
        {
            // Only items that are already recorded as bought are followed.
            if (item == null || !_bought.ContainsKey(item)) return;
            int after = CountOf(item);
            if (after == before) return;
            // With 3 bought and one used, 2 is recorded; once the last one is used, or the entry
            // is gone (-1), the record is removed and nothing is restored for it.
            if (after > 0) _bought[item] = after; else _bought.Remove(item);
        }
        /// <summary>
        /// __state is Harmony's prefix-to-postfix slot and carries the count from before the
        /// removal.
        /// </summary>
        internal static void RemovePre(string instanceName, out int __state) { __state = CountOf(ItemOfInstance(instanceName)); }
        internal static void RemovePost(string instanceName, int __state) { try { Follow(ItemOfInstance(instanceName), __state); } catch { } }

        private static string ItemOfUpgrade(ItemUpgrade up)
        {
            try
            {
                var ia = Game.Get<ItemAttributes>(up, "itemAttributes", null);
                var it = ia == null ? null : ia.item;
                return it == null ? null : it.name;
            }
            catch { return null; }
        }
        /// <summary>
        /// Uses the same before-and-after pattern for an upgrade being used, with the item name
        /// taken from its ItemAttributes.
        /// </summary>
        internal static void UpgradeUsePre(ItemUpgrade __instance, out int __state) { __state = CountOf(ItemOfUpgrade(__instance)); }
        internal static void UpgradeUsePost(ItemUpgrade __instance, int __state) { try { Follow(ItemOfUpgrade(__instance), __state); } catch { } }

        /// <summary>
        /// A full stats reset forgets every recorded purchase.
        /// </summary>
        internal static void StatsResetPost() { _bought.Clear(); }

        /// <summary>Just before the truck is loaded: every bought item whose count does not reflect the bought-and-not-used amount gets that amount back.</summary>
        internal static void BeforeTruckPre()
        {
            try
            {
                // Counts are recorded even while the switch is off, but they are applied only here
                // and only when BoughtOn.
                if (!BoughtOn || _bought.Count == 0) return;
                var sm = StatsManager.instance;
                if (sm == null || sm.itemsPurchased == null || sm.itemDictionary == null) return;
                int fixes = 0;
                // Loops over a copy of _bought.
                foreach (var kv in _bought.ToList())
                {
                    // Items missing from the game's itemDictionary are left alone.
                    if (kv.Value <= 0 || !sm.itemDictionary.ContainsKey(kv.Key)) continue;
                    int have = Mathf.Max(0, CountOf(kv.Key));
                    // Counts are only ever raised: with 2 recorded and 0 in the game, the count
                    // becomes 2; with 3 in the game, nothing changes.
                    if (have < kv.Value)
                    {
                        sm.itemsPurchased[kv.Key] = kv.Value;
                        fixes++;
                        Plugin.Log.LogInfo("[BOUGHT] '" + kv.Key + "': the game had " + have + ", bought and not used " + kv.Value + " - put back");
                    }
                }
                if (fixes == 0) Plugin.Log.LogInfo("[BOUGHT] truck is being filled: " + _bought.Count + " bought item kind(s) checked, nothing was lost");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[BOUGHT] " + e.Message); }
        }
    }
}
