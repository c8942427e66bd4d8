using System;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The client update's own plate, over the menus beside the dialog: a notice to read, an offer
    /// to take or leave, or a download's progress. While it downloads it may be collapsed to a
    /// small strip that keeps counting, and expanded again.
    /// </summary>
    public sealed class UpdatePlate
    {
        private const string CloseWord = "CLOSE";

        private readonly Label title;
        private readonly Label body;
        private readonly VisualElement bar;
        private readonly VisualElement fill;
        private readonly Label amount;
        private readonly Button accept;
        private readonly Button decline;
        private readonly Label acceptLabel;
        private readonly Label declineLabel;
        private Action accepted;
        private Action declined;
        private bool downloading;

        public UpdatePlate(VisualElement dialogRoot)
        {
            if (dialogRoot == null) throw new ArgumentNullException(nameof(dialogRoot));
            Root = new VisualElement { name = "update-plate" };
            Root.AddToClassList("update-plate");
            Root.style.position = Position.Absolute;
            Root.style.right = 24;
            Root.style.bottom = 24;
            Root.style.width = 420;
            Root.pickingMode = PickingMode.Position;
            var plate = new VisualElement();
            plate.AddToClassList("plate");
            plate.AddToClassList("plate--panel-12");
            plate.pickingMode = PickingMode.Ignore;
            plate.style.position = Position.Absolute;
            plate.style.left = 0;
            plate.style.top = 0;
            plate.style.right = 0;
            plate.style.bottom = 0;
            Root.Add(plate);

            title = new Label { name = "update-title" };
            title.AddToClassList("t-display");
            Root.Add(title);
            body = new Label { name = "update-body" };
            body.AddToClassList("t-body");
            body.style.whiteSpace = WhiteSpace.Normal;
            Root.Add(body);

            bar = new VisualElement { name = "update-bar" };
            bar.AddToClassList("progress");
            fill = new VisualElement { name = "update-fill" };
            fill.AddToClassList("progress__fill");
            bar.Add(fill);
            Root.Add(bar);
            amount = new Label { name = "update-amount" };
            amount.AddToClassList("t-body");
            Root.Add(amount);

            var row = new VisualElement { name = "update-buttons" };
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.FlexEnd;
            decline = Button("update-decline", "btn--glass", Decline, out declineLabel);
            accept = Button("update-accept", "btn--primary", Accept, out acceptLabel);
            row.Add(decline);
            row.Add(accept);
            Root.Add(row);

            // A collapsed plate is pressed to open it again.
            Root.RegisterCallback<ClickEvent>(_ => { if (IsCollapsed) Expand(); });
            Root.style.display = DisplayStyle.None;
            dialogRoot.Add(Root);
        }

        /// <summary>The plate itself.</summary>
        public VisualElement Root { get; }

        /// <summary>Whether the plate is up, collapsed or not.</summary>
        public bool Showing { get; private set; }

        /// <summary>Whether the plate is up as its small strip.</summary>
        public bool IsCollapsed { get; private set; }

        /// <summary>The words shown, the title and then the body.</summary>
        public string Title => title.text;

        public string Body => body.text;

        /// <summary>A notice to read and close.</summary>
        public void Reading(string heading, string sentence)
        {
            Open(heading, sentence, false);
            accepted = null;
            declined = null;
            accept.style.display = DisplayStyle.None;
            decline.style.display = DisplayStyle.Flex;
            MenuWords.Put(declineLabel, CloseWord);
        }

        /// <summary>An offer: <paramref name="onAccept"/> runs when taken, <paramref name="onDecline"/> when left.</summary>
        public void Offering(string heading, string sentence, string yes, string no, Action onAccept, Action onDecline)
        {
            Open(heading, sentence, false);
            accepted = onAccept;
            declined = onDecline;
            accept.style.display = DisplayStyle.Flex;
            decline.style.display = DisplayStyle.Flex;
            MenuWords.Put(acceptLabel, yes);
            MenuWords.Put(declineLabel, no);
        }

        /// <summary>A download under way; its progress follows through <see cref="Progress"/>.</summary>
        public void Downloading(string heading)
        {
            Open(heading, string.Empty, true);
            accepted = null;
            declined = null;
            accept.style.display = DisplayStyle.None;
            decline.style.display = DisplayStyle.None;
            fill.style.width = Length.Percent(0f);
            amount.text = string.Empty;
        }

        /// <summary>How far the download has come: the share of the bar, a sentence and the amount.</summary>
        public void Progress(long done, long bytes, string sentence, string amounts)
        {
            float share = bytes > 0 ? Math.Min(1f, Math.Max(0f, (float)done / bytes)) : 0f;
            fill.style.width = Length.Percent(share * 100f);
            body.text = sentence ?? string.Empty;
            amount.text = amounts ?? string.Empty;
        }

        /// <summary>Opens a collapsed plate to its full size.</summary>
        public void Expand()
        {
            if (!Showing) return;
            IsCollapsed = false;
            Fit();
        }

        /// <summary>
        /// The player turned the plate away: an offer is declined and a notice closed; a download
        /// goes on, collapsed.
        /// </summary>
        public void Decline()
        {
            if (!Showing) return;
            if (downloading)
            {
                Collapse();
                return;
            }
            var run = declined;
            Close();
            run?.Invoke();
        }

        /// <summary>The screen under the plate was left: a download keeps on collapsed, anything else stays as it is.</summary>
        public void Left()
        {
            if (Showing && downloading) Collapse();
        }

        private void Accept()
        {
            if (!Showing) return;
            var run = accepted;
            Close();
            run?.Invoke();
        }

        private void Open(string heading, string sentence, bool progress)
        {
            downloading = progress;
            MenuWords.Put(title, () => heading ?? string.Empty);
            body.text = sentence ?? string.Empty;
            Showing = true;
            IsCollapsed = false;
            Fit();
            Root.style.display = DisplayStyle.Flex;
            Root.BringToFront();
        }

        private void Collapse()
        {
            IsCollapsed = true;
            Fit();
        }

        private void Fit()
        {
            var full = IsCollapsed ? DisplayStyle.None : DisplayStyle.Flex;
            body.style.display = full;
            bar.style.display = downloading ? DisplayStyle.Flex : DisplayStyle.None;
            amount.style.display = downloading ? DisplayStyle.Flex : DisplayStyle.None;
            Root.EnableInClassList("update-plate--collapsed", IsCollapsed);
        }

        private void Close()
        {
            Showing = false;
            IsCollapsed = false;
            downloading = false;
            accepted = null;
            declined = null;
            Root.style.display = DisplayStyle.None;
        }

        private static Button Button(string name, string kind, Action clicked, out Label label)
        {
            var button = new Button(clicked) { name = name };
            button.AddToClassList("btn");
            button.AddToClassList(kind);
            label = new Label();
            label.AddToClassList("btn__label");
            label.AddToClassList("t-display");
            button.Add(label);
            return button;
        }
    }
}
