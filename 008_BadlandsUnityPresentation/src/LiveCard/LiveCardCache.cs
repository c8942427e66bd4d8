namespace Badlands.Unity.Presentation.LiveCard
{
    using System;
    using System.Collections.Generic;
    using Badlands.Client;
    using global::Unity.Profiling;
    using UnityEngine;
    using UnityEngine.Rendering;

    // The live deck's cached cards, each kept as a set of pictures: its
    // art, its overlay, the texture's own colour, and the glyph regions.
    // A card that does not change is drawn once and shown again from there.
    public sealed class LiveCardCache : IDisposable
    {
        public const string ShaderName = "Hidden/Badlands/Live Card Cache";

        // Never taller than this. A really big card, seen at a big size,
        // would otherwise ask for a picture no graphics card keeps fast.
        public const int Tallest = 2048;

        public const float Slack = 1.25f;

        // How much bigger than the size asked for a picture drawn ahead
        // of a growing card is, and how much bigger than the exact size
        // a picture may be before it is drawn again.
        public const float Headroom = 1.25f;

        // How many frames the size asked for must stay the same before a
        // picture drawn ahead is drawn again at the exact size.
        public const int Settle = 2;

        // The cache's two shader passes, and the regions pass drawn after
        // each batch of glyphs.
        private const int LayersPass = 0;
        private const int GlyphsPass = 1;
        public const string RegionsPassName = "GlyphRegions";

        // The picture sets no card has any longer, kept rather than let
        // go until the memory runs low, so that a card can take them over.
        public const int MostSpare = 16;
        /// <summary>
        /// Set the first time a set is spared, so the low-memory handler is added only once.
        /// </summary>
        private static bool sparing;

        public LiveCardFace Face => this.face;

        public LiveCardDrawing Drawing
        {
            get => this.drawing;
            set
            {
                // Changing how the card is drawn marks the pictures stale, so the next Want
                // redraws them even at the same size.
                if (this.drawing != value)
                {
                    this.drawing = value;
                    this.stale = true;
                    this.Rebind();
                }
            }
        }

        // The size the current picture was drawn at; empty while there is
        // none.
        public Vector2Int Size { get; private set; }

        // The art tier the size the card is wanted at calls for; "low"
        // until it has been wanted.
        public string ArtTier { get; private set; } = "low";

        // Raised when the size the card is wanted at moves it to another
        // art tier.
        public event Action ArtTierMoved;

        /// <summary>
        /// The number of draws made by this cache. AllDraws counts draws across every cache.
        /// </summary>
        public int Draws { get; private set; }

        public static int AllDraws { get; private set; }

        // The properties the cache writes to every material it is bound to.
        private static readonly int ArtId = Shader.PropertyToID("_LiveCacheArt");
        private static readonly int OverId = Shader.PropertyToID("_LiveCacheOver");
        private static readonly int KeepId = Shader.PropertyToID("_LiveCacheKeep");
        private static readonly int RegionsId = Shader.PropertyToID("_LiveCacheRegions");
        private static readonly int OverTexelId = Shader.PropertyToID(
            "_LiveCacheOver_TexelSize");
        private static readonly int BandId = Shader.PropertyToID("_LiveBand");
        private static readonly int CountsId = Shader.PropertyToID("_LiveCounts");

        private static readonly ProfilerMarker DrawMarker =
            new ProfilerMarker("LiveCardCache.Draw");

        /// <summary>
        /// The four pictures go, in order, to the art, overlay, keep and regions properties that
        /// Write sets.
        /// </summary>
        private readonly RenderTexture[] pictures = new RenderTexture[4];

        private readonly RenderTargetIdentifier[] targets =
            new RenderTargetIdentifier[4];

        private readonly List<Material> glyphs = new List<Material>();
        private readonly List<Material> bound = new List<Material>();
        private static readonly List<RenderTexture[]> Spare =
            new List<RenderTexture[]>();
        private static Mesh wholeCard;
        private Material layers;
        private Mesh text;
        private LiveCardFace face;
        private LiveCardDrawing drawing;
        private bool stale = true;
        private bool ahead;
        private Vector2Int lastSeen;
        private int steady;

        public IReadOnlyList<RenderTexture> Pictures => this.pictures;

        // Shows a card. Switching card drops the old one's text mesh and
        // leaves the pictures to be drawn again.
        public void Show(LiveCardFace shown)
        {
            // Cards are compared by reference, so showing an equal but different card object still
            // counts as a switch.
            if (!ReferenceEquals(shown, this.face))
            {
                this.face = shown;
                this.stale = true;
                if (this.text != null)
                {
                    Retire(this.text);
                    this.text = null;
                }

                this.Rebind();
            }
        }

        // Draws the card again where it is being shown at a different
        // size and its pictures do not fit it. Draws at a little more
        // than that size while the card grows, so the next size up is
        // readable the moment it lands rather than after another redraw;
        // the first draw of a card draws the exact size.
        // Returns whether anything was drawn.
        public bool Want(Vector2Int seen)
        {
            // A missing card or a zero or negative size draws nothing and leaves the art tier as
            // it is.
            if (this.face == null || seen.x <= 0 || seen.y <= 0)
            {
                return false;
            }

            var drew = this.WantNow(seen);
            this.Tiered(seen);
            return drew;
        }

        private void Tiered(Vector2Int seen)
        {
            // The tier is chosen from the clamped height, not the height asked for, and the
            // current tier is passed in too.
            var tier = CardArt.TierFor(Fit(seen).y, this.ArtTier);
            if (tier != this.ArtTier)
            {
                this.ArtTier = tier;
                this.ArtTierMoved?.Invoke();
            }
        }

        private bool WantNow(Vector2Int seen)
        {
            // Counts how many calls in a row have asked for the same size, and starts again at
            // zero when the size changes. The very first call compares against an empty size, so
            // asking for 300x400 three times gives 0, 1, 2.
            this.steady = seen == this.lastSeen ? this.steady + 1 : 0;
            this.lastSeen = seen;
            var exact = Fit(seen);
            var lost = this.Lost;
            // A picture is kept when its height is between the exact height and a quarter more,
            // and its width is at least the exact width. For an exact height of 400, any height
            // from 400 to 500 is kept; 501 or 399 causes a redraw.
            if (!this.stale && !lost
                && this.Size.y >= exact.y
                && this.Size.y <= exact.y * Headroom
                && this.Size.x >= exact.x)
            {
                // A picture drawn ahead stays on screen until the same size has been asked for
                // Settle times in a row. Only then is it drawn again at the exact size, so a card
                // that is still moving is not redrawn every frame.
                if (!this.ahead || this.steady < Settle)
                {
                    return false;
                }

                this.Draw(exact);
                this.ahead = false;
                return true;
            }

            // Only a card that already has a good picture, and is now asked for a taller one,
            // counts as growing. A first draw, a stale picture or a lost picture is always drawn
            // at the exact size.
            var growing =
                !this.stale && !lost && this.Size.y > 0 && exact.y > this.Size.y;
            // Nothing is drawn ahead once the exact height reaches Tallest, because Fit would
            // clamp the larger size back to the same picture.
            this.ahead = growing && exact.y < Tallest;
            // Seen at 300x400 while growing, the card is drawn at 375x500, then passed through Fit
            // so it still never goes past Tallest.
            this.Draw(this.ahead
                ? Fit(new Vector2Int(
                      Mathf.CeilToInt(seen.x * Headroom),
                      Mathf.CeilToInt(seen.y * Headroom)))
                : exact);
            return true;
        }

        // Draws the card again where it is being shown, at exactly the
        // size asked for, with no headroom. Returns whether anything was
        // drawn.
        public bool WantExactly(Vector2Int seen)
        {
            if (this.face == null || seen.x <= 0 || seen.y <= 0)
            {
                return false;
            }

            // Asking for an exact size also restarts the settle count, so the next call to Want
            // starts counting again from zero.
            this.steady = 0;
            this.lastSeen = seen;
            var exact = Fit(seen);
            // A picture drawn ahead is never accepted here, even at a matching size. It is always
            // drawn again at the exact size.
            if (!this.stale && !this.Lost && !this.ahead && this.Size == exact)
            {
                this.Tiered(seen);
                return false;
            }

            this.ahead = false;
            this.Draw(exact);
            this.Tiered(seen);
            return true;
        }

        // Whether the pictures were drawn ahead of the size asked for and
        // are still to be drawn again at the exact size once it settles.
        public bool Settling => this.ahead;

        // A picture the graphics card has let go of: the cache checks
        // this rather than the size alone, and draws again where one is
        // gone.
        public bool Lost
        {
            get
            {
                foreach (var picture in this.pictures)
                {
                    // A picture drops out of being created when the graphics card loses its
                    // contents, for example after the device is reset.
                    if (picture != null && !picture.IsCreated())
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        // Bound to a material rather than a renderer.
        public void Bind(Material material)
        {
            if (!this.bound.Contains(material))
            {
                this.bound.Add(material);
            }

            this.Write(material);
        }

        public bool Binds(Material material) => this.bound.Contains(material);

        public void Unbind(Material material) => this.bound.Remove(material);

        // Lets the pictures go — kept as a spare set where all of them are
        // still created, so that another card can take them over.
        public void Release()
        {
            if (!this.Spared())
            {
                foreach (var picture in this.pictures)
                {
                    if (picture != null)
                    {
                        picture.Release();
                        Retire(picture);
                    }
                }
            }

            Array.Clear(this.pictures, 0, this.pictures.Length);
            this.Size = Vector2Int.zero;
            this.stale = true;
            this.ahead = false;
        }

        // The spare sets are let go where the memory runs low.
        public static int SpareSets => Spare.Count;

        public static void LetSpareGo()
        {
            foreach (var set in Spare)
            {
                foreach (var picture in set)
                {
                    if (picture != null)
                    {
                        picture.Release();
                        Retire(picture);
                    }
                }
            }

            Spare.Clear();
        }

        private bool Spared()
        {
            // Only a set whose four pictures are all still created is kept as a spare. A set with
            // any picture missing or lost is destroyed instead.
            foreach (var picture in this.pictures)
            {
                if (picture == null || !picture.IsCreated())
                {
                    return false;
                }
            }

            // The low-memory handler is added only once for the whole process, the first time a
            // set is spared.
            if (!sparing)
            {
                sparing = true;
                Application.lowMemory += LetSpareGo;
            }

            // When the spare list is full, the oldest set, at the front, is destroyed to make
            // room.
            if (Spare.Count == MostSpare)
            {
                foreach (var picture in Spare[0])
                {
                    if (picture != null)
                    {
                        picture.Release();
                        Retire(picture);
                    }
                }

                Spare.RemoveAt(0);
            }

            // A copy is stored because Release clears this cache's own array right after this
            // returns.
            Spare.Add((RenderTexture[])this.pictures.Clone());
            return true;
        }

        private void TakeSpare(Vector2Int size)
        {
            // The search starts with the most recently spared sets. A set holding a picture that
            // has since been destroyed is dropped from the list as it goes.
            for (var i = Spare.Count - 1; i >= 0; i--)
            {
                var set = Spare[i];
                if (Array.Exists(
                    set,
                    picture => picture == null))
                {
                    Spare.RemoveAt(i);
                    continue;
                }

                // Matched to the size its next draw asks for.
                if (set[0].width == size.x && set[0].height == size.y)
                {
                    Spare.RemoveAt(i);
                    // Taking a set over removes it from the spare list, so no two caches ever hold
                    // the same set.
                    Array.Copy(set, this.pictures, this.pictures.Length);
                    return;
                }
            }
        }

        public void Dispose()
        {
            this.bound.Clear();
            this.Release();
            foreach (var glyph in this.glyphs)
            {
                Retire(glyph);
            }

            this.glyphs.Clear();
            if (this.layers != null)
            {
                Retire(this.layers);
                this.layers = null;
            }

            if (this.text != null)
            {
                Retire(this.text);
                this.text = null;
            }

            this.face = null;
        }

        /// <summary>
        /// Sizes are clamped to at least 1 by 1. A size taller than Tallest is scaled down to it:
        /// 1000x4096 becomes 500x2048.
        /// </summary>
        private static Vector2Int Fit(Vector2Int seen)
        {
            if (seen.y <= Tallest)
            {
                return new Vector2Int(
                    Math.Max(1, seen.x),
                    Math.Max(1, seen.y));
            }

            // Scaled down to the tallest, keeping the card's proportions.
            return new Vector2Int(
                Math.Max(1, Mathf.RoundToInt(seen.x * (float)Tallest / seen.y)),
                Tallest);
        }

        private void Draw(Vector2Int size)
        {
            using (DrawMarker.Auto())
            {
                this.Paint(size);
            }
        }

        private void Paint(Vector2Int size)
        {
            var shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                // A player build strips a shader nothing in its scenes
                // names; this one is looked up by name.
                throw new InvalidOperationException(
                    "there is no shader called " + ShaderName + "; a player build "
                    + "needs LiveCard/LiveCardCache.shader in the Always Included "
                    + "Shaders of ProjectSettings/GraphicsSettings.asset");
            }

            this.Resize(size);

            // A material to draw the pictures with, made the first time
            // one is needed.
            if (this.layers == null)
            {
                this.layers = new Material(shader)
                {
                    name = "Live card cache",
                    hideFlags = HideFlags.DontSave,
                };
            }

            // Index -1 marks the layers material; the glyph materials get their own batch index.
            this.face.Apply(this.layers, -1, this.drawing);

            // One material per batch of text.
            while (this.glyphs.Count < this.face.Batches.Count)
            {
                this.glyphs.Add(new Material(shader)
                {
                    name = "Live card cache text " + this.glyphs.Count,
                    hideFlags = HideFlags.DontSave,
                });
            }

            for (var i = 0; i < this.face.Batches.Count; i++)
            {
                this.face.Apply(this.glyphs[i], i, this.drawing);
            }

            if (this.text == null)
            {
                this.text = Text(this.face);
            }

            // One command buffer, one execution.
            var commands = new CommandBuffer { name = "Live card cache" };
            // All four pictures are drawn to at once as one set of targets, with the first picture
            // standing in as the depth target. The pictures are made with no depth buffer.
            commands.SetRenderTarget(this.targets, this.targets[0]);
            // Only colour is cleared, to transparent, because there is no depth to clear.
            commands.ClearRenderTarget(false, true, Color.clear);

            // The source's layers first, then the lettering once for each
            // batch.
            commands.DrawMesh(WholeCard(), Matrix4x4.identity, this.layers, 0, LayersPass);

            // One lookup for the whole draw, not one per batch.
            var regions = this.layers.FindPass(RegionsPassName);
            for (var i = 0; i < this.face.Batches.Count; i++)
            {
                // Submesh i of the text mesh holds batch i, so each batch is drawn with its own
                // material.
                commands.DrawMesh(this.text, Matrix4x4.identity, this.glyphs[i], i, GlyphsPass);

                if (regions >= 0)
                {
                    commands.DrawMesh(this.text, Matrix4x4.identity, this.glyphs[i], i, regions);
                }
            }

            // Mip chains are built only after the layers and every glyph batch have been drawn, so
            // the smaller levels include the lettering.
            foreach (var picture in this.pictures)
            {
                commands.GenerateMips(picture);
            }

            Graphics.ExecuteCommandBuffer(commands);
            commands.Release();
            this.stale = false;
            this.Draws++;
            AllDraws++;
            // Every bound material is written again, because Resize may have put new pictures in
            // place and Size has changed.
            this.Rebind();
        }

        private void Resize(Vector2Int size)
        {
            // A spare set is looked for only when the cache holds no pictures at all, which is the
            // case after Release or before the first draw.
            if (this.pictures[0] == null)
            {
                this.TakeSpare(size);
            }

            for (var i = 0; i < this.pictures.Length; i++)
            {
                var picture = this.pictures[i];
                if (picture == null)
                {
                    picture = new RenderTexture(size.x, size.y, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                    {
                        name = "Live card cache " + i,

                        // Mip chains are generated explicitly after
                        // every draw rather than automatically.
                        useMipMap = true,
                        autoGenerateMips = false,
                        filterMode = FilterMode.Trilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        hideFlags = HideFlags.DontSave,
                    };
                    this.pictures[i] = picture;
                }
                else if (picture.width != size.x || picture.height != size.y)
                {
                    // A render texture cannot change size while it is created, so it is released
                    // before its width and height are set.
                    picture.Release();
                    picture.width = size.x;
                    picture.height = size.y;
                }

                // Create also brings back a picture the graphics card has let go of, so a lost
                // picture comes back at the same size.
                picture.Create();
                this.targets[i] = picture;
            }

            this.Size = size;
        }

        // Writes every material the cache is bound to, dropping those
        // that have been destroyed.
        private void Rebind()
        {
            for (var i = this.bound.Count - 1; i >= 0; i--)
            {
                if (this.bound[i] == null)
                {
                    this.bound.RemoveAt(i);
                    continue;
                }

                this.Write(this.bound[i]);
            }
        }

        private void Write(Material material)
        {
            material.SetTexture(ArtId, this.Picture(0));
            material.SetTexture(OverId, this.Picture(1));
            material.SetTexture(KeepId, this.Picture(2));
            material.SetTexture(RegionsId, this.Picture(3));
            material.SetVector(
                OverTexelId,
                this.Size.y > 0
                    ? new Vector4(1f / this.Size.x, 1f / this.Size.y, this.Size.x, this.Size.y)
                    : new Vector4(1f, 1f, 1f, 1f));
            material.SetVector(
                BandId,
                this.face != null ? (Vector4)this.face.Band : Color.black);
            material.SetVector(
                CountsId,
                new Vector4(0f, 0f, (float)this.drawing, 0f));
        }

        private Texture Picture(int at)
        {
            return this.pictures[at] != null
                ? this.pictures[at]
                : Texture2D.blackTexture;
        }

        private static Mesh WholeCard()
        {
            if (wholeCard == null)
            {
                wholeCard = new Mesh
                {
                    name = "Live card cache card",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                wholeCard.SetVertices(new[]
                {
                    new Vector3(0f, 0f, 0f),
                    new Vector3(1f, 0f, 0f),
                    new Vector3(1f, 1f, 0f),
                    new Vector3(0f, 1f, 0f),
                });
                wholeCard.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            }

            return wholeCard;
        }

        // The glyph quads of every batch as one mesh, a submesh per
        // batch. Positions are in the card's own units, already carrying
        // any lean; UVs into the card's glyph atlas, with the position
        // riding along in the last two.
        private static Mesh Text(LiveCardFace face)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector4>();
            var codes = new List<Color32>();
            var patches = new List<List<int>>();
            foreach (var batch in face.Batches)
            {
                var triangles = new List<int>(batch.Quads.Count * 6);
                foreach (var quad in batch.Quads)
                {
                    // The index of this quad's first corner, used below to build its two
                    // triangles.
                    var at = vertices.Count;
                    // The top and bottom edges are shifted sideways by different amounts, which
                    // gives the text its lean. The corners run top-left, top-right, bottom-right,
                    // bottom-left.
                    var topLeft = quad.Card.xMin + quad.SkewTop;
                    var topRight = quad.Card.xMax + quad.SkewTop;
                    var bottomLeft = quad.Card.xMin + quad.SkewBottom;
                    var bottomRight = quad.Card.xMax + quad.SkewBottom;
                    Corner(
                        vertices,
                        uvs,
                        codes,
                        topLeft,
                        quad.Card.yMin,
                        quad.Atlas.xMin,
                        quad.Atlas.yMax,
                        quad.Code);
                    Corner(
                        vertices,
                        uvs,
                        codes,
                        topRight,
                        quad.Card.yMin,
                        quad.Atlas.xMax,
                        quad.Atlas.yMax,
                        quad.Code);
                    Corner(
                        vertices,
                        uvs,
                        codes,
                        bottomRight,
                        quad.Card.yMax,
                        quad.Atlas.xMax,
                        quad.Atlas.yMin,
                        quad.Code);
                    Corner(
                        vertices,
                        uvs,
                        codes,
                        bottomLeft,
                        quad.Card.yMax,
                        quad.Atlas.xMin,
                        quad.Atlas.yMin,
                        quad.Code);
                    triangles.Add(at);
                    triangles.Add(at + 1);
                    triangles.Add(at + 2);
                    triangles.Add(at);
                    triangles.Add(at + 2);
                    triangles.Add(at + 3);
                }

                patches.Add(triangles);
            }

            // Sixteen-bit indices reach only 65535 vertices; a card with
            // more needs the wide format.
            var mesh = new Mesh
            {
                name = "Live card cache text",
                hideFlags = HideFlags.DontSave,
                indexFormat = vertices.Count > 65535
                    ? IndexFormat.UInt32
                    : IndexFormat.UInt16,
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(codes);
            // The mesh keeps at least one submesh, even for a card with no text batches.
            mesh.subMeshCount = Math.Max(1, patches.Count);
            for (var i = 0; i < patches.Count; i++)
            {
                // Bounds are not worked out for each submesh here; they are worked out once for
                // the whole mesh below.
                mesh.SetTriangles(patches[i], i, false);
            }

            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Corner(
            List<Vector3> vertices,
            List<Vector4> uvs,
            List<Color32> codes,
            float x,
            float y,
            float u,
            float v,
            Color32 code)
        {
            vertices.Add(new Vector3(x, y, 0f));
            // The last two UV components repeat the corner's position on the card, so the shader
            // can read it as well as the atlas coordinate.
            uvs.Add(new Vector4(u, v, x, y));
            codes.Add(code);
        }

        private static void Retire(UnityEngine.Object made)
        {
            // Destroy is used in play mode. Outside play mode it does nothing, so DestroyImmediate
            // is used there instead.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(made);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(made);
            }
        }
    }
}
