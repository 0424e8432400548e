using Garvora.Phone.Calls;

namespace Garvora.Phone.UiModel;

/// <summary>
/// What the caller dossier's bottom bar is built from: the call's state ("ringing", "talking",
/// "missed", "taken", "ended", "none"), a locked screen, whether the call can be deflected, a task
/// can be made, whether the number is an outside one to call back, and who answered it elsewhere.
/// </summary>
public sealed record DossierBarInput(string Call, bool Locked = false, bool CanDeflect = false, bool CanTask = false,
    bool External = false, string? AnsweredBy = null);

/// <summary>The bar's state, its action ids in order, and the name its label shows.</summary>
public sealed record DossierBarState(string State, IReadOnlyList<string> Actions, string? LabelName = null)
{
    public bool Equals(DossierBarState? other) =>
        other is not null && State == other.State && LabelName == other.LabelName && Actions.SequenceEqual(other.Actions);

    public override int GetHashCode() => HashCode.Combine(State, LabelName, Actions.Count);
}

/// <summary>The dossier bar: the call's state and the buttons it offers.</summary>
public static class DossierBar
{
    /// <summary>The state of a live call, else of the ended one.</summary>
    public static string CallOf(PhoneCallView? live, PhoneCallView? ended) =>
        live is not null
            ? live.IsRinging ? "ringing" : live.IsActive ? "talking" : "ended"
            : ended is null ? "none"
            : ended.AnsweredElsewhere ? "taken"
            : !ended.Outgoing && ended.ConnectedAt is null ? "missed"
            : "ended";

    public static DossierBarState Of(DossierBarInput input)
    {
        var after = new List<string>();
        if (input.External) after.Add("dossier_bar_call_back");
        if (input.CanTask) after.Add("dossier_bar_task");
        return input.Call switch
        {
            "ringing" when input.Locked => new("locked", ["dossier_bar_locked"]),
            "ringing" => new("ringing", input.CanDeflect
                ? ["call_decline", "call_deflect", "call_answer"] : ["call_decline", "call_answer"]),
            "talking" => new("talking", ["dossier_bar_timer", "dossier_bar_mic", "dossier_bar_speaker", "dossier_bar_end"]),
            "missed" => new("missed", ["dossier_bar_missed", .. after]),
            "taken" => new("taken", ["dossier_bar_taken", .. after], input.AnsweredBy),
            "ended" => new("ended", after),
            _ => new("none", []),
        };
    }
}
