/*
 * Rebuilds the trunk card from a PmTrunkCardView on every Render by clearing Root and stacking
 * cards in a fixed order: state and test tools, numbers summary, inbound and outbound rules,
 * auto-translate switch, connection details, diagnostics and danger zone. Each control's enabled
 * state comes from Busy, which marks an in-flight operation key, or else from the State lookup
 * keyed by names such as "trunk.register". Every user action is routed back through the actions
 * object given to the constructor. The only state kept between renders is the test-call number
 * box, so typed digits survive a rebuild.
 */
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using static Garvora.Phone.Manage.Pbx.PbxHubModel;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Trunk card: state and test tools, numbers, inbound rules, outbound rules, danger zone.</summary>
internal sealed class TrunkCardScreenPane(PmTrunkCardActions actions)
{
    public const string HeaderBack = "\uF15C";

    /// <summary>The pane content.</summary>
    public StackPanel Root { get; } = new IdStack
    {
        Margin = new(16, 8, 16, 16),
    }.TestId("pm_trunk_card");

    /// <summary>
    /// The test-call number box from the latest render, or null when that box is not shown; Render
    /// reads it first to carry typed text into the new box.
    /// </summary>
    private WpfTextBox? _callNumber;

    /// <summary>Rebuild from a view.</summary>
    public void Render(PmTrunkCardView v)
    {
        // Read before Clear and before the reset below, otherwise any re-render, such as a busy
        // flag changing, would wipe what the user typed.
        var carry = _callNumber?.Text;
        Root.Children.Clear();
        var t = v.Trunk;

        Root.Children.Add(PmKit.Title(t.Name));
        if (v.Message is { } m)
        {
            Root.Children.Add(Kit.Caption(m, 4).TestId("pm_trunk_card_message"));
        }

        if (v.Error is { } er)
        {
            Root.Children.Add(PmKit.Error(SsText.T(er), "pm_trunk_card_error"));
        }

        var state = new StackPanel();
        state.Children.Add(Kit.Label(SsText.T("pmTrkState")));
        state.Children.Add(PmKit.DotLine(v.Status.Level, PbxTrunkModel.StatusText(v.Status, PmKit.T)));
        // Never leave red unexplained.
        if (v.Status.Stopped)
        {
            state.Children.Add(Kit.Caption(SsText.T("pmTrkErrStopped"), 2));
        }

        if (v.Probe is { } ok)
        {
            state.Children.Add(Kit.Caption(SsText.T(ok ? "pmTrkProbeOk" : "pmTrkFixServer"), 2).TestId("pm_trunk_probe_result"));
        }

        if (t.MaxCalls is { } max)
        {
            state.Children.Add(Kit.Caption(SsText.T("pmTrkFMaxCalls") + ": " + max, 2));
        }

        // While "register" is in v.Busy the action is shown off with the pmWhyBusy reason, taking
        // precedence over the State lookup.
        var reg = Busy(v, "register") ?? State("trunk.register", v.Ctx, v.Overview);
        state.Children.Add(
            PmKit.Action(
                SsText.T("pmTrkRetryReg"),
                PbxTrunkModel.RegisterState(reg, t),
                PhoneUiElements.Id(PhoneUiElement.TrunkRegister),
                false,
                actions.Register,
                actions.Why));
        var probe = Busy(v, "test") ?? State("trunk.test", v.Ctx, v.Overview);
        state.Children.Add(
            PmKit.Action(
                SsText.T("pmTrkProbe"),
                probe,
                PhoneUiElements.Id(PhoneUiElement.TrunkProbe),
                false,
                actions.Probe,
                actions.Why));
        var call = Busy(v, "call") ?? State("trunk.testCall", v.Ctx, v.Overview);
        state.Children.Add(
            PmKit.Action(
                SsText.T("pmTrkTestCall"),
                call,
                PhoneUiElements.Id(PhoneUiElement.TrunkTestCall),
                false,
                () => actions.CallAsk(true),
                actions.Why));
        // Cleared so a box from the previous render is not kept when the prompt is hidden; CallBox
        // sets it again when the box is rebuilt.
        _callNumber = null;
        // The box appears only when asked for and a test call is allowed; if "call" becomes busy
        // the box is hidden, _callNumber stays null, and the following render has nothing to
        // carry.
        if (v.CallAsk && call.IsEnabled)
        {
            state.Children.Add(CallBox(carry));
        }

        Root.Children.Add(Kit.Card(state).TestId("pm_trunk_state"));

        // "What rings to this trunk" summary.
        var lines = v.Canon.LinesOf(t.Id);
        var goes = PbxTrunkModel.GoesTo(v.Overview);
        // At most three lines are listed while the title shows the full count, so with five lines
        // the title ends in "· 5" and only the first three appear.
        var low = lines.Count == 0
            ? SsText.T("pmNumEmpty")
            : string.Join(
                "\n",
                lines.Take(3).Select(l => l.Number + " · " + PbxTrunkModel.LineState(l, goes, PmKit.T)));
        Root.Children.Add(Row(Kit.NavRow(SsText.T("pmTrunkNumbersTitle") + " · " + lines.Count, low, "pm_trunk_numbers", actions.Numbers)));

        // Inbound and outbound rules.
        var use = v.Canon.Use(t.Id);
        Root.Children.Add(
            Row(
                Kit.NavRow(
                    SsText.T(K.PmTrunkInboundTitle),
                    use.InboundRules.Count > 0
                        ? string.Join(", ", use.InboundRules)
                        : SsText.T("pmNumNowhere"),
                    "pm_trunk_inbound",
                    actions.Inbound)));
        Root.Children.Add(Row(Kit.NavRow(SsText.T(K.PmTrunkOutTitle), PbxTrunkModel.OutboundText(use, PmKit.T), "pm_trunk_outbound", actions.Outbound)));

        // Auto-translate switch.
        var toggle = Busy(v, "toggle") ?? State("trunk.autoTranslate", v.Ctx, v.Overview);
        var switches = new StackPanel();
        var langKey = t.AutoTranslateOn && t.AutoTranslateLang is { } lang
            ? SsText.T("pmTrkCallerLang") + ": " + lang
            : null;
        var sw = Kit.Switch(SsText.T("pmTrkAutoTranslate"), langKey, t.AutoTranslateOn, PhoneUiElements.Id(PhoneUiElement.TrunkAutoTranslate), actions.AutoTranslate);
        AutomationProperties.SetItemStatus(sw, SsText.T(t.AutoTranslateOn ? "pmOn" : "pmOff"));
        PmKit.Grey(sw, toggle);
        switches.Children.Add(sw);
        // A reason line is added only for non-busy reasons; the pmWhyBusy state is left
        // unexplained.
        if (!toggle.IsEnabled && toggle.Why is {} why && why != "pmWhyBusy")
        {
            switches.Children.Add(PmKit.WhyLine(why, actions.Why, "pm_trunk_auto_translate_why"));
        }

        Root.Children.Add(Kit.Card(switches));

        // Connection details for support.
        Root.Children.Add(
            Row(
                Kit.NavRow(
                    SsText.T("pmTrunkEditTitle"),
                    PbxTrunkModel.CredentialsText(t, PmKit.T),
                    "pm_trunk_creds",
                    actions.Edit)));

        Root.Children.Add(
            Row(
                Kit.NavRow(
                    SsText.T("pmTrunkDiagTitle"),
                    SsText.T("pmTrkSupportReport"),
                    "pm_trunk_diag",
                    actions.Diag)));

        // Danger zone.
        var danger = new StackPanel();
        danger.Children.Add(Kit.Colored(Kit.Label(SsText.T("pmDangerZone")), "Garvora.Brand.Danger.Brush"));
        var toggleState = Busy(v, "toggle") ?? State("trunk.disable", v.Ctx, v.Overview);
        danger.Children.Add(
            PmKit.Action(
                SsText.T(t.Enabled ? "pmTrkSwitchOffRev" : "pmTrkSwitchOn"),
                toggleState,
                PhoneUiElements.Id(PhoneUiElement.TrunkToggle),
                false,
                () => actions.SetEnabled(!t.Enabled),
                actions.Why));
        // Unlike the other actions, delete has no Busy override and takes its state straight from
        // the lookup.
        var delete = State("trunk.delete", v.Ctx, v.Overview);
        var deleteControl = PmKit.Action(
            SsText.T("pmDeleteForever"),
            delete,
            PhoneUiElements.Id(PhoneUiElement.TrunkDelete),
            false,
            actions.Delete,
            actions.Why);
        // PmKit.Action returns a Control, so the danger foreground is applied only when the result
        // is a Button.
        if (deleteControl is Button deleteButton)
        {
            deleteButton.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        }

        danger.Children.Add(deleteControl);
        Root.Children.Add(Kit.Card(danger).TestId("pm_trunk_danger"));
    }

