using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;
using Unity.Profiling;

namespace Badlands.Unity.Presentation.LiveCard
{
  /// <summary>
  /// The live card one row is built of. It draws the whole card in one quad through its own material,
  /// which samples the atlas <see cref="LiveCardCache"/> keeps for the card's face.
  /// <para>
  /// When the printing takes a foil (<see cref="LiveCardFoil"/>), the foil's <c>Flat</c> pass is drawn
  /// into a <see cref="RenderTexture"/> at the size the card is drawn at, and the card's shader samples
  /// it; the sweep is driven by a scheduled tick that follows the pointer over the card.
  /// </para>
  /// </summary>
  public sealed class LiveCardElement : VisualElement
  {
    /// <summary>The shader this element fills the picture with. It is a ShaderGraph asset at
    /// <c>Assets/UI/Shaders/LiveCard.shadergraph</c>, and the name is what <see cref="Shader.Find"/> gets.</summary>
    public const string ShaderName = "Badlands/UI/LiveCard";

    /// <summary>How many card elements this run has built.</summary>
    public static int Made { get; private set; }

    /// <summary>How many times this run has drawn a foil picture.</summary>
    public static int FoilsDrawn { get; private set; }

    private LiveCardCache cache = new LiveCardCache();
    private Material material;
    private Material foilMaterial;
    private RenderTexture foilPicture;
    private CatalogueEntry printing;
    private Texture2D art;
    private LiveCardFace face;
    private IVisualElementScheduledItem watch;
    private IVisualElementScheduledItem settle;
    private IVisualElementScheduledItem shimmer;
    private Vector2? pointer;
    private const long ShimmerEvery = 33L;
    private string pictured;
    private Awaited awaited;
    private bool held;
    private bool letGo;
    private Finish? foiled;
    private bool traded;

    /// <summary>Whether the card is drawn whole, fitted into the box, rather than covering it.</summary>
    public bool Whole
    {
      get { return whole; }
      set
      {
        // Setting the same value again skips a resize and repaint.
        if (whole == value)
        {
          return;
        }
        whole = value;
        Size();
        MarkDirtyRepaint();
      }
    }
    private bool whole;

    /// <summary>
    /// How often, in milliseconds, the element looks at the language again (<see cref="Refresh"/>).
    /// </summary>
    private const long LanguageCheck = 250L;

    /// <summary>
    /// How long, in milliseconds, a settling cache is given before the card is sized again.
    /// </summary>
    private const long SettleCheck = 100L;

    public LiveCardFace Face
    {
      get { return face; }
    }

    public LiveCardCache Cache
    {
      get { return cache; }
    }

    public LiveCardElement()
    {
      Made++;
      pickingMode = PickingMode.Position;
      // Combining keeps any generator already set on generateVisualContent rather than replacing
      // it.
      generateVisualContent = (Action<MeshGenerationContext>)Delegate.Combine(generateVisualContent, new Action<MeshGenerationContext>(DrawFace));
      RegisterCallback<AttachToPanelEvent>(evt =>
      {
        Watch();
      });
      RegisterCallback<DetachFromPanelEvent>(evt =>
      {
        Unwatch();
      });
      RegisterCallback<GeometryChangedEvent>(evt =>
      {
        Size();
      });
      RegisterCallback<PointerMoveEvent>(Pointed);
      RegisterCallback<PointerLeaveEvent>(evt =>
      {
        pointer = null;
      });
      cache.ArtTierMoved += Retier;
    }

    /// <summary>
    /// The live card in <paramref name="holder"/>, built once: an existing one is returned, otherwise a new
    /// one that ignores the pointer and covers the holder is put in as its first child.
    /// </summary>
    public static LiveCardElement In(VisualElement holder)
    {
      if (holder == null)
      {
        throw new ArgumentNullException("holder");
      }
      foreach (VisualElement child in holder.Children())
      {
        if (child is LiveCardElement existing)
        {
          return existing;
        }
      }
      // Ignoring picking lets pointer events reach the holder. Inserting at index 0 draws the card
      // beneath the holder's other children.
      LiveCardElement card = new LiveCardElement
      {
        name = "live-card",
        pickingMode = PickingMode.Ignore,
        style = { position = Position.Absolute, left = 0.0F, top = 0.0F, right = 0.0F, bottom = 0.0F }
      };
      holder.Insert(0, card);
      return card;
    }

