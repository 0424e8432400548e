using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Фасад тостов, общий с Windows-телефоном. На Linux у процесса один презентер — <see cref="Shared"/>
/// (уведомления D-Bus оболочки), и каждый экземпляр фасада передаёт показ и снятие ему.
/// </summary>
public sealed class WindowsToastPresenter
{
    /// <summary>Презентер процесса; null — показывать некуда, и все экземпляры <see cref="Disabled"/>.</summary>
    public static INotificationPresenter? Shared { get; set; }

    /// <param name="appId">Имя приложения у Windows (AppUserModelID); на Linux его несёт презентер.</param>
    /// <param name="exePath">Путь ярлыка Windows; на Linux не нужен.</param>
    /// <param name="package">Пакетная установка; на Linux не меняет показа.</param>
    public WindowsToastPresenter(string appId, string title, string? exePath = null, PackageIdentity? package = null,
        ICoreLog? log = null)
    {
        if (Shared is null) log?.Info("notify", $"{title}: презентера уведомлений нет — тосты {appId} не показываются");
    }

    public bool Disabled => Shared is null;

    public void Show(string toastXml, string? tag, string? group, DateTimeOffset? expiresUtc = null) =>
        Shared?.Show(toastXml, tag, group, expiresUtc);

    public void Remove(string? tag, string? group) => Shared?.Remove(tag, group);
}

/// <summary>Теги уведомлений: у Windows не длиннее 64 символов, поэтому длинный ключ сжимается в хэш.</summary>
public static class NotificationTag
{
    public const int MaxLength = 64;

    /// <summary>Короткий ключ — как есть; длинный — начало и SHA-256 всего ключа, тот же для того же ключа.</summary>
    public static string For(string key)
    {
        if (key.Length <= MaxLength) return key;
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
        return key[..(MaxLength - 33)] + "~" + hash[..32];
    }
}
