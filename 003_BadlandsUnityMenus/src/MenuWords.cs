using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The menus' words. Every menu sentence is written in English in the code; it is said in
    /// <see cref="Narration.Language"/> through that language's menu table, a Resources text
    /// (<c>MenuWords/&lt;code&gt;</c>) mapping each English sentence to its own. A sentence the table
    /// does not hold, and every sentence in English, is said as written.
    ///
    /// Text put on an element through <see cref="Put(TextElement, string)"/> is remembered, so
    /// <see cref="Resay"/> says it again once the language changes, unless other text was set on the
    /// element since.
    /// </summary>
    public static class MenuWords
    {
        /// <summary>Where the menu tables are under Resources, one per language code.</summary>
        public const string Folder = "MenuWords";

        private static readonly Dictionary<GameLanguage, Dictionary<string, string>> Tables =
            new Dictionary<GameLanguage, Dictionary<string, string>>();

        private static readonly ConditionalWeakTable<TextElement, Sentence> Said =
            new ConditionalWeakTable<TextElement, Sentence>();

        private static readonly ConditionalWeakTable<TextField, string> Prompts =
            new ConditionalWeakTable<TextField, string>();

        /// <summary>The language the menus speak: the one the narration speaks.</summary>
        public static GameLanguage Language => Narration.Language;

        /// <summary>The culture numbers and sorting follow in a language; invariant where the system has none.</summary>
        public static CultureInfo CultureOf(GameLanguage language)
        {
            try { return CultureInfo.GetCultureInfo(Narration.Code(language)); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        /// <summary>Whether the current language's table has words of its own for the sentence.</summary>
        public static bool Knows(string english) => english != null && Table(Language).ContainsKey(english);

        /// <summary>The sentence in the current language; a null sentence is empty.</summary>
        public static string Say(string english)
        {
            if (english == null) return string.Empty;
            return Table(Language).TryGetValue(english, out var said) ? said : english;
        }

        /// <summary>The sentence in the current language with its numbered slots filled.</summary>
        public static string Format(string english, params object[] values) =>
            string.Format(CultureOf(Language), Say(english), values ?? new object[0]);

        /// <summary>A whole number as the current language writes it.</summary>
        public static string Number(long value) => value.ToString("N0", CultureOf(Language));

        /// <summary>
        /// A count said in the form the current language gives it: <paramref name="one"/> where
        /// the count takes the one form, otherwise <paramref name="many"/>; slot 0 is the count.
        /// </summary>
        public static string Counted(long count, string one, string many) =>
            Format(Narration.FormOf(Language, count) == CountForm.One ? one : many, Number(count));

        /// <summary>A card's name in the language cards are named in.</summary>
        public static string CardName(string english) => Narration.Card(english);

        /// <summary>Puts the sentence on the element, said again whenever the language changes.</summary>
        public static void Put(this TextElement element, string english) => Put(element, () => Say(english));

        /// <summary>Puts what <paramref name="said"/> returns on the element, asked again whenever the language changes.</summary>
        public static void Put(this TextElement element, Func<string> said)
        {
            if (element == null || said == null) return;
            var sentence = new Sentence { Words = said, Shown = said() ?? string.Empty };
            Said.AddOrUpdate(element, sentence);
            element.text = sentence.Shown;
        }

        /// <summary>The field's prompt, shown while it is empty, in the current language.</summary>
        public static void Placeholder(TextField field, string english)
        {
            if (field == null) return;
            Prompts.AddOrUpdate(field, english);
            field.textEdition.placeholder = Say(english);
        }

        /// <summary>
        /// Says every fixed text of a tree built from a view in the current language, and keeps it
        /// to be said again.
        /// </summary>
        public static void Translate(VisualElement root)
        {
            if (root == null) return;
            root.Query<TextElement>().ForEach(element =>
            {
                // A field's own inner text is the player's, not the view's.
                if (element.parent is TextField || string.IsNullOrEmpty(element.text)) return;
                Put(element, element.text);
            });
        }

        /// <summary>Says again everything put through MenuWords, in the language now in force.</summary>
        public static void Resay()
        {
            foreach (var pair in Said)
            {
                // Text set on the element since its sentence was put is not the sentence's to replace.
                if (pair.Key.text != pair.Value.Shown) continue;
                pair.Value.Shown = pair.Value.Words() ?? string.Empty;
                pair.Key.text = pair.Value.Shown;
            }
            foreach (var pair in Prompts) pair.Key.textEdition.placeholder = Say(pair.Value);
        }

        /// <summary>What was put on an element: the words, asked again on a language change, and the text they gave.</summary>
        private sealed class Sentence
        {
            public Func<string> Words;
            public string Shown;
        }

        /// <summary>The language's menu table, read once from Resources; English and a missing table are empty.</summary>
        private static Dictionary<string, string> Table(GameLanguage language)
        {
            if (Tables.TryGetValue(language, out var table)) return table;
            table = new Dictionary<string, string>(StringComparer.Ordinal);
            if (language != GameLanguage.English)
            {
                var asset = Resources.Load<TextAsset>(Folder + "/" + Narration.Code(language));
                if (asset != null)
                {
                    using var document = JsonDocument.Parse(asset.text);
                    foreach (var entry in document.RootElement.EnumerateObject())
                        table[entry.Name] = entry.Value.GetString();
                }
            }
            Tables[language] = table;
            return table;
        }
    }
}
