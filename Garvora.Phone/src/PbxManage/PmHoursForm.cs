/*
 * Builds the opening-hours step of the PBX setup wizard as an Avalonia control tree. Each call to
 * Build reads from a working draft. Fill seeds that draft from the store's hours data, and Build
 * renders the mode switch, the weekly windows, the holiday note, the after-hours choice and the
 * footer. Every edit replaces _draft with a modified copy and then invokes the changed callback.
 * Save hands the current draft to the store's SaveHoursAsync, and _advance picks whether the
 * button reads Next or Save.
 */
namespace Garvora.Phone.Ui.PbxManage;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.UI.Controls;
using Compat;
using Manage.Pbx;
using Ui.SelfServe;

/// The opening hours form: always open, or weekly windows with break gaps,
/// plus what happens to calls after hours.
sealed class PmHoursForm
{
    PmSetupStore _store;
    bool _advance;
    Action<string> _why;
    Action _openWeb;
    Action _changed;
    Action? _skip;
    PbxWizHoursDraft _draft;
    /// <summary>
    /// These fields record the config revision and form epoch the draft was last loaded from. Fill
    /// reloads only when either one differs, so unsaved edits survive repeated Build calls.
    /// </summary>
    long? _filledRev;
    bool _filled;
    int _epoch;

    /// <summary>
    /// Lists Monday first and Sunday last. The keys are the day numbers stored in a window's Days,
    /// matching DayKeys, where 0 maps to the Sunday text.
    /// </summary>
    static readonly int[] WeekOrder = { 1, 2, 3, 4, 5, 6, 0 };

    static readonly Dictionary<int, string> DayKeys = new()
    {
        [0] = "pmDaySun", [1] = "pmDayMon", [2] = "pmDayTue", [3] = "pmDayWed",
        [4] = "pmDayThu", [5] = "pmDayFri", [6] = "pmDaySat"
    };

    public PmHoursForm(PmSetupStore store, bool advance,
        Action<string> why,
        Action openWeb, Action changed, Action? skip = null)
    {
        _store = store; _advance = advance; _why = why; _openWeb = openWeb; _changed = changed; _skip = skip;
        _draft = PbxWizHoursDraft.Default;
        // While _filled is still false, the first Fill loads from the store whatever this value
        // is.
        _epoch = -1;
    }

    public Avalonia.Controls.StackPanel Build()
    {
        // Runs before anything reads _draft, so the controls reflect the store's latest revision
        // when it has changed.
        Fill();
        var body = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var steps = _store.Steps?.Hours;
        var st = _store.State(PbxWizStep.Hours, "hours");
        var blocked = PbxWizard.HoursBlocker(steps);
        // The form is editable only when the step state allows it and HoursBlocker reports no
        // problem.
        var editable = st.IsEnabled && blocked == null;
        var noTimezone = _store.Steps?.Timezone == null;
        var dimmed = PbxElementState.Off(st.Why ?? "pmWhyReadOnly");
        // Three cases: editable gives Enabled; a step that is enabled but blocked is greyed with
        // the blocker key, or pmWhyWebOnly when there is none; a disabled step reuses its own
        // reason, or pmWhyReadOnly.
        var controlState = editable ? PbxElementState.Enabled
            : (st.IsEnabled ? PbxElementState.Off(blocked ?? "pmWhyWebOnly") : dimmed);
        body.Children.Add(PmKit.Title(SsText.T("ssStepHours")));
        if (st.Why is { } why) body.Children.Add(PmKit.WhyLine(why, _why, "pm_wiz_hours_why"));

        if (blocked != null)
        {
            body.Children.Add(Kit.Colored(Kit.Caption(SsText.T(blocked)), "Garvora.Brand.TextMuted.Brush")
                .TestId("pm_wiz_hours_problem"));
            // The web link is offered only for these two problem codes. Other blockers show just
            // the caption.
            if (steps?.Problem == "full_editor" || steps?.Problem == "no_pbx")
                body.Children.Add(Kit.TextButton(SsText.T("pmOpenWeb"), "pm_wiz_hours_web", _openWeb));
        }

        // Mode.
        var mode = Kit.Segmented([false, true], _draft.AlwaysOpen,
                a => SsText.T(a ? "pmHrsAlways" : "pmHrsSchedule"), SetAlwaysOpen, "pm_wiz_hours_mode",
                a => a ? "pm_wiz_hours_mode_always" : "pm_wiz_hours_mode_schedule")
            .TestId("pm_wiz_hours_mode");
        GreyAll(mode, controlState);
        body.Children.Add(mode);
        body.Children.Add(Kit.Caption(SsText.T("pmHrsTimezone") + ": " + (_store.Steps?.Timezone ?? "—"))
            .TestId("pm_wiz_hours_tz"));

        if (!_draft.AlwaysOpen)
        {
            // When the form is editable, schedule controls are still greyed if no timezone is set.
            // Otherwise they share controlState.
            var schedState = editable ? (noTimezone ? PbxElementState.Off("pmErrStepTimezone")
                    : PbxElementState.Enabled)
                : controlState;
            if (noTimezone) body.Children.Add(PmKit.WhyLine("pmErrStepTimezone", _why, "pm_wiz_hours_no_tz"));
            for (var i = 0; i < _draft.Windows.Count; i++)
                body.Children.Add(WindowRow(i, schedState));
            var controls = new WrapPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
            // The add button disappears once the window count reaches MaxWindows, which defaults
            // to 4 when the step data is absent.
            if (_draft.Windows.Count < (steps?.MaxWindows ?? 4))
                controls.Children.Add(Small(SsText.T("pmHrsAddBreak"), "pm_wiz_hours_add", schedState, () =>
                {
                    var windows = _draft.Windows.ToList();
                    windows.Add(PbxWizWindow.Standard);
                    _draft = _draft with { Windows = windows.ToArray() };
                    _changed();
                }));
            // Copying weekdays needs at least one window to copy from, so it is greyed when there
            // are none.
            controls.Children.Add(Small(SsText.T("pmHrsCopyWeekdays"), "pm_wiz_hours_weekdays",
                _draft.Windows.Count == 0 ? PbxElementState.Off("pmErrInvalidField") : schedState,
                () =>
                {
                    _draft = PbxWizard.CopyWeekdays(_draft);
                    _changed();
                }));
            body.Children.Add(controls);

            // Holidays are shown here but can only be edited on the web.
            var holidays = new IdStack { Margin = new Avalonia.Thickness(0, 6, 0, 0) }
                .TestId("pm_wiz_hours_holidays");
            holidays.Children.Add(Kit.Colored(Kit.Text(SsText.T("pmHrsHolidays"), "Garvora.Text.Body", 0),
                "Garvora.Brand.TextMuted.Brush"));
            holidays.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _why, "pm_wiz_hours_holidays_why"));
            body.Children.Add(holidays);

