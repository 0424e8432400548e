namespace Garvora.Platform.Notifications;

/// <summary>Показ и снятие тостов по XML, тегу и группе.</summary>
public interface INotificationPresenter
{
    /// <summary>
    /// Tag and group together name a toast, and Remove takes the same pair.
    /// </summary>
    void Show(string toastXml, string? tag, string? group, DateTimeOffset? expiresAt);

    void Remove(string? tag, string? group);
}
