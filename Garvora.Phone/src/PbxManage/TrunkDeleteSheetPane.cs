/*
 * Builds the delete-trunk sheet as a StackPanel and rebuilds it from a PmTrunkDeleteView on each
 * Render call. It shows a header with cancel, an effects block, an optional error, a switch-off
 * action for enabled trunks, and a hold-to-delete button. That button's state combines busy, hub
 * permission and the delete flow. User taps go out through the PmTrunkDeleteActions callbacks.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Callbacks for the hold-to-delete trunk sheet.
/// </summary>
internal sealed record PmTrunkDeleteActions(
    Action Disable, Action<bool> Delete, Action<string> Staff, Action Close, Action<string> Why);

/// <summary>Delete-trunk sheet: effects, scoped copy, destructive force second step.</summary>
internal sealed class TrunkDeleteSheetPane(PmTrunkDeleteActions a)
{
    public StackPanel Root { get; } = new()
    {
        Margin = new Avalonia.Thickness(16, 8, 16, 16),
    };

    public void Render(PmTrunkDeleteView v)
    {
        // Clearing first means each Render replaces the whole sheet, so calling it again never
        // stacks duplicate controls.
        Root.Children.Clear();
        var t = v.Trunk;

        var head = new DockPanel();
        var cancel = Kit.TextButton(SsText.T("pmCancel"), "pm_trunk_delete_close", a.Close);
        // The dock is set before adding, so cancel sits on the right and the later title fills the
        // remaining width.
        DockPanel.SetDock(cancel, Dock.Right);
        head.Children.Add(cancel);
        head.Children.Add(PmKit.Title(SsText.F("pmDelTrunkTitle", ("name", t.Name))));
        Root.Children.Add(head);

        var block = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var f = v.Flow;
        // In the confirm step the block lists affected numbers and the only-provider warning;
        // otherwise it shows the flow headline and usage lines.
        if (f.Confirm)
        {
            if (v.Effects.Numbers.Count > 0)
            {
                block.Children.Add(Kit.Text(SsText.T("pmDelTrunkNumbers"), "Garvora.Text.Body"));
                foreach (var num in v.Effects.Numbers)
                {
                    block.Children.Add(Kit.Text("• " + num, "Garvora.Text.Body", 2));
                }
            }

            if (v.Effects.OnlyProvider)
            {
                block.Children.Add(Kit.Colored(Kit.Text(SsText.T("pmDelTrunkOnly"), "Garvora.Text.Body", 6),
                    "Garvora.Brand.Danger.Brush"));
            }
        }
        else
        {
            var headline = Kit.Text(PbxTrunkModel.FlowText(f, PmKit.T), "Garvora.Text.Body");
            block.Children.Add(f.Blocked ? Kit.Colored(headline, "Garvora.Brand.Danger.Brush") : headline);
            foreach (var u in f.Usage)
            {
                var line = "• " + PbxTrunkModel.UsageText(u, PmKit.T);
                // Copying the operator id into a local lets each button's lambda pass its own
                // usage's id to Staff.
                var op = u.OperatorId;
                if (op is not null)
                {
                    var b = Kit.TextButton(line, "pm_trunk_delete_staff_" + op, () => a.Staff(op));
                    b.HorizontalAlignment = HorizontalAlignment.Left;
                    block.Children.Add(b);
                }
                else
                {
                    block.Children.Add(Kit.Text(line, "Garvora.Text.Body", 2));
                }
            }
        }

        Root.Children.Add(block.TestId("pm_trunk_delete_effects"));

        if (v.Error is { } e)
        {
            Root.Children.Add(PmKit.Error(SsText.T(e), "pm_trunk_delete_error"));
        }

        // While busy, this single Off state overrides the hub state for both the switch-off and
        // delete buttons.
        PbxElementState? grey = v.Busy ? PbxElementState.Off("pmWhyBusy") : null;

        if (t.Enabled)
        {
            var st = grey ?? PbxHubModel.State("trunk.disable", v.Ctx, v.Overview);
            Root.Children.Add(PmKit.Action(SsText.T("pmTrkSwitchOffRev"), st,
                PhoneUiElements.Id(PhoneUiElement.TrunkBtnDisable), true, a.Disable, a.Why));
        }

        var killSt = grey ?? PbxHubModel.State("trunk.delete", v.Ctx, v.Overview);
        // A blocked flow wins over busy or hub state; outside confirm, a flow that cannot force is
        // also off, defaulting to a generic key.
        if (f.Blocked)
        {
            killSt = PbxElementState.Off(f.Key ?? "pmErrTrunkInUseConnection");
        }
        else if (!f.Confirm && !f.CanForce)
        {
            killSt = PbxElementState.Off(f.Key ?? "pmErrGeneric");
        }

        // Delete receives true only when force is possible and not blocked, matching the
        // remove-and-delete label.
        var kill = new PmHoldButton(
            SsText.T(f.CanForce && !f.Blocked ? "pmDelRemoveAndDelete" : "pmDeleteForever"),
            PhoneUiElements.Id(PhoneUiElement.TrunkBtnDelete), () => a.Delete(f.CanForce && !f.Blocked));
        PmKit.Grey(kill.Button, killSt);
        // The tooltip and help text explain a flow-based disable only, not during confirm or while
        // busy.
        if (!killSt.IsEnabled && !f.Confirm && !v.Busy)
        {
            var why = PbxTrunkModel.FlowText(f, PmKit.T);
            kill.Button.ToolTip = why;
            Avalonia.Automation.AutomationProperties.SetHelpText(kill.Button, why);
        }

        Root.Children.Add(kill);

        // Example: in the confirm step with delete off for a hub reason, a tappable why line
        // appears; when enabled, the hold caption shows instead.
        if (!killSt.IsEnabled
            && killSt.Why is { } w
            && w != "pmWhyBusy"
            && f.Confirm)
        {
            Root.Children.Add(PmKit.WhyLine(w, a.Why, "pm_trunk_delete_why"));
        }
        else if (killSt.IsEnabled)
        {
            Root.Children.Add(Kit.Caption(SsText.T("pmHoldToConfirm"), 2));
        }
    }
}
