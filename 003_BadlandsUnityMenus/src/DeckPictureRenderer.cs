using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Badlands.Unity.Presentation.LiveCard;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
	/// <summary>
	/// Draws the deck's picture by composing and measuring it.
	///
	/// <para>
	/// The picture becomes a PNG off-screen: a copied <see cref="PanelSettings"/>
	/// targets a <see cref="RenderTexture"/> and a <see cref="UIDocument"/> on a
	/// host object of its own holds the picture's tree in it; once every card
	/// has settled, the film is read back.
	/// </para>
	///
	/// <para>
	/// The waiting is done by <see cref="DeckPictureFilm"/>, one frame's
	/// update at a time.
	/// </para>
	/// </summary>
	public sealed class DeckPictureRenderer : IDeckPictureRenderer
	{
		/// <summary>How long the picture is given to draw before the run is declared failed.</summary>
		public const float Bound = 10f;

		/// <summary>The film's and the document's object name, for reading a leaked one off the scene.</summary>
		public const string ObjectName = "Deck picture";

		readonly Func<PanelSettings> shared;
		readonly Func<IReadOnlyList<StyleSheet>> styles;
		DeckPictureFilm drawing;

		/// <summary>
		/// <paramref name="shared"/> supplies the menus' panel settings, which the
		/// picture's panel is copied from; <paramref name="styles"/> supplies the
		/// style sheets the picture is composed under.
		/// </summary>
		public DeckPictureRenderer(Func<PanelSettings> shared, Func<IReadOnlyList<StyleSheet>> styles)
		{
			this.shared = shared ?? throw new ArgumentNullException(nameof(shared));
			this.styles = styles ?? throw new ArgumentNullException(nameof(styles));
		}

		/// <summary>
		/// Composes the deck's picture off-screen and measures it.
		///
		/// <para>
		/// The menus' panel is copied, so the picture's font and theme style sheet
		/// are the menus' own; the copy maps no screen position onto itself.
		/// </para>
		///
		/// <para>
		/// <paramref name="done"/> runs exactly once, with the bytes when the
		/// picture is drawn and an account when it is not.
		/// </para>
		/// </summary>
		public void Render(DeckDocument deck, DeckGuidance guidance, Action<DeckPictureResult> done)
		{
			if (done == null) throw new ArgumentNullException(nameof(done));

			// Only one drawing runs at a time. A second request fails at once through its callback
			// and does not throw.
			if (drawing != null)
			{
				done(DeckPictureResult.Failure("a deck picture is already being drawn"));
				return;
			}
			// The picture is waited for frame by frame, which only happens while
			// the game is playing.
			if (!Application.isPlaying)
			{
				done(DeckPictureResult.Failure("a deck picture is drawn by the player loop, which is not running"));
				return;
			}
			// A device with no graphics at all draws nothing into the film, so the
			// run is failed plainly rather than handed a blank picture.
			if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
			{
				done(DeckPictureResult.Failure("this device has no graphics device to draw a picture with"));
				return;
			}

			var source = shared();
			if (source == null)
			{
				done(DeckPictureResult.Failure("the menus have no panel settings to copy for a picture"));
				return;
			}

			RenderTexture film = null;
			PanelSettings panel = null;
			DeckPictureTree tree = null;
			GameObject host = null;
			try
			{
				// Anything that throws from here on lands in the catch. Each resource made so far
				// is torn down there, and done still runs once with the message.
				tree = DeckPicture.Compose(deck, guidance, styles());

				film = DeckPicture.Film(tree.Layout);
				panel = DeckPicture.Panel(source, film);

				// The host is made inactive, the panel set before the object activates,
				// so the UIDocument never allocates a panel of its own.
				host = new GameObject(ObjectName);
				host.SetActive(false);
				var document = host.AddComponent<UIDocument>();
				document.panelSettings = panel;
				var filming = host.AddComponent<DeckPictureFilm>();
				host.SetActive(true);

				var stage = document.rootVisualElement;
				stage.pickingMode = PickingMode.Ignore;
				stage.focusable = false;
				stage.Add(tree.Root);

				// The renderer counts as busy before Begin. The completion callback clears that
				// before calling done, so done may start another picture.
				drawing = filming;
				filming.Begin(document, tree, panel, film, Time.realtimeSinceStartup + Bound,
					result =>
					{
						drawing = null;
						done(result);
					});
			}
			catch (Exception exception)
			{
				// Whatever was made before the failure is taken down.
				Debug.LogException(exception);
				drawing = null;
				tree?.Dispose();
				if (host != null) UnityEngine.Object.Destroy(host);
				DeckPicture.Discard(panel, film);
				done(DeckPictureResult.Failure(exception.Message));
			}
		}
	}

	/// <summary>
	/// The host of one picture's drawing: reads its film back once every card
	/// is drawn and the count of draws has held still for <see cref="SteadyFrames"/>
	/// frames running, then takes the picture down and reports the result to
	/// whoever is waiting.
	/// </summary>
	[AddComponentMenu("")]
	public sealed class DeckPictureFilm : MonoBehaviour
	{
		/// <summary>How many frames running the picture must be drawn with no new draws before it is read.</summary>
		public const int SteadyFrames = 2;

		UIDocument document;
		DeckPictureTree tree;
		PanelSettings panel;
		RenderTexture film;
		float due;
		Action<DeckPictureResult> done;
		int steady;
		/// <summary>
		/// Starting at -1 means the first frame can never match, so at least SteadyFrames plus one
		/// frames pass before a read.
		/// </summary>
		int draws = -1;

		internal void Begin(UIDocument on, DeckPictureTree drawn, PanelSettings copy, RenderTexture into,
			float until, Action<DeckPictureResult> finished)
		{
			document = on;
			tree = drawn;
			panel = copy;
			film = into;
			due = until;
			done = finished;
		}

		void Update()
		{
			if (done == null) return;

			// A card's art, stamps and foil may land over several frames, so the
			// picture is read only when every card is drawn and the number of draws
			// has stayed the same for frames running; if that never comes, the run
			// fails once its time is up.
			var drawn = tree.Draws;
			// The count of draws held still only counts while Drawn is true. Any new draw, or the
			// tree falling out of shape, resets the count to zero.
			steady = tree.Drawn && drawn == draws ? steady + 1 : 0;
			draws = drawn;

			if (steady >= SteadyFrames)
			{
				DeckPictureResult result;
				// A failed read still goes through Finish, so teardown and the single callback
				// happen whichever way the read goes.
				try { result = DeckPictureResult.Of(DeckPicture.Read(film)); }
				catch (Exception exception)
				{
					Debug.LogException(exception);
					result = DeckPictureResult.Failure(exception.Message);
				}
				Finish(result);
			}
			else if (Time.realtimeSinceStartup > due)
			{
				Finish(DeckPictureResult.Failure(
					"the deck picture was not drawn within " + DeckPictureRenderer.Bound + " seconds"));
			}
		}

		void OnDestroy()
		{
			// When the host is destroyed from outside, done is still set. The waiting caller is
			// then told of the failure once, after teardown, and done is cleared first so it
			// cannot fire twice.
			if (done != null)
			{
				var waiting = done;
				done = null;
				TearDown();
				waiting(DeckPictureResult.Failure("the deck picture's host was destroyed before it was drawn"));
			}
		}

		void Finish(DeckPictureResult result)
		{
			// Before anything waiting is told, so a composer that starts the next
			// picture from its callback finds this one already taken down.
			var waiting = done;
			done = null;
			TearDown();
			// Destroying the game object triggers OnDestroy, which does nothing because done was
			// already cleared just above.
			Destroy(gameObject);
			waiting(result);
		}

		void TearDown()
		{
			tree?.Dispose();
			tree = null;
			if (document != null)
			{
				document.enabled = false;
				document.panelSettings = null;
			}
			DeckPicture.Discard(panel, film);
			panel = null;
			film = null;
		}
	}

	/// <summary>The composer's clipboard, which is the platform's general copy buffer.</summary>
	public sealed class SystemTextClipboard : ITextClipboard
	{
		public string Read() => GUIUtility.systemCopyBuffer;
		/// <summary>
		/// A null write clears the buffer to empty text.
		/// </summary>
		public void Write(string text) => GUIUtility.systemCopyBuffer = text ?? string.Empty;
	}
}
