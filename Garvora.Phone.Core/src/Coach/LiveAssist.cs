using Garvora.Phone.UiModel;

namespace Garvora.Phone.Coach;

/// <summary>The states of the two chips (transcript, coach).</summary>
public sealed record LiveAssistChips(PhoneLiveAssistChipState Transcript, PhoneLiveAssistChipState Coach)
{
    public PhoneLiveAssistChipState Of(PhoneLiveAssistToggle kind) => kind == PhoneLiveAssistToggle.Transcript ? Transcript : Coach;
}

/// <summary>The audio capture for the assistant, and what went wrong when it failed.</summary>
public sealed record LiveAssistCaptureView(PhoneLiveAssistCapture State, string? Error)
{
    public static LiveAssistCaptureView Off { get; } = new(PhoneLiveAssistCapture.Off, null);

    /// <summary>The capture state the server reports: "off", "starting", "live", "failed".</summary>
    public static LiveAssistCaptureView Parse(string? state, string? error) => new(state switch
    {
        "starting" => PhoneLiveAssistCapture.Starting,
        "live" => PhoneLiveAssistCapture.Live,
        "failed" => PhoneLiveAssistCapture.Failed,
        _ => PhoneLiveAssistCapture.Off,
    }, error);
}

/// <summary>
/// One coherent reading of the live-assist state for a render: chip states, what the user wants on,
/// which groups show, the caption under the chips (a PhoneStrings key) and the capture.
/// </summary>
public sealed record LiveAssistView(
    LiveAssistChips Chips,
    bool TranscriptOn,
    bool CoachOn,
    bool TranscriptShown,
    bool CoachShown,
    string? StatusKey,
    LiveAssistCaptureView Capture);

/// <summary>A checklist point as the panel shows it.</summary>
public sealed record LiveChecklistItem(string Id, string LabelKey, bool Done);

/// <summary>Rules of the live-assist panel.</summary>
public static class LiveAssistLogic
{
    /// <summary>
    /// The view: a chip is hidden when the place does not offer the feature, waits for consent when
    /// AI is not allowed, and works otherwise. A group shows only when its chip works and is on. The
    /// caption speaks of the capture while something is on ("LaCapture" + state), and is absent
    /// otherwise.
    /// </summary>
    public static LiveAssistView View(bool transcriptOffered, bool coachOffered, bool allowed,
        bool transcriptWish, bool coachWish, LiveAssistCaptureView capture)
    {
        PhoneLiveAssistChipState Chip(bool offered) => !offered ? PhoneLiveAssistChipState.Hidden
            : allowed ? PhoneLiveAssistChipState.Enabled : PhoneLiveAssistChipState.NeedsConsent;
        var chips = new LiveAssistChips(Chip(transcriptOffered), Chip(coachOffered));
        var tOn = chips.Transcript == PhoneLiveAssistChipState.Enabled && transcriptWish;
        var cOn = chips.Coach == PhoneLiveAssistChipState.Enabled && coachWish;
        var status = (tOn || cOn) && capture.State != PhoneLiveAssistCapture.Off ? "LaCapture" + capture.State : null;
        return new LiveAssistView(chips, tOn, cOn, tOn, cOn, status, capture);
    }

    /// <summary>
    /// The checklist of the feed: the active topic's points in their order, then any other point the
    /// assistant sent; each labelled "LaCheck" + its id in PascalCase.
    /// </summary>
    public static IReadOnlyList<LiveChecklistItem> Checklist(CoachFeedState feed)
    {
        var done = feed.Items.Where(i => i.Done).Select(i => i.Id).ToHashSet();
        var points = CoachFeed.PointsOf(feed.Nudges.Active);
        var extra = feed.Items.Select(i => i.Id).Where(id => !points.Contains(id) && id.Length > 0);
        return [.. points.Concat(extra).Distinct().Select(id => new LiveChecklistItem(id, "LaCheck" + Pascal(id), done.Contains(id)))];
    }

    /// <summary>The PhoneStrings key of a topic: "LaTopic" + its id in PascalCase.</summary>
    public static string TopicKey(string topic) => "LaTopic" + Pascal(topic);

    /// <summary>The in-call coach wish as the user's screen setting holds it (the coach panel element is on).</summary>
    public static bool CoachWish(PhoneUiPrefs view) => view.Setting(PhoneUiElement.CoachPanel).On;

    /// <summary>The screen setting with the coach panel turned on or off.</summary>
    public static PhoneUiPrefs WithCoach(PhoneUiPrefs view, bool on) => view.SetToggle(PhoneUiElement.CoachPanel, on);

    private static string Pascal(string id) =>
        string.Concat(id.Split('-', '_', ' ').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}
