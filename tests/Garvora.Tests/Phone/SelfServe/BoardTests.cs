using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux.Power;
using Garvora.Tests.Hosts;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.SelfServe;

/// <summary>O1, O5, O6, O7: the Home PBX section and the call boards it opens, against the cloud stand-in's board.</summary>
public class BoardTests
{

    /// <summary>Signs in as the demo owner and taps a chip of Home's PBX section; answers the window it opens.</summary>
    internal static async Task<Window> OpenAsync(Phone phone, string chip, string window)
    {
        await phone.HomeAsync();
        await Ui.Until(() => phone.Find<Button>(chip) is not null);
        Ui.Click(phone.Find<Button>(chip)!);
        await Ui.Until(() => phone.Window.OwnedWindows.Any(w => w.GetType().Name == window));
        return phone.Window.OwnedWindows.First(w => w.GetType().Name == window);
    }

    /// <summary>Opens the console, then (once this phone's line is registered, as the call host needs) the PBX rings 104; returns the console and the PBX call id.</summary>
    private static async Task<(Window Console, string Call)> ConsoleRingAsync(Phone phone, string from)
    {
        var w = await OpenAsync(phone, "home-card-console", "ConsoleWindow");
        await Ui.Until(() => phone.Host.Engine?.Line.Registered == true);
        return (w, (await Cloud.StubAsync("ring", new { to = "104", from }))!["callId"]!.ToString());
    }

