using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Board;

/// <summary>Where a monitor session stands.</summary>
public enum MonitorPhase { Starting, Ringing, Live, Stopping, Ended, Failed }

/// <summary>The phone that monitors: the account's place, connection and extension.</summary>
public sealed record MonitorTarget(string OwnerId, string LocationId, string? ConnectionId, string Extension);

/// <summary>A request to call this phone into a call in a mode.</summary>
public sealed record MonitorStartRequest(string OwnerId, string LocationId, string CallId, PhoneSsMonitorMode Mode,
    string? ConnectionId, string Extension, string IdempotencyKey)
{
    public JsonObject ToJson() => new()
    {
        ["owner"] = OwnerId, ["location"] = LocationId, ["callId"] = CallId, ["mode"] = MonitorModes.Id(Mode),
        ["connectionId"] = ConnectionId, ["extension"] = Extension, ["idempotencyKey"] = IdempotencyKey,
    };
}

/// <summary>Why a monitor command failed; a revoked one also asks the board to re-read.</summary>
public sealed record MonitorFailure(string Code, bool Revoked)
{
    public static MonitorFailure Of(string? code, int status = 0) =>
        new(code ?? (status == 0 ? "network" : "unknown"), status is 401 or 403 || code is "scope_forbidden" or "auth_required");
}

public abstract record MonitorStartResult
{
    public sealed record Started(string MonitorId, string? CommandId) : MonitorStartResult;
    public sealed record Failed(MonitorFailure Failure) : MonitorStartResult;

    public static MonitorStartResult Parse(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object && BoardJson.S(e, "monitorId") is { } id
            ? new Started(id, BoardJson.S(e, "commandId")) : new Failed(MonitorFailure.Of(BoardJson.S(e, "code") ?? "unknown"));
}

/// <summary>What the hub must do for the session: send, hang up, relabel.</summary>
public abstract record MonitorEffect
{
    public sealed record SendStart(MonitorStartRequest Request) : MonitorEffect;
    public sealed record SendMode(string MonitorId, PhoneSsMonitorMode Mode) : MonitorEffect;
    public sealed record SendStop(string MonitorId) : MonitorEffect;
    public sealed record HangUp(string SipCallId) : MonitorEffect;
    public sealed record Relabel(string SipCallId, PhoneSsMonitorMode Mode) : MonitorEffect;
}

/// <summary>The display state of a monitor session.</summary>
public sealed record MonitorSessionState(string CallId, MonitorTarget Target, PhoneSsMonitorMode Mode, PhoneSsMonitorMode? PendingMode,
    MonitorPhase Phase, string StatusKey, string? MonitorId, string? CommandId, string? SipCallId, string? ErrorCode,
    string? ModeErrorCode, string IdempotencyKey, long SinceMs, bool Relabelled)
{
    public bool IsFinal => Phase is MonitorPhase.Ended or MonitorPhase.Failed;
}

public sealed record MonitorModeOption(PhoneSsMonitorMode Mode, bool Enabled, string? ReasonKey);

/// <summary>Whether a call can be monitored from this phone, and in which modes.</summary>
public sealed record MonitorOffer(bool Visible, bool Enabled, bool OwnCallBusy, string? ReasonKey, IReadOnlyList<MonitorModeOption> Modes);

public static class MonitorModes
{
    public static IReadOnlyList<PhoneSsMonitorMode> All { get; } = [PhoneSsMonitorMode.Listen, PhoneSsMonitorMode.Whisper, PhoneSsMonitorMode.Barge];

    public static string Id(PhoneSsMonitorMode mode) => mode.ToString().ToLowerInvariant();

    public static string LabelKey(PhoneSsMonitorMode mode) => mode switch
    {
        PhoneSsMonitorMode.Whisper => "brdMonWhisper", PhoneSsMonitorMode.Barge => "brdMonBarge", _ => "brdMonListen",
    };
}

public static class MonitorText
{
    /// <summary>The caller name the PBX gives the monitor leg.</summary>
    public const string LegPrefix = "monitor:";

    public static string Label(PhoneSsMonitorMode mode, Func<string, string> t) => t(MonitorModes.LabelKey(mode));

    public static string FailureKey(string code) => code switch
    {
        "offline" => "brdMonOffline", "busy" => "brdMonBusy", "unsupported" => "brdMonUnsupported",
        "policy" or "forbidden" => "brdMonPolicy", "no_answer" => "brdMonNoAnswer", "call_ended" => "brdMonCallEnded",
        "already" => "brdMonAlready", "network" => "noInternet", _ => PhoneSelfServeModel.ErrorKey(code),
    };

