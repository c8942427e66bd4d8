using UnityEngine;
using UnityEngine.UIElements;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// When the column is taller than the window, the part off the bottom must be slid into view.
    /// Wrap the content in a ScrollView: vertical only.
    ///
    /// Only on a touch device. A mouse wheel still drives a ScrollView, so adopting it on the
    /// window size would let the roller turn the menu page. The sign is the whole of TouchLayout.On.
    /// </summary>
    public static class TouchScroll
    {
        /// <summary>
        /// Marks the view.
        /// </summary>
        public const string Class = "touch-scroll";

        /// <summary>
        /// Returns null and leaves the column untouched off a touch device.
        /// </summary>
        public static ScrollView Wrap(VisualElement column)
        {
            if (column == null || !TouchLayout.On(column))
            {
                return null;
            }

            var view = new ScrollView(ScrollViewMode.Vertical) { name = column.name + "-scroll" };
            view.AddToClassList(Class);

            // Scrolling is vertical only, and this also keeps a horizontal scroller from showing.
            view.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

            // Every child moves into the view, except plates, which stay in the column.
            var index = 0;
            // Adding a child to the view takes it out of the column, so the next child slides into
            // the same index. Only a kept plate moves the index forward. With children [plate, a,
            // b], a and b move across and the loop ends at index 1.
            while (index < column.childCount)
            {
                var child = column[index];
                if (child.ClassListContains("plate"))
                {
                    index++;
                    continue;
                }

                view.Add(child);
            }

            // The view is added last, so it sits after every plate that stayed in the column.
            column.Add(view);

            return view;
        }
    }
}
