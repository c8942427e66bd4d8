// Everything here is cosmetic: it only decides what each part of the screen is made of.
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Shared look for the binder screens: a fixed palette, one procedural grain texture, gradient
    /// and path helpers, and nested VisualElement overlays. Most overlays draw through
    /// generateVisualContent with Painter2D. RodView, TurnShade and CastShadow instead style child
    /// elements or themselves with baked gradient strips, so moving them only rewrites styles.
    /// </summary>
    public static class BinderArt
    {
        /// <summary>
        /// Palette read only through Leather, which picks an entry by position, so reordering
        /// entries changes which colour each caller gets.
        /// </summary>
        static readonly Color32[] Leathers =
        {
            new(0x7A, 0x1E, 0x1A, 0xff), new(0x1C, 0x48, 0x4C, 0xff), new(0x28, 0x46, 0x28, 0xff), new(0x22, 0x2C, 0x5C, 0xff),
            new(0x56, 0x24, 0x52, 0xff), new(0x68, 0x42, 0x1E, 0xff), new(0x3A, 0x3E, 0x46, 0xff), new(0x5C, 0x14, 0x2C, 0xff),
        };

        /// <summary>
        /// Wraps any int, negatives included, into the palette's range. With 8 entries and at = -3,
        /// C# gives -3 % 8 = -3, then +8 = 5, then % 8 = 5. With at = 10 the result is 2. The
        /// middle sum stays between 1 and 15, so even int.MinValue cannot overflow.
        /// </summary>
        public static Color Leather(int at) => Leathers[((at % Leathers.Length) + Leathers.Length) % Leathers.Length];
        public static readonly Color Metal = new Color32(0xC4, 0xBC, 0xAC, 0xff);
        /// <summary>
        /// Emblem uses Gold for its outlines, its filled centre and its side rules.
        /// </summary>
        public static readonly Color Gold = new Color32(0xDE, 0xB6, 0x62, 0xff);

        /// <summary>
        /// Cache behind Grain. It stays null until Grain is first read, and every later Dress call
        /// reuses the same texture.
        /// </summary>
        static Texture2D grain;

        // Hand-made fabric and leather grain, tiled across whatever backs it.
        public static Texture2D Grain
        {
            get
            {
                // Unity's overloaded != also treats a destroyed texture as null, so a grain
                // destroyed elsewhere is rebuilt here instead of being handed out dead.
                if (grain != null) return grain;

                // A fixed seed makes the node values and the per-pixel fibre draws replay the same
                // sequence, so a rebuild after the cache is lost gives the same pattern.
                var rng = new System.Random(616);
                // Value-noise lattice of 16 cells per axis, each 16 pixels wide. The 17th row and
                // column exist because interpolation at x = 255 reads node ix + 1 = 16.
                var nodes = new float[17, 17];
                for (var y = 0; y < 17; y++)
                    for (var x = 0; x < 17; x++)
                        nodes[x, y] = (float)rng.NextDouble();
                // Copies row and column 0 onto index 16 so the noise at the right and bottom
                // borders equals the left and top. With Repeat wrapping, the tiles then meet
                // without a seam. The corner [16,16] ends up equal to [0,0] either way.
                for (var i = 0; i < 17; i++) { nodes[16, i] = nodes[0, i]; nodes[i, 16] = nodes[i, 0]; }

                var pixels = new Color32[256 * 256];
                for (var y = 0; y < 256; y++)
                    for (var x = 0; x < 256; x++)
                    {
                        // Pixel x falls in cell ix with fraction fx − ix. For x = 40: fx = 2.5, ix
                        // = 2, fraction 0.5. The largest x, 255, gives ix = 15, so ix + 1 stays
                        // inside the lattice.
                        var fx = x / 16f;
                        var fy = y / 16f;
                        var ix = (int)fx;
                        var iy = (int)fy;
                        // Smoothstep weights remove the visible creases that plain linear blending
                        // leaves at cell borders. A fraction of 0.25 becomes 0.15625, and 0.5
                        // stays 0.5.
                        var tx = Smooth(fx - ix);
                        var ty = Smooth(fy - iy);
                        // Bilinear blend of the cell's four corner nodes gives a soft cloud value
                        // between 0 and 1.
                        var low = Mathf.Lerp(nodes[ix, iy], nodes[ix + 1, iy], tx);
                        var high = Mathf.Lerp(nodes[ix, iy + 1], nodes[ix + 1, iy + 1], tx);
                        var cloud = Mathf.Lerp(low, high, ty);
                        // Drawn per pixel in row-major order after the lattice, so the pattern
                        // depends on loop order as well as on the seed.
                        var fibre = (float)rng.NextDouble();
                        // About 7% of pixels (fibre above 0.93) get a dark scuff.
                        var scuff = fibre > 0.93f ? -0.16f : 0f;
                        // Keeps the grain light so a tint still reads as itself. Without a scuff
                        // the shade runs from 0.74 to 0.96; a scuffed pixel lands between about
                        // 0.65 and 0.80. For cloud 0.5 and fibre 0.2 the sum is 0.826, and 0.826 ×
                        // 255 = 210.6, which the byte cast truncates to 210.
                        var shade = (byte)(Mathf.Clamp01(0.74f + 0.14f * cloud + 0.08f * fibre + scuff) * 255);
                        // Grey only: colour comes entirely from the tint that Dress applies.
                        pixels[y * 256 + x] = new Color32(shade, shade, shade, 255);
                    }

                // Mipmaps let the grain average out when drawn smaller. Repeat wrap pairs with the
                // wrapped lattice edges, and DontSave keeps the generated texture out of saved
                // scenes.
                grain = new Texture2D(256, 256, TextureFormat.RGBA32, true)
                {
                    name = "Binder grain", hideFlags = HideFlags.DontSave, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
                };
                grain.SetPixels32(pixels);
                // Uploads the pixels and builds the mip chain, keeping the CPU copy readable.
                grain.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                return grain;
            }
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³: it maps 0 to 0 and 1 to 1 with zero slope at both ends, which is
        /// what hides the cell borders.
        /// </summary>
        static float Smooth(float t) => t * t * (3f - 2f * t);

        /// <summary>
        /// Tiles the grain at its native 256 px under a tint. The tint multiplies a near-white
        /// texture, so the result is the tint, slightly darkened and mottled. The first call pays
        /// for building the grain.
        /// </summary>
        public static void Dress(VisualElement element, Color tint)
        {
            element.style.backgroundImage = new StyleBackground(Grain);
            element.style.unityBackgroundImageTintColor = new StyleColor(tint);
            element.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat));
            element.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(new Length(256f), new Length(256f)));
        }

        /// <summary>
        /// Gradient keeps alpha in its own key list, so alpha keys are copied from the two colours
        /// to carry their transparency. Start and end are in painter coordinates, and mode sets
        /// what lies beyond them.
        /// </summary>
        internal static FillGradient Linear(Color from, Color to, Vector2 start, Vector2 end, AddressMode mode)
        {
            var gradient = new Gradient();
            gradient.colorKeys = new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) };
            gradient.alphaKeys = new[] { new GradientAlphaKey(from.a, 0f), new GradientAlphaKey(to.a, 1f) };
            return FillGradient.MakeLinearGradient(gradient, start, end, mode);
        }

        /// <summary>
        /// Samples the gradient at 256 texel centres into a 256×1 strip, or a 1×256 strip when down
        /// is set. Texel i reads (i + 0.5) / 256, so texel 0 reads about 0.002 and texel 255 about
        /// 0.998. SetPixels fills from the bottom row up, so a vertical strip is sampled reversed,
        /// which puts the gradient's 0 end at the top row.
        /// </summary>
        internal static Texture2D Baked(Gradient gradient, bool reversed, bool down)
        {
            var ramp = new Texture2D(down ? 1 : 256, down ? 256 : 1, TextureFormat.RGBA32, false)
            {
                name = "Binder ramp", hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
            };
            var stops = new Color[256];
            for (var i = 0; i < 256; i++)
            {
                var at = (i + 0.5f) / 256f;
                stops[i] = gradient.Evaluate((down || reversed) ? 1f - at : at);
            }
            ramp.SetPixels(stops);
            // Releases the CPU copy after upload, so the strip cannot be read or rewritten later.
            // Callers only ever display it.
            ramp.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return ramp;
        }

        /// <summary>
        /// Fits one copy of the background image to the element's box. Baked ramps rely on this to
        /// span whatever size the element has.
        /// </summary>
        internal static void Stretch(VisualElement element)
        {
            element.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(new Length(100f, LengthUnit.Percent), new Length(100f, LengthUnit.Percent)));
            element.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
        }

        /// <summary>
        /// Applies one radius to all four corners; a rounded border also clips the element's
        /// background to that shape.
        /// </summary>
        internal static void Round(VisualElement element, float radius)
        {
            element.style.borderTopLeftRadius = radius;
            element.style.borderTopRightRadius = radius;
            element.style.borderBottomLeftRadius = radius;
            element.style.borderBottomRightRadius = radius;
        }

        /// <summary>
        /// Absolute position with every inset at 0 fills the parent without taking space in its
        /// flow layout.
        /// </summary>
        internal static void Cover(VisualElement element)
        {
            element.style.position = Position.Absolute;
            element.style.left = 0;
            element.style.top = 0;
            element.style.right = 0;
            element.style.bottom = 0;
        }

        /// <summary>
        /// Clamps the radius to half the shorter side so opposite arcs cannot overlap: a 10×40 box
        /// with radius 6 uses 5. The path runs clockwise from the top edge, with each ArcTo
        /// rounding one corner. It only builds the path; the caller chooses Fill or Stroke.
        /// </summary>
        internal static void Round(Painter2D painter, Rect box, float radius)
        {
            radius = Mathf.Min(radius, Mathf.Min(box.width, box.height) / 2f);
            painter.BeginPath();
            painter.MoveTo(new Vector2(box.xMin + radius, box.yMin));
            painter.LineTo(new Vector2(box.xMax - radius, box.yMin));
            painter.ArcTo(new Vector2(box.xMax, box.yMin), new Vector2(box.xMax, box.yMin + radius), radius);
            painter.LineTo(new Vector2(box.xMax, box.yMax - radius));
            painter.ArcTo(new Vector2(box.xMax, box.yMax), new Vector2(box.xMax - radius, box.yMax), radius);
            painter.LineTo(new Vector2(box.xMin + radius, box.yMax));
            painter.ArcTo(new Vector2(box.xMin, box.yMax), new Vector2(box.xMin, box.yMax - radius), radius);
            painter.LineTo(new Vector2(box.xMin, box.yMin + radius));
            painter.ArcTo(new Vector2(box.xMin, box.yMin), new Vector2(box.xMin + radius, box.yMin), radius);
            painter.ClosePath();
        }

        /// <summary>
        /// Three-stop variant: middle is the 0–1 position of the through colour, and out-of-range
        /// spans always clamp.
        /// </summary>
        internal static FillGradient Linear(Color from, Color through, float middle, Color to, Vector2 start, Vector2 end)
        {
            var gradient = new Gradient();
            gradient.colorKeys = new[] { new GradientColorKey(from, 0f), new GradientColorKey(through, middle), new GradientColorKey(to, 1f) };
            gradient.alphaKeys = new[] { new GradientAlphaKey(from.a, 0f), new GradientAlphaKey(through.a, middle), new GradientAlphaKey(to.a, 1f) };
            return FillGradient.MakeLinearGradient(gradient, start, end, AddressMode.Clamp);
        }

        /// <summary>
        /// Keys are (position, colour) pairs, turned into a gradient by Ramp.
        /// </summary>
        internal static FillGradient Linear(Vector2 start, Vector2 end, params (float, Color)[] keys) =>
            FillGradient.MakeLinearGradient(Ramp(keys), start, end, AddressMode.Clamp);

        /// <summary>
        /// Builds one colour key and one alpha key per pair, at the same position. Unity's Gradient
        /// holds at most eight keys of each kind; Housing passes seven pairs and Steel six.
        /// </summary>
        internal static Gradient Ramp(params (float, Color)[] keys)
        {
            var color = new GradientColorKey[keys.Length];
            var alpha = new GradientAlphaKey[keys.Length];
            for (var i = 0; i < keys.Length; i++)
            {
                color[i] = new GradientColorKey(keys[i].Item2, keys[i].Item1);
                alpha[i] = new GradientAlphaKey(keys[i].Item2.a, keys[i].Item1);
            }
            return new Gradient { colorKeys = color, alphaKeys = alpha };
        }

        /// <summary>
        /// Overlay that gives a panel depth. A warm-to-dark diagonal wash fills the rounded box,
        /// then dark bands fade inward from the left, right and bottom edges. Ignoring picks lets
        /// clicks reach what lies beneath.
        /// </summary>
        public sealed class Shading : VisualElement
        {
            public Shading()
            {
                pickingMode = PickingMode.Ignore;
                Cover(this);
                // Draw runs whenever UI Toolkit regenerates this element's mesh, for example after
                // layout gives it a size.
                generateVisualContent += Draw;
            }

            /// <summary>
            /// Upper limit in pixels on band thickness. Draw also caps bands at a third of the
            /// shorter side, so a 60×200 box gets min(26, 20) = 20.
            /// </summary>
            public float Edge { get; set; } = 26f;

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                // Written as !(x > 0) so a NaN size also skips drawing; the size is NaN before the
                // first layout.
                if (!(box.width > 0f) || !(box.height > 0f)) return;
                var painter = context.painter2D;

                // Runs from the top-left corner, warm and nearly clear, to the bottom-right at 38%
                // black.
                painter.fillGradient = Linear(new Color(1f, 0.95f, 0.85f, 0.10f), new Color(0f, 0f, 0f, 0.38f),
                    new Vector2(box.xMin, box.yMin), new Vector2(box.xMax, box.yMax), AddressMode.Clamp);
                Round(painter, box, 6f);
                painter.Fill(FillRule.NonZero);

                var band = Mathf.Min(Edge, Mathf.Min(box.width, box.height) / 3f);
                // Each band's gradient starts on its own edge and points inward. Only the axis
                // across the band matters, so the other coordinate is left at 0. Left and right
                // bands span the full height; the bottom band spans the full width.
                Band(painter, new Rect(box.xMin, box.yMin, band, box.height), new Vector2(box.xMin, 0), new Vector2(box.xMin + band, 0));
                Band(painter, new Rect(box.xMax - band, box.yMin, band, box.height), new Vector2(box.xMax, 0), new Vector2(box.xMax - band, 0));
                Band(painter, new Rect(box.xMin, box.yMax - band, box.width, band), new Vector2(0, box.yMax), new Vector2(0, box.yMax - band));
            }

            /// <summary>
            /// Fills the rectangle from 32% black at from to clear at to, clamped beyond both
            /// points.
            /// </summary>
            static void Band(Painter2D painter, Rect band, Vector2 from, Vector2 to)
            {
                painter.fillGradient = Linear(new Color(0f, 0f, 0f, 0.32f), new Color(0f, 0f, 0f, 0f), from, to, AddressMode.Clamp);
                painter.BeginPath();
                painter.MoveTo(new Vector2(band.xMin, band.yMin));
                painter.LineTo(new Vector2(band.xMax, band.yMin));
                painter.LineTo(new Vector2(band.xMax, band.yMax));
                painter.LineTo(new Vector2(band.xMin, band.yMax));
                painter.ClosePath();
                painter.Fill(FillRule.NonZero);
            }
        }

        /// <summary>
        /// Dashed rounded seam inset from the edges. The dark copy is stroked first, offset by
        /// (0.8, 1), as a shadow. The light copy is stroked on top of it, so swapping the two
        /// strokes would bury the thread.
        /// </summary>
        public sealed class Stitches : VisualElement
        {
            public Stitches()
            {
                pickingMode = PickingMode.Ignore;
                Cover(this);
                generateVisualContent += Draw;
            }

            public float Inset { get; set; } = 9f;

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                if (!(box.width > 0f) || !(box.height > 0f)) return;
                var painter = context.painter2D;
                // The box shrinks by Inset on every side: a 200×100 box gives a 182×82 rectangle
                // at (9, 9).
                var inner = new Rect(box.xMin + Inset, box.yMin + Inset, box.width - 2f * Inset, box.height - 2f * Inset);
                painter.lineWidth = 1.6f;
                painter.lineCap = LineCap.Round;
                // Dashes of 5 px separated by gaps of 4 px, with rounded caps on each dash.
                painter.SetDashPattern(5f, 4f);
                painter.strokeColor = new Color(0f, 0f, 0f, 0.45f);
                Round(painter, new Rect(inner.x + 0.8f, inner.y + 1f, inner.width, inner.height), 4f);
                painter.Stroke();
                painter.strokeColor = new Color(0.93f, 0.84f, 0.66f, 0.62f);
                Round(painter, inner, 4f);
                painter.Stroke();
            }
        }

        /// <summary>
        /// Two gold triangular caps on the top and bottom corners of one vertical edge, chosen by
        /// Left.
        /// </summary>
        public sealed class Corners : VisualElement
        {
            public Corners()
            {
                pickingMode = PickingMode.Ignore;
                Cover(this);
                generateVisualContent += Draw;
            }

            public float Reach { get; set; } = 22f;

            /// <summary>True on the left-hand binder.</summary>
            public bool Left { get; set; }

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                if (!(box.width > 0f) || !(box.height > 0f)) return;
                var painter = context.painter2D;
                // across points the triangles into the box: +1 from the left edge, −1 from the
                // right. The down values passed to Cap do the same vertically: +1 at the top, −1
                // at the bottom.
                var edge = Left ? box.xMin : box.xMax;
                var across = Left ? 1 : -1;
                Cap(painter, new Vector2(edge, box.yMin), across, 1);
                Cap(painter, new Vector2(edge, box.yMax), across, -1);
            }

            /// <summary>
            /// Right triangle with both legs Reach long. With Left at the top corner (0, 0) and
            /// Reach 22, the corners are (0,0), (22,0) and (0,22). The gradient runs from light
            /// gold at the corner to dark at the far diagonal point, and the hypotenuse gets a thin
            /// dark stroke.
            /// </summary>
            void Cap(Painter2D painter, Vector2 corner, float across, float down)
            {
                painter.fillGradient = Linear(new Color(0.98f, 0.86f, 0.56f, 1f), new Color(0.55f, 0.40f, 0.16f, 1f), corner,
                    corner + new Vector2(across * Reach, down * Reach), AddressMode.Clamp);
                painter.BeginPath();
                painter.MoveTo(corner);
                painter.LineTo(corner + new Vector2(across * Reach, 0));
                painter.LineTo(corner + new Vector2(0, down * Reach));
                painter.ClosePath();
                painter.Fill(FillRule.NonZero);

                painter.strokeColor = new Color(0.25f, 0.16f, 0.05f, 0.7f);
                painter.lineWidth = 1f;
                painter.BeginPath();
                painter.MoveTo(corner + new Vector2(across * Reach, 0));
                painter.LineTo(corner + new Vector2(0, down * Reach));
                painter.Stroke();
            }
        }

        /// <summary>
        /// Gold diamond motif: two nested outlined lozenges, a small filled one, and a horizontal
        /// rule on each side. The rules reach 1.6 × rx past the box, so they draw outside the
        /// element's own rect. A 40 px wide emblem's left rule runs from xMin − 32 to xMin + 1.
        /// </summary>
        public sealed class Emblem : VisualElement
        {
            public Emblem()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                if (!(box.width > 0f) || !(box.height > 0f)) return;
                var painter = context.painter2D;
                var centre = box.center;
                var rx = box.width / 2f;
                var ry = box.height / 2f;

                // Miter joins keep the lozenge points sharp instead of rounded.
                painter.lineJoin = LineJoin.Miter;

                painter.strokeColor = Gold;
                // Stroke widths scale with size but have a floor: rx = 20 gives 1.6, while rx = 10
                // would give 0.8 and is raised to 1.5.
                painter.lineWidth = Mathf.Max(1.5f, rx * 0.08f);
                Lozenge(painter, centre, rx * 0.92f, ry * 0.92f);
                painter.Stroke();

                painter.lineWidth = Mathf.Max(1f, rx * 0.05f);
                Lozenge(painter, centre, rx * 0.62f, ry * 0.62f);
                painter.Stroke();

                painter.fillColor = Gold;
                Lozenge(painter, centre, rx * 0.22f, ry * 0.22f);
                painter.Fill(FillRule.NonZero);

                painter.lineWidth = Mathf.Max(1f, rx * 0.04f);
                painter.BeginPath();
                painter.MoveTo(new Vector2(box.xMin - rx * 1.6f, centre.y));
                painter.LineTo(new Vector2(box.xMin + rx * 0.05f, centre.y));
                painter.MoveTo(new Vector2(box.xMax - rx * 0.05f, centre.y));
                painter.LineTo(new Vector2(box.xMax + rx * 1.6f, centre.y));
                painter.Stroke();
            }

            /// <summary>
            /// Builds a closed diamond path through the top, right, bottom and left points around
            /// c. The caller strokes or fills it.
            /// </summary>
            static void Lozenge(Painter2D painter, Vector2 c, float rx, float ry)
            {
                painter.BeginPath();
                painter.MoveTo(new Vector2(c.x, c.y - ry));
                painter.LineTo(new Vector2(c.x + rx, c.y));
                painter.LineTo(new Vector2(c.x, c.y + ry));
                painter.LineTo(new Vector2(c.x - rx, c.y));
                painter.ClosePath();
            }
        }

        /// <summary>
        /// Painter-drawn ring mechanism: a metal housing down the horizontal centre and Count rods
        /// crossing the whole width, each over a bowed shadow. Lit, Rod and the Steel, Glint and
        /// Dip gradients are shared with RodView, which builds the same rod look from child
        /// elements.
        /// </summary>
        public sealed class Rings : VisualElement
        {
            /// <summary>
            /// Distance from a binder side to a hole centre; Holes uses it to place its holes.
            /// </summary>
            public const float HoleInset = 9f;
            /// <summary>
            /// Serves two purposes: it sets rod length in Draw and the rivet distance from each
            /// housing end.
            /// </summary>
            public const float Reach = 18f;
            /// <summary>
            /// Rod thickness, and half the width of the housing.
            /// </summary>
            internal const float Thick = 8f;

            /// <summary>
            /// Rods sit at the centres of Count equal horizontal slices: Count 3 on a 300 px height
            /// gives y = 50, 150 and 250. Zero or a negative count draws the housing alone.
            /// </summary>
            public int Count { get; set; } = 3;

            public Rings()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                if (!(box.width > 0f) || !(box.height > 0f)) return;
                var painter = context.painter2D;
                var centre = box.center.x;
                // Half-length of each rod. With these constants Reach − HoleInset equals
                // HoleInset, so on a 400 px box starting at 0 the rods run from 9 to 391. Their
                // ends land where Holes centres its holes.
                var edge = box.width / 2f - Reach + HoleInset;
                // 2 × Thick wide, centred, covering 93% of the height with a 3.5% margin above and
                // below.
                var housing = new Rect(centre - Thick, box.yMin + box.height * 0.035f, 2f * Thick, box.height * 0.93f);

                Housing(painter, housing);
                for (var hole = 0; hole < Count; hole++)
                {
                    var y = box.yMin + box.height * (hole + 0.5f) / Count;
                    Shadow(painter, centre, edge, y);
                    // The full half-length is passed as the radius, so shading and glint are laid
                    // out across the entire rod. Both ends get dips.
                    Rod(painter, centre - edge, centre + edge, y, centre, edge, true, true);
                }
            }

            /// <summary>
            /// Layers painted in order, each over the last: two offset soft shadows, the barrel's
            /// banded metal gradient across its width, dark fades at both ends, then two rivets.
            /// </summary>
            static void Housing(Painter2D painter, Rect housing)
            {
                var radius = housing.width / 2f;

                painter.fillColor = new Color(0f, 0f, 0f, 0.22f);
                Round(painter, new Rect(housing.x + 1f, housing.y + 2f, housing.width + 4f, housing.height + 3f), radius + 2f);
                painter.Fill(FillRule.NonZero);

                painter.fillColor = new Color(0f, 0f, 0f, 0.35f);
                Round(painter, new Rect(housing.x + 1f, housing.y + 1f, housing.width + 1f, housing.height + 1f), radius);
                painter.Fill(FillRule.NonZero);

                painter.fillGradient = Linear(new Vector2(housing.xMin, 0f), new Vector2(housing.xMax, 0f),
                    (0f, new Color(0.1f, 0.1f, 0.11f, 1f)), (0.16f, new Color(0.24f, 0.24f, 0.25f, 1f)), (0.36f, new Color(0.46f, 0.46f, 0.46f, 1f)),
                    (0.5f, new Color(0.36f, 0.36f, 0.36f, 1f)), (0.74f, new Color(0.2f, 0.2f, 0.21f, 1f)), (0.9f, new Color(0.26f, 0.25f, 0.25f, 1f)),
                    (1f, new Color(0.09f, 0.09f, 0.1f, 1f)));
                Round(painter, housing, radius);
                painter.Fill(FillRule.NonZero);

                // The top fade runs downward from yMin and the bottom fade upward from yMax, each
                // over a 26 px rectangle. On a housing shorter than 52 px the two overlap.
                foreach (var top in new[] { true, false })
                {
                    var from = top ? housing.yMin : housing.yMax;
                    var fall = top ? 26f : -26f;
                    painter.fillGradient = Linear(new Vector2(0f, from), new Vector2(0f, from + fall),
                        (0f, new Color(0f, 0f, 0f, 0.55f)), (0.45f, new Color(0f, 0f, 0f, 0.12f)), (1f, new Color(0f, 0f, 0f, 0f)));
                    Round(painter, new Rect(housing.x, Mathf.Min(from, from + fall), housing.width, 26f), radius);
                    painter.Fill(FillRule.NonZero);
                }

                // Rivets sit Reach in from each end. Each is a dark disc of radius 3.8, nudged
                // down-right as a shadow, under a radius-3.3 disc lit from its upper-left.
                foreach (var y in new[] { housing.yMin + Reach, housing.yMax - Reach })
                {
                    var rivet = new Vector2(housing.center.x, y);
                    painter.fillColor = new Color(0f, 0f, 0f, 0.45f);
                    painter.BeginPath();
                    painter.Arc(rivet + new Vector2(0.6f, 1f), 3.8f, Angle.Degrees(0f), Angle.Degrees(360f));
                    painter.Fill(FillRule.NonZero);

                    painter.fillGradient = Linear(rivet + new Vector2(-3f, -3f), rivet + new Vector2(3f, 3f),
                        (0f, new Color(0.98f, 0.98f, 0.96f, 1f)), (0.55f, new Color(0.58f, 0.58f, 0.58f, 1f)), (1f, new Color(0.25f, 0.25f, 0.26f, 1f)));
                    painter.BeginPath();
                    painter.Arc(rivet, 3.3f, Angle.Degrees(0f), Angle.Degrees(360f));
                    painter.Fill(FillRule.NonZero);
                }
            }

            /// <summary>
            /// Shadow bowed downward under a rod, like a ring seen in perspective. Point i sits at
            /// ease ∈ [−1, 1] with depth r·√(1 − ease²), shifted right by 0.12·depth and down by
            /// 0.42·depth. At ease 0 the point is (centre + 0.12r, y + 0.42r); at ±1 it sits on y
            /// itself.
            /// </summary>
            static void Shadow(Painter2D painter, float centre, float radius, float y)
            {
                var bends = new Vector2[25];
                for (var i = 0; i <= 24; i++)
                {
                    var ease = -1f + 2f * i / 24f;
                    var depth = radius * Mathf.Sqrt(1f - ease * ease);
                    bends[i] = new Vector2(centre + radius * ease + 0.12f * depth, y + 0.42f * depth);
                }

                // Three capsules, 14, 10 and 6 px wide at rising alpha, stack where they overlap.
                // The core under the path comes out darkest and the rim softest.
                foreach (var (feather, alpha) in new[] { (14f, 0.12f), (10f, 0.16f), (6f, 0.22f) })
                {
                    var stroke = feather / 2f;
                    painter.fillColor = new Color(0f, 0f, 0f, alpha);
                    painter.BeginPath();
                    painter.MoveTo(bends[0] + new Vector2(0f, -stroke));
                    for (var i = 1; i <= 24; i++) painter.LineTo(bends[i] + new Vector2(0f, -stroke));
                    // The −90° to 90° sweep caps the right end; 90° to 270° caps the left.
                    // Together with the offset runs along the path, they close the outline into a
                    // capsule.
                    painter.Arc(bends[24], stroke, Angle.Degrees(-90f), Angle.Degrees(90f));
                    for (var i = 24; i >= 0; i--) painter.LineTo(bends[i] + new Vector2(0f, stroke));
                    painter.Arc(bends[0], stroke, Angle.Degrees(90f), Angle.Degrees(270f));
                    painter.ClosePath();
                    painter.Fill();
                }
            }

            /// <summary>
            /// Lighting factor across a cylinder: the dot product of the surface normal (across,
            /// √(1 − across²)) with the light direction (−0.45, 0.89). It gives 0.89 at the centre
            /// and 0.45 at the left rim; the right rim clamps to 0. The peak, about 1, sits near
            /// across = −0.45. Clamping across keeps the square root real outside the radius.
            /// </summary>
            internal static float Lit(float x, float centre, float radius)
            {
                var across = Mathf.Clamp((x - centre) / radius, -1f, 1f);
                return Mathf.Clamp01(-0.45f * across + 0.89f * Mathf.Sqrt(1f - across * across));
            }

            /// <summary>
            /// One rod from left to right at height y. Layers: a dark outline, a vertical steel
            /// body, a horizontal darkening from Lit, a glint line near the top, a centre seam, and
            /// darkened ends. Shading uses centre and radius rather than the rod's own bounds, so a
            /// shortened rod is shaded as part of the whole ring.
            /// </summary>
            internal static void Rod(Painter2D painter, float left, float right, float y, float centre, float radius, bool dipLeft, bool dipRight)
            {
                // Rods narrower than half a pixel are skipped entirely.
                if (right - left < 0.5f) return;
                var box = new Rect(left, y - Thick / 2f, right - left, Thick);
                // Half the thickness gives capsule ends. A rod shorter than Thick uses half its
                // width instead, so the corners still fit.
                var corner = Mathf.Min(Thick, box.width) / 2f;

                painter.fillColor = new Color(0.04f, 0.04f, 0.05f, 0.9f);
                Round(painter, new Rect(box.x - 0.8f, box.y - 0.8f, box.width + 1.6f, box.height + 1.6f), corner + 0.8f);
                painter.Fill(FillRule.NonZero);

                painter.fillGradient = FillGradient.MakeLinearGradient(Steel, new Vector2(0f, box.yMin), new Vector2(0f, box.yMax), AddressMode.Clamp);
                Round(painter, box, corner);
                painter.Fill(FillRule.NonZero);

                // Seven samples, at t = 0, 1/6 … 1, set the shadow alpha to 0.72 × (1 − lit). With
                // centre mid-rod and radius half its width, the middle sample gets 0.72 × 0.11 ≈
                // 0.08 and the right end 0.72. Seven keys stay within Gradient's eight-key limit.
                var shading = new (float, Color)[7];
                for (var i = 0; i < 7; i++)
                {
                    var t = i / 6f;
                    var lit = Lit(Mathf.Lerp(box.xMin, box.xMax, t), centre, radius);
                    shading[i] = (t, new Color(0.02f, 0.02f, 0.03f, 0.72f * (1f - lit)));
                }
                painter.fillGradient = Linear(new Vector2(box.xMin, 0f), new Vector2(box.xMax, 0f), shading);
                Round(painter, box, corner);
                painter.Fill(FillRule.NonZero);

                // The glint centres on sweep = centre − 0.45r, where Lit peaks, and spans from
                // −0.55r to +0.85r around it, clipped 2 px inside the rod. The gradient keeps the
                // unclipped ends, so clipping trims the highlight rather than squeezing it. It is
                // skipped when 2 px or less remains.
                var sweep = centre - 0.45f * radius;
                var gxMin = Mathf.Max(box.xMin + 2f, sweep - 0.55f * radius);
                var gxMax = Mathf.Min(box.xMax - 2f, sweep + 0.85f * radius);
                if (gxMax - gxMin > 2f)
                {
                    painter.fillGradient = FillGradient.MakeLinearGradient(Glint, new Vector2(sweep - 0.55f * radius, 0f), new Vector2(sweep + 0.85f * radius, 0f), AddressMode.Clamp);
                    Round(painter, new Rect(gxMin, box.yMin + 1f, gxMax - gxMin, 1.6f), 0.8f);
                    painter.Fill(FillRule.NonZero);
                }

                // The seam appears only when the ring's centre lies more than 1 px inside the rod:
                // a dark 1 px line with a 0.8 px light line on its right.
                if (centre > box.xMin + 1f && centre < box.xMax - 1f)
                {
                    painter.fillColor = new Color(0.08f, 0.08f, 0.09f, 0.85f);
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(centre - 0.5f, box.yMin + 0.5f));
                    painter.LineTo(new Vector2(centre + 0.5f, box.yMin + 0.5f));
                    painter.LineTo(new Vector2(centre + 0.5f, box.yMax - 0.5f));
                    painter.LineTo(new Vector2(centre - 0.5f, box.yMax - 0.5f));
                    painter.ClosePath();
                    painter.Fill(FillRule.NonZero);

                    painter.fillColor = new Color(1f, 1f, 1f, 0.5f);
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(centre + 0.5f, box.yMin + 1f));
                    painter.LineTo(new Vector2(centre + 1.3f, box.yMin + 1f));
                    painter.LineTo(new Vector2(centre + 1.3f, box.yMax - 1.5f));
                    painter.LineTo(new Vector2(centre + 0.5f, box.yMax - 1.5f));
                    painter.ClosePath();
                    painter.Fill(FillRule.NonZero);
                }

                // Each flagged end darkens inward over tip = min(Thick − 1, width) pixels, 7 px at
                // full thickness, rounded to match the capsule end.
                foreach (var atLeft in new[] { true, false })
                {
                    if (atLeft ? !dipLeft : !dipRight) continue;
                    var from = atLeft ? box.xMin : box.xMax;
                    var tip = Mathf.Min(Thick - 1f, box.width);
                    var toward = atLeft ? tip : -tip;
                    painter.fillGradient = FillGradient.MakeLinearGradient(Dip, new Vector2(from, 0f), new Vector2(from + toward, 0f), AddressMode.Clamp);
                    Round(painter, new Rect(Mathf.Min(from, from + toward), box.yMin, tip, box.height), Mathf.Min(Thick, tip) / 2f);
                    painter.Fill(FillRule.NonZero);
                }
            }

            /// <summary>
            /// Vertical profile of the rod body, top to bottom. Rod uses it directly; RodView bakes
            /// it into a vertical strip.
            /// </summary>
            internal static readonly Gradient Steel = Ramp(
                (0f, new Color(0.46f, 0.46f, 0.47f, 1f)), (0.16f, new Color(1f, 1f, 0.98f, 1f)), (0.34f, new Color(0.8f, 0.8f, 0.79f, 1f)), (0.58f, new Color(0.3f, 0.3f, 0.31f, 1f)), (0.82f, new Color(0.56f, 0.54f, 0.5f, 1f)), (1f, new Color(0.16f, 0.16f, 0.17f, 1f)));

            /// <summary>
            /// Transparent at both ends, peaking at 0.4 of the span, which lines up with sweep in
            /// Rod and RodView.
            /// </summary>
            internal static readonly Gradient Glint = Ramp(
                (0f, new Color(1f, 1f, 1f, 0f)), (0.4f, new Color(1f, 1f, 1f, 0.95f)), (1f, new Color(1f, 1f, 1f, 0f)));

            /// <summary>
            /// Fades from 70% black at the rod end to clear.
            /// </summary>
            internal static readonly Gradient Dip = Ramp(
                (0f, new Color(0f, 0f, 0f, 0.7f)), (0.5f, new Color(0f, 0f, 0f, 0.25f)), (1f, new Color(0f, 0f, 0f, 0f)));

        }

        /// <summary>
        /// Element-built rods for one binder. Three RodView children stay hidden until Through
        /// supplies geometry and are re-laid whenever this element resizes. Hide hides them again
        /// without discarding them.
        /// </summary>
        public sealed class Threads : VisualElement
        {
            readonly RodView[] rods;

            public Threads()
            {
                pickingMode = PickingMode.Ignore;
                Cover(this);
                rods = new RodView[3];
                for (var i = 0; i < rods.Length; i++) { rods[i] = new RodView(); Add(rods[i]); }
                // Rod heights depend on contentRect, so each resize re-runs Lay with the stored
                // geometry.
                RegisterCallback<GeometryChangedEvent>(_ => Lay(), TrickleDown.NoTrickleDown);
            }

            public int Count => rods.Length;

            /// <summary>
            /// Edge and Hole are x positions in this element's space. The rods span from Edge to
            /// just past Hole.
            /// </summary>
            public float Edge { get; private set; }

            public float Hole { get; private set; }
            public float Centre { get; private set; }
            public float Radius { get; private set; }
            public bool Shown { get; private set; }

            /// <summary>
            /// Stores the geometry, marks the rods shown, and lays them out immediately. Later
            /// resizes reuse the stored values.
            /// </summary>
            public void Through(float edge, float hole, float centre, float radius)
            {
                Edge = edge;
                Hole = hole;
                Centre = centre;
                Radius = radius;
                Shown = true;
                Lay();
            }

            public void Hide() { Shown = false; Lay(); }

            void Lay()
            {
                var box = contentRect;
                // With no size yet (NaN or zero) or while hidden, every rod is turned off rather
                // than drawn at a bad size.
                if (!Shown || !(box.width > 0f) || !(box.height > 0f))
                {
                    foreach (var rod in rods) rod.style.display = DisplayStyle.None;
                    return;
                }

                // The rods extend 4.5 px, the radius of the holes Holes draws, past Hole, and the
                // dip goes on the hole end. Edge 100, Hole 140 gives a rod from 100 to 144.5
                // dipped on the right. Edge 100, Hole 60 gives 55.5 to 100, dipped on the left.
                var outward = Hole >= Edge;
                var beyond = outward ? Hole + 4.5f : Hole - 4.5f;
                var end = Mathf.Min(Edge, beyond);
                var far = Mathf.Max(Edge, beyond);
                for (var hole = 0; hole < rods.Length; hole++)
                {
                    // Same slice-centre formula as Rings and Holes, so equal heights put rods and
                    // holes on the same rows.
                    var y = box.yMin + box.height * (hole + 0.5f) / rods.Length;
                    rods[hole].Lay(end, far, y, Centre, Radius, !outward, outward);
                }
            }
        }

        /// <summary>
        /// Rebuilds Rod's painter layers from absolutely positioned child elements with background
        /// colours and shared baked textures. Lay only rewrites their positions, sizes and
        /// visibility.
        /// </summary>
        public sealed class RodView : VisualElement
        {
            /// <summary>
            /// Half-width, in units of radius, of the baked shading strip. It also equals the glint
            /// span of −0.55r to +0.85r, which is 1.4r.
            /// </summary>
            const float Span = 1.4f;

            /// <summary>
            /// Shared by every RodView: each texture is baked the first time a RodView is
            /// constructed and reused afterwards.
            /// </summary>
            static Texture2D steel, shading, glinting, dipLeftward, dipRightward;

            /// <summary>
            /// Children are added in declaration order, so each later part draws over the earlier
            /// ones, as in Rod's painting order.
            /// </summary>
            readonly VisualElement edge = Part();
            readonly VisualElement body = Part();
            readonly VisualElement shade = Part();
            readonly VisualElement glint = Part();
            readonly VisualElement seam = Part();
            readonly VisualElement seamLight = Part();
            readonly VisualElement dip = Part();

            public RodView()
            {
                pickingMode = PickingMode.Ignore;
                Cover(this);
                steel = steel ?? Baked(Rings.Steel, reversed: false, down: true);
                shading = shading ?? Shading();
                glinting = glinting ?? Baked(Rings.Glint, reversed: false, down: false);
                dipLeftward = dipLeftward ?? Baked(Rings.Dip, reversed: false, down: false);
                dipRightward = dipRightward ?? Baked(Rings.Dip, reversed: true, down: false);

                edge.style.backgroundColor = new StyleColor(new Color(0.04f, 0.04f, 0.05f, 0.9f));
                Image(body, steel);
                Image(shade, shading);
                Image(glint, glinting);
                seam.style.backgroundColor = new StyleColor(new Color(0.08f, 0.08f, 0.09f, 0.85f));
                seamLight.style.backgroundColor = new StyleColor(new Color(1f, 1f, 1f, 0.5f));
                Add(edge); Add(body); Add(shade); Add(glint); Add(seam); Add(seamLight); Add(dip);
            }

            /// <summary>
            /// Positions every layer for a rod from left to right at height y. centre and radius
            /// place the shading, glint and seam as they would fall on the full ring.
            /// </summary>
            public void Lay(float left, float right, float y, float centre, float radius, bool dipLeft, bool dipRight)
            {
                // Too short to draw, so the whole rod is hidden; a later valid call turns it back
                // on.
                if (right - left < 0.5f) { style.display = DisplayStyle.None; return; }
                style.display = DisplayStyle.Flex;
                var box = new Rect(left, y - Rings.Thick / 2f, right - left, Rings.Thick);
                var corner = Mathf.Min(Rings.Thick, box.width) / 2f;

                Place(edge, new Rect(box.x - 0.8f, box.y - 0.8f, box.width + 1.6f, box.height + 1.6f), corner + 0.8f);
                Place(body, box, corner);
                Place(shade, box, corner);

                // The shading strip is 2 × Span × radius wide and centred on the ring centre. Its
                // offset is relative to this part's left. With centre 200 and radius 50 the strip
                // is 140 px wide from x = 130; on a rod starting at 180 it is shifted −50.
                var darkens = centre - Span * radius;
                shade.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(new Length(Span * 2f * radius), new Length(100f, LengthUnit.Percent)));
                shade.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Left, new Length(darkens - box.x)));

                var sweep = centre - 0.45f * radius;
                var gxMin = Mathf.Max(box.xMin + 2f, sweep - 0.55f * radius);
                var gxMax = Mathf.Min(box.xMax - 2f, sweep + 0.85f * radius);
                glint.style.display = gxMax - gxMin > 2f ? DisplayStyle.Flex : DisplayStyle.None;
                Place(glint, new Rect(gxMin, box.yMin + 1f, gxMax - gxMin, 1.6f), 0.8f);
                // Sized to the full glint span and offset from the clipped left edge, so clipping
                // hides part of the highlight without rescaling it.
                glint.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(new Length(Span * radius), new Length(100f, LengthUnit.Percent)));
                glint.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Left, new Length(sweep - 0.55f * radius - gxMin)));

                // Same inside-by-1-px test as Rod; the seam lines share one visibility setting.
                var underHole = centre > box.xMin + 1f && centre < box.xMax - 1f;
                seam.style.display = underHole ? DisplayStyle.Flex : DisplayStyle.None;
                seamLight.style.display = seam.style.display;
                Place(seam, new Rect(centre - 0.5f, box.yMin + 0.5f, 1f, Rings.Thick - 1f), 0f);
                Place(seamLight, new Rect(centre + 0.5f, box.yMin + 1f, 0.8f, Rings.Thick - 2.5f), 0f);

                // Only one dip element exists. When both flags are set, dipAt and the texture both
                // take the left branch. Threads always passes exactly one.
                dip.style.display = dipLeft || dipRight ? DisplayStyle.Flex : DisplayStyle.None;
                var tip = Mathf.Min(Rings.Thick - 1f, box.width);
                var dipAt = dipLeft ? box.xMin : box.xMax - tip;
                Place(dip, new Rect(dipAt, box.yMin, tip, box.height), Mathf.Min(Rings.Thick, tip) / 2f);
                // The leftward strip is dark at its left texel, which fits a dip at the rod's left
                // end; the reversed strip suits the right end.
                Image(dip, dipLeft ? dipLeftward : dipRightward);
            }

            /// <summary>
            /// Bakes Rod's shading in radius units: offsets from −1.4 to +1.4 with centre 0 and
            /// radius 1. Texel 0 sits near −1.39, clamps to −1, and gets alpha 0.72 × 0.55 ≈ 0.40;
            /// the middle texel gets about 0.08.
            /// </summary>
            static Texture2D Shading()
            {
                var ramp = new Texture2D(256, 1, TextureFormat.RGBA32, false)
                {
                    name = "Ring rod shading", hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                };
                var pixels = new Color[256];
                for (var i = 0; i < 256; i++)
                {
                    var offset = Mathf.Lerp(-Span, Span, (i + 0.5f) / 256f);
                    pixels[i] = new Color(0.02f, 0.02f, 0.03f, 0.72f * (1f - Rings.Lit(offset, 0f, 1f)));
                }
                ramp.SetPixels(pixels);
                ramp.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return ramp;
            }

            /// <summary>
            /// Parts ignore picks and are absolutely placed, so Place alone decides where they sit.
            /// </summary>
            static VisualElement Part() { var part = new VisualElement { pickingMode = PickingMode.Ignore }; part.style.position = Position.Absolute; return part; }

            static void Image(VisualElement part, Texture2D texture)
            {
                part.style.backgroundImage = new StyleBackground(texture);
                part.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(new Length(100f, LengthUnit.Percent), new Length(100f, LengthUnit.Percent)));
                part.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
            }

            /// <summary>
            /// Sets the part's box in its parent's coordinates and rounds all four corners equally;
            /// a corner of 0 gives square edges.
            /// </summary>
            static void Place(VisualElement part, Rect box, float corner)
            {
                part.style.left = box.x;
                part.style.top = box.y;
                part.style.width = box.width;
                part.style.height = box.height;
                part.style.borderTopLeftRadius = corner;
                part.style.borderTopRightRadius = corner;
                part.style.borderBottomLeftRadius = corner;
                part.style.borderBottomRightRadius = corner;
            }
        }

        /// <summary>
        /// Three punched holes down one side, HoleInset from the chosen edge, on the same rows as
        /// the rods. Each is a dark disc of radius 4.5 with a faint rim highlight.
        /// </summary>
        public sealed class Holes : VisualElement
        {
            public Holes()
            {
                pickingMode = PickingMode.Ignore;
                Cover(this);
                generateVisualContent += Draw;
            }

            /// <summary>True on the left-hand binder.</summary>
            public bool Left { get; set; } = true;

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                if (!(box.width > 0f) || !(box.height > 0f)) return;
                var painter = context.painter2D;
                var centre = Left ? box.xMin + Rings.HoleInset : box.xMax - Rings.HoleInset;
                // Fixed at three, the same as the rod count Threads creates.
                const int holes = 3;
                for (var hole = 0; hole < holes; hole++)
                {
                    var y = box.yMin + box.height * (hole + 0.5f) / holes;
                    painter.fillColor = new Color(0.02f, 0.01f, 0.01f, 0.85f);
                    painter.BeginPath();
                    painter.Arc(new Vector2(centre, y), 4.5f, Angle.Degrees(0f), Angle.Degrees(360f));
                    painter.Fill(FillRule.NonZero);

                    painter.strokeColor = new Color(1f, 1f, 1f, 0.22f);
                    painter.lineWidth = 1f;
                    painter.BeginPath();
                    // y grows downward, so 200° to 340° traces the upper rim, where light would
                    // catch.
                    painter.Arc(new Vector2(centre, y), 5.5f, Angle.Degrees(200f), Angle.Degrees(340f));
                    painter.Stroke();
                }
            }
        }

        /// <summary>
        /// Two slanted light streaks computed in the page's coordinates and converted back to this
        /// overlay's. The streaks stay fixed to the page wherever the overlay sits over it.
        /// </summary>
        public sealed class Gloss : VisualElement
        {
            readonly VisualElement page;

            public Gloss(VisualElement page)
            {
                this.page = page;
                pickingMode = PickingMode.Ignore;
                Cover(this);
                generateVisualContent += Draw;
            }

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                var sheet = page.contentRect;
                // Both this overlay and the page must have a real size; NaN before layout also
                // fails these tests.
                if (!(box.width > 0f) || !(box.height > 0f) || !(sheet.width > 0f) || !(sheet.height > 0f)) return;

                // This element's local origin expressed in the page's space. Band subtracts it to
                // turn page positions into local ones.
                var offset = this.ChangeCoordinatesTo(page, Vector2.zero);
                var painter = context.painter2D;

                Band(painter, box, sheet, offset, at: 0.20f, wide: 0.17f, alpha: 0.11f);
                Band(painter, box, sheet, offset, at: 0.50f, wide: 0.05f, alpha: 0.07f);
            }

            /// <summary>
            /// Parallelogram that shifts left by 0.45 px for each pixel down, since axis / height
            /// is always 0.45. On a 600×800 page with at = 0.2 and origin (0, 0), the band crosses
            /// the top at x = 120, is 102 px wide, and has moved to x = −240 by y = 800.
            /// </summary>
            static void Band(Painter2D painter, Rect box, Rect sheet, Vector2 origin, float at, float wide, float alpha)
            {
                var axis = sheet.height * 0.45f;
                var end = sheet.width * at - origin.x;
                var width = sheet.width * wide;
                var slope = axis / sheet.height;
                var yMin = box.yMin;
                var yMax = box.yMax;
                var left = end - (yMin + origin.y) * slope;
                var right = end - (yMax + origin.y) * slope;

                // Mirror addressing reflects the ramp past left + width/2, so across one band
                // width the alpha rises to its peak mid-band and falls back, measured along the
                // top row.
                painter.fillGradient = Linear(new Color(1, 1, 1, 0f), new Color(1, 1, 1, alpha),
                    new Vector2(left, yMin), new Vector2(left + width / 2f, yMin), AddressMode.Mirror);

                // The top-right corner is the band's rightmost point and the bottom-left its
                // leftmost. This test skips bands lying wholly left or right of the box.
                if (left + width <= box.xMin || right >= box.xMax) return;

                painter.BeginPath();
                painter.MoveTo(new Vector2(left, yMin));
                painter.LineTo(new Vector2(left + width, yMin));
                painter.LineTo(new Vector2(right + width, yMax));
                painter.LineTo(new Vector2(right, yMax));
                painter.ClosePath();
                painter.Fill(FillRule.NonZero);
            }
        }

        /// <summary>
        /// Page-turn overlay whose opacity follows Amount. Even shows a flat dark wash. Otherwise a
        /// shade fades away from the spine side, with a lit strip on the opposite edge. Dress
        /// restyles the children only when Even or SpineLeft actually changes.
        /// </summary>
        public sealed class TurnShade : VisualElement
        {
            /// <summary>
            /// Baked once by the first TurnShade and shared; later constructors still build the
            /// ramps but keep the existing textures.
            /// </summary>
            static Texture2D fromLeft, fromRight, litRight, litLeft;

            readonly VisualElement shade, lit;
            float amount;
            bool even;
            bool spineLeft = true;

            public TurnShade()
            {
                pickingMode = PickingMode.Ignore;
                Cover(this);
                // Marks this element for frequent colour changes, which setting Amount's opacity
                // produces.
                usageHints = UsageHints.DynamicColor;
                // Invisible until Amount is set above zero.
                style.opacity = 0f;

                var falling = BinderArt.Ramp((0f, new Color(0f, 0f, 0f, 0.62f)), (0.55f, new Color(0f, 0f, 0f, 0.30f)), (1f, new Color(0f, 0f, 0f, 0.12f)));
                // This local shadows the lit field, hence the explicit this.lit below.
                var lit = BinderArt.Ramp((0f, new Color(1f, 0.96f, 0.88f, 0.28f)), (1f, new Color(1f, 0.96f, 0.88f, 0f)));
                fromLeft = fromLeft ?? BinderArt.Baked(falling, false, false);
                fromRight = fromRight ?? BinderArt.Baked(falling, true, false);
                litRight = litRight ?? BinderArt.Baked(lit, true, false);
                litLeft = litLeft ?? BinderArt.Baked(lit, false, false);

                shade = new VisualElement { name = "shade-deep", pickingMode = PickingMode.Ignore };
                Cover(shade);
                BinderArt.Stretch(shade);
                Add(shade);

                this.lit = new VisualElement { name = "shade-lit", pickingMode = PickingMode.Ignore };
                this.lit.style.position = Position.Absolute;
                this.lit.style.top = 0;
                this.lit.style.bottom = 0;
                // A quarter of the width, but never more than 14 px.
                this.lit.style.width = new Length(25f, LengthUnit.Percent);
                this.lit.style.maxWidth = 14f;
                BinderArt.Stretch(this.lit);
                BinderArt.Round(this.lit, 4f);
                Add(this.lit);

                // Applies the starting state, Even off and spine on the left, before any setter
                // runs.
                Dress();
            }

            public float Amount
            {
                get => amount;
                // Clamped to 0–1 and written straight to opacity: 1.3 becomes 1 and −0.2 becomes
                // 0.
                set { amount = Mathf.Clamp01(value); style.opacity = amount; }
            }

            public bool SpineLeft
            {
                get => spineLeft;
                set { if (spineLeft != value) { spineLeft = value; Dress(); } }
            }

            public bool Even
            {
                get => even;
                set { if (even != value) { even = value; Dress(); } }
            }

            void Dress()
            {
                // The even wash drops the image, squares the corners and hides the lit strip; the
                // else path restores all three.
                if (even)
                {
                    shade.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                    shade.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
                    BinderArt.Round(shade, 0f);
                    lit.style.display = DisplayStyle.None;
                    return;
                }
                shade.style.backgroundColor = Color.clear;
                // The unreversed falling strip is darkest at its left texel, so with the spine on
                // the left the shade is deepest against the spine. The lit strip goes on the far
                // edge, with its reversed ramp brightest at that outer edge.
                shade.style.backgroundImage = new StyleBackground(spineLeft ? fromLeft : fromRight);
                BinderArt.Round(shade, 4f);
                lit.style.display = DisplayStyle.Flex;
                lit.style.backgroundImage = new StyleBackground(spineLeft ? litRight : litLeft);
                // The side that is not anchored is set to auto; otherwise an anchor left over from
                // the other orientation would stretch the strip across.
                lit.style.left = spineLeft ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0f);
                lit.style.right = spineLeft ? new StyleLength(0f) : new StyleLength(StyleKeyword.Auto);
            }
        }

        /// <summary>
        /// Shadow strip cast beside an edge, dark at the edge and fading over reach pixels. Cast
        /// sets its side, span and strength in one call.
        /// </summary>
        public sealed class CastShadow : VisualElement
        {
            public const float Longest = 70f;

            static Texture2D towardRight, towardLeft;

            float amount;
            bool fallsRight = true;

            public CastShadow()
            {
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.top = 0;
                usageHints = UsageHints.DynamicColor;
                style.opacity = 0f;

                var falling = BinderArt.Ramp((0f, new Color(0f, 0f, 0f, 0.55f)), (1f, new Color(0f, 0f, 0f, 0f)));
                // towardRight is dark at its left texel and fades rightward; towardLeft is the
                // reverse.
                towardRight = towardRight ?? BinderArt.Baked(falling, false, false);
                towardLeft = towardLeft ?? BinderArt.Baked(falling, true, false);

                // Stretching makes the ramp span whatever width Cast assigns.
                BinderArt.Stretch(this);
                style.backgroundImage = new StyleBackground(towardRight);
            }

            public float Amount
            {
                get => amount;
                set { amount = Mathf.Clamp01(value); style.opacity = amount; }
            }

            public bool FallsRight
            {
                get => fallsRight;
                set { if (fallsRight != value) { fallsRight = value; style.backgroundImage = new StyleBackground(value ? towardRight : towardLeft); } }
            }

            /// <summary>
            /// Falling right, the strip starts at edge and runs reach pixels right. Otherwise it
            /// ends at edge. With edge 300, reach 40 and right false it spans 260–300, darkest at x
            /// = 300. amount is clamped by Amount.
            /// </summary>
            public void Cast(float edge, float reach, bool right, float amount)
            {
                FallsRight = right;
                style.left = right ? edge : edge - reach;
                style.width = reach;
                Amount = amount;
            }
        }

        /// <summary>
        /// Wooden shelf: a lighter top face over the upper 32% of the height, a darker front face
        /// below, and a warm highlight along the top edge.
        /// </summary>
        public sealed class Plank : VisualElement
        {
            public Plank()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                if (!(box.width > 0f) || !(box.height > 0f)) return;
                var painter = context.painter2D;

                // A 50 px tall plank gets a 16 px top face.
                var mid = box.height * 0.32f;

                painter.fillGradient = Linear(new Color(0.55f, 0.36f, 0.2f), new Color(0.38f, 0.23f, 0.12f),
                    new Vector2(0, box.yMin), new Vector2(0, box.yMin + mid), AddressMode.Clamp);
                Quad(painter, new Rect(box.xMin, box.yMin, box.width, mid));
                painter.Fill(FillRule.NonZero);

                painter.fillGradient = Linear(new Color(0.30f, 0.17f, 0.08f), new Color(0.16f, 0.08f, 0.04f),
                    new Vector2(0, box.yMin + mid), new Vector2(0, box.yMax), AddressMode.Clamp);
                Quad(painter, new Rect(box.xMin, box.yMin + mid, box.width, box.height - mid));
                painter.Fill(FillRule.NonZero);

                painter.strokeColor = new Color(1f, 0.82f, 0.55f, 0.35f);
                painter.lineWidth = 1f;
                painter.BeginPath();
                // The half-pixel offset centres the 1 px line on a pixel row so it stays crisp.
                painter.MoveTo(new Vector2(box.xMin, box.yMin + 0.5f));
                painter.LineTo(new Vector2(box.xMax, box.yMin + 0.5f));
                painter.Stroke();
            }

            /// <summary>
            /// Builds a closed rectangle path; the caller fills it.
            /// </summary>
            static void Quad(Painter2D painter, Rect r)
            {
                painter.BeginPath();
                painter.MoveTo(new Vector2(r.xMin, r.yMin));
                painter.LineTo(new Vector2(r.xMax, r.yMin));
                painter.LineTo(new Vector2(r.xMax, r.yMax));
                painter.LineTo(new Vector2(r.xMin, r.yMax));
                painter.ClosePath();
            }
        }

        /// <summary>
        /// Round badge with a downward chevron. The chevron takes the element's resolved text
        /// colour, so styles set through color recolour it.
        /// </summary>
        public sealed class MoreBelow : VisualElement
        {
            public MoreBelow()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                if (!(box.width > 0f) || !(box.height > 0f)) return;
                var painter = context.painter2D;
                var centre = box.center;
                // Half the shorter side keeps the disc inside a non-square box.
                var rx = Mathf.Min(box.width, box.height) / 2f;

                painter.fillColor = new Color(0.03f, 0.02f, 0.01f, 0.75f);
                painter.BeginPath();
                painter.Arc(centre, rx, Angle.Degrees(0f), Angle.Degrees(360f));
                painter.Fill(FillRule.NonZero);

                painter.strokeColor = resolvedStyle.color;
                // Scales with size but never thinner than 2 px: rx = 20 gives 3.2.
                painter.lineWidth = Mathf.Max(2f, rx * 0.16f);
                painter.lineCap = LineCap.Round;
                painter.lineJoin = LineJoin.Round;
                painter.BeginPath();
                // y grows downward, so the middle point at +0.26r sits below the two arms and the
                // chevron points down.
                painter.MoveTo(centre + new Vector2(-rx * 0.42f, -rx * 0.16f));
                painter.LineTo(centre + new Vector2(0f, rx * 0.26f));
                painter.LineTo(centre + new Vector2(rx * 0.42f, -rx * 0.16f));
                painter.Stroke();
            }
        }
    }
}
