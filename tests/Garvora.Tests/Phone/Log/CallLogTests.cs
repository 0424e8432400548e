using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Notifications;
using Garvora.Tests.Hosts;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Log;

/// <summary>G1, G5, G6: the call log, its search and the call card.</summary>
public class CallLogTests
{
    /// <summary>G1: the search narrows the log (this phone's own calls too); a search that finds nothing says so.</summary>
    [AvaloniaTheory]
    [InlineData("Müller", true)]
    [InlineData("Zzyzx-nobody", false)]
    public async Task The_log_search_shows_matches_or_nothing(string query, bool found)
    {
        using var phone = new Phone();
        await LogUi.LocalCallAsync(phone, "+4930555147");
        await LogUi.ShellAsync(phone, PhoneTab.Calls);
        await LogUi.RowAsync(phone, "pbx_pbx-seed-1");
        Ui.Find<Control>(phone.Window, "calllog_search_field")!.SetValue(SearchBox.TextProperty, query);
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "calllog_search_results") is not null
            && (LogUi.Find<Control>(phone, "calllog_search_nothing") is not null || LogUi.Find<Button>(phone, "pbx_pbx-seed-3") is null));
        Assert.Equal(found, LogUi.Find<Button>(phone, "pbx_pbx-seed-1") is not null);
        Assert.Equal(!found, LogUi.Find<Control>(phone, "calllog_search_nothing") is not null);
        Assert.Null(LogUi.Find<Button>(phone, "local_" + phone.Host.Engine!.Recent[0].Id));
    }

    /// <summary>G1: a number search that only this phone's own call matches shows that call; the whole place is then asked again.</summary>
    [AvaloniaFact]
    public async Task A_number_search_shows_this_phones_call_and_follows_the_scope()
    {
        using var phone = new Phone();
        var shell = await Calls.CallSteps.ReadyAsync(phone);
        var from = "+49151" + Random.Shared.Next(10_000_000, 99_999_999);
        var call = await Calls.CallSteps.RingAsync(phone, from, to: "103");
        await Cloud.StubAsync("cancel", new { callId = call });
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
        shell.OpenTab(PhoneTab.Calls);
        Ui.Find<Control>(phone.Window, "calllog_search_field")!.SetValue(SearchBox.TextProperty, from);
        await LogUi.Until(phone, () => shell.Data.Feed is not null && LogUi.Find<Control>(phone, "calllog_search_results") is not null
            && LogUi.Find<RadioButton>(phone, "calllog_location") is not null);
        Assert.NotNull(LogUi.Find<Button>(phone, "local_" + phone.Host.Engine!.Recent.First(c => c.Number == from).Id));
        Assert.Null(LogUi.Find<Control>(phone, "calllog_search_nothing"));
        LogUi.Find<RadioButton>(phone, "calllog_location")!.IsChecked = true;
        await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "pbx_" + call) is not null);
    }

    /// <summary>G5 + G6: a recorded call's card shows its summary and transcript.</summary>
    [AvaloniaFact]
    public async Task A_row_opens_the_call_card_with_summary_and_transcript()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Calls);
        Ui.Click(await LogUi.RowAsync(phone, "pbx_pbx-seed-1"));
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "call_detail") is not null && LogUi.Find<Control>(phone, "detail_summary") is not null);
        await LogUi.Until(phone, () => LogUi.Shows(phone, "booked a table for six on Friday at 19:00"));
        await LogUi.Until(phone, () => LogUi.Shows(phone, "I'd like to book a table for six"));
        Assert.True(LogUi.Shows(phone, "Reservation for Friday"));
    }

    /// <summary>G7: the PBX's recording file plays through the sound output and pauses on the second press.</summary>
    [AvaloniaFact]
    public async Task The_pbx_recording_plays_and_pauses()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Calls);
        Ui.Click(await LogUi.RowAsync(phone, "pbx_pbx-seed-1"));
        await LogUi.ClickWhenShown(phone, "recording_pbx_play");
        await LogUi.Until(phone, () => (LogUi.Find<Button>(phone, "recording_pbx_play")?.Content as string)?.StartsWith("⏸") == true);
        await LogUi.ClickWhenShown(phone, "recording_pbx_play");
        await LogUi.Until(phone, () => (LogUi.Find<Button>(phone, "recording_pbx_play")?.Content as string)?.StartsWith("▶") == true);
    }

    /// <summary>G7, Q18: a recording the PBX keeps no file of plays from the cloud through GStreamer's playbin
    /// (its position runs), goes on from where it is sought (a byte range of the file) and holds on the second press.</summary>
    [AvaloniaFact]
    public async Task The_cloud_recording_plays_through_gstreamer_and_pauses()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Calls);
        Ui.Click(await LogUi.RowAsync(phone, "pbx_pbx-seed-5"));
        await LogUi.ClickWhenShown(phone, "play");
        await LogUi.Until(phone, () => LogUi.Find<Slider>(phone, "recording_seek")?.Value > 0);
        LogUi.Find<Slider>(phone, "recording_seek")!.Value = 15000;
        await LogUi.Until(phone, () => LogUi.Find<Slider>(phone, "recording_seek")?.Value > 15000);
        await LogUi.ClickWhenShown(phone, "play");
        Assert.StartsWith("▶", LogUi.Find<Button>(phone, "play")!.Content as string);
        Assert.Null(LogUi.Find<Control>(phone, "play_retry"));
    }
}

