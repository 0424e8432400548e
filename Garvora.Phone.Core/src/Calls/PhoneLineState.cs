using Garvora.Voip;

namespace Garvora.Phone.Calls;

/// <summary>
/// Registration of the line in view: state, the registrar's SIP code and reason, whether the
/// engine is still retrying after losing it, and the two failures a retry cannot fix: this device
/// was revoked (403 "revoked"), or the server certificate no longer matches its pin.
/// </summary>
public sealed record PhoneLineState(SipUaRegistrationState State, int? Code = null, string? Reason = null,
    bool Reconnecting = false, bool Revoked = false, bool PinMismatch = false)
{
    public static readonly PhoneLineState Idle = new(SipUaRegistrationState.Idle);

    public bool Registered => State == SipUaRegistrationState.Registered;
}

/// <summary>
/// One SIP line the engine keeps registered: a connected place's line ("place"), a local SIP
/// account ("local") or the cloud line ("cloud"). <see cref="IsView"/> marks the line calls go
/// out from by default.
/// </summary>
public sealed record EngineLine(string Key, SipAccount Account, string Kind, string? LocationId = null,
    string? LocationName = null, bool IsView = false, bool Revoked = false, string? LocalLineId = null);
