using System;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// One flick's arc, as a pure function of time: the wind-up, the toss, the
    /// air, and the landing's own settle.
    /// </summary>
    public readonly struct CoinFlight
    {
        public const double WindSeconds = 0.30;
        public const double AirSeconds = 1.45;
        public const double SettleSeconds = 0.75;
        /// <summary>
        /// The whole flick runs 0.30 + 1.45 + 0.75 = 2.5 s.
        /// </summary>
        public const double Seconds = WindSeconds + AirSeconds + SettleSeconds;

        /// <summary>The peak of the flick above the felt.</summary>
        public const float Peak = 200f;

        // Ten half-turns in the air keep the thrown face up at the end; one
        // more turns it over.
        const int HalfTurns = 10;

        private CoinFlight(float lift, float turn, float scale, float rock, bool showingThrown, bool landed)
        {
            Lift = lift;
            Turn = turn;
            Scale = scale;
            Rock = rock;
            ShowingThrown = showingThrown;
            Landed = landed;
        }

        /// <summary>Height above the felt; dips below it during the wind-up.</summary>
        public float Lift { get; }

        /// <summary>Radians about the horizontal across the thrower, heads first.</summary>
        public float Turn { get; }

        /// <summary>Unitless; the toss swells past 1 from the drawn form.</summary>
        public float Scale { get; }

        /// <summary>Radians about the thrower's own axis: zero in the air and at rest.</summary>
        public float Rock { get; }

        /// <summary>
        /// Whether the face toward the viewer is the thrown one.
        /// </summary>
        public bool ShowingThrown { get; }

        /// <summary>True for the whole landing back, so the disc counter-rolls only there.</summary>
        public bool Landed { get; }

        /// <summary>Magnitude of the cosine of the turn: 1 face on, 0 edge on.</summary>
        public float Facing => Mathf.Abs(Mathf.Cos(Turn));

        public static CoinFlight At(double since, bool sameFace)
        {
            // An even half-turn count shows the face thrown last.
            int halfs = sameFace ? HalfTurns : HalfTurns + 1;
            // A negative time counts as the start of the wind-up.
            float clock = (float)Math.Max(0, since);
            if (clock < WindSeconds)
            {
                float wind = clock / (float)WindSeconds;
                float crouch = Mathf.Sin(Mathf.PI * wind);
                // The crouch sinks 10 below the felt and shrinks by 5% at the middle of the
                // wind-up.
                return new CoinFlight(-10f * crouch, 0f, 1 - 0.05f * crouch, 0f, true, false);
            }
            clock -= (float)WindSeconds;
            if (clock < AirSeconds)
            {
                float air = clock / (float)AirSeconds;
                // A parabola that is 0 at both ends and reaches Peak at mid-air: at air 0.5 it is
                // 200 × 4 × 0.25 = 200.
                float height = Peak * 4f * air * (1 - air);
                // A swell in the throw.
                float swell = 1 + 0.32f * Mathf.Sin(Mathf.PI * air);
                // front-loaded, a snap up to speed that coasts to finish on the landing
                float spin = 1 - (1 - air) * (1 - air);
                float half = halfs * Mathf.PI * spin;
                return new CoinFlight(height, half, swell, 0f, Showing(half), false);
            }
            clock -= (float)AirSeconds;
            float final = halfs * Mathf.PI;
            // Set by parity alone, so it matches Showing at the end angle: cos(10π)=1,
            // cos(11π)=-1.
            bool thrown = halfs % 2 == 0;
            if (clock < SettleSeconds)
            {
                float settle = clock / (float)SettleSeconds;
                float remaining = 1f - settle;
                float weight = remaining * remaining;
                // Two bounces that shrink as the square of the time left, ending at zero height.
                float bounce = 26f * weight * Mathf.Abs(Mathf.Sin(2 * Mathf.PI * settle));
                float palm = 1 + 0.07f * Mathf.Exp(-12 * settle);
                // The rock fades to zero with the same weight, so the rest pose has no tilt.
                float counter = 0.2f * weight * Mathf.Cos(3 * Mathf.PI * settle);
                return new CoinFlight(bounce, final, palm, counter, thrown, true);
            }
            // After the settle every value stays fixed at rest.
            return new CoinFlight(0f, final, 1f, 0f, thrown, true);
        }

        // face freely through the flip; the sign change is confined to the settle curve
        static bool Showing(float turn) => Mathf.Cos(turn) >= 0f;
    }
}
