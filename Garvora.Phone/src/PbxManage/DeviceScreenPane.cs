/*
 * Builds the device detail screen of the PBX management area as a vertical stack of cards,
 * refilled from one PmDeviceView on each Render call. Wording and PbxLevel colours come from
 * PbxDeviceModel and PmKit helpers; the pane only lays them out and tags each block with a test
 * id. Every button (check, retry, new password or re-enable, disconnect, copy, explain why)
 * forwards to the PmDeviceActions delegates passed to the constructor. Root is created once and
 * reused, so a host can keep the same control and call Render again whenever the view changes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.PbxManage;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Theme;
using static Garvora.Phone.Ui.PbxManage.PmKit;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Sezione dettaglio apparecchio. L'app dice / Il PBX vede / Verdetto, registrazione,
/// notifica di chiamata (e card "sveglia" quando c'è dato), permessi, stabilità degli ultimi
/// giorni, ultimi tentativi e azioni (verifica, nuova password o riattiva, scollega). Solo
/// rendering dello stato piatto. Nel titolo "Dispositivo" non compare.</summary>
internal sealed class DeviceScreenPane
{
    public const string HeaderBack = "\uF15C";

    /// <summary>
    /// Holds the callbacks for every button; RetryLine, OneTimeBlock and Line read it, which is why
    /// they are instance methods.
    /// </summary>
    private readonly PmDeviceActions _a;

    /// <summary>
    /// Created once per pane and only emptied and refilled by Render, so a parent that holds this
    /// panel keeps a valid reference across renders.
    /// </summary>
    public StackPanel Root { get; } = new IdStack
    {
        Margin = new Thickness(16, 8, 16, 16),
    }.TestId(PhoneUiElement.PmDeviceView.Id());

    public DeviceScreenPane(PmDeviceActions actions) => _a = actions;

    /// <summary>Titolo: "Android · 1234". "Dispositivo" non compare.</summary>
    public static string TitleOf(PbxStaffOp op, PbxDeviceRef d)
        => (d.Legacy ? SsText.T("pmKindApp") : d.Label ?? PmKit.Platform(d.Platform)) + " · " + op.Extension;

    public void Render(PmDeviceView v)
    {
        // Without the clear, each render would add a second copy of every card under the previous
        // ones.
        Root.Children.Clear();
        var t = PmKit.T;
        // A single timestamp is passed to every time-based helper below, so ages and relative
        // times across all cards agree within one render.
        var now = DateTimeOffset.UtcNow;
        var device = v.Device;
        var report = v.Report;

        var head = new StackPanel();
        head.Children.Add(Title(TitleOf(v.Op, device)));
        // Null parts are dropped before joining. For example, model "Pixel 7", no OS version and
        // app "2.3" give "Pixel 7 · Garvora Phone 2.3". With no report the string is empty and the
        // caption below is skipped.
        var model = string.Join(" · ", new[] { report?.OsModel, report?.OsVersion, report?.AppVersion is { } ver ? "Garvora Phone " + ver : null }.Where(x => x is not null));
        if (model.Length > 0) head.Children.Add(Kit.Caption(model, 2).TestId("pm_device_model"));
        head.Children.Add(Kit.Caption(v.Op.Display, 2));
        Root.Children.Add(head);

        // The placeholder replaces the body only while neither a report nor stability data has
        // arrived. A later reload with v.Loading set keeps showing the previous cards instead of
        // blanking the screen. The header stays visible in both cases.
        if (v.Loading && report is null && v.Stability is null)
        {
            Root.Children.Add(Kit.Caption(SsText.T("pmLoading"), 12).TestId("pm_device_loading"));
            return;
        }
        // Message, error and one-time credentials are independent of each other and appear above
        // the verdict card in this order.
        if (v.Message is not null) Root.Children.Add(Kit.Caption(v.Message, 8).TestId("pm_device_message"));
        if (v.Error is not null) Root.Children.Add(Error(v.Error, "pm_device_error"));
        if (v.OneTime is { } once) Root.Children.Add(OneTimeBlock(once));

        // Phone view, PBX view and verdict come from one Verdict call and appear as three aligned
        // rows in a single card.
        var verdict = PbxDeviceModel.Verdict(device, report, v.Stability, t, v.Zone, now);
        var verdictBody = new StackPanel();
        verdictBody.Children.Add(Fact(SsText.T("pmDevPhoneSays"), verdict.PhoneSays, "pm_device_phone_says"));
        verdictBody.Children.Add(Fact(SsText.T("pmDevPbxSees"), verdict.PbxSees, "pm_device_pbx_sees"));
        verdictBody.Children.Add(Fact(SsText.T("pmDevVerdict"), verdict.Verdict, "pm_device_verdict_line"));
        // When the report fetch failed, the verdict is still shown from whatever data exists, with
        // a retry link added under it.
        if (v.ReportFailed) verdictBody.Children.Add(RetryLine("pm_device_report_retry"));
        Root.Children.Add(Kit.Card(verdictBody).TestId("pm_device_verdict"));

        // The empty title with label false leaves only the dot line in this card.
        Root.Children.Add(Info("", PbxDeviceModel.Registration(device, report, v.Stability, t, v.Zone, now), "pm_device_reg", label: false));
        // The push state is computed only for app devices. Other devices get a fixed gray "not an
        // app" line.
        Root.Children.Add(Info(SsText.T("pmDevPush"),
            device.App ? PbxDeviceModel.PushLine(v.Push, t) : new(SsText.T("pmWhyNotApp"), PbxLevel.Gray),
            "pm_device_push"));
        // Carta "sveglia": solo per l'app e solo quando c'è dato.
        if (device.App &&
            PbxDeviceModel.WakeView(device, report, v.Push, t, now, age =>
                PbxDeviceModel.WakeAge(age, GarvoraLanguage.Current)) is { } wake)
            Root.Children.Add(WakeBlock(wake).TestId(PhoneUiElement.PmDeviceWake.Id()));

        var perms = new StackPanel();
        perms.Children.Add(Kit.Label(SsText.T("pmDevPermissions")));
        // Non-app devices get one gray line here, with no permission rows and no network caption.
        if (!device.App)
        {
            perms.Children.Add(DotLine(PbxLevel.Gray, SsText.T("pmWhyNotApp")));
        }
        else
        {
            foreach (var (perm, granted) in PbxDeviceModel.Permissions(report, v.Push))
            {
                // Each permission is tri-state. Null gives gray and "unknown", true gives green
                // and "ok", false gives red and "disabled". The per-permission test id keeps each
                // row addressable.
                var state = granted is null ? "pmWhyUnknown" : granted is true ? "pmDevHealthOk" : "pmStateDisabled";
                perms.Children.Add(DotLine(granted is null ? PbxLevel.Gray : granted is true ? PbxLevel.Green : PbxLevel.Red,
                    SsText.T(perm) + ": " + SsText.T(state)).TestId("pm_device_perm_" + perm));
            }
            // The network caption is added only when NetworkText returns text; for example, it is
            // skipped when there is no report to read it from.
            if (PbxDeviceModel.NetworkText(report, t) is { } net)
                perms.Children.Add(Kit.Caption(net, 4).TestId("pm_device_network"));
        }
        Root.Children.Add(Kit.Card(perms).TestId("pm_device_perms"));

        var stability = new StackPanel();
        stability.Children.Add(Kit.Label(SsText.T("pmDevStability")));
        var line = PbxDeviceModel.StabilityLine(v.Stability, t);
        stability.Children.Add(DotLine(line.Level, line.Text).TestId("pm_device_stability_line"));
        // A null history counts as empty. Event rows are dimmed to 0.85 so they read as detail
        // under the summary line.
        foreach (var ev in v.History ?? Array.Empty<PbxDeviceRegEvent>())
        {
            var item = PbxDeviceModel.EventLine(ev, t, v.Zone, now);
            var row = DotLine(item.Level, item.Text);
            row.Opacity = 0.85;
            stability.Children.Add(row);
        }
        Root.Children.Add(Kit.Card(stability).TestId("pm_device_stability"));

        var runs = new StackPanel();
        runs.Children.Add(Kit.Label(SsText.T("pmDevRuns")));
        // A missing report and an empty run list both lead to the empty caption. Its key depends
        // on the device kind, so app devices say "empty" and the others say "not an app".
        var items = report?.Runs ?? Array.Empty<PbxDeviceRun>();
        if (items.Count == 0)
            runs.Children.Add(Kit.Caption(SsText.T(device.App ? "pmDevEmpty" : "pmWhyNotApp"), 4)
                .TestId("pm_device_runs_empty"));
        foreach (var x in items)
        {
            var item = PbxDeviceModel.RunLine(x, t, v.Zone, now);
            runs.Children.Add(DotLine(item.Level, item.Text));
        }
        Root.Children.Add(Kit.Card(runs).TestId("pm_device_runs"));

        var actions = new StackPanel();
        // DiagState combines phase, busy flag, context and overview to decide how the check button
        // behaves. The label switches to "waiting" while a check is pending.
        var diag = PbxDeviceModel.DiagState(device, report, v.Phase, v.Busy, v.Ctx, v.Overview);
        var diagLabel = v.Phase == PbxDiagPhase.Waiting ? SsText.T("pmDevWaiting") : SsText.T("pmDevCheck");
        actions.Children.Add(PmKit.Action(diagLabel, diag, PhoneUiElement.PmDeviceDiag.Id(), true, _a.Diag, _a.Why));
        actions.Children.Add(Kit.Caption(SsText.T("pmDevCheckHint"), 2));
        // The timeout error sits under the hint, inside the actions card, rather than at the top
        // of the screen.
        if (v.Phase == PbxDiagPhase.TimedOut)
            actions.Children.Add(Error(SsText.T("pmDevTimeout"), "pm_device_diag_timeout"));

        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // One button serves two cases with the same ResetPassword action. Enabled devices read
        // "new password", and disabled ones read "enable back".
        var reset = PbxDeviceModel.ActionState("device.resetPassword", v.Busy, v.Ctx, v.Overview);
        buttons.Children.Add(PmKit.Action(SsText.T(device.Enabled ? "pmNewPassword" : "pmEnableBack"), reset,
            PhoneUiElement.PmDeviceReset.Id(), primary: false, act: _a.ResetPassword, why: _a.Why));
        // Disconnect is offered only while the device is enabled.
        if (device.Enabled)
        {
            var revoke = PbxDeviceModel.ActionState("device.revoke", v.Busy, v.Ctx, v.Overview);
            var control = PmKit.Action(SsText.T("pmDevDisconnect"), revoke, PhoneUiElement.PmDeviceRevoke.Id(),
                primary: false, act: _a.Revoke, why: _a.Why);
            // The danger foreground is set by resource key only when Action returns a Button. Any
            // other control is added unchanged.
            if (control is Button b)
                WpfCompat.SetResourceReference(b, TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            buttons.Children.Add(control);
        }
        actions.Children.Add(buttons);
        Root.Children.Add(Kit.Card(actions).TestId("pm_device_actions"));
    }

    /// <summary>
    /// The key column has a fixed width of 130, so all fact rows line up. The dot comes next, and
    /// the value is added last, so it fills the remaining width and wraps. The automation name
    /// joins label and text into one spoken string.
    /// </summary>
    private static DockPanel Fact(string label, PbxDeviceLine line, string testId)
    {
        var row = new IdDock { Margin = new Thickness(0, 3, 0, 3) };
        var key = Kit.Caption(label);
        key.Width = 130;
        DockPanel.SetDock(key, global::Avalonia.Controls.Dock.Left);
        row.Children.Add(key);
        var dot = Dot(line.Level);
        dot.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(dot, global::Avalonia.Controls.Dock.Left);
        row.Children.Add(dot);
        var value = Kit.Text(line.Text);
        value.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
        row.Children.Add(value);
        AutomationProperties.SetName(row, label + ": " + line.Text);
        return row.TestId(testId);
    }

    /// <summary>
    /// The title label is skipped when label is false or the title is empty, leaving just the
    /// coloured line inside the card.
    /// </summary>
    private static Border Info(string title, PbxDeviceLine line, string testId, bool label = true)
    {
        var stack = new StackPanel();
        if (label && title.Length > 0) stack.Children.Add(Kit.Label(title));
        stack.Children.Add(DotLine(line.Level, line.Text));
        return Kit.Card(stack).TestId(testId);
    }

    /// <summary>Card "sveglia": stato, suggerimenti e, se c'è, la causa tecnica sotto.
    /// Legge soltanto.</summary>
    private static Border WakeBlock(PbxWakeView view)
    {
        var stack = new StackPanel();
        stack.Children.Add(Kit.Label(SsText.T("pmDevWake")));
        var state = new IdStack { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        // Without an icon concept, or when ForConcept finds no glyph, the level dot is used
        // instead. The state row therefore always has a marker in the level colour.
        var icon = view.Icon is { } concept ? GarvoraIcons.ForConcept(concept) : null;
        if (icon is not null)
        {
            state.Children.Add(new GarvoraIcon
            {
                Glyph = icon,
                Foreground = LevelBrush(view.Label.Level),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else
        {
            var dot = Dot(view.Label.Level);
            dot.Margin = new Thickness(0, 0, 8, 0);
            state.Children.Add(dot);
        }
        var text = Kit.Text(view.Label.Text);
        text.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
        state.Children.Add(text);
        // The automation name joins the card title and the state text, because the text alone
        // would not say what it refers to.
        AutomationProperties.SetName(state, SsText.T("pmDevWake") + ": " + view.Label.Text);
        stack.Children.Add(state.TestId("pm_device_wake_state"));
        foreach (var hint in view.Hints)
        {
            var caption = Kit.Caption(hint, 2).TestId("pm_device_wake_hint");
            caption.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            stack.Children.Add(caption);
        }
        // The technical cause comes after all hints and is dimmed to 0.8 so it reads as secondary.
        if (view.Fix is { } fix)
        {
            var caption = Kit.Caption(fix, 4).TestId("pm_device_wake_fix");
            caption.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            caption.Opacity = 0.8;
            stack.Children.Add(caption);
        }
        return Kit.Card(stack);
    }

    /// <summary>Colore del livello.</summary>
    private static IBrush LevelBrush(PbxLevel level) => level switch
    {
        PbxLevel.Green => Kit.Green,
        PbxLevel.Amber => Kit.Amber,
        PbxLevel.Red => Kit.Red,
        _ => Kit.Gray,
    };

    /// <summary>
    /// The caption joins "unknown" and "retry" so the link also explains why it is there. Left
    /// alignment keeps it from stretching across the card.
    /// </summary>
    private Button RetryLine(string testId)
    {
        var b = Kit.TextButton(SsText.T("pmWhyUnknown") + " · " + SsText.T("pmRetry"), testId, _a.Retry);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    /// <summary>
    /// Login, server and password are each optional. The password row appears only while the secret
    /// is not wiped, and Reveal is called at render time. The "shown once" caption is always added.
    /// </summary>
    private Border OneTimeBlock(PmOneTime once)
    {
        var stack = new StackPanel();
        stack.Children.Add(Kit.Label(SsText.T("pmDeskPassword")));
        if (once.Login is { } login) stack.Children.Add(Line(SsText.T("pmFieldLogin"), login, "pm_device_once_login"));
        if (once.Server is { } server) stack.Children.Add(Line(SsText.T("pmFieldServer"), server, "pm_device_once_server"));
        if (once.Password is { IsWiped: false } secret) stack.Children.Add(Line(SsText.T("pmFieldPassword"), secret.Reveal(), "pm_device_once_password"));
        stack.Children.Add(Kit.Caption(SsText.T("pmDeskShownOnce"), 6));
        return Kit.Card(stack).TestId("pm_device_once");
    }

    /// <summary>
    /// The copy button is docked right and added first, so the label and value stack fills the rest
    /// of the row. Copy sends the captured value, not the box's current text. A borderless
    /// read-only box lets the user select the text.
    /// </summary>
    private DockPanel Line(string label, string value, string testId)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var copy = Kit.TextButton(SsText.T("pmCopy"), testId + "_copy", () => _a.Copy(value));
        DockPanel.SetDock(copy, global::Avalonia.Controls.Dock.Right);
        row.Children.Add(copy);
        var stack = new StackPanel();
        stack.Children.Add(Kit.Caption(label));
        stack.Children.Add(new WpfTextBox
        {
            Text = value,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        }.TestId(testId));
        row.Children.Add(stack);
        return row;
    }
}
