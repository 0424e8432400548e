using System.Globalization;
using Garvora.UI.Strings;

namespace Garvora.UI.Localization;

/// <summary>
/// Язык интерфейса: выбор пользователя (<see cref="SetOverride"/>) поверх системного языка.
/// Коды — теги BCP 47 («ru», «en», «pt-BR»).
/// </summary>
public static class GarvoraLanguage
{
    private static string? _override;
    private static string _system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is { Length: 2 } code and not "iv" ? code : "en";

    /// <summary>Язык системы; на Linux его задаёт <see cref="LinuxLanguage.Install"/>.</summary>
    public static string System
    {
        get => _system;
        internal set => Update(() => _system = value);
    }

    /// <summary>Текущий язык: выбор пользователя, иначе системный.</summary>
    public static string Current => _override ?? _system;

    /// <summary>Культура текущего языка для дат и чисел; неизвестный тег даёт инвариантную.</summary>
    public static CultureInfo Culture
    {
        get
        {
            try { return CultureInfo.GetCultureInfo(Current); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }
    }

    /// <summary>
    /// The shipped language for a code, by exact code or else by its family ("ru-RU" gives "ru");
    /// null for a null code or one the interface has no language for.
    /// </summary>
    public static GarvoraLanguageInfo? Of(string? code) => code is null ? null :
        GarvoraLanguages.All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? GarvoraLanguages.All.FirstOrDefault(l => string.Equals(l.Code, code.Split('-', '_')[0], StringComparison.OrdinalIgnoreCase));

    /// <summary>Codes of the shipped languages (<see cref="GarvoraLanguages.All"/>).</summary>
    public static IReadOnlyList<string> SupportedCodes { get; } = GarvoraLanguages.All.Select(l => l.Code).ToList();

    /// <summary>True for a language written right to left; an unknown tag reads left to right.</summary>
    public static bool IsRightToLeft(string code)
    {
        try { return CultureInfo.GetCultureInfo(code).TextInfo.IsRightToLeft; }
        catch (CultureNotFoundException) { return false; }
    }

    /// <summary>Сменился <see cref="Current"/>.</summary>
    public static event EventHandler? Changed;

    /// <summary>Выбрать язык; null или пустая строка возвращает системный.</summary>
    public static void SetOverride(string? code) =>
        Update(() => _override = string.IsNullOrWhiteSpace(code) ? null : code.Trim());

    /// <summary>Runs the change and raises <see cref="Changed"/> only when <see cref="Current"/> differs after it.</summary>
    private static void Update(Action change)
    {
        var before = Current;
        change();
        if (!string.Equals(before, Current, StringComparison.OrdinalIgnoreCase))
            Changed?.Invoke(null, EventArgs.Empty);
    }
}
