using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The tutorial's callout over the duel: the shared guide look, opened around the card, zone
    /// group or element a step explains, with a Next button while the step waits to be read, and
    /// a completion panel at the end.
    /// </summary>
    public sealed class DuelCallout
    {
        private readonly DuelScreen screen;
        private readonly GuideLook look;
        private readonly Button next;
        private readonly Button proceed;
        private readonly Button following;
        private bool showing;
        private CardEntity card;
        private CardZoneGroup group;
        private VisualElement element;

        public DuelCallout(DuelScreen screen, VisualElement root)
        {
            this.screen = screen ?? throw new ArgumentNullException(nameof(screen));
            if (root == null) throw new ArgumentNullException(nameof(root));
            look = new GuideLook("duel-guide", "duel-guide-veil", "guide__veil",
                () => DuelPreferences.ReduceMotion, () => showing, Cut);

            next = Footer("callout-next", Phrase.ButtonNext, true);
            next.clicked += () => NextPressed?.Invoke();
            proceed = Footer("callout-continue", Phrase.ButtonContinue, true);
            proceed.clicked += () => ContinuePressed?.Invoke();
            following = Footer("callout-next-tutorial", Phrase.ButtonNextTutorial, false);
            following.clicked += () => NextTutorialPressed?.Invoke();
            look.Foot.Add(following);
            look.Foot.Add(GuideLook.Spacer());
            look.Foot.Add(proceed);
            look.Foot.Add(next);

            // The veil never stops the duel's own input: only the callout takes pointer hits.
            look.Root.pickingMode = PickingMode.Ignore;
            look.Field.pickingMode = PickingMode.Ignore;
            look.Root.style.display = DisplayStyle.None;
            root.Add(look.Root);
        }

        /// <summary>Raised when Next is pressed on a callout that waits to be read.</summary>
        public event Action NextPressed;

        /// <summary>Raised when Continue is pressed on the completion panel.</summary>
        public event Action ContinuePressed;

        /// <summary>Raised when Next Tutorial is pressed on the completion panel.</summary>
        public event Action NextTutorialPressed;

        /// <summary>True while a callout or the completion panel is shown.</summary>
        public bool Showing => showing;

        /// <summary>The shared look: veil, ring and callout.</summary>
        public GuideLook Look => look;

        /// <summary>
        /// Shows <paramref name="text"/> — or <paramref name="touch"/> under the touch layout,
        /// where there is one — around the card, else the group, else the element; with none
        /// of them it stands over the table as a whole. A callout that waits offers Next.
        /// </summary>
        public void Say(string text, string touch, bool waits, CardEntity card, CardZoneGroup group, VisualElement element)
        {
            this.card = card;
            this.group = group;
            this.element = element;
            look.Count.text = string.Empty;
            look.Count.style.display = DisplayStyle.None;
            look.Title.text = string.Empty;
            look.Title.style.display = DisplayStyle.None;
            look.Body.text = touch != null && look.Touch() ? touch : text ?? string.Empty;
            next.style.display = waits ? DisplayStyle.Flex : DisplayStyle.None;
            proceed.style.display = DisplayStyle.None;
            following.style.display = DisplayStyle.None;
            Open();
        }

        /// <summary>Shows the completion panel: Continue, and Next Tutorial when one follows.</summary>
        public void Complete(bool more)
        {
            card = null;
            group = null;
            element = null;
            look.Count.style.display = DisplayStyle.None;
            look.Title.text = Narration.Say(Phrase.TutorialCompleteTitle);
            look.Title.style.display = DisplayStyle.Flex;
            look.Body.text = string.Empty;
            next.style.display = DisplayStyle.None;
            proceed.style.display = DisplayStyle.Flex;
            following.style.display = more ? DisplayStyle.Flex : DisplayStyle.None;
            Open();
        }

        /// <summary>Hides the callout and forgets what it pointed at.</summary>
        public void Quiet()
        {
            showing = false;
            card = null;
            group = null;
            element = null;
            look.Stop();
            look.Root.style.display = DisplayStyle.None;
        }

        /// <summary>Keeps the veil and callout on what they point at as the table moves.</summary>
        public void Follow()
        {
            if (showing) look.Place();
        }

        private void Open()
        {
            showing = true;
            look.Root.style.display = DisplayStyle.Flex;
            look.Restart();
            look.Pulse();
        }

        private Rect? Cut()
        {
            Rect? spot = null;
            if (card != null) spot = screen.Projected(card);
            else if (group != null) spot = screen.Projected(group);
            else if (element != null && element.panel != null) spot = element.worldBound;
            return spot.HasValue ? GuideLook.Around(new List<Rect> { spot.Value }) : null;
        }

        private static Button Footer(string name, Phrase words, bool primary)
        {
            Button button = GuideLook.FooterButton(name, primary);
            GuideLook.LabelOf(button).text = Narration.Say(words);
            return button;
        }
    }
}
