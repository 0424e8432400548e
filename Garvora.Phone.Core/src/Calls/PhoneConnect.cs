using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Board;

namespace Garvora.Phone.Calls;

/// <summary>
/// Where a "call me first" connect is: sent, the PBX rings the user's phone, the user answered and
/// the target is being called (ready) or waits in the queue (held), connected, failed, cancelled.
/// </summary>
public enum ConnectPhase { Ordering, RingingYou, AckReady, AckHeld, Connected, Failed, Cancelled }

/// <summary>A phase as the progress sheet treats it: whether it is the end, and whether it can still be cancelled.</summary>
public sealed record ConnectStep(ConnectPhase Phase)
{
    public bool Terminal => Phase is ConnectPhase.AckReady or ConnectPhase.AckHeld or ConnectPhase.Connected
        or ConnectPhase.Failed or ConnectPhase.Cancelled;
    public bool Cancellable => Phase is ConnectPhase.Ordering or ConnectPhase.RingingYou;
}

/// <summary>
/// A connect in progress: its step, the last four digits of the user's phone, the number called,
/// whether the PBX connected at once, the failure code to show, and whether cancel is possible now.
/// </summary>
public sealed record ConnectSession(string? Id, ConnectStep Step, string Last4, string Number, bool Fast, string? NoticeCode, bool CanCancel);

/// <summary>A connect to order: at a place, from one of the user's numbers or a typed phone, to a number, through a line.</summary>
public sealed record ConnectRequest(string Owner, string LocationId, string? ConnectionId, string? Phone, string Target, string? Via, string RequestId);

/// <summary>The state the server reports for a connect.</summary>
public sealed record ConnectStatus(ConnectPhase Phase, string? Code, bool Fast);

/// <summary>Where connects are ordered.</summary>
public interface IConnectBackend
{
    Task<IReadOnlyList<PhoneClickLine>> LinesAsync(string owner, CancellationToken ct);
    Task<(string Id, ConnectStatus Status)> StartAsync(ConnectRequest request, CancellationToken ct);
    Task<ConnectStatus> StatusAsync(string owner, string id, CancellationToken ct);
    Task CancelAsync(string owner, string id);
}

/// <summary>Connects through the cloud: <c>/v1/phone/connect</c>.</summary>
public sealed class ApiConnectBackend(PhoneApi api) : IConnectBackend
{
    public async Task<IReadOnlyList<PhoneClickLine>> LinesAsync(string owner, CancellationToken ct)
    {
        var e = await api.CallAsync(HttpMethod.Get, $"/v1/phone/connect/lines?owner={Uri.EscapeDataString(owner)}", null, ct);
        if (!e.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array) return [];
        return [.. lines.EnumerateArray().Select(l => new PhoneClickLine(
            Str(l, "locationId") ?? "",
            l.TryGetProperty("numbers", out var ns) && ns.ValueKind == JsonValueKind.Array
                ? [.. ns.EnumerateArray().Select(n => new PhoneMyNumber(Str(n, "connectionId") ?? "", Str(n, "number") ?? "", Str(n, "label")))]
                : [],
            Bool(l, "manual"), Bool(l, "manualPending"), Bool(l, "canOrder"), Bool(l, "canConnect"), Str(l, "candidateLast4")))];
    }

    public async Task<(string Id, ConnectStatus Status)> StartAsync(ConnectRequest r, CancellationToken ct)
    {
        var e = await api.SendAsync(HttpMethod.Post, $"/v1/phone/connect?owner={Uri.EscapeDataString(r.Owner)}", new JsonObject
        {
            ["locationId"] = r.LocationId, ["connectionId"] = r.ConnectionId, ["phone"] = r.Phone,
            ["target"] = r.Target, ["via"] = r.Via,
        }, r.RequestId, ct);
        return (Str(e, "id") ?? "", StatusOf(e));
    }

    public async Task<ConnectStatus> StatusAsync(string owner, string id, CancellationToken ct) => StatusOf(
        await api.CallAsync(HttpMethod.Get, $"/v1/phone/connect/{Uri.EscapeDataString(id)}?owner={Uri.EscapeDataString(owner)}", null, ct));

    public Task CancelAsync(string owner, string id) =>
        api.CallAsync(HttpMethod.Delete, $"/v1/phone/connect/{Uri.EscapeDataString(id)}?owner={Uri.EscapeDataString(owner)}");

