using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>The table framed to a touch screen: as wide as the authored picture whatever the screen's shape.</summary>
    public static class TouchFraming
    {
        /// <summary>The shape the table is authored for, width over height.</summary>
        public const float AuthoredAspect = 16f / 9f;

        /// <summary>
        /// The vertical field of view that shows as much width at <paramref name="aspect"/> as
        /// <paramref name="authoredFov"/> does at the authored shape. A frame at least as wide as
        /// the authored one keeps the authored view.
        /// </summary>
        public static float FieldOfView(float authoredFov, float aspect)
        {
            if (aspect <= 0f || aspect >= AuthoredAspect) return authoredFov;
            float half = Mathf.Tan(authoredFov * 0.5f * Mathf.Deg2Rad);
            return 2f * Mathf.Atan(half * AuthoredAspect / aspect) * Mathf.Rad2Deg;
        }

        /// <summary>One camera's framing, kept from frame to frame: its authored view, and what it was last framed for.</summary>
        public sealed class Kept
        {
            private Camera framed;
            private float authoredFov;
            private float framedAspect = float.NaN;

            /// <summary>
            /// Frames the camera to the safe area of the screen — or to the whole screen in a
            /// demo, which shows no controls — writing it only when the shape has changed.
            /// </summary>
            public void Keep(Camera eye, DuelPresenter board, Vector2 screen, Rect safe, bool demo)
            {
                if (eye == null || board == null) return;
                if (!ReferenceEquals(eye, framed))
                {
                    framed = eye;
                    authoredFov = eye.fieldOfView;
                    framedAspect = float.NaN;
                }
                Vector2 room = demo || safe.width <= 0f || safe.height <= 0f ? screen : safe.size;
                if (room.x <= 0f || room.y <= 0f) return;
                float aspect = room.x / room.y;
                if (aspect == framedAspect) return;
                framedAspect = aspect;
                eye.fieldOfView = FieldOfView(authoredFov, aspect);
            }
        }
    }
}
