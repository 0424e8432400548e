namespace Garvora.UiPersonalization;

/// <summary>
/// Один элемент контракта контрола: Id (он же test id), подпись, минимальная высота,
/// доступность и признак живой области для экранного диктора.
/// </summary>
public sealed record UiElementSpec(string Id, string? Label, double MinHeight = 0, bool Enabled = true, bool LiveRegion = false);

/// <summary>
/// Контракты контролов фасада: какие элементы в каком порядке показывает каждый клиент
/// (Avalonia, WPF). Клиент рисует элементы по Id и ничего не добавляет от себя.
/// </summary>
public static class ControlContracts
{
    /// <summary>Minimum touch target of an interactive element.</summary>
    public const double Target = 44;

    /// <summary>Title as a live region, then the fix button when the problem has a fix.</summary>
    public static IReadOnlyList<UiElementSpec> Problem(PersonalizationStrings s, UiProblem problem) =>
        problem.Fix == ProblemFix.None
            ? [new("uip-problem", s.ProblemTitle[problem.Code], LiveRegion: true)]
            : [new("uip-problem", s.ProblemTitle[problem.Code], LiveRegion: true),
               new("uip-problem-fix", s.FixLabel[problem.Fix], Target)];

    /// <summary>The server's message as a live region, then the plan's action button unless it has none.</summary>
    public static IReadOnlyList<UiElementSpec> ServerProblem(FormStrings s, NativeProblemPlan plan, string message) =>
        plan.Action == NativeProblemAction.None
            ? [new("uip-server-problem", message, LiveRegion: true)]
            : [new("uip-server-problem", message, LiveRegion: true),
               new("uip-server-problem-action", s.Action[plan.Action], Target)];

    /// <summary>
    /// Preset line, reset (enabled only when customized) and its hint; with showSync also the sync
    /// switch, its state line (off unless opted in), and the problem when sync is blocked.
    /// </summary>
    public static IReadOnlyList<UiElementSpec> ViewPanel(PersonalizationStrings s, string presetLabel,
        bool customized, bool optedIn, SyncGate.State sync, bool showSync)
    {
        var list = new List<UiElementSpec>
        {
            new("uip-view-customized", string.Format(customized ? s.Customized : s.Preset, presetLabel)),
            new("uip-view-reset", s.Reset, Target, Enabled: customized),
            new("uip-view-reset-hint", s.ResetHint),
        };
        if (!showSync) return list;
        list.Add(new("uip-view-sync", s.SyncTitle, Target));
        list.Add(new("uip-view-sync-state", !optedIn ? s.SyncOff : sync switch
        {
            SyncGate.State.Ready => s.SyncReady,
            SyncGate.State.Blocked => s.SyncBlocked,
            _ => s.SyncOff,
        }, LiveRegion: true));
        if (sync is SyncGate.State.Blocked b)
            list.Add(new("uip-problem", s.ProblemTitle[b.Problem.Code], LiveRegion: true));
        return list;
    }
}