    internal static ConnectStatus StatusOf(JsonElement e) => new(
        Str(e, "phase") switch
        {
            "ringing" => ConnectPhase.RingingYou, "ready" => ConnectPhase.AckReady, "held" => ConnectPhase.AckHeld,
            "connected" => ConnectPhase.Connected, "failed" => ConnectPhase.Failed, "cancelled" => ConnectPhase.Cancelled,
            _ => ConnectPhase.Ordering,
        }, Str(e, "code"), Bool(e, "fast"));

    private static string? Str(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static bool Bool(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>
/// Connects over the PBX channel when it has one (ops <c>connect.start</c>, <c>connect.status</c>,
/// <c>connect.cancel</c>), through <paramref name="cloud"/> otherwise or when the PBX says it needs the cloud.
/// </summary>
public sealed class PaConnectBackend(IConnectBackend cloud, IPaChannel? ops) : IConnectBackend
{
    private readonly HashSet<string> _viaPa = [];

    public Task<IReadOnlyList<PhoneClickLine>> LinesAsync(string owner, CancellationToken ct) => cloud.LinesAsync(owner, ct);

    public async Task<(string Id, ConnectStatus Status)> StartAsync(ConnectRequest r, CancellationToken ct)
    {
        if (ops is not null)
        {
            var o = await ops.CallAsync("connect.start", new JsonObject
            {
                ["owner"] = r.Owner, ["location"] = r.LocationId, ["connectionId"] = r.ConnectionId, ["phone"] = r.Phone,
                ["target"] = r.Target, ["via"] = r.Via, ["requestId"] = r.RequestId,
            });
            if (o.Ok && o.Data.TryGetProperty("id", out var id) && id.GetString() is { } paId)
            {
                _viaPa.Add(paId);
                return (paId, ApiConnectBackend.StatusOf(o.Data));
            }
        }
        return await cloud.StartAsync(r, ct);
    }

    public async Task<ConnectStatus> StatusAsync(string owner, string id, CancellationToken ct)
    {
        if (!_viaPa.Contains(id) || ops is null) return await cloud.StatusAsync(owner, id, ct);
        var o = await ops.CallAsync("connect.status", new JsonObject { ["id"] = id });
        return o.Ok ? ApiConnectBackend.StatusOf(o.Data) : new ConnectStatus(ConnectPhase.Failed, o.Code, false);
    }

    public async Task CancelAsync(string owner, string id)
    {
        if (!_viaPa.Contains(id) || ops is null) { await cloud.CancelAsync(owner, id); return; }
        await ops.CallAsync("connect.cancel", new JsonObject { ["id"] = id });
    }
}

/// <summary>Texts and rules of the "call me first" offer and progress.</summary>
public static class ConnectFlow
{
    /// <summary>The offer shows when the place can order a connect now or once the PBX is updated.</summary>
    public static bool Offered(PhoneClickLine? line, string number) => line is { CanOrder: true } or { ManualPending: true } && number.Length > 0;

    /// <summary>Offered but not possible until the PBX is updated.</summary>
    public static bool OfferPending(PhoneClickLine? line) => line is { CanOrder: false, ManualPending: true };

    public static PhoneText OfferLabel(PhoneClickLine? line) => line?.Numbers is [var only]
        ? PhoneText.Of("CbOfferVia", ("last4", ManualPhone.Last4(only.Number)))
        : PhoneText.Of("CbOffer");

    /// <summary>The progress title and its detail line for a step.</summary>
    public static (PhoneText Head, PhoneText? Sub) Text(ConnectStep step, string last4, string number, bool fast) => step.Phase switch
    {
        ConnectPhase.Ordering => (PhoneText.Of("CbOrdering"), PhoneText.Of("CbOrderingHint", ("last4", last4))),
        ConnectPhase.RingingYou => (PhoneText.Of("CbRingingYou", ("last4", last4)), PhoneText.Of("CbRingingYouHint", ("number", number))),
        ConnectPhase.AckReady => (PhoneText.Of(fast ? "CbReadyFast" : "CbReady", ("number", number)), null),
        ConnectPhase.AckHeld => (PhoneText.Of("CbHeld", ("number", number)), PhoneText.Of("CbHeldHint")),
        ConnectPhase.Connected => (PhoneText.Of("CbConnected", ("number", number)), null),
        ConnectPhase.Cancelled => (PhoneText.Of("CbCancelled"), null),
        _ => (PhoneText.Of("CbFailed"), null),
    };

    /// <summary>PhoneStrings key of a failure code: "pbx_offline" → CbWhyPbxOffline.</summary>
    public static string ReasonKey(string code) =>
        "CbWhy" + string.Concat(code.Split('_', '-', '.').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}

/// <summary>
/// "Call me first": the PBX rings one of the user's phones and, once answered, calls the target.
/// Keeps the offers per place (<see cref="RefreshAsync"/>), runs one connect at a time and follows
/// it to its end. Events come on the thread that started the flow.
/// </summary>
public sealed class PhoneConnect(IConnectBackend backend, Func<string?> owner, Func<string?> memoKey)
{
    /// <summary>How often a running connect is asked for its state.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);

    private IReadOnlyList<PhoneClickLine> _lines = [];
    private string? _linesFor;
    private CancellationTokenSource? _run;

    public ConnectSession? Active { get; private set; }

    public event Action? Changed;
    /// <summary>A typed phone was accepted by the PBX (to remember it).</summary>
    public event Action<string>? ManualAccepted;

    /// <summary>The offer at a place; null without one.</summary>
    public PhoneClickLine? LineFor(string? locationId) =>
        locationId is null || _linesFor != memoKey() ? null : _lines.FirstOrDefault(l => l.LocationId == locationId);

    public async Task RefreshAsync()
    {
        if (owner() is not { } o) { _lines = []; _linesFor = null; return; }
        try
        {
            _lines = await backend.LinesAsync(o, default);
            _linesFor = memoKey();
        }
        catch (PhoneApiException) { }
        Changed?.Invoke();
    }

    /// <summary>Starts from one of the user's numbers; false when another connect still runs or there is no account.</summary>
    public bool Start(PhoneClickLine line, PhoneMyNumber own, string number, string? via) =>
        Begin(line, own.ConnectionId, null, ManualPhone.Last4(own.Number), number, via);

    /// <summary>Starts from a typed phone.</summary>
    public bool StartManual(PhoneClickLine line, string phone, string number, string? via) =>
        ManualPhone.Clean(phone) is { } clean && Begin(line, null, clean, ManualPhone.Last4(clean), number, via);

    public async Task CancelAsync()
    {
        if (Active is not { CanCancel: true, Id: { } id } s || owner() is not { } o) return;
        Set(s with { CanCancel = false });
        try { await backend.CancelAsync(o, id); }
        catch (PhoneApiException) { }
        _run?.Cancel();
        if (Active?.Id == id) Set(Active with { Step = new ConnectStep(ConnectPhase.Cancelled), CanCancel = false });
    }

    /// <summary>Forgets the flow shown (the sheet was closed); a running connect goes on at the PBX.</summary>
    public void Dismiss()
    {
        if (Active is null) return;
        if (Active.Step.Terminal) _run?.Cancel();
        Active = null;
        Changed?.Invoke();
    }

    private bool Begin(PhoneClickLine line, string? connectionId, string? phone, string last4, string number, string? via)
    {
        if (Active is { Step.Terminal: false } || owner() is not { } o || !line.CanOrder) return false;
        _run?.Cancel();
        var cts = _run = new CancellationTokenSource();
        Set(new ConnectSession(null, new ConnectStep(ConnectPhase.Ordering), last4, number, false, null, false));
        _ = RunAsync(new ConnectRequest(o, line.LocationId, connectionId, phone, number, via, PhoneApi.NewRequestId()), cts.Token);
        return true;
    }

    private async Task RunAsync(ConnectRequest r, CancellationToken ct)
    {
        try
        {
            var (id, status) = await backend.StartAsync(r, ct);
            if (r.Phone is { } phone) ManualAccepted?.Invoke(phone);
            while (!ct.IsCancellationRequested)
            {
                Show(id, status);
                if (new ConnectStep(status.Phase).Terminal) return;
                await Task.Delay(PollEvery, ct);
                status = await backend.StatusAsync(r.Owner, id, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (PhoneApiException e) when (Active is not null && !ct.IsCancellationRequested)
        {
            Set(Active with { Step = new ConnectStep(ConnectPhase.Failed), NoticeCode = e.Offline ? "offline" : e.Code.Length > 0 ? e.Code : "failed", CanCancel = false });
        }
    }

    private void Show(string id, ConnectStatus s)
    {
        if (Active is null) return;
        var step = new ConnectStep(s.Phase);
        Set(Active with { Id = id, Step = step, Fast = s.Fast, NoticeCode = s.Phase == ConnectPhase.Failed ? s.Code ?? "failed" : null, CanCancel = step.Cancellable });
    }

    private void Set(ConnectSession s)
    {
        Active = s;
        Changed?.Invoke();
    }
}
