using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The portraits, and the way one is put into a badge element.
    /// </summary>
    public static class Avatars
    {
        /// <summary>In Resources.</summary>
        public const string Folder = "Menus/avatars/";

        /// <summary>The element inside the badge, which is the only thing about it that changes.</summary>
        public const string FaceName = "avatar";

        /// <summary>null is the default, worn by every profile that has not chosen one.</summary>
        public static Texture2D Portrait(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            var portrait = Resources.Load<Texture2D>(Folder + key);
            // A missing file only warns and returns null, so the badge falls back to the default.
            if (portrait == null) Debug.LogWarning("there is no avatar named " + key + " at Resources/" + Folder);
            return portrait;
        }

        public static void Wear(VisualElement badge, string key)
        {
            // The badge must contain an element named avatar; only its background changes.
            var face = badge.Q<VisualElement>(FaceName);
            var portrait = Portrait(key);
            // StyleKeyword.Null clears the inline image, letting the stylesheet's default show.
            face.style.backgroundImage = portrait == null
                ? new StyleBackground(StyleKeyword.Null)
                : new StyleBackground(portrait);
        }
    }
}
