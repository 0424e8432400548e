using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Мост между WebSocket-клиентом и центром уведомлений: каждый принятый кадр переводится в уведомление и
/// отправляется в центр.
/// </summary>
public sealed class WsNotificationBridge : IDisposable
{
    private readonly GarvoraWebSocketClient _ws;
    private readonly NotificationCenter _center;
    private readonly Func<WsMessage, AppNotification?> _map;
    private readonly ICoreLog _log;

    public WsNotificationBridge(
        GarvoraWebSocketClient ws, NotificationCenter center, Func<WsMessage, AppNotification?> map,
        ICoreLog? log = null)
    {
        _ws = ws;
        _center = center;
        _map = map;
        _log = log ?? NullCoreLog.Instance;

        // Subscribes in the constructor; only Dispose unsubscribes.
        _ws.MessageReceived += OnMessage;
    }

    /// <summary>
    /// Обработка одного кадра: уведомление сразу в центр или ничего (<c>null</c> от разборщика). Если разбор
    /// бросил исключение, пишет предупреждение в лог и возвращает <c>false</c>.
    /// </summary>
    public Task<bool> HandleAsync(WsMessage message)
    {
        AppNotification? notification;
        try
        {
            notification = _map(message);
        }
        catch (Exception ex)
        {
            // Only mapper exceptions are caught here. PostAsync failures come back through the
            // returned task.
            _log.Warn("notify", $"кадр {message.Type} не разобран", ex);
            return Task.FromResult(false);
        }

        return notification == null ? Task.FromResult(false) : _center.PostAsync(notification);
    }

    /// <summary>
    /// The event handler returns without awaiting the post.
    /// </summary>
    private void OnMessage(WsMessage message) => HandleAsync(message);

    public void Dispose() => _ws.MessageReceived -= OnMessage;
}
