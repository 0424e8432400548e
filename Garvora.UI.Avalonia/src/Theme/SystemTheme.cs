using Avalonia;
using Avalonia.Platform;

namespace Garvora.UI.Theme;

/// <summary>
/// Системные настройки оформления: тёмная тема и высокий контраст.
/// Если платформа их не сообщает — светлая тема без высокого контраста.
/// </summary>
public static class SystemTheme
{
    /// <summary>
    /// Подмена ответа <see cref="IsDark"/> для тестов.
    /// </summary>
    internal static Func<bool>? Override { get; set; }

    /// <summary>
    /// Тёмная ли системная тема; при недоступных настройках платформы — <c>false</c>.
    /// </summary>
    public static bool IsDark(Application? app = null)
    {
        // Only IsDark can be overridden; IsHighContrast always asks the platform.
        if (Override is { } over)
            return over();

        try
        {
            // No application or no platform settings gives null, which compares as not dark.
            var value = (app ?? Application.Current)?.PlatformSettings?.GetColorValues().ThemeVariant;
            return value == PlatformThemeVariant.Dark;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Включён ли в системе высокий контраст; при недоступных настройках платформы — <c>false</c>.
    /// </summary>
    public static bool IsHighContrast(Application? app = null)
    {
        try
        {
            var value = (app ?? Application.Current)?.PlatformSettings?.GetColorValues().ContrastPreference;
            return value == ColorContrastPreference.High;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }
}
