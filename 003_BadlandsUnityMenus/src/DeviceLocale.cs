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
            SystemLanguage.Spanish => GameLanguage.Es,
            SystemLanguage.Portuguese => string.Equals(country, "BR", System.StringComparison.OrdinalIgnoreCase) ? GameLanguage.PtBr : GameLanguage.PtPt,
            SystemLanguage.Italian => GameLanguage.It,
            SystemLanguage.French => GameLanguage.Fr,
            SystemLanguage.German => GameLanguage.De,
            SystemLanguage.Dutch => GameLanguage.Nl,
            SystemLanguage.Catalan => GameLanguage.Ca,
            SystemLanguage.Danish => GameLanguage.Da,
            SystemLanguage.Norwegian => GameLanguage.Nb,
            SystemLanguage.Swedish => GameLanguage.Sv,
            SystemLanguage.Icelandic => GameLanguage.Is,
            SystemLanguage.Russian => GameLanguage.Ru,
            SystemLanguage.Japanese => GameLanguage.Ja,
            SystemLanguage.Korean => GameLanguage.Ko,
            SystemLanguage.Chinese or SystemLanguage.ChineseSimplified or SystemLanguage.ChineseTraditional => GameLanguage.ZhHans,
            _ => GameLanguage.En,
        };

        /// <summary>
        /// A null country prints as "no country" rather than an empty string.
        /// </summary>
        public override string ToString() => Language + " in " + (Country ?? "no country");
    }
}