    /// <summary>
    /// Drops the live card <see cref="In"/> put into <paramref name="holder"/>, for the views whose
    /// printing goes away.
    /// </summary>
    public static void Out(VisualElement holder)
    {
      if (holder == null)
      {
        return;
      }
      // Removing walks backwards so RemoveAt does not shift an unvisited child into the current
      // index. Every live card is removed, not just the first.
      for (int i = holder.childCount - 1; i >= 0; i--)
      {
        if (holder[i] is LiveCardElement)
        {
          holder.RemoveAt(i);
        }
      }
    }

    /// <summary>The printing it is showing, or null before the first <c>Show</c>.</summary>
    public CatalogueEntry Printing
    {
      get { return printing; }
    }

    /// <summary>
    /// The art of the card it was last shown as.
    /// </summary>
    public Texture2D Art
    {
      get { return art; }
    }

    /// <summary>
    /// The finish it was last shown with, which the caller hands in with the printing.
    /// </summary>
    public Finish Finish
    {
      get { return finish; }
    }

    /// <summary>
    /// The finish the element was last shown with.
    /// </summary>
    private Finish finish;

    /// <summary>
    /// Shows <paramref name="shown"/> with the picture <paramref name="artOnly"/>, which the caller loaded
    /// and keeps the lease of: any art this element had loaded itself is released first.
    /// </summary>
    public void Show(CatalogueEntry shown, Texture2D artOnly, Finish finished)
    {
      printing = shown ?? throw new ArgumentNullException("shown");
      pictured = null;
      awaited = null;
      letGo = false;
      LetArtGo();
      art = artOnly;
      finish = finished;
      Lay();
    }

    /// <summary>
    /// Shows <paramref name="shown"/> and loads its artwork itself, at the tier the cache says
    /// (<see cref="CardArt.ArtResource"/>). The art arrives later through <see cref="Arrive"/>; the art
    /// held before is released once the new load has been asked for.
    /// </summary>
    public void Show(CatalogueEntry shown, Finish finished)
    {
      if (shown == null)
      {
        throw new ArgumentNullException("shown");
      }
      printing = shown;
      finish = finished;
      letGo = false;
      string name = CardArt.ArtResource(shown, cache.ArtTier);
      pictured = name;
      // The previous lease is captured before the load is asked for and released only after it.
      // The element therefore never drops its old lease before taking the new one.
      Texture2D held = this.held ? art : null;
      // Each Show makes a fresh token. Arrive compares it by reference, so only the latest request
      // may set the art.
      Awaited waiting = new Awaited { Card = this };
      awaited = waiting;
      art = CardArt.Load(name, arrived =>
      {
        // The callback goes through waiting.Card, not this. After a Trade the token points at the
        // element that now owns the pending fetch.
        waiting.Card.Arrive(waiting, shown, arrived);
      }).Texture;
      this.held = true;
      CardArt.Release(held);
      Lay();
    }

    /// <summary>
    /// A card's artwork arriving. An arrival that still belongs to the card being shown becomes the
    /// picture; one that does not is released and dropped.
    /// </summary>
    private void Arrive(Awaited waiting, CatalogueEntry shown, CardFace arrived)
    {
      // All three must hold: the token is the latest, the resource is the one last asked for (a
      // tier move changes it), and the printing has not been replaced by the other Show overload.
      // Otherwise the texture belongs to nobody and is released here.
      if (awaited == waiting && pictured == arrived.ResourceName && printing == shown)
      {
        LetArtGo();
        art = arrived.Texture;
        held = true;
        Lay();
      }
      else
      {
        CardArt.Release(arrived.Texture);
      }
    }

    /// <summary>
    /// The latest show's fetch. A fetch is not stopped; it lands and is then checked against this.
    /// </summary>
    private sealed class Awaited
    {
      internal LiveCardElement Card;
    }

    /// <summary>
    /// Releases the artwork this element loaded itself, remembering that it did so the card is shown
    /// again when the element is next attached.
    /// </summary>
    public void LetGo()
    {
      // Art the caller handed to Show is never released here, because pictured is null for it.
      if (held && pictured != null)
      {
        LetArtGo();
        art = null;
        pictured = null;
        letGo = true;
      }
    }

