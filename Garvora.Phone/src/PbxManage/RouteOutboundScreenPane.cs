/*
 * Builds the Routes → Outbound pane into one stack panel and rebuilds all of it on every Render
 * from a PmRoutesState. The pane shows a title, an optional error, an enable switch and a default
 * trunk picker, a country filter, and a read-only list of pattern rules with a button to edit on
 * the web. User changes are never applied in place; they go to PmRouteActions calls, and the next
 * Render shows the result. The search text and its focus carry over between renders, and the
 * country name list is loaded once and then kept.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;
using Avalonia;
using static Garvora.Phone.Ui.SelfServe.SsText;
using Garvora.Phone.Compat;
using Avalonia.Input;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Routes → Outbound: the enable switch and default trunk, the country
/// filter (all / list), and the pattern rules shown read-only (web-only).</summary>
internal sealed class RouteOutboundScreenPane
{
    private readonly PmRouteActions _actions;
    /// Session-stable, language-resolved name list.
    private IReadOnlyList<(string Code, string Name)>? _all;
    private WpfTextBox? _search;
    public const string HeaderBack = "\uF15C";

    public RouteOutboundScreenPane(PmRouteActions a)
    {
        _actions = a;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }
            .TestId("pm_route_outbound");
    }

    public StackPanel Root { get; }

    public void Render(PmRoutesState s)
    {
        // Read before Clear so the rebuilt search field gets back its text and focus; without
        // this, each re-render after adding or removing a country would wipe the query.
        var typed = _search?.Text;
        var focus = _search?.IsKeyboardFocusWithin == true;
        Root.Children.Clear();
        var canon = s.Canon;
        // Without canonical data the pane stays completely empty, with not even a title.
        if (canon is null)
            return;
        Root.Children.Add(PmKit.Title(T("pmRouteOutboundTitle")));
        if (s.Error is { } err)
        {
            Root.Children.Add(PmKit.Error(T(err), "pm_route_out_error"));
            if (s.ErrorWeb)
                Root.Children.Add(Kit.TextButton(T("pmEditWeb"), "pm_route_out_error_web",
                    _actions.EditWeb));
        }
        var v = PbxOutbound.View(canon);
        // This state greys the switch and picker, and its Why adds an explanation line below them.
        var ae = s.S("outbound.basic", "outbound");
        var box = new IdStack { Margin = new Thickness(0, 8, 0, 0) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.PbxOutboundControls));
        var enable = Kit.Switch(T("pmRtOutEnabled"), null, v.Enabled, "pm_route_out_enabled",
            _actions.OutboundEnabled);
        PmKit.Grey(enable, ae);
        box.Children.Add(enable);
        box.Children.Add(PmKit.FieldLabel(T("pmRtOutDefaultTrunk")));
        // the named choices the picker offers (same ref / alias / provider order as
        // the services dropdown), the canonical-but-unnamed fallback first as inert
        var choices = PbxOutbound.Choices(canon);
        var trunk = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }
            .TestId("pm_route_out_default");
        AutomationProperties.SetName(trunk, T("pmRtOutDefaultTrunk"));
        // A disabled placeholder is added when there is no fallback or the fallback is not among
        // the named choices, so the picker can still show the current value; its null Tag means
        // picking it sends nothing.
        if (v.Fallback is null
            || choices.All(x => x.Provider != v.Fallback))
            trunk.Items.Add(new ComboBoxItem
            {
                Content = PbxOutbound.Label(v.Fallback, canon, PmKit.T),
                Tag = null,
                IsEnabled = false,
            });
        foreach (var (provider, name) in choices)
            trunk.Items.Add(new ComboBoxItem { Content = name, Tag = provider }
                .TestId("pm_route_out_default_" + provider.Ref));
        // Prefers the item whose Tag equals the fallback, so a null fallback matches the
        // placeholder's null Tag, and otherwise takes the first item. The selection is made before
        // SelectionChanged is subscribed, so it sends no action.
        trunk.SelectedItem = trunk.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
                Equals(i.Tag, v.Fallback))
            ?? trunk.Items.OfType<ComboBoxItem>().FirstOrDefault();
        trunk.SelectionChanged += (_, _) =>
        {
            // Only a real provider that differs from the current fallback is sent, so choosing the
            // same trunk again does nothing.
            if ((trunk.SelectedItem as ComboBoxItem)?.Tag is PbxOutboundVia p && p != v.Fallback)
                _actions.OutboundFallback(p);
        };
        // An otherwise enabled picker with no choices is greyed with the empty-trunk reason; in
        // every other case the basic state applies unchanged.
        PmKit.Grey(trunk, choices.Count == 0 && ae.IsEnabled
            ? PbxElementState.Off("pmTrkEmpty") : ae);
        box.Children.Add(trunk);
        if (ae.Why is { } aeWhy)
            box.Children.Add(PmKit.WhyLine(aeWhy, _actions.Why, "pm_route_out_why"));
        // the real country filter — gateway only (Mode is a web rule: shown inert)
        Countries(box, canon, v, ae, typed, focus);
        Root.Children.Add(box);
        var pt = s.S("outbound.patterns");
        var patternsBox = new IdStack { Margin = new Thickness(0, 12, 0, 0) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.PbxOutboundPatterns));
        patternsBox.Children.Add(Kit.Label(T("pmRtOutPatternRules"), 0));
        foreach (var p in v.PatternRules)
            patternsBox.Children.Add(Kit.Caption(p.Enabled ? p.Name
                : p.Name + " · " + T("pmSrOff"), 2));
        patternsBox.Children.Add(Kit.Caption(T("pmRtOutLimits"), 6));
        if (pt.Why is { } ptWhy)
            patternsBox.Children.Add(PmKit.WhyLine(ptWhy, _actions.Why, "pm_route_out_patterns_why"));
        patternsBox.Children.Add(Kit.TextButton(T("pmEditWeb"), "pm_route_out_web", _actions.EditWeb));
        Root.Children.Add(patternsBox);
    }

    private void Countries(StackPanel box, PbxRouteCanon c, PbxOutboundView v, PbxElementState st,
        string? typed, bool focus)
    {
        box.Children.Add(Kit.Label(T("pmRtOutCountries"), 12));
        // When the canon has no Outbound section, an enabled state becomes off with the web-only
        // reason; an already disabled state passes through as it is.
        var countriesState = st.IsEnabled && c.Outbound is null
            ? PbxElementState.Off("pmWhyWebOnly") : st;
        var mode = Kit.Segmented(["all", "list"], v.CountriesMode,
            m => T(m == "all" ? "pmRtOutCountriesAll" : "pmRtOutCountriesList"),
            m =>
            {
                // Only a real change of mode is sent, and the current country list goes along with
                // it unchanged.
                if (m != v.CountriesMode)
                    _actions.OutboundCountries(m, v.Countries);
            }, "pm_route_out_countries_mode", m => "pm_route_out_countries_" + m)
            .TestId("pm_route_out_countries_mode");
        foreach (var b in mode.Children.OfType<Control>())
            PmKit.Grey(b, countriesState);
        box.Children.Add(mode);
        if (v.CountriesMode != "list")
            return;
        // Loaded the first time list mode is shown, using the UI culture of that moment, and
        // reused by every later render.
        _all ??= PbxOutbound.AllCountries(System.Globalization.CultureInfo.CurrentUICulture);
        // the chosen countries, each removable
        foreach (var code in v.Countries)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            // Removing sends a new list without this code; the filter is an exact, case-sensitive
            // string comparison.
            var rm = Kit.TextButton(T("pmGrpRemoveMember"), "pm_route_out_country_remove_" + code,
                () => _actions.OutboundCountries("list",
                    [.. v.Countries.Where(x => x != code)]));
            PmKit.Grey(rm, countriesState);
            DockPanel.SetDock(rm, Dock.Right);
            row.Children.Add(rm);
            row.Children.Add(Kit.Text(NameOf(code), "Garvora.Text.Body", 0));
            box.Children.Add(row);
        }
        box.Children.Add(PmKit.FieldLabel(T("pmRtOutCountrySearch")));
        // A new field is made on each render from the carried-over text, and it replaces _search
        // so the next Render reads from it.
        _search = PmKit.Field(typed, "pm_route_out_country_search", 40);
        AutomationProperties.SetName(_search, T("pmRtOutCountrySearch"));
        PmKit.Grey(_search, countriesState);
        var results = new IdStack().TestId("pm_route_out_country_results");
        // A local copy keeps the handler and PopulateResults tied to this render's field after
        // _search is replaced.
        var search = _search;
        search.TextChanged += (_, _) => PopulateResults();
        void PopulateResults()
        {
            results.Children.Clear();
            var q = search.Text.Trim();
            // Queries shorter than two characters after trimming show nothing; "f" gives no
            // results, while "fr" searches.
            if (q.Length < 2)
                return;
            var skip = new HashSet<string>(v.Countries, System.StringComparer.OrdinalIgnoreCase);
            // A country matches when its code equals the query, ignoring case, or its name
            // contains the query; codes already chosen are skipped, and at most 8 matches are
            // shown, in list order.
            foreach (var (code, name) in _all.Where(x => !skip.Contains(x.Code)
                    && (x.Code.Equals(q, System.StringComparison.OrdinalIgnoreCase)
                        || x.Name.Contains(q, System.StringComparison.CurrentCultureIgnoreCase)))
                .Take(8))
            {
                var pick = Kit.TextButton("+ " + name + " (" + code + ")",
                    "pm_route_out_country_add_" + code, () =>
                    {
                        // Clearing the text fires TextChanged, which empties the results before
                        // the add action runs.
                        search.Text = "";
                        _actions.OutboundCountries("list", [.. v.Countries, code]);
                    });
                pick.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                // Once the list holds 260 or more codes, the add buttons are greyed with the
                // invalid-field reason.
                PmKit.Grey(pick, v.Countries.Count >= 260 && countriesState.IsEnabled
                    ? PbxElementState.Off("pmErrInvalidField") : countriesState);
                results.Children.Add(pick);
            }
        }
        box.Children.Add(_search);
        box.Children.Add(results);
        // Runs once right away so results for carried-over text appear without a keystroke.
        PopulateResults();
        if (focus)
            _search.Focus();
    }

    /// <summary>
    /// Gives "Name (code)". If the list is not loaded or the code is not in it, FirstOrDefault
    /// yields a default tuple with a null Name, so "XX" becomes "XX (XX)".
    /// </summary>
    private string NameOf(string cc)
        => (_all?.FirstOrDefault(x => x.Code.Equals(cc, System.StringComparison.OrdinalIgnoreCase)).Name
            ?? cc) + " (" + cc + ")";
}
