using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace LobbyWarden
{
    // What you can put down for yourself: monsters, items, valuables and cosmetic
    // crates - the same things the game spawns on its own. Items, valuables and
    // crates are put just in front of you, monsters on a spot some way off. Only
    // the host can do it.
    internal static class Spawner
    {
        internal enum Kind { Enemy, Item, Valuable, Crate }

        internal class Entry
        {
            public Kind Kind;
            public string Label;   // what the menu shows
            public string Raw;     // the game's name for it (enemies)
            public string Category; // item category (items; may be null)
            /// <summary>
            /// Its type follows Kind, and the spawn code casts it on that basis.
            /// </summary>
            public object Ref;     // EnemySetup, Item, PrefabRef or cosmetic rarity
            /// <summary>
            /// Items and crates never have it set, so theirs is 0.
            /// </summary>
            public int Tier;       // 1 weak, 2 regular, 3 strong (easier = lower)
        }

        // Where each monster we put down is to appear.
        private static readonly Dictionary<EnemyParent, UnityEngine.Vector3> PlaceAt = new Dictionary<EnemyParent, UnityEngine.Vector3>();

        // Everything we put down, so it can be counted and cleared again.
        internal static readonly List<Tracked> Spawned = new List<Tracked>();

        // Private parts of EnemyParent, used to wake a monster by hand.
        private static readonly FieldInfo FSpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo FDespawnedTimer = AccessTools.Field(typeof(EnemyParent), "DespawnedTimer");
        private static readonly MethodInfo MParentSpawn = AccessTools.Method(typeof(EnemyParent), "Spawn");

        internal class Tracked { public GameObject Go; public Kind Kind; public string Label; }

        internal static bool EnemiesStay
        {
            get { return Cfg.EnemiesStay.Value; }
            set { Cfg.EnemiesStay.Value = value; }
        }

        // ---------------- enemies ----------------

        internal static void Apply(Harmony h)
        {
            Patch(h, typeof(SemiFunc), "EnemySpawn", "EnemySpawnPre");
            Patch(h, typeof(Enemy), "TeleportToPoint", "TeleportToPointPre");
        }

        private static void Patch(Harmony h, Type t, string m, string pre)
        {
            try
            {
                var orig = AccessTools.Method(t, m);
                // Without the method nothing is patched, and spawned monsters go through the
                // game's own spawn step.
                if (orig == null) { Plugin.Log.LogWarning("[SPAWN] not found: " + t.Name + "." + m + " - spawned monsters may appear far away"); return; }
                h.Patch(orig, prefix: new HarmonyMethod(typeof(Spawner), pre));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SPAWN] patch " + t.Name + "." + m + ": " + e.Message); }
        }

        // A monster that was put down for us has the place it was put on remembered,
        // so the game does not move it away to a spot of its own.
        private static void RememberPlace(EnemyParent ep, Vector3 at)
        {
            // Keys whose EnemyParent has been destroyed compare equal to null in Unity. They are
            // pruned here so the map does not keep dead monsters across levels.
            foreach (var old in PlaceAt.Keys.Where(x => x == null).ToList()) PlaceAt.Remove(old);
            if (ep != null) PlaceAt[ep] = at;
        }

        private static bool TakePlace(Enemy enemy, out Vector3 at)
        {
            at = Vector3.zero;
            // These prefixes run for every monster the game spawns. An empty map means none of
            // ours is pending, so the game's code runs unchanged.
            if (enemy == null || PlaceAt.Count == 0) return false;
            var parent = enemy.EnemyParent;
            if (parent == null || !PlaceAt.TryGetValue(parent, out at)) return false;
            // A remembered place is used once. Any later spawn of the same monster goes through
            // the game's own logic.
            PlaceAt.Remove(parent);
            enemy.EnemyTeleported(at);
            // Marks the first spawn point as taken, so the game does not pick one of its own for
            // this monster.
            parent.firstSpawnPointUsed = true;
            string near = "";
            try { var me = Game.Me(); if (me != null) near = ", " + Vector3.Distance(me.transform.position, at).ToString("0") + " m from you"; } catch { }
            Plugin.Log.LogInfo("[SPAWN] " + Bestiary.TitleOf(parent) + " comes up at once on its spot " + at.ToString("0.0") + near);
            return true;
        }

        // The game's own spawn step is skipped for a monster we put down: it is
        // put on its own spot and born there.
        internal static bool EnemySpawnPre(Enemy enemy, ref bool __result)
        {
            // Returning false skips the game's EnemySpawn for this monster, and __result = true
            // makes that skipped call report success.
            try { if (TakePlace(enemy, out var _)) { __result = true; return false; } }
            catch (Exception e) { Plugin.Log.LogWarning("[SPAWN] own spot: " + e.Message); }
            return true;
        }

        // The farthest point is for when the place is not known; ours is, and it is
        // where the monster should be, not at the far end of the map.
        internal static bool TeleportToPointPre(Enemy __instance, ref LevelPoint __result)
        {
            try
            {
                // Only a monster with a remembered place is redirected. Every other monster gets
                // the game's own point.
                if (__instance == null || __instance.EnemyParent == null || !PlaceAt.ContainsKey(__instance.EnemyParent)) return true;
                LevelPoint nearest = null;
                float best = float.MaxValue;
                var at = PlaceAt[__instance.EnemyParent];
                foreach (var p in LevelGenerator.Instance.LevelPathPoints)
                {
                    if (p == null) continue;
                    // sqrMagnitude orders distances the same way as the distance itself, without a
                    // square root.
                    float d = (p.transform.position - at).sqrMagnitude;
                    if (d < best) { best = d; nearest = p; }
                }
                // With no usable path point the place stays remembered and the game's method runs.
                if (nearest == null) return true;
                // TakePlace moves the monster to its exact spot and forgets the place. The nearest
                // path point is only what the game gets back.
                if (!TakePlace(__instance, out var _)) return true;
                __result = nearest;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SPAWN] own spot: " + e.Message); }
            return true;
        }

        private static bool _namesLogged;

        // The menu list, built one piece at a time: after about 6 ms of work the
        // routine waits a frame, so the game does not stall. How long it took is
        // logged at the end.
        internal static IEnumerator BuildSteps(Action<List<Entry>> done)
        {
            var list = new List<Entry>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double longest = 0, work = 0, t0 = 0; string longestName = "";
            // One timed piece is the time since t0. Every caller resets t0 after its yield, so
            // frames spent waiting are not counted as work.
            Action<string> step = name =>
            {
                double piece = sw.Elapsed.TotalMilliseconds - t0;
                work += piece;
                if (piece > longest) { longest = piece; longestName = name; }
            };
            t0 = sw.Elapsed.TotalMilliseconds;
            // Every enemy setup: the three difficulty lists, the director's debug
            // list and any other setup the game has loaded.
            var setups = EnemySetupsInOrder();
            step("monsters"); yield return null;
            t0 = sw.Elapsed.TotalMilliseconds;
            foreach (var st in setups)
            {
                try { list.Add(new Entry { Kind = Kind.Enemy, Label = Bestiary.TitleFor(st.Setup), Raw = st.Setup.name, Ref = st.Setup, Tier = st.Tier }); }
                catch (Exception e) { Plugin.Log.LogWarning("Enemy list: " + e.Message); }
                // A 6 ms budget per frame: once it is passed, the piece is recorded, one frame is
                // waited and a new piece starts.
                if (sw.Elapsed.TotalMilliseconds - t0 > 6) { step("monsters"); yield return null; t0 = sw.Elapsed.TotalMilliseconds; }
            }
            step("monsters");
            // Static flag: the monster names are logged once per game session, not on every
            // rebuild.
            if (!_namesLogged)
            {
                _namesLogged = true;
                try { foreach (var e in list) if (e.Kind == Kind.Enemy) Plugin.Log.LogInfo("[SPAWN] monster: " + Bestiary.LogLine(e.Ref as EnemySetup)); }
                catch { }
            }
            yield return null;
            t0 = sw.Elapsed.TotalMilliseconds;
            AddItems(list); step("items"); yield return null;
            var seen = new HashSet<string>();
            var valuables = new List<Entry>();
            var avgValues = new List<float>();
            List<Level> levels = null;
            // If RunManager or its levels are missing, or reading them throws, the list is empty
            // and no valuables are listed.
            try { levels = RunManager.instance != null && RunManager.instance.levels != null ? RunManager.instance.levels.ToList() : new List<Level>(); }
            catch (Exception e) { Plugin.Log.LogWarning("Valuable list: " + e.Message); levels = new List<Level>(); }
            t0 = sw.Elapsed.TotalMilliseconds;
            foreach (var lvl in levels)
            {
                foreach (var r in ValuableRefsOf(lvl))
                {
                    // valuables and avgValues are filled in step, one element each per call, so
                    // avgValues[i] always belongs to valuables[i]. TierValuables depends on that
                    // pairing.
                    AddOneValuable(r, seen, valuables, avgValues);
                    if (sw.Elapsed.TotalMilliseconds - t0 > 6) { step("valuables"); yield return null; t0 = sw.Elapsed.TotalMilliseconds; }
                }
            }
            step("valuables");
            t0 = sw.Elapsed.TotalMilliseconds;
            // Tiering needs every valuable of every level first, so it runs only after the loop
            // over all levels.
            TierValuables(valuables, avgValues);
            list.AddRange(valuables);
            AddCrates(list);
            // Sorted by the enum's order (Enemy, Item, Valuable, Crate), then by label within each
            // kind.
            var result = list.OrderBy(x => x.Kind).ThenBy(x => x.Label).ToList();
            step("sorting");
            Plugin.Log.LogInfo("[SPAWN] list made in steps: " + result.Count + " entries, " + work.ToString("0") + " ms of work over " + sw.Elapsed.TotalMilliseconds.ToString("0") + " ms, longest step " + longest.ToString("0") + " ms (" + longestName + ")");
            done(result);
        }

        // Every monster setup the game has, in the three difficulty lists and the
        // debug list, and one per name - an enemy can be in more than one
        // difficulty list and keeps the hardest of those lists.
        private static List<(EnemySetup Setup, int Tier)> EnemySetupsInOrder()
        {
            var raw = new List<(EnemySetup Setup, int Tier)>();
            try
            {
                var dir = EnemyDirector.instance;
                if (dir == null) return raw;
                var all = new List<(EnemySetup, int)>();
                if (dir.enemiesDifficulty1 != null) foreach (var s in dir.enemiesDifficulty1) all.Add((s, 1));
                if (dir.enemiesDifficulty2 != null) foreach (var s in dir.enemiesDifficulty2) all.Add((s, 2));
                if (dir.enemiesDifficulty3 != null) foreach (var s in dir.enemiesDifficulty3) all.Add((s, 3));
                var seenS = new HashSet<string>();
                // One entry per setup name: the first setup of that name is kept, with the highest
                // tier it appears in. A monster in lists 1 and 3 gets tier 3.
                foreach (var g in all.Where(x => x.Item1 != null).GroupBy(x => x.Item1.name))
                {
                    raw.Add((g.First().Item1, g.Max(x => x.Item2)));
                    // Names already listed are recorded, so the debug list and the loaded-asset
                    // scan add only new ones.
                    seenS.Add(g.Key);
                }
                // The director's debug list, at tier 2.
                var dbg = Game.Get<EnemySetup[]>(dir, "debugEnemy");
                if (dbg != null)
                    foreach (var s in dbg)
                        if (s != null && !seenS.Contains(s.name)) { seenS.Add(s.name); raw.Add((s, 2)); }
                // And every EnemySetup the game has loaded - there can be monsters
                // that are in no list above.
                try
                {
                    // FindObjectsOfTypeAll also returns loaded assets that are not in the scene.
                    foreach (var s in Resources.FindObjectsOfTypeAll<EnemySetup>())
                        if (s != null && !string.IsNullOrEmpty(s.name) && !seenS.Contains(s.name))
                        {
                            seenS.Add(s.name);
                            raw.Add((s, 2));
                            Plugin.Log.LogInfo("[SPAWN] extra enemy found: " + s.name);
                        }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Enemy scan: " + e.Message); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Enemy list: " + e.Message); }
            return raw;
        }

        private static void AddEnemies(List<Entry> list)
        {
            try
            {
                var director = EnemyDirector.instance;
                if (director != null)
                {
                    var all = new List<(EnemySetup, int)>();   // (setup, tier)
                    if (director.enemiesDifficulty1 != null) foreach (var s in director.enemiesDifficulty1) all.Add((s, 1));
                    if (director.enemiesDifficulty2 != null) foreach (var s in director.enemiesDifficulty2) all.Add((s, 2));
                    if (director.enemiesDifficulty3 != null) foreach (var s in director.enemiesDifficulty3) all.Add((s, 3));
                    foreach (var g in all.Where(x => x.Item1 != null).GroupBy(x => x.Item1.name))
                    {
                        var (setup, _) = g.First();
                        int tier = g.Max(x => x.Item2);
                        list.Add(new Entry { Kind = Kind.Enemy, Label = Bestiary.TitleFor(setup), Raw = setup.name, Ref = setup, Tier = tier });
                    }
                    var dbg = Game.Get<EnemySetup[]>(director, "debugEnemy");
                    if (dbg != null)
                    {
                        var have = new HashSet<string>(list.Where(x => x.Kind == Kind.Enemy).Select(x => (x.Ref as EnemySetup)?.name));
                        foreach (var s in dbg)
                            if (s != null && !have.Contains(s.name))
                            {
                                have.Add(s.name);
                                list.Add(new Entry { Kind = Kind.Enemy, Label = Bestiary.TitleFor(s), Raw = s.name, Ref = s, Tier = 2 });
                            }
                    }
                    try
                    {
                        var known = new HashSet<string>(list.Where(x => x.Kind == Kind.Enemy).Select(x => (x.Ref as EnemySetup)?.name));
                        foreach (var s in Resources.FindObjectsOfTypeAll<EnemySetup>())
                            if (s != null && !string.IsNullOrEmpty(s.name) && !known.Contains(s.name))
                            {
                                known.Add(s.name);
                                list.Add(new Entry { Kind = Kind.Enemy, Label = Bestiary.TitleFor(s), Raw = s.name, Ref = s, Tier = 2 });
                                Plugin.Log.LogInfo("[SPAWN] extra enemy found: " + s.name);
                            }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Enemy scan: " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Enemy list: " + e.Message); }
            if (!_namesLogged) { _namesLogged = true; try { foreach (var e in list) if (e.Kind == Kind.Enemy) Plugin.Log.LogInfo("[SPAWN] monster: " + Bestiary.LogLine(e.Ref as EnemySetup)); } catch { } }
        }

        private static void AddItems(List<Entry> list)
        {
            try
            {
                // Items sharing a name are listed once, using the first of them.
                foreach (var it in StatsManager.instance.itemDictionary.Values.Where(x => x != null).GroupBy(x => x.name).Select(g => g.First()))
                    list.Add(new Entry { Kind = Kind.Item, Label = ShortItemName(it.name), Category = Extras.CategoryOf(it.itemType), Ref = it });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Item list: " + e.Message); }
        }

        // The valuables one level can spawn, from all of its presets. A missing
        // level or preset list gives an empty list instead of an exception.
        private static List<PrefabRef> ValuableRefsOf(Level lvl)
        {
            var refs = new List<PrefabRef>();
            try
            {
                if (lvl == null || lvl.ValuablePresets == null) return refs;
                foreach (var p in lvl.ValuablePresets)
                    if (p != null)
                        // Every size band of the preset, not just `tiny`.
                        refs.AddRange(p.tiny.Concat(p.small).Concat(p.medium).Concat(p.big).Concat(p.wide).Concat(p.tall).Concat(p.veryTall));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Valuable list: " + e.Message); }
            return refs;
        }


        private static void AddOneValuable(PrefabRef r, HashSet<string> seen, List<Entry> valuables, List<float> avgValues)
        {
            try
            {
                // seen.Add is false for a name already listed, so a valuable found in several
                // levels or size bands gets one entry, from the first place it was seen.
                if (r == null || !r.IsValid() || !seen.Add(r.PrefabName)) return;
                var e = new Entry { Kind = Kind.Valuable, Label = Regex.Replace(r.PrefabName, @"^Valuable ", ""), Ref = r };
                float avg = -1;
                try
                {
                    var vo = r.Prefab != null ? r.Prefab.GetComponent<ValuableObject>() : null;
                    // The midpoint of the preset's range, e.g. valueMin 1000 and valueMax 3000
                    // give 2000. It is only used for tiering.
                    if (vo != null && vo.valuePreset != null) avg = (vo.valuePreset.valueMin + vo.valuePreset.valueMax) / 2f;
                }
                catch { }
                valuables.Add(e); avgValues.Add(avg);
            }
            catch { }
        }

        private static void AddValuablesOf(Level lvl, HashSet<string> seen, List<Entry> valuables, List<float> avgValues)
        {
            try
            {
                if (lvl == null || lvl.ValuablePresets == null) return;
                foreach (var p in lvl.ValuablePresets)
                    if (p != null)
                        // Every size band of the preset, not just `tiny`.
                        foreach (var r in p.tiny.Concat(p.small).Concat(p.medium).Concat(p.big).Concat(p.wide).Concat(p.tall).Concat(p.veryTall))
                            if (r != null && r.IsValid() && seen.Add(r.PrefabName))
                            {
                                var e = new Entry { Kind = Kind.Valuable, Label = Regex.Replace(r.PrefabName, @"^Valuable ", ""), Ref = r };
                                // Average value from the prefab's ValuableObject preset (valueMin/valueMax).
                                // Used only to split the list by tier below; failures leave -1 (unknown).
                                float avg = -1;
                                try
                                {
                                    var vo = r.Prefab != null ? r.Prefab.GetComponent<ValuableObject>() : null;
                                    if (vo != null && vo.valuePreset != null) avg = (vo.valuePreset.valueMin + vo.valuePreset.valueMax) / 2f;
                                }
                                catch { }
                                valuables.Add(e); avgValues.Add(avg);
                            }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Valuable list: " + e.Message); }
        }

        // Split the valuables into three value thirds across the whole list
        // (not per level): spawning a "weak" one gives things that are worth
        // little, "strong" the best. A valuable whose value could not be read is
        // put down as a normal one.
        private static void TierValuables(List<Entry> valuables, List<float> avgValues)
        {
            try
            {
                // Unknown averages (-1) are left out, so they do not pull the thresholds down.
                var sortedAvgs = avgValues.Where(v => v >= 0).OrderBy(v => v).ToList();
                // The thresholds are the values at one third and two thirds of the sorted known
                // averages. With 9 known values, t1 is index 3 and t2 is index 6, so 4 valuables
                // land in tier 1, 3 in tier 2 and 2 in tier 3. With no known values both are 0,
                // but then every entry is unknown and becomes tier 2.
                float t1 = sortedAvgs.Count > 0 ? sortedAvgs[sortedAvgs.Count / 3] : 0f;
                float t2 = sortedAvgs.Count > 0 ? sortedAvgs[(sortedAvgs.Count * 2) / 3] : 0f;
                for (int i = 0; i < valuables.Count; i++)
                {
                    var avg = avgValues[i];
                    // Tier by value third: unknown (-1) is 2, at or below t1 is 1, at or below t2
                    // is 2, above is 3. Values equal to a threshold go to the lower tier, so ties
                    // can make the thirds uneven.
                    valuables[i].Tier = avg < 0 ? 2 : (avg <= t1 ? 1 : (avg <= t2 ? 2 : 3));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Valuable list: " + e.Message); }
        }

        // The cosmetic crates - one entry per cosmetic rarity, so the player can
        // hand out a crate of any rarity.
        private static void AddCrates(List<Entry> list)
        {
            try
            {
                // One entry for every value of the rarity enum, whether or not a crate prefab
                // exists for it in the current level.
                foreach (SemiFunc.Rarity r in Enum.GetValues(typeof(SemiFunc.Rarity)))
                    list.Add(new Entry { Kind = Kind.Crate, Label = CosmeticName(r), Ref = r });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Crate list: " + e.Message); }
        }

        internal static string ShortItemName(string raw)
        {
            string s = Regex.Replace(raw ?? "", @"^Item ", "");
            // An item whose name is one of this mod's extra-upgrade methods reads
            // in the menu like the method it changes.
            string norm = s.Replace(" ", "").ToLowerInvariant();
            foreach (var kv in Extras.Methods)
                if (norm == kv.Value.ToLowerInvariant()) return Extras.Pretty(kv.Key);
            // Alternation is tried left to right, so the longer prefixes are listed before plain
            // "Upgrade ". Otherwise "Upgrade Player X" would become "Player X".
            s = Regex.Replace(s, @"^(Upgrade Player |Upgrade Map |Upgrade )", "");
            s = Regex.Replace(s, @"^(Melee|Gun) ", "");
            // The two scooters: the small one is "Scout", the other "Hauler".
            if (Regex.IsMatch(s, @"^Vehicle Semi-?scooter Small$", RegexOptions.IgnoreCase)) return "Scout";
            if (Regex.IsMatch(s, @"^Vehicle Semi-?scooter$", RegexOptions.IgnoreCase)) return "Hauler";
            // If stripping leaves nothing, the raw name is shown instead.
            return s.Length == 0 ? raw : s;
        }

        internal static Vector3 FrontSpot(PlayerAvatar me, int index, int count)
        {
            var fwd = Game.AimForward(me);
            var right = Vector3.Cross(Vector3.up, fwd);
            // A grid of up to 3 columns and 4 rows. Further rows are stacked 0.5 m higher.
            int cols = Mathf.Max(1, Mathf.Min(count, 3));
            int col = index % cols, row = (index / cols) % 4, lift = index / (cols * 4);
            float side = (col - (cols - 1) / 2f) * 0.6f;
            // For count 10: index 7 is column 1, row 2, no lift, so it sits centred 2.7 m ahead
            // and 0.9 m up. Index 12 is column 0, row 0, lift 1, so it sits 0.6 m to the left, 1.5
            // m ahead and 1.4 m up.
            return me.transform.position + fwd * (1.5f + row * 0.6f) + right * side + Vector3.up * (0.9f + lift * 0.5f);
        }

        // How much room an item, valuable or crate needs; anything else keeps
        // the default size.
        private static void SizeOfEntry(Entry e, out float size, out float height, out Vector3 pivot)
        {
            size = 0.7f; height = 0.7f; pivot = Vector3.zero;
            try
            {
                GameObject prefab = null;
                if (e.Kind == Kind.Item) { var it = (Item)e.Ref; prefab = it != null && it.prefab != null ? it.prefab.Prefab : null; }
                else if (e.Kind == Kind.Valuable) { var vr = e.Ref as PrefabRef; prefab = vr != null ? vr.Prefab : null; }
                else if (e.Kind == Kind.Crate) { var vc = CratePrefab((SemiFunc.Rarity)e.Ref); prefab = vc != null ? vc.Prefab : null; }
                if (prefab != null) FrontLayout.SizeOf(prefab, true, out size, out height, out pivot);
            }
            catch { }
        }

        // One prefab put down at a spot: a plain copy in singleplayer, a room
        // object in a lobby. `data` is the instantiation data it is born with.
        private static GameObject Make(PrefabRef r, Vector3 pos, Quaternion rot, object[] data = null)
        {
            // gameMode 0 is singleplayer here: a local copy. In a lobby a room object is made,
            // which in PUN only the master client may create.
            if (GameManager.instance.gameMode == 0) return UnityEngine.Object.Instantiate(r.Prefab, pos, rot);
            return PhotonNetwork.InstantiateRoomObject(r.ResourcePath, pos, rot, 0, data);
        }

        private static void Track(GameObject go, Kind kind, string label)
        {
            // Only items are kept across level changes.
            if (kind == Kind.Item) Fixes.KeepSpawned(go);
            // A failed Make returns null and is not tracked.
            if (go != null) Spawned.Add(new Tracked { Go = go, Kind = kind, Label = label });
        }

        // The crate prefab for a cosmetic rarity - only available inside a level.
        // null if it cannot be found.
        internal static PrefabRef CratePrefab(SemiFunc.Rarity rarity)
        {
            var vd = ValuableDirector.instance;
            if (vd == null || vd.cosmeticWorldObjectSetups == null) return null;
            int i = (int)rarity;
            // The rarity's numeric value is used as an index into the setups. A value past the end
            // of the list gives null.
            if (i < 0 || i >= vd.cosmeticWorldObjectSetups.Count) return null;
            return vd.cosmeticWorldObjectSetups[i].prefab;
        }

        // A tidy name for a cosmetic rarity ("Legendary cosmetic").
        internal static string CosmeticName(SemiFunc.Rarity r)
        {
            // Splits camel case, then lowercases all but the first letter. A value named
            // LegendaryGold would read "Legendary gold cosmetic".
            string n = Regex.Replace(r.ToString(), @"([a-z])([A-Z])", "$1 $2");
            if (n.Length > 1) n = n.Substring(0, 1) + n.Substring(1).ToLowerInvariant();
            return n + " cosmetic";
        }

        // Hand out one cosmetic crate of a chosen rarity next to the player.
        internal static GameObject SpawnCrate(SemiFunc.Rarity rarity, Vector3 pos)
        {
            var pr = CratePrefab(rarity);
            if (pr == null) { Plugin.Log.LogWarning("[SPAWN] no crate prefab for " + rarity + " (only inside a level)"); return null; }
            // Moved to a spot clear of floor and walls, so the crate is neither
            // buried in the geometry nor left hanging in the air.
            try
            {
                FrontLayout.SizeOf(pr.Prefab, true, out float cw, out float ch, out var cpv);
                // SafeSpot works on the box centre. The pivot offset is taken off before and added
                // back after, so the prefab's pivot ends where that centre needs it.
                pos = SafeSpot.Centre(pos - cpv, cw, ch) + cpv;
            }
            catch { }
            var go = Make(pr, pos, Quaternion.identity);
            Track(go, Kind.Crate, CosmeticName(rarity));
            return go;
        }

        internal static IEnumerator SpawnRoutine(Entry e, int count, Action<string> say)
        {
            var me = Game.Me();
            if (me == null) { say("No local player."); yield break; }
            if (!Game.IsHost()) { say("Only the host can spawn."); yield break; }
            if (!Game.InLevel()) { say("Spawning only works inside a level."); yield break; }
            int done = 0;
            // For anything but a monster: the first gets the spot in front of
            // the player, every later one is set beside it, never inside it.
            var lay = e.Kind == Kind.Enemy ? null : FrontLayout.For(me, 1.5f);
            // The same defaults SizeOfEntry starts from.
            Vector3 pv = Vector3.zero; float ssz = 0.7f, shh = 0.7f;
            if (lay != null && e.Kind != Kind.Enemy) SizeOfEntry(e, out ssz, out shh, out pv);
            for (int i = 0; i < count; i++)
            {
                Vector3 at;
                // Everything but a monster takes its spot from the layout, plus the prefab's pivot
                // offset. If that throws, the spot falls back to the grid in front.
                try { at = lay != null && e.Kind != Kind.Enemy ? lay.Next(ssz, shh, true) + pv : FrontSpot(me, i, count); }
                catch { at = FrontSpot(me, i, count); }
                try
                {
                    if (e.Kind == Kind.Item)
                        Track(Make(((Item)e.Ref).prefab, at, Quaternion.identity), e.Kind, e.Label);
                    else if (e.Kind == Kind.Valuable)
                    {
                        var vgo = Make((PrefabRef)e.Ref, at, Quaternion.identity);
                        var vo = vgo != null ? vgo.GetComponent<ValuableObject>() : null;
                        if (vo != null) vo.DollarValueSetLogic();
                        Track(vgo, e.Kind, e.Label);
                    }
                    else if (e.Kind == Kind.Crate)
                    {
                        if (SpawnCrate((SemiFunc.Rarity)e.Ref, at) == null)
                        {
                            // yield break ends the whole run at the first failed crate. Crates
                            // already made stay, and no count is reported.
                            say("Could not spawn a crate here."); yield break;
                        }
                    }
                    else
                    {
                        // Every object of the monster's setup is put down on a spot
                        // some way off, each with its own spawn data where the game
                        // has a method for it.
                        foreach (var pref in ((EnemySetup)e.Ref).spawnObjects)
                        {
                            object[] data = null;
                            try
                            {
                                // Looked up for every spawn object. If the game has no such
                                // method, data stays null and the object is born without it.
                                var m = AccessTools.Method(typeof(EnemyFloaterHalloweenState), "SpawnData");
                                if (m != null) data = (object[])m.Invoke(null, new object[] { pref });
                            }
                            catch { }
                            var spot = FarSpot(me);
                            // The same spot is given as the fallback, so the second try only
                            // widens the search from 3 m to 6 m.
                            spot = OnNavMesh(spot, spot);
                            var go = Make(pref, spot, Quaternion.identity, data);
                            if (go == null) continue;
                            Track(go, e.Kind, e.Label);
                            var ep = go.GetComponent<EnemyParent>();
                            if (ep != null)
                            {
                                // What the game's own spawn would set up is set by hand.
                                AccessTools.Field(typeof(EnemyParent), "SetupDone")?.SetValue(ep, true);
                                AccessTools.Field(typeof(EnemyParent), "firstSpawnPointUsed")?.SetValue(ep, true);
                                var mon = go.GetComponentInChildren<Enemy>();
                                if (mon != null) mon.EnemyTeleported(spot);
                                // Remembered before the game's spawn or teleport step reaches this
                                // monster, so the two prefixes find its place.
                                RememberPlace(ep, spot);
                                // The wake-up watch needs the plugin to run its coroutine. Without
                                // an instance the monster is not watched.
                                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(WakeMonster(ep, e.Label, spot));
                            }
                        }
                    }
                    // Counts spawns, not objects: a monster whose setup has several spawn objects
                    // still counts once.
                    done++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Spawn " + e.Label + " failed: " + ex.Message); }
                // One spawn per frame, so a large count does not stall the game.
                yield return null;
            }
            say("Spawned " + done + "x " + e.Label);
        }

        // A level point some way off: 18 to 35 m from the player first, then 10
        // to 60 m, then the furthest one; failing all of these, a spot in front
        // of the player.
        private static Vector3 FarSpot(PlayerAvatar me)
        {
            Vector3 from = me.transform.position;
            LevelPoint p = null;
            // First choice: 18 to 35 m away.
            try { p = SemiFunc.LevelPointGetPlayerDistance(from, 18f, 35f, false); } catch { }
            // then a wider band, 10 to 60 m
            if (p == null) try { p = SemiFunc.LevelPointGetPlayerDistance(from, 10f, 60f, false); } catch { }
            // only if there is none of those: the furthest one
            if (p == null) try { p = SemiFunc.LevelPointGetFurthestFromPlayer(from, 6f); } catch { }
            if (p != null) return p.transform.position;
            Plugin.Log.LogInfo("[SPAWN] no path point in the distance - the monster comes up in front of you");
            // With no level point at all, the monster goes about 3 m past the first spot in front
            // of the player.
            return FrontSpot(me, 0, 1) + Game.AimForward(me) * 3f;
        }

        // A spot the NavMesh actually covers, so a monster does not stand where
        // it cannot walk.
        private static Vector3 OnNavMesh(Vector3 want, Vector3 fallback)
        {
            try
            {
                // First within 3 m of the wanted spot, then within 6 m of the fallback. If neither
                // hits, the wanted spot is kept as is.
                if (UnityEngine.AI.NavMesh.SamplePosition(want, out var hit, 3f, UnityEngine.AI.NavMesh.AllAreas)) return hit.position;
                if (UnityEngine.AI.NavMesh.SamplePosition(fallback, out hit, 6f, UnityEngine.AI.NavMesh.AllAreas)) return hit.position;
            }
            catch { }
            return want;
        }

        // The game can put a freshly spawned monster to sleep. For up to 15 s the
        // monster is watched: while it sleeps its despawn timer is cleared, and
        // after 4 s of sleep its Spawn is called once by hand. When it is back up
        // (or never went down) that is logged.
        private static IEnumerator WakeMonster(EnemyParent parent, string label, Vector3 pos)
        {
            float t0 = Time.time;
            bool forced = false;
            float downAt = -1f;
            while (Time.time - t0 < 15f)
            {
                if (parent == null) yield break;
                bool spawned = true;
                // If the field cannot be found, the monster is taken as up, so the watch ends
                // after about 3 s with "stayed up".
                try { spawned = FSpawned == null || (bool)FSpawned.GetValue(parent); }
                catch { }
                if (spawned)
                {
                    if (downAt >= 0f)
                    {
                        // how long it slept, whether it was woken by us, and how
                        // far it is from the place it was put
                        float away = -1f;
                        try { away = Vector3.Distance(Actions.MonsterPos(parent), pos); }
                        catch { }
                        Plugin.Log.LogInfo("[SPAWN] " + label + " was put to sleep by the game and woken again after "
                            + (Time.time - downAt).ToString("0.00") + " s" + (forced ? " (Spawn called by us)" : "")
                            + (away >= 0f ? ", " + away.ToString("0.0") + " m from the place it was put" : ""));
                        yield break;
                    }
                    // Up and never seen asleep for 3 s: the watch ends.
                    if (Time.time - t0 > 3f) { Plugin.Log.LogInfo("[SPAWN] " + label + " stayed up (never put to sleep)"); yield break; }
                }
                else
                {
                    // The time it was first seen asleep. It is never reset, so the 4 s wait counts
                    // from the first sleep.
                    if (downAt < 0f) downAt = Time.time;
                    try
                    {
                        // While it sleeps, the despawn timer is held at 0 every frame.
                        if (FDespawnedTimer != null && (float)FDespawnedTimer.GetValue(parent) > 0f) FDespawnedTimer.SetValue(parent, 0f);
                        // Spawn is called at most once, only after more than 4 s of sleep.
                        if (!forced && Time.time - downAt > 4f && MParentSpawn != null)
                        {
                            forced = true;
                            MParentSpawn.Invoke(parent, null);
                        }
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("[SPAWN] " + label + " wake-up: " + ex.Message); forced = true; }
                }
                yield return null;
            }
            Plugin.Log.LogWarning("[SPAWN] " + label + " did not come back within 15 s");
        }

        // Put `count` of the game's own upgrade items down on floor spots of the
        // current level - host only, inside a level. The spot is one of the
        // level's path points, set on top of the floor (a ray straight down) and
        // moved clear of walls. Returns how many were created.
        // A note about the last scatter, to say something when nothing came down.
        internal static string LastScatterNote = "";

        internal static int ScatterUpgrades(int count)
        {
            int made = 0;
            // Cleared first, so a note from an earlier scatter is never shown for this one.
            LastScatterNote = "";
            try
            {
                if (!Game.IsHost()) { LastScatterNote = "only the host can do this"; return 0; }
                if (!Game.InLevel()) { LastScatterNote = "it only works inside a level (not in the lobby, truck or shop)"; return 0; }
                // Exclusions are matched without spaces and case. Each non-empty one removes every
                // upgrade whose name contains it as a substring.
                var skip = Cfg.Split(Cfg.MapUpgradesExclude.Value).Select(s => s.Replace(" ", "").ToLowerInvariant()).Where(s => s.Length > 0).ToList();
                // Upgrade items only, minus the ones the config excludes.
                var ups = StatsManager.instance.itemDictionary.Values
                    .Where(i => i != null && i.prefab != null
                        && (i.itemType == SemiFunc.itemType.item_upgrade || i.itemType == SemiFunc.itemType.player_upgrade)
                        && !skip.Any(s => i.name.Replace(" ", "").ToLowerInvariant().Contains(s)))
                    .ToList();
                var skipNote = skip.Count > 0 ? " (excluded: " + string.Join(", ", skip.ToArray()) + ")" : "";
                Plugin.Log.LogInfo("[SCATTER] " + ups.Count + " upgrade item(s) in the game's list" + skipNote);
                var points = SemiFunc.LevelPointsGetAll();
                if (ups.Count == 0) { LastScatterNote = "no upgrade items found"; Plugin.Log.LogWarning("[SCATTER] no player-upgrade items in the game's item list"); return 0; }
                if (points == null || points.Count == 0) { LastScatterNote = "this level has no spots to put them"; Plugin.Log.LogWarning("[SCATTER] the level has no path points"); return 0; }
                // Items and points are drawn independently with repeats, so two upgrades can land
                // on the same point.
                var rnd = new System.Random();
                var me = Game.Me();
                float nearest = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    var it = ups[rnd.Next(ups.Count)];
                    var lp = points[rnd.Next(points.Count)];
                    if (lp == null) continue;
                    var c = lp.transform.position;
                    // Drop the point onto the ground with a ray from above.
                    float y = Physics.Raycast(c + Vector3.up * 1.5f, Vector3.down, out RaycastHit gh, 4f, ~0, QueryTriggerInteraction.Ignore)
                        ? gh.point.y : c.y;
                    // Raised 0.45 m so the item starts above the floor, not in it.
                    var spot = new Vector3(c.x, y + 0.45f, c.z);
                    spot = SafeSpot.Centre(spot, 0.5f, 0.5f);
                    GameObject go = null;
                    try { go = Make(it.prefab, spot, Quaternion.identity); }
                    catch (Exception ex) { Plugin.Log.LogWarning("[SCATTER] could not create " + it.name + ": " + ex.Message); }
                    if (go == null) continue;
                    Track(go, Kind.Item, ShortItemName(it.name));
                    made++;
                    float dist = me != null ? Vector3.Distance(me.transform.position, spot) : -1f;
                    if (dist >= 0f && dist < nearest) nearest = dist;
                    Plugin.Log.LogInfo("[SCATTER] " + ShortItemName(it.name) + " at " + spot.ToString("0.0") + (dist >= 0f ? " (" + dist.ToString("0") + " m from you)" : ""));
                }
                if (made == 0) LastScatterNote = "the game did not create any (see the log)";
                else if (nearest < float.MaxValue) LastScatterNote = "the nearest is " + nearest.ToString("0") + " m from you";
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SCATTER] " + e.Message); LastScatterNote = e.Message; }
            return made;
        }

        internal static bool SpawnItemNamed(string contains)
        {
            try
            {
                var me = Game.Me();
                if (me == null || !Game.IsHost() || !Game.InLevel()) return false;
                // The first item in dictionary order whose name contains the text, ignoring case.
                var it = StatsManager.instance.itemDictionary.Values.FirstOrDefault(x => x != null && x.name.ToLowerInvariant().Contains(contains.ToLowerInvariant()));
                if (it == null) return false;
                Vector3 spot = FrontSpot(me, 0, 1);
                try
                {
                    // The item in front of the player stands on the floor, clear of
                    // walls; without a layout it goes to the plain front spot.
                    var lay = FrontLayout.For(me, 1.5f);
                    // Thrown only to reach the catch, which keeps the plain front spot.
                    if (lay == null) throw new Exception("no layout");
                    FrontLayout.SizeOf(it.prefab != null ? it.prefab.Prefab : null, true, out float size, out float height, out var pivot);
                    spot = lay.Next(size, height, true) + pivot;
                }
                catch { }
                var go = Make(it.prefab, spot, Quaternion.identity);
                Track(go, Kind.Item, ShortItemName(it.name));
                return go != null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SPAWN] item named " + contains + ": " + e.Message); return false; }
        }

        // ---------------- removing ----------------

        // In singleplayer an object is destroyed locally; in a lobby one with a
        // PhotonView is destroyed over the network, anything else locally.
        internal static void Destroy(GameObject go)
        {
            if (go == null) return;
            try
            {
                if (GameManager.instance.gameMode == 0)
                {
                    UnityEngine.Object.Destroy(go);
                    return;
                }
                var pv = go.GetComponent<PhotonView>();
                // A child of a networked object is destroyed through its parent's PhotonView,
                // which removes the whole object.
                if (pv == null) pv = go.GetComponentInParent<PhotonView>();
                if (pv != null) PhotonNetwork.Destroy(pv.gameObject);
                else UnityEngine.Object.Destroy(go);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SPAWN] destroy failed: " + e.Message); }
        }

        internal static int SpawnedCount(Kind? kind = null)
        {
            // Destroyed objects are dropped first, so the count covers live objects only.
            Spawned.RemoveAll(t => t == null || t.Go == null);
            return kind.HasValue ? Spawned.Count(t => t.Kind == kind.Value) : Spawned.Count;
        }

        internal static int Clear(Kind? kind = null)
        {
            int n = 0;
            if (!Game.IsHost()) return 0;
            // A snapshot, so Spawned is not changed while it is walked.
            var mine = Spawned.Where(t => t != null && t.Go != null && (kind == null || t.Kind == kind.Value)).ToList();
            foreach (var t in mine)
            {
                try
                {
                    var ep = t.Go.GetComponent<EnemyParent>();
                    // The monster is taken out of the director's spawned list before it is
                    // destroyed, so it is not left there.
                    if (ep != null) { try { EnemyDirector.instance.enemiesSpawned.Remove(ep); } catch { } }
                    Destroy(t.Go);
                    n++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[SPAWN] clear: " + e.Message); }
            }
            // Everything in the snapshot is dropped from the list, even if destroying it threw.
            Spawned.RemoveAll(t => t == null || t.Go == null || mine.Contains(t));
            Plugin.Log.LogInfo("[SPAWN] cleared " + n + (kind == null ? " object(s)" : " " + kind.Value + "(s)"));
            return n;
        }

        internal static bool ClearLast()
        {
            Spawned.RemoveAll(t => t == null || t.Go == null);
            if (Spawned.Count == 0 || !Game.IsHost()) return false;
            // The most recently tracked object goes first. A monster tracked once per spawn object
            // takes one call per object.
            var t0 = Spawned[Spawned.Count - 1];
            Spawned.RemoveAt(Spawned.Count - 1);
            var ep = t0.Go.GetComponent<EnemyParent>();
            if (ep != null) { try { EnemyDirector.instance.enemiesSpawned.Remove(ep); } catch { } }
            Destroy(t0.Go);
            return true;
        }

        // What the player is currently holding, else what the grabber is looking
        // at: an item, a valuable or a monster. Never a player, and never Cart 1.
        internal static string DeleteLookedAt()
        {
            try
            {
                if (!Game.IsHost()) return "Only the host can delete things.";
                var grab = PhysGrabber.instance;
                if (grab == null) return "Nothing to delete (no grabber).";
                var p = Game.Get<PhysGrabObject>(grab, "grabbedPhysGrabObject");
                if (p == null) p = Game.Get<PhysGrabObject>(grab, "currentlyLookingAtPhysGrabObject");
                if (p == null) return "Look at an item first.";
                // Anything on a player or its tumble body is refused.
                if (p.GetComponent<PlayerTumble>() != null || p.GetComponentInParent<PlayerAvatar>() != null)
                    return "That is a player - not deleted.";
                string what = p.name;
                var ia = p.GetComponent<ItemAttributes>() ?? p.GetComponentInParent<ItemAttributes>();
                bool inShop = SemiFunc.RunIsShop() || (RunManager.instance != null && RunManager.instance.levelIsShop);
                var deletedCart = p.GetComponent<PhysGrabCart>() ?? p.GetComponentInParent<PhysGrabCart>();
                // Only a big cart labelled "Cart 1" is protected. Small carts and other carts can
                // be deleted.
                if (deletedCart != null && !deletedCart.isSmallCart && Autopilot.CartLabel(deletedCart) == "Cart 1")
                    return "That is Cart 1 - it can't be deleted.";
                // An item the run owns is taken out of the run's item list too
                // (outside the shop), so it does not come back with the save.
                if (ia != null && ia.item != null && !inShop && StatsManager.instance != null
                    && !string.IsNullOrEmpty(ia.instanceName) && StatsManager.instance.item.ContainsKey(ia.instanceName))
                {
                    StatsManager.instance.ItemRemove(ia.instanceName);
                    Plugin.Log.LogInfo("[DELETE] " + ia.instanceName + " deleted for good (taken out of the run and the save)");
                }
                // For a monster the whole EnemyParent is destroyed, not just the grabbed part.
                var ep = p.GetComponentInParent<EnemyParent>();
                if (ep != null)
                {
                    try { EnemyDirector.instance.enemiesSpawned.Remove(ep); } catch { }
                    Destroy(ep.gameObject);
                }
                else
                {
                    Destroy(p.gameObject);
                }
                return "Deleted " + what;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SPAWN] delete looked-at: " + e.Message); return "Could not delete that."; }
        }

        // ---------------- spawned monsters: retire or keep ----------------

        // Is this monster one of ours? Only those are touched - a level's own
        // enemies keep their game life.
        internal static bool IsOurs(EnemyParent ep)
        {
            // A monster counts as ours only if its EnemyParent sits on a tracked enemy object.
            try { return ep != null && Spawned.Any(t => t != null && t.Go != null && t.Kind == Kind.Enemy && t.Go.GetComponent<EnemyParent>() == ep); }
            catch { return false; }
        }

        // A spawned monster of ours goes away for good after a short delay, which
        // lets its own sound and death animation finish first.
        internal static void Retire(EnemyParent ep, float delay)
        {
            try
            {
                if (ep == null || Plugin.Instance == null || !IsOurs(ep)) return;
                Plugin.Instance.StartCoroutine(RetireRoutine(ep, delay));
            }
            catch { }
        }

        private static IEnumerator RetireRoutine(EnemyParent ep, float delay)
        {
            yield return new UnityEngine.WaitForSeconds(delay);
            if (ep == null) yield break;
            try
            {
                EnemyDirector.instance.enemiesSpawned.Remove(ep);
                // Every entry tracked for this monster is dropped, along with any entries whose
                // object is already gone.
                Spawned.RemoveAll(t => t == null || t.Go == null || t.Go.GetComponent<EnemyParent>() == ep);
                Destroy(ep.gameObject);
                Plugin.Log.LogInfo("[SPAWN] retired a spawned monster for good");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[SPAWN] retire: " + e.Message); }
        }

        // "Keep spawned monsters": while the option is on, the game's spawn timer
        // of each of our monsters is paused again, so they are not despawned.
        internal static void KeepEnemies()
        {
            if (!EnemiesStay) return;
            try
            {
                foreach (var t in Spawned)
                    if (t != null && t.Go != null && t.Kind == Kind.Enemy)
                    {
                        var ep = t.Go.GetComponent<EnemyParent>();
                        // Each call pauses the timer for 5 s, so this must run more often than
                        // every 5 s to keep the monsters.
                        if (ep != null) ep.SpawnedTimerPause(5f);
                    }
            }
            catch { }
        }
    }
}
