// Stand-in for the Unity engine (not the engine): the key and mouse state that the host drives, KeyCode, and the legacy Input class.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334,
        JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339,
    }

    /// <summary>The screen keyboard of a touch device; this machine has none.</summary>
    public sealed partial class TouchScreenKeyboard
    {
        public static bool visible { get { return false; } }
        public static Rect area { get { return new Rect(0f, 0f, 0f, 0f); } }
    }

    /// <summary>The legacy input class, reading the same state as Keyboard.current and Mouse.current.</summary>
    public static partial class Input
    {
        /// <summary>
        /// A KeyCode that Slot maps to -1 is never read as pressed here, while Unity can report it.
        /// Examples are Exclaim, Hash, Clear, F13 to F15, Help and the joystick buttons.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return StandIn.InputState.WasPressed(StandIn.InputState.Slot(key)); }
        public static Vector3 mousePosition { get { return StandIn.InputState.MousePosition; } }
        public static bool anyKey { get { return StandIn.InputState.AnyDown; } }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>One table of buttons (keyboard keys by InputSystem Key, mouse buttons after them)
    /// that the host sets and every input class reads. A press holds the button down until the
    /// frame end that releases it; "pressed"/"released this frame" last one frame.</summary>
    internal static class InputState
    {
        internal const int MouseBase = 1000;

        private static readonly Dictionary<int, int> Held = new Dictionary<int, int>();   // slot -> frames left (-1: until let go)
        private static readonly HashSet<int> Pressed = new HashSet<int>();
        private static readonly HashSet<int> Released = new HashSet<int>();

        internal static Vector2 MousePosition;
        internal static Vector2 MouseDelta;

        internal static bool IsDown(int slot) { return slot >= 0 && Held.ContainsKey(slot); }
        internal static bool WasPressed(int slot) { return slot >= 0 && Pressed.Contains(slot); }
        internal static bool WasReleased(int slot) { return slot >= 0 && Released.Contains(slot); }
        internal static bool AnyDown { get { return Held.Count > 0; } }

        internal static void Press(int slot, int frames)
        {
            if (slot < 0) return;
            if (!Held.ContainsKey(slot)) Pressed.Add(slot);
            Held[slot] = frames;
        }

        internal static void Release(int slot)
        {
            if (slot < 0 || !Held.Remove(slot)) return;
            Released.Add(slot);
        }

        /// <summary>Ends a frame: this frame's edges clear, and a timed press that has had its
        /// frame lets go (its release shows in the next frame).</summary>
        internal static void EndFrame()
        {
            Pressed.Clear();
            Released.Clear();
            MouseDelta = Vector2.zero;
            foreach (int slot in new List<int>(Held.Keys))
            {
                int left = Held[slot];
                if (left < 0) continue;
                if (left <= 1)
                {
                    Held.Remove(slot);
                    Released.Add(slot);
                }
                else Held[slot] = left - 1;
            }
        }

        internal static void Clear()
        {
            Held.Clear();
            Pressed.Clear();
            Released.Clear();
            MousePosition = MouseDelta = Vector2.zero;
        }

        /// <summary>The slot of a KeyCode: its InputSystem key, or a mouse button; -1 for none.</summary>
        internal static int Slot(KeyCode code)
        {
            if (code >= KeyCode.Mouse0 && code <= KeyCode.Mouse6) return MouseBase + (code - KeyCode.Mouse0);
            Key key = ToKey(code);
            return key == Key.None ? -1 : (int)key;
        }

        internal static Key ToKey(KeyCode code)
        {
            if (code >= KeyCode.A && code <= KeyCode.Z) return Key.A + (code - KeyCode.A);
            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9) return Key.Digit1 + (code - KeyCode.Alpha1);
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9) return Key.Numpad0 + (code - KeyCode.Keypad0);
            if (code >= KeyCode.F1 && code <= KeyCode.F12) return Key.F1 + (code - KeyCode.F1);
            switch (code)
            {
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                case KeyCode.RightAlt: case KeyCode.AltGr: return Key.RightAlt;
                case KeyCode.LeftCommand: case KeyCode.LeftWindows: return Key.LeftMeta;
                case KeyCode.RightCommand: case KeyCode.RightWindows: return Key.RightMeta;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.Quote: return Key.Quote;
                case KeyCode.Semicolon: return Key.Semicolon;
                case KeyCode.Comma: return Key.Comma;
                case KeyCode.Period: return Key.Period;
                case KeyCode.Slash: return Key.Slash;
                case KeyCode.Backslash: return Key.Backslash;
                case KeyCode.LeftBracket: return Key.LeftBracket;
                case KeyCode.RightBracket: return Key.RightBracket;
                case KeyCode.Minus: return Key.Minus;
                case KeyCode.Equals: return Key.Equals;
                case KeyCode.CapsLock: return Key.CapsLock;
                case KeyCode.Numlock: return Key.NumLock;
                case KeyCode.ScrollLock: return Key.ScrollLock;
                case KeyCode.Print: return Key.PrintScreen;
                case KeyCode.Pause: return Key.Pause;
                case KeyCode.Menu: return Key.ContextMenu;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.KeypadPeriod: return Key.NumpadPeriod;
                case KeyCode.KeypadDivide: return Key.NumpadDivide;
                case KeyCode.KeypadMultiply: return Key.NumpadMultiply;
                case KeyCode.KeypadMinus: return Key.NumpadMinus;
                case KeyCode.KeypadPlus: return Key.NumpadPlus;
                case KeyCode.KeypadEquals: return Key.NumpadEquals;
            }
            return Key.None;
        }
    }
}
