using UnityEngine;
using UnityEngine.UIElements;
namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The screen's own share of keeping the focused box clear of an open soft keyboard.
    /// <para>
    /// Whether a keyboard is there and how much of the screen it covers comes from <see cref="PhoneTyping"/>; what is
    /// decided here is how far the root is moved up so the box, and the label kept above it when shown, stays in view.
    /// </para>
    /// </summary>
    public sealed class KeyboardLift
    {
        /// <summary>How far above the keyboard's edge the protected box is left standing.</summary>
        public const float Margin = 12f;
        /// <summary>
        /// How fast the root is raised or lowered per second, in the root's own pixels.
        /// </summary>
        public const float Speed = 2400f;
        /// <summary>
        /// How long the keyboard may go without reporting its cover before the lift lets go, so a single missing
        /// report does not end the lift.
        /// </summary>
        public const float Hold = 0.5f;
        private float covered;
        /// <summary>
        /// Seconds since a cover was last reported while a field stays focused.
        /// </summary>
        private float unreported;
        /// <summary>What the root is moved up by right now, in its own pixels; 0 when nothing is showing.</summary>
        public float Lifted { get; private set; }
        /// <summary>
        /// Called every frame: follows the keyboard's reported cover and eases the root toward the lift that keeps the
        /// focused box clear of it.
        /// </summary>
        public void Keep(VisualElement root, float seconds)
        {
            var panel = root?.panel;
            if (panel is null) return;
            PhoneTyping.Watch(panel);
            var typing = PhoneTyping.On(root);
            var field = typing ? PhoneTyping.Holding(panel) : null;
            var animating = typing && PhoneTyping.Moving;
            // Cover counts only while a text field holds focus.
            var fresh = field is null ? 0 : PhoneTyping.Keyboard.Covered;
            // A reported cover is kept until the keyboard is gone: with no field and nothing moving it ends at once,
            // otherwise it lapses once nothing has been reported for longer than Hold.
            if (fresh > 0f)
            {
                covered = fresh;
                unreported = 0f;
            }
            else if (field is null && !animating)
            {
                covered = 0f;
                unreported = 0f;
            }
            else if (!animating)
            {
                unreported += seconds;
                // More than Hold seconds, 0.5 by default, with no report ends the lift even though
                // a field is focused.
                if (unreported > Hold) covered = 0f;
            }
            var target = covered <= 0f
                ? 0f
                : field is null ? Lifted : Lift(root, field, covered, Lifted);
            // At 2400 pixels a second, a 60 fps frame of about 0.0167 s moves at most 40 pixels.
            var rising = Mathf.MoveTowards(Lifted, target, Speed * seconds);
            var moved = !Mathf.Approximately(rising, Lifted);
            if (moved)
            {
                Lifted = rising;
                // At zero the translation is cleared rather than set to zero.
                root.style.translate = Lifted > 0f ? new StyleTranslate(new Translate(0, -Lifted)) : new StyleTranslate(StyleKeyword.Null);
            }
            // Applied again each frame while lifted, so grounds added since still get moved down.
            if (moved || Lifted > 0f) Steady(root, Lifted);
        }
        /// <summary>
        /// Moves the grounds and the cut-out strips back down by what the root is lifted, so they stay where they were.
        /// </summary>
        private static void Steady(VisualElement root, float lifted)
        {
            var down = lifted > 0f
                ? new StyleTranslate(new Translate(0, lifted))
                : new StyleTranslate(StyleKeyword.Null);
            foreach (var ground in MenuShell.Grounds)
            {
                root.Query<VisualElement>(className: ground).ForEach(each =>
                {
                    // A ground inside another ground is already moved down with its parent; moving
                    // it again would count the lift twice.
                    if (!InAGround(each, root)) each.style.translate = down;
                });
            }
            foreach (var side in new[] { "left", "right" })
            {
                var strip = root.Q("cutout-strip-" + side);
                if (strip is not null) strip.style.translate = down;
            }
        }
        /// <summary>
        /// Whether <paramref name="element"/> sits inside a ground below <paramref name="root"/>, which already moves it.
        /// </summary>
        private static bool InAGround(VisualElement element, VisualElement root)
        {
            for (var up = element.parent; up is not null && up != root; up = up.parent)
            {
                foreach (var ground in MenuShell.Grounds)
                    if (up.ClassListContains(ground)) return true;
            }
            return false;
        }
        /// <summary>
        /// How far the root should be translated up so that the protected boxes are clear of a keyboard covering
        /// <paramref name="share"/> of the root, but never more than the room above the box or the keyboard's height.
        /// </summary>
        public static float Lift(VisualElement root, TextField field, float share, float lifted)
        {
            var rootHeight = root.panel.visualTree.layout.height;
            // The part of the root above the keyboard: a height of 2000 with share 0.4 leaves 1200
            // clear.
            var clear = rootHeight * (1f - share);
            var box = field.worldBound;
            // worldBound already includes the current lift, so it is added back to measure from
            // where the box would sit unlifted.
            var top = box.yMin + lifted;
            var bottom = box.yMax + lifted;
            // The label kept with the box stays in view too, while it is shown.
            var label = PhoneTyping.Kept(field);
            if (label is not null && Shown(label))
                bottom = Mathf.Max(bottom, label.worldBound.yMax + lifted);
            // With bottom 1500, Margin 12 and clear 1200 the wanted lift is 312.
            var wanted = bottom + Margin - clear;
            var roomAbove = top - root.resolvedStyle.borderTopWidth - Margin;
            // Capped by the room above the box and by the keyboard's height, and never below 0.
            return Mathf.Clamp(wanted, 0f, Mathf.Max(0f, Mathf.Min(roomAbove, rootHeight * share)));
        }
        /// <summary>
        /// Whether <paramref name="element"/> is in a panel and neither it nor anything containing it is hidden.
        /// </summary>
        private static bool Shown(VisualElement element)
        {
            if (element.panel is null) return false;
            for (var there = element; there is not null; there = there.parent)
            {
                // Any hidden ancestor hides the label, so the whole chain up is checked.
                if (there.resolvedStyle.display == DisplayStyle.None) return false;
            }
            return true;
        }
    }
}
