/*
 * UI tests of the intercom, each driving a headless phone window: it builds a Phone, reaches the
 * hub through IcomUi.HubAsync, clicks controls by test id and waits with Ui.Until until the screen
 * shows the expected state. The other side is played on the cloud directly: Cloud.StubAsync sends
 * knocks, guest speech and AI consent, and SetIntercomAsync posts the owner's intercom rules.
 * Tests that switch the intercom or its guest phones off put them back on in a finally block, so
 * the tests that run after them find the intercom on again.
 */
using System.Net;
using System.Net.Http.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.Tests.Hosts;
using Garvora.Tests.Phone.Calls;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Intercom;

/// <summary>J1-J5, J8, J9, J10: the intercom row, turning it on, an issue explained, its hub, the guest code, a visitor's knock, Solo.</summary>
[Collection("calls-ring")] // one test rings a call (F12), and turning the intercom off reaches the calls' intercom legs
public class IntercomTests
{
    [AvaloniaFact]
    public async Task The_home_row_opens_the_hub_with_its_four_cards()
    {
        using var phone = new Phone();
        await IcomUi.HubAsync(phone);
        foreach (var card in new[] { "icom-hub-guest", "icom-hub-stand", "icom-hub-solo", "icom-hub-colleague" })
            Assert.NotNull(phone.Find<Control>(card));
    }

    [AvaloniaFact]
    public async Task A_visitor_knocking_with_the_guest_code_is_taken_from_the_strip()
    {
        using var phone = new Phone();
        var shell = await IcomUi.HubAsync(phone);
        Ui.Click(phone.Find<Button>("icom-hub-guest")!);
        await Ui.Until(() => phone.Find<Control>("icom-guest-code-qr") is not null);
        // Only the start of the lifetime text is checked; the time that follows it is left open.
        Assert.StartsWith("Code valid for", phone.Find<TextBlock>("icom-guest-code-ttl")!.Text);
        // J5: the invite turns every 3 s through the point's and the region's languages; here both are the program's English.
        var end = Environment.TickCount64 + 4000;
        // The deadline is 4 s from now, past one 3 s turn, so Until ends either when the text
        // changes or when time runs out. Both languages are English here, so the text is expected
        // to stay the same.
        await Ui.Until(() => phone.Find<TextBlock>("icom-guest-code-scan")!.Text != "Scan to talk with translation" || Environment.TickCount64 > end);
        Assert.Equal("Scan to talk with translation", phone.Find<TextBlock>("icom-guest-code-scan")!.Text);

        // Six random hex characters make this knock's label different from the label of any knock
        // sent by an earlier run.
        var label = "Visitor " + Guid.NewGuid().ToString("N")[..6];
        await Cloud.StubAsync("knock", new { location = "loc-main", label, lang = "fr" });
        // This waits both for the strip and for this label to show on it.
        await Ui.Until(() => IcomUi.Seen<Control>(phone, "icom-knock") is not null && IcomUi.Shows(phone, label));
        Assert.Equal("Name: " + label, IcomUi.Seen<TextBlock>(phone, "icom-knock-code")!.Text);
        Ui.Click(IcomUi.Seen<Button>(phone, "icom-knock-accept")!);
        // Accepting opens the staff page, and its device line carries the visitor's label. The
        // strip must then be gone.
        await Ui.Until(() => shell.Pages.Top is IntercomStaffPage && phone.Find<TextBlock>("icom-staff-device")?.Text == label);
        Assert.Null(IcomUi.Seen<Control>(phone, "icom-knock"));

        // Back from the conversation: the "intercom mode is on" strip, and turning it off.
        Ui.Click(phone.Find<Button>("page_back")!);
        // The off button appears on the active strip once back from the staff page, and it
        // disappears after it is pressed.
        await Ui.Until(() => IcomUi.Seen<Button>(phone, "icom-active-bar-off") is not null);
        Ui.Click(IcomUi.Seen<Button>(phone, "icom-active-bar-off")!);
        await Ui.Until(() => IcomUi.Seen<Button>(phone, "icom-active-bar-off") is null);
    }

