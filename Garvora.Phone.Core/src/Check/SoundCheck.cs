using Garvora.Phone.Calls;
using Garvora.Voip;

namespace Garvora.Phone.Check;

/// <summary>What the sound and incoming checks need from the phone: its calls, dialling, the echo meter.</summary>
public interface ICheckLine
{
    /// <summary>A call is in progress, so no check call may start.</summary>
    bool Busy { get; }
    PhoneCallView? ActiveCall(string id);
    string? LastIncomingId { get; }
    /// <summary>Dials a service code; the call's id, or null when it could not start.</summary>
    string? Dial(string code);
    void Hangup(string id);
    IEchoLoopMeter? EchoLoopMeter(string callId);
    /// <summary>When the line last became registered (Unix ms); 0 when never.</summary>
    long RegisteredAtMs { get; }
    Task<MediaStats?> CallStatsAsync(string callId);
}

/// <summary>Measures the audio loop of an echo call: a probe played into the call and listened for.</summary>
public interface IEchoLoopMeter
{
    Task<EchoLoopReport> MeasureAsync(int ms, CancellationToken ct);
}

/// <summary>
/// An echo call's loop: whether our audio came back (<see cref="Echo"/>), whether the PBX heard us
/// at all, the round trip, loss and jitter, and the MOS estimate from them.
/// </summary>
public sealed record EchoLoopReport(long AtMs, bool Echo, bool HeardPbx, double? DelayMs = null, double? LossPct = null,
    double? JitterMs = null, double? Quality = null)
{
    public string Summary => (Echo ? "echo" : HeardPbx ? "no echo, pbx heard" : "no echo")
        + (DelayMs is { } d ? $" · {d:0} ms" : "") + (LossPct is { } l ? $" · loss {l:0.#}%" : "")
        + (Quality is { } q ? $" · MOS {q:0.0}" : "");
}

/// <summary>Seconds of a test call: up, with audio received, with our audio heard back.</summary>
public sealed record CallTestStats(int Seconds, int RxSeconds, int TxSeconds);

/// <summary>A test call to the echo: whether it connected, its seconds, whether it ran the whole window, its loop.</summary>
public sealed record CallTestRun(bool NoConnect, CallTestStats Stats, bool FullWindow, EchoLoopReport? Loop);

/// <summary>How a row of the help page stands.</summary>
public enum HelpRowResult { NotRun, Works, NeedsFix, NotVerified }

/// <summary>Where the sound check is.</summary>
public enum SoundCheckPhase { Dialing, Speaking, Measuring, Ask, Done }

/// <summary>The sound check's state: its call, phase, seconds left to speak, loop and result.</summary>
public sealed record SoundCheckRun(string? CallId, SoundCheckPhase Phase, int? LeftSec = null, EchoLoopReport? Loop = null,
    HelpRowResult? Result = null)
{
    public bool Active => Phase is SoundCheckPhase.Dialing or SoundCheckPhase.Speaking or SoundCheckPhase.Measuring;
}

/// <summary>
/// The sound check: a call to the PBX's echo (<c>*43</c>), a window to speak and hear oneself
/// back while the loop is measured, then — when asked for — the question "did you hear yourself?".
/// </summary>
public sealed class SoundCheck(ICheckLine line, Func<long> ticks, Func<long> unixMs, Func<TimeSpan, CancellationToken, Task> delay)
{
    public const string EchoCode = "*43";
    public const int ConnectMs = 15_000;
    public const int SpeakSec = 8;
    public const int MeasureMs = 4_000;

    public SoundCheckRun? Run { get; private set; }
    public event Action? Changed;
    public event Action<EchoLoopReport>? LoopMeasured;

    public bool IsCheckCall(string id) => Run?.CallId == id;

    /// <summary>Starts the check; false when a call or a check is in progress. <paramref name="ringNow"/> skips the question.</summary>
    public bool Start(bool ringNow)
    {
        if (line.Busy || Run?.Active == true) return false;
        _ = RunAsync(!ringNow, CancellationToken.None);
        return true;
    }

    /// <summary>The user's answer to "did you hear yourself?".</summary>
    public void Answer(bool heard)
    {
        if (Run is not { Phase: SoundCheckPhase.Ask } run) return;
        Set(run with { Phase = SoundCheckPhase.Done, Result = heard ? HelpRowResult.Works : HelpRowResult.NeedsFix });
    }

    /// <summary>The check as a test call without the question; null while busy.</summary>
    public Task<CallTestRun?> CallTestAsync(CancellationToken ct) =>
        line.Busy || Run?.Active == true ? Task.FromResult<CallTestRun?>(null) : RunAsync(false, ct);

    private void Set(SoundCheckRun run)
    {
        Run = run;
        Changed?.Invoke();
    }

