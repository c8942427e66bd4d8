using System.Collections.Generic;
using UnityEngine.TextCore.Text;
using Badlands.Unity.Presentation.LiveCard;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The interface's typefaces for the language in use: the CJK cuts that stand in for glyphs
    /// the interface fonts lack, the current language's own cut first, so shared characters take
    /// that language's forms.
    /// </summary>
    public static class Typefaces
    {
        /// <summary>Each CJK language's name for itself, set in its own script.</summary>
        public static readonly IReadOnlyDictionary<GameLanguage, string> OwnNames = new Dictionary<GameLanguage, string>
        {
            { GameLanguage.Japanese, "日本語" },
            { GameLanguage.Korean, "한국어" },
            { GameLanguage.SimplifiedChinese, "简体中文" },
        };

        private static readonly List<FontAsset> fallbacks = new List<FontAsset>();
        private static GameLanguage? installedFor;

        /// <summary>The CJK cuts in the order they are tried, as last installed.</summary>
        public static IReadOnlyList<FontAsset> Fallbacks => fallbacks;

        /// <summary>Orders the CJK cuts for <see cref="Narration.Language"/>; again only when the language has changed.</summary>
        public static void Install()
        {
            GameLanguage language = Narration.Language;
            if (installedFor == language && fallbacks.Count > 0) return;
            IReadOnlyList<FontAsset> cuts = CardFonts.FallbacksOf(CardTypeface.Text);
            // The cuts come Japanese, Korean, Simplified Chinese.
            int first = language == GameLanguage.Korean ? 1 : language == GameLanguage.SimplifiedChinese ? 2 : 0;
            fallbacks.Clear();
            fallbacks.Add(cuts[first]);
            for (int cut = 0; cut < cuts.Count; cut++)
            {
                if (cut != first) fallbacks.Add(cuts[cut]);
            }
            installedFor = language;
        }
    }
}
