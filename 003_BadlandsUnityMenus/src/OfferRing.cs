using System;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// A countdown ring: a circular <see cref="LineCap.Butt"/> stroke whose
    /// sweep is proportional to the remaining seconds of the offer window,
    /// with the remaining seconds shown in a label.
    ///
    /// The arc is painted in the ring's generateVisualContent callback; its
    /// colour and stroke width come from the ring element's resolved style.
    /// </summary>
    public sealed class OfferRing
    {
        /// <summary>The stylesheet's urgency class, on the ring itself.</summary>
        public const string UrgentClass = "mm-offer__ring--urgent";

        /// <summary>The last this many seconds urge the player, count included.</summary>
        public const int UrgentSeconds = 3;

        // 12 o'clock: the sweep starts at the top and runs clockwise, so the
        // mark drains around the face like a clock's hand.
        private const float Top = -90f;

        private float fraction;

        public OfferRing(VisualElement ring, Label seconds)
        {
            Ring = ring ?? throw new ArgumentNullException(nameof(ring));
            Seconds = seconds ?? throw new ArgumentNullException(nameof(seconds));
            Ring.generateVisualContent += Draw;
        }

        public VisualElement Ring { get; }

        public Label Seconds { get; }

        /// <summary>The stroke's sweep as a fraction of the full circle, in [0,1].</summary>
        public float Fraction => fraction;

        public bool Urgent => Ring.ClassListContains(UrgentClass);

        public void Show(TimeSpan left, TimeSpan window)
        {
            // Negative time left counts as zero, so the sweep never goes below empty.
            var seconds = Math.Max(0d, left.TotalSeconds);
            var text = RopeRing.Said(seconds);
            if (Seconds.text != text) Seconds.text = text;
            // Ceiling makes a partial second count as whole, so 3.4s shows as urgent only once it
            // drops to 3.0s or below; zero left stays urgent.
            Ring.EnableInClassList(UrgentClass, Math.Ceiling(seconds) <= UrgentSeconds);

            var windowSeconds = window.TotalSeconds;
            // A zero or negative window would divide by zero, so it draws an empty ring; Min caps
            // the sweep at a full circle when more time is left than the window holds.
            var value = windowSeconds <= 0d
                ? 0f
                : (float)Math.Min(1, seconds / windowSeconds);
            // Repaint only when the sweep actually changes, so repeated calls with the same value
            // cost no redraw.
            if (!Mathf.Approximately(value, fraction))
            {
                fraction = value;
                Ring.MarkDirtyRepaint();
            }
        }

        private void Draw(MeshGenerationContext context)
        {
            var width = Ring.layout.width;
            var height = Ring.layout.height;
            var stroke = Ring.resolvedStyle.borderTopWidth;
            // Nothing is drawn before layout gives the ring a size, or with an empty sweep or no
            // border width.
            if (fraction <= 0f || width < 1f || height < 1f || stroke <= 0f) return;

            var paint = context.painter2D;
            paint.strokeColor = Ring.resolvedStyle.color;
            paint.lineWidth = stroke;
            paint.lineCap = LineCap.Butt;

            paint.BeginPath();
            // The radius is pulled in by half the stroke so the stroke stays inside the element; a
            // 100x80 ring with an 8px stroke gets radius 40 - 4 = 36.
            paint.Arc(
                new Vector2(width / 2f, height / 2f),
                Mathf.Min(width, height) / 2f - stroke / 2f,
                Angle.Degrees(Top),
                Angle.Degrees(Top + 360f * fraction),
                ArcDirection.Clockwise);
            paint.Stroke();
        }
    }
}
