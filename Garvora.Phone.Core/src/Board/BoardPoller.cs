using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Board;

/// <summary>The reply of one call over the PBX's direct ("PA") channel.</summary>
public sealed record PaOutcome(bool Ok, JsonElement Data, string? Code);

/// <summary>The phone's direct channel to its PBX, which works while the cloud does not.</summary>
public interface IPaChannel
{
    Task<PaOutcome> CallAsync(string op, JsonObject? args);
}

/// <summary>The board from the cloud: <c>GET /v1/phone/board?owner=&amp;location=</c>.</summary>
public sealed class PhoneBoardSource(Func<PhoneApi> api)
{
    /// <summary>The board; a refused scope gives a denied view rather than an error.</summary>
    public async Task<BoardView> FetchAsync(string owner, string location, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            var e = await api().CallAsync(HttpMethod.Get,
                $"/v1/phone/board?owner={Uri.EscapeDataString(owner)}&location={Uri.EscapeDataString(location)}", null, ct);
            return new(BoardStatus.Loaded, owner, location, BoardJson.Snapshot(e, now), BoardJson.Today(e), now, null, false);
        }
        catch (PhoneApiException x) when (x.Status is 401 or 403)
        {
            return new(BoardStatus.Denied, owner, location, null, null, now, x.Code, false);
        }
    }
}

/// <summary>The board over the PA channel (<c>board.snapshot</c>); null when the channel cannot give it.</summary>
public sealed class PaBoardSource(IPaChannel? channel, Func<bool>? enabled, Action<string> log)
{
    public async Task<BoardView?> FetchAsync(string owner, string location)
    {
        if (channel is null || enabled?.Invoke() == false) return null;
        try
        {
            var outcome = await channel.CallAsync("board.snapshot", new JsonObject { ["owner"] = owner, ["location"] = location });
            if (!outcome.Ok) { log("PA board: " + outcome.Code); return null; }
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return new(BoardStatus.Loaded, owner, location, BoardJson.Snapshot(outcome.Data, now), BoardJson.Today(outcome.Data), now, null, true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log("PA board: " + e.Message);
            return null;
        }
    }
}

/// <summary>
/// The one board stream of a hub. It polls only while someone holds it (the console, the wall, a
/// live call card): the PA channel first, the cloud otherwise; results are posted to the UI thread.
/// </summary>
public sealed class BoardPoller(PhoneBoardSource cloud, TimeSpan? cloudEvery, TimeSpan? paEvery, PaBoardSource pa,
    Action<Action> post)
{
    private readonly object _gate = new();
    private string? _owner, _location;
    private int _holds;
    private CancellationTokenSource? _run;
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public BoardView View { get; private set; } = BoardView.Idle;

    public event Action? Changed;

    /// <summary>Whether the board now comes over the PA channel.</summary>
    public bool Local => View.Local;

    /// <summary>Points the stream at a place; a new place starts from an empty board.</summary>
    public void Bind(string? owner, string? location)
    {
        lock (_gate)
        {
            if (owner == _owner && location == _location) return;
            (_owner, _location) = (owner, location);
            _wake.TrySetResult();
        }
        Apply(location is null ? BoardView.Idle : BoardView.Idle with { Status = BoardStatus.Loading, OwnerId = owner, LocationId = location });
    }

    /// <summary>Keeps the stream running until the returned handle is disposed.</summary>
    public IDisposable Hold()
    {
        lock (_gate)
        {
            if (_holds++ == 0)
            {
                _run = new CancellationTokenSource();
                _ = RunAsync(_run.Token);
            }
        }
        return new Handle(this);
    }

    /// <summary>Reads again now (also after a refusal, which stops the polling).</summary>
    public void Retry()
    {
        lock (_gate) _wake.TrySetResult();
    }

    private void Release()
    {
        lock (_gate)
        {
            if (--_holds > 0) return;
            _run?.Cancel();
            _run = null;
        }
    }

    private void Apply(BoardView view) => post(() =>
    {
        View = view;
        Changed?.Invoke();
    });

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Task wake;
            string? owner, location;
            lock (_gate)
            {
                if (_wake.Task.IsCompleted) _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
                (wake, owner, location) = (_wake.Task, _owner, _location);
            }
            var denied = false;
            if (owner is not null && location is not null)
            {
                try
                {
                    var view = await pa.FetchAsync(owner, location) ?? await cloud.FetchAsync(owner, location, ct);
                    denied = view.Status == BoardStatus.Denied;
                    lock (_gate) if (owner != _owner || location != _location) continue;
                    Apply(view);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // The last board stays; its age shows it as stale.
                }
            }
            var every = View.Local ? paEvery ?? TimeSpan.FromSeconds(2) : cloudEvery ?? TimeSpan.FromSeconds(5);
            try { await (denied ? wake.WaitAsync(ct) : wake.WaitAsync(every, ct)); }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { return; }
        }
    }

    private sealed class Handle(BoardPoller poller) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) poller.Release();
        }
    }
}

