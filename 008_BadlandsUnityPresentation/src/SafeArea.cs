using UnityEngine;
using UnityEngine.UIElements;
using Visual = UnityEngine.UIElements.VisualElement;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Keeping a panel clear of the screen's unsafe parts: notches, camera punch-outs and rounded
    /// corners.
    /// <para>A UI Toolkit panel covers the whole screen, so these parts are filled by the panel's
    /// border. The border is black where a cut-out sits and clear elsewhere. Black strips cover the
    /// sides of the screen where a cut-out is.</para></summary>
    public static class SafeArea
    {
        /// <summary>The start of the names of the strips that cover a cut-out at a side of the screen.</summary>
        public const string StripName = "cutout-strip";

        /// <summary>
        /// How far in from each edge of a panel the safe part of the screen begins, in panel pixels.
        /// The order is left, top, right, bottom.
        /// </summary>
        /// <param name="safe">The safe part of the screen, in screen pixels, which is what
        /// <see cref="UnityEngine.Screen.safeArea"/> is and has its origin at the bottom left.</param>
        /// <param name="screen">The screen's own size in the same units.</param>
        /// <param name="panel">The size the panel lays out in.</param>
        public static Vector4 Edges(Rect safe, Vector2 screen, Vector2 panel)
        {
            // A zero screen size would divide by zero, so no insets are returned instead.
            if (screen.x <= 0 || screen.y <= 0) return Vector4.zero;
            float across = panel.x / screen.x;
            float up = panel.y / screen.y;
            return new Vector4(
                Mathf.Max(0, safe.xMin) * across,
                Mathf.Max(0, screen.y - safe.yMax) * up,
                Mathf.Max(0, screen.x - safe.xMax) * across,
                Mathf.Max(0, safe.yMin) * up);
        }

        /// <summary>
        /// The edges of the screen the cut-outs sit against, in left, top, right, bottom order. Each
        /// edge a cut-out is nearest to is set to 1.
        /// </summary>
        public static Vector4 CutoutEdges(Rect[] cutouts, Vector2 screen)
        {
            Vector4 cut = Vector4.zero;
            if (cutouts == null) return cut;
            foreach (Rect cutout in cutouts)
            {
                // The edge a cut-out is nearest to is the one it is cut from.
                float left = cutout.xMin;
                float right = screen.x - cutout.xMax;
                float bottom = cutout.yMin;
                float top = screen.y - cutout.yMax;
                // On a tie, the edges are taken in the order left, top, right, bottom.
                float nearest = Mathf.Min(Mathf.Min(left, right), Mathf.Min(top, bottom));
                if (nearest == left) cut.x = 1;
                else if (nearest == top) cut.y = 1;
                else if (nearest == right) cut.z = 1;
                else cut.w = 1;
            }
            return cut;
        }

        /// <summary>
        /// Give a panel's border the widths of the unsafe edges. The border is black against an edge
        /// with a cut-out and clear elsewhere. A panel whose border was never set is left alone while
        /// there are no unsafe edges.
        /// </summary>
        public static void Bordered(Visual root, Vector4 edges, Vector4 cutouts)
        {
            if (root == null) return;
            // A keyword of Null means the style was never set inline. Writing zeros would still
            // mark it as set, which would start Bleed handling for no reason.
            if (root.style.borderLeftWidth.keyword == UnityEngine.UIElements.StyleKeyword.Null
                && edges == Vector4.zero)
            {
                return;
            }
            root.style.borderLeftWidth = edges.x;
            root.style.borderTopWidth = edges.y;
            root.style.borderRightWidth = edges.z;
            root.style.borderBottomWidth = edges.w;
            // The colour is switched off where there is no cut-out to fill.
            root.style.borderLeftColor = cutouts.x > 0 ? Color.black : Color.clear;
            root.style.borderTopColor = cutouts.y > 0 ? Color.black : Color.clear;
            root.style.borderRightColor = cutouts.z > 0 ? Color.black : Color.clear;
            root.style.borderBottomColor = cutouts.w > 0 ? Color.black : Color.clear;
        }

        /// <summary>
        /// Fit a panel to the safe part of the screen: set its border, lay the side strips over any
        /// cut-out and size its touch layout.
        /// </summary>
        public static void Keep(Visual root, Rect safe, Vector2 screen, Rect[] cutouts)
        {
            // A panel that is not attached has no visual tree to measure yet, so nothing is done.
            Visual tree = root == null ? null : root.panel?.visualTree;
            if (tree == null) return;
            Rect laid = tree.layout;
            // The layout is NaN until the panel's first layout pass, and the insets cannot be
            // scaled before then.
            if (float.IsNaN(laid.width) || float.IsNaN(laid.height)) return;
            Vector2 panel = new Vector2(laid.width, laid.height);
            Vector4 edges = Edges(safe, screen, panel);
            Vector4 cut = CutoutEdges(cutouts, screen);
            Bordered(root, edges, cut);
            Strips(root, edges, cut);
            // The touch layout is sized last, after the border has changed the room the panel has
            // left.
            TouchLayout.Size(root);
        }

        /// <summary>
        /// Lay a black strip over the left and right edges where a cut-out sits, and hide the strips
        /// where none does.
        /// </summary>
        private static void Strips(Visual root, Vector4 edges, Vector4 cut)
        {
            Strip(root, "left", cut.x > 0, edges.x, edges);
            Strip(root, "right", cut.z > 0, edges.z, edges);
        }

        private static void Strip(
            Visual root,
            string side,
            bool cutout,
            float width,
            Vector4 edges)
        {
            string name = StripName + "-" + side;
            Visual strip = root.Q(name);
            // A strip that already exists is hidden rather than removed, so it can be shown again
            // later without being rebuilt.
            if (!cutout || width <= 0)
            {
                if (strip != null) strip.style.display = UnityEngine.UIElements.DisplayStyle.None;
                return;
            }
            if (strip == null)
            {
                strip = new Visual
                {
                    name = name,
                    pickingMode = UnityEngine.UIElements.PickingMode.Ignore,
                };
                strip.style.position = UnityEngine.UIElements.Position.Absolute;
                strip.style.backgroundColor = Color.black;
                root.Add(strip);
            }
            strip.style.display = UnityEngine.UIElements.DisplayStyle.Flex;
            // The strip runs past the top and bottom of the panel over the unsafe edges there too.
            strip.style.top = -edges.y;
            strip.style.bottom = -edges.w;
            strip.style.width = width;
            // The strip's offset is negative by the size of the border, so it sits over the border
            // instead of inside the panel's content.
            if (side == "left") strip.style.left = -edges.x;
            else strip.style.right = -edges.z;
            // The strip is kept in front of everything else in the panel.
            if (root.IndexOf(strip) != root.childCount - 1) strip.BringToFront();
        }

        /// <summary>
        /// The widths of a panel's border that are set and painted clear, in the edge order
        /// <see cref="Edges"/> returns. An edge that is unset or painted is none.
        /// </summary>
        public static Vector4 ClearInsets(Visual root)
        {
            if (root == null) return Vector4.zero;
            return new Vector4(
                Clear(root.style.borderLeftWidth, root.style.borderLeftColor),
                Clear(root.style.borderTopWidth, root.style.borderTopColor),
                Clear(root.style.borderRightWidth, root.style.borderRightColor),
                Clear(root.style.borderBottomWidth, root.style.borderBottomColor));
        }

        private static float Clear(
            UnityEngine.UIElements.StyleFloat width,
            UnityEngine.UIElements.StyleColor colour)
        {
            // Only a colour set inline with no alpha counts as clear. A black border, or one with
            // no colour set inline, counts as none.
            bool unset =
                colour.keyword == UnityEngine.UIElements.StyleKeyword.Undefined && colour.value.a <= 0;
            return width.keyword == UnityEngine.UIElements.StyleKeyword.Undefined && unset ? width.value : 0;
        }

        /// <summary>
        /// Stretch a backdrop out over the clear parts of its panel's border, so it paints to the
        /// screen's edge there. Where there are none, a backdrop stretched before is put back.
        /// <para>With <paramref name="down"/> false only the left and right are stretched.</para></summary>
        public static void Bleed(Visual root, Visual backdrop, bool down = true)
        {
            if (backdrop == null) return;
            Vector4 insets = ClearInsets(root);
            bool cut = insets != Vector4.zero;
            // A backdrop whose left is set counts as stretched before, so once the cut-outs are
            // gone its offsets are put back to unset.
            bool held = backdrop.style.left.keyword != UnityEngine.UIElements.StyleKeyword.Null;
            if (!cut && !held) return;
            bool vertical = cut && down;
            // Going back to the Null keyword hands the offsets back to the stylesheet instead of
            // pinning them at zero.
            backdrop.style.left = cut ? new StyleLength(-insets.x) : new StyleLength(UnityEngine.UIElements.StyleKeyword.Null);
            backdrop.style.top = vertical ? new StyleLength(-insets.y) : new StyleLength(UnityEngine.UIElements.StyleKeyword.Null);
            backdrop.style.right = cut ? new StyleLength(-insets.z) : new StyleLength(UnityEngine.UIElements.StyleKeyword.Null);
            backdrop.style.bottom = vertical ? new StyleLength(-insets.w) : new StyleLength(UnityEngine.UIElements.StyleKeyword.Null);
        }

        /// <summary>Keep a panel clear of the unsafe parts of this screen.</summary>
        public static void Keep(Visual root)
        {
            Keep(root, Screen.safeArea, new Vector2(Screen.width, Screen.height), Screen.cutouts);
        }
    }
}
