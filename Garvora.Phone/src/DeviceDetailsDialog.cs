using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using System.Globalization;
using System.Linq;

namespace Garvora.Phone.Ui;

/// <summary>One connection's details: its identity, how it connects, its current condition, when it rings, and which call types ring here. Read-only facts apart from Rename and Disconnect.</summary>
public sealed class DeviceDetailsDialog : GarvoraDialog
{
    /// <summary>
    /// Set by Then and read by OpenAsync once the dialog has closed. A later Then replaces an
    /// earlier one, so only the last request runs. It stays null when the dialog is closed with
    /// Done.
    /// </summary>
    private System.Func<System.Threading.Tasks.Task>? _then;
    private DeviceDetailsDialog(PhoneShell shell, DeviceRow r)
    {
        Title = PhoneStrings.DevicesPropertiesTitle;
        PrimaryText = PhoneStrings.Done; ShowSecondary = false;
        CloseTestId = "device_details_close";
        var me = HomeData.For(shell).Connections;
        var now = DeviceUi.Current(shell, me);
        // The current view's timezone wins, and the connections' own timezone is the fallback. The
        // result can still be null, and the moment and schedule helpers below receive it as it is.
        var zone = now.View?.Timezone ?? me?.Timezone;
        var tz = ScheduleRules.Zone(zone);
        var it = r.Item;
        var busy = DeviceUi.IsDisconnecting(r);
        // Rename and Disconnect stay disabled while the data is stale or a disconnect is already
        // under way.
        var usable = !now.Stale && !busy;

        var body = new StackPanel { MaxWidth = 480, Margin = new Thickness(0, 0, 16, 0) };

        // Header: what it is, its name, badges.
        var head = new DockPanel();
        var icon = new GarvoraIcon { Concept = DeviceUi.Concept(r.Kind), FontSize = 24, Width = 32, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(actions, Dock.Right);
        var text = new StackPanel();
        var title = Kit.Text(r.Name, "Garvora.Text.Title", 0);
        title.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(title);
        text.Children.Add(Kit.Caption(DeviceUi.TypeName(r.Kind)));
        if (r.Badge is { } badge) { var pill = DeviceUi.BadgeView(DeviceUi.BadgeText(badge)); pill.Margin = new Thickness(0, 4, 0, 0); pill.HorizontalAlignment = HorizontalAlignment.Left; text.Children.Add(pill); }
        head.Children.Add(actions); head.Children.Add(text);
        body.Children.Add(head.TestId("device_identity"));

        // Actions: Rename and Disconnect, as controls.
        if (DeviceUi.CanEdit(r))
            actions.Children.Add(DeviceUi.EditButton(r, usable, () => Then(() => DeviceUi.EditAsync(shell, r))).TestId(PhoneUiElements.Id(PhoneUiElement.DevicesProperties)));
        else
            body.Children.Add(Kit.Caption(PhoneStrings.ManagerCanChange, 6));
        if (r.Disconnect != DeviceIcon.None)
            actions.Children.Add(DeviceUi.DisconnectButton(r, usable, () => Then(() => DeviceUi.DisconnectAsync(shell, r))).TestId(PhoneUiElements.Id(PhoneUiElement.DevicesDisconnect)));
        // Busy is checked first, so a disconnect in progress hides the reason captions for a
        // missing or unavailable Disconnect.
        if (busy) body.Children.Add(Kit.Caption(PhoneStrings.DevicesDisconnecting, 6));
        else if (r.Disconnect == DeviceIcon.None) body.Children.Add(Kit.Caption(DeviceUi.DisconnectReasonText(it.Actions.Disconnect.Reason), 6));
        else if (r.Disconnect == DeviceIcon.Unavailable) body.Children.Add(Kit.Caption(PhoneStrings.DevicesEndCallFirst, 6));

        // Which account and extension these belong to. The location names it, because a company can have two called Support that ring one response group.
        if ((shell.Data.Extension?.Extension ?? shell.Host.Connector.Account?.Extension) is { } ext)
            body.Children.Add(Kit.Text(PhoneStrings.DevicesScope(shell.Host.Connector.Account?.LocationName ?? "", ext), "Garvora.Text.Body", 12).TestId("device_scope"));

        // STATUS
        var status = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var condition = Kit.Text(DeviceUi.StatusText(r.Status), "Garvora.Text.Body", 0);
        if (r.Status == DeviceStatus.Online) Kit.Colored(condition, "Garvora.Brand.Success.Brush");
        status.Children.Add(condition);
        if (r.Status == DeviceStatus.NeverSeen) status.Children.Add(Kit.Caption(PhoneStrings.DevicesNoLastSeen));
        var last = DeviceUi.LastCallText(it, zone, true);
        if (last != null) status.Children.Add(Kit.Text(last, "Garvora.Text.Body", 0));
        if (now.Stale && now.DataAtMs is { } at) status.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.DevicesDataAt(DeviceUi.Moment(System.DateTimeOffset.FromUnixTimeMilliseconds(at), zone))), "Garvora.Brand.Warning.Brush"));
        body.Children.Add(status.TestId("device_connection"));

        // WHEN THE CONNECTION RINGS. The server's computed state is shown rather than recomputed here.
        var sched = new StackPanel();
        sched.Children.Add(Kit.Label(PhoneStrings.DevicesWhenRings, 12));
        if (r.Connection is { } c) sched.Children.Add(Kit.Text(Summary(c.Schedule), "Garvora.Text.Body", 0));
        if (me?.ApplyPending == true) sched.Children.Add(Kit.Caption(PhoneStrings.DevicesApplying));
        var state = it.ScheduleState;
        // A schedule counts as limited if it is not Always or if the server reports a next change
        // time. A null connection and a null state together mean unlimited.
        var limited = r.Connection?.Schedule is { Always: false } || state?.NextChangeAt != null;
        var active = r.Status != DeviceStatus.NeverSeen;
        // On an always-on schedule, "open now" adds nothing, so it appears only when limited.
        // "Closed" appears for any active device. A null OpenNow falls through to the timezone
        // branch.
        if (state?.OpenNow == true) { if (limited && active) sched.Children.Add(Kit.Caption(PhoneStrings.DevicesScheduleOpen)); }
        else if (state?.OpenNow == false) { if (active) sched.Children.Add(Kit.Caption(PhoneStrings.DevicesScheduleClosed)); }
        // The server could not evaluate a limited schedule because its timezone is unknown. Shown as its own fact, never as open or closed.
        else if (limited) sched.Children.Add(Kit.Caption(PhoneStrings.DevicesTimezoneMissing));
        // NextOpen picks the wording. For example, NextOpen true reads as the time it next opens.
        if (active) { var next = DeviceUi.Moment(state?.NextChangeAt, zone, false); if (next != null) sched.Children.Add(Kit.Caption(state?.NextOpen == true ? PhoneStrings.DevicesNextOpen(next) : PhoneStrings.DevicesNextClosed(next))); }
        if (limited && !string.IsNullOrEmpty(zone)) sched.Children.Add(Kit.Caption(PhoneStrings.DevicesWorkTimezone(zone)));
        // Shown only where a Rename could respond.
        if (r.Connection != null && DeviceUi.CanEdit(r) && !r.CanEditSchedule) sched.Children.Add(Kit.Caption(PhoneStrings.ManagerCanChange));
        body.Children.Add(sched.TestId("device_schedule"));

        // WHICH CALL TYPES RING HERE — the account policy combined with this connection's lines.
        var ring = new StackPanel();
        if (it.RingPlan is { } plan)
        {
            ring.Children.Add(Kit.Label(PhoneStrings.DevicesCallTypes, 12));
            // Order matters here. Excluded is checked before Partial, and Partial before Group and
            // Direct. The final branch covers every plan without Direct.
            if (!plan.Included) { ring.Children.Add(Kit.Colored(Kit.Text(PhoneStrings.DevicesOutOfPlan, "Garvora.Text.Body", 0), "Garvora.Brand.Danger.Brush")); ring.Children.Add(Kit.Caption(PhoneStrings.DevicesOutOfPlanHint)); }
            else if (plan.Partial) ring.Children.Add(Kit.Text(PhoneStrings.DevicesPlanVaries, "Garvora.Text.Body", 0));
            else if (plan.Group && plan.Direct) ring.Children.Add(Kit.Text(PhoneStrings.DevicesRingBoth, "Garvora.Text.Body", 0));
            else if (plan.Direct) { ring.Children.Add(Kit.Text(PhoneStrings.DevicesRingDirect, "Garvora.Text.Body", 0)); ring.Children.Add(Kit.Caption(PhoneStrings.DevicesRingDirectHint)); }
            else { ring.Children.Add(Kit.Text(PhoneStrings.DevicesRingGroup, "Garvora.Text.Body", 0)); ring.Children.Add(Kit.Caption(PhoneStrings.DevicesRingGroupHint)); }
        }
        // This is added even when RingPlan is null, so the test id always exists, possibly on an
        // empty panel.
        body.Children.Add(ring.TestId("device_ring_plan"));

        // CALL HELP
        var help = new StackPanel();
        help.Children.Add(Kit.Label(PhoneStrings.CallHelp, 12));
        // These two codes are never listed as call problems. When the plan excludes this
        // connection, the call types section above shows it as out of plan.
        var problems = it.Health.Problems.Where(p => p.Code != "connection_disabled" && p.Code != "not_in_ring_plan").ToList();
        if (problems.Count > 0) foreach (var p in problems)
        {
            var line = Kit.Text(DeviceUi.ProblemText(p.Code), "Garvora.Text.Body", 0);
            if (p.Severity == "blocker") Kit.Colored(line, "Garvora.Brand.Danger.Brush");
            help.Children.Add(line);
        }
        else help.Children.Add(Kit.Text(it.Health.State switch { "ok" => PhoneStrings.DevicesHealthOk, "unknown" => PhoneStrings.DevicesNoDiagnosticData, _ => PhoneStrings.DevicesConnectionProblem }, "Garvora.Text.Body", 0));
        if (DeviceUi.Moment(it.Health.ReportAt, zone, true) is { } reported) help.Children.Add(Kit.Caption(PhoneStrings.DevicesReportAt(reported)));
        if (DeviceUi.Moment(it.Health.LastCheckAt, zone, true) is { } last2) help.Children.Add(Kit.Caption(PhoneStrings.DevicesLastCheck(last2)));
        // This client's own call help is offered only here, where it actually runs. A SIP device is checked at its handset.
        if (r.IsThis)
        {
            // Then closes this dialog first, so the help page opens after it rather than on top of
            // it.
            var open = Kit.NavRow(PhoneStrings.CallHelp, null, "device_help_open", () => Then(() => { CallHelpPage.Open(shell); return System.Threading.Tasks.Task.CompletedTask; }), null);
            open.Margin = new Thickness(0, 6, 0, 0);
            help.Children.Add(open);
        }
        else help.Children.Add(Kit.Caption(it.Kind == "sipAccount" ? PhoneStrings.DevicesDeskPhoneCheck : PhoneStrings.DevicesCheckHere, 4));
        help.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(help.TestId("device_help"));

        // When it connected, and whether it counts toward the limit.
        var seen = new StackPanel();
        if (Garvora.Phone.Home.MyDevices.ConnectedLocal(it.ConnectedAt, tz) is { } moment)
            seen.Children.Add(Kit.Caption(PhoneStrings.DevicesConnectedAt(moment.ToString("D", CultureInfo.CurrentCulture)), 12));
        body.Children.Add(seen.TestId("device_connected_at"));

        var limit = new StackPanel();
        if (it.CountsTowardLimit)
        {
            limit.Children.Add(Kit.Caption(PhoneStrings.DevicesCountsTowardLimit, 12));
            limit.Children.Add(Kit.Caption(PhoneStrings.DevicesQuotaHint));
        }
        if (Garvora.Phone.Home.MyDevices.PhonesOnAccount(it) is { } phones) limit.Children.Add(Kit.Text(PhoneStrings.DevicesPhonesOnAccount(phones), "Garvora.Text.Body", 6));
        // A null count does not match the pattern, so this appears only for two or more contacts.
        if (it.RegisteredContacts is >= 2) limit.Children.Add(Kit.Caption(PhoneStrings.DevicesSharedConnection, 6));
        body.Children.Add(limit.TestId("device_limit"));

        // Only what is true, so an absent fact leaves no empty line. Hidden until Technical details is opened: they are help, not what a caller or admin needs on sight.
        var tech = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Missing parts are skipped. A name with a null version gives the name alone, and if both
        // are empty no OS line is shown.
        var os = string.Join(" ", new[] { it.Details?.OsName, it.Details?.OsVersion }.Where(x => !string.IsNullOrEmpty(x)));
        if (os.Length > 0) tech.Children.Add(Kit.Caption(PhoneStrings.DevicesOs(os)));
        if (it.Details?.AppVersion is { Length: > 0 } ver) tech.Children.Add(Kit.Caption(PhoneStrings.DevicesAppVersion(ver)));
        // Non-secret evidence only, shortened.
        tech.Children.Add(Kit.Caption(PhoneStrings.DevicesShortId(r.ConnectionId)));
        // Collapsed: this is proof and diagnostic detail.
        var more = new Expander { Header = PhoneStrings.DevicesMore, Content = tech, IsExpanded = false, Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(more.TestId("device_technical"));

        // The whole dialog scrolls.
        Content = new ScrollViewer { MaxHeight = 560, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = body };
        this.TestId("device_details");
    }
    /// <summary>Shows the dialog. After it closes, whatever was asked for next runs.</summary>
    public static async System.Threading.Tasks.Task OpenAsync(PhoneShell shell, DeviceRow r)
    {
        var dialog = new DeviceDetailsDialog(shell, r);
        await GarvoraDialogs.ShowAsync(shell, dialog);
        // Awaited only after ShowAsync returns, so the follow-up never runs while this dialog is
        // still open.
        if (dialog._then is { } then) await then();
    }
    // Remembers the next action and closes; the action runs once the dialog has closed.
    private void Then(System.Func<System.Threading.Tasks.Task> next) { _then = next; RequestClose(false); }

    private static string Summary(PhoneSchedule? s)
    {
        // A null schedule reads the same as an always-on one.
        if (s is null || s.Always) return PhoneStrings.AppHoursAlways;
        var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        // AbbreviatedDayNames is indexed with Sunday as 0. This order lists Monday first and
        // Sunday last. In an English culture, Days {0, 1, 5} read "Mon, Fri, Sun".
        var order = new[] { 1, 2, 3, 4, 5, 6, 0 };
        // Days are filtered through the order array, so values outside 0–6 are dropped and
        // duplicates print once. Each window becomes "days From–To", and windows are joined with
        // "; ".
        var parts = s.Windows.Select(w => string.Join(", ", order.Where(d => w.Days.Contains(d)).Select(d => names[d])) + " " + w.From + "–" + w.To);
        return PhoneStrings.AppHoursWeekly + ": " + string.Join("; ", parts);
    }
}
