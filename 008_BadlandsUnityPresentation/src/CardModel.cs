using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Badlands.Unity.Presentation.LiveCard;

namespace Badlands.Unity.Presentation
{
    // A presented card has three surfaces: the front, which faces -z, the
    // back, which faces +z, and the sides, which show the back's texture or,
    // where the back has none, the card's side colour.
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class CardModel : MonoBehaviour
    {
        private const string UnlitShader = "Badlands/Card Unlit";
        private const string LiveFrontShader = "Badlands/Live Card Front";
        private const string LiveHoloShader = "Badlands/Live Card Holo";

        private const int FaceSurface = 0;
        private const int BackSurface = 1;
        private const int SidesSurface = 2;
        private const int SurfaceCount = 3;

        /// <summary>
        /// The Geometry and Transparent values match Unity's built-in render queues. The two
        /// carried queues sit above both, sides first, so a prioritised card's faces are drawn over
        /// its own sides.
        /// </summary>
        private const int Geometry = 2000;
        private const int Transparent = 3000;
        private const int CarriedSides = 4000;
        private const int CarriedRest = 4001;

        /// <summary>
        /// Property ids are looked up once and shared by every card.
        /// </summary>
        private static readonly int Marked = UnityEngine.Shader.PropertyToID("_LiveMarked");
        private static readonly int Opacity = UnityEngine.Shader.PropertyToID("_Alpha");
        private static readonly int SourceBlend = UnityEngine.Shader.PropertyToID("_SrcBlend");
        private static readonly int DestinationBlend = UnityEngine.Shader.PropertyToID("_DstBlend");
        private static readonly int DepthWrite = UnityEngine.Shader.PropertyToID("_ZWrite");
        private static readonly int DepthTest = UnityEngine.Shader.PropertyToID("_ZTest");

        private CardEntity card;
        private DuelPresenter board;
        private MeshFilter shape;
        private MeshRenderer surfaces;
        private BoxCollider box;
        private Material[] materials;
        private LiveCardFace live;
        private LiveCardCache cache;

        private LiveCardDrawing liveDrawing;

        /// <summary>
        /// Reading this property paints the card and may rebuild its mesh first.
        /// </summary>
        public UnityEngine.Mesh Mesh { get { BringUpToDate(); return mesh; } }
        public IReadOnlyList<Material> Materials { get { BringUpToDate(); return materials; } }

        public LiveCardCache LiveCache { get { BringUpToDate(); return cache; } }

        // Handed on to the live cache whenever there is one.
        public LiveCardDrawing LiveDrawing
        {
            get { return liveDrawing; }
            set
            {
                liveDrawing = value;
                if (cache != null) cache.Drawing = value;
            }
        }

        /// <summary>
        /// A copy is counted once however often it is added. It is registered with the live cache
        /// now if there is one, or when one is made.
        /// </summary>
        public void AlsoDrawnBy(Renderer copy)
        {
            if (!copies.Contains(copy)) copies.Add(copy);
            if (cache != null) LiveCardViews.Add(copy, cache);
        }
        public LiveCardFace Live { get { BringUpToDate(); return live; } }

        internal void Draws(CardEntity shown, DuelPresenter presenter)
        {
            card = shown;
            board = presenter;
            shape = GetComponent<MeshFilter>();
            surfaces = GetComponent<MeshRenderer>();
            box = GetComponent<BoxCollider>();
            BringUpToDate();
        }

        internal void Repaint()
        {
            BringUpToDate();

            if (card.Highlight != null) card.Highlight.Refresh();
            if (card.Readout != null) card.Readout.Refresh();
        }

        private void OnDestroy()
        {
            // The mesh and materials belong to this card alone, so they go with it.
            if (mesh != null) DuelPresenter.Retire(mesh);

            if (cache != null) { LiveCardViews.Remove(cache); cache.Dispose(); cache = null; }

            if (materials == null) return;
            foreach (Material material in materials) DuelPresenter.Retire(material);
        }

        // A brightness the sides' colour is multiplied by.
        private float edgeShade = 1f;

        public float EdgeShade
        {
            get { return edgeShade; }
            set
            {
                // An unchanged shade skips repainting.
                if (value == edgeShade) return;
                edgeShade = value;
                // Before Draws has run there is no card or material to paint, so the shade is only
                // stored.
                if (materials != null && card != null) PaintTheSides(card.Back);
            }
        }

        private float drawnAt = 1f;

        public float Shown { get { return drawnAt; } }

        private void BringUpToDate()
        {
            EnsureTheThreeMaterials();
            RebuildWhereADimensionChanged();
            PaintTheThreeFaces();
        }

        // Only where the opacity actually changes: a frame that changes
        // nothing writes none of the material properties.
        // EnsureTheThreeMaterials is not skippable, because the three
        // materials are what this writes to.
        public void Fade(float opacity)
        {
            EnsureTheThreeMaterials();

            float clamped = Mathf.Clamp01(opacity);
            // Opacity is clamped to 0..1 first, so a value of 1.4 counts as 1 and changes nothing
            // on a card already at 1.
            if (clamped == drawnAt) return;

            drawnAt = clamped;
            DrawAsStated();
        }

        public bool Prioritised { get { return prioritised; } }

        private bool prioritised;

        public void Prioritise(bool over)
        {
            EnsureTheThreeMaterials();

            if (over == prioritised) return;

            prioritised = over;
            DrawAsStated();
        }

        // A card at opacity 1 writes its depth and blends nothing; a card
        // that is fading blends and does not write depth. A prioritised card
        // is drawn over everything else, in the overlay queues.
        private void DrawAsStated()
        {
            bool blends = drawnAt < 1f;

            for (int at = 0; at < materials.Length; at++)
            {
                Material material = materials[at];
                material.SetFloat(Opacity, drawnAt);
                material.SetFloat(SourceBlend, (float)(blends ? BlendMode.SrcAlpha : BlendMode.One));
                material.SetFloat(DestinationBlend, (float)(blends ? BlendMode.OneMinusSrcAlpha : BlendMode.Zero));
                material.SetFloat(DepthWrite, blends ? 0f : 1f);
                // A prioritised card always passes the depth test, so nothing in front of it hides
                // it.
                material.SetFloat(DepthTest, (float)(prioritised ? CompareFunction.Always : CompareFunction.LessEqual));

                if (prioritised) material.renderQueue = at == SidesSurface ? CarriedSides : CarriedRest;
                else             material.renderQueue = blends ? Transparent : Geometry;
            }
        }

        // The shader is found by name, so a player build needs it in the
        // Always Included Shaders.
        private void EnsureTheThreeMaterials()
        {
            // Made once per card and kept; later calls only repaint them.
            if (materials != null) return;

            Shader unlit = UnityEngine.Shader.Find(UnlitShader);
            if (unlit == null)
                throw new InvalidOperationException(
                    "there is no shader called " + UnlitShader + " in this project, so a card has nothing " +
                    "to be drawn with. It is this project's own, declared by " +
                    "Assets/Badlands/Presentation/CardUnlit.shader, so either that file has gone or it no " +
                    "longer compiles — and a player build additionally needs it in the Always Included " +
                    "Shaders of ProjectSettings/GraphicsSettings.asset, nothing referencing it by an asset " +
                    "reference");

            materials = new Material[SurfaceCount];
            materials[FaceSurface] = new Material(unlit) { name = "Card front" };
            materials[BackSurface] = new Material(unlit) { name = "Card back" };
            materials[SidesSurface] = new Material(unlit) { name = "Card sides" };

            // The array order is the sub-mesh order: front, back, sides.
            surfaces.sharedMaterials = materials;
        }

        // The mesh is rebuilt the moment any of the presenter's four card
        // dimensions disagrees with the one it was built at, and the old one
        // is retired.
        private void RebuildWhereADimensionChanged()
        {
            float cardWidth = board.CardWidth;
            float cardHeight = board.CardHeight;
            float cardThickness = board.CardThickness;
            float corners = board.CornerRadius;
            // Exact float comparison: any change at all, however small, rebuilds the mesh.
            if (mesh != null
                && cardWidth == builtWidth && cardHeight == builtHeight && cardThickness == builtThickness
                && corners == builtCornerRadius) return;

            // Built before the old mesh is retired. If the new dimensions are rejected, the card
            // keeps its old mesh and the recorded dimensions stay as they were.
            UnityEngine.Mesh rebuilt = CardMesh.Of(cardWidth, cardHeight, cardThickness, corners);
            if (mesh != null) DuelPresenter.Retire(mesh);
            mesh = rebuilt;
            shape.sharedMesh = mesh;

            // The collider is sized to the card's own mesh.
            if (box != null)
            {
                box.center = mesh.bounds.center;
                box.size = mesh.bounds.size;
            }

            // Recorded only after a successful build, so a failed one is tried again next time.
            builtWidth = cardWidth;
            builtHeight = cardHeight;
            builtThickness = cardThickness;
            builtCornerRadius = corners;
        }

        private void PaintTheThreeFaces()
        {
            CardFace front = card.Front;
            if (front.Kind == CardFaceKind.Live) PaintLive(front);
            else { StopBeingLive(); Paint(materials[FaceSurface], front); }

            // The back, which may have changed since last frame
            CardFace back = card.Back;
            Paint(materials[BackSurface], back);

            PaintTheSides(back);
        }

        private void PaintTheSides(CardFace back)
        {
            Material sides = materials[SidesSurface];

            Paint(sides, EdgeOf(back, card.SideColour));

            // Multiplied in after painting, because painting resets the colour.
            sides.color = sides.color * new Color(edgeShade, edgeShade, edgeShade, 1f);
        }

        // The sides show the back where it has a texture, and the given
        // colour otherwise.
        public static CardFace EdgeOf(CardFace back, Color colour)
        {
            // A texture-kind back with no texture falls back to the colour, so the sides are never
            // left with an empty texture.
            if (back.Kind != CardFaceKind.Colour && back.Texture != null) return back;
            return CardFace.OfColour(colour);
        }

        private void PaintLive(CardFace front)
        {
            GameLanguage newLanguage = Badlands.Unity.Presentation.Narration.CardLanguage;

            // A new live face is made when the printing or card language changes; otherwise the
            // existing one is reused over the current texture.
            if (live == null || live.Printing != front.Printing || live.Language != newLanguage)
                live = LiveCardFace.Of(front.Printing, newLanguage, front.Texture);
            else
                live = live.Over(front.Texture);

            Material surface = materials[FaceSurface];

            // A foiled printing is drawn with the holo shader, anything else
            // with the live front shader. The shader is set first, because a
            // property can only be set on a shader that has it.
            string serial = front.Printing?.Metadata?.Serial;
            LiveCardFoil foil = LiveCardFoil.For(serial, front.Finish);
            string needsIt = foil != null ? LiveHoloShader : LiveFrontShader;

            if (surface.shader.name != needsIt) surface.shader = Find(needsIt);

            if (foil != null)
                foil.Apply(surface, live, CardArt.Hides(front.Printing) ? null : serial);

            // The live cache supplies the picture, so the plain texture and tint are cleared to
            // avoid mixing in with it.
            surface.mainTexture = null;
            surface.color = UnityEngine.Color.white;
            surface.SetFloat(Marked, 0f);

            if (cache == null)
            {
                cache = new LiveCardCache();

                // The cache's subscription lasts until the cache is disposed, which happens
                // whenever the card stops being live or is destroyed.
                cache.ArtTierMoved += card.Retier;

                LiveCardViews.Add(surfaces, cache);
                foreach (Renderer copy in copies)
                    if (copy != null) LiveCardViews.Add(copy, cache);
            }
            cache.Drawing = liveDrawing;
            cache.Show(live);
            cache.Bind(surface);

            // The shader may have just been swapped, so the blend, depth and queue state is
            // written again.
            DrawAsStated();
        }

        // A card that is no longer showing a live front gives up its cache
        // and goes back to the unlit shader.
        private void StopBeingLive()
        {
            // A card that was never live keeps its shader untouched.
            if (live == null) return;
            live = null;

            if (cache != null)
            {
                LiveCardViews.Remove(cache);
                cache.Dispose();
                cache = null;
            }

            materials[FaceSurface].shader = Find(UnlitShader);
            DrawAsStated();
        }

        private static Shader Find(string name)
        {
            Shader shader = UnityEngine.Shader.Find(name);
            if (shader == null)
                throw new InvalidOperationException(
                    "there is no shader called " + name + " in this project; a player build needs it " +
                    "in the Always Included Shaders of " +
                    "ProjectSettings/GraphicsSettings.asset");
            return shader;
        }

        private static void Paint(Material surface, CardFace face)
        {
            if (face.Kind == CardFaceKind.Colour)
            {
                surface.mainTexture = null;
                surface.color = face.Colour;
            }
            else
            {
                surface.mainTexture = face.Texture;
                surface.color = UnityEngine.Color.white;
            }
        }

        private UnityEngine.Mesh mesh;
        private float builtWidth;
        private float builtHeight;
        private float builtThickness;
        private float builtCornerRadius;
        private readonly List<Renderer> copies = new List<Renderer>();
    }
}
