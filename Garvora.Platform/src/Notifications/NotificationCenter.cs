/*
 * Shows each notification event at most once. A post reads the clock once, then asks
 * PushRules.FirstDelivery under a lock whether its eventId is new. Only after that does it build
 * the toast for this surface and hand it to the presenter outside the lock, turning any presenter
 * failure except out-of-memory into a logged false.
 */
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Центр уведомлений приложения: отсеивает повторы по <c>eventId</c> (<see cref="PushRules.FirstDelivery"/>) и
/// показывает остальное через презентер. Тег уведомления — его <c>eventId</c>, группа — <c>type</c>.
/// </summary>
public sealed class NotificationCenter
{
    private readonly INotificationPresenter _presenter;
    private readonly string _surface;
    private readonly ICoreLog _log;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _lock = new();
    /// <summary>
    /// Not readonly because FirstDelivery returns the map to keep, which replaces this one; it is
    /// read and replaced only under _lock.
    /// </summary>
    private Dictionary<string, long> _seen = new(StringComparer.Ordinal);

    public NotificationCenter(
        INotificationPresenter presenter, string surface, ICoreLog? log = null, Func<DateTimeOffset>? now = null)
    {
        _presenter = presenter;
        _surface = surface;
        _log = log ?? NullCoreLog.Instance;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>True — уведомление показано; false — повтор уже показанного события или презентер отказал.</summary>
    public Task<bool> PostAsync(AppNotification notification, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var now = _now();
        // A missing eventId still goes through the duplicate check as the empty string, but Show
        // then receives a null tag instead.
        var eventId = notification.Data.GetValueOrDefault("eventId") ?? "";
        lock (_lock)
        {
            (var fresh, _seen) = PushRules.FirstDelivery(_seen, eventId, now.ToUnixTimeMilliseconds());
            if (!fresh) return Task.FromResult(false);
        }
        try
        {
            // The expiry is absolute and uses the same clock reading as the check: a post at 12:00
            // with ExpiresIn of 5 minutes expires at 12:05.
            _presenter.Show(ToastXml.Build(_surface, notification), eventId.Length > 0 ? eventId : null,
                notification.Data.GetValueOrDefault("type"), now + notification.ExpiresIn);
            return Task.FromResult(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warn("notify", "уведомление не показано", ex);
            return Task.FromResult(false);
        }
    }
}
