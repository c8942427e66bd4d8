using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The small glyphs beside quest rows: a check on a green chip, a check on a gold disc, a gold
    /// ring, and a chevron on a dark disc.
    /// </summary>
    public sealed class QuestMark : VisualElement
    {
        /// <summary>The four glyphs this element draws.</summary>
        public enum Kind { Chip, CheckDisc, Ring, Chevron }

        // One literal per fill; the palette element that will own these has not been built.
        private static readonly Color ChipGround = new Color32(36, 54, 31, 255);      // --bl-met-quiet
        private static readonly Color ChevronGround = new Color32(27, 20, 16, 255);   // the chevron's fill
        private static readonly Color ChevronRim = new Color32(58, 48, 39, 255);      // the chevron's rim
        private static readonly Color ChevronInk = new Color32(191, 179, 163, 255);   // --bl-parchment-muted

        public QuestMark(Kind kind)
        {
            Mark = kind;
            generateVisualContent += Draw;
        }

        public Kind Mark { get; }

        private void Draw(MeshGenerationContext context)
        {
            Rect rect = contentRect;
            // A zero or unresolved size draws nothing until layout gives the element an extent.
            if (float.IsNaN(rect.width) || rect.width <= 0f || rect.height <= 0f) return; // not laid out yet
            Vector2 centre = rect.center;
            float radius = Mathf.Min(rect.width, rect.height) / 2f;
            Painter2D paint = context.painter2D;

            switch (Mark)
            {
                case Kind.Chip:
                    // The rim and the tick are both widths relative to the radius, so the chip
                    // keeps its weight at every size.
                    Disc(paint, centre, radius * 0.95f, ChipGround, QuestTracker.Met, radius * 0.16f);
                    Tick(paint, centre, radius, QuestTracker.Met, radius * 0.28f);
                    break;
                case Kind.CheckDisc:
                    Disc(paint, centre, radius * 0.95f, QuestTracker.GoldLight, QuestTracker.Hairline, radius * 0.1f);
                    Tick(paint, centre, radius, QuestTracker.GoldDark, radius * 0.2f);
                    break;
                case Kind.Ring:
                    // Only the ring is drawn; the fill comes from the element's own style.
                    paint.strokeColor = QuestTracker.GoldLight;
                    paint.lineWidth = Mathf.Max(1f, radius * 0.12f);
                    paint.BeginPath(); paint.Arc(centre, radius * 0.9f, Angle.Degrees(0f), Angle.Degrees(360f)); paint.Stroke();
                    break;
                case Kind.Chevron:
                    // The chevron's disc is capped at 11 units, so on a large element it stays
                    // small and centred rather than filling the box.
                    float disc = Mathf.Min(radius, 11f);
                    Disc(paint, centre, disc * 0.73f, ChevronGround, ChevronRim, 1f);
                    paint.strokeColor = ChevronInk;
                    // The chevron's stroke is a fixed 1.4 and does not scale with the element.
                    paint.lineWidth = 1.4f;
                    paint.lineCap = LineCap.Round;
                    paint.lineJoin = LineJoin.Round;
                    paint.BeginPath();
                    paint.MoveTo(centre + new Vector2(-0.36f, 0.20f) * disc);
                    paint.LineTo(centre + new Vector2(0f, -0.20f) * disc);
                    paint.LineTo(centre + new Vector2(0.36f, 0.20f) * disc);
                    paint.Stroke();
                    // The cap is reset to butt; the round join set above is left in place.
                    paint.lineCap = LineCap.Butt;
                    break;
                default:
                    break;
            }
        }

        private static void Disc(Painter2D paint, Vector2 c, float r, Color fill, Color rim, float width)
        {
            paint.fillColor = fill;
            paint.strokeColor = rim;
            paint.lineWidth = width;
            // The disc is stroked after it is filled, so the rim sits over the fill's edge.
            paint.BeginPath(); paint.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f)); paint.Fill(); paint.Stroke();
        }

        // The check-tick shape, in units of the radius.
        private static void Tick(Painter2D paint, Vector2 c, float r, Color ink, float width)
        {
            paint.strokeColor = ink;
            paint.lineWidth = width;
            paint.lineCap = LineCap.Round;
            paint.lineJoin = LineJoin.Round;
            paint.BeginPath();
            paint.MoveTo(c + new Vector2(-0.46f, 0.02f) * r);
            paint.LineTo(c + new Vector2(-0.13f, 0.35f) * r);
            paint.LineTo(c + new Vector2(0.49f, -0.33f) * r);
            paint.Stroke();
            // Only the cap is restored; the join stays round.
            paint.lineCap = LineCap.Butt;
        }
    }
}
