/*
 * Draws the lobby and upgrade-cap parts of the host menu with Unity's immediate-mode GUI, where
 * each method runs again on every GUI event. LobbyBody lays out a lobby-size tile and then switch
 * tiles in one or two columns. Custom tiles and buttons paint only during Repaint, and an
 * invisible GUI.Button over the same rect handles the click. The number boxes keep their text in a
 * buffer the caller owns by ref and resync it from the value whenever the box is not focused.
 * CapCell edits per-upgrade caps and share exclusion through Cfg, and can switch the caps flag
 * itself; UpgradePicker shows every grouped upgrade as a chip above an amount chooser.
 */
using System.Collections.Generic;

using BepInEx.Configuration;

using UnityEngine;

namespace LobbyWarden;

internal partial class HostMenu : MonoBehaviour {
    // A small number box laid out in a row.
    int NumField(string ctl, ref string buf, int value, int min, int max, float width) {
        // While the box is unfocused the buffer always mirrors value. While focused, the buffer is
        // only overwritten when its number, after clamping, disagrees with value, for example
        // after a +/- button changed it. An empty buffer fails TryParse and is kept, so the user
        // can clear the box and retype.
        bool focused = GUI.GetNameOfFocusedControl() == ctl;
        bool valid = int.TryParse(buf, out int parsed);
        if (!focused || (valid && Mathf.Clamp(parsed, min, max) != value)) buf = value.ToString();
        GUI.SetNextControlName(ctl);
        // The 4-character limit keeps any digit string within int range, so TryParse below cannot
        // overflow.
        string typed = GUILayout.TextField(buf, 4, _field, GUILayout.Width(width), GUILayout.Height(30f));
        if (typed != buf) {
            var b = new System.Text.StringBuilder();
            // Non-digits, including a minus sign, are dropped, so "1a2" becomes "12" and negative
            // input is impossible.
            foreach (char c in typed) if (c >= '0' && c <= '9') b.Append(c);
            buf = b.ToString();
            if (int.TryParse(buf, out int q)) {
                if (q > max) { q = max; buf = q.ToString(); }
                value = Mathf.Clamp(q, min, max);
            }
        }
        return value;
    }

    // Two columns once the page is wide enough.
    float ColW() {
        // Below 1280 the page is one column. Otherwise it is two columns with an 8 px gap: a 1400
        // px page gives (1400 - 8) / 2 = 696.
        float pw = PageW();
        return pw < 1280f ? pw : (pw - 8f) / 2f;
    }

    /// <summary>
    /// Full page width, plus the extra status controls that a column view skips.
    /// </summary>
    void LobbyControls() => LobbyBody(PageW(), full: true);

