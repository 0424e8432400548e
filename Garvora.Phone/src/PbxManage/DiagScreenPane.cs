/*
 * Builds the Phone Extensions diagnostics pane as an Avalonia control tree and rebuilds all of it
 * from a PmDiagState on every Render call. Render clears Root and adds a title. It then adds a
 * card of status lights and attention rows drawn from the overview. Last comes either a loading,
 * unavailable or revoked message, or the list of links: chain, server, audit, trunks, problem
 * phones, route check, this phone and support. Every click is handed to the PmDiagActions given at
 * construction. The support control is built once and moved into each new tree.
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
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Phone Extensions Diagnostics — lights first, then the checks.</summary>
internal sealed class DiagScreenPane
{
    public const string HeaderBack = "\uF15C";

    /// <summary>
    /// Created once in the constructor; each Render only replaces its children, so a host can
    /// attach Root a single time and keep it.
    /// </summary>
    public StackPanel Root { get; }

    private readonly PmDiagActions _a;
    private readonly Func<Control> _supportButton;
    /// <summary>
    /// Built lazily by _supportButton on the first Render that reaches the links branch, then
    /// reused by every later render.
    /// </summary>
    private Control? _support;

    public DiagScreenPane(PmDiagActions actions, Func<Control> supportButton)
    {
        _a = actions;
        _supportButton = supportButton;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmDiag));
    }

    public void Render(PmDiagState s)
    {
        // Clearing first lets Render be called again and again without piling up duplicate rows.
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmDiagTitle")));

        var col = new StackPanel();
        // With no overview, the lights card shows only the unknown caption: no lights, freshness
        // or attention rows.
        if (s.Overview is { } o)
        {
            foreach (var l in PbxHubModel.Lights(o, PmKit.T, s.Now)) col.Children.Add(LightRow(l));
            // The freshness caption appears only when PbxHubModel.Freshness returns a value.
            if (PbxHubModel.Freshness(o, PmKit.T) is { } f) col.Children.Add(Kit.Caption(f, 6).TestId("pm_diag_fresh"));
            var attn = PbxHubModel.Attention(o, PmKit.T);
            col.Children.Add(Kit.Label(SsText.T("pmAttnTitle")));
            if (attn.Count == 0) col.Children.Add(Kit.Caption(SsText.T("pmAttnNone"), 4).TestId("pm_diag_attention_none"));
            // Error rows get a red dot and the rest get amber. Test ids follow the index, so the
            // third row is pm_diag_attention_2. Because row is declared inside the loop, each
            // click opens its own row's target.
            for (int i = 0; i < attn.Count; i++)
            {
                var row = attn[i];
                col.Children.Add(Nav(row.Text, null, row.Error ? PbxLevel.Red : PbxLevel.Amber, $"pm_diag_attention_{i}", () => _a.Open.Invoke(row.Open)));
            }
        }
        else col.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown"), 4).TestId("pm_diag_lights_unknown"));
        // Before the staff question: DNS/TLS/clock/internet fail there
        // first, dressed as "phone problems", so the lights come ahead of "Call
        // failed?" and the help it brings.
        Root.Children.Add(Kit.Card(col, 12).TestId("pm_diag_lights").A11yName(SsText.T("pmTrkState")));

        // The lights card is already added whatever the load state. Loading, Unavailable and
        // AccessRevoked add only a status below it, and any other value falls to default, which
        // builds the links.
        switch (s.Load)
        {
            case PbxHubLoad.Loading:
                Root.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_diag_loading"));
                break;
            case PbxHubLoad.Unavailable:
                Root.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable).TestId("pm_diag_unavailable"));
                Root.Children.Add(Kit.Button(SsText.T("pmRetry"), primary: true, testId: "pm_diag_retry", onClick: _a.Retry));
                break;
            case PbxHubLoad.AccessRevoked:
                Root.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked")).TestId("pm_diag_revoked"));
                break;
            default:
                var links = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId("pm_diag_links");
                var chainTitle = SsText.T("pmDiagChainTitle");
                // Shows the formatted run time only when Run exists and has At. A null Run or a
                // missing At both give the never-run text.
                string chainV = s.Run?.At is { } at ? SsText.F("pmChainRanAt", ("time", PbxDiag.Clock(at, s.Overview))) : SsText.T("pmChainNeverRun");
                // Selected draws a 2-pixel border on the row whose card is currently shown.
                links.Children.Add(Selected(Kit.NavRow(chainTitle, chainV, "pm_diag_chain", () => _a.Show(PmDiagCard.Chain)), s.Card == PmDiagCard.Chain));

                // s.S returns a gate for the feature key. PmKit.Grey applies it to the row, and a
                // why line is added beneath only when the gate gives a reason.
                var serverGate = s.S("diag.server");
                var serverRow = Selected(Kit.NavRow(SsText.T("pmDiagServerTitle"), null, "pm_diag_server",
                    () => _a.Show(PmDiagCard.Server)), s.Card == PmDiagCard.Server);
                PmKit.Grey(serverRow, serverGate);
                links.Children.Add(serverRow);
                if (serverGate.Why is { } swhy) links.Children.Add(PmKit.WhyLine(swhy, _a.Why, "pm_diag_server_why"));

                var auditGate = s.S("diag.audit");
                var auditRow = Selected(Kit.NavRow(SsText.T("pmDiagAuditTitle"), null, "pm_diag_audit",
                    () => _a.Show(PmDiagCard.Audit)), s.Card == PmDiagCard.Audit);
                PmKit.Grey(auditRow, auditGate);
                links.Children.Add(auditRow);
                if (auditGate.Why is { } awhy) links.Children.Add(PmKit.WhyLine(awhy, _a.Why, "pm_diag_audit_why"));

                var trunks = new IdStack().TestId("pm_diag_trunks");
                trunks.Children.Add(Kit.Label(SsText.T("pmTrunksTitle")));
                if (s.TrunkRows.Count == 0) trunks.Children.Add(Kit.Caption(SsText.T("pmTrkEmpty"), 4).TestId("pm_diag_trunks_empty"));
                foreach (var t in s.TrunkRows)
                {
                    // Copied to a local so the click lambda opens this trunk and not a later loop
                    // value.
                    var tid = t.Trunk.Id;
                    // A trunk that is off always shows a gray dot, whatever level its status
                    // carries.
                    trunks.Children.Add(Nav(t.Trunk.Name, PbxTrunkModel.StatusText(t.Status, PmKit.T), t.Status.Off ? PbxLevel.Gray : t.Status.Level,
                        $"pm_diag_trunk_{tid}", () => _a.Open(new PbxOpen(PbxTarget.Trunk, tid))));
                }
                links.Children.Add(trunks);

                var phones = new IdStack().TestId("pm_diag_phones").A11yName(SsText.T("pmLightPhones"));
                phones.Children.Add(Kit.Label(SsText.T("pmDiagProblemsFirst")));
                // These captions do not stop the loop below, which still adds a row for each entry
                // in s.Phones.
                if (s.Health is null) phones.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown"), 4).TestId("pm_diag_phones_unknown"));
                else if (s.Phones.Count == 0) phones.Children.Add(Kit.Caption(SsText.T("pmDiagNoProblemPhones"), 4).TestId("pm_diag_phones_none"));
                foreach (var p in s.Phones)
                {
                    var conn = p.Device.ConnectionId;
                    var op = p.Op.Id;
                    // The test id comes from the connection id. A click opens that phone with both
                    // its connection id and its op id.
                    phones.Children.Add(Nav(p.Label, PmKit.Platform(p.Device.Platform), PbxStaffModel.LevelOf(p.Device.Health),
                        $"pm_diag_phone_{conn}", () => _a.Open(new PbxOpen(PbxTarget.Phone, conn, op))));
                }
                // Always added, even with no problem phones. It opens the phone target with no id.
                phones.Children.Add(Kit.NavRow(SsText.T("pmDiagAllStaff"), null, "pm_diag_phones_all",
                    () => _a.Open(new PbxOpen(PbxTarget.Phone))));
                links.Children.Add(phones);

                // Route check and this phone are greyed by their gates but get no why line.
                var routeGate = s.S("route.check");
                var route = Kit.NavRow(SsText.T("pmRouteCheckTitle"), null, "pm_diag_route", _a.OpenRouteCheck);
                PmKit.Grey(route, routeGate);
                links.Children.Add(route);

                var tp = s.S("diag.thisPhone");
                var thisPhone = Kit.NavRow(SsText.T("pmDiagThisPhone"), PhoneStrings.CallHelp, PhoneUiElements.Id(PhoneUiElement.PmDiagThisPhone), _a.ThisPhone);
                PmKit.Grey(thisPhone, tp);
                links.Children.Add(thisPhone);

                _support ??= _supportButton();
                // An Avalonia control can have only one parent, and the previous render's stack
                // still holds it. It is removed there first, or adding it to the new stack would
                // fail.
                if (_support.Parent is Panel prev) prev.Children.Remove(_support);
                var supportStack = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_diag_support");
                supportStack.Children.Add(Kit.Label(SsText.T("pmDiagSendSupport")));
                supportStack.Children.Add(_support);
                links.Children.Add(supportStack);

                Root.Children.Add(links);
                break;
        }
    }

    /// <summary>
    /// Builds a flat, borderless button with a level dot docked left and the title, plus an
    /// optional caption, filling the rest.
    /// </summary>
    private static Button Nav(string title, string? subtitle, PbxLevel level, string testId, Action onClick)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (subtitle is not null) text.Children.Add(Kit.Caption(subtitle));
        var dot = PmKit.Dot(level);
        dot.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(dot, Dock.Left);
        var inner = new DockPanel();
        inner.Children.Add(dot);
        inner.Children.Add(text);

        var b = new Button
        {
            Content = inner, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 4), Margin = new Thickness(0, 2),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0)
        }.TestId(testId);
        // The state travels as its own item status.
        AutomationProperties.SetName(b, subtitle is null ? title : $"{title}, {subtitle}");
        // The level name is lowercased for the item status, so PbxLevel.Red becomes "red".
        AutomationProperties.SetItemStatus(b, level.ToString().ToLowerInvariant());
        // The click ignores its sender and args and only runs the given action.
        b.Click += (_, _) => onClick();
        return b;
    }

    private static Control LightRow(PbxLight light)
    {
        // Maps the light id to its caption key. Any id other than pbx, trunks or phones falls back
        // to the inbound label.
        var sub = SsText.T(light.Id switch
        {
            "pbx" => "pmLightPbx",
            "trunks" => "pmLightTrunks",
            "phones" => "pmLightPhones",
            _ => "pmLightInbound"
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Caption(sub));
        text.Children.Add(new TextBlock { Text = light.Text, TextWrapping = TextWrapping.Wrap });
        if (light.Detail is { } d) text.Children.Add(Kit.Caption(d));
        var dot = PmKit.Dot(light.Level);
        dot.Margin = new Thickness(0, 4, 12, 0);
        dot.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(dot, Dock.Left);
        var inner = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        inner.Children.Add(dot);
        inner.Children.Add(text);
        // Focusable so keyboard and screen-reader users can reach a row that is not a button.
        var row = new IdBorder { Child = inner, Focusable = true }.TestId($"pm_diag_light_{light.Id}");
        // Never colour alone: name, state and reason are spoken and in the tree.
        var parts = new[] { sub, light.Text, light.Detail }.Where(x => !string.IsNullOrEmpty(x));
        // Null or empty parts are dropped, so a light with no detail is named "caption, text" with
        // no trailing comma.
        AutomationProperties.SetName(row, string.Join(", ", parts));
        AutomationProperties.SetItemStatus(row, light.Level.ToString().ToLowerInvariant());
        return row;
    }

    /// <summary>
    /// Sets the border to 2 when on and 0 otherwise. The brand brush reference is set either way,
    /// and the same button is returned so calls can be chained.
    /// </summary>
    private static Button Selected(Button b, bool on) { b.BorderThickness = new Thickness(on ? 2 : 0); WpfCompat.SetResourceReference(b, TemplatedControl.BorderBrushProperty, "Garvora.Brand.Brand.Brush"); return b; }
}
