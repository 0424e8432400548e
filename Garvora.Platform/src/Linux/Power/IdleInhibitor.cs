/*
 * Keeps the desktop from idling while at least one caller holds a reason. Hold and each Releaser's
 * Dispose change a shared set of holders under _lock. Only the transitions from none to some and
 * from some to none call Kick, which queues ApplyAsync behind every earlier run so the runs
 * execute in order; Settled is the tail of that chain. ApplyAsync either takes one inhibition,
 * trying ScreenSaver on the session bus first and then logind on the system bus, or drops the one
 * it holds. The held token is either an open connection plus its cookie, or a logind file handle.
 */
using System.Runtime.InteropServices;
using Tmds.DBus.Protocol;

namespace Garvora.Platform.Linux.Power;

public sealed class IdleInhibitor
{
    const string SsBus = "org.freedesktop.ScreenSaver";
    const string SsPath = "/org/freedesktop/ScreenSaver";
    const string LdBus = "org.freedesktop.login1";
    const string LdPath = "/org/freedesktop/login1";
    const string LdIface = "org.freedesktop.login1.Manager";
    public const string LogindWhat = "idle:sleep";

    readonly string _app, _session, _system;
    readonly Action<string>? _log;
    readonly object _lock = new();
    /// <summary>
    /// Maps holder id to reason; ids come from _next and are never reused, so a stale Releaser
    /// cannot remove a later hold.
    /// </summary>
    readonly Dictionary<long, string> _holders = new();
    long _next;
    /// <summary>
    /// _conn and _cookie are set for the ScreenSaver path and _fd for the logind path; at most one
    /// token is held, and these fields are only touched from ApplyAsync while _apply is taken.
    /// </summary>
    DBusConnection? _conn;
    uint _cookie;
    SafeHandle? _fd;
    readonly SemaphoreSlim _apply = new(1, 1);
    Task _settled = Task.CompletedTask;

    public IdleInhibitor(string app, string? sessionBus, string? systemBus, Action<string>? log = null)
    {
        // A null bus address becomes an empty string, which makes the matching Try method return
        // false without connecting.
        _app = app; _session = sessionBus ?? ""; _system = systemBus ?? ""; _log = log;
    }

    public bool Active { get { lock (_lock) return _holders.Count > 0; } }

    public IReadOnlyList<string> Reasons { get { lock (_lock) return [.. _holders.Values]; } }

    public InhibitPath Path { get { lock (_lock) return _path; } }
    InhibitPath _path = InhibitPath.None;

    public Task Settled { get { lock (_lock) return _settled; } }

    public IDisposable Hold(string reason)
    {
        long id;
        lock (_lock)
        {
            id = ++_next;
            bool first = _holders.Count == 0;
            _holders[id] = reason;
            // Kick runs under _lock, so the order of queued applies matches the order of the
            // transitions that caused them.
            if (first) Kick();
        }
        return new Releaser(this, id);
    }

    void Release(long id)
    {
        lock (_lock)
        {
            // An id that was already released, or never issued, is ignored.
            if (!_holders.Remove(id)) return;
            if (_holders.Count == 0) Kick();
        }
    }

    void Kick()
    {
        var prev = _settled;
        _settled = Task.Run(async () =>
        {
            // A failure of the previous run is swallowed so it cannot stop later ones; each run
            // reads the holder set afresh.
            try { await prev.ConfigureAwait(false); } catch { }
            await ApplyAsync().ConfigureAwait(false);
        });
    }

    async Task ApplyAsync()
    {
        await _apply.WaitAsync().ConfigureAwait(false);
        try
        {
            string? reason;
            // Duplicate reasons are joined once, e.g. reasons video, video and call give a
            // two-item string such as "video, call".
            lock (_lock) reason = _holders.Count > 0 ? string.Join(", ", _holders.Values.Distinct()) : null;
            bool haveTok = _conn is not null || _fd is not null;

            if (reason is null)
            {
                if (haveTok) Drop();
                SetPath(InhibitPath.None);
                return;
            }
            // Already inhibited: the existing token is kept, and the reason it was registered with
            // is not updated.
            if (haveTok) return;

            if (await TryScreenSaverAsync(reason).ConfigureAwait(false)) { SetPath(InhibitPath.ScreenSaver); return; }
            if (await TryLogindAsync(reason).ConfigureAwait(false)) { SetPath(InhibitPath.Logind); return; }

            SetPath(InhibitPath.Unavailable);
            _log?.Invoke("запрет хранителя экрана недоступен: нет org.freedesktop.ScreenSaver и logind");
        }
        finally { _apply.Release(); }
    }