    void LobbyBody(float colW, bool full) {
        // Tiles fill the whole row side by side once there is room.
        float pad = 20f * 1f;
        // Two tiles go side by side once 480 px fit inside the 20 px padding. For colW 700, inner
        // is 660, and each tile is at most 330 and otherwise half of what is left after TileGap. A
        // single tile is clamped to 200..330, so in a very narrow column it can be wider than
        // inner.
        float inner = colW - pad * 2f;
        bool pair = inner >= 480f;
        float tw = pair ? Mathf.Min(330f, (inner - TileGap) / 2f) : Mathf.Clamp(inner, 200f, 330f);
        // The size tile spans the full row, so it lines up with both tiles of a pair.
        float rowW = pair ? tw * 2f + TileGap : tw;

        // Follow the current player count until the field is in use.
        if (GUI.GetNameOfFocusedControl() != "lobbySize")
            _lobbyTyped = Mathf.Clamp(Round.LobbySize(), 2, Round.LobbyMax());

        // Runs after _lobbyTyped was refreshed above, so the typed box starts from the current
        // size.
        SizeTile(rowW);
        GUILayout.Space(6f);
        // The tiles are kept as deferred draw calls so the loop below can place them one or two
        // per row.
        var tiles = new List<System.Action> {
            () => SwTile(Cfg.LobbyKeepOpen, "Late join", "The lobby stays open while you play",
                "ON: players can still join after Start, in the truck, the shop and in a level. OFF: the game closes the lobby itself, exactly as it does without the mod.", tw),
            () => SwTile(Cfg.LobbyLock, "Lock lobby for players to join", "Nobody can join, also in a level",
                "ON: nobody can join (in the lobby and in a level). OFF: the lobby is opened again.", tw),
            () => SwTile(Cfg.LobbyStatusOn, "Server status on screen", "Open, players, joins and leaves",
                "Open / closed, players, who joins and leaves (bottom-left).", tw),
            () => InviteTile(tw),
        };
        // With pairing the index advances by two per row: four tiles give rows (0,1) and (2,3). An
        // odd last tile sits alone.
        for (int i = 0; i < tiles.Count; i++) {
            GUILayout.BeginHorizontal();
            tiles[i]();
            if (pair && i + 1 < tiles.Count) { GUILayout.Space(TileGap); tiles[i + 1](); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            i += pair ? 1 : 0;
        }

        // Column callers pass full: false and get only the tiles.
        if (!full) return;

        // Configurable sizes for the server status. Only visible while shown.
        if (Cfg.LobbyStatusOn.Value)
            SlideCfg(Cfg.LobbyStatusSize, "Status text size", 0.7f, 2.5f, "0.0");
        if (!string.IsNullOrEmpty(Lobby.Status))
            Hint("Lobby now: " + Lobby.Status + ". Size and lock work at once. The game does not list a full lobby.");
    }

    // Title and small grey subtitle inside a tile.
    void TileText(Rect r, string title, string sub, float width) {
        // The shared _lbl style is tinted dim when GUI is disabled and reset to normal text at the
        // end, so later labels are unaffected.
        _lbl.normal.textColor = GUI.enabled ? _th.Text : _th.Dim;
        GUIStyle tf = Fit(_lbl, title, width, 9);
        // The title is drawn with the fitted style, so that style needs the same colour as _lbl.
        tf.normal.textColor = _lbl.normal.textColor;
        GUI.Label(new Rect(r.x + 12f, r.y + 5f, width, 22f), title, tf);
        if (!string.IsNullOrEmpty(sub))
            GUI.Label(new Rect(r.x + 12f, r.y + 25f, width, 20f), sub, Fit(_hint, sub, width, 8));
        _lbl.normal.textColor = _th.Text;
    }

    // A button drawn into a known rect.
    bool RectBtn(Rect r, string label, Kind kind) {
        // The label is translated before the fit is measured, so the font size suits the
        // translated text.
        label = Lang.T(label);
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint) {
            bool neutral = kind == Kind.Normal;
            Color kc = KindColor(kind);
            // Normal buttons lighten toward white (0.09, or 0.17 on hover). Other kinds tint
            // toward their kind colour (0.2, or 0.36 on hover).
            Color fill = neutral
                ? Color.Lerp(_th.Row, Color.white, hover ? 0.17f : 0.09f)
                : Color.Lerp(_th.Row, kc, hover ? 0.36f : 0.2f);
            Color line = neutral ? _th.Line : Color.Lerp(_th.Row, kc, 0.7f);
            ROutline(r, fill, hover ? (neutral ? _th.Text : kc) : line, 12);
            GUIStyle bf = Fit(_btnText, label, r.width - 2f, 9);
            bf.normal.textColor = neutral ? _th.Text : Color.Lerp(kc, Color.white, 0.22f);
            bf.Draw(r, new GUIContent(label), false, false, false, false);
        }
        // Painting only happens on Repaint, but this contentless, styleless button runs on every
        // event so the click is still caught.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    // A whole tile is the switch: the click fires when the button is let
    // go. A small sliding switch sits on the right edge.
    void SwTile(ConfigEntry<bool> e, string title, string sub, string tip, float w) {
        // The untranslated title is kept for FocusCheck; only the drawn text is translated.
        string label = title;
        title = Lang.T(title);
        sub = Lang.T(sub);
        Rect r = GUILayoutUtility.GetRect(w, TileH, GUILayout.Width(w), GUILayout.Height(TileH));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint) {
            RFill(r, Color.Lerp(_th.Row, Color.white, hover ? 0.06f : 0f), 12);
            // The switch is 46x26, 14 px in from the right edge. Its 22 px knob sits on the right
            // when on and on the left when off.
            Rect sw = new Rect(r.xMax - 60f, r.center.y - 13f, 46f, 26f);
            RFill(sw, e.Value ? Color.Lerp(_th.Row, _th.Accent, 0.9f) : Col(0.42f, 0.43f, 0.47f, 1f), 13);
            RFill(new Rect(e.Value ? sw.xMax - 24f : sw.x + 2f, sw.y + 2f, 22f, 22f), Col(0.98f, 0.98f, 0.98f, 1f), 11);
            // The text width stops 80 px short of the edge so it never runs under the switch.
            TileText(r, title, sub, r.width - 80f);
        }
        bool clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
        // _curKey is set only for the FocusCheck call and cleared right after it.
        _curKey = e.Definition.Key; FocusCheck(label, r); _curKey = null;
        TipLast(tip);
        // The entry flips after drawing, so the new switch position shows on the next repaint.
        if (clicked) e.Value = !e.Value;
    }

