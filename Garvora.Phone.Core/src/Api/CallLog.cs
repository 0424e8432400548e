namespace Garvora.Phone.Api;

/// <summary>One party of a PBX call: an extension, an outside number, or a named service.</summary>
public sealed record PhonePbxParty(string? Number = null, string? Extension = null, string? Name = null, string? Kind = null);

/// <summary>
/// A row of the PBX call log: who called whom on which line, how it ended, and the call's
/// timings. <see cref="Direction"/> is <c>inbound</c>, <c>outbound</c> or <c>internal</c>.
/// </summary>
public sealed record PhonePbxLogEntry
{
    public string CallId { get; init; } = "";
    /// <summary>The call this row was transferred from, when it is a transfer leg.</summary>
    public string? TransferOf { get; init; }
    public string Direction { get; init; } = "inbound";
    public PhonePbxParty From { get; init; } = new();
    public PhonePbxParty To { get; init; } = new();
    public string? PeerNumber { get; init; }
    public string? PeerName { get; init; }
    public long? StartedAtMs { get; init; }
    public int DurationSec { get; init; }
    public int RingSec { get; init; }
    public int TalkSec { get; init; }
    public bool IsMissed { get; init; }
    public bool Recorded { get; init; }
    public PhonePbxParty? AnsweredBy { get; init; }
    /// <summary>The colleague's name when a colleague answered in the user's place.</summary>
    public string? AnsweredByColleague { get; init; }
    public PhonePbxParty? TransferredTo { get; init; }
    public PhonePbxParty? TransferredBy { get; init; }
    /// <summary>Who hung up: <c>caller</c>, <c>callee</c>, <c>system</c>.</summary>
    public string? HangupBy { get; init; }
    /// <summary>A special outcome (voicemail, queue timeout…) by its code.</summary>
    public string? Special { get; init; }
    public string? LineLabel { get; init; }
    public string? LineNumber { get; init; }
    public string? TrunkName { get; init; }
    /// <summary>The PBX's own reference of the call, for its recording and transcript.</summary>
    public string? PaRef { get; init; }
    /// <summary>How the call went, step by step.</summary>
    public IReadOnlyList<PhonePbxStep> Steps { get; init; } = [];
    /// <summary>The PBX has not reported the whole call yet.</summary>
    public bool Incomplete { get; init; }
    /// <summary>The recording kept on the PBX, and until when.</summary>
    public PhoneRecLocal? RecLocal { get; init; }
}

/// <summary>
/// One step of a call's route: <c>ring</c>, <c>answer</c>, <c>transfer</c>, <c>queue</c>,
/// <c>voicemail</c>, <c>hangup</c> or <c>ivr</c>, when, who, the parties it reached, and its result.
/// </summary>
public sealed record PhonePbxStep(string Kind, long? AtMs = null, PhonePbxParty? Party = null,
    IReadOnlyList<PhonePbxParty>? Targets = null, string? Result = null);

/// <summary>A call recording the PBX keeps itself, until <paramref name="UntilMs"/> (null: no end set).</summary>
public sealed record PhoneRecLocal(long? UntilMs);

/// <summary>One page of the call log, newest first; <see cref="NextBefore"/> asks for the next older page, null on the last;
/// <paramref name="NoExtension"/> when the user has no work number in the place.</summary>
public sealed record PhonePbxLogPage(IReadOnlyList<PhonePbxLogEntry> Items, long? NextBefore, bool NoExtension = false);

/// <summary>
/// An open callback or callback task: the number to call back, when it was missed, its line, how
/// many attempts remain, its status (<c>new</c>, <c>done</c>, <c>gaveup</c>, <c>cancelled</c>) and,
/// for a task, who holds it and what it asks.
/// </summary>
public sealed record PhoneCallback
{
    public string Id { get; init; } = "";
    public string Phone { get; init; } = "";
    public string? Name { get; init; }
    public string Status { get; init; } = "new";
    /// <summary>The revision an edit of the task refers to.</summary>
    public long Rev { get; init; }
    /// <summary><c>missed</c> for a missed-call callback, <c>task</c> for a callback task.</summary>
    public string Source { get; init; } = "missed";
    public long MissedAtMs { get; init; }
    public long? LastMissedAtMs { get; init; }
    public string? LineLabel { get; init; }
    public int Attempts { get; init; }
    public string? Comment { get; init; }
    /// <summary>The sub of the colleague the task is assigned to.</summary>
    public string? Assignee { get; init; }
    public string? AssigneeName { get; init; }
    public long? DueAtMs { get; init; }
    public long? CreatedAtMs { get; init; }
    public string? CreatedBy { get; init; }
    /// <summary>The call the task was made from.</summary>
    public string? CallId { get; init; }
    /// <summary>What the assistant prepared for the task; null while nothing was prepared.</summary>
    public PhoneCallbackPreparation? Preparation { get; init; }
}

/// <summary>
/// The assistant's preparation of a task: <c>pending</c>, <c>done</c> or <c>failed</c>, and the
/// callback wish it heard in the call, if any.
/// </summary>
public sealed record PhoneCallbackPreparation(string State, string? CallbackWish = null, bool AiFilled = false);

/// <summary>A call of the user's own record (<c>record/my</c>).</summary>
public sealed record PhoneRecordCall(string CallId, string? PeerNumber, string? PeerName, long? StartedAtMs, string? LineLabel);

/// <summary>The user's own record of recent calls.</summary>
public sealed record PhoneMyRecord(IReadOnlyList<PhoneRecordCall> CallList);
