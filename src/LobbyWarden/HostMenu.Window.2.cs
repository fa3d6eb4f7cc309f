/*
 * Draws the mod's immediate-mode GUI on every OnGUI pass. It first handles the open/close function
 * key and draws the HUD pieces that stay visible while the menu is closed. It then draws, under
 * the UI-size scale, the main window and the players panel, which is the moderation panel for a
 * host and a different panel for a guest. The main window has a tab sidebar with search, a
 * scrolled page chosen by tab name, a measuring step that widens the window to fit wide pages, a
 * resize grip and a tooltip. State carries over between passes in fields: rects measured during
 * Repaint are used by the Layout and mouse passes that follow.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        private void DrawGui()
        {
            // Styles are built lazily on the first pass; a null _win means nothing has been built
            // yet.
            if (_win == null) BuildStyles();
            // The key check is wrapped so that a failure reading the config or the event can never
            // stop the HUD below from drawing; such errors are dropped silently.
            try
            {
                var ev = Event.current;
                var key = Plugin.MenuKey.Value;
                // Only F1 to F15 are honoured as the menu key here, and not while a rebind is in
                // progress, so pressing a key to rebind it does not also toggle the menu. ev.Use()
                // consumes the key so no other GUI code reacts to it.
                if (ev != null && ev.type == EventType.KeyDown && ev.keyCode == key
                    && key >= KeyCode.F1 && key <= KeyCode.F15 && !_rebindMenu && _rebind == null)
                {
                    ToggleKey(true); ev.Use();
                }
            }
            catch { }
            // These HUD pieces draw before the early return, so they show even while the menu is
            // closed, and they use unscaled screen pixels because the matrix is changed only
            // below.
            if (Rules.PerfOverlay != null && Rules.PerfOverlay.Value) DrawOverlay();
            LobbyStatus.Draw(_lbl, RFill);
            DestroyList.Draw(_lbl, RFill, _open);
            Autopilot.DrawHud(RFill);
            DrawConflictHud();
            if (!_open && !_modPanelOpen) return;
            // The previous matrix is restored at the end so the scale applies only to the two
            // windows. With s = 1.5, a 640-unit-wide window covers 960 screen pixels.
            var prev = GUI.matrix;
            float s = Plugin.UiScale.Value;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            // Width is the larger of the user's width and, unless the user resized the window, the
            // fitted width, clamped between 640 and the screen width in scaled units. For example,
            // a 1920-pixel screen at s = 1.5 gives 1920 / 1.5 - 8 = 1272 as the upper bound.
            if (_open)
            {
                // The real width is set when the window starts drawing: it depends on how
                // wide the page was measured to be.
                _rect.width = Mathf.Clamp(Mathf.Max(_winW, _userSized ? 0f : _fitW), 640f, Mathf.Max(640f, Screen.width / s - 8f));
                // Wrapping the upper bound in Max(420, ...) keeps it at or above the lower bound,
                // so Clamp stays valid on very small screens.
                _rect.height = Mathf.Clamp(_winH, 420f, Mathf.Max(420f, Screen.height / s - 8f));
                // GUI.Window returns the rect as moved by DragWindow. Each window has its own id
                // so Unity keeps their state apart.
                _rect = GUI.Window(4738900, _rect, DrawWindow, "", _win);
                // At least 120 units of width and 60 of height stay on screen, so the drag strip
                // can always be grabbed; the left and top edges never go negative.
                _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width / s - 120f));
                _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height / s - 60f));
                // Off-screen on the right is useless: the window no longer fits and its own
                // tabs cannot be reached. Pull it back in.
                if (!_userSized && _rect.xMax > Screen.width / s) _rect.x = Mathf.Max(0f, Screen.width / s - _rect.width - 4f);
            }
            if (_modPanelOpen)
            {
                // The host and guest panels share _modPanelRect but use different draw functions
                // and window ids.
                if (Game.IsHost()) _modPanelRect = GUI.Window(4738901, _modPanelRect, DrawModPanel, "", _win);
                else _modPanelRect = GUI.Window(4738902, _modPanelRect, DrawGuestPanel, "", _win);
                // The panel is only shrunk here to fit the screen; its minimum size comes from the
                // resize code in DrawModPanel.
                _modPanelRect.width = Mathf.Min(_modPanelRect.width, Screen.width / s - 8f);
                _modPanelRect.height = Mathf.Min(_modPanelRect.height, Screen.height / s - 8f);
                _modPanelRect.x = Mathf.Clamp(_modPanelRect.x, 0f, Mathf.Max(0f, Screen.width / s - 120f));
                _modPanelRect.y = Mathf.Clamp(_modPanelRect.y, 0f, Mathf.Max(0f, Screen.height / s - 60f));
            }
            GUI.matrix = prev;
        }

        // True while the point is over the open main window (mouse coordinates are in real
        // pixels, the window is drawn with the UI-size scale).
        private bool MenuHas(Vector2 p)
        {
            float s = Plugin.UiScale.Value;
            // Example: at s = 2, a rect at (100, 50) sized 640 x 420 covers real pixels (200, 100)
            // to (1480, 940). The method always returns false while the main window is closed.
            if (_open && new Rect(_rect.x * s, _rect.y * s, _rect.width * s, _rect.height * s).Contains(p)) return true;
            return false;
        }

        /// <summary>
        /// Repaint events draw the overlay. Mouse events, handled only while the menu is open, let
        /// it be dragged. A negative configured coordinate means the default position of 10.
        /// </summary>
        private void DrawOverlay()
        {
            var ev = Event.current;
            if (ev == null) return;
            bool repaint = ev.type == EventType.Repaint;
            bool mouse = _open && (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag || ev.type == EventType.MouseUp);
            // Layout, key and other events leave here without touching anything.
            if (!repaint && !mouse) return;
            // Mouse handling needs a width measured by an earlier Repaint; until one has run, _ovW
            // is zero and there is no hit box.
            if (!repaint && (_ovA == null || _ovW <= 0f)) return;
            if (mouse)
            {
                float mx = Cfg.PerfOverlayX.Value >= 0f ? Cfg.PerfOverlayX.Value : 10f;
                float my = Cfg.PerfOverlayY.Value >= 0f ? Cfg.PerfOverlayY.Value : 10f;
                var hit = new Rect(mx, my, _ovW, _ovH);
                // A drag starts only on a left click inside the overlay that is not over the main
                // window, so clicks on a menu lying over the overlay still reach the menu. The
                // offset keeps the grabbed point under the cursor.
                if (ev.type == EventType.MouseDown && ev.button == 0 && hit.Contains(ev.mousePosition) && !MenuHas(ev.mousePosition))
                {
                    _ovDrag = true;
                    _ovDragOff = ev.mousePosition - new Vector2(hit.x, hit.y);
                    ev.Use();
                    return;
                }
                if (_ovDrag && ev.type == EventType.MouseDrag)
                {
                    // The new position is clamped so the whole overlay stays on screen, and it is
                    // written straight into the config. Coordinates are raw screen pixels because
                    // the UI scale matrix is not yet applied.
                    Cfg.PerfOverlayX.Value = Mathf.Clamp(ev.mousePosition.x - _ovDragOff.x, 0f, Mathf.Max(0f, Screen.width - _ovW));
                    Cfg.PerfOverlayY.Value = Mathf.Clamp(ev.mousePosition.y - _ovDragOff.y, 0f, Mathf.Max(0f, Screen.height - _ovH));
                    ev.Use();
                    return;
                }
                if (_ovDrag && ev.type == EventType.MouseUp)
                {
                    _ovDrag = false;
                    ev.Use();
                }
                // Any other mouse event passes through unconsumed.
                return;
            }
            // Font sizes follow the configured size clamped to 0.7 to 3; for example, size 2 gives
            // 40 and 30.
            float size = Mathf.Clamp(Cfg.PerfOverlaySize.Value, 0.7f, 3f);
            int big = Mathf.RoundToInt(20f * size);
            int small = Mathf.RoundToInt(15f * size);
            // Styles are rebuilt whenever the font sizes change. Setting _ovAt to -9 forces the
            // text and width to be refreshed in this same pass, so the width is measured with the
            // new fonts.
            if (_ovA == null || _ovB == null || big != _ovBig || small != _ovSmall)
            {
                _ovBig = big;
                _ovSmall = small;
                _ovAt = -9f;
                _ovA = new GUIStyle(_lbl) { fontSize = big, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleLeft };
                _ovB = new GUIStyle(_lbl) { fontSize = small, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            }
            // Text and width are refreshed at most every 0.25 s of unscaled time, so the readout
            // keeps updating when the game's time scale is zero and stays readable. The width is
            // the widest of the three lines plus 24 units of padding, 12 on each side.
            if (Time.unscaledTime - _ovAt > 0.25f)
            {
                _ovAt = Time.unscaledTime;
                _ovL1 = Perf.Fps.ToString("0") + " fps   " + Perf.AvgMs.ToString("0.0") + " ms";
                string ping = "-";
                try
                {
                    // Ping shows "-" outside a room or when the call throws.
                    if (PhotonNetwork.InRoom) ping = PhotonNetwork.GetPing() + " ms";
                }
                catch { }
                _ovL2 = "ping " + ping + "   worst frame " + Perf.WorstMs.ToString("0") + " ms";
                _ovL3 = "Lobby Warden " + Perf.LwMs.ToString("0.00") + " ms per frame (worst " + Perf.LwWorstMs.ToString("0.0") + " ms)";
                _ovW = Mathf.Max(_ovA.CalcSize(new GUIContent(_ovL1)).x,
                    Mathf.Max(_ovB.CalcSize(new GUIContent(_ovL2)).x, _ovB.CalcSize(new GUIContent(_ovL3)).x)) + 24f;
            }
            // At 50 fps or more the first line is green, from 30 up to 50 it is yellow, and below
            // 30 it is red; for example, 42 fps shows yellow.
            _ovA.normal.textColor = Perf.Fps >= 50f ? Col(0.55f, 0.95f, 0.55f, 1f)
                : Perf.Fps >= 30f ? Col(1f, 0.85f, 0.35f, 1f) : Col(1f, 0.45f, 0.4f, 1f);
            _ovB.normal.textColor = Color.white;
            float h1 = big + 8f;
            float h2 = small + 6f;
            // Example: fonts 20 and 15 give h1 = 28 and h2 = 21, so the height is 28 + 42 + 12 =
            // 82.
            _ovH = h1 + h2 * 2f + 12f;
            float x = Cfg.PerfOverlayX.Value >= 0f ? Cfg.PerfOverlayX.Value : 10f;
            float y = Cfg.PerfOverlayY.Value >= 0f ? Cfg.PerfOverlayY.Value : 10f;
            var box = new Rect(x, y, _ovW, _ovH);
            _ovBottom = box.yMax;
            RFill(box, Col(0f, 0f, 0f, 0.65f), 12);
            GUI.Label(new Rect(box.x + 12f, box.y + 6f, _ovW, h1), _ovL1, _ovA);
            GUI.Label(new Rect(box.x + 12f, box.y + 6f + h1, _ovW, h2), _ovL2, _ovB);
            _ovB.normal.textColor = Col(0.8f, 0.78f, 1f, 1f);
            GUI.Label(new Rect(box.x + 12f, box.y + 6f + h1 + h2, _ovW, h2), _ovL3, _ovB);
        }

        private string Where()
        {
            try
            {
                // Outside a room this gives "Solo"; inside one it gives the current and maximum
                // player counts.
                string who = !PhotonNetwork.InRoom
                    ? "Solo"
                    : "Players " + PhotonNetwork.CurrentRoom.PlayerCount + "/" + PhotonNetwork.CurrentRoom.MaxPlayers;
                // The level name loses a leading "Level - " prefix and is empty when there is no
                // run manager or current level.
                string level = RunManager.instance != null && RunManager.instance.levelCurrent != null
                    ? Regex.Replace(RunManager.instance.levelCurrent.name, "^Level - ", "")
                    : "";
                return who + "   " + level;
            }
            catch
            {
                // On any failure the header just shows the role with nothing after it.
                return "";
            }
        }

        private void DrawWindow(int id)
        {
            // These per-window flags are reset on every pass. The tooltip text is cleared only on
            // Repaint, so the controls drawn below rebuild it within that pass, and DrawTip shows
            // it at the end.
            _compact = false;
            _tipKickBanOnly = false;
            if (Event.current.type == EventType.Repaint) _tipText = "";
            bool host = Game.IsHost();
            string[] tabs = host ? HostTabs : GuestTabs;
            // When the remembered tab does not exist for the current role, for example after
            // switching from host to guest, the first tab of that role is used.
            if (Array.IndexOf(tabs, _tabName) < 0) _tabName = tabs[0];

            GUI.Label(new Rect(22f, 6f, 340f, 36f), "LOBBY WARDEN",
                new GUIStyle(_lbl) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = _th.Accent } });
            if (!string.IsNullOrEmpty(Plugin.Author))
                GUI.Label(new Rect(24f, 35f, 200f, 20f), "by " + Plugin.Author,
                    new GUIStyle(_lbl) { fontSize = 13, fontStyle = FontStyle.Italic, normal = { textColor = _th.Dim } });
            // The width _rect.width - 580 fills the gap between the title and the key hint on the
            // right.
            GUI.Label(new Rect(380f, 16f, _rect.width - 580f, 32f), (host ? "HOST   " : "GUEST   ") + Where(),
                new GUIStyle(_lbl) { fontSize = 19, fontStyle = FontStyle.Bold, normal = { textColor = _th.Alt } });
            GUI.Label(new Rect(_rect.width - 190f, 20f, 175f, 24f), Plugin.MenuKey.Value + " = close",
                new GUIStyle(_h1) { alignment = TextAnchor.MiddleRight });
            Fill(new Rect(18f, 56f, _rect.width - 36f, 1f), _th.Line);

            GUILayout.BeginArea(new Rect(18f, 66f, _rect.width - 36f, _rect.height - 78f));
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(214f));
            string picked = null;
            string found = DrawSearchBox();
            // A search result is accepted only if it names a tab of the current role. A nav item
            // clicked in the loop below overwrites it.
            if (found != null && Array.IndexOf(tabs, found) >= 0) picked = found;
            foreach (var tab in tabs)
            {
                TabIcons.TryGetValue(tab, out var icon);
                if (NavItem(Lang.T(tab).ToUpperInvariant(), icon, tab == _tabName)) picked = tab;
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(host
                ? "Everything is off until you switch it on. Players without the mod are affected too. All settings are also in the game's Mods menu."
                : "You are a guest here. Lobby Warden only works fully in your own lobby.", _hint);
            GUILayout.EndVertical();
            GUILayout.Space(10f);

            GUILayout.BeginVertical();
            var ev = Event.current;
            // Shift + wheel scrolls sideways only when a horizontal bar exists and the mouse is
            // over the page view measured on the last Repaint. It uses the vertical delta when
            // present and the horizontal one otherwise, times 40; for example, a delta of 3 moves
            // 120 units.
            if (ev.type == EventType.ScrollWheel && ev.shift && _hbar && _pageView.width > 0f && _pageView.Contains(ev.mousePosition))
            {
                _scroll.x = Mathf.Max(0f, _scroll.x + (Mathf.Abs(ev.delta.y) > 0.01f ? ev.delta.y : ev.delta.x) * 40f);
                ev.Use();
            }
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.BeginVertical();
            // Any tab name not listed here falls through to the settings page.
            switch (_tabName)
            {
                case "Home": DrawHome(); break;
                case "Players": DrawPlayers(); break;
                case "Team upgrades": DrawUpgrades(); break;
                case "Late join": DrawLateJoin(); break;
                case "Cart options": DrawCartOptions(); break;
                case "Spawn": DrawSpawn(); break;
                case "Valuables": DrawValuables(); break;
                case "Round": DrawRound(); break;
                case "Rules": DrawRules(); break;
                case "Me": DrawMe(); break;
                case "Guest": DrawGuest(); break;
                case "Looks": DrawGuestLooksTab(); break;
                case "Upgrades": DrawGuestUpgradesTab(); break;
                case "Every server": DrawGuestEveryServerTab(); break;
                case "Mod profiles": DrawProfiles(); break;
                default: DrawSettings(); break;
            }
            GUILayout.EndVertical();
            // Layout rects are valid only during Repaint, so the content and view rects are
            // captured then and reused by MeasurePage and by the following passes.
            if (Event.current.type == EventType.Repaint) _pageContent = GUILayoutUtility.GetLastRect();
            GUILayout.EndScrollView();
            if (Event.current.type == EventType.Repaint)
            {
                _pageView = GUILayoutUtility.GetLastRect();
                MeasurePage();
            }
            DrawStatusBar();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // The tab switch is applied after all layout groups close, so every GUILayout call in
            // this pass matches the one in the Layout pass. The new tab starts scrolled to the top
            // and with _pendingLevel cleared.
            if (picked != null && picked != _tabName)
            {
                _tabName = picked;
                _scroll = Vector2.zero;
                _pendingLevel = null;
            }

            // The resize grip exists only while the menu is unlocked. It is drawn as 14 strips, 2
            // units high and 2 to 28 wide, stacked into a triangle in the bottom-right 28-unit
            // square.
            if (!Cfg.MenuLocked.Value)
            {
                var corner = new Rect(_rect.width - 30f, _rect.height - 30f, 28f, 28f);
                var green = Col(0.35f, 0.9f, 0.45f, 1f);
                for (int i = 0; i < 14; i++)
                    Fill(new Rect(corner.xMax - (i + 1) * 2, corner.y + i * 2, (i + 1) * 2, 2f), green);
                var e = Event.current;
                // Grabbing the grip marks the window as user-sized, so it stops auto-fitting. It
                // also seeds _winW from the current width, which may exceed _winW because of
                // fitting.
                if (e.type == EventType.MouseDown && corner.Contains(e.mousePosition))
                {
                    _resizing = true;
                    _userSized = true;
                    _winW = _rect.width;
                    e.Use();
                }
                if (_resizing)
                {
                    if (e.type == EventType.MouseDrag)
                    {
                        // The size grows by the mouse deltas with minimums of 760 x 460, higher
                        // than the 640 x 420 floor in DrawGui. DrawGui applies the new size on the
                        // next pass.
                        _winW = Mathf.Max(760f, _winW + e.delta.x);
                        _winH = Mathf.Max(460f, _winH + e.delta.y);
                        e.Use();
                    }
                    // Releasing the mouse ends the resize and saves the rect; this MouseUp is not
                    // consumed.
                    if (e.type == EventType.MouseUp)
                    {
                        _resizing = false;
                        SaveRect();
                    }
                }
            }

            // Hovering over the horizontal scrollbar, a strip at the bottom of the page view in
            // window coordinates, forces a tooltip about Shift + wheel.
            if (_hbar && Event.current.type == EventType.Repaint)
            {
                float barH = Mathf.Max(14f, GUI.skin.horizontalScrollbar.fixedHeight);
                var bar = new Rect(18f + _pageView.x, 66f + _pageView.yMax - barH, _pageView.width - 20f, barH + 2f);
                if (bar.Contains(Event.current.mousePosition))
                {
                    _tipText = Lang.T("Hold SHIFT, then use the scroll wheel to scroll sideways.");
                    _tipForce = true;
                }
            }
            DrawTip();
            _tipForce = false;
            // DragWindow comes last, so the controls above get events first. Only the top 54
            // units, the header above the divider, move the window.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 54f));
        }

        private void MeasurePage()
        {
            // A vertical bar's width is subtracted when content is taller than the view, and the
            // small tolerances stop the bars from flickering on fractional sizes. Example: content
            // 900 wide, view 820 and a 14-unit vbar give over = 94, so a bar shows. A 1000-wide
            // window that is not user-sized then gets _fitW = min(max, 1000 + 94 + 6) = 1100, and
            // DrawGui widens it on the next pass.
            float vbar = _pageContent.height > _pageView.height + 0.5f ? Mathf.Max(14f, GUI.skin.verticalScrollbar.fixedWidth) : 0f;
            float over = _pageContent.width - (_pageView.width - vbar);
            _hbar = over > 1.5f;
            if (!_hbar || _userSized) return;
            float max = Mathf.Max(640f, Screen.width / Plugin.UiScale.Value - 8f);
            if (_rect.width < max - 0.5f) _fitW = Mathf.Min(max, _rect.width + over + 6f);
        }

        private void DrawModPanel(int id)
        {
            // The flag is true only while this panel draws, and it is cleared at the end.
            _tipKickBanOnly = true;
            if (Event.current.type == EventType.Repaint) _tipText = "";
            GUI.Label(new Rect(22f, 12f, 300f, 32f), "PLAYERS",
                new GUIStyle(_lbl) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = _th.Accent } });
            // The hint reads "no hotkey set" when the key is None; otherwise it names the key.
            string keyText = Cfg.PlayersPanelKey.Value == KeyCode.None ? "no hotkey set" : Cfg.PlayersPanelKey.Value + " = close";
            GUI.Label(new Rect(_modPanelRect.width - 190f, 18f, 175f, 24f), keyText, new GUIStyle(_h1) { alignment = TextAnchor.MiddleRight });
            if (GUI.Button(new Rect(_modPanelRect.width - 34f, 10f, 24f, 24f), "X", _h2)) ToggleModPanel();
            // A 1-unit divider line is drawn under the header.
            Fill(new Rect(18f, TileH, _modPanelRect.width - 36f, 1f), _th.Line);

            // _rowWidth holds the usable row width only while the panel's pages draw; it is 0 at
            // all other times.
            _rowWidth = _modPanelRect.width - 36f;
            GUILayout.BeginArea(new Rect(18f, 58f, _rowWidth, _modPanelRect.height - 70f));
            GUILayout.BeginHorizontal();
            foreach (var tab in ModPanelTabs)
            {
                if (Chip(tab, tab == _modPanelTab, GUILayout.Width(110f)))
                {
                    // Changing the tab clears _modPanelKey.
                    _modPanelTab = tab;
                    _modPanelKey = null;
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            _modScroll = GUILayout.BeginScrollView(_modScroll);
            switch (_modPanelTab)
            {
                case "Players": DrawModPanelPlayers(); break;
                case "Banned players": DrawModPanelBlockList(); break;
                case "Actions": DrawModPanelHistory(); break;
                case "Settings": DrawModPanelSettings(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            _rowWidth = 0f;

            // This grip works like the main window's but has minimums of 640 x 420, and the new
            // size is not saved.
            if (!Cfg.MenuLocked.Value)
            {
                var corner = new Rect(_modPanelRect.width - 30f, _modPanelRect.height - 30f, 28f, 28f);
                var green = Col(0.35f, 0.9f, 0.45f, 1f);
                for (int i = 0; i < 14; i++)
                    Fill(new Rect(corner.xMax - (i + 1) * 2, corner.y + i * 2, (i + 1) * 2, 2f), green);
                var e = Event.current;
                if (e.type == EventType.MouseDown && corner.Contains(e.mousePosition))
                {
                    _modResizing = true;
                    e.Use();
                }
                if (_modResizing)
                {
                    if (e.type == EventType.MouseDrag)
                    {
                        _modPanelRect.width = Mathf.Max(640f, _modPanelRect.width + e.delta.x);
                        _modPanelRect.height = Mathf.Max(420f, _modPanelRect.height + e.delta.y);
                        e.Use();
                    }
                    if (e.type == EventType.MouseUp) _modResizing = false;
                }
            }
            // The tooltip is drawn within the panel's own size.
            DrawTipIn(_modPanelRect.width, _modPanelRect.height, true);
            _tipKickBanOnly = false;
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 46f));
        }

        private void DrawModPanelPlayers()
        {
            Hint("Everyone in the lobby. Kick lets them come back later; Ban keeps removing them for as long as you pick.");
            GUILayout.BeginVertical(_cardSt);
            GUILayout.Label("Everyone", _h2);
            GUILayout.BeginHorizontal();
            // Each bulk button skips null entries and counts only the players for which the action
            // reported success; the count is shown in the message.
            if (Button("Heal", Kind.Good, GUILayout.Width(74f)))
            {
                int n = 0;
                foreach (var p in _players)
                    if (p != null && Actions.Heal(p)) n++;
                Say("Healed " + n + " player(s)");
            }
            TipLast("Fills everyone's health back up.");
            if (Button("Revive", Kind.Good, GUILayout.Width(80f)))
            {
                int n = 0;
                foreach (var p in _players)
                    if (p != null && Actions.Revive(p)) n++;
                Say("Revived " + n + " player(s)");
            }
            TipLast("Brings every dead player back.");
            if (Button("→ Truck", Kind.Info, GUILayout.Width(88f)))
            {
                int n = 0;
                foreach (var p in _players)
                    if (p != null && Actions.ToTruck(p, 0)) n++;
                Say("Sent " + n + " to the truck");
            }
            TipLast("Sends every player back to the truck.");
            if (Button("→ Me", Kind.Info, GUILayout.Width(74f)))
            {
                var me = Game.Me();
                int n = 0;
                // Others are placed 1.5 units in front of the host, facing the same way, and the
                // host is skipped. Without a local player, nobody moves and the message reports 0.
                if (me != null)
                {
                    foreach (var p in _players)
                    {
                        if (p == null || p == me) continue;
                        if (Game.TeleportPlayer(p, me.transform.position + me.transform.forward * 1.5f, me.transform.rotation, "bring", true)) n++;
                    }
                }
                Say("Brought " + n + " player(s) to you");
            }
            TipLast("Brings everyone else to where you stand.");
            if (Button("→ Extraction", Kind.Info, GUILayout.Width(118f)))
            {
                int n = 0;
                // Every player goes to the extraction returned by SelectedEx.
                foreach (var p in _players)
                    if (p != null && Actions.ToExtraction(p, SelectedEx(), 0f)) n++;
                Say("Sent " + n + " to the extraction");
            }
            TipLast("Teleports everyone to the extraction point.");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(4f);
            var self = Game.Me();
            // Each row is given the local player so it can compare against it.
            foreach (var p in _players)
                if (p != null) PlayerRow(p, self);
        }

        private void DrawModPanelBlockList()
        {
            GUILayout.BeginVertical(_cardSt);
            GUILayout.Label("Ban by Steam ID", _h2);
            Hint("For someone who is not in the lobby: type his Steam ID (17 digits). He is kicked again every time he joins.");
            GUILayout.BeginHorizontal();
            // A null field value is shown as empty text.
            _guardId = GUILayout.TextField(_guardId ?? "", _field, GUILayout.Width(280f));
            if (Button("Ban this Steam ID", Kind.Bad, GUILayout.Width(170f)))
            {
                string id = (_guardId ?? "").Trim();
                // Trimmed input shorter than 10 characters is refused. The field is cleared only
                // after a ban, so refused text stays there to be edited.
                if (id.Length < 10)
                {
                    Say("Type a Steam ID (17 digits)");
                }
                else
                {
                    Moderation.BanId(id, id, 0);
                    _guardId = "";
                    Say("Banned " + id);
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            if (Moderation.Bans.Count == 0)
            {
                Hint("Nobody is banned right now.");
                return;
            }
            // The loop runs over a copy, so an Unban inside it cannot change the list being
            // iterated.
            foreach (var ban in Moderation.Bans.ToList())
            {
                GUILayout.BeginVertical(_cardSt);
                GUILayout.BeginHorizontal();
                GUILayout.Label(ban.Name, _h2, GUILayout.Width(200f));
                // The expiry is stored as UTC ticks and shown in local time.
                string until = ban.Forever
                    ? "forever"
                    : "ends " + new DateTime(ban.ExpiresUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("d MMM, HH:mm");
                GUILayout.Label(until, _small, GUILayout.Width(170f));
                GUILayout.FlexibleSpace();
                if (Button("Unban", Kind.Good, GUILayout.Width(90f)))
                {
                    Moderation.Unban(ban.Id);
                    Say(ban.Name + " is unbanned");
                }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            GUILayout.Space(6f);
            // This clears every entry at once; the same action also appears in the Settings tab.
            if (Button("Unban everyone", Kind.Warn, GUILayout.Width(180f)))
            {
                Moderation.UnbanAll();
                Say("The ban list is empty");
            }
        }

        private void DrawModPanelHistory()
        {
            if (Moderation.History.Count == 0)
            {
                Hint("Nothing has happened yet.");
                return;
            }
            // The history is walked from the end, so the last entry is shown first.
            for (int i = Moderation.History.Count - 1; i >= 0; i--)
            {
                var entry = Moderation.History[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(entry.WhenUtc.ToLocalTime().ToString("d MMM, HH:mm"), _small, GUILayout.Width(120f));
                GUILayout.Label(entry.Action, _lbl, GUILayout.Width(70f));
                // A note is added after a dash only when it is not empty.
                GUILayout.Label(entry.Name + (string.IsNullOrEmpty(entry.Note) ? "" : " - " + entry.Note), _lbl);
                GUILayout.EndHorizontal();
            }
        }

        private void DrawModPanelSettings()
        {
            Card("Hotkey", () =>
            {
                KeyRow("Open/close this panel", Cfg.PlayersPanelKey, null, null);
            });
            Card("Window", () =>
            {
                // Both windows read this one switch, so turning it on hides both resize grips.
                Sw(Cfg.MenuLocked, "Lock window size", "On: fixed size. Off: a green corner at the bottom right lets you resize this panel (same switch as the main menu).");
            });
            Card("Danger zone", () =>
            {
                // This does exactly what the button at the bottom of the ban list does.
                if (Button("Unban everyone", Kind.Warn, GUILayout.Width(180f)))
                {
                    Moderation.UnbanAll();
                    Say("The ban list is empty");
                }
            });
        }
    }
}
