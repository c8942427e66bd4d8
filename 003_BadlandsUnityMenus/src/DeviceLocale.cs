using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    // The device's own tongue and place: the first look at the game reads in what the player
    // already reads everything else in.
    public readonly struct DeviceLocale
    {
        public DeviceLocale(SystemLanguage language, string country)
        {
            Language = language;
            Country = country;
        }

        public SystemLanguage Language { get; }
        public string Country { get; }

        // The tongue the game chooses for itself: every shipped palette, then English.
        public GameLanguage Interface => Of(Language, Country);

        public static DeviceLocale Read() => new DeviceLocale(Application.systemLanguage, DeviceCountry.Read());

        // Portuguese from Brazil rides its own palette; any other Portuguese falls to Portugal's.
        public static GameLanguage Of(SystemLanguage system, string country) => system switch
        {
            SystemLanguage.Spanish => GameLanguage.Spanish,
            SystemLanguage.Portuguese => string.Equals(country, "BR", System.StringComparison.OrdinalIgnoreCase) ? GameLanguage.BrazilianPortuguese : GameLanguage.Portuguese,
            SystemLanguage.Italian => GameLanguage.Italian,
            SystemLanguage.French => GameLanguage.French,
            SystemLanguage.German => GameLanguage.German,
            SystemLanguage.Dutch => GameLanguage.Dutch,
            SystemLanguage.Catalan => GameLanguage.Catalan,
            SystemLanguage.Danish => GameLanguage.Danish,
            SystemLanguage.Norwegian => GameLanguage.Norwegian,
            SystemLanguage.Swedish => GameLanguage.Swedish,
            SystemLanguage.Icelandic => GameLanguage.Icelandic,
            SystemLanguage.Russian => GameLanguage.Russian,
            SystemLanguage.Japanese => GameLanguage.Japanese,
            SystemLanguage.Korean => GameLanguage.Korean,
            SystemLanguage.Chinese or SystemLanguage.ChineseSimplified or SystemLanguage.ChineseTraditional => GameLanguage.SimplifiedChinese,
            _ => GameLanguage.English,
        };

        /// <summary>
        /// A null country prints as "no country" rather than an empty string.
        /// </summary>
        public override string ToString() => Language + " in " + (Country ?? "no country");
    }
}
