/*
 * Drives the phone UI in a headless Avalonia window through the own-SIP sign-in path. OwnSipAsync
 * taps the sign-in button, then fills and saves the line form, and ConnectedAsync also waits until
 * the home line row reports the ready text. Each test starts from one of these helpers and then
 * works the SIP shell: a tel: activation, the registrar's answer, a rejected empty domain, a
 * dialled call that ends in the calls list, and wiping lines from settings. Controls are found by
 * test id, by Find, by Starting's prefix match, or by Visual's walk of the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SipMode;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Settings;

/// <summary>L1-L7: the no-cloud SIP mode, reached from the sign-in screen's "own SIP" button.</summary>
public class SipModeTests
{
    /// <summary>Taps "own SIP" on the sign-in screen, fills the line form (over TCP, which draws the form again) and taps "save and connect".</summary>
    static async Task<Garvora.Tests.Phone.Phone> OwnSipAsync(string domain, string password)
    {
        var phone = new Garvora.Tests.Phone.Phone();
        // The click below uses the null-forgiving operator, so this wait is what ensures the
        // sign-in button has been built before it is tapped.
        await Ui.Until(() => phone.Find<Button>(PhoneUiElements.Id(PhoneUiElement.OwnSip)) is not null);
        Ui.Click(phone.Find<Button>(PhoneUiElements.Id(PhoneUiElement.OwnSip))!);
        // The line form exists only after the tap, so its fields are looked up only once the
        // domain box has appeared.
        await Ui.Until(() => phone.Find<TextBox>("sa_domain") is not null);
        phone.Find<TextBox>("sa_domain")!.Text = domain;
        phone.Find<TextBox>("sa_username")!.Text = "201";
        phone.Find<RadioButton>("sa_transport_tcp")!.IsChecked = true;
        // The password is entered after the TCP switch, on the form as it stands after that
        // redraw.
        phone.Find<PasswordBox>("sa_password")!.Password = password;
        // Returns without waiting for the save's outcome; each caller waits for its own expected
        // result, such as the ready text, a failure text or the domain error.
        Ui.Click(phone.Find<Button>("sa_save")!);
        return phone;
    }


    /// <summary>
    /// Returns the first control whose test id begins with the prefix, for rows whose id ends in a
    /// per-line or per-item key, or null when none matches; "== true" makes a control without a
    /// test id count as no match.
    /// </summary>
    static Control? Starting(Garvora.Tests.Phone.Phone phone, string prefix) =>
        Ui.All<Control>(phone.Window).FirstOrDefault(c => c.TestIdOf()?.StartsWith(prefix) == true);

    /// <summary>A button of the window's visual tree (tab bars and dialogs sit outside its logical tree).</summary>
    internal static Button? Visual(Garvora.Tests.Phone.Phone phone, Func<Button, bool> which)
    {
        // Layout is brought up to date first, so the visual tree searched below reflects the
        // latest redraw.
        phone.Window.UpdateLayout();
        return phone.Window.GetVisualDescendants().OfType<Button>().FirstOrDefault(which);
    }

    /// <summary>
    /// Uses the password the registrar accepts and waits for the ready text, so tests start with a
    /// registered line.
    /// </summary>
    static async Task<Garvora.Tests.Phone.Phone> ConnectedAsync()
    {
        var phone = await OwnSipAsync("sip.example.test", "secret");
        await Ui.Until(() => Ui.Texts(Starting(phone, "home_sip_line_")).Contains(PhoneStrings.SaLineReady));
        return phone;
    }

    [AvaloniaFact] // D8 in SIP mode: the link fills the dial field, the call is not placed
    public async Task A_call_link_in_sip_mode_fills_the_dial_field()
    {
        using var phone = await ConnectedAsync();
        // Hands the window a tel: link as activation arguments; the expected field value drops the
        // scheme and the spaces, "tel:+49 30 555" becoming "+4930555".
        phone.Window.Activate(["tel:+49 30 555"]);
        await Ui.Until(() => phone.Find<TextBox>("dial_number") is { IsEffectivelyVisible: true });
        Assert.Equal("+4930555", phone.Find<TextBox>("dial_number")!.Text);
    }

    [AvaloniaTheory]
    [InlineData("secret", "Ready")]
    [InlineData("wrong", "401")]
    public async Task A_saved_line_opens_the_sip_shell_with_the_registrar_answer(string password, string shown)
    {
        using var phone = await OwnSipAsync("sip.example.test", password);
        // Only "secret" maps to the ready text; other rows expect the failure text carrying the
        // status, "wrong" giving SaLineFailed("401").
        var expect = shown == "Ready" ? PhoneStrings.SaLineReady : PhoneStrings.SaLineFailed(shown);
        await Ui.Until(() => Ui.Texts(Starting(phone, "home_sip_line_")).Contains(expect));
        Assert.Single(Ui.All<SipShell>(phone.Window));
        // Only the four main tab ids are kept, in their visual order, so extra buttons in the tab
        // bar don't affect the comparison.
        Assert.Equal(["home", "dial", "calls", "contacts"], phone.Find<Control>("tab-bar")!.GetVisualDescendants()
            .OfType<Button>().Select(b => b.TestIdOf()).Where(id => id is "home" or "dial" or "calls" or "contacts"));
    }

    [AvaloniaFact]
    public async Task A_line_without_a_server_is_not_saved_and_the_form_says_why()
    {
        using var phone = await OwnSipAsync("", "secret");
        await Ui.Until(() => Ui.All<TextBlock>(phone.Window).Any(t => t.Text == PhoneStrings.SaErrDomain));
        // An empty domain must leave the local store without entries.
        Assert.False(phone.Host.Local.Store.Any());
    }

    [AvaloniaFact]
    public async Task A_dialled_call_shows_the_call_panel_and_ends_in_the_calls_list_which_deletes_it()
    {
        using var phone = await ConnectedAsync();
        // The dial tab sits outside the logical tree, hence the visual-tree lookup.
        Ui.Click(Visual(phone, b => b.TestIdOf() == "dial")!);
        await Ui.Until(() => phone.Find<TextBox>("dial_number") is not null);
        phone.Find<TextBox>("dial_number")!.Text = "201";
        Ui.Click(phone.Find<Button>("dial_call")!);
        // The hang-up is tapped only after mute becomes enabled, i.e. once the call panel has
        // moved past its first state.
        await Ui.Until(() => phone.Find<Button>("sip_call_hangup") is { } b && phone.Find<Button>("sip_call_mute")!.IsEnabled);
        Ui.Click(phone.Find<Button>("sip_call_hangup")!);
        await Ui.Until(() => phone.Find<Control>("sip_call") is null);
        Ui.Click(Visual(phone, b => b.TestIdOf() == "calls")!);
        await Ui.Until(() => Starting(phone, "sa-recent-item-") is not null);
        Assert.Contains("201", Ui.Texts(Starting(phone, "sa-recent-item-")));
        // The delete entry is taken from the row's context menu by its id suffix, and Single fails
        // if there is not exactly one.
        var menu = Starting(phone, "sa-recent-item-")!.ContextMenu!.Items.OfType<MenuItem>().Single(m => m.TestIdOf()!.EndsWith("-menu-delete"));
        // Raising ClickEvent directly runs the delete handler without opening the menu.
        menu.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await Ui.Until(() => Starting(phone, "sa-recent-item-") is null);
    }

    [AvaloniaFact]
    public async Task The_gear_opens_sip_settings_whose_lines_page_wipes_every_line()
    {
        using var phone = await ConnectedAsync();
        Ui.Click(phone.Find<Button>(PhoneUiElements.Id(PhoneUiElement.GearButton))!);
        await Ui.Until(() => phone.Find<Button>(PhoneUiElements.Id(PhoneUiElement.LinesNav)) is not null);
        Ui.Click(phone.Find<Button>(PhoneUiElements.Id(PhoneUiElement.LinesNav))!);
        await Ui.Until(() => Starting(phone, "sa_line_") is not null);
        Assert.Contains(PhoneStrings.SaLineDefault, Ui.Texts(Starting(phone, "sa_line_")));
        Ui.Click(phone.Find<Button>(PhoneUiElements.Id(PhoneUiElement.SipLocalWipe))!);
        // The confirmation button is found in the visual tree by being the dialog's default button
        // with the wipe text.
        await Ui.Until(() => Visual(phone, b => b.IsDefault && Equals(b.Content, PhoneStrings.SaWipeLocal)) is not null);
        Ui.Click(Visual(phone, b => b.IsDefault && Equals(b.Content, PhoneStrings.SaWipeLocal))!);
        // After the wipe the app goes back to the sign-in screen, and the store must then be
        // empty.
        await Ui.Until(() => phone.Find<Control>("sign-in") is not null);
        Assert.False(phone.Host.Local.Store.Any());
    }
}
