using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Api;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.UiModel;
using Garvora.Tests.Phone.Log;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Home;

/// <summary>C4, C7, C12, C13, C15, C21, C22: home blocks that need something to happen first.</summary>
public class HomeBlocksTests
{
    /// <summary>C4: the mailbox reports new messages; the card counts them and Listen dials *5.</summary>
    [AvaloniaFact]
    public async Task The_voicemail_card_counts_new_messages_and_listen_dials_the_mailbox()
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        await Ui.Until(() => phone.Host.Engine?.Line.Registered == true);
        using var mwi = await Cloud.Http.PostAsJsonAsync($"http://127.0.0.1:{Cloud.CallHostPort}/mwi",
            new { user = phone.Host.Connector.Account!.Sip.Username, line = "", @new = 3, old = 1 });
        mwi.EnsureSuccessStatusCode();
        await LogUi.Until(phone, () => phone.Find<Button>("home.voicemail.listen") is { IsEnabled: true });
        Assert.Contains(Ui.All<TextBlock>(phone.Find<Control>("home.voicemail")!), t => t.Text == PhoneStrings.AppVoicemailNew(3));
        Ui.Click(phone.Find<Button>("home.voicemail.listen")!);
        await Ui.Until(() => phone.Host.Engine!.Calls.Any(c => c.Outgoing && c.Number == "*5"));
        phone.Host.Engine!.HangupAll();
    }

    /// <summary>
    /// C6: the PBX refuses the line (its password changed since this computer stored it): home shows the
    /// problem banner with the PBX's answer, and Reconnect registers the line again.
    /// </summary>
    [AvaloniaFact]
    public async Task A_refused_line_shows_the_problem_banner_and_reconnect_registers_again()
    {
        string stored;
        using (var first = await PlacesTests.AtHomeAsync(new Phone()))
        {
            stored = first.Host.Auth.Secrets.Read("phone.lines")!;
            var refused = JsonNode.Parse(stored)!;
            foreach (var line in refused["lines"]!.AsArray()) line!["sip"]!["password"] = "wrong";
            first.Host.Auth.Secrets.Write("phone.lines", refused.ToJsonString());
        }
        try
        {
            // The next start of this computer restores the session and the stored line.
            using var phone = new Phone(Directory.CreateTempSubdirectory("garvora-phone-").FullName);
            await PlacesTests.HomeAsync(phone.Window);
            var banner = PhoneUiElements.Id(PhoneUiElement.ProblemStatus);
            await LogUi.Until(phone, () => phone.Find<Button>("problem_reconnect") is not null);
            Assert.Contains(Ui.All<TextBlock>(phone.Find<Control>(banner)!), t => t.Text == PhoneStrings.AppStateFailed("SIP 401"));
            var again = false;
            phone.Host.Engine!.Changed += () => again |= phone.Host.Engine.Line.State == Garvora.Voip.SipUaRegistrationState.Registering;
            Ui.Click(phone.Find<Button>("problem_reconnect")!);
            await LogUi.Until(phone, () => again && phone.Find<Button>("problem_reconnect") is not null);
        }
        finally
        {
            // The run's phones share this computer's lines in the keyring.
            using var restore = new Phone();
            restore.Host.Auth.Secrets.Write("phone.lines", stored);
        }
    }

    /// <summary>C7: this computer left out of my ring plan (as another device saved it) shows the banner; its button opens the plan, where it is put back.</summary>
    [AvaloniaFact]
    public async Task A_device_left_out_of_the_ring_plan_gets_a_banner_that_opens_the_plan()
    {
        string me;
        using (var connected = await PlacesTests.AtHomeAsync(new Phone())) me = connected.Host.Connector.Account!.ConnectionId;
        var banner = PhoneUiElements.Id(PhoneUiElement.RingPlanBlocker);
        var plan = (await DemoAsync(HttpMethod.Get, "/my/connections"))!["plan"]!;
        // Nothing rings in the plan: this computer is out (the paid mobile is not allowed on the demo's tariff).
        var personal = plan["personal"]!.DeepClone();
        foreach (var id in personal["masks"]!.AsObject().Select(m => m.Key).ToList()) personal["masks"]![id] = "0000";
        await DemoAsync(HttpMethod.Put, "/my/plan", new JsonObject { ["rev"] = plan["rev"]!.DeepClone(), ["personal"] = personal });
        try
        {
            using var phone = await PlacesTests.AtHomeAsync(new Phone());
            var shell = PlacesTests.Shell(phone.Window);
            async Task HomeAgain()
            {
                await phone.Host.Engine!.MaintainAsync();
                shell.OpenTab(PhoneTab.Dial);
                shell.OpenTab(PhoneTab.Home);
            }
            await HomeAgain();
            await LogUi.ClickWhenShown(phone, "myplan-open");
            // Home may ask for the AI consent meanwhile; it is put off.
            await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "ai-consent-notnow") is { } later ? Dismiss(later)
                : LogUi.Find<Button>(phone, $"myplan-cell-{me}-0") is { IsEffectivelyEnabled: true });
            for (var k = 0; k < 4; k++) await LogUi.ClickWhenShown(phone, $"myplan-cell-{me}-{k}");
            await LogUi.ClickWhenShown(phone, "myplan-save");
            await LogUi.Until(phone, () => phone.Find<Control>(PhoneUiElements.Id(PhoneUiElement.MyPlanPage)) is null);
            await HomeAgain();
            await LogUi.Until(phone, () => phone.Find<Control>("home_scroll") is not null && phone.Find<Control>(banner) is null);
        }
        finally
        {
            // The plan as it was, for the other tests.
            var now = (await DemoAsync(HttpMethod.Get, "/my/connections"))!["plan"]!;
            await DemoAsync(HttpMethod.Put, "/my/plan", new JsonObject { ["rev"] = now["rev"]!.DeepClone(), ["personal"] = plan["personal"]!.DeepClone() });
        }
    }

    /// <summary>A call of Dana's at the demo place, through the cloud's own API.</summary>
    static async Task<JsonObject?> DemoAsync(HttpMethod method, string path, JsonNode? body = null)
    {
        var token = await Cloud.TokenAsync("demo@garvora.test", "garvora-demo");
        using var request = new HttpRequestMessage(method, Cloud.Root + "/v1/phone/places/o-demo/loc-main" + path)
        { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", token);
        using var answer = await Cloud.Http.SendAsync(request);
        answer.EnsureSuccessStatusCode();
        return JsonNode.Parse(await answer.Content.ReadAsStringAsync()) as JsonObject;
    }

    static bool Dismiss(Button later)
    {
        Ui.Click(later);
        return false;
    }

    /// <summary>C12: another device of my number (a tablet connected through the cloud) is disconnected from the devices card.</summary>
    [AvaloniaFact]
    public async Task Another_device_of_my_number_is_disconnected_from_the_devices_card()
    {
        var label = "Tablet " + Guid.NewGuid().ToString("N")[..6];
        await DemoAsync(HttpMethod.Post, "/devices", new JsonObject { ["deviceId"] = Guid.NewGuid().ToString("N"), ["label"] = label, ["platform"] = "android" });
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        Control? Row() => Ui.All<Control>(phone.Window).FirstOrDefault(c => c.TestIdOf() == PhoneUiElements.Id(PhoneUiElement.DeviceRow)
            && Ui.All<TextBlock>(c).Any(t => t.Text?.Contains(label) == true));
        await LogUi.Until(phone, () => Row() is not null);
        Ui.Click(Ui.Find<Button>(Row()!, PhoneUiElements.Id(PhoneUiElement.DeviceDisconnectButton))!);
        await LogUi.ClickWhenShown(phone, PhoneUiElements.Id(PhoneUiElement.DeviceDetailsDisconnectConfirm));
        await LogUi.Until(phone, () => Row() is null);
        var mine = await phone.Host.Api.MyConnectionsAsync("o-demo", "loc-main");
        Assert.DoesNotContain(mine.List, c => c.Label == label);
    }

    /// <summary>
    /// C13 + C22: a contact save the cloud refused shows on the home banner with its reason and a fix
    /// that fits the refusal: a number that has a card offers a note to it, a card that is gone a new one.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("create", null, "attention_add_note_", "save_contact_note")]
    [InlineData("note", "cp-gone", "attention_as_new_", "save_contact_name")]
    public async Task A_refused_contact_save_shows_on_home_with_the_fix_for_its_reason(string mode, string? card, string fix, string field)
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        var acct = phone.Host.Connector.Account!;
        var id = await phone.Host.Actions.EnqueueCallerSaveAsync(PhoneApi.CallerSaveBody(acct.LocationId, acct.LocationName,
            "+4930555111", mode, "Müller", "Delivery at nine", card, PhoneApi.NewRequestId()), "Müller");
        await LogUi.Until(phone, () => phone.Find<TextBlock>("attention_row_" + id) is not null);
        await LogUi.ClickWhenShown(phone, fix + id);
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, field) is not null);
    }

    /// <summary>
    /// C15: an availability switch waiting in the outbox is undone from the presence row; one older
    /// than ten minutes is asked about first and then dropped or sent. (DND off, as the seed holds it.)
    /// </summary>
    [AvaloniaTheory]
    [InlineData(1, "availability_waiting_undo")]
    [InlineData(11, "stale_change_drop")]
    [InlineData(11, "stale_change_apply")]
    public async Task A_waiting_availability_switch_is_undone_dropped_or_sent(int minutesAgo, string button)
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        var acct = phone.Host.Connector.Account!;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await phone.Host.Actions.RestoreAsync(new PendingAction
        {
            Id = 1, Kind = "availability.dnd", Sub = phone.Host.Sub!, OwnerId = acct.OwnerId, LocationId = acct.LocationId,
            Path = PhoneApi.PlacePath(acct.OwnerId, acct.LocationId, "/my/availability"), Body = """{"kind":"dnd","on":false}""",
            RequestId = PhoneApi.NewRequestId(), CreatedAt = now - minutesAgo * 60_000, NextAttemptAt = now + 3_600_000,
        });
        await LogUi.ClickWhenShown(phone, button);
        await LogUi.Until(phone, () => phone.Host.Actions.Mine.Count == 0 && phone.Find<Control>("availability_waiting") is null);
    }

    /// <summary>C21: auto-answer switched on shows the badge on the readiness row; it opens the sound settings.</summary>
    [AvaloniaFact]
    public async Task The_auto_answer_badge_opens_the_sound_settings()
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        var badge = PhoneUiElements.Id(PhoneUiElement.CallAutoAnswerBadge);
        await LogUi.Until(phone, () => phone.Find<ToggleButton>("home.autoAnswer") is { IsChecked: false });
        Assert.Null(phone.Find<Button>(badge));
        phone.Find<ToggleButton>("home.autoAnswer")!.IsChecked = true;
        await LogUi.ClickWhenShown(phone, badge);
        await LogUi.Until(phone, () => Ui.All<SoundPage>(phone.Window).Any());
    }
}