    void InviteTile(float w) {
        Rect r = GUILayoutUtility.GetRect(w, TileH, GUILayout.Width(w), GUILayout.Height(TileH));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint) {
            RFill(r, Color.Lerp(_th.Row, Color.white, hover ? 0.06f : 0f), 12);
            Rect bt = new Rect(r.xMax - 80f, r.center.y - 13f, 66f, 26f);
            Color kc = KindColor(Kind.Info);
            ROutline(bt, Color.Lerp(_th.Row, kc, hover ? 0.36f : 0.2f),
                hover ? kc : Color.Lerp(_th.Row, kc, 0.7f), 13);
            GUIStyle bf = Fit(_btnText, Lang.T("Invite"), bt.width, 9);
            bf.normal.textColor = Color.Lerp(kc, Color.white, 0.22f);
            bf.Draw(bt, new GUIContent(Lang.T("Invite")), false, false, false, false);
            // The text width leaves 98 px for the 66 px Invite button and its margin.
            TileText(r, Lang.T("Invite friends"), Lang.T("Opens the Steam friends window"), r.width - 98f);
        }
        bool clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
        FocusCheck("Invite friends", r);
        TipLast("Opens the Steam friends window. Friends can join in the lobby, the truck, the shop and in a level.");
        // A false return from OpenInvite means there is no lobby to invite to, and the user is
        // told so.
        if (clicked && !Lobby.OpenInvite()) Say("There is no Steam lobby to invite to (offline or solo).");
    }

    // A small number box drawn into a known rect (the tile has its own look).
    int NumFieldR(Rect r, string ctl, ref string buf, int value, int min, int max) {
        // Same buffer rules as NumField, but drawn into a given rect instead of the layout row.
        bool focused = GUI.GetNameOfFocusedControl() == ctl;
        bool valid = int.TryParse(buf, out int parsed);
        if (!focused || (valid && Mathf.Clamp(parsed, min, max) != value)) buf = value.ToString();
        GUI.SetNextControlName(ctl);
        string typed = GUI.TextField(r, buf, 4, _field);
        if (typed != buf) {
            var b = new System.Text.StringBuilder();
            foreach (char c in typed) if (c >= '0' && c <= '9') b.Append(c);
            buf = b.ToString();
            if (int.TryParse(buf, out int q)) {
                if (q > max) { q = max; buf = q.ToString(); }
                value = Mathf.Clamp(q, min, max);
            }
        }
        return value;
    }

    // Lobby size tile, same height as the other tiles: minus, plus and an
    // own number box at its right edge.
    void SizeTile(float w) {
        Rect r = GUILayoutUtility.GetRect(w, TileH, GUILayout.Width(w), GUILayout.Height(TileH));
        // The fill is painted first so the label, buttons and number draw on top of it.
        if (Event.current.type == EventType.Repaint) RFill(r, _th.Row, 12);
        float cy = r.center.y;
        Rect lbl = new Rect(r.x + 12f, cy - 15f, 86f, 30f);
        if (Event.current.type == EventType.Repaint) {
            _lbl.normal.textColor = _th.Text;
            GUI.Label(lbl, Lang.T("Lobby size"), Fit(_lbl, Lang.T("Lobby size"), lbl.width, 9));
        }
        float x = r.x + 100f;
        if (RectBtn(new Rect(x, cy - 15f, 34f, 30f), "-", Kind.Normal))
            { int v = Mathf.Max(2, Round.LobbySize() - 1); Round.SetLobbySize(v); _lobbyTyped = v; }
        _strongC ??= new GUIStyle(_strong) { alignment = TextAnchor.MiddleCenter };
        _strongC.normal.textColor = _th.Accent;
        GUI.Label(new Rect(x + 36f, cy - 15f, 38f, 30f), Round.LobbySize().ToString(), _strongC);
        if (RectBtn(new Rect(x + 76f, cy - 15f, 34f, 30f), "+", Kind.Normal))
            { int v = Mathf.Min(Round.LobbyMax(), Round.LobbySize() + 1); Round.SetLobbySize(v); _lobbyTyped = v; }
        // Tiles narrower than 400 px show only the - / + controls, with no typed box or Set
        // button.
        if (w < 400f) return;
        // Laid out from the right: the 60 px Set button sits 12 px in, the 56 px box is 6 px to
        // its left, and the "or type" label is to the left of the box.
        Rect set = new Rect(r.xMax - 12f - 60f, cy - 15f, 60f, 30f);
        Rect box = new Rect(set.x - 6f - 56f, cy - 15f, 56f, 30f);
        if (Event.current.type == EventType.Repaint) {
            GUIStyle lr = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight };
            lr.normal.textColor = _th.Dim;
            GUI.Label(new Rect(box.x - 64f, cy - 15f, 58f, 30f), Lang.T("or type"), lr);
        }
        // A typed number only changes _lobbyTyped; the lobby size changes when Set is pressed.
        _lobbyTyped = NumFieldR(box, "lobbySize", ref _lobbyText, _lobbyTyped, 2, Round.LobbyMax());
        // Clearing focus lets LobbyBody and the box resync to the real size on the next frame.
        if (RectBtn(set, "Set", Kind.Info)) { Round.SetLobbySize(_lobbyTyped); GUI.FocusControl(""); }
    }

    // A pill shaped chip for the upgrade picker.
    bool UpgChip(string label, bool on, Color c, params GUILayoutOption[] o) {
        // The chip's size comes from its label measured in _btnText, unless the options fix it.
        Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, o);
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint) {
            Color fill = Color.Lerp(_th.Row, c, on ? 0.45f : (hover ? 0.26f : 0.12f));
            Color line = on ? Color.Lerp(c, Color.white, 0.45f) : Color.Lerp(_th.Row, c, 0.7f);
            ROutline(r, fill, line, 17);
            // _btnText is shared, so whoever draws with it next sets its colour again.
            _btnText.normal.textColor = on ? Color.white : c;
            _btnText.Draw(r, new GUIContent(label), false, false, false, false);
        }
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    // One per upgrade: its cap plus, when sharing is on, the 'Own only'
    // switch that makes that upgrade private.
    void CapCell(string key, float width, bool mine = false) {
        Color c = UpgradeColour(key);
        // mine edits a per-player cap; otherwise the team cap is used.
        int lim = mine ? Cfg.OwnLimitOf(key) : Cfg.LimitOf(key);
        // Locked while sharing is off: every upgrade is an own upgrade there
        // and the toggle would not do anything, so show why.
        bool locked = !mine && !Rules.SharedUpgrades.Value;
        // While sharing is off every upgrade counts as own, whatever the exclusion list says.
        bool own = !mine && (locked || Cfg.ShareExcluded(key));
        // One straight row per upgrade. The toggle gets its own box with room
        // to read and click both. Width is up to the caller.
        Rect row = GUILayoutUtility.GetRect(width, 38f, GUILayout.Width(width), GUILayout.Height(38f));
        // Rects are placed from the right edge. Plus is 44 px in, minus 128 px in, and the cap
        // number fills the 50 px between them. The 90 px toggle sits left of minus; for mine it
        // has zero width, so the name gets the space.
        Rect minus = new Rect(row.xMax - 128f, row.y + 5f, 34f, 28f);
        Rect plus = new Rect(row.xMax - 44f, row.y + 5f, 34f, 28f);
        Rect toggle = mine
            ? new Rect(minus.x - 8f, row.y + 5f, 0f, 28f)
            : new Rect(minus.x - 98f, row.y + 5f, 90f, 28f);
        bool hot = GUI.enabled && minus.Contains(Event.current.mousePosition);
        bool hotP = GUI.enabled && plus.Contains(Event.current.mousePosition);
        bool hotT = !mine && GUI.enabled && toggle.Contains(Event.current.mousePosition);

        if (Event.current.type == EventType.Repaint) {
            ROutline(row, Color.Lerp(_th.Row, c, 0.14f), Color.Lerp(_th.Row, c, 0.6f), 17);
            string cn = Lang.T(Extras.Pretty(key));
            // The name may use everything between the 14 px left margin and the toggle, minus a 6
            // px gap.
            float capW = toggle.x - row.x - 14f - 6f;
            GUIStyle cf = Fit(_strong, cn, capW, 9);
            cf.normal.textColor = c;
            GUI.Label(new Rect(row.x + 14f, row.y, capW, row.height), cn, cf);
            if (!mine) {
                // The switch pill, same height as the +/- pills.
                Color lc = own ? new Color(1f, 0.62f, 0.2f) : new Color(0.3f, 0.85f, 0.45f);
                if (locked) lc = Color.Lerp(lc, _th.Dim, 0.45f);
                ROutline(toggle, Color.Lerp(_th.Row, lc, hotT ? 0.45f : 0.25f), Color.Lerp(_th.Row, lc, 0.85f), 14);
                _btnText.normal.textColor = lc;
                _btnText.Draw(toggle, new GUIContent(Lang.T(own ? "Own only" : "Shared")), false, false, false, false);
            }
            // The hover tip is set only while painting, and not when _tipKickBanOnly is set.
            if (hotT && !_tipKickBanOnly && locked) _tipText = Lang.T("Locked: the switch above makes every upgrade 'Own only'.");
            else if (hotT && !_tipKickBanOnly) _tipText = Lang.T(own
                ? "Own only: whoever uses it gets it alone. Cap = max per player. Click: Shared."
                : "Shared: one player uses it, the whole team gets it. Cap = max for the team. Click: Own only.");

            ROutline(minus, Color.Lerp(_th.Row, c, hot ? 0.4f : 0.2f), Color.Lerp(_th.Row, c, 0.7f), 14);
            ROutline(plus, Color.Lerp(_th.Row, c, hotP ? 0.4f : 0.2f), Color.Lerp(_th.Row, c, 0.7f), 14);
            _btnText.normal.textColor = c;
            _btnText.Draw(minus, new GUIContent("-"), false, false, false, false);
            _btnText.Draw(plus, new GUIContent("+"), false, false, false, false);
            // A cap of 0 shows as a dim "none".
            _btnText.normal.textColor = lim == 0 ? _th.Dim : c;
            _btnText.Draw(new Rect(minus.xMax, row.y, plus.x - minus.xMax, row.height),
                new GUIContent(lim == 0 ? "none" : lim.ToString()), false, false, false, false);
        }
        // Only team rows that are not locked can be toggled.
        if (!mine && !locked && GUI.Button(toggle, GUIContent.none, GUIStyle.none)) {
            Cfg.SetShareExcluded(key, !own);
            // Own only on, so the cap below becomes the rule for the team. A
            // lock you cannot see is untidy: switch the caps on with it.
            if (Cfg.UpgradeCapsEnabled != null) {
                // These are read after the exclusion was changed above, to decide whether the caps
                // flag should follow.
                bool someOthers = Cfg.Split(Cfg.ShareExclude.Value).Count > 0;
                // Ignore text that is only blank.
                bool hasCaps = !string.IsNullOrEmpty(Cfg.UpgradeLimits.Value)
                    && Cfg.UpgradeLimits.Value.Trim().Length > 0;
                // Own only on, so the cap below is the rule for the whole team.
                if (!own && !Cfg.UpgradeCapsEnabled.Value) {
                    Cfg.UpgradeCapsEnabled.Value = true;
                    Plugin.Log.LogInfo("[CAP] Own only was clicked, so 'Use the caps below' switched itself on");
                }
                // Back to Shared: switch the caps off again once no upgrade
                // needs them, so another player's copy is not blocked.
                else if (own && !someOthers && !hasCaps && Cfg.UpgradeCapsEnabled.Value) {
                    Cfg.UpgradeCapsEnabled.Value = false;
                    Plugin.Log.LogInfo("[CAP] back to Shared and no other upgrade on 'Own only' or capped, so 'Use the caps below' switched itself off");
                }
            }
        }
        if (GUI.Button(minus, GUIContent.none, GUIStyle.none)) {
            // Minus floors at 0, which displays as "none". Plus has no upper bound here.
            if (mine) Cfg.SetOwnLimit(key, Mathf.Max(0, lim - 1));
            else Cfg.SetLimit(key, Mathf.Max(0, lim - 1));
        }
        if (GUI.Button(plus, GUIContent.none, GUIStyle.none)) {
            if (mine) Cfg.SetOwnLimit(key, lim + 1);
            else Cfg.SetLimit(key, lim + 1);
        }
    }

    // ----- The upgrade picker ----------------------------------------

    void UpgradePicker(bool shareTicks = false) {
        // With ticks each cell needs room for the tick as well, so the width goes from 152 to 182.
        float cw = shareTicks ? 182f : 152f;
        // With a 1100 px window and 152 px cells, (1100 - 300) / 152 is about 5.3, giving 4 per
        // row. Anything below 4 gives 3.
        int perRow = (_rect.width - 300f) / cw >= 4 ? 4 : 3;
        string[] shown = {};
        // All groups are joined in order into one list, which the single pass below lays out as
        // its only row.
        foreach (var g in UpgradeGroups) shown = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(shown, g));
        for (int i = 0; i < 1; i++) {
            string[] row = shown;
            for (int j = 0; j < row.Length; j += perRow) {
                GUILayout.BeginHorizontal();
                for (int k = j; k < Mathf.Min(j + perRow, row.Length); k++) {
                    string name = row[k];
                    int idx = System.Array.IndexOf(Extras.UpgradeNames, name);
                    // A name not found in Extras.UpgradeNames is skipped without a chip, so that
                    // row shows fewer chips.
                    if (idx < 0) continue;
                    bool picked = _upgMulti ? _upgSel.Contains(name) : _upgIdx == idx;
                    if (UpgChip((_upgMulti && _upgSel.Contains(name) ? "* " : "") + Extras.Pretty(name), picked, UpgradeColour(name),
                        GUILayout.Width(144f), GUILayout.Height(32f))) {
                        // In multi-select, Remove returning false means the name was absent, so it
                        // is added; a click toggles it either way.
                        if (_upgMulti) { if (!_upgSel.Remove(name)) _upgSel.Add(name); }
                        else _upgIdx = idx;
                    }

                    // A small round tick on the same chip: ticked means this
                    // particular upgrade is NOT shared (left out of
                    // 'Team upgrades'). Only matters while sharing is on.
                    if (!shareTicks) continue;
                    bool sharingOff = !Rules.SharedUpgrades.Value;
                    bool own = sharingOff || Cfg.ShareExcluded(name);
                    string tipText = "Exclude from sharing: " + Extras.Pretty(name) + "\n"
                        + (own
                            ? "Ticked: " + Extras.Pretty(name) + " is NOT shared any more. A player who gets it keeps it for himself; the others get nothing."
                            : "Not ticked: " + Extras.Pretty(name) + " is shared like every other upgrade (when 'Team upgrades' is on).")
                        + (sharingOff ? "\nLocked: 'Own upgrades for every player' is on (Cap per upgrade), so nothing is shared." : "\nOnly matters while 'Team upgrades' is on.");
                    // The tick still draws while sharing is off, but clicks change nothing then.
                    if (MiniTick(own, UpgradeColour(name), tipText) && !sharingOff)
                        Cfg.SetShareExcluded(name, !own);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }
        if (shareTicks) Hint("The small round tick behind an upgrade leaves that upgrade out of 'Team upgrades'. Hover over it for info.");
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        GUILayout.Label(Lang.T("Amount"), _lbl, GUILayout.Width(80f));
        // Preset chips set the amount directly; the typed box below accepts 1..999.
        foreach (int v in new[] { 1, 2, 5, 10, 20, 50 })
            if (Chip(v.ToString(), _upgAmount == v, GUILayout.Width(56f))) _upgAmount = v;
        GUILayout.Space(10f);
        GUILayout.Label(Lang.T("or type"), _small, GUILayout.Width(52f));
        _upgAmount = NumField("upgAmount", ref _upgText, _upgAmount, 1, 999, 70f);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }
}