    void SetPath(InhibitPath p) { lock (_lock) _path = p; }

    async Task<bool> TryScreenSaverAsync(string reason)
    {
        if (string.IsNullOrEmpty(_session)) return false;
        var c = new DBusConnection(_session);
        try
        {
            await c.ConnectAsync().ConfigureAwait(false);
            var msg = Call(c, SsBus, SsPath, SsBus, "Inhibit", "ss", (ref MessageWriter w) => { w.WriteString(_app); w.WriteString(reason); });
            var cookie = await c.CallMethodAsync(msg, (m, _) => m.GetBodyReader().ReadUInt32()).ConfigureAwait(false);
            // The connection stays open in _conn because Drop later sends UnInhibit with this
            // cookie over it.
            _cookie = cookie;
            _conn = c;
            return true;
        }
        catch (Exception ex) when (IsBusFailure(ex))
        {
            _log?.Invoke("ScreenSaver.Inhibit: " + ex.Message);
            c.Dispose();
            return false;
        }
    }

    async Task<bool> TryLogindAsync(string reason)
    {
        if (string.IsNullOrEmpty(_system)) return false;
        var c = new DBusConnection(_system);
        try
        {
            await c.ConnectAsync().ConfigureAwait(false);
            var msg = Call(c, LdBus, LdPath, LdIface, "Inhibit", "ssss", (ref MessageWriter w) =>
            {
                w.WriteString(LogindWhat); w.WriteString(_app); w.WriteString(reason); w.WriteString("block");
            });
            var fd = await c.CallMethodAsync(msg, (m, _) => m.GetBodyReader().ReadHandle<Microsoft.Win32.SafeHandles.SafeFileHandle>()).ConfigureAwait(false);
            // Unlike the ScreenSaver path, the connection is closed right after the reply; logind
            // keeps the inhibition in force until the returned handle is closed.
            c.Dispose();
            if (fd is null || fd.IsInvalid) { fd?.Dispose(); return false; }
            _fd = fd;
            return true;
        }
        catch (Exception ex) when (IsBusFailure(ex))
        {
            _log?.Invoke("logind Inhibit: " + ex.Message);
            c.Dispose();
            return false;
        }
    }

    void Drop()
    {
        var c = _conn;
        if (c is not null)
        {
            _conn = null;
            try
            {
                // NoReplyExpected with TrySendMessage sends the release without waiting for an
                // answer, so Drop stays synchronous.
                var msg = Call(c, SsBus, SsPath, SsBus, "UnInhibit", "u", (ref MessageWriter w) => w.WriteUInt32(_cookie), MessageFlags.NoReplyExpected);
                c.TrySendMessage(msg);
            }
            catch (Exception ex) when (IsBusFailure(ex) || ex is ObjectDisposedException) { }
            // The connection is disposed even when building or sending the message fails with a
            // bus or disposed error.
            c.Dispose();
        }
        var fd = _fd;
        if (fd is not null) { _fd = null; fd.Dispose(); }
    }

    static MessageBuffer Call(DBusConnection c, string dest, string path, string iface, string member, string sig, Body body, MessageFlags flags = MessageFlags.None)
    {
        var w = c.GetMessageWriter();
        try
        {
            w.WriteMethodCallHeader(dest, path, iface, member, sig, flags);
            body(ref w);
            return w.CreateMessage();
        }
        finally { w.Dispose(); }
    }

    /// <summary>
    /// Only these exception types count as an unavailable bus; any other exception escapes
    /// ApplyAsync and ends that queued run.
    /// </summary>
    static bool IsBusFailure(Exception e) => e is
        DBusExceptionBase or
        System.IO.IOException or
        System.Net.Sockets.SocketException or
        InvalidOperationException or
        ArgumentException or
        NotSupportedException or
        UnauthorizedAccessException;

    delegate void Body(ref MessageWriter w);

    sealed class Releaser : IDisposable
    {
        IdleInhibitor? _owner;
        long _id;
        int _done;
        public Releaser(IdleInhibitor owner, long id) { _owner = owner; _id = id; }
        public void Dispose()
        {
            // The interlocked exchange makes a second or concurrent Dispose a no-op, so each hold
            // is released once.
            if (Interlocked.Exchange(ref _done, 1) != 0) return;
            _owner!.Release(_id);
        }
    }
}
