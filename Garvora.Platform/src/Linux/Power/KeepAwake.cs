/*
 * Shares one lazily created IdleInhibitor per process, built under a lock from AppName and the
 * session and system bus addresses; AppName is read only at creation, while Log is looked up for
 * each message.
 */
namespace Garvora.Platform.Linux.Power;

public static class KeepAwake
{
    static readonly object Lock = new();
    static IdleInhibitor? _default;

    public static string AppName { get; set; } = "Garvora";
    public static Action<string>? Log { get; set; }

    public static IdleInhibitor Default
    {
        get
        {
            lock (Lock) return _default ??= new IdleInhibitor(
                AppName,
                SafeAddress(() => Tmds.DBus.Protocol.DBusAddress.Session),
                SafeAddress(() => Tmds.DBus.Protocol.DBusAddress.System),
                m => Log?.Invoke(m));
        }
    }

    public static bool Active => Default.Active;
    public static IReadOnlyList<string> Reasons => Default.Reasons;
    public static IDisposable Hold(string reason) => Default.Hold(reason);

    static string? SafeAddress(Func<string?> get)
    {
        // Any failure while reading an address becomes null, which leaves that inhibit path
        // skipped.
        try { return get(); } catch (Exception) { return null; }
    }
}
