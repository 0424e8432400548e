using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Board;

namespace Garvora.Phone.Coach;

/// <summary>A message socket the coach channel reads: connect, read whole text messages, close.</summary>
public interface ICoachTransport : IDisposable
{
    /// <summary>Connects; throws <see cref="CoachRefusedException"/> when the server refuses the rights (HTTP 401/403).</summary>
    Task ConnectAsync(Uri uri, string? bearer, CancellationToken ct);

    /// <summary>The next text message; null when the socket closed.</summary>
    Task<string?> ReceiveAsync(CancellationToken ct);

    /// <summary>The close status the server gave (4401/4403 mean no rights), null before closing.</summary>
    int? CloseStatus { get; }
}

/// <summary>The server refused the coach channel for lack of rights.</summary>
public sealed class CoachRefusedException(string message) : Exception(message);

/// <summary><see cref="ICoachTransport"/> over <see cref="ClientWebSocket"/>. One use: a new one per connection.</summary>
public sealed class ClientWebSocketCoachTransport : ICoachTransport
{
    private ClientWebSocket? _ws;

    public int? CloseStatus => _ws?.CloseStatus is { } s ? (int)s : null;

    public async Task ConnectAsync(Uri uri, string? bearer, CancellationToken ct)
    {
        _ws?.Dispose();
        _ws = new ClientWebSocket();
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        _ws.Options.CollectHttpResponseDetails = true;
        if (bearer is { Length: > 0 }) _ws.Options.SetRequestHeader("Authorization", "Bearer " + bearer);
        try
        {
            await _ws.ConnectAsync(uri, ct).ConfigureAwait(false);
        }
        catch (WebSocketException) when (_ws.HttpStatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            throw new CoachRefusedException("coach channel refused: " + (int)_ws.HttpStatusCode);
        }
    }

    public async Task<string?> ReceiveAsync(CancellationToken ct)
    {
        if (_ws is null) return null;
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await _ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, r.Count);
            if (text.Length > 1024 * 1024) throw new WebSocketException("coach message too large");
            if (r.EndOfMessage)
            {
                if (r.MessageType != WebSocketMessageType.Text) { text.SetLength(0); continue; }
                return Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
            }
        }
    }

    public void Dispose() => _ws?.Dispose();
}

/// <summary>
/// The place's live socket as the host hands it out (<c>host.SocketOf(owner, location)</c>): the
/// API root, the session's token, the owner the socket speaks for, and what ends the session when the
/// cloud closes the socket with 4401.
/// </summary>
public sealed class CoachSocket(string apiRoot, Func<CancellationToken, Task<string?>> token, string? ownerId, string locationId,
    Action? refused = null)
{
    public string? OwnerId => ownerId;

    public string LocationId => locationId;

    /// <summary>The coach channel over <paramref name="transport"/>.</summary>
    public CoachLiveClient Coach(ICoachTransport transport, ICoreLog? log = null) =>
        new(apiRoot, token, ownerId, () => transport, log, refused);
}

/// <summary>
/// The coach channel of a location: <c>wss://{root}/v1/phone/coach/ws?location=&amp;owner=</c>, one
/// JSON frame per message (<see cref="CoachFrame.Parse"/>). Reconnects after drops (1 s, doubling up
/// to 30 s) until cancelled. A close with 4401 (the session was ended) also calls <c>refused</c>.
/// </summary>
public sealed class CoachLiveClient
{
    private readonly string _root;
    private readonly Func<CancellationToken, Task<string?>> _token;
    private readonly string? _owner;
    private readonly Func<ICoachTransport> _transport;
    private readonly ICoreLog _log;
    private readonly Action? _refused;
    private bool _firstUsed;

    public CoachLiveClient(string apiRoot, Func<CancellationToken, Task<string?>> token, string? ownerId,
        Func<ICoachTransport> transport, ICoreLog? log = null, Action? refused = null)
    {
        _root = apiRoot.TrimEnd('/');
        _token = token;
        _owner = ownerId;
        _transport = transport;
        _log = log ?? NullCoreLog.Instance;
        _refused = refused;
    }

    /// <summary>The socket address of a location.</summary>
    public static Uri UriOf(string apiRoot, string locationId, string? owner)
    {
        var root = apiRoot.TrimEnd('/');
        root = root.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + root[8..]
            : root.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + root[7..] : root;
        return new Uri(root + "/v1/phone/coach/ws?location=" + Uri.EscapeDataString(locationId)
            + (owner is { Length: > 0 } ? "&owner=" + Uri.EscapeDataString(owner) : ""));
    }

