/*
 * Keeps one running instance per app. The constructor tries to open a lock file exclusively, and
 * success makes this process primary. The primary calls Listen, which binds a Unix domain socket
 * and accepts connections on a background loop; each connection's bytes are decoded as
 * NUL-separated UTF-8 arguments, acknowledged with one byte, then passed to the callback. A
 * secondary calls Forward to send its arguments and waits for that byte. Dispose stops the loop,
 * removes the socket file and releases the lock.
 */
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Support;

namespace Garvora.Platform.Linux.Activation;

/// <summary>
/// Один экземпляр приложения: первый держит файл-замок и слушает сокет, следующие передают ему
/// свои аргументы и выходят.
/// </summary>
public sealed class LinuxActivationRelay : IDisposable
{
    private const byte Ack = 6;
    /// <summary>
    /// 65536 bytes; Encode rejects larger payloads and ReadAll throws once more than this has
    /// arrived.
    /// </summary>
    private const int MaxPayload = 64 * 1024;

    private readonly string _socketPath;
    private readonly ICoreLog _log;
    private readonly FileStream? _lock;
    private readonly CancellationTokenSource _stop = new();
    private Socket? _listener;

    public bool IsPrimary { get; }

    public string SocketPath => _socketPath;

    public LinuxActivationRelay(string app, string runtimeDir, ICoreLog? log = null)
    {
        _log = log ?? NullCoreLog.Instance;
        LinuxAppPaths.EnsurePrivateDirectory(runtimeDir);
        _socketPath = Path.Combine(runtimeDir, app + ".sock");
        // The limit is counted in encoded bytes, not chars, so a runtime path with Cyrillic
        // letters reaches it sooner. The check runs before the lock attempt, so both primary and
        // secondary fail here.
        if (Encoding.UTF8.GetByteCount(_socketPath) > 107)
            throw new ArgumentException("Путь сокета длиннее 107 байт (sun_path): " + _socketPath, nameof(runtimeDir));

        try
        {
            // With FileShare.None a second process opening the same lock file gets an IOException,
            // which is what decides IsPrimary; the stream stays open until Dispose.
            _lock = new FileStream(Path.Combine(runtimeDir, app + ".lock"), new FileStreamOptions
            {
                Mode = FileMode.OpenOrCreate,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            IsPrimary = true;
        }
        catch (IOException)
        {
            IsPrimary = false;
        }
    }

    public static LinuxActivationRelay For(LinuxAppLayout layout, ICoreLog? log = null) =>
        new(layout.App, layout.Runtime, log);

    /// <summary>Передаёт аргументы первому экземпляру; true — тот подтвердил приём.</summary>
    public bool Forward(IEnumerable<string> args, int timeoutMs = 3000)
    {
        // Encode runs outside the try, so a NUL in an argument or an oversized payload throws
        // ArgumentException instead of returning false.
        var payload = Encode(args);
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            using var cts = new CancellationTokenSource(timeoutMs);
            socket.ConnectAsync(new UnixDomainSocketEndPoint(_socketPath), cts.Token).AsTask().GetAwaiter().GetResult();
            socket.Send(payload);
            // Closing the send side marks the end of the payload; the listener reads until a
            // zero-byte receive, so without it the listener would wait out its 5-second timeout.
            socket.Shutdown(SocketShutdown.Send);
            socket.ReceiveTimeout = timeoutMs;
            var reply = new byte[1];
            // A connection closed without a reply gives 0 bytes and so false.
            return socket.Receive(reply) == 1 && reply[0] == Ack;
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            // A missing socket, a refused connection or a timeout all end up here as false.
            _log.Warn("activation", "первый экземпляр не ответил", ex);
            return false;
        }
    }

    public void Listen(Action<string[]> onArgs)
    {
        if (!IsPrimary) throw new InvalidOperationException("слушает только первый экземпляр");
        if (_listener != null) throw new InvalidOperationException("уже слушает");

        // Removes a socket file left by an earlier primary, since binding to an existing path
        // fails.
        File.Delete(_socketPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
        // After binding, the socket file is limited to owner read and write.
        File.SetUnixFileMode(_socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        listener.Listen(8);
        _listener = listener;
        // Listen returns at once; accepting runs on a pool thread until Dispose.
        _ = Task.Run(() => AcceptLoop(listener, onArgs));
    }

    private async Task AcceptLoop(Socket listener, Action<string[]> onArgs)
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket client;
            try
            {
                client = await listener.AcceptAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // Dispose cancels _stop and disposes the listener, and either one ends the loop
                // here.
                break;
            }
            catch (SocketException ex)
            {
                _log.Warn("activation", "приём активации", ex);
                continue;
            }

            // Each client is served on its own task, so a slow sender does not hold up accepting
            // others.
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                        // Read and acknowledgement together get 5 seconds, and Dispose also
                        // cancels them through the linked _stop token.
                        timeout.CancelAfter(TimeSpan.FromSeconds(5));
                        var args = Decode(await ReadAll(client, timeout.Token).ConfigureAwait(false));
                        // The acknowledgement is sent before onArgs runs, so Forward's true means
                        // the arguments were received, not that they were handled.
                        await client.SendAsync(new byte[] { Ack }, timeout.Token).ConfigureAwait(false);
                        onArgs(args);
                    }
                    catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException
                                                   or InvalidDataException or ObjectDisposedException)
                    {
                        _log.Warn("activation", "приём аргументов второго экземпляра", ex);
                    }
                }
            });
        }
    }

    private static async Task<byte[]> ReadAll(Socket s, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buf = new byte[4096];
        do
        {
            var read = await s.ReceiveAsync(buf.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0) return ms.ToArray();
            ms.Write(buf, 0, read);
        } while (ms.Length <= MaxPayload);

        throw new InvalidDataException("аргументы длиннее 64 КБ");
    }

    /// <summary>Аргументы в UTF-8, разделённые NUL.</summary>
    internal static byte[] Encode(IEnumerable<string> args)
    {
        var list = args.ToList();
        // NUL is the separator, so an argument holding one would split into two on the other side.
        if (list.Any(a => a.Contains('\0'))) throw new ArgumentException("аргумент содержит NUL");
        // For example "--open" and "a b" become "--open\0a b".
        var bytes = Encoding.UTF8.GetBytes(string.Join('\0', list));
        if (bytes.Length > MaxPayload) throw new ArgumentException("аргументы длиннее 64 КБ");
        return bytes;
    }

    /// <summary>
    /// An empty payload means no arguments, so a single empty-string argument, which encodes to
    /// zero bytes, arrives as an empty array.
    /// </summary>
    internal static string[] Decode(byte[] payload) =>
        payload.Length == 0 ? Array.Empty<string>() : Encoding.UTF8.GetString(payload).Split('\0');

    public void Dispose()
    {
        _stop.Cancel();
        // Only a process that called Listen owns the socket file, so a secondary never deletes the
        // primary's socket.
        if (_listener != null)
        {
            _listener.Dispose();
            try { File.Delete(_socketPath); }
            catch (IOException) { }
        }
        // Closing the lock stream lets the next launch become primary.
        _lock?.Dispose();
    }
}
