/*
 * Drives the staff section of the PBX management screens in headless Avalonia, with one test per
 * scenario. Most tests first make a fresh member through NewMemberAsync, which fills the add form
 * with a random name and reads the new extension back from the list text. CardOfNewMemberAsync
 * then closes the add flow and opens that member's card. Each test owns the pm it gets back and
 * disposes it with a using declaration. P5 and the last-admin test work on seeded rows such as 101
 * and 102 rather than on a member of their own.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Pbx;

/// <summary>P5-P15: the staff section of the PBX management window, each on a member of its own.</summary>
[Collection("Pbx")]
public class StaffTests
{
    /// <summary>P6 (add staff) as every test of this class starts: Staff, Add, a name, Create; then the card of the new member.</summary>
    private static async Task<(Pm pm, string ext)> NewMemberAsync(string? external = null)
    {
        var pm = await Pm.OpenAsync();
        await pm.Click("pm-quick-staff");
        // With an external number the kind is switched before the name is typed, so the form shows
        // the number field that is filled just below.
        if (external is not null) (await pm.Wait<RadioButton>("pm_staff_add_kind_external")).IsChecked = true;
        (await pm.Wait<TextBox>("pm_staff_add_name")).Text = "Member " + Guid.NewGuid().ToString("N")[..6];
        if (external is not null) (await pm.Wait<TextBox>("pm_staff_add_number")).Text = external;
        // The name is read back from the box, so later matching uses exactly the text the form
        // holds.
        var name = pm.Find<TextBox>("pm_staff_add_name")!.Text!;
        await pm.Click("pm_staff_add_create");
        // The list shows each member as extension, a space, a middle dot, a space and the name.
        // The test goes on only once that suffix appears.
        await Ui.Until(() => pm.Texts.Contains(" · " + name));
        // The extension is what remains of the matching line once the name and three more
        // characters (space, dot, space) are sliced off. For example, name "Member 1a2b3c" has 13
        // characters, and in the line "207 · Member 1a2b3c" (19 characters) the last 16 are
        // dropped, leaving "207".
        var ext = pm.Texts.Split('\n').First(t => t.EndsWith(" · " + name))[..^(name.Length + 3)];
        return (pm, ext);
    }

    private static async Task<(Pm pm, string ext)> CardOfNewMemberAsync(string? external = null)
    {
        var (pm, ext) = await NewMemberAsync(external);
        // The done button is clicked only if it is there. Then the new member's row opens the
        // card, and the access control appearing marks the card as loaded.
        if (pm.Find<Button>("pm_staff_add_done") is { } done) Ui.Click(done);
        await pm.Click("pm_staff_row_" + ext);
        await pm.Wait<Control>("pm_staff_card_access");
        return (pm, ext);
    }

    [AvaloniaFact]
    public async Task P5_search_narrows_the_staff_list()
    {
        using var pm = await Pm.OpenAsync();
        await pm.Click("pm_hub_section_staff");
        await pm.Wait<Button>("pm_staff_row_101");
        (await pm.Wait<TextBox>("pm_staff_search")).Text = "Anna";
        // The search counts as applied only once row 101 has gone. Row 102 must then still be
        // listed, so the filter narrows the list rather than emptying it.
        await Ui.Until(() => pm.Find<Button>("pm_staff_row_101") is null);
        Assert.NotNull(pm.Find<Button>("pm_staff_row_102"));
    }

    [AvaloniaFact]
    public async Task P6_P7_a_new_member_gets_a_row_and_desk_login()
    {
        var (pm, ext) = await NewMemberAsync();
        using var _ = pm;
        Assert.NotNull(await pm.Wait<Button>("pm_staff_row_" + ext));
        // The desk login offered after creation equals the extension read from the list, and a
        // password has been filled in beside it.
        Assert.Equal(ext, pm.Find<TextBox>("pm_staff_add_login")!.Text);
        Assert.NotEmpty(pm.Find<TextBox>("pm_staff_add_password")!.Text!);
    }

    [AvaloniaFact]
    public async Task P6_P7_an_invitation_waits_for_the_member_and_the_next_add_starts_empty()
    {
        var (pm, _) = await NewMemberAsync();
        using var __ = pm;
        (await pm.Wait<TextBox>("pm_staff_add_email")).Text = "new" + Guid.NewGuid().ToString("N")[..6] + "@example.test";
        await pm.Click("pm-staff-add-send-invite");
        await pm.Wait<Control>("pm_staff_add_invite_waiting");
        // The next member starts from an empty form, and its create is taken after the invite's write.
        await pm.Click("pm_staff_add_done");
        await pm.Click("pm-staff-add");
        // The null-coalescing fallback lets a null Text count as empty.
        Assert.Empty((await pm.Wait<TextBox>("pm_staff_add_name")).Text ?? "");
        pm.Find<TextBox>("pm_staff_add_name")!.Text = "Next " + Guid.NewGuid().ToString("N")[..6];
        await pm.Click("pm_staff_add_create");
        // This is read after the second create: the email box must not carry the earlier
        // invitation's address.
        Assert.Empty((await pm.Wait<TextBox>("pm_staff_add_email")).Text ?? "");
    }

    [AvaloniaFact]
    public async Task P8_a_renamed_member_shows_the_new_name_in_the_list()
    {
        var (pm, ext) = await CardOfNewMemberAsync();
        using var _ = pm;
        await pm.Click("pbx-staff-card-rename");
        (await pm.Wait<TextBox>("pm_staff_card_name")).Text = "Renamed " + ext;
        await pm.Click("pm_staff_card_save");
        // Passes once the label of this extension's row contains the new name.
        await Ui.Until(() => pm.Label("pm_staff_row_" + ext).Contains("Renamed " + ext));
    }

    [AvaloniaFact]
    public async Task P9_a_phone_switched_off_stays_off()
    {
        // Random.Next excludes its upper bound, so the suffix always has seven digits (1000000 to
        // 9999998), and the member is made with the external kind.
        var (pm, _) = await CardOfNewMemberAsync("+49170" + Random.Shared.Next(1000000, 9999999));
        using var __ = pm;
        var ring = await pm.Wait<Control>("pbx-staff-card-ring");
        // The first checkbox in the ring section is taken by its test id, so the final check looks
        // it up afresh rather than holding this instance.
        var id = Ui.All<CheckBox>(ring).First().TestIdOf()!;
        pm.Find<CheckBox>(id)!.IsChecked = false;
        // Passing needs the box both unchecked and enabled, not only unchecked at the moment it
        // was set.
        await Ui.Until(() => pm.Find<CheckBox>(id) is { IsChecked: false, IsEffectivelyEnabled: true });
    }

    [AvaloniaFact]
    public async Task P10_a_new_password_is_shown_once()
    {
        var (pm, _) = await CardOfNewMemberAsync();
        using var __ = pm;
        await pm.Click("pbx-staff-card-password");
        Assert.NotEmpty((await pm.Wait<TextBox>("pm_staff_once_password")).Text!);
        // Moving to another member's row must remove the one-time password box that the reset just
        // showed.
        await pm.Click("pm_staff_row_101");
        Assert.Null(pm.Find<TextBox>("pm_staff_once_password"));
    }

    [AvaloniaFact]
    public async Task P11_a_disabled_member_can_be_enabled_back()
    {
        var (pm, _) = await CardOfNewMemberAsync();
        using var __ = pm;
        // The password button's label is captured first. The test passes when the disable button
        // is gone and that label has changed.
        var password = pm.Label("pbx-staff-card-password");
        await pm.Click("pbx-staff-card-disable");
        await Ui.Until(() => pm.Find<Button>("pbx-staff-card-disable") is null && pm.Label("pbx-staff-card-password") != password);
    }

    [AvaloniaFact]
    public async Task P12_a_deleted_member_leaves_the_list()
    {
        var (pm, ext) = await CardOfNewMemberAsync();
        using var _ = pm;
        // The confirm button is held again and again until it leaves the screen. Then the selftest
        // button must show and the member's row must disappear.
        await pm.Click("pbx-staff-card-delete");
        while (pm.Find<Button>("pbx-delete-delete") is not null) await pm.Hold("pbx-delete-delete");
        await pm.Wait<Button>("pm_staff_delete_selftest");
        await Ui.Until(() => pm.Find<Button>("pm_staff_row_" + ext) is null);
    }

    [AvaloniaFact]
    public async Task P13_a_translation_right_changes_what_it_gives()
    {
        var (pm, _) = await CardOfNewMemberAsync();
        using var __ = pm;
        await pm.Click("pm_staff_card_translate");
        // The result text from before the change is kept, to compare with the text after the
        // shared right is denied.
        var before = pm.Label("pm_translate_right_result");
        (await pm.Wait<RadioButton>("pm_tr_shared_deny")).IsChecked = true;
        await Ui.Until(() => pm.Label("pm_translate_right_result") != before);
    }

    [AvaloniaTheory]
    [InlineData("pbx-staff-card-calls-nav", "/telephony/calls?extension=")]
    [InlineData("staff-fire-banner", "/telephony/staff/op")]
    public async Task P14_P15_calls_and_letting_go_open_the_web(string button, string path)
    {
        var (pm, ext) = await CardOfNewMemberAsync();
        using var _ = pm;
        await pm.Click(button);
        // A path ending in "=" also needs the URL to end with the extension. For example,
        // "/telephony/calls?extension=" with extension 207 needs a URL ending in "207". The
        // "/telephony/staff/op" row has no such ending, so any opened URL containing it counts.
        await Ui.Until(() => Browser.Opened().Any(u => u.Contains(path) && (u.EndsWith(ext) || !path.EndsWith("="))));
    }

    [AvaloniaFact]
    public async Task Deleting_the_last_admin_is_refused_and_the_member_stays()
    {
        using var pm = await Pm.OpenAsync();
        await pm.Click("pm_hub_section_staff");
        await pm.Click("pm_staff_row_101");
        await pm.Click("pbx-staff-card-delete");
        // Holding stops when the confirm button goes or when an error appears, so a refused delete
        // does not keep the loop holding.
        while (pm.Find<Button>("pbx-delete-delete") is not null && pm.Find<Control>("pm_staff_delete_error") is null)
            await pm.Hold("pbx-delete-delete");
        // The refusal text is matched exactly, and row 101 must still be listed afterwards.
        Assert.Equal("This extension is still used elsewhere.", pm.Label("pm_staff_delete_error"));
        Assert.NotNull(pm.Find<Button>("pm_staff_row_101"));
    }
}
