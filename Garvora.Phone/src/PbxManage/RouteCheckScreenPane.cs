using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>The route-check pane: the "did the change land?" proof. A line
/// pick, the ✓/✗ walk down the chain, the verdict, a mark when nobody answers,
/// and a caller-dependency flagged "depends on who's calling". Loading /
/// error / retry.</summary>
internal sealed class RouteCheckScreenPane
{
    /// <summary>The back-chevron glyph (icon font 0xF15C).</summary>
    public const string HeaderBack = "\uF15C";

    private readonly PmRouteActions _actions;

    public RouteCheckScreenPane(PmRouteActions actions)
    {
        _actions = actions;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_route_check_pane");
    }

    public StackPanel Root { get; }

    public void Render(PmRoutesState s)
    {
        // Each render rebuilds the pane from scratch, so earlier rows never stack up.
        Root.Children.Clear();
        var canon = s.Canon;
        // Without route data the pane stays empty, not even titled.
        if (canon is null) return;
        Root.Children.Add(PmKit.Title(SsText.T("pmRouteCheckTitle")));

        var s1 = s.S("route.check");
        var pick = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(
            PhoneUiElements.Id(PhoneUiElement.PmRoute));
        pick.Children.Add(Kit.Label(SsText.T("pmRchPickNumber")));

        // the line picker (lines only)
        var numberCombo = new ComboBox
        {
            MinHeight = 32,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        }.TestId("pm_route_check_number");
        AutomationProperties.SetName(numberCombo, SsText.T("pmRchPickNumber"));
        foreach (var l in canon.Lines)
            numberCombo.Items.Add(new ComboBoxItem { Content = l.Title, Tag = l.Id }.TestId("pm_route_check_number_" + l.Id));
        // The selection is set before the handler below is attached, so restoring the checked line
        // does not start a new check; no matching item leaves nothing selected.
        numberCombo.SelectedItem = numberCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == s.CheckLineId);
        numberCombo.SelectionChanged += delegate
        {
            // Re-picking the line already checked does nothing; the state compared is the one
            // captured at this render.
            if (numberCombo.SelectedItem is ComboBoxItem pi && pi.Tag is string pid && pid != s.CheckLineId) _actions.Check(pid);
        };
        // An enabled check with no lines is greyed with the empty reason instead; otherwise the
        // check's own state applies.
        PmKit.Grey(numberCombo, s1.IsEnabled && canon.Lines.Count == 0 ? PbxElementState.Off("pmTrkEmpty") : s1);
        pick.Children.Add(numberCombo);
        if (canon.Lines.Count == 0) pick.Children.Add(Kit.Caption(SsText.T("pmTrkEmpty"), 4));
        var why = s1.Why;
        if (why is not null) pick.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_route_check_why"));

        pick.Children.Add(Kit.Label(SsText.T("pmRchWhereNow"), 12));

        // Loading wins over any earlier result or error still held in the state.
        if (s.CheckLoading)
        {
            pick.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 6, 0, 0) }.TestId("pm_route_check_loading"));
        }
        else if (s1.IsEnabled && s.Check is { } check)
        {
            // the walk: each skipped rule down the chain, then the matched
            // rule and the result; a close is the chain's named end
            if (check.Closed is { } closed) pick.Children.Add(PmKit.DotLine(PbxLevel.Amber, closed));
            foreach (var skipped in check.Skipped)
                pick.Children.Add(Kit.Caption("↳ " + skipped, 2));
            if (check.Matched is { } matched) pick.Children.Add(Kit.Text(matched, "Garvora.Text.Body", 4));
            pick.Children.Add(Kit.Text(check.Result, "Garvora.Text.Body", 4).TestId("pm_route_check_result"));
            // the caught-always proof
            if (check.Nobody) pick.Children.Add(PmKit.DotLine(PbxLevel.Amber, SsText.T("pmRchNoAnswer")));
            if (check.DependsOnCaller) pick.Children.Add(Kit.Caption(SsText.T("pmRchDependsOnCaller"), 4));
            // re-check reruns the same check
            pick.Children.Add(Kit.TextButton(SsText.T("pmRetry"), "pm_route_check_refresh", () => Again(s)));
        }
        else if (s.CheckLineId is not null)
        {
            // a failed or missing check offers retry only
            if (s.Error is { } checkError)
                pick.Children.Add(PmKit.Error(SsText.T(checkError), "pm_route_check_error"));
            else
                pick.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown"), 4));
            // Retry reruns the check for the same chosen line.
            pick.Children.Add(Kit.Button(SsText.T("pmRetry"), false, "pm_route_check_again", () => Again(s)));
        }

        Root.Children.Add(pick);
    }

    private void Again(PmRoutesState s)
    {
        // Does nothing when no line is chosen; reuses the line id from the state this pane last
        // rendered.
        if (s.CheckLineId is { } id) _actions.Check(id);
    }
}
