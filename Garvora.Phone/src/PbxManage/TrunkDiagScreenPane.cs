/*
 * Builds the trunk test screen from a PmTrunkDiagView. Every Render clears Root and rebuilds all
 * of it: title and trunk name, the run button, a progress bar while running, any error, the report
 * box and the registration history. The report box is gated by the "trunk.diagView" right, while
 * the run button is gated by "trunk.diag" or locked while a run is under way. Buttons call back
 * through the PmTrunkDiagActions given at construction, so the caller places Root once and calls
 * Render again on each change.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using static Garvora.Phone.Ui.PbxManage.PmKit;

namespace Garvora.Phone.Ui.PbxManage;

sealed class TrunkDiagScreenPane
{
    /// <summary>Back, shared with the trunk editor.</summary>
    public const string HeaderBack = "\uF15C";
    /// <summary>
    /// Set once in the constructor and used by the controls that every Render builds.
    /// </summary>
    PmTrunkDiagActions actions;

    /// <summary>Trunk test screen.</summary>
    public TrunkDiagScreenPane(PmTrunkDiagActions a)
    {
        this.actions = a;
        Root = new StackPanel { Margin = new Avalonia.Thickness(16, 8, 16, 16) };
    }

    /// <summary>
    /// Created once; later renders only replace its children, so the caller can attach it a single
    /// time.
    /// </summary>
    public StackPanel Root { get; }

    public void Render(PmTrunkDiagView v)
    {
        // Without the clear, each Render would append a second copy of the whole screen.
        Root.Children.Clear();
        Root.Children.Add(Title(T("pmTrunkDiagTitle")));
        Root.Children.Add(Kit.Caption(v.TrunkName, 2));
        // The offline receipt answers "why": the trunk is busy.
        var run = v.Running ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("trunk.diag", v.Ctx, v.Overview);
        // While Running is true, the button shows the busy reason instead of the right's own
        // state.
        Root.Children.Add(Action(T("pmTrkDiagRun"), run, PhoneUiElements.Id(PhoneUiElement.PmTrunkDiagRun), true, actions.Run, actions.Why));
        if (v.Running)
        {
            Root.Children.Add(Kit.Caption(T("pmTrkDiagCollecting"), 6));
            Root.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Avalonia.Thickness(0, 4, 0, 0) }
                .TestId("pm_trunk_diag_running"));
        }
        if (v.Error is { } err)
        {
            Root.Children.Add(Error(T(err), "pm_trunk_diag_error"));
        }
        // — The report: the daemon's own findings (informational), or the loading line.
        var state = PbxHubModel.State("trunk.diagView", v.Ctx, v.Overview);
        var box = new IdStack { Margin = new Avalonia.Thickness(0, 12, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkDiagView));
        // Three cases follow. Without the right only a why line appears, and nothing at all if Why
        // is null. Before the report has been read a progress bar appears. Once read with a
        // document, the report is shown. Read with a null Doc leaves the box empty.
        if (!state.IsEnabled)
        {
            if (state.Why is { } why)
            {
                box.Children.Add(WhyLine(why, actions.Why, "pm_trunk_diag_view_why"));
            }
        }
        else if (!v.Read)
        {
            // Nothing yet — a quiet progress bar, as on the call report.
            box.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
        }
        else if (v.Doc is { } r)
        {
            box.Children.Add(Kit.Label(T("pmTrkDiagFound"))); // the verdict: there is a report
            if (r.FinishedAt is { } at)
            {
                // The stamp is taken against the clock at render time, so it is only as current as
                // the last Render.
                box.Children.Add(Kit.Caption(PbxDiag.Stamp(at, v.Overview, DateTimeOffset.UtcNow), 2));
            }
            // The daemon's own judgement: an empty list is the clean report.
            if (r.Findings.Count == 0)
            {
                box.Children.Add(Kit.Text(T("pmTrkDiagNothing"), "Garvora.Text.Body", 4).TestId("pm_trunk_diag_nothing"));
            }
            foreach (var f in r.Findings)
            {
                // Each finding's test id ends in its Code, so duplicate codes give duplicate ids.
                box.Children.Add(Kit.Text("• " + f.Text(T), "Garvora.Text.Body", 2).TestId("pm_trunk_diag_f_" + f.Code));
            }
            // The whole report, label by label, for email or a ticket.
            var report = r.Report(T("pmTrunkDiagTitle"), v.TrunkName, T("pmTrkDiagNoPassword"));
            // The report text is built once per render and captured by the closure, so Share sends
            // the version from this render.
            var share = Kit.Button(T("pmTrkDiagShare"), false, "pm_trunk_diag_share", () => actions.Share(report));
            share.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            share.HorizontalAlignment = HorizontalAlignment.Left;
            box.Children.Add(share);
            box.Children.Add(Kit.Caption(T("pmTrkDiagNoPassword"), 4));
        }

        Root.Children.Add(box);
        // — The registration history: registered/rejected/stale (READ-ONLY).
        var hist = new IdStack { Margin = new Avalonia.Thickness(0, 12, 0, 0) }.TestId("pm_trunk_reg_history");
        if (v.History is { Count: > 0 } hl)
        {
            hist.Children.Add(Kit.Label(T("pmRegHistory")));
            // At most 30 events are shown, in the order the list already has; the rest are
            // dropped.
            foreach (var ev in hl.Take(30))
            {
                var row = new DockPanel { Margin = new Avalonia.Thickness(0, 2, 0, 0) };
                var at = Kit.Caption(PbxDiag.Stamp(ev.At, v.Overview, DateTimeOffset.UtcNow));
                at.Margin = new Avalonia.Thickness(0, 0, 12, 0);
                // Docked left so the timestamp keeps its width and the event text, added last,
                // fills the rest of the row.
                DockPanel.SetDock(at, Dock.Left);
                row.Children.Add(at);
                row.Children.Add(Kit.Caption(PbxTrunkModel.RegEventText(ev, T)));
                hist.Children.Add(row);
            }
        }

        Root.Children.Add(hist);
    }
}
