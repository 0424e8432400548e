using System.Threading.Tasks;
using Garvora.Core.Support;
using Tmds.DBus.Protocol;

namespace Garvora.Platform.Linux.Resources;

/// <summary>Decoupled sleep observer: forwards logind <c>PrepareForSleep</c> to a callback, takes no locks.</summary>
/// <remarks>
/// Owns its own bus connection. logind delivers <c>PrepareForSleep</c> on suspend and on every resume.
/// Not started when there is no system bus address.
/// </remarks>
public sealed class LogindSleepWatcher : IDisposable
{
    readonly DBusConnection _bus;
    volatile bool _disposed;
    IDisposable? _watch; // set by the watch task once subscribed

    LogindSleepWatcher(DBusConnection bus) => _bus = bus;

    /// <summary>Wires the watcher; <c>null</c> when there is no logind bus. <paramref name="sleeping"/> receives <c>true</c> on suspend, <c>false</c> on resume.</summary>
    public static IDisposable? Start(Action<bool> sleeping, ICoreLog log, string? systemBus)
    {
        // A null or empty address gives no watcher at all.
        if (string.IsNullOrEmpty(systemBus)) return null;
        var watcher = new LogindSleepWatcher(new DBusConnection(systemBus));
        // Not awaited. RunAsync catches and logs its own failures, so nothing goes unobserved.
        _ = watcher.RunAsync(sleeping, log);
        return watcher;
    }

    async Task RunAsync(Action<bool> sleeping, ICoreLog log)
    {
        try
        {
            await _bus.ConnectAsync().ConfigureAwait(false);
            var watch = await _bus.WatchSignalAsync(
                "org.freedesktop.login1", "/org/freedesktop/login1",
                "org.freedesktop.login1.Manager", "PrepareForSleep",
                new MessageValueReader<bool>((Message m, object? _) => m.GetBodyReader().ReadBool()),
                (Notification<bool> n) =>
                {
                    // Notifications without a value, such as errors or completion, are ignored.
                    if (n.HasValue) sleeping(n.Value);
                },
                ObserverFlags.None, false, null).ConfigureAwait(false);

            // Dispose may run while the subscription is still pending. It saw no watch then, so
            // the watch is released here instead.
            if (_disposed)
                watch.Dispose();
            else
                _watch = watch;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log?.Info("resource", "сигнал сна logind недоступен: " + e.Message);
        }
    }

    public void Dispose()
    {
        // Set before anything is released, so a subscription that finishes later sees it and
        // disposes itself.
        _disposed = true;
        _watch?.Dispose();
        _bus.Dispose();
    }
}
