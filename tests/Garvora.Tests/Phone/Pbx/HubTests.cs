using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Garvora.Tests.Phone.Pbx;

/// <summary>P1-P3 the hub and P49 the wizard.</summary>
[Collection("Pbx")]
public class HubTests
{
    [AvaloniaFact]
    public async Task P1_the_hub_shows_the_health_lights()
    {
        using var pm = await Pm.OpenAsync();
        Assert.Contains("PBX is online", pm.Label("pm_hub_light_pbx"));
        Assert.Contains("trunk", pm.Label("pm_hub_light_trunks"));
    }

    [AvaloniaFact]
    public async Task P2_closing_for_the_day_offers_to_open_again()
    {
        using var pm = await Pm.OpenAsync();
        // Read once the overview is in: until then the button is off and reads "Close for today" whatever the state.
        await Ui.Until(() => pm.Find<Button>("pm-light-toggle") is { IsEffectivelyEnabled: true });
        var close = pm.Label("pm-light-toggle");
        await pm.Click("pm-light-toggle");
        await Ui.Until(() => pm.Find<Button>("pm-light-toggle") is { } b && pm.Label("pm-light-toggle") != close);
        await pm.Click("pm-light-toggle");
        await Ui.Until(() => pm.Label("pm-light-toggle") == close);
    }

    [AvaloniaFact]
    public async Task P3_full_settings_open_the_web_admin()
    {
        using var pm = await Pm.OpenAsync();
        var before = Browser.Opened().Length;
        await pm.Click("pm-web-admin");
        await Ui.Until(() => Browser.Opened().Skip(before).Any(u => u.Contains("/telephony")));
    }

    [AvaloniaFact]
    public async Task P49_the_wizard_shows_its_steps()
    {
        using var pm = await Pm.OpenAsync();
        await pm.Click("pm-more-step-by-step");
        await pm.Wait<Control>("pm_wizard_progress");
        Assert.Contains("Step", pm.Label("pm_wiz_progress_step"));
        Assert.NotNull(pm.Find<Button>("pm_wiz_step_hours"));
    }

    /// <summary>Access revoked mid-edit, and O3: Anna, made an administrator, edits a rule; her rights are taken
    /// before she saves. The save is refused, and the window gives way to the hub for staff without them.</summary>
    [AvaloniaFact]
    public async Task Rights_taken_mid_edit_refuse_the_save_and_leave_the_staff_hub()
    {
        static Task Admin(bool on) => Cloud.StubAsync("pbx-admin", new { location = "loc-main", email = "anna@garvora.test", admin = on });
        await Admin(true);
        try
        {
            using var pm = await Pm.OpenAsync("anna@garvora.test", "garvora-anna");
            await pm.Click("pm_hub_section_rules");
            await pm.Click("pm_rules_translate");
            (await pm.Wait<CheckBox>("pm_rule_tr_enabled")).IsChecked = false;
            await Admin(false);
            await pm.Click("pm_rule_translate_save");
            await Ui.Until(() => pm.Phone.Window.OwnedWindows.Any(w => w.GetType().Name == "ManageHubWindow"));
            var hub = pm.Phone.Window.OwnedWindows.First(w => w.GetType().Name == "ManageHubWindow");
            await Ui.Until(() => Ui.Find<Control>(hub, "pbx.manage.screen") is { } b && Ui.All<TextBlock>(b).Any());
            Assert.DoesNotContain(pm.Phone.Window.OwnedWindows, w => w.GetType().Name == "PbxManageWindow");
        }
        finally
        {
            await Admin(false);
            new Phone().Dispose(); // a new install drops the run's stored session (Anna's), as the next test's phone expects
        }
    }
}
