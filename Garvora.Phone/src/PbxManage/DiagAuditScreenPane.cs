using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using CS = Garvora.Phone.Ui.SelfServe.SsText;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Everything that changed, who did it, and from where — the questions an
/// admin actually asks, in words. The audit is read the way the overview is —
/// plain sentences, filtered into seven top-level words. Read-only, and not
/// wired to the status light: the light answers "is it working now", and a
/// past change is not a present fault.
/// </summary>
internal sealed class DiagAuditScreenPane
{
    /// <summary>
    /// Segment order; the leading null is the "All" filter, labelled pmFilterAll and given the test
    /// id suffix "all".
    /// </summary>
    static readonly PbxAuditGroup?[] Groups =
    [
        null, PbxAuditGroup.Trunks, PbxAuditGroup.Directory, PbxAuditGroup.Queues,
        PbxAuditGroup.Security, PbxAuditGroup.System, PbxAuditGroup.Other,
    ];

    public const string HeaderBack = "\uF15C";

    public DiagAuditScreenPane(PmDiagActions a)
    {
        actions = a;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_diag_audit_pane");
    }

    PmDiagActions actions;
    public StackPanel Root { get; }

    public void Render(PmDiagState s)
    {
        // The pane is rebuilt from state on every render, so nothing added here survives to the
        // next one.
        Root.Children.Clear();
        // Header and caption stay visible through every state, so filters
        // and Load more remain reachable when the later pages fail.
        Root.Children.Add(PmKit.Title(CS.T("pmDiagAuditTitle")));
        var list = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmAuditList));
        Root.Children.Add(list);

        list.Children.Add(Kit.Caption(CS.T("pmAuditSection"), 0));
        list.Children.Add(
            Kit.Segmented(
                Groups,
                s.AuditGroup,
                g => CS.T(g is { } v ? PbxDiag.GroupKey(v) : "pmFilterAll"),
                actions.AuditFilter,
                "pm_diag_audit_filter",
                g => "pm_diag_audit_filter_" + (g?.ToString().ToLowerInvariant() ?? "all")));

        // Header and the filters stay up through a failure or a busy refresh,
        // so the admin can narrow or reload without losing their place.
        if (s.Audit is null)
            { if (s.AuditFailed) Failed(list); else list.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_diag_audit_loading")); return; }
        // Filtering covers only the rows already loaded, so a group can show empty while later
        // pages still hold matches; Load more is still offered below.
        var shown = PbxDiag.Filter(s.Audit, s.AuditGroup);
        if (shown.Count == 0)
            list.Children.Add(Kit.Caption(CS.T("pmAuditEmpty"), 8).TestId("pm_diag_audit_empty"));
        foreach (var r in shown)
            list.Children.Add(Row(r, s));
        // A failed later page keeps the rows already shown and adds the failure note and Retry
        // under them.
        if (s.AuditFailed) Failed(list);
        if (s.AuditNext is { })
        {
            // While an audit fetch is marked busy, the button stays visible but off, with the busy
            // reason behind Why.
            var more = s.Busy.Contains("audit") ? PbxElementState.Off("pmWhyBusy") : PbxElementState.Enabled;
            list.Children.Add(PmKit.Action(CS.T("pmAuditLoadMore"), more, "pm_diag_audit_more",
                false, actions.AuditMore, actions.Why));
        }
    }

    void Failed(StackPanel list)
    {
        // "Load more" coming back empty means the count is unknown, not that
        // it is zero — say so rather than leaving the screen looking settled.
        list.Children.Add(Kit.Caption(CS.T("pmWhyUnknown"), 8).TestId("pm_diag_audit_failed"));
        // Retry goes through the same action as Load more.
        list.Children.Add(Kit.TextButton(CS.T("pmRetry"), "pm_diag_audit_retry", actions.AuditMore));
    }

    // One event. The line reads the way it happened — who, when, where, and
    // every setting it touched — and the actor is named, not shown as an id.
    static Control Row(PbxAuditRow r, PmDiagState s)
    {
        var row = new IdStack { Margin = new Thickness(0, 6, 0, 6), Focusable = true }.TestId("pm_diag_audit_row_" + r.Id);
        var actor = PbxDiag.Actor(r, PmKit.T);
        var head = PbxDiag.Stamp(r.At, s.Overview, s.Now) + " · " + actor;
        var line = Kit.Text(head, "Garvora.Text.Body", 0);
        line.FontWeight = FontWeights.SemiBold;
        row.Children.Add(line);

        var detail = new System.Collections.Generic.List<string>();
        var via = PbxDiag.Via(r, PmKit.T);
        if (via != null) detail.Add(via);
        detail.Add(CS.T(PbxDiag.GroupKey(r.Group)));
        if (r.Objects.Count > 0) detail.Add(string.Join(", ", r.Objects));
        row.Children.Add(Kit.Caption(string.Join(" · ", detail), 0));

        foreach (var ch in r.Changes)
            row.Children.Add(new TextBlock { Text = PbxDiag.ChangeText(ch, PmKit.T), TextWrapping = TextWrapping.Wrap });
        // More counts changes beyond those listed, shown as a number rather than as lines.
        if (r.More > 0)
            row.Children.Add(Kit.Caption(CS.F("pmAuditMore", ("n", r.More)), 0));
        if (r.Note is { } note)
            row.Children.Add(Kit.Caption(note, 0));
        // The spoken name covers only the head and the detail line; change lines and the note are
        // left to the children.
        AutomationProperties.SetName(row, head + ", " + string.Join(", ", detail));
        return row;
    }
}