    /// <summary>
    /// Exchanges everything this element shows with <paramref name="other"/> — cache, face, printing,
    /// art, pending fetch and finish — without rebuilding either, then binds both again.
    /// </summary>
    public void Trade(LiveCardElement other)
    {
      if (other == null)
      {
        throw new ArgumentNullException("other");
      }
      if (other == this)
      {
        return;
      }
      Unbind();
      other.Unbind();
      // Handlers are removed before the caches are swapped and added after. Each element then
      // listens only to the cache it now holds; otherwise a tier move would re-show the wrong
      // element.
      cache.ArtTierMoved -= Retier;
      other.cache.ArtTierMoved -= other.Retier;
      Swap(ref cache, ref other.cache);
      cache.ArtTierMoved += Retier;
      other.cache.ArtTierMoved += other.Retier;
      Swap(ref face, ref other.face);
      Swap(ref printing, ref other.printing);
      Swap(ref art, ref other.art);
      Swap(ref pictured, ref other.pictured);
      Swap(ref awaited, ref other.awaited);
      // The swapped tokens still name their old element, so a fetch landing after the trade would
      // be checked against the wrong card.
      if (awaited != null)
      {
        awaited.Card = this;
      }
      if (other.awaited != null)
      {
        other.awaited.Card = other;
      }
      Swap(ref held, ref other.held);
      Swap(ref letGo, ref other.letGo);
      // The finish goes with the face it was shown with.
      Swap(ref finish, ref other.finish);
      // Clearing foiled makes the next Lay re-run Foil for the finish that came across, even when
      // face and art are unchanged.
      foiled = null;
      other.foiled = null;
      // Only an element that received a face asks its next size exactly. An empty one has nothing
      // to size.
      traded = face != null;
      other.traded = other.face != null;
      Rebind();
      other.Rebind();
    }

    /// <summary>Exchanges two things of the same type, through a temporary.</summary>
    private static void Swap<T>(ref T one, ref T other)
    {
      T keep = one;
      one = other;
      other = keep;
    }

    /// <summary>
    /// Detaches the cache from this element's materials.
    /// </summary>
    private void Unbind()
    {
      if (material != null)
      {
        cache.Unbind(material);
      }
      if (foilMaterial != null)
      {
        cache.Unbind(foilMaterial);
      }
    }

    /// <summary>
    /// Binds the element again after a trade, or turns its holo off when it now shows nothing.
    /// </summary>
    private void Rebind()
    {
      if (face != null)
      {
        Bind();
        return;
      }
      shimmer?.Pause();
      shimmer = null;
      if (material != null)
      {
        material.SetFloat("_HoloOn", 0.0F);
      }
      MarkDirtyRepaint();
    }

    /// <summary>
    /// The cache's art tier moved: the printing is shown again when its artwork resource is now a
    /// different one.
    /// </summary>
    private void Retier()
    {
      // A tier move re-shows only when it changes the resource name. Art handed in by the caller,
      // with pictured null, is left alone.
      if (pictured != null && printing != null
        && CardArt.ArtResource(printing, cache.ArtTier) != pictured)
      {
        Show(printing, finish);
      }
    }

    /// <summary>
    /// Releases the art when this element loaded it itself.
    /// </summary>
    private void LetArtGo()
    {
      if (held)
      {
        held = false;
        CardArt.Release(art);
      }
    }

    /// <summary>
    /// The artwork's composition, kept by the cache.
    /// </summary>
    public LiveCardDrawing Drawing
    {
      get { return cache.Drawing; }
      set
      {
        cache.Drawing = value;
        Size();
      }
    }

    /// <summary>Lays the card out again when it has not been laid out or its language has changed;
    /// otherwise sizes it again when the cache has lost its atlas.</summary>
    public void Refresh()
    {
      // Nothing is laid before the first Show. After that a language change rebuilds the face, and
      // a lost atlas is only resized.
      if (printing != null && (face == null || face.Language != Narration.CardLanguage))
      {
        Lay();
      }
      else if (cache.Lost)
      {
        Size();
      }
    }

