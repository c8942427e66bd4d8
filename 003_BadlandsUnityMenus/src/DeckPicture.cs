using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using Badlands.Unity.Presentation.LiveCard;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
	/// <summary>
	/// What came out of drawing a picture of the deck - the PNG, or a plain account
	/// of why there is none.
	///
	/// <para>
	/// A caller must be able to tell the two apart without reading the bytes.
	/// </para>
	/// </summary>
	public sealed class DeckPictureResult
	{
		/// <summary>The PNG the picture was drawn as; null when <see cref="Problem"/> says why there is none.</summary>
		public byte[] Png { get; }
		/// <summary>Why the picture was not drawn, whatever stopped it - the device gave up, the deck would not lay out. Null when the picture was drawn.</summary>
		public string Problem { get; }

		DeckPictureResult(byte[] png, string problem) { Png = png; Problem = problem; }

		/// <summary>The result of a picture that was drawn. The bytes are the PNG itself.</summary>
		public static DeckPictureResult Of(byte[] png)
		{
			// A drawn result always carries bytes. An empty or null array is refused here, so a
			// null Png always means Problem is set.
			if (png == null || png.Length == 0)
				throw new ArgumentException("a drawn picture has bytes", nameof(png));
			return new DeckPictureResult(png, null);
		}

		/// <summary>The result of a picture that was not drawn, and why.</summary>
		public static DeckPictureResult Failure(string problem)
			=> new DeckPictureResult(null, string.IsNullOrEmpty(problem) ? "the picture was not drawn" : problem);
	}

	/// <summary>
	/// Where everything on the picture stands, in plain arithmetic.
	///
	/// <para>
	/// This is the whole of how many cards one row holds and how tall the
	/// picture is, so it is the whole of what can be wrong with either; and it
	/// is arithmetic, so checking it is not checking a machine that draws.
	/// </para>
	///
	/// <para>
	/// Every measurement is in pixels of the picture itself, which is drawn
	/// at most 1000 wide. The heights follow from the widths, because a card is held
	/// down to seven fifths of the width of its tile and nothing else.
	/// </para>
	/// </summary>
	public sealed class DeckPictureLayout
	{
		/// <summary>
		/// The sections down the picture: how many cards there are and where
		/// their head and their rows stand.
		/// </summary>
		public sealed class Section
		{
			/// <summary>How many copies the section holds - its header states it, rows or none.</summary>
			public int Copies { get; }
			/// <summary>Where the section's header stands, in picture pixels.</summary>
			public int HeadTop { get; }
			/// <summary>Where each row stands, down the picture, in picture pixels; none when the section holds nothing.</summary>
			public IReadOnlyList<int> RowTops { get; }

			internal Section(int copies, int headTop, int[] rowTops)
			{
				Copies = copies;
				HeadTop = headTop;
				RowTops = rowTops;
			}
		}

		internal DeckPictureLayout(
			int tile, int logoTop, int logoWidth, int logoHeight,
			int nameTop, Section[] sections, int bottom)
		{
			TileWidth = tile;
			LogoTop = logoTop;
			LogoWidth = logoWidth;
			LogoHeight = logoHeight;
			NameTop = nameTop;
			Sections = sections;
			Bottom = bottom;
		}

		/// <summary>How wide the picture is, in its pixels: the grid of cards and a margin to either side.</summary>
		public int Width => GridWidth + 2 * DeckPicture.Margin;
		/// <summary>How tall the picture is, in its pixels - grown to what the deck actually holds.</summary>
		public int Height => Bottom + DeckPicture.Margin;
		/// <summary>How wide one CARD is laid out, in the picture's pixels. Always a multiple of five.</summary>
		public int TileWidth { get; }
		/// <summary>How tall one card is laid out - the seven fifths of <see cref="TileWidth"/> a card is held down to.</summary>
		public int TileHeight => TileWidth / 5 * 7;
		/// <summary>How wide the grid of cards is, in its pixels.</summary>
		public int GridWidth => DeckPicture.Columns * TileWidth + (DeckPicture.Columns - 1) * DeckPicture.Gutter;
		/// <summary>Where the grid's left edge stands, in its pixels - just inside the picture's left margin.</summary>
		public int Left => DeckPicture.Margin;
		/// <summary>Where the logo's top edge stands, in the picture's pixels.</summary>
		public int LogoTop { get; }
		/// <summary>How wide the logo is laid out, in the picture's pixels - half the picture's width.</summary>
		public int LogoWidth { get; }
		/// <summary>How tall the logo is laid out - its own aspect's height at its width.</summary>
		public int LogoHeight { get; }
		/// <summary>Where the logo's left edge stands. Centred across the picture.</summary>
		public int LogoLeft => (Width - LogoWidth) / 2;
		/// <summary>Where the deck's name's top edge stands, in the picture's pixels.</summary>
		public int NameTop { get; }
		/// <summary>The three lanes' head-and-rows, in the order they are printed: main deck, legends, then wishes.</summary>
		public IReadOnlyList<Section> Sections { get; }
		/// <summary>The picture's bottom edge, in its pixels: the bottom margin's start, the picture's height less the margin itself.</summary>
		public int Bottom { get; }
	}

	/// <summary>
	/// A drawn picture made of its parts: the picture itself, each card's own
	/// face, and the art behind each of them.
	///
	/// <para>
	/// The parts are kept because measuring is what a picture is checked by -
	/// a tile that did not lay out, or a card that was never shown, tells
	/// nothing by its pixels alone.
	/// </para>
	///
	/// <para>
	/// <see cref="Dispose"/> takes the tree down and releases the art it loaded;
	/// calling it again does nothing.
	/// </para>
	/// </summary>
	public sealed class DeckPictureTree : IDisposable
	{
		readonly List<Texture2D> art;
		bool disposed;

		internal DeckPictureTree(VisualElement root, DeckPictureLayout layout,
			List<MenuCardFace> faces, List<IReadOnlyList<VisualElement>> rows, List<Texture2D> art)
		{
			Root = root;
			Layout = layout;
			Faces = faces;
			Rows = rows;
			this.art = art;
		}

		/// <summary>The picture's own element, sized and carrying where everything stands.</summary>
		public VisualElement Root { get; }
		/// <summary>The arithmetic the tree was laid out by.</summary>
		public DeckPictureLayout Layout { get; }
		/// <summary>
		/// Each card's face, in the deck's own order down the picture, the main
		/// deck first - so a soak check walks the deck without walking the
		/// picture's structure.
		/// </summary>
		public IReadOnlyList<MenuCardFace> Faces { get; }
		/// <summary>
		/// The picture's rows, as layout laid them down - one list per
		/// section, in <see cref="Faces"/>'s order.
		/// </summary>
		public IReadOnlyList<IReadOnlyList<VisualElement>> Rows { get; }

		/// <summary>
		/// Whether every card is drawn as it would be on a screen.
		///
		/// <para>
		/// The tree must sit in a panel at the layout's size, and no card may be
		/// unmeasured, still settling, or lost.
		/// </para>
		/// </summary>
		public bool Drawn
		{
			get
			{
				// Size is compared with an approximate float check because layout reports floats,
				// while the layout arithmetic is in whole pixels.
				if (disposed || Root.panel == null
					|| !Mathf.Approximately(Root.layout.width, Layout.Width)
					|| !Mathf.Approximately(Root.layout.height, Layout.Height))
					return false;
				foreach (var face in Faces)
				{
					var live = face.Live;
					// A face with no live card, such as a slot showing nothing, never holds the
					// picture back.
					if (live != null && (live.Cache.Size.x <= 0 || live.Cache.Settling || live.Cache.Lost))
						return false;
				}
				return true;
			}
		}

		/// <summary>
		/// How many tiles have been (re)drawn - what a soak check asks of the
		/// panel that drew the picture, to know the scene has stopped doing so.
		/// </summary>
		public int Draws
		{
			get
			{
				var total = 0;
				foreach (var face in Faces)
				{
					var live = face.Live;
					total += live == null ? 0 : live.Cache.Draws;
				}
				return total;
			}
		}

		/// <summary>Takes the tree down and releases the art it loaded; later calls do nothing.</summary>
		public void Dispose()
		{
			// Dispose returns at once on a second call, so the art is released only once and the
			// tree is removed only once.
			if (disposed) return;
			disposed = true;
			Root.RemoveFromHierarchy();
			foreach (var texture in art)
				CardArt.Release(texture);
			art.Clear();
			LiveCardCache.LetSpareGo();
		}
	}

	/// <summary>
	/// The deck, as one picture - the logo and the deck's name, then the main
	/// deck, the legends and the lane of wishes, every card in full.
	///
	/// <para>
	/// What is here decides the picture - which cards and where they stand -
	/// composes its tree, and makes, reads and discards the film and panel it
	/// is drawn through.
	/// </para>
	/// </summary>
	public static class DeckPicture
	{
		/// <summary>How wide the picture is at most, in its pixels.</summary>
		public const int Width = 1000;
		/// <summary>The tallest the picture is let grow before its tiles are narrowed.</summary>
		public const int MostHeight = 1500;
		/// <summary>How many cards one row holds - the picture's deck is laid out ten across, in whatever tile width it allows.</summary>
		public const int Columns = 10;
		/// <summary>The picture's margins - down its left edge and across to its right, and round it at top and bottom.</summary>
		public const int Margin = 30;
		/// <summary>The space between one card's slot and the next's, and between one row and the next.</summary>
		public const int Gutter = 10;
		/// <summary>The logo's own aspect, its height over its width.</summary>
		public const float LogoAspect = 0.35776076f;
		/// <summary>The space between the logo's bottom and the name's top.</summary>
		public const int LogoGap = 24;
		/// <summary>The name's height - a deck's display name, drawn once at the head of the picture.</summary>
		public const int NameHeight = 56;
		/// <summary>The name's font size.</summary>
		public const int NameSize = 38;
		/// <summary>The space between the name's bottom and the first section's header.</summary>
		public const int NameGap = 14;
		/// <summary>A section's header's height.</summary>
		public const int HeadHeight = 34;
		/// <summary>A section's header's bottom down to its first row's top.</summary>
		public const int HeadGap = 10;
		/// <summary>The space down the picture between one section's rows and the next section's header.</summary>
		public const int SectionGap = 22;

		/// <summary>The picture's own element - named, so a soak check can find the picture among the scene's elements without knowing its class.</summary>
		public const string Name = "deck-picture";
		/// <summary>The picture's ground colour.</summary>
		public static readonly Color32 Ground = new Color32(12, 8, 6, 255);

		/// <summary>
		/// The logo's Resources path, loaded as the VectorImage it is.
		/// </summary>
		public const string LogoResource = "Menus/images/Simple Logo Alt";

		/// <summary>
		/// The tile's width the picture opens at, before any tile shrinks to keep the
		/// picture within <see cref="MostHeight"/>.
		///
		/// <para>
		/// Taken down to a multiple of five - the card's seven fifths is computed
		/// per tile both here and by a card's own shell, and only a whole multiple
		/// of five agrees the same to the pixel in both.
		/// </para>
		/// </summary>
		public static int WidestTile => FloorFive((Width - 2 * Margin - (Columns - 1) * Gutter) / Columns);

		/// <summary>
		/// The three lanes down the picture, in the order they are printed - the main
		/// deck first and then the legends and the lane of wishes - each one's key,
		/// its heading in English and the colour of its header's bar.
		/// </summary>
		static readonly string[][] Sections =
		{
			new[] { "main", "MAIN DECK", "main" },
			new[] { "legends", "LEGENDS", "legend" },
			new[] { "wishes", "WISHES", "wish" },
		};

		/// <summary>
		/// Where everything on the deck stands, at the widest tile the picture's
		/// width allows - or at the widest narrower tile that keeps the picture
		/// within <see cref="MostHeight"/>. <paramref name="main"/>,
		/// <paramref name="legends"/> and <paramref name="wishes"/> are the sections'
		/// own counts. A deck too big for even the narrowest tile is laid out at it
		/// no less, and the picture grows to hold it. <c>Lay(0, 0, 0)</c> is the
		/// logo, the name and three headers and no row at all.
		/// </summary>
		public static DeckPictureLayout Lay(int main, int legends, int wishes)
		{
			// The widest tile is (1000 - 60 - 90) / 10 = 85, already a multiple of five. That
			// makes the grid 940 wide and the picture 1000 wide.
			var layout = LayAt(WidestTile, main, legends, wishes);
			// Each step narrows every tile by five and lays the deck out again, stopping at the
			// first height within MostHeight. At five wide it stops anyway, so an oversized deck
			// keeps the narrowest layout and a height over the limit.
			for (int tile = WidestTile - 5; tile >= 5 && layout.Height > MostHeight; tile -= 5)
				layout = LayAt(tile, main, legends, wishes);
			return layout;
		}

		/// <summary>
		/// Where everything on the deck stands, with every card <paramref name="tile"/>
		/// pixels wide - a multiple of five, however small, so the card's seven fifths
		/// is exact down to the last one.
		///
		/// <para>
		/// The height of each card is the seven fifths of its width - the same
		/// maths a <see cref="LiveCardElement"/> holds itself to.
		/// </para>
		/// </summary>
		public static DeckPictureLayout LayAt(int tile, int main, int legends, int wishes)
		{
			// A tile that is zero, negative or not a multiple of five is refused rather than
			// rounded, so heights are always exact sevenths of five.
			if (tile < 5 || tile % 5 != 0)
				throw new ArgumentOutOfRangeException(nameof(tile), tile, "a tile is a positive multiple of five wide");
			// Negative counts are treated as empty sections rather than rejected.
			var counts = new[] { Math.Max(0, main), Math.Max(0, legends), Math.Max(0, wishes) };
			// The division comes before the multiplication. With the multiple of five that LayAt
			// enforces, tile 90 gives exactly 126, with nothing lost to truncation.
			var tileHeight = tile / 5 * 7;
			var gridWidth = Columns * tile + (Columns - 1) * Gutter;
			var width = gridWidth + 2 * Margin;

			var logoWidth = width / 2;
			// At a picture 1000 wide the logo is 500 wide and rounds to 179 tall. Narrower tiles
			// shrink the picture, the logo and its height along with them.
			var logoHeight = Mathf.RoundToInt(logoWidth * LogoAspect);
			var logoTop = Margin;
			var nameTop = logoTop + logoHeight + LogoGap;
			var top = nameTop + NameHeight + NameGap;

			var sections = new DeckPictureLayout.Section[counts.Length];
			for (int s = 0; s < counts.Length; s++)
			{
				// SectionGap goes only between sections, never above the first header, which sits
				// NameGap below the name.
				if (s > 0) top += SectionGap;
				var headTop = top;
				top += HeadHeight;
				// Rows are rounded up, so 0 copies give no rows, 10 give one and 11 give two. A
				// section with no rows also takes no HeadGap below its header.
				var rows = new int[(counts[s] + Columns - 1) / Columns];
				if (rows.Length > 0) top += HeadGap;
				for (int r = 0; r < rows.Length; r++)
				{
					// Gutter separates rows and is not added after the last one, so top ends
					// exactly at the bottom of the last row.
					if (r > 0) top += Gutter;
					rows[r] = top;
					top += tileHeight;
				}
				sections[s] = new DeckPictureLayout.Section(counts[s], headTop, rows);
			}

			return new DeckPictureLayout(tile, logoTop, logoWidth, logoHeight, nameTop, sections, top);
		}

		/// <summary>
		/// The style sheets a picture must be composed under: those of the element
		/// it is composed beneath and of that element's whole parent chain, the
		/// root's first, each one once.
		/// </summary>
		public static IReadOnlyList<StyleSheet> StylesOf(VisualElement tree)
		{
			var chain = new List<VisualElement>();
			// Inserting at the front puts the panel's root first. Sheets are then gathered from
			// the outermost element inward, so an outer sheet comes before the inner ones.
			for (var at = tree; at != null; at = at.parent)
				chain.Insert(0, at);
			var styles = new List<StyleSheet>();
			foreach (var element in chain)
				for (int i = 0; i < element.styleSheets.count; i++)
				{
					var sheet = element.styleSheets[i];
					// A sheet already gathered from an ancestor is skipped, so each one is added
					// once, at its outermost place.
					if (sheet != null && !styles.Contains(sheet))
						styles.Add(sheet);
				}
			return styles;
		}

		/// <summary>
		/// The picture's tree, laid out where the picture stands: the logo and the
		/// deck's name at the head, then each section's header with its count and
		/// its rows of up to ten cards.
		///
		/// <para>
		/// Every card is shown as <paramref name="guidance"/> prints it, and each
		/// printing's art is loaded once for however many of its cards are drawn,
		/// and released in <see cref="DeckPictureTree.Dispose"/> with the tree.
		/// </para>
		/// </summary>
		public static DeckPictureTree Compose(DeckDocument deck, DeckGuidance guidance,
			IEnumerable<StyleSheet> styles)
		{
			if (deck == null) throw new ArgumentNullException(nameof(deck));
			if (guidance == null) throw new ArgumentNullException(nameof(guidance));

			var lanes = guidance.Lanes(deck);
			var lists = new[] { lanes.Main, lanes.Legends, lanes.Wishes };
			var layout = Lay(lists[0].Count, lists[1].Count, lists[2].Count);

			var root = new VisualElement { name = Name };
			if (styles != null)
				foreach (var sheet in styles)
					if (sheet != null) root.styleSheets.Add(sheet);
			root.AddToClassList("menus");
			root.style.position = Position.Absolute;
			root.style.left = 0f;
			root.style.top = 0f;
			root.style.width = layout.Width;
			root.style.height = layout.Height;
			root.style.overflow = Overflow.Hidden;
			root.style.backgroundColor = new StyleColor(Ground);

			var ground = new VisualElement { name = "ground" };
			ground.AddToClassList("ground");
			root.Add(ground);

			// The logo, its own aspect, at the head of the picture - a vector
			// resource, centred and contained in its box.
			var logo = new VisualElement { name = "logo" };
			Place(logo, layout.LogoLeft, layout.LogoTop, layout.LogoWidth, layout.LogoHeight);
			logo.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
			logo.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
			logo.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
			logo.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
			var logoImage = Resources.Load<VectorImage>(LogoResource);
			if (logoImage == null)
				Debug.LogError($"the deck picture's logo is not at Resources/{LogoResource}");
			else
				logo.style.backgroundImage = new StyleBackground(Background.FromVectorImage(logoImage));
			root.Add(logo);

			// The deck's own name, in the display face, on one line and cut short
			// with an ellipsis when it is too long.
			var deckName = new Label((deck.Name ?? string.Empty).ToUpperInvariant()) { name = "deck-name" };
			deckName.AddToClassList("t-display");
			Place(deckName, layout.Left, layout.NameTop, layout.GridWidth, NameHeight);
			deckName.style.fontSize = NameSize;
			deckName.style.color = new StyleColor(Color.white);
			deckName.style.unityTextAlign = TextAnchor.MiddleLeft;
			deckName.style.whiteSpace = WhiteSpace.NoWrap;
			deckName.style.overflow = Overflow.Hidden;
			deckName.style.textOverflow = TextOverflow.Ellipsis;
			deckName.style.marginLeft = 0f;
			deckName.style.marginRight = 0f;
			deckName.style.paddingLeft = 0f;
			deckName.style.paddingRight = 0f;
			root.Add(deckName);

			var slots = new List<MenuCardFace>();
			var rowElements = new List<IReadOnlyList<VisualElement>>();
			var fabrics = new List<Texture2D>();
			// The cache is keyed on the art resource, so repeated copies of a printing share one
			// texture. Only non-null textures go into fabrics, the list released on disposal.
			var cache = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
			var tier = CardArt.TierFor(layout.TileHeight);

			for (int s = 0; s < Sections.Length; s++)
			{
				var key = Sections[s][0];
				var section = layout.Sections[s];
				root.Add(Head(key, Sections[s][1], Sections[s][2], section.Copies, layout, section.HeadTop));

				var rows = new List<VisualElement>();
				var copies = lists[s];
				for (int r = 0; r < section.RowTops.Count; r++)
				{
					var row = new VisualElement { name = $"{key}-row-{r}" };
					Place(row, layout.Left, section.RowTops[r], layout.GridWidth, layout.TileHeight);
					row.style.flexDirection = FlexDirection.Row;
					for (int c = 0; c < Columns; c++)
					{
						var index = r * Columns + c;
						// The last row of a section stops at the section's count, so that row may
						// hold fewer than ten tiles.
						if (index >= copies.Count) break;
						var tileName = $"{key}-{index}";
						var tile = Tile(tileName, layout.TileWidth, c);
						var slot = new MenuCardFace(tile, CardFaceMode.Tile, guidance.Keywords);
						var printing = guidance.Printing(copies[index].Card);
						// A card with no printing still takes its slot and its place in the faces
						// list, keeping indexes aligned with the deck's order.
						if (printing == null)
							slot.ShowNothing();
						else
							slot.Show(printing, ArtOf(printing, tier, cache, fabrics), copies[index].Finish);
						row.Add(tile);
						slots.Add(slot);
					}
					root.Add(row);
					rows.Add(row);
				}
				rowElements.Add(rows);
			}

			// This runs after every child is added, so the whole composed tree, headers and tiles
			// included, takes no pointer events or focus.
			Unpickable(root);
			return new DeckPictureTree(root, layout, slots, rowElements, fabrics);
		}

		/// <summary>
		/// The film a picture of <paramref name="layout"/> is drawn into - exactly
		/// the picture's size, with a depth buffer and no multisampling.
		/// </summary>
		public static RenderTexture Film(DeckPictureLayout layout)
		{
			if (layout == null) throw new ArgumentNullException(nameof(layout));
			var film = new RenderTexture(layout.Width, layout.Height, 24, RenderTextureFormat.ARGB32);
			film.name = "Deck picture";
			film.hideFlags = HideFlags.DontSave;
			film.antiAliasing = 1;
			film.Create();
			return film;
		}

		/// <summary>
		/// A copy of <paramref name="shared"/> that draws into <paramref name="film"/>
		/// at one pixel per pixel, clears it to the picture's ground first, and
		/// maps no screen position onto itself, so it takes no input.
		///
		/// <para>It is taken down with the film by <see cref="Discard"/>.</para>
		/// </summary>
		public static PanelSettings Panel(PanelSettings shared, RenderTexture film)
		{
			if (shared == null) throw new ArgumentNullException(nameof(shared));
			if (film == null) throw new ArgumentNullException(nameof(film));

			var picture = TouchLayout.Copy(shared);
			picture.name = "Deck picture panel";
			picture.hideFlags = HideFlags.DontSave;
			picture.targetTexture = film;
			picture.scaleMode = PanelScaleMode.ConstantPixelSize;
			picture.scale = 1f;
			picture.clearColor = true;
			picture.colorClearValue = Ground;
			// Below the menus it is copied from.
			picture.sortingOrder = shared.sortingOrder - 1f;
			picture.SetScreenToPanelSpaceFunction(_ => new Vector2(float.NaN, float.NaN));
			return picture;
		}

		/// <summary>
		/// The picture, as the bytes of the PNG its film is drawn as.
		///
		/// <para>
		/// Only the film's own pixels are read; nothing else on the screen.
		/// </para>
		/// </summary>
		public static byte[] Read(RenderTexture film)
		{
			if (film == null) throw new ArgumentNullException(nameof(film));
			var width = film.width;
			var height = film.height;
			// Films wider than the picture's maximum width are refused. Any height is accepted
			// because a deck too big for the narrowest tile grows taller.
			if (width <= 0 || width > Width || height <= 0)
				throw new ArgumentException($"a deck picture is read from a film at most {Width} wide, not {width}x{height}", nameof(film));

			var saved = RenderTexture.active;
			var readback = new Texture2D(width, height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontSave };
			try
			{
				// ReadPixels reads from the active render texture, so the film is made active
				// here. The finally block restores the caller's active texture and destroys the
				// readback even when encoding throws.
				RenderTexture.active = film;
				readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
				readback.Apply(updateMipmaps: false, makeNoLongerReadable: false);
				// The picture is made fully opaque, whatever alpha the film was
				// left with.
				var pixels = readback.GetPixels32();
				for (int i = 0; i < pixels.Length; i++)
					pixels[i].a = 255;
				readback.SetPixels32(pixels);
				return readback.EncodeToPNG();
			}
			finally
			{
				RenderTexture.active = saved;
				Gone(readback);
			}
		}

		/// <summary>Takes <paramref name="panel"/> down and releases <paramref name="film"/> - on every way a drawing ends.</summary>
		public static void Discard(PanelSettings panel, RenderTexture film)
		{
			if (panel != null)
			{
				// The panel lets go of its film before both are destroyed.
				panel.targetTexture = null;
				Gone(panel);
			}
			if (film != null)
			{
				// Clearing the active texture first means Unity is never left with a destroyed
				// film as its active render target.
				if (RenderTexture.active == film) RenderTexture.active = null;
				film.Release();
				Gone(film);
			}
		}

		static VisualElement Head(string key, string english, string colour, int copies, DeckPictureLayout layout, int top)
		{
			var head = new VisualElement { name = $"{key}-head" };
			head.AddToClassList("section-head");
			Place(head, layout.Left, top, layout.GridWidth, HeadHeight);

			var bar = new VisualElement { name = "bar" };
			bar.AddToClassList("section-head__bar");
			bar.AddToClassList($"section-head__bar--{colour}");
			head.Add(bar);

			var title = new Label { name = "title" };
			title.AddToClassList("t-display");
			title.AddToClassList("t-section");
			title.style.marginLeft = 13f;
			MenuWords.Put(title, english);
			head.Add(title);

			var count = new Label { name = "count" };
			count.AddToClassList("t-display");
			count.AddToClassList("section-head__count");
			count.style.marginLeft = 13f;
			// The count is passed as a function of copies rather than as fixed text.
			MenuWords.Put(count, () => MenuWords.Number(copies));
			head.Add(count);

			return head;
		}

		/// <summary>
		/// One card's slot, at the tile's width, with a gutter to its right
		/// unless it is the last in its row.
		/// </summary>
		static VisualElement Tile(string name, int width, int column)
		{
			var element = new VisualElement { name = name };
			element.AddToClassList("card-slot");
			MenuCardFace.Size(element, width);
			// The last column has no right margin, so ten tiles and nine gutters add up exactly to
			// GridWidth.
			element.style.marginRight = column < Columns - 1 ? Gutter : 0;

			var art = new VisualElement { name = "art" };
			art.AddToClassList("card-slot__art");
			// The art fills its tile, sized inline as the tile is.
			MenuCardFace.Size(art, width);
			element.Add(art);
			return element;
		}

		static Texture2D ArtOf(CatalogueEntry printing, string tier,
			Dictionary<string, Texture2D> cache, List<Texture2D> fabrics)
		{
			var resource = CardArt.ArtResource(printing, tier);
			if (cache.TryGetValue(resource, out var cached)) return cached;
			var part = CardArt.Load(resource);
			// A failed load is cached as null too, so the same missing resource is not tried again
			// for every copy.
			cache[resource] = part.Texture;
			if (part.Texture != null) fabrics.Add(part.Texture);
			return part.Texture;
		}

		static void Place(VisualElement element, int left, int top, int width, int height)
		{
			element.style.position = Position.Absolute;
			element.style.left = left;
			element.style.top = top;
			element.style.width = width;
			element.style.height = height;
		}

		/// <summary>
		/// A whole tree taken out of picking - a measured picture is read, not
		/// clicked, and nothing about the composition is for the touch layer to
		/// deliver events to.
		/// </summary>
		static void Unpickable(VisualElement element)
		{
			element.pickingMode = PickingMode.Ignore;
			element.focusable = false;
			foreach (var child in element.Children())
				Unpickable(child);
		}

		/// <summary>
		/// The value rounded down to a multiple of five - a <see cref="LiveCardElement"/>
		/// computes its seven fifths the same way, and only a whole multiple of five
		/// agrees the same in both to the pixel.
		/// </summary>
		static int FloorFive(int value) => value / 5 * 5;

		static void Gone(UnityEngine.Object thing)
		{
			// Destroy works only in play mode, so edit-mode teardown uses DestroyImmediate
			// instead.
			if (Application.isPlaying) UnityEngine.Object.Destroy(thing);
			else UnityEngine.Object.DestroyImmediate(thing);
		}

	}
}