/// <summary>G2, G3, G8: callbacks, the row menu and "don't remember this number".</summary>
public class CallLogActionTests
{
    /// <summary>G2: the home row opens the callbacks; "reached" takes one off the list and Undo puts it back.</summary>
    [AvaloniaFact]
    public async Task A_callback_marked_reached_leaves_the_list_and_undo_brings_it_back()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Home);
        await LogUi.ClickWhenShown(phone, "callbacks-action");
        await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "mark_reached") is not null);
        int Open() => Ui.All<Button>(phone.Window).Count(b => b.TestIdOf() == "mark_reached");
        var before = Open();
        await LogUi.ClickWhenShown(phone, "mark_reached");
        await LogUi.Until(phone, () => Open() == before - 1);
        await LogUi.ClickText(phone, "Undo");
        await LogUi.Until(phone, () => Open() == before);
        Assert.True(before > 0);
    }

    /// <summary>G4: a call that rings this phone and is given up shows the missed-call notice on the desktop
    /// (through the desktop shell's presenter, as Program.Main sets it).</summary>
    [AvaloniaFact]
    public async Task A_call_given_up_while_ringing_shows_the_missed_call_notice()
    {
        using var phone = new Garvora.Tests.Phone.Start.DesktopPhone();
        WindowsToastPresenter.Shared = phone.Shell.Presenter;
        try
        {
            await phone.SignedInAsync();
            var from = "+4917" + Random.Shared.Next(10_000_000, 99_999_999);
            var ring = await Cloud.StubAsync("ring", new { to = phone.Host.Connector.Account!.ConnectionId, from });
            await Ui.Until(() => phone.Host.Engine!.Calls.Any(c => !c.Outgoing));
            await Cloud.StubAsync("cancel", new { callId = ring!["callId"]!.GetValue<string>() });
            Assert.True(await Host.Until(() => Host.Mock(Host.Session, FreedesktopNotifications.BusName, FreedesktopNotifications.ObjectPath,
                "GetMethodCalls", "Notify").Contains(from)));
        }
        finally { WindowsToastPresenter.Shared = null; }
    }

    /// <summary>G4: after a sign-out, one missed call of the next person gives one notice (the shell signed out no longer follows the calls).</summary>
    [AvaloniaFact]
    public async Task After_a_sign_out_one_missed_call_of_the_next_person_gives_one_notice()
    {
        using var phone = new Garvora.Tests.Phone.Start.DesktopPhone();
        WindowsToastPresenter.Shared = phone.Shell.Presenter;
        try
        {
            await Ui.ShellAsync(phone.Window, "anna@garvora.test", "garvora-anna");
            await Ui.SignOutAsync(phone.Window);
            await Ui.ShellAsync(phone.Window, "demo@garvora.test", "garvora-demo");
            await Ui.Until(() => phone.Host.Engine!.Line.Registered);
            var from = "+4917" + Random.Shared.Next(10_000_000, 99_999_999);
            var ring = await Cloud.StubAsync("ring", new { to = phone.Host.Connector.Account!.ConnectionId, from });
            await Ui.Until(() => phone.Host.Engine!.Calls.Any(c => !c.Outgoing));
            await Cloud.StubAsync("cancel", new { callId = ring!["callId"]!.GetValue<string>() });
            int Notices() => Host.Mock(Host.Session, FreedesktopNotifications.BusName, FreedesktopNotifications.ObjectPath, "GetMethodCalls", "Notify")
                .Split($"<'{Garvora.Phone.Strings.PhoneStrings.WakeMissedTitle}'>, <'{from}").Length - 1;
            Assert.True(await Host.Until(() => Notices() > 0));
            // A shell's notice waits at most 2.5 s for the call's outcome.
            await Task.Delay(3000, TestContext.Current.CancellationToken);
            Assert.Equal(1, Notices());
        }
        finally { WindowsToastPresenter.Shared = null; }
    }

    /// <summary>G3: "all calls with this number" from a row's menu narrows the log to that number (this phone's own calls too).</summary>
    [AvaloniaFact]
    public async Task The_row_menu_shows_all_calls_with_the_number()
    {
        using var phone = new Phone();
        await LogUi.LocalCallAsync(phone, "+4930555148");
        var shell = await LogUi.ShellAsync(phone, PhoneTab.Calls);
        await LogUi.RowAsync(phone, "pbx_pbx-seed-3");
        LogUi.MenuClick(phone, "pbx_pbx-seed-3", "row_all_calls");
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "calllog_by_number") is not null && shell.Data.FeedNumber is not null
            && LogUi.Find<Button>(phone, "pbx_pbx-seed-1") is null);
        Assert.NotNull(LogUi.Find<Button>(phone, "pbx_pbx-seed-3"));
        Assert.Null(LogUi.Find<Button>(phone, "local_" + phone.Host.Engine!.Recent[0].Id));
    }

    /// <summary>G2: a task cancelled in the callbacks leaves the list at once.</summary>
    [AvaloniaFact]
    public async Task A_task_cancelled_in_the_callbacks_leaves_the_list()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Home);
        var comment = "Cancel me " + Guid.NewGuid().ToString("N")[..6];
        try
        {
            var id = (await SelfServe.TaskTests.AddTaskAsync(phone.Window, "Ms Ott", comment)).TestIdOf()!["callback_item_".Length..];
            await LogUi.ClickWhenShown(phone, "task_cancel_" + id);
            await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "callback_item_" + id) is null);
        }
        finally { await SelfServe.TaskTests.CancelAsync(phone.Window, comment); }
    }

    /// <summary>G8: forgetting the number is confirmed first, then the cloud's answer shows in its place.</summary>
    [AvaloniaFact]
    public async Task Forgetting_the_number_asks_first_and_shows_the_result()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Calls);
        Ui.Click(await LogUi.RowAsync(phone, "pbx_pbx-seed-3"));
        await LogUi.ClickWhenShown(phone, "forget_number");
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "forget_confirm") is not null);
        await LogUi.ClickText(phone, "Apply");
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "forget_done") is not null);
        Assert.Null(LogUi.Find<Button>(phone, "forget_number"));
    }
}
