/*
 * An immutable value holding a colour, a StickerEffect and a mark string, all set once by the
 * constructor.
 */
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    public struct StickerStyle
    {
        /// <summary>
        /// No argument is checked, so mark may be null.
        /// </summary>
        public StickerStyle(Color colour, StickerEffect effect, string mark)
        {
            Colour = colour;
            Effect = effect;
            Mark = mark;
        }

        public Color Colour { get; }
        public StickerEffect Effect { get; }
        public string Mark { get; }
    }
}
