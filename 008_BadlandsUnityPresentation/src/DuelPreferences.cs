/*
 * Holds client-side duel preferences as static, settable values and converts between their stored
 * string forms and what the presentation uses. Modifier and Value translate hotkey strings to
 * HotkeyModifier and back, TravelScale turns a speed word into a multiplier, and Held polls the
 * current keyboard for a modifier.
 */
using UnityEngine.InputSystem;

namespace Badlands.Unity.Presentation
{
    /// <summary>Preferences that are client-local and never enter traffic with a rules meaning.</summary>
    public static class DuelPreferences
    {
        public const string ReduceMotionClass = "reduce-motion";
        public const string NoneValue = "none";
        public const string AltValue = "alt";
        public const string CtrlValue = "ctrl";
        public const string ShiftValue = "shift";
        public const string SlowValue = "slow";
        public const string NormalValue = "normal";
        public const string FastValue = "fast";
        /// <summary>
        /// Same value as the NoticeSeconds default below.
        /// </summary>
        public const double LongestNotice = 5d;

        public static bool ReduceMotion { get; set; }
        public static HotkeyModifier Counts { get; set; } = HotkeyModifier.Alt;
        public static HotkeyModifier Options { get; set; } = HotkeyModifier.Ctrl;
        public static bool ShowOpponentRope { get; set; } = true;
        public static bool ConfirmMultipleChoice { get; set; }
        public static bool AutoChooseTheOnlyOption { get; set; } = true;
        public static float CardTravelScale { get; set; } = 1f;
        public static float ReplayTravelScale { get; set; } = 1f;
        public static float TextScale = 1f;
        public static double NoticeSeconds { get; set; } = 5d;

        /// <summary>
        /// Only "slow" (1.5) and "fast" (0.5) change the scale; "normal", null or any other string
        /// gives 1.
        /// </summary>
        public static float TravelScale(string value)
        {
            switch (value)
            {
                case SlowValue: return 1.5f;
                case FastValue: return 0.5f;
                default: return 1f;
            }
        }

        public static bool Held(HotkeyModifier modifier)
        {
            // Keyboard.current is null when no keyboard device is present, so Held answers false
            // instead of throwing.
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return false;
            }
            // Either the left or the right key counts as held; None or an unlisted value is never
            // held.
            switch (modifier)
            {
                case HotkeyModifier.Alt: return keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed;
                case HotkeyModifier.Ctrl: return keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
                case HotkeyModifier.Shift: return keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                default: return false;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Alt" or null gives None;
        /// Value(Modifier("ctrl")) round-trips to "ctrl", but an unknown string comes back as
        /// "none".
        /// </summary>
        public static HotkeyModifier Modifier(string value)
        {
            switch (value)
            {
                case AltValue: return HotkeyModifier.Alt;
                case CtrlValue: return HotkeyModifier.Ctrl;
                case ShiftValue: return HotkeyModifier.Shift;
                default: return HotkeyModifier.None;
            }
        }

        public static string Value(HotkeyModifier modifier)
        {
            switch (modifier)
            {
                case HotkeyModifier.Alt: return AltValue;
                case HotkeyModifier.Ctrl: return CtrlValue;
                case HotkeyModifier.Shift: return ShiftValue;
                default: return NoneValue;
            }
        }

        /// <summary>
        /// Display text rather than the stored value; None and unlisted values read "nothing".
        /// </summary>
        public static string Word(HotkeyModifier modifier)
        {
            switch (modifier)
            {
                case HotkeyModifier.Alt: return "Alt";
                case HotkeyModifier.Ctrl: return "Ctrl";
                case HotkeyModifier.Shift: return "Shift";
                default: return "nothing";
            }
        }
    }
}
