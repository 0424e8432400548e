using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Api;
using Garvora.Phone.Device;
using Garvora.Phone.Home;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using S = Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>My Number → Where my calls go. <paramref name="always"/> shows the card whatever the view's
/// visibility says; <paramref name="planEntry"/> adds the plan row under the lines.</summary>
internal sealed class HoursCard(PhoneShell shell, bool always = false, bool planEntry = true) : HomeBlock(shell)
{
    /// <summary>
    /// Draws nothing when the view hides the card (unless always is set), when there are no
    /// connections, or when HomeRules says they should not be shown.
    /// </summary>
    protected override void Render()
    {
        var c = Home.Connections;
        if ((!always && !Shell.View.Visible(PhoneUiElement.HoursCard))
            || c is null || !HomeRules.ShowConnections(c))
        {
            Content = null;
            return;
        }
        var zone = ScheduleRules.Zone(c.Timezone);
        var col = new StackPanel();
        col.Children.Add(Kit.Text(S.WhereMyCallsGo, "Garvora.Text.Title"));
        if (c.ApplyPending) col.Children.Add(Kit.Caption(S.AppApplyPending));
        if (c.Unreadable) col.Children.Add(Kit.Caption(S.AppUnreadable));
        foreach (var conn in c.List)
        {
            var line = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The label falls back to the number, then to the internal-number text for the
            // extension.
            line.Children.Add(Kit.Text(conn.Label ?? conn.Number
                                       ?? S.InternalNumber(c.Extension), "Garvora.Text.Body"));
            var mode = conn.Schedule is { Always: false } ? S.AppHoursWeekly : S.AppHoursAlways;
            // OpenNow has three states. Null leaves out the ringing part, so the caption is then
            // only the mode.
            var ring = conn.OpenNow is { } o ? o ? S.AppRingingNow : S.AppNotRingingNow : null;
            line.Children.Add(Kit.Caption(ring is null ? mode : $"{mode} · {ring}"));
            // The next open or close time is shown only for enabled lines, and only when a change
            // lies ahead.
            if (conn.Enabled && NextChange(conn.Schedule, zone) is { } next)
                line.Children.Add(Kit.Caption(next));
            if (HomeRules.ReadOnlyKey(conn) is { } readOnly)
                line.Children.Add(Kit.Caption(S.Table.Get(readOnly)));
            // An entry that cannot be changed gets no pencil.
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            if (HomeRules.Editable(c, conn))
            {
                var pen = Kit.TextButton(S.AppEdit, $"connection_edit_{conn.Id}", () => Edit(conn, c));
                // The pen is added before the line so it docks right, and the line, as the last
                // child, fills the rest.
                DockPanel.SetDock(pen, Dock.Right);
                row.Children.Add(pen);
            }
            row.Children.Add(line);
            col.Children.Add(row);
        }
        if (planEntry && MyPlanFlow.Show(c)) col.Children.Add(PlanEntry(Shell, c));
        Content = Kit.Card(col, Top).TestId(PhoneUiElement.HoursCard.Id());
    }

