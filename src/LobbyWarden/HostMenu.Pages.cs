/*
 * Draws the pages of the host menu with Unity's immediate-mode GUI: the home page, players,
 * teleport, flags, voice and voice suppression, plus small hand-drawn widgets. Each Draw or Body
 * method runs on every GUI pass and builds Card sections whose delegate bodies lay out switches,
 * sliders and buttons. A pressed button calls into Actions, Round, Extras, Game or the teleport
 * helper _tp, and its result is reported through Say. Because the layout is rebuilt every pass,
 * choices and typed text live in fields such as _homeReload, _playersSub, _levels, _cashText and
 * _levelText. The custom widgets paint only during Repaint and put an invisible GUI.Button over
 * the same rect to catch clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden;

/// <summary>
/// The in-game host menu.
/// </summary>
internal partial class HostMenu : MonoBehaviour
{
    // ---------- Main page ----------

    private void DrawHome()
    {
        // Not used further down in this method.
        var me = Game.Me();
        // Only the host sees the conflict chip.
        if (Game.IsHost())
            ConflictChip();

        // Buttons come in pairs; each row is closed by FlexibleSpace so the pair stays on the
        // left.
        Card("Everyone + world / extraction", delegate
        {
            // Each button gets the width of one of two equal columns of the current card width.
            var half = GUILayout.Width(EqW(2, ColW()));
            GUILayout.BeginHorizontal();
            if (Button("Heal the whole team", Kind.Good, half))
                ForAll(Actions.Heal, "Healed");
            if (Button("Revive the whole team", Kind.Good, half))
                ForAll(Actions.Revive, "Revived");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // While a teleport batch is running, the move buttons are greyed out. GUI.enabled is
            // global IMGUI state, so it is set back to true right after them, or every later
            // control on the page would stay disabled.
            GUI.enabled = !_tp.Busy;
            // MovePlayers is called with mode 0 for "to me", 1 for the truck and 2 for the chosen
            // extraction. A null third argument is used here for the whole team, while the
            // Teleport page passes OnlyTicked().
            if (Button("Call everyone to me", Kind.Info, half))
                _tp.MovePlayers(0, null, null);
            if (Button("The whole team to the truck", Kind.Info, half))
                _tp.MovePlayers(1, null, null);
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUI.enabled = !_tp.Busy;
            if (Button("Everyone to extraction", Kind.Info, half))
                _tp.MovePlayers(2, SelectedEx(), null);
            GUI.enabled = true;
            if (Button("Bring monsters to me", Kind.Warn, half))
                Say("Brought " + Actions.BringMonstersToMe() + " monster(s) to you");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (Button("Wipe out all monsters", Kind.Bad, half))
                Say("Killed " + Actions.KillMonsters() + " monster(s)");
            if (Button("Smash every door", Kind.Bad, half))
                StartCoroutine(Round.DestroyDoorsRoutine(m => Say(m)));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (Button("Launch to the next level", Kind.Info, half))
                Say(Extras.NextLevel() ? "Going to the next level..." : "That did not work (details in the log)");
            if (Button("Open the following extraction point", Kind.Info, half))
                Say(Round.Open(null, out var oErr) ? "Opened an extraction point" : "Could not open it: " + oErr);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // false is passed through to FinishStopButton; the Run card passes the same value.
            FinishStopButton(false, half);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        });

        Card("World", delegate
        {
            // Two columns: three revive and loot rules on the left, the cart bank on the right.
            Cols(
                () =>
                {
                    Sw(Rules.UnbValuables, "Loot unbreakable", "Falls and throws leave them undamaged.");
                    Sw(Rules.AutoRevive, "Auto-revive", "Dead players come back by themselves.");
                    Sw(Rules.ReviveOnLocation, "Auto Revive on Location", "A dead player's head left at one of the places below brings the player back. Not while somebody holds or carries the head.");
                },
                () => Sw(Rules.CartStorage, "Cart bank", "Cart loot is banked as extraction cash. Remember to turn the toggle on when extracting, so the cash is extracted too."));
            // The list of revive places is shown only while "Auto Revive on Location" is on.
            if (Rules.ReviveOnLocation.Value)
                ReviveLocationsRow();
            AutoReviveWhereRow();
            SlideCfg(Cfg.AutoReviveDelay, "After (seconds)", 1f, 60f, "0");
            AutoReviveHealthRows();
            // Host only: a two-step reload. The first click sets _homeReload, and the next passes
            // show Yes/Cancel in its place.
            if (Game.IsHost())
            {
                // Going to a level: yes/no stays inside this card, so the page does not move.
                if (_homeReload)
                {
                    GUILayout.Label(Lang.T("Go to this level now?") + "  " + Lang.T("this scene again (reload)"), _h2);
                    GUILayout.BeginHorizontal();
                    if (Button("Yes, go", Kind.Good, GUILayout.Height(34f)))
                    {
                        // Cleared first, so the question is gone on the next pass whatever the
                        // load does.
                        _homeReload = false;
                        // Without a RunManager or a current level, cur stays null and the failure
                        // message is shown.
                        var cur = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
                        Say(cur != null && Game.GoToLevel(cur) ? "Loading this scene again..." : "Level change failed - see the BepInEx log");
                        // The menu is closed only when a level was found and the menu is open.
                        if (cur != null && _open)
                            Toggle();
                    }
                    if (Button("Cancel", Kind.Normal, GUILayout.Height(34f)))
                        _homeReload = false;
                    GUILayout.EndHorizontal();
                }
                else if (Button("Reload this scene", Kind.Warn))
                    _homeReload = true;
            }
        });

        // The Lobby card is shown only to the host.
        if (Game.IsHost())
            Card("Lobby", () => LobbyBody(PageW(), false));

        // The level list may not be ready yet; try again every few seconds.
        if (_levels.Count == 0 && Time.unscaledTime > _levelsTryAt)
        {
            // Unscaled time keeps the 3 s retry timer running even when the game's timeScale is 0.
            // On an exception the list stays empty, so the retry simply happens again 3 s later.
            _levelsTryAt = Time.unscaledTime + 3f;
            try
            {
                _levels = Game.Levels();
            }
            catch { }
        }
        // Passed as a method group; LevelCardBody reads _levels.
        Card("Go to a level", LevelCardBody);

        // Rules are switched with Sw; the heal rate and radius sliders are shown all the time, not
        // only while healing is on.
        Card("Charger and batteries", delegate
        {
            Sw(Rules.ChargeInfinite, "Charging station never empties", "The charging station never runs empty.");
            Sw(Rules.ItemsNeverEmpty, "Weapons and drones never run empty",
                "Every item with a battery stays full, for every player.");
            Sw(Rules.ChargeHeal, "Truck heals players", "Standing near the charging station heals you, by the host (also for players without the mod).");
            SlideCfg(Cfg.ChargeHealRate, "Health per second", 1, 100);
            SlideCfg(Cfg.ChargeHealRadius, "Range (m)", 0.5f, 15f, "0.0");
            Sw(AutoRecharge.On, "Automatic items recharging", "Everything with a battery in the truck charges by itself, also what players carry in their slots. Done by the host.");
        });
    }

    /// <summary>
    /// The run card: the cash, the level and the extraction point.
    /// </summary>
    private void RunCardBody()
    {
        // Cash row: a text field, Set, and quick steps of -10K, +10K and +100K.
        GUILayout.BeginHorizontal();
        GUILayout.Label(Lang.T("Cash $K"), _lbl, GUILayout.Width(80f));
        _cashText = GUILayout.TextField(_cashText, _field, GUILayout.Width(110f));
        if (Button("Set cash", Kind.Accent, GUILayout.Width(100f)))
            Say(int.TryParse(_cashText, out var c) && Extras.SetCash(c) ? "Cash set to $" + c + "K" : "Enter a number");
        TipLast("Can only be set in the truck or in the shop.");
        // A step starts from the number in the field (0 when it does not parse), adds the step and
        // clamps at 0. For example, with "5" and -10 the result is Max(0, -5) = 0. The field is
        // updated before SetCash, so it shows the new value even when SetCash fails.
        foreach (var step in new[] { -10, 10, 100 })
            if (Button((step > 0 ? "+" : "") + step + "K", Kind.Accent, GUILayout.Width(80f)))
            {
                int.TryParse(_cashText, out var cur);
                var next = Mathf.Max(0, cur + step);
                _cashText = next.ToString();
                Say(Extras.SetCash(next) ? "Cash set to $" + next + "K" : "Could not set the cash");
            }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label(Lang.T("Level"), _lbl, GUILayout.Width(80f));
        _levelText = GUILayout.TextField(_levelText, _field, GUILayout.Width(110f));
        if (Button("Set level", Kind.Accent, GUILayout.Width(100f)))
        {
            // Cfg.TargetLevel is stored only when the text parses and SetLevel succeeds; every
            // other case shows "Enter a number".
            if (int.TryParse(_levelText, out var l) && Extras.SetLevel(l))
            {
                Cfg.TargetLevel.Value = l;
                Say("Sent everyone to the shop for level " + l);
            }
            else
                Say("Enter a number");
        }
        TipLast("Can only be set in the truck or in the shop.");
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        // Same as the home page button: opens the next extraction point, or shows Round.Open's
        // reason.
        if (Button("Open the following extraction point", Kind.Info))
            Say(Round.Open(null, out var oErr) ? "Opened an extraction point" : "Could not open it: " + oErr);
        FinishStopButton(false);
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// The Settings card body for the red destroy list: show / players / monsters,
    /// range, text size and position, and the font picked from rows of chips.
    /// </summary>
    private void DestroyListBody()
    {
        // Only DestroyList settings are changed here; the list itself is drawn elsewhere.
        Sw(DestroyList.On, "Show the crush list",
            "Near the active extraction point a red list under your energy number shows " +
            "everything it will crush, in the game's own screen text. Only a display for you; " +
            "it changes nothing in the game.");
        Cols(
            () => Sw(DestroyList.ShowPlayers, "Players in the list", "Include players."),
            () => Sw(DestroyList.ShowEnemies, "Monsters in the list", "Include monsters."));
        // Slider ranges: distance 0-100 m, text scale 0.7-2.5 shown with two decimals, offset
        // 50-300.
        SlideCfg(DestroyList.Distance, "Show within (m)", 0, 100);
        SlideCfg(DestroyList.TextSize, "Text size of the list", 0.7f, 2.5f, "0.00");
        SlideCfg(DestroyList.Offset, "Position (low = close to the energy number)", 50, 300);
        Hint("Drag the list anywhere on the screen: with this menu open the list (an example when nothing is in the extraction) can be moved with the mouse.");
        if (Button("Back to the automatic place", Kind.Info))
            DestroyList.ResetPosition();
        GUILayout.Space(2f);
        GUILayout.BeginHorizontal();
        GUILayout.Label(Lang.T("Font of the list"), _lbl, GUILayout.Width(120f));
        GUILayout.EndHorizontal();
        // Rows that fit the available room.
        var perRow = Mathf.Max(3, Mathf.FloorToInt((FlowRoom() - 20f) / 150f));
        // i walks in steps of perRow; the inner loop stops at the array end, so the last row may
        // be short.
        for (var i = 0; i < DestroyList.Fonts.Length; i += perRow)
        {
            GUILayout.BeginHorizontal();
            for (var j = i; j < Mathf.Min(i + perRow, DestroyList.Fonts.Length); j++)
                if (Chip(DestroyList.Fonts[j], DestroyList.FontName.Value == DestroyList.Fonts[j], GUILayout.Width(140f)))
                    DestroyList.FontName.Value = DestroyList.Fonts[j];
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
    }

    // ---------- Page: Players ----------

    private void DrawPlayers()
    {
        GUILayout.BeginHorizontal();
        // Three sub-pages; _playersSub is an index into this array.
        var subs = new[] { "People", "Players rules", "Cheating moderation" };
        // Keeps an out-of-range index (e.g. from an older array) from selecting nothing.
        if (_playersSub >= subs.Length)
            _playersSub = 0;
        for (var i = 0; i < subs.Length; i++)
            if (Chip(subs[i] == "Players rules" ? "Players rules revive / carry" : subs[i] == "Cheating moderation" ? "Cheating/voice moderation" : subs[i], _playersSub == i, GUILayout.Width(subs[i] == "People" ? 190f : 250f)))
                _playersSub = i;
        GUILayout.FlexibleSpace();
        // The button text follows _modPanelOpen, so the same button opens and closes the separate
        // panel.
        if (Button(_modPanelOpen ? "Close standalone Players panel" : "Open standalone Players panel",
                Kind.Info, GUILayout.Width(260f)))
            ToggleModPanel();
        TipLast("A separate, smaller window (players / banned players / history / settings) you can keep open with its own hotkey, without the whole Lobby Warden menu in the way. Set its hotkey under Settings.");
        GUILayout.EndHorizontal();

        // Sub-pages 1 and 2 return early, so the four People cards below appear only for index 0.
        if (_playersSub == 1)
        {
            DrawPlayersRules();
            return;
        }
        if (_playersSub == 2)
        {
            DrawFlags();
            VoiceModCard();
            FlagsAndVoiceCards();
            return;
        }

        // The four cards are drawn by TargetPages (HostMenu.TargetPages.cs).
        var pages = new TargetPages { Host = this, me = Game.Me() };
        // Null entries in _players are left out of the count.
        Card("Players (" + _players.Count(p => p != null) + ")", pages.PlayersBody);
        Card("Actions for " + Who(), pages.MoveBody);
        Card("Upgrade to give to " + Who(), pages.UpgradesBody);
        // The Banned players card appears only when there is at least one ban.
        if (Moderation.Bans.Count > 0)
            Card("Banned players (" + Moderation.Bans.Count + ")", pages.BansBody);
    }

    /// <summary>
    /// Cuts to n characters, with the last one a dot. For example, Trunc("abcdefgh", 5) gives
    /// "abcd.". Null, empty or short strings are returned as they are.
    /// </summary>
    private static string Trunc(string t, int n) => !string.IsNullOrEmpty(t) && t.Length > n ? t.Substring(0, n - 1) + "." : t;

    /// <summary>
    /// Revives every dead player in Targets() and then moves them according to _reviveAt. With 0,
    /// or any other value, they stay where they came back.
    /// </summary>
    private void ReviveAllAt()
    {
        var revived = 0;
        var me = Game.Me();
        foreach (var p in Targets())
        {
            // Null, living, and failed revives are skipped, so the count shows only real revives.
            if (p == null || !Game.IsDead(p) || !Actions.Revive(p))
                continue;
            revived++;
            // Guard.Ignore is called with 4f for each revived player before any move is made.
            Guard.Ignore(p, 4f);
            if (_reviveAt == 1)
                Actions.ToTruck(p, 0);
            else if (_reviveAt == 2)
                Actions.ToExtraction(p, SelectedEx(), 0f);
            else if (_reviveAt == 3 && me != null && p != me)
                Game.TeleportPlayer(p, me.transform.position + me.transform.forward * 1.5f, me.transform.rotation, "revive at me", false);
        }
        Say("Revived " + revived + " player(s)");
    }

    // ---------- Page: Teleport ----------

    private void DrawTeleportPage()
    {
        // me is captured once, and the delegates below use it.
        var me = Game.Me();
        Card("Truck", delegate
        {
            GUILayout.BeginHorizontal();
            // Same pattern as the home page: moves are blocked while _tp.Busy, and GUI.enabled is
            // restored after them.
            GUI.enabled = !_tp.Busy;
            if (Button("Me to the truck", Kind.Info))
                Say(me != null && Actions.ToTruck(me, 0) ? "Moved to the truck" : "Failed: " + Game.LastError);
            if (Button(Cap(Who()) + " to the truck", Kind.Info))
                _tp.MovePlayers(1, null, OnlyTicked());
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        });

        Card("Extraction", delegate
        {
            GUILayout.BeginHorizontal();
            GUI.enabled = !_tp.Busy;
            // SelectedEx() is read again at each use, so the label and the target follow the
            // current choice in DrawExtractionList.
            if (Button("Me to " + ExName(SelectedEx()), Kind.Info))
                Say(me != null && Actions.ToExtraction(me, SelectedEx(), 0f) ? "Moved to " + ExName(SelectedEx()) : "Failed: " + Game.LastError);
            if (Button(Cap(Who()) + " to " + ExName(SelectedEx()), Kind.Info))
                _tp.MovePlayers(2, SelectedEx(), OnlyTicked());
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            DrawExtractionList();
        });

        Card("People", delegate
        {
            GUILayout.BeginHorizontal();
            GUI.enabled = !_tp.Busy;
            if (Button("Bring " + Who() + " to me", Kind.Info))
                _tp.MovePlayers(0, null, OnlyTicked());
            GUI.enabled = true;
            // Heads are gathered at the local player's position. Without a local player only a
            // message is shown.
            if (Button("Collect dead heads here", Kind.Info))
                Say(me != null ? "Brought " + Actions.BringDeadHeads(me.transform.position) + " head(s)" : "No local player");
            GUILayout.EndHorizontal();
        });

    }

    // ---------- Page: Flags ----------

    private void DrawFlags()
    {
        // Only the mods card; the Players page adds the voice and flag cards after it.
        Card("Mods per player", ModsPerPlayerBody);
    }

    /// <summary>
    /// One box per player, with the mods they run (or the extra data their
    /// mods publish). Mods that contain one of the flag words are marked
    /// with [!] while anti-cheat is on.
    /// </summary>
    private void ModsPerPlayerBody()
    {
        // The flag words are split once per pass, not once per mod.
        var words = Cfg.Split(Rules.FlagWords.Value);
        Hint("Lobby Warden users share their full mod list. For everybody else the game " +
             "does not say which mods they run - only the extra data their mods publish is shown.");
        // _modsCache is only read here; it is filled elsewhere.
        foreach (var pm in _modsCache)
        {
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label((pm.IsMe ? "You  -  " : "") + pm.Player, _h2, GUILayout.Width(260f));
            // Lobby Warden users show version and mod count in the normal label style, and others
            // a small "no list" note.
            GUILayout.Label(pm.LobbyWarden
                    ? "Lobby Warden " + pm.HtVersion + "  -  " + pm.List.Count + " mods"
                    : "no mod list shared",
                pm.LobbyWarden ? _lbl : _small);
            GUILayout.EndHorizontal();

            if (pm.LobbyWarden)
            {
                var line = "";
                foreach (var m in pm.List)
                {
                    // Flag words match as case-insensitive substrings anywhere in the mod name,
                    // and only while anti-cheat is on.
                    var flag = Rules.Anticheat.Value && words.Any(w => m.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                    // An empty version is left out. The mods are joined with wide gaps into one
                    // hint label.
                    line += (flag ? "[!] " : "") + m.Name + (m.Version.Length > 0 ? " " + m.Version : "") + "    ";
                }
                GUILayout.Label(line, _hint);
            }
            else if (pm.RawKeys.Count > 0)
                GUILayout.Label(Lang.T("Extra data published by their mods: ") + string.Join(", ", pm.RawKeys.ToArray()), _hint);

            // Mods seen on the network are listed only for players who did not share a list.
            if (!pm.LobbyWarden && pm.NetMods.Count > 0)
                GUILayout.Label(Lang.T("Seen on the network: ") + string.Join(", ", pm.NetMods.ToArray()), _hint);

            // Every game key is shown with its value looked up in Mods.GameData.
            if (pm.GameKeys.Count > 0)
                GUILayout.Label(Lang.T("The game's own data (not a mod): ") + string.Join(", ", pm.GameKeys.Select(k => k + " = " + Mods.GameData[k]).ToArray()), _hint);
        }
        // Shown after the loop, so it appears only when the cache has no entries.
        if (_modsCache.Count == 0)
            Hint("No players found.");
    }

    // ---------- Page: Voice ----------

    /// <summary>
    /// Anti-cheat and voice: the flags and the per-player voice measurement.
    /// </summary>
    private void FlagsAndVoiceCards()
    {
        Card("Flags", delegate
        {
            Sw(Rules.Anticheat, "Anti-cheat", "Flags a player by the real mod name that trips it (word list below), not by guessing from their speed or upgrades. Nobody is kicked.");
            if (Guard.Flags.Count == 0)
                Hint("No flags so far.");
            // Newest first. The age is Time.unscaledTime minus At, rounded to whole seconds, and a
            // count above 1 is shown as "(xN)".
            foreach (var f in Guard.Flags.OrderByDescending(x => x.At))
                GUILayout.Label(f.Player + "   " + f.Why + (f.Count > 1 ? "   (x" + f.Count + ")" : "") + "   " + Mathf.RoundToInt(Time.unscaledTime - f.At) + " s ago", _lbl);
            // The Clear button is shown only when there are flags.
            if (Guard.Flags.Count > 0 && Button("Clear flags", Kind.Warn, GUILayout.Width(160f)))
                Guard.Clear();
        });

        Card("Voice", delegate
        {
            Sw(Cfg.VoiceMonitor, "Measure voice loudness", "Spots soundboards and screamers (needs nothing from their side).");
            // The slider and meters are shown only while measuring is on.
            if (Cfg.VoiceMonitor.Value)
            {
                SlideCfg(Cfg.VoiceLoudThreshold, "Too loud from", 0.02f, 0.5f, "0.00");
                var mark = Cfg.VoiceLoudThreshold.Value;
                // The bar scale is 1.6 times the threshold, but never below 0.3. For example, a
                // mark of 0.25 gives a range of 0.4, so the red mark sits at 62.5% of the 300 px
                // bar, about 187 px.
                var range = Mathf.Max(0.3f, mark * 1.6f);
                // Loudest peak first; the list is built anew on every pass.
                var all = Voice.ByPlayer.Values.OrderByDescending(v => v.Peak).ToList();
                if (all.Count == 0)
                    Hint("Nobody has talked yet (or there is nobody to hear).");
                foreach (var info in all)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(info.Name, _lbl, GUILayout.Width(200f));
                    // A fixed 300 x 18 px rect from the layout, which the textures below draw into
                    // directly.
                    var r = GUILayoutUtility.GetRect(300f, 18f, GUILayout.Width(300f), GUILayout.Height(18f));
                    // GUI.color tints every draw call until it is reset, so it is saved here and
                    // put back after the bar.
                    var oldColor = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.12f);
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                    // LOUD NOW is shown when LoudFor is above 0.5, and "was too loud" when only
                    // the peak passed the mark.
                    var loudNow = info.LoudFor > 0.5f;
                    var wasLoud = info.Peak > mark;
                    // The level fill turns red above the mark and is green otherwise. Its width is
                    // clamped to the bar.
                    GUI.color = info.Level > mark ? new Color(0.95f, 0.3f, 0.3f) : new Color(0.35f, 0.85f, 0.45f);
                    GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(info.Level / range), r.height), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    // The white 2 px line marks the peak, centred on its spot.
                    GUI.DrawTexture(new Rect(r.x + r.width * Mathf.Clamp01(info.Peak / range) - 1f, r.y, 2f, r.height), Texture2D.whiteTexture);
                    GUI.color = new Color(1f, 0.25f, 0.25f);
                    // The red threshold line sticks out 2 px above and below the bar.
                    GUI.DrawTexture(new Rect(r.x + r.width * Mathf.Clamp01(mark / range) - 1f, r.y - 2f, 2f, r.height + 4f), Texture2D.whiteTexture);
                    GUI.color = oldColor;
                    GUILayout.Label("  " + Lang.T("peak") + " " + info.Peak.ToString("0.00")
                        + (loudNow ? "   " + Lang.T("LOUD NOW") : wasLoud ? "   " + Lang.T("was too loud") : ""), _lbl);
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                if (all.Count > 0 && Button("Reset peaks", Kind.Warn, GUILayout.Width(160f)))
                    Voice.Reset();
            }
        });
    }

    // ---------- Page: Voice suppression ----------

    /// <summary>
    /// Voice suppression: the noise filter on the host's own microphone and
    /// its in / out / speech meter.
    /// </summary>
    private void VoiceSuppressCard()
    {
        // Settings for the filter on the host's own microphone.
        Card("Voice suppression settings", delegate
        {
            Sw(VoiceSuppress.On, "Voice suppression", "Noise filter on YOUR microphone: keyboard, clicks and fans are not heard. Every lobby, only your voice.");
            Hint(VoiceSuppress.State());

            SlideCfg(VoiceSuppress.Strength, "Strength", 0, 100);
            Sw(VoiceSuppress.KeepVoice, "Keep the voice natural", "Whispers and word endings are never cut off.");

            Sw(VoiceSuppress.Preview, "Microphone test (hear yourself)", "Only for testing: switch it off again, or the others hear an echo.");
            // Meter returns false when there is nothing to show, and then the three meters and the
            // dB line are skipped.
            if (VoiceSuppress.Meter(out var raw, out var clean, out var voice, out var db))
            {
                // In and Out are multiplied by 6 before drawing, and Speech is drawn as it is.
                MeterRow("In", raw * 6f, new Color(0.6f, 0.6f, 0.7f));
                MeterRow("Out", clean * 6f, new Color(0.35f, 0.85f, 0.45f));
                MeterRow("Speech", voice, new Color(1f, 0.75f, 0.3f));
                // The dB value is shown without its sign.
                Hint(Lang.T("Noise taken out:") + " " + Mathf.Abs(db).ToString("0") + " dB");
            }
            TipLast("The filter is Lobby Warden's own. While it runs, the game's own simpler noise filter is switched off, and back on when you switch this off.");
        });
    }

    // ---------- Left strip ----------

    /// <summary>
    /// The little plus/minus that opens and closes the menu: a drawn box with
    /// a label, and a transparent click area over it.
    /// </summary>
    private bool FoldButton(bool open)
    {
        // A fixed 26 x 30 px slot taken from the layout.
        var rect = GUILayoutUtility.GetRect(26f, 30f, GUILayout.Width(26f), GUILayout.Height(30f));
        // Hover is shown only while GUI is enabled, so a disabled control does not light up.
        var hover = GUI.enabled && rect.Contains(Event.current.mousePosition);
        // Painting is done only on Repaint; the layout pass just reserves the rect.
        if (Event.current.type == EventType.Repaint)
        {
            // A 22 px square, 2 px in from the left and centred vertically in the slot.
            var r = new Rect(rect.x + 2f, rect.center.y - 11f, 22f, 22f);
            ROutline(r, Color.Lerp(_th.Row, _th.Accent, hover ? 0.35f : 0.15f), _th.Accent, 8);
            // The "-" or "+" is drawn in the accent colour with a copy of the _h2 style, so _h2
            // itself is left unchanged.
            var s = new GUIStyle(_h2) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            s.normal.textColor = _th.Accent;
            GUI.Label(r, open ? "-" : "+", s);
        }
        // An invisible button over the whole slot catches the click on every event type; it
        // returns true on the pass where the click lands.
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }

    // ---------- Small building blocks ----------

    private bool MiniChip(string label, bool on, Color c, float w)
    {
        // The chip is drawn at repaint time and takes its text as-is,
        // so translate it here.
        label = Lang.T(label);
        // Layout and click handling are the same as in FoldButton: a fixed w x 24 px rect with an
        // invisible button on top.
        var st = BtnStyle();
        var rect = GUILayoutUtility.GetRect(w, 24f, GUILayout.Width(w), GUILayout.Height(24f));
        var hover = GUI.enabled && rect.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            // An on chip is filled 55% toward its colour, and an off chip 25% when hovered or 8%
            // when not.
            var fill = on ? Color.Lerp(_th.Row, c, 0.55f) : Color.Lerp(_th.Row, c, hover ? 0.25f : 0.08f);
            ROutline(rect, fill, on ? Color.Lerp(c, Color.white, 0.3f) : Color.Lerp(_th.Row, c, 0.6f), 12);
            // The label is fitted to the chip width minus 10 px, and 9 is passed along with it.
            var ls = Fit(st, label, rect.width - 10f, 9);
            // An on chip gets a lighter text colour (45% toward white against 15%).
            ls.normal.textColor = Color.Lerp(c, Color.white, on ? 0.45f : 0.15f);
            ls.Draw(rect, new GUIContent(label), false, false, false, false);
        }
        // The click comes from the invisible button; the on state only changes the look.
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }
}
