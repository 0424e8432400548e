using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.UI.Controls;
using System.Text.Json.Nodes;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Notifications;
using Garvora.Platform.Linux.Power;
using Garvora.Tests.Hosts;

namespace Garvora.Tests.Phone.Start;

/// <summary>
/// Q1 (the tray: tooltip, End calls, the quiet notice of closing into it), A6 (--sip-trace), Q10 (wake),
/// Q15/Q16 (the push installation with the PC's health), Q6 (the desk-phone bind notice), Q12 (keep-awake of the guest code), Q5 (the needs-attention notice), Q19 (Linux-only texts).
/// </summary>
public class DesktopTests
{
    [AvaloniaFact]
    public async Task The_tray_ends_a_call_and_the_window_closes_into_it()
    {
        using var phone = new DesktopPhone();
        var tray = TrayIcon.GetIcons(Application.Current!)!.Single();
        var end = tray.Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == PhoneStrings.End);
        await phone.SignedInAsync();
        await phone.DialAsync("*43");

        await Ui.Until(() => end.IsVisible && tray.ToolTipText == $"{PhoneWindow.AppTitle} — {PhoneStrings.PresenceInCall}");
        ((INativeMenuItemExporterEventsImplBridge)end).RaiseClicked();
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0 && !end.IsVisible);

        // The close button hides the window into the tray and says so once, quietly.
        phone.Window.Close();
        Assert.False(phone.Window.IsVisible);
        Assert.True(await Host.Until(() => Host.Mock(Host.Session, FreedesktopNotifications.BusName, FreedesktopNotifications.ObjectPath,
            "GetMethodCalls", "Notify").Contains($"<'{PhoneStrings.WinTrayHint}'>")));
    }

    [AvaloniaFact] // A6: every request to the call engine's SIP host and its answers go to the log
    public async Task Sip_trace_logs_the_register_and_the_call()
    {
        using var phone = new DesktopPhone(sipTrace: true);
        await phone.SignedInAsync();
        await phone.DialAsync("*43");
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 1);
        phone.Host.Engine!.HangupAll();
        await Ui.Until(() => phone.Lines.Any(l => l.StartsWith("sip: → BYE ")));
        Assert.Contains(phone.Lines, l => l.StartsWith("sip: → REGISTER "));
        Assert.Contains(phone.Lines, l => l.StartsWith("sip: → INVITE *43 "));
    }

    [AvaloniaFact] // Q10: logind's PrepareForSleep(false) on the system bus (dbusmock) re-registers the line
    public async Task After_a_wake_from_sleep_the_line_registers_again()
    {
        using var phone = new DesktopPhone();
        await phone.SignedInAsync();
        Host.Mock(Host.System, "org.freedesktop.login1", "/org/freedesktop/login1", "EmitSignal",
            "org.freedesktop.login1.Manager", "PrepareForSleep", "b", "[<false>]");
        await Ui.Until(() => phone.Lines.Contains("net: сеть сменилась: пробуждение"));
        await Ui.Until(() => phone.Host.Engine!.Line.Registered);
    }

    [AvaloniaFact] // Q15, Q16: notifications work (the shell's presenter); .ci/hosts' pulseaudio has no microphone, only a sink's monitor
    public async Task Signing_in_registers_the_push_installation_with_the_pcs_health()
    {
        static async Task<JsonArray> Installations() =>
            JsonNode.Parse(await Cloud.Http.GetStringAsync(Cloud.Root + "/_stub/push"))!["items"]!.AsArray();
        var before = (await Installations()).Select(i => (string?)i!["id"]).ToHashSet();
        using var phone = new DesktopPhone();
        await phone.SignedInAsync();
        JsonNode? mine = null;
        for (var i = 0; i < 100 && mine is null; i++, await Task.Delay(100))
            mine = (await Installations()).FirstOrDefault(n => !before.Contains((string?)n!["id"]) && n!["connections"]!.AsArray()
                .Any(c => (string?)c!["connectionId"] == phone.Host.Connector.Account!.ConnectionId) && n["body"]!["health"] is not null);
        Assert.NotNull(mine);
        Assert.Equal("""{"notifications":true,"mic":false}""", mine["body"]!["health"]!.ToJsonString());
    }

    [AvaloniaFact] // Q6: the bind notice's click opens the user's desk phones
    public async Task A_desk_phone_bind_notice_opens_my_desk_phones()
    {
        using var phone = new Garvora.Tests.Phone.Phone();
        var shell = await phone.ShellAsync();
        phone.Window.Activate(["garvora-phone://action/open?type=deskphone.bind&ownerId=o-demo&loc=loc-main&phoneId=dp-1"]);
        await Ui.Until(() => shell.Pages.Top is Garvora.Phone.Ui.Settings.MyDeskPhonesPage);
    }

    [AvaloniaFact] // Q6: "Unbind" on a phone bound to someone else changes nothing and the outcome notice says so; its click opens the desk phones
    public async Task Unbind_from_the_notice_of_a_colleagues_phone_says_it_is_not_yours()
    {
        using var phone = Garvora.Tests.Phone.SelfServe.ToastTests.Start(); // the presenter and its clicks as Program.Main and PhoneApp join them
        try
        {
            await phone.SignedInAsync();
            var mark = Garvora.Tests.Phone.SelfServe.ToastTests.Mark();
            phone.Window.Activate(["garvora-phone://action/detach?type=deskphone.bind&ownerId=o-demo&loc=loc-main&phoneId=dp-2"]);
            await Garvora.Tests.Phone.SelfServe.ToastTests.PressFirstButtonAsync(mark, n => n.Contains($"<'{PhoneStrings.DphNotMine}'>"), "default");
            await Ui.Until(() => Ui.All<PhoneShell>(phone.Window).First().Pages.Top is Garvora.Phone.Ui.Settings.MyDeskPhonesPage);
        }
        finally { WindowsToastPresenter.Shared = null; }
    }

    [AvaloniaFact] // Q12: the guest code's page keeps the machine awake while it shows (the run's other holds are not this one's)
    public async Task The_guest_code_page_holds_keep_awake_until_it_closes()
    {
        using var phone = new Garvora.Tests.Phone.Phone();
        await Garvora.Tests.Phone.Intercom.IcomUi.HubAsync(phone);
        Ui.Click(phone.Find<Button>("icom-hub-guest")!);
        await Ui.Until(() => phone.Find<Control>("icom-guest-code-qr") is not null);
        var holds = KeepAwake.Reasons.Count(r => r == "intercom-guest-code");
        Assert.True(holds > 0);
        Ui.Click(phone.Find<Button>("page_back")!);
        await Ui.Until(() => KeepAwake.Reasons.Count(r => r == "intercom-guest-code") == holds - 1);
    }

    [AvaloniaFact] // Q5: a queued save the cloud refuses (the number has a client card) is told by a desktop notice
    public async Task A_refused_contact_save_posts_a_needs_attention_notice()
    {
        using var phone = new DesktopPhone();
        WindowsToastPresenter.Shared = phone.Shell.Presenter; // as Program.Main joins them
        try
        {
            await phone.SignedInAsync();
            var shell = Ui.All<PhoneShell>(phone.Window).First();
            shell.OpenTab(Garvora.Phone.UiModel.PhoneTab.Dial);
            var input = Garvora.Phone.UiModel.PhoneUiElements.Id(Garvora.Phone.UiModel.PhoneUiElement.Input);
            await Ui.Until(() => Ui.Find<TextBox>(phone.Window, input) is not null);
            Ui.Find<TextBox>(phone.Window, input)!.Text = "+4930555111";
            Button? Shown(string id) => phone.Window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.TestIdOf() == id && b.IsEffectivelyEnabled);
            await Ui.Until(() => Shown("save-contact") is not null);
            Ui.Click(Shown("save-contact")!);
            await Ui.Until(() => phone.Window.GetVisualDescendants().OfType<TextBox>().Any(t => t.TestIdOf() == "save_contact_name"));
            phone.Window.GetVisualDescendants().OfType<TextBox>().First(t => t.TestIdOf() == "save_contact_name").Text = "Q5 Guest";
            await Ui.Until(() => Shown("save_contact_save") is not null);
            Ui.Click(Shown("save_contact_save")!);
            Assert.True(await Host.Until(() => Host.Mock(Host.Session, FreedesktopNotifications.BusName, FreedesktopNotifications.ObjectPath,
                "GetMethodCalls", "Notify").Contains($"<'{PhoneStrings.AttnTitle}'>")));
        }
        finally { WindowsToastPresenter.Shared = null; }
    }

    [Theory] // Q19: the Linux-only texts come from the program's string table by the language's short code; an unknown one is English
    [InlineData("de", "Anrufe können nicht starten")]
    [InlineData("pt-BR", "Não é possível iniciar chamadas")]
    [InlineData("xx", "Calls can't start")]
    public void The_cef_missing_text_follows_the_language(string lang, string starts) =>
        Assert.StartsWith(starts, PhoneStrings.Table.Get("CefMissing", lang));
}
