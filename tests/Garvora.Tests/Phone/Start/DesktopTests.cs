using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using System.Text.Json.Nodes;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Platform.Linux.Notifications;
using Garvora.Tests.Hosts;

namespace Garvora.Tests.Phone.Start;

/// <summary>
/// Q1 (the tray: tooltip, End calls, the quiet notice of closing into it), A6 (--sip-trace), Q10 (wake),
/// Q15/Q16 (the push installation with the PC's health).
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
}
