/*
 * Lists the languages offered for call translation, each with its code and display names, and maps
 * language tags onto that list. Lookups use only the part of a tag before the first '-' or '_'. A
 * regional variant therefore resolves to its base language, and the chip shows that base code in
 * upper case.
 */
using System.Globalization;

namespace Garvora.Phone.CallTranslate;

/// <summary>The languages calls can be translated between.</summary>
public static class CallTranslateLanguages
{
    /// <summary>A language: its code, its own name, and its names in English and Russian.</summary>
    public sealed record Language(string Code, string SelfName, string NameEn, string NameRu);

    /// <summary>
    /// The codes are lowercase two-letter codes, and ByCode matches them case-insensitively.
    /// </summary>
    public static IReadOnlyList<Language> All { get; } =
    [
        new("en", "English", "English", "Английский"), new("ru", "Русский", "Russian", "Русский"),
        new("de", "Deutsch", "German", "Немецкий"), new("fr", "Français", "French", "Французский"),
        new("es", "Español", "Spanish", "Испанский"), new("it", "Italiano", "Italian", "Итальянский"),
        new("pt", "Português", "Portuguese", "Португальский"), new("nl", "Nederlands", "Dutch", "Нидерландский"),
        new("pl", "Polski", "Polish", "Польский"), new("uk", "Українська", "Ukrainian", "Украинский"),
        new("be", "Беларуская", "Belarusian", "Белорусский"), new("kk", "Қазақ", "Kazakh", "Казахский"),
        new("uz", "Oʻzbek", "Uzbek", "Узбекский"), new("ky", "Кыргызча", "Kyrgyz", "Киргизский"),
        new("tg", "Тоҷикӣ", "Tajik", "Таджикский"), new("hy", "Հայերեն", "Armenian", "Армянский"),
        new("ka", "ქართული", "Georgian", "Грузинский"), new("az", "Azərbaycan", "Azerbaijani", "Азербайджанский"),
        new("tr", "Türkçe", "Turkish", "Турецкий"), new("ar", "العربية", "Arabic", "Арабский"),
        new("he", "עברית", "Hebrew", "Иврит"), new("fa", "فارسی", "Persian", "Персидский"),
        new("hi", "हिन्दी", "Hindi", "Хинди"), new("zh", "中文", "Chinese", "Китайский"),
        new("ja", "日本語", "Japanese", "Японский"), new("ko", "한국어", "Korean", "Корейский"),
        new("vi", "Tiếng Việt", "Vietnamese", "Вьетнамский"), new("th", "ไทย", "Thai", "Тайский"),
        new("id", "Bahasa Indonesia", "Indonesian", "Индонезийский"), new("cs", "Čeština", "Czech", "Чешский"),
        new("sv", "Svenska", "Swedish", "Шведский"), new("fi", "Suomi", "Finnish", "Финский"),
        new("el", "Ελληνικά", "Greek", "Греческий"), new("ro", "Română", "Romanian", "Румынский"),
        new("hu", "Magyar", "Hungarian", "Венгерский"), new("sr", "Српски", "Serbian", "Сербский"),
    ];

    /// <summary>The language of a code or tag ("pt-BR" is Portuguese); null when not in the list.</summary>
    public static Language? ByCode(string? code) => code is null ? null
        : All.FirstOrDefault(l => l.Code.Equals(code.Split('-', '_')[0], StringComparison.OrdinalIgnoreCase));
}

/// <summary>The short code on the offer chip ("DE").</summary>
public static class CallTranslateChip
{
    /// <summary>
    /// Takes the part before the first '-' or '_' and upper-cases it, so "de-AT" gives "DE". The
    /// code does not have to be in the language list.
    /// </summary>
    public static string Code(string lang) => lang.Split('-', '_')[0].ToUpperInvariant();
}
