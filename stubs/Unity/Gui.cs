// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, Event ...): nothing is drawn. Every control
// is recorded with its text, its rect and its container, so StandIn.Click/Type can act on it in the
// next pass; GUILayout hands out simple stacked rects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class Font : Object
    {
        /// <summary>
        /// The size argument is ignored here, while Unity builds the font at that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public class GUIStyleState { public Texture2D background; public Color textColor = Color.black; }

    public class GUIContent
    {
        public string text = "";
        public static GUIContent none => new GUIContent();
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), focused = new GUIStyleState(), onNormal = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true, stretchWidth = true;
        public float fixedWidth, fixedHeight;
        public static GUIStyle none { get; } = new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            if (o == null) return;
            normal = S(o.normal); hover = S(o.hover); focused = S(o.focused); onNormal = S(o.onNormal);
            padding = R(o.padding); margin = R(o.margin); border = R(o.border);
            font = o.font; fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; clipping = o.clipping;
            wordWrap = o.wordWrap; richText = o.richText; stretchWidth = o.stretchWidth; fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight;
        }
        static GUIStyleState S(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        static RectOffset R(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        float Fs => fontSize > 0 ? fontSize : 13;
        /// <summary>
        /// Text size is estimated from character counts, with a fixed fraction of the font size per
        /// character, rather than measured from the font's glyphs as Unity does.
        /// </summary>
        float CharW => Fs * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        string[] Lines(GUIContent c)
        {
            string t = c?.text ?? "";
            if (richText) t = Regex.Replace(t, "<[^>]*>", "");
            return t.Split('\n');
        }
        public Vector2 CalcSize(GUIContent c)
        {
            var l = Lines(c);
            float w = fixedWidth > 0 ? fixedWidth : l.Max(s => s.Length) * CharW + padding.horizontal;
            float h = fixedHeight > 0 ? fixedHeight : l.Length * Fs * 1.3f + padding.vertical;
            return new Vector2(w, h);
        }
        public float CalcHeight(GUIContent c, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float room = Mathf.Max(1f, width - padding.horizontal), n = 0;
            foreach (var s in Lines(c)) n += wordWrap ? Mathf.Max(1f, Mathf.Ceil(s.Length * CharW / room)) : 1f;
            return n * Fs * 1.3f + padding.vertical;
        }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Rec(content?.text, position, 0);
    }

    public class GUISkin
    {
        public GUIStyle box = St(4, 4, 4, 4), label = St(2, 2, 1, 2), textField = St(3, 3, 3, 3), window = St(8, 8, 20, 8), horizontalScrollbar = new GUIStyle { fixedHeight = 15 },
            verticalScrollbar = new GUIStyle { fixedWidth = 15 };
        static GUIStyle St(int l, int r, int t, int b) => new GUIStyle { padding = new RectOffset(l, r, t, b) };
    }

    public sealed class GUILayoutOption
    {
        // type: 0 width, 1 height, 2 min width, 3 max width, 6 expand width
        internal int type;
        internal object value;
        internal GUILayoutOption(int type, object value) { this.type = type; this.value = value; }
    }

    public sealed class Event
    {
        public EventType type, rawType;
        public KeyCode keyCode;
        public int button;
        public bool shift;
        public Vector2 delta;
        internal Vector2 _abs = GUI.Far;
        public Vector2 mousePosition { get => _abs - GUI.Origin; set => _abs = value + GUI.Origin; }
        /// <summary>
        /// A Repaint or Layout event is silently left unchanged here, while Unity logs an error
        /// when Use is called on those event types.
        /// </summary>
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        public static Event current { get; set; }
    }

    public static class GUIUtility
    {
        static int _kb;
        public static int hotControl { get; set; }
        public static int keyboardControl { get => _kb; set { _kb = value; if (value == 0) GUI._focus = ""; } }
        public static int GetControlID(FocusType focus) => ++GUI._ids;
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        // One record per drawn thing: Kind 0 text, 1 clickable, 2 field, 3 bare layout rect.
        internal class R { public string Text; public Rect Rect; public int Kind, Box; public Vector2 Abs; public bool Covered; }
        internal class Grp { public bool H; public float X0, Y0, X, Y, W, MaxX, MaxY, PadR, PadB; public GUILayoutOption[] O; }
        internal class Box { public int Id; public Vector2 Abs; public float H; public readonly List<Grp> G = new List<Grp>(); }

        internal static readonly Vector2 Far = new Vector2(-100000f, -100000f);
        internal static List<R> _recs = new List<R>(), _last = new List<R>();
        static readonly List<Box> _boxes = new List<Box>();
        static int _boxIds, _clickN;
        internal static int _clickIdx;
        internal static int _ids;
        internal static string _focus = "", _next, _click, _typeKey, _typeVal;
        static Rect _lastRect;
        static bool _repaint;
        internal static bool _mouseHeld;
        internal static Vector2 _mouse = Far;
        internal static readonly Queue<(EventType T, Vector2 P)> _events = new Queue<(EventType, Vector2)>();
        internal static IReadOnlyList<string> _drawn = new List<string>();

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();
        /// <summary>
        /// Stored only: no rect, hit test or StandIn.Where position is transformed by it, whereas
        /// Unity applies the matrix to everything drawn.
        /// </summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static Box Cur => _boxes[_boxes.Count - 1];
        internal static Vector2 Origin => _boxes.Count > 0 ? Cur.Abs : Vector2.zero;

        internal static void Clear()
        {
            _recs.Clear(); _last.Clear(); _boxes.Clear(); _events.Clear(); _drawn = new List<string>();
            _focus = ""; _next = _click = _typeKey = _typeVal = null; _mouseHeld = false; _mouse = Far; _dragWin = 0; _pressed = default;
            GUIUtility.keyboardControl = 0; GUIUtility.hotControl = 0; Event.current = null; Input.Clear();
        }

        internal static void BeginPass()
        {
            _recs = new List<R>(); _boxes.Clear(); _boxIds = 0; _ids = 0; _clickN = _clickIdx; _next = null;
            enabled = true; changed = false; color = contentColor = Color.white; matrix = Matrix4x4.identity;
            var e = new Event();
            KeyCode k = Input.FirstDown();
            if (k != KeyCode.None) { e.type = EventType.KeyDown; e.keyCode = k; }
            else if (_events.Count > 0)
            {
                var (t, p) = _events.Dequeue();
                e.type = t;
                if (t <= EventType.MouseDrag) { e.delta = _mouse == Far ? Vector2.zero : p - _mouse; _mouse = p; _mouseHeld = t != EventType.MouseUp; }
            }
            else { e.type = EventType.Repaint; if (!_mouseHeld) _mouse = Far; }
            e.rawType = e.type; e._abs = _mouse;
            _repaint = e.type == EventType.Repaint;
            Event.current = e;
            Push(Vector2.zero, Screen.width, Screen.height);
        }

        internal static void EndPass()
        {
            Event.current = null; _boxes.Clear();
            if (!_repaint) return;
            _last = _recs;
            _drawn = _recs.Where(r => r.Kind != 3 && !string.IsNullOrEmpty(r.Text)).Select(r => r.Text).ToList();
            if (_click != null)
            {
                // No control took the click: press and release the mouse over the drawn text instead.
                var hit = _recs.Where(r => r.Text == _click).Skip(_clickIdx).FirstOrDefault() ?? _recs.FirstOrDefault(r => r.Text == _click);
                if (hit != null) MouseClick(hit.Abs + hit.Rect.center);
                else Console.WriteLine("[StandIn] Click: nothing drawn with the text \"" + _click + "\"");
            }
            if (_typeKey != null) Console.WriteLine("[StandIn] Type: no text field for \"" + _typeKey + "\"");
            _click = _typeKey = null;
        }

        internal static void MouseClick(Vector2 p) { _events.Enqueue((EventType.MouseDown, p)); _events.Enqueue((EventType.MouseUp, p)); }

        // ---- containers and layout ----
        static void Push(Vector2 abs, float w, float h)
        {
            var b = new Box { Id = ++_boxIds, Abs = abs, H = h };
            b.G.Add(new Grp { W = w, MaxX = 0, MaxY = 0 });
            _boxes.Add(b);
        }
        static void Pop() { if (_boxes.Count > 1) _boxes.RemoveAt(_boxes.Count - 1); }

        static float Opt(GUILayoutOption[] o, int t, float d)
        {
            if (o != null) foreach (var x in o) if (x != null && x.type == t) return Convert.ToSingle(x.value);
            return d;
        }
        static bool Has(GUILayoutOption[] o, int t) => o != null && o.Any(x => x != null && x.type == t);

        internal static Rect Alloc(float w, float h, bool stretch, GUILayoutOption[] o)
        {
            if (_boxes.Count == 0) return new Rect(0, 0, w, h);
            var g = Cur.G[Cur.G.Count - 1];
            bool exp = Has(o, 6) ? Opt(o, 6, 0) != 0 : stretch && !g.H;
            float room = g.X0 + g.W - g.X;
            if (Has(o, 0)) w = Opt(o, 0, w); else if (exp) w = Mathf.Max(w, g.H ? room : g.W);
            w = Mathf.Max(Opt(o, 2, 0), Mathf.Min(w, Opt(o, 3, float.MaxValue)));
            h = Opt(o, 1, h);
            var r = g.H ? new Rect(g.X, g.Y0, w, h) : new Rect(g.X0, g.Y, w, h);
            Advance(g, w, h);
            _lastRect = r;
            _recs.Add(new R { Rect = r, Kind = 3, Box = Cur.Id, Abs = Cur.Abs });
            return r;
        }
        static void Advance(Grp g, float w, float h)
        {
            if (g.H) { g.MaxX = Mathf.Max(g.MaxX, g.X + w); g.X += w + 4; g.MaxY = Mathf.Max(g.MaxY, g.Y0 + h); }
            else { g.MaxY = Mathf.Max(g.MaxY, g.Y + h); g.Y += h + 4; g.MaxX = Mathf.Max(g.MaxX, g.X0 + w); }
        }
        internal static void BeginGroup(bool horiz, GUIStyle st, GUILayoutOption[] o)
        {
            if (_boxes.Count == 0) return;
            var p = Cur.G[Cur.G.Count - 1];
            var pad = st?.padding ?? new RectOffset();
            float x = p.H ? p.X : p.X0, y = p.H ? p.Y0 : p.Y;
            float w = Has(o, 0) ? Opt(o, 0, 0) : p.H ? p.X0 + p.W - p.X : p.W;
            w = Mathf.Max(w, Opt(o, 2, 0));
            var g = new Grp { H = horiz, X0 = x + pad.left, Y0 = y + pad.top, W = Mathf.Max(0, w - pad.horizontal), O = o, PadR = pad.right, PadB = pad.bottom };
            g.X = g.X0; g.Y = g.Y0; g.MaxX = g.X0; g.MaxY = g.Y0;
            Cur.G.Add(g);
        }
        internal static void EndGroup()
        {
            if (_boxes.Count == 0 || Cur.G.Count < 2) return;
            var g = Cur.G[Cur.G.Count - 1]; Cur.G.RemoveAt(Cur.G.Count - 1);
            var p = Cur.G[Cur.G.Count - 1];
            float x = p.H ? p.X : p.X0, y = p.H ? p.Y0 : p.Y;
            float used = g.MaxX + g.PadR - x, w = !p.H || Has(g.O, 0) ? Mathf.Max(used, g.X0 - x + g.W + g.PadR) : used;
            float h = Has(g.O, 1) ? Opt(g.O, 1, 0) : g.MaxY + g.PadB - y;
            Advance(p, w, h);
            _lastRect = new Rect(x, y, w, h);
        }
        internal static Rect LastRect => _lastRect;
        internal static void BeginBox(Rect r) => Push(Origin + r.position, r.width, r.height);
        internal static void EndBox() => Pop();
        /// <summary>
        /// The scroll position is always returned unchanged, because nothing here moves it. In
        /// Unity, dragging a scrollbar or using the mouse wheel returns a new position.
        /// </summary>
        internal static Vector2 BeginScroll(Vector2 scroll, GUILayoutOption[] o)
        {
            if (_boxes.Count == 0) return scroll;
            var g = Cur.G[Cur.G.Count - 1];
            var r = Alloc(g.H ? g.X0 + g.W - g.X : g.W, Mathf.Max(100, Cur.H - (g.H ? g.Y0 : g.Y)), false, o);
            Push(Origin + r.position - scroll, Mathf.Max(50, r.width - 16), 100000);
            return scroll;
        }

        // ---- recording and the driver's matching ----
        internal static void Rec(string text, Rect r, int kind)
        {
            if (string.IsNullOrEmpty(text)) return;
            _recs.Add(new R { Text = text, Rect = r, Kind = kind, Box = _boxes.Count > 0 ? Cur.Id : 0, Abs = Origin });
        }
        static string TakeName() { var n = _next; _next = null; return n; }

        static Rect _pressed;
        internal static bool Clickable(Rect r, string text)
        {
            TakeName();
            Rec(text, r, 1);
            // A mouse press and release inside the control click it, as in the engine.
            var ev = Event.current; var at = new Rect(Origin + r.position, r.size);
            if (ev != null && ev.type == EventType.MouseDown && r.Contains(ev.mousePosition)) _pressed = at;
            else if (ev != null && ev.type == EventType.MouseUp && _pressed == at && r.Contains(ev.mousePosition)) { _pressed = default; ev.Use(); changed = enabled; return enabled; }
            if (!_repaint || _click == null) return false;
            bool hit = false;
            if (!string.IsNullOrEmpty(text) && text == _click) hit = true;
            else
            {
                int box = _boxes.Count > 0 ? Cur.Id : 0;
                foreach (var x in _recs)
                    if (x.Kind == 0 && !x.Covered && x.Box == box && x.Text == _click && r.Contains(x.Rect.center)) { x.Covered = true; hit = true; }
            }
            if (!hit) return false;
            if (_clickN-- > 0) return false;
            _click = null;
            if (!enabled) { Console.WriteLine("[StandIn] Click: the control is disabled"); return false; }
            changed = true;
            return true;
        }

        /// <summary>
        /// Key presses never edit the text here; only StandIn.Type changes what is returned. Unity
        /// edits the focused field from keyboard events.
        /// </summary>
        internal static string Field(Rect r, string text, int max)
        {
            text ??= "";
            string name = TakeName();
            if (_repaint && _typeKey != null && (_typeKey == text || _typeKey == name || NearestLabel() == _typeKey))
            {
                text = _typeVal ?? "";
                if (max > 0 && text.Length > max) text = text.Substring(0, max);
                _typeKey = null; _focus = name ?? ""; GUIUtility.keyboardControl = 1000; changed = true;
            }
            Rec(text, r, 2);
            return text;
        }
        static string NearestLabel()
        {
            int box = _boxes.Count > 0 ? Cur.Id : 0;
            for (int i = _recs.Count - 1; i >= 0; i--) if (_recs[i].Box == box && _recs[i].Kind < 3) return _recs[i].Kind == 0 ? _recs[i].Text : null;
            return null;
        }

        // ---- the public GUI surface ----
        public static void Label(Rect position, string text) => Rec(text, position, 0);
        public static void Label(Rect position, string text, GUIStyle style) => Rec(text, position, 0);
        public static void Label(Rect position, GUIContent content) => Rec(content?.text, position, 0);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Rec(content?.text, position, 0);
        public static bool Button(Rect position, string text) => Clickable(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => Clickable(position, text);
        public static bool Button(Rect position, GUIContent content) => Clickable(position, content?.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clickable(position, content?.text);
        public static string TextField(Rect position, string text) => Field(position, text, 0);
        public static string TextField(Rect position, string text, int maxLength) => Field(position, text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => Field(position, text, 0);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field(position, text, maxLength);
        /// <summary>
        /// These draw nothing and record nothing, so a texture never appears in StandIn.Drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            var keep = _boxes.ToList();
            Rec(text, clientRect, 0);
            if (_boxes.Count > 1) _boxes.RemoveRange(1, _boxes.Count - 1);
            Push(clientRect.position, clientRect.width, clientRect.height);
            var g = Cur.G[0]; g.X = g.X0 = g.MaxX = style?.padding.left ?? 0; g.Y = g.Y0 = g.MaxY = style?.padding.top ?? 0; g.W -= style?.padding.horizontal ?? 0;
            _winId = id; _winMove = Vector2.zero;
            try { func?.Invoke(id); }
            finally { _boxes.Clear(); _boxes.AddRange(keep); _winId = 0; }
            clientRect.position += _winMove;
            return clientRect;
        }
        // A press inside position starts moving the window being drawn; each drag moves it by its delta.
        static int _winId, _dragWin;
        static Vector2 _winMove;
        public static void DragWindow(Rect position)
        {
            var e = Event.current;
            if (e == null || _winId == 0) return;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition)) { _dragWin = _winId; e.Use(); }
            else if (e.type == EventType.MouseDrag && _dragWin == _winId) { _winMove += e.delta; e.Use(); }
            else if (e.rawType == EventType.MouseUp && _dragWin == _winId) _dragWin = 0;
        }
        /// <summary>
        /// A named control gets the fixed id 1000 here, not the id Unity assigns to that control.
        /// </summary>
        public static void FocusControl(string name) { _focus = name ?? ""; GUIUtility.keyboardControl = string.IsNullOrEmpty(name) ? 0 : 1000; }
        public static void SetNextControlName(string name) => _next = name;
        public static string GetNameOfFocusedControl() => _focus ?? "";
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUI.Alloc(width, height, false, options);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            var s = style.CalcSize(content);
            float w = GUI_W(options, s.x);
            if (style.wordWrap && w > 0) s.y = style.CalcHeight(content, w);
            return GUI.Alloc(s.x, s.y, style.stretchWidth, options);
        }
        static float GUI_W(GUILayoutOption[] o, float d) { if (o != null) foreach (var x in o) if (x != null && x.type == 0) return Convert.ToSingle(x.value); return d; }
        public static Rect GetLastRect() => GUI.LastRect;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption(0, w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption(1, h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption(2, w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption(3, w);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption(6, e ? 1f : 0f);

        public static void BeginArea(Rect screenRect) => GUI.BeginBox(screenRect);
        public static void EndArea() => GUI.EndBox();
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginGroup(true, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.BeginGroup(true, style, options);
        public static void EndHorizontal() => GUI.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUI.BeginGroup(false, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUI.BeginGroup(false, style, options);
        public static void EndVertical() => GUI.EndGroup();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => GUI.BeginScroll(scrollPosition, options);
        public static void EndScrollView() => GUI.EndBox();
        public static void Space(float pixels) => GUI.Alloc(pixels, pixels, false, null);
        /// <summary>
        /// Empty here: unlike Unity, no space is added, so later controls are not pushed to the end
        /// of the group.
        /// </summary>
        public static void FlexibleSpace() { }

        static Rect R(GUIContent c, GUIStyle s, GUILayoutOption[] o) => GUILayoutUtility.GetRect(c, s, o);
        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Rec(content?.text, R(content, style, options), 0);
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, 0, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, 0, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Field(R(new GUIContent(text), style, options), text, maxLength);
        /// <summary>
        /// The default style here is GUIStyle.none, with no padding, while Unity uses the skin's
        /// toggle style.
        /// </summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUIStyle.none, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Clickable(R(new GUIContent(text), style, options), text) ? !value : value;
    }

    public static partial class StandIn
    {
        static partial void OnReset() { GUI.Clear(); Played.Clear(); Microphone._rec.Clear(); }
        // Texts drawn in the last Repaint pass (labels, buttons, toggles, fields, boxes, window titles).
        public static IReadOnlyList<string> Drawn => GUI._drawn;
        // The next Repaint pass clicks the control with this text (the index-th one when several
        // match); a text drawn with an invisible button over it clicks that button; a text with no
        // control at all gets a mouse press and release on the two frames after.
        public static void Click(string text, int index = 0) { GUI._click = text; GUI._clickIdx = index; }
        // The next Repaint pass: the text field whose text, control name or nearest label before it
        // equals fieldOrLabel returns value and takes the keyboard focus.
        public static void Type(string fieldOrLabel, string value) { GUI._typeKey = fieldOrLabel; GUI._typeVal = value; }
        // Where the text was drawn in the last Repaint pass, in screen points (the first one; null when none).
        public static Rect? Where(string text) { var r = GUI._last.FirstOrDefault(x => x.Text == text); return r == null ? null : new Rect(r.Abs + r.Rect.position, r.Rect.size); }
        // Mouse press on the text drawn last pass, moved by (dx, dy) in steps, then released; returns
        // how many frames it takes.
        public static int Drag(string text, float dx, float dy, int steps = 10)
        {
            var r = GUI._last.FirstOrDefault(x => x.Text == text);
            if (r == null) { Console.WriteLine("[StandIn] Drag: nothing drawn with the text \"" + text + "\""); return 0; }
            Vector2 p = r.Abs + r.Rect.center, d = new Vector2(dx, dy) / Mathf.Max(1, steps);
            GUI._events.Enqueue((EventType.MouseDown, p));
            for (int i = 1; i <= steps; i++)
            {
                GUI._events.Enqueue((EventType.MouseDrag, p + d * i));
                for (int k = 0; k < 3; k++) GUI._events.Enqueue((k == 1 ? EventType.Repaint : EventType.Layout, default));
            }
            for (int k = 0; k < 12; k++) GUI._events.Enqueue((k % 2 == 1 ? EventType.Repaint : EventType.Layout, default));
            GUI._events.Enqueue((EventType.MouseUp, p + d * steps));
            return GUI._events.Count + 1;
        }
        // Mouse press and release at a fraction (0 left .. 1 right) across the first layout rect after
        // the label drawn last pass (a custom slider), in the same container; the first such label that has one.
        public static void Slide(string label, float fraction)
        {
            for (int i = 0; i < GUI._last.Count; i++)
            {
                if (GUI._last[i].Text != label) continue;
                var r = GUI._last.Skip(i + 1).FirstOrDefault(x => x.Kind == 3 && x.Box == GUI._last[i].Box && x.Rect.x >= GUI._last[i].Rect.xMax - 1);
                if (r != null) { GUI.MouseClick(r.Abs + new Vector2(r.Rect.x + Mathf.Clamp(fraction * r.Rect.width, 0f, r.Rect.width - 0.01f), r.Rect.center.y)); return; }
            }
            Console.WriteLine("[StandIn] Slide: no control after \"" + label + "\"");
        }
    }
}
