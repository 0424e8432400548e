using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Garvora.Phone.Api;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Notifications;
using Garvora.Tests.Hosts;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>E2, E5, E6, E9-E14, E16, E17: the ringing card, its dossier, decline with a callback, the ring tone, the ring board's views, the desk phone.</summary>
[Collection("calls-ring")]
public class RingingTests
{
    /// <summary>The incoming windows open now (the card opens beside the main window).</summary>
    private static readonly List<IncomingWindow> Cards = [];

    /// <summary>The last context menu opened (the decline chevron's opens apart from the window's tree).</summary>
    private static ContextMenu? _menu;

    static RingingTests()
    {
        Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<IncomingWindow>((w, _) =>
        {
            Cards.Add(w);
            w.Closed += (_, _) => Cards.Remove(w);
        });
        MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((m, _) => _menu = m);
    }

    /// <summary>The caller gives up, unless the call has ended already; every card is closed.</summary>
    private static async Task EndAsync(string pbx)
    {
        foreach (var w in Cards.ToList()) w.Close();
        try { await Cloud.StubAsync("cancel", new { callId = pbx }); } catch (HttpRequestException) { }
    }

    /// <summary>The ringing card: the harness has no desktop notification presenter, so the card takes the toast's place.</summary>
    private static async Task<IncomingWindow> CardAsync()
    {
        await Ui.Until(() => Cards.Count > 0);
        return Cards[^1];
    }

    private static Button Shown(Control root, string testId) =>
        Ui.All<Button>(root).First(b => b.TestIdOf() == testId && b.IsEffectivelyVisible);

    /// <summary>The sound server's playing streams, one block each (other tests' phones may play too).</summary>
    private static string[] Streams() => Host.Run("pactl", "list", "sink-inputs").Split("Sink Input #")[1..];

