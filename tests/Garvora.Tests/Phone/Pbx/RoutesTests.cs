/*
 * Checks the PBX routing pages through Pm, a helper that opens the management view and finds,
 * clicks and waits on controls by test id. Most tests first switch to the routes section with
 * RoutesAsync and work against the demo setup: line l-1 to queue 600, trunk t-1 and rule r-2.
 * Tests that change this shared setup put it back before they end, either by saving the old value
 * again or by restoring it in a finally block, because the Pbx collection runs them one after
 * another against the same configuration.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Manage.Pbx;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Pbx;

/// <summary>P29-P35: call routing.</summary>
[Collection("Pbx")]
public class RoutesTests
{
    /// <summary>
    /// Opens the view, switches to routing and waits for the inbound list, so callers can query it
    /// at once.
    /// </summary>
    private static async Task<Pm> RoutesAsync()
    {
        var pm = await Pm.OpenAsync();
        await pm.Click("pm_hub_section_routes");
        await pm.Wait<Control>("pm_routes_inbound");
        return pm;
    }

    [AvaloniaFact]
    public async Task P29_the_demo_number_goes_to_the_queue_then_voicemail()
    {
        using var pm = await RoutesAsync();
        // The demo line reads queue 600, a 20 second wait, then voicemail.
        Assert.Contains("600 · Reservations · 20 s → Voicemail", pm.Label("pm_routes_line_l-1"));
    }

    [AvaloniaFact]
    public async Task P30_a_changed_wait_is_saved_to_the_route()
    {
        using var pm = await RoutesAsync();
        await pm.Click("pm_routes_line_l-1");
        var wait = await pm.Wait<ComboBox>("pm_route_wait");
        var old = wait.SelectedIndex;
        // Moves the wait one entry up from its current index; from the demo's 20 s that entry is
        // 25 s.
        wait.SelectedIndex = old + 1;
        await pm.Click("pm_route_save");
        await Ui.Until(() => pm.Label("pm_routes_line_l-1").Contains("25 s"));
        (await pm.Wait<ComboBox>("pm_route_wait")).SelectedIndex = old;
        // Saves the old index back and waits for 20 s again, so later tests see the demo route
        // unchanged.
        await pm.Click("pm_route_save");
        await Ui.Until(() => pm.Label("pm_routes_line_l-1").Contains("20 s"));
    }

    /// <summary>P30: after hours forwarded: Save waits for a number, and typing one lets it save.</summary>
    [AvaloniaFact]
    public async Task P30_an_after_hours_forward_saves_once_its_number_is_typed()
    {
        using var pm = await RoutesAsync();
        await pm.Click("pm_routes_line_l-1");
        (await pm.Wait<RadioButton>("pm_route_after_forward")).IsChecked = true;
        // Choosing to forward after hours disables Save and shows a problem until a number is
        // typed.
        await Ui.Until(() => pm.Find<Button>("pm_route_save") is { IsEffectivelyEnabled: false } && pm.Find<Control>("pm_route_problem") is not null);
        (await pm.Wait<TextBox>("pm_route_after_number")).Focus();
        // Typed key by key, with the dispatcher's jobs run after each key, so the box handles
        // every character; the spaces are dropped, which leaves +4930555999.
        foreach (var key in "+49 30 555 999") { pm.Window.KeyTextInput(key.ToString()); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
        await Ui.Until(() => pm.Find<Button>("pm_route_save") is { IsEffectivelyEnabled: true } && pm.Find<Control>("pm_route_problem") is null);
        Assert.Equal("+4930555999", pm.Find<TextBox>("pm_route_after_number")!.Text);
    }

    /// <summary>P31: the demo trunk's holiday rule (set on the web, off) is switched on from its card and off again.</summary>
    [AvaloniaFact]
    public async Task P31_a_routing_rule_is_switched_on_and_off()
    {
        using var pm = await RoutesAsync();
        // Switched on, then off, so the rule ends in the state it started in.
        foreach (var on in new[] { true, false })
        {
            (await pm.Wait<CheckBox>("pbx-route-rule-switch_r-2")).IsChecked = on;
            // The switch writes straight from the card, with no summary step in between.
            Assert.DoesNotContain("Summary", pm.Texts);
            // Greyed while it is written, then drawn again from the configuration read back.
            await Ui.Until(() => pm.Find<CheckBox>("pbx-route-rule-switch_r-2") is { IsEffectivelyEnabled: true } s && s.IsChecked == on);
        }
    }

    [AvaloniaFact]
    public async Task P32_outgoing_calls_use_the_demo_trunk()
    {
        using var pm = await RoutesAsync();
        await pm.Click("pm_routes_outbound");
        var via = await pm.Wait<ComboBox>("pm_route_out_default");
        // The default outbound trunk is recognised by the selected item's test id, which ends in
        // the trunk id t-1.
        Assert.Equal("pm_route_out_default_t-1", (via.SelectedItem as Control)?.TestIdOf());
        Assert.True(pm.Find<CheckBox>("pm_route_out_enabled")!.IsChecked);
    }

    [AvaloniaFact]
    public async Task P33_ring_groups_list_the_queue_and_its_members()
    {
        using var pm = await RoutesAsync();
        await pm.Click("pm_routes_groups");
        // RowWith finds the group row whose label starts with 600 · Reservations; its label lists
        // the strategy and the members.
        Assert.Contains("All at once · 101, 102, 103", pm.Label(await pm.RowWith("pm_group_row_", "600 · Reservations")));
    }

    /// <summary>P33: a new group, named after its members were picked, saves; deleting it takes it off again.</summary>
    [AvaloniaFact]
    public async Task P33_a_new_ring_group_is_saved_and_deleted()
    {
        using var pm = await RoutesAsync();
        await pm.Click("pm_routes_groups");
        Assert.Equal("New ring group", pm.Label("pm_groups_add"));
        await pm.Click("pm_groups_add");
        (await pm.Wait<CheckBox>("pm_group_member_101")).IsChecked = true;
        // A random suffix keeps this group's name apart from groups other runs may have left
        // behind.
        var name = "Bar " + Random.Shared.Next(1000, 9999);
        (await pm.Wait<TextBox>("pm_group_name")).Focus();
        foreach (var key in name) { pm.Window.KeyTextInput(key.ToString()); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
        // Save is enabled once a member is picked and a name has been typed.
        await Ui.Until(() => pm.Find<Button>("pm_group_save") is { IsEffectivelyEnabled: true });
        await pm.Click("pm_group_save");
        var row = await pm.RowWith("pm_group_row_", name);
        Assert.Contains("101", pm.Label(row));
        await pm.Click(row);
        // Delete takes a hold rather than a click; the row vanishing shows the group was removed.
        await pm.Hold("pm_group_delete");
        await Ui.Until(() => pm.Find<Button>(row) is null);
    }

    /// <summary>P34 with P2: whatever the clock, the check follows the day/night switch: open, the queue 600;
    /// closed, the route's after-hours voicemail. It checks the state it finds, then the other, and switches back.</summary>
    [AvaloniaFact]
    public async Task P34_the_route_check_shows_where_a_call_goes_open_and_closed()
    {
        using var pm = await RoutesAsync();
        // The scope is built from the account owner, location loc-main and the host's Sub, so the
        // API reads the same place the page shows.
        var scope = PbxHubModel.Scope(pm.Phone.Host.Connector.Account!.OwnerId, "loc-main", pm.Phone.Host.Sub);
        await pm.Click("pm_routes_check");
        (await pm.Wait<ComboBox>("pm_route_check_number")).SelectedIndex = 0;
        // Two passes: the state found, then the other after the toggle is flipped; the second pass
        // flips it again, which restores the starting state.
        foreach (var _ in new[] { "found", "switched" })
        {
            // The expected answer comes from the API's routingNow.closed, so the test holds
            // whatever the time of day.
            var closed = (await pm.Phone.Host.PbxManage.GetAsync("status", scope)).GetProperty("routingNow").GetProperty("closed").GetBoolean();
            await pm.Wait<Control>("pm_route_check_result");
            Assert.Contains(closed ? "Voicemail" : "600", pm.Label("pm_route_check_result"));
            var day = pm.Label("pbx-day-toggle");
            await pm.Click("pbx-day-toggle");
            // Waits for the toggle's label to change before refreshing the check, so the refreshed
            // result reflects the new state.
            await Ui.Until(() => pm.Label("pbx-day-toggle") != day);
            await pm.Click("pm_route_check_refresh");
        }
    }

    /// <summary>P2, P29: closed by its opening hours alone (no day/night switch), the routing page says so, and offers to open
    /// (the hub, opened beforehand, still reads open).</summary>
    [AvaloniaFact]
    public async Task P2_a_place_closed_by_its_opening_hours_reads_closed_on_schedule()
    {
        using var pm = await Pm.OpenAsync();
        var api = pm.Phone.Host.PbxManage;
        var scope = PbxHubModel.Scope(pm.Phone.Host.Connector.Account!.OwnerId, "loc-main", pm.Phone.Host.Sub);
        // Keeps the current opening hours as JSON, so finally can write them back.
        var hours = System.Text.Json.Nodes.JsonNode.Parse((await api.GetAsync("status", scope)).GetProperty("hours").GetRawText());
        await Ui.Until(() => pm.Find<Button>("pm-light-toggle") is { IsEffectivelyEnabled: true });
        // A label of Open now means the place is closed; clicking opens it, so only the schedule
        // can close it afterwards.
        if (pm.Label("pm-light-toggle") == Garvora.Phone.Strings.PhoneStrings.PmOpenNow) await pm.Click("pm-light-toggle");
        await Ui.Until(() => pm.Label("pm-light-toggle") == Garvora.Phone.Strings.PhoneStrings.PmCloseDay);
        // One window, 09:00 to 10:00, on the weekday three days from now in UTC; that weekday is
        // never today's, so the present moment lies outside opening hours.
        var elsewhen = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
        {
            ["days"] = new System.Text.Json.Nodes.JsonArray((int)DateTime.UtcNow.AddDays(3).DayOfWeek), ["from"] = "09:00", ["to"] = "10:00",
        });
        await api.SendAsync("setup.hours", scope, new() { ["windows"] = elsewhen }, invalidate: true);
        try
        {
            await pm.Click("pm_hub_section_routes");
            await Ui.Until(() => pm.Texts.Contains(Garvora.Phone.Strings.PhoneStrings.PmInboundClosedSchedule));
            // The routing page's own toggle offers Open now, showing it reads the place as closed
            // on schedule.
            Assert.Equal(Garvora.Phone.Strings.PhoneStrings.PmOpenNow, pm.Label("pbx-day-toggle"));
        }
        finally { await api.SendAsync("setup.hours", scope, new() { ["windows"] = hours }, invalidate: true); }
    }

    [AvaloniaFact]
    public async Task P35_a_blocked_number_is_listed_and_removed()
    {
        using var pm = await RoutesAsync();
        // A random mobile number avoids clashing with numbers blocked by earlier runs.
        var number = "+49151" + Random.Shared.Next(1000000, 9999999);
        (await pm.Wait<TextBox>("pm_routes_block_number")).Text = number;
        await pm.Click("pm_routes_block_add");
        // The remove button's test id carries the number, so its disappearance shows that exact
        // number was removed.
        await pm.Click("pm_routes_block_remove_" + number);
        await Ui.Until(() => pm.Find<Button>("pm_routes_block_remove_" + number) is null);
    }
}