    private void Lay()
    {
      // A face is kept only when printing and language both match; a matching face with different
      // art is reused through Over rather than rebuilt.
      bool settled = face != null && face.Printing == printing && face.Language == Narration.CardLanguage;
      if (settled && face.Art == art)
      {
        // Same card and same picture: only the foil is looked at again, when the finish it was decided
        // for is not the one shown now.
        if (foiled != finish && material != null)
        {
          Foil();
          MarkDirtyRepaint();
        }
        return;
      }

      // Same card and language, new picture: the face keeps what it decided and only the art is swapped in.
      face = settled ? face.Over(art) : LiveCardFace.Of(printing, Narration.CardLanguage, art);
      Bind();
    }

    private void Bind()
    {
      if (face == null || panel == null)
      {
        return;
      }
      if (material == null)
      {
        Shader shader = Shader.Find(ShaderName);
        if (shader == null)
        {
          throw new InvalidOperationException("there is no shader called " + ShaderName + "; it is Assets/UI/Shaders/LiveCard.shadergraph");
        }
        material = new Material(shader) { name = "Live card", hideFlags = HideFlags.DontSave };
        style.unityMaterial = new StyleMaterialDefinition(material);
      }
      cache.Show(face);
      cache.Bind(material);
      Foil();
      Size();
    }

    /// <summary>
    /// Sizes the atlas for the widget as it is on screen: its world-space box, fitted or covered by the
    /// card's proportions, times the panel's <c>scaledPixelsPerPoint</c>.
    /// </summary>
    private void Size()
    {
      if (face == null || panel == null)
      {
        return;
      }
      Rect rect = this.LocalToWorld(contentRect);
      // Before the first layout the box can be NaN or empty. Asking the cache for a size then
      // would request a zero or invalid atlas.
      if (float.IsNaN(rect.width) || float.IsNaN(rect.height) || rect.width <= 0.0F || rect.height <= 0.0F)
      {
        return;
      }
      Vector2 space = whole ? WholeCard.Fitted(new Rect(Vector2.zero, rect.size)).size : Covering(rect.size);
      float scale = scaledPixelsPerPoint;
      // For example, a 200x280 covered box at scaledPixelsPerPoint 2 asks for 400x560 pixels.
      Vector2Int pixels = new Vector2Int(Mathf.RoundToInt(space.x * scale), Mathf.RoundToInt(space.y * scale));
      if (traded)
      {
        // Right after a trade the size is asked for exactly.
        traded = false;
        cache.WantExactly(pixels);
      }
      else
      {
        cache.Want(pixels);
      }
      // At most one settle check is pending; it clears itself and sizes again until the cache
      // stops settling.
      if (cache.Settling && settle == null)
      {
        settle = schedule.Execute(() =>
        {
          settle = null;
          Size();
        }).StartingIn(SettleCheck);
      }
      MarkDirtyRepaint();
    }

    /// <summary>The smallest box of the card's 500:700 proportions that contains a box.</summary>
    private static Vector2 Covering(Vector2 box)
    {
      // 0.71428573 is 500/700, the card's width over height. A 400x400 box is wider than the card,
      // so width wins: 400 x (400/0.71428573) = 400x560.
      return box.x / box.y > 0.71428573F
        ? new Vector2(box.x, box.x / 0.71428573F)
        : new Vector2(box.y * 0.71428573F, box.y);
    }

    /// <summary>
    /// Draws the whole card as one quad, after drawing the foil picture. <c>UV.xy</c> runs 0 to 1 over the
    /// card's <c>500x700</c>.
    /// <para>
    /// The card covers the laid-out box; the quad is the box itself and its uvs are inset by the part of the
    /// card that falls outside it, so the card is cropped rather than stretched.
    /// </para>
    /// </summary>
    private void DrawFace(MeshGenerationContext context)
    {
      if (face == null)
      {
        return;
      }
      // The foil picture is drawn before the quad so this frame's card samples the current sweep.
      DrawFoil();
      Rect rect = contentRect;
      if (rect.width <= 0.0F || rect.height <= 0.0F)
      {
        return;
      }
      if (whole)
      {
        WholeCard.Draw(context, rect, new Color32(0, 0, 0, 255), null);
        return;
      }
      Vector2 quad = Covering(rect.size);
      // Insets are the share of the card outside the box, split evenly. For a 400x400 box the quad
      // is 400x560, so minU = 0 and minV = (1 - 400/560)/2 = 0.142857. The card's top and bottom
      // seventh are cropped.
      float minU = (1.0F - (rect.width / quad.x)) * 0.5F;
      float minV = (1.0F - (rect.height / quad.y)) * 0.5F;
      MeshWriteData data = context.Allocate(4, 6, null);
      Color32 backing = new Color32(0, 0, 0, 255);
      data.SetNextVertex(Corner(rect.xMin, rect.yMin, new Vector2(minU, minV), backing));
      data.SetNextVertex(Corner(rect.xMax, rect.yMin, new Vector2(1.0F - minU, minV), backing));
      data.SetNextVertex(Corner(rect.xMax, rect.yMax, new Vector2(1.0F - minU, 1.0F - minV), backing));
      data.SetNextVertex(Corner(rect.xMin, rect.yMax, new Vector2(minU, 1.0F - minV), backing));
      data.SetNextIndex(0);
      data.SetNextIndex(1);
      data.SetNextIndex(2);
      data.SetNextIndex(0);
      data.SetNextIndex(2);
      data.SetNextIndex(3);
    }

