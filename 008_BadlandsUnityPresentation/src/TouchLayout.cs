using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The touch layout: which platforms and panels use it, the panel laid out in
    /// density-independent points (dp, 160 to the inch) so a finger's size is the same on every
    /// screen, and the distance a finger may wander while still tapping.
    /// </summary>
    public static class TouchLayout
    {
        /// <summary>The class a root carries while it is laid out for touch.</summary>
        public const string TouchClass = "touch";

        /// <summary>The class a touch root carries while its shorter side is a phone's.</summary>
        public const string PhoneClass = "phone";

        /// <summary>Points to the inch on the density-independent scale.</summary>
        public const float DpPerInch = 160f;

        /// <summary>How far a finger may wander while still tapping, in dp.</summary>
        public const float SlopDp = 8f;

        /// <summary>A panel whose shorter side is under this many dp is a phone's.</summary>
        public const float PhoneShortSide = 600f;

        /// <summary>Whether the platform is laid out for touch: Android and iOS are.</summary>
        public static bool On(RuntimePlatform platform) =>
            platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;

        /// <summary>Whether the element, or an element above it, is laid out for touch.</summary>
        public static bool On(VisualElement element)
        {
            for (VisualElement up = element; up != null; up = up.parent)
            {
                if (up.ClassListContains(TouchClass)) return true;
            }
            return false;
        }

        /// <summary>A panel's own copy of shared panel settings, so changing it leaves the shared asset alone.</summary>
        public static PanelSettings Copy(PanelSettings shared)
        {
            return shared == null ? null : Object.Instantiate(shared);
        }

        /// <summary>
        /// Marks the document's root for touch on a touch platform, and with
        /// <paramref name="laid"/> also lays its panel out in dp for the screen as it is.
        /// </summary>
        public static void Prepare(UIDocument document, bool laid)
        {
            if (document == null || !On(Application.platform)) return;
            VisualElement root = document.rootVisualElement;
            if (laid) Lay(document.panelSettings, root, Screen.dpi, Screen.width, Screen.height, true);
            else if (root != null) root.AddToClassList(TouchClass);
        }

        /// <summary>
        /// Lays a panel out so one unit is one dp on a screen of that density and size, and, with
        /// <paramref name="marked"/>, marks the root for touch.
        /// </summary>
        public static void Lay(PanelSettings panel, VisualElement root, float dpi, float widePixels, float tallPixels, bool marked)
        {
            if (panel != null)
            {
                panel.scaleMode = PanelScaleMode.ConstantPixelSize;
                panel.scale = Density(dpi) / DpPerInch;
            }
            if (root == null) return;
            if (marked) root.AddToClassList(TouchClass);
            float shorter = Mathf.Min(widePixels, tallPixels) * DpPerInch / Density(dpi);
            root.EnableInClassList(PhoneClass, shorter < PhoneShortSide);
        }

        /// <summary>
        /// Fits the touch classes to the room the root has, once a safe-area border has changed
        /// it; a root not laid out for touch is left alone.
        /// </summary>
        public static void Size(VisualElement root)
        {
            if (root == null || !On(root)) return;
            Rect laid = root.layout;
            if (float.IsNaN(laid.width) || float.IsNaN(laid.height) || laid.width <= 0f || laid.height <= 0f) return;
            float dp = DpPerUnitOf(root.panel, Mathf.Max(Screen.width, Screen.height), Screen.dpi);
            root.EnableInClassList(PhoneClass, Mathf.Min(laid.width, laid.height) * dp < PhoneShortSide);
        }

        /// <summary>The tap slop in screen pixels at that density.</summary>
        public static float SlopPixels(float dpi) => SlopDp * Density(dpi) / DpPerInch;

        /// <summary>The tap slop in the panel's own units on this screen.</summary>
        public static float SlopUnitsHere(IPanel panel) =>
            SlopDp / DpPerUnitOf(panel, Mathf.Max(Screen.width, Screen.height), Screen.dpi);

        /// <summary>
        /// How many dp one of the panel's units spans on a screen whose longer side is
        /// <paramref name="longestPixels"/> at that density; 1 while the panel has no layout.
        /// </summary>
        public static float DpPerUnitOf(IPanel panel, float longestPixels, float dpi)
        {
            Rect laid = panel == null ? Rect.zero : panel.visualTree.layout;
            float longest = Mathf.Max(laid.width, laid.height);
            if (float.IsNaN(longest) || longest <= 0f || longestPixels <= 0f) return 1f;
            return longestPixels / longest * DpPerInch / Density(dpi);
        }

        // A screen that reports no density is taken at the dp scale's own.
        private static float Density(float dpi) => dpi > 0f ? dpi : DpPerInch;
    }
}
