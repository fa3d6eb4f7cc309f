/*
 * Draws three pages of the menu with Unity's immediate-mode GUI: team upgrades, late join and cart
 * options. It also holds helpers that find which tab a switch label lives on, build a search
 * catalogue from the plugin's config file, and paint a magnifier icon. Each Draw method runs on
 * every GUI pass, so a button's action happens in the same pass that reports the click. The
 * upgrade page keeps its picker state between passes in shared fields: the several-select flag,
 * the ticked names, the highlighted index and an amount. The catalogue built from the config is
 * cached in a static list after its first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        void DrawUpgrades()
        {
            // Both switches write config entries directly. The second is bound to the same
            // Rules.UpgradesOnMap entry as the switch in the Rules card below, so the two always
            // show one value.
            Card("Team upgrades", () =>
            {
                Sw(Rules.SharedUpgrades,
                   "Team upgrades",
                   "One upgrade one player uses is given to everybody.");
                TipLast("Except the upgrades with the small round tick in the list below: those stay with the player who got them.");
                Sw(Rules.UpgradesOnMap, "Upgrades lying around", "Hide upgrade pickups around every level.");
            });

            Card("Give upgrades", () =>
            {
                ScopeBar();
                GUILayout.Space(4);
                GUILayout.BeginHorizontal();
                // Turning several-select off empties the ticked set, so earlier ticks don't come
                // back the next time it is turned on.
                if (Chip(_upgMulti ? "Selecting several" : "Select several", _upgMulti, GUILayout.Width(180)))
                {
                    _upgMulti = !_upgMulti;
                    if (!_upgMulti) _upgSel.Clear();
                }
                TipLast("Turn this on to tick as many upgrades as you like, then hand the whole lot out in one go. A ticked upgrade is lit up and marked with a star.");
                if (_upgMulti)
                {
                    GUILayout.Label(_upgSel.Count + " selected", _h2, GUILayout.Width(110));
                    if (Button("Select all", Kind.Info, GUILayout.Width(110)))
                    {
                        // Clearing before adding leaves the selection equal to exactly the full
                        // list of upgrade names.
                        _upgSel.Clear();
                        foreach (string u in Extras.UpgradeNames) _upgSel.Add(u);
                    }
                    if (Button("Clear", Kind.Normal, GUILayout.Width(80))) _upgSel.Clear();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(4);
                // The picker is drawn between the selection controls and the give/take buttons, so
                // ticks or the highlight changed in this pass are used by the buttons below it.
                UpgradePicker(true);
                if (_upgMulti)
                {
                    GUILayout.Space(4);
                    // With nothing ticked the bulk buttons are drawn greyed out. GUI.enabled is
                    // global GUI state, so it must be set back to true after the row, or every
                    // control drawn later in this pass would be disabled too.
                    GUI.enabled = _upgSel.Count > 0;
                    GUILayout.BeginHorizontal();
                    if (Button("Give the " + _upgSel.Count + " selected to EVERYONE (+" + _upgAmount + ")", Kind.Good))
                    {
                        // gave counts one step per player and ticked upgrade, not per player. With
                        // 3 players and 4 ticked upgrades it reaches 12. Null players are skipped
                        // and add nothing.
                        int gave = 0;
                        foreach (PlayerAvatar p in Game.Players())
                        {
                            if (p == null) continue;
                            // Loops over a ToList copy of the selection rather than the live set.
                            foreach (string u in _upgSel.ToList()) { Extras.Upgrade(p, u, _upgAmount, true); gave++; }
                        }
                        Say("Gave " + _upgSel.Count + " upgrade(s) to everyone (" + gave + " steps)");
                    }
                    TipLast("Every ticked upgrade is given to every player in the lobby at once, at the amount set below.");
                    if (Button("Give the selection to " + Who(), Kind.Accent))
                    {
                        // Targets() is read once per click, so the loop and the message below use
                        // the same list. who.Count also counts any null entries the loop skips.
                        List<PlayerAvatar> who = Targets();
                        int gave = 0;
                        foreach (PlayerAvatar p in who)
                        {
                            if (p == null) continue;
                            foreach (string u in _upgSel.ToList()) { Extras.Upgrade(p, u, _upgAmount, true); gave++; }
                        }
                        Say(who.Count > 0 ? "Gave " + _upgSel.Count + " upgrade(s) to " + who.Count + " player(s)" : "Tick at least one player first.");
                    }
                    TipLast("Gives the ticked upgrades only to whoever the scope above is set to.");
                    if (Button("Take the selection from " + Who(), Kind.Warn))
                    {
                        List<PlayerAvatar> who = Targets();
                        foreach (PlayerAvatar p in who)
                        {
                            if (p == null) continue;
                            // The same call as giving, with the amount negated, takes upgrades
                            // away.
                            foreach (string u in _upgSel.ToList()) Extras.Upgrade(p, u, -_upgAmount, true);
                        }
                        Say(who.Count > 0 ? "Took " + _upgSel.Count + " upgrade(s) from " + who.Count + " player(s)" : "Tick at least one player first.");
                    }
                    GUILayout.EndHorizontal();
                    GUI.enabled = true;
                    GUILayout.Space(2);
                    Hint("The single-upgrade buttons below keep working as before; they always act on the one highlighted upgrade.");
                }
                // _upgIdx must be a valid index into UpgradeNames. The single-upgrade buttons act
                // on this highlighted name whether or not several-select is on.
                string sel = Extras.UpgradeNames[_upgIdx];
                Color c = UpgradeColour(sel);
                GUILayout.BeginHorizontal();
                if (ButtonCol("Give " + Extras.Pretty(sel) + " to " + Who(), c))
                    ForTargets(p => Extras.Upgrade(p, sel, _upgAmount, true), "Upgraded");
                if (Button("Take from " + Who(), Kind.Warn))
                    ForTargets(p => Extras.Upgrade(p, sel, -_upgAmount, true), "Downgraded");
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // This row uses Cfg.UpgradeAmount, the setting the slider below edits. The
                // single-upgrade buttons above pass _upgAmount instead.
                if (Button("All upgrades +" + Cfg.UpgradeAmount.Value + " for " + Who(), Kind.Good))
                    ForTargets(p => Extras.AllUpgrades(p, Cfg.UpgradeAmount.Value, true), "Upgraded");
                if (Button("Clear upgrades of " + Who(), Kind.Bad))
                    ForTargets(p => { Extras.ClearUpgrades(p, true); return true; }, "Cleared");
                GUILayout.EndHorizontal();
                SlideCfg(Cfg.UpgradeAmount, "Amount for every upgrade", 1, 200);
            });

            Cols(() =>
            {
                Card("Rules", () =>
                {
                    Sw(Rules.UpgradesOnMap, "Upgrades lying around", "Hide upgrade pickups around every level.");
                    SlideCfg(Rules.UpgradesPerLevel, "Pickups per level", 1, 40);
                    Sw(Cfg.MapUpgradesRandom, "Random amount", "Roll a random number up to the count each level.");
                    if (Button("Scatter a few now", Kind.Info))
                    {
                        // ScatterUpgrades gets the per-level count and returns how many it placed.
                        // LastScatterNote explains the result both when some were placed and when
                        // none were.
                        int n = Spawner.ScatterUpgrades(Rules.UpgradesPerLevel.Value);
                        Say(n > 0 ? "Scattered " + n + " upgrade(s) - " + Spawner.LastScatterNote : "Nothing scattered: " + Spawner.LastScatterNote);
                    }
                });
            }, () =>
            {
                Card("Upgrade limits", () =>
                {
                    Sw(Cfg.UpgradeCapsEnabled,
                       "Use the caps below",
                       "Turns the caps under 'Cap per upgrade' on.");
                    TipLast("ON: no upgrade can go past its cap. Set a cap with - and + below; 'none' = no cap. 'Own only' caps are kept on you at once.");
                    Hint("Below: a cap per upgrade. 'none' = no cap. The pill 'Shared / Own only' decides if the team gets that upgrade too.");
                });
            });

            // ---- per-upgrade caps + share flags ----
            Card("Cap per upgrade", () =>
            {
                // The switch shows the inverse of SharedUpgrades. It is written back only when the
                // user flips it, so the config is not set on every GUI pass.
                bool own = !Rules.SharedUpgrades.Value;
                bool newOwn = Switch("Own upgrades for every player",
                    "ON: the team stops sharing. Everybody buys and keeps his own upgrades.", own);
                TipLast("ON: nothing is shared. Everybody keeps his own upgrades. OFF: the team gets them, except the ones on 'Own only'.");
                if (newOwn != own)
                {
                    Rules.SharedUpgrades.Value = !newOwn;
                    Say(newOwn ? "Upgrades are no longer shared: everybody has his own" : "Upgrades are shared with the team again");
                }
                GUILayout.Space(4);

                // Between two and four caps per row, as many as the menu width allows.
                const float W = 420f;
                // Cells per row come from the menu width minus 300, divided by one cell plus its
                // gap (428), then clamped to between 2 and 4. At width 1600 that is 1300/428 = 3;
                // at 900 it is 1, raised to 2; at 2400 it is 4.9, floored to 4 and kept at 4.
                int perRow = Mathf.Clamp(Mathf.FloorToInt((_rect.width - 300) / (W + 8)), 2, 4);
                for (int gi = 0; gi < UpgradeGroups.Length; gi++)
                {
                    string[] g = UpgradeGroups[gi];
                    // UpgradeGroups and UpgradeGroupNames are read with the same index, so the
                    // names array needs at least as many entries as the groups array.
                    SecHeader(UpgradeGroupNames[gi], "", _th.Accent);
                    // The row loop steps i by perRow at its end. The inner guard i + k < g.Length
                    // stops a short last row: a group of 7 with perRow 3 draws rows of 3, 3 and 1.
                    for (int i = 0; i < g.Length; )
                    {
                        GUILayout.BeginHorizontal();
                        for (int k = 0; k < perRow && i + k < g.Length; k++)
                        {
                            CapCell(g[i + k], W, false);
                            GUILayout.Space(6);
                        }
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                        i += perRow;
                    }
                    GUILayout.Space(2);
                }
            });
        }

        // =================================================================
        //  LATE JOIN
        // =================================================================
        void DrawLateJoin()
        {
            // The Lobby card is drawn only for the host. Guests see only the Late join card.
            if (Game.IsHost())
                Card("Lobby", () => LobbyBody(PageW(), true));
            Card("Late join", () =>
            {
                Sw(Cfg.JoinSoundOn, "Join sound", "A sound when somebody joins the lobby.");
                SlideCfg(Cfg.JoinSoundVolume, "Join sound volume (0 = off)", 0f, 1f, "0.00");
                TipLast("The sound that plays when somebody joins the lobby (the file LobbyWarden_join.mp3 next to the mod). 0 = no sound.");
                if (Button("Test join sound", Kind.Normal, GUILayout.Width(190)))
                    JoinSound.Play(true);
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("New player appears"), _lbl, GUILayout.Width(220));
                // Each chip is lit when SpawnAt holds its value. A click writes that raw value
                // ("Truck" or "Host"), while the chip shows a friendlier label.
                foreach (string opt in new[] { "Truck", "Host" })
                    if (Chip(opt == "Truck" ? "By the truck" : "Next to me", JoinSync.SpawnAt.Value == opt, GUILayout.Width(150)))
                        JoinSync.SpawnAt.Value = opt;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Button("Sync map now", Kind.Info))
                {
                    // SyncMap's result is shown in front of the text, as the number of explored
                    // rooms shared.
                    Say(LateSync.SyncMap() + " explored room(s) shared");
                }
                TipLast("Shares which rooms you explored with everyone who has Lobby Warden.");
                GUILayout.EndHorizontal();
            });
        }

        // =================================================================
        //  CART : CART STORAGE + OPTIONS
        // =================================================================
        void DrawCartOptions()
        {
            Card("Cart bank", () =>
            {
                Sw(Rules.CartStorage, "Cart bank", "Carts swallow and bank loot");
                TipLast("Valuables placed in a cart are swallowed and their value is banked on that cart, shown on its screen. Switching this off pauses swallowing but keeps every cart's banked figure, so switching back on brings the exact same amount back.");
                Sw(Cfg.CartStoreCosmetics, "Store cosmetic boxes", "Also hides cosmetic boxes away");
                TipLast("Cosmetic boxes are hidden inside the cart rather than destroyed, so their reward stays completely intact and comes back when the cart reaches the extraction. Leave this off to keep cosmetic boxes visible and grabbable.");
                GUILayout.Space(4);
                // N0 formats the banked total with no decimals and the current culture's group
                // separators, for example 12345 as 12,345.
                GUILayout.Label(Lang.T("Waiting in carts:") + " $" + Round.Banked.ToString("N0"), _h2);
                TipLast("Total value banked across every cart in this level right now.");
                // The slider goes from 0 to 5 seconds and shows one decimal.
                SlideCfg(Cfg.CartVanishDelay, "Vanish speed: seconds until loot disappears (0 = at once)", 0f, 5f, "0.0");
                Hint("A cart only unloads once it actually reaches the extraction point, and only once per extraction. That is what keeps the figure on the cart screen steady instead of climbing.");
            });

            // ---- cart crush + recovery + abilities (together) ----
            Cols(() =>
            {
                Card("Cart crush", () =>
                {
                    Sw(Cfg.CartCrushInside,
                       "Monster in the cart dies",
                       "Anything that falls in is crushed");
                    TipLast("A monster that ends up inside the cart's bin dies instantly. Passive: you never have to aim, anything that climbs or falls in is gone. Players are never harmed.");
                    Sw(Cfg.CartCrushImpact, "Monster crushed by a cart",
                       "A monster a cart YOU PUSH runs over dies, as long as you really get it moving.");
                    TipLast("This switch is about a cart a player pushes: shove it into a monster at speed and the monster dies. A cart that drives itself (the cart runner) always runs a monster over and drives on - that belongs to the runner and needs no switch.");
                });
            }, () =>
            {
                Card("Protection", () =>
                {
                    Sw(Cfg.HaulerPit, "Hauler protection", "A cart in a pit comes back to the truck");
                    TipLast("A cart, Hauler or Scout that is thrown or driven into a death pit is put back at the truck after about half a second, with everything it carries. Not while somebody holds it, and not in the shop.");
                    Sw(Cfg.CartRescue, "Cart recovery", "Lost carts return to truck");
                    TipLast("Carts and vehicles that are about to disappear (extraction point, pit, water, out-of-bounds) come back at the truck with their load. Disabled in the shop, because there the extraction is how a purchase is made.");
                    Sw(Cfg.CartPocket, "Pocket cart", "Pocket cart keeps its loot in inventory");
                    TipLast("Lets a cart be picked up into an inventory slot while keeping everything stored in it.");
                    Sw(Cfg.CartStabilizer, "Cart stabilizer", "A cart with loot or players in it handles as if the load weighs nothing, also on stairs and while the cart runner drives.");
                    Hint("Leaver loot goes to the truck moved to Rules > Players, where the other player rules live.");
                });
            });

            Card("Hauler caps", () =>
            {
                Sw(Cfg.HaulerUnlimited, "Hauler: no cap", "No size or value limit");
                TipLast("Removes TOO BIG, TOO FULL and the value cap from the Hauler and Scout vehicles. Switching it off hands the vehicle its own limits straight back.");
                GUILayout.Space(2);
                GUILayout.Label(Lang.T("Which valuables bypass the limits:"), _h2);
                GUILayout.BeginHorizontal();
                // One chip is drawn for each entry of HaulerModes. Any mode other than "All" or
                // "SmallOnly" is labelled "Big only".
                for (int i = 0; i < Cfg.HaulerModes.Length; i++)
                {
                    string m = Cfg.HaulerModes[i];
                    string lbl = m == "All" ? "All sizes" : m == "SmallOnly" ? "Small only" : "Big only";
                    bool on = Cfg.HaulerMode.Value == m;
                    // "All" gets a plain chip. The other modes get a coloured chip: red for small
                    // only, green for the rest. Only one of the two calls runs for each mode, and
                    // a click stores the raw mode name.
                    if (m == "All" ? Chip(lbl, on, GUILayout.Width(140)) :
                        ChipCol(Lang.T(lbl), on, m == "SmallOnly" ? new Color(0.95f, 0.35f, 0.32f) : new Color(0.35f, 0.85f, 0.45f), GUILayout.Width(140)))
                        Cfg.HaulerMode.Value = m;
                    TipLast(m == "All" ? "Every valuable gets in, whatever its size, with no amount or value cap." :
                        m == "SmallOnly" ? "Size-wise the vehicle behaves as if unlimited storage were off, so big loot is refused, but you may keep loading small loot forever." :
                        "Big loot gets in without limit. Small loot is refused.");
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(4);
                // The cap is in thousands of dollars, from 0 (no cap) to 100000.
                SlideCfg(Cfg.HaulerMaxK, "Max value in the Hauler (K, 0 = no cap)", 0, 100000);
                TipLast("Counts in every mode. 0 means no cap at all. Any other number stops new loot going in once the total would pass it. K is thousands, so 500 means $500,000.");
            });

            Card("Cart runner", () =>
            {
                Sw(Cfg.AutopilotEnabled, "Cart runner", "Cart drives itself around");
                Sw(Cfg.ApPocketCarts, "Pocket cart runner", "Pocket carts can be picked with the next-cart key (I) and drive themselves too.");
                Sw(Cfg.CartExtractionFurthest, "Extraction: the one farthest from the truck", "On: the cart goes to the unfinished extraction farthest from the truck. Off: the one closest to the cart. An open one always goes first.");
                TipLast("Lets a cart drive itself to you, to the extraction or back to the truck. Press a key once to start, press it again to stop.");
                GUILayout.Space(2);
                // Autopilot.Status is passed through Lang.T, so the status text is translated like
                // a fixed label.
                GUILayout.Label(Lang.T("Now: ") + Lang.T(Autopilot.Status), _h2);
                TipLast("Which cart the runner is holding and what it is doing right now.");
                GUILayout.Space(4);
                Hint("Each key starts its job with one press, and the same key stops it again. The keys and buttons only work while Cart runner is on. Click a key to change it, exactly like the menu key.");
                // Each KeyRow takes a key setting, a button label that becomes "Stop" while that
                // job is active, and an action that shows Press's returned message. Pressing for a
                // running job is what stops it.
                KeyRow("Come to me", Cfg.KeyCartToMe,
                    Autopilot.IsActive(Autopilot.Job.ToPlayer) ? "Stop" : "Come here",
                    () => Say(Autopilot.Press(Autopilot.Job.ToPlayer)));
                KeyRow("Go to extraction (wait outside)", Cfg.KeyCartToExtraction,
                    Autopilot.IsActive(Autopilot.Job.ToExtraction) ? "Stop" : "Go",
                    () => Say(Autopilot.Press(Autopilot.Job.ToExtraction)));
                KeyRow("Return to the truck", Cfg.KeyCartToTruck,
                    Autopilot.IsActive(Autopilot.Job.ToTruck) ? "Stop" : "To the truck",
                    () => Say(Autopilot.Press(Autopilot.Job.ToTruck)));
                KeyRow("Open extraction and drive in", Cfg.KeyCartOpenExtraction,
                    Autopilot.IsActive(Autopilot.Job.OpenExtraction) ? "Stop" : "Open it",
                    () => Say(Autopilot.Press(Autopilot.Job.OpenExtraction)));
                // With no button label and no action, this row is only for rebinding the next-cart
                // key.
                KeyRow("Switch to the next cart", Cfg.KeyCartSelect, null, null);
                // The cart to drive: the one numbered here, or with none chosen the cart closest to you.
                GUILayout.Space(4);
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.T("Cart:"), _h2, GUILayout.Width(46));
                // Cart buttons are numbered from 1 and stop at 12, even if there are more carts. A
                // button is highlighted only when its number equals SelectedNumber(), and a click
                // shows the message Select returns.
                List<PhysGrabCart> carts = Autopilot.Carts();
                int pick = Autopilot.SelectedNumber();
                if (carts.Count == 0)
                    GUILayout.Label(Lang.T("none in this level"), _hint);
                for (int i = 1; i <= carts.Count && i <= 12; i++)
                    if (Button(i.ToString(), i == pick ? Kind.Accent : Kind.Normal, GUILayout.Width(34)))
                        Say(Autopilot.Select(i));
                GUILayout.FlexibleSpace();
                if (Button("Stop the cart", Kind.Warn, GUILayout.Width(150))) Autopilot.Stop("stopped from the menu");
                GUILayout.EndHorizontal();
                TipLast("Click a number to choose the cart the keys and buttons above will drive. With no choice, the cart closest to you is used.");
                // An empty string from Others() hides the whole "Also driving" row.
                string others = AutopilotFleet.Others();
                if (others.Length > 0)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Lang.T("Also driving:") + " " + others, _hint);
                    GUILayout.FlexibleSpace();
                    if (Button("Stop all carts", Kind.Warn, GUILayout.Width(150)))
                    {
                        // The other driven carts are stopped first, then this client's own runner,
                        // both with the same reason text.
                        AutopilotFleet.StopOthers("stopped from the menu");
                        Autopilot.Stop("stopped from the menu");
                    }
                    GUILayout.EndHorizontal();
                }
                SlideCfg(Cfg.AutopilotSpeed, "Driving speed (m/s)", 0.5f, 10f, "0.0");
                SlideCfg(Cfg.ApRiderSpeed, "Speed with players in the cart while it flies (m/s)", 0.5f, 5f, "0.0");
                TipLast("Only while the cart flies over something. On the ground a cart with players in it drives at the speed above, as long as the cart stabilizer is on.");
                // Unlike the two speed sliders above, this one shows no decimals.
                SlideCfg(Cfg.AutopilotStuckTimeout, "Give up after being stuck (s)", 2f, 30f, "0");
            });
        }

        // Which tab a switch label belongs to, read from the searchable catalogue so it stays
        // right when a switch moves. A label not in the catalogue goes to Home for the host
        // and to Guest otherwise.
        string TabOfSwitch(string label)
        {
            // Any exception while reading the catalogues is swallowed, and the method then falls
            // back as if the label had not been found.
            try
            {
                // SearchIndex entries are checked before the entries built from the config, and
                // the first match wins. The match ignores case. Null entries and entries with an
                // empty tab are passed over.
                foreach (Found f in SearchIndex.Concat(AllFound()))
                    if (f != null && string.Equals(f.Label, label, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(f.Tab)) return f.Tab;
            }
            catch { }
            return Game.IsHost() ? "Home" : "Guest";
        }

        // =================================================================
        //  SEARCH : a catalogue of things to change, so the menu can be found from
        //  a word instead of being walked page by page.
        // =================================================================
        // A setting that is not named in the catalogue is still findable: every entry of the
        // plugin's config file that is not there yet is added, labelled from its key.
        static List<Found> AllFound()
        {
            // The list is built only while the field is null, so later calls return the list from
            // the first build. If an exception stops the build part-way, the entries added so far
            // are kept and returned from then on.
            if (_autoFound == null)
            {
                _autoFound = new List<Found>();
                try
                {
                    // Catalogue labels are lowercased once into a set, so each config key can be
                    // checked without scanning the index.
                    HashSet<string> have = new HashSet<string>(SearchIndex.Select(f => f.Label.ToLowerInvariant()));
                    ConfigFile cf = Plugin.Instance.Config;
                    foreach (ConfigDefinition def in cf.Keys)
                    {
                        ConfigEntryBase e = cf[def];
                        string key = e.Definition.Key;
                        // Keys named X, Y, Width or Height are never added to the search.
                        if (key == "X" || key == "Y" || key == "Width" || key == "Height") continue;
                        // A space goes between each lowercase letter and the capital after it, so
                        // "CartVanishDelay" becomes "Cart Vanish Delay". A run of capitals such as
                        // "ApRiderSpeed" becomes "Ap Rider Speed".
                        string label = System.Text.RegularExpressions.Regex.Replace(key, "(?<=[a-z])(?=[A-Z])", " ");
                        // Only an exact match with a catalogue label, ignoring case, skips a key.
                        // A setting already listed under a different wording is added again.
                        if (have.Contains(label.ToLowerInvariant())) continue;
                        string what = e.Description != null ? e.Description.Description : "";
                        // Only the text up to the first period is kept. cut > 0 means a
                        // description that starts with a period is kept whole. The result is then
                        // cut to 70 characters plus "...": a 100-character description with no
                        // period becomes 70 characters and "...".
                        int cut = what.IndexOf('.');
                        if (cut > 0) what = what.Substring(0, cut);
                        if (what.Length > 70) what = what.Substring(0, 70) + "...";
                        string tab;
                        // A section with no entry in SectionTab goes to the "Settings" tab. Only
                        // those entries get the "Every setting" sub-heading.
                        if (!SectionTab.TryGetValue(e.Definition.Section, out tab)) tab = "Settings";
                        _autoFound.Add(new Found { Tab = tab, Sub = (tab == "Settings" ? "Every setting" : null), Label = label, Key = key, What = what });
                    }
                }
                catch { }
            }
            return _autoFound;
        }

        // A magnifying glass drawn out of fills: a ring in the given colour, the lens punched
        // out with a darkened background colour, and a handle at 45 degrees.
        void DrawMagnifier(Rect box, Color c)
        {
            // The lens is 62% of the box's smaller side, sits at the box's left edge and is
            // centred vertically. For a 20 by 24 box the diameter is 12.4 and the lens top is y +
            // 5.8.
            float diam = Mathf.Min(box.width, box.height) * 0.62f;
            Rect lens = new Rect(box.x, box.y + (box.height - diam) * 0.5f, diam, diam);
            // A corner radius of half the diameter makes the rounded fill a circle, at least 2. In
            // the example that is round(6.2) = 6.
            int r = Mathf.Max(2, Mathf.RoundToInt(diam * 0.5f));
            RFill(lens, c, r);
            float w = Mathf.Max(1.4f, diam * 0.22f);
            // The ring width w is 22% of the diameter, at least 1.4; in the example 2.73. The
            // inner fill is inset by w on every side, uses a radius of r - round(w) (6 - 3 = 3, at
            // least 1), and uses the background colour darkened 28% toward black.
            RFill(new Rect(lens.x + w, lens.y + w, lens.width - w * 2, lens.height - w * 2),
                  Color.Lerp(_th.Bg, Color.black, 0.28f), Mathf.Max(1, r - Mathf.RoundToInt(w)));
            // The handle is five w-by-w squares. Each is moved seg (55% of w, at least 1) right
            // and down from the last, starting 0.4·w inside the lens box's bottom-right corner so
            // the first square overlaps the ring.
            float seg = Mathf.Max(1f, w * 0.55f);
            for (int k = 0; k < 5; k++)
                Fill(new Rect(lens.xMax - w * 0.4f + k * seg, lens.yMax - w * 0.4f + k * seg, w, w), c);
        }
    }
}