    /// <summary>
    /// Builds the number field with Next and Cancel and registers the field in _callNumber; Next is
    /// enabled only while NumberOk accepts the text, and Enter submits the same as Next.
    /// </summary>
    private StackPanel CallBox(string? typed)
    {
        var sp = new IdStack
        {
            Margin = new(0, 6, 0, 0),
        }.TestId("pm_trunk_test_call");
        sp.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPhoneNumber")));
        var box = PmKit.Field(typed, "pm_trunk_test_call_number", 24);
        AutomationProperties.SetName(box, SsText.T("pmFieldPhoneNumber"));
        _callNumber = box;
        sp.Children.Add(box);
        var row = new WrapPanel();
        var go = Kit.Button(
            SsText.T("pmNext"),
            true,
            "pm_trunk_test_call_go",
            () => actions.TestCall(box.Text ?? ""));
        go.Margin = new(0, 6, 8, 0);
        // Set once here as well, because carried-over text raises no TextChanged, so a valid
        // carried number enables Next straight away.
        go.IsEnabled = PbxTrunkModel.NumberOk(box.Text ?? "");
        box.TextChanged += (_, _) => go.IsEnabled = PbxTrunkModel.NumberOk(box.Text ?? "");
        box.KeyDown += (_, e) =>
        {
            // Enter is ignored while Next is disabled, so an invalid number cannot be submitted
            // from the keyboard.
            if (e.Key == Key.Enter && go.IsEnabled)
            {
                actions.TestCall(box.Text ?? "");
            }
        };
        var cancel = Kit.TextButton(SsText.T("pmCancel"), "pm_trunk_test_call_cancel", () => actions.CallAsk(false));
        row.Children.Add(go);
        row.Children.Add(cancel);
        sp.Children.Add(row);
        // Focus waits for Loaded because the box is not yet attached to the visual tree when
        // CallBox returns.
        box.Loaded += (_, _) => box.Focus();
        return sp;
    }

    /// <summary>
    /// Returns null when the key is not in flight so the caller's ?? falls through to the State
    /// lookup.
    /// </summary>
    private static PbxElementState? Busy(PmTrunkCardView v, string key)
        => v.Busy.Contains(key) ? PbxElementState.Off("pmWhyBusy") : null;

    /// <summary>
    /// Gives each navigation row a 6-unit top gap and returns it as a Control for adding to Root.
    /// </summary>
    private static Control Row(Button nav)
    {
        nav.Margin = new(0, 6, 0, 0);
        return nav;
    }
}
