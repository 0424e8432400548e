using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Pbx;

/// <summary>P45-P48 diagnostics and P16-P18 the device card reached from it.</summary>
[Collection("Pbx")]
public class DiagTests
{
    private static async Task<Pm> DiagAsync()
    {
        var pm = await Pm.OpenAsync();
        await pm.Click("pm_hub_section_diagnostics");
        await pm.Wait<Control>("pm_diag_links");
        return pm;
    }

    [AvaloniaFact]
    public async Task P45_the_overview_shows_the_lights_and_the_demo_trunk()
    {
        using var pm = await DiagAsync();
        Assert.Contains("PBX is online", pm.Label("pm_diag_light_pbx"));
        Assert.Contains("Sipgate", pm.Label("pm_diag_trunk_t-1"));
    }

    /// <summary>P26 turns the demo trunk off; P45 lights and P46 the check find it, whose fix opens it to turn it on again.</summary>
    [AvaloniaFact]
    public async Task P45_P46_a_trunk_turned_off_shows_in_the_lights_and_the_check_fix_opens_it()
    {
        using var pm = await Pm.OpenAsync();
        await pm.Click("pm_hub_section_trunks");
        await pm.Click("pm_trunk_row_t-1");
        await pm.Click("trunk-toggle");
        await Ui.Until(() => pm.Label("pm_trunk_state").Contains("Turned off"));
        pm.Back();
        await pm.Click("pm_hub_section_diagnostics");
        await pm.Wait<Control>("pm_diag_links");
        Assert.Contains("down", pm.Label("pm_diag_light_trunks"));
        await pm.Click("pm_diag_chain");
        await pm.Click("pm-run-chain");
        await Ui.Until(() => pm.Find<Control>("pm_diag_chain_last_known") is null && pm.Find<Control>("pm_diag_chain_running") is null);
        await pm.Click("pm_diag_chain_fix_trunks");
        await Ui.Until(() => pm.Find<Control>("pm_trunk_state") is not null && pm.Label("pm_trunk_card").Contains("Sipgate"));
        await pm.Click("trunk-toggle");
        await Ui.Until(() => !pm.Label("pm_trunk_state").Contains("Turned off"));
        pm.Back();
        await Ui.Until(() => pm.Label("pm_diag_light_trunks").Contains("works"));
    }

    [AvaloniaFact]
    public async Task P47_the_server_status_is_shown()
    {
        using var pm = await DiagAsync();
        await pm.Click("pm_diag_server");
        await pm.Wait<Control>("pm_diag_server_state");
        Assert.Null(pm.Find<Control>("pm_diag_server_unknown"));
    }

    [AvaloniaFact]
    public async Task P48_the_audit_log_lists_changes()
    {
        using var pm = await DiagAsync();
        await pm.Click("pm_diag_audit");
        await Ui.Until(() => Ui.All<Control>(pm.Window).Any(c => c.TestIdOf()?.StartsWith("pm_diag_audit_row_") == true));
    }

    private static async Task<Pm> DeviceAsync()
    {
        var pm = await DiagAsync();
        // This phone, registered, is no problem phone: it is reached through all staff and its person, 101.
        await pm.Click("pm_diag_phones_all");
        await pm.Click("pm_staff_row_101");
        await pm.Click("pm_staff_card_device_" + pm.Phone.Host.Connector.Account!.ConnectionId);
        await pm.Wait<Control>("pm_device_verdict");
        return pm;
    }

    [AvaloniaFact]
    public async Task P16_the_device_card_shows_what_the_pbx_sees()
    {
        using var pm = await DeviceAsync();
        Assert.NotNull(pm.Find<Control>("pm_device_pbx_sees"));
    }

    [AvaloniaFact]
    public async Task P17_a_check_of_this_connected_phone_is_answered_with_a_run()
    {
        using var pm = await DeviceAsync();
        await pm.Click("pm-device-diag");
        // The button is offered again once the check is answered or has timed out.
        await Ui.Until(() => pm.Find<Button>("pm-device-diag") is { IsEffectivelyEnabled: true }, 40000);
        Assert.Null(pm.Find<Control>("pm_device_diag_timeout"));
        Assert.Null(pm.Find<Control>("pm_device_runs_empty"));
        // A run without problems reads "<time> · Works", with no detail dot after it.
        Assert.DoesNotMatch(@" · (\||$)", Ui.Texts(pm.Find<Control>("pm_device_runs")));
        // The check is no registration event of the PBX's: its connection history shows no failed connection.
        Assert.DoesNotContain(PhoneStrings.PmDevRegFailed, Ui.Texts(pm.Find<Control>("pm_device_stability")));
    }

    [AvaloniaFact]
    public async Task P18_a_turned_off_device_is_turned_back_on_by_its_password_reset()
    {
        using var pm = await DeviceAsync();
        await pm.Click("pm-device-revoke");
        await Ui.Until(() => pm.Find<Button>("pm-device-revoke") is null && pm.Find<Button>("pm-device-reset")?.Content as string == PhoneStrings.PmEnableBack);
        await pm.Click("pm-device-reset");
        Assert.NotEmpty((await pm.Wait<TextBox>("pm_device_once_password")).Text!);
        await pm.Wait<Button>("pm-device-revoke");
    }
}
