using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyWarden;

internal partial class HostMenu : MonoBehaviour
{
    #region Controls

    /// <summary> A chip in its own colour: a tinted fill and outline while it is ON. </summary>
    bool ChipCol(string label, bool on, Color c, params GUILayoutOption[] o)
    {
        // The label is drawn as given; unlike ChipTone, it is not translated here.
        Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, Widen(_btnText, label, o));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            Color fill = on ? Color.Lerp(_th.Row, c, 0.5f) : Color.Lerp(_th.Row, Color.white, hover ? 0.10f : 0f);
            ROutline(r, fill, on ? c : _th.Line, 17);
            GUIStyle st = Fit(_btnText, label, r.width - 14f, 9);
            st.normal.textColor = !GUI.enabled ? _th.Dim : on ? Color.Lerp(c, Color.white, 0.25f) : _th.Text;
            st.Draw(r, new GUIContent(label), false, false, false, false);
        }
        FocusCheck(label, r);
        // Returns the click, not the new state; the caller flips `on` itself.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    /// <summary> A chip always filled with its colour; the text turns dark when the fill is light. </summary>
    bool ChipTone(string label, bool on, Color c, params GUILayoutOption[] o)
    {
        label = Lang.T(label);
        Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _btnText, Widen(_btnText, label, o));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            Color fill = Color.Lerp(_th.Row, c, on ? 0.6f : hover ? 0.38f : 0.26f);
            ROutline(r, fill, on ? Color.white : c, 17);
            GUIStyle st = Fit(_btnText, label, r.width - 14f, 9);
            // Luma with 0.3, 0.59 and 0.11 weights. Example: a fill of (0.9, 0.8, 0.2) gives
            // 0.764, above 0.6, so the text goes dark.
            float luma = fill.r * 0.3f + fill.g * 0.59f + fill.b * 0.11f;
            st.normal.textColor = !GUI.enabled ? _th.Dim : luma > 0.6f ? new Color(0.05f, 0.05f, 0.07f) : Color.white;
            st.Draw(r, new GUIContent(label), false, false, false, false);
        }
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    /// <summary> A settings row with a title, an optional description and an ON/OFF switch on the right. </summary>
    bool Switch(string title, string desc, bool value)
    {
        string source = title;                               // the untranslated title, for FocusCheck
        title = Lang.T(title);
        desc = Lang.T(desc);
        float h = string.IsNullOrEmpty(desc) ? 34f : 52f;
        Rect r = GUILayoutUtility.GetRect(10f, h, GUILayout.ExpandWidth(true));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            RFill(r, Color.Lerp(_th.Row, Color.white, hover ? 0.06f : 0f), 12);
            Rect pill = new(r.xMax - 60f, r.center.y - 13f, 46f, 26f);
            RFill(pill, value ? Color.Lerp(_th.Row, _th.Accent, 0.9f) : Col(0.42f, 0.43f, 0.47f, 1f), 13);
            RFill(new Rect(value ? pill.xMax - 24f : pill.x + 2f, pill.y + 2f, 22f, 22f), Col(0.98f, 0.98f, 0.98f, 1f), 11);
            _lbl.normal.textColor = GUI.enabled ? _th.Text : _th.Dim;
            GUIStyle st = Fit(_lbl, title, r.width - 80f, 9);
            st.normal.textColor = _lbl.normal.textColor;
            GUI.Label(new Rect(r.x + 12f, r.y + (string.IsNullOrEmpty(desc) ? 7 : 5), r.width - 80f, 22f), title, st);
            if (!string.IsNullOrEmpty(desc))
            {
                GUIStyle ds = DescStyle(desc, r.width - 80f);
                GUI.Label(ds.wordWrap ? new Rect(r.x + 12f, r.y + 24f, r.width - 80f, 27f) : new Rect(r.x + 12f, r.y + 26f, r.width - 80f, 24f), desc, ds);
            }
            // _lbl is shared, so its colour is put back for the next user.
            _lbl.normal.textColor = _th.Text;
        }
        // The invisible button covers the whole row, so a click anywhere in it toggles the switch.
        if (GUI.Button(r, GUIContent.none, GUIStyle.none)) value = !value;
        FocusCheck(source, r);
        return value;
    }

    /// <summary> A switch bound to a config entry. </summary>
    void Sw(ConfigEntry<bool> e, string title, string desc)
    {
        // The key is set only while this row is built, and cleared right after so later rows do
        // not pick it up.
        _curKey = e.Definition.Key;
        bool v = Switch(title, desc, e.Value);
        _curKey = null;
        // Assigned only on a change, so an untouched row writes nothing to the config.
        if (v != e.Value) e.Value = v;
        GUILayout.Space(2f);
    }

    /// <summary> A switch bound to a plain value. </summary>
    bool SwVar(string title, string desc, bool v)
    {
        bool r = Switch(title, desc, v);
        GUILayout.Space(2f);
        return r;
    }

    #endregion

    #region Cards

    /// <summary>
    /// A card with a title that folds it open and shut; press and drag the title to move the card.
    /// </summary>
    void Card(string title, System.Action body)
    {
        // In collecting mode no layout call is made, so the collecting pass leaves the layout
        // untouched; only the title and body are stored.
        if (_collect != null) { _collect.Add(new CardRec { Title = title, Body = body }); return; }   // only collecting the cards, not drawing them
        float drag = CardOffset(title);
        Matrix4x4 restore = GUI.matrix;
        bool lifted = Mathf.Abs(drag) > 0.5f;
        // Only the drawing is shifted by the matrix; the layout slot stays where it was, so the
        // other cards do not move while this one is dragged.
        if (lifted) GUI.matrix = restore * Matrix4x4.Translate(new Vector3(0f, drag, 0f));
        GUILayout.BeginVertical(_cardSt);
        bool closed = _cardCollapsed.Contains(title);
        GUIContent head = new((closed ? "+  " : "-  ") + Lang.T(title).ToUpperInvariant());
        Rect tr = GUILayoutUtility.GetRect(head, _cardTitle);
        if (Event.current.type == EventType.Repaint)
        {
            _cardTitle.Draw(tr, head, false, false, false, false);
            // The title is small heavy caps: a second pass 0.8 px to the right is
            // the bold that GUIStyle does not have. It reads better, for a lot less code.
            Rect hi = tr; hi.x += 0.8f;
            _cardTitle.Draw(hi, head, false, false, false, false);
        }
        // TitleInput can flip closed, and the body below follows it in the same frame.
        TitleInput(title, tr, ref closed);
        if (Event.current.type == EventType.Repaint && !_tipKickBanOnly && tr.Contains(Event.current.mousePosition))
        {
            string tip = CardTips.TryGetValue(title, out var t) ? Lang.T(t) : null;
            if (Cfg.CardsLocked == null || !Cfg.CardsLocked.Value)
                if (!_fixedCards) tip = (tip == null ? "" : tip + "\n") + Lang.T("Hold the title pressed and drag to move this card.")
                    + "\n" + Lang.T("Lock the order: Settings > Theme > Lock card order.");
            if (tip != null) _tipText = tip;
        }
        FocusCheck(title, tr);
        if (!closed)
        {
            GUILayout.Space(4f);
            // The previous card is put back afterwards, so a card drawn inside another one's body
            // does not leave its title behind.
            string prevCard = _curCard; _curCard = title;     // the label of an option says what it belongs to
            body();
            _curCard = prevCard;
        }
        GUILayout.EndVertical();
        if (lifted) GUI.matrix = restore;                 // the following cards go back into their place
        if (Event.current.type == EventType.Repaint)
        {
            // The rect is taken only on Repaint, when the layout rects are final.
            Rect cr = GUILayoutUtility.GetLastRect();
            _cardRects[title] = cr;
            if (_dragging && _pressTitle == title) RFill(cr, new Color(1f, 1f, 1f, 0.10f), 10);
        }
    }

    // The viewport is never as wide as the window: the vertical bar takes its width away. Two
    // columns pay off from 1280 pixels of viewport; below that the wide sliders and
    // the compressed texts cost more than the wasted space they get back.
    /// <summary> The viewport width, apart from the scroll bar. </summary>
    float PageW()
    {
        // The mods panel is narrow: never fit two columns of cards in
        // it, or the settings get squeezed to a sliver and are painted on top of each other.
        if (!_tipKickBanOnly) return _rect.width - 36f - (Cfg.NavCollapsed != null && Cfg.NavCollapsed.Value ? 52f : 214f) - 10f - 22f;
        return _modPanelRect.width - 36f - 22f;
    }

    void Cols(System.Action left, System.Action right)
    {
        // While collecting, both sides run with no horizontal group.
        if (_collect != null) { left(); right(); return; }
        if (PageW() < 1280f)
        {
            left();
            GUILayout.Space(8f);
            right();
            return;
        }
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
        left();
        GUILayout.EndVertical();
        GUILayout.Space(8f);
        GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
        right();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }

    /// <summary>How wide a slider gets when it shares a row with others.</summary>
    static float EqW(int cols, float room) => Mathf.Clamp(Mathf.Floor((room - 70f) / cols) - 6f, 120f, 260f);

    void Hint(string t) => GUILayout.Label(Lang.T(t), _hint);

    /// <summary>
    /// A row made of a colour fill: at 0 the row is empty, at 1 it is
    /// full. It carries what a number next to it could not say at a glance.
    /// </summary>
    void MeterRow(string label, float value, Color fill)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(Lang.T(label), _lbl, GUILayout.Width(120f));
        const float w = 300f;
        Rect r = GUILayoutUtility.GetRect(w, 14f, GUILayout.Width(w), GUILayout.Height(14f));
        Color had = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, 0.12f);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = fill;
        GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(value), r.height), Texture2D.whiteTexture);
        GUI.color = had;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    void Head(string t) => GUILayout.Label(Lang.T(t), _h2);

    /// <summary>
    /// A round number using a round key size for that range: about a hundred clicks run it, and a
    /// click lands on a nice value instead of an awkward one. Never below the last shown digit.
    /// </summary>
    static float NiceStep(float min, float max, string fmt)
    {
        int digits = 0;                                     // the decimals the value is *shown* with
        int dot = fmt == null ? -1 : fmt.IndexOf('.');
        if (dot >= 0) digits = fmt.Length - dot - 1;
        float floor = Mathf.Pow(10f, -digits);              // one click can never be smaller than a shown digit
        // The floor keeps raw above zero, so Log10 stays defined even when max equals min.
        float raw = Mathf.Max(floor, (max - min) / 100f);   // about a hundred clicks across the range
        float magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(raw)));
        float m = raw / magnitude;
        // Example: "0.00" over 0 to 5 gives floor 0.01, raw 0.05, magnitude 0.01, m 5, step 0.05.
        // "0.0" over 0 to 250 gives raw 2.5, m 2.5, rounded up to 5.
        float nice = (m <= 1f ? 1f : m <= 2f ? 2f : m <= 5f ? 5f : 10f) * magnitude;
        return Mathf.Max(floor, nice);
    }

    /// <summary>
    /// The x of the panel that is showing: the main window, or the mods panel when only that one is open.
    /// </summary>
    float WinX()
    {
        if (_open) return _rect.x;
        if (_modPanelOpen) return _modPanelRect.x;
        // With neither panel open, the main window's x is used.
        return _rect.x;
    }

    /// <summary>
    /// The iOS slider: grey track with the fill on the left, and a round knob with a shadow.
    /// Drawn by hand. Clicking jumps to the spot and dragging works from anywhere, scrollbar style.
    /// </summary>
    float IosSlider(float v, float min, float max, float step = 0f)
    {
        Rect r = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true), GUILayout.MinWidth(150f), GUILayout.Height(30f));
        // The id is taken before any branch, so the sequence of control ids stays the same in
        // every event and hotControl keeps matching this slider.
        int id = GUIUtility.GetControlID(FocusType.Passive);
        // The knob rides half inside: at the ends it still sits inside the grey track.
        float pad = 13f;
        float x1 = r.x + pad, x2 = r.xMax - pad, track = Mathf.Max(1f, x2 - x1);
        Event e = Event.current;
        bool en = GUI.enabled;
        if (en)
        {
            // Mouse positions arrive in window coordinates: the window's x and the UI scale turn
            // them into screen pixels, so a drag is measured on the screen.
            float sc = Mathf.Max(0.01f, ScaleNow());
            float onScreen = (WinX() + e.mousePosition.x) * sc;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                GUIUtility.hotControl = id;
                // A press jumps the value to the clicked spot and takes the mouse for this
                // control; later drags are measured from this press, not from the knob. The drag
                // track is kept at 20 screen px or more so a tiny track cannot blow up the ratio.
                v = Snap(Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - x1) / track)), min, max, step);
                _dragStartX = onScreen; _dragStartV = v; _dragTrack = Mathf.Max(20f, track * sc);    // the track in screen px
                GUI.changed = true;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)
            {
                // Relative to where the press started, in screen px against the screen track.
                v = Snap(Mathf.Clamp(_dragStartV + (onScreen - _dragStartX) / _dragTrack * (max - min), min, max), min, max, step);
                GUI.changed = true;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
        }
        if (e.type == EventType.Repaint)
        {
            // An empty range (max equal to min) draws at the left end instead of dividing by zero.
            float t = Mathf.Approximately(max, min) ? 0f : Mathf.Clamp01((v - min) / (max - min));
            bool held = GUIUtility.hotControl == id, hover = r.Contains(e.mousePosition);
            float cy = r.center.y;
            RFill(new Rect(x1, cy - 3f, track, 6f), Color.Lerp(_th.Row, Color.white, 0.18f), 3);   // the "empty" track
            // At t = 0 a 6 px stub of fill is still drawn.
            float fill = Mathf.Max(6f, track * t);
            RFill(new Rect(x1, cy - 3f, fill, 6f), en ? _th.Accent : Color.Lerp(_th.Accent, _th.Row, 0.6f), 3);
            float d = held ? 26f : hover ? 25f : 24f;                     // the knob grows a little in use
            float cx = x1 + track * t;
            Rect knob = new(cx - d * 0.5f, cy - d * 0.5f, d, d);
            RFill(new Rect(knob.x - 1f, knob.y + 1f, d + 2f, d + 3f), new Color(0f, 0f, 0f, 0.28f), 14);  // shadow a step below
            RFill(knob, en ? Color.white : new Color(0.75f, 0.75f, 0.78f, 1f), 14);
        }
        return v;
    }

    static float Snap(float v, float min, float max, float step)
    {
        if (step <= 0f) return v;                           // 0: no snapping
        // Steps count from min, not from zero. Example: min 0, step 0.05, v 0.123 rounds to 2
        // steps, so 0.10. The result never leaves min to max.
        return Mathf.Clamp(min + Mathf.Round((v - min) / step) * step, min, max);
    }

    /// <summary>
    /// Settings row: label, IosSlider, and a number with the same shown precision as the display.
    /// A NumberField box on every row was too much noise, that is why it reads only.
    /// </summary>
    float Slide(string label, float v, float min, float max, string fmt = "0.00", float? def = null)
    {
        GUILayout.BeginHorizontal();
        string tl = Lang.T(label);
        GUILayout.Label(tl, Fit(_lbl, tl, 214f, 10), GUILayout.Width(220f));
        v = IosSlider(v, min, max, NiceStep(min, max, fmt));
        GUILayout.Label(v.ToString(fmt), _h2, GUILayout.Width(70f));
        if (def.HasValue)
        {
            bool at = Mathf.Approximately(v, def.Value);
            bool was = GUI.enabled;
            // Reset is greyed out while the value already equals the default; the previous enabled
            // state is put back after it.
            GUI.enabled = was && !at;
            if (Button("Reset", Kind.Normal, GUILayout.Width(62f)) && !at) v = def.Value;
            GUI.enabled = was;
            TipLast("Back to the default (" + def.Value.ToString(fmt) + ")");
        }
        GUILayout.EndHorizontal();
        // FocusCheck is given the untranslated label.
        if (_fLabel != null) FocusCheck(label, GUILayoutUtility.GetLastRect());
        return v;
    }

    /// <summary>A slider bound to a config entry: the entry is the single source of truth.</summary>
    void SlideCfg(ConfigEntry<float> e, string label, float min, float max, string fmt = "0.00")
    {
        _curKey = e.Definition.Key;
        // DefaultValue is an object; anything other than a float gives no Reset button.
        float v = Slide(label, e.Value, min, max, fmt, e.DefaultValue is float d ? d : null);
        _curKey = null;
        // Approximately keeps float noise from writing the entry every frame.
        if (!Mathf.Approximately(v, e.Value)) e.Value = v;   // ConfigEntry<float> has no implicit conversion to float
    }

    void SlideCfg(ConfigEntry<int> e, string label, int min, int max)
    {
        _curKey = e.Definition.Key;
        // The int goes through the float slider with step 1 ("0" format) and is rounded back.
        int v = Mathf.RoundToInt(Slide(label, e.Value, min, max, "0",
            e.DefaultValue is int d ? d : null));
        _curKey = null;
        if (v != e.Value) e.Value = v;
    }

    /// <summary> Every number setting back to its default, except the window's place and size and the Valuables section. Returns how many changed. </summary>
    int ResetSliders()
    {
        int changed = 0;
        var cfg = Plugin.Instance.Config;
        // The loop runs over a copy of the keys, not over the live collection while entries are
        // written.
        foreach (var def in new List<ConfigDefinition>(cfg.Keys))
        {
            if (def.Section == "Menu" && (def.Key == "X" || def.Key == "Y" || def.Key == "Width" || def.Key == "Height")) continue;
            if (def.Section == "Valuables") continue;   // your own quantities: restoring them makes no sense
            var e = cfg[def];
            // Only float and int entries are reset; switches, keys and the rest keep their values.
            // Only entries that really change are counted.
            if (e?.SettingType == typeof(float) || e?.SettingType == typeof(int))
                if (e.BoxedValue != null && !e.BoxedValue.Equals(e.DefaultValue)) { e.BoxedValue = e.DefaultValue; changed++; }
        }
        return changed;
    }

    void KeyRow(string label, ConfigEntry<KeyCode> e, string buttonLabel = null, System.Action onButton = null)
    {
        GUILayout.BeginHorizontal();
        string tl = Lang.T(label);
        GUILayout.Label(tl, Fit(_lbl, tl, 254f, 9), GUILayout.Width(260f));
        bool capturing = _rebind == e;
        if (Button(capturing ? "press a key... (Esc = none)" : e.Value.ToString(), capturing ? Kind.Active : Kind.Normal, GUILayout.Width(220f)))
            _rebind = capturing ? null : e;
        if (onButton != null)
        {
            GUILayout.Space(8f);
            if (Button(buttonLabel ?? "Go", Kind.Good, GUILayout.Width(150f))) onButton();
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        if (_fLabel != null) FocusCheck(label, GUILayoutUtility.GetLastRect());
    }

    #endregion

    /// <summary>
    /// Null or empty is returned as is; a one-letter string gives just its capital.
    /// </summary>
    static string Cap(string t) => string.IsNullOrEmpty(t) ? t : char.ToUpperInvariant(t[0]) + t[1..];

    void Say(string m)
    {
        // The status is cleared even when m is empty; only a non-empty message is checked for a
        // hint.
        _tp.Status = ""; _status = m;
        if (string.IsNullOrEmpty(m)) return;
        // A "Turn ... ON" hint, alone or after a prefix, is kept apart with its time.
        int at = m.StartsWith("Turn ", StringComparison.Ordinal) ? 0 : m.IndexOf(": Turn ", StringComparison.Ordinal) + 2;
        if (at >= 2 || m.StartsWith("Turn ", StringComparison.Ordinal))
        {
            _needMsg = m.Substring(at);
            _needAt = Time.unscaledTime;
        }
    }

    #region Gate

    /// <summary>
    /// A button whose action needs an option that is still OFF says so: the message names the
    /// option and, when given, where to find it.
    /// </summary>
    void Need(string option, string where = null)
    {
        // The message starts with "Turn " on purpose, so Say stores it as the need hint with its
        // time.
        Say("Turn " + option + " ON" + (string.IsNullOrEmpty(where) ? "" : "  (" + where + ")"));
    }

    /// <summary> Runs the action on every player and reports how many it worked for. </summary>
    void ForAll(Func<PlayerAvatar, bool> act, string verb)
    {
        int done = 0;
        foreach (var p in Game.Players())
            if (p != null && act(p)) done++;
        Say(verb + " " + done.ToString() + " player(s)");
    }

    #endregion

    #region Ticks

    static string PKey(PlayerAvatar p)
    {
        string id = Extras.SteamId(p);
        // The "n:" prefix keeps name keys apart from Steam ids. Two players with the same name and
        // no id share one key, so they are ticked together.
        return string.IsNullOrEmpty(id) ? "n:" + Game.NameOf(p) : id;
    }

    bool IsTicked(PlayerAvatar p) => _sel.Contains(PKey(p));

    void Tick(PlayerAvatar p, bool on) { if (on) _sel.Add(PKey(p)); else _sel.Remove(PKey(p)); }

    List<PlayerAvatar> Ticked() => Game.Players().Where(p => p != null && IsTicked(p)).ToList();

    /// <summary> Who the actions apply to: only the ticked ones, or everyone with the switch off. </summary>
    List<PlayerAvatar> Targets()
    {
        if (!_scopeSel) return Game.Players().Where(p => p != null).ToList();
        return Ticked();
    }

    /// <summary> Only the ticked ones (they SET a state, so the non-ticked would be cleared too). Null: everyone. </summary>
    List<PlayerAvatar> OnlyTicked()
    {
        // Null means everyone; with the selection on and nobody ticked, an empty list is returned.
        if (!_scopeSel) return null;
        return Ticked();
    }

    string Who() => _scopeSel ? "ticked" : "everyone";

    /// <summary> What the action button acts on: the ticked player(s), or everyone when the selection is off. </summary>
    void ForTargets(Func<PlayerAvatar, bool> act, string verb)
    {
        var list = Targets();
        // With the selection on and nobody ticked, nothing runs and a hint is shown instead.
        if (_scopeSel && list.Count == 0) { Say("Tick at least one player first."); return; }
        int done = 0;
        foreach (var p in list) if (p != null && act(p)) done++;
        Say(verb + " " + done.ToString() + " player(s)");
    }

    static bool SetIn(HashSet<string> set, PlayerAvatar p, bool on)
    {
        string id = Extras.SteamId(p);
        // Here only the Steam id counts; the name fallback of PKey is not used, and the set is
        // left as it was.
        if (string.IsNullOrEmpty(id)) return false;          // players without a Steam id are not tracked
        if (on) set.Add(id); else set.Remove(id);
        return true;
    }

    #endregion

    // Checkbox look: a round box with the accent fill when ON, shared by the list rows and Check().
    bool Check(string label, bool on)
    {
        label = Lang.T(label);
        Rect r = GUILayoutUtility.GetRect(10f, 30f, GUILayout.ExpandWidth(true));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            Rect box = new(r.x + 4f, r.center.y - 11f, 22f, 22f);
            RFill(box, on ? _th.Accent : hover ? _th.Alt : _th.Line, 11);
            if (!on) RFill(new Rect(box.x + 2f, box.y + 2f, 18f, 18f), _th.Card, 9);
            else RFill(new Rect(box.x + 6f, box.y + 6f, 10f, 10f), Col(0.98f, 0.98f, 0.98f, 1f), 5);
            _lbl.normal.textColor = _th.Text;
            GUI.Label(new Rect(r.x + 36f, r.y + 3f, r.width - 36f, 24f), label, _lbl);
        }
        if (GUI.Button(r, GUIContent.none, GUIStyle.none)) on = !on;
        return on;
    }

    bool TickBox(bool on)
    {
        // Bare box (used on the picked players' rows): same look as Check(), no label.
        Rect r = GUILayoutUtility.GetRect(30f, 30f, GUILayout.Width(30f), GUILayout.Height(30f));
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            Rect box = new(r.x + 4f, r.center.y - 11f, 22f, 22f);
            RFill(box, on ? _th.Accent : hover ? _th.Alt : _th.Line, 11);
            if (!on) RFill(new Rect(box.x + 2f, box.y + 2f, 18f, 18f), _th.Card, 9);
            else RFill(new Rect(box.x + 6f, box.y + 6f, 10f, 10f), Col(0.98f, 0.98f, 0.98f, 1f), 5);
        }
        if (GUI.Button(r, GUIContent.none, GUIStyle.none)) on = !on;
        return on;                                           // the caller reads it: `ticked = TickBox(ticked)`
    }

    /// <summary>
    /// Toggle with explicit width. In compact mode the box shrinks to level with the text.
    /// </summary>
    bool Tog(string label, bool on, float width)
    {
        var source = label;      // the untranslated label, for FocusCheck
        label = Lang.T(label);
        // The 30 or 36 px are the text's left offset (24 or 30) plus 6. A given width below what
        // the text needs is widened.
        width = Mathf.Max(width, Mathf.Ceil(TextNeed(_tog, label) + (_compact ? 30f : 36f)));   // a row already a bit cramped grows, the text always fits
        float h = _compact ? 22f : 30f;
        // 6 px more than the drawn toggle is reserved as a gap to the next control.
        Rect r0 = GUILayoutUtility.GetRect(width + 6f, h, GUILayout.Width(width + 6f), GUILayout.Height(h));
        Rect r = new(r0.x, r0.y, width, r0.height);
        bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            ROutline(r, on ? Color.Lerp(_th.Row, _th.Accent, 0.3f) : Color.Lerp(_th.Row, Color.white, hover ? 0.10f : 0f), on ? _th.Accent : _th.Line, 15);
            float box = _compact ? 12f : 16f;
            Rect b = new(r.x + 8f, r.center.y - box / 2f, box, box);
            RFill(b, on ? _th.Accent : _th.Line, (int)(box / 2f));
            if (!on) RFill(new Rect(b.x + 2f, b.y + 2f, box - 4f, box - 4f), _th.Card, (int)(box / 2f) - 2);
            else RFill(new Rect(b.x + box * 0.31f, b.y + box * 0.31f, box * 0.38f, box * 0.38f), Col(0.98f, 0.98f, 0.98f, 1f), 3);
            GUIStyle st = _tog;
            // The small style is built once from _tog and then reused.
            if (_compact) { _togSmall ??= new GUIStyle(_tog) { fontSize = 11 }; st = _togSmall; }
            st.normal.textColor = !GUI.enabled ? _th.Dim : (on ? _th.Accent : _th.Text);
            GUI.Label(new Rect(r.x + (_compact ? 24 : 30), r.y, r.width - 26, r.height), label, st);
        }
        FocusCheck(source, r);
        // Returns true on a click, not the new state, unlike Check and Switch, which return the
        // flipped value.
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    /// <summary> The player's level, cached for a third of a second. </summary>
    int Lvl(PlayerAvatar p, string name)
    {
        // The whole cache is dropped at once every 0.3 s, not one entry at a time.
        if (Time.unscaledTime > _lvlAt + 0.3f) { _lvlAt = Time.unscaledTime; _lvlCache.Clear(); }
        var key = PKey(p) + "|" + name;
        if (!_lvlCache.TryGetValue(key, out int v)) { v = Extras.UpgradeLevel(p, name); _lvlCache[key] = v; }
        return v;
    }

    #region Mods cache

    /// <summary> Reads the mods of every player, at most every 1.5 seconds unless forced. </summary>
    void RefreshMods(bool force = false)
    {
        // _modsAt is set before reading, so the next read waits 1.5 s from now.
        if (!force && Time.unscaledTime - _modsAt < 1.5f) return;
        _modsAt = Time.unscaledTime;
        _modsCache = Mods.All();
    }

    /// <summary> The mods of a player, by steamid; null while they are not reported yet. </summary>
    Mods.PlayerMods ModsFor(PlayerAvatar p)
    {
        string id = Extras.SteamId(p);
        if (string.IsNullOrEmpty(id)) return null;
        // Players without a Steam id, or not in the last read, give null.
        return _modsCache.FirstOrDefault(m => m.Id == id);
    }

    #endregion
}
