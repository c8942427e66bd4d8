using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The sparks behind the end-of-game result: a soft glow around the
    /// title, a burst of sparks outward on a victory or a draw, and motes
    /// that drift up below the title then, or fall from above it on a
    /// defeat.
    ///
    /// Procedural, drawn with the Painter2D API into one UI Toolkit element,
    /// from a fixed seed so every showing looks the same.
    /// </summary>
    public sealed class OutcomeSparks
    {
        /// <summary>The class the layer carries for each outcome.</summary>
        public const string VictoryClass = "duel-outcome__sparks--victory";
        public const string DefeatClass = "duel-outcome__sparks--defeat";
        public const string DrawClass = "duel-outcome__sparks--draw";

        /// <summary>How many sparks burst outward, and how many motes drift.</summary>
        public const int Burst = 64;
        public const int Drift = 48;

        private const int Seed = 1447;
        private readonly VisualElement layer;
        private readonly VisualElement around;
        private readonly VisualElement shielding;

        /// <summary>The buttons' bounds in layer space, which no spark is drawn over.</summary>
        private Rect shield;
        private double started = double.NaN;
        private float age;
        private readonly float[] burstAngle = new float[Burst], burstSpeed = new float[Burst],
            burstLife = new float[Burst], burstSize = new float[Burst];
        private readonly float[] driftX = new float[Drift], driftPeriod = new float[Drift],
            driftPhase = new float[Drift], driftRise = new float[Drift], driftSway = new float[Drift],
            driftSize = new float[Drift];

        public OutcomeSparks(VisualElement sparks, VisualElement title, VisualElement buttons)
        {
            layer = sparks ?? throw new ArgumentNullException(nameof(sparks));
            around = title ?? throw new ArgumentNullException(nameof(title));
            shielding = buttons ?? throw new ArgumentNullException(nameof(buttons));

            // A fixed seed gives the same spark layout every time the result is shown.
            var rng = new System.Random(Seed);
            for (int i = 0; i < Burst; i++)
            {
                burstAngle[i] = (float)(rng.NextDouble() * Math.PI * 2);
                burstSpeed[i] = 220f + (float)rng.NextDouble() * 420f;
                burstLife[i] = 1.1f + (float)rng.NextDouble() * 1.3f;
                burstSize[i] = 1.6f + (float)rng.NextDouble() * 2.6f;
            }
            for (int i = 0; i < Drift; i++)
            {
                driftX[i] = ((float)rng.NextDouble() - 0.5f) * 820f;
                driftPeriod[i] = 2.6f + (float)rng.NextDouble() * 2.4f;
                driftPhase[i] = (float)rng.NextDouble() * driftPeriod[i];
                driftRise[i] = 50f + (float)rng.NextDouble() * 60f;
                driftSway[i] = 6f + (float)rng.NextDouble() * 18f;
                driftSize[i] = 1.2f + (float)rng.NextDouble() * 2.2f;
            }
            layer.generateVisualContent += Draw;
        }

        public bool Playing { get; private set; }

        /// <summary>Seconds since the sparks started playing.</summary>
        public float Elapsed => age;

        public void Start(bool victory, bool draw)
        {
            layer.EnableInClassList(VictoryClass, victory && !draw);
            layer.EnableInClassList(DefeatClass, !victory && !draw);
            layer.EnableInClassList(DrawClass, draw);
            Playing = true;
            started = double.NaN;
            age = 0f;
            layer.MarkDirtyRepaint();
        }

        /// <summary>Stops the sparks and clears them away.</summary>
        public void Stop()
        {
            Playing = false;
            started = double.NaN;
            age = 0f;
            layer.MarkDirtyRepaint();
        }

        public void Age(double now)
        {
            if (!Playing) return;
            // The first Age call after Start or Stop marks time zero, so the effect starts on the
            // first frame it is drawn, not at Start.
            if (double.IsNaN(started)) started = now;
            age = (float)Math.Max(0, now - started);
            layer.MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext context)
        {
            // Nothing is drawn until the title has been laid out with a positive width, because
            // the centre of every spark is taken from the title's bounds.
            if (!Playing || float.IsNaN(around.worldBound.width) || around.worldBound.width <= 0f) return;

            var centre = layer.WorldToLocal(around.worldBound.center);
            var apart = shielding.worldBound;
            // Before the buttons have been laid out their width is NaN, so the keep-out area is
            // empty and sparks may be drawn over where they will stand.
            shield = float.IsNaN(apart.width) ? Rect.zero : new Rect(layer.WorldToLocal(apart.position), apart.size);
            var ink = layer.resolvedStyle.color;
            // Draw is played in the victory style too, with a burst and rising motes; only the
            // defeat class turns it to falling motes.
            bool victory = !layer.ClassListContains(DefeatClass);

            var p = context.painter2D;

            // A soft glow around the title, opening over the first moment
            // and then breathing slowly.
            float open = Mathf.Clamp01(age / 0.9f);
            float flare = 0.85f + 0.15f * Mathf.Sin(age * 1.6f);
            // The circles are drawn from the largest inward, and each adds its faint alpha, so the
            // glow is brightest at the title's centre.
            for (int cone = 22; cone >= 1; cone--)
            {
                float reach = cone * 13f * (0.6f + 0.4f * open);
                Dot(p, centre, reach, ink, 0.011f * open * flare);
            }

            if (victory)
            {
                for (int i = 0; i < Burst; i++)
                {
                    float life = burstLife[i];
                    if (age >= life) continue;
                    // Speed decays exponentially, so distance levels off at speed/2.4; the fastest
                    // spark, at 640, travels at most about 267 units, while the 40·age² term pulls
                    // it down.
                    float say = burstSpeed[i] * (1f - Mathf.Exp(-2.4f * age)) / 2.4f;
                    var d = new Vector2(Mathf.Cos(burstAngle[i]), Mathf.Sin(burstAngle[i]));
                    var at = centre + d * say + new Vector2(0f, 40f * age * age);
                    float fade = 1f - age / life;
                    Spark(p, at, burstSize[i] * (0.6f + 0.4f * fade), ink, fade);
                }
            }

            // The drift fades in after the burst: rising from below the
            // title on a victory, falling from above it on a defeat.
            float after = Mathf.Clamp01((age - 0.4f) / 1.0f);
            for (int i = 0; i < Drift; i++)
            {
                float period = driftPeriod[i];
                // Each mote loops its own period. The phase goes from 0 to 1, and alpha is
                // sin(phase·π), so a mote fades in and out across each loop and never jumps into
                // view.
                float phase = (age + driftPhase[i]) % period / period;
                float rise = phase * period * driftRise[i];
                float y = victory ? 130f - rise : -170f + rise;
                float x = driftX[i] + Mathf.Sin((age + driftPhase[i]) * 1.3f) * driftSway[i];
                float alpha = Mathf.Sin(phase * Mathf.PI) * (victory ? 0.85f : 0.5f) * after;
                Spark(p, centre + new Vector2(x, y), driftSize[i], ink, alpha);
            }
        }

        /// <summary>
        /// One spark: a larger faint haze and a smaller, paler core. Left out
        /// where it would cover the buttons.
        /// </summary>
        private void Spark(Painter2D painter, Vector2 at, float size, Color ink, float alpha)
        {
            if (alpha <= 0.01f) return;
            float pad = size * 3.2f;
            // The keep-out area grows by the haze radius, so not even a spark's faint outer edge
            // reaches over the buttons.
            var keepOut = new Rect(shield.x - pad, shield.y - pad, shield.width + pad * 2f, shield.height + pad * 2f);
            if (shield.width > 0f && keepOut.Contains(at)) return;

            Dot(painter, at, size * 3.2f, ink, 0.18f * alpha);
            Dot(painter, at, size, Color.Lerp(ink, Color.white, 0.55f), alpha);
        }

        // A filled circle in the ink's colour at the given alpha.
        private static void Dot(Painter2D painter, Vector2 at, float radius, Color ink, float alpha)
        {
            painter.fillColor = new Color(ink.r, ink.g, ink.b, Mathf.Clamp01(alpha));
            painter.BeginPath();
            painter.Arc(at, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
