/*
 * Seventeen languages, with English as the default value. In TextSetter, only Japanese and
 * SimplifiedChinese turn on CJK line breaking.
 */
namespace Badlands.Unity.Presentation
{
    public enum GameLanguage
    {
        English,
        Spanish,
        Portuguese,
        BrazilianPortuguese,
        Italian,
        French,
        German,
        Dutch,
        Catalan,
        Danish,
        Norwegian,
        Swedish,
        Icelandic,
        Russian,
        Japanese,
        Korean,
        SimplifiedChinese
    }
}