/// <summary>Board commands over the PA channel when the route allows it, over the cloud otherwise.</summary>
public static class PaBoardCommands
{
    /// <summary>The PA channel carries commands when the board itself comes over it, or when this phone holds the place.</summary>
    public static bool Routes(bool boardLocal, bool heldPlace) => boardLocal || heldPlace;

    private static bool Fallback(PaOutcome o) => o.Code is "unsupported" or "unavailable" or "offline";

    public static async Task<ConsoleSendResult> SendAsync(ConsoleCommand cmd, Func<string, JsonObject?, Task<PaOutcome>>? pa,
        Func<Task<ConsoleSendResult>> fallback)
    {
        if (pa is null) return await fallback();
        PaOutcome o;
        try { o = await pa(cmd.Op, cmd.Args()); }
        catch (Exception e) when (e is not OperationCanceledException) { return await fallback(); }
        if (o.Ok) return new(PhoneSsCommandState.Accepted, null, false);
        return Fallback(o) ? await fallback() : ConsoleSendResult.Failed(o.Code);
    }

    public static async Task<MonitorStartResult> StartAsync(MonitorStartRequest request, Func<string, JsonObject?, Task<PaOutcome>>? pa,
        Func<Task<MonitorStartResult>> fallback)
    {
        if (pa is null) return await fallback();
        PaOutcome o;
        try { o = await pa("monitor.start", request.ToJson()); }
        catch (Exception e) when (e is not OperationCanceledException) { return await fallback(); }
        return o.Ok ? MonitorStartResult.Parse(o.Data) : Fallback(o) ? await fallback() : new MonitorStartResult.Failed(MonitorFailure.Of(o.Code));
    }

    public static async Task<MonitorFailure?> ControlAsync(string monitorId, PhoneSsMonitorMode? mode,
        Func<string, JsonObject?, Task<PaOutcome>>? pa, Func<Task<MonitorFailure?>> fallback)
    {
        if (pa is null) return await fallback();
        PaOutcome o;
        try
        {
            o = await pa("monitor.control", new JsonObject { ["monitorId"] = monitorId, ["mode"] = mode is { } m ? MonitorModes.Id(m) : null });
        }
        catch (Exception e) when (e is not OperationCanceledException) { return await fallback(); }
        return o.Ok ? null : Fallback(o) ? await fallback() : MonitorFailure.Of(o.Code);
    }
}

/// <summary>The board's calls on the phone's cloud API.</summary>
public static class PhoneBoardApi
{
    /// <summary><c>GET /v1/phone/board/history?owner=&amp;location=&amp;days=</c>.</summary>
    public static async Task<BoardHistory> BoardHistoryAsync(this PhoneApi api, string owner, string location, int days) =>
        BoardHistory.Parse(await api.CallAsync(HttpMethod.Get,
            $"/v1/phone/board/history?owner={Uri.EscapeDataString(owner)}&location={Uri.EscapeDataString(location)}&days={days}"));

    /// <summary><c>POST /v1/phone/board/monitor</c>: asks the PBX to call this phone into the call.</summary>
    public static async Task<MonitorStartResult> BoardMonitorStartAsync(this PhoneApi api, MonitorStartRequest request)
    {
        try { return MonitorStartResult.Parse(await api.CallAsync(HttpMethod.Post, "/v1/phone/board/monitor", request.ToJson())); }
        catch (PhoneApiException e) { return new MonitorStartResult.Failed(MonitorFailure.Of(e.Offline ? "network" : e.Code, e.Status)); }
    }

    /// <summary><c>POST /v1/phone/board/monitor/{id}</c>: a new mode, or stop when the mode is null.</summary>
    public static async Task<MonitorFailure?> BoardMonitorControlAsync(this PhoneApi api, string owner, string location,
        string monitorId, PhoneSsMonitorMode? mode)
    {
        try
        {
            await api.CallAsync(HttpMethod.Post, "/v1/phone/board/monitor/" + Uri.EscapeDataString(monitorId), new JsonObject
            {
                ["owner"] = owner, ["location"] = location, ["mode"] = mode is { } m ? MonitorModes.Id(m) : null,
            });
            return null;
        }
        catch (PhoneApiException e) { return MonitorFailure.Of(e.Offline ? "network" : e.Code, e.Status); }
    }
}
