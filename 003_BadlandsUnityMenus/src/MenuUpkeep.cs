namespace Badlands.Unity.Menus {
    using Presentation;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// What the shell's own Update tends every frame: the keyboard lift, the
    /// safe area where it changed, the touch grid where it may be in force.
    /// </summary>
    internal sealed class MenuUpkeep {
        /// <summary>Seconds between two passes over the touch targets while
        /// the touch grid is on.</summary>
        internal const float TouchTargetsEvery = 0.25f;

        readonly KeyboardLift lift = new KeyboardLift();
        Rect keptSafe;
        Vector2 keptScreen;
        Vector2 keptPanel;
        float touchTargetsDue;

        internal void Keep(VisualElement root, float seconds) {
            KeepSafeArea(root);
            KeepTouchTargets(root, seconds);
            lift.Keep(root, seconds);
        }

        void KeepSafeArea(VisualElement root) {
            if (root?.panel == null) {
                return;
            }
            // Applied again only when the safe area, the screen or the panel
            // changed size.
            var safeArea = Screen.safeArea;
            var screenSize = new Vector2(Screen.width, Screen.height);
            var panelSize = root.panel.visualTree.layout.size;
            if (safeArea == keptSafe && screenSize == keptScreen && panelSize == keptPanel) {
                return;
            }
            // Kept before applying, so the same sizes are not applied again on the next frame.
            keptSafe = safeArea;
            keptScreen = screenSize;
            keptPanel = panelSize;
            SafeArea.Keep(root);
            MenuShell.Backdrops(root);
        }

        void KeepTouchTargets(VisualElement root, float seconds) {
            if (!TouchTargets.On(root) || root.panel == null) {
                return;
            }
            // Counted down by frame time: at 0.25 seconds, sixty frames a second gives one pass
            // roughly every fifteen frames.
            touchTargetsDue -= seconds;
            if (touchTargetsDue > 0f) {
                return;
            }
            touchTargetsDue = TouchTargetsEvery;
            TouchTargets.Keep(
                root,
                TouchLayout.DpPerUnitOf(root.panel, Mathf.Max(Screen.width, Screen.height), Screen.dpi));
        }
    }
}
