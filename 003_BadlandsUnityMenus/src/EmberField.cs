using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Random = System.Random;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The menus' ember layer: small coloured dots drifting up across the ground from below and
    /// fading out as they rise, inert to every hit (<see cref="VisualElement.pickingMode"/> is
    /// Ignore), painted in the element's resolved colour.
    /// </summary>
    /// <remarks>
    /// Each mote is drawn as three concentric discs: a faint warm halo, a body in the element's
    /// colour and a bright core mixed towards white. The motes are scattered from a fixed
    /// <see cref="Seed"/>, each with its own phase, speed, sway, flicker and size, so the field
    /// never moves in lockstep and is the same on every launch; their positions are a pure function
    /// of the clock <see cref="Advance(float)"/> feeds.
    /// </remarks>
    public sealed class EmberField : VisualElement
    {
        /// <summary>The element's name, which it is queried by.</summary>
        public const string ElementName = "embers";

        /// <summary>The element's class.</summary>
        public const string ClassName = "embers";

        /// <summary>How many motes drift up the field.</summary>
        public const int Count = 46;

        /// <summary>The fixed seed the motes are scattered with, equal on every launch.</summary>
        public const int Seed = 1597;

        private readonly List<Ember> embers = new();

        /// <summary>Builds the field with its motes, its name, class and ignore-picking set at construction.</summary>
        public EmberField()
        {
            name = ElementName;
            AddToClassList(ClassName);
            pickingMode = PickingMode.Ignore;
            // Seeding with the fixed Seed draws the same 46 motes on every launch; an unseeded
            // Random would change the field each run.
            var random = new Random(Seed);
            for (var i = 0; i < Count; i++) embers.Add(new Ember(random));
            generateVisualContent += Draw;
        }

        /// <summary>The drifting clock, in seconds, which <see cref="Advance(float)"/> advances and <see cref="At"/> positions the motes by.</summary>
        public float Time { get; private set; }

        /// <summary>Advances the clock by the given seconds and repaints; a non-positive interval does nothing.</summary>
        public void Advance(float seconds)
        {
            if (seconds <= 0f) return;
            Time += seconds;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// An ember's position at the current clock and the given ground size, in pixels with y down,
        /// its third value the opacity (0 invisible, up to 1).
        /// </summary>
        public Vector3 At(int index, Vector2 size) => embers[index].At(Time, size);

        private void Draw(MeshGenerationContext context)
        {
            var content = contentRect;
            // A zero, negative or NaN content size draws nothing; the negated comparisons also
            // fail on NaN, which a plain <= test would let through.
            if (!(content.width > 0f) || !(content.height > 0f)) return;
            var color = resolvedStyle.color;
            var white = Color.Lerp(color, Color.white, 0.6f);
            var warm = Color.Lerp(color, Color.red, 0.35f);
            var painter = context.painter2D;
            for (var i = 0; i < embers.Count; i++)
            {
                var ember = embers[i];
                var position = ember.At(Time, content.size);
                // Motes at or below 1% opacity are skipped, which saves three fills each for dots
                // that could not be seen.
                if (position.z <= 0.01f) continue;
                var at = new Vector2(position.x, position.y);
                Dot(painter, at, ember.Size * 4.2f, warm, 0.10f * position.z);
                Dot(painter, at, ember.Size * 2.2f, color, 0.32f * position.z);
                Dot(painter, at, ember.Size, white, 0.95f * position.z);
            }
        }

        private static void Dot(Painter2D painter, Vector2 centre, float radius, Color colour, float alpha)
        {
            // Alpha is clamped because the halo, body and core multiply it by the mote's opacity,
            // and the result must stay in 0..1.
            painter.fillColor = new Color(colour.r, colour.g, colour.b, Mathf.Clamp01(alpha));
            painter.BeginPath();
            painter.Arc(centre, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.ClosePath();
            painter.Fill();
        }

        private readonly struct Ember
        {
            internal Ember(Random random)
            {
                var a = (float)random.NextDouble();
                var b = (float)random.NextDouble();
                // The mean of two uniform draws leans towards the middle, so motes cluster near
                // the centre; the result lies between 0.08 and 0.92 of the width.
                Across = 0.08f + 0.84f * ((a + b) / 2f);
                Rise = 42f + 58f * (float)random.NextDouble();
                Offset = (float)random.NextDouble();
                Sway = 10f + 26f * (float)random.NextDouble();
                SwayRate = 0.5f + 1.1f * (float)random.NextDouble();
                SwayPhase = 2f * Mathf.PI * (float)random.NextDouble();
                Flicker = 5f + 7f * (float)random.NextDouble();
                Size = 1.1f + 1.8f * (float)random.NextDouble();
                Reach = 0.45f + 0.45f * (float)random.NextDouble();
            }

            internal float Across { get; }
            internal float Rise { get; }
            internal float Offset { get; }
            internal float Sway { get; }
            internal float SwayRate { get; }
            internal float SwayPhase { get; }
            internal float Flicker { get; }
            internal float Size { get; }
            internal float Reach { get; }

            internal Vector3 At(float time, Vector2 size)
            {
                // The 24-pixel margin above the ground's height lets a mote start 12 pixels below
                // the bottom and finish 12 above the top, off-screen at both ends.
                var reach = size.y * Reach + 24f;
                // The period is the time to cross the reach at Rise pixels per second. For
                // example, a 600-pixel ground with Reach 0.5 gives a reach of 324; at a Rise of 81
                // that takes 4 seconds.
                var period = reach / Rise;
                var phase = Mathf.Repeat(time / period + Offset, 1f);
                // At phase 0 the mote sits 12 pixels below the bottom edge; at phase 1 it sits
                // reach pixels higher.
                var y = size.y + 12f - phase * reach;
                var x = Across * size.x + Mathf.Sin(time * SwayRate + SwayPhase) * Sway + phase * Sway * 0.6f;
                // The mote fades in over the first 12% of its climb, stays full until 45% and
                // fades to nothing by the top.
                var emerge = Mathf.Clamp01(phase / 0.12f);
                var fade = 1f - Mathf.Clamp01((phase - 0.45f) / 0.55f);
                var flicker = 0.78f + 0.22f * Mathf.Sin(time * Flicker + SwayPhase * 3f);
                return new Vector3(x, y, emerge * fade * flicker);
            }
        }
    }
}
