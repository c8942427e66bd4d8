using System;
using System.Collections.Generic;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The first-run tour of one screen: a veil over the whole screen that darkens everything but a pulsing ring around
    /// what the current step explains, and a card naming that step. Steps name the screen's own elements; a step
    /// naming none that is present shows over the layout as a whole.
    /// </summary>
    public sealed class GuideOverlay
    {
        /// <summary>The whole-layer veil's class.</summary>
        public const string ScrimClass = "guide__veil";
        /// <summary>The dimmed field's class, behind the card.</summary>
        public const string DimClass = "guide__dim";
        /// <summary>The pulsing ring's class.</summary>
        public const string RingClass = "guide__ring";
        /// <summary>The ring's low variant.</summary>
        public const string RingLowClass = "guide__ring--low";
        /// <summary>How long one pulse of the ring takes.</summary>
        public const long PulseMilliseconds = 1100L;
        /// <summary>The card's stacked variant.</summary>
        public const string StackedClass = "guide__callout--stacked";
        private readonly GuideLook look;
        private readonly Label nextLabel;
        /// <summary>
        /// Called with the screen only when a tour ends as seen.
        /// </summary>
        private readonly Action<MenuScreen> done;
        private VisualElement tree;
        /// <summary>
        /// The element focused before the tour opened, focused again when it closes.
        /// </summary>
        private VisualElement caretWas;
        private readonly List<GuideStep> shown = new();
        private readonly List<VisualElement> targets = new();

        /// <summary>
        /// Builds the overlay into <paramref name="layer"/>, so it sits over the screens behind it; nothing shows
        /// until <see cref="Open"/>.
        /// </summary>
        public GuideOverlay(VisualElement layer, Func<bool> quiet, Action<MenuScreen> done)
        {
            if (layer is null) throw new ArgumentNullException(nameof(layer));
            if (quiet is null) throw new ArgumentNullException(nameof(quiet));
            this.done = done ?? throw new ArgumentNullException(nameof(done));
            // The cut callback reads the current targets each time, so the hole follows the step.
            look = new GuideLook("guide", "guide-veil", ScrimClass, quiet, () => Showing, Cut, 0.01f);
            SkipButton = FooterButton("skip", "SKIP", false);
            SkipButton.clicked += Skip;
            Foot.Add(SkipButton);
            Foot.Add(GuideLook.Spacer());
            BackButton = FooterButton("back", "BACK", false);
            BackButton.clicked += Previous;
            Foot.Add(BackButton);
            NextButton = FooterButton("next", "NEXT", true);
            NextButton.AddToClassList("guide__next");
            NextButton.clicked += Next;
            nextLabel = GuideLook.LabelOf(NextButton);
            Foot.Add(NextButton);
            // Focusable so the root can receive the trickled key and navigation events.
            Root.focusable = true;
            // Caught on the way down, ahead of the handling of the elements below.
            Root.RegisterCallback<KeyDownEvent>(Typed, TrickleDown.TrickleDown);
            // Navigation events are kept to the card as well.
            Root.RegisterCallback<NavigationMoveEvent>(Mine, TrickleDown.TrickleDown);
            Root.RegisterCallback<NavigationSubmitEvent>(Mine, TrickleDown.TrickleDown);
            // Hidden until Open.
            Root.style.display = DisplayStyle.None;
            layer.Add(Root);
        }

        /// <summary>The layer root: the veil.</summary>
        public VisualElement Root => look.Root;
        /// <summary>The dimmed field, behind the card.</summary>
        public VisualElement Veil => look.Field;
        /// <summary>The pulsing ring around the element the current step explains.</summary>
        public VisualElement Ring => look.Ring;
        /// <summary>The moving card.</summary>
        public VisualElement Callout => look.Callout;
        /// <summary>The step counter, such as "STEP 2 OF 9".</summary>
        public Label Count => look.Count;
        /// <summary>The current step's short heading.</summary>
        public Label Title => look.Title;
        /// <summary>The current step's body, in touch wording under touch.</summary>
        public Label Body => look.Body;
        public Button BackButton { get; }
        public Button NextButton { get; }
        public Button SkipButton { get; }

        /// <summary>True while the card is being shown.</summary>
        public bool Showing { get; private set; }
        /// <summary>What the opener showed it for, null when nothing is showing.</summary>
        public MenuScreen? Screen { get; private set; }
        /// <summary>The index into <see cref="Shown"/> of the current step.</summary>
        public int Step { get; private set; }
        /// <summary>Every step this instance was opened with, in order.</summary>
        public IReadOnlyList<GuideStep> Shown => shown;
        /// <summary>The element the ring is around, or null when the step names nothing present on this platform.</summary>
        public VisualElement Target => targets.Count > 0 ? targets[0] : null;
        /// <summary>Every element the ring is around, in the order the step names them; empty when none is present on this platform.</summary>
        public IReadOnlyList<VisualElement> Targets => targets;
        /// <summary>Whether the card has been placed since it last moved to another step.</summary>
        public bool Placed => look.Placed;
        /// <summary>The buttons currently shown, in the order Tab moves through them.</summary>
        public IReadOnlyList<VisualElement> FocusOrder
        {
            get
            {
                var order = new List<VisualElement> { SkipButton };
                if (Step > 0) order.Add(BackButton);
                order.Add(NextButton);
                return order;
            }
        }

        /// <summary>The card's button row.</summary>
        private VisualElement Foot => look.Foot;

        /// <summary>
        /// Opens the tour of <paramref name="steps"/> for <paramref name="screen"/>, over the elements of
        /// <paramref name="screenTree"/>, at its first step.
        /// </summary>
        public void Open(MenuScreen screen, VisualElement screenTree, IReadOnlyList<GuideStep> steps)
        {
            if (steps is null || steps.Count == 0)
                throw new ArgumentException("a guide opens on at least one step", nameof(steps));
            tree = screenTree ?? throw new ArgumentNullException(nameof(screenTree));
            shown.Clear();
            shown.AddRange(steps);
            Screen = screen;
            // Opening over an open tour replaces its steps but keeps the focus saved the first
            // time, and does not replay the show sound.
            var wasShowing = Showing;
            Showing = true;
            Root.style.display = DisplayStyle.Flex;
            Show(0);
            if (!wasShowing)
            {
                // Taken after Show and before NextButton.Focus, so it is the focus from before the
                // tour.
                caretWas = Root.panel?.focusController?.focusedElement as VisualElement;
                Sounds.Play(SoundCue.DialogOpen);
            }
            look.Pulse();
            NextButton.Focus();
        }

        /// <summary>
        /// Shows <paramref name="step"/>: moves the ring to its elements, rewords the card, and shows or hides the Back
        /// button, then restarts the wait to be placed. A step naming no present element shows over the layout as a
        /// whole.
        /// </summary>
        public void Show(int step)
        {
            if (step < 0 || step >= shown.Count)
                throw new ArgumentOutOfRangeException(nameof(step));
            Step = step;
            var it = shown[step];
            targets.Clear();
            foreach (var name in it.Elements)
            {
                // Names missing from this screen are skipped; with none found the ring has no
                // targets and the card shows over the whole layout.
                var element = tree.Q(name);
                if (element is not null) targets.Add(element);
            }
            var stepIsLast = step == shown.Count - 1;
            var count = shown.Count;
            // Built as a function so the wording can be formatted again, with the step numbers
            // captured here.
            MenuWords.Put(Count, () => MenuWords.Format("STEP {0} OF {1}", step + 1, count));
            MenuWords.Put(Title, it.Title);
            MenuWords.Put(Body, it.BodyOn(look.Touch()));
            MenuWords.Put(nextLabel, stepIsLast ? "FINISH" : "NEXT");
            // With no Back on the first step, FocusOrder leaves it out as well.
            BackButton.style.display = step == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            look.Restart();
        }

        /// <summary>Shows the next step, or finishes the tour when the current one is the last.</summary>
        public void Next()
        {
            // Next on the last step finishes rather than throwing from Show.
            if (Step >= shown.Count - 1)
            {
                Finish();
                return;
            }
            Show(Step + 1);
            NextButton.Focus();
        }

        /// <summary>Shows the step before this one.</summary>
        public void Previous()
        {
            if (Step > 0) Show(Step - 1);
        }

        /// <summary>Ends the tour with its last step seen: closes and tells the screen it is over.</summary>
        public void Finish() => Close(seen: true);

        /// <summary>Ends the tour early with what has been seen of it counted as seen.</summary>
        public void Skip() => Close(seen: true);

        /// <summary>
        /// Ends the tour without marking it seen, telling the screen nothing, so the tour can come back.
        /// </summary>
        public void Leave() => Close(seen: false);

        /// <summary>
        /// Moves focus <paramref name="step"/> places through the buttons shown, wrapping. Focus held elsewhere
        /// starts at the end the direction comes from.
        /// </summary>
        public void Move(int step)
        {
            var order = FocusOrder;
            var held = Holding(order);
            held = held < 0
                ? (step > 0 ? 0 : order.Count - 1)
                : (((held + step) % order.Count) + order.Count) % order.Count;
            order[held].Focus();
        }

        /// <summary>Puts the card beside the element the current step explains.</summary>
        public void Place()
        {
            look.Place();
        }

        /// <summary>
        /// Where the veil leaves a hole: around the elements the current step names, or nothing when none is present.
        /// </summary>
        private Rect? Cut()
        {
            var boxes = new List<Rect>(targets.Count);
            foreach (var target in targets) boxes.Add(target.worldBound);
            return GuideLook.Around(boxes);
        }

        private void Close(bool seen)
        {
            // Closing twice does nothing, and done is called once per tour.
            if (!Showing) return;
            // Read before Screen is cleared, for the done call at the end.
            var from = Screen!.Value;
            look.Stop();
            Showing = false;
            Screen = null;
            targets.Clear();
            tree = null;
            Root.style.display = DisplayStyle.None;
            if (seen) Sounds.Play(SoundCue.DialogClose);
            caretWas?.Focus();
            caretWas = null;
            // done runs last, after the overlay is hidden and focus is restored, so the screen can
            // open another tour from it.
            if (seen) done(from);
        }

        /// <summary>
        /// The keys while the tour is showing: Tab moves through the card's buttons, Enter presses the one held, and
        /// these keys and the Tab and line-break characters go no further.
        /// </summary>
        private void Typed(KeyDownEvent pressed)
        {
            switch (pressed.keyCode)
            {
                case KeyCode.Tab:
                    Move(pressed.shiftKey ? -1 : 1);
                    break;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    Pressed();
                    break;
                default:
                    // Other keys pass through untouched; only the Tab and line-break characters
                    // are held back.
                    if (pressed.character is not ('\t' or '\n' or '\r')) return;
                    break;
            }
            // Tab and Enter are consumed even when no button held focus.
            Mine(pressed);
        }

        /// <summary>Presses the card's button that holds focus.</summary>
        private void Pressed()
        {
            var order = FocusOrder;
            var held = Holding(order);
            if (held < 0) return;
            var button = order[held];
            if (button == NextButton) Next();
            else if (button == BackButton)
            {
                Previous();
                (Step > 0 ? BackButton : NextButton).Focus();
            }
            else if (button == SkipButton) Skip();
        }

        /// <summary>The index into <paramref name="order"/> of the element holding focus, or -1 when none of them does.</summary>
        private int Holding(IReadOnlyList<VisualElement> order)
        {
            // Walks up from the focused element, so focus on a child of a button counts as that
            // button.
            for (var held = Root.panel?.focusController?.focusedElement as VisualElement;
                 held is not null;
                 held = held.parent)
            {
                for (var slot = 0; slot < order.Count; slot++)
                    if (order[slot] == held) return slot;
            }
            return -1;
        }

        /// <summary>Finishes one of the card's own events here, so it goes no further.</summary>
        private void Mine(EventBase key)
        {
            // Stops the focus controller acting on the event too, as well as later handlers.
            Root.panel?.focusController?.IgnoreEvent(key);
            key.StopPropagation();
        }

        /// <summary>
        /// A footer button of the card with its wording put through <see cref="MenuWords"/>.
        /// </summary>
        private static Button FooterButton(string name, string words, bool primary)
        {
            var made = GuideLook.FooterButton(name, primary);
            MenuWords.Put(GuideLook.LabelOf(made), words);
            return made;
        }
    }
}
