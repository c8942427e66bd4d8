using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The start-up loading screen over the menus while the shaders warm up: a bar for the states
    /// warmed against the states to warm, and the loading indicator. It drives the warm-up one step
    /// a frame and closes, handing over to the menus, once it is finished.
    ///
    /// Owned by its root. An application calls <see cref="Advance"/> each frame.
    /// </summary>
    public sealed class WarmupLoadingScreen : IDisposable
    {
        /// <summary>The title.</summary>
        public const string Title = "PREPARING THE TABLE";

        private readonly Func<IReadOnlyList<CatalogueEntry>> printings;
        private readonly Action warmedUp;
        private IWarmupSource source;
        private float moved;

        /// <param name="root">The element holding the component's named elements.</param>
        /// <param name="shown">The printings the loading picture may show.</param>
        /// <param name="warmedUp">Runs once when a warm-up this screen showed is finished.</param>
        public WarmupLoadingScreen(VisualElement root, Func<IReadOnlyList<CatalogueEntry>> shown, Action warmedUp)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
            printings = shown ?? (() => new CatalogueEntry[0]);
            this.warmedUp = warmedUp;
            Stage = root.Q("stage");
            Fill = root.Q("fill");
            Spot = root.Q("spot");
            if (Stage == null || Fill == null || Spot == null)
            {
                throw new InvalidOperationException(
                    "components/WarmupLoading.uxml names stage, fill and spot, and one of them is missing");
            }
            MenuWords.Put(root.Q<Label>("title"), Title);
            // The picture belongs to the card-art screen; this one shows only the bar and indicator.
            Stage.style.display = DisplayStyle.None;
            root.style.display = DisplayStyle.None;
        }

        /// <summary>Whether the warm-up has anything to show a screen for: a source not already finished.</summary>
        public static bool Opens(IWarmupSource source) => source != null && !source.Finished;

        /// <summary>The element the screen shows and hides.</summary>
        public VisualElement Root { get; }

        public VisualElement Stage { get; }

        /// <summary>The element the bar's width follows.</summary>
        public VisualElement Fill { get; }

        /// <summary>The moving part of the loading indicator.</summary>
        public VisualElement Spot { get; }

        /// <summary>Whether the screen is showing.</summary>
        public bool Open { get; private set; }

        /// <summary>The share of the states warmed, in 0..1, as the last draw had it.</summary>
        public float Filled { get; private set; }

        /// <summary>The printings the screen was opened with.</summary>
        public IReadOnlyList<CatalogueEntry> Printings { get; private set; } = new CatalogueEntry[0];

        /// <summary>
        /// Begins the warm-up and shows the screen while it runs; false, with nothing shown, when
        /// there is nothing to warm.
        /// </summary>
        public bool Show(IWarmupSource warmup)
        {
            if (Open || !Opens(warmup)) return false;
            warmup.Begin();
            if (warmup.Finished) return false;
            source = warmup;
            Printings = printings();
            moved = 0f;
            Open = true;
            Draw();
            LoadingIndicator.Move(Spot, moved);
            Root.style.display = DisplayStyle.Flex;
            return true;
        }

        /// <summary>Steps the warm-up and the indicator; closes and hands over once it is finished.</summary>
        public void Advance(float seconds)
        {
            if (!Open) return;
            source.Step();
            moved += seconds;
            LoadingIndicator.Move(Spot, moved);
            Draw();
            if (!source.Finished) return;
            Close();
            warmedUp?.Invoke();
        }

        public void Dispose() => Close();

        private void Draw()
        {
            Filled = source.Total > 0 ? Math.Min(1f, (float)source.Warmed / source.Total) : 0f;
            Fill.style.width = Length.Percent(Filled * 100f);
        }

        private void Close()
        {
            Open = false;
            source = null;
            Root.style.display = DisplayStyle.None;
        }
    }
}
