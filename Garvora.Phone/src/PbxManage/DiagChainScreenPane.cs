using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using CS = Garvora.Phone.Ui.SelfServe.SsText;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// The answer to "there is nothing incoming calls can do". Every box shows the
/// state it was read in, and the result is the machine's own call — it is
/// never assembled here. The series it runs is written once in the library,
/// and the view's job is to be honest about which part of it settled what.
/// </summary>
internal sealed class DiagChainScreenPane
{
    public const string HeaderBack = "\uF15C";

    public DiagChainScreenPane(PmDiagActions a)
    {
        actions = a;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_diag_chain_pane");
    }

    PmDiagActions actions;
    public StackPanel Root { get; }

    public void Render(PmDiagState s)
    {
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(CS.T("pmDiagChainTitle")));
        var busy = s.Busy.Contains("run");
        // Whether Run is offered comes from the shared state gate for the self-test, not from the
        // busy flag.
        var run = s.S("diag.selftest", "run");
        Root.Children.Add(PmKit.Action(
            CS.T(busy ? "pmChecking" : "pmChainRun"), run,
            PhoneUiElements.Id(PhoneUiElement.PmRunChain), true,
            actions.RunChain, actions.Why));
        if (busy) Root.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_diag_chain_running"));
        // A run error shows alongside any earlier result, which stays on screen below it.
        if (s.RunError is { } fault)
            Root.Children.Add(PmKit.Error(CS.T(fault), "pm_diag_chain_error"));
        var steps = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId("pm_diag_chain_steps");
        IReadOnlyList<PbxChainRow> rows;
        if (s.Run is { } ran)
        {
            // The machine said how the run ended; the verdict is what it
            // found.
            rows = PbxDiag.Rows(ran);
            // The library computes headline and level from the rows listed below; nothing here
            // overrides them.
            var (headline, level) = PbxDiag.Verdict(rows, PmKit.T);
            steps.Children.Add(Verdict(headline, level));
            // A run with no time gets no timestamp caption.
            if (ran.At is { } at)
                steps.Children.Add(Kit.Caption(CS.F("pmChainRanAt", ("time", PbxDiag.Clock(at, s.Overview))), 2)
                    .TestId("pm_diag_chain_at"));
        }
        else
        {
            // No run on this server since it came up: say so, and offer what
            // the same reading of the overview would have found on its own.
            steps.Children.Add(Kit.Text(CS.T("pmChainLastKnown"), "Garvora.Text.Section", 0).TestId("pm_diag_chain_last_known"));
            steps.Children.Add(Kit.Caption(CS.T("pmChainNeverRun"), 2));
            var empty = PbxHubModel.Empty(s.Ctx, s.Overview);
            // Without an overview there is nothing to read, so the rows stay empty and the unknown
            // caption follows.
            var passive = s.Overview is { } o
                ? PbxDiag.Passive(PbxHubModel.Lights(o, PmKit.T, s.Now), empty.NoTrunks, empty.NoStaff)
                : System.Array.Empty<PbxChainRow>();
            rows = passive;
            if (rows.Count == 0)
                steps.Children.Add(Kit.Caption(CS.T("pmWhyUnknown"), 6).TestId("pm_diag_chain_unknown"));
            else if (rows.FirstOrDefault(r => r.First) is { } first)
                steps.Children.Add(Verdict(
                    first.Level == PbxLevel.Red
                        ? CS.F("pmChainBroken", ("link", CS.T(first.LinkKey)))
                        : CS.F("pmChainWarnLink", ("link", CS.T(first.LinkKey))),
                    first.Level));
        }

        foreach (var r in rows)
            steps.Children.Add(Step(r));
        Root.Children.Add(steps);
    }

    static Control Verdict(string text, PbxLevel level)
    {
        var v = PmKit.DotLine(level, text);
        v.Margin = new Thickness(0, 0, 0, 6);
        return v.TestId("pm_diag_chain_verdict");
    }

    Control Step(PbxChainRow r)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var link = Kit.Text(CS.T(r.LinkKey), "Garvora.Text.Body", 0);
        // The First row is set apart four ways: bold name, a 14 rather than 10 dot, 6 padding, and
        // a border that is danger-coloured for Red and brand otherwise.
        if (r.First) link.FontWeight = FontWeights.SemiBold;
        text.Children.Add(link);
        var result = r.Text(PmKit.T);
        text.Children.Add(new TextBlock { Text = result, TextWrapping = TextWrapping.Wrap });
        if (r.Detail is { } d) text.Children.Add(Kit.Caption(d, 0));
        if (r.Fix is { } fix)
        {
            // Each button carries its own row's fix.
            var fixButton = Kit.TextButton(CS.T("pmChainFix"), "pm_diag_chain_fix_" + r.Id, () => actions.Fix(fix));
            fixButton.HorizontalAlignment = HorizontalAlignment.Left;
            text.Children.Add(fixButton);
        }
        var panel = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        var dot = PmKit.Dot(r.Level, r.First ? 14 : 10);
        dot.Margin = new Thickness(0, 4, 12, 0);
        dot.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(dot, Dock.Left);
        panel.Children.Add(dot);
        panel.Children.Add(text);
        var b = new IdBorder { Child = panel, Focusable = true, Padding = new Thickness(r.First ? 6 : 0) }.TestId("pm_diag_chain_step_" + r.Id);
        if (r.First)
        {
            b.BorderThickness = new Thickness(1);
            WpfCompat.SetResourceReference(b, Border.BorderBrushProperty,
                r.Level == PbxLevel.Red ? "Garvora.Brand.Danger.Brush" : "Garvora.Brand.Brand.Brush");
        }

        // Empty or missing result and detail parts are dropped, so the name never has doubled
        // commas.
        AutomationProperties.SetName(b, string.Join(", ", new[] { CS.T(r.LinkKey), result, r.Detail }.Where(x => !string.IsNullOrEmpty(x))));
        // Item status is the level's enum name lower-cased, so Red becomes "red".
        AutomationProperties.SetItemStatus(b, r.Level.ToString().ToLowerInvariant());
        return b;
    }
}
