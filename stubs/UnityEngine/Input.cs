// Stands in for the Unity engine: the Input System's pointer, mouse and keyboard, fed by the host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl { public string name { get; internal set; } = ""; public InputDevice device { get; internal set; } }
    public class InputControl<T> : InputControl where T : struct { internal T value; public T ReadValue() => value; public T ReadDefaultValue() => default; }
    public class ButtonControl : InputControl<float>
    {
        internal bool held; internal int downFrame = -1, upFrame = -1;
        // A press or release the host makes between frames shows in the frame that follows.
        public bool isPressed => held || downFrame == Time.frameCount;
        public bool wasPressedThisFrame => downFrame == Time.frameCount;
        internal void Tap() { Set(true); held = false; upFrame = Time.frameCount + 2; }
        internal void Set(bool down)
        {
            if (down == held) return;
            held = down; value = down ? 1 : 0;
            if (down) downFrame = Time.frameCount + 1; else upFrame = Time.frameCount + 1;
        }
    }
    public class KeyControl : ButtonControl { public Key keyCode { get; internal set; } }
    /// <summary>
    /// Each read gives a fresh copy of the current value that does not follow later changes; the
    /// Input System keeps fixed child controls.
    /// </summary>
    public class Vector2Control : InputControl<Vector2> { public InputControl<float> x => new InputControl<float> { value = value.x }; public InputControl<float> y => new InputControl<float> { value = value.y }; }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key { None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class InputDevice { public bool added => true; public int deviceId { get; internal set; } public string displayName => GetType().Name; public bool enabled => true; }
    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
        public static Pointer current { get; internal set; }
    }
    public class Mouse : Pointer
    {
        public Vector2Control scroll { get; } = new Vector2Control();
        public static new Mouse current { get; internal set; } = new Mouse();
        static Mouse() { Pointer.current = current; }
    }
    public class Pen : Pointer { public ButtonControl inRange { get; } = new ButtonControl(); public ButtonControl tip => press; public static new Pen current { get; internal set; } }
    public class Touchscreen : Pointer { public static new Touchscreen current { get; internal set; } }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; internal set; } = new Keyboard();
        public KeyControl this[Key k] { get { if (!keys.TryGetValue(k, out var c)) keys[k] = c = new KeyControl { keyCode = k, name = k.ToString(), device = this }; return c; } }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        /// <summary>
        /// Only the left key counts here; in the Input System, shiftKey, ctrlKey and altKey are
        /// pressed when either side is.
        /// </summary>
        public ButtonControl shiftKey => this[Key.LeftShift];
        public ButtonControl ctrlKey => this[Key.LeftCtrl];
        public ButtonControl altKey => this[Key.LeftAlt];

        // A tap: down in the coming frame, up in the one after.
        internal static void Press(KeyCode code)
        {
            var k = ToKey(code); if (k == Key.None) return;
            current[k].Tap(); current[Key.None].Tap();
        }
        static Key ToKey(KeyCode c)
        {
            switch (c)
            {
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightShift: return Key.RightShift;
                default: return c >= KeyCode.A && c <= KeyCode.Z ? Key.A + (c - KeyCode.A) : Key.None;
            }
        }
    }

    public static class InputSystem
    {
        public static IReadOnlyList<InputDevice> devices => new InputDevice[] { Mouse.current, Keyboard.current };
        public static void QueueDeltaStateEvent<T>(InputControl control, T delta, double time = -1) where T : struct
        {
            // The value is set at once, with no wait for Update; the time argument is ignored.
            if (control is InputControl<T> c) c.value = delta;
        }
        /// <summary>
        /// Does nothing in this stub; the Input System applies the state to the device at its next
        /// update.
        /// </summary>
        public static void QueueStateEvent<T>(InputDevice device, T state, double time = -1) where T : struct { }
        public static void Update() { }
    }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon = 58, Semicolon = 59, Equals = 61, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, LeftCommand = 310, RightCommand = 309, Mouse0 = 323, Mouse1, Mouse2
    }
}
