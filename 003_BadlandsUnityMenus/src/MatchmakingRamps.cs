/*
 * Creates white gradient textures whose alpha changes along their length, each baked lazily by its
 * first property access and then kept in a static field. Baked turns (position, alpha) pairs into
 * white colour stops and hands them to BinderArt; Wear applies a ramp as a stretched background.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// White ramps of varying alpha for the matchmaking panels, each baked once and shared.
    /// </summary>
    internal static class MatchmakingRamps
    {
        private static Texture2D fade;

        private static Texture2D glow;

        private static Texture2D sheen;

        private static Texture2D sweep;

        private static Texture2D wash;

        private static Texture2D light;

        /// <summary>
        /// Glow, for example, stays transparent up to 0.45 and then rises to opaque at 1, while
        /// Sheen starts opaque and fades out by 0.5.
        /// </summary>
        internal static Texture2D Fade => Baked(ref fade, true, (0f, 0f), (1f, 1f));

        internal static Texture2D Glow => Baked(ref glow, true, (0f, 0f), (0.45f, 0f), (1f, 1f));

        internal static Texture2D Sheen => Baked(ref sheen, true, (0f, 1f), (0.5f, 0f), (1f, 0f));

        internal static Texture2D Sweep => Baked(ref sweep, false, (0f, 0f), (0.5f, 1f), (1f, 0f));

        internal static Texture2D Wash => Baked(ref wash, false, (0f, 1f), (0.55f, 0f), (1f, 0f));

        internal static Texture2D Light => Baked(ref light, true, (0f, 0f), (0.4f, 0f), (1f, 1f));

        /// <summary>
        /// Sets one of the ramps as the element's background, stretched over it.
        /// </summary>
        internal static void Wear(VisualElement element, Texture2D ramp)
        {
            element.style.backgroundImage = new StyleBackground(ramp);
            BinderArt.Stretch(element);
        }

        /// <summary>
        /// held is passed by ref, so the assignment below fills the caller's static field and a
        /// second access returns the cached texture.
        /// </summary>
        private static Texture2D Baked(ref Texture2D held, bool down, params (float at, float alpha)[] alphas)
        {
            if (held != null) return held;
            var stops = new (float at, Color colour)[alphas.Length];
            for (var i = 0; i < alphas.Length; i++)
            {
                var colour = Color.white;
                colour.a = alphas[i].alpha;
                stops[i] = (alphas[i].at, colour);
            }
            // The bool down is passed through unchanged: true for Fade, Glow, Sheen and Light,
            // false for Sweep and Wash.
            held = BinderArt.Baked(BinderArt.Ramp(stops), false, down);
            held.name = "Match Making ramp";
            return held;
        }
    }
}
