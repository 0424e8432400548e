namespace Garvora.Platform.Linux.Protocol;

/// <summary>What the command line of a freshly launched instance asked for.</summary>
/// <param name="Notifications">
/// Raw <c>…://action/…</c> URLs, in argv order — the instance that loses the single-instance race replays
/// its round trip by delivering them, byte for byte.
/// </param>
/// <param name="Uris">Registered-scheme URLs the host does not interpret (shortcut filters).</param>
/// <param name="FromAutostart">The session's <c>--autostart</c> mark: this is the logged-in entry, not a user launch.</param>
public sealed record LaunchRequest(
    IReadOnlyList<string> Notifications,
    IReadOnlyList<string> Uris,
    bool FromAutostart)
{
    /// <summary>
    /// FromAutostart is ignored here, so a plain autostart launch with no URLs is empty.
    /// </summary>
    public bool IsEmpty => Notifications.Count == 0 && Uris.Count == 0;
}
