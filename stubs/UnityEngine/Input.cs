// Part of the Unity engine stand-in: Input and KeyCode. Nothing is pressed unless the host presses it: the host queues
// presses and releases (Input.Press, Input.Release, Input.Tap, Input.SetMousePosition, Input.Scroll), and the frame
// loop takes them at the start of the next frame. GetKeyDown is true in the frame a key went down, GetKeyUp in the
// frame it went up, GetKey while it is held. Mouse buttons are KeyCode.Mouse0.. (GetMouseButton(0) is Mouse0).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly Queue<(KeyCode key, bool press)> s_queue = new Queue<(KeyCode, bool)>();
        private static Vector2 s_pendingScroll;

        // ---- host side ----

        /// <summary>Presses (and holds) a key from the next frame on.</summary>
        public static void Press(KeyCode key) => s_queue.Enqueue((key, true));

        /// <summary>Releases a held key in the next frame.</summary>
        public static void Release(KeyCode key) => s_queue.Enqueue((key, false));

        /// <summary>Presses a key in the next frame and releases it in the frame after.</summary>
        public static void Tap(KeyCode key)
        {
            s_queue.Enqueue((key, true));
            s_queue.Enqueue((key, false));
        }

        /// <summary>Releases every held key and drops the queue.</summary>
        public static void ResetInputAxes()
        {
            s_queue.Clear();
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
        }

        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        /// <summary>Scrolls the wheel by <paramref name="delta"/> in the next frame.</summary>
        public static void Scroll(float delta) => s_pendingScroll += new Vector2(0f, delta);

        /// <summary>Called by the frame loop at the start of each frame.</summary>
        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            // Queued events are taken in order; a release of a key that went down in this frame waits for the next
            // frame, with everything queued after it (so Press(Ctrl), Tap(E), Release(Ctrl) gives one frame of Ctrl+E).
            while (s_queue.Count > 0)
            {
                (KeyCode key, bool press) = s_queue.Peek();
                if (!press && s_down.Contains(key)) break;
                s_queue.Dequeue();
                if (press) { if (s_held.Add(key)) s_down.Add(key); }
                else if (s_held.Remove(key)) s_up.Add(key);
            }
            mouseScrollDelta = s_pendingScroll;
            s_pendingScroll = Vector2.zero;
        }

        // ---- game side ----

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
    }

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
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }
}
