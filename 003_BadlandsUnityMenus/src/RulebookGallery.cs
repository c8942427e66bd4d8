/*
 * Shows one of several figures at a time. The figures can be switched with a row of tabs, each
 * captioned with its figure's alt text, or with back and next buttons around a page counter. Every
 * control goes through Show, which keeps the visible figure, the highlighted tab, the buttons'
 * enabled state and the counter in step with the single Shown index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UIElements;
using Badlands.Client;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// A set of figures shown one at a time. Above them is a row of tabs with
    /// their names; below them, a pair of controls that turn the pages.
    /// </summary>
    public sealed class RulebookGallery : VisualElement
    {
        public RulebookGallery(IReadOnlyList<RulebookFigure> figures)
        {
            // A list of fewer than two figures is rejected. The list is copied, so later changes
            // to the caller's list do not change the gallery.
            if (figures == null || figures.Count < 2)
                throw new ArgumentException("a gallery is of two pictures or more", nameof(figures));
            this.figures = new List<RulebookFigure>(figures);
            AddToClassList("rulebook__gallery");

            var handles = new VisualElement();
            handles.AddToClassList("rulebook__tabs");
            Add(handles);
            for (int index = 0; index < figures.Count; index++)
            {
                // The index is copied because the lambda would otherwise capture the shared loop
                // variable. Every tab would then call Show(figures.Count), which clamps to the
                // last figure.
                var chosen = index;
                var tab = new Button(() => Show(chosen)) { text = figures[index].Alt, enableRichText = false };
                tab.AddToClassList("t-body");
                tab.AddToClassList("rulebook__tab");
                handles.Add(tab);
                tabs.Add(tab);
            }

            // Figures are added after the tabs and before the pager, so in child order they sit
            // between them.
            foreach (var figure in figures) Add(figure);

            var pager = new VisualElement();
            pager.AddToClassList("rulebook__pager");
            // Stepping past either end does no harm because Show clamps the index, and Show also
            // disables the button at that end.
            back = new Button(() => Show(Shown - 1)) { text = "‹", enableRichText = false };
            on = new Button(() => Show(Shown + 1)) { text = "›", enableRichText = false };
            count = new Label { enableRichText = false, pickingMode = PickingMode.Ignore };
            foreach (VisualElement style in new[] { back, on }) { style.AddToClassList("t-display"); style.AddToClassList("rulebook__page-turn"); }
            count.AddToClassList("t-body");
            count.AddToClassList("rulebook__page-count");
            pager.Add(back);
            pager.Add(count);
            pager.Add(on);
            Add(pager);

            // This must come last, after back, on and count exist, because Show writes to all
            // three.
            Show(0);
        }

        readonly List<RulebookFigure> figures;
        readonly List<Button> tabs = new List<Button>();
        readonly Button back, on;
        readonly Label count;

        public IReadOnlyList<RulebookFigure> Figures => figures;
        public IReadOnlyList<Button> Tabs => tabs;
        public Button Back => back;
        public Button Next => on;
        public Label Count => count;
        public int Shown { get; private set; }

        /// <summary>
        /// Shows one figure. The index is clamped to the figures there are, and
        /// the page-turn control at either end is disabled.
        /// </summary>
        public void Show(int index)
        {
            // With three figures, Show(5) gives Shown 2 and the counter "3 / 3", and Show(-1)
            // gives 0 and "1 / 3". The invariant culture keeps the digits the same in every
            // locale.
            Shown = Math.Max(0, Math.Min(figures.Count - 1, index));
            for (int shown = 0; shown < figures.Count; shown++)
            {
                figures[shown].style.display = shown == Shown ? DisplayStyle.Flex : DisplayStyle.None;
                tabs[shown].EnableInClassList("rulebook__tab--on", shown == Shown);
            }
            back.SetEnabled(Shown > 0);
            on.SetEnabled(Shown < figures.Count - 1);
            count.text = (Shown + 1).ToString(CultureInfo.InvariantCulture) + " / " + figures.Count.ToString(CultureInfo.InvariantCulture);
        }
    }
}
