using System.Globalization;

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
