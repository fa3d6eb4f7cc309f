    /*
     * Draws the host menu pages that act on the round: Extraction Commander settings, extraction
     * points and top-ups, round and run actions, map and level choice, auto recharging and the
     * monster list. Every Draw/Body method is immediate-mode GUI, called on each GUI pass to
     * rebuild its controls, and a button's action runs only on the pass that returns its click,
     * with the result shown through Say. State that must last between passes is kept in fields
     * (_fillText, _levels, _pendingLevel, _levelFilter) or written back to config entries. Longer
     * actions run as coroutines started on this MonoBehaviour, and level changes need a second,
     * confirming click.
     */
    using System;
    using System.Linq;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using BepInEx;
    using HarmonyLib;
    using BepInEx.Configuration;
    using Photon.Pun;

    namespace LobbyWarden {

    partial class HostMenu: MonoBehaviour {

        void CommanderBody(bool full) {
                // A null HostOnly entry is taken to mean the feature is unavailable: the method
                // returns after the hint, so none of the switches below are drawn.
                if (ExtractionCommander.ECfg.HostOnly == null) { Hint("Extraction Commander is not available."); return; }
                // Enabled is checked on its own; if it is null only the master switch is skipped
                // and the other settings are still shown.
                if (ExtractionCommander.ECfg.Enabled != null) Sw(ExtractionCommander.ECfg.Enabled, "Extraction Commander on",
                    "On: the extraction waits for a press on the box with the hand. " +
                    "Off: the box with the hand disappears for everybody and the game extracts by itself as soon as the goal is reached. Works at once, also during a round.");
                Hint("When on: the extraction waits for a press on the box / button on the extraction point; a second press calls it off. " +
                     "The host always gets the box with the cart-style screen.");
                Sw(ExtractionCommander.ECfg.HostOnly, "Only I can press",
                    "Only the host can send or cancel the haul. It switches itself off while the host is dead so the haul can't get stuck.");
                Sw(ExtractionCommander.ECfg.PressToCancel, "Press again to cancel",
                    "A second press before the extraction goes calls it off. Nothing on the pad leaves.");
                Sw(ExtractionCommander.ECfg.SendEarly, "Send early",
                    "A press can send the haul before it reaches the goal. The extraction is filled up to its goal " +
                    "with money first, so the full goal is paid.");

                // Range is 0 to 300 seconds; per the tip, 0 turns the automatic start off.
                SlideCfg(ExtractionCommander.ECfg.AutoExtractAfter, "Auto extract after (s, 0 = never)", 0, 300);
                TipLast("The extraction starts by itself after this many seconds, even if nobody pressed the hand button on the box. " +
                        "Example: 60 = 1 minute, 120 = 2 minutes. 0 = off.");

        }

        /// <summary>
        /// Draws either a red stop button for an extraction that can be stopped or, when none can,
        /// a warning-styled finish button for the chosen point; withName picks the long label with
        /// the point's name or the short one.
        /// </summary>
        void FinishStopButton(bool withName, params GUILayoutOption[] o) {
            ExtractionPoint chosen = SelectedEx();
            // The chosen point is kept only if Round.CanStop accepts it; otherwise haulEx starts
            // as null and the host fallback below may replace it.
            ExtractionPoint haulEx = Round.CanStop(chosen) ? chosen : null;
            // "Stop the extraction" is a run-wide emergency stop (the host has to be able
            // to pull the emergency brake with one button), so it aims at the extraction
            // point actually hauling, not only at the chosen one. Only the host gets this
            // catch-all: a guest keeps the chosen point's own label/behaviour.
            if (haulEx == null && Game.IsHost()) {
                // The first stoppable point in the order Game.ExtractionPoints returns wins; the
                // break stops the search there.
                foreach (ExtractionPoint other in Game.ExtractionPoints()) {
                    if (other != null && Round.CanStop(other)) { haulEx = other; break; }
                }
            }
            if (haulEx != null) {
                string when = "";
                // Any exception while reading the point's state leaves the status text empty, so
                // the button is still drawn with its bare label.
                try {
                    // While extracting, the seconds left are rounded up: a stateTimer of 4.2 shows
                    // "Extraction (5)", and a timer of 0 or less shows just "Extraction".
                    if (Game.StateOfExtraction(haulEx) == ExtractionPoint.State.Extract) {
                        float t = Game.Get(haulEx, "stateTimer", 0f);
                        when = t > 0f ? Lang.T("Extraction") + " (" + Mathf.CeilToInt(t) + ")" : Lang.T("Extraction");
                    } else {
                        // Otherwise haul progress is shown with hauled clamped at 0, e.g. 1500 of
                        // a 4000 goal gives "$1,500 / $4,000" (separators follow the current
                        // culture); a goal of 0 or less adds no status.
                        int hauled = Game.Get(haulEx, "haulCurrent", 0);
                        int goal = haulEx.haulGoal;
                        if (goal > 0) when = "$" + Mathf.Max(0, hauled).ToString("N0") + " / $" + goal.ToString("N0");
                    }
                } catch { when = ""; }
                // With a name the text is "Stop " plus the point's name; without, "Stop this
                // extraction"; the status is appended after three spaces.
                string label = Lang.T(withName ? "Stop " : "Stop this extraction") + (withName ? ExName(haulEx) : "") + (when.Length > 0 ? "   " + when : "");
                // Whatever message Round.Stop returns is shown as is.
                if (Button(label, Kind.Bad, o)) Say(Round.Stop(haulEx));
            } else {
                // The finish path always targets the chosen point and runs as a coroutine whose
                // messages go to Say as they arrive.
                if (Button(withName ? "Finish " + ExName(chosen) : "Finish this extraction", Kind.Warn, o))
                    StartCoroutine(Round.Complete(chosen, m => Say(m)));
            }
        }

        void DrawExtractionPage() {
                Card("Extraction Commander", () => { CommanderBody(true); });

            Card("Extraction points", () => {
                Hint("Open a point, or finish it (it is filled up to its goal with money and the button on the point is pressed for you). " +
                     "Pick a point to send people to it.");

                GUILayout.BeginHorizontal();
                if (Button("Open next extraction point", Kind.Info))
                {
                    // Passing null lets Round.Open pick the point; on failure its reason is put
                    // into the message.
                    string why; Say(Round.Open(null, out why) ? "Opened an extraction point" : "Could not open it: " + why);
                }
                // Same row as the open button, using the long, named label.
                FinishStopButton(true);
                GUILayout.EndHorizontal();

                DrawExtractionList();
            });

            // Filling up -- pick money and one or more cosmetic boxes.
            Card("Top up the extraction", () => {
                // An empty field is refilled from the saved amount on the next pass, so clearing
                // the box brings the stored value back.
                if (_fillText == "") _fillText = Cfg.FillMoney.Value.ToString();
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Money $"), _lbl, GUILayout.Width(80));
                _fillText = GUILayout.TextField(_fillText, _field, GUILayout.Width(140));
                // The crate set is parsed from config on every pass; the chips below edit this set
                // and write it back, and the fill button reads it.
                HashSet<string> crates = Cfg.Split(Cfg.FillCrateTypes.Value);
                if (Button("Fill it up", Kind.Good, GUILayout.Width(120))) {
                    // A failed parse leaves amt at 0 and negatives are clamped to 0; the cleaned
                    // value is saved to config before filling.
                    int amt; int.TryParse(_fillText, out amt); Cfg.FillMoney.Value = Mathf.Max(0, amt);
                    List<SemiFunc.Rarity> rare = new List<SemiFunc.Rarity>();
                    // Every rarity whose enum name is in the saved set is passed on, so an unknown
                    // name in config is just ignored.
                    foreach (SemiFunc.Rarity r in Enum.GetValues(typeof(SemiFunc.Rarity)))
                        if (crates.Contains(r.ToString())) rare.Add(r);
                    Say(Round.Fill(Cfg.FillMoney.Value, rare));
                }
                if (Button("Clear (0)", Kind.Warn, GUILayout.Width(110))) {
                    // SetSurplus(0, null) returns a bool that only decides which message is shown.
                    Say(Round.SetSurplus(0, null) ? "Extraction cash cleared" : "Could not clear it");
                }
                // Read on every pass, so the label follows the current extraction cash.
                string surplus = " $" + Round.Surplus().ToString("N0");
                GUILayout.Label(Lang.T("now") + surplus, _h2);
                GUILayout.EndHorizontal();

                GUILayout.Space(4);
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Cosmetic boxes"), _lbl, GUILayout.Width(120));
                foreach (SemiFunc.Rarity r in Enum.GetValues(typeof(SemiFunc.Rarity))) {
                    bool on = crates.Contains(r.ToString());
                    // Inserts a space at each lower-to-upper case change, so an enum name like
                    // "AbcDef" shows as "Abc Def"; the set still stores the raw name.
                    string nm = System.Text.RegularExpressions.Regex.Replace(r.ToString(), "([a-z])([A-Z])", "$1 $2");
                    if (ChipCol(nm, on, CrateColour(nm), GUILayout.Width(120))) {
                        // A click flips membership and the whole set is saved again as a
                        // comma-joined list, in the set's own order.
                        if (on) crates.Remove(r.ToString()); else crates.Add(r.ToString());
                        Cfg.FillCrateTypes.Value = string.Join(",", crates.ToArray());
                    }
                }
                GUILayout.EndHorizontal();

                SlideCfg(Cfg.FillCratesPerType, "Cosmetic boxes per rarity", 0, 50);

                GUILayout.BeginHorizontal();
                // The count in the label is read on each pass, so it updates as boxes are spawned
                // or cleared.
                if (Button("Clear cosmetic boxes (" + Spawner.SpawnedCount(Spawner.Kind.Crate) + ")", Kind.Warn, GUILayout.Width(260))) {
                    Say("Removed " + Spawner.Clear(Spawner.Kind.Crate) + " cosmetic box(es)");
                }
                TipLast("Removes the cosmetic boxes that Lobby Warden spawned (with Fill it up or on the Spawn tab). The level's own boxes stay.");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            });

        }

        /// <summary>
        /// Four config switches; each Sw call draws its entry and writes changes straight back to
        /// it.
        /// </summary>
        void AutoRechargeBody() {
                Sw(AutoRecharge.On, "Automatic items recharging", "Everything with a battery in the truck charges by itself, also what players carry in their slots. Done by the host.");
                Sw(AutoRecharge.InLevels, "Also in a level", "The truck in a level charges too, not only the truck between levels.");
                Sw(AutoRecharge.OnlyInTruck, "Only in the truck", "In a level only what is in the truck, or carried by a player in the truck.");
                Sw(AutoRecharge.OncePerVisit, "Once per visit", "Charged full: left alone until it has left the truck, so the station is not emptied.");
        }

        /// <summary>
        /// Lists battery items as two columns of switches; each item's Key is what the skip calls
        /// use and its Value is the shown label.
        /// </summary>
        void AutoRechargeItemsBody() {
                var items = AutoRecharge.BatteryItems();
                // With no items there is nothing to draw, so only the hint is shown and the method
                // returns before the buttons.
                if (items.Count == 0) { Hint("The list of items appears once you are in a game."); return; }
                Hint("Switch an item ON to leave it out: it is then only charged on the station itself, as usual.");
                GUILayout.BeginHorizontal();
                if (Button("Charge all", Kind.Good, GUILayout.Width(160))) {
                    // Charge all clears the skip flag on every listed item; Leave all out below
                    // sets it on every one.
                    foreach (var it in items) AutoRecharge.SetSkipped(it.Key, false);
                }
                if (Button("Leave all out", Kind.Warn, GUILayout.Width(160))) {
                    foreach (var it in items) AutoRecharge.SetSkipped(it.Key, true);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // The left column gets the extra item on an odd count: 7 items give half = 4, so
                // indexes 0-3 go left and 4-6 go right.
                int half = (items.Count + 1) / 2;
                Cols(() => {
                    for (int i = 0; i < half; i++) {
                        var it = items[i];
                        bool skipped = AutoRecharge.IsSkipped(it.Key);
                        // SwVar returns the switch's new state; SetSkipped is called only on the
                        // pass where it differs from the stored flag.
                        bool now = SwVar(it.Value, "Not charged by itself", skipped);
                        if (now != skipped) AutoRecharge.SetSkipped(it.Key, now);
                    }
                }, () => {
                    for (int i = half; i < items.Count; i++) {
                        var it = items[i];
                        bool skipped = AutoRecharge.IsSkipped(it.Key);
                        bool now = SwVar(it.Value, "Not charged by itself", skipped);
                        if (now != skipped) AutoRecharge.SetSkipped(it.Key, now);
                    }
                });
        }
        /// <summary>Anything run-affecting: the run lifecycle and level environment.</summary>
        void DrawRoundPage() {
            Card("Round", () => {
                // One width for three buttons per row, so both rows line up in thirds of the page.
                float third = EqW(3, PageW());
                GUILayout.BeginHorizontal();
                if (Button("Launch to the next level", Kind.Info, GUILayout.Width(third))) {
                    Say(Extras.NextLevel() ? "Going to the next level..." : "That did not work (details in the log)");
                }
                if (Button("Save run", Kind.Good, GUILayout.Width(third))) {
                    Say(Round.SaveRun());
                }
                if (Button("Back to lobby", Kind.Bad, GUILayout.Width(third))) {
                    // The lobby is taken to be the first level entry whose group is "Other"; if
                    // there is none, the message is "Failed".
                    Game.LevelEntry lobby = System.Linq.Enumerable.FirstOrDefault(Game.Levels(), x => x.Group == "Other");
                    // The && short-circuits, so GoToLevel is only called when a lobby entry was
                    // found.
                    Say(lobby != null && Game.GoToLevel(lobby.Level) ? "Going to the lobby..." : "Failed");
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Button("Wipe out all monsters", Kind.Bad, GUILayout.Width(third))) {
                    Say("Killed " + Actions.KillMonsters() + " monster(s)");
                }
                if (Button("Smash every door", Kind.Bad, GUILayout.Width(third))) {
                    // Door smashing runs as a coroutine and reports through Say as it goes.
                    StartCoroutine(Round.DestroyDoorsRoutine(m => Say(m)));
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            });
            Card("Run", RunCardBody);

        }

        /// <summary>Where the run goes and what the map shows.</summary>
        void DrawMapPage() {
            Card("All loot on the map", () => {
                Sw(MoreTools.LootOnMap, "All loot on the map", "Every valuable is marked as found and shows on your map from the start of the level.");
                if (Button("Show all loot now", Kind.Info, GUILayout.Width(220))) {
                    // Outside a level MarkAllLoot is not called at all; only the message is shown.
                    Say(Game.InLevel() ? MoreTools.MarkAllLoot() + " valuable(s) put on the map"
                                       : "Only works inside a level.");
                }
            });
            Card("Next map", () => {
                Hint("Choose the map the NEXT level will use. 'Random' leaves the game's own choice.");
                GUILayout.BeginHorizontal();
                // An empty NextMap stands for Random; the map chips below match by label.
                if (Chip("Random", string.IsNullOrEmpty(Round.NextMap), GUILayout.Width(110))) Round.NextMap = "";
                foreach (Game.LevelEntry lv in Round.Maps())
                    if (Chip(lv.Label, Round.NextMap == lv.Label, GUILayout.Width(150))) Round.NextMap = lv.Label;
                GUILayout.EndHorizontal();
                // SwVar is read and written back each pass, so the flag always holds what the
                // switch shows.
                Round.NextOnly = SwVar("Only for the coming level", "Forget the choice after one level.", Round.NextOnly);
                Sw(Cfg.MapPickSticky, "Keep the pick for every level", "Off by default: a permanent pick keeps the run on that map.");
                GUILayout.BeginHorizontal();
                if (Button("Change map now", Kind.Warn)) Say(Round.SwapMapNow());
                if (Button("Launch to the next level", Kind.Info)) Say(Extras.NextLevel() ? "Going to the next level..." : "That did not work (details in the log)");
                GUILayout.EndHorizontal();
            });
            Card("Go to a level", LevelCardBody);
            Card("Extraction crush list", DestroyListBody);
            Card("Automatic items recharging", AutoRechargeBody);
            Card("Items auto recharge on/off", AutoRechargeItemsBody);

        }

        void LevelCardBody() {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Cash $K"), _lbl, GUILayout.Width(90));
                _cashText = GUILayout.TextField(_cashText, _field, GUILayout.Width(120));
                if (Button("Set cash", Kind.Accent)) {
                    // Both the parse and SetCash must succeed; only then is the amount saved to
                    // config, and any failure, even a valid number refused by SetCash, shows
                    // "Enter a number".
                    int c; if (int.TryParse(_cashText, out c) && Extras.SetCash(c)) { Cfg.CashAmount.Value = c; Say("Cash set to $" + c + "K"); }
                    else Say("Enter a number");
                }
                TipLast("Can only be set in the truck or in the shop.");
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Level"), _lbl, GUILayout.Width(90));
                _levelText = GUILayout.TextField(_levelText, _field, GUILayout.Width(120));
                if (Button("Set level", Kind.Accent)) {
                    // Same pattern as cash: the target level is saved to config only when SetLevel
                    // returns true.
                    int l; if (int.TryParse(_levelText, out l) && Extras.SetLevel(l)) { Cfg.TargetLevel.Value = l; Say("Sent everyone to the shop for level " + l); }
                    else Say("Enter a number");
                }
                // The tip includes the typed level, or "N" while the field is empty.
                TipLast("Can only be set in the truck or in the shop. Sends everyone to the shop, set up so the next level you leave for is level " +
                        (string.IsNullOrEmpty(_levelText) ? "N" : _levelText) +
                        " - same as really reaching it, so upgrades and items stay. It does not teleport you straight into a level while you're inside one (too risky to force) - you leave via the truck as usual.");
                GUILayout.EndHorizontal();

                GUILayout.Space(4);
                // A pending level replaces the whole picker with a Yes/Cancel prompt until one of
                // them is pressed.
                if (_pendingLevel != null) {
                    GUILayout.Label(Lang.T("Go to this level now?") + "  " + _pendingLevel.Label, _h2);
                    GUILayout.BeginHorizontal();
                    if (Button("Yes, go", Kind.Good, GUILayout.Height(34)))
                    {
                        // The pending choice is cleared before the level change, so the prompt
                        // does not come back on later passes whether or not the change works.
                        Game.LevelEntry chosen = _pendingLevel; _pendingLevel = null;
                        Say(Game.GoToLevel(chosen.Level) ? "Loading " + chosen.Label + "..." : "Level change failed - see the BepInEx log");
                        // Closes the menu after a level change is started, if it is open.
                        if (_open) Toggle();
                    }
                    if (Button("Cancel", Kind.Normal, GUILayout.Height(34))) { _pendingLevel = null; }
                    GUILayout.EndHorizontal();
                } else {
                    PlayerAvatar meP = Game.Me();
                    GUILayout.BeginHorizontal();
                    // Greys out both truck buttons while the teleporter is busy; GUI.enabled is
                    // set back to true right after so later controls stay usable.
                    GUI.enabled = !_tp.Busy;
                    if (Button("Me to the truck", Kind.Info))    { Say(meP != null && Actions.ToTruck(meP, 0) ? "Moved to the truck" : "Failed: " + Game.LastError); }
                    // The teleporter's MovePlayers runs with mode 1 and two null arguments; per
                    // the inline note, this sends everyone to the truck.
                    if (Button("The whole team to the truck", Kind.Info)) { _tp.MovePlayers(1, null, null); /* to the truck */ }
                    GUI.enabled = true;
                    // Loads the level list if it is still empty, then picks a random entry from
                    // the "Shops" group; the pick only becomes pending, so it still needs the Yes
                    // click.
                    if (Button("Random shop", Kind.Accent)) { if (_levels.Count == 0) _levels = Game.Levels(); var shops = System.Linq.Enumerable.ToList<Game.LevelEntry>(Enumerable.Where(_levels, x => x.Group == "Shops")); if (shops.Count > 0) _pendingLevel = shops[UnityEngine.Random.Range(0, shops.Count)]; else Say("No shops found (join a game first)."); }
                    GUILayout.EndHorizontal();
                    Hint("The truck buttons stay in this level. Each level change asks once before it happens.");

                    GUILayout.BeginHorizontal();
                    if (Chip("All", string.IsNullOrEmpty(_levelFilter), GUILayout.Width(80))) _levelFilter = "";
                    // Group chips come from the distinct groups in _levels, in the order they
                    // first appear there.
                    foreach (string gg in System.Linq.Enumerable.ToList<string>(Enumerable.Distinct(Enumerable.Select(_levels, x => x.Group))))
                        if (Chip(gg, _levelFilter == gg, GUILayout.Width(100))) _levelFilter = gg;
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    // Tracks the current group header, the column inside the row and whether a
                    // horizontal row is open, so every Begin has a matching End.
                    string curGroup = null; int col = 0; bool rowOpen = false;
                    // Buttons per row from the window width: 900 gives (900-260)/170 = 3.76,
                    // floored to 3; never fewer than 2.
                    int perRow = Mathf.Max(2, Mathf.FloorToInt((_rect.width - 260f) / 170f));
                    foreach (Game.LevelEntry lv in _levels) {
                        if (!string.IsNullOrEmpty(_levelFilter) && lv.Group != _levelFilter) continue;
                        // A new group closes any open row, resets the column and prints the group
                        // heading; this relies on entries of a group being next to each other in
                        // _levels.
                        if (lv.Group != curGroup) {
                            if (rowOpen) { GUILayout.EndHorizontal(); rowOpen = false; }
                            curGroup = lv.Group; col = 0; GUILayout.Label(curGroup, _h2);
                        }
                        if (!rowOpen) { GUILayout.BeginHorizontal(); rowOpen = true; }
                        if (Button(lv.Label, Kind.Normal, GUILayout.Width(160))) _pendingLevel = lv;
                        // Closes the row once it holds perRow buttons, so the next button starts a
                        // new row.
                        if (++col >= perRow) { GUILayout.EndHorizontal(); rowOpen = false; col = 0; }
                    }
                    // Closes a last, partly filled row so the layout groups stay balanced.
                    if (rowOpen) GUILayout.EndHorizontal();
                    if (_levels.Count == 0) Hint("No levels found (join a game first).");
                }

        }

        /// <summary>
        /// Spawns each chosen entry in turn, waiting for one spawn routine to finish before
        /// starting the next.
        /// </summary>
        IEnumerator SpawnMany(List<Spawner.Entry> chosen) {
            System.Action<string> say = m => Say(m);
            // SpawnCount is read as each entry starts, so a change mid-run applies to later
            // entries.
            foreach (Spawner.Entry e in chosen) yield return StartCoroutine(Spawner.SpawnRoutine(e, Cfg.SpawnCount.Value, say));
        }

        void DrawMonstersPage() {
            Card("Monster director", () => {
                GUILayout.BeginHorizontal();
                if (Button("Refresh director timers", Kind.Warn)) { Round.ResetDirector(); Say("Director timers refreshed"); }
                if (Button("Wipe out all monsters", Kind.Bad))    { Say("Killed " + Actions.KillMonsters() + " monster(s)"); }
                if (Button("Bring all monsters to me", Kind.Warn)){ Say("Brought " + Actions.BringMonstersToMe() + " monster(s) to you"); }
                GUILayout.EndHorizontal();
                // Respawn speed multiplier from 1x to 10x, shown with one decimal.
                SlideCfg(Rules.RespawnSpeed, "Respawn speed (x)", 1f, 10f, "0.0");
            });

            // Read once per pass outside the card so the count in the title and the list inside
            // come from the same list.
            List<EnemyParent> active = Actions.ActiveMonsters();
            Card("Monsters in the level (" + active.Count + ")", () => {
                PlayerAvatar meP = Game.Me();
                // Asleep is the full monster count minus the active ones.
                int shown = 0; int asleep = Actions.Monsters().Count - active.Count;
                if (asleep > 0) Hint(asleep + " more are asleep (not in the level right now) and are not listed.");
                foreach (EnemyParent m in active) {
                    // At most 40 rows are drawn; the 41st monster triggers the "...and more." hint
                    // and stops the loop.
                    if (++shown > 40) { Hint("...and more."); break; }
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Bestiary.TitleOf(m), _lbl, GUILayout.Width(240));
                    // Monsters with no description get no tooltip.
                    string bio = Bestiary.Describe(m.name); if (bio.Length > 0) TipLast(bio);
                    if (Button("Kill", Kind.Bad, GUILayout.Width(80)))       Say(Actions.KillMonster(m) ? "Killed it" : "Failed");
                    // Moves the monster to three units in front of the host; with no local player
                    // it reports Failed without trying.
                    if (Button("Bring", Kind.Info, GUILayout.Width(80)))     Say(meP != null && Actions.BringMonster(m, meP.transform.position + meP.transform.forward * 3f) ? "Brought it" : "Failed");
                    if (Button("Despawn", Kind.Warn, GUILayout.Width(100)))  Say(Actions.DespawnMonster(m) ? "Despawned it" : "Failed");
                    if (Button("Remove", Kind.Bad, GUILayout.Width(90)))     Say(Actions.RemoveMonster(m) ? "Removed it" : "Failed");
                    GUILayout.EndHorizontal();
                }
                // Shown only when the active list is empty, because otherwise at least one row was
                // counted.
                if (shown == 0) Hint("No monsters right now.");
            });

        }
    }
}
