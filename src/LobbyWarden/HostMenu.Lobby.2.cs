using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden
{
    // The host admin window.
    internal partial class HostMenu : MonoBehaviour
    {
        private bool MiniTick(bool on, Color c, string hint)
        {
            // On: a filled colour dot; off: a shadow seat with a hollow ring.
            hint = Lang.T(hint);
            // The ring rect is always 28 wide and 32 tall; the dot inside it is 20 across, centred
            // in height and 4 in from the left.
            Rect r = GUILayoutUtility.GetRect(28, 32, GUILayout.Width(28), GUILayout.Height(32));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            // Drawing and the tooltip only happen on Repaint; the invisible button below must
            // still run on every event so clicks are seen.
            if (Event.current.type == EventType.Repaint)
            {
                Rect dot = new Rect(r.x + 4, r.center.y - 10, 20, 20);
                RFill(dot, on ? c : Color.Lerp(_th.Row, c, hover ? 0.95f : 0.65f), 10);
                if (!on)
                    RFill(new Rect(dot.x + 2, dot.y + 2, 16, 16), _th.Card, 8);
                else
                    RFill(new Rect(dot.x + 6, dot.y + 6, 8, 8), new Color(0.98f, 0.98f, 0.98f, 1f), 4);
                // A tooltip already claimed for kick / ban stays in place; otherwise the hovered
                // tick's hint is shown.
                if (hover && !_tipKickBanOnly) _tipText = hint;
            }
            // An unstyled button over the whole rect, so the dot drawn above is the only thing
            // seen and any click in the rect counts.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // A digits-only input with a fixed control name, so the focused field
        // can be followed even while its text changes. Returns the new value;
        // buf is what the box shows.
        private int NumField(string ctl, ref string buf, int value, int min, int max,
                             float width)
        {
            // Rewrite the box from the value when this field is not focused, or when its text
            // parses to a number that clamps to something other than value (the value changed
            // elsewhere, e.g. by - / +). While focused and in step, the typed text is left alone,
            // so an empty or partly typed box survives the frame.
            if (GUI.GetNameOfFocusedControl() != ctl || int.TryParse(buf, out int bv) && Mathf.Clamp(bv, min, max) != value)
                buf = value.ToString();
            GUI.SetNextControlName(ctl);
            // Digits only: typed letters / symbols are dropped back out so the
            // top-of-range clamp below still does its job.
            string t = GUILayout.TextField(buf, 4, _field, GUILayout.Width(width), GUILayout.Height(30));
            if (t != buf)
            {
                var digits = new StringBuilder();
                // Rebuild the text from digits only; a sign or letter never reaches the parse, so
                // negative numbers can not be typed.
                foreach (char ch in t) if (ch >= '0' && ch <= '9') digits.Append(ch);
                buf = digits.ToString();
                // An empty box (all digits removed) does not parse, so value keeps its old number
                // until a digit is typed.
                if (int.TryParse(buf, out int nv))
                {
                    // Over max, the text itself is cut to max so the box shows the number actually
                    // used; e.g. max 999 and "1234" typed gives 999. Below min only the returned
                    // value is raised, the text keeps what was typed.
                    if (nv > max) { nv = max; buf = nv.ToString(); }
                    value = Mathf.Clamp(nv, min, max);
                }
            }
            return value;
        }

        /// <summary>
        /// Column width: one full-width column below 1280, else two columns with an 8 gap between;
        /// e.g. 1600 gives (1600 - 8) / 2 = 796.
        /// </summary>
        private float ColW()
        {
            float pw = PageW();
            return pw < 1280f ? pw : (pw - 8f) / 2f;
        }

        // The lobby size row and the lock / keep open / status switches.
        private void LobbyControls()
        {
            LobbyBody(PageW(), true);
        }

        // The lobby size row, then the switches: lock / keep open / status,
        // and the invite tile. Two a row, or one a row when the column is too
        // narrow for two. The full call (the settings page) adds the status
        // size slider and the lobby status note.
        private void LobbyBody(float colW, bool full)
        {
            // inner is the column less 40 for the margins.
            float inner = colW - 40f;     // the tile width, whatever the layout
            // Two tiles a row from 480 inner upward.
            bool two = inner >= 480;
            // Two a row: each tile is half of inner less the 8 gap, at most 330; e.g. inner 600
            // gives 296. One a row: inner kept within 200..330.
            float tw = two ? Mathf.Min(330, (inner - 8f) / 2) : Mathf.Clamp(inner, 200f, 330);  // tile width

            // Keep the typed-size box in step with the real size while it is not
            // being typed into (so the - and + buttons update it too).
            if (GUI.GetNameOfFocusedControl() != "lobbySize")
                _lobbyTyped = Mathf.Clamp(Round.LobbySize(), 2, Round.LobbyMax());
            // The size tile spans the same breadth as a row of tiles: two tiles plus the 8 gap, or
            // one tile.
            SizeTile(two ? 2 * tw + 8f : tw);
            GUILayout.Space(6f);
            var tiles = new List<System.Action>
            {
                () => SwTile(Cfg.LobbyLock, "Lock lobby for players to join",
                             "Nobody can join, also in a level",
                             "ON: nobody can join (in the lobby and in a level). OFF: the lobby is opened again.", tw),
                () => SwTile(Cfg.LobbyKeepOpen, "Let players join any time",
                             "The lobby stays open while you play",
                             "Keeps the lobby open while you play, so players can join in the middle of a level.", tw),
                () => SwTile(Cfg.LobbyStatusOn, "Server status on screen",
                             "Open, players, joins and leaves",
                             "Open / closed, players, who joins and leaves (bottom-left).", tw),
                () => InviteTile(tw),
            };
            // Step by 2 in two-a-row mode; with an odd count the last row holds a single tile.
            for (int i = 0; i < tiles.Count; i += two ? 2 : 1)
            {
                GUILayout.BeginHorizontal();
                tiles[i]();
                if (two && i + 1 < tiles.Count) { GUILayout.Space(8f); tiles[i + 1](); }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);
            }
            // The short call stops here, without the slider or the note.
            if (!full) return;
            if (Cfg.LobbyStatusOn.Value)
                SlideCfg(Cfg.LobbyStatusSize, "Status text size", 0.7f, 2.5f, "0.0");
            if (!string.IsNullOrEmpty(Lobby.Status))
                Hint("Lobby now: " + Lobby.Status + ". Size and lock work at once. The game does not list a full lobby.");
        }

        // A tile's words on its box, in sizes that fit it: the title on box
        // rows 5..27 and the sub line on 25..45. Dimmed while the GUI is
        // disabled.
        private void TileText(Rect r, string title, string sub, float width)
        {
            // The shared label style is tinted for this call and set back to the normal text
            // colour at the end, so later labels are not left dim.
            _lbl.normal.textColor = GUI.enabled ? _th.Text : _th.Dim;
            GUIStyle ts = Fit(_lbl, title, width, 9);
            // Fit returns its own style, so the tint has to be copied onto it.
            ts.normal.textColor = _lbl.normal.textColor;
            GUI.Label(new Rect(r.x + 12, r.y + 5, width, 22), title, ts);
            if (!string.IsNullOrEmpty(sub))
                GUI.Label(new Rect(r.x + 12, r.y + 25, width, 20), sub, Fit(_hint, sub, width, 8));
            _lbl.normal.textColor = _th.Text;
        }

        // One plain rectangular button drawn at an exact rect: Normal is the
        // plain look, and the colour kinds tint the fill, the edge and the
        // label.
        private bool RectBtn(Rect r, string label, Kind kind)
        {
            label = Lang.T(label);
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                bool isNormal = kind == Kind.Normal;
                Color k = KindColor(kind);
                var pillFill = isNormal
                    ? Color.Lerp(_th.Row, Color.white, hover ? 0.17f : 0.09f)
                    : Color.Lerp(_th.Row, k, hover ? 0.36f : 0.2f);
                var edge = isNormal
                    ? _th.Line
                    : Color.Lerp(_th.Row, k, 0.7f);
                // The edge turns to the text colour (Normal) or the kind colour while hovered.
                ROutline(r, pillFill, hover ? (isNormal ? _th.Text : k) : edge, 12);
                GUIStyle btext = Fit(_btnText, label, r.width - 2, 9);
                btext.normal.textColor = isNormal
                    ? _th.Text
                    : Color.Lerp(k, Color.white, 0.22f);
                btext.Draw(r, new GUIContent(label), false, false, false, false);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private void SwTile(ConfigEntry<bool> e, string title,
                              string sub, string hint, float w)
        {   // one whole on / off switch as a tile (TileH tall)
            title = Lang.T(title);
            sub = Lang.T(sub);
            Rect r = GUILayoutUtility.GetRect(w, TileH, GUILayout.Width(w), GUILayout.Height(TileH));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                RFill(r, Color.Lerp(_th.Row, Color.white, hover ? 0.06f : 0f), 12);
                Rect sb = new Rect(r.xMax - 60, r.center.y - 13, 46, 26);   // switch
                Color onColour = Color.Lerp(_th.Row, _th.Accent, 0.9f);
                RFill(sb, e.Value ? onColour : new Color(0.42f, 0.43f, 0.47f, 1f), 13);
                RFill(new Rect(e.Value ? sb.xMax - 24 : sb.x + 2, sb.y + 2, 22, 22),
                      new Color(0.98f, 0.98f, 0.98f, 1f), 11);
                // The text stops 80 short of the right edge, leaving room for the switch drawn
                // there.
                TileText(r, title, sub, r.width - 80);
            }
            // The press is read before the tooltip is attached, then applied; one click flips the
            // config entry once.
            bool pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
            // TipLast is called on every event, right after the button it describes.
            TipLast(hint);
            if (pressed) e.Value = !e.Value;
        }

        // The invite button as a whole tile, like every other tile on the
        // page: the same box and size, with the Invite button at its right.
        private void InviteTile(float w)
        {   // breadth w (TileH tall)
            Rect r = GUILayoutUtility.GetRect(w, TileH, GUILayout.Width(w), GUILayout.Height(TileH));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                RFill(r, Color.Lerp(_th.Row, Color.white, hover ? 0.06f : 0f), 12);
                Rect btn = new Rect(r.xMax - 80, r.center.y - 13, 66, 26);
                Color ic = KindColor(Kind.Info);
                ROutline(btn, Color.Lerp(_th.Row, ic, hover ? 0.36f : 0.2f),
                         hover ? ic : Color.Lerp(_th.Row, ic, 0.7f), 13);
                GUIStyle bt = Fit(_btnText, Lang.T("Invite"), btn.width, 9);
                bt.normal.textColor = Color.Lerp(ic, Color.white, 0.22f);
                bt.Draw(btn, new GUIContent(Lang.T("Invite")), false, false, false, false);
                // The text stops 98 short of the right edge, clear of the 66-wide Invite button at
                // xMax - 80.
                TileText(r, Lang.T("Invite friends"), Lang.T("Opens the Steam friends window"), r.width - 98);
            }
            bool pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
            TipLast("Opens the Steam friends window. Friends can join in the lobby, the truck, the shop and in a level.");
            // OpenInvite returning false means there was no Steam lobby; the host is told so.
            if (pressed && !Lobby.OpenInvite())
                Say("There is no Steam lobby to invite to (offline or solo).");
        }

        /// <summary>
        /// Same rules as NumField, but drawn at an exact rect rather than through layout.
        /// </summary>
        private int NumFieldR(Rect r, string ctl, ref string buf, int value, int min, int max)
        {   // digits-only number box at an exact rect, with a fixed control name
            if (GUI.GetNameOfFocusedControl() != ctl || int.TryParse(buf, out int bv) && Mathf.Clamp(bv, min, max) != value)
                buf = value.ToString();
            GUI.SetNextControlName(ctl);
            string t = GUI.TextField(r, buf, 4, _field);
            if (t != buf)
            {
                var digits = new StringBuilder();
                foreach (char ch in t) if (ch >= '0' && ch <= '9') digits.Append(ch);
                buf = digits.ToString();
                if (int.TryParse(buf, out int nv))
                {
                    if (nv > max) { nv = max; buf = nv.ToString(); }
                    value = Mathf.Clamp(nv, min, max);
                }
            }
            return value;
        }

        // The lobby size as one tile: label, then - , the value, + , and at
        // the right a Set button with the typed-size box beside it (left out
        // when the tile is too narrow).
        private void SizeTile(float w)
        {   // whole breadth w
            Rect r = GUILayoutUtility.GetRect(w, TileH, GUILayout.Width(w), GUILayout.Height(TileH));
            // The stepper rects sit at fixed offsets from the tile's left, with 2 px gaps: - at
            // 100..134, number at 136..174, + at 176..210.
            if (Event.current.type == EventType.Repaint) RFill(r, _th.Row, 12);
            float cy = r.center.y;   // vertical centre of the tile
            Rect labelR = new Rect(r.x + 12, cy - 15, 86, 30);
            if (Event.current.type == EventType.Repaint)
            {
                _lbl.normal.textColor = _th.Text;
                GUI.Label(labelR, Lang.T("Lobby size"), Fit(_lbl, Lang.T("Lobby size"), labelR.width, 9));
            }
            float bx = r.x + 100;                                       // where the stepper starts
            Rect rc1 = new Rect(bx, cy - 15, 34, 30);                   // the - button's rect, centred on cy
            Rect rc2 = new Rect(bx + 36, cy - 15, 38, 30);              // the number between them
            Rect rc3 = new Rect(bx + 76, cy - 15, 34, 30);              // the + button's rect
            if (RectBtn(rc1, "-", Kind.Normal))
            {
                // - never goes under 2 players.
                int nv = Mathf.Max(2, Round.LobbySize() - 1);
                Round.SetLobbySize(nv);
                // The typed value follows the stepper so the box shows the new size.
                _lobbyTyped = nv;
            }
            // The centred style is built once and kept; only its colour is set each call.
            if (_strongC == null) _strongC = new GUIStyle(_strong) { alignment = TextAnchor.MiddleCenter };
            _strongC.normal.textColor = _th.Accent;
            GUI.Label(rc2, Round.LobbySize().ToString(), _strongC);
            if (RectBtn(rc3, "+", Kind.Normal))
            {
                // + never goes over LobbyMax.
                int nv = Mathf.Min(Round.LobbyMax(), Round.LobbySize() + 1);
                Round.SetLobbySize(nv);
                _lobbyTyped = nv;
            }
            // Under 400 breadth the "or type" label, the box and Set do not fit, so only the
            // stepper is shown.
            if (w < 400) return;   // no room for the type box too
            Rect setR = new Rect(r.xMax - 12 - 60, cy - 15, 60, 30);   // the Set button's rect
            // The box sits 6 left of Set, and the "or type" label 6 left of the box.
            Rect bR = new Rect(setR.x - 6 - 56, cy - 15, 56, 30);      // the number box's rect
            if (Event.current.type == EventType.Repaint)
            {
                GUIStyle orStyle = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight };
                orStyle.normal.textColor = _th.Dim;
                GUI.Label(new Rect(bR.x - 64, cy - 15, 58, 30), Lang.T("or type"), orStyle);
            }
            // Typing only changes _lobbyTyped; the lobby size changes when Set is pressed.
            _lobbyTyped = NumFieldR(bR, "lobbySize", ref _lobbyText, _lobbyTyped, 2, Round.LobbyMax());
            if (RectBtn(setR, "Set", Kind.Info))
            {
                Round.SetLobbySize(_lobbyTyped);
                // Clearing focus lets LobbyBody resync the box with the real size on the next
                // frame.
                GUI.FocusControl("");
            }
        }

        // A small pill button in an upgrade's colour. Off: a muted theme pill;
        // on: filled with its own colour. The caller gets the click. `o`
        // carries the caller's layout options.
        private bool UpgChip(string label, bool on, Color c, params GUILayoutOption[] o)
        {
            // The rect is sized from the label in the button text style, then narrowed or widened
            // by the caller's options.
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, o);
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Color kf = Color.Lerp(_th.Row, c, on ? 0.45f : (hover ? 0.26f : 0.12f));
                Color ke = on
                    ? Color.Lerp(c, Color.white, 0.45f)
                    : Color.Lerp(_th.Row, c, 0.7f);
                ROutline(r, kf, ke, 17);
                // The shared button text style is recoloured here for each chip, just before it
                // draws.
                _btnText.normal.textColor = on ? Color.white : c;
                _btnText.Draw(r, new GUIContent(label), false, false, false, false);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // One upgrade limit row: the upgrade's name, an Own only / Shared tag
        // (not on the own-limit rows), a - button, the limit shown big, and a
        // + button. With 'Team upgrades' off the tag is locked and dimmed.
        private void CapCell(string key, float width,
                               bool mine = false) // change the own limit instead, without the tag
        {   // one row: name, tag, - , big number, + (breadth width)
            Color k = UpgradeColour(key);
            // mine switches the whole row to the own limit, both for the shown number and for the
            // - and + buttons.
            int v = mine ? Cfg.OwnLimitOf(key) : Cfg.LimitOf(key);
            // With team upgrades off nothing is shared, so the tag can not
            // change anything and is drawn dim.
            bool locked = !mine && !Rules.SharedUpgrades.Value;
            bool ownOnly = !mine && (locked || Cfg.ShareExcluded(key));
            Rect r = GUILayoutUtility.GetRect(width, 38, GUILayout.Width(width), GUILayout.Height(38));
            Rect dec = new Rect(r.xMax - 128, r.y + 5, 34, 28);
            Rect inc = new Rect(r.xMax - 44, r.y + 5, 34, 28);
            // On own rows the tag rect has zero width, so the name can run up to just before the
            // minus.
            Rect type = mine ? new Rect(dec.x - 8, r.y + 5, 0, 28)      // own row: no Own only / Shared tag
                : new Rect(dec.x - 90 - 8, r.y + 5, 90, 28);            // the Own only / Shared tag, before the minus
            bool hover = GUI.enabled && dec.Contains(Event.current.mousePosition);
            bool hover2 = GUI.enabled && inc.Contains(Event.current.mousePosition);
            bool hover3 = !mine && GUI.enabled && type.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                ROutline(r, Color.Lerp(_th.Row, k, 0.14f), Color.Lerp(_th.Row, k, 0.6f), 17);
                string name = Lang.T(Extras.Pretty(key));
                // The name stops before the type tile, so it never runs under it.
                float nameW = type.x - r.x - 14 - 6;   // name ends on box col type.x - 6
                GUIStyle ns = Fit(_strong, name, nameW, 9);
                ns.normal.textColor = k;
                GUI.Label(new Rect(r.x + 14, r.y, nameW, r.height), name, ns);
                if (!mine)
                {
                    Color mk = ownOnly ? new Color(1f, 0.62f, 0.2f) : new Color(0.3f, 0.85f, 0.45f);
                    if (locked) mk = Color.Lerp(mk, _th.Dim, 0.45f);
                    ROutline(type, Color.Lerp(_th.Row, mk, hover3 ? 0.45f : 0.25f), Color.Lerp(_th.Row, mk, 0.85f), 14);
                    _btnText.normal.textColor = mk;
                    _btnText.Draw(type, new GUIContent(Lang.T(ownOnly ? "Own only" : "Shared")),
                        false, false, false, false);
                }
                if (hover3 && !_tipKickBanOnly && locked)
                    _tipText = Lang.T("Locked: 'Own upgrades for every player' is on, so no upgrade is shared with the team. Switch it off above to share single upgrades again.");
                else if (hover3 && !_tipKickBanOnly)
                    _tipText = Lang.T(ownOnly
                        ? "Own only: " + Extras.Pretty(key) + " is NOT shared with the team. Whoever buys it in the shop still gets it for himself; the others get nothing. Click to share it again."
                        : "Shared: " + Extras.Pretty(key) + " goes to the whole team like every other upgrade (while 'Team upgrades' is on). Click to make it 'Own only'.");
                ROutline(dec, Color.Lerp(_th.Row, k, hover ? 0.4f : 0.2f), Color.Lerp(_th.Row, k, 0.7f), 14);     // the - box
                ROutline(inc, Color.Lerp(_th.Row, k, hover2 ? 0.4f : 0.2f), Color.Lerp(_th.Row, k, 0.7f), 14);
                _btnText.normal.textColor = k;
                _btnText.Draw(dec, new GUIContent("-"), false, false, false, false);
                _btnText.Draw(inc, new GUIContent("+"), false, false, false, false);
                // A limit of 0 is shown dim as "none".
                _btnText.normal.textColor = v == 0 ? _th.Dim : k;
                _btnText.Draw(new Rect(dec.xMax, r.y, inc.x - dec.xMax, r.height),
                              new GUIContent(v == 0 ? "none" : v.ToString()), false, false, false, false);
            }
            // The tag only reacts while unlocked; a click flips the upgrade between shared and own
            // only.
            if (!mine && !locked && GUI.Button(type, GUIContent.none, GUIStyle.none))
                Cfg.SetShareExcluded(key, !ownOnly);
            if (GUI.Button(dec, GUIContent.none, GUIStyle.none))
            {
                // - stops at 0; + has no top limit here.
                if (mine) Cfg.SetOwnLimit(key, Mathf.Max(0, v - 1));
                else Cfg.SetLimit(key, Mathf.Max(0, v - 1));
            }
            if (GUI.Button(inc, GUIContent.none, GUIStyle.none))
            {
                if (mine) Cfg.SetOwnLimit(key, v + 1);
                else Cfg.SetLimit(key, v + 1);
            }
        }

        // The grouped upgrade picker: groups of coloured chips (one picked, or
        // several in multi mode), optional sharing ticks, and the amount row.
        private void UpgradePicker(bool shareTicks = false) // show the per-upgrade sharing tick
        {
            // A chip is 144 wide; the extra room holds the tick (28) and the gap.
            float chipW = shareTicks ? 182 : 152;     // chip (with the tick) plus gap
            // Fit the chips to the window: 3 to 7 a row.
            int perRow = Mathf.Clamp(Mathf.FloorToInt((_rect.width - 300) / chipW), 3, 7);
            for (int gi = 0; gi < UpgradeGroups.Length; gi++)
            {
                string[] members = UpgradeGroups[gi];
                SecHeader(UpgradeGroupNames[gi], "", _th.Accent);
                for (int i = 0; i < members.Length; i += perRow)
                {
                    GUILayout.BeginHorizontal();
                    for (int n = i; n < Mathf.Min(i + perRow, members.Length); n++)
                    {
                        string name = members[n];
                        int idx = Array.IndexOf(Extras.UpgradeNames, name);
                        // Group members not found in UpgradeNames are skipped, and leave no gap in
                        // the row.
                        if (idx >= 0)
                        {
                            bool on = _upgMulti ? _upgSel.Contains(name) : _upgIdx == idx;
                            if (UpgChip((_upgMulti && _upgSel.Contains(name) ? "* " : "") + Extras.Pretty(name),
                                    on, UpgradeColour(name), GUILayout.Width(144), GUILayout.Height(32)))
                            {
                                if (_upgMulti)
                                {
                                    // In multi mode a click toggles the name: Remove fails when it
                                    // was not picked, and then it is added.
                                    if (!_upgSel.Remove(name)) _upgSel.Add(name);
                                }
                                else _upgIdx = idx;
                            }
                            if (shareTicks)
                            {
                                // With team upgrades off nothing is shared, so
                                // the tick shows ticked and can not be flipped.
                                bool locked = !Rules.SharedUpgrades.Value;
                                // Locked shows as ticked (own only), whatever is stored for the
                                // upgrade.
                                bool ownOnly = locked || Cfg.ShareExcluded(name);
                                string why = "Exclude from sharing: " + Extras.Pretty(name) + "\n" +
                                             (ownOnly
                                                 ? "Ticked: " + Extras.Pretty(name) + " is NOT shared any more. A player who gets it keeps it for himself; the others get nothing."
                                                 : "Not ticked: " + Extras.Pretty(name) + " is shared like every other upgrade (when 'Team upgrades' is on).") +
                                             (locked ? "\nLocked: 'Own upgrades for every player' is on (Cap per upgrade), so nothing is shared." : "\nOnly matters while 'Team upgrades' is on.");
                                // A click on a locked tick is read but changes nothing.
                                if (MiniTick(ownOnly, UpgradeColour(name), why) && !locked)
                                    Cfg.SetShareExcluded(name, !ownOnly);
                            }
                        }
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
            }
            if (shareTicks)
                Hint("The small round tick behind an upgrade leaves that upgrade out of 'Team upgrades'. Hover over it for info.");
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Amount", _lbl, GUILayout.Width(80));
            foreach (int am in new[] { 1, 2, 5, 10, 20, 50 })
                if (Chip(am.ToString(), _upgAmount == am, GUILayout.Width(56))) _upgAmount = am;
            GUILayout.Space(10f);
            GUILayout.Label("or type", _small, GUILayout.Width(52));
            // The typed amount is kept in 1..999; picking a chip moves the box to that value the
            // next frame, as long as the box is not focused.
            _upgAmount = NumField("upgAmount", ref _upgText, _upgAmount, 1, 999, 70);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
    }
}