    [AvaloniaFact]
    public async Task Not_ours_on_a_knock_deletes_the_guest_code_it_came_with()
    {
        using var phone = new Phone();
        await IcomUi.HubAsync(phone);
        Ui.Click(phone.Find<Button>("icom-hub-guest")!);
        await Ui.Until(() => phone.Find<Control>("icom-guest-code-qr") is not null);
        var label = "Stranger " + Guid.NewGuid().ToString("N")[..6];
        // The stub's reply names the guest code the knock came with. The end of the test uses it
        // to check that the code was deleted.
        var code = (await Cloud.StubAsync("knock", new { location = "loc-main", label }))!["code"]!.GetValue<string>();
        await Ui.Until(() => IcomUi.Seen<Button>(phone, "icom-knock-not-ours") is not null && IcomUi.Shows(phone, label));
        Ui.Click(IcomUi.Seen<Button>(phone, "icom-knock-not-ours")!);
        await Ui.Until(() => IcomUi.Seen<Button>(phone, "icom-knock-revoke") is not null);
        Ui.Click(IcomUi.Seen<Button>(phone, "icom-knock-revoke")!);
        await Ui.Until(() => IcomUi.Seen<Control>(phone, "icom-knock") is null);
        // After revoking, the code's public page must answer 404.
        using var page = await Cloud.Http.GetAsync(Cloud.Root + "/g/" + code);
        Assert.Equal(HttpStatusCode.NotFound, page.StatusCode);
    }

    [AvaloniaFact]
    public async Task Solo_opens_from_the_hub_and_shows_what_the_guest_says()
    {
        // Decided beforehand, so home's AI question covers no button that the test presses with the pointer.
        await Cloud.StubAsync("ai-consent", new { email = "demo@garvora.test", state = "declined" });
        // The consent set above is cleared in finally, whatever the test's outcome.
        try
        {
            using var phone = new Phone();
            await IcomUi.HubAsync(phone);
            Ui.Click(phone.Find<Button>("icom-hub-solo")!);
            await Ui.Until(() => phone.Find<Button>("icom-solo-start") is not null);
            Ui.Click(phone.Find<Button>("icom-solo-start")!);
            // The guest speaks once Solo's line is up at the stand-in.
            for (var i = 0; ; i++)
                try { await Cloud.StubAsync("intercom/say", new { location = "loc-main", email = "demo@garvora.test", side = "guest", text = "Bonjour", lang = "fr", translated = "Hello there" }); break; }
                catch (HttpRequestException) when (i < 40) { await Ui.Until(() => true); await Task.Delay(250); }
            // The say stub above is tried up to 41 times, 250 ms apart, while Solo's line comes
            // up. The counter i counts failures, so the 41st HttpRequestException is thrown out of
            // the test.
            await Ui.Until(() => IcomUi.Shows(phone, "Hello there"));

            // Holding the talk button is push-to-talk: the view the press brings back keeps the hold, and letting go ends it.
            var hub = phone.Host.Solo!;
            var talk = phone.Find<Button>("icom-solo-talk")!;
            // The talk button's centre is translated to window coordinates, so the raw mouse press
            // lands on the button.
            var at = talk.TranslatePoint(new Point(talk.Bounds.Width / 2, talk.Bounds.Height / 2), phone.Window)!.Value;
            phone.Window.MouseDown(at, Avalonia.Input.MouseButton.Left);
            await Ui.Until(() => hub.View?.Mic == "me");
            // The button is held for half a second before release, which shows that the hold
            // outlasts the view the press brings back.
            var end = Environment.TickCount64 + 500;
            await Ui.Until(() => Environment.TickCount64 > end);
            phone.Window.MouseUp(at, Avalonia.Input.MouseButton.Left);
            // After release, the microphone is given up to 5000 ms to read "off".
            await Ui.Until(() => hub.View?.Mic == "off", 5000);
        }
        finally { await ActiveCallTests.ForgetConsentAsync(); }
    }

    /// <summary>The owner turns the main place's intercom and its guest phones on or off, as the PBX rules page does.</summary>
    static async Task SetIntercomAsync(bool on, bool guests = true)
    {
        // The token is the demo owner's, who may change the place's rules.
        var token = await Cloud.TokenAsync("demo@garvora.test", "garvora-demo");
        // The body sets both switches at once; guests defaults to true, so SetIntercomAsync(true)
        // turns everything back on.
        using var rules = new HttpRequestMessage(HttpMethod.Post, Cloud.Root + "/v1/pbx/ops/rules.intercom?location=loc-main") { Content = JsonContent.Create(new { enabled = on, guestEnabled = guests }) };
        rules.Headers.Authorization = new("Bearer", token);
        (await Cloud.Http.SendAsync(rules)).EnsureSuccessStatusCode();
    }

