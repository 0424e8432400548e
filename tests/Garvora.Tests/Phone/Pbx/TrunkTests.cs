/*
 * Covers trunks in the PBX management screens; every test that adds a trunk removes it again
 * through DeleteAsync at its end. NewTrunkAsync fills the manual add form with a random name, a
 * host, a login built from the name's suffix and a fixed password. CardAsync uses a resolving
 * host, closes the add flow and opens the trunk's card. DeleteAsync confirms by holding and
 * finishes only when no trunk row shows the name. ReopenAsync returns to the card after a
 * sub-page. P19 and P28 work on the seeded trunk t-1 instead.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Pbx;

/// <summary>P19-P28: trunks, each on a trunk of its own that the test deletes again.</summary>
[Collection("Pbx")]
public class TrunkTests
{
    /// <summary>P20: Trunks, Add, another provider, the data, Save; the check follows.</summary>
    private static async Task<(Pm pm, string name)> NewTrunkAsync(string host)
    {
        var pm = await Pm.OpenAsync();
        // The name ends in six hex digits of a fresh GUID, so rows left by other runs never match
        // it.
        var name = "Trunk " + Guid.NewGuid().ToString("N")[..6];
        await pm.Click("pm-quick-trunk");
        await pm.Click("pm_trunk_add_manual");
        (await pm.Wait<TextBox>("pm_trunk_f_name")).Text = name;
        pm.Find<TextBox>("pm_trunk_f_host")!.Text = host;
        // The login is "u" plus the name's last six characters, which are the same GUID digits.
        // For example, "Trunk 9f3c1a" gives "u9f3c1a".
        pm.Find<TextBox>("pm_trunk_f_login")!.Text = "u" + name[^6..];
        pm.Find<PasswordBox>("pm_trunk_add_password")!.Password = "secret-1";
        await pm.Click("pm_trunk_add_save");
        return (pm, name);
    }

    /// <summary>The card of a new working trunk.</summary>
    private static async Task<(Pm pm, string name)> CardAsync()
    {
        var (pm, name) = await NewTrunkAsync("sip.example.com");
        await pm.Click("pm_trunk_add_done");
        await pm.Click(await pm.RowWith("pm_trunk_row_", name));
        await pm.Wait<Control>("pm_trunk_state");
        return (pm, name);
    }

    /// <summary>P27: Delete, hold to confirm; the row leaves the list.</summary>
    private static async Task DeleteAsync(Pm pm, string name)
    {
        await pm.Click("trunk-delete");
        while (pm.Find<Button>("trunk-btn-delete") is not null) await pm.Hold("trunk-btn-delete");
        // A trunk row's test id has the pm_trunk_row_ prefix but holds the name only in its text
        // blocks. So every such button is scanned for a text block equal to the name, and the wait
        // ends once none is left.
        await Ui.Until(() => !Ui.All<Button>(pm.Window).Any(b => b.TestIdOf()?.StartsWith("pm_trunk_row_") == true && Ui.All<TextBlock>(b).Any(t => t.Text == name)));
    }

    /// <summary>Back to the trunk list and into this trunk's card.</summary>
    private static async Task ReopenAsync(Pm pm, string name)
    {
        // Back may land on the trunk list or on the hub sections. Both are accepted, and in the
        // hub case the trunks section is opened.
        pm.Back();
        await Ui.Until(() => pm.Find<Control>("pm-trunks-screen") is not null || pm.Find<Control>("pm_hub_sections") is not null);
        if (pm.Find<Control>("pm-trunks-screen") is null) await pm.Click("pm_hub_section_trunks");
        await pm.Click(await pm.RowWith("pm_trunk_row_", name));
    }

    [AvaloniaFact]
    public async Task P19_the_list_shows_the_demo_trunk_registered_and_where_its_numbers_go()
    {
        // Open, with its second number routed to everyone: the card says so in words.
        static async Task RouteAsync(Pm pm, string who)
        {
            // The scope is built from the signed-in account's owner id, the place id "loc-main"
            // and the host's Sub value.
            var scope = Garvora.Phone.Manage.Pbx.PbxHubModel.Scope(pm.Phone.Host.Connector.Account!.OwnerId, "loc-main", pm.Phone.Host.Sub);
            // Day/night is set to open first. Then line l-2 gets a simple route: the given who
            // object, a 20-second wait, and voicemail both as fallback and after hours.
            await pm.Phone.Host.PbxManage.SendAsync("daynight.set", scope, new() { ["closed"] = false }, invalidate: true);
            await pm.Phone.Host.PbxManage.SendAsync("route.simple", scope, new() { ["lineId"] = "l-2", ["route"] = System.Text.Json.Nodes.JsonNode.Parse(
                "{\"who\":" + who + ",\"waitSec\":20,\"then\":\"voicemail\",\"afterHours\":{\"kind\":\"voicemail\"}}") }, invalidate: true);
        }
        // The route is sent through an instance that is disposed before the one under test opens,
        // so the tested one starts after the change was sent.
        using (var first = await Pm.OpenAsync()) await RouteAsync(first, "{\"kind\":\"all\"}");
        using var pm = await Pm.OpenAsync();
        // The finally block puts a group route back on line l-2 whatever the assertions do.
        try
        {
            await pm.Click("pm_hub_section_trunks");
            await pm.Wait<Button>("pm_trunk_row_t-1");
            // The seeded trunk's list row shows its registered state and its host.
            Assert.Contains("Registered · sipconnect.sipgate.de", pm.Texts);
            await pm.Click("pm_trunk_row_t-1");
            // The card lists the second number together with the localized text for a route to
            // everyone.
            await Ui.Until(() => pm.Label("pm_trunk_numbers").Contains("+4930123457 · " + Garvora.Phone.Strings.PhoneStrings.PmNumGoesAll));
        }
        finally { await RouteAsync(pm, "{\"kind\":\"group\",\"ext\":\"600\"}"); }
    }

    /// <summary>
    /// The .invalid top-level domain is reserved and never resolves, so that row expects the fail
    /// panel while the example.com host expects the connected one. Both trunks are deleted
    /// afterwards.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("sip.example.com", "pm_trunk_add_connected")]
    [InlineData("sip.example.invalid", "pm_trunk_add_fail")]
    public async Task P20_P27_a_new_trunk_is_checked_and_a_trunk_that_does_not_register_says_so(string host, string shown)
    {
        var (pm, name) = await NewTrunkAsync(host);
        using var _ = pm;
        await pm.Wait<Control>(shown);
        await pm.Click("pm_trunk_add_done");
        await pm.Click(await pm.RowWith("pm_trunk_row_", name));
        await DeleteAsync(pm, name);
    }

    [AvaloniaFact]
    public async Task P21_re_register_and_probe_report_on_the_card()
    {
        var (pm, name) = await CardAsync();
        using var _ = pm;
        // A new trunk has no inbound route yet, so its card reads "Goes nowhere".
        Assert.Contains("Goes nowhere", pm.Label("pm_trunk_inbound"));
        await pm.Click("trunk-probe");
        await pm.Wait<TextBlock>("pm_trunk_probe_result");
        await pm.Click("trunk-register");
        await pm.Wait<TextBlock>("pm_trunk_card_message");
        // After re-registering, the state label must report Registered again.
        await Ui.Until(() => pm.Label("pm_trunk_state").Contains("Registered"));
        await DeleteAsync(pm, name);
    }

    [AvaloniaFact]
    public async Task P22_a_test_call_through_the_trunk_reports_its_outcome()
    {
        var (pm, name) = await CardAsync();
        using var _ = pm;
        await pm.Click("trunk-test-call");
        (await pm.Wait<TextBox>("pm_trunk_test_call_number")).Text = "+4930555123";
        await pm.Click("pm_trunk_test_call_go");
        // Only the appearance of a card message is checked, not its wording.
        await pm.Wait<TextBlock>("pm_trunk_card_message");
        await DeleteAsync(pm, name);
    }

    /// <summary>P24: a number added to the trunk lists under it; its label edited shows in its row.</summary>
    [AvaloniaFact]
    public async Task P24_a_number_is_added_to_the_trunk_and_labelled()
    {
        var (pm, name) = await CardAsync();
        using var _ = pm;
        // Random.Next excludes its upper bound, so the suffix always has seven digits (1000000 to
        // 9999998).
        var number = "+4930" + Random.Shared.Next(1000000, 9999999);
        await pm.Click("pm_trunk_numbers");
        await pm.Click("pm_trunk_line_add");
        (await pm.Wait<TextBox>("pm_trunk_line_new_number")).Text = number;
        await pm.Click("pm_trunk_line_new_save");
        // The row is found by its number text, and its id is kept for the check after the label
        // edit.
        var row = await pm.RowWith("pm_trunk_line_", number);
        await pm.Click(row);
        (await pm.Wait<TextBox>("pm_trunk_line_label")).Text = "Bar";
        await pm.Click("pm_trunk_line_save");
        // Passes once that row still exists and its label reads the new label, a middle dot and
        // the number.
        await Ui.Until(() => pm.Find<Button>(row) is { } r && pm.Label(row).Contains("Bar · " + number));
        // ReopenAsync first goes back to the card, where DeleteAsync clicks its delete button.
        await ReopenAsync(pm, name);
        await DeleteAsync(pm, name);
    }

    [AvaloniaFact]
    public async Task P26_switching_a_trunk_off_and_on_flips_its_button()
    {
        var (pm, name) = await CardAsync();
        using var _ = pm;
        // The starting label is taken as the on state. One click must change it, and a second
        // click must bring it back.
        var on = pm.Label("trunk-toggle");
        await pm.Click("trunk-toggle");
        await Ui.Until(() => pm.Find<Button>("trunk-toggle") is { } b && pm.Label("trunk-toggle") != on);
        await pm.Click("trunk-toggle");
        await Ui.Until(() => pm.Label("trunk-toggle") == on);
        await DeleteAsync(pm, name);
    }

    [AvaloniaFact]
    public async Task P25_auto_translate_switch_is_kept()
    {
        var (pm, name) = await CardAsync();
        using var _ = pm;
        var sw = await pm.Wait<CheckBox>("trunk-auto-translate");
        // A null IsChecked counts as off.
        var was = sw.IsChecked == true;
        sw.IsChecked = !was;
        // Passes once the box shows the flipped value and is enabled again.
        await Ui.Until(() => pm.Find<CheckBox>("trunk-auto-translate") is { } s && s.IsChecked == !was && s.IsEffectivelyEnabled);
        await DeleteAsync(pm, name);
    }

    [AvaloniaFact]
    public async Task P28_trunk_diagnostics_run_and_share_a_report()
    {
        using var pm = await Pm.OpenAsync();
        await pm.Click("pm_hub_section_trunks");
        await pm.Click("pm_trunk_row_t-1");
        await pm.Click("pm_trunk_diag");
        await pm.Click("pm-trunk-diag-run");
        // The run counts as finished when the running marker is gone and the share button is
        // present.
        await Ui.Until(() => pm.Find<Control>("pm_trunk_diag_running") is null && pm.Find<Control>("pm_trunk_diag_share") is not null);
        // No shown text may carry an ISO 8601 style timestamp: four digits, dash, two digits,
        // dash, two digits, then T.
        Assert.DoesNotMatch(@"\d{4}-\d\d-\d\dT", pm.Texts);
        await pm.Click("pm_trunk_diag_share");
        string? report = null;
        // The report is assigned inside the condition so it is still available afterwards. The
        // Length > 0 pattern also rules out null, and the clipboard task's Result is taken
        // synchronously within the predicate.
        await Ui.Until(() => (report = Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(pm.Window.Clipboard!).Result) is { Length: > 0 });
        // The shared report must name the seeded trunk's provider.
        Assert.Contains("Sipgate", report);
    }

    [AvaloniaFact]
    public async Task P23_an_edited_trunk_name_shows_in_the_list()
    {
        var (pm, name) = await CardAsync();
        using var _ = pm;
        await pm.Click("pm_trunk_creds");
        (await pm.Wait<TextBox>("pm_trunk_f_name")).Text = name + "x";
        await pm.Click("pm_trunk_edit_save");
        // The list must show the row under the new name before the state is checked.
        await pm.RowWith("pm_trunk_row_", name + "x");
        await Ui.Until(() => pm.Label("pm_trunk_state").Contains("Registered"));
        // Reopening and deleting use the new name, because the old one no longer matches any row.
        await ReopenAsync(pm, name + "x");
        await DeleteAsync(pm, name + "x");
    }
}
