/*
 * The shared words are computed properties, so every read picks the language current at that
 * moment. Controls that copy a word once keep the old one until they are built again.
 */
using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>Words shared by every screen: Russian for a Russian app language, English otherwise.</summary>
public static class UiStrings
{
    public static string Ok => Pick("OK", "ОК");
    public static string Cancel => Pick("Cancel", "Отмена");
    public static string Close => Pick("Close", "Закрыть");
    public static string Back => Pick("Back", "Назад");
    public static string Refresh => Pick("Refresh", "Обновить");
    public static string Retry => Pick("Try again", "Повторить");
    public static string Loading => Pick("Loading…", "Загрузка…");
    public static string Search => Pick("Search", "Поиск");
    public static string NothingFound => Pick("Nothing found", "Ничего не найдено");

    /// <summary>
    /// Same rule as AuthStrings: ru-RU and ru give Russian, and any other culture gives the first
    /// argument.
    /// </summary>
    private static string Pick(string en, string ru) =>
        GarvoraLanguage.Culture.TwoLetterISOLanguageName == "ru" ? ru : en;
}
