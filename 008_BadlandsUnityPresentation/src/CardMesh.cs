using System;
using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    // A card is a solid: two faces the size of the card, a thin strip down
    // all four edges, and the corners rounded off.
    //
    // The three sub-meshes are the three faces, so each can carry its own
    // material: the front, the back and the sides.
    internal sealed class CardMesh
    {
        internal const int FrontSubMesh = 0;
        internal const int BackSubMesh = 1;
        internal const int SidesSubMesh = 2;

        /// <summary>
        /// Not used in this file's geometry.
        /// </summary>
        internal const float EdgeInsetAcross = 0.02f;
        internal const float EdgeInsetAlong = 0.015f;
        internal const int SubMeshes = 3;

        // Segments in each rounded corner's quarter-circle.
        private const int CornerSegments = 8;

        private readonly List<Vector2> outline;
        private readonly float width;
        private readonly float height;
        private readonly float halfThickness;
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> front = new List<int>();
        private readonly List<int> back = new List<int>();
        private readonly List<int> sides = new List<int>();

        private CardMesh(float cardWidth, float cardHeight, float thickness, float cornerRadius)
        {
            width = cardWidth;
            height = cardHeight;
            halfThickness = thickness / 2f;
            // The radius is held to half the shorter side, so two corners can meet but never
            // overlap. A 2.5 by 3.5 card asked for a radius of 2 gets 1.25.
            outline = Outline(cardWidth, cardHeight,
                Mathf.Clamp(cornerRadius, 0f, Mathf.Min(cardWidth, cardHeight) / 2f));
        }

        internal static Mesh Of(float cardWidth, float cardHeight, float thickness, float cornerRadius)
        {
            RequireACardOf("cardWidth", cardWidth);
            RequireACardOf("cardHeight", cardHeight);
            RequireACardOf("cardThickness", thickness);
            return new CardMesh(cardWidth, cardHeight, thickness, cornerRadius).Built();
        }

        // A card has no meaning at a width, height or thickness of zero or less.
        private static void RequireACardOf(string dimension, float given)
        {
            if (given > 0f) return;

            throw new ArgumentOutOfRangeException(dimension, given,
                "a card cannot be built with a " + dimension + " of " + given +
                ": the width, the height and the thickness are all fields on the presenter and all three " +
                "have to be greater than zero for there to be a card there at all");
        }

        private static List<Vector2> Outline(float width, float height, float radius)
        {
            float halfWidth = width / 2f;
            float halfHeight = height / 2f;

            Vector2[] centres =
            {
                new Vector2(halfWidth - radius, -halfHeight + radius),
                new Vector2(halfWidth - radius, halfHeight - radius),
                new Vector2(-halfWidth + radius, halfHeight - radius),
                new Vector2(-halfWidth + radius, -halfHeight + radius)
            };

            var points = new List<Vector2>(centres.Length * (CornerSegments + 1));

            for (int corner = 0; corner < centres.Length; corner++)
            {
                // Corner 0 is the bottom right and starts pointing straight down (-π/2); each
                // later corner starts a quarter turn on, so the outline runs anticlockwise seen
                // from +z.
                float start = (corner - 1) * Mathf.PI / 2f;

                for (int step = 0; step <= CornerSegments; step++)
                {
                    float angle = start + Mathf.PI / 2f * step / CornerSegments;
                    Beside(points, centres[corner] + radius * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)));
                }
            }

            // At a radius of zero every corner's points collapse to one, so the last can equal the
            // first; dropping it keeps the closing side strip from having zero length.
            if (points.Count > 1 && points[points.Count - 1] == points[0])
                points.RemoveAt(points.Count - 1);
            return points;
        }

        private static void Beside(List<Vector2> points, Vector2 point)
        {
            // Skips a point equal to the one before it, which happens when a corner has no radius.
            // Without this the fans would get zero-area triangles and the sides a zero-length
            // strip whose outward normal cannot be normalised.
            if (points.Count == 0 || points[points.Count - 1] != point)
                points.Add(point);
        }

        private Mesh Built()
        {
            // Every face is a fan from its first corner, and the outline is convex
            // after rounding, so a fan is enough and the winding is the only
            // detail that has to be right: a front face has to point the way the
            // card faces or the lighting treats a face-up card as its back.
            AddFront();
            AddBack();
            AddSides();

            var mesh = new Mesh();
            mesh.name = "Card";
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = SubMeshes;
            mesh.SetTriangles(front, FrontSubMesh);
            mesh.SetTriangles(back, BackSubMesh);
            mesh.SetTriangles(sides, SidesSubMesh);
            return mesh;
        }

        private void AddFront()
        {
            // The front sits at -z with its normal toward -z; the fan winds the other way from the
            // back's, so it shows from the -z side.
            int first = AddRing(-halfThickness, Vector3.back, false);
            // A fan over n outline points gives n - 2 triangles, all starting at the ring's first
            // vertex; fewer than three points gives none.
            for (int corner = 1; corner + 1 < outline.Count; corner++)
            {
                front.Add(first);
                front.Add(first + corner + 1);
                front.Add(first + corner);
            }
        }

        private void AddBack()
        {
            // The back faces +z, and its triangles wind against the front's so
            // that it shows at all from there. The texture is mirrored left to
            // right to match.
            int first = AddRing(halfThickness, Vector3.forward, true);
            for (int corner = 1; corner + 1 < outline.Count; corner++)
            {
                back.Add(first);
                back.Add(first + corner);
                back.Add(first + corner + 1);
            }
        }

        private int AddRing(float z, Vector3 normal, bool mirrored)
        {
            int first = vertices.Count;
            foreach (Vector2 point in outline)
            {
                // Maps x from -width/2..width/2 onto 0..1, so the front shows the texture
                // unmirrored seen from -z.
                float u = (point.x + width / 2f) / width;
                vertices.Add(new Vector3(point.x, point.y, z));
                normals.Add(normal);
                uvs.Add(new Vector2(mirrored ? 1f - u : u, (point.y + height / 2f) / height));
            }
            return first;
        }

        private void AddSides()
        {
            for (int at = 0; at < outline.Count; at++)
            {
                Vector2 from = outline[at];
                Vector2 to = outline[(at + 1) % outline.Count];
                Vector2 along = to - from;
                // Turning the step along the outline a quarter turn clockwise points it away from
                // the card's interior, because the outline runs anticlockwise.
                Vector3 outward = new Vector3(along.y, -along.x, 0f).normalized;

                // Each strip gets four vertices of its own rather than sharing the rings', so its
                // normal can face outward while the faces' normals face along z.
                int first = vertices.Count;
                AddEdgeVertex(from, -halfThickness, outward, EdgeUv(from));
                AddEdgeVertex(to, -halfThickness, outward, EdgeUv(to));
                AddEdgeVertex(from, halfThickness, outward, EdgeUv(from));
                AddEdgeVertex(to, halfThickness, outward, EdgeUv(to));

                // Vertices are from and to at -z, then from and to at +z; these two triangles wind
                // so the strip faces outward.
                sides.Add(first); sides.Add(first + 1); sides.Add(first + 3);
                sides.Add(first); sides.Add(first + 3); sides.Add(first + 2);
            }
        }

        // The strip samples the texture at the point of the face it borders,
        // mirrored as the back is, and drawn slightly in from the texture's
        // edges. Both rows of a strip get the same uv.
        private Vector2 EdgeUv(Vector2 point)
        {
            float u = 1f - (point.x + width / 2f) / width;
            float v = (point.y + height / 2f) / height;
            // Pulls uv toward the centre to 96% across and 97% along. u = 1 becomes 0.98 and v = 0
            // becomes 0.015, matching EdgeInsetAcross and EdgeInsetAlong.
            return new Vector2(0.5f + (u - 0.5f) * 0.96f, 0.5f + (v - 0.5f) * 0.97f);
        }

        private void AddEdgeVertex(Vector2 point, float z, Vector3 outward, Vector2 uv)
        {
            vertices.Add(new Vector3(point.x, point.y, z));
            normals.Add(outward);
            uvs.Add(uv);
        }
    }
}
