using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace LobbyWarden
{
    // Host menu — native IMGUI
    internal partial class HostMenu : MonoBehaviour
    {
        internal static bool IsOpen;
        private bool _compact;
        private GUIStyle _btnSmall, _togSmall, _nameBig;
        private GUIStyle _win, _lbl, _h1, _h2, _hint, _field, _btnText, _small, _tag, _tog, _cardTitle,
                         _secTitle, _strong, _tipSt;
        private Texture2D _tWin, _tField, _tCard;
        private GUIStyle _cardSt;
        private bool _tipKickBanOnly;
        private string _modKey;
        private float _modAskedAt;
        private bool _modBan;
        private bool _open;
        // fixed base page size
        private const float FixedW = 1100f, FixedH = 700f;
        private bool _rectLoaded;
        private bool _modPanelOpen;
        private float _rowWidth;
        private Vector2 _modScroll;
        private string _modPanelKey;
        private float _modPanelAskedAt;
        private Vector2 _scroll;       // whole-page vertical scroll
        private Rect _pageView;        // scrollable area screen rect
        private Rect _pageContent;     // full unclipped page rect (for the custom scrollbar)
        private float _fitW;           // measured extra width needed so tabs/chips/labels fit
        private bool _userSized;       // user dragged the scrollbar to choose the width
        private bool _hbar;            // draw horizontal scrollbar? (reserve its height)
        private bool _tipForce;        // force a tooltip visible (button navigation)
        private float _playersAt;
        private Teleporter _tp;
        private CursorLockMode _prevLock;
        private bool _prevVisible;
        private bool _resizing;
        private ConfigEntry<KeyCode> _rebind;
        private bool _rebindMenu;   // which hotkey is being rebound
        private int _playersSub;
        private int _upgIdx;
        private bool _upgMulti;
        private int _reviveAt;
        private ExtractionPoint _selEx;
        private static FieldInfo _optType, _optVal;
        private static bool _optFail;

        // advanced slider drag state
        private float _dragStartX, _dragStartV, _dragTrack;
        private GUIStyle _needSt;

        private bool _scopeSel;

        private float _lvlAt;
        private bool _guestAllowed;

        // Overlays
        private GUIStyle _ovA, _ovB;
        private int _ovBig, _ovSmall;
        private float _ovW;
        private bool _ovDrag;
        private Vector2 _ovDragOff;

        // resize the add-to-level dialog by dragging its bottom-right corner
        private bool _modResizing;
        private Game.LevelEntry _pendingLevel;
        private float _levelsTryAt;

        private List<Spawner.Entry> _spawnList;   // cached spawnable catalog
        private bool _spawnReload;
        private bool _spawnSearchFocus;
        private int _shownTotal;
        private int _roundSub;
        private int _tpDest;
        private bool _spawnMulti;

        // in-game options editing
        private int _setSub;                                   // which setting group is shown
        private List<ConfigEntryBase> _allEntries;             // every editable config entry, in order
        private bool _langOpen;   // language dropdown expanded
        private List<string> _profList;
        private const float TileH = 48f, TileGap = 8f;
        private GUIStyle _strongC;

        // options search
        private Vector2 _optSearchScroll;
        private static List<Found> _autoFound;
        private bool _conflictLogged;
        private static bool _conflictHudShown;
        private float _hudUntil;   // keep a hint bubble visible until this time
        // flow-layout width accounting for the next chip
        private float _flowAvail, _flowUsed;
        private const float FlowLabelW = 92f;

        private bool _gAny, _gCart, _gFull, _gVal, _gOth;
        private bool _gEx;
        private float _gAt;

        private static Color Col(float r, float g, float b, float a = 1f) { return new Color(r, g, b, a); }

        // ---- themes ----
        // Pastel pulls the chroma down and lifts value toward white.
        private static Color Pastel(Color c, float t) {
            float h, s, v; Color.RGBToHSV(c, out h, out s, out v);
            // At t=1 saturation drops to 38% and value moves 55% of the way to white; t=0 leaves
            // the colour as it is.
            s *= 1f - 0.62f * t; v = Mathf.Lerp(v, 1f, 0.55f * t);
            return Color.HSVToRGB(h, s, v);
        }
        // Lighter raises the value toward a mid/light surface and desaturates a little.
        private static Color Lighter(Color c, float t) {
            float h, s, v; Color.RGBToHSV(c, out h, out s, out v);
            // Value only goes up, to at least 0.44 at t=1; a surface already lighter keeps its
            // value.
            v = Mathf.Lerp(v, Mathf.Max(v, 0.44f), t);   // guaranteed mid/light surface
            // At t=1 saturation keeps 60%.
            s *= 1f - 0.4f * t;
            return Color.HSVToRGB(h, s, v);
        }

        private static Theme MakeTheme(string name, Color bg0, Color accent0, Color alt0, float pastel, float light) {
            Color bg = Lighter(bg0, light);                 // lighter surface, hue kept
            Color accent = Pastel(accent0, pastel), alt = Pastel(alt0, pastel);
            return new Theme {
                Name = name, Bg = bg, Accent = accent, Alt = alt,
                Card = Color.Lerp(bg, Color.white, 0.05f), Row = Color.Lerp(bg, Color.white, 0.11f),
                Line = Color.Lerp(bg, accent, 0.4f),
                Text = Col(0.96f, 0.97f, 0.95f), Dim = Col(0.72f, 0.74f, 0.74f),
                Good = Pastel(Col(0.42f, 0.92f, 0.45f), pastel * 0.8f),
                Info = Pastel(Col(0.40f, 0.78f, 1f), pastel * 0.8f),
                Warn = Pastel(Col(1f, 0.62f, 0.25f), pastel * 0.8f),
                Bad = Pastel(Col(1f, 0.40f, 0.38f), pastel * 0.8f)
            };
        }

        // theme bases: name, then bg / accent / alt
        private static ThemeBase TB(string n, Color bg, Color a, Color alt) {
            return new ThemeBase { Name = n, Bg = bg, Accent = a, Alt = alt };
        }

        // ---- rounded vector fills ----
        // An anti-aliased rounded square of the given radius and colour.
        private static Texture2D RoundTexture(int r, Color c) {
            // Side is 2r+2: r pixels per corner plus a 2px middle band, which the 9-slice border
            // of r stretches to any rect size.
            int size = 2 * r + 2;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float px_ = x + 0.5f, py_ = y + 0.5f;
                    // Clamping the pixel centre into the inner square gives the nearest point of
                    // the core, so straight edges measure distance 0 and only the corners curve.
                    float cx = Mathf.Clamp(px_, r, size - r), cy = Mathf.Clamp(py_, r, size - r);
                    float dist = Mathf.Sqrt((px_ - cx) * (px_ - cx) + (py_ - cy) * (py_ - cy));
                    // Alpha is coverage: full one half-pixel inside the radius, zero one
                    // half-pixel outside it, a 1px anti-aliased edge. For r=10 a pixel 10.5 from
                    // the nearest corner centre gets 0, one at 9.5 gets 1.
                    float a = Mathf.Clamp01(r - dist + 0.5f);     // 0 at corner, 1 in body
                    px[y * size + x] = new Color(c.r, c.g, c.b, c.a * a);
                }
            t.SetPixels(px); t.Apply();
            return t;
        }
        private void PickTheme() {
            string tn = Cfg.Theme.Value;
            // An unknown or missing theme name falls back to the first theme, so Themes must never
            // be empty.
            ThemeBase tb = Themes.FirstOrDefault(x => string.Equals(x.Name, tn, StringComparison.OrdinalIgnoreCase)) ?? Themes[0];
            // Pastel and light amounts are clamped to 0..1 because they are used as lerp and scale
            // weights.
            _th = MakeTheme(tb.Name, tb.Bg, tb.Accent, tb.Alt, Mathf.Clamp01(Cfg.ThemePastel.Value), Mathf.Clamp01(Cfg.ThemeLight.Value));
        }

        // sliced (9-slice) white round texture for this corner radius (cached)
        private static GUIStyle RoundStyle(int r) {
            GUIStyle st;
            Texture2D t;
            // Both the style and its texture are checked, because Unity can destroy the texture
            // while the cached style still points at it.
            if (_roundSt.TryGetValue(r, out st) && st != null && _roundTex.TryGetValue(r, out t)
                && t != null) return st;
            // the texture is missing or destroyed: recreate it and repoint the style at it
            t = RoundTexture(r, Color.white); _roundTex[r] = t;
            st = new GUIStyle { border = new RectOffset(r, r, r, r) };
            st.normal.background = t; _roundSt[r] = st;
            return st;
        }


        // Rounded fill via a 9-slice background: slice sides == radius, so corners have that
        // radius in BOTH axes at any rect size. Draws only on Repaint and reuses the cached
        // rounded style (no per-call texture allocation).
        private static void RFill(Rect rect, Color c, int radius) {
            // Only Repaint draws; layout and input events would otherwise draw a second time or do
            // extra work.
            if (Event.current.type != EventType.Repaint) return;
            // Radius is held between 2 and half the rect's shorter side, so opposite slices never
            // overlap. A 30x20 rect asked for 17 gets 10.
            int r = Mathf.Clamp(radius, 2, Mathf.Max(2,
                Mathf.FloorToInt(Mathf.Min(rect.width, rect.height) / 2f)));
            Color prev = GUI.color;
            // Multiplying by the current GUI alpha keeps fills faded inside a disabled or
            // translucent group.
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);   // tint multiplied by current alpha
            RoundStyle(r).Draw(rect, GUIContent.none, false, false, false, false);
            // GUI.color is global, so it is put back for whatever draws next.
            GUI.color = prev;
        }

        // rounded line-colored backing with the fill inset → a crisp outline
        private static void ROutline(Rect rect, Color fill, Color line, int radius) {
            RFill(rect, line, radius);
            // The fill is inset 1.5px on each side (3px less in total) with a radius one smaller,
            // so the line colour shows as an even ring around the corners as well.
            RFill(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width - 3f, rect.height - 3f), fill, radius - 1);
        }

        private void Awake() {
            // Teleporter lives on the menu's own object.
            _tp = gameObject.AddComponent<Teleporter>();
        }

        private static Texture2D Tex(Color c) {
            Texture2D t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c); t.Apply();
            return t;
        }

        // The configured theme's accent.
        internal static Color ThemeAccent() {
            // Any failure in reading config or building the theme returns a fixed light accent, so
            // callers always get a colour.
            try {
                string tn = Cfg.Theme.Value;
                ThemeBase tb = Themes.FirstOrDefault(x => string.Equals(x.Name, tn, StringComparison.OrdinalIgnoreCase)) ?? Themes[0];
                return MakeTheme(tb.Name, tb.Bg, tb.Accent, tb.Alt,
                    Mathf.Clamp01(Cfg.ThemePastel.Value), Mathf.Clamp01(Cfg.ThemeLight.Value)).Accent;
            } catch { return new Color(0.85f, 0.80f, 1f); }
        }

        private void BuildStyles() {
            // Fit and description caches hold copies of old styles, so they are cleared before new
            // styles are built.
            _fitCache.Clear();   // styles change, so cached copies go stale
            _descCache.Clear();
            PickTheme();
            // destroy the textures of the previous build before making new ones
            if (_tWin) UnityEngine.Object.Destroy(_tWin);
            if (_tField) UnityEngine.Object.Destroy(_tField);
            if (_tCard) UnityEngine.Object.Destroy(_tCard);
            { Color bgA = _th.Bg; bgA.a = Plugin.UiOpacity.Value; _tWin = RoundTexture(24, bgA); }  // rounded bg with configured alpha
            _tField = RoundTexture(9, Color.Lerp(_th.Bg, Color.black, 0.3f));   // darker rounded field
            _tCard = RoundTexture(16, _th.Card);   // lighter rounded card
            // ---- rounded card container ----
            _cardSt = new GUIStyle(GUI.skin.box);
            _cardSt.padding = new RectOffset(16, 16, 12, 14);
            _cardSt.margin = new RectOffset(0, 0, 6, 6);
            // Border equals the texture radius of 16, so card corners stay round at any size.
            _cardSt.border = new RectOffset(16, 16, 16, 16);
            _cardSt.normal.background = _tCard;

            _win = new GUIStyle(GUI.skin.window);
            _win.normal.background = _tWin; _win.onNormal.background = _tWin;
            // Window title text is made clear so the built-in caption never shows.
            _win.normal.textColor = Color.clear; _win.onNormal.textColor = Color.clear;
            _win.padding = new RectOffset(0, 0, 0, 0);
            _win.border = new RectOffset(24, 24, 24, 24);

            _lbl = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = false, richText = false };
            _lbl.normal.textColor = _th.Text;
            _h1 = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold }; _h1.normal.textColor = _th.Dim;
            _h2 = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold }; _h2.normal.textColor = _th.Alt;
            _hint = new GUIStyle(_lbl) { fontSize = 12, wordWrap = true }; _hint.normal.textColor = _th.Dim;
            _small = new GUIStyle(_lbl) { fontSize = 12 }; _small.normal.textColor = _th.Dim;
            _btnText = new GUIStyle(_lbl) { alignment = TextAnchor.MiddleCenter, fontSize = 13,
                fontStyle = FontStyle.Bold, padding = new RectOffset(10, 10, 6, 6), stretchWidth = true };
            _secTitle = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _strong = new GUIStyle(_lbl) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _tipSt = new GUIStyle(_hint); _tipSt.normal.textColor = _th.Text;
            _cardTitle = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold };
            _cardTitle.normal.textColor = Color.Lerp(_th.Text, _th.Accent, 0.3f);
            _tag = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _tag.normal.textColor = _th.Info;
            _tog = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip };

            _field = new GUIStyle(GUI.skin.textField) { fontSize = 14 };
            _field.normal.background = _tField; _field.focused.background = _tField; _field.hover.background = _tField;
            _field.normal.textColor = _th.Text; _field.focused.textColor = _th.Accent; _field.hover.textColor = _th.Text;
            _field.padding = new RectOffset(10, 10, 6, 6);
            // 9 matches the field texture radius.
            _field.border = new RectOffset(9, 9, 9, 9);   // round the box itself, matching controls
        }

        private static void Fill(Rect r, Color c) {
            Color prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }
        private static void Frame(Rect r, Color c) {
            Fill(new Rect(r.x, r.y, r.width, 1), c); Fill(new Rect(r.x, r.yMax - 1, r.width, 1), c);
            Fill(new Rect(r.x, r.y, 1, r.height), c); Fill(new Rect(r.xMax - 1, r.y, 1, r.height), c);
        }

        private Color KindColor(Kind k) {
            switch (k) {
                case Kind.Good: return _th.Good;
                case Kind.Info: return _th.Info;
                case Kind.Warn: return _th.Warn;
                case Kind.Bad: return _th.Bad;
                case Kind.Accent: return _th.Accent;
                default: return _th.Text;
            }
        }

        // ---- controls ----
        private int UpgradeTotal(PlayerAvatar p) {
            int total = 0;
            try {
                foreach (string n in Extras.UpgradeNames) total += Extras.UpgradeLevel(p, n);
            } catch { }
            return total;
        }

        // Core button: themed pill, accent-tinted by kind
        private bool Button(string label, Kind kind = Kind.Normal, params GUILayoutOption[] o) {
            return ButtonCore(label, KindColor(kind), kind == Kind.Normal, o);
        }
        private bool ButtonCol(string label, Color c, params GUILayoutOption[] o) {
            return ButtonCore(label, c, false, o);
        }

        // bigger name label (persisted style)
        private GUIStyle NameBig() {
            if (_nameBig == null)
                _nameBig = new GUIStyle(_h2) { fontSize = 20, fontStyle = FontStyle.Bold };
            return _nameBig;
        }
        // In Compact mode use a smaller button font+padding so fewer labels truncate.
        private GUIStyle BtnStyle() {
            if (!_compact) return _btnText;
            if (_btnSmall == null)
                _btnSmall = new GUIStyle(_btnText) { fontSize = 11, padding = new RectOffset(6, 6, 3, 3) };
            return _btnSmall;
        }

        // Shrink-to-fit (never changes width, so no reflow). Cached per label+width+min so
        // frame-changing labels don't allocate a style every frame.
        private GUIStyle Fit(GUIStyle baseSt, string text, float width, int min = 9) {
            // Only these known base styles are cached. Others get key null and a new style on
            // every call, since a style alone has no stable identity for a key.
            int kind = baseSt == _lbl ? 1 : baseSt == _hint ? 2 : baseSt == _btnText ? 3
                : baseSt == _btnSmall ? 4 : baseSt == _strong ? 5 : 0;
            string key = kind == 0 ? null
                : kind + "|" + baseSt.fontSize + "|" + min + "|" + Mathf.RoundToInt(width) + "|" + text;
            GUIStyle cached;
            if (key != null && _fitCache.TryGetValue(key, out cached) && cached != null) {
                // The cached copy takes the caller's current text colour, since callers change
                // colours after fitting.
                cached.normal.textColor = baseSt.normal.textColor;
                return cached;
            }
            int start = baseSt.fontSize > 0 ? baseSt.fontSize : 13;
            // candidate with same font, no wrap
            GUIStyle t = new GUIStyle(baseSt) { wordWrap = false };
            var gc = new GUIContent(text);
            int size = start;
            // Steps down one point at a time until the text fits. If nothing fits, it stops at min
            // and the text may still overflow and clip.
            for (; size > min; size--) {
                t.fontSize = size;
                if (t.CalcSize(gc).x <= width) break;
            }
            t.fontSize = size;
            if (key != null) {
                // Clearing everything once past 1500 entries keeps memory bounded even with labels
                // that change every frame.
                if (_fitCache.Count > 1500) _fitCache.Clear();   // bound memory on long sessions
                _fitCache[key] = t;
            }
            return t;
        }

        // Description text for the toggle row: one line if it fits (shrunk down to 11 at most),
        // otherwise a wrapped style whose font is reduced until the text fits in 27px height.
        private GUIStyle DescStyle(string desc, float width) {
            string key = _hint.fontSize + "|" + Mathf.RoundToInt(width) + "|" + desc;
            GUIStyle hit;
            if (_descCache.TryGetValue(key, out hit) && hit != null) return hit;
            int full = _hint.fontSize > 0 ? _hint.fontSize : 12;
            var gc = new GUIContent(desc);
            // 1) one line, shrunk only if needed
            GUIStyle one = new GUIStyle(_hint) { wordWrap = false };
            GUIStyle t = null;
            // One line may shrink only to 11; smaller single-line text is judged less readable
            // than wrapping.
            for (int size = full; size >= 11; size--) {
                one.fontSize = size;
                if (one.CalcSize(gc).x <= width) { t = one; break; }
            }
            if (t == null) {
                // 2) wrapped: CalcHeight is exact for wrapped text, so shrink until it fits
                var fit = new GUIStyle(_hint) { wordWrap = true, fontSize = full };
                int size = full;
                for (; size > 9; size--) {
                    fit.fontSize = size;
                    // 27px holds about two wrapped lines at the hint size. Below 9 it stops
                    // shrinking even if the text is still taller.
                    if (fit.CalcHeight(gc, width) <= 27f) break;
                }
                fit.fontSize = size;
                t = fit;
            }
            // The description colour follows the current hint colour before caching.
            t.normal.textColor = _hint.normal.textColor;
            if (_descCache.Count > 1500) _descCache.Clear();
            _descCache[key] = t;
            return t;
        }

        // The width this label needs in the given style; memoised likewise.
        private float TextNeed(GUIStyle st, string label) {
            // Padding is in the key because CalcSize includes it, so compact and normal button
            // styles measure differently.
            string key = st.fontSize + "|" + st.padding.horizontal + "|" + label;
            float cached;
            if (_needCache.TryGetValue(key, out cached)) return cached;
            float need = st.CalcSize(new GUIContent(label)).x;
            if (_needCache.Count > 2000) _needCache.Clear();   // stays small in practice
            _needCache[key] = need;
            return need;
        }

        // Widen a label's explicit Width option to what it needs, so its background bounds the text.
        // GUILayoutOption has no public getter, so read its private (type,value) once via reflection;
        // on any failure (field rename) the original options pass through unchanged.
        private GUILayoutOption[] Widen(GUIStyle st, string label, GUILayoutOption[] o) {
            // After one failure reflection is never tried again, and the options are used as
            // given.
            if (o == null || o.Length == 0 || _optFail) return o;
            try {
                if (_optType == null) {
                    _optType = typeof(GUILayoutOption).GetField("type", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    _optVal = typeof(GUILayoutOption).GetField("value", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (_optType == null || _optVal == null) { _optFail = true; return o; }
                }
                for (int i = 0; i < o.Length; i++) {
                    if (o[i] == null) continue;
                    int t = Convert.ToInt32(_optType.GetValue(o[i]));
                    // Only the first Width option is looked at; options of any other kind are
                    // skipped.
                    if (t != 0) continue;   // 0 = Width
                    float w = Convert.ToSingle(_optVal.GetValue(o[i]));
                    // 16px is added for the rounded ends. A label needing 84px in a Width(90) slot
                    // gets widened to 100.
                    float need = TextNeed(st, label) + 16f;
                    if (need <= w) return o;  // already fits
                    // The caller's array is cloned instead of edited, since params arrays or
                    // static option arrays may be reused.
                    GUILayoutOption[] n = (GUILayoutOption[])o.Clone();
                    n[i] = GUILayout.Width(Mathf.Ceil(need));
                    return n;
                }
            } catch { _optFail = true; }
            return o;
        }

        private bool ButtonCore(string label, Color c, bool normal, GUILayoutOption[] o) {
            label = Lang.T(label);
            GUIStyle st = BtnStyle();
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), st, Widen(st, label, o));
            // Hover is false while the GUI is disabled, so disabled controls never light up.
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint) {
                float amt = normal ? 0.06f : 0.20f;              // resting tint
                Color f = Color.Lerp(_th.Row, c, hover ? amt + 0.16f : amt);
                Color line = normal ? _th.Line : Color.Lerp(_th.Row, c, 0.7f);   // resting outline
                if (!GUI.enabled) { f.a *= 0.5f; line.a *= 0.5f; c.a *= 0.4f; }
                ROutline(r, f, hover ? c : line, 17);
                // 14px of horizontal room is left for the rounded ends, so fitted text never
                // touches the outline.
                GUIStyle fit = Fit(st, label, r.width - 14f);
                fit.normal.textColor = normal ? _th.Text : Color.Lerp(c, Color.white, 0.22f);
                fit.Draw(r, new GUIContent(label), false, false, false, false);
            }
            // An invisible button over the drawn rect handles the click on every event type, while
            // drawing happens only on Repaint.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }
        // chip / pill
        private bool Chip(string label, bool on, params GUILayoutOption[] o) {
            label = Lang.T(label);
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, Widen(_btnText, label, o));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint) {
                Color fill = on ? Color.Lerp(_th.Row, _th.Accent, 0.5f) : Color.Lerp(_th.Row, Color.white, hover ? 0.1f : 0f);
                ROutline(r, fill, on ? _th.Accent : _th.Line, 17);   // accent outline when on
                GUIStyle fit = Fit(_btnText, label, r.width - 14f);
                fit.normal.textColor = !GUI.enabled ? _th.Dim : (on ? _th.Accent : _th.Text);
                fit.Draw(r, new GUIContent(label), false, false, false, false);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }
        // chip with a per-chip accent colour
        private bool ChipCol(string label, bool on, Color c, params GUILayoutOption[] o) {
            // Unlike Chip, this label is not passed through Lang.T, so callers give text that is
            // already final.
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, Widen(_btnText, label, o));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint) {
                Color fill = on ? Color.Lerp(_th.Row, c, 0.5f) : Color.Lerp(_th.Row, Color.white, hover ? 0.1f : 0f);
                ROutline(r, fill, on ? c : _th.Line, 17);   // chip colour outline when on
                GUIStyle fit = Fit(_btnText, label, r.width - 14f);
                fit.normal.textColor = !GUI.enabled ? _th.Dim
                    : (on ? Color.Lerp(c, Color.white, 0.25f) : _th.Text);
                fit.Draw(r, new GUIContent(label), false, false, false, false);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // Tonal chip: fill tinted by its hue, label dark when the fill is too light to read
        // white on it.
        private bool ChipTone(string label, bool on, Color c, params GUILayoutOption[] o) {
            label = Lang.T(label);
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, Widen(_btnText, label, o));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint) {
                // ON takes the strongest tint, hover a bit more than resting
                Color fill = Color.Lerp(_th.Row, c, on ? 0.60f : (hover ? 0.38f : 0.26f));
                // white border while on, else the hue outline
                ROutline(r, fill, on ? Color.white : c, 17);
                GUIStyle fit = Fit(_btnText, label, r.width - 14f);
                // Weighted luminance 0.3/0.59/0.11. Above 0.6 the label turns near-black; white on
                // a fill that light would be hard to read.
                float lum = fill.r * 0.3f + fill.g * 0.59f + fill.b * 0.11f;   // fill luminance
                fit.normal.textColor = !GUI.enabled ? _th.Dim
                    : (lum > 0.6f ? new Color(0.05f, 0.05f, 0.07f) : Color.white);
                fit.Draw(r, new GUIContent(label), false, false, false, false);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }


        // ---- toggle switch: pill + sliding knob (distinct from buttons/chips) ----
        private bool Switch(string title, string desc, bool value) {
            title = Lang.T(title); desc = Lang.T(desc);
            // Rows with a description are 52px tall, rows without 34px; the label and description
            // positions below depend on these heights.
            float rowH = string.IsNullOrEmpty(desc) ? 34f : 52f;
            Rect r = GUILayoutUtility.GetRect(10f, rowH, GUILayout.ExpandWidth(true));
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint) {
                RFill(r, Color.Lerp(_th.Row, Color.white, hover ? 0.06f : 0f), 12);   // soft round row (like inputs)
                // The pill sits 14px from the right edge; the 80px taken off the label width keeps
                // text clear of it.
                Rect pill = new Rect(r.xMax - 60f, r.center.y - 13f, 46f, 26f);
                // OFF uses a mid grey, ON the accent: clearly two states.
                RFill(pill, value ? Color.Lerp(_th.Row, _th.Accent, 0.9f) : Col(0.42f, 0.43f, 0.47f), 13);
                // near-white knob, right when on, left when off
                RFill(new Rect(value ? pill.xMax - 24f : pill.x + 2f, pill.y + 2f, 22f, 22f), Col(0.98f, 0.98f, 0.98f), 11);
                // _lbl is shared, so its colour is changed only for this draw and set back to Text
                // afterwards.
                _lbl.normal.textColor = GUI.enabled ? _th.Text : _th.Dim;
                GUIStyle tFit = Fit(_lbl, title, r.width - 80f);
                tFit.normal.textColor = _lbl.normal.textColor;
                GUI.Label(new Rect(r.x + 12f, r.y + (string.IsNullOrEmpty(desc) ? 7 : 5), r.width - 80f, 22f), title, tFit);
                if (!string.IsNullOrEmpty(desc)) {
                    GUIStyle dFit = DescStyle(desc, r.width - 80f);
                    // One line sits lower (next to the title); the 2-line wrap needs the room up top.
                    GUI.Label(dFit.wordWrap
                        ? new Rect(r.x + 12f, r.y + 24f, r.width - 80f, 27f)
                        : new Rect(r.x + 12f, r.y + 26f, r.width - 80f, 24f), desc, dFit);
                }
                _lbl.normal.textColor = _th.Text;
            }
            // A click anywhere on the row flips the value, not only on the pill.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) value = !value;
            return value;
        }
        private void Sw(ConfigEntry<bool> e, string title, string desc) {
            bool v = Switch(title, desc, e.Value);
            // Config is written only on a real change, so the entry's change event and save are
            // not fired every frame.
            if (v != e.Value) e.Value = v;
            GUILayout.Space(2f);   // tight gap between switches
        }

        // non-persisted toggle: same switch, plain bool out
        private bool SwVar(string title, string desc, bool v) {
            bool r = Switch(title, desc, v);
            GUILayout.Space(2f);
            return r;
        }
    }
}
