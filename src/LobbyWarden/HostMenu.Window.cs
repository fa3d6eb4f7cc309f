using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LobbyWarden
{
    // The host menu: a phone-style glass panel. In the guest view the same window
    // shows the guest tabs instead.
    internal partial class HostMenu : MonoBehaviour
    {
        // ====================================================== THE WINDOW ======================================================

        private void DrawWindow(int id)
        {
            _compact = false;
            _tipKickBanOnly = false;
            // Tip text is cleared only on Repaint, so the tip gathered during this repaint is the
            // one drawn.
            if (Event.current.type == EventType.Repaint) _tipText = "";

            var host = Game.IsHost();
            var tabs = host ? HostTabs : GuestTabsNow();
            // A tab missing from the current set falls back to the first tab, for example after
            // switching between host and guest. The tab set must not be empty.
            if (Array.IndexOf(tabs, _tabName) < 0) _tabName = tabs[0];

            if (host) PrepareSpawnList();

            GUI.Label(new Rect(22, 6, 340, 36), "LOBBY WARDEN",
                new GUIStyle(_lbl) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = _th.Accent } });
            GUI.Label(new Rect(380, 16, _rect.width - 580, 32), Lang.T(host ? "HOST" : "GUEST") + "   " + Where(),
                new GUIStyle(_lbl) { fontSize = 19, fontStyle = FontStyle.Bold, normal = { textColor = _th.Alt } });
            GUI.Label(new Rect(_rect.width - 190, 20, 175, 24), Plugin.MenuKey.Value + " " + Lang.T("= close"), new GUIStyle(_h1) { alignment = TextAnchor.MiddleRight });
            Fill(new Rect(18, 56, _rect.width - 36, 1), _th.Line);

            GUILayout.BeginArea(new Rect(18, 66, _rect.width - 36, _rect.height - 78));
            GUILayout.BeginHorizontal();

            var navSmall = Cfg.NavCollapsed != null && Cfg.NavCollapsed.Value;
            GUILayout.BeginVertical(GUILayout.Width(navSmall ? 52 : 214));
            string goTab = null;
            // navSmall was read before the flip, so the rest of this event keeps the old rail
            // width and the new width shows from the next event on.
            if (NavFoldButton(navSmall) && Cfg.NavCollapsed != null) Cfg.NavCollapsed.Value = !navSmall;
            if (!navSmall) DrawSearchBox();
            foreach (var t in tabs)
            {
                TabIcons.TryGetValue(t, out var icon);
                // Collapsed: icon only, the name becomes a hover tip.
                var label = navSmall ? "" : Lang.T(t).ToUpperInvariant();
                if (NavItem(label, icon, t == _tabName, navSmall)) goTab = t;
                if (navSmall) TipLast(Lang.T(t));
            }
            GUILayout.FlexibleSpace();
            if (!navSmall) GUILayout.Label(host
                ? "Everything is off until you switch it on. Players without the mod are affected too. All settings are also in the game's Mods menu."
                : "You are a guest here. Lobby Warden only works fully in your own lobby.", _hint);
            GUILayout.EndVertical();

            GUILayout.Space(10);

            GUILayout.BeginVertical();

            // Shift plus a vertical wheel turns sideways along the page's own bar, once
            // it is wider than the window; a real horizontal wheel still scrolls sideways on its own.
            var we = Event.current;
            if (we.type == EventType.ScrollWheel && we.shift && _hbar && _pageView.width > 0 && _pageView.Contains(we.mousePosition))
            {
                // The vertical wheel delta is preferred and the sideways one is the fallback, at
                // 40 points per unit. A delta of 3 moves 120. Only the left end is clamped here;
                // the scroll view bounds the right end.
                _scroll.x = Mathf.Max(0, _scroll.x + (Mathf.Abs(we.delta.y) > 0.01f ? we.delta.y : we.delta.x) * 40f);
                // The event is used so the scroll view does not also scroll the page down.
                we.Use();
            }

            // This runs before BeginScrollView reads _scroll, using the view height from the last
            // repaint.
            DragAutoScroll(ref _scroll, _pageView.height);
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.BeginVertical();
            // Cards draw themselves into a list per page; the finally below flushes
            // it, so every page is wrapped once.
            _collect = new List<CardRec>();
            // Because of the finally, a page that throws still has its cards flushed, and _collect
            // is left null afterwards.
            try
            {
            if (_tabName == "Home") DrawHome();
            else if (_tabName == "Players") DrawPlayers();
            else if (_tabName == "Team upgrades") DrawUpgrades();
            else if (_tabName == "Late join") DrawLateJoin();
            else if (_tabName == "Shop options") DrawExtraShop();
            else if (_tabName == "Cart options") DrawCartOptions();
            else if (_tabName == "Spawn") DrawSpawn();
            else if (_tabName == "Valuables") DrawValuables();
            else if (_tabName == "Round") DrawRound();
            else if (_tabName == "Map") { if (_levels.Count == 0) _levels = Game.Levels(); DrawMapPage(); }
            else if (_tabName == "Rules") DrawRules();
            else if (_tabName == "Me") DrawMe();
            else if (_tabName == "Guest") DrawGuest();
            else if (_tabName == "My tools") GuestCardSelf();
            else if (_tabName == "Teleport") DrawGuestTeleportTab();
            else if (_tabName == "Cart") { if (_gCart) GuestCardCart(); }
            else if (_tabName == "Monsters") { if (_gFull) GuestCardMonsters(); }
            else if (_tabName == "Cosmetic tokens") Card("Cosmetic tokens (only for you)", GiveTokensRows);
            else if (_tabName == "Crush list") Card("Extraction crush list", DestroyListBody);
            else if (_tabName == "Mods") Card("Mods per player", ModsPerPlayerBody);
            else if (_tabName == "Looks") DrawGuestLooksTab();
            else if (_tabName == "Upgrades") DrawGuestUpgradesTab();
            else if (_tabName == "Every server") DrawGuestEveryServerTab();
            else if (_tabName == "Mod profiles") DrawProfiles();
            else DrawSettings();
            }
            finally
            {
                var done = _collect;
                _collect = null;
                FlushCards(done, _tabName);
            }
            GUILayout.EndVertical();
            // GetLastRect is only meaningful on Repaint. The shift-scroll test and MeasurePage
            // therefore work from the rects of the last repaint.
            if (Event.current.type == EventType.Repaint) _pageContent = GUILayoutUtility.GetLastRect();
            GUILayout.EndScrollView();
            if (Event.current.type == EventType.Repaint) { _pageView = GUILayoutUtility.GetLastRect(); MeasurePage(); }

            DrawStatusBar();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // The tab switch is applied only here, after the page is drawn. That keeps the layout
            // calls of one event matched between Layout and Repaint. A new tab starts at the top,
            // with no pending level.
            if (goTab != null && goTab != _tabName) { _tabName = goTab; _scroll = Vector2.zero; _pendingLevel = null; }

            // A pending focus is used once. It is dropped when its tab is not in the current set.
            if (_pendingFocus != null) { var f = _pendingFocus; _pendingFocus = null; if (Array.IndexOf(tabs, f.Tab) >= 0) StartFocus(f); }
            FocusAdvance();

            // Bottom right grip: drag it to size the menu.
            if (!Cfg.MenuLocked.Value)
            {
                var g = new Rect(_rect.width - 30, _rect.height - 30, 28, 28);
                var gc = Col(0.35f, 0.9f, 0.45f, 1f);
                // The grip is a staircase of 14 strips, each 2 tall. Strip k is 2(k+1) wide,
                // right-aligned, at y + 2k. The widths run from 2 to 28, filling the lower-right
                // triangle of the 28 by 28 box.
                for (int k = 0; k < 14; k++) Fill(new Rect(g.xMax - (k + 1) * 2, g.y + k * 2, (k + 1) * 2, 2), gc);
                var ge = Event.current;
                // _userSized ends automatic widening. _gripOff keeps the gap between the pointer
                // and the corner, so the window does not jump when the drag starts.
                if (ge.type == EventType.MouseDown && g.Contains(ge.mousePosition)) { _resizing = true; _userSized = true; _winW = _rect.width; _gripOff = new Vector2(_rect.width - ge.mousePosition.x, _rect.height - ge.mousePosition.y); ge.Use(); }
                if (_resizing && ge.type == EventType.Layout) ge.Use(); // keep the drag alive
            }

            // One hover line when the pointer is over the sideways scrollbar.
            if (_hbar && Event.current.type == EventType.Repaint)
            {
                var sb = Mathf.Max(14f, GUI.skin.horizontalScrollbar.fixedHeight);
                // The page view rect is offset by the area origin (18, 66) to turn it into window
                // coordinates.
                var barRect = new Rect(18f + _pageView.x, 66f + _pageView.yMax - sb, _pageView.width - 20f, sb + 2f);
                if (barRect.Contains(Event.current.mousePosition))
                { _tipText = Lang.T("Hold SHIFT, then use the scroll wheel to scroll sideways."); _tipForce = true; }
            }
            DrawTip();
            _tipForce = false;
            // Only the 54 point title strip above the divider drags the window. The 10000 width
            // covers any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 54));
        }

        // Measures the page that was just drawn. The content rect overshoots the page
        // area by the scrollbar widths, and a vertical bar costs its width out of the
        // sideways scroll space, so the target width is asked for from there.
        private void MeasurePage()
        {
            // The vertical bar's width counts only when the content is taller than the view by
            // more than half a point. Its width is at least 14.
            var vw = _pageContent.height > _pageView.height + 0.5f ? Mathf.Max(14f, GUI.skin.verticalScrollbar.fixedWidth) : 0f;
            // For example, content 900 wide, view 820 and a vertical bar of 14 leave 806 usable,
            // so the overshoot is 94.
            var over = _pageContent.width - (_pageView.width - vw);
            // Overshoots of 1.5 or less are taken as rounding and show no sideways bar.
            _hbar = over > 1.5f;
            if (!_hbar || _userSized) return;
            // The screen width is measured in window units after scaling, less an 8 point margin,
            // and never below 640.
            var screen = Mathf.Max(640f, Screen.width / ScaleNow() - 8f);
            // The window only grows, up to the screen width. With the 94 above and a width of 800,
            // _fitW becomes 900. A size set with the grip (_userSized) stops this.
            if (_rect.width < screen - 0.5f) _fitW = Mathf.Min(screen, _rect.width + over + 6f);
        }


        // ================================================================== the players panel ==================================================================

        // The separate window that shows the bans, the action history and the players,
        // and that can be switched on its own: the players panel. Same phone-style
        // look as the main menu.

        private void DrawModPanel(int id)
        {
            // Tips in this window are limited to kick and ban. The flag is cleared again before
            // returning.
            _tipKickBanOnly = true;
            if (Event.current.type == EventType.Repaint) _tipText = "";

            // Title and the hotkey note.
            GUI.Label(new Rect(22, 12, 300, 32), Lang.T("Players").ToUpperInvariant(), new GUIStyle(_lbl)
                { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = _th.Accent } });
            var keyNote = Cfg.PlayersPanelKey.Value == KeyCode.None ? Lang.T("no hotkey set") : Cfg.PlayersPanelKey.Value + " " + Lang.T("= close");
            GUI.Label(new Rect(_modPanelRect.width - 190, 18, 175, 24), keyNote,
                new GUIStyle(_h1) { alignment = TextAnchor.MiddleRight });

            // The X closes this panel.
            if (GUI.Button(new Rect(_modPanelRect.width - 34, 10, 24, 24), "X", _h2)) ToggleModPanel();

            Fill(new Rect(18, TileH, _modPanelRect.width - 36, 1), _th.Line);

            // _rowWidth holds only while this panel draws and is reset to 0 afterwards, so other
            // drawing does not inherit it.
            _rowWidth = _modPanelRect.width - 36f;

            GUILayout.BeginArea(new Rect(18, 58, _rowWidth, _modPanelRect.height - 70));
            GUILayout.BeginHorizontal();
            foreach (var t in ModPanelTabs)
                if (Chip(t, t == _modPanelTab, GUILayout.Width(110)))
                { _modPanelTab = t; _modPanelKey = null; }   // drops a half finished hotkey match
            GUILayout.FlexibleSpace();
            // Wide panels get the new-amount control next to the tabs; narrow ones get a
            // second row instead, where it always has the whole width to itself.
            var inlineAmount = _modPanelTab == "Players" && _rowWidth >= 800;
            if (inlineAmount) ModPanelAmountRow();
            GUILayout.EndHorizontal();
            if (_modPanelTab == "Players" && !inlineAmount)
            {
                GUILayout.BeginHorizontal();
                ModPanelAmountRow();
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6);

            _modScroll = GUILayout.BeginScrollView(_modScroll);
            switch (_modPanelTab)
            {
                case "Players":           DrawModPanelPlayers(); break;
                case "Banned players":    DrawModPanelBlockList(); break;
                case "Actions":           DrawModPanelHistory(); break;
                case "Settings":          DrawModPanelSettings(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            _rowWidth = 0f;

            if (!Cfg.MenuLocked.Value)
            {
                var g = new Rect(_modPanelRect.width - 30, _modPanelRect.height - 30, 28, 28);
                var gc = Col(0.35f, 0.9f, 0.45f, 1f);
                for (int k = 0; k < 14; k++) Fill(new Rect(g.xMax - (k + 1) * 2, g.y + k * 2, (k + 1) * 2, 2), gc);
                var ge = Event.current;
                if (ge.type == EventType.MouseDown && g.Contains(ge.mousePosition))
                { _modResizing = true; _panelGripOff = new Vector2(_modPanelRect.width - ge.mousePosition.x, _modPanelRect.height - ge.mousePosition.y); ge.Use(); }
                // As with the main menu grip, Layout events are eaten while resizing.
                if (_modResizing && ge.type == EventType.Layout) ge.Use();
            }
            DrawTipIn(_modPanelRect.width, _modPanelRect.height, true);
            _tipKickBanOnly = false;
            GUI.DragWindow(new Rect(0, 0, 10000, 46));
        }

        // ---------- Banned players ----------

        private void DrawModPanelBlockList()
        {
            GUILayout.BeginVertical(_cardSt);
            GUILayout.Label(Lang.T("Ban by Steam ID"), _h2);
            Hint("For someone who is not in the lobby: type his Steam ID (17 digits). He is kicked again every time he joins.");
            GUILayout.BeginHorizontal();
            _guardId = GUILayout.TextField(_guardId ?? "", _field, GUILayout.Width(280));
            if (Button("Ban this Steam ID", Kind.Bad, GUILayout.Width(170)))
            {
                // Anything of ten or more characters after trimming is accepted. It is used both
                // as the ID and as the name shown in the list.
                var typed = (_guardId ?? "").Trim();
                if (typed.Length < 10) Say("Type a Steam ID (17 digits)");
                else { Moderation.BanId(typed, typed, 0); _guardId = ""; Say("Banned " + typed); }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            if (Moderation.Bans.Count == 0) { Hint("Nobody is banned right now."); return; }

            // This loops over a copy because Unban changes Bans while the loop runs.
            foreach (var ban in Moderation.Bans.ToList())
            {
                GUILayout.BeginVertical(_cardSt);
                GUILayout.BeginHorizontal();
                GUILayout.Label(ban.Name, _h2, GUILayout.Width(200));
                // ExpiresUtcTicks is read as UTC and shown in local time.
                var until = ban.Forever
                    ? Lang.T("forever")
                    : Lang.T("ends") + " " + new DateTime(ban.ExpiresUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("d MMM, HH:mm");
                GUILayout.Label(until, _small, GUILayout.Width(170));
                GUILayout.FlexibleSpace();
                if (Button("Unban", Kind.Good, GUILayout.Width(90)))
                { Moderation.Unban(ban.Id); Say(ban.Name + " is unbanned"); }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            GUILayout.Space(6);
            if (Button("Unban everyone", Kind.Warn, GUILayout.Width(180)))
            { Moderation.UnbanAll(); Say("The ban list is empty"); }
        }

        // ---------- Actions ----------

        // Newest first.
        private void DrawModPanelHistory()
        {
            if (Moderation.History.Count == 0) { Hint("Nothing has happened yet."); return; }
            for (int i = Moderation.History.Count - 1; i >= 0; i--)
            {
                var h = Moderation.History[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(h.WhenUtc.ToLocalTime().ToString("d MMM, HH:mm"), _small, GUILayout.Width(120));
                GUILayout.Label(h.Action, _lbl, GUILayout.Width(70));
                GUILayout.Label(h.Name + (string.IsNullOrEmpty(h.Note) ? "" : " - " + h.Note), _lbl);
                GUILayout.EndHorizontal();
            }
        }

        // ---------- Settings ----------

        private void DrawModPanelSettings()
        {
            Card("Hotkey", () => KeyRow("Open/close this panel", Cfg.PlayersPanelKey, null, null));
            Card("Window", () => Sw(Cfg.MenuLocked, "Lock window size", "On: fixed size. Off: a green corner at the bottom right lets you resize this panel (same switch as the main menu)."));
            Card("Danger zone", () =>
            {
                if (Button("Unban everyone", Kind.Warn, GUILayout.Width(180)))
                { Moderation.UnbanAll(); Say("The ban list is empty"); }
            });
        }

        // ================================================================ the layout pieces ================================================================

        private bool NavFoldButton(bool small)
        {
            var r = GUILayoutUtility.GetRect(10, 30, GUILayout.ExpandWidth(true), GUILayout.Height(30));
            bool hov = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                var cr = small
                    ? new Rect(r.x + (r.width - 34) * 0.5f, r.y + 2, 34, 26)   // centred on the icon rail
                    : new Rect(r.xMax - 36, r.y + 2, 34, 26);                   // right edge when expanded
                RFill(cr, hov ? Color.Lerp(_th.Bg, _th.Accent, 0.30f) : Col(1f, 1f, 1f, 0.05f), 10);
                var st = new GUIStyle(_lbl) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                st.normal.textColor = hov ? _th.Accent : _th.Text;
                GUI.Label(cr, small ? "»" : "«", st);
            }
            TipLast(small ? "Show the menu names" : "Fold the menu to icons");
            // The button is invisible and covers the whole rect. It is called on every event so
            // clicks register, while the drawing above happens only on Repaint.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private bool NavItem(string label, string icon, bool on, bool small = false)
        {
            var r = GUILayoutUtility.GetRect(10, 40, GUILayout.ExpandWidth(true));
            bool hov = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                var cr = new Rect(r.x, r.y + 2, r.width, r.height - 4);
                if (on) RFill(cr, Color.Lerp(_th.Bg, _th.Accent, 0.28f), 14);
                else if (hov) RFill(cr, Col(1f, 1f, 1f, 0.07f), 14);

                var col = !GUI.enabled ? _th.Dim : on ? _th.Accent : _th.Text;
                if (!string.IsNullOrEmpty(icon))
                {
                    // Only a two-character icon made of one repeated character gets the shadow
                    // treatment. Anything else is drawn as a single label.
                    if (icon.Length == 2 && icon[0] == icon[1])
                    {
                        // A doubled character: the first copy is a darker shadow, the
                        // second is drawn over it in full colour.
                        var shadow = new GUIStyle(_lbl) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        shadow.normal.textColor = Color.Lerp(col, _th.Bg, 0.40f);
                        var bx = small ? r.x + (r.width - 34f) * 0.5f : r.x;
                        GUI.Label(new Rect(bx + 2, r.y - 3, 24, r.height), icon[0].ToString(), shadow);
                        var top = new GUIStyle(_lbl) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        top.normal.textColor = col;
                        GUI.Label(new Rect(bx + 10, r.y + 2, 24, r.height), icon[1].ToString(), top);
                    }
                    else
                    {
                        // One icon, drawn in the tab colour.
                        var ico = new GUIStyle(_lbl) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        ico.normal.textColor = col;
                        GUI.Label(new Rect(small ? r.x + (r.width - 24f) * 0.5f : r.x + 10, r.y, 24, r.height), icon, ico);
                    }
                }
                // Without a label only the icon is drawn. Both return paths end in the same
                // invisible button.
                if (small || string.IsNullOrEmpty(label))
                    return GUI.Button(r, GUIContent.none, GUIStyle.none);
                var st = Fit(new GUIStyle(_lbl) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft }, label, r.width - 46, 9);
                st.normal.textColor = col;
                GUI.Label(new Rect(r.x + 40, r.y, r.width - 40, r.height), label, st);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }


        private void DrawStatusBar()
        {
            GUILayout.Space(4);
            if (_tp.Busy)
            {
                // Teleport, revive or kill of a whole group: the bar says what is happening right now.
                var frac = _tp.Total > 0 ? (float)_tp.Done / _tp.Total : 0f;
                GUILayout.BeginHorizontal();
                GUILayout.Label(_tp.Label + "...  " + _tp.Done + "/" + _tp.Total, _h2);
                GUILayout.FlexibleSpace();
                if (Button("Cancel (Esc)", Kind.Bad, GUILayout.Width(130))) _tp.Cancel();
                GUILayout.EndHorizontal();
                var bar = GUILayoutUtility.GetRect(10, 8, GUILayout.ExpandWidth(true));
                RFill(bar, _th.Row, 4);
                // The fill shows only above 1%. It is at least 8 points wide, twice the corner
                // radius of 4.
                if (frac > 0.01f) RFill(new Rect(bar.x, bar.y, Mathf.Max(8f, bar.width * Mathf.Clamp01(frac)), bar.height), _th.Accent, 4);
            }
            else
            {
                // An error message stays up for 7 seconds.
                if (Time.unscaledTime - _needAt < 7f && !string.IsNullOrEmpty(_needMsg))
                {
                    // The style is built once, and the colour is set again on every call.
                    if (_needSt == null) _needSt = new GUIStyle(_h2) { fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(_h2.fontSize * 1.35f), alignment = TextAnchor.MiddleLeft, wordWrap = false };
                    _needSt.normal.textColor = new Color(1f, 0.22f, 0.22f, 1f);
                    var nr = GUILayoutUtility.GetRect(10, _needSt.fontSize + 14, GUILayout.ExpandWidth(true));
                    var age = Time.unscaledTime - _needAt;
                    // The amplitude falls from 5 to 0 over 1.2 seconds, so at 0.6 seconds it is
                    // 2.5. After that the line stays still.
                    var shake = age < 1.2f ? Mathf.Sin(age * 60f) * 5f * (1f - age / 1.2f) : 0f;   // damped offset in window points
                    nr.x += shake;
                    GUI.Label(nr, Lang.T(_needMsg), _needSt);
                }
                else
                {
                    var s = !string.IsNullOrEmpty(_tp.Status) ? _tp.Status : _status;
                    // A recent permit or a recent security flag is what the host needs to see
                    // right away, so it wins over the routine status line for a few seconds.
                    if (Time.unscaledTime - Perms.LastAt < 8f && !string.IsNullOrEmpty(Perms.LastLine)) s = "ALLOWED  " + Perms.LastLine;
                    // The flag check comes last, so a recent flag wins over a recent permit.
                    if (Time.unscaledTime - Guard.LatestAt < 10f && !string.IsNullOrEmpty(Guard.Latest)) s = "FLAG  " + Guard.Latest;
                    // A single space keeps the line's height when there is no status.
                    GUILayout.Label(string.IsNullOrEmpty(s) ? " " : Lang.T(s), _hint);
                }
            }
        }


        // ====================================================== EXTRACTION POINTS ======================================================

        // The extraction point list, read at most this often.
        private List<Round.Ex> Exs()
        {
            // The list is read again only after 0.4 seconds, so all rows of one draw share the
            // same list.
            if (Time.unscaledTime - _exAt > 0.4f) { _exAt = Time.unscaledTime; _exCache = Round.Extractions(); }
            return _exCache;
        }

        // The extraction point picked in the list, while it exists. Null once it was destroyed.
        private ExtractionPoint SelectedEx()
        {
            // For a destroyed Unity object this comparison is true, so the point comes back as a
            // real null. Callers can then test it with a plain null check.
            return _selEx != null ? _selEx : null;
        }

        // The name of a specific point for the confirmation, because 'the first extraction point' reads as 'the one the round started on'.
        private string ExName(ExtractionPoint ep)
        {
            if (ep == null) return Lang.T("the active one");
            // This looks up the cached list. A point missing from it reads as "that point".
            var e = Exs().FirstOrDefault(x => x.Point == ep);
            return e != null ? Lang.T("point") + " " + e.Number : Lang.T("that point");
        }

        private void DrawExtractionList()
        {
            var list = Exs();
            if (list.Count == 0) { Hint("No extraction points here (only inside a level)."); return; }

            // A null selection means the active point.
            if (Chip("The active one", _selEx == null, GUILayout.Width(150))) _selEx = null;
            foreach (var row in list)
            {
                GUILayout.BeginHorizontal();
                if (Chip("Point " + row.Number, _selEx == row.Point, GUILayout.Width(110))) _selEx = row.Point;
                GUILayout.Label(Round.StateText(row) + (row.Goal > 0 ? "   goal $" + row.Goal.ToString("N0") : ""), row.Current ? _h2 : _lbl, GUILayout.Width(220));
                if (Button("Open", Kind.Info, GUILayout.Width(80)))
                { Say(Round.Open(row.Point, out var why) ? "Opened extraction point " + row.Number : "Could not open it: " + why); }
                if (Button("Finish", Kind.Warn, GUILayout.Width(110)))
                {
                    // Finish also selects the row it was pressed on. The outcome is reported
                    // through Say when the coroutine produces it.
                    _selEx = row.Point;
                    StartCoroutine(Round.Complete(row.Point, m => Say(m)));
                }
                TipLast("Finishes this extraction point: it is filled up to its goal with money (what lies on it counts too) and the button on the point (the box with the hand) is pressed for you, so the full goal is paid at once.");
                if (Button("Me there", Kind.Normal, GUILayout.Width(90)))
                {
                    var me = Game.Me(); Say(me != null && Actions.ToExtraction(me, row.Point, 0) ? "Teleported to point " + row.Number : "Failed: " + Game.LastError);
                }
                if (Button(_scopeSel ? "Ticked there" : "All there", Kind.Normal, GUILayout.Width(110))) _tp.MovePlayers(2, row.Point, OnlyTicked());
                GUILayout.EndHorizontal();
            }
        }
    }
}
