namespace Garvora.Voip.Rtc;

/// <summary>
/// The SIP user agent and media runtime under <c>PhoneEngine</c>: the engine drives it with
/// requests and it answers through <see cref="Event"/> with what the registrar and the far ends do.
/// Calls are named by the engine's ids. The real one runs in the embedded Chromium runtime
/// (<see cref="CefRtcHost"/>); without it the program uses a stand-in that plays the far end.
/// </summary>
public interface ISipMediaHost : IDisposable
{
    /// <summary>Registrar and far-end events, raised on any thread.</summary>
    event Action<SipUaEvent>? Event;

    /// <summary>Registers (or re-registers) a line; the answer comes as <see cref="SipUaEvent.Registration"/>.</summary>
    void Register(string lineKey, SipAccount account, SignalingPath path);

    /// <summary>Drops a line's registration; its calls end.</summary>
    void Unregister(string lineKey);

    /// <summary>Sends an INVITE from a line to <paramref name="target"/> with extra headers.</summary>
    void Invite(string lineKey, string callId, string target, IReadOnlyDictionary<string, string>? headers);

    void Answer(string callId);

    /// <summary>Refuses a ringing call with a final answer (486 busy here, 603 decline everywhere).</summary>
    void Reject(string callId, int code);

    /// <summary>Ends a call: BYE, or CANCEL while an outgoing call is not answered yet.</summary>
    void Hangup(string callId);

    void Hold(string callId, bool on);

    void Mute(string callId, bool on);

    /// <summary>Sends one DTMF digit (RFC 4733) on the call.</summary>
    void SendDtmf(string callId, char digit);

    /// <summary>
    /// Sends REFER: to a number (blind), or to another call of this phone (attended, with
    /// Replaces); the outcome comes as <see cref="SipUaEvent.Transferred"/>.
    /// </summary>
    void Refer(string callId, string target, string? replacesCallId = null);

    /// <summary>Subscribes to (or drops) the dialog state of <paramref name="target"/> on a line, for its lamp; states come as <see cref="SipUaEvent.Dialog"/>.</summary>
    void Watch(string lineKey, string target, bool on);

    /// <summary>Current RTP figures of a call; null when it has no media.</summary>
    Task<MediaStats?> StatsAsync(string callId);

    /// <summary>
    /// Plays a probe into the call for <paramref name="ms"/> and listens for it coming back (an
    /// echo service). Null when the call has no media or the host cannot probe.
    /// </summary>
    Task<EchoProbe?> EchoProbeAsync(string callId, int ms, CancellationToken ct) => Task.FromResult<EchoProbe?>(null);
}
