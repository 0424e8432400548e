using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Tasks;

/// <summary>
/// The new-task form: number, name and comment, started from <see cref="TaskPrefill"/> (a log row,
/// a live call, a number or nothing). Saving sends the task's case through the task outbox.
/// </summary>
internal static class TaskFormDialog
{
    /// <summary>The size a sheet may take over the shell: its width less the margins, and its height.</summary>
    public static (double, double) Sheet(PhoneShell shell) =>
        (Math.Max(280, shell.Bounds.Width - 32), Math.Max(240, shell.Bounds.Height - 96));

    public static async Task Open(TaskHub hub, TaskPrefill p)
    {
        var phone = new WpfTextBox { Text = p.Phone, MaxLength = 32 }.TestId("task_form_phone");
        var name = new WpfTextBox { Text = p.Name, MaxLength = 80 }.TestId("task_form_name");
        var comment = new WpfTextBox { MaxLength = 1000, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 72 }
            .TestId("task_form_comment");
        AutomationProperties.SetName(phone, PhoneStrings.Number);
        AutomationProperties.SetName(name, PhoneStrings.FormName);
        AutomationProperties.SetName(comment, PhoneStrings.FormComment);
        var panel = new StackPanel();
        // The call the task comes from: its line and when it was.
        if (p.CallAtMs is { } at)
            panel.Children.Add(Kit.Caption(string.Join(" · ", new[] { p.CallLine,
                DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("g", CultureInfo.CurrentCulture) }
                .Where(s => !string.IsNullOrEmpty(s))), 0).TestId("task_form_call"));
        panel.Children.Add(Kit.Caption(PhoneStrings.Number, 8));
        panel.Children.Add(phone);
        panel.Children.Add(Kit.Caption(PhoneStrings.FormName, 8));
        panel.Children.Add(name);
        panel.Children.Add(Kit.Caption(PhoneStrings.FormComment, 8));
        panel.Children.Add(comment);
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.FormAdd.TrimStart('＋', '+', ' '),
            PrimaryText = PhoneStrings.TaskEditSave,
            PrimaryTestId = "task_form_save",
            CloseTestId = "task_form_close",
            ShowSecondary = false,
            Content = new Border { Width = Math.Min(480, Sheet(hub.Shell).Item1), Child = panel },
        };
        dialog.TestId("task_form");
        // Saving needs an outside number to call back.
        void Check() => dialog.IsPrimaryEnabled = SaveContactLogic.ExternalNumber(phone.Text) is not null;
        phone.TextChanged += (_, _) => Check();
        Check();
        if (!await GarvoraDialogs.ShowAsync(hub.Shell, dialog) || SaveContactLogic.ExternalNumber(phone.Text) is not { } number) return;
        var result = await hub.Service.CreateAsync(Case(hub, p, number, (name.Text ?? "").Trim(), (comment.Text ?? "").Trim()));
        GarvoraToasts.Show(hub.Shell, result switch
        {
            CallbackCaseResult.Ok => PhoneStrings.TaskEditSaved,
            CallbackCaseResult.RetryLater => PhoneStrings.TaskQueued,
            CallbackCaseResult.Rejected r => PhoneStrings.TaskFailed(r.Code),
            _ => PhoneStrings.TaskClosed,
        });
        await hub.RefreshAsync(true);
    }

    /// <summary>The task's case as the cloud takes it (<c>POST /v1/phone/owners/{owner}/tasks</c>).</summary>
    private static JsonObject Case(TaskHub hub, TaskPrefill p, string phone, string name, string comment) => new()
    {
        ["locationId"] = hub.Shell.Host.Connector.Account?.LocationId,
        ["phone"] = phone,
        ["name"] = name.Length > 0 ? name : null,
        ["comment"] = comment.Length > 0 ? comment : null,
        ["source"] = p.FromLiveCall ? "live" : p.CallId is not null ? "call" : "manual",
        ["pbxCallId"] = p.CallId,
        ["callAtMs"] = p.CallAtMs,
        ["lineLabel"] = p.CallLine,
        ["lineId"] = p.LineId,
        ["timezone"] = DeviceTimeZone.IanaId(),
    };
}
