/*
 * Draws several pages of the host window with Unity's immediate-mode GUI: the rules cards, the
 * players-rules and Me cards, and the settings page with its Menu, Mods and Every setting
 * sub-pages. Each Draw method runs again on every GUI event and reads and writes BepInEx config
 * entries directly through helpers such as Sw, SlideCfg, Chip and KeyRow, so a click changes the
 * stored value immediately. Changes to the look clear _win. Size changes go through ScaleNow,
 * which eases the shared static _scaleNow towards the chosen scale on repaint events. The Every
 * setting page caches its sorted entry list in _allEntries and passes Go there targets on through
 * _pendingFocus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        /// <summary>
        /// Lays out the rules tab as two columns of cards through Cols, with the teleport card
        /// drawn after both columns. Some cards appear only when Game.IsHost() is true, so a
        /// non-host sees fewer cards here.
        /// </summary>
        private void DrawRules()
        {
            Hint(
                "Every rule starts switched off. Rules apply to everybody in the lobby (players without the mod too) while you are the host.");

            Cols(
                delegate ()
                {
                    // The soul orb switches come first, because the loot switch below leaves soul
                    // orbs to them.
                    Card(
                        "Loot",
                        delegate ()
                        {
                            SoulOrbSwitches();
                            Sw(Rules.UnbValuables, "Loot unbreakable",
                                "Loot stays in one piece. Monster soul orbs have their own switch.");
                            Sw(Rules.UnbCash, "Cash bags",
                                "The money the extraction pays out. Only the bags, not the rest of the loot.");
                            Sw(Rules.CartStorage, "Cart bank",
                                "Carts swallow valuables and bank their value.");
                        });
                    Card(
                        "Team Upgrades",
                        delegate ()
                        {
                            Sw(Rules.SharedUpgrades, "Team upgrades", "One upgrade one player uses is given to everybody.");
                            Sw(Rules.UpgradesOnMap, "Upgrades lying around", "Hide a few upgrade pickups in every level.");
                            // Whole-number range 1 to 40. The same value is also the count that
                            // the scatter button below uses.
                            SlideCfg(Rules.UpgradesPerLevel, "Pickups per level", 1, 40);
                            // Scatters pickups at once with the current per-level count. Spawner
                            // returns how many it placed, and LastScatterNote supplies the text
                            // for both the success and the failure message.
                            if (Button("Scatter a few now", Kind.Info))
                            {
                                int n = Spawner.ScatterUpgrades(Rules.UpgradesPerLevel.Value);
                                // Any count of 0 or less is reported as "Nothing scattered"
                                // together with the note.
                                Say(n > 0 ? "Scattered " + n + " upgrade(s) - " + Spawner.LastScatterNote : "Nothing scattered: " + Spawner.LastScatterNote);
                            }
                            // Only the on/off switch lives here; the ceilings themselves are
                            // edited on another tab.
                            Sw(Cfg.UpgradeCapsEnabled, "Upgrade limits", "Per-upgrade ceilings (set them on the Team upgrades tab).");
                        });
                    Card("Cosmetic tokens", delegate ()
                    {
                        TokenSpeedBody();
                    });
                },
                delegate ()
                {
                    // Each host-only card makes its own IsHost check, so the two cards appear or
                    // disappear together only because they use the same test.
                    if (Game.IsHost()) Card("Host and game", HostGameBody);

                    if (Game.IsHost())
                    {
                        Card("Public lobby saves", PublicSaveBody);
                    }

                    Card(
                        "Players",
                        delegate ()
                        {
                            Sw(Rules.KeepInv, "Keep inventory", "Items in your inventory slots stay when you die: in the truck, in the shop and in the next level. Items in your hands still drop.");
                            // Adds extra text to the Keep inventory switch drawn just above it.
                            TipLast("Only your own slots, on your own PC: every player with Lobby Warden switches it on for himself, in any lobby, without the host.");
                            Sw(Rules.Anticheat, "Anticheat", "Flags a player by the real mod that trips it (see Players > Cheating moderation) - not by guessing from their speed any more.");
                            Sw(Cfg.AntiCheatNotify, "Message on flag", "Shows the flag in the status bar.");
                            // A label 100 px wide followed by a text field that takes the rest of
                            // the row.
                            GUILayout.BeginHorizontal();
                            GUILayout.Label(Lang.T("Flag words"), _lbl, GUILayout.Width(100f));
                            // The field shows the stored string and writes whatever the field
                            // returns back to the config entry on every pass.
                            Rules.FlagWords.Value = GUILayout.TextField(Rules.FlagWords.Value, _field, GUILayout.ExpandWidth(true));
                            GUILayout.EndHorizontal();
                            Sw(Rules.ShareModList, "Share my mod list", "Other Lobby Warden users see the names of your mods. Off: they only see that you run Lobby Warden.");
                        });

                    Card(
                        "God mode and punishments",
                        delegate ()
                        {
                            // Range 0.5 to 30 seconds, shown with one decimal.
                            SlideCfg(Cfg.PunishInterval, "Kill / revive step (s)", 0.5f, 30f, "0.0");
                        });

                    Card(
                        "Performance",
                        delegate ()
                        {
                            Sw(Rules.PhysicsTuning, "Physics settings", "Cheaper physics for levels full of loot.");
                            // The physics sliders are drawn whether or not the Physics settings
                            // switch above is on.
                            SlideCfg(Cfg.PhysSleepThreshold, "Sleep threshold", 0.005f, 0.3f, "0.000");
                            SlideCfg(Cfg.PhysMaxDeltaTime, "Max physics catch-up", 0.05f, 0.333f, "0.000");
                            SlideCfg(Cfg.PhysSolverIterations, "Solver iterations", 1, 12);
                            SlideCfg(Cfg.PhysSolverVelocityIterations, "Velocity iterations", 1, 8);
                            // 20 to 60 updates per second, shown as a whole number.
                            SlideCfg(Cfg.PhysTickRate, "Physics updates per second", 20f, 60f, "0");
                            Sw(Rules.SleepDistant, "Freeze far-away loot", "Loot far from every player is put to sleep.");
                            SlideCfg(Cfg.PhysSleepDistance, "Sleep distance (m)", 8f, 120f, "0");
                            // The key name is read from PerfOverlayKey on each draw, so a rebound
                            // key shows up in the label right away.
                            Sw(Rules.PerfOverlay, "FPS + PING Performance Overlay", "Box on the left of the screen with your fps, frame time and ping (also on " + Cfg.PerfOverlayKey.Value + ").");
                            SlideCfg(Cfg.PerfOverlaySize, "Overlay size", 0.7f, 3.0f, "0.0");
                            Hint("Drag the box anywhere on the screen with the mouse while this menu is open.");
                        });
                });

            Card(
                "Teleport speed",
                delegate ()
                {
                    Hint("Mass teleports run in small steps so the game stays smooth. Lower the numbers if you ever see a hitch.");
                    // Items per step run from 1 to 100, and the pause between steps from 0.02 to 2
                    // seconds.
                    SlideCfg(Plugin.ItemsPerBatch, "Items per step", 1, 100);
                    SlideCfg(Plugin.BatchDelay, "Pause between steps (s)", 0.02f, 2f, "0.00");
                    // Caps the spawn list at 50 to 3000 entries.
                    SlideCfg(Cfg.SpawnListMax, "Longest spawn list", 50, 3000);
                    Sw(Cfg.TeleportAutoStand, "Teleported players stand up again", "The game moves players by knocking them over for a moment. This lets them get up by themselves.");
                    Sw(Cfg.TeleportLog, "Log every teleport result", "Writes to the log whether the player really arrived.");
                });
        }

        /// <summary>
        /// Draws the wings switch and its tip only for the host. For anyone else it draws nothing.
        /// </summary>
        private void WingPlaceSliders()
        {
            if (Game.IsHost())
            {
                Sw(Wings.RealForAll, "Wings also for players without the mod",
                    "Off = silent wings, only players with Lobby Warden see them.");
                TipLast("ON: the player also gets the game's own Tumble Wings upgrade, so EVERYBODY sees the wings, also without the mod. The price is the game's own flapping sound: that player hears his own wings and nothing on your side can switch it off for him. OFF (the normal setting): only the painted wings - completely silent, but only players with Lobby Warden see them.");
            }
        }

        // Auto-revive where (one exclusive mode).
        private void AutoReviveWhereRow()
        {
            // Single choice among four modes: each chip lights when the stored string matches it,
            // and a click stores that string. A stored value that matches none of the four leaves
            // every chip unlit until one is clicked.
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.T("Revive at"), _lbl, GUILayout.Width(100f));
            // These literals are stored in the config exactly as written and compared with == on
            // each draw.
            foreach (string w in new[] { "InPlace", "Truck", "Extraction", "Me" })
            {
                if (Chip(w, Cfg.AutoReviveWhere.Value == w, GUILayout.Width(100f)))
                {
                    Cfg.AutoReviveWhere.Value = w;
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        // Revive places for Auto Revive on Location (several can be on).
        private void ReviveLocationsRow()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.T("Revive places"), _lbl, GUILayout.Width(120f));
            // Each chip flips its own bool independently, which is why any mix of places can be on
            // at once.
            if (Chip("Truck", Cfg.ReviveAtTruck.Value, GUILayout.Width(100f))) { Cfg.ReviveAtTruck.Value = !Cfg.ReviveAtTruck.Value; }
            if (Chip("Extraction", Cfg.ReviveAtExtraction.Value, GUILayout.Width(110f))) { Cfg.ReviveAtExtraction.Value = !Cfg.ReviveAtExtraction.Value; }
            if (Chip("Cart", Cfg.ReviveAtCart.Value, GUILayout.Width(100f))) { Cfg.ReviveAtCart.Value = !Cfg.ReviveAtCart.Value; }
            if (Chip("Next to me", Cfg.ReviveAtHost.Value, GUILayout.Width(120f))) { Cfg.ReviveAtHost.Value = !Cfg.ReviveAtHost.Value; }
            TipLast("Click to switch a place on or off. Several places can be on at the same time.");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private void AutoReviveHealthRows()
        {
            // The fixed HP runs from 1 to 500 and the percent from 1 to 100. Both sliders are
            // always shown, whatever the By percent switch says.
            SlideCfg(Cfg.AutoReviveHp, "Revive with health (HP)", 1, 500);
            Sw(
                Cfg.AutoReviveByPercent,
                "Revive with a % of the HP",
                "Auto-revive brings the player back with a share of his own maximum health (the slider below) instead of the fixed HP above.");
            SlideCfg(Cfg.AutoRevivePercent, "Percent of the HP", 1, 100);
        }

        /// <summary>
        /// Builds the Players rules card and the back-carry card.
        /// </summary>
        private void DrawPlayersRules()
        {
            Card(
                "Players rules",
                delegate ()
                {
                    Sw(Rules.AutoRevive, "Auto-revive", "Dead players are brought back by the host.");
                    AutoReviveWhereRow();
                    SlideCfg(Cfg.AutoReviveDelay, "After (seconds)", 1f, 60f, "0");
                    AutoReviveHealthRows();
                    Sw(Rules.ReviveOnLocation, "Auto Revive on Location", "A dead player's head left at one of the places below brings the player back. Not while somebody holds or carries the head.");
                    // The places row is drawn only while Revive on Location is on. The place flags
                    // keep their values while the row is hidden.
                    if (Rules.ReviveOnLocation.Value) { ReviveLocationsRow(); }
                    Sw(Cfg.CartReturnLeaver, "Leaver loot goes to the truck", "Dropped at the truck instead");
                    TipLast("A player who disconnects while carrying items would otherwise take them out of play until the level is over. Here the items are set down at the truck for anyone to take. Not in the shop.");
                });

            Card(
                "Carry on your back",
                delegate ()
                {
                    Sw(BackCarry.On, "Carry players and heads on your back", "Look at a player (standing or lying) or a dead player's head and press the carry key.");
                    // The current lock key name is built into the description text on each draw.
                    Sw(BackCarry.Lock, "Locked on the back", "A player on a back cannot jump off, cannot hold anything and cannot climb: he can only look around. Key: " + BackCarry.LockKey.Value + ".");
                    TipLast("The host steers the body, so every player sees it, also without the mod. The carrier needs Lobby Warden or CarryFriend. A standing player is knocked over first; a carried player gets down by jumping. The same key again puts everything down.");
                    // Allows 1 to 20 players on one back, carried 0.6 to 3 m high.
                    SlideCfg(BackCarry.Max, "How many on one back", 1, 20);
                    SlideCfg(BackCarry.Height, "Height on the back (m)", 0.6f, 3f, "0.00");
                    KeyRow("Carry key", BackCarry.Key);
                    KeyRow("Lock players on your back", BackCarry.LockKey);
                    KeyRow("Get on a back key", BackCarry.RideKey);
                    // 0 to 3 seconds, shown with one decimal.
                    SlideCfg(BackCarry.Hold, "Hold the key (seconds)", 0f, 3f, "0.0");
                    // The status line is fetched from BackCarry on every draw, so it follows live
                    // changes.
                    Hint(BackCarry.Status());
                });
        }

        /// <summary>
        /// A new MePages is created on each call with this menu and the current local player, so
        /// nothing stored in it outlives a single draw.
        /// </summary>
        private void DrawMe()
        {
            // The Me cards are drawn by MePages (HostMenu.TargetPages.cs).
            var pages = new MePages { Host = this, me = Game.Me() };
            Card("You", pages.StatusBody);
            pages.CheatsTab();
            pages.MeTab();
            VoiceSuppressCard();
        }

        // The largest interface size the screen allows, between 1 and 2.
        internal static float MaxUiScale()
        {
            // Height is divided by 600 and width by 760, and the smaller ratio wins, clamped to
            // 1..2. At 1920x1080 that is 1.8 against 2.53, so 1.8. At 1280x720 it is 1.2. At
            // 1024x576 it is 0.96, which the clamp raises to 1.
            float byHeight = Screen.height / 600f;
            float byWidth = Screen.width / 760f;
            return Mathf.Clamp(Mathf.Min(2f, Mathf.Min(byHeight, byWidth)), 1f, 2f);
        }

        // The size everything draws at: slides towards the chosen size on each repaint.
        internal static float ScaleNow()
        {
            // The target is the saved scale clamped to 0.75..MaxUiScale(). At 1280x720 a saved 2.0
            // therefore draws at 1.2.
            float target = Mathf.Clamp(Plugin.UiScale.Value, 0.75f, MaxUiScale());
            // _scaleNow at zero or below means nothing has been drawn yet, so the first call jumps
            // straight to the target.
            if (_scaleNow <= 0f)
            {
                _scaleNow = target;
            }
            else if (Event.current == null || Event.current.type == EventType.Repaint)
            {
                // Moves only on Repaint, or when there is no GUI event, so the size changes once
                // per frame and stays fixed between layout and drawing. The step is max(0.5,
                // 4*|gap|) times min(0.05, frame time). From 1.0 to 2.0 at 0.016 s a frame, the
                // first step is 4*0.016 = 0.064. Near the target the 0.5 per second floor takes
                // over, and a long frame moves at most 0.05 s worth.
                _scaleNow = Mathf.MoveTowards(_scaleNow, target, Mathf.Max(0.5f, Mathf.Abs(target - _scaleNow) * 4f) * Mathf.Min(0.05f, Time.unscaledDeltaTime));
            }
            return _scaleNow;
        }

        /// <summary>
        /// The settings page: language, theme, window buttons and the hotkeys, plus the Mods and Every setting pages.
        /// </summary>
        private void DrawSettings()
        {
            // Sub-page index into parts; an out-of-range value falls back to the Menu page.
            string[] parts = { "Menu", "Mods", "Every setting" };
            if (_setSub >= parts.Length)
            {
                _setSub = 0;
            }
            GUILayout.BeginHorizontal();
            for (int i = 0; i < parts.Length; i++)
            {
                if (Chip(parts[i], _setSub == i, GUILayout.Width(150f)))
                {
                    _setSub = i;
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // The Mods and Every setting sub-pages return early, so none of the Menu cards below
            // are drawn with them.
            if (_setSub == 1)
            {
                DrawModsPage();
                return;
            }
            if (_setSub == 2)
            {
                DrawAllSettings();
                return;
            }

            // Which language the mod speaks.
            Card(
                "Language",
                delegate ()
                {
                    GUILayout.BeginHorizontal();
                    // The button shows the current language with an arrow for the open or closed
                    // state, and a click toggles the list.
                    if (Button(Cfg.Language.Value + (_langOpen ? "   ^" : "   v"), Kind.Accent, GUILayout.Width(200f)))
                    {
                        _langOpen = !_langOpen;
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    if (_langOpen)
                    {
                        foreach (string n in Lang.Names)
                        {
                            // An exact ordinal match lights the current language. Picking one
                            // stores it and closes the list.
                            if (Chip(n, string.Equals(Cfg.Language.Value, n, StringComparison.Ordinal), GUILayout.Width(200f)))
                            {
                                Cfg.Language.Value = n;
                                _langOpen = false;
                            }
                        }
                    }
                });

            // Every colour of the window (also half-transparent, it is an overlay).
            Card(
                "Theme",
                delegate ()
                {
                    GUILayout.BeginHorizontal();
                    foreach (ThemeBase t in Themes)
                    {
                        // The comparison ignores case, so a stored name in other casing still
                        // lights its chip. A click stores the theme's own Name.
                        if (Chip(t.Name, string.Equals(Cfg.Theme.Value, t.Name, StringComparison.OrdinalIgnoreCase), GUILayout.Width(110f)))
                        {
                            Cfg.Theme.Value = t.Name;
                            _win = null;
                        }
                    }
                    GUILayout.EndHorizontal();
                    // Stored only when the slider moves by more than Mathf.Approximately allows,
                    // so idle passes neither write the config nor clear _win.
                    float pastel = Slide("Pastel  (0 = strong, 1 = soft)", Cfg.ThemePastel.Value, 0f, 1f, "0.00", (float)Cfg.ThemePastel.DefaultValue);
                    if (!Mathf.Approximately(pastel, Cfg.ThemePastel.Value))
                    {
                        Cfg.ThemePastel.Value = pastel;
                        _win = null;
                    }

                    float light = Slide("Background lightness", Cfg.ThemeLight.Value, 0f, 1f, "0.00", (float)Cfg.ThemeLight.DefaultValue);
                    if (!Mathf.Approximately(light, Cfg.ThemeLight.Value))
                    {
                        Cfg.ThemeLight.Value = light;
                        _win = null;
                    }
                    GUILayout.BeginHorizontal();
                    // Puts the theme, pastel, lightness and opacity back to their defaults. The UI
                    // scale is left alone.
                    if (Button("Default look", Kind.Accent, GUILayout.Width(130f)))
                    {
                        Cfg.ThemePastel.Value = (float)Cfg.ThemePastel.DefaultValue;
                        Cfg.ThemeLight.Value = (float)Cfg.ThemeLight.DefaultValue;
                        Plugin.UiOpacity.Value = (float)Plugin.UiOpacity.DefaultValue;
                        Cfg.Theme.Value = (string)Cfg.Theme.DefaultValue;
                        _win = null;
                    }
                    // Keeps the current theme and only forces pastel to 0, lightness to 0 and
                    // opacity to 1.
                    if (Button("Strong colours", Kind.Normal, GUILayout.Width(130f)))
                    {
                        Cfg.ThemePastel.Value = 0f;
                        Cfg.ThemeLight.Value = 0f;
                        Plugin.UiOpacity.Value = 1f;
                        _win = null;
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    // The widest size the mod will give; every size button and the slider stay inside this cap.
                    float scaleMax = MaxUiScale();
                    // The dragged value is held apart until the mouse is released, so the window does not
                    // change size while the slider is still being dragged.
                    float shownScale = _scaleTmp > 0f ? _scaleTmp : Mathf.Min(Plugin.UiScale.Value, scaleMax);
                    // _scaleTmp above zero is a drag still in progress; -1 means nothing is
                    // pending. Dragging to 1.6 sets _scaleTmp to 1.6 while UiScale stays
                    // unchanged.
                    float scaleDrag = Slide("Text and buttons size", shownScale, 0.75f, scaleMax, "0.00", (float)Plugin.UiScale.DefaultValue);
                    if (!Mathf.Approximately(scaleDrag, shownScale))
                    {
                        _scaleTmp = scaleDrag;
                    }
                    // Once the left mouse button is up, the pending value is clamped, saved to
                    // UiScale and cleared. ScaleNow then eases the window towards it.
                    if (_scaleTmp > 0f && !Input.GetMouseButton(0))
                    {
                        Plugin.UiScale.Value = Mathf.Clamp(_scaleTmp, 0.75f, scaleMax);
                        _scaleTmp = -1f;
                    }

                    GUILayout.BeginHorizontal();
                    foreach (float s in new[] { 1f, 1.25f, 1.5f, 1.75f, 2f })
                    {
                        // Hidden presets are skipped before Button is called, so they are never
                        // drawn. With scaleMax at 1.8 only 1x to 1.75x appear. The 0.001 margin
                        // keeps 2x when scaleMax is 2 give or take a rounding error.
                        if (s <= scaleMax + 0.001f && Button(s + "x", Kind.Normal, GUILayout.Width(60f)))
                        {
                            Plugin.UiScale.Value = s;
                        }
                    }
                    GUILayout.EndHorizontal();
                    // The background opacity ranges from 0.2 to 1.
                    float o = Slide("Background", Plugin.UiOpacity.Value, 0.2f, 1f, "0.00", (float)Plugin.UiOpacity.DefaultValue);
                    if (!Mathf.Approximately(o, Plugin.UiOpacity.Value))
                    {
                        Plugin.UiOpacity.Value = o;
                        _win = null;
                    }

                    GUILayout.BeginHorizontal();
                    if (Button("Default window", Kind.Normal))
                    {
                        // Restores the fixed size, clears _fitW and _userSized, places the window
                        // at 24,24 and saves the rectangle through SaveRect.
                        _winW = FixedW;
                        _winH = FixedH;
                        _fitW = 0f;
                        _userSized = false;
                        _rect = new Rect(24f, 24f, FixedW, FixedH);
                        SaveRect();
                    }
                    if (Button("Maximise the window", Kind.Normal))
                    {
                        // Screen size is divided by the saved UiScale to get window units, with 10
                        // left free on each side: 1920 px at scale 1.5 gives 1280 - 20 = 1260.
                        _winW = Screen.width / Plugin.UiScale.Value - 20f;
                        _winH = Screen.height / Plugin.UiScale.Value - 20f;
                        _rect = new Rect(10f, 10f, _winW, _winH);
                        SaveRect();
                    }
                    if (Button("Reset slider settings", Kind.Warn))
                    {
                        // ResetSliders returns how many settings it reset, and that count goes
                        // into the status message. The pending size drag is dropped as well.
                        int n = ResetSliders();
                        _win = null;
                        _scaleTmp = -1f;
                        Say(n + " slider setting(s) back to default");
                    }
                    TipLast("Puts every slider of the mod back to its default value (not the window position or size).");
                    GUILayout.EndHorizontal();
                    Sw(Cfg.MenuLocked, "Lock window size", "On: fixed size. Off: a green corner lets you resize.");
                    Sw(Cfg.CardsLocked, "Lock card order", "On: the cards stay where they are. Off: hold a card's title and drag it up or down to put it where you want it (per tab).");
                    if (Button("Reset card order", Kind.Normal, GUILayout.Width(170f)))
                    {
                        ResetCardOrder();
                        Say("Cards are back in the standard order");
                    }
                });

            Card(
                "Hotkeys",
                delegate ()
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Lang.T("Open / close menu"), Fit(_lbl, Lang.T("Open / close menu"), 254f, 9), GUILayout.Width(260f));
                    // Each click toggles rebind mode; while it is on, the button reads "press a
                    // key..." and uses the RebindOn style.
                    if (Button(_rebindMenu ? "press a key..." : Plugin.MenuKey.Value.ToString(), _rebindMenu ? Kind.RebindOn : Kind.Active, GUILayout.Width(220f)))
                    {
                        _rebindMenu = !_rebindMenu;
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    KeyRow("Fly", Rules.FlyKey);
                    KeyRow("Player slot viewer", Cfg.SlotViewKey);
                    // The remaining hotkeys are listed only for the host.
                    if (Game.IsHost())
                    {
                        KeyRow("Delete what I'm looking at", Rules.DeleteKey);
                        KeyRow("God mode", Cfg.GodKey);
                        KeyRow("One-shot", Cfg.OneShotKey);
                        KeyRow("Every upgrade for me", Cfg.MaxUpgradesKey);
                        KeyRow("FPS + PING Performance Overlay", Cfg.PerfOverlayKey);
                        KeyRow("Players panel", Cfg.PlayersPanelKey);
                    }
                });

            GUILayout.Label("Lobby Warden 2.2.0", _hint);
        }

        /// <summary>Every mod that BepInEx has loaded, with the version.</summary>
        private void DrawModsPage()
        {
            // The title count and the list both come from Mods.Mine(false); the Refresh button is
            // the only place here that passes true.
            Card(
                "Mods on this PC (" + Mods.Mine(false).Count + ")",
                delegate ()
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Lang.T("Search"), _lbl, GUILayout.Width(70f));
                    _modSearch = GUILayout.TextField(_modSearch, _field, GUILayout.Width(300f));
                    if (Button("Refresh", Kind.Normal, GUILayout.Width(100f)))
                    {
                        Mods.Mine(true);
                    }
                    GUILayout.EndHorizontal();

                    // An empty search shows every mod. Otherwise a mod stays only if the
                    // lower-cased query is contained in its name or GUID, with null treated as
                    // empty.
                    string q = (_modSearch ?? "").Trim().ToLowerInvariant();
                    foreach (Mods.ModInfo m in Mods.Mine(false))
                    {
                        if (q.Length > 0
                            && (m.Name ?? "").ToLowerInvariant().Contains(q) == false
                            && (m.Guid ?? "").ToLowerInvariant().Contains(q) == false)
                        {
                            continue;
                        }
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(m.Name, _lbl, GUILayout.Width(320f));
                        GUILayout.Label(m.Version, _small, GUILayout.Width(100f));
                        GUILayout.Label(m.Guid, _small);
                        GUILayout.EndHorizontal();
                    }
                    Hint("Every Lobby Warden setting is also in the game's own Mods menu and in BepInEx/config/lobbywarden.cfg.");
                });
        }

        /// <summary>All Lobby Warden settings, every entry with its description.</summary>
        private void DrawAllSettings()
        {
            // Every entry of the plugin's ConfigFile is sorted by section and then by key, and the
            // list is built once and kept until Reload list clears it.
            ConfigFile cfg = Plugin.Instance.Config;
            if (_allEntries == null)
            {
                _allEntries = cfg.Keys.Select(k => cfg[k])
                    .OrderBy(e => e.Definition.Section).ThenBy(e => e.Definition.Key).ToList();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.T("Search"), _lbl, GUILayout.Width(70f));
            _allSearch = GUILayout.TextField(_allSearch, _field, GUILayout.Width(300f));
            if (Button("Reload list", Kind.Normal, GUILayout.Width(120f)))
            {
                _allEntries = null;
            }
            GUILayout.EndHorizontal();
            // Right after Reload list the list is null, so this pass draws only the search row;
            // the next pass rebuilds the list at the top.
            if (_allEntries == null)
            {
                return;
            }
            string q = (_allSearch ?? "").Trim().ToLowerInvariant();
            string shownSection = null;
            // With the search field empty every settings group is a closed list: click the heading to open it.
            // Typing in the field always finds in every group.
            bool groupOpen = true;
            // Thanks to the sort, each section's entries follow one another, so a heading is drawn
            // once each time the section changes.
            foreach (ConfigEntryBase entry in _allEntries)
            {
                string sec = entry.Definition.Section;
                if (sec != shownSection)
                {
                    shownSection = sec;
                    // A non-empty search opens every group; otherwise a group is open only if it
                    // is in _openSections. groupOpen is computed before the click is handled, so a
                    // toggled group changes on the next pass.
                    groupOpen = q.Length > 0 || _openSections.Contains(sec);
                    GUILayout.Space(4f);
                    if (Chip((groupOpen ? "v  " : ">  ") + sec, groupOpen, GUILayout.Width(260f)))
                    {
                        // A single click toggles: removing the section closes it, and if it was
                        // not there it is added.
                        if (!_openSections.Remove(sec))
                        {
                            _openSections.Add(sec);
                        }
                    }
                }
                if (!groupOpen)
                {
                    continue;
                }
                // The query is matched against key plus section, so typing a section name lists
                // all of its entries.
                if (q.Length > 0 && (entry.Definition.Key + " " + entry.Definition.Section).ToLowerInvariant().Contains(q) == false)
                {
                    continue;
                }
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical();
                DrawEntry(entry);
                GUILayout.EndVertical();
                if (Button("Go there", Kind.Info, GUILayout.Width(FlowLabelW)))
                {
                    // Find the box carrying this setting: by its config key first, else by the key split
                    // into words against the screen labels of the SearchIndex.
                    string key = entry.Definition.Key;
                    // A match on the config key in AllFound() wins. Otherwise the key is split at
                    // each lower-to-upper case change, so "AutoReviveDelay" becomes "Auto Revive
                    // Delay", and compared case-insensitively with the SearchIndex labels.
                    Found hit = AllFound().FirstOrDefault(x => x.Key == key);
                    string text = Regex.Replace(key, "(?<=[a-z])(?=[A-Z])", " ");
                    if (hit == null)
                    {
                        hit = SearchIndex.FirstOrDefault(x => string.Equals(x.Label, text, StringComparison.OrdinalIgnoreCase));
                    }
                    // A hit that points back to the Settings tab counts as no target, and the user
                    // gets the "only on this page" message instead.
                    if (hit != null && hit.Tab == "Settings")
                    {
                        hit = null; // already on this page
                    }
                    if (hit == null)
                    {
                        Say("This setting only lives on this page.");
                    }
                    else
                    {
                        // Only a hit found on another tab becomes the pending focus, and the
                        // request is logged with its key.
                        _pendingFocus = hit;
                        Plugin.Log.LogInfo("[SEARCH] 'Go there' for setting " + key);
                    }
                }
                TipLast("Bring me to the setting");
                GUILayout.EndHorizontal();
            }
        }

        // A config value range, so min/max show on the slider. null when the value is not numeric.
        private static float? Bound(AcceptableValueBase av, string prop)
        {
            // Reads the named property from the runtime type of the acceptable-value object, so
            // one call serves every generic range type. For an AcceptableValueRange<int>(1, 40),
            // "MinValue" gives 1f. A null range, a missing property or a value Convert.ToSingle
            // cannot handle all return null.
            if (av == null)
            {
                return null;
            }
            PropertyInfo p = av.GetType().GetProperty(prop);
            if (p == null)
            {
                return null;
            }
            try
            {
                return Convert.ToSingle(p.GetValue(av, null));
            }
            catch
            {
                return null;
            }
        }
    }
}
