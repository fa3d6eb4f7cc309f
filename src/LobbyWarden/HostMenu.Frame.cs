/*
 * Runs the host menu each frame and draws its windows. Update handles hotkeys and key rebinding,
 * refreshes the player list on a half-second timer and holds game input and the cursor while a
 * window is up; OnGUI then draws the HUDs and the scaled windows. Toggle and ToggleModPanel share
 * _prevLock and _prevVisible, so the cursor state taken when the first of the two windows opens
 * comes back only when both are closed. The slot viewer keeps its own saved cursor state and gives
 * it back when it closes, when another window opens or on a click outside it. Window places and
 * sizes live in config entries, saved on close, at the end of a resize and on quit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        // A click outside the slot viewer gave the cursor back: the viewer leaves it to the game
        // until it closes or another window opens.
        private bool _slotReturned;

        private void Update()
        {
            long perfT0 = Perf.Begin();
            try
            {
                if (_rebindMenu || _rebind != null)
                {
                    // While a rebind is pending, every KeyCode is polled and the first one pressed
                    // this frame is taken; the break stops a second key from overwriting it. The
                    // menu key cannot toggle during this, because the other branches are skipped.
                    foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                    {
                        // Left and right mouse buttons are skipped so a click in the menu cannot
                        // become a binding.
                        if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;
                        if (!InputCompat.GetKeyDown(k)) continue;
                        // Escape cancels a menu-key rebind and keeps the old key, but clears any
                        // other binding to None. A new menu key counts as just toggled, so OnGUI's
                        // KeyDown of the same press does not toggle the menu.
                        if (_rebindMenu) { if (k != KeyCode.Escape) Plugin.MenuKey.Value = k; _rebindMenu = false; _toggleAt = Time.unscaledTime; }
                        else { _rebind.Value = k == KeyCode.Escape ? KeyCode.None : k; _rebind = null; }
                        break;
                    }
                }
                else if (InputCompat.GetKeyDown(Plugin.MenuKey.Value)) ToggleKey(false);
                else if (Cfg.PlayersPanelKey.Value != KeyCode.None &&
                         InputCompat.GetKeyDown(Cfg.PlayersPanelKey.Value)) ToggleModPanel();
                DestroyList.Tick();
                // The open panel refreshes the player list at most once every half second; the
                // main menu block below uses the same _playersAt, so both never refresh in the
                // same frame.
                if (_modPanelOpen && Time.unscaledTime - _playersAt > 0.5f)
                { _playersAt = Time.unscaledTime; _players = Game.Players(); }
                Actions.ApplyGod();
                if (_open || _modPanelOpen || _slotFree)
                {
                    // The game can lock the cursor again a frame later, so re-check
                    // each frame while an overlay is up.
                    if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                    if (!Cursor.visible) Cursor.visible = true;
                }
                if (_open || _modPanelOpen)
                {
                    // Input is not held while the game is in its Load state.
                    if (!(GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Load))
                    {
                        // Setting InputDisableTimer to 0.1 each frame keeps player input off only
                        // as long as a window stays open; it lapses about 0.1 s after the last
                        // window closes. Aiming is disabled only for the main menu, not the panel
                        // alone.
                        FieldInfo dis = AccessTools.Field(typeof(PlayerController), "InputDisableTimer");
                        if (dis != null && PlayerController.instance != null)
                            dis.SetValue(PlayerController.instance, 0.1f);
                        if (_open && InputManager.instance != null)
                            InputManager.instance.DisableAiming(0.2f);
                        Cursor.lockState = CursorLockMode.None;
                        Cursor.visible = true;
                    }
                    if (Time.unscaledTime - _playersAt > 0.5f)
                    { _playersAt = Time.unscaledTime; _players = Game.Players(); }
                    RefreshMods(false);
                    RefreshGuestState();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Update: " + e.Message); }
            finally { Perf.Sec(Perf.SMenuUpdate, perfT0); Perf.End(perfT0); }
        }

        private void ScopeBar()
        {
            GUILayout.BeginHorizontal();
            // Scope chips choose between acting on every player and only on the ticked ones kept
            // in _sel.
            if (Chip("Everyone", !_scopeSel, GUILayout.Width(130))) _scopeSel = false;
            if (Chip("Only ticked", _scopeSel, GUILayout.Width(180))) _scopeSel = true;
            GUILayout.Space(12);
            if (Button("Tick all", Kind.Normal, GUILayout.Width(100)))
            {
                // Tick all skips null entries and the local player, then switches the scope to
                // ticked players. Untick all clears the set but leaves the scope as it was.
                foreach (PlayerAvatar p in _players) if (p != null && !Game.IsLocal(p)) Tick(p, true);
                _scopeSel = true;
            }
            if (Button("Untick all", Kind.Normal, GUILayout.Width(110))) _sel.Clear();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Debounces toggling across both input paths through the shared _toggleAt. Example: Update
        /// toggles at t=10.00; OnGUI sees the same press at 10.01, which is within its 0.7 s
        /// window, so it does nothing. Update presses need only 0.15 s between them.
        /// </summary>
        private void ToggleKey(bool fromGui)
        {
            float t = Time.unscaledTime;
            if (t - _toggleAt < (fromGui ? 0.7f : 0.15f)) return;
            _toggleAt = t;
            Toggle();
        }

        private void Toggle()
        {
            // wasOpen counts the player panel too, so opening the menu while the panel is up keeps
            // the cursor state the panel saved.
            bool wasOpen = _open || _modPanelOpen;
            _open = !_open;
            IsOpen = _open;
            if (_open)
            {
                // Capture the values the host was actually playing with, so switching
                // the mod off puts those back instead of the game's own settings.
                if (!wasOpen) { _prevLock = Cursor.lockState; _prevVisible = Cursor.visible; }
                _players = Game.Players();
                _playersAt = Time.unscaledTime;
                RefreshMods(true);
                if (!_rectLoaded) { LoadRect(); _rectLoaded = true; }
                // The cash and level text boxes are filled from config only while empty, so text
                // typed earlier survives a close and reopen.
                if (_cashText == "") _cashText = Cfg.CashAmount.Value.ToString();
                if (_levelText == "") _levelText = Cfg.TargetLevel.Value.ToString();
                // The upgrade amount is kept at 1 or more each time the menu opens.
                _upgAmount = Mathf.Max(1, _upgAmount);
            }
            else
            {
                SaveRect();
                // Searches are cleared on close, so every reopen starts with unfiltered lists.
                _search = ""; _modSearch = ""; _allSearch = ""; _optSearch = "";
                // Drop any text box's keyboard focus.
                try { GUI.FocusControl(""); GUIUtility.keyboardControl = 0; } catch { }
                // If the player panel is still open, the cursor stays free and the saved state
                // waits for that panel to close.
                if (!_modPanelOpen)
                {
                    // A saved None lock is turned into Locked, so closing never leaves the cursor
                    // unlocked. It comes back visible only when the saved state was both visible
                    // and unlocked.
                    Cursor.lockState = _prevLock == CursorLockMode.None ? CursorLockMode.Locked : _prevLock;
                    Cursor.visible = _prevVisible && _prevLock == CursorLockMode.None;
                }
                // A pending level choice is dropped when the menu closes.
                _pendingLevel = null;
            }
        }

        private void ToggleModPanel()
        {
            bool wasOpen = _open || _modPanelOpen;
            _modPanelOpen = !_modPanelOpen;
            bool isOpen = _open || _modPanelOpen;
            // The cursor state is saved only when the first window opens and restored only when
            // the last one closes. Toggle uses the same rule for the main menu.
            if (!wasOpen && isOpen) { _prevLock = Cursor.lockState; _prevVisible = Cursor.visible; }
            if (_modPanelOpen)
            {
                // The panel's saved rect is read once per session, on the first open.
                if (!_panelLoaded) LoadPanelRect();
                _players = Game.Players();
                _playersAt = Time.unscaledTime;
            }
            else SavePanelRect();
            if (wasOpen && !isOpen)
            {
                Cursor.lockState = _prevLock == CursorLockMode.None ? CursorLockMode.Locked : _prevLock;
                Cursor.visible = _prevVisible && _prevLock == CursorLockMode.None;
            }
        }

        private void LoadRect()
        {
            _winW = Cfg.MenuWidth.Value;
            _winH = Cfg.MenuHeight.Value;
            _rect = new Rect(Cfg.MenuX.Value, Cfg.MenuY.Value, _winW, _winH);
            // _userSized is only ever set to true here, never cleared, and a config read error is
            // ignored.
            try { if (Cfg.MenuUserSized != null && Cfg.MenuUserSized.Value) _userSized = true; } catch { }
        }

        private void SaveRect()
        {
            try
            {
                Cfg.MenuX.Value = _rect.x; Cfg.MenuY.Value = _rect.y;
                Cfg.MenuWidth.Value = _winW; Cfg.MenuHeight.Value = _winH;
                // All config writes are wrapped, so a failed write never interrupts closing or
                // quitting.
                if (Cfg.MenuUserSized != null) Cfg.MenuUserSized.Value = _userSized;
            }
            catch { }
        }

        // The player panel is its own window with its own saved place and size.
        private void LoadPanelRect()
        {
            try
            {
                // A stored size below 640 by 420 is raised to that minimum. If reading fails, the
                // old rect is kept, but the panel still counts as loaded, so later saves write
                // that rect.
                _modPanelRect = new Rect(Cfg.PanelX.Value, Cfg.PanelY.Value,
                                         Mathf.Max(640, Cfg.PanelWidth.Value), Mathf.Max(420, Cfg.PanelHeight.Value));
            }
            catch { }
            _panelLoaded = true;
        }

        private void SavePanelRect()
        {
            // Without a load, the rect has never held the stored values, and saving it would
            // overwrite them.
            if (!_panelLoaded) return;
            try
            {
                Cfg.PanelX.Value = _modPanelRect.x; Cfg.PanelY.Value = _modPanelRect.y;
                Cfg.PanelWidth.Value = _modPanelRect.width; Cfg.PanelHeight.Value = _modPanelRect.height;
            }
            catch { }
        }

        // Both resize grips track the cursor while the button is held. A separate
        // pass so it works whichever window is being resized.
        private void ResizeFollow(float s)
        {
            // Runs only on Layout events, once per GUI pass, and only while a grip is being
            // dragged.
            if (!_resizing && !_modResizing) return;
            if (Event.current == null || Event.current.type != EventType.Layout) return;
            // Turns Unity's bottom-left mouse position into top-left GUI space, then divides by
            // the window scale. Example: scale 1.5, screen height 1080, mouse at (900, 300) gives
            // (600, 520).
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / Mathf.Max(0.01f, s);
            bool held = Input.GetMouseButton(0);
            if (_resizing)
            {
                // The new size is the cursor's distance from the window corner plus the offset
                // taken when the grip was grabbed. It is clamped to at least 760 by 460 and to no
                // more than 4 units short of the screen edge. The Max keeps the range valid when
                // the window sits near that edge.
                _winW = Mathf.Clamp(m.x - _rect.x + _gripOff.x, 760, Mathf.Max(760, Screen.width / s - _rect.x - 4f));
                _winH = Mathf.Clamp(m.y - _rect.y + _gripOff.y, 460, Mathf.Max(460, Screen.height / s - _rect.y - 4f));
                // Releasing the button ends the resize and saves the new size right away.
                if (!held) { _resizing = false; SaveRect(); }
            }
            if (_modResizing)
            {
                _modPanelRect.width = Mathf.Clamp(m.x - _modPanelRect.x + _panelGripOff.x, 640, Mathf.Max(640, Screen.width / s - _modPanelRect.x - 4f));
                _modPanelRect.height = Mathf.Clamp(m.y - _modPanelRect.y + _panelGripOff.y, 420, Mathf.Max(420, Screen.height / s - _modPanelRect.y - 4f));
                if (!held) { _modResizing = false; SavePanelRect(); }
            }
        }

        private void OnApplicationQuit()
        {
            // Quitting with a window open would otherwise lose the position since Toggle never runs.
            try { if (_rectLoaded) SaveRect(); } catch { }
            // SavePanelRect checks for itself whether the panel was ever loaded.
            try { SavePanelRect(); } catch { }
        }

        // Keeps the cursor free while any overlay is up. Run from LateUpdate and
        // again before each repaint.
        private void KeepCursor()
        {
            try
            {
                // Does nothing unless the menu, the player panel or the freed slot viewer is up,
                // so the game's cursor is left alone otherwise.
                if (!_open && !_modPanelOpen && !_slotFree) return;
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
            catch { }
        }

        private void LateUpdate() { KeepCursor(); }

        private void OnGUI()
        {
            long perfT0 = Perf.Begin();
            // Once more right before the frame is drawn.
            if (Event.current != null && Event.current.type == EventType.Repaint) KeepCursor();
            try { DrawGui(); }
            finally { Perf.End(perfT0); }
        }

        private void DrawGui()
        {
            // _win doubles as the sign that BuildStyles has run; styles are built on the first GUI
            // pass.
            if (_win == null) BuildStyles();

            try
            {
                Event e = Event.current;
                KeyCode k = Plugin.MenuKey.Value;
                // Only function-key menu keys are caught from GUI key events. The event is used up
                // so no text box or window reacts to it, and nothing is caught while a rebind is
                // waiting.
                if (e != null && e.type == EventType.KeyDown && e.keyCode == k &&
                    (k >= KeyCode.F1 && k <= KeyCode.F15) && !_rebindMenu && _rebind == null)
                { ToggleKey(true); e.Use(); }
            }
            catch { }

            // Outside the early return so the counter appears even while the menu is closed.
            if (Rules.PerfOverlay != null && Rules.PerfOverlay.Value) DrawOverlay();
            // These HUDs are drawn every pass, whether or not any window is open.
            LobbyStatus.Draw(_lbl, RFill);
            DestroyList.Draw(_lbl, RFill, _open);
            Autopilot.DrawHud(RFill);
            DrawConflictHud();

            // The slot viewer has closed, so the cursor goes back.
            if (_slotFree && !MoreTools.SlotWindowOpen) SlotCursorBack();
            // Resetting _slotReturned lets the next time the viewer shows on its own free the
            // cursor again.
            if (!MoreTools.SlotWindowOpen || _open || _modPanelOpen) _slotReturned = false;
            if (!_open && !_modPanelOpen && !MoreTools.SlotWindowOpen)
            {
                // With no window up, any leftover text focus is dropped and Typing is cleared
                // before returning.
                if (Typing && GUIUtility.keyboardControl != 0) GUIUtility.keyboardControl = 0;
                Typing = false; return;
            }
            // Checked once per repaint.
            if (Event.current != null && Event.current.type == EventType.Repaint)
                Typing = GUIUtility.keyboardControl != 0;

            // The windows are drawn scaled; the matrix is put back at the end.
            Matrix4x4 savedMatrix = GUI.matrix;
            // Everything from here is drawn in scaled units, so Screen size divided by s is the
            // usable area in window coordinates.
            float s = ScaleNow();
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            // The resize runs before the windows are drawn, so they use this pass's new size.
            ResizeFollow(s);

            if (_open)
            {
                // Unless the user sized it, the window grows to at least _fitW. Example: _winW
                // 700, _fitW 900 gives 900; at scale 1.5 on a 1920-wide screen the cap is 1272, so
                // 900 stands.
                _rect.width = Mathf.Clamp(Mathf.Max(_winW, _userSized ? 0 : _fitW), 640, Mathf.Max(640, Screen.width / s - 8));
                _rect.height = Mathf.Clamp(_winH, 420, Mathf.Max(420, Screen.height / s - 8));
                // Each window has its own fixed id; a shared id would make Unity treat two windows
                // as one.
                _rect = GUI.Window(4738900, _rect, DrawWindow, "", _win);
                // At least 120 by 60 of the window stays on screen, so it can always be dragged
                // back.
                _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0, Screen.width / s - 120));
                _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0, Screen.height / s - 60));
                // When auto-fit widens the window past the right edge, it moves left rather than
                // being cut off.
                if (!_userSized && _rect.xMax > Screen.width / s) _rect.x = Mathf.Max(0, Screen.width / s - _rect.width - 4f);
            }

            if (_modPanelOpen)
            {
                // Host and guest share one rect and place, but draw different content under
                // different window ids.
                if (Game.IsHost())
                {
                    _modPanelRect = GUI.Window(4738901, _modPanelRect, DrawModPanel, "", _win);
                    _modPanelRect.width = Mathf.Min(_modPanelRect.width, Screen.width / s - 8);
                    _modPanelRect.height = Mathf.Min(_modPanelRect.height, Screen.height / s - 8);
                    _modPanelRect.x = Mathf.Clamp(_modPanelRect.x, 0, Mathf.Max(0, Screen.width / s - 120));
                    _modPanelRect.y = Mathf.Clamp(_modPanelRect.y, 0, Mathf.Max(0, Screen.height / s - 60));
                }
                else
                {
                    _modPanelRect = GUI.Window(4738902, _modPanelRect, DrawGuestPanel, "", _win);
                    _modPanelRect.width = Mathf.Min(_modPanelRect.width, Screen.width / s - 8);
                    _modPanelRect.height = Mathf.Min(_modPanelRect.height, Screen.height / s - 8);
                    _modPanelRect.x = Mathf.Clamp(_modPanelRect.x, 0, Mathf.Max(0, Screen.width / s - 120));
                    _modPanelRect.y = Mathf.Clamp(_modPanelRect.y, 0, Mathf.Max(0, Screen.height / s - 60));
                }
            }

            // While only the slot viewer is up the cursor is freed; a click
            // outside the viewer gives it back.
            if (MoreTools.SlotWindowOpen && !_open && !_modPanelOpen)
            {
                // The cursor state is saved once per free period and not taken again after a click
                // outside has given it back.
                if (!_slotFree && !_slotReturned)
                {
                    _slotPrevLock = Cursor.lockState; _slotPrevVisible = Cursor.visible;
                    Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                    _slotFree = true;
                }
                Event re = Event.current;
                // A mouse press anywhere outside the viewer gives the cursor back to the game
                // while the viewer stays shown.
                if (re != null && re.type == EventType.MouseDown && !_slotWinRect.Contains(re.mousePosition))
                { SlotCursorBack(); _slotReturned = true; }
            }
            else if (_slotFree && (!MoreTools.SlotWindowOpen || _open || _modPanelOpen)) SlotCursorBack();

            if (MoreTools.SlotWindowOpen)
            {
                // Drawn with no style because DrawSlotWindow paints its own rounded background.
                _slotWinRect = GUI.Window(5461580, _slotWinRect, DrawSlotWindow, "", GUIStyle.none);
                _slotWinRect.x = Mathf.Clamp(_slotWinRect.x, 0, Mathf.Max(0, Screen.width / s - 120));
                _slotWinRect.y = Mathf.Clamp(_slotWinRect.y, 0, Mathf.Max(0, Screen.height / s - 60));
            }
            GUI.matrix = savedMatrix;
        }

        private void SlotCursorBack()
        {
            if (!_slotFree) return;
            _slotFree = false;
            // Another open window still wants the cursor free.
            if (_open || _modPanelOpen) return;
            // Restores with the same rule as Toggle, but from the viewer's own saved state.
            Cursor.lockState = _slotPrevLock == CursorLockMode.None ? CursorLockMode.Locked : _slotPrevLock;
            Cursor.visible = _slotPrevVisible && _slotPrevLock == CursorLockMode.None;
        }

        // View styles for the slot window. Made again whenever the base style changes.
        private void SlotViewStyles()
        {
            // The cache check compares the style reference, so it is rebuilt when _h2 is replaced,
            // not when it is changed in place.
            if (_svHead != null && _svBase == _h2) return;
            _svBase = _h2;
            _svHead = new GUIStyle(_h2) { alignment = TextAnchor.MiddleCenter, fontSize = 15,
                fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, wordWrap = false };
            _svHead.normal.textColor = Color.white;
            _svName = new GUIStyle(_h2) { fontSize = 16, fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip, wordWrap = false,
                padding = new RectOffset(2, 0, 4, 2) };
            _svItem = new GUIStyle(_small) { fontSize = 12, fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip, wordWrap = false,
                padding = new RectOffset(16, 0, 2, 2) };
            _svNone = new GUIStyle(_small) { fontSize = 12, fontStyle = FontStyle.Bold,
                clipping = TextClipping.Clip, wordWrap = true,
                padding = new RectOffset(4, 0, 2, 2) };
            _svNone.normal.textColor = new Color(0.85f, 0.86f, 0.9f, 1f);
            _svFoot = new GUIStyle(_small) { fontSize = 10, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.LowerCenter, clipping = TextClipping.Clip, wordWrap = false };
            _svFoot.normal.textColor = new Color(0.8f, 0.8f, 0.85f, 0.9f);
        }

        private void DrawSlotWindow(int id)
        {
            SlotViewStyles();
            // The width is fixed at 250; the height is set from the content at the end of each
            // repaint.
            _slotWinRect.width = 250f;
            if (Event.current.type == EventType.Repaint)
            {
                RFill(new Rect(0, 0, 250f, _slotWinRect.height), new Color(0.10f, 0.10f, 0.15f, 0.95f), 8);
                RFill(new Rect(1, 1, 248f, 1), new Color(1, 1, 1, 0.06f), 0);
            }
            // A 12-unit inset on all sides. The height floor of 40 keeps the area valid while the
            // window is still short.
            GUILayout.BeginArea(new Rect(12, 12, 226f, Mathf.Max(40, _slotWinRect.height - 24)));
            Rect head = GUILayoutUtility.GetRect(226f, 34f, GUILayout.Height(34f));
            if (Event.current.type == EventType.Repaint)
            {
                Color c = Color.Lerp(_th.Accent, Color.black, 0.25f); c.a = 0.95f;
                RFill(head, c, 6);
            }
            GUI.Label(head, Lang.T("Player slot viewer").ToUpperInvariant(), _svHead);
            GUILayout.Space(8f);

            // One block per player with something carried, name then its items.
            List<PlayerAvatar> players = Game.Players();
            int shown = 0;
            foreach (PlayerAvatar pl in players)
            {
                if (pl == null) continue;
                // Players carrying nothing get no block at all.
                List<MoreTools.Carried> items = MoreTools.CarriedOf(pl);
                if (items.Count == 0) continue;
                // A thin divider goes before every block except the first.
                if (shown > 0)
                {
                    GUILayout.Space(2f);
                    Rect divider = GUILayoutUtility.GetRect(10f, 1f, GUILayout.ExpandWidth(true), GUILayout.Height(1f));
                    if (Event.current.type == EventType.Repaint) RFill(divider, new Color(1, 1, 1, 0.12f), 0);
                    GUILayout.Space(4f);
                }
                // One shared style is recoloured before each label, so each player name takes that
                // player's colour and each item its own.
                _svName.normal.textColor = MoreTools.ColourOf(pl);
                GUILayout.Label("▸ " + Game.NameOf(pl), _svName, GUILayout.Height(26f));
                foreach (MoreTools.Carried it in items)
                {
                    _svItem.normal.textColor = SlotItemColour(it.Kind, it.Name);
                    GUILayout.Label(it.Name + " (" + it.Count + ")", _svItem, GUILayout.Height(19f));
                }
                GUILayout.Space(6f);
                shown++;
            }
            if (shown == 0)
                GUILayout.Label(Lang.T("Nobody is carrying anything right now."), _svNone);

            GUILayout.Space(4f);
            string slotHint = (Cfg.SlotViewKey != null && Cfg.SlotViewKey.Value != KeyCode.None
                ? Cfg.SlotViewKey.Value + ": " + Lang.T("Show / hide") + "  |  "
                : "") + Lang.T("Drag to move");
            GUILayout.Label(slotHint, _svFoot, GUILayout.Height(14f));
            // The window ends where its last line does.
            if (Event.current.type == EventType.Repaint)
            {
                float bottom = GUILayoutUtility.GetLastRect().yMax;
                // The height is the footer's bottom plus 24 for the top and bottom insets, clamped
                // between 110 and 90% of the screen height. Example: bottom 200 gives 224. The new
                // height applies on the next pass.
                _slotWinRect.height = Mathf.Clamp(bottom + 24f, 110f, Screen.height * 0.9f);
            }
            GUILayout.EndArea();
            // A drag rect larger than the window lets any point in the viewer move it.
            GUI.DragWindow(new Rect(0, 0, 10000, 10000));
        }

        // Whether a screen point falls on the main window, in unscaled pixels.
        private bool MenuHas(Vector2 p)
        {
            float s = ScaleNow();
            // The overlay draws before the scale matrix is set, so the menu rect is scaled up into
            // the overlay's unscaled pixels. A closed menu never counts as a hit.
            return _open && new Rect(_rect.x * s, _rect.y * s, _rect.width * s, _rect.height * s).Contains(p);
        }

        private void DrawOverlay()
        {
            Event e = Event.current;
            if (e == null) return;
            // Repaint draws it; with the menu open, mouse down, drag and up move it.
            bool drawing = e.type == EventType.Repaint;
            bool handling = _open && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag || e.type == EventType.MouseUp);
            if (!drawing && !handling) return;
            // Mouse handling waits until the overlay has been painted once and its width is known.
            if (!drawing && (_ovA == null || _ovW <= 0)) return;

            if (handling)
            {
                // A negative stored position means the default spot, 10 from the top left.
                float x1 = Cfg.PerfOverlayX.Value >= 0 ? Cfg.PerfOverlayX.Value : 10f;
                float y = Cfg.PerfOverlayY.Value >= 0 ? Cfg.PerfOverlayY.Value : 10f;
                var r = new Rect(x1, y, _ovW, _ovH);
                // A press on the overlay starts a drag only when the menu is not over that point.
                // The grab offset is kept so the overlay does not jump to the cursor.
                if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition) && !MenuHas(e.mousePosition))
                { _ovDrag = true; _ovDragOff = e.mousePosition - new Vector2(r.x, r.y); e.Use(); return; }
                if (_ovDrag && e.type == EventType.MouseDrag)
                {
                    // Each drag step is written straight to config and clamped so the whole
                    // overlay stays on screen.
                    Cfg.PerfOverlayX.Value = Mathf.Clamp(e.mousePosition.x - _ovDragOff.x, 0f, Mathf.Max(0f, Screen.width - _ovW));
                    Cfg.PerfOverlayY.Value = Mathf.Clamp(e.mousePosition.y - _ovDragOff.y, 0f, Mathf.Max(0f, Screen.height - _ovH));
                    e.Use(); return;
                }
                if (_ovDrag && e.type == EventType.MouseUp) { _ovDrag = false; e.Use(); }
                return;
            }

            // The size factor is limited to 0.7 to 3. Example: factor 2 gives fonts of 40 and 30.
            float sc = Mathf.Clamp(Cfg.PerfOverlaySize.Value, 0.7f, 3f);
            int big = Mathf.RoundToInt(20f * sc), small = Mathf.RoundToInt(15f * sc);
            // A font size change rebuilds both styles. Setting _ovAt to -9 forces the text and
            // width to refresh in this same pass.
            if (_ovA == null || _ovB == null || big != _ovBig || small != _ovSmall)
            {
                _ovBig = big; _ovSmall = small; _ovAt = -9f;
                _ovA = new GUIStyle(_lbl) { fontSize = big, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleLeft };
                _ovB = new GUIStyle(_lbl) { fontSize = small, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            }
            // The text and width are rebuilt at most four times a second, so the numbers stay
            // readable.
            if (Time.unscaledTime - _ovAt > 0.25f)
            {
                _ovAt = Time.unscaledTime;
                _ovL1 = Perf.Fps.ToString("0") + " fps   " + Perf.AvgMs.ToString("0.0") + " ms";
                string ping = "-";
                // Ping shows a dash outside a room or when the call throws.
                try { if (PhotonNetwork.InRoom) ping = PhotonNetwork.GetPing() + " ms"; } catch { }
                _ovL2 = Lang.T("ping") + " " + ping + "   " + Lang.T("worst frame") + " " + Perf.WorstMs.ToString("0") + " ms";
                // The mod's own share of the frame.
                _ovL3 = "Lobby Warden " + Perf.LwMs.ToString("0.00") + " ms " + Lang.T("per frame") + " (" + Lang.T("worst") + " " + Perf.LwWorstMs.ToString("0.0") + " ms)";
                // The width fits the widest of the three lines, plus 24 for the 12-unit padding on
                // each side.
                _ovW = Mathf.Max(_ovA.CalcSize(new GUIContent(_ovL1)).x, Mathf.Max(_ovB.CalcSize(new GUIContent(_ovL2)).x, _ovB.CalcSize(new GUIContent(_ovL3)).x)) + 24f;
            }
            // The FPS line is green from 50, amber from 30 and red below that.
            Color fpsCol = Perf.Fps >= 50f ? Col(0.55f, 0.95f, 0.55f, 1f) : Perf.Fps >= 30f ? Col(1f, 0.85f, 0.35f, 1f) : Col(1f, 0.45f, 0.40f, 1f);
            _ovA.normal.textColor = fpsCol; _ovB.normal.textColor = Color.white;

            float hBig = big + 8f, hSmall = small + 6f;
            // Example at factor 1: hBig 28, hSmall 21, so the height is 28 + 42 + 12 = 82.
            _ovH = hBig + hSmall * 2f + 12f;
            float x = Cfg.PerfOverlayX.Value >= 0 ? Cfg.PerfOverlayX.Value : 10f;
            float y2 = Cfg.PerfOverlayY.Value >= 0 ? Cfg.PerfOverlayY.Value : 10f;
            var rect = new Rect(x, y2, _ovW, _ovH);
            _ovBottom = rect.yMax;
            RFill(rect, Col(0f, 0f, 0f, 0.65f), 12);
            GUI.Label(new Rect(rect.x + 12, rect.y + 6, _ovW, hBig), _ovL1, _ovA);
            GUI.Label(new Rect(rect.x + 12, rect.y + 6 + hBig, _ovW, hSmall), _ovL2, _ovB);
            _ovB.normal.textColor = Col(0.8f, 0.78f, 1f, 1f);
            GUI.Label(new Rect(rect.x + 12, rect.y + 6 + hBig + hSmall, _ovW, hSmall), _ovL3, _ovB);
        }

        private string Where()
        {
            try
            {
                // The player count is shown only inside a room; otherwise the status reads Solo.
                string room = PhotonNetwork.InRoom ? "Players " + PhotonNetwork.CurrentRoom.PlayerCount + "/" + PhotonNetwork.CurrentRoom.MaxPlayers : "Solo";
                // A leading "Level - " is stripped from the level name. Any exception while
                // reading game state yields an empty string.
                string lvl = RunManager.instance != null && RunManager.instance.levelCurrent != null ? System.Text.RegularExpressions.Regex.Replace(RunManager.instance.levelCurrent.name, "^Level - ", "") : "";
                return room + "   " + lvl;
            }
            catch { return ""; }
        }
    }
}
