using System;
using System.IO;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Autostart;

namespace Garvora.Phone.Platform;

/// <summary>Состояние автозапуска при входе в систему.</summary>
/// <param name="Enabled">Включён ли автозапуск (<see cref="LinuxAutostart.IsEnabled"/>).</param>
/// <param name="CanChange">
/// <c>true</c>, если автозапуском можно управлять (есть платформенный autostart). Иначе —
/// <c>false</c>, и переключатель должен быть недоступен.
/// </param>
/// <param name="Packaged">
/// <c>true</c>, если это установленная сборка, а не рабочая копия.
/// </param>
public sealed record AutostartState(bool Enabled, bool CanChange, bool Packaged);

/// <summary>
/// Фасад автозапуска для Settings-вкладки. <see cref="Attach"/> подключает платформенный автозапуск
/// при старте хоста.
/// </summary>
public static class PhoneAutostart
{
    private static LinuxAutostart? _autostart;

    internal static void Attach(LinuxAutostart a) => _autostart = a;

    /// <summary>
    /// Текущее состояние: <see cref="AutostartState.Enabled"/> отражает autostart-файл;
    /// без подключённого автозапуска все признаки — <c>false</c>.
    /// </summary>
    public static Task<AutostartState> GetAsync()
    {
        // A local copy keeps the null check and the reads on the same instance.
        var a = _autostart;
        return Task.FromResult(a is null ? new AutostartState(false, false, false)
            : new AutostartState(
                Enabled: a.IsEnabled,
                CanChange: true,
                Packaged: LinuxInstall.Current("phone") is not LinuxInstallChannel.Unpacked));
    }

    /// <summary>Включает/выключает автозапуск и возвращает обновлённое состояние.</summary>
    /// <remarks>Ошибки ФС поглощаются; возвращается фактическое состояние.</remarks>
    public static Task<AutostartState> SetAsync(bool enabled)
    {
        // Запись в ~/.config/autostart под IOException/UnauthorizedAccessException (диск, нет
        // прав, ФС только для чтения) не должна ронять приложение — поглощаем и возвращаем ту же
        // ТЕКУЩУЮ фактическую модель, которая вернулась бы после неудачи (НЕ предполагается перевёрнутой
        // в ту сторону, куда пытались). Тогда чекбокс спрашивает реальность заново.
        try
        {
            _autostart?.Set(enabled);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return GetAsync();
    }

    /// <summary>
    /// Один раз: если маркера <c>dataRoot/autostart-decided</c> ещё нет, включает автозапуск
    /// и пишет маркер. После этого выбор пользователя больше не трогается.
    /// </summary>
    public static void EnsureDefault(string dataRoot, ICoreLog log)
    {
        var autostart = _autostart;
        if (autostart is null) return;
        var marker = Path.Combine(dataRoot, "autostart-decided");
        try
        {
            // Only the marker decides. Once it exists, a user who later turned autostart off is
            // never switched back on.
            if (File.Exists(marker)) return;

            // Enabling comes before the marker is written. A failed enable then leaves no marker,
            // and the default is retried on the next start.
            if (!autostart.IsEnabled) autostart.Enable();

            // dataRoot may not exist yet on first run; CreateDirectory does nothing if it already
            // exists.
            Directory.CreateDirectory(dataRoot);
            // The timestamp is informational only; just the file's existence is ever checked.
            File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
            log.Info("autostart", "первый запуск: автозапуск при входе включён по умолчанию (D-07)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // ФС закрыта — маркер не записан, повтор на следующем старте.
            log.Warn("autostart", "автозапуск по умолчанию не записан: " + ex.Message);
        }
    }
}
