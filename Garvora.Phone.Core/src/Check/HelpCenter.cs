using Garvora.Phone.UiModel;

namespace Garvora.Phone.Check;

/// <summary>The help page's verdict: calls don't work now, worked at the last check, work, or not checked.</summary>
public enum HelpState { NotChecked, NowWorking, WorkingBefore, Working }

/// <summary>The verdict, the row that decided it (its tag), the problem the last check found, and when it ran.</summary>
public sealed record HelpSummary(HelpState State, string? RowTag, PhoneCheckProblem? Problem, long? AtMs);

/// <summary>One verdict for the help page from its rows and the last check.</summary>
public static class HelpCenter
{
    /// <summary>
    /// A row that needs fixing now decides ("calls don't work now"); else the last check: its
    /// first problem ("worked at …") or "works"; else a row that works; else not checked.
    /// </summary>
    public static HelpSummary Summarize(IReadOnlyList<(string Tag, HelpRowResult Result)> rows, PhoneCheckRun? last, string platform)
    {
        if (rows.FirstOrDefault(r => r.Result == HelpRowResult.NeedsFix) is { Tag: { } broken })
            return new(HelpState.NowWorking, broken, null, null);
        if (last is not null)
        {
            var problem = last.Problems.Select(PhoneCheckProblem.Of).FirstOrDefault(p => p is not null);
            return last.Failed || last.Warned
                ? new(HelpState.WorkingBefore, null, problem, last.FinishedAtMs)
                : new(HelpState.Working, null, null, last.FinishedAtMs);
        }
        if (rows.FirstOrDefault(r => r.Result == HelpRowResult.NotVerified) is { Tag: { } unsure })
            return new(HelpState.NotChecked, unsure, null, null);
        return rows.Any(r => r.Result == HelpRowResult.Works) && rows.All(r => r.Result != HelpRowResult.NotRun)
            ? new(HelpState.Working, null, null, null)
            : new(HelpState.NotChecked, null, null, null);
    }
}

/// <summary>System settings pages that fix a row or a problem (ms-settings URIs, opened by SystemSettings).</summary>
public static class CheckFixes
{
    public static string? RowUri(string? rowTag) => rowTag switch
    {
        "check_internet_result" => "ms-settings:network",
        "check_mic_result" => "ms-settings:privacy-microphone",
        _ => null,
    };

    public static string? SettingsUri(PhoneCheckProblem problem) => problem.Code switch
    {
        "no_internet" or "captive_portal" => "ms-settings:network",
        "no_mic" or "mic_silent" => "ms-settings:privacy-microphone",
        "no_speaker" => "ms-settings:sound",
        "clock_skew" => "ms-settings:dateandtime",
        _ => null,
    };
}
