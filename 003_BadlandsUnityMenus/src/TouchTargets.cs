using Badlands.Unity.Presentation;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The elements a finger presses. On a root laid out for touch each is kept at least a
    /// fingertip across, whatever the screen's density.
    /// </summary>
    public static class TouchTargets
    {
        /// <summary>The class a pressable element carries.</summary>
        public const string PressableClass = "pressable";

        /// <summary>The least a pressable element measures on a side, in dp.</summary>
        public const float LeastDp = 44f;

        /// <summary>Marks an element as one a finger presses.</summary>
        public static void Pressable(VisualElement element) => element?.AddToClassList(PressableClass);

        /// <summary>Whether the root is laid out for touch, which is when its targets are kept.</summary>
        public static bool On(VisualElement root) => root != null && TouchLayout.On(root);

        /// <summary>
        /// Keeps every pressable element under the root at least <see cref="LeastDp"/> on a side,
        /// given how many dp one of the panel's units spans.
        /// </summary>
        public static void Keep(VisualElement root, float dpPerUnit)
        {
            if (root == null || !(dpPerUnit > 0f)) return;
            float least = LeastDp / dpPerUnit;
            root.Query<VisualElement>(className: PressableClass).ForEach(element =>
            {
                element.style.minWidth = least;
                element.style.minHeight = least;
            });
        }
    }
}