    /// <summary>A monitor leg: the PBX's marker, or a name this phone already relabelled it with.</summary>
    public static bool IsMonitorName(string? name, Func<string, string> t) => name is not null
        && (name.StartsWith(LegPrefix, StringComparison.OrdinalIgnoreCase) || MonitorModes.All.Any(m => name == Label(m, t)));
}

/// <summary>Who may monitor which call, and how.</summary>
public static class MonitorGate
{
    /// <summary>The context the console offers monitoring with; none unless this build allows it.</summary>
    public static PhoneSsContext? Context(PhoneSsContext? ctx, bool allowed) => allowed ? ctx : null;

    /// <summary>Listening needs the board's monitor right; whisper and barge also a writable board.</summary>
    public static bool Allowed(PhoneSsMonitorMode mode, BoardView view) => view.Snapshot is { Monitor: true } s
        && (mode == PhoneSsMonitorMode.Listen || !s.ReadOnly);

    public static MonitorOffer Offer(BoardView view, string callId, bool visible, MonitorTarget? target, bool? targetOnline,
        bool ownCallActive, MonitorSessionState? session)
    {
        var call = view.Snapshot?.Calls.FirstOrDefault(c => c.Id == callId);
        var shown = visible && view.Snapshot is { Monitor: true } && call is not null;
        var reason = target is null ? "brdMonUnsupported"
            : targetOnline == false ? "brdMonOffline"
            : session is { IsFinal: false } ? session.CallId == callId ? "brdMonAlready" : "brdMonOtherSession"
            : call?.State != "talking" ? "brdMonNeedsTalk"
            : ownCallActive ? "brdMonBusy" : null;
        return new(shown, reason is null, ownCallActive && reason == "brdMonBusy", reason,
            [.. MonitorModes.All.Select(m => new MonitorModeOption(m, Allowed(m, view), Allowed(m, view) ? null : "brdMonPolicy"))]);
    }
}

/// <summary>
/// The monitor session as a pure state book: every input (start result, a ringing leg, the board,
/// the clock) gives the new state and the effects to run. One session at a time.
/// </summary>
public sealed class MonitorSessionBook(Func<string, string> t)
{
    private const long RingTimeoutMs = 30_000, StopTimeoutMs = 10_000;

    public MonitorSessionState? Session { get; private set; }

    /// <summary>A monitor leg that rang with no session to take it; it is hung up.</summary>
    public string? Orphan { get; private set; }

    private MonitorEffect.SendStart Start(MonitorSessionState s) => new(new MonitorStartRequest(s.Target.OwnerId, s.Target.LocationId,
        s.CallId, s.Mode, s.Target.ConnectionId, s.Target.Extension, s.IdempotencyKey));

    public MonitorEffect? Begin(string callId, PhoneSsMonitorMode mode, MonitorTarget target, BoardView view, string key, long now)
    {
        if (Session is { IsFinal: false }) return null;
        if (view.Snapshot?.Calls.Any(c => c.Id == callId) != true)
        {
            Session = new(callId, target, mode, null, MonitorPhase.Failed, "brdMonCallEnded", null, null, null, "call_ended", null, key, now, false);
            return null;
        }
        Session = new(callId, target, mode, null, MonitorPhase.Starting, "brdMonRinging", null, null, null, null, null, key, now, false);
        return Start(Session);
    }

    /// <summary>Starts again after a network failure, with a new request id.</summary>
    public MonitorEffect? BeginRetry(long now)
    {
        if (Session is not { Phase: MonitorPhase.Failed, ErrorCode: "network", CommandId: null } s) return null;
        Session = s with { Phase = MonitorPhase.Starting, StatusKey = "brdMonRinging", ErrorCode = null,
            IdempotencyKey = Guid.NewGuid().ToString("N"), SinceMs = now };
        return Start(Session);
    }

    public void StartResult(MonitorStartResult result, string key, long now)
    {
        if (Session is not { Phase: MonitorPhase.Starting } s || s.IdempotencyKey != key) return;
        Session = result switch
        {
            MonitorStartResult.Started ok => s with { Phase = s.SipCallId is null ? MonitorPhase.Ringing : s.Phase, MonitorId = ok.MonitorId,
                CommandId = ok.CommandId, SinceMs = now },
            MonitorStartResult.Failed f => s with { Phase = MonitorPhase.Failed, ErrorCode = f.Failure.Code, StatusKey = MonitorText.FailureKey(f.Failure.Code) },
            _ => s,
        };
    }

    /// <summary>A ringing call: true when it is a monitor leg, which the session takes when it is waiting for one.</summary>
    public bool Incoming(string sipCallId, string? name, long now)
    {
        if (!MonitorText.IsMonitorName(name, t)) return false;
        if (Session is { Phase: MonitorPhase.Starting or MonitorPhase.Ringing, SipCallId: null } s)
            Session = s with { SipCallId = sipCallId, Phase = MonitorPhase.Ringing, SinceMs = now };
        else Orphan = sipCallId;
        return true;
    }

