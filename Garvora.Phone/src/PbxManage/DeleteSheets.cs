/*
 * Builds the one-screen removal flow for a staff account. PmDeleteView is the snapshot to draw:
 * context, overview, the account, its delete effects, the current step, a busy flag and an
 * optional error key. PmDeleteActions holds the callbacks the controls invoke.
 * StaffDeleteSheetPane owns a single StackPanel, and Render rebuilds it from a view, so callers
 * re-render after every state change. The step picks the body; Queue and Gone stop after body and
 * error, while Confirm and Blocked also get the disable and hold-to-delete controls.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Error is a text key, not display text: Render passes it through SsText.T. Busy greys both the
/// disable and delete actions.
/// </summary>
internal sealed record PmDeleteView(
    Garvora.Phone.SelfServe.PhoneSsContext Ctx,
    PbxOverview Overview,
    PbxStaffOp Op,
    PbxDeleteEffects Effects,
    PbxDeleteState State,
    bool Busy = false,
    string? Error = null);

/// <summary>
/// Why receives the reason key of a greyed action, for example "pmWhyBusy".
/// </summary>
internal sealed record PmDeleteActions(
    Action Disable,
    Action Delete,
    Action Force,
    Action Web,
    Action Diag,
    Action Close,
    Action<string> Why);

/// <summary>Guided "Remove an account" — one screen. It never erases silently:
/// the sentence promises, then Delete runs the real cascade; a blocked removal
/// explains and hands off to the web editor.</summary>
internal sealed class StaffDeleteSheetPane
{
    public StaffDeleteSheetPane(PmDeleteActions a)
    {
        actions = a;
        Root = new StackPanel { Margin = new Avalonia.Thickness(16, 8, 16, 16) };
    }

    private readonly PmDeleteActions actions;

    public StackPanel Root { get; }

    /// <summary>
    /// Clears Root first, so calling Render again replaces the previous screen instead of appending
    /// to it.
    /// </summary>
    public void Render(PmDeleteView v)
    {
        Root.Children.Clear();
        var s = v.Op;
        var head = new DockPanel();
        // The same close action serves both labels; only the text changes to "done" once the
        // account is gone.
        var back = Kit.TextButton(SsText.T(v.State.Step == PbxDeleteStep.Gone ? "pmDone" : "pmCancel"), "pm_staff_delete_close", actions.Close);
        DockPanel.SetDock(back, Dock.Right);
        head.Children.Add(back);
        head.Children.Add(PmKit.Title(SsText.F("pmDelStaffTitle", ("ext", s.Extension), ("name", s.Display))));
        Root.Children.Add(head);

        var body = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        switch (v.State.Step)
        {
            case PbxDeleteStep.Confirm:
                body.Children.Add(Kit.Label(SsText.T("pmDelWhatHappens"), 0));
                foreach (var line in PbxStaffModel.EffectLines(v.Effects, s, PmKit.T))
                    body.Children.Add(Kit.Text("• " + line, "Garvora.Text.Body", 2));
                break;
            case PbxDeleteStep.Blocked:
                body.Children.Add(Kit.Label(SsText.F("pmDelUsedIn", ("ext", s.Extension)), 0));
                foreach (var u in v.State.UsedIn)
                    body.Children.Add(Kit.Text("• " + u, "Garvora.Text.Body", 2));
                body.Children.Add(Kit.Caption(SsText.T("pmErrOperatorInUse"), 6));
                break;
            case PbxDeleteStep.Queue:
                foreach (var u in v.State.UsedIn)
                    body.Children.Add(Kit.Text("• " + u, "Garvora.Text.Body", 2));
                // A null BlockedKey falls back to the generic queue-shape message.
                body.Children.Add(Kit.Text(SsText.T(v.State.BlockedKey ?? "pmErrQueueShape"), "Garvora.Text.Body", 4));
                body.Children.Add(Kit.Button(SsText.T("pmEditWeb"), false, "pm_staff_delete_web", actions.Web));
                break;
            case PbxDeleteStep.Gone:
                body.Children.Add(Kit.Text(SsText.F("pmDelDone", ("ext", s.Extension)), "Garvora.Text.Body", 0));
                // The rules-off caption appears only for a positive count; zero adds nothing.
                if (v.State.RulesOff > 0)
                    body.Children.Add(Kit.Caption(SsText.F("pmDelRulesOff", ("n", v.State.RulesOff)), 4));
                body.Children.Add(Kit.Button(SsText.T("pmDiagChainTitle"), false, "pm_staff_delete_selftest", actions.Diag));
                break;
        }
        Root.Children.Add(body.TestId("pm_staff_delete_effects"));

        if (v.Error is { } err)
            Root.Children.Add(PmKit.Error(SsText.T(err), "pm_staff_delete_error"));

        // Queue hands off to the web editor and Gone is finished, so neither shows disable or
        // delete.
        if (v.State.Step is PbxDeleteStep.Queue or PbxDeleteStep.Gone) return;
        // While busy, the reason overrides whatever PbxStaffModel would report.
        PbxElementState? offE = v.Busy ? PbxElementState.Off("pmWhyBusy") : null;
        var disable = offE ?? PbxStaffModel.State("staff.disable", v.Ctx, v.Overview);
        // Disabling is offered only on Confirm and only for an enabled account.
        if (s.Enabled && v.State.Step == PbxDeleteStep.Confirm)
            Root.Children.Add(PmKit.Action(SsText.T("pmDisableReversible"), disable,
                PhoneUiElements.Id(PhoneUiElement.PbxDeleteDisable), true, actions.Disable, actions.Why));

        // The only real act: delete (Force: unlink then delete).
        // A guarded irreversible act — hold-to-confirm is the disclosure.
        PbxElementState? offD = v.Busy ? PbxElementState.Off("pmWhyBusy") : null;
        var delE = offD ?? PbxStaffModel.State("staff.delete", v.Ctx, v.Overview);
        // In Blocked, the hold button relabels and calls Force instead of Delete.
        var hold = new PmHoldButton(SsText.T(v.State.Step == PbxDeleteStep.Blocked ? "pmDelRemoveAndDelete" : "pmDeleteForever"),
            PhoneUiElements.Id(PhoneUiElement.PbxDeleteDelete),
            v.State.Step == PbxDeleteStep.Blocked ? actions.Force : actions.Delete);
        PmKit.Grey(hold.Button, delE);
        Root.Children.Add(hold);
        // A busy reason is skipped here, so a busy screen still shows the hold hint instead of a
        // why line.
        if (!delE.IsEnabled && delE.Why is { } dw && dw != "pmWhyBusy")
            Root.Children.Add(PmKit.WhyLine(dw, actions.Why, "pm_staff_delete_why"));
        else
            Root.Children.Add(Kit.Caption(SsText.T("pmHoldToConfirm"), 2));
    }
}
