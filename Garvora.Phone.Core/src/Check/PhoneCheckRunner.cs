/*
 * RunAsync runs the steps in a fixed order, and earlier results decide later ones. An internet
 * Error skips the clock and relay steps, the relay step hands its servers to the relay media step,
 * and the call test needs a Registered line. Each step turns one optional probe delegate into a
 * CheckResult through Skip, Ok or Bad. These attach text keys, a problem code and, when
 * UiModel.PhoneCheckProblem knows the code, its fix text. Results are collected in step order, and
 * each one goes to onStep as soon as it is made.
 */
using Garvora.Voip;

namespace Garvora.Phone.Check;

/// <summary>
/// Runs the connection check step by step over the <see cref="CheckProbes"/>: internet, clock,
/// registration, signalling path, microphone, speaker, relay, the live call's quality and, in
/// <see cref="PhoneCheckMode.Call"/>, a test call to the PBX's echo. Each result is reported as it
/// is ready; a probe that is not set skips its step.
/// </summary>
public sealed class PhoneCheckRunner(CheckProbes probes)
{
    /// <summary>The server and this computer may disagree this much before sign-in and TLS suffer.</summary>
    public static readonly TimeSpan ClockSkewMax = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Check mode adds the mic level and relay media steps, and Call mode adds the test call. With
    /// no account the register step is skipped, and through its result the call test is skipped
    /// too.
    /// </summary>
    public async Task<IReadOnlyList<CheckResult>> RunAsync(PhoneCheckMode mode, SipAccount? account, Action<CheckResult> onStep,
        CancellationToken ct)
    {
        var results = new List<CheckResult>();
        // Each result goes into the list and to onStep before the next probe starts.
        void Add(CheckResult r)
        {
            results.Add(r);
            onStep(r);
        }

        Add(await InternetAsync(ct));
        // Only an Error counts as offline. A captive-portal Warning or a skipped internet step
        // still runs the network steps.
        var online = results[^1].Status != CheckStatus.Error;
        Add(online ? await ClockAsync(ct) : Skip(PhoneCheckStep.Clock, "offline"));
        Add(account is null ? Skip(PhoneCheckStep.Register, "no line") : await RegisterAsync(mode, ct));
        Add(Signaling());
        Add(await MicrophonesAsync());
        Add(mode == PhoneCheckMode.Check ? await MicLevelAsync(ct) : Skip(PhoneCheckStep.MicLevel, "not in this check"));
        Add(await SpeakerAsync());
        // Offline gives no servers, so the relay media step below is skipped as well.
        var (relay, servers) = online ? await RelayAsync(ct) : (Skip(PhoneCheckStep.Relay, "offline"), null);
        Add(relay);
        // Runs only with at least one server from the relay step and in Check mode.
        Add(servers is { Count: > 0 } s && mode == PhoneCheckMode.Check ? await RelayMediaAsync(s, ct) : Skip(PhoneCheckStep.RelayMedia, "not run"));
        Add(await CallQualityAsync());
        // Reads back the register step's result: only an Ok register step in Call mode runs the
        // test call.
        Add(mode == PhoneCheckMode.Call && results.Any(r => r.Step == PhoneCheckStep.Register && r.Status == CheckStatus.Ok)
            ? await CallTestAsync(ct) : Skip(PhoneCheckStep.CallTest, "no registered line"));
        return results;
    }

    private static CheckResult Skip(PhoneCheckStep step, string why) =>
        new(step, CheckStatus.Skipped, why, [new CheckText("CheckNotRunYet")]);

    private static CheckResult Ok(PhoneCheckStep step, string detail) => new(step, CheckStatus.Ok, detail, [new CheckText("CheckWorks")]);

    /// <summary>
    /// Error results get "CheckNeedsFix" and warnings get "CheckNotVerified". The problem code is
    /// kept, and a fix text is added only when PhoneCheckProblem knows the code.
    /// </summary>
    private static CheckResult Bad(PhoneCheckStep step, CheckStatus status, string detail, string problem) =>
        new(step, status, detail, [new CheckText(status == CheckStatus.Error ? "CheckNeedsFix" : "CheckNotVerified")],
            FixText(problem), [problem]);

    private static CheckText? FixText(string code) =>
        UiModel.PhoneCheckProblem.Of(code) is { } p ? new CheckText(p.FixKey) : null;

    private async Task<CheckResult> InternetAsync(CancellationToken ct)
    {
        if (probes.CaptiveProbe is not { } probe) return Skip(PhoneCheckStep.Internet, "no probe");
        // The probe gives an HTTP status or null. Null, meaning no answer, is an error, and 204
        // passes. Any other code, such as 200, is a captive-portal warning.
        return await probe(ct) switch
        {
            null => Bad(PhoneCheckStep.Internet, CheckStatus.Error, "no answer", "no_internet"),
            204 => Ok(PhoneCheckStep.Internet, "204"),
            var code => Bad(PhoneCheckStep.Internet, CheckStatus.Warning, $"HTTP {code} instead of 204", "captive_portal"),
        };
    }

