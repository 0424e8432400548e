using System;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Tmds.DBus.Protocol;

namespace Garvora.Phone.Platform;

/// <summary>
/// Следит за сигналом logind <c>PrepareForSleep</c> на системной шине D-Bus и после пробуждения
/// вызывает переданный обработчик. Без системной шины (headless/контейнер) слежка не запускается.
/// </summary>
public sealed class SleepWatch : IDisposable
{
    private readonly DBusConnection _bus;
    private IDisposable? _watch;

    private SleepWatch(DBusConnection bus) => _bus = bus;

    /// <summary>Запускает слежку; <c>null</c>, если системная шина D-Bus недоступна.</summary>
    public static IDisposable? Start(Action resumed, ICoreLog log)
    {
        var address = DBusAddress.System;
        // Without a system bus address no watch is created, so callers must accept null.
        if (address is null) return null;
        var watch = new SleepWatch(new DBusConnection(address));
        // Fire-and-forget: connection and subscription failures are logged inside RunAsync and
        // never reach the caller.
        _ = watch.RunAsync(resumed, log);
        return watch;
    }

    private async Task RunAsync(Action resumed, ICoreLog log)
    {
        try
        {
            await _bus.ConnectAsync().ConfigureAwait(false);
            // PrepareForSleep carries true before sleep and false after wake, and only false
            // invokes resumed.
            var watch = await _bus.WatchSignalAsync(
                "org.freedesktop.login1",
                "/org/freedesktop/login1",
                "org.freedesktop.login1.Manager",
                "PrepareForSleep",
                static (message, _) => message.GetBodyReader().ReadBool(),
                n => { if (n.HasValue && !n.Value) resumed(); },
                ObserverFlags.None,
                false,
                null).ConfigureAwait(false);
            _watch = watch;
        }
        catch (Exception ex)
        {
            log.Info("power", "сигнал сна logind недоступен: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _watch?.Dispose();
        _bus.Dispose();
    }
}