    private static Vertex Corner(float x, float y, Vector2 uv, Color32 code)
    {
      return new Vertex { position = new Vector3(x, y, Vertex.nearZ), uv = uv, tint = code };
    }

    /// <summary>
    /// Decides the foil for the printing's serial and finish (<see cref="LiveCardFoil.For"/>) and turns the
    /// holo on when there is one: the foil material is set up, bound to the cache, and the shimmer tick
    /// started. Without one the holo is turned off and the tick stopped.
    /// </summary>
    private void Foil()
    {
      string serial = printing?.Metadata?.Serial;

      LiveCardFoil synthetic = LiveCardFoil.For(serial, finish);
      // The finish is recorded before the no-foil return, so a printing without foil is not
      // decided again on every Lay.
      foiled = finish;
      if (synthetic == null)
      {
        material.SetFloat("_HoloOn", 0.0F);
        shimmer?.Pause();
        shimmer = null;
        return;
      }

      if (foilMaterial == null)
      {
        foilMaterial = new Material(Shader.Find("Badlands/Live Card Holo"))
        {
          name = "Live card foil",
          hideFlags = HideFlags.DontSave
        };
      }
      // The serial is passed only when the art does not hide it.
      synthetic.Apply(foilMaterial, face, CardArt.Hides(printing) ? null : serial);

      // The foil material samples the card's textures too, so the cache holds them for it as well.
      cache.Bind(foilMaterial);
      material.SetFloat("_HoloOn", 1.0F);
      Shimmer();
      // The tick is started once; later Foil calls reuse it and only refresh the material through
      // the Shimmer call above.
      if (shimmer == null)
      {
        shimmer = schedule.Execute(Shimmer).Every(ShimmerEvery);
      }
    }

    /// <summary>The moving part of the foil: where its light sits (<c>_HoloSight</c>) and the clock
    /// (<c>_HoloClock</c>). The sight goes with the pointer when one is over the card and an ambient
    /// ellipse otherwise.</summary>
    private void Shimmer()
    {
      if (material == null)
      {
        return;
      }
      float clock = LiveCardFoil.Clock;
      // Screen y grows downward, so it is negated for the sight. Without a pointer the sight
      // drifts on an ellipse of 0.16 by 0.10.
      Vector2 gaze = pointer.HasValue
        ? new Vector2(pointer.Value.x * 0.32F, -pointer.Value.y * 0.24F)
        : new Vector2(Mathf.Sin(clock * 0.45F) * 0.16F, Mathf.Cos(clock * 0.33F) * 0.10F);

      // The gaze is computed before this check, but nothing is set unless a foil material exists.
      if (foilMaterial == null)
      {
        return;
      }
      foilMaterial.SetVector("_HoloSight", new Vector4(gaze.x, gaze.y, 1.0F, 0.0F));
      foilMaterial.SetFloat("_HoloClock", clock);
      MarkDirtyRepaint();
    }

