/*
 * Draws a rounded card shape into a UI Toolkit mesh. Fitted shrinks a box to the largest centred
 * rectangle of the fixed ratio, and Outline traces four quarter-circle corner arcs around it. Draw
 * then fills that outline as a fan of triangles from the centre, mapping vertices into the texture
 * region when a texture is given.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation.LiveCard
{
    /// <summary>
    /// The card's shape: a 5:7 portrait rectangle with rounded corners, fitted and centred in a
    /// box and drawn as a triangle fan, optionally textured.
    /// </summary>
    public static class WholeCard
    {
        /// <summary>
        /// Width over height, that is 5/7.
        /// </summary>
        public const float Aspect = 0.71428573f;
        public const float CornerFraction = 0.04f;
        internal const int CornerSegments = 8;

        public static Rect Fitted(Rect box)
        {
            var width = box.width;
            var height = box.height;
            // A box wider than the ratio keeps its height, and any other box keeps its width. For
            // example, a 100 by 200 box gives 0.5, so the height becomes 140 and the card sits 30
            // down.
            if (width / height > Aspect)
                width = height * Aspect;
            else
                height = width / Aspect;

            return new Rect(box.x + (box.width - width) / 2f, box.y + (box.height - height) / 2f, width, height);
        }

        public static float Radius(Rect card) => card.width * CornerFraction;

        public static Vector2[] Outline(Rect card)
        {
            var radius = Radius(card);
            // Each corner adds CornerSegments + 1 points, both arc ends included, so 36 points in
            // all. The straight edges come from joining one corner's last point to the next
            // corner's first.
            var outline = new Vector2[4 * (CornerSegments + 1)];
            var corners = new[]
            {
                new Vector2(card.xMin + radius, card.yMin + radius),
                new Vector2(card.xMax - radius, card.yMin + radius),
                new Vector2(card.xMax - radius, card.yMax - radius),
                new Vector2(card.xMin + radius, card.yMax - radius)
            };

            var at = 0;
            for (var corner = 0; corner < 4; corner++)
            {
                // Corners run top-left, top-right, bottom-right, bottom-left in y-down space, and
                // each arc starts 90 degrees later, so the outline runs clockwise on screen.
                var angle = 180f + 90f * corner;
                for (var step = 0; step <= CornerSegments; step++)
                {
                    var rad = (angle + 90f * step / CornerSegments) * Mathf.Deg2Rad;
                    outline[at++] = corners[corner] + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * radius;
                }
            }

            return outline;
        }

        public static void Draw(MeshGenerationContext context, Rect box, Color32 tint, Texture texture = null)
        {
            if (context == null)
                throw new System.ArgumentNullException(nameof(context));
            // An empty box draws nothing and never reaches the division in Fitted.
            if (box.width <= 0 || box.height <= 0)
                return;

            var card = Fitted(box);
            var outline = Outline(card);
            var vertices = outline.Length + 1;                // the fan's centre first.
            var mesh = texture == null
                ? context.Allocate(vertices, outline.Length * 3)
                : context.Allocate(vertices, outline.Length * 3, texture);
            var uvCard = texture != null;

            mesh.SetNextVertex(Vertex(card.center, card, tint, mesh, uvCard));
            foreach (var point in outline)
                mesh.SetNextVertex(Vertex(point, card, tint, mesh, uvCard));

            for (var i = 0; i < outline.Length; i++)
            {
                // One triangle per outline edge, 108 indices in all; the modulo closes the last
                // triangle back to the first point.
                mesh.SetNextIndex(0);
                mesh.SetNextIndex((ushort)(1 + i));
                mesh.SetNextIndex((ushort)(1 + (i + 1) % outline.Length));
            }
        }

        private static Vertex Vertex(Vector2 point, Rect card, Color32 tint, MeshWriteData mesh, bool textured)
        {
            var uv = new Vector2((point.x - card.xMin) / card.width, (point.y - card.yMin) / card.height);
            if (textured)
            {
                // Map into the texture's region, with v running bottom-up.
                var region = mesh.uvRegion;
                uv = new Vector2(region.xMin + uv.x * region.width,
                    region.yMin + (1f - uv.y) * region.height);
            }

            return new Vertex
            {
                position = new Vector3(point.x, point.y, UnityEngine.UIElements.Vertex.nearZ), uv = uv, tint = tint
            };
        }
    }
}
