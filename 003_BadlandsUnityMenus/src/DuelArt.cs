using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using static Badlands.Unity.Presentation.CardArt;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The face-off panel's card art inside the tile's bevelled outline, under a scrim and a fade.
    ///
    /// <para>
    /// Three passes share one band mesh:
    /// </para>
    /// <list type="number">
    /// <item><description>the art, scaled to cover the panel, or the empty tone while there is
    /// none;</description></item>
    /// <item><description>the scrim above it, a tokenised colour at its own opacity; and</description></item>
    /// <item><description>the fade on top, anchored on the caption's top edge and darkening
    /// toward the panel's foot.</description></item>
    /// </list>
    /// </summary>
    internal sealed class DuelArt : CutLayer
    {
        /// <summary>
        /// The art is drawn 8% larger than it needs to be to cover the panel.
        /// </summary>
        internal const float Overscan = 1.08f;
        internal const float SubjectLine = 0.32f;
        internal const float SubjectAt = 0.4f;
        internal const float FadeAbove = 46f;
        internal const float FadeBelow = 6f;
        internal const int Rows = 24;

        private static readonly CustomStyleProperty<Color> ScrimProperty = new CustomStyleProperty<Color>("--cut-scrim");
        private static readonly CustomStyleProperty<Color> FadeMidProperty = new CustomStyleProperty<Color>("--cut-fade-mid");
        private static readonly CustomStyleProperty<Color> FadeFootProperty = new CustomStyleProperty<Color>("--cut-fade-foot");
        private static readonly CustomStyleProperty<Color> EmptyProperty = new CustomStyleProperty<Color>("--cut-empty");

        private Color? scrim, fadeMid, fadeFoot, empty;
        private Texture2D texture;
        private string shownDeck;
        private CatalogueEntry shownCard;
        private string shownTier;
        /// <summary>
        /// A ticket bumped on every new request, so an older load that arrives late is released
        /// instead of shown.
        /// </summary>
        private int asked;

        // NaN until the host has measured the caption; until then the fade centres on half the
        // panel's height.
        private float captionTop = float.NaN;

        internal DuelArt() : base("duel-art", "mm-duel-art")
        {
            // A resize can change the art tier, so the art is reloaded for the new height.
            RegisterCallback<GeometryChangedEvent>(_ => Reload());
            // Leaving the panel voids any pending load and drops the texture; clearing the tier
            // makes the next reload fetch again.
            RegisterCallback<DetachFromPanelEvent>(_ => { asked++; shownTier = null; Swap(null); });
        }

        /// <summary>The card whose art is shown, or null while it is still loading.</summary>
        internal CatalogueEntry Card => shownCard;

        /// <summary>The texture actually in use, once its request has arrived.</summary>
        internal Texture2D Texture => texture;

        /// <summary>
        /// The caption's top edge, panel-relative, on which the fade is anchored so it lands where
        /// the caption is at every size. A NaN top falls back to half the panel's height.
        /// </summary>
        internal float CaptionTop
        {
            get => captionTop;
            set
            {
                // A NaN never equals anything, so setting NaN again still repaints.
                if (Mathf.Approximately(captionTop, value)) return;
                captionTop = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Shows a card's art. The art is requested at the tier this panel's own height resolves
        /// to, so a phone does not fetch the size a desktop panel shows. The same deck and card
        /// keep what is on screen; a card of null clears the mesh.
        /// </summary>
        internal void Show(string deck, CatalogueEntry card)
        {
            // Compared by reference, so an equal but different entry object still reloads.
            if (string.Equals(deck, shownDeck, StringComparison.Ordinal) && ReferenceEquals(card, shownCard)) return;

            shownDeck = deck;
            shownCard = card;
            shownTier = null;
            asked++;
            Reload();

            // Reload returned early for a null card, so the texture is cleared here.
            if (card == null) Swap(null);
        }

        private void Reload()
        {
            if (shownCard == null) return;

            float height = layout.height;
            // The tier is picked from physical pixels; a height not yet laid out counts as zero.
            string tier = CardArt.TierFor(float.IsNaN(height) ? 0 : Mathf.CeilToInt(height * scaledPixelsPerPoint));
            // The same tier keeps the texture on screen, so resizes within a tier fetch nothing.
            if (string.Equals(tier, shownTier, StringComparison.Ordinal)) return;

            shownTier = tier;
            var ticket = ++asked;
            var request = Load(ArtResource(shownCard, tier), arrived =>
            {
                if (ticket != asked) { Release(arrived.Texture); return; }
                Swap(arrived.Texture);
            });
            // The request may already hold a texture, possibly null while loading, and it replaces
            // what is shown at once.
            Swap(request.Texture);
        }

        private void Swap(Texture2D next)
        {
            // The old texture is released before the new one is kept, so each load is released
            // exactly once.
            Release(texture);
            texture = next;
            MarkDirtyRepaint();
        }

        protected override void Resolve(ICustomStyle custom)
        {
            scrim = Read(custom, ScrimProperty);
            fadeMid = Read(custom, FadeMidProperty);
            fadeFoot = Read(custom, FadeFootProperty);
            empty = Read(custom, EmptyProperty);
        }

        protected override void Draw(MeshGenerationContext context)
        {
            float wide = contentRect.width, tall = contentRect.height;

            // A hidden layer has no size yet, and a span no wider than its corners draws nothing.
            if (!scrim.HasValue || !fadeMid.HasValue || !fadeFoot.HasValue || !empty.HasValue
                || float.IsNaN(wide) || float.IsNaN(tall) || wide <= Chamfer * 2f || tall <= Chamfer * 2f)
                return;

            // The fade's centre: the caption's measured top edge where the host has pushed one,
            // half the panel's height otherwise.
            float caption = float.IsNaN(captionTop) ? tall * 0.5f : Mathf.Clamp(captionTop, Chamfer, tall);

            List<float> cuts = CardCuts(tall, caption);
            int spans = cuts.Count - 1;

            // The art is requested at the tier this panel's size implies, so its texture is
            // that size's by construction and drawn whole. The fallback draws the empty tone
            // over the same rows.
            if (texture != null && texture.width > 0 && texture.height > 0)
            {
                MeshWriteData art = context.Allocate(spans * 4, spans * 6, texture);
                // Texture coordinates map the cropped image into the atlas region UI Toolkit
                // assigned, flipped vertically because texture v runs upward.
                Crop(wide, tall, out Rect image);
                Rect atlas = art.uvRegion;

                Pass(art, cuts, wide, tall, y =>
                        (Color.white, Masked(y, tall, caption).image),
                    (x, y) => new Vector2(atlas.xMin + (x - image.xMin) / image.width * atlas.width,
                                          atlas.yMin + (1f - (y - image.yMin) / image.height) * atlas.height));
            }
            else
            {
                // With no texture the empty tone takes the image's share, so the layers above are
                // unchanged.
                Pass(context.Allocate(spans * 4, spans * 6), cuts, wide, tall, y => (empty.Value, Masked(y, tall, caption).image), null);
            }

            // The scrim, at its share of each row.
            Pass(context.Allocate(spans * 4, spans * 6), cuts, wide, tall,
                y => (Opaque(scrim.Value), Masked(y, tall, caption).scrim), null);

            // The fade on top, at its share of each row.
            Pass(context.Allocate(spans * 4, spans * 6), cuts, wide, tall,
                y => (Opaque(Fade(y, tall, caption).colour), Masked(y, tall, caption).outside), null);
        }

        private (float image, float scrim, float outside) Masked(float y, float tall, float caption)
        {
            float mask = Mask(y, tall, caption);
            var (colour, alpha) = Fade(y, tall, caption);
            // The fade's strength at this row, its colour alpha times its ramp.
            float art = Mathf.Clamp01(colour.a * alpha);
            float s = Mathf.Clamp01(scrim.Value.a);

            // The image, the scrim and the fade as complementary shares of each row, so no layer
            // subtracts what another drew.
            float visible = 1f - mask * art;
            // Example: mask 1, fade 0 and scrim alpha 0.4 give an image share of 0.6 and a scrim
            // share of 0.4 of what the image left.
            float outside = visible - mask * (1f - art) * s;
            // Each share is divided by what remains under it, because later passes blend over
            // earlier ones; near zero the share falls back to one.
            float image = outside > 0.0001f ? Mathf.Clamp01(mask * (1f - art) * (1f - s) / outside) : 1f;
            float scrimShare = visible > 0.0001f ? Mathf.Clamp01(mask * (1f - art) * s / visible) : 1f;
            return (image, scrimShare, mask * art);
        }

        private static Color Opaque(Color colour) { colour.a = 1f; return colour; }

        /// <summary>
        /// Scales the art to cover the panel, centred horizontally and placed so its subject line
        /// lands at <see cref="SubjectAt"/> of the panel's height without leaving an edge.
        /// </summary>
        private void Crop(float wide, float tall, out Rect image)
        {
            // Cover scaling: the larger ratio fills both sides, then Overscan enlarges it.
            float scale = Math.Max(wide / texture.width, tall / texture.height) * Overscan;
            float pw = texture.width * scale, ph = texture.height * scale;

            float left = (wide - pw) / 2f;
            // Clamped between tall - ph and zero so the image never leaves a gap at the top or
            // bottom.
            float top = Mathf.Clamp(SubjectAt * tall - SubjectLine * ph, tall - ph, 0f);

            image = new Rect(left, top, pw, ph);
        }

        private (Color colour, float alpha) Fade(float y, float tall, float caption)
        {
            // The ramp runs linearly from FadeAbove above the caption to FadeBelow below it.
            float start = caption - FadeAbove;
            float stop = caption + FadeBelow;

            // Above the ramp the fade is fully transparent.
            if (y <= start) return (fadeMid.Value, 0f);

            if (y <= stop)
                return (fadeMid.Value, (y - start) / (stop - start));

            // Below the ramp the colour moves from the mid tone to the foot tone, reaching it at
            // the panel's foot.
            float t = tall > stop ? Mathf.Clamp01((y - stop) / (tall - stop)) : 1f;
            return (Color.Lerp(fadeMid.Value, fadeFoot.Value, t), 1f);
        }

        private static float Mask(float y, float tall, float caption)
            => y <= caption || tall <= caption ? 1f : 1f - Mathf.Clamp01((y - caption) / (tall - caption));

        /// <summary>
        /// Band boundaries, with the bevel's, the fade's and the caption's edges forced in exactly
        /// and the gaps between them split into rows no taller than a twenty-fourth of the panel.
        /// </summary>
        private static List<float> CardCuts(float tall, float caption)
        {
            List<float> cuts = new List<float> { Inset, Chamfer - Inset, caption - FadeAbove, caption, caption + FadeBelow, tall };
            // Cuts outside the panel are dropped, since a caption near the top can put the fade's
            // start above it.
            cuts.RemoveAll(y => y < Inset || y > tall);
            cuts.Sort();

            // Example: a 240-tall panel gives rows no taller than 10, so a gap of 25 becomes three
            // rows of about 8.33.
            float grid = tall / Rows;
            List<float> merged = new List<float>();
            for (int i = 0; i < cuts.Count; i++)
            {
                // Cuts within a hundredth of each other are merged, so no band collapses to zero
                // height.
                if (merged.Count > 0 && cuts[i] - merged[merged.Count - 1] < 0.01f) continue;

                // A long gap is split into even rows, so the gradients stay smooth along it.
                if (merged.Count > 0)
                {
                    float previous = merged[merged.Count - 1];
                    int rows = Mathf.CeilToInt((cuts[i] - previous) / grid);
                    for (int row = 1; row < rows; row++)
                        merged.Add(previous + (cuts[i] - previous) * row / rows);
                }

                merged.Add(cuts[i]);
            }
            return merged;
        }

        /// <summary>One gradient's quads, one shade per corner row, the same mesh each pass.</summary>
        private static void Pass(MeshWriteData mesh, List<float> rows, float wide, float tall,
            Func<float, (Color colour, float alpha)> shade, Func<float, float, Vector2> uv)
        {
            for (int band = 0; band < rows.Count - 1; band++)
            {
                float top = rows[band], bottom = rows[band + 1];
                // The art ignores any lower-right cut, so each band is only bevelled at the
                // top-left.
                Corner(mesh, Left(top), top, shade, uv);
                Corner(mesh, Right(top, wide, tall, cutBelow: false), top, shade, uv);
                Corner(mesh, Right(bottom, wide, tall, cutBelow: false), bottom, shade, uv);
                Corner(mesh, Left(bottom), bottom, shade, uv);
            }

            Quads(mesh, rows.Count - 1);
        }

        private static void Corner(MeshWriteData mesh, float x, float y, Func<float, (Color colour, float alpha)> shade,
            Func<float, float, Vector2> uv)
        {
            // Shade depends only on the row, so both corners on a boundary share one colour and
            // the gradient runs vertically.
            var (colour, alpha) = shade(y);
            mesh.SetNextVertex(Point(new Vector2(x, y), colour, alpha, uv == null ? Vector2.zero : uv(x, y)));
        }
    }
}
