namespace Garvora.Platform.Notifications;

/// <summary>Кнопка уведомления: действие, которое вернётся при нажатии, и подпись.</summary>
public sealed record NotificationButton(string Action, string Label);

/// <summary>
/// Уведомление приложения. <see cref="Data"/> уходит в ссылку активации целиком: <c>type</c> — вид уведомления,
/// <c>eventId</c> — id события для отсева повторов.
/// </summary>
public sealed record AppNotification
{
    public IReadOnlyDictionary<string, string> Data { get; init; } = new Dictionary<string, string>();
    public string? Title { get; init; }
    public string? Body { get; init; }
    /// <summary>Срочное: показывается как предупреждение.</summary>
    public bool High { get; init; }
    public bool Silent { get; init; }
    public IReadOnlyList<NotificationButton> Buttons { get; init; } = [];
    /// <summary>Через сколько снять; null — пока не закроют.</summary>
    public TimeSpan? ExpiresIn { get; init; }
}

/// <summary>Сохранённое состояние push-регистрации: прошлая регистрация, ожидающая ротация, увиденные id событий
/// и курсор входящего ящика.</summary>
public sealed record PushState(
    Registered? Last, bool RotatePending, IReadOnlyDictionary<string, long> Seen, string? Cursor);
