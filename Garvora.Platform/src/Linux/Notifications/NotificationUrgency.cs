namespace Garvora.Platform.Linux.Notifications;

/// <summary>Срочность уведомления для сервера.</summary>
public enum NotificationUrgency : byte
{
    /// <summary>
    /// These values go to the server as the urgency byte and must stay 0, 1 and 2.
    /// </summary>
    Low = 0,
    Normal = 1,
    Critical = 2,
}
