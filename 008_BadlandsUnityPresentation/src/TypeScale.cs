using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The player's text size: every text element under a root set at its own size times the
    /// scale. Each element's own size is read the first time it is scaled and kept, so scaling
    /// again never compounds.
    /// </summary>
    public sealed class TypeScale
    {
        private readonly Dictionary<TextElement, float> unscaled = new Dictionary<TextElement, float>();
        private VisualElement watched;
        private Func<float> watching;

        /// <summary>Sets every text element under the root at its own size times <paramref name="scale"/>.</summary>
        public void Apply(VisualElement root, float scale)
        {
            if (root == null) return;
            root.Query<TextElement>().ForEach(text =>
            {
                float own = Unscaled(text);
                if (own > 0f) text.style.fontSize = own * scale;
            });
        }

        /// <summary>
        /// Keeps scaling the root as elements are added under it, at the scale
        /// <paramref name="scale"/> reads then.
        /// </summary>
        public void Watch(VisualElement root, Func<float> scale)
        {
            if (root == null || scale == null) return;
            if (watched != null) watched.UnregisterCallback<GeometryChangedEvent>(Changed);
            watched = root;
            watching = scale;
            root.RegisterCallback<GeometryChangedEvent>(Changed);
        }

        /// <summary>A text element's size before the scale.</summary>
        public float Unscaled(TextElement text)
        {
            if (text == null) return 0f;
            if (unscaled.TryGetValue(text, out float own)) return own;
            own = text.resolvedStyle.fontSize;
            if (!float.IsNaN(own) && own > 0f) unscaled[text] = own;
            return own;
        }

        private void Changed(GeometryChangedEvent changed)
        {
            if (watched != null && watching != null) Apply(watched, watching());
        }
    }
}
