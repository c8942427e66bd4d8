using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The card-art download screen: the progress bar, a count of frames against the
    /// frames wanted, and a picture of cards drifting under a shallow depth of field.
    /// It opens while a pass is downloading and has frames to fetch, and closes when
    /// the pass is ready, a short while after it fails, or when the player dismisses it.
    ///
    /// Owned by its root. An application calls <see cref="Advance"/> each frame; on a
    /// low-tier device the picture is not built.
    /// </summary>
    public sealed class CardArtLoadingScreen : IDisposable
    {
        /// <summary>The title.</summary>
        public const string Title = "DOWNLOADING CARD ART";

        /// <summary>What a failure says.</summary>
        public const string FailureSentence =
            "The card art could not be downloaded. Your cards are drawn as they were.";

        /// <summary>How long the failure stays before the screen closes.</summary>
        public const float FailureSeconds = 4f;

        /// <summary>
        /// Read on each open rather than once, so a screen opened later shows the printings current
        /// at that time.
        /// </summary>
        private readonly Func<IReadOnlyList<CatalogueEntry>> printings;
        private ICardArtProgress progress;
        private bool dismissed;
        private bool withheld;
        private float moved;
        /// <summary>
        /// Negative while no failure is being shown; from zero upward it counts the seconds the
        /// failure sentence has been on screen.
        /// </summary>
        private float failingFor = -1f;

        /// <summary>
        /// What the picture's lanes draw their randomness from; set a seeded one for a
        /// reproducible picture.
        /// </summary>
        public System.Random Random { get; set; } = new System.Random();

        /// <summary>
        /// Binds the screen to its named elements.
        /// </summary>
        /// <param name="root">The visual element holding them.</param>
        /// <param name="shown">
        /// The printings for the picture's lanes, read each time the screen opens.
        /// </param>
        public CardArtLoadingScreen(VisualElement root, Func<IReadOnlyList<CatalogueEntry>> shown)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
            // A null source behaves as one with no printings, so the stage is built with no cards
            // rather than throwing on open.
            printings = shown ?? (() => new CatalogueEntry[0]);
            Stage = root.Q("stage");
            Fill = root.Q("fill");
            Count = root.Q<Label>("count");
            Failure = root.Q<Label>("failure");
            Leave = root.Q<Button>("leave");
            Indicator = root.Q("indicator");
            Spot = root.Q("spot");
            // Indicator and Spot may be absent; only these five are needed by the drawing and
            // closing code.
            if (Stage == null || Fill == null || Count == null || Failure == null || Leave == null)
            {
                throw new InvalidOperationException(
                    "components/CardArtLoading.uxml names stage, fill, count, failure and leave, " +
                        "and one of them is missing");
            }
            MenuWords.Put(root.Q<Label>("title"), Title);
            MenuWords.Put(Failure, FailureSentence);
            Leave.clicked += Dismiss;
            // Starts hidden; only Show makes it visible, when a watched pass is downloading.
            root.style.display = DisplayStyle.None;
            Failure.style.display = DisplayStyle.None;
        }

        /// <summary>The element the screen shows and hides.</summary>
        public VisualElement Root { get; }

        /// <summary>The element the picture is drawn on.</summary>
        public VisualElement Stage { get; }

        /// <summary>The element the bar's width follows.</summary>
        public VisualElement Fill { get; }

        /// <summary>
        /// The loading indicator, shown when there is no picture, or null where the
        /// component has none.
        /// </summary>
        public VisualElement Indicator { get; }

        /// <summary>The moving part of the loading indicator, or null where the component has none.</summary>
        public VisualElement Spot { get; }

        /// <summary>The element the count is written on.</summary>
        public Label Count { get; }

        /// <summary>The element the failure sentence is written on, hidden until there is one.</summary>
        public Label Failure { get; }

        /// <summary>The close button.</summary>
        public Button Leave { get; }

        /// <summary>Whether the screen is showing.</summary>
        public bool Open { get; private set; }

        /// <summary>The share of the frames present, in 0..1, as the last draw had it.</summary>
        public float Filled { get; private set; }

        /// <summary>The picture source while the screen is open, otherwise null.</summary>
        public CardArtStage Scene { get; private set; }

        /// <summary>
        /// The size the picture is made at. Null for the screen's.
        /// </summary>
        public Vector2Int? PictureSize { get; set; }

        /// <summary>
        /// Keeps the screen from opening without dismissing it. Clearing the flag lets
        /// the watched pass's state be applied again at once.
        /// </summary>
        public bool Withheld
        {
            get => withheld;
            set
            {
                withheld = value;
                // Applying the state at once means a pass already downloading opens the screen
                // now, not at its next change.
                if (!withheld && progress != null)
                {
                    Moved();
                }
            }
        }

        /// <summary>
        /// Watches another pass's progress, or stops with null.
        /// </summary>
        /// <param name="pass">What to draw; null stops.</param>
        public void Watch(ICardArtProgress pass)
        {
            if (progress != null)
            {
                progress.Changed -= Moved;
            }
            progress = pass;
            // A new pass gets a fresh chance to open even if the player dismissed the previous
            // one.
            dismissed = false;
            if (progress != null)
            {
                progress.Changed += Moved;
                // Applies the pass's current state at once, since Changed fires only on later
                // changes.
                Moved();
            }
        }

        /// <summary>Moves the screen's own clock and its effects while it is open.</summary>
        /// <param name="seconds">The time since the last call.</param>
        public void Advance(float seconds)
        {
            if (!Open)
            {
                return;
            }
            // Scene is null on a low-tier device, where only the indicator moves.
            Scene?.Advance(seconds);
            moved += seconds;
            LoadingIndicator.Move(Spot, moved);
            if (failingFor >= 0f)
            {
                failingFor += seconds;
                // With FailureSeconds at 4, a failure first seen mid-frame closes the screen on
                // the first Advance that brings the total to 4 seconds or more.
                if (failingFor >= FailureSeconds)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Closes the screen until the watched pass fetches its manifest again or
        /// another pass is watched.
        /// </summary>
        public void Dismiss()
        {
            // Set before closing so a later Downloading change does not reopen the screen; cleared
            // by FetchingManifest or by Watch.
            dismissed = true;
            Close();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Watch(null);
            // Watch(null) unsubscribes first so no change event can reopen the screen after it
            // closes.
            Close();
        }

        private void Moved()
        {
            switch (progress.State)
            {
                case CardArtPassState.FetchingManifest:
                    // A new manifest fetch starts a new attempt, so a dismissal no longer holds.
                    dismissed = false;
                    break;
                case CardArtPassState.Downloading:
                    // Opens only with frames to fetch; a pass with nothing to download never shows
                    // the screen.
                    if (!Open && !dismissed && !withheld && progress.FacesToFetch > 0)
                    {
                        Show();
                    }
                    break;
                case CardArtPassState.Ready:
                    Close();
                    break;
                case CardArtPassState.Failed:
                    // Only an open screen shows the failure, and only the first Failed change
                    // starts the countdown, so repeated changes do not reset it.
                    if (Open && failingFor < 0f)
                    {
                        failingFor = 0f;
                        Failure.style.display = DisplayStyle.Flex;
                    }
                    break;
            }
            // Draw reads the progress counts, so it runs only while the bar is visible.
            if (Open)
            {
                Draw();
            }
        }

        private void Show()
        {
            Open = true;
            // Clears any countdown left by an earlier failure so a reopened screen is not closed
            // early.
            failingFor = -1f;
            Failure.style.display = DisplayStyle.None;
            moved = 0f;
            if (!DeviceTier.Low)
            {
                // Measured at open, so a later change of window size does not resize the picture
                // until the next open.
                var size = PictureSize ?? new Vector2Int(Screen.width, Screen.height);
                Scene = new CardArtStage(size.x, size.y, printings(), Random);
                Stage.style.backgroundImage =
                    new StyleBackground(Background.FromRenderTexture(Scene.Picture));
            }
            if (Indicator != null)
            {
                // The indicator stands in for the picture only when there is none.
                Indicator.style.display =
                    Scene == null ? DisplayStyle.Flex : DisplayStyle.None;
                LoadingIndicator.Move(Spot, moved);
            }
            Root.style.display = DisplayStyle.Flex;
        }

        private void Close()
        {
            Open = false;
            failingFor = -1f;
            Root.style.display = DisplayStyle.None;
            // Cleared before the stage is disposed so the element does not keep drawing a released
            // texture.
            Stage.style.backgroundImage = StyleKeyword.Null;
            if (Scene != null)
            {
                Scene.Dispose();
                Scene = null;
            }
        }

        private void Draw()
        {
            Filled = CardArtDownloader.Share(progress);
            Fill.style.width = Length.Percent(Filled * 100f);
            // Shows the done and wanted counts, for example "12 / 40".
            Count.text = MenuWords.Number(progress.FacesDone) + " / " + MenuWords.Number(progress.FacesToFetch);
        }
    }
}
