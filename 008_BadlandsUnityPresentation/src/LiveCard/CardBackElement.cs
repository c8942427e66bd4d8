using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation.LiveCard
{
    /// <summary>The cardback of a face-down card.</summary>
    /// <remarks>
    /// It ignores picking, so setting one never changes what a card pick finds.
    /// </remarks>
    public sealed class CardBackElement : VisualElement
    {
        private Texture picture;

        public CardBackElement()
        {
            // Set before anything else so the back never catches a pointer meant for the card
            // above it.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        /// <summary>The back to draw, or nothing, which draws nothing.</summary>
        public Texture Picture
        {
            get => picture;
            set
            {
                // Setting the same texture again returns early and skips a repaint.
                if (picture == value) { return; }
                picture = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>The holder's back, created on first use and found after.</summary>
        public static CardBackElement In(VisualElement holder)
        {
            if (holder == null) { throw new ArgumentNullException(nameof(holder)); }

            // Only direct children are searched, so a back nested deeper is not found and a second
            // one would be made.
            foreach (VisualElement child in holder.Children())
            {
                if (child is CardBackElement found) { return found; }
            }

            var created = new CardBackElement { name = "card-back" };
            // Pinned to all four edges, so it fills the holder whatever size that is.
            created.style.position = Position.Absolute;
            created.style.left = 0f;
            created.style.top = 0f;
            created.style.right = 0f;
            created.style.bottom = 0f;

            // First among the holder's children, so it draws beneath the rest.
            holder.Insert(0, created);
            return created;
        }

        /// <summary>Removes the back <see cref="In"/> made, if there is one; a no-op otherwise.</summary>
        public static void Out(VisualElement holder)
        {
            if (holder == null) { return; }
            // The loop walks backwards so removing a child does not shift the ones still to be
            // checked, and every back is removed, not only the first.
            for (int index = holder.childCount - 1; index >= 0; index--)
            {
                if (holder[index] is CardBackElement) { holder.RemoveAt(index); }
            }
        }

        private void Draw(MeshGenerationContext context)
        {
            // A null picture draws nothing, which leaves the element transparent.
            if (picture == null) { return; }

            // Opaque and untinted.
            WholeCard.Draw(context, contentRect, new Color32(255, 255, 255, 255), picture);
        }
    }
}