    private async Task<CallTestRun?> RunAsync(bool ask, CancellationToken ct)
    {
        Set(new SoundCheckRun(null, SoundCheckPhase.Dialing));
        // A line that registered a moment ago may not route yet: the call waits until it settled.
        var since = unixMs() - line.RegisteredAtMs;
        if (line.RegisteredAtMs > 0 && since < IncomingCheck.SettleMs)
            await delay(TimeSpan.FromMilliseconds(IncomingCheck.SettleMs - since), ct);
        var id = line.Dial(EchoCode);
        var noConnect = new CallTestRun(true, new CallTestStats(0, 0, 0), false, null);
        if (id is null)
        {
            Set(new SoundCheckRun(null, SoundCheckPhase.Done, Result: HelpRowResult.NeedsFix));
            return noConnect;
        }
        Set(new SoundCheckRun(id, SoundCheckPhase.Dialing));
        try
        {
            var start = ticks();
            while (line.ActiveCall(id) is { IsTalking: false } && ticks() - start < ConnectMs)
                await delay(TimeSpan.FromMilliseconds(250), ct);
            if (line.ActiveCall(id) is not { IsTalking: true })
            {
                Set(new SoundCheckRun(id, SoundCheckPhase.Done, Result: HelpRowResult.NeedsFix));
                return noConnect;
            }
            var measure = line.EchoLoopMeter(id)?.MeasureAsync(SpeakSec * 1000 + MeasureMs, ct);
            int seconds = 0, rx = 0;
            long received = 0;
            for (var left = SpeakSec; left > 0 && line.ActiveCall(id) is { IsActive: true }; left--)
            {
                Set(new SoundCheckRun(id, SoundCheckPhase.Speaking, left));
                await delay(TimeSpan.FromSeconds(1), ct);
                seconds++;
                if (await line.CallStatsAsync(id) is { PacketsReceived: { } now } && now > received)
                {
                    rx++;
                    received = now;
                }
            }
            var full = line.ActiveCall(id) is { IsActive: true };
            Set(new SoundCheckRun(id, SoundCheckPhase.Measuring));
            EchoLoopReport? loop = null;
            if (measure is not null)
            {
                try { loop = await measure.WaitAsync(TimeSpan.FromMilliseconds(MeasureMs * 2), ct); }
                catch (TimeoutException) { }
            }
            if (loop is not null) LoopMeasured?.Invoke(loop);
            var heard = rx > 0 && loop?.Echo != false;
            Set(ask
                ? new SoundCheckRun(id, SoundCheckPhase.Ask, Loop: loop)
                : new SoundCheckRun(id, SoundCheckPhase.Done, Loop: loop, Result: heard ? HelpRowResult.Works : HelpRowResult.NeedsFix));
            return new CallTestRun(false, new CallTestStats(seconds, rx, loop?.Echo == true ? rx : 0), full, loop);
        }
        catch (OperationCanceledException)
        {
            Set(new SoundCheckRun(id, SoundCheckPhase.Done));
            throw;
        }
        finally
        {
            if (line.ActiveCall(id) is not null) line.Hangup(id);
        }
    }
}

/// <summary>The incoming check's state: its result, waiting for the server's call, the line outside the ring plan.</summary>
public sealed record IncomingCheckState(HelpRowResult Result, bool Waiting, bool NotInRingPlan);

/// <summary>
/// "Call me": the server is asked to call this phone, and the check waits for that call to ring.
/// </summary>
public sealed class IncomingCheck(ICheckLine line, Func<long> ticks, Func<TimeSpan, CancellationToken, Task> delay)
{
    /// <summary>How long the server's call may take to ring.</summary>
    public const int WaitMs = 45_000;
    /// <summary>The line should be registered this long before the server calls it.</summary>
    public const int SettleMs = 3_000;

    private CancellationTokenSource? _wait;

    public IncomingCheckState State { get; private set; } = new(HelpRowResult.NotRun, false, false);
    public event Action? Changed;

    public string? LastIncomingId() => line.LastIncomingId;

    /// <summary>The server accepted: wait for a call newer than <paramref name="before"/>.</summary>
    public void Started(string? before, bool notInRingPlan)
    {
        _wait?.Cancel();
        if (notInRingPlan)
        {
            Set(new(HelpRowResult.NeedsFix, false, true));
            return;
        }
        var cts = _wait = new CancellationTokenSource();
        Set(new(State.Result, true, false));
        _ = WaitAsync(before, cts.Token);
    }

    /// <summary>The server refused or could not be reached.</summary>
    public void Failed()
    {
        _wait?.Cancel();
        Set(new(HelpRowResult.NotVerified, false, State.NotInRingPlan));
    }

    private async Task WaitAsync(string? before, CancellationToken ct)
    {
        var start = ticks();
        try
        {
            while (ticks() - start < WaitMs)
            {
                if (line.LastIncomingId is { } id && id != before)
                {
                    Set(new(HelpRowResult.Works, false, false));
                    return;
                }
                await delay(TimeSpan.FromMilliseconds(500), ct);
            }
            Set(new(HelpRowResult.NeedsFix, false, false));
        }
        catch (OperationCanceledException) { }
    }

    private void Set(IncomingCheckState s)
    {
        State = s;
        Changed?.Invoke();
    }

    /// <summary>
    /// Asks the server to call: first waits until the line has been registered a moment, so the
    /// call can reach it. The request's answer, or the failure.
    /// </summary>
    public static async Task<(T? Done, Exception? Failure)> CallMeAsync<T>(Func<Task<T>> request, Func<long> registeredAt,
        Func<long> now, Func<TimeSpan, CancellationToken, Task> delay) where T : class
    {
        var since = now() - registeredAt();
        if (registeredAt() > 0 && since < SettleMs) await delay(TimeSpan.FromMilliseconds(SettleMs - since), CancellationToken.None);
        try { return (await request(), null); }
        catch (Exception e) when (e is not OutOfMemoryException) { return (null, e); }
    }

    /// <summary>PhoneStrings key of a failure to ask for the call; null for an unknown one.</summary>
    public static string? CallMeErrorKey(Exception e) => e switch
    {
        Api.PhoneApiException { Offline: true } => "NoInternet",
        Api.PhoneApiException { Status: 403 } => "AppErrForbidden",
        Api.PhoneApiException { Status: 409 } => "AppErrPbxNotReady",
        HttpRequestException => "NoInternet",
        _ => null,
    };
}
