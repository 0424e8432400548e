using Garvora.Phone.Board;
using Garvora.Phone.Calls;
using Garvora.Phone.Ring;

namespace Garvora.Phone.Calllog;

/// <summary>Which ended calls are missed calls worth a notice, and how the notice reads.</summary>
public static partial class MissedCallRules
{
    /// <summary>
    /// An ended incoming call nobody answered here: not taken elsewhere, not declined here (486/603),
    /// not picked up by itself, and not a supervisor's monitor leg (named through <paramref name="t"/>).
    /// </summary>
    public static bool Candidate(PhoneCallView c, Func<string, string> t) =>
        !c.Outgoing && c.ConnectedAt is null && !c.AnsweredElsewhere && !c.Monitor && c.AutoAnswered is null
        && c.EndCode is not (486 or 603) && !MonitorText.IsMonitorName(c.Name, t);

    /// <summary>
    /// The call is missed for good: nothing is known of it (null), or the caller gave up or reached
    /// voicemail — not when a colleague or the AI secretary took it.
    /// </summary>
    public static bool Confirmed(RingOutcome? outcome) =>
        outcome?.Kind is null or RingOutcomeKind.CallerGone or RingOutcomeKind.Voicemail;

    /// <summary>The number to call back; null for a call without a dialable number.</summary>
    public static string? Number(PhoneCallView c) => LogPeer.IsPhoneLike(c.Number) ? c.Number : null;

    /// <summary>The notice's first line: the name, else the number.</summary>
    public static string Title(string? name, string number) =>
        string.IsNullOrWhiteSpace(name) || name == number ? number : name!;

    /// <summary>The second line: the number under a name; null when the title is the number.</summary>
    public static string? Text(string? name, string number) => Title(name, number) == number ? null : number;

    /// <summary>Two spellings of one number.</summary>
    public static bool SameNumber(string? a, string? b) =>
        LocalLogMerge.PeerKey(a) is { } k && k == LocalLogMerge.PeerKey(b);
}
