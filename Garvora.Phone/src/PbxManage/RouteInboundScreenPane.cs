/*
 * Builds the pane that edits how a line's inbound calls are routed, from a PmRoutesState snapshot,
 * and rebuilds every child of Root on each Render call. Render finds the selected line in the
 * canon and adds its title, any error or shadowing notice and the trunk link. It then builds a
 * form whose Who, Wait, After and Save parts each read the current draft. Each edit makes a new
 * PbxSimpleRoute with a with-expression and hands it to Set, which passes it to the route actions
 * and renders again from the stored state carrying that draft. Complex routes show their rules
 * read-only beside a greyed form, and focus in the forwarding number box survives rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>What a route does to an INBOUND call, in simple terms: who answers
/// first, how long it rings, what happens if nobody does, and what happens
/// after office hours. A route whose rules are too complex for this form is
/// shown as it is, with the form greyed and the way out to the web.</summary>
internal sealed class RouteInboundScreenPane
{
    public const string HeaderBack = "\uF15C";

    /// <summary>
    /// Receives every user action from this pane: draft changes, saves, navigation, "why"
    /// explanations and the hand-off to the web.
    /// </summary>
    private readonly PmRouteActions _actions;

    /// <summary>
    /// The last state given to Render; Set renders again from it, and the forwarding box's handler
    /// reads its draft.
    /// </summary>
    private PmRoutesState? _s;
    /// <summary>
    /// The forwarding number box of the current build, or null when the draft's after-hours choice
    /// is not Forward.
    /// </summary>
    private WpfTextBox? _forward;

    public RouteInboundScreenPane(PmRouteActions a)
    {
        _actions = a;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_route_inbound");
    }

    public StackPanel Root { get; }

    public void Render(PmRoutesState s)
    {
        _s = s;
        // Read before Children.Clear drops the box, so a rebuild caused by typing focuses the new
        // box and the user can keep typing.
        var kept = _forward?.IsKeyboardFocusWithin == true;

        Root.Children.Clear();
        _forward = null;

        // A missing canon, a missing line id, or an id the canon no longer holds all lead to the
        // single "gone" text.
        if (s.Canon is not { } c || s.LineId is not { } id || c.Line(id) is not { } line)
        {
            Root.Children.Add(Kit.Text(SsText.T("pmErrGone"), "Garvora.Text.Body")
                .TestId("pm_route_gone"));
            return;
        }

        Root.Children.Add(PmKit.Title(line.Title));

        if (s.Error is { } error)
        {
            Root.Children.Add(PmKit.Error(SsText.T(error), "pm_route_error"));
            // The web button appears only when the state marks the error as one to fix on the web.
            if (s.ErrorWeb) Root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_route_error_web", _actions.EditWeb));
        }
        if (s.Shadow is { } name)
        {
            Root.Children.Add(Kit.Colored(
                    Kit.Caption(SsText.F("pmRtShadowed", ("name", name)), 6), "Garvora.Brand.Warning.Brush")
                .TestId("pm_route_shadowed"));
            Root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_route_shadowed_web", _actions.EditWeb));
        }

        var source = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_route_source");
        if (line.TrunkId is { } trunkId)
        {
            // Falls back to the raw trunk id when the trunk is not found or has no name.
            var trunkName = c.Trunk(trunkId)?.Name ?? trunkId;
            source.Children.Add(Kit.NavRow(SsText.F("pmRtFromTrunk", ("name", trunkName)), null, "pm_route_source_trunk",
                () => _actions.Open(new PbxOpen(PbxTarget.Trunk, trunkId, null))));
        }
        if (!line.Enabled)
            source.Children.Add(Kit.Colored(Kit.Caption(SsText.T("pmRtUnusedNote"), 2), "Garvora.Brand.Warning.Brush"));
        Root.Children.Add(source);

        var shape = PbxRoutes.Shape(c, id);
        var edit = s.S("route.simpleEdit", "save");
        // A disabled state from the routes state keeps its own reason; only an enabled one is
        // replaced for complex routes.
        if (edit.IsEnabled && shape is PbxRouteShape.Complex) edit = PbxElementState.Off("pmWhyComplexRule");

        var form = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmRouteForm));
        if (shape is PbxRouteShape.Complex)
        {
            // The rules already set, shown as they are; editing them is handed
            // over to the web.
            foreach (var rule in PbxRoutes.OwnRules(c, id))
                form.Children.Add(Kit.Card(RoutesScreenPane.RuleBody(rule, s, c, _actions, false), 6));

            form.Children.Add(Kit.Button(SsText.T("pmEditWeb"), false, "pm_route_edit_web", _actions.EditWeb));
        }

        // With no draft the default route is shown, so the greyed form still has values for a
        // complex route.
        var draft = s.Draft ?? PbxSimpleRoute.Default;
        Who(form, c, draft, edit);
        // The ring time and the then-choice are left out when the call goes straight to voicemail.
        if (draft.Who is not PbxRouteWho.Voicemail) Wait(form, draft, edit);
        After(form, s, draft, edit, kept);
        // Complex routes get no save buttons; the web button added above is their way to edit.
        if (shape is not PbxRouteShape.Complex) Save(form, s, draft, edit);
        Root.Children.Add(form);
    }

    /// <summary>
    /// The draft goes to the actions first, then the pane renders from a copy of the stored state
    /// holding that draft, and Render stores the copy as _s.
    /// </summary>
    private void Set(PbxSimpleRoute d)
    {
        _actions.Draft(d);
        if (_s is { } s) Render(s with { Draft = d });
    }

    private void Who(StackPanel form, PbxRouteCanon c, PbxSimpleRoute d, PbxElementState edit)
    {
        form.Children.Add(Kit.Label(SsText.T("pmRtWho"), 4));

        // Any Who value other than staff, group or all is treated as voicemail.
        var kind = d.Who switch
        {
            PbxRouteWho.Staff => "staff",
            PbxRouteWho.Group => "group",
            PbxRouteWho.All => "all",
            _ => "voicemail"
        };
        var who = Kit.Segmented(new[] { "staff", "group", "all", "voicemail" }, kind,
                k => SsText.T(k switch
                {
                    "staff" => "pmRtWhoStaff",
                    "group" => "pmRtWhoGroup",
                    "all" => "pmRtWhoAll",
                    _ => "pmRtWhoVoicemail"
                }), k =>
                {
                    // Picking the segment that is already selected changes nothing.
                    if (k == kind) return;
                    var alt = d with
                    {
                        Who = k switch
                        {
                            "staff" => new PbxRouteWho.Staff(PbxRoutes.StaffChoices(c).FirstOrDefault().Item1 ?? ""),
                            "group" => new PbxRouteWho.Group(PbxRoutes.GroupChoices(c).FirstOrDefault().Item1 ?? ""),
                            "all" => new PbxRouteWho.All(),
                            _ => new PbxRouteWho.Voicemail()
                        }
                    };
                    Set(alt);
                }, "pm_route_who", k => "pm_route_who_" + k)
            .TestId("pm_route_who");
        Grey(who, edit);
        form.Children.Add(who);

        // Only staff and group get an extension picker; all and voicemail need none.
        switch (d.Who)
        {
            case PbxRouteWho.Staff st:
                form.Children.Add(ExtPicker(PbxRoutes.StaffChoices(c), st.Ext, c, edit,
                    e => Set(d with { Who = new PbxRouteWho.Staff(e) })));
                break;
            case PbxRouteWho.Group g:
                form.Children.Add(ExtPicker(PbxRoutes.GroupChoices(c), g.Ext, c, edit,
                    e => Set(d with { Who = new PbxRouteWho.Group(e) })));
                break;
        }

        if (edit.Why is { } why) form.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_route_form_why"));
    }

    /// <summary>A combo of the offered extensions. One that is set but not
    /// offered still shows selected, under its own label.</summary>
    private static ComboBox ExtPicker(IReadOnlyList<(string Ext, string Label)> choices, string selected,
        PbxRouteCanon c, PbxElementState edit, Action<string> pick)
    {
        var cb = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }
            .TestId("pm_route_who_ext");
        AutomationProperties.SetName(cb, SsText.T("pmRtWhoPerson"));

        // A set extension that is not offered is added first so it can still show selected; for
        // example a selected "" shows as "—" with tag "".
        if (choices.All(x => x.Ext != selected))
            cb.Items.Add(new ComboBoxItem
            {
                Content = selected.Length == 0 ? "—" : PbxRoutes.ExtensionLabel(selected, c, PmKit.T),
                Tag = selected
            });
        foreach (var (ext, label) in choices)
            cb.Items.Add(new ComboBoxItem { Content = label, Tag = ext }.TestId("pm_route_who_ext_" + ext));

        cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == selected);
        cb.SelectionChanged += (_, _) =>
        {
            // The handler is attached after the first selection, and choosing the extension
            // already set does not call pick.
            if (cb.SelectedItem is ComboBoxItem { Tag: string e } && e != selected) pick(e);
        };
        PmKit.Grey(cb, edit);
        return cb;
    }

    private void Wait(StackPanel form, PbxSimpleRoute d, PbxElementState edit)
    {
        form.Children.Add(Kit.Label(SsText.T("pmRtWait"), 12));

        var waits = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160 }
            .TestId("pm_route_wait");
        AutomationProperties.SetName(waits, SsText.T("pmRtWait"));
        // Offers 24 choices, from 5 to 120 seconds in steps of 5.
        for (var sec = 5; sec <= 120; sec += 5)
            waits.Items.Add(new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", sec)), Tag = sec });
        // A draft value off this grid, such as 7, is inserted at the top, so the First call below
        // always finds a match.
        if (!waits.Items.OfType<ComboBoxItem>().Any(i => i.Tag is int x && x == d.WaitSec))
            waits.Items.Insert(0, new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", d.WaitSec)), Tag = d.WaitSec });
        waits.SelectedItem = waits.Items.OfType<ComboBoxItem>().First(i => i.Tag is int x && x == d.WaitSec);
        waits.SelectionChanged += (_, _) =>
        {
            if (waits.SelectedItem is ComboBoxItem { Tag: int sec } && sec != d.WaitSec) Set(d with { WaitSec = sec });
        };
        PmKit.Grey(waits, edit);
        form.Children.Add(waits);

        // The two fallback choices after ringing, voicemail or hang up; forwarding is shown
        // separately below as web-only.
        var then = Kit.Segmented(new PbxRouteThen[] { PbxRouteThen.Voicemail, PbxRouteThen.Hangup }, d.Then,
                t => SsText.T(t == PbxRouteThen.Voicemail ? "pmRtWhoVoicemail" : "pmRtThenHangup"),
                t => { if (t != d.Then) Set(d with { Then = t }); }, "pm_route_then",
                t => t == PbxRouteThen.Voicemail ? "pm_route_then_voicemail" : "pm_route_then_hangup")
            .TestId("pm_route_then");
        Grey(then, edit);
        form.Children.Add(then);

        // Forwarding is set on the web only: shown muted, with the reason.
        var forward = new IdStack().TestId("pm_route_then_forward");
        forward.Children.Add(Kit.Colored(Kit.Text(SsText.T("pmRtThenForward"), "Garvora.Text.Body"), "Garvora.Brand.TextMuted.Brush"));
        forward.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _actions.Why, "pm_route_then_forward_why"));
        form.Children.Add(forward);
    }

    private void After(StackPanel form, PmRoutesState s, PbxSimpleRoute d, PbxElementState edit, bool focusForward)
    {
        var hours = s.Hours;
        // After-hours choices beyond "same" are offered only when office hours exist.
        var sameOffered = hours.Count > 0;
        form.Children.Add(Kit.Label(SsText.T("pmRtQAfterHours"), 12));

        if (sameOffered)
        {
            // Office hours, with the time zone they are read in; without one,
            // the phone's own.
            var tz = PbxRouteChecks.TimezoneId(s.RoutingNow) ?? System.TimeZoneInfo.Local.Id;
            var days = PbxRoutes.HoursText(hours, PbxRoutes.Weekdays(System.Globalization.CultureInfo.CurrentUICulture));
            form.Children.Add(Kit.Caption(SsText.F("pmRtHoursFrom", ("tz", tz), ("hours", days)), 2)
                .TestId("pm_route_hours"));
        }

        // Without office hours there is no after-hours choice, unless one is
        // already set.
        var kind = d.AfterHours switch { PbxAfterHours.Voicemail => "voicemail", PbxAfterHours.Forward => "forward", PbxAfterHours.Hangup => "hangup", _ => "same" };
        // For example, with no hours and a draft set to Hangup all four options appear so the set
        // value stays shown; with no hours and Same only "same" appears.
        var options = sameOffered || kind != "same"
            ? new[] { "same", "voicemail", "forward", "hangup" }
            : new[] { "same" };
        var after = Kit.Segmented(options, kind, k => SsText.T(k switch
            {
                "voicemail" => "pmRtWhoVoicemail",
                "forward" => "pmRtThenForward",
                "hangup" => "pmRtThenHangup",
                _ => "pmRtSameAsDay"
            }), k =>
            {
                if (k == kind) return;
                var alt = d with
                {
                    AfterHours = k switch
                    {
                        "voicemail" => new PbxAfterHours.Voicemail(),
                        "forward" => new PbxAfterHours.Forward(""),
                        "hangup" => new PbxAfterHours.Hangup(),
                        _ => new PbxAfterHours.Same()
                    }
                };
                Set(alt);
            }, "pm_route_after", k => "pm_route_after_" + k)
            .TestId("pm_route_after");
        Grey(after, edit);
        form.Children.Add(after);

        if (d.AfterHours is PbxAfterHours.Forward f)
        {
            form.Children.Add(PmKit.FieldLabel(SsText.T("pmRtThenForward")));
            // Stored in _forward so the next Render can tell whether this box had focus.
            var box = _forward = PmKit.Field(f.Number, "pm_route_after_number", 32);
            AutomationProperties.SetName(box, SsText.T("pmRtThenForward"));
            box.TextChanged += (_, _) =>
            {
                // The typed text is cleaned before it is compared or stored.
                var after = new PbxAfterHours.Forward(PbxRoutes.CleanPhone(box.Text));
                // Reads the draft from the stored state, not the captured one; does nothing when
                // there is no draft or the cleaned number matches the stored one, so such
                // keystrokes cause no rebuild.
                if (_s?.Draft is not { } cur || Equals(cur.AfterHours, after)) return;
                Set(cur with { AfterHours = after });
            };
            PmKit.Grey(box, edit);
            form.Children.Add(box);
            if (focusForward) PmKit.FocusWhenShown(box);
        }

        // Without office hours, a line explains that the schedule is set on the web.
        if (!sameOffered) form.Children.Add(PmKit.WhyLine("pmScheduleWeb", _actions.Why, "pm_route_hours_web"));
    }

    private void Save(StackPanel form, PmRoutesState s, PbxSimpleRoute d, PbxElementState edit)
    {
        // The draft is checked knowing whether office hours exist.
        var problem = d.Problem(s.Hours.Count > 0);
        // Both buttons are disabled with the problem as reason only when editing is otherwise
        // allowed; a disabled edit state keeps its own reason.
        var press = edit.IsEnabled && problem is not null
            ? PbxElementState.Off(problem)
            : edit;

        // The problem text is shown only when it is what blocks saving.
        if (edit.IsEnabled && problem is { } why)
            form.Children.Add(PmKit.Error(SsText.T(why), "pm_route_problem"));

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Both buttons share one state; Save calls SaveRoute(false), and save-and-check calls
        // SaveRoute(true).
        actions.Children.Add(PmKit.Action(SsText.T("pmSave"), press, "pm_route_save", true,
            () => _actions.SaveRoute(false), _actions.Why));
        actions.Children.Add(
            PmKit.Action(SsText.T("pmRtSaveAndCheck"), press, "pm_route_save_check", false,
                () => _actions.SaveRoute(true), _actions.Why));
        form.Children.Add(actions);
    }

    /// <summary>
    /// Greys each control child of a segmented panel, not the panel itself; when enabled it does
    /// nothing.
    /// </summary>
    private static void Grey(Panel p, PbxElementState state)
    {
        if (state.IsEnabled) return;
        foreach (var child in p.Children.OfType<Control>())
            PmKit.Grey(child, state);
    }
}