    [AvaloniaFact] // O1
    public async Task Home_shows_the_pbx_card_and_its_chips_for_the_owner_of_an_active_pbx()
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        await Ui.Until(() => phone.Find<Button>("home-card-wall") is not null);
        var section = phone.Find<Control>("home_pbx")!;
        Assert.Contains("Your PBX", Ui.Texts(section));
        Assert.All(new[] { "home-card-manage", "home-card-console", "home-card-wall" }, id => Assert.NotNull(Ui.Find<Button>(section, id)));
        Assert.Null(Ui.Find<Button>(section, "home.order"));
    }

    [AvaloniaFact] // O5
    public async Task The_console_shows_the_place_staff_and_queue_with_labelled_actions()
    {
        using var phone = new Phone();
        var w = await OpenAsync(phone, "home-card-console", "ConsoleWindow");
        await Ui.Until(() => Ui.Find<Control>(w, "console.queue.600") is not null);
        Assert.Contains("Anna Berg", Ui.Texts(Ui.Find<Control>(w, "board-console-operators")!));
        Assert.Contains("Reservations", Ui.Texts(Ui.Find<Control>(w, "console.queue.600")!));
        // This phone's registered line (the PBX hears it register) keeps its person, 101, from showing offline.
        await Ui.Until(() => phone.Host.Engine?.Line.Registered == true
            && Ui.Find<Control>(w, "console.operator.101") is { } me && !Ui.Texts(me).Contains(PhoneStrings.PresenceOffline));
        Assert.DoesNotContain(Ui.All<Button>(w), b => b.TestIdOf()?.StartsWith("console.act.") == true && b.Content as string == "Summary");
        // "Help with the queue" under the summary names no queue: all of them.
        Ui.Click(Ui.Find<Button>(w, PhoneUiElements.Id(PhoneUiElement.BoardConsoleReserve))!);
        await Ui.Until(() => Ui.Find<TextBlock>(w, "console.cmd.reserve.all")?.Text?.StartsWith(PhoneStrings.BrdCmdSending) == false);
        Assert.StartsWith(PhoneStrings.BrdCmdAccepted, Ui.Find<TextBlock>(w, "console.cmd.reserve.all")!.Text);
    }

    [AvaloniaFact] // O6
    public async Task The_wall_board_goes_fullscreen_and_keeps_the_screen_awake()
    {
        using var phone = new Phone();
        var w = await OpenAsync(phone, "home-card-wall", "WallWindow");
        await Ui.Until(() => Ui.Find<Control>(w, "queue-600") is not null);
        Ui.Click(Ui.Find<Button>(w, "wall-fullscreen")!);
        Assert.Equal(WindowState.FullScreen, w.WindowState);
        Assert.StartsWith("Full screen", Ui.Find<Button>(w, "wall-fullscreen")!.Content as string);
        Ui.Find<CheckBox>(w, "wall-keep-awake")!.IsChecked = true;
        // The process holds one screensaver inhibit for all its holds: while another test's hold still runs, the wall
        // joins it rather than sending its own reason to the bus.
        await Ui.Until(() => KeepAwake.Reasons.Contains("call wall is open") && KeepAwake.Default.Path == InhibitPath.ScreenSaver);
        Assert.True(await Host.Until(() => Host.Mock(Host.Session, "org.freedesktop.ScreenSaver", "/org/freedesktop/ScreenSaver", "GetCalls").Contains("Inhibit")));
    }

    [AvaloniaFact] // O7
    public async Task A_wall_metric_opens_its_history_chart()
    {
        using var phone = new Phone();
        var w = await OpenAsync(phone, "home-card-wall", "WallWindow");
        await Ui.Until(() => Ui.Find<Button>(w, "tile-answered") is not null);
        Ui.Click(Ui.Find<Button>(w, "tile-answered")!);
        await Ui.Until(() => w.OwnedWindows.Any(h => Ui.Find<Control>(h, "wall.history.chart") is not null));
    }

    [AvaloniaTheory] // O5, O9: a live call on the console, with monitoring offered only in a monitor build
    [InlineData("1", true)]
    [InlineData(null, false)]
    public async Task A_live_call_shows_on_the_console_with_monitoring_only_when_enabled(string? monitor, bool offered)
    {
        Environment.SetEnvironmentVariable("GARVORA_PHONE_MONITOR", monitor);
        using var phone = new Phone();
        var from = "+49151" + Random.Shared.Next(10000000, 99999999);
        var (w, call) = await ConsoleRingAsync(phone, from);
        try
        {
            await Cloud.StubAsync("answered", new { callId = call, by = "104" });
            await Ui.Until(() => Ui.Find<Control>(w, "console.call." + call) is { } c && Ui.Texts(c).Contains(from));
            Assert.Equal(offered, Ui.Find<Button>(Ui.Find<Control>(w, "console.call." + call)!, "console.monitor.listen") is not null);
        }
        finally
        {
            await Cloud.StubAsync("hangup", new { callId = call });
            Environment.SetEnvironmentVariable("GARVORA_PHONE_MONITOR", null);
        }
    }

    [AvaloniaFact] // O9: listening in starts a monitor through the board; it goes live on this phone's line and stops
    public async Task Listening_in_on_a_live_call_goes_live_and_stops()
    {
        Environment.SetEnvironmentVariable("GARVORA_PHONE_MONITOR", "1");
        using var phone = new Phone();
        var (w, call) = await ConsoleRingAsync(phone, "+4915133445566");
        try
        {
            // Answered at 104: the ring this phone was also given ends, so this phone has no call of its own.
            await Cloud.StubAsync("cancel", new { callId = call, answeredBy = "104" });
            // The board may list other live calls of the run: this call's own card offers the listening.
            Button? Listen() => Ui.Find<Control>(w, "console.call." + call) is { } card ? Ui.Find<Button>(card, "console.monitor.listen") : null;
            await Ui.Until(() => Listen() is { IsEffectivelyEnabled: true });
            Ui.Click(Listen()!);
            // The monitor's call rings this phone; answered, the monitor is live and offers the other modes.
            await Ui.Until(() => phone.Find<Button>("call_answer") is not null);
            Ui.Click(phone.Find<Button>("call_answer")!);
            await Ui.Until(() => Ui.Find<Button>(w, "monitor.mode.whisper") is not null);
            Ui.Click(Ui.Find<Button>(w, "monitor.stop")!);
            await Ui.Until(() => Ui.Find<Button>(w, "monitor.stop") is null && !phone.Host.Engine!.Calls.Any(c => c.IsActive));
        }
        finally
        {
            await Cloud.StubAsync("hangup", new { callId = call });
            phone.Host.Engine!.HangupAll();
            Environment.SetEnvironmentVariable("GARVORA_PHONE_MONITOR", null);
        }
    }

    [AvaloniaFact] // O10: a call that rang here and was taken at 104 shows its live board card in its details
    public async Task A_call_taken_elsewhere_shows_its_live_card_in_the_call_details()
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        await Ui.Until(() => phone.Host.Engine?.Line.Registered == true);
        var from = "+49151" + Random.Shared.Next(10000000, 99999999);
        var call = (await Cloud.StubAsync("ring", new { to = phone.Host.Connector.Account!.ConnectionId, from }))!["callId"]!.ToString();
        try
        {
            await Ui.Until(() => phone.Host.Engine!.Calls.Any(c => c.IsRinging));
            await Cloud.StubAsync("cancel", new { callId = call, answeredBy = "104" });
            Ui.All<Garvora.Phone.Ui.PhoneShell>(phone.Window).First().OpenTab(Garvora.Phone.UiModel.PhoneTab.Calls);
            await Ui.Until(() => Ui.All<Button>(phone.Window).Any(b => b.TestIdOf()?.StartsWith("local_") == true));
            Ui.Click(Ui.All<Button>(phone.Window).First(b => b.TestIdOf()?.StartsWith("local_") == true));
            await Ui.Until(() => phone.Find<Control>("detail_live.card") is { } c && Ui.Texts(c).Contains(from));
        }
        finally { await Cloud.StubAsync("hangup", new { callId = call }); }
    }

    [AvaloniaFact] // O8
    public async Task The_live_transcript_of_a_coached_call_shows_what_the_cloud_pushes()
    {
        using var phone = new Phone();
        var (w, call) = await ConsoleRingAsync(phone, "+4915122334455");
        try
        {
            await Cloud.StubAsync("answered", new { callId = call, by = "104" });
            await Ui.Until(() => Ui.Find<CheckBox>(w, "console.act.coach." + call) is not null);
            Ui.Find<CheckBox>(w, "console.act.coach." + call)!.IsChecked = true;
            await Ui.Until(() => Ui.Find<Button>(w, "console.act.transcript:" + call) is { IsEnabled: true });
            Ui.Click(Ui.Find<Button>(w, "console.act.transcript:" + call)!);
            await Ui.Until(() => w.OwnedWindows.Concat(phone.Window.OwnedWindows).Any(t => Ui.Find<Control>(t, "console.transcript") is not null));
            var t = w.OwnedWindows.Concat(phone.Window.OwnedWindows).First(t => Ui.Find<Control>(t, "console.transcript") is not null);
            bool Shown() => Ui.Texts(t).Contains("A table for four tonight?") && Ui.Texts(t).Contains("Offer the terrace at 8 pm");
            // Pushed again until the window's socket has joined the place's coach line.
            for (var i = 0; i < 15 && !Shown(); i++)
            {
                await Cloud.StubAsync("coach", new { location = "loc-main", frames = new object[]
                {
                    new { type = "transcript", callId = call, speaker = "guest", text = "A table for four tonight?" },
                    new { type = "tip", callId = call, id = "tip-1", title = "Tonight", answer = "Offer the terrace at 8 pm" },
                } });
                try { await Ui.Until(Shown, 1000); } catch (TimeoutException) { }
            }
            Assert.True(Shown());
        }
        finally { await Cloud.StubAsync("hangup", new { callId = call }); }
    }
}
