using System;
using UnityEngine;
using UnityEngine.UIElements;
using Badlands.Client;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// A picture set between the keys to what it shows. The keys go under it
    /// when the pair is too narrow to sit side by side.
    ///
    /// The figure ignores pointer picking, and so does everything it creates.
    /// </summary>
    public sealed class RulebookFigure : VisualElement
    {
        public RulebookFigure(Texture2D texture, string alt)
            : this(texture, alt, null, null) { }

        /// <summary>A figure with a key on either side of it. Either key may be null.</summary>
        public RulebookFigure(Texture2D texture, string alt, VisualElement left, VisualElement right)
        {
            Texture = texture ?? throw new ArgumentNullException(nameof(texture));
            Alt = alt ?? string.Empty;
            KeyLeft = left;
            KeyRight = right;
            pickingMode = PickingMode.Ignore;
            AddToClassList("rulebook__figure");

            Picture = new Image
            {
                image = texture,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore,
            };
            Picture.AddToClassList("rulebook__image");
            // The picture has zero size until Fit measures the figure. This stops the texture's
            // natural size from widening the layout before then.
            Picture.style.width = 0f;
            Picture.style.height = 0f;

            row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("rulebook__figure-row");
            under = new VisualElement { pickingMode = PickingMode.Ignore };
            under.AddToClassList("rulebook__figure-under");
            Add(row);
            Add(under);
            foreach (VisualElement element in new[] { left, right })
                element?.AddToClassList("rulebook__key");
            left?.AddToClassList("rulebook__key--left");
            right?.AddToClassList("rulebook__key--right");
            // Starts side by side, matching the initial value of beside.
            Place(true);

            // Fit writes only styles on the picture and the keys. It also calls Place, but only
            // when the arrangement flips.
            RegisterCallback<GeometryChangedEvent>(_ => Fit());
            RegisterCallback<AttachToPanelEvent>(_ => Attach());
            RegisterCallback<DetachFromPanelEvent>(_ => Detach());
        }

        public Texture2D Texture { get; }
        public string Alt { get; }
        public Image Picture { get; }
        public VisualElement KeyLeft { get; }
        public VisualElement KeyRight { get; }
        public bool KeyBeside => beside;

        readonly VisualElement row, under;
        ScrollView scroller;
        bool beside = true;

        /// <summary>The share of the visible height a picture is fitted into.</summary>
        public const float HeightShare = 0.6f;
        /// <summary>The share of the figure's width that each key takes beside the picture.</summary>
        public const float KeyShare = 0.27f;
        /// <summary>The narrowest a key is.</summary>
        public const float KeyLeast = 150f;
        /// <summary>The widest a key is.</summary>
        public const float KeyMost = 280f;
        /// <summary>The gap between a picture and a key's nearer edge.</summary>
        public const float Gap = 16f;
        /// <summary>The aspect ratio beyond which a picture is a strip, with its keys set under it.</summary>
        public const float StripAspect = 2.2f;

        /// <summary>How a figure sits: its keys beside the picture or not, the picture's size in points, and each key's width.</summary>
        public readonly struct Layout
        {
            public Layout(bool beside, Vector2 picture, float key)
            {
                Beside = beside;
                Picture = picture;
                Key = key;
            }

            public bool Beside { get; }
            public Vector2 Picture { get; }
            public float Key { get; }
        }

        /// <summary>
        /// A texture's size in points at the screen's pixels-per-point. It is
        /// scaled down to fit the given room and height, and never scaled up.
        /// </summary>
        public static Vector2 Fitted(Vector2 pixels, float room, float tall, float pixelsPerPoint)
        {
            // A zero, negative or NaN pixels-per-point is treated as 1.
            var scale = pixelsPerPoint > 0f && !float.IsNaN(pixelsPerPoint) ? pixelsPerPoint : 1f;
            var available = pixels / scale;
            var limit = 1f;
            // The limit starts at 1, so a picture is only ever shrunk. A room or height of zero or
            // less leaves that axis unbounded. For example, 800×400 px at 2 gives 400×200 points,
            // and room 300 scales it by 0.75 to 300×150.
            if (room > 0f && available.x > 0f) limit = Mathf.Min(limit, room / available.x);
            if (tall > 0f && available.y > 0f) limit = Mathf.Min(limit, tall / available.y);
            return available * limit;
        }

        /// <summary>The two arrangements a pair of a picture and its key sits in.</summary>
        public static Layout Arrange(Vector2 pixels, float width, float visible, float pixelsPerPoint, bool keyed)
        {
            var tall = visible > 0f ? visible * HeightShare : 0f;
            // A texture of zero height is never a strip, which avoids dividing by zero.
            var strip = pixels.y > 0f && pixels.x / pixels.y > StripAspect;
            // At width 800 a key is 216 and the room is 800 - 2·232 = 336, so the keys sit beside.
            // At width 480 a key clamps to 150 and the room is 148, below 150, so the keys go
            // under.
            var key = Mathf.Clamp(width * KeyShare, KeyLeast, KeyMost);
            var room = width - 2f * (key + Gap);
            // Keys do not go beside a picture in three cases: the figure has no
            // keys, the picture is a strip, or too little room is left between
            // the keys.
            if (!keyed || strip || room < KeyLeast)
                return new Layout(false, Fitted(pixels, width, tall, pixelsPerPoint), 0f);
            return new Layout(true, Fitted(pixels, room, tall, pixelsPerPoint), key);
        }

        void Attach()
        {
            // Dropping any earlier viewport callback first stops a re-attach from registering it
            // twice.
            Detach();
            scroller = this.GetFirstAncestorOfType<ScrollView>();
            // The scroll view's viewport height bounds the picture's height, so
            // the figure refits whenever the viewport changes size.
            scroller?.contentViewport.RegisterCallback<GeometryChangedEvent>(Viewport);
            Fit();
        }

        void Detach()
        {
            scroller?.contentViewport.UnregisterCallback<GeometryChangedEvent>(Viewport);
            scroller = null;
        }

        void Viewport(GeometryChangedEvent changed) { Fit(); }

        void Place(bool sideBySide)
        {
            beside = sideBySide;
            row.Clear();
            under.Clear();
            if (sideBySide)
            {
                if (KeyLeft != null) row.Add(KeyLeft);
                row.Add(Picture);
                if (KeyRight != null) row.Add(KeyRight);
            }
            else
            {
                row.Add(Picture);
                if (KeyLeft != null) under.Add(KeyLeft);
                if (KeyRight != null) under.Add(KeyRight);
            }
            // The container under the picture is hidden when it holds nothing.
            under.style.display = under.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void Fit()
        {
            var room = contentRect.width;
            // Before the first layout the width is NaN or zero, and there is no panel for
            // pixels-per-point, so fitting waits.
            if (float.IsNaN(room) || room <= 0f || panel == null) return;
            // The visible height is that of the enclosing scroll view's viewport,
            // less this element's own margins and padding. Without a scroll view,
            // the height is not limited.
            var visible = 0f;
            if (scroller != null)
            {
                // A NaN result becomes 0, which Arrange treats as no height limit.
                visible = scroller.contentViewport.layout.height - resolvedStyle.marginTop
                    - resolvedStyle.marginBottom - resolvedStyle.paddingTop - resolvedStyle.paddingBottom;
                if (float.IsNaN(visible)) visible = 0f;
            }
            var layout = Arrange(new Vector2(Texture.width, Texture.height), room, visible, panel.scaledPixelsPerPoint,
                KeyLeft != null || KeyRight != null);

            // The children are rebuilt only when the arrangement flips, not on every geometry
            // event.
            if (layout.Beside != beside) Place(layout.Beside);

            // Flooring keeps a fractional fitted size from exceeding the room it was fitted to.
            Picture.style.width = Mathf.Floor(layout.Picture.x);
            Picture.style.height = Mathf.Floor(layout.Picture.y);
            foreach (var element in new[] { KeyLeft, KeyRight })
            {
                if (element == null) continue;
                // Side by side, each key has the layout's width. Under the
                // picture, the keys share the row equally.
                element.style.width = layout.Beside ? new StyleLength(layout.Key) : new StyleLength(StyleKeyword.Auto);
                element.style.flexGrow = layout.Beside ? 0f : 1f;
                element.style.flexBasis = layout.Beside ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0f);
            }
        }
    }
}
