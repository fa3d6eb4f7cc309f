// Stand-in for Unity's legacy Input and KeyCode: keys are pressed or held by StandIn.Press/Hold, the
// mouse follows the IMGUI driver (StandIn.Click/Drag/Slide).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps key state in sets that NextFrame rotates once per frame. A key from Press counts as
    /// held and down for the next frame only. A key from Hold stays held until it is released, and
    /// counts as down only in the first frame after it is first held. Mouse button 0 and the
    /// pointer position come from the GUI state.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317,
        Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _press = new HashSet<KeyCode>(),
            _pend = new HashSet<KeyCode>(), _now = new HashSet<KeyCode>();

        static int _frame = -1;
        // Called by the frame loop at the start of each frame (once: a second call in the same frame does nothing).
        internal static void NextFrame()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            _down = _pend; _pend = new HashSet<KeyCode>();
            _now = _press; _press = new HashSet<KeyCode>();
            _down.UnionWith(_now);
        }
        internal static void Clear() { _frame = -1; _held.Clear(); _down.Clear(); _press.Clear(); _pend.Clear(); _now.Clear(); }
        internal static void Press(KeyCode k) => _press.Add(k);
        internal static void Hold(KeyCode k, bool down) { if (!down) _held.Remove(k); else if (_held.Add(k)) _pend.Add(k); }
        internal static KeyCode FirstDown() => _down.Where(k => k < KeyCode.Mouse0).DefaultIfEmpty(KeyCode.None).First();

        public static bool GetKey(KeyCode key) => _held.Contains(key) || _now.Contains(key) || key == KeyCode.Mouse0 && GUI._mouseHeld;
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => GUI._mouse.x < -9999f ? Vector3.zero : new Vector3(GUI._mouse.x, Screen.height - GUI._mouse.y, 0f);
    }

    public static partial class StandIn
    {
        static partial void OnFrameStart() => Input.NextFrame();
        public static void Press(KeyCode k) => Input.Press(k);
        public static void Hold(KeyCode k, bool down) => Input.Hold(k, down);
    }
}
