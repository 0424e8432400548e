using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Board;

namespace Garvora.Phone.Calls;

/// <summary>Where a call's recording is: none, starting, waiting for the other side's consent, recording, stopping.</summary>
public enum RecordPhase { Idle, Starting, AwaitingConsent, Recording, Stopping }

/// <summary>What the law of the place asks before recording: the region, the law's date, whether both sides must consent.</summary>
public sealed record RecordPolicy(string Region, string? LawDate, bool BothConsent);

/// <summary>A call's recording: its phase, the server's recording id, when recording began (Unix ms).</summary>
public sealed record RecordSession(RecordPhase Phase, string? ServerId = null, long? StartedAtMs = null);

/// <summary>The recording of one call as the screen draws it: the session, whether it can start, and the policy.</summary>
public sealed record CallRecordState(RecordSession Session, bool CanStart, RecordPolicy? Policy);

/// <summary>A recorder notice to show (a PhoneStrings key).</summary>
public sealed record RecordEvent(string CallId, string Key);

/// <summary>Where recordings are started and stopped.</summary>
public interface IRecordBackend
{
    /// <summary>The place's policy; null when recording is not allowed there.</summary>
    Task<RecordPolicy?> PolicyAsync(CancellationToken ct);
    /// <summary>Starts recording a call; its id and phase.</summary>
    Task<(string Id, RecordPhase Phase)> StartAsync(string callId, CancellationToken ct);
    Task<RecordPhase> StatusAsync(string id, CancellationToken ct);
    Task StopAsync(string id);
}

/// <summary>Recording through the cloud: <c>/v1/phone/places/{owner}/{location}/record</c>.</summary>
public sealed class ApiRecordBackend(PhoneApi api, Func<(string Owner, string Location)?> scope) : IRecordBackend
{
    public async Task<RecordPolicy?> PolicyAsync(CancellationToken ct)
    {
        if (scope() is not { } s) return null;
        var e = await api.CallAsync(HttpMethod.Get, PhoneApi.PlacePath(s.Owner, s.Location, "/record/policy"), null, ct);
        return e.TryGetProperty("allowed", out var a) && a.ValueKind == JsonValueKind.True
            ? new RecordPolicy(Str(e, "region") ?? "", Str(e, "lawDate"), e.TryGetProperty("consent", out var c) && c.GetString() == "both")
            : null;
    }

    public async Task<(string Id, RecordPhase Phase)> StartAsync(string callId, CancellationToken ct)
    {
        var s = scope() ?? throw new PhoneApiException(401, "no_account", "no account");
        var e = await api.CallAsync(HttpMethod.Post, PhoneApi.PlacePath(s.Owner, s.Location, "/record"), new JsonObject { ["callRef"] = callId }, ct);
        return (Str(e, "id") ?? "", PhaseOf(Str(e, "state")));
    }

    public async Task<RecordPhase> StatusAsync(string id, CancellationToken ct)
    {
        var s = scope() ?? throw new PhoneApiException(401, "no_account", "no account");
        return PhaseOf(Str(await api.CallAsync(HttpMethod.Get, PhoneApi.PlacePath(s.Owner, s.Location, "/record/" + Uri.EscapeDataString(id)), null, ct), "state"));
    }

    public Task StopAsync(string id) => scope() is { } s
        ? api.CallAsync(HttpMethod.Delete, PhoneApi.PlacePath(s.Owner, s.Location, "/record/" + Uri.EscapeDataString(id)))
        : Task.CompletedTask;

    internal static RecordPhase PhaseOf(string? state) => state switch
    {
        "recording" => RecordPhase.Recording,
        "awaitingConsent" => RecordPhase.AwaitingConsent,
        "starting" => RecordPhase.Starting,
        _ => RecordPhase.Idle,
    };

