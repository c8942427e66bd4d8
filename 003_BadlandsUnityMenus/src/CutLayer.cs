using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// A full-panel layer drawing its own mesh inside the menu tile's bevelled outline, so it
    /// lands exactly under the tile rather than under the whole panel.
    /// </summary>
    internal abstract class CutLayer : VisualElement
    {
        /// <summary>The chamfer of the menu tile's cut corners.</summary>
        internal const float Cut = 16f;
        /// <summary>How far the edges sit inside the tile's outline.</summary>
        internal const float Inset = 1.5f;

        /// <summary>The chamfer line moved inward by the inset along the diagonal.</summary>
        internal static readonly float Chamfer = Cut + 1.5f * Mathf.Sqrt(2f);

        /// <summary>
        /// Stretched over the whole panel and ignoring pointer input, so it draws without taking
        /// clicks from the tile.
        /// </summary>
        protected CutLayer(string named, string className)
        {
            name = named;
            pickingMode = PickingMode.Ignore;
            AddToClassList(className);

            style.position = Position.Absolute;
            style.left = 0f;
            style.top = 0f;
            style.right = 0f;
            style.bottom = 0f;

            generateVisualContent += Draw;

            // The colours are the stylesheet's custom properties -- read them again whenever the
            // style resolves.
            RegisterCallback<CustomStyleResolvedEvent>(_ => { Resolve(customStyle); MarkDirtyRepaint(); });
        }

        protected abstract void Resolve(ICustomStyle custom);

        protected abstract void Draw(MeshGenerationContext context);

        /// <summary>
        /// Null when the stylesheet does not set the property, which the subclasses treat as
        /// nothing to draw.
        /// </summary>
        protected static Color? Read(ICustomStyle custom, CustomStyleProperty<Color> property)
            => custom.TryGetValue(property, out var value) ? value : (Color?)null;

        /// <summary>The bevel's left edge at height <paramref name="y"/>, inset to the border.</summary>
        protected static float Left(float y) => Mathf.Max(Inset, Chamfer - y);

        /// <summary>The bevel's right edge at height <paramref name="y"/>, inset to the border.</summary>
        protected static float Right(float y, float wide, float tall, bool cutBelow)
        {
            float end = wide - Inset;
            // Without the lower cut the right edge is a straight line at the inset; with it the
            // corner chamfers along the same diagonal as the top-left.
            return cutBelow ? Mathf.Min(end, wide + tall - Chamfer - y) : end;
        }

        protected static Vertex Point(Vector2 at, Color colour, float alpha, Vector2 uv)
        {
            // The alpha is clamped to zero..one and multiplied into the colour's own alpha, so a
            // translucent token stays translucent.
            colour.a *= Mathf.Clamp01(alpha);
            return new Vertex { position = new Vector3(at.x, at.y, Vertex.nearZ), tint = colour, uv = uv };
        }

        /// <summary>Two triangles between each band's edges, so rows made denser follow the outline.</summary>
        protected static void Quads(MeshWriteData mesh, int bands)
        {
            for (int band = 0; band < bands; band++)
            {
                // Four vertices per band, in the order top-left, top-right, bottom-right,
                // bottom-left; indices are ushort, so a mesh stays under 65536 vertices.
                ushort first = (ushort)(band * 4);
                mesh.SetNextIndex(first); mesh.SetNextIndex((ushort)(first + 1)); mesh.SetNextIndex((ushort)(first + 2));
                mesh.SetNextIndex(first); mesh.SetNextIndex((ushort)(first + 2)); mesh.SetNextIndex((ushort)(first + 3));
            }
        }
    }

    /// <summary>
    /// The owned deck's colour rising from the tile's left border: strongest along the border
    /// and fading to nothing at the band's outer edge, drawn by this element rather than tinting
    /// the art.
    /// </summary>
    internal sealed class RankLight : CutLayer
    {
        private static readonly CustomStyleProperty<Color> FillProperty = new CustomStyleProperty<Color>("--cut-fill");

        /// <summary>How far the fan reaches from the tile's left border, as a share of the panel's width.</summary>
        internal const float Reach = 0.6f;

        private Color? fill;

        internal RankLight() : base("rank-light", "mm-rank-light") { }

        protected override void Resolve(ICustomStyle custom) => fill = Read(custom, FillProperty);

        protected override void Draw(MeshGenerationContext context)
        {
            float wide = contentRect.width, tall = contentRect.height;

            // A hidden layer has no size yet, and a span no wider than its corners draws nothing.
            if (!fill.HasValue || float.IsNaN(wide) || float.IsNaN(tall) || wide <= Chamfer * 2f || tall <= Chamfer * 2f)
                return;

            float reach = wide * Reach;

            // The bevel's own edges are cuts, so the mesh honours it exactly; the fan's edge is a
            // cut too, so its fade ends on a band boundary.
            List<float> cuts = new List<float> { Inset, Chamfer - Inset, reach };
            // Sorted because a narrow panel can put the reach before the chamfer; the bands must
            // run left to right.
            cuts.Sort();
            int spans = cuts.Count - 1;
            // Each span is its own quad, four vertices and six indices.
            MeshWriteData mesh = context.Allocate(spans * 4, spans * 6);

            for (int band = 0; band < spans; band++)
            {
                float x0 = cuts[band], x1 = cuts[band + 1];
                mesh.SetNextVertex(Point(new Vector2(x0, Top(x0)), fill.Value, Strength(x0, reach), Vector2.zero));
                mesh.SetNextVertex(Point(new Vector2(x1, Top(x1)), fill.Value, Strength(x1, reach), Vector2.zero));
                mesh.SetNextVertex(Point(new Vector2(x1, Bottom(x1, wide, tall)), fill.Value, Strength(x1, reach), Vector2.zero));
                mesh.SetNextVertex(Point(new Vector2(x0, Bottom(x0, wide, tall)), fill.Value, Strength(x0, reach), Vector2.zero));
            }

            Quads(mesh, spans);
        }

        /// <summary>
        /// The fan runs along the width, so its top and bottom follow the chamfers at the top-left
        /// and bottom-right corners.
        /// </summary>
        private static float Top(float x) => Mathf.Max(Inset, Chamfer - x);

        /// <summary>
        /// Example: on a 200 by 100 panel, Bottom(150) is min(98.5, 300 - 18.12 - 150) = 98.5;
        /// Bottom(190) is 91.88.
        /// </summary>
        private static float Bottom(float x, float wide, float tall) => Mathf.Min(tall - Inset, wide + tall - Chamfer - x);

        /// <summary>Full along the tile's left border, fading to nothing at the fan's outer edge.</summary>
        private static float Strength(float x, float reach) => 1f - Mathf.Clamp01((x - Inset) / (reach - Inset));
    }
}