            body.Children.Add(Kit.Label(SsText.T("pmRtQAfterHours"), 12));
            var off = Kit.Segmented(PbxWizard.OffChoices(steps?.CanKeep ?? false), _draft.OffHours,
                    o => SsText.T(PbxWizard.OffKey(o)), SetOffHours, "pm_wiz_hours_off",
                    o => "pm_wiz_hours_off_" + PbxWizard.Wire(o))
                .TestId("pm_wiz_hours_off");
            GreyAll(off, controlState);
            body.Children.Add(off);
        }

        // The preview is shown only when Preview returns a pair. A non-null time is substituted
        // into the text as the time parameter.
        if (PbxWizard.Preview(steps, _store.Steps?.Timezone) is var (pv, at))
            body.Children.Add(Kit.Caption(at != null ? SsText.F(pv, ("time", at)) : SsText.T(pv), 6)
                .TestId("pm_wiz_hours_preview"));
        if (editable && PbxWizard.HoursError(_draft, steps?.MaxWindows ?? 4) is { } e)
            body.Children.Add(PmKit.Error(SsText.T(e), "pm_wiz_hours_error"));

        // Precedence: a missing timezone blocks saving only in schedule mode; next, any HoursError
        // blocks it; otherwise the button follows editability.
        var saveState = editable && noTimezone && !_draft.AlwaysOpen ? PbxElementState.Off("pmErrStepTimezone")
            : (editable && PbxWizard.HoursError(_draft, steps?.MaxWindows ?? 4) is { } he ? PbxElementState.Off(he)
                : (editable ? PbxElementState.Enabled : controlState));
        var footer = new WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        footer.Children.Add(PmKit.Action(SsText.T(_advance ? "pmNext" : "pmSave"), saveState,
            "pm_wiz_hours_save", true, () => _store.SaveHoursAsync(_draft, _advance), _why));
        if (_skip is not null)
            footer.Children.Add(PmKit.Action(SsText.T("pmWizSkip"),
                st.IsEnabled ? _store.State(PbxWizStep.Done, "patch") : st,
                "pm_wiz_hours_skip", false, _skip, _why));
        body.Children.Add(footer);
        return body;
    }

    void Fill()
    {
        var steps = _store.Steps;
        if (steps is null) return;
        // Returns early when nothing changed, so Build does not discard edits in progress.
        if (_filled && _filledRev == steps.ConfigRevision && _epoch == _store.FormEpoch) return;
        _draft = PbxWizard.HoursDraft(steps.Hours);
        _filledRev = steps.ConfigRevision;
        _epoch = _store.FormEpoch;
        _filled = true;
    }

    Border WindowRow(int index, PbxElementState st)
    {
        // The window is captured only for initial values. The handlers below reread
        // _draft.Windows[index], so they act on the latest draft and not on this snapshot.
        var window = _draft.Windows[index];
        var card = new StackPanel();
        var days = new WrapPanel();
        foreach (var k in WeekOrder)
        {
            var name = SsText.T(DayKeys[k]);
            var box = new WpfCheckBox
            {
                Content = name,
                IsChecked = window.Days.Contains(k),
                Margin = new Thickness(0, 0, 10, 4),
                MinHeight = 28
            }.TestId($"pm_wiz_hours_day_{index}_{k}");
            AutomationProperties.SetName(box, name);
            var day = k;
            // Each checkbox edits only its own day. For example, unchecking Tuesday in window 1
            // replaces window 1 with WithDay(2, false).
            box.Checked += (_, _) => SetWindow(index, _draft.Windows[index].WithDay(day, true));
            box.Unchecked += (_, _) => SetWindow(index, _draft.Windows[index].WithDay(day, false));
            PmKit.Grey(box, st);
            days.Children.Add(box);
        }
        card.Children.Add(days);

        var times = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        times.Children.Add(TimePicker(SsText.T("pmHrsOpen"), window.From, $"pm_wiz_hours_from_{index}", st,
            v => SetWindow(index, _draft.Windows[index] with { From = v })));
        times.Children.Add(TimePicker(SsText.T("pmHrsClose"), window.To, $"pm_wiz_hours_to_{index}", st,
            v => SetWindow(index, _draft.Windows[index] with { To = v })));
        // A delete button appears only when more than one window exists, so the schedule always
        // keeps at least one.
        if (_draft.Windows.Count > 1)
            times.Children.Add(Small(SsText.T("delete"), $"pm_wiz_hours_remove_{index}", st, () =>
            {
                _draft = _draft with { Windows = _draft.Windows.Where((_, i) => i != index).ToList() };
                _changed();
            }));
        card.Children.Add(times);

        // A window with no days selected shows a day-off caption instead of being rejected here.
        if (window.Days.Count == 0)
            card.Children.Add(Kit.Caption(SsText.T("pmHrsDayOff"), 2));
        return Kit.Card(card, 6).TestId($"pm_wiz_hours_window_{index}");
    }

    void SetWindow(int index, PbxWizWindow w)
    {
        // Ignores indices that a removal has already made stale.
        if (index >= _draft.Windows.Count) return;
        var windows = _draft.Windows.ToList();
        windows[index] = w;
        _draft = _draft with { Windows = windows };
        _changed();
    }

    static StackPanel TimePicker(string title, string value, string testId, PbxElementState st,
        Action<string> pick)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        panel.Children.Add(PmKit.FieldLabel(title));
        var cb = new ComboBox { MinHeight = 32, MinWidth = 96, Margin = new Thickness(0, 4, 0, 0) }
            .TestId(testId);
        AutomationProperties.SetName(cb, title);
        // Produces 96 quarter-hour slots: i = 37 gives 37/4 = 9 and 37%4*15 = 15, which is
        // "09:15".
        var choices = Enumerable.Range(0, 96).Select(i => $"{i / 4:00}:{i % 4 * 15:00}").ToList();
        // A stored time that passes TimeOk but is off the grid, such as "09:10", is added. Because
        // every entry is zero-padded, ordinal sorting places it between "09:00" and "09:15".
        if (!choices.Contains(value) && PbxWizard.TimeOk(value))
            choices = choices.Append(value).Order(StringComparer.Ordinal).ToList();
        foreach (var t in choices)
            cb.Items.Add(new ComboBoxItem { Content = t, Tag = t });
        // If the value is not among the choices, nothing is selected.
        cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == value);
        cb.SelectionChanged += (_, _) =>
        {
            // Reports only a real change of time, so reselecting the current value does not edit
            // the draft.
            if ((cb.SelectedItem as ComboBoxItem)?.Tag is string picked && picked != value)
                pick(picked);
        };
        PmKit.Grey(cb, st);
        panel.Children.Add(cb);
        return panel;
    }

    Button Small(string text, string testId, PbxElementState st, Action act)
    {
        var button = Kit.TextButton(text, testId, act);
        button.Margin = new Thickness(0, 0, 12, 0);
        PmKit.Grey(button, st);
        return button;
    }

    static void GreyAll(Panel p, PbxElementState state)
    {
        // When the state is enabled, the children are left untouched.
        if (state.IsEnabled) return;
        foreach (var c in p.Children.OfType<Control>())
            PmKit.Grey(c, state);
    }

    void SetAlwaysOpen(bool alwaysOpen)
    {
        // Returns early when nothing changed, so no redundant change notification is raised.
        if (alwaysOpen == _draft.AlwaysOpen) return;
        _draft = _draft with { AlwaysOpen = alwaysOpen };
        _changed();
    }

    void SetOffHours(PbxWizOff o)
    {
        // Same guard as SetAlwaysOpen: the callback fires only when the choice actually changes.
        if (o == _draft.OffHours) return;
        _draft = _draft with { OffHours = o };
        _changed();
    }
}
