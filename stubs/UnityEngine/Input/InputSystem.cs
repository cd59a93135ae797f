// Stand-in for the Unity engine (not the engine): its input package (Keyboard, Mouse, Touchscreen, their controls, the UI input module) over the host-driven state.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9,
        Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27,
        N = 28, O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
        Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, AltGr = 54, LeftCtrl = 55, RightCtrl = 56,
        LeftMeta = 57, LeftWindows = 57, LeftApple = 57, LeftCommand = 57, RightMeta = 58, RightWindows = 58, RightApple = 58, RightCommand = 58,
        ContextMenu = 59, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65,
        PageDown = 66, PageUp = 67, Home = 68, End = 69, Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73, PrintScreen = 74,
        ScrollLock = 75, Pause = 76, NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79, NumpadPlus = 80, NumpadMinus = 81,
        NumpadPeriod = 82, NumpadEquals = 83,
        Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89, Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93,
        F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105,
        OEM1 = 106, OEM2 = 107, OEM3 = 108, OEM4 = 109, OEM5 = 110, IMESelected = 111,
    }

    public abstract partial class InputDevice : InputControl { }

    /// <summary>The keyboard; its keys read the host-driven key table.</summary>
    public partial class Keyboard : InputDevice
    {
        private static readonly Keyboard Instance = new Keyboard();
        private readonly KeyControl[] keys;

        private Keyboard()
        {
            name = "Keyboard";
            var list = new List<KeyControl>();
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None || k == Key.IMESelected || list.Exists(c => c.keyCode == k)) continue;
                list.Add(new KeyControl(k));
            }
            keys = list.ToArray();
        }

        /// <summary>
        /// current always returns the same keyboard here; in Unity, Keyboard.current is null while
        /// no keyboard is connected.
        /// </summary>
        public static Keyboard current { get { return Instance; } }

        public IReadOnlyList<KeyControl> allKeys { get { return keys; } }

        public KeyControl this[Key key]
        {
            get
            {
                foreach (KeyControl c in keys) if (c.keyCode == key) return c;
                throw new ArgumentOutOfRangeException(nameof(key));
            }
        }

        public KeyControl enterKey { get { return this[Key.Enter]; } }
        public KeyControl numpadEnterKey { get { return this[Key.NumpadEnter]; } }
        public KeyControl escapeKey { get { return this[Key.Escape]; } }
        public KeyControl fKey { get { return this[Key.F]; } }
    }

    /// <summary>The mouse: its position, its movement this frame and its buttons read the
    /// host-driven state; it has no wheel here, so scroll stays zero.</summary>
    public partial class Mouse : InputDevice
    {
        private static readonly Mouse Instance = new Mouse();

        private Mouse()
        {
            name = "Mouse";
            position = new Vector2Control("position", () => InputState.MousePosition);
            delta = new Vector2Control("delta", () => InputState.MouseDelta);
            scroll = new Vector2Control("scroll", () => Vector2.zero);
            leftButton = new ButtonControl("leftButton", InputState.MouseBase);
            // Only the left and right buttons exist here; Unity's Mouse also has middleButton,
            // forwardButton and backButton.
            rightButton = new ButtonControl("rightButton", InputState.MouseBase + 1);
        }

        /// <summary>
        /// current always returns the same mouse here; in Unity, Mouse.current is null while no
        /// mouse is connected.
        /// </summary>
        public static Mouse current { get { return Instance; } }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
    }

    /// <summary>A touch screen; the stand-in's machine has none, so current is null.</summary>
    public partial class Touchscreen : InputDevice
    {
        public static Touchscreen current { get { return null; } }

        public TouchControl primaryTouch { get; } = new TouchControl();
        /// <summary>
        /// touches is always empty here; Unity's Touchscreen.touches holds a fixed set of touch
        /// controls even when no finger is down.
        /// </summary>
        public IReadOnlyList<TouchControl> touches { get; } = Array.Empty<TouchControl>();
    }
}

namespace UnityEngine.InputSystem
{
    public abstract partial class InputControl
    {
        public string name { get; protected set; } = string.Empty;
        /// <summary>
        /// ToString gives only the bare name here; in Unity, InputControl.ToString gives the layout
        /// and the control path.
        /// </summary>
        public override string ToString() { return name; }
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button over one slot of the host-driven table.</summary>
    public partial class ButtonControl : InputControl<float>
    {
        internal readonly int Slot;

        internal ButtonControl(string name, int slot)
        {
            this.name = name;
            Slot = slot;
        }

        public bool isPressed { get { return InputState.IsDown(Slot); } }
        public bool wasPressedThisFrame { get { return InputState.WasPressed(Slot); } }
        public bool wasReleasedThisFrame { get { return InputState.WasReleased(Slot); } }
        public override float ReadValue() { return isPressed ? 1f : 0f; }
    }

    public partial class KeyControl : ButtonControl
    {
        /// <summary>
        /// The name is the enum name as written, such as "A" or "Enter"; Unity's key controls carry
        /// their layout names, such as "a" or "enter".
        /// </summary>
        internal KeyControl(Key key) : base(key.ToString(), (int)key) { keyCode = key; }

        public Key keyCode { get; }
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> read;

        internal Vector2Control(string name, Func<Vector2> read)
        {
            this.name = name;
            this.read = read;
        }

        public override Vector2 ReadValue() { return read(); }
    }

    public partial class IntegerControl : InputControl<int>
    {
        private readonly Func<int> read;

        internal IntegerControl(string name, Func<int> read)
        {
            this.name = name;
            this.read = read;
        }

        public override int ReadValue() { return read(); }
    }

    /// <summary>One touch slot; never pressed here.</summary>
    public partial class TouchControl : InputControl<Vector2>
    {
        internal TouchControl()
        {
            name = "touch";
            press = new ButtonControl("press", -1);
            position = new Vector2Control("position", () => Vector2.zero);
            touchId = new IntegerControl("touchId", () => 0);
        }

        public ButtonControl press { get; }
        public Vector2Control position { get; }
        public IntegerControl touchId { get; }
        /// <summary>
        /// ReadValue gives only the position here, which is always zero; in Unity, TouchControl is
        /// an InputControl of TouchState and reads the whole touch state.
        /// </summary>
        public override Vector2 ReadValue() { return position.ReadValue(); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerType { None = 0, MouseOrPen = 1, Touch = 2, Tracked = 3 }

    public partial class ExtendedPointerEventData : PointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public UIPointerType pointerType { get; set; }
    }

    /// <summary>The UI input module. The host sends pointer events itself (Engine.Click), so it
    /// processes nothing.</summary>
    public partial class InputSystemUIInputModule : BaseInputModule { }
}
