/*
 * Builds the Routes management page from a PmRoutesState snapshot and wires every button, switch
 * and row to the PmRouteActions it was given. Render clears Root and rebuilds it each time. Before
 * clearing, it saves the blocklist field's text and focus, and Blocklist puts them back into a new
 * field. The three load states Loading, Unavailable and AccessRevoked each end the render early.
 * Past them, a canon is needed to draw the day/night card, errors, tabs, inbound sections, the
 * navigation rows and the blocklist. Each control's availability comes from s.S lookups, applied
 * with PmKit.Grey, plus a why line where a reason exists.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.UI.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using UiEls = Garvora.Phone.UiModel.PhoneUiElements;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>The Routes page: the day/night card, inbound and outbound tabs, ring groups,
/// the route check and the blocklist.</summary>
internal sealed class RoutesScreenPane
{
    /// <summary>The header's back glyph.</summary>
    public const string HeaderBack = "\uF15C";

    /// <summary>
    /// Callback target for every control; set once in the constructor.
    /// </summary>
    readonly PmRouteActions _a;
    /// <summary>
    /// The blocklist input currently in the tree; null until the first render reaches Blocklist,
    /// replaced on each later one.
    /// </summary>
    WpfTextBox? _block;

    public RoutesScreenPane(PmRouteActions actions)
    {
        _a = actions;
        // Root is created once and Render only swaps its children, so a host can keep the same
        // panel for the pane's lifetime.
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId(UiEls.Id(PhoneUiElement.PbxHubContent));
    }

    public StackPanel Root { get; }

    public void Render(PmRoutesState s)
    {
        // Read before Children.Clear so typed text and focus survive the rebuild. After an early
        // load-state return, this still points at the detached field, so its text carries over to
        // the next full render.
        var block = _block?.Text;
        var blockFocus = _block?.IsKeyboardFocusWithin == true;
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmRoutesTitle")));
        // Any load value other than these three falls through to the full page.
        switch (s.Load)
        {
            case PbxHubLoad.Loading:
                Root.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }
                    .TestId("pm_routes_loading"));
                return;
            case PbxHubLoad.Unavailable:
                Root.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body", 8)
                    .TestId("pm_routes_unavailable"));
                Root.Children.Add(Kit.Button(SsText.T("pmRetry"), true, "pm_routes_retry", _a.Retry));
                return;
            case PbxHubLoad.AccessRevoked:
                Root.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8).TestId("pm_routes_revoked"));
                return;
        }
        // Without a canon, only the title is shown.
        if (s.Canon is not { } c) return;
        // Closed state comes first from the state itself, then from RoutingNow, then from the
        // overview; null means unknown.
        var closed = s.Closed ?? s.RoutingNow?.Closed ?? PbxHubModel.ClosedNow(s.Overview);
        // Day/night is phone-only.
        var day = s.S("hub.daynight", "daynight");
        // Only an enabled toggle is overridden, so an existing disabled reason is kept. Unknown
        // closed state takes precedence over the web-only reason.
        if (day.IsEnabled)
            day = closed is null ? PbxElementState.Off("pmWhyUnknown")
                : !c.PhoneCode ? PbxElementState.Off("pmWhyWebOnly") : day;
        var card = new StackPanel();
        var line = PbxRouteChecks.ClosedText(s.RoutingNow, PmKit.T);
        // Dot level: null gives Unknown, true gives Gray, false gives Green. The ClosedText line,
        // when present, replaces the fallback string.
        card.Children.Add(PmKit.DotLine(
            closed is null ? PbxLevel.Unknown : closed == true ? PbxLevel.Gray : PbxLevel.Green,
            line ?? SsText.T(closed is null ? "pmWhyUnknown"
                : closed == true ? "pmInboundClosedHoliday" : "pmInboundOpen")));
        // Sends the opposite state: when closed is true it sends false (open now); when it is
        // false or null it sends true.
        card.Children.Add(PmKit.Action(SsText.T(closed == true ? "pmOpenNow" : "pmCloseDay"), day,
            UiEls.Id(PhoneUiElement.PbxDayToggle), false, () => _a.SetClosed(closed != true), _a.Why));
        Root.Children.Add(card);
        // A page-level error is shown only while no card is open.
        if (s.Error is { } err && s.Card == PmRouteCard.None)
        {
            Root.Children.Add(PmKit.Error(SsText.T(err), "pm_routes_error"));
            if (s.ErrorWeb) Root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_routes_error_web", _a.EditWeb));
        }
        // Inbound | Outbound tabs.
        var tabs = Kit.Segmented(new[] { false, true }, s.OutboundTab,
                o => SsText.T(o ? "pmRtTabOutbound" : "pmRtTabInbound"), _a.Tab, "pm_routes_tab", o => o ? "pm_routes_tab_out" : "pm_routes_tab_in")
            .TestId("pm_routes_tabs");
        // The segmented options are false for Inbound and true for Outbound; s.OutboundTab selects
        // one.
        tabs.Margin = new Thickness(0, 12, 0, 0);
        Root.Children.Add(tabs);
        // Falls back to the raw filter id when the canon has no trunk by that id.
        if (s.TrunkFilter is { } filter)
            Root.Children.Add(Kit.Caption(
                SsText.F("pmTrkFilteredBy", ("name", c.Trunk(filter)?.Name ?? filter)), 2)
                .TestId("pm_routes_filter"));
        // The inbound panel is always built and only collapsed on the outbound tab.
        var inbound = new IdStack { Visibility = s.OutboundTab ? Visibility.Collapsed : Visibility.Visible }
            .TestId("pm_routes_inbound").A11yName(SsText.T("pmRtTabInbound"));
        var sections = PbxRoutes.Inbound(c, s.TrunkFilter);
        if (sections.Count == 0)
            inbound.Children.Add(Kit.Caption(SsText.T("pmTrkEmpty"), 8).TestId("pm_routes_inbound_empty"));
        foreach (var sec in sections) inbound.Children.Add(SectionOf(sec, s, c));
        Root.Children.Add(inbound);
        // The outbound, ring-group and check rows and the blocklist are added whatever tab is
        // selected.
        var outbound = PbxOutbound.View(c);
        Root.Children.Add(Nav(SsText.T("pmRouteOutboundTitle"),
            outbound.Enabled ? PbxOutbound.Label(outbound.Fallback, c, PmKit.T) : SsText.T("pmSrOff"),
            "pm_routes_outbound", s.Card == PmRouteCard.Outbound, _a.OpenOutbound));
        // Display-only count of ring groups.
        var groups = PbxRingGroups.Groups(c).Count;
        // Zero groups shows no detail; otherwise the count is formatted in the current culture.
        Root.Children.Add(Nav(SsText.T("pmRingGroupsTitle"),
            groups == 0 ? null : groups.ToString(System.Globalization.CultureInfo.CurrentCulture),
            "pm_routes_groups", s.Card == PmRouteCard.Groups, _a.OpenGroups));
        var check = s.S("route.check");
        var checkRow = Nav(SsText.T("pmRouteCheckTitle"), null, "pm_routes_check",
            s.Card == PmRouteCard.Check, () => _a.OpenCheck(null));
        // The check row is greyed according to the "route.check" element state.
        PmKit.Grey(checkRow, check);
        Root.Children.Add(checkRow);
        if (check.Why is { } checkWhy)
            Root.Children.Add(PmKit.WhyLine(checkWhy, _a.Why, "pm_routes_check_why"));
        Root.Children.Add(Blocklist(s, c, block, blockFocus));
    }

    /// <summary>A hub page's navigation row: title + detail, selected accent on the open card.</summary>
    static Button Nav(string title, string? detail, string testId, bool selected, Action open)
    {
        var row = Kit.NavRow(title, detail, testId, open);
        // Only the open card gets a visible border; the brush is set on every row but shows only
        // at thickness 2.
        row.BorderThickness = new Thickness(selected ? 2 : 0);
        WpfCompat.SetResourceReference(row, Button.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        row.Margin = new Thickness(0, 4, 0, 0);
        return row;
    }

    /// <summary>One inbound section: its head, then the line's route row or its rules.</summary>
    Control SectionOf(PbxInboundSection sec, PmRoutesState s, PbxRouteCanon c)
    {
        // Colons in the section id become underscores in the test id, e.g. "line:5" gives
        // pm_routes_section_line_5.
        var box = new IdStack { Margin = new Thickness(0, 10, 0, 0) }.TestId($"pm_routes_section_{sec.Id.Replace(':', '_')}");
        // A disabled line gets " · " and the off label appended. A trunk section uses its name,
        // falling back to its id. Any other kind is labelled as covering all numbers.
        var head = sec.Kind switch
        {
            PbxInboundKind.Line => sec.Line.Enabled ? sec.Line.Title : sec.Line.Title + " · " + SsText.T("pmSrOff"),
            PbxInboundKind.Trunk => SsText.F("pmRtFromTrunk", ("name", sec.TrunkName ?? sec.TrunkId)),
            _ => SsText.T("pmRtAllNumbers"),
        };
        box.Children.Add(Kit.Label(head));
        if (sec.Kind == PbxInboundKind.Line)
        {
            var line = sec.Line;
            var shape = PbxRoutes.Shape(c, line.Id);
            // A simple shape is summarised from its single route, a complex one gets a fixed
            // label, and any other shape reads as handled by the general routes.
            var summary = shape switch
            {
                PbxRouteShape.Simple simple => PbxRoutes.Summary(simple.Route, c, PmKit.T),
                PbxRouteShape.Complex => SsText.T("pmRtComplex"),
                _ => SsText.T("pmRtByGeneral"),
            };
            var row = Nav(summary, shape is PbxRouteShape.Complex ? SsText.T("pmWhyComplexRule") : null,
                "pm_routes_line_" + line.Id, s.Card == PmRouteCard.Inbound && s.LineId == line.Id,
                () => _a.OpenLine(line.Id));
            // The row shows only the summary, so the accessible name adds the line title in front
            // of it.
            AutomationProperties.SetName(row, line.Title + ", " + summary);
            box.Children.Add(row);
            // A line section lists its rules only when its shape is complex; trunk and other
            // sections always list them.
            if (shape is PbxRouteShape.Complex)
                foreach (var r in sec.Rules) box.Children.Add(RuleCard(r, s, c));
        }
        else foreach (var r in sec.Rules) box.Children.Add(RuleCard(r, s, c));
        return box;
    }

    /// <summary>A rule as a card: its switch, the reason it is greyed, and the web link.</summary>
    Control RuleCard(PbxRouteRule r, PmRoutesState s, PbxRouteCanon c) => Kit.Card(RuleBody(r, s, c, _a), 6);

    internal static StackPanel RuleBody(PbxRouteRule r, PmRoutesState s, PbxRouteCanon c,
        PmRouteActions a, bool webLink = true)
    {
        var box = new StackPanel();
        var toggle = s.S("route.toggle", "toggle:" + r.Id);
        // A rule-specific reason disables the switch only when the element state was enabled, so
        // an earlier reason is not replaced.
        if (toggle.IsEnabled && PbxRoutes.ToggleWhy(r) is { } why) toggle = PbxElementState.Off(why);
        // Label falls back to ComplexKind used as a string key, then to the generic complex label.
        var sw = Kit.Switch(r.Name ?? SsText.T(r.ComplexKind ?? "pmRtComplex"),
            PbxRoutes.Retell(r, c, PmKit.T), r.Enabled,
            UiEls.Id(PhoneUiElement.PbxRouteRuleSwitch) + "_" + r.Id, on => a.Toggle(r.Id, on));
        PmKit.Grey(sw, toggle);
        box.Children.Add(sw);
        if (toggle.Why is { } off) box.Children.Add(PmKit.WhyLine(off, a.Why, "pm_route_rule_why_" + r.Id));
        // Without the web link, the body is just the switch and its optional why line.
        if (!webLink) return box;
        // The web link docks right, the caption fills the rest.
        var web = new IdDock { Margin = new Thickness(0, 2, 0, 0) }.TestId(UiEls.Id(PhoneUiElement.PbxRouteRuleWeb) + "_" + r.Id);
        var link = Kit.TextButton(SsText.T("pmEditWeb"), "pm_route_rule_web_" + r.Id, a.EditWeb);
        DockPanel.SetDock(link, Dock.Right);
        web.Children.Add(link);
        // The caption is added even when empty so it fills the dock beside the link.
        web.Children.Add(Kit.Caption(r.ComplexKind is { } ck ? SsText.T(ck) : ""));
        box.Children.Add(web);
        return box;
    }

    /// <summary>The blocklist: entry rows, then the field to add a number.</summary>
    Control Blocklist(PmRoutesState s, PbxRouteCanon c, string? typed, bool focus)
    {
        var st = s.S("blocklist.edit", "block");
        var box = new IdStack { Margin = new Thickness(0, 16, 0, 0) }
            .TestId(UiEls.Id(PhoneUiElement.PbxBlocklistRows));
        box.Children.Add(Kit.Label(SsText.T("pmBlTitle"), 0));
        if (PbxBlocklist.Anonymous(c))
            box.Children.Add(Kit.Caption(SsText.T("pmBlAnonymous"), 2));
        var rows = PbxBlocklist.Entries(c);
        if (rows.Count == 0)
            box.Children.Add(Kit.Caption(SsText.T("pmBlEmpty"), 4).TestId("pm_routes_block_empty"));
        foreach (var e in rows)
        {
            var dock = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Only "number" entries can be removed here; every other kind gets a web-only why line
            // instead.
            if (e.Kind == "number")
            {
                var entry = e.Value;
                // The entry value is captured in a local so each remove callback keeps its own
                // value.
                var rm = Kit.TextButton(SsText.T("pmBlRemove"), "pm_routes_block_remove_" + entry, () => _a.BlockRemove(entry));
                PmKit.Grey(rm, st);
                DockPanel.SetDock(rm, Dock.Right);
                dock.Children.Add(rm);
            }
            else
            {
                var nope = PmKit.WhyLine("pmWhyWebOnly", _a.Why, "pm_routes_block_web_" + e.Value);
                DockPanel.SetDock(nope, Dock.Right);
                dock.Children.Add(nope);
            }
            var text = new StackPanel();
            // Prefix entries are shown with a trailing ellipsis.
            text.Children.Add(Kit.Text(e.Kind == "prefix" ? e.Value + "…" : e.Value, "Garvora.Text.Body"));
            if (e.Note is { } note) text.Children.Add(Kit.Caption(note));
            dock.Children.Add(text);
            box.Children.Add(dock);
        }
        var add = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // A new field is made on each render, seeded with the text that Render saved from the old
        // one.
        _block = PmKit.Field(typed, "pm_routes_block_number", 32);
        AutomationProperties.SetName(_block, SsText.T("pmBlNumberHint"));
        _block.ToolTip = SsText.T("pmBlNumberHint");
        var go = Kit.Button(SsText.T("pmSrAdd"), false, "pm_routes_block_add", () =>
        {
            // Null-safe read.
            var v = _block?.Text;
            // Null or empty text is ignored; any other text goes to BlockAdd exactly as typed.
            if (v is { Length: > 0 }) _a.BlockAdd(v);
        });
        go.Margin = new Thickness(8, 0, 0, 0);
        PmKit.Grey(go, st);
        PmKit.Grey(_block, st);
        DockPanel.SetDock(go, Dock.Right);
        add.Children.Add(go);
        // The field is added after the right-docked button so it fills the remaining width.
        add.Children.Add(_block);
        box.Children.Add(add);
        if (st.Why is { } why) box.Children.Add(PmKit.WhyLine(why, _a.Why, "pm_routes_block_why"));
        // Focus is restored only when the old field had keyboard focus before the rebuild.
        if (focus) _block.Focus();
        return box;
    }

    /// <summary>
    /// Empties the current field; does nothing before Blocklist has first built one.
    /// </summary>
    public void ClearBlock() { if (_block is not null) _block.Text = ""; }
}