    /// <summary>E2: the ringing card answers, declines, hands the call to the deflect sheet, or declines it for everyone.</summary>
    [AvaloniaTheory]
    [InlineData("call_answer")]
    [InlineData("call_decline")]
    [InlineData("call_deflect")]
    [InlineData("all")]
    public async Task The_ringing_card_answers_declines_transfers_or_declines_for_all(string button)
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        var pbx = await phone.RingAsync("103", "Boris Kim", headers: new Dictionary<string, string> { ["X-Garvora-Decline-All"] = "1" });
        try
        {
            var card = await CardAsync();
            Assert.Contains(Ui.All<TextBlock>(card), t => t.Text == "Boris Kim");
            Ui.Click(Ui.Find<Button>(card, button == "all" ? PhoneUiElements.Id(PhoneUiElement.IncomingDeclineAll) : button)!);
            await Ui.Until(() => !Cards.Contains(card));
            var engine = phone.Host.Engine!;
            await Ui.Until(() => button switch
            {
                "call_answer" => engine.Calls.SingleOrDefault()?.State == VoipCallState.Connected,
                "call_deflect" => phone.Seen<Button>("transfer_dial_number") is not null && engine.Calls.Single().IsRinging,
                _ => engine.Calls.Count == 0,
            });
            if (button == "all") Assert.Equal("declined for all", engine.Recent[0].EndReason);
        }
        finally { await EndAsync(pbx); }
    }

    /// <summary>E5: from the caller dossier in the card: answer, mute, hang up.</summary>
    [AvaloniaFact]
    public async Task The_dossier_answers_mutes_and_ends_the_call()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        var pbx = await phone.RingAsync("+4930555111", null);
        try
        {
            var card = await CardAsync();
            await Ui.Until(() => card.DossierShown);
            Ui.Click(Shown(card, "call_answer"));
            var engine = phone.Host.Engine!;
            await Ui.Until(() => engine.Calls.SingleOrDefault()?.State == VoipCallState.Connected
                && Ui.All<Button>(card).Any(b => b.TestIdOf() == "dossier_bar_mic" && b.IsEffectivelyVisible && b.IsEnabled));
            Ui.Click(Shown(card, "dossier_bar_mic"));
            await Ui.Until(() => engine.Calls[0].Muted);
            Ui.Click(Shown(card, "dossier_bar_end"));
            await Ui.Until(() => engine.Calls.Count == 0);
        }
        finally { await EndAsync(pbx); }
    }

    /// <summary>E6: the chevron under Decline declines and books a callback task an hour on.</summary>
    [AvaloniaFact]
    public async Task Decline_with_a_callback_ends_the_ring_and_books_the_task()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        const string caller = "+4915100000606";
        var pbx = await phone.RingAsync(caller, null);
        var a = phone.Host.Connector.Account!;
        string? task = null;
        try
        {
            var chevron = PhoneUiElements.Id(PhoneUiElement.CallDeclineCallbackAction);
            await Ui.Until(() => phone.Find<Button>(chevron) is not null);
            phone.Tap(chevron);
            await Ui.Until(() => _menu is { IsOpen: true } m && m.TestIdOf() == "decline_cb_presets");
            _menu!.Items.OfType<MenuItem>().First(i => i.TestIdOf() == "decline_cb_1h").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
            JsonElement booked = default;
            await Ui.Until(() =>
            {
                var list = phone.Host.Api.CallAsync(HttpMethod.Get, PhoneApi.PlacePath(a.OwnerId, a.LocationId, "/callbacks")).Result;
                booked = list.GetProperty("items").EnumerateArray().FirstOrDefault(t => t.GetProperty("phone").GetString() == caller
                    && t.GetProperty("source").GetString() == "task" && t.GetProperty("status").GetString() == "new");
                return booked.ValueKind == JsonValueKind.Object;
            });
            task = booked.GetProperty("id").GetString();
            var due = booked.GetProperty("dueAtMs").GetInt64() - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Assert.InRange(due, 50 * 60_000, 61 * 60_000);
        }
        finally
        {
            await EndAsync(pbx);
            if (task is not null)
                await phone.Host.Api.CallAsync(HttpMethod.Post, PhoneApi.PlacePath(a.OwnerId, a.LocationId, $"/callbacks/{task}/cancel"), new System.Text.Json.Nodes.JsonObject());
        }
    }

    /// <summary>E9: a call the PBX will translate says so while it rings.</summary>
    [AvaloniaFact]
    public async Task A_ringing_call_the_pbx_translates_shows_the_note()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        var pbx = await phone.RingAsync("+4915100000609", null, headers: new Dictionary<string, string> { ["X-Garvora-Translate"] = "auto" });
        try
        {
            await Ui.Until(() => phone.Find<Control>("call.translateAuto") is not null);
            Assert.Equal(PhoneStrings.CtrIncomingAuto, AutomationProperties.GetName(phone.Find<Control>("call.translateAuto")!));
        }
        finally { await EndAsync(pbx); }
    }

    /// <summary>E10: a group call rings with the place's sound for its kind, at the ring volume; volume 0 rings silently.</summary>
    [AvaloniaTheory]
    [InlineData(60)]
    [InlineData(0)]
    public async Task A_ringing_call_plays_its_tone_at_the_ring_volume(int volume)
    {
        using var phone = new Phone();
        phone.Host.Prefs.RingVolume = volume;
        await phone.ReadyAsync();
        // This phone's ring plays a file from its own data folder.
        bool Mine(string stream) => stream.Contains(phone.Data, StringComparison.Ordinal);
        var pbx = await phone.RingAsync("+4915100000610", null, to: "600");
        try
        {
            if (volume > 0) await Ui.Until(() => Streams().Any(s => Mine(s) && s.Contains($"{volume}%")), 10000);
            else
            {
                await Task.Delay(1500);
                Assert.DoesNotContain(Streams(), Mine);
            }
        }
        finally { await EndAsync(pbx); }
        await Ui.Until(() => !Streams().Any(Mine), 10000);
    }

    /// <summary>E11: moving the ring volume in sound settings plays a short sample at that volume.</summary>
    [AvaloniaFact]
    public async Task The_ring_volume_slider_plays_a_sample()
    {
        using var phone = new Phone();
        var shell = await phone.ReadyAsync();
        shell.OpenSettings();
        await Ui.Until(() => phone.Find<Button>("settings_sound") is not null);
        phone.Tap("settings_sound");
        await Ui.Until(() => phone.Find<Slider>("settings-ring-volume") is not null);
        var slider = phone.Find<Slider>("settings-ring-volume")!;
        slider.Value = 35;
        slider.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.Left });
        Assert.Equal(35, phone.Host.Prefs.RingVolume);
        await Ui.Until(() => Streams().Any(s => s.Contains("35%")), 10000);
        await Ui.Until(() => !Streams().Any(s => s.Contains("35%")), 10000);
    }

    /// <summary>E12: Home's "ringing now" strip names the group call and who it rings.</summary>
    [AvaloniaFact]
    public async Task The_home_strip_shows_a_group_call_ringing_now()
    {
        using var phone = new Phone();
        var shell = await phone.ReadyAsync();
        var pbx = await phone.RingAsync("+4915100000612", null, to: "600");
        try
        {
            shell.OpenTab(PhoneTab.Home);
            var strip = PhoneUiElements.Id(PhoneUiElement.RingingNowStrip);
            await Ui.Until(() => phone.Find<Control>(strip) is { } s && Ui.All<Button>(s).Any(b =>
                AutomationProperties.GetName(b) is { } n && n.Contains("Reservations") && n.Contains("Anna Berg")));
        }
        finally { await EndAsync(pbx); }
    }

    /// <summary>E13, E14: the ringing call's panel tells who else rings; it opens the ring grid with every phone of the group.</summary>
    [AvaloniaFact]
    public async Task The_ring_panel_names_who_else_rings_and_opens_the_grid()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        var pbx = await phone.RingAsync("+4915100000613", null, to: "600");
        try
        {
            var who = PhoneUiElements.Id(PhoneUiElement.RingWhoLine);
            await Ui.Until(() => phone.Find<TextBlock>("ring_who_line")?.Text?.Contains("Anna Berg") == true);
            phone.Tap(who);
            await Ui.Until(() => phone.Seen<Control>("ring_grid_sheet") is { } g && Ui.All<TextBlock>(g).Any(t => t.Text?.Contains("Boris Kim") == true));
            phone.Seen<Control>("ring_grid_sheet")!.FindLogicalAncestorOfType<GarvoraDialog>()!.RequestClose(false);
        }
        finally { await EndAsync(pbx); }
    }

    /// <summary>E16: a push that names the free desk phone makes the ringing call claimable; claiming binds the phone.</summary>
    [AvaloniaFact]
    public async Task A_call_on_the_free_desk_phone_can_claim_it()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        var a = phone.Host.Connector.Account!;
        var pbxId = "pbx-claim-" + Guid.NewGuid().ToString("N")[..8];
        phone.Window.Activate([$"garvora-phone://action/open?type=call&callId={pbxId}&freePhone=dp-1"]);
        var pbx = await phone.RingAsync("+4915100000616", null, headers: new Dictionary<string, string> { ["X-Garvora-Call-Id"] = pbxId });
        try
        {
            await Ui.Until(() => phone.Find<Button>("call.claimDeskPhone") is { IsEnabled: true });
            phone.Tap("call.claimDeskPhone");
            await Ui.Until(() => phone.Find<TextBlock>("call.claimDeskPhone.note")?.Text == PhoneStrings.Table.Format("DphClaimOk", ("label", "Bar phone")));
        }
        finally
        {
            await EndAsync(pbx);
            try { await phone.Host.Api.CallAsync(HttpMethod.Delete, PhoneApi.PlacePath(a.OwnerId, a.LocationId, "/my/desk-phones/dp-1")); }
            catch (PhoneApiException) { }
        }
    }

    /// <summary>E17: the incoming toast's text follows the ring board: who else the group call rings
    /// (on the desktop shell's notification presenter, as Program.Main sets it).</summary>
    [AvaloniaFact]
    public async Task The_incoming_toast_learns_who_else_rings()
    {
        using var phone = new Start.DesktopPhone();
        WindowsToastPresenter.Shared = phone.Shell.Presenter;
        string Notified() => Host.Mock(Host.Session, FreedesktopNotifications.BusName, FreedesktopNotifications.ObjectPath, "GetMethodCalls", "Notify");
        string? pbx = null;
        try
        {
            await phone.SignedInAsync();
            await Ui.Until(() => phone.Host.Engine?.Line.Registered == true);
            pbx = (await Cloud.StubAsync("ring", new { to = "600", from = "+4915100000617" }))!["callId"]!.GetValue<string>();
            await Ui.Until(() => Notified().Split("4915100000617").Skip(1).Any(n => n.Contains("Anna Berg")));
        }
        finally
        {
            WindowsToastPresenter.Shared = null;
            if (pbx is not null) await EndAsync(pbx);
        }
    }
}
