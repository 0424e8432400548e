namespace Garvora.Voip;

/// <summary>
/// State of one call. Every stage of an outgoing call before the answer (INVITE sent, trying,
/// remote ringing, early media) is one state, <see cref="Calling"/>; the other names of that
/// stage, and of the two holds, are the same values.
/// </summary>
public enum VoipCallState
{
    /// <summary>An outgoing call not yet answered.</summary>
    Calling,
    /// <summary>An incoming call that rings here.</summary>
    Ringing,
    Connected,
    /// <summary>Held by this side.</summary>
    LocalHold,
    /// <summary>Held by the far end.</summary>
    RemoteHold,
    Ended,
    Invite = Calling,
    Outbound = Calling,
    Outgoing = Calling,
    Trying = Calling,
    Early = Calling,
    RemoteRinging = Calling,
    OnHold = LocalHold,
    PeerHold = RemoteHold,
}

/// <summary>Registration state of a SIP line.</summary>
public enum SipUaRegistrationState { Idle, Registering, Registered, Failed }

/// <summary>
/// How SIP signalling reaches the registrar: directly over the line's own transport and port, or
/// by a fallback on port 443 (TLS, then WebSocket) when the direct path is blocked.
/// </summary>
public enum SignalingPath { Direct, Tls443, Wss443 }

/// <summary>The ICE candidate type that carries the call's audio.</summary>
public enum MediaPath { Host, RelayUdp, RelayTcp, RelayTls }

/// <summary>RTP figures of one call as the media runtime reports them.</summary>
public sealed record MediaStats(MediaPath? MediaPath, string? Codec, double? RttMs, double? JitterMs,
    long? PacketsLost, long? PacketsReceived, string? IceState, double? Mos = null);

/// <summary>A SIP or media failure reported by the call runtime.</summary>
public sealed class VoipException(string message, int? code = null) : Exception(message)
{
    /// <summary>SIP status code, when the failure carries one.</summary>
    public int? Code { get; } = code;
}

/// <summary>
/// The SIP login of one line: what the engine registers with. <see cref="Transport"/> is
/// "udp", "tcp", "tls" or "wss"; <see cref="TlsPinSha256"/> pins the server certificate;
/// <see cref="Register"/> false places calls without REGISTER; <see cref="Domain"/> is the SIP
/// domain when it differs from <see cref="Host"/>.
/// </summary>
public sealed record SipAccount(string Username, string? Password, string Host, int Port, string Transport,
    string? TlsPinSha256 = null, string? DisplayName = null, string? UserAgent = null,
    IReadOnlyList<Rtc.IceServer>? IceServers = null, bool TurnsOnly = false, string? OutboundProxy = null,
    bool Register = true, string? Domain = null);

/// <summary>
/// What an echo probe found: our probe came back (<see cref="Echo"/>), the far end sent any audio
/// at all (<see cref="HeardRemote"/>), and the probe's round trip.
/// </summary>
public sealed record EchoProbe(bool Echo, bool HeardRemote, double? DelayMs);
