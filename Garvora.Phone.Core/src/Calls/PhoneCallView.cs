using Garvora.Phone.SelfServe;
using Garvora.Voip;
using Garvora.Voip.Cloud;

namespace Garvora.Phone.Calls;

/// <summary>The ring facts of an incoming call from the X-Garvora-Ring header: kind, signal and group.</summary>
public sealed record CallRing(string? Kind, string? Signal, string? Group);

/// <summary>The PBX asked this phone to pick the call up by itself: kind ("intercom", "page") and delay.</summary>
public sealed record PbxAutoAnswer(string? Kind, int DelaySec);

/// <summary>
/// A snapshot of one call as the engine sees it. Live calls are in <c>PhoneEngine.Calls</c>,
/// ended ones in <c>PhoneEngine.Recent</c>.
/// </summary>
public sealed record PhoneCallView(string Id, bool Outgoing, string Number, string? Name, VoipCallState State,
    DateTimeOffset StartedAt)
{
    /// <summary>The name came from the PBX directory, not from what the caller sent.</summary>
    public bool NameResolved { get; init; }
    public bool Muted { get; init; }
    /// <summary>Held by this side (also while the far end holds too).</summary>
    public bool HeldLocal { get; init; }
    /// <summary>Answer was pressed and the call is being connected.</summary>
    public bool Answering { get; init; }
    public DateTimeOffset? ConnectedAt { get; init; }
    /// <summary>The PBX line the call came on (its label and number) and the line's id.</summary>
    public string? Line { get; init; }
    public string? LineNumber { get; init; }
    public string? LineId { get; init; }
    /// <summary>The free desk phone the push said the call also rings on (its id).</summary>
    public string? FreePhone { get; init; }
    /// <summary>Id of the local SIP line (SIP mode) the call runs on.</summary>
    public string? LocalLineId { get; init; }
    /// <summary>The place (location name) of the call when this phone serves more than one.</summary>
    public string? Place { get; init; }
    /// <summary>Key of the call on the ring board, and the PBX's own call id.</summary>
    public string? RingKey { get; init; }
    public string? PbxCallId { get; init; }
    public CallRing? Ring { get; init; }
    public PbxAutoAnswer? AutoAnswer { get; init; }
    /// <summary>Why this phone picked the call up by itself: "intercom", "page" or "auto".</summary>
    public string? AutoAnswered { get; init; }
    /// <summary>The greeting the caller heard before the call reached this phone.</summary>
    public string? Greeting { get; init; }
    /// <summary>The extension that handed the call on to this phone.</summary>
    public string? XferBy { get; init; }
    /// <summary>Language the PBX translates this call into automatically, when it does.</summary>
    public string? TranslateAuto { get; init; }
    /// <summary>A supervisor's listen/whisper/barge call, and its mode once set.</summary>
    public bool Monitor { get; init; }
    public PhoneSsMonitorMode? MonitorMode { get; init; }
    /// <summary>Media trouble ("no_rtp_in", "mic_silent") and ICE restart in progress.</summary>
    public string? MediaIssue { get; init; }
    public bool MediaReconnecting { get; init; }
    /// <summary>Cloud-line call: the cloud's call id, the audio path, where the caller came from.</summary>
    public string? CloudCallId { get; init; }
    public CloudPathBadge? CloudPath { get; init; }
    public CloudOrigin? CloudOrigin { get; init; }
    /// <summary>P2P call: the peer's key, the path ("lan", "direct", "relay"), an unpaired caller.</summary>
    public string? PeerHex { get; init; }
    public string? PeerPath { get; init; }
    public bool PeerStranger { get; init; }
    /// <summary>The PBX offers declining this call for everybody it rings.</summary>
    public bool DeclineAllOffered { get; init; }
    /// <summary>"ext" when the call can be deflected to a colleague, "any" when also to other numbers.</summary>
    public string? Deflect { get; init; }
    /// <summary>How the call ended: SIP code and reason ("BYE", "CANCEL", "CANCEL answered elsewhere", ...).</summary>
    public int? EndCode { get; init; }
    public string? EndReason { get; init; }
    /// <summary>What placed the call ("soundcheck", "missed", ...).</summary>
    public string? Source { get; init; }

    public bool IsRinging => State == VoipCallState.Ringing && !Outgoing;
    public bool IsTalking => State is VoipCallState.Connected or VoipCallState.LocalHold or VoipCallState.RemoteHold;
    public bool IsActive => State != VoipCallState.Ended;
    /// <summary>Another phone took the ringing call.</summary>
    public bool AnsweredElsewhere => EndReason == "CANCEL answered elsewhere";
    /// <summary>Name and number on one line, as a tray or toast shows it.</summary>
    public string OneLineName => string.IsNullOrWhiteSpace(Name) || Name == Number ? Number : $"{Name} ({Number})";
}
