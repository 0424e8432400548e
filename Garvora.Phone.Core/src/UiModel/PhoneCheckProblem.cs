/*
 * A fixed catalogue of connection-check problems, each mapping a problem code to the string keys
 * of its title and its fix, looked up by code through Of.
 */
namespace Garvora.Phone.UiModel;

/// <summary>A problem the connection check can find: its code, title and fix (PhoneStrings keys).</summary>
public sealed record PhoneCheckProblem(string Code, string TitleKey, string FixKey)
{
    /// <summary>
    /// Built once when the type is first used; ToDictionary throws on a repeated Code, so every
    /// code must be unique. The ordinal comparer matches codes exactly and case-sensitively:
    /// "No_Internet" finds nothing. Of returns null for an unknown code. Some entries borrow title
    /// keys from elsewhere, such as "ChkNetNone" and "CqMicSilent".
    /// </summary>
    private static readonly Dictionary<string, PhoneCheckProblem> All = new[]
    {
        new PhoneCheckProblem("no_internet", "ChkNetNone", "ChkProbNoInternetFix"),
        new PhoneCheckProblem("captive_portal", "ChkProbCaptive", "ChkProbCaptiveFix"),
        new PhoneCheckProblem("clock_skew", "ChkProbClock", "ChkProbClockFix"),
        new PhoneCheckProblem("pbx_offline", "ChkProbPbxOffline", "ChkProbPbxOfflineFix"),
        new PhoneCheckProblem("register_denied", "ChkProbRegisterDenied", "ChkProbRegisterDeniedFix"),
        new PhoneCheckProblem("signaling_fallback", "ChkProbFallback", "ChkProbFallbackFix"),
        new PhoneCheckProblem("no_mic", "ChkProbNoMic", "ChkProbNoMicFix"),
        new PhoneCheckProblem("mic_silent", "CqMicSilent", "ChkProbMicSilentFix"),
        new PhoneCheckProblem("no_speaker", "ChkProbNoSpeaker", "ChkProbNoSpeakerFix"),
        new PhoneCheckProblem("relay_blocked", "ChkProbRelayBlocked", "ChkProbRelayBlockedFix"),
        new PhoneCheckProblem("poor_quality", "ChkProbQuality", "ChkProbQualityFix"),
        new PhoneCheckProblem("one_way_audio", "ChkProbOneWay", "ChkProbOneWayFix"),
        new PhoneCheckProblem("not_in_ring_plan", "ChkProbNotInRingPlan", "ChkProbNotInRingPlanFix"),
    }.ToDictionary(p => p.Code, StringComparer.Ordinal);

    /// <summary>The problem of a code; null for a code the catalogue does not know.</summary>
    public static PhoneCheckProblem? Of(string code) => All.GetValueOrDefault(code);
}
