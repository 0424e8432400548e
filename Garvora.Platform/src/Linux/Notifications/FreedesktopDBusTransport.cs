/*
 * Describes the inputs for a desktop notification: an immutable record whose only required value
 * is AppName, with empty-string, empty-list and Normal-urgency defaults for the rest, a
 * key-and-label action pair, and an exception that keeps a message and an optional inner cause.
 */
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace Garvora.Platform.Linux.Notifications;

public sealed record FreedesktopNotification
{
    public required string AppName { get; init; }
    public uint ReplacesId { get; init; }
    public string Icon { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Body { get; init; } = "";
    /// <summary>
    /// A shared empty array, so a record built without actions holds an empty list rather than
    /// null.
    /// </summary>
    public IReadOnlyList<FreedesktopAction> Actions { get; init; } = Array.Empty<FreedesktopAction>();
    public NotificationUrgency Urgency { get; init; } = NotificationUrgency.Normal;
    public string? Category { get; init; }
    public string? SoundName { get; init; }
    public bool SuppressSound { get; init; }
    public bool Resident { get; init; }
    public string? DesktopEntry { get; init; }
    public int ExpireTimeoutMs { get; init; } = -1;
}

public sealed record FreedesktopAction(string Key, string Label);

public sealed class NotificationsUnavailableException : Exception
{
    public NotificationsUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
