namespace Garvora.Phone.Platform;

using System;
using System.ComponentModel;
using System.Diagnostics;
using Garvora.Core.Support;
using Garvora.Platform.Linux;

/// <summary>
/// Открыть настройки системы по адресу страницы в общем с Windows виде <c>ms-settings:&lt;страница&gt;</c>:
/// на Linux — панель GNOME Settings или KDE System Settings; любой другой адрес открывается как ссылка.
/// </summary>
public static class SystemSettings
{
    private const string Scheme = "ms-settings:";

    /// <summary>Страница Windows → панель GNOME и модуль KDE.</summary>
    private static readonly (string Page, string Gnome, string Kde)[] Pages =
    [
        ("notifications", "notifications", "kcm_notifications"),
        ("network", "network", "kcm_networkmanagement"),
        ("privacy-microphone", "sound", "kcm_pulseaudio"),
        ("sound", "sound", "kcm_pulseaudio"),
        ("defaultapps", "default-apps", "kcm_componentchooser"),
    ];

    public static void Open(string uri, ICoreLog log)
    {
        if (!uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            _ = new UrlLauncher(log).OpenAsync(uri);
            return;
        }
        // "network-status" and other sub-pages open their section; an unknown page opens the app.
        var page = uri[Scheme.Length..].ToLowerInvariant();
        var match = Array.Find(Pages, p => page.StartsWith(p.Page, StringComparison.Ordinal));
        if (Run("gnome-control-center", match.Gnome) || Run("systemsettings", match.Kde)) return;
        log.Warn("settings", $"настройки системы не открылись: {uri}");
    }

    private static bool Run(string tool, string? panel)
    {
        try
        {
            var info = new ProcessStartInfo(tool) { UseShellExecute = false };
            if (panel is not null) info.ArgumentList.Add(panel);
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Win32Exception) { return false; }
    }
}
