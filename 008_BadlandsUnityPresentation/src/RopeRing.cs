using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The time running down in a duel, drawn as a ring that empties clockwise. The whole seconds
    /// left are shown in the middle of it.
    ///
    /// UI Toolkit has no circular fill, so the ring is drawn with a painter into the element's own
    /// visual content.
    /// </summary>
    public sealed class RopeRing
    {
        /// <summary>The seconds a full ring stands for, which is five minutes.</summary>
        public const double FullSeconds = 300.0;
        /// <summary>
        /// Arcs are measured from the positive x axis with y pointing down, so -90 degrees is
        /// straight up.
        /// </summary>
        private const float Top = -90f;

        private float fraction;

        internal RopeRing(VisualElement ring, Label seconds)
        {
            Ring = ring ?? throw new ArgumentNullException(nameof(ring));
            Seconds = seconds ?? throw new ArgumentNullException(nameof(seconds));
            // Draw runs whenever the element repaints, and Show asks for a repaint when the
            // fraction changes.
            Ring.generateVisualContent += Draw;
            Show(null);
        }

        /// <summary>The element the ring is drawn into.</summary>
        public VisualElement Ring { get; }
        /// <summary>The count in the middle of it.</summary>
        public Label Seconds { get; }
        /// <summary>The portion of the ring left, from one to none.</summary>
        public float Fraction => fraction;
        /// <summary>Whether the ring is marked as under the cursor.</summary>
        public bool Hovered => Ring.ClassListContains("duel-rope--hovered");

        /// <summary>
        /// Say what time is left, or nothing at all to hide the ring. The value is shown as given
        /// rather than counted to.
        /// </summary>
        public void Show(double? left)
        {
            if (!left.HasValue)
            {
                Ring.style.display = DisplayStyle.None;
                Seconds.text = string.Empty;
                fraction = 0;
                return;
            }
            Ring.style.display = DisplayStyle.Flex;
            string said = Said(left.Value);
            if (Seconds.text != said) Seconds.text = said;
            // The ring is clamped between none and full, so anything over 300 seconds still shows
            // a full ring and a negative time shows an empty one.
            float filled = (float)Math.Min(1, Math.Max(0, left.Value / FullSeconds));
            // It is repainted only when the fill really moves, since a repaint is needed on every
            // change of fraction.
            if (!Mathf.Approximately(filled, fraction))
            {
                fraction = filled;
                Ring.MarkDirtyRepaint();
            }
        }

        /// <summary>Mark the ring as under the cursor or not.</summary>
        public void Hover(bool over)
        {
            Ring.EnableInClassList("duel-rope--hovered", over);
        }

        /// <summary>Whether the ring is marked as counting.</summary>
        public bool Counted => Ring.ClassListContains("duel-rope--counted");

        /// <summary>Mark the ring as counting or not.</summary>
        public void Count(bool counting)
        {
            Ring.EnableInClassList("duel-rope--counted", counting);
        }

        /// <summary>
        /// How a count in seconds is said. It is rounded up, so the read-out only reaches none when
        /// the ring empties rather than a second early.
        /// </summary>
        public static string Said(double left)
        {
            // 0.2 seconds left reads 1, and a negative time reads 0.
            return ((long)Math.Ceiling(Math.Max(0, left))).ToString(CultureInfo.InvariantCulture);
        }

        private void Draw(MeshGenerationContext context)
        {
            float diameter = Ring.layout.width;
            // The stroke width is taken from the element's top border width, so the ring's
            // thickness is set in styles.
            float width = Ring.resolvedStyle.borderTopWidth;
            // Before the first layout the width is not a usable number, and there is nothing to
            // draw at zero fill.
            if (fraction <= 0 || diameter < 1 || width <= 0) return;
            Vector2 centre = new Vector2(diameter / 2f, Ring.layout.height / 2f);
            Painter2D painter = context.painter2D;
            painter.strokeColor = Ring.resolvedStyle.color;
            painter.lineWidth = width;
            painter.lineCap = LineCap.Butt;
            painter.BeginPath();
            // The radius is pulled in by half the stroke, so the stroke stays inside the element's
            // box.
            painter.Arc(centre, diameter / 2f - width / 2f,
                Angle.Degrees(Top), Angle.Degrees(Top + 360f * fraction));
            painter.Stroke();
        }
    }
}
