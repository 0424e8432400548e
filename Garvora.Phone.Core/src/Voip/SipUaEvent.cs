namespace Garvora.Voip;

/// <summary>
/// What the SIP user agent and media runtime report to the engine: registrar answers, far-end
/// call events, message-waiting and media figures. Raised on any thread.
/// </summary>
public abstract record SipUaEvent
{
    /// <summary>Registration result of a line: state, SIP code and reason, and the path used.</summary>
    public sealed record Registration(string LineKey, SipUaRegistrationState State, int? Code = null,
        string? Reason = null, SignalingPath Path = SignalingPath.Direct) : SipUaEvent;

    /// <summary>An INVITE arrived on a line. Headers carry the X-Garvora-* call facts.</summary>
    public sealed record Incoming(string LineKey, string CallId, string From, string? Name,
        IReadOnlyDictionary<string, string> Headers) : SipUaEvent;

    /// <summary>Provisional answer to an outgoing INVITE (180 ringing, 183 early media).</summary>
    public sealed record Progress(string CallId, int Code) : SipUaEvent;

    /// <summary>The call is up (for an outgoing call the far end answered), with its media path; P2P calls name theirs ("lan", "direct", "relay").</summary>
    public sealed record Answered(string CallId, MediaPath? Media = null, string? PeerPath = null) : SipUaEvent;

    /// <summary>
    /// The call ended: a final failure answer to our INVITE (486 busy, 480, 404...), the far end's
    /// BYE (Code null, Reason "BYE"), or the caller's CANCEL of a ringing call (Reason "CANCEL",
    /// "CANCEL answered elsewhere" when the PBX says another phone took it).
    /// </summary>
    public sealed record Ended(string CallId, int? Code, string? Reason) : SipUaEvent;

    /// <summary>The far end put the call on hold or took it off.</summary>
    public sealed record RemoteHold(string CallId, bool On) : SipUaEvent;

    /// <summary>The outcome of a REFER sent for the call.</summary>
    public sealed record Transferred(string CallId, bool Ok, int? Code = null) : SipUaEvent;

    /// <summary>Media trouble: "no_rtp_in", "mic_silent", or null when it cleared; reconnecting while ICE restarts.</summary>
    public sealed record MediaState(string CallId, string? Issue, bool Reconnecting) : SipUaEvent;

    /// <summary>Periodic media figures of a talking call.</summary>
    public sealed record Stats(string CallId, MediaStats Figures) : SipUaEvent;

    /// <summary>Dialog state of a watched extension ("terminated", "early", "confirmed", ...), and who rings it.</summary>
    public sealed record Dialog(string LineKey, string Target, string State, string? Peer) : SipUaEvent;

    /// <summary>Message-waiting notice for a line's mailbox.</summary>
    public sealed record Mwi(string LineKey, bool Waiting, int New, int Old) : SipUaEvent;
}
