using System;
using System.Runtime.CompilerServices;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Typing on a phone's soft keyboard: each field asks for the keyboard its text wants, the
    /// keyboard's Done or Go key moves on or submits, and the screen learns how much of itself the
    /// keyboard covers and which field it is typing into. Off touch, fields type as they always do.
    /// </summary>
    public static class PhoneTyping
    {
        private sealed class Typing
        {
            internal Action Submit;
            internal VisualElement Kept;
        }

        private static readonly ConditionalWeakTable<TextField, Typing> Fields = new ConditionalWeakTable<TextField, Typing>();
        private static float lastCovered;

        /// <summary>The soft keyboard, as far as the screen needs to know it.</summary>
        public static class Keyboard
        {
            /// <summary>The share of the screen's height the keyboard covers now, 0 when it is closed.</summary>
            public static float Covered
            {
                get
                {
                    if (!TouchScreenKeyboard.visible || Screen.height <= 0) return 0f;
                    return Mathf.Clamp01(TouchScreenKeyboard.area.height / Screen.height);
                }
            }
        }

        /// <summary>Whether the keyboard was still opening or closing when last watched.</summary>
        public static bool Moving { get; private set; }

        /// <summary>
        /// A form of fields typed one after another: Done in each moves to the next, and in the last
        /// submits, as the button would.
        /// </summary>
        public static void Form(Action submit, Button button, params (TextField field, TouchScreenKeyboardType keyboard)[] fields)
        {
            if (fields == null) return;
            for (int at = 0; at < fields.Length; at++)
            {
                var next = at + 1 < fields.Length ? fields[at + 1].field : null;
                Field(fields[at].field, fields[at].keyboard, next == null ? submit : () => next.Focus(), button);
            }
        }

        /// <summary>
        /// A field typed on <paramref name="keyboard"/>; Done runs <paramref name="submit"/>, and
        /// <paramref name="kept"/> is kept in view above the keyboard with the field.
        /// </summary>
        public static void Field(TextField field, TouchScreenKeyboardType keyboard, Action submit = null, VisualElement kept = null)
        {
            if (field == null) return;
            field.keyboardType = keyboard;
            var typing = new Typing { Submit = submit, Kept = kept };
            Fields.AddOrUpdate(field, typing);
            field.RegisterCallback<KeyDownEvent>(down =>
            {
                // Only the soft keyboard's Done and Go are answered here; a desktop's Return is the
                // screen's own.
                if (typing.Submit == null || !On(field)) return;
                if (down.keyCode != KeyCode.Return && down.keyCode != KeyCode.KeypadEnter && down.character != '\n') return;
                typing.Submit();
                down.StopPropagation();
            });
        }

        /// <summary>
        /// Whether the element is typed on a soft keyboard: a touch layout's. There, focusing a
        /// field opens the keyboard, so screens leave the focus to the player.
        /// </summary>
        public static bool On(VisualElement element) => element != null && TouchLayout.On(element);

        /// <summary>Notes, once a frame, whether the keyboard is still moving.</summary>
        public static void Watch(IPanel panel)
        {
            if (panel == null) return;
            var covered = Keyboard.Covered;
            Moving = !Mathf.Approximately(covered, lastCovered);
            lastCovered = covered;
        }

        /// <summary>The text field that has the panel's focus, or null.</summary>
        public static TextField Holding(IPanel panel)
        {
            for (var focused = panel?.focusController?.focusedElement as VisualElement; focused != null; focused = focused.parent)
                if (focused is TextField field) return field;
            return null;
        }

        /// <summary>What is kept in view above the keyboard with the field, or null.</summary>
        public static VisualElement Kept(TextField field) =>
            field != null && Fields.TryGetValue(field, out var typing) ? typing.Kept : null;
    }
}
