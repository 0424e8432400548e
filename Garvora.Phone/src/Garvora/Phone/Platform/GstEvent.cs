namespace Garvora.Phone.Platform;

/// <summary>Что сообщила шина конвейера за один <see cref="GstPlayer.Poll"/>; несколько сообщений — флаги вместе.</summary>
[Flags]
public enum GstEvent
{
    None = 0,
    /// <summary>Конец дорожки.</summary>
    Ended = 1,
    /// <summary>Ошибка конвейера.</summary>
    Failed = 2,
    /// <summary>Смена состояния или перемотка завершилась.</summary>
    AsyncDone = 4,
}
