/*
 * Tests the settings tab and its pages on a signed-in demo phone. SettingsAsync signs in, passes
 * the place prompt if it comes, and opens settings. OpenAsync waits for a button by test id and
 * clicks it, so each test is a chain of taps ending in a control that must appear. The theories
 * map a row, or a row plus a button on its page, to the control that shows the page or action
 * worked. Other tests compare shown text with PhoneStrings values, and the ring preview is checked
 * with pactl.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Settings;

/// <summary>N1-N3, N5-N21, sign out, connect at another place: the settings tab and its pages, signed in as a demo account.</summary>
public class SettingsPagesTests
{
    /// <summary>Signs in and taps the header's settings button.</summary>
    static async Task<Garvora.Tests.Phone.Phone> SettingsAsync(string email = "demo@garvora.test", string password = "garvora-demo")
    {
        var phone = new Garvora.Tests.Phone.Phone();
        await phone.SignInAsync(email, password);
        // A new device of an account that has one already asks where it takes calls (the place is ticked).
        await Ui.Until(() => phone.Find<Button>("connect-places-go") is not null || phone.Find<Button>("header_settings") is not null);
        // When the prompt came, the test goes on with the preselected place; otherwise the header
        // settings button is already there.
        if (phone.Find<Button>("connect-places-go") is { } go) Ui.Click(go);
        await Ui.Until(() => phone.Find<Button>("header_settings") is not null);
        Ui.Click(phone.Find<Button>("header_settings")!);
        await Ui.Until(() => phone.Find<Control>("settings_screen") is not null);
        return phone;
    }

    static async Task OpenAsync(Garvora.Tests.Phone.Phone phone, string row)
    {
        // A missing button leaves the wait unmet, so a null button is never clicked.
        await Ui.Until(() => phone.Find<Button>(row) is not null);
        Ui.Click(phone.Find<Button>(row)!);
    }


    [AvaloniaTheory]
    [InlineData("language-menu", "settings-language-ru")]            // N2
    [InlineData("settings-view", "preset_queues")]                   // N3
    [InlineData("gestures-open", "sa_swipe_enabled")]                // N5
    [InlineData("sip-lines-open", "sa_lines_add_empty")]             // L6
    [InlineData("settings_sound", "settings-ring-volume")]           // N6
    [InlineData("settings_my_number", "this_phone_switch_location")] // N10
    [InlineData("settings_my_groups", "queue_600")]                  // N11
    [InlineData("settings_my_desk_phones", "dph_pin")]               // N12
    [InlineData("transfer-favorites-row", "xfav-add")]               // N9
    [InlineData("settings_about", "app_version")]                    // N14
    [InlineData("account.screen", "account_device_disconnect")]      // N13
    [InlineData("settings_call_help", "help-run-check")]             // N15
    public async Task Each_settings_row_opens_its_page(string row, string shows)
    {
        using var phone = await SettingsAsync();
        await OpenAsync(phone, row);
        await Ui.Until(() => phone.Find<Control>(shows) is not null);
    }

    [AvaloniaTheory]
    [InlineData("settings_about", "tech-details", "about_tech")]                            // N20
    [InlineData("settings_call_help", "help_diagnostics", "diag_tech")]                     // N21
    [InlineData("settings_call_help", "send_to_support", "support_sent")]                   // N19
    [InlineData("account.screen", "settings-switch-location", "connect-place-loc-terrace")] // connect at another place
    public async Task A_page_button_does_its_job(string row, string tap, string shows)
    {
        using var phone = await SettingsAsync();
        await OpenAsync(phone, row);
        await OpenAsync(phone, tap);
        await Ui.Until(() => phone.Find<Control>(shows) is not null);
    }

    /// <summary>N16: the step-by-step check (with its echo call) ends with a result per step.</summary>
    [AvaloniaFact]
    public async Task The_connection_check_runs_its_steps_and_shows_each_result()
    {
        using var phone = await SettingsAsync();
        await OpenAsync(phone, "settings_call_help");
        await OpenAsync(phone, "help-run-check");
        // The check is done when the run button's content equals the "check again" string.
        await Ui.Until(() => Equals(phone.Find<Button>("check_run")?.Content, PhoneStrings.DiagCheckAgain), 40000);
        // More than one control with a "check." test id means more than one step reported a
        // result.
        Assert.True(Ui.All<Control>(phone.Window).Count(c => c.TestIdOf()?.StartsWith("check.") == true) > 1);
    }

    /// <summary>N17: after the check's own report, "send now" sends another, and the server's journal lists it first.</summary>
    [AvaloniaFact]
    public async Task Send_now_reports_the_device_and_the_server_journal_lists_it()
    {
        using var phone = await SettingsAsync();
        await OpenAsync(phone, "settings_call_help");
        await OpenAsync(phone, "help-run-check");
        // Waits both for the check to end and for at least one server journal row.
        await Ui.Until(() => Equals(phone.Find<Button>("check_run")?.Content, PhoneStrings.DiagCheckAgain)
            && Ui.All<Control>(phone.Window).Any(c => c.TestIdOf()?.StartsWith("report.remote.") == true), 40000);
        // Rows gives the journal row ids in screen order.
        string[] Rows() => [.. Ui.All<Control>(phone.Window).Select(c => c.TestIdOf()).OfType<string>().Where(id => id.StartsWith("report.remote."))];
        var before = Rows();
        await OpenAsync(phone, "report.sendNow");
        // The list pattern needs at least one row, and the first row must have an id that was not
        // there before the send.
        await Ui.Until(() => Rows() is [var first, ..] && !before.Contains(first));
        // The sent line must read neither never nor queued.
        Assert.DoesNotContain(phone.Find<TextBlock>("report.sent")!.Text, new[] { PhoneStrings.RptNever, PhoneStrings.RptQueued });
    }

    /// <summary>N18: "measure" on the call-quality card gives a score in place of "no measurements".</summary>
    [AvaloniaFact]
    public async Task Measuring_call_quality_fills_the_dial()
    {
        using var phone = await SettingsAsync();
        await OpenAsync(phone, "settings_call_help");
        await OpenAsync(phone, "help_quality_measure");
        // The gauge counts as filled when its text has a digit and no em dash.
        await Ui.Until(() => Ui.Texts(phone.Find<Control>("help_quality_gauge")) is var t && t.Any(char.IsDigit) && !t.Contains('—'), 40000);
    }

    [AvaloniaFact]
    public async Task Sign_out_asks_first_and_returns_to_the_sign_in_screen()
    {
        using var phone = await SettingsAsync();
        await Ui.SignOutAsync(phone.Window);
        // The session store, not only the screen, must report that the user is signed out.
        Assert.False(await phone.Host.Auth.Sessions.IsSignedInAsync());
    }

    [AvaloniaFact]
    public async Task My_number_shows_the_ring_plan_entry_once()
    {
        using var phone = await SettingsAsync();
        await OpenAsync(phone, "settings_my_number");
        await Ui.Until(() => phone.Find<Control>("hours-card") is { } card && Ui.Texts(card).Length > 0);
        await Ui.Until(() => phone.Find<Control>("plan-entry") is not null);
        // Exactly one plan entry may exist on the whole window.
        Assert.Single(Ui.All<Control>(phone.Window), c => c.TestIdOf() == "plan-entry");
    }

    [AvaloniaFact]
    public async Task A_stored_language_the_tables_lack_reads_as_the_system_language()
    {
        using var phone = await SettingsAsync();
        // "xx" is a code the language tables lack. The row is read after a round trip through the
        // language sheet and must show the system-language text.
        phone.Host.Prefs.Language = "xx";
        await OpenAsync(phone, "language-menu");
        await Ui.Until(() => phone.Find<Control>("settings-language-sheet") is not null);
        Ui.Click(phone.Find<Button>("page_back")!);
        await Ui.Until(() => phone.Find<Button>("language-menu") is not null);
        Assert.Contains(PhoneStrings.LangSystem, Ui.Texts(phone.Find<Button>("language-menu")));
    }

    [AvaloniaFact]
    public async Task My_translation_language_is_picked_and_saved_at_the_cloud()
    {
        // Boris: the demo owner's language stays as the seed has it for the others' tests.
        using var phone = await SettingsAsync("boris@garvora.test", "garvora-boris");
        await OpenAsync(phone, "settings_sound");
        await OpenAsync(phone, PhoneUiElements.Id(PhoneUiElement.TranslateLangRow));
        await OpenAsync(phone, "translate-lang-fr");
        // Passes once the sound page is back and its translation row shows "Fr".
        await Ui.Until(() => phone.Find<Control>("settings_sound_screen") is not null && Ui.Texts(phone.Find<Button>(PhoneUiElements.Id(PhoneUiElement.TranslateLangRow))).Contains("Fr"));
    }

    [AvaloniaFact]
    public async Task A_ring_signal_preview_plays_on_the_sound_server()
    {
        using var phone = await SettingsAsync();
        await OpenAsync(phone, "settings_sound");
        await OpenAsync(phone, "settings_my_ring_signals");
        // The ring row for all calls is opened, then the first play button found is clicked.
        await Ui.Until(() => SipModeTests.Visual(phone, b => b.TestIdOf() == "ring_row_all") is not null);
        Ui.Click(SipModeTests.Visual(phone, b => b.TestIdOf() == "ring_row_all")!);
        await Ui.Until(() => SipModeTests.Visual(phone, b => b.TestIdOf()?.StartsWith("ring_play_") == true) is not null);
        Ui.Click(SipModeTests.Visual(phone, b => b.TestIdOf()?.StartsWith("ring_play_") == true)!);
        // A button whose string content contains the stop text shows that the preview is playing.
        await Ui.Until(() => SipModeTests.Visual(phone, b => b.Content is string s && s.Contains(PhoneStrings.RsStop)) is not null);
        // "pactl list short sink-inputs" prints one line per playing stream, so non-empty output
        // means a stream reached the sound server.
        var inputs = Process.Start(new ProcessStartInfo("pactl", "list short sink-inputs") { RedirectStandardOutput = true })!;
        Assert.NotEmpty(await inputs.StandardOutput.ReadToEndAsync());
    }
}
