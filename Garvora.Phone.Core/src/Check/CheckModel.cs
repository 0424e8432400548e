using Garvora.Core.Support;
using Garvora.Voip;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Check;

/// <summary>How a check step went.</summary>
public enum CheckStatus { Ok, Warning, Error, Skipped }

/// <summary>The full check, or the short one run around a call.</summary>
public enum PhoneCheckMode { Call, Check }

/// <summary>The steps of the connection check, in run order.</summary>
public enum PhoneCheckStep { Internet, Clock, Register, Signaling, Microphone, MicLevel, Speaker, Relay, RelayMedia, CallQuality, CallTest }

/// <summary>Step ids (for reports and test ids) and names.</summary>
public static class PhoneCheckSteps
{
    public static string Id(PhoneCheckStep s) => s switch
    {
        PhoneCheckStep.MicLevel => "mic_level",
        PhoneCheckStep.RelayMedia => "relay_media",
        PhoneCheckStep.CallQuality => "call_quality",
        PhoneCheckStep.CallTest => "call_test",
        _ => s.ToString().ToLowerInvariant(),
    };

    public static string LabelKey(PhoneCheckStep s) => "ChkStep" + s;
}

/// <summary>A text of the string table with named values; rendered by the page's table.</summary>
public sealed record CheckText(string Key, params (string Name, string Value)[] Args)
{
    public string Render(Func<string, string> get)
    {
        var text = get(Key);
        foreach (var (name, value) in Args) text = text.Replace("{" + name + "}", value, StringComparison.Ordinal);
        return text;
    }
}

/// <summary>
/// One step's outcome: its status, a plain detail for the report, texts for the page, a hint for
/// the fix, the problem codes it found, and the voice quality (MOS) a call step measured.
/// </summary>
public sealed record CheckResult(PhoneCheckStep Step, CheckStatus Status, string Detail = "",
    IReadOnlyList<CheckText>? TextList = null, CheckText? Hint = null, IReadOnlyList<string>? ProblemList = null, double? Mos = null)
{
    public IReadOnlyList<CheckText> Texts => TextList ?? [];
    public IReadOnlyList<string> Problems => ProblemList ?? [];
    public string Separator => " · ";
    public string LabelKey => PhoneCheckSteps.LabelKey(Step);
}

/// <summary>The relay (TURN) servers of the place, whether they are unavailable, and the server's own diagnosis.</summary>
public sealed record RelayConfig(IReadOnlyList<IceServer> Servers, bool TurnUnavailable, string? Problem);

/// <summary>Relay candidates gathered: how many, whether gathering started, and its last state or error.</summary>
public sealed record RelayProbeResult(int Count, bool Started, string? Final);

/// <summary>A microphone recording: whether it worked, its peak level (0..1), frames, error.</summary>
public sealed record MicMeasure(bool Ok, double Peak, int Frames, string? Error);

/// <summary>The live pieces the check runs against; an unset probe skips its step.</summary>
public sealed record CheckProbes
{
    /// <summary>HTTP status of a "204" page; null without an answer.</summary>
    public Func<CancellationToken, Task<int?>>? CaptiveProbe { get; init; }
    /// <summary>The server's clock (Date header).</summary>
    public Func<CancellationToken, Task<DateTimeOffset?>>? ServerDate { get; init; }
    /// <summary>Registration (re-registering when asked): state, SIP code, reason.</summary>
    public Func<bool, CancellationToken, Task<(SipUaRegistrationState State, int? Code, string? Reason)>>? Register { get; init; }
    public Func<Task<int>>? Microphones { get; init; }
    public Func<SignalingPath?>? SignalingPath { get; init; }
    public Func<CancellationToken, Task<RelayConfig?>>? Relay { get; init; }
    public Func<IReadOnlyList<IceServer>, int, CancellationToken, Task<RelayProbeResult?>>? ProbeRelay { get; init; }
    public Func<IReadOnlyList<IceServer>, int, int, int, CancellationToken, Task<RelayMediaProbe?>>? ProbeRelayMedia { get; init; }
    public Func<int, CancellationToken, Task<MicMeasure?>>? Mic { get; init; }
    /// <summary>The speakers (id, name) and the chosen one (null: system default).</summary>
    public Func<Task<(IReadOnlyList<(string Id, string Label)> Outputs, string? Chosen)>>? AudioOutputs { get; init; }
    public Func<Task<MediaStats?>>? CallStats { get; init; }
    /// <summary>Whether the line for the test call is registered; null when unknown.</summary>
    public Func<bool?>? CallTestLine { get; init; }
    public Func<CancellationToken, Task<CallTestRun?>>? CallTest { get; init; }
}

/// <summary>A finished check: its mode, when, and the steps.</summary>
public sealed record PhoneCheckRun(PhoneCheckMode Mode, long StartedAtMs, long FinishedAtMs, IReadOnlyList<CheckResult> Results)
{
    public IReadOnlyList<string> Problems => [.. Results.SelectMany(r => r.Problems).Distinct()];
    public bool Failed => Results.Any(r => r.Status == CheckStatus.Error);
    public bool Warned => Results.Any(r => r.Status == CheckStatus.Warning);
    public CheckResult? Of(PhoneCheckStep step) => Results.FirstOrDefault(r => r.Step == step);
}

/// <summary>Records a check as it runs, for the device report.</summary>
public sealed class PhoneCheckRecorder(PhoneCheckMode mode, ICoreLog? log, Func<long> clock)
{
    private readonly long _started = clock();
    private readonly List<CheckResult> _steps = [];

    public void Step(CheckResult r)
    {
        _steps.Add(r);
        log?.Info("check", $"{PhoneCheckSteps.Id(r.Step)}={r.Status}" + (r.Detail.Length > 0 ? " · " + r.Detail : ""));
    }

    /// <summary>The run with the final results (those recorded when none are given).</summary>
    public PhoneCheckRun Finish(IReadOnlyList<CheckResult>? results = null) => new(mode, _started, clock(), results ?? [.. _steps]);
}