    /// <summary>
    /// Reads frames of <paramref name="locationId"/> until cancelled (then throws
    /// <see cref="OperationCanceledException"/>) or until the server refuses the rights (then
    /// returns true). <paramref name="owner"/> overrides the socket's owner.
    /// </summary>
    public async Task<bool> RunAsync(string locationId, Action<CoachFrame> onFrame, CancellationToken ct, string? owner = null)
    {
        var delay = TimeSpan.FromSeconds(1);
        var uri = UriOf(_root, locationId, owner ?? _owner);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The first connection uses the caller's transport; a used ClientWebSocket cannot
            // connect again, so reconnections get a fresh one of that kind.
            var t = _transport();
            if (_firstUsed && t is ClientWebSocketCoachTransport) t = new ClientWebSocketCoachTransport();
            _firstUsed = true;
            using (t)
            {
                try
                {
                    await t.ConnectAsync(uri, await _token(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
                    delay = TimeSpan.FromSeconds(1);
                    while (await t.ReceiveAsync(ct).ConfigureAwait(false) is { } text)
                    {
                        CoachFrame? f = null;
                        try { f = CoachFrame.Parse(JsonDocument.Parse(text).RootElement.Clone()); }
                        catch (JsonException) { _log.Debug("coach", "unreadable frame dropped"); }
                        if (f is not null) onFrame(f);
                    }
                    if (t.CloseStatus is 4401) _refused?.Invoke();
                    if (t.CloseStatus is 4401 or 4403) return true;
                }
                catch (CoachRefusedException) { return true; }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) when (e is WebSocketException or IOException or HttpRequestException or OperationCanceledException)
                {
                    _log.Debug("coach", "channel dropped: " + e.Message);
                }
            }
            await Task.Delay(delay, ct).ConfigureAwait(false);
            delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
        }
    }
}

/// <summary>
/// Coach frames over the PBX's direct channel (<c>coach.frames {since}</c> → <c>{frames:[…], seq}</c>),
/// polled every second while started; a refusal (<c>code: "forbidden"</c>) ends it and says so.
/// Frames that also come over the socket are told apart by <see cref="CoachMerge"/>.
/// </summary>
public sealed class PaCoachFeed(IPaChannel? channel, ICoreLog? log)
{
    private CancellationTokenSource? _cts;
    /// <summary>The last frame read; null until the first answer, whose older frames are not replayed.</summary>
    private long? _since;

    /// <summary>
    /// Starts polling; a running poll is stopped first. <paramref name="interval"/> defaults to one
    /// second. Without a channel nothing happens.
    /// </summary>
    public void Start(Action<CoachFrame> onFrame, TimeSpan? interval, Action? onAuthRejected)
    {
        Stop();
        if (channel is null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => PollAsync(channel, onFrame, interval ?? TimeSpan.FromSeconds(1), onAuthRejected, cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task PollAsync(IPaChannel ch, Action<CoachFrame> onFrame, TimeSpan interval, Action? onAuthRejected, CancellationToken ct)
    {
        var idle = interval;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var since = _since;
                var r = await ch.CallAsync("coach.frames", new JsonObject { ["since"] = since ?? 0 }).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                if (!r.Ok)
                {
                    if (r.Code is "forbidden" or "unauthorized") { onAuthRejected?.Invoke(); return; }
                    // The channel is down or does not know coach frames: ask less often.
                    idle = TimeSpan.FromSeconds(Math.Min(30, idle.TotalSeconds * 2));
                }
                else
                {
                    idle = interval;
                    if (r.Data.ValueKind == JsonValueKind.Object)
                    {
                        if (r.Data.TryGetProperty("frames", out var frames) && frames.ValueKind == JsonValueKind.Array)
                            foreach (var e in frames.EnumerateArray())
                                if (since is not null && CoachFrame.Parse(e) is { } f) onFrame(f);
                        if (r.Data.TryGetProperty("seq", out var s) && s.TryGetInt64(out var seq)) _since = seq;
                    }
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log?.Debug("coach", "pa feed: " + e.Message);
                idle = TimeSpan.FromSeconds(Math.Min(30, idle.TotalSeconds * 2));
            }
            try { await Task.Delay(idle, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}

/// <summary>Whether a supervisor may still watch a call's live transcript.</summary>
public static class SupervisorCoachGate
{
    /// <summary>A board older than this is no evidence the call is still on.</summary>
    public const long EvidenceMs = 5 * 60_000;

    /// <summary>
    /// True while the board of <paramref name="locationId"/> (aged: a stale snapshot already
    /// dropped) is loading, or is loaded, grants the transcript or coach right, and still lists the
    /// call. A denied board, another location, a stale one, or a call gone from it say no.
    /// </summary>
    public static bool Allowed(BoardView aged, string locationId, string callId, long nowMs)
    {
        if (aged.Status == BoardStatus.Denied) return false;
        if (aged.LocationId is { } loc && loc != locationId) return false;
        if (aged.Snapshot is not { } s) return aged.Status == BoardStatus.Loading;
        if (nowMs - aged.ReceivedAtMs > EvidenceMs) return false;
        if (!s.Transcript && !s.Coach) return false;
        return s.Calls.Any(c => c.Id == callId);
    }
}
