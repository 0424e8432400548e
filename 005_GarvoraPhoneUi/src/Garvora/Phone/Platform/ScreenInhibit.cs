using Tmds.DBus.Protocol;

namespace Garvora.Phone.Platform;

/// <summary>
/// Linux: holds a <c>org.freedesktop.ScreenSaver.Inhibit</c> cookie on the session bus until
/// <see cref="Release"/> is called. Best effort (no-op without a session bus).
/// </summary>
public sealed class ScreenInhibit
{
    private const string Bus = "org.freedesktop.ScreenSaver";
    private const string ObjectPath = "/org/freedesktop/ScreenSaver";
    private DBusConnection? _c;
    private uint _cookie;

    public async Task HoldAsync(string reason)
    {
        // Only one inhibit is held at a time; further calls are ignored until Release.
        if (_c is not null) return;
        var addr = DBusAddress.Session;
        if (addr is null) return;
        var conn = new DBusConnection(addr);
        try
        {
            await conn.ConnectAsync().ConfigureAwait(false);
            MessageBuffer request;
            using (var msg = conn.GetMessageWriter())
            {
                msg.WriteMethodCallHeader(Bus, ObjectPath, Bus, "Inhibit", "ss");
                msg.WriteString("Garvora Phone");
                msg.WriteString(reason);
                request = msg.CreateMessage();
            }
            uint cookie = await conn.CallMethodAsync<uint>(
                request,
                static (Message m, object _) => m.GetBodyReader().ReadUInt32())
                .ConfigureAwait(false);
            _cookie = cookie;
            // Stored only after the cookie arrives, so a failed call leaves nothing held and
            // Release does nothing.
            _c = conn;
        }
        catch (Exception ex) when (ex is
            DBusExceptionBase or System.IO.IOException
            or System.Net.Sockets.SocketException or InvalidOperationException)
        {
            // The failure is swallowed because inhibiting is best effort.
            conn.Dispose();
        }
    }

    public void Release()
    {
        var c = _c;
        // Cleared before sending, so a second Release finds null and sends UnInhibit at most once.
        _c = null;
        if (c is null) return;
        try
        {
            using var msg = c.GetMessageWriter();
            // No reply is awaited, so Release stays synchronous and returns at once.
            msg.WriteMethodCallHeader(Bus, ObjectPath, Bus, "UnInhibit", "u",
                flags: MessageFlags.NoReplyExpected);
            msg.WriteUInt32(_cookie);
            c.TrySendMessage(msg.CreateMessage());
        }
        catch (Exception ex) when (ex is
            DBusExceptionBase or System.IO.IOException or ObjectDisposedException) { }
        c.Dispose();
    }
}