    private async Task<CheckResult> ClockAsync(CancellationToken ct)
    {
        // A missing probe and a missing server date both skip the step.
        if (probes.ServerDate is not { } date || await date(ct) is not { } server) return Skip(PhoneCheckStep.Clock, "no server date");
        var skew = DateTimeOffset.UtcNow - server;
        // The skew is positive when this computer is ahead of the server, and is shown signed,
        // such as "+12 s" or "-340 s".
        var detail = $"{skew.TotalSeconds:+0;-0;0} s";
        // Duration makes the limit apply in both directions; exactly five minutes still passes.
        return skew.Duration() > ClockSkewMax ? Bad(PhoneCheckStep.Clock, CheckStatus.Warning, detail, "clock_skew") : Ok(PhoneCheckStep.Clock, detail);
    }

    private async Task<CheckResult> RegisterAsync(PhoneCheckMode mode, CancellationToken ct)
    {
        if (probes.Register is not { } register) return Skip(PhoneCheckStep.Register, "no probe");
        // The probe is told whether this is a Check run. It returns the state, an optional status
        // code and a reason.
        var (state, code, reason) = await register(mode == PhoneCheckMode.Check, ct);
        // Gives, for example, "Failed 403 Forbidden". A missing code or an empty reason is left
        // out.
        var detail = state + (code is { } c ? $" {c}" : "") + (reason is { Length: > 0 } r ? $" {r}" : "");
        // 401 or 403 means the credentials were refused. Any other failure counts as the PBX being
        // offline. A state that is neither registered nor failed is only a warning.
        return state switch
        {
            SipUaRegistrationState.Registered => Ok(PhoneCheckStep.Register, detail),
            SipUaRegistrationState.Failed when code is 401 or 403 => Bad(PhoneCheckStep.Register, CheckStatus.Error, detail, "register_denied"),
            SipUaRegistrationState.Failed => Bad(PhoneCheckStep.Register, CheckStatus.Error, detail, "pbx_offline"),
            _ => Bad(PhoneCheckStep.Register, CheckStatus.Warning, detail, "pbx_offline"),
        };
    }

    /// <summary>
    /// Null, whether from a missing probe or from the probe itself, skips the step. Any path other
    /// than Direct is a fallback warning.
    /// </summary>
    private CheckResult Signaling() => probes.SignalingPath?.Invoke() switch
    {
        null => Skip(PhoneCheckStep.Signaling, "not registered"),
        SignalingPath.Direct => Ok(PhoneCheckStep.Signaling, "direct"),
        var path => Bad(PhoneCheckStep.Signaling, CheckStatus.Warning, path.ToString()!, "signaling_fallback"),
    };

    private async Task<CheckResult> MicrophonesAsync()
    {
        if (probes.Microphones is not { } mics) return Skip(PhoneCheckStep.Microphone, "no probe");
        var count = await mics();
        // Zero microphones is an error; the count becomes the detail.
        return count > 0 ? Ok(PhoneCheckStep.Microphone, $"{count}") : Bad(PhoneCheckStep.Microphone, CheckStatus.Error, "0", "no_mic");
    }

    private async Task<CheckResult> MicLevelAsync(CancellationToken ct)
    {
        // No probe or no measurement skips the step, and a failed measurement is an error.
        if (probes.Mic is not { } mic || await mic(1500, ct) is not { } m) return Skip(PhoneCheckStep.MicLevel, "no media");
        if (!m.Ok) return Bad(PhoneCheckStep.MicLevel, CheckStatus.Error, m.Error ?? "failed", "no_mic");
        // A peak under 0.01 means a silent microphone. The warning shows three decimals so that
        // small peaks like 0.004 stay visible.
        return m.Peak < 0.01
            ? Bad(PhoneCheckStep.MicLevel, CheckStatus.Warning, $"peak {m.Peak:0.000}", "mic_silent")
            : Ok(PhoneCheckStep.MicLevel, $"peak {m.Peak:0.00}");
    }

    private async Task<CheckResult> SpeakerAsync()
    {
        if (probes.AudioOutputs is not { } outputs) return Skip(PhoneCheckStep.Speaker, "no probe");
        var (list, chosen) = await outputs();
        // Having no outputs at all is an error.
        if (list.Count == 0) return Bad(PhoneCheckStep.Speaker, CheckStatus.Error, "0", "no_speaker");
        // A chosen device id that is not among the outputs is a warning. No choice at all passes.
        return chosen is not null && list.All(o => o.Id != chosen)
            ? Bad(PhoneCheckStep.Speaker, CheckStatus.Warning, "chosen speaker missing", "no_speaker")
            : Ok(PhoneCheckStep.Speaker, $"{list.Count}");
    }

