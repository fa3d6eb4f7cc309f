/*
 * Draws the host menu's spawn page and its Round tab with Unity IMGUI, which calls the drawing
 * code again on every GUI event. DrawSpawn first draws two fixed cards: one holds search, kind and
 * category filters, the spawn count and multi-select, and the other clears what this menu spawned.
 * It then filters the entry list loaded by StartSpawnList into _shown, but only when a key built
 * from the filter inputs changes. Finally it lays the result out through BuildSections as rows of
 * coloured buttons. Clicking a button either starts a Spawner coroutine or toggles a selection
 * key. The colour helpers turn group titles, tiers and item names into tints, and most of them are
 * softened by the pastel theme value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        /// <summary>
        /// The entries the page filters. It is null until the first DrawSpawn, which starts a load
        /// and then puts in an empty list if nothing arrived, so the filter code never meets null.
        /// </summary>
        private List<Spawner.Entry> _spawnList;
        /// <summary>
        /// Set by the reload button, by the search field gaining focus, or by an empty search.
        /// DrawSpawn clears it and calls StartSpawnList on its next pass.
        /// </summary>
        private bool _spawnReload;
        /// <summary>
        /// Whether the search field had focus at the last repaint. Only the change from unfocused
        /// to focused asks for a reload.
        /// </summary>
        private bool _spawnSearchFocus;
        // what the page shows now: built once per refresh, not every frame
        private int _shownTotal;
        /// <summary>
        /// While this is true and the list is still empty, the page shows a loading hint instead of
        /// an empty grid.
        /// </summary>
        private bool _spawnBuilding;

        // Which group of the Round tab is showing.
        private int _roundSub;

        /// <summary>
        /// When true, clicking an entry toggles its key in _spawnSel instead of spawning it.
        /// Turning it off empties the selection.
        /// </summary>
        private bool _spawnMulti;

        // The spawn page: the settings cards, then the searched list as one grid of buttons per section.
        private void DrawSpawn()
        {
            // The flag is cleared before StartSpawnList runs, so one request gives one load.
            if (_spawnList == null || _spawnReload) { _spawnReload = false; StartSpawnList(); }
            if (_spawnList == null) _spawnList = new List<Spawner.Entry>();
            {
                // Both cards are drawn with _collect cleared and _fixedCards set. The finally
                // below puts both back even if a card throws, so the rest of the menu sees its
                // earlier card state.
                List<CardRec> savedCollect = _collect; _collect = null; _fixedCards = true;
                try
                {
                    Card("Spawn", delegate
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Lang.T("Search"), _lbl, GUILayout.Width(70f));
                    GUI.SetNextControlName("lw_spawnsearch");
                    _search = GUILayout.TextField(_search, _field, GUILayout.Width(300f));
                    // IMGUI runs this code for several events per frame. Reading focus only on
                    // Repaint makes the edge check fire once, not once per event.
                    if (Event.current.type == EventType.Repaint)
                    {
                        bool focusNow = GUI.GetNameOfFocusedControl() == "lw_spawnsearch";
                        if (focusNow && !_spawnSearchFocus) _spawnReload = true; // just focused: ask for the list right away
                        _spawnSearchFocus = focusNow;
                    }
                    GUILayout.Space(10f);
                    string[] kindNames = { "All", "Items", "Valuables", "Enemies", "Cosmetic boxes" };
                    // kindNames, kindVals and kindCols are parallel arrays and must stay the same
                    // length and order. -1 means every kind.
                    int[] kindVals = { -1, (int)Spawner.Kind.Item, (int)Spawner.Kind.Valuable, (int)Spawner.Kind.Enemy, (int)Spawner.Kind.Crate };
                    Color[] kindCols = { _th.Accent, Col(0.82f, 0.84f, 0.9f, 1f), _th.Accent, _th.Bad, _th.Warn };
                    for (int i = 0; i < kindNames.Length; i++)
                        if (ChipCol(kindNames[i], _spawnKind == kindVals[i], kindCols[i], GUILayout.Width(100f))) _spawnKind = kindVals[i];
                    if (Button("Reload list", Kind.Normal, GUILayout.Width(110f))) _spawnReload = true;
                    GUILayout.EndHorizontal();
                    // Category filter sits on its own row, same chip style as the type filter above.
                    if (_spawnKind == (int)Spawner.Kind.Item || _spawnKind == -1)
                    {
                        GUILayout.BeginHorizontal();
                        // Lets it wrap to more rows once there are more categories than fit.
                        if (Chip("All types", _itemCat == "")) _itemCat = "";
                        int inRow = 0;
                        foreach (string cat in Extras.ItemCategories)
                        {
                            // Every seventh chip starts a new line instead of running off the window.
                            if (inRow == 7) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); inRow = 0; }
                            // Picking a category while the kind is All also switches the kind to
                            // Items. The category test only narrows items, so under All the
                            // valuables and enemies would otherwise still show beside the chosen
                            // category.
                            if (ChipCol(cat, _itemCat == cat, ColourFor(cat))) { _itemCat = cat; if (_spawnKind == -1) _spawnKind = (int)Spawner.Kind.Item; }
                            inRow++;
                        }
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Lang.T("How many"), _lbl, GUILayout.Width(100f));
                    // The preset counts write straight to the config value, and the chip equal to
                    // the current count is lit.
                    foreach (int n in new[] { 1, 2, 3, 5, 10, 25 })
                        if (Chip(n.ToString(), Cfg.SpawnCount.Value == n, GUILayout.Width(50f))) Cfg.SpawnCount.Value = n;
                    GUILayout.Space(8f);
                    GUILayout.Label(Lang.T("or type"), _small, GUILayout.Width(52f));
                    int sc = NumField("spawnCnt", ref _spawnText, Cfg.SpawnCount.Value, 1, 100, 64f);
                    // The typed count is written back only when it differs from the saved value,
                    // so an unchanged field does not rewrite the config each frame.
                    if (sc != Cfg.SpawnCount.Value) Cfg.SpawnCount.Value = sc;
                    GUILayout.Space(12f);
                    if (Button("Spawn boomstick", Kind.Warn, GUILayout.Width(170f)))
                        Say(Spawner.SpawnItemNamed(Cfg.GunItemName.Value) ? "Spawned a " + Cfg.GunItemName.Value : "No item named '" + Cfg.GunItemName.Value + "' (only inside a level)");
                    GUILayout.EndHorizontal();
                    Sw(Cfg.EnemiesStay, "Spawned monsters stay", "They never despawn on their own.");
                    Sw(Fixes.SpawnedKeep, "Spawned items stay", "Items you spawn count as bought and come back in the next level, like shop items.");
                    TipLast("Guns, vehicles, tools and items from other mods too. The count is kept safe: when the game lowers it by itself, it is put back before the truck is filled.");
                    GUILayout.BeginHorizontal();
                    if (Chip(_spawnMulti ? "Selecting several" : "Select several", _spawnMulti, GUILayout.Width(180f)))
                    { _spawnMulti = !_spawnMulti; if (!_spawnMulti) _spawnSel.Clear(); }
                    if (_spawnMulti)
                    {
                        // Pressing the button with an empty selection does nothing. The && stops
                        // SpawnMany from starting with an empty list.
                        if (Button("Spawn selected (" + _spawnSel.Count + ")", Kind.Good, GUILayout.Width(220f)) && _spawnSel.Count > 0)
                        {
                            // Keys have the form "<kind as int>|<label>" and are matched against
                            // the whole loaded list, not only the shown rows. A pick that a later
                            // filter hides is still spawned.
                            StartCoroutine(SpawnMany(_spawnList.Where(x => _spawnSel.Contains(((int)x.Kind) + "|" + x.Label)).ToList()));
                        }
                        if (Button("Clear selection", Kind.Normal, GUILayout.Width(170f))) _spawnSel.Clear();
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    Hint(_spawnMulti ? "Click entries to pick them (they light up), then press Spawn selected. The number above is spawned of each." : "Click an entry to spawn it in front of you (one per frame, no lag). Only inside a level. Hover a monster to see what it does.");
                });

                Card("Spawned from this menu (" + Spawner.SpawnedCount() + ")", delegate
                {
                    // Skips records that are null or whose Go is null, so only live spawns are
                    // listed.
                    var alive = Spawner.Spawned.Where(t => t != null && t.Go != null).ToList();
                    // Each name once, with how many live copies there are.
                    var names = alive.GroupBy(t => t.Label).OrderBy(g => g.Key).ToList();
                    if (names.Count == 0) Hint("Nothing spawned yet.");
                    else GUILayout.Label(string.Join("    ", names.Select(g => g.Count() + "x " + g.Key).ToArray()), _hint);
                    GUILayout.BeginHorizontal();
                    if (Button("Clear everything", Kind.Bad)) Say("Removed " + Spawner.Clear() + " object(s)");
                    if (Button("Clear last", Kind.Warn)) Say(Spawner.ClearLast() ? "Removed the last one" : "Nothing to remove");
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (Button("Clear enemies (" + Spawner.SpawnedCount(Spawner.Kind.Enemy) + ")", Kind.Normal)) Say("Removed " + Spawner.Clear(Spawner.Kind.Enemy) + " enemy(ies)");
                    if (Button("Clear items (" + Spawner.SpawnedCount(Spawner.Kind.Item) + ")", Kind.Normal)) Say("Removed " + Spawner.Clear(Spawner.Kind.Item) + " item(s)");
                    if (Button("Clear valuables (" + Spawner.SpawnedCount(Spawner.Kind.Valuable) + ")", Kind.Normal)) Say("Removed " + Spawner.Clear(Spawner.Kind.Valuable) + " valuable(s)");
                    if (Button("Clear cosmetic boxes (" + Spawner.SpawnedCount(Spawner.Kind.Crate) + ")", Kind.Normal)) Say("Removed " + Spawner.Clear(Spawner.Kind.Crate) + " cosmetic box(es)");
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    // A DeleteKey of zero counts as no hotkey. The button label then carries no
                    // key name, and the tip points to the settings.
                    bool dk = (int)Rules.DeleteKey.Value != 0;
                    if (Button("Delete what I'm looking at" + (dk ? "  (" + Rules.DeleteKey.Value + ")" : ""), Kind.Warn)) Say(Spawner.DeleteLookedAt());
                    TipLast("Removes any unwanted item in the game. Look at the object, hold it, then press " + (dk ? "[" + Rules.DeleteKey.Value + "]" : Lang.T("your hotkey (hotkey not configured yet: set it in Settings > Hotkeys)")) + ".");
                    if (Button("Remove ALL monsters in the level", Kind.Bad))
                    {
                        // Walks the level monsters, not only the clones this menu made.
                        int n = 0; foreach (var e in Actions.Monsters()) if (Actions.RemoveMonster(e)) n++;
                        Say("Removed " + n + " monster(s)");
                    }
                    GUILayout.EndHorizontal();
                });
                }
                finally { _fixedCards = false; _collect = savedCollect; }
            }
            // A null search is treated as empty. The text is trimmed and lower-cased to match the
            // lower-cased labels below.
            string q = (_search ?? "").Trim().ToLowerInvariant();
            // Rebuild only when the inputs change, never per frame.
            string key = _spawnKind + "|" + _itemCat + "|" + q + "|" + _spawnList.Count;
            if (key != _shownKey)
            {
                _shownKey = key;
                List<Spawner.Entry> all = _spawnList.Where(x =>
                    (_spawnKind < 0 || (int)x.Kind == _spawnKind) &&
                    (_itemCat == "" || x.Kind != Spawner.Kind.Item || x.Category == _itemCat) &&
                    (q.Length == 0 || x.Label.ToLowerInvariant().Contains(q) ||
                     (x.Raw != null && x.Raw.ToLowerInvariant().Contains(q)))).ToList();
                _shownTotal = all.Count;
                // If a search finds nothing, ask for the list again by itself, once per search and
                // not right after the last reload.
                if (all.Count == 0 && q.Length > 0)
                {
                    // Allows at most one automatic reload per query text, and none within 0.7
                    // seconds of _spawnReloadAt. Typing a query with no hits reloads once, and
                    // retyping the same text does not reload again.
                    if (_emptyReloadFor != q && Time.unscaledTime - _spawnReloadAt > 0.7f) { _emptyReloadFor = q; _spawnReload = true; }
                }
                else _emptyReloadFor = "";
                // The list is capped at SpawnListMax, while _shownTotal keeps the full count. For
                // example, 450 matches with a cap of 200 read "200 shown of 450 ...".
                _shown = all.Take(Cfg.SpawnListMax.Value).ToList();
                _sections = BuildSections(_shown);
            }
            if (_spawnBuilding && _spawnList.Count == 0) Hint("Loading the list...");
            GUILayout.Label(_shown.Count + Lang.T(" shown") + (_shownTotal > _shown.Count ? Lang.T(" of ") + _shownTotal + Lang.T(" (narrow the search to see the rest)") : ""), _hint);
            foreach (SpawnSection sec in _sections)
            {
                // Monster buttons are wider than the rest.
                float btnW = sec.Items.Count > 0 && sec.Items[0].Kind == Spawner.Kind.Enemy ? 224f : 172f;
                // For example, at a window width of 1000 there are (1000-260)/(172+8)=4.1, so 4
                // buttons per row. Enemy buttons get (1000-260)/232=3.2, so 3. There are never
                // fewer than 2.
                int perRow = Mathf.Max(2, Mathf.FloorToInt((_rect.width - 260f) / (btnW + 8f)));
                Color groupCol = ColourFor(sec.Title);
                SecHeader(sec.Title, sec.Items.Count.ToString(), groupCol);
                for (int start = 0; start < sec.Items.Count; start += perRow)
                {
                    GUILayout.BeginHorizontal();
                    for (int i = start; i < Mathf.Min(start + perRow, sec.Items.Count); i++)
                    {
                        Spawner.Entry entry = sec.Items[i];
                        // Boxes use their rarity, enemies and valuables their tier, and items
                        // their name within the section. Anything else takes the section colour.
                        Color col = entry.Kind == Spawner.Kind.Crate ? CrateColour(entry.Label)
                            : entry.Kind == Spawner.Kind.Enemy ? EnemyTierColour(entry.Tier)
                            : entry.Kind == Spawner.Kind.Valuable ? ValuableTierColour(entry.Tier)
                            : entry.Kind == Spawner.Kind.Item ? ItemSubColour(sec.Title, entry.Label, groupCol)
                            : groupCol;
                        string selKey = ((int)entry.Kind) + "|" + entry.Label;
                        bool selected = _spawnMulti && _spawnSel.Contains(selKey);
                        // Selected buttons are mixed halfway to white and prefixed with "+ ".
                        if (selected) col = Color.Lerp(col, Color.white, 0.5f);
                        bool clicked = ButtonCol((selected ? "+ " : "") + entry.Label, col, GUILayout.Width(btnW), GUILayout.Height(30f));
                        if (entry.Kind == Spawner.Kind.Enemy)
                        {
                            // The raw name is preferred for the lookup. An empty description adds
                            // no tooltip.
                            string desc = Bestiary.Describe(entry.Raw ?? entry.Label);
                            if (desc.Length > 0) TipLast(desc);
                        }
                        if (clicked)
                        {
                            // Remove returns false when the key is absent, so one click removes a
                            // present key or adds a missing one.
                            if (_spawnMulti) { if (!_spawnSel.Remove(selKey)) _spawnSel.Add(selKey); }
                            else StartCoroutine(Spawner.SpawnRoutine(entry, Cfg.SpawnCount.Value, msg => Say(msg)));
                        }
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(6f);
            }
        }

        // The searched list split into sections: boxes, enemies, each item category, the remaining
        // items as tools, then valuables.
        private List<SpawnSection> BuildSections(List<Spawner.Entry> list)
        {
            var res = new List<SpawnSection>();
            // add reuses a section with the same title or appends a new one. Sections therefore
            // appear in first-added order: boxes, enemies, the categories in ItemCategories order,
            // Tools, then valuables. Entries of any other kind get no section.
            void add(string title, Spawner.Entry entry) { var s = res.FirstOrDefault(x => x.Title == title); if (s == null) res.Add(s = new SpawnSection { Title = title }); s.Items.Add(entry); }
            foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Crate)) add("Cosmetic boxes", e);
            // Enemies run from the lowest tier up; valuables run from the highest tier down. Ties
            // in both are ordered by label.
            foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Enemy).OrderBy(x => x.Tier).ThenBy(x => x.Label)) add("Enemies", e);
            // Each known item category gets its own block.
            foreach (string cat in Extras.ItemCategories)
                foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Item && x.Category == cat)) add(cat, e);
            // Items of no known category go under "Tools".
            foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Item && Array.IndexOf(Extras.ItemCategories, x.Category) < 0)) add("Tools", e);
            foreach (var e in list.Where(x => x.Kind == Spawner.Kind.Valuable).OrderByDescending(x => x.Tier).ThenBy(x => x.Label)) add("Valuables", e);
            return res;
        }

        // Enemies run green -> orange -> red by danger tier.
        private Color EnemyTierColour(int tier)
        {
            // Tier 3 is red, tier 2 orange, and every other tier green. The pastel amount is the
            // theme value clamped to 0..1 and halved, so it is at most 0.5; for example, 0.6 gives
            // 0.3 and 1.4 gives 0.5.
            Color c = tier == 3 ? Col(0.95f, 0.22f, 0.2f, 1f) : tier == 2 ? Col(1f, 0.6f, 0.15f, 1f) : Col(0.65f, 0.9f, 0.35f, 1f);
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        // The per-group colour; the item groups are softened by the live pastel theme value.
        private Color ColourFor(string title)
        {
            // Enemies, Valuables and Cosmetic boxes return the raw theme colours without the
            // pastel step. "Weapons" and "Guns" share one tint, and unknown titles get the grey
            // default.
            switch (title)
            {
                case "Enemies": return _th.Bad;
                case "Valuables": return _th.Accent;
                case "Cosmetic boxes": return _th.Warn;
                case "Melee": return Pastel(Col(1f, 0.58f, 0.3f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Weapons": case "Guns": return Pastel(Col(1f, 0.4f, 0.4f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Grenades": return Pastel(Col(1f, 0.82f, 0.3f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Mines": return Pastel(Col(0.85f, 0.55f, 0.95f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Void Staff": return Pastel(Col(0.58f, 0.32f, 0.95f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f); // fallback, ItemSubColour refines it per card
                case "Drones": return Pastel(Col(0.45f, 0.85f, 1f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Orbs": return Pastel(Col(0.7f, 0.58f, 1f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Carts": return Pastel(Col(0.72f, 0.78f, 0.88f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Upgrades": return Pastel(Col(0.45f, 0.95f, 0.55f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Health": return Pastel(Col(0.35f, 0.95f, 0.4f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Crystals": return Pastel(Col(0.95f, 0.86f, 0.25f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                case "Hauler / Scout": return Pastel(Col(0.95f, 0.86f, 0.5f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
                default: return Pastel(Col(0.82f, 0.84f, 0.9f, 1f), Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
            }
        }

        // Name-based item colour for things tied to a specific item (shotgun, laser, grenade...);
        // names that match none of these fall through to ItemSubColour's category colours.
        private static bool NamedItemColour(string l, out Color c)
        {
            // Expects lower-case text, since every test is case-sensitive. The first match wins,
            // so order matters: "shotgun" is brown before the gun test sees it, and "tranq gun" is
            // caught by tranq. A name with "cart" escapes the laser and gun tests, and "grenade"
            // escapes the gun test.
            c = default; bool isCart = l.Contains("cart");
            if (l.Contains("shotgun")) { c = new Color(0.72f, 0.48f, 0.28f); return true; }
            if (l.Contains("photon") || (l.Contains("laser") && !isCart && !l.Contains("mine"))) { c = new Color(0.95f, 0.86f, 0.25f); return true; }
            if (l.Contains("tranq")) { c = new Color(0.95f, 0.86f, 0.25f); return true; }
            if ((l.Contains("gun") || l.Contains("pistol") || l.Contains("revolver")) && !isCart && !l.Contains("grenade")) { c = new Color(0.95f, 0.86f, 0.25f); return true; }
            if (l.Contains("inflatable")) { c = new Color(1f, 0.55f, 0.8f); return true; }
            if (l.Contains("sledge") || l.Contains("hammer")) { c = new Color(0.72f, 0.48f, 0.28f); return true; }
            if (l.Contains("sword")) { c = new Color(0.72f, 0.48f, 0.28f); return true; }
            if (l.Contains("baseball")) { c = new Color(0.95f, 0.86f, 0.25f); return true; }
            if (l.Contains("baton") || l.Contains("prodzap")) { c = new Color(0.95f, 0.86f, 0.25f); return true; }
            if (l.Contains("whip")) { c = new Color(0.95f, 0.86f, 0.25f); return true; }
            if (l.Contains("indestructible")) { c = new Color(0.95f, 0.22f, 0.2f); return true; }
            if (l.Contains("gravity") && (l.Contains("drone") || l.Contains("orb"))) { c = new Color(0.35f, 0.55f, 1f); return true; } // gravity orb/drone read as a single thing, not "gravity + orb/drone"
            if (l.Contains("leaf")) { c = new Color(0.4f, 0.92f, 0.5f); return true; }
            if (l.Contains("extraction tracker")) { c = new Color(0.4f, 0.92f, 0.5f); return true; }
            if (l.Contains("duck bucket")) { c = new Color(0.95f, 0.86f, 0.25f); return true; }
            if (l.Contains("phase")) { c = new Color(0.35f, 0.55f, 1f); return true; }
            if (l.Contains("revive")) { c = new Color(0.4f, 0.92f, 0.5f); return true; }
            if (l.Contains("walkie")) { c = new Color(1f, 0.55f, 0.8f); return true; }
            if (l.Contains("valuable tracker")) { c = new Color(0.95f, 0.86f, 0.25f); return true; }
            return false;
        }

        // Colour used to draw one item card, by its own name rather than only its category.
        internal Color SlotItemColour(string kind, string name)
        {
            // A null or empty kind falls back to a fixed green. A null kind becomes "", so only
            // name matching or that fallback can apply.
            Color fallback = string.IsNullOrEmpty(kind) ? new Color(0.4f, 1f, 0.6f) : ColourFor(kind);
            return ItemSubColour(kind ?? "", name, fallback);
        }

        // Per-item colour inside a category, based on the item's own name; anything not recognised
        // falls back to the group colour.
        private Color ItemSubColour(string category, string label, Color fallback)
        {
            // Lower-cased because NamedItemColour and the tests below compare lower-case text.
            string l = (label ?? "").ToLowerInvariant();
            // Name-based colour first for every category except upgrades, valuables and enemies.
            if (category != "Upgrades" && category != "Valuables" && category != "Enemies" && NamedItemColour(l, out Color named))
                return Pastel(named, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
            Color c;
            switch (category)
            {
                // "void" is red, "torque" purple, "gravity" blue. Other names return the fallback
                // as given, without another pastel pass.
                case "Void Staff":
                    if (l.Contains("void")) c = Col(0.95f, 0.22f, 0.2f, 1f);
                    else if (l.Contains("torque")) c = Col(0.72f, 0.32f, 0.95f, 1f);
                    else if (l.Contains("gravity")) c = Col(0.35f, 0.55f, 1f, 1f);
                    else return fallback;
                    break;
                case "Drones":
                    // Feather first, then the drone's own variants.
                    if (l.Contains("feather")) c = Col(0.95f, 0.95f, 0.98f, 1f); // reads near-white
                    else if (l.Contains("indestructible")) c = Col(0.95f, 0.22f, 0.2f, 1f);
                    else if (l.Contains("torque") || l.Contains("roll")) c = Col(0.72f, 0.32f, 0.95f, 1f);
                    else if (l.Contains("gravity")) c = Col(0.35f, 0.55f, 1f, 1f);
                    else if (l.Contains("recharge")) c = Col(0.95f, 0.8f, 0.25f, 1f); // golden battery charging station
                    else return fallback;
                    break;
                case "Orbs":
                    if (l.Contains("battery")) c = Col(0.95f, 0.86f, 0.25f, 1f); // orb battery (finite shots)
                    else if (l.Contains("gravity")) c = Col(0.35f, 0.55f, 1f, 1f);
                    else return fallback;
                    break;
                case "Upgrades":
                    // The upgrade's rarity colour, shared through Extras; the longest matching
                    // upgrade name wins.
                    {
                        string up = null;
                        foreach (string u in Extras.UpgradeNames)
                        {
                            if (string.IsNullOrEmpty(u)) continue;
                            // Each upgrade name matches either raw or in its Pretty form. When
                            // several match, the longest raw name wins; for example, of matches 5
                            // and 11 characters long, the 11-character one is used.
                            if (l.IndexOf(u.ToLowerInvariant(), StringComparison.Ordinal) >= 0
                                || l.IndexOf(Extras.Pretty(u).ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                                if (up == null || u.Length > up.Length) up = u;
                        }
                        // The upgrade colour is returned as is, without the pastel step at the end
                        // of this method.
                        return up == null ? fallback : UpgradeColour(up);
                    }
                default: return fallback;
            }
            // Only the colours picked inside the switch reach this pastel step.
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        // Valuables run red -> orange -> green by tier.
        private Color ValuableTierColour(int tier)
        {
            // The reverse of the enemy scale: tier 3 is green, tier 2 orange, and any other tier
            // red.
            Color c = tier == 3 ? Col(0.4f, 0.9f, 0.45f, 1f) : tier == 2 ? Col(1f, 0.6f, 0.15f, 1f) : Col(0.95f, 0.22f, 0.2f, 1f);
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }

        // Cosmetic boxes keep their own rarity tints inside the one boxes group; the group fallback
        // (_th.Warn, orange) only shows for an unrecognised box.
        private Color CrateColour(string label)
        {
            string l = (label ?? "").ToLowerInvariant();
            // "ultra" is tested first, and "uncommon" before "common", because "uncommon" contains
            // "common". For example, "uncommon box" is blue and "common box" green. Unlike
            // ColourFor, the fallback _th.Warn is also pastelled here.
            Color c = l.Contains("ultra") ? Col(1f, 0.86f, 0.25f, 1f) : l.Contains("uncommon") ? Col(0.4f, 0.68f, 1f, 1f) : l.Contains("rare") ? Col(1f, 0.5f, 0.8f, 1f) : l.Contains("common") ? Col(0.4f, 0.9f, 0.45f, 1f) : _th.Warn;
            return Pastel(c, Mathf.Clamp01(Cfg.ThemePastel.Value) * 0.5f);
        }
        // The Round tab: the extraction, round and monster settings, one page at a time instead of
        // several lists scrolling past each other.
        private void DrawRound()
        {
            string[] names = { "Extraction", "Round", "Monsters" };
            // A value past the end resets to the first page. A negative value is not reset and
            // falls to the default case, the Monsters page.
            if (_roundSub >= names.Length) _roundSub = 0;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < names.Length; i++)
                if (Chip(names[i], _roundSub == i, GUILayout.Width(130f))) _roundSub = i;
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            switch (_roundSub) { case 0: DrawExtractionPage(); break; case 1: DrawRoundPage(); break; default: DrawMonstersPage(); break; }
        }
    }
}