    /// <summary>The plan row inside the card: opens the plan flow, and its
    /// caption says when a change is still being applied.</summary>
    internal static Button PlanEntry(PhoneShell shell, PhoneMyConnections c)
    {
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Kit.Text(S.PlanEntry, "Garvora.Text.Body"));
        body.Children.Add(Kit.Caption(c.ApplyPending ? S.PlanApplying : S.PlanEntryHint));
        // Same docking order as the line rows: the chevron goes first, docked right, and the body
        // goes last, filling.
        var row = new DockPanel { LastChildFill = true };
        var chevron = Kit.Text("›", "Garvora.Text.Section");
        chevron.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        row.Children.Add(body);
        var button = new Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MinHeight = 48,
            Padding = new Thickness(12, 6),
            Margin = new Thickness(0, 10, 0, 0),
        };
        // The content is a panel, so screen readers take the button's name from here.
        Avalonia.Automation.AutomationProperties.SetName(button, S.PlanEntry);
        // The click handler does not wait for the plan flow; its task is discarded.
        button.Click += (_, _) => _ = MyPlanFlow.OpenAsync(shell);
        return button.TestId(PhoneUiElement.PlanEntry.Id());
    }

    private Task Edit(PhoneMyConnection conn, PhoneMyConnections c) =>
        EditAsync(Shell, conn, c);

    /// <summary>Edit dialog + save, shared by the cards that show a line.
    /// <paramref name="deviceName"/> feeds the dialog heading; <paramref name="draft"/>
    /// prefills the dialog with a change not yet sent. When a device name is given and
    /// the save meets a revision conflict, the dialog reopens on the reloaded row with
    /// the typed change kept.</summary>
    internal static async Task EditAsync(PhoneShell shell, PhoneMyConnection conn, PhoneMyConnections c,
                                         string? deviceName = null, PhoneConnectionChange? draft = null)
    {
        // When the connections give no limit, the dialog gets 4 as its maximum.
        var dialog = new ConnectionEditDialog(conn, c.MaxWindows ?? 4, c.Timezone, deviceName, draft);
        // A cancelled dialog, or one that yields no change, saves nothing and shows no toast.
        if (!await Garvora.UI.Controls.GarvoraDialogs.ShowAsync(shell, dialog)
            || dialog.Change is not { } change) return;
        var result = await HomeData.For(shell).SaveConnectionAsync(change);
        // Only a completed save resorts the devices and refreshes the extension. A deferred or
        // rejected save leaves the data as it is.
        if (result is Offline.SendOutcome.Done)
        {
            DeviceUi.Resort();
            await shell.Data.RefreshExtensionAsync();
        }
        // A revision conflict reopens the edit on the fresh row, the typed change re-applied.
        if (deviceName is not null && result is Offline.SendOutcome.Rejected { Code: "rev_conflict" }
            && HomeData.For(shell).Connections is { } rc
            && rc.List.FirstOrDefault(x => x.Id == conn.Id) is { } fresh)
        {
            // The nested call shows its own toast, and the return skips the one below. Each
            // further conflict reopens the dialog again for as long as the user keeps saving. This
            // needs a device name and the row still present in HomeData's connections; otherwise
            // the conflict ends in the AppRevConflict toast.
            Garvora.UI.Controls.GarvoraToasts.Show(shell, S.DevicesConflict);
            await EditAsync(shell, fresh, rc, deviceName, change);
            return;
        }
        Garvora.UI.Controls.GarvoraToasts.Show(shell, result switch
        {
            Offline.SendOutcome.Done _                               => S.Done,
            Offline.SendOutcome.RetryLater _                         => S.WorkWaitingForNetwork(1),
            Offline.SendOutcome.Rejected { Code: "rev_conflict" }    => S.AppRevConflict,
            Offline.SendOutcome.Rejected r                           => S.AppErrGeneric(r.Code),
            _ => S.Done,
        });
    }

    /// <summary>Next open/close time label; <c>null</c> when there is none.</summary>
    internal static string? NextChange(PhoneSchedule? schedule, TimeZoneInfo zone)
    {
        // A null zone yields no label. The next change is computed from the current UTC instant.
        if (zone is null || ScheduleRules.NextChange(schedule, DateTimeOffset.UtcNow, zone) is not { } t) return null;
        // Short day name in the current culture plus 24-hour time, e.g. "Mon 08:30" under English.
        var when = t.At.ToString("ddd HH:mm", CultureInfo.CurrentCulture);
        return t.Opens ? S.NextOpen(when) : S.NextClose(when);
    }
}

/// <summary>A card holding only the plan row; it is hidden entirely when
/// the plan flow is not offered.</summary>
internal sealed class PlanEntryCard(PhoneShell shell) : HomeBlock(shell)
{
    protected override void Render()
    {
        var c = Home.Connections;
        if (!MyPlanFlow.Show(c)) { Content = null; return; }
        var row = Kit.NavRow(S.PlanEntry, c.ApplyPending ? S.PlanApplying : S.PlanEntryHint,
                             PhoneUiElement.PlanEntry.Id(), () => _ = MyPlanFlow.OpenAsync(Shell));
        Content = Kit.Group(null, [row]);
    }
}
