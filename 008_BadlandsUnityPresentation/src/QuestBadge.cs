using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The quest completion badge, drawn at 14 canvas units to the radius. Three states.
    /// <b>Empty</b>: the ground disc, its rim, and the scroll outlined in ink. <b>Partial</b>: one
    /// track per objective with a gold arc laid along it. <b>Sealed</b>: a larger gold halo, a gold
    /// disc with a pale highlight and a light outline, the scroll now drawn in dark gold.
    /// </summary>
    public sealed class QuestBadge : VisualElement
    {
        // The badge's own fills; they stay with the drawing until a palette element publishes them.
        private static readonly Color Ground = new Color32(23, 17, 12, 255);
        private static readonly Color Rim = new Color32(59, 48, 39, 255);
        private static readonly Color Track = new Color32(77, 65, 54, 255);
        private static readonly Color Ink = new Color32(233, 225, 214, 255);
        private bool sealedUp;
        private float[] fractions = new float[0];

        public QuestBadge()
        {
            generateVisualContent += Draw;
        }

        /// <summary>One fraction per objective, in quest order; each fills that objective's track
        /// with gold, clamped to 0–1.</summary>
        public IReadOnlyList<float> Fractions { get => fractions; set { fractions = value == null ? new float[0] : new List<float>(value).ToArray(); MarkDirtyRepaint(); } }

        /// <summary>Whether the quest is complete; also switches the sealed style class.</summary>
        public bool Sealed { get => sealedUp; set { sealedUp = value; EnableInClassList("duel-quest-badge--sealed", value); MarkDirtyRepaint(); } }

        private void Draw(MeshGenerationContext context)
        {
            Rect rect = contentRect;
            // A zero or unresolved size draws nothing, so the badge stays blank until layout gives
            // it an extent.
            if (float.IsNaN(rect.width) || rect.width <= 0f || rect.height <= 0f) return; // not laid out yet
            Vector2 centre = rect.center;
            // The badge is a circle inside the content box, so the shorter side sets the radius.
            float radius = Mathf.Min(rect.width, rect.height) / 2f;
            Painter2D paint = context.painter2D;

            // The sealed state hides the objective tracks entirely and returns before the ground
            // disc is drawn.
            if (sealedUp)
            {
                // The halo, the gold disc with its outline, the highlight, then the scroll.
                paint.fillColor = new Color(QuestTracker.Gold.r, QuestTracker.Gold.g, QuestTracker.Gold.b, 0.35f);
                // The halo reaches 1.15 radii, past the content box, so it relies on the element
                // not clipping its content.
                paint.BeginPath(); paint.Arc(centre, radius * 1.15f, Angle.Degrees(0f), Angle.Degrees(360f)); paint.Fill();
                paint.fillColor = QuestTracker.Gold;
                paint.strokeColor = QuestTracker.GoldLight;
                paint.lineWidth = radius * 0.12f;
                // Fill comes before stroke so the light outline sits on top of the gold disc.
                paint.BeginPath(); paint.Arc(centre, radius, Angle.Degrees(0f), Angle.Degrees(360f)); paint.Fill(); paint.Stroke();
                paint.fillColor = new Color(1f, 0.92f, 0.69f, 0.55f);
                // The highlight is offset up and to the left by a quarter radius; at radius 14 its
                // centre sits 3.5 units from each axis and its radius is 6.3.
                paint.BeginPath(); paint.Arc(centre - new Vector2(radius * 0.25f, radius * 0.25f), radius * 0.45f, Angle.Degrees(0f), Angle.Degrees(360f)); paint.Fill();
                // 0.82 → 11.5 of 14.
                Scroll(paint, centre, radius * 0.82f / 14f, QuestTracker.GoldDark);
                return;
            }

            paint.fillColor = Ground;
            paint.strokeColor = Rim;
            paint.lineWidth = radius * 0.08f;            // 0.08 of 14 ≈ 1.1
            paint.BeginPath(); paint.Arc(centre, radius, Angle.Degrees(0f), Angle.Degrees(360f)); paint.Fill(); paint.Stroke();

            // With no fractions no track is drawn, and the badge shows only the disc, the rim and
            // the scroll.
            int objectives = fractions.Length;
            if (objectives > 0)
            {
                float slice = 360f / objectives;
                // A single objective gets a full ring with no gap; otherwise the gap is a quarter
                // of a slice, capped at 24 degrees. For three objectives the slice is 120, the gap
                // 24 and the span 96.
                float gap = objectives > 1 ? Mathf.Min(24f, slice * 0.25f) : 0f;
                paint.lineWidth = radius * 0.28f;          // 0.28 of 14 ≈ 3.9
                paint.lineCap = LineCap.Round;
                for (int objective = 0; objective < objectives; objective++)
                {
                    // Tracks start at -90 degrees, the top of the circle, and go clockwise in
                    // objective order with half the gap on each side.
                    float start = -90f + slice * objective + gap / 2f;
                    float span = slice - gap;
                    paint.strokeColor = Track;
                    paint.BeginPath(); paint.Arc(centre, radius * 0.9f, Angle.Degrees(start), Angle.Degrees(start + span)); paint.Stroke();
                    // Fractions outside 0 to 1 are clamped, so an overshoot fills only that
                    // objective's track.
                    float swept = Mathf.Clamp01(fractions[objective]) * span;
                    // Arcs under half a degree are skipped, so a near-zero fraction does not leave
                    // a round-capped dot at the track's start.
                    if (swept > 0.5f) { paint.strokeColor = QuestTracker.Gold; paint.BeginPath(); paint.Arc(centre, radius * 0.9f, Angle.Degrees(start), Angle.Degrees(start + swept)); paint.Stroke(); }
                }
                // The line cap is reset because the painter state carries over to the scroll,
                // which sets its own.
                paint.lineCap = LineCap.Butt;
            }
            Scroll(paint, centre, radius * 0.74f / 14f, Ink);     // 0.74 → 10.4 of 14
        }

        /// <summary>
        /// The scroll, drawn with explicit line and arc commands so it keeps its shape at every size.
        /// </summary>
        internal static void Scroll(Painter2D paint, Vector2 centre, float scale, Color ink)
        {
            // The path is authored for a ~19-unit scroll, so every point is scaled by the whole size.
            float unit = scale * 14f / 19f * 1.36f;
            // Path coordinates run about -7 to 7 around the centre; every point and the rod radius
            // scale by the same unit so the shape keeps its proportions.
            Vector2 Point(float x, float y) => centre + new Vector2(x, y) * unit;

            paint.strokeColor = ink;
            // The stroke never gets thinner than one unit, so small badges keep a visible scroll.
            paint.lineWidth = Mathf.Max(1f, 1.5f * scale * 1.36f);
            paint.lineCap = LineCap.Round;
            paint.lineJoin = LineJoin.Round;

            float rod = 2f * unit;
            // The outer sheet: top edge, top roll, left side, bottom roll and left curl, closed
            // back to the start.
            paint.BeginPath();
            paint.MoveTo(Point(-5f, -6f));
            paint.LineTo(Point(5f, -6f));
            paint.Arc(Point(5f, -4f), rod, Angle.Degrees(-90f), Angle.Degrees(90f));
            paint.LineTo(Point(-3f, -2f));
            paint.LineTo(Point(-3f, 6f));
            paint.Arc(Point(-5f, 6f), rod, Angle.Degrees(0f), Angle.Degrees(180f));
            paint.LineTo(Point(-7f, -4f));
            paint.Arc(Point(-5f, -4f), rod, Angle.Degrees(180f), Angle.Degrees(270f));
            paint.ClosePath();
            paint.Stroke();

            // The right edge and the bottom of the sheet, stroked open.
            paint.BeginPath();
            paint.MoveTo(Point(5f, -2f));
            paint.LineTo(Point(5f, 5f));
            paint.Arc(Point(3f, 5f), rod, Angle.Degrees(0f), Angle.Degrees(90f));
            paint.LineTo(Point(-5f, 7f));
            paint.Stroke();

            // Two text lines, drawn as one path with two subpaths.
            paint.BeginPath();
            paint.MoveTo(Point(-1f, 0f)); paint.LineTo(Point(3f, 0f));
            paint.MoveTo(Point(-1f, 3f)); paint.LineTo(Point(3f, 3f));
            paint.Stroke();
            // The round join is left set; every caller sets its own line state before stroking
            // again.
            paint.lineCap = LineCap.Butt;
        }
    }
}
