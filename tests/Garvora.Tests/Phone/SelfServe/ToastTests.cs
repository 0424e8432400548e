using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Garvora.Phone.Contacts;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Phone.Ui.Tasks;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Notifications;
using Garvora.Tests.Hosts;
using Garvora.Tests.Phone.Start;

namespace Garvora.Tests.Phone.SelfServe;

/// <summary>M6, M8: task and reminder notices on the desktop, through the desktop shell's presenter as Program.Main
/// sets it, its clicks back to the window as PhoneApp joins them.</summary>
public class ToastTests
{
    static string Mock(string method, params string[] args) =>
        Host.Mock(Host.Session, FreedesktopNotifications.BusName, FreedesktopNotifications.ObjectPath, method, args);

    /// <summary>The new notices (not replacing one) the daemon was asked for, in turn (only the first call's time is typed "uint64").</summary>
    static List<string> Notices() => Regex.Split(Mock("GetMethodCalls", "Notify"), @"\((?:uint64 )?(?=\d+, \[<')").Skip(1)
        .Where(n => Regex.IsMatch(n, @"^\d+, \[<'[^']*'>, <uint32 0>")).ToList();

    /// <summary>Where the notices stand before the one a test waits for: how many were asked for, and the daemon's next number.</summary>
    internal static (int Before, int Next) Mark()
    {
        Mock("AddMethod", FreedesktopNotifications.Interface, "NextId", "", "u", "ret = self.next_id");
        return (Notices().Count, int.Parse(Regex.Match(Host.Run("gdbus", "call", "--address", Host.Session, "--dest", FreedesktopNotifications.BusName,
            "--object-path", FreedesktopNotifications.ObjectPath, "--method", FreedesktopNotifications.Interface + ".NextId"), @"uint32 (\d+)").Groups[1].Value));
    }

    /// <summary>Waits for the first new notice (the daemon numbers them in turn) that matches, and presses its first button
    /// (or the action <paramref name="key"/>: "default" is a click on the notice itself).</summary>
    internal static async Task PressFirstButtonAsync((int Before, int Next) mark, Func<string, bool> match, string key = "a0")
    {
        var at = -1;
        Assert.True(await Host.Until(() => (at = Notices().FindIndex(mark.Before, n => match(n))) >= 0));
        Mock("EmitSignal", FreedesktopNotifications.Interface, "ActionInvoked", "us", $"[<uint32 {mark.Next + at - mark.Before}>, <'{key}'>]");
    }

    internal static DesktopPhone Start()
    {
        var phone = new DesktopPhone();
        WindowsToastPresenter.Shared = phone.Shell.Presenter;
        phone.Shell.Presenter.Activated += n => Dispatcher.UIThread.Post(() => phone.Window.Activate([n.Launch]));
        return phone;
    }

    [AvaloniaFact] // M6
    public async Task A_task_offer_pops_a_notice_with_reply_buttons_and_take_there_assigns_it()
    {
        using var phone = Start();
        var comment = "Toast " + Guid.NewGuid().ToString("N")[..6];
        var name = "Ms " + comment;
        try
        {
            await phone.SignedInAsync();
            await TaskTests.AddTaskAsync(phone.Window, name, comment);
            var hub = TaskHub.Of(Ui.All<PhoneShell>(phone.Window).First());
            var task = hub.Service.List.Items.First(c => c.Comment == comment);
            var mark = Mark();
            hub.OnFrame(System.Text.Json.JsonDocument.Parse($$"""{"type":"task.offer","id":"{{task.Id}}","waiting":true}""").RootElement);
            var buttons = $"'a0', '{PhoneStrings.TaskTake}', 'a1', '{PhoneStrings.TaskCall}', 'a2', '{PhoneStrings.TaskNotNow}'";
            await PressFirstButtonAsync(mark, n => n.Contains(name) && n.Contains(buttons));
            await Ui.Until(() => hub.Service.List.Items.Any(c => c.Id == task.Id && c.Assignee is not null));
        }
        finally
        {
            WindowsToastPresenter.Shared = null;
            await TaskTests.CancelAsync(phone.Window, comment);
        }
    }

    [AvaloniaFact] // M8
    public async Task A_reminder_falling_due_pops_a_notice_whose_call_button_calls_the_colleague()
    {
        using var phone = Start();
        try
        {
            await phone.SignedInAsync();
            var book = ContactsHub.Of(Ui.All<PhoneShell>(phone.Window).First()).Reminders;
            Assert.Null(book.Remind("103", "Boris Kim", ReminderWhy.Pending));
            // "Later" is half an hour on: the book's clock is moved past it rather than waited for.
            typeof(ReminderBook).GetField("_now", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .SetValue(book, (Func<DateTimeOffset>)(() => DateTimeOffset.UtcNow + ReminderBook.Later + TimeSpan.FromMinutes(1)));
            var mark = Mark();
            book.Tick();
            // Its Call button calls the colleague, and the reminder is done.
            await PressFirstButtonAsync(mark, n => n.Contains(PhoneStrings.RemindNotifTitle("Boris Kim")) && n.Contains($"'a0', '{PhoneStrings.RemindCall}'"));
            await Ui.Until(() => phone.Host.Engine!.Calls.Any(c => c.Outgoing && c.Number == "103") && book.Here.Count == 0);
        }
        finally
        {
            WindowsToastPresenter.Shared = null;
            phone.Host.Engine?.HangupAll();
        }
    }
}