    /// <summary>
    /// Returns the result together with the ICE servers the media step may use. Null servers stop
    /// that step.
    /// </summary>
    private async Task<(CheckResult, IReadOnlyList<Garvora.Voip.Rtc.IceServer>?)> RelayAsync(CancellationToken ct)
    {
        if (probes.Relay is not { } relay || await relay(ct) is not { } config) return (Skip(PhoneCheckStep.Relay, "no relay"), null);
        // A config marked unavailable, or with no servers, gives a warning and passes no servers
        // on.
        if (config.TurnUnavailable || config.Servers.Count == 0)
            return (Bad(PhoneCheckStep.Relay, CheckStatus.Warning, config.Problem ?? "unavailable", "relay_blocked"), null);
        // Without a candidate probe the step is skipped, but the servers are still passed on.
        if (probes.ProbeRelay is not { } probe || await probe(config.Servers, 3000, ct) is not { } r)
            return (Skip(PhoneCheckStep.Relay, "no media"), config.Servers);
        var detail = $"{r.Count} candidates" + (r.Final is { } f ? " · " + f : "");
        // Zero candidates is an error and withholds the servers.
        if (r.Count == 0) return (Bad(PhoneCheckStep.Relay, CheckStatus.Error, detail, "relay_blocked"), null);
        // A problem reported by the config still gives a warning even with candidates, and the
        // servers are passed on.
        return (config.Problem is { } p ? Bad(PhoneCheckStep.Relay, CheckStatus.Warning, p, "relay_blocked") : Ok(PhoneCheckStep.Relay, detail),
            config.Servers);
    }

    private async Task<CheckResult> RelayMediaAsync(IReadOnlyList<Garvora.Voip.Rtc.IceServer> servers, CancellationToken ct)
    {
        if (probes.ProbeRelayMedia is not { } probe || await probe(servers, 4000, 10, 100, ct) is not { } r)
            return Skip(PhoneCheckStep.RelayMedia, "no media");
        var detail = $"{r.Received}/{r.Sent}" + (r.RttMs is { } rtt ? $" · {rtt:0} ms" : "") + (r.Error is { } e ? " · " + e : "");
        // No packets back is an error, and fewer than half back is poor quality. For example, 4 of
        // 10 gives a warning, while 5 of 10 passes.
        return r.Received == 0 ? Bad(PhoneCheckStep.RelayMedia, CheckStatus.Error, detail, "relay_blocked")
            : r.Received * 2 < r.Sent ? Bad(PhoneCheckStep.RelayMedia, CheckStatus.Warning, detail, "poor_quality")
            : Ok(PhoneCheckStep.RelayMedia, detail);
    }

    private async Task<CheckResult> CallQualityAsync()
    {
        if (probes.CallStats is not { } stats || await stats() is not { } s) return Skip(PhoneCheckStep.CallQuality, "no call");
        // Loss is lost over received plus lost, so 95 received and 5 lost gives 5 %. With no
        // received count, loss is 0.
        var loss = s.PacketsReceived is > 0 && s.PacketsLost is { } lost ? 100.0 * lost / (s.PacketsReceived.Value + lost) : 0;
        var mos = Garvora.Phone.Calls.VoiceQuality.Mos(s);
        var detail = $"MOS {mos:0.0} · loss {loss:0.#}%" + (s.RttMs is { } rtt ? $" · {rtt:0} ms" : "");
        // MOS below 3.1 or loss over 5 % gives a warning, so exactly 5 % loss passes. The MOS is
        // attached to either result.
        return (mos < 3.1 || loss > 5 ? Bad(PhoneCheckStep.CallQuality, CheckStatus.Warning, detail, "poor_quality")
            : Ok(PhoneCheckStep.CallQuality, detail)) with { Mos = mos };
    }

    private async Task<CheckResult> CallTestAsync(CancellationToken ct)
    {
        // A CallTestLine probe that answers false skips the step; a missing CallTestLine does not
        // stop the test.
        if (probes.CallTest is not { } test || probes.CallTestLine?.Invoke() == false) return Skip(PhoneCheckStep.CallTest, "no line");
        // A null run is reported as busy.
        if (await test(ct) is not { } run) return Skip(PhoneCheckStep.CallTest, "busy");
        // A call that never connected counts as the PBX being offline.
        if (run.NoConnect) return Bad(PhoneCheckStep.CallTest, CheckStatus.Error, "no connect", "pbx_offline");
        var detail = $"{run.Stats.Seconds} s · rx {run.Stats.RxSeconds} s · tx {run.Stats.TxSeconds} s"
            + (run.Loop is { } l ? " · " + l.Summary : "");
        // No received audio, or a loop check that heard no echo, means one-way audio. With no loop
        // result, received audio is enough.
        if (run.Stats.RxSeconds == 0 || run.Loop is { Echo: false })
            return Bad(PhoneCheckStep.CallTest, CheckStatus.Error, detail, "one_way_audio");
        // Loop quality under 3.1 gives a warning, and no quality passes. The result carries the
        // loop's quality as its MOS, which may be null.
        return (run.Loop?.Quality is < 3.1 ? Bad(PhoneCheckStep.CallTest, CheckStatus.Warning, detail, "poor_quality")
            : Ok(PhoneCheckStep.CallTest, detail)) with { Mos = run.Loop?.Quality };
    }
}
