namespace Garvora.Platform.Linux.Notifications;

/// <summary>
/// Сервер уведомлений на шине: отсылка, закрытие, возможности и сигналы.
/// </summary>
public interface INotificationBus : IDisposable
{
    /// <summary>Отсылает уведомление и возвращает его номер на сервере.</summary>
    Task<uint> NotifyAsync(FreedesktopNotification n, CancellationToken ct = default);

    /// <summary>Закрывает уведомление по номеру.</summary>
    Task CloseAsync(uint id, CancellationToken ct = default);

    /// <summary>Что умеет сервер — ответ <c>GetCapabilities</c>.</summary>
    Task<IReadOnlyList<string>> CapabilitiesAsync(CancellationToken ct = default);

    /// <summary>Нажатие: номер уведомления и ключ действия.</summary>
    event Action<uint, string> ActionInvoked;

    /// <summary>Закрытие: номер уведомления и причина.</summary>
    event Action<uint, NotificationCloseReason> Closed;

    /// <summary>Токен активации для уведомления с данным номером.</summary>
    event Action<uint, string> ActivationToken;
}

/// <summary>Как завершилось уведомление — причина из сигнала закрытия.</summary>
public enum NotificationCloseReason : uint
{
    /// <summary>Истёк срок.</summary>
    Expired = 1,
    /// <summary>Закрыто пользователем.</summary>
    Dismissed = 2,
    /// <summary>Закрыто через <c>CloseNotification</c>.</summary>
    Closed = 3,
    /// <summary>Причина не указана.</summary>
    Undefined = 4,
}