    private static string? Str(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>
/// Recording gated by the PBX channel: when there is one it records at the PBX by the call's PBX
/// reference (ops <c>record.start</c>, <c>record.status</c>, <c>record.stop</c>); otherwise the cloud records.
/// </summary>
public sealed class PaRecordBackend(IRecordBackend cloud, IPaChannel? ops, Func<string, string?> paRef) : IRecordBackend
{
    private readonly HashSet<string> _viaPa = [];

    public Task<RecordPolicy?> PolicyAsync(CancellationToken ct) => cloud.PolicyAsync(ct);

    public async Task<(string Id, RecordPhase Phase)> StartAsync(string callId, CancellationToken ct)
    {
        if (ops is not null && paRef(callId) is { } reference)
        {
            var o = await ops.CallAsync("record.start", new JsonObject { ["ref"] = reference });
            if (o.Ok && o.Data.TryGetProperty("id", out var id) && id.GetString() is { } paId)
            {
                _viaPa.Add(paId);
                return (paId, ApiRecordBackend.PhaseOf(o.Data.TryGetProperty("state", out var st) ? st.GetString() : "recording"));
            }
        }
        return await cloud.StartAsync(callId, ct);
    }

    public async Task<RecordPhase> StatusAsync(string id, CancellationToken ct)
    {
        if (!_viaPa.Contains(id) || ops is null) return await cloud.StatusAsync(id, ct);
        var o = await ops.CallAsync("record.status", new JsonObject { ["id"] = id });
        return o.Ok ? ApiRecordBackend.PhaseOf(o.Data.TryGetProperty("state", out var st) ? st.GetString() : null) : RecordPhase.Idle;
    }

    public async Task StopAsync(string id)
    {
        if (!_viaPa.Contains(id) || ops is null) { await cloud.StopAsync(id); return; }
        await ops.CallAsync("record.stop", new JsonObject { ["id"] = id });
    }
}

/// <summary>
/// Records calls on demand: keeps each call's recording, asks the place's policy once, follows the
/// consent wait, and stops when the call ends. Events come on the calling thread.
/// </summary>
public sealed class CallRecorder(IRecordBackend backend)
{
    private readonly Dictionary<string, RecordSession> _sessions = new(StringComparer.Ordinal);
    private RecordPolicy? _policy;
    private bool _policyAsked;

    public event Action? Changed;
    public event EventHandler<RecordEvent>? Event;

    public CallRecordState State(string callId)
    {
        var s = _sessions.GetValueOrDefault(callId) ?? new RecordSession(RecordPhase.Idle);
        return new CallRecordState(s, s.Phase == RecordPhase.Idle && _policy is not null, _policy);
    }

    /// <summary>The server's id of the call's recording while there is one.</summary>
    public string? ServerCallId(string callId) => _sessions.GetValueOrDefault(callId)?.ServerId;

    /// <summary>Seconds recorded so far; null when the call is not being recorded.</summary>
    public int? Seconds(string callId) => _sessions.GetValueOrDefault(callId) is { Phase: RecordPhase.Recording, StartedAtMs: { } at }
        ? (int)Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - at) / 1000) : null;

    public async Task StartAsync(string callId)
    {
        if (!State(callId).CanStart) return;
        Put(callId, new RecordSession(RecordPhase.Starting));
        try
        {
            var (id, phase) = await backend.StartAsync(callId, default);
            Put(callId, new RecordSession(phase == RecordPhase.Idle ? RecordPhase.Recording : phase, id,
                phase is RecordPhase.Recording or RecordPhase.Idle ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : null));
            Notice(callId, phase == RecordPhase.AwaitingConsent ? "RecordConsentWait" : "RecordStarted");
        }
        catch (Exception e) when (e is PhoneApiException or HttpRequestException)
        {
            Put(callId, new RecordSession(RecordPhase.Idle));
            Notice(callId, "RecordFailed");
        }
    }

    public async Task StopAsync(string callId)
    {
        if (_sessions.GetValueOrDefault(callId) is not { ServerId: { } id } s || s.Phase == RecordPhase.Stopping) return;
        Put(callId, s with { Phase = RecordPhase.Stopping });
        try { await backend.StopAsync(id); Notice(callId, "RecordStopped"); }
        catch (PhoneApiException) { Notice(callId, "RecordStopFailed"); }
        Put(callId, new RecordSession(RecordPhase.Idle));
    }

    /// <summary>
    /// Runs with the call screen's clock: asks the policy once, forgets the recording of a call
    /// that stopped talking, and follows a consent wait until the other side answers.
    /// </summary>
    public async Task TickAsync(string callId, string number, bool talking, int activeCalls)
    {
        if (!_policyAsked)
        {
            _policyAsked = true;
            try { _policy = await backend.PolicyAsync(default); Changed?.Invoke(); }
            catch (Exception e) when (e is PhoneApiException or HttpRequestException) { _policyAsked = false; }
        }
        if (_sessions.GetValueOrDefault(callId) is not { } s || s.Phase == RecordPhase.Idle) return;
        if (!talking)
        {
            _sessions.Remove(callId);
            Changed?.Invoke();
            return;
        }
        if (s is { Phase: RecordPhase.AwaitingConsent, ServerId: { } id })
        {
            try
            {
                var phase = await backend.StatusAsync(id, default);
                if (phase == RecordPhase.Recording) Put(callId, s with { Phase = phase, StartedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                else if (phase == RecordPhase.Idle) { Put(callId, new RecordSession(RecordPhase.Idle)); Notice(callId, "RecordDeclined"); }
            }
            catch (PhoneApiException) { }
        }
    }

    private void Put(string callId, RecordSession s)
    {
        _sessions[callId] = s;
        Changed?.Invoke();
    }

    private void Notice(string callId, string key) => Event?.Invoke(this, new RecordEvent(callId, key));
}

/// <summary>The explainer shown before recording.</summary>
public static class RecordSheet
{
    /// <summary>The lines: what the law of the region says (with its date), and whether the other side must agree.</summary>
    public static IEnumerable<PhoneText> Lines(RecordPolicy p, Func<string, string?> regionName, Func<string, string> lawDate)
    {
        var region = regionName(p.Region) ?? p.Region;
        yield return p.LawDate is { } d
            ? PhoneText.Of("RecordLawDated", ("region", region), ("date", lawDate(d)))
            : PhoneText.Of("RecordLaw", ("region", region));
        yield return PhoneText.Of(p.BothConsent ? "RecordBothConsent" : "RecordAnnounced");
        yield return PhoneText.Of("RecordStoredHint");
    }
}
