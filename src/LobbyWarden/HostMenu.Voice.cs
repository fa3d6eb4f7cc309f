/*
 * Draws the voice and player-control parts of the host menu with Unity's immediate-mode GUI: a
 * small voice-level line, the action and upgrade strip above the player cards, a per-player
 * volume, mute and noise-cut card, and the two icon buttons used for mute and suppression. The
 * voice views stamp Voice.PanelSeenAt while they are drawn, and voice levels are scaled against
 * the same full value derived from Cfg.VoiceLoudThreshold. Volume dragging spans several GUI
 * events, so the dragged player's id is kept in _vmDrag until the mouse is released. VoiceMod.Set
 * gets true as its last argument during a drag and false when a value is committed. The two icons
 * are built once from pixel shape tests by MakeIcon and cached in static fields. The spawn list is
 * built by a coroutine: PrepareSpawnList throttles the start and the callback clears the building
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        /// <summary>Voice level per player: a thin line with a coloured bar on it.</summary>
        private void VoiceLine(PlayerAvatar p, Rect r)
        {
            // Only the Repaint pass draws, so layout and input passes neither draw nor stamp
            // PanelSeenAt.
            if (Event.current.type != EventType.Repaint) return;
            Voice.PanelSeenAt = Time.unscaledTime;
            // A player without an id is looked up under the empty key; with no entry o stays null,
            // and only the background line and the threshold tick are drawn.
            Voice.ByPlayer.TryGetValue(Extras.SteamId(p) ?? "", out Voice.Info o);
            float thr = Cfg.VoiceLoudThreshold.Value;
            // Full scale is 1.6 times the threshold, at least 0.3, so the threshold tick normally
            // sits at 62.5 % of the width: a threshold of 0.25 gives full 0.4, while 0.1 gives
            // full 0.3 and the tick at about 33 %.
            float full = Mathf.Max(0.3f, thr * 1.6f);
            // The line is 2 px high, inset 6 px on the right and never narrower than 10 px.
            Rect line = new Rect(r.x, r.y + 1f, Mathf.Max(10f, r.width - 6f), 2f);
            // The caller's GUI.color is saved and restored at the end so later controls are not
            // tinted.
            Color c0 = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.12f);
            GUI.DrawTexture(line, Texture2D.whiteTexture);
            if (o != null)
            {
                // Red only when the level is strictly above the threshold; a level equal to it
                // stays green.
                GUI.color = o.Level > thr ? new Color(0.95f, 0.3f, 0.3f) : new Color(0.35f, 0.85f, 0.45f);
                // Fill width is Level divided by full, clamped to 0..1: a level of 0.2 with full
                // 0.4 fills half the line.
                GUI.DrawTexture(new Rect(line.x, line.y, line.width * Mathf.Clamp01(o.Level / full), line.height), Texture2D.whiteTexture);
            }
            GUI.color = new Color(1f, 0.25f, 0.25f);
            // The threshold tick is 1 px wide and reaches 1 px above and below the line.
            GUI.DrawTexture(new Rect(line.x + line.width * Mathf.Clamp01(thr / full) - 0.5f, line.y - 1f, 1f, line.height + 2f), Texture2D.whiteTexture);
            GUI.color = c0;
        }
        /// <summary>The player list in the panel: a slim strip with the player cards over the full width.</summary>
        private void DrawModPanelPlayers()
        {
            // Compact mode is forced for the panel and restored in the finally block, even if
            // drawing throws.
            bool comp = _compact; _compact = true;
            try
            {
                var me = Game.Me();
                GUILayout.BeginHorizontal();
                // Folding hides only the action and upgrade section; the player cards below are
                // still drawn.
                if (FoldButton(!_panelTopClosed)) _panelTopClosed = !_panelTopClosed;
                GUILayout.Label(Lang.T("Actions") + "  /  " + Lang.T("Upgrades"), _h2, GUILayout.Height(30));
                if (Tog("Slots of the players", MoreTools.SlotView.Value, 170)) MoreTools.SlotView.Value = !MoreTools.SlotView.Value;
                if (Button(_plOpen.Count > 0 ? "Fold everybody" : "Unfold everybody", Kind.Normal, GUILayout.Width(150)))
                {
                    // If any card is open, everything is folded; otherwise the key of every
                    // non-null player is added, opening them all.
                    if (_plOpen.Count > 0) _plOpen.Clear();
                    else foreach (var pl in _players) if (pl != null) _plOpen.Add(PKey(pl));
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                if (!_panelTopClosed)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.BeginVertical(_cardSt, GUILayout.Width(268));
                    GUILayout.BeginHorizontal();
                    // The two toggles act as a radio pair on _scopeSel.
                    if (Tog("Everyone", !_scopeSel, 104)) _scopeSel = false;
                    if (Tog("Only ticked", _scopeSel, 118)) _scopeSel = true;
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (Button("Tick all", Kind.Normal, GUILayout.Width(110)))
                    {foreach (var pl in _players) if (pl != null && !Game.IsLocal(pl)) Tick(pl, true);_scopeSel = true;}
                    // Unticking clears the selection but leaves the scope toggle as it is.
                    if (Button("Untick all", Kind.Normal, GUILayout.Width(124))) _sel.Clear();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (Button("Heal", Kind.Good, GUILayout.Width(76))) ForTargets(Actions.Heal, "Healed");
                    if (Button("Revive", Kind.Good, GUILayout.Width(78))) ForTargets(Actions.Revive, "Revived");
                    if (Button("Kill", Kind.Bad, GUILayout.Width(76))) ForTargets(Actions.Kill, "Killed");
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (Button("→ Truck", Kind.Info, GUILayout.Width(76))) ForTargets(q => Actions.ToTruck(q), "Sent to the truck:");
                    if (Button("→ Me", Kind.Info, GUILayout.Width(60)))
                    {
                        // Only successful teleports are counted; with no local player the loop is
                        // skipped and 0 is reported.
                        int n = 0;
                        if (me != null) foreach (var pl in Targets())
                            {if (pl == null || pl == me) continue; if (Game.TeleportPlayer(pl, me.transform.position + me.transform.forward * 1.5f, me.transform.rotation, "bring")) n++;}
                        Say($"Brought {n} player(s) to you");
                    }
                    if (Button("→ Extraction", Kind.Info, GUILayout.Width(94))) ForTargets(q => Actions.ToExtraction(q, SelectedEx()), "Sent to the extraction:");
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                    GUILayout.BeginVertical(_cardSt);
                    // The upgrade area gets the row width minus the 268 px action column and a 74
                    // px margin, with at least 210 px.
                    float w = Mathf.Max(210f, _rowWidth - 268f - 74f);
                    // Each chip takes 100 px plus spacing, so 104 px per column and never fewer
                    // than 2: a 900 px row gives 558 px and 5 columns.
                    int cols = Mathf.Max(2, Mathf.FloorToInt(w / 104f));
                    var names = Extras.UpgradeNames;
                    for (int i = 0; i < names.Length; i += cols)
                    {
                        GUILayout.BeginHorizontal();
                        for (int j = i; j < Mathf.Min(i + cols, names.Length); j++)
                        {
                            // In multi mode a chip is lit when it is in the set; in single mode
                            // only the chip at _upgIdx is lit.
                            bool on = _upgMulti ? _upgSel.Contains(names[j]) : _upgIdx == j;
                            if (MiniChip(Extras.Pretty(names[j]), on, UpgradeColour(names[j]), 100))
                            {if (_upgMulti && !_upgSel.Remove(names[j])) _upgSel.Add(names[j]); _upgIdx = j;}
                        }
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                        GUILayout.Space(2);
                    }
                    // _upgIdx has to stay a valid index into the names array, or this throws.
                    string sel = names[_upgIdx];
                    GUILayout.BeginHorizontal();
                    if (Tog(_upgMulti ? "Selecting several" : "Select several", _upgMulti, 130))
                    {_upgMulti = !_upgMulti; if (!_upgMulti) _upgSel.Clear();}
                    // many is evaluated once per draw and captured by both lambdas below.
                    bool many = _upgMulti && _upgSel.Count > 0;
                    if (Button("Give", Kind.Good, GUILayout.Width(72))) ForTargets(q =>
                    {
                        // The set is copied before iterating, and in multi mode the lambda reports
                        // success whatever each Upgrade call returns.
                        if (many) { foreach (string s in _upgSel.ToList()) Extras.Upgrade(q, s, _upgAmount); return true; }
                        return Extras.Upgrade(q, sel, _upgAmount);
                    }, "Upgraded");
                    if (Button("Take away", Kind.Warn, GUILayout.Width(96))) ForTargets(q =>
                        {
                            if (many) { foreach (string s in _upgSel.ToList()) Extras.Upgrade(q, s, -_upgAmount); return true; }
                            // Taking away uses the same call with the amount negated.
                            return Extras.Upgrade(q, sel, -_upgAmount);
                        }, "Downgraded");
                    // The shared _strong style keeps this colour until it is set again.
                    _strong.normal.textColor = UpgradeColour(sel);
                    // Shows the count in multi mode, otherwise the upgrade name, followed by the
                    // amount, e.g. "3 selected  x2".
                    string shown = (_upgMulti ? _upgSel.Count + " " + Lang.T("selected") : Lang.T(Extras.Pretty(sel))) + "  x" + _upgAmount;
                    GUILayout.Label(shown, Fit(_strong, shown, 150f), GUILayout.Width(156), GUILayout.Height(26));
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(4);
                // The cards go after the strip whether or not it is folded.
                PlayerCards(me, true);
            }
            finally { _compact = comp; }
        }

        /// <summary>A crossed-out speaker icon, drawn from real pixels.</summary>
        private static Texture2D MuteIcon()
        {
            // Unity's object truth test means a destroyed texture counts as missing and is
            // rebuilt.
            if (_icoMute) return _icoMute;
            _icoMute = MakeIcon(64, (x, y) =>
            {
                // The speaker is a rectangle from x 8 to 22 joined to a cone whose top and bottom
                // edges open by 0.86 px per px from x 22 to x 37.
                bool ear = x >= 8 && x <= 22 && y >= 22 && y <= 42;
                bool cone = x >= 22 && x <= 37 && y >= 22 - (x - 22) * 0.86f && y <= 42 + (x - 22) * 0.86f;
                // The sound waves are two ring bands around (38, 32), with radii 11 to 15 and 19.5
                // to 23.5, kept within ±0.95 rad to the right.
                float dx = x - 38, dy = y - 32, r = Mathf.Sqrt(dx * dx + dy * dy);
                bool wave = dx > 2 && Mathf.Abs(Mathf.Atan2(dy, dx)) < 0.95f &&
                            ((r >= 11 && r <= 15) || (r >= 19.5f && r <= 23.5f));
                float cross = Mathf.Abs(x - y) / 1.4142f;      // distance from the diagonal
                // The square keeps the slash 5 px inside each edge so it stops short of the
                // corners.
                bool square = x >= 5 && x <= 59 && y >= 5 && y <= 59;
                if (square && cross <= 3.2f) return 1f;        // the stroke on top
                if (square && cross <= 5.4f) return 0f;        // the under-cut around it
                // The stroke and its gap are tested before the speaker shapes, so the gap cuts
                // through the speaker; every other pixel outside those shapes is transparent.
                if (!(ear || cone || wave)) return 0f;
                return 1f;
            });
            return _icoMute;
        }
        /// <summary>A voice-visualiser: nine bars of varying height.</summary>
        private static Texture2D BarsIcon()
        {
            if (_icoBars) return _icoBars;
            // Bar heights in pixels; each bar is centred on y 32 and reaches half its height above
            // and below.
            int[] h = { 10, 20, 34, 24, 44, 30, 18, 34, 14 };
            _icoBars = MakeIcon(64, (x, y) =>
            {
                for (int i = 0; i < h.Length; i++)
                {
                    // Bar centres run from x 6 to x 58 in steps of 6.5, each bar about 4.4 px
                    // wide.
                    float cx = 6 + i * 6.5f;
                    if (Mathf.Abs(x - cx) <= 2.2f && Mathf.Abs(y - 32) <= h[i] * 0.5f) return 1f;
                }
                return 0f;
            });
            return _icoBars;
        }
        /// <summary>One icon from a shape test with 4x super sampling.</summary>
        private static Texture2D MakeIcon(int size, Func<float, float, float> inside)
        {
            // No mipmaps; the colour is white and only alpha carries the shape, so GUI.color tints
            // the icon when it is drawn.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Alpha is the mean of four sub-samples at quarter offsets, so a 0/1 shape test
                // yields 0, 0.25, 0.5, 0.75 or 1; two hits out of four give 0.5.
                float a = (inside(x + 0.25f, y + 0.25f) + inside(x + 0.75f, y + 0.25f) +
                           inside(x + 0.25f, y + 0.75f) + inside(x + 0.75f, y + 0.75f)) * 0.25f;
                // Pixels are stored row by row, and Unity's SetPixels reads row 0 as the bottom of
                // the texture.
                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }
            t.SetPixels(px);
            // Apply uploads the pixel array to the GPU; without it the texture would not show the
            // shape.
            t.Apply();
            return t;
        }
        /// <summary>A slim square button with an icon; the tip underneath shows what it does.</summary>
        private bool IconButton(Texture2D tex, bool on, Color onCol, float size, string tip)
        {
            // Reserves a fixed square of the given size in the layout.
            Rect r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            // Hover is shown only while the GUI is enabled.
            bool over = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                // The corner radius is 30 % of the size; an active button blends 35 % toward its
                // colour, and an idle one lightens a little more on hover.
                RFill(r, on ? Color.Lerp(_th.Row, onCol, 0.35f) : Color.Lerp(_th.Row, Color.white, over ? 0.12f : 0.05f), Mathf.RoundToInt(size * 0.3f));
                Color cs = GUI.color;
                GUI.color = on ? onCol : new Color(0.85f, 0.85f, 0.9f, over ? 0.95f : 0.6f);
                float pad = size * 0.16f;
                // The icon is inset by 16 % of the size on every side and scaled to fit.
                GUI.DrawTexture(new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad), tex, ScaleMode.ScaleToFit, true);
                GUI.color = cs;
            }
            TipLast(tip);
            // An invisible button over the drawn square takes the click and returns true on it.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Tip for the mute icon: only for you, or as host for everyone with the mod.</summary>
        private static string TipMute(bool mute) => !Game.IsHost() ? (!mute ? "Mute this player only for you. The others still hear him." : "Muted only for you. Click: unmute.") : (!mute ? "Mute this player for you and everyone with Lobby Warden." : "Muted for you and everyone with Lobby Warden. Click: unmute.");
        /// <summary>Tip for the voice bars icon: cut the noise of the recording.</summary>
        private static string TipSup(bool sup) => !Game.IsHost() ? (!sup ? "Voice suppression for this player, only for you: noise, clicks and fans taken out, the voice kept natural." : "Voice suppression on for this player, only for you. Click: off.") : (!sup ? "Voice suppression for this player: noise, clicks and fans taken out for you and everyone with Lobby Warden, the voice kept natural." : "Voice suppression on for this player (the voice is kept natural). Click: off.");
        /// <summary>Volume, mute and noise cut per player; the host's settings reach everyone with the mod.</summary>
        private void VoiceModCard()
        {
            // The host check is read once here and captured by the card's drawing lambda.
            bool host = Game.IsHost();
            Card("Voice per player", () =>
            {
                Voice.PanelSeenAt = Time.unscaledTime;
                // Sampling runs each time the card is drawn.
                VoiceMod.Sample();
                // If a drag is still recorded but the left button is up, the release was missed;
                // the last value is committed with false and the drag ends. The name falls back to
                // the id when the player has left.
                if (_vmDrag != null && !Input.GetMouseButton(0))
                {
                    var o = VoiceMod.Of(_vmDrag);
                    var op = _players.FirstOrDefault(q => q != null && Extras.SteamId(q) == _vmDrag);
                    VoiceMod.Set(_vmDrag, o?.Pct ?? 100, o?.Mute == true, o?.Suppress == true, op != null ? Game.NameOf(op) : _vmDrag, false);
                    _vmDrag = null;
                }
                Hint("Drag the red line to set how loud a player is (100 % = normal).");
                if (host)
                {
                    Hint("Works for: you, and every player who runs Lobby Warden.");
                    Hint("Does not work for: players without Lobby Warden. They still hear this player as before.");
                }
                else
                {
                    Hint("Works only for you. Nobody else hears a difference.");
                    Hint("What the host set for everybody stays on top of it.");
                }
                // n counts the players listed, so the alone hint shows only when none qualify.
                int n = 0;
                foreach (var p in _players)
                {
                    if (p == null || Game.IsLocal(p)) continue;
                    // Players without an id are skipped because every voice setting is keyed by
                    // it.
                    string id = Extras.SteamId(p); if (string.IsNullOrEmpty(id)) continue;
                    n++;
                    var o = VoiceMod.Of(id);
                    int pct = o?.Pct ?? 100; bool mute = o?.Mute == true; bool sup = o?.Suppress == true;
                    string pName = Game.NameOf(p);
                    GUILayout.BeginHorizontal();
                    // A fresh style per row keeps the player colour from changing the shared _h2
                    // style.
                    var nstyle = new GUIStyle(Fit(_h2, pName, 170f)); nstyle.normal.textColor = MoreTools.ColourOf(p);
                    GUILayout.Label(pName, nstyle, GUILayout.Width(176), GUILayout.Height(34));
                    // the coloured bar moves the slider itself: click or drag on it, nothing more to press
                    Rect bar = GUILayoutUtility.GetRect(240, 34, GUILayout.Width(240), GUILayout.Height(34));
                    DrawVoiceBars(bar, id, pct, mute);
                    Event ev = Event.current;
                    // A left click on the bar starts the drag and consumes the event, which turns
                    // its type into Used; the next check accepts Used so that the click itself
                    // already sets a value.
                    if (ev.type == EventType.MouseDown && ev.button == 0 && bar.Contains(ev.mousePosition)) { _vmDrag = id; ev.Use(); }
                    if (_vmDrag == id && (ev.type == EventType.MouseDrag || ev.type == EventType.MouseDown || ev.type == EventType.Used))
                    {
                        // The x position maps to 0 to 200 % in steps of 5: on a 240 px bar, 60 px
                        // in gives 60/240*200 = 50, and the middle gives 100.
                        int np = Mathf.Clamp(Mathf.RoundToInt((ev.mousePosition.x - bar.x) / bar.width * 200f / 5f) * 5, 0, 200);
                        // Only a changed value is sent; true marks it as a value still being
                        // dragged.
                        if (np != pct) { VoiceMod.Set(id, np, mute, sup, pName, true); pct = np; }
                        if (ev.type == EventType.MouseDrag) ev.Use();
                    }
                    // letting go sends the value to the others; while dragging it stays local
                    if (_vmDrag == id && ev.rawType == EventType.MouseUp) { _vmDrag = null; VoiceMod.Set(id, pct, mute, sup, pName, false); }
                    TipLast(host ? "Drag: volume of this player (for you and everyone with Lobby Warden). 100 % in the middle, 0 % left, 200 % right." : "Drag: volume of this player, only for you. 100 % in the middle, 0 % left, 200 % right.");
                    // A muted player shows the word muted instead of the percentage.
                    GUILayout.Label(mute ? Lang.T("muted") : pct + " %", new GUIStyle(_h2) { alignment = TextAnchor.MiddleCenter }, GUILayout.Width(70), GUILayout.Height(34));
                    // mute and voice suppression: small square buttons with a crisp icon
                    if (IconButton(MuteIcon(), mute, MuteRed, 34, TipMute(mute))) VoiceMod.Set(id, pct, !mute, sup, pName, false);
                    GUILayout.Space(4);
                    if (IconButton(BarsIcon(), sup, SuppressBlue, 34, TipSup(sup))) VoiceMod.Set(id, pct, mute, !sup, pName, false);
                    GUILayout.Space(4);
                    // Reset appears only when the player has an entry of his own, and sets 100 %,
                    // unmuted and without suppression.
                    if (o != null && Button("Reset", Kind.Normal, GUILayout.Width(80), GUILayout.Height(30))) VoiceMod.Set(id, 100, false, false, pName, false);
                    var hh = VoiceMod.ByHost(id);
                    // The host's setting is mentioned only when it differs from the default of 100
                    // %, unmuted and unsuppressed.
                    if (hh != null && (hh.Mute || hh.Suppress || hh.Pct != 100)) GUILayout.Label(Lang.T(hh.Mute ? "muted by the host" : "set by the host"), _hint, GUILayout.Height(30));
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.Space(2);
                }
                if (n == 0) Hint("You are alone in here.");
            });
        }
        /// <summary>Recent voice levels as coloured bars, the 100 % mark and the red volume line; muted players get grey bars.</summary>
        private void DrawVoiceBars(Rect r, string id, int pct, bool mute)
        {
            if (Event.current.type != EventType.Repaint) return;
            RFill(r, Color.Lerp(_th.Row, Color.black, 0.25f), 8);
            {
                float thr = Cfg.VoiceLoudThreshold.Value;
                float full = Mathf.Max(0.3f, thr * 1.6f);
                // 28 bars share the width less 6 px padding on each side.
                int n = 28; float bw = (r.width - 12f) / n;
                for (int i = 0; i < n; i++)
                {
                    // Each history value is scaled by the same full value as in VoiceLine and
                    // clamped to 0..1.
                    float v = Mathf.Clamp01(VoiceMod.Hist(id, i) / full);
                    // A bar is at least 3 px tall, so silence still shows a row of dots.
                    float bh = Mathf.Max(3f, v * (r.height - 8f));
                    // Each bar takes the middle 60 % of its slot (at least 2 px) and is centred
                    // vertically.
                    Rect b = new Rect(r.x + 6f + i * bw + bw * 0.2f, r.center.y - bh * 0.5f, Mathf.Max(2f, bw * 0.6f), bh);
                    // A radius of half the shorter side rounds each bar into a pill.
                    RFill(b, mute ? new Color(0.5f, 0.5f, 0.55f, 0.6f) : new Color(0.42f, 0.36f, 1f, 1f),
                          Mathf.RoundToInt(Mathf.Min(b.width, b.height) * 0.5f));
                }
                // 0 to 200 % spans the whole bar, so 100 % is the middle and 150 % sits at three
                // quarters.
                float mx = r.x + r.width * (pct / 200f);
                // Markings: 100 % in the middle of the bar, the red line of the volume above it
                Color c0 = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.25f);
                GUI.DrawTexture(new Rect(r.x + r.width * 0.5f - 0.5f, r.y + 4f, 1f, r.height - 8f), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.25f, 0.25f, 1f);
                GUI.DrawTexture(new Rect(mx - 1.5f, r.y + 1f, 3f, r.height - 2f), Texture2D.whiteTexture);
                GUI.color = c0;
            }
        }
        /// <summary>
        /// The same mute and suppression buttons as in the voice card, for a player card: 26 px in
        /// the panel, 30 px elsewhere; the local player and players without an id get none.
        /// </summary>
        private void PlayerVoiceIcons(PlayerAvatar p, bool panel)
        {
            if (p == null || Game.IsLocal(p)) return;
            string id = Extras.SteamId(p); if (string.IsNullOrEmpty(id)) return;
            var o = VoiceMod.Of(id);
            int pct = o?.Pct ?? 100; bool mute = o?.Mute == true; bool sup = o?.Suppress == true;
            float sz = panel ? 26 : 30;
            string pName = Game.NameOf(p);
            if (IconButton(MuteIcon(), mute, MuteRed, sz, TipMute(mute))) VoiceMod.Set(id, pct, !mute, sup, pName, false);
            GUILayout.Space(2);
            if (IconButton(BarsIcon(), sup, SuppressBlue, sz, TipSup(sup))) VoiceMod.Set(id, pct, mute, !sup, pName, false);
        }
        /// <summary>Builds the spawn list in the background, step by step in a coroutine.</summary>
        private void StartSpawnList()
        {
            // The flag keeps a second coroutine from starting while one is still building.
            if (_spawnBuilding) return;
            _spawnBuilding = true; _spawnReloadAt = Time.unscaledTime;
            // When the build finishes, a null result becomes an empty list, _shownKey is reset to
            // the empty key, and the flag is cleared.
            StartCoroutine(Spawner.BuildSteps(l => { _spawnList = l ?? new List<Spawner.Entry>(); _shownKey = ""; _spawnBuilding = false; }));
        }
        /// <summary>Get the list in the background once you are in a level.</summary>
        private void PrepareSpawnList()
        {
            // A rebuild starts only while the list is missing or empty, none is running, a level
            // is loaded and 5 s have passed since the last start, so an empty result is retried
            // every 5 s.
            if (_spawnList == null || _spawnList.Count == 0)
                if (!_spawnBuilding && Game.InLevel() && Time.unscaledTime - _spawnReloadAt > 5f) StartSpawnList();
        }
    }
}
