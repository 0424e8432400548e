using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Pbx;

/// <summary>P36-P44: the rule cards and their panes.</summary>
[Collection("Pbx")]
public class RulesTests
{
    private static async Task<Pm> RuleAsync(string card)
    {
        var pm = await Pm.OpenAsync();
        await pm.Click("pm_hub_section_rules");
        await pm.Click(card);
        return pm;
    }

    [AvaloniaFact]
    public async Task P36_the_rule_cards_show_their_state()
    {
        using var pm = await Pm.OpenAsync();
        await pm.Click("pm_hub_section_rules");
        await pm.Wait<Control>("pm_rules_connection");
        Assert.Contains("Devices per person: 3", pm.Label("pm_rules_connection"));
    }

    /// <summary>P37-P40: each policy pane opens with the place's policy on; switched off and saved, its card
    /// tells the new state read back, and switched on again it tells the old one.</summary>
    [AvaloniaTheory]
    [InlineData("pm_rules_translate", "pm_rule_tr_enabled", "pm_rule_translate")]
    [InlineData("pm_rules_intercom", "pm_rule_ic_enabled", "pm_rule_intercom")]
    [InlineData("pm_rules_recording", "pm_rule_rec_enabled", "pm_rule_recording")]
    [InlineData("pm_rules_presence", "pm_rule_pr_watchdog", "pm_rule_presence")]
    public async Task P37_to_P40_a_policy_switched_off_is_saved_and_on_again(string card, string enabled, string pane)
    {
        using var pm = await RuleAsync(card);
        Assert.True((await pm.Wait<CheckBox>(enabled)).IsChecked);
        var on = pm.Label(card);
        foreach (var value in new[] { false, true })
        {
            (await pm.Wait<CheckBox>(enabled)).IsChecked = value;
            await pm.Click(pane + "_save");
            await Ui.Until(() => (pm.Label(card) == on) == value);
            Assert.Null(pm.Find<Control>(pane + "_error"));
        }
    }

    /// <summary>P41: the device limit changed and saved shows on the card, then is put back. A switch turned
    /// and turned back before the save keeps the changed limit.</summary>
    [AvaloniaFact]
    public async Task P41_a_changed_device_limit_is_saved()
    {
        using var pm = await RuleAsync("pm_rules_connection");
        foreach (var limit in new[] { 4, 3 })
        {
            (await pm.Wait<ComboBox>("pm_rule_con_max")).SelectedIndex = limit - 1;
            var line = (await pm.Wait<CheckBox>("pm_rule_con_line")).IsChecked;
            (await pm.Wait<CheckBox>("pm_rule_con_line")).IsChecked = !line;
            (await pm.Wait<CheckBox>("pm_rule_con_line")).IsChecked = line;
            await pm.Click("pm_rule_connection_save");
            await Ui.Until(() => pm.Label("pm_rules_connection").Contains("Devices per person: " + limit));
        }
    }

    [AvaloniaFact]
    public async Task P42_an_unblocked_address_is_counted()
    {
        using var pm = await RuleAsync("pm_rules_security");
        (await pm.Wait<TextBox>("pm_rule_sec_address")).Text = "203.0.113." + Random.Shared.Next(1, 250);
        await pm.Click("pm_rule_sec_unblock");
        await Ui.Until(() => !pm.Label("pm_rules_security").Contains("0 addresses"));
    }

    [AvaloniaFact]
    public async Task P43_opening_hours_save_from_the_hours_card()
    {
        using var pm = await RuleAsync("pm_rules_hours");
        await pm.Click("pm_wiz_hours_save");
        await Ui.Until(() => pm.Find<Button>("pm_wiz_hours_save") is { IsEffectivelyEnabled: true });
        Assert.Null(pm.Find<Control>("pm_wiz_hours_error"));
        Assert.DoesNotContain("Summary", pm.Texts);
    }

    /// <summary>P44 and P4: the demo's voicemail is the queue's overflow, set on the web; its greyed Save explains why.</summary>
    [AvaloniaFact]
    public async Task P44_P4_voicemail_of_a_queue_explains_that_it_is_set_on_the_web()
    {
        using var pm = await RuleAsync("pm_rules_hours");
        Assert.False((await pm.Wait<Button>("pm_wiz_vm_save")).IsEffectivelyEnabled);
        Assert.Contains("When nobody answers", pm.Texts);
        await pm.Click("pm_wiz_vm_save_why");
        await Ui.Until(() => pm.Window.GetVisualDescendants().OfType<Control>().Any(c => c.TestIdOf() == "pm_hub_why"));
    }
}