    [AvaloniaFact] // J2
    public async Task The_owner_turns_the_intercom_on_from_the_home_row_and_reaches_the_hub()
    {
        // Both switches are off before the phone starts, so home's row shows the enable hint
        // instead of opening the hub.
        await SetIntercomAsync(false, guests: false);
        try
        {
            using var phone = new Phone();
            await IcomUi.ShellAsync(phone);
            await Ui.Until(() => IcomUi.Shows(phone, PhoneStrings.CtrIsEnableHint) && phone.Find<Button>("control-cic-home-row") is not null);
            Ui.Click(phone.Find<Button>("control-cic-home-row")!);
            await Ui.Until(() => IcomUi.Seen<Button>(phone, "icom-enable-submit") is not null);
            Ui.Click(IcomUi.Seen<Button>(phone, "icom-enable-submit")!);
            await Ui.Until(() => phone.Find<Control>("icom-hub") is not null);
            // Guest phones were set off above, yet after enabling from the row the overview
            // reports them available.
            Assert.Equal("on", phone.Host.Intercom!.Entry.State);
            Assert.True(phone.Host.Intercom.Overview!.Policy.Guest.Available);
        }
        finally { await SetIntercomAsync(true); }
    }

    [AvaloniaFact] // F12
    public async Task The_owner_is_told_the_intercom_is_off_when_taking_a_call_to_it()
    {
        await SetIntercomAsync(false);
        try
        {
            // The phone comes back with a call already answered, so the call's more menu is
            // reachable.
            using var phone = await CallSteps.AnsweredAsync();
            // The test waits for the intercom entry to mark this user as owner, so the dialog is
            // the one an owner sees.
            await Ui.Until(() => phone.Host.Intercom?.Entry.Owner == true);
            await phone.MoreAsync(PhoneUiElement.IntercomMenu.Id());
            await Ui.Until(() => phone.Seen<TextBlock>("call-intercom-dialog-text") is not null);
            Assert.Equal(PhoneStrings.CtrIcWhyOff, phone.Seen<TextBlock>("call-intercom-dialog-text")!.Text);
        }
        finally { await SetIntercomAsync(true); }
    }

    [AvaloniaFact] // J3
    public async Task A_guest_row_off_explains_why_and_opens_the_admin_web()
    {
        using var phone = new Phone();
        var shell = await IcomUi.HubAsync(phone);
        // The rules change after the hub has loaded, which is why the Solo round trip below is
        // needed before the guest card reflects it.
        await SetIntercomAsync(true, guests: false);
        try
        {
            // Back on the hub from Solo: the hub reads the intercom again.
            Ui.Click(phone.Find<Button>("icom-hub-solo")!);
            await Ui.Until(() => shell.Pages.Top is IntercomSoloPage);
            shell.Pages.Pop(shell.Pages.Top!);
            // An unavailable guest card is dimmed below full opacity, and its help text gives the
            // reason.
            await Ui.Until(() => phone.Find<Button>("icom-hub-guest") is { Opacity: < 1 } b && AutomationProperties.GetHelpText(b) == PhoneStrings.CtrIcGuestOff);
            Ui.Click(phone.Find<Button>("icom-hub-guest")!);
            await Ui.Until(() => IcomUi.Seen<Button>(phone, "icom-issue-fix") is not null);
            // The browser log's length before the click marks where new entries begin.
            var before = Opened().Length;
            Ui.Click(IcomUi.Seen<Button>(phone, "icom-issue-fix")!);
            // Only text appended after the click is searched. Math.Min keeps the slice in range if
            // the log is now shorter than before.
            Assert.True(await Host.Until(() => Opened()[Math.Min(before, Opened().Length)..].Contains("https://admin.garvora.com/en/intercom?loc=loc-main")));
        }
        finally { await SetIntercomAsync(true); }
    }

    /// <summary>
    /// The browser log is the file named by GARVORA_BROWSER_LOG; an empty string stands for no file
    /// yet.
    /// </summary>
    static string Opened() => File.Exists(Host.Env("GARVORA_BROWSER_LOG")) ? File.ReadAllText(Host.Env("GARVORA_BROWSER_LOG")) : "";
}