    /// <summary>A monitor leg no session waits for is declined.</summary>
    public bool ShouldDecline(string sipCallId) => Session?.SipCallId != sipCallId;

    public void Answered(string sipCallId, long now)
    {
        if (Session is { Phase: MonitorPhase.Ringing } s && s.SipCallId == sipCallId)
            Session = s with { Phase = MonitorPhase.Live, StatusKey = MonitorModes.LabelKey(s.Mode), SinceMs = now };
    }

    public IReadOnlyList<MonitorEffect> CallEnded(string sipCallId, long now)
    {
        if (Orphan == sipCallId) Orphan = null;
        if (Session is not { } s || s.SipCallId != sipCallId || s.IsFinal) return [];
        Session = s with { Phase = MonitorPhase.Ended, StatusKey = "brdMonEnded", SipCallId = null };
        return s.Phase != MonitorPhase.Stopping && s.MonitorId is { } id ? [new MonitorEffect.SendStop(id)] : [];
    }

    /// <summary>The board and the clock: the call left the board, nobody answered, a stop was never confirmed.</summary>
    public IReadOnlyList<MonitorEffect> Observe(BoardView view, long now)
    {
        var effects = new List<MonitorEffect>();
        if (Orphan is { } orphan) { effects.Add(new MonitorEffect.HangUp(orphan)); Orphan = null; }
        if (Session is not { IsFinal: false } s) return effects;
        if (view.Snapshot is { } snap && snap.Calls.All(c => c.Id != s.CallId))
            return [.. effects, .. Finish(s, MonitorPhase.Ended, "brdMonCallEnded")];
        if (s.Phase is MonitorPhase.Starting or MonitorPhase.Ringing && now - s.SinceMs > RingTimeoutMs)
            return [.. effects, .. Finish(s with { ErrorCode = "no_answer" }, MonitorPhase.Failed, "brdMonNoAnswer")];
        if (s.Phase == MonitorPhase.Stopping && now - s.SinceMs > StopTimeoutMs)
            Session = s with { Phase = MonitorPhase.Ended, StatusKey = "brdMonEnded" };
        else if (s is { SipCallId: { } sip, Relabelled: false })
        {
            Session = s with { Relabelled = true };
            effects.Add(new MonitorEffect.Relabel(sip, s.Mode));
        }
        return effects;
    }

    private IReadOnlyList<MonitorEffect> Finish(MonitorSessionState s, MonitorPhase phase, string key)
    {
        Session = s with { Phase = phase, StatusKey = key, SipCallId = null };
        var effects = new List<MonitorEffect>();
        if (s.SipCallId is { } sip) effects.Add(new MonitorEffect.HangUp(sip));
        if (s.MonitorId is { } id) effects.Add(new MonitorEffect.SendStop(id));
        return effects;
    }

    public MonitorEffect? SwitchMode(PhoneSsMonitorMode mode, long now)
    {
        if (Session is not { Phase: MonitorPhase.Live, PendingMode: null, MonitorId: { } id } s || s.Mode == mode) return null;
        Session = s with { PendingMode = mode, ModeErrorCode = null };
        return new MonitorEffect.SendMode(id, mode);
    }

    public void ModeResult(PhoneSsMonitorMode mode, MonitorFailure? failure)
    {
        if (Session is not { PendingMode: not null } s) return;
        Session = failure is null
            ? s with { Mode = mode, PendingMode = null, StatusKey = MonitorModes.LabelKey(mode), Relabelled = false }
            : s with { PendingMode = null, ModeErrorCode = failure.Code };
    }

    /// <summary>Asks the server to stop and hangs up the leg; a session not started yet just ends.</summary>
    public IReadOnlyList<MonitorEffect> Stop(long now)
    {
        if (Session is not { IsFinal: false } s) return [];
        if (s.MonitorId is null) return Finish(s, MonitorPhase.Ended, "brdMonEnded");
        Session = s with { Phase = MonitorPhase.Stopping, StatusKey = "brdMonStopping", SinceMs = now, SipCallId = null };
        var effects = new List<MonitorEffect> { new MonitorEffect.SendStop(s.MonitorId) };
        if (s.SipCallId is { } sip) effects.Add(new MonitorEffect.HangUp(sip));
        return effects;
    }

    public void Dismiss()
    {
        if (Session is { IsFinal: true }) Session = null;
    }

    /// <summary>Stops and forgets the session at once.</summary>
    public IReadOnlyList<MonitorEffect> Terminate(long now)
    {
        var effects = Stop(now);
        Session = null;
        return effects;
    }
}
