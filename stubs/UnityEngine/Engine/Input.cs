// Stand-in for Unity's Input and KeyCode (the engine is not available here): the state is set by the
// player console; a press or release shows as Down/Up for the one frame after it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static Vector2 mouseDelta;
        static float scroll;

        public static Vector3 mousePosition { get; private set; }
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static Vector2 mouseScrollDelta => new Vector2(0f, scroll);
        // The printable characters of the keys pressed this frame (shift gives upper-case letters).
        public static string inputString => new string(down.Where(k => k >= KeyCode.Space && k < KeyCode.Delete)
            .Select(k => held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift) ? char.ToUpperInvariant((char)k) : (char)k).ToArray());

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static float GetAxis(string axisName)
        {
            // Only the three mouse axes exist here, so names such as Horizontal, Vertical or Jump
            // throw; Unity's default input settings define those axes too.
            switch (axisName)
            {
                case "Mouse X": return mouseDelta.x * 0.1f;
                case "Mouse Y": return mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return scroll;
            }
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }

        // KeyCode names, case ignored; a digit is its Alpha key.
        internal static KeyCode ParseKey(string name) =>
            name.Length == 1 && char.IsDigit(name[0]) ? KeyCode.Alpha0 + (name[0] - '0') : (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        internal static void Press(KeyCode key)
        {
            if (held.Add(key))
                down.Add(key);
        }

        internal static void Release(KeyCode key)
        {
            if (held.Remove(key))
                up.Add(key);
        }

        internal static void MoveMouse(Vector2 to)
        {
            mouseDelta += to - (Vector2)mousePosition;
            mousePosition = to;
        }

        internal static void Scroll(float amount) => scroll += amount;

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            mouseDelta = Vector2.zero;
            scroll = 0f;
        }

        internal static void Reset()
        {
            held.Clear();
            EndFrame();
            mousePosition = Vector3.zero;
        }
    }
}
