/*
 * Turns the saved theme settings into colours, rounded textures and IMGUI styles, and draws the
 * menu's custom buttons and chips with them. The theme name and the Pastel and Light sliders go
 * through PickTheme and MakeTheme into _th, which every style and draw helper reads. BuildStyles
 * must run before any drawing helper, because it creates _btnText, _hint, _lbl and the other base
 * styles that the helpers copy or measure. ButtonCore and Chip reserve a layout rect, widen it to
 * fit the translated text (Widen), paint a rounded outline (ROutline, which uses RFill and the
 * per-radius RoundStyle cache), and shrink the text to fit (Fit). Measured styles and widths are
 * cached in dictionaries keyed by text and width, and those caches are cleared when they grow too
 * large.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyWarden;

internal partial class HostMenu : MonoBehaviour
{
    internal static bool IsOpen;
    // True while a text box in this menu has keyboard focus.
    internal static bool Typing;
    // Postfix: while a text box here holds keyboard focus, report that no game text input is focused.
    internal static void NoTextInputsPost(ref bool __result) { if (Typing) __result = false; }

    // Colour builder; alpha defaults to fully opaque.
    private static UnityEngine.Color Col(float r, float g, float b, float a = 1f) => new UnityEngine.Color(r, g, b, a);
    // Soft pastel wash of one accent hue. `t` = Pastel slider (0 = the raw hue, 1 = washed out toward white).
    private static UnityEngine.Color Pastel(UnityEngine.Color c, float t)
    {
        float h, s, v;
        UnityEngine.Color.RGBToHSV(c, out h, out s, out v);
        // At t = 1 saturation keeps only 38% and value moves 55% of the way to 1. For example, v =
        // 0.6 becomes 0.6 + 0.55 × 0.4 = 0.82, while t = 0 returns the hue unchanged.
        s *= 1f - 0.62f * t;
        v = UnityEngine.Mathf.Lerp(v, 1f, 0.55f * t);
        return UnityEngine.Color.HSVToRGB(h, s, v);
    }
    // Lift a background toward white — Light slider (0 = raw dark, 1 = lighter).
    private static UnityEngine.Color Lighter(UnityEngine.Color c, float t)
    {
        float h, s, v;
        UnityEngine.Color.RGBToHSV(c, out h, out s, out v);
        // Only values below 0.44 are raised. At t = 1, v = 0.10 becomes 0.44, while v = 0.50 stays
        // at 0.50. Saturation drops by up to 40% at the same time.
        v = UnityEngine.Mathf.Lerp(v, UnityEngine.Mathf.Max(v, 0.44f), t);
        s *= 1f - 0.4f * t;
        return UnityEngine.Color.HSVToRGB(h, s, v);
    }
    // One theme's colours are DATA. This is the single place that turns them into a full theme — every colour is
    // derived from the raw theme + the two sliders through here.
    private static Theme MakeTheme(string name, UnityEngine.Color bg0, UnityEngine.Color accent0, UnityEngine.Color alt0,
                                     float pastel, float light)
    {
        // The order matters: the background is lightened and the accent pastelled first, so that
        // Card, Row and Line are mixed from the adjusted colours. The status colours get only 80%
        // of the pastel wash, and Text and Dim stay fixed whatever the sliders say.
        var bg = Lighter(bg0, light);
        var a = Pastel(accent0, pastel);
        var alt = Pastel(alt0, pastel);
        return new Theme { Name = name,
            Bg = bg, Accent = a, Alt = alt,
            Card     = UnityEngine.Color.Lerp(bg, UnityEngine.Color.white, 0.05f),
            Row      = UnityEngine.Color.Lerp(bg, UnityEngine.Color.white, 0.11f),
            Line     = UnityEngine.Color.Lerp(bg, a, 0.40f),
            Text = Col(0.96f, 0.97f, 0.95f, 1f),
            Dim  = Col(0.72f, 0.74f, 0.74f, 1f),
            Good = Pastel(Col(0.42f, 0.92f, 0.45f, 1f), pastel * 0.8f),
            Info = Pastel(Col(0.40f, 0.78f, 1f, 1f),    pastel * 0.8f),
            Warn = Pastel(Col(1f, 0.62f, 0.25f, 1f),    pastel * 0.8f),
            Bad  = Pastel(Col(1f, 0.40f, 0.38f, 1f),    pastel * 0.8f),
        };
    }
    // A theme's base triple: backdrop, primary key, second colour.
    private static ThemeBase TB(string n, UnityEngine.Color bg, UnityEngine.Color a, UnityEngine.Color alt) =>
        new() { Name = n, Bg = bg, Accent = a, Alt = alt };

    private bool _compact;             // use the smaller button style
    private GUIStyle _btnSmall, _togSmall, _nameBig;   // compact variants of the buttons/toggles
    private GUIStyle _win, _lbl, _h1, _h2, _hint, _field, _btnText, _small, _tag, _tog,
                     _cardTitle, _secTitle, _strong, _tipSt;
    private Texture2D _tWin, _tField, _tCard;   // rounded-corner textures for window, text field and card
    private GUIStyle _cardSt;                   // rounded card style
    private bool _tipKickBanOnly;
    private string _modKey;
    private float _modAskedAt;
    private bool _modBan;
    private bool _open;
    const float FixedW = 1100f;
    const float FixedH = 700f;
    bool _rectLoaded;
    bool _modPanelOpen;
    float _rowWidth;
    Vector2 _modScroll;
    string _modPanelKey;
    float _modPanelAskedAt;
    Vector2 _scroll;
    Rect _pageView, _pageContent;
    float _fitW;
    bool _userSized, _hbar, _tipForce;
    float _playersAt;
    Teleporter _tp;
    CursorLockMode _prevLock;
    bool _prevVisible;
    bool _resizing;
    ConfigEntry<KeyCode> _rebind;
    bool _rebindMenu;
    private int _playersSub, _upgIdx;
    private bool _upgMulti;
    private int _reviveAt = 2;
    private ExtractionPoint _selEx;
    // Reflection handles into GUILayoutOption, resolved by name. Best-effort only: a miss leaves the width alone.
    private static System.Reflection.FieldInfo _optType, _optVal;
    /// <summary>
    /// Static and one-way: once a field lookup or read fails, Widen returns its options unchanged
    /// for every later call.
    /// </summary>
    private static bool _optFail;
    private float _dragStartX, _dragStartV, _dragTrack;
    private GUIStyle _needSt;
    private bool _scopeSel;
    private float _lvlAt;
    private bool _guestAllowed;
    private bool _panelLoaded;
    private UnityEngine.Vector2 _gripOff, _panelGripOff;
    private bool _slotFree;
    private bool _slotPrevVisible; private UnityEngine.CursorLockMode _slotPrevLock;
    private GUIStyle _winFlat;          // square-cornered copy of the window style
    private Texture2D _tWinFlat;
    private bool _slotGear;
    private GUIStyle _svHead, _svName, _svItem, _svNone, _svFoot, _svBase;
    private GUIStyle _ovA, _ovB;
    private int _ovBig, _ovSmall;
    private float _ovW;
    private bool _ovDrag;
    private Vector2 _ovDragOff;
    private bool _homeReload;
    private bool _modResizing;
    private bool _inGrid;
    private GUIStyle _slotBold, _slotBoldBase, _slotTag, _slotTagBase;
    private bool _panelTopClosed;

    private static Texture2D _icoMute, _icoBars;

    string _vmDrag;
    Game.LevelEntry _pendingLevel;
    float _levelsTryAt;
    private int _tpDest;
    private int _setSub;
    private List<ConfigEntryBase> _allEntries;
    private bool _langOpen;
    List<string> _profList;
    const float TileH = 48f, TileGap = 8f;

    private GUIStyle _strongC;
    Vector2 _optSearchScroll;
    private static List<Found> _autoFound;
    private Found _pendingFocus;

    private string _fLabel;
    private bool _fPage, _fFuzzy, _fFound;
    private float _fStart, _fAt;
    private int _fMiss, _fPlanAt;
    private HashSet<string> _fBackup;
    private string _fCard;
    private string _curCard;   // card currently open
    private string _curKey;
    private bool _conflictLogged;
    private static bool _conflictHudShown;
    private float _hudUntil;

    private bool _tokMulti;
    float _flowAvail, _flowUsed;
    const float FlowLabelW = 92f;
    bool _gAny, _gCart, _gFull, _gVal, _gOth, _gEx;
    float _gAt;
    private List<CardRec> _collect;
    private bool _fixedCards;
    string _pressTitle; Vector2 _pressPos; bool _dragging;
    float _dragY;
    float _grabDY;
    string _ordersSrc;
    // Default page order.
    const string DefaultCardOrder = "Home:Lobby|Everyone + world / extraction|Charger and batteries|Go to a level|World|You|Everyone;" +
        "Me:Cheats|My upgrades|Third person (only for you)|Inventory slots|Looks|Voice suppression settings;" +
        "Players:Actions for everyone|Players (2)|Upgrade to give to everyone|Banned players (3)|Players (1)|Banned players (2);" +
        "Settings:Language|Theme|Hotkeys;" +
        "Round:Extraction Commander|Top up the extraction|Extraction points;" +
        "Map:All loot on the map|Next map|Automatic items recharging|Go to a level|Items auto recharge on/off|Extraction crush list;" +
        "Team upgrades:Give upgrades|Team upgrades|Rules|Upgrade limits|Cap per upgrade;" +
        "Valuables:Bring valuables to me|Move one loot group|While teleporting|Monster soul orbs|Never breaks";
    /// <summary>
    /// DefaultCardOrder above reads as pages separated by ';'. Each page is a name, then ':', then
    /// its card titles separated by '|'.
    /// </summary>
    Dictionary<string, List<string>> _defaultOrders;

    // A transparent texture with a rounded rect painted in (1px antialiased edge), sized for a 9-slice of radius r.
    private static Texture2D RoundTexture(int r, UnityEngine.Color c)
    {
        int size = 2 * r + 2;
        // HideAndDontSave keeps the texture across scene loads, so it lives until destroyed
        // explicitly; BuildStyles destroys the old textures before it makes new ones.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        // Clamp stops bilinear filtering from pulling in pixels from the opposite edge when the
        // texture is 9-sliced.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new UnityEngine.Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float fx = x + 0.5f;
                float fy = y + 0.5f;
                // Each pixel centre is clamped into the inner square [r, size − r], so dist is the
                // pixel's distance from that square. Inside the square it is 0, and along the
                // straight edges it is the distance to the edge.
                float cx = UnityEngine.Mathf.Clamp(fx, (float)r, (float)(size - r));
                float cy = UnityEngine.Mathf.Clamp(fy, (float)r, (float)(size - r));
                float dist = UnityEngine.Mathf.Sqrt((fx - cx) * (fx - cx) + (fy - cy) * (fy - cy));
                // Coverage fades across a band about 1px wide at distance r. With r = 24, size is
                // 50; the corner pixel (0.5, 0.5) is about 33.2 from (24, 24), giving cover 0, and
                // a pixel exactly r away gets 0.5.
                float cover = UnityEngine.Mathf.Clamp01(r - dist + 0.5f);
                px[y * size + x] = new UnityEngine.Color(c.r, c.g, c.b, c.a * cover);
            }
        }
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    private static GUIStyle RoundStyle(int r)
    {
        GUIStyle st;
        Texture2D tex;
        // The texture is checked as well as the style: a destroyed Unity texture compares equal to
        // null, and in that case both are rebuilt.
        if (_roundSt.TryGetValue(r, out st) && st != null && _roundTex.TryGetValue(r, out tex) && tex != null)
            return st;
        // The texture is white so that the tint set through GUI.color in RFill yields any colour.
        // A border of r makes the 9-slice keep the corners unscaled while the middle stretches.
        tex = RoundTexture(r, UnityEngine.Color.white);
        _roundTex[r] = tex;
        st = new GUIStyle { border = new RectOffset(r, r, r, r) };
        st.normal.background = tex;
        _roundSt[r] = st;
        return st;
    }

    // Rounded fill, tinted through GUI.color. The radius is clamped to half the smaller side.
    internal static void RFill(Rect rect, UnityEngine.Color c, int radius)
    {
        // Layout and input events draw nothing, so the work is skipped outside Repaint.
        if (Event.current.type != EventType.Repaint) return;
        // The radius is limited to half the smaller side and never goes below 2. For example, a
        // 30×20 rect asked for 17 gets 10, and a 3×3 rect gets 2.
        int r = UnityEngine.Mathf.Clamp(radius, 2, UnityEngine.Mathf.Max(2, UnityEngine.Mathf.FloorToInt(UnityEngine.Mathf.Min(rect.width, rect.height) / 2f)));
        var prev = GUI.color;
        // The fill alpha is multiplied by the current GUI.color alpha, so an outer fade also fades
        // these fills.
        GUI.color = new UnityEngine.Color(c.r, c.g, c.b, c.a * prev.a);
        RoundStyle(r).Draw(rect, GUIContent.none, false, false, false, false);
        GUI.color = prev;
    }

    private static void ROutline(Rect rect, UnityEngine.Color fill, UnityEngine.Color line, int radius)
    {
        RFill(rect, line, radius);
        // The fill is inset by 1.5px on each side with a radius one smaller, leaving a ring of the
        // line colour about 1.5px wide.
        RFill(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width - 3f, rect.height - 3f), fill, radius - 1);
    }

    /// <summary>
    /// Removes "Cart" unless _gCart is set and "Monsters" unless _gFull is set. Every other tab is
    /// kept, in its original order.
    /// </summary>
    string[] GuestTabsNow() => GuestTabs.Where(t =>
        (t != "Cart" || _gCart == true) && (t != "Monsters" || _gFull == true)).ToArray();

    private void Awake()
    {
        // The teleporter lives on the same GameObject as the menu and is kept in _tp.
        _tp = gameObject.AddComponent<Teleporter>();
    }

    // A tiny flat texture of one colour.
    private static Texture2D Tex(UnityEngine.Color c)
    {
        // 1×1 and HideAndDontSave, so the caller owns it and has to destroy it.
        var t = new UnityEngine.Texture2D(1, 1) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
        t.SetPixel(0, 0, c); t.Apply();
        return t;
    }

    // Accent colour of the saved theme, for use outside the menu.
    internal static UnityEngine.Color ThemeAccent()
    {
        try
        {
            // Matches PickTheme's lookup but touches no instance state. The name is compared
            // case-insensitively, an unknown name falls back to the first theme, and both sliders
            // are clamped to 0..1.
            string n = Cfg.Theme.Value;
            var b = Themes.FirstOrDefault(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase)) ?? Themes[0];
            return MakeTheme(b.Name, b.Bg, b.Accent, b.Alt, UnityEngine.Mathf.Clamp01(Cfg.ThemePastel.Value), UnityEngine.Mathf.Clamp01(Cfg.ThemeLight.Value)).Accent;
        }
        catch
        {
            // Any exception during the lookup gives this fixed colour instead of propagating.
            return new UnityEngine.Color(0.85f, 0.8f, 1f);
        }
    }

    private void PickTheme()
    {
        string n = Cfg.Theme.Value;
        var b = Themes.FirstOrDefault(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase)) ?? Themes[0];
        // _th is the shared theme that every style and draw helper reads, so this must run before
        // they build or draw.
        _th = MakeTheme(b.Name, b.Bg, b.Accent, b.Alt, UnityEngine.Mathf.Clamp01(Cfg.ThemePastel.Value), UnityEngine.Mathf.Clamp01(Cfg.ThemeLight.Value));
    }

    private void BuildStyles()
    {
        // The cached styles are copies made from the previous base styles, so they are dropped to
        // stop them carrying old fonts or colours into the new theme.
        _fitCache.Clear();
        _descCache.Clear();
        PickTheme();
        // The old rounded textures are released before new ones are made, since HideAndDontSave
        // textures stay alive until destroyed.
        if (_tWin != null) Destroy(_tWin);
        if (_tField != null) Destroy(_tField);
        if (_tCard != null) Destroy(_tCard);
        var winBg = _th.Bg;
        // The window background alone takes its alpha from the opacity setting; cards and fields
        // stay opaque.
        winBg.a = Plugin.UiOpacity.Value;
        // Radius 24 matches the 24px border set on _win below, so the corners are not stretched.
        _tWin = RoundTexture(24, winBg);
        _tField = RoundTexture(9, UnityEngine.Color.Lerp(_th.Bg, UnityEngine.Color.black, 0.3f));
        _tCard = RoundTexture(16, _th.Card);

        // The 16px border matches the radius of _tCard.
        _cardSt = new GUIStyle(GUI.skin.box) { padding = new RectOffset(16, 16, 12, 14), margin = new RectOffset(0, 0, 6, 6), border = new RectOffset(16, 16, 16, 16) };
        _cardSt.normal.background = _tCard;

        _win = new GUIStyle(GUI.skin.window);
        _win.normal.background = _tWin;
        _win.onNormal.background = _tWin;
        // Clear title text hides the caption that GUI.Window would otherwise draw.
        _win.normal.textColor = UnityEngine.Color.clear;
        _win.onNormal.textColor = UnityEngine.Color.clear;
        _win.padding = new RectOffset(0, 0, 0, 0);
        _win.border = new RectOffset(24, 24, 24, 24);

        if (_tWinFlat != null) Destroy(_tWinFlat);
        _tWinFlat = new Texture2D(1, 1);
        _tWinFlat.SetPixel(0, 0, winBg);
        _tWinFlat.Apply();
        _winFlat = new GUIStyle(_win);
        _winFlat.normal.background = _tWinFlat;
        _winFlat.onNormal.background = _tWinFlat;
        // A 1px flat texture with a 1px border gives the same window look with square corners.
        _winFlat.border = new RectOffset(1, 1, 1, 1);

        // Most label styles below copy _lbl, so they inherit size 14, no word wrap and no rich
        // text unless they override them.
        _lbl = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = false, richText = false };
        _lbl.normal.textColor = _th.Text;
        _h1 = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold };
        _h1.normal.textColor = _th.Dim;
        _h2 = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold };
        _h2.normal.textColor = _th.Alt;
        _hint = new GUIStyle(_lbl) { fontSize = 12, wordWrap = true };
        _hint.normal.textColor = _th.Dim;
        _small = new GUIStyle(_lbl) { fontSize = 12 };
        _small.normal.textColor = _th.Dim;
        _btnText = new GUIStyle(_lbl) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold, padding = new RectOffset(10, 10, 6, 6), stretchWidth = true };
        _secTitle = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _strong = new GUIStyle(_lbl) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _tipSt = new GUIStyle(_hint);
        _tipSt.normal.textColor = _th.Text;
        _cardTitle = new GUIStyle(_lbl) { fontSize = 15, fontStyle = FontStyle.Bold };
        _cardTitle.normal.textColor = UnityEngine.Color.Lerp(_th.Text, _th.Accent, 0.3f);
        _tag = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _tag.normal.textColor = _th.Info;
        _tog = new GUIStyle(_lbl) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };

        _field = new GUIStyle(GUI.skin.textField) { fontSize = 14 };
        // Normal, focused and hover share one background, so focus shows only as accent-coloured
        // text.
        _field.normal.background = _tField;
        _field.focused.background = _tField;
        _field.hover.background = _tField;
        _field.normal.textColor = _th.Text;
        _field.focused.textColor = _th.Accent;
        _field.hover.textColor = _th.Text;
        _field.padding = new RectOffset(10, 10, 6, 6);
        _field.border = new RectOffset(9, 9, 9, 9);
    }

    private static void Fill(Rect r, UnityEngine.Color c)
    {
        var prev = GUI.color;
        GUI.color = c;
        // Tints the built-in white texture through GUI.color. Unlike RFill, it is not limited to
        // Repaint.
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = prev;
    }

    private static void Frame(Rect r, UnityEngine.Color c)
    {
        // Four 1px strips drawn just inside the rect's top, bottom, left and right edges.
        Fill(new Rect(r.x, r.y, r.width, 1f), c);
        Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), c);
        Fill(new Rect(r.x, r.y, 1f, r.height), c);
        Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), c);
    }

    private UnityEngine.Color KindColor(Kind k)
    {
        switch (k)
        {
            case Kind.Good: return _th.Good;
            case Kind.Info: return _th.Info;
            case Kind.Warn: return _th.Warn;
            case Kind.Bad: return _th.Bad;
            // Accent and Active share the accent colour and RebindOn reuses Warn. Normal and any
            // other kind fall back to the text colour.
            case Kind.Accent: case Kind.Active: return _th.Accent;
            case Kind.RebindOn: return _th.Warn;
            default: return _th.Text;
        }
    }

    private int UpgradeTotal(PlayerAvatar p)
    {
        int total = 0;
        // Levels are summed over every name in Extras.UpgradeNames. If any lookup throws, the sum
        // gathered so far is returned.
        try
        {
            foreach (string name in Extras.UpgradeNames)
                total += Extras.UpgradeLevel(p, name);
        }
        catch { }
        return total;
    }

    /// <summary>
    /// Only Kind.Normal is drawn as "normal": a faint tint and the theme line colour rather than a
    /// coloured outline.
    /// </summary>
    private bool Button(string label, Kind kind = Kind.Normal, params GUILayoutOption[] o) =>
        ButtonCore(label, KindColor(kind), kind == Kind.Normal, o);

    private bool ButtonCol(string label, UnityEngine.Color c, params GUILayoutOption[] o) =>
        ButtonCore(label, c, false, o);

    private GUIStyle NameBig()
    {
        // Built lazily from _h2 on first use and kept from then on.
        if (_nameBig == null)
            _nameBig = new GUIStyle(_h2) { fontSize = 20, fontStyle = FontStyle.Bold };
        return _nameBig;
    }

    private GUIStyle BtnStyle()
    {
        if (!_compact) return _btnText;
        // The compact style is built once from _btnText and reused afterwards.
        if (_btnSmall == null)
            _btnSmall = new GUIStyle(_btnText) { fontSize = 11, padding = new RectOffset(6, 6, 3, 3) };
        return _btnSmall;
    }

    // Largest font size (down to `min`) at which the text fits the width on one line. Cached per base style.
    private GUIStyle Fit(GUIStyle baseSt, string text, float width, int min = 9)
    {
        // Only these five base styles get a cache key. Any other style is measured again on every
        // call.
        int sid = ReferenceEquals(baseSt, _lbl) ? 1
                : ReferenceEquals(baseSt, _hint) ? 2
                : ReferenceEquals(baseSt, _btnText) ? 3
                : ReferenceEquals(baseSt, _btnSmall) ? 4
                : ReferenceEquals(baseSt, _strong) ? 5 : 0;
        string key = sid == 0 ? null : sid + "|" + baseSt.fontSize + "|" + min + "|" + UnityEngine.Mathf.RoundToInt(width) + "|" + text;
        GUIStyle hit;
        if (key != null && _fitCache.TryGetValue(key, out hit) && hit != null)
        {
            // Hits are shared objects whose text colour callers overwrite (ButtonCore does), so
            // the base colour is restored on each hit.
            hit.normal.textColor = baseSt.normal.textColor;
            return hit;
        }
        int size = baseSt.fontSize > 0 ? baseSt.fontSize : 13;
        var st = new GUIStyle(baseSt) { wordWrap = false };
        var content = new GUIContent(text);
        // The font shrinks one size at a time and stops at the first size that fits; if none fits
        // it ends at min. For example, base 13 at width 80 with text measuring 95, 88 and 80
        // returns size 11.
        for (; size > min; size--)
        {
            st.fontSize = size;
            if (st.CalcSize(content).x <= width) break;
        }
        st.fontSize = size;
        if (key != null)
        {
            // The cache is cleared all at once past 1500 entries to bound its size.
            if (_fitCache.Count > 1500) _fitCache.Clear();
            _fitCache[key] = st;
        }
        return st;
    }

    // Description style: one line if it fits at size 11 or more, else wrapped and shrunk to about two lines.
    private GUIStyle DescStyle(string desc, float width)
    {
        string key = _hint.fontSize + "|" + UnityEngine.Mathf.RoundToInt(width) + "|" + desc;
        GUIStyle hit;
        if (_descCache.TryGetValue(key, out hit) && hit != null) return hit;
        int size = _hint.fontSize > 0 ? _hint.fontSize : 12;
        var content = new GUIContent(desc);
        var oneLine = new GUIStyle(_hint) { wordWrap = false };
        GUIStyle pick = null;
        // First tries one unwrapped line, from the base size down to 11.
        for (int s = size; s >= 11; s--)
        {
            oneLine.fontSize = s;
            if (oneLine.CalcSize(content).x <= width) { pick = oneLine; break; }
        }
        if (pick == null)
        {
            var wrapped = new GUIStyle(_hint) { wordWrap = true, fontSize = size };
            int ws = size;
            // The wrapped fallback shrinks from the base size until the height is at most 27px,
            // stopping at 9 if nothing reaches that.
            for (; ws > 9; ws--)
            {
                wrapped.fontSize = ws;
                if (wrapped.CalcHeight(content, width) <= 27f) break;
            }
            wrapped.fontSize = ws;
            pick = wrapped;
        }
        // The chosen style is cached and shared, so its colour is reset from _hint before it is
        // stored.
        pick.normal.textColor = _hint.normal.textColor;
        if (_descCache.Count > 1500) _descCache.Clear();
        _descCache[key] = pick;
        return pick;
    }

    // Width the label needs in this style, cached.
    private float TextNeed(GUIStyle st, string label)
    {
        // The key holds only font size, horizontal padding and label. Two styles that share these
        // share one cached width.
        string key = st.fontSize + "|" + st.padding.horizontal + "|" + label;
        float need;
        if (_needCache.TryGetValue(key, out need)) return need;
        need = st.CalcSize(new GUIContent(label)).x;
        if (_needCache.Count > 2000) _needCache.Clear();
        _needCache[key] = need;
        return need;
    }

    // Raise the first fixed Width option to what the label needs, so translated text is never cut off.
    private GUILayoutOption[] Widen(GUIStyle st, string label, GUILayoutOption[] o)
    {
        if (o == null || o.Length == 0 || _optFail) return o;
        try
        {
            if (_optType == null)
            {
                // Reads the "type" and "value" fields of GUILayoutOption by reflection, public or
                // not.
                _optType = typeof(GUILayoutOption).GetField("type", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _optVal = typeof(GUILayoutOption).GetField("value", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_optType == null || _optVal == null)
                {
                    _optFail = true;
                    return o;
                }
            }
            for (int i = 0; i < o.Length; i++)
            {
                // Only options whose type field reads 0 are treated as the fixed width, and only
                // the first such option is examined.
                if (o[i] != null && Convert.ToInt32(_optType.GetValue(o[i])) == 0)
                {
                    float have = Convert.ToSingle(_optVal.GetValue(o[i]));
                    // 16px is added over the measured text. For example, Width(80) with a label
                    // needing 90 becomes Width(106), while a label needing 60 leaves the options
                    // as they are.
                    float need = TextNeed(st, label) + 16f;
                    if (need <= have) return o;
                    // The array is cloned, so the caller's options stay unchanged.
                    var widened = (GUILayoutOption[])o.Clone();
                    widened[i] = GUILayout.Width(UnityEngine.Mathf.Ceil(need));
                    return widened;
                }
            }
        }
        catch
        {
            _optFail = true;
        }
        return o;
    }

    private bool ButtonCore(string label, UnityEngine.Color c, bool normal, GUILayoutOption[] o)
    {
        // The untranslated label is kept for FocusCheck, while the translated text is what gets
        // measured and drawn.
        string rawLabel = label;
        label = Lang.T(label);
        var st = BtnStyle();
        // The rect is taken in every event type so that layout and repaint agree on its position.
        Rect r = GUILayoutUtility.GetRect(new GUIContent(label), st, Widen(st, label, o));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            // Normal buttons mix in 6% of their colour and coloured ones 20%; hovering adds 16
            // points to either.
            float mix = normal ? 0.06f : 0.2f;
            var fill = UnityEngine.Color.Lerp(_th.Row, c, hover ? mix + 0.16f : mix);
            var line = normal ? _th.Line : UnityEngine.Color.Lerp(_th.Row, c, 0.7f);
            // A disabled button fades its fill and outline to half alpha and its text colour to
            // 40%.
            if (!GUI.enabled)
            {
                fill.a *= 0.5f;
                line.a *= 0.5f;
                c.a *= 0.4f;
            }
            ROutline(r, fill, hover ? c : line, 17);
            // 14px is left off the width for the rounded inset before the text is fitted.
            var fit = Fit(st, label, r.width - 14f, 9);
            fit.normal.textColor = normal ? _th.Text : UnityEngine.Color.Lerp(c, UnityEngine.Color.white, 0.22f);
            fit.Draw(r, new GUIContent(label), false, false, false, false);
        }
        FocusCheck(rawLabel, r);
        // All drawing is done above. This invisible button over the same rect only catches the
        // click.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    private bool Chip(string label, bool on, params GUILayoutOption[] o)
    {
        // Returns true when clicked; it never changes `on` itself.
        label = Lang.T(label);
        Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, Widen(_btnText, label, o));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            var fill = on ? UnityEngine.Color.Lerp(_th.Row, _th.Accent, 0.5f)
                          : UnityEngine.Color.Lerp(_th.Row, UnityEngine.Color.white, hover ? 0.1f : 0f);
            ROutline(r, fill, on ? _th.Accent : _th.Line, 17);
            var fit = Fit(_btnText, label, r.width - 14f, 9);
            // A disabled chip uses dim text whether on or off; otherwise on chips use the accent
            // and off chips the plain text colour.
            fit.normal.textColor = !GUI.enabled ? _th.Dim : on ? _th.Accent : _th.Text;
            fit.Draw(r, new GUIContent(label), false, false, false, false);
        }
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }
}