    /// <summary>
    /// Where the pointer is, in the card's own terms — from the centre of the widget, scaled so that half
    /// its width and half its height are 1 — kept so the sweep follows it (<see cref="Shimmer"/>).
    /// </summary>
    private void Pointed(PointerMoveEvent moved)
    {
      Rect rect = contentRect;
      if (rect.width <= 0.0F || rect.height <= 0.0F)
      {
        return;
      }
      Vector2 at = moved.localPosition;
      // From the centre, halved extents become 1. In a box 200 wide, x = 150 gives (150 - 100)/100
      // = 0.5; the edges map to -1 and 1.
      pointer = new Vector2((at.x - rect.center.x) / (rect.width / 2.0F), (at.y - rect.center.y) / (rect.height / 2.0F));
    }

    private void Watch()
    {
      watch = schedule.Execute(Refresh).Every(LanguageCheck);
      // Show already lays and binds. The Bind call after it covers an element that kept its face
      // and art, such as one shown with caller-owned art.
      if (letGo && printing != null)
      {
        Show(printing, finish);
      }
      // Bind does nothing until the element is on a panel, so attach is where a face laid while
      // detached first gets its material.
      Bind();
    }

    /// <summary>Frees everything this element rented and everything it created when it leaves the
    /// panel.</summary>
    private void Unwatch()
    {
      // LetGo runs before the cache is disposed and sets letGo. Watch then shows the printing
      // again with freshly loaded art on the next attach.
      LetGo();
      if (shimmer != null)
      {
        shimmer.Pause();
        shimmer = null;
      }
      if (watch != null)
      {
        watch.Pause();
        watch = null;
      }
      if (settle != null)
      {
        settle.Pause();
        settle = null;
      }
      cache.Dispose();
      ReleaseFoilPicture();
      if (foilMaterial != null)
      {
        Gone(foilMaterial);
        foilMaterial = null;
      }
      if (material != null)
      {
        if (Application.isPlaying)
        {
          UnityEngine.Object.Destroy(material);
        }
        else
        {
          UnityEngine.Object.DestroyImmediate(material);
        }
        material = null;
      }
    }

    /// <summary>
    /// Draws the foil's <c>Flat</c> pass into the foil picture the card's shader samples, at the cache's
    /// size (or 500x700 before it has one), making a new picture when the size has changed.
    /// </summary>
    private void DrawFoil()
    {
      if (foilMaterial == null || material == null || material.GetFloat("_HoloOn") < 0.5F)
      {
        return;
      }
      // Before the cache has a size, the card's own 500x700 is used.
      Vector2Int size = cache.Size.x > 0 ? cache.Size : new Vector2Int(500, 700);
      // A temporary texture is rented only when the size changes. The card material is pointed at
      // it only then, since the reference stays valid until release.
      if (foilPicture == null || foilPicture.width != size.x || foilPicture.height != size.y)
      {
        ReleaseFoilPicture();
        foilPicture = RenderTexture.GetTemporary(size.x, size.y, 0, RenderTextureFormat.Default);
        foilPicture.name = "Live card foil";
        foilPicture.filterMode = FilterMode.Bilinear;
        foilPicture.wrapMode = TextureWrapMode.Clamp;
        material.SetTexture("_HoloTex", foilPicture);
      }
      using (FoilMarker.Auto())
      {
        // A Blit changes the active render target, so the one before it is restored.
        RenderTexture saved = RenderTexture.active;
        // The Flat pass is drawn from no source texture; the foil material supplies everything it
        // samples.
        Graphics.Blit(null, foilPicture, foilMaterial, foilMaterial.FindPass("Flat"));
        RenderTexture.active = saved;
        FoilsDrawn++;
      }
    }

    private void ReleaseFoilPicture()
    {
      if (foilPicture == null)
      {
        return;
      }
      RenderTexture.ReleaseTemporary(foilPicture);
      foilPicture = null;
    }

    private static void Gone(UnityEngine.Object thing)
    {
      if (Application.isPlaying)
      {
        UnityEngine.Object.Destroy(thing);
      }
      else
      {
        UnityEngine.Object.DestroyImmediate(thing);
      }
    }

    private static readonly ProfilerMarker FoilMarker = new ProfilerMarker("LiveCardElement.DrawFoil");
  }

  /// <summary>
  /// One text's glyph quads and the atlases they sample.
  /// </summary>
  public sealed class LiveTextBatch
  {
    public List<Texture> Atlases { get; } = new List<Texture>();
    public List<LiveGlyphQuad> Quads { get; } = new List<LiveGlyphQuad>();

    internal LiveTextBatch()
    {
    }
  }
}
