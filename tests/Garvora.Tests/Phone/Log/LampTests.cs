/*
 * Headless UI tests drive the phone window as a user would: they find controls by test id, set
 * their values and click them, then wait through LogUi.Until so that a timeout reports what was on
 * screen. The first test saves an own SIP account, then adds, renames and removes a local lamp,
 * checking both the screen and the host's lamp rows. The second ticks two colleagues in the home
 * picker, moves one up and checks the stored favourites and the order on home.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garvora.Phone.LocalSip;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Log;

/// <summary>H4, H5: local lamps of an own SIP line, and choosing favourite colleagues.</summary>
public class LampTests
{
    /// <summary>H4: on an own SIP line, a local lamp is added (not without its number), renamed from its menu and removed.</summary>
    [AvaloniaFact]
    public async Task A_local_lamp_is_added_renamed_and_removed()
    {
        using var phone = new Phone();
        // The own SIP form is filled and saved first, since the lamp is added on such a line.
        await LogUi.ClickWhenShown(phone, PhoneUiElements.Id(PhoneUiElement.OwnSip));
        await LogUi.Until(phone, () => phone.Find<TextBox>("sa_domain") is not null);
        phone.Find<TextBox>("sa_domain")!.Text = "sip.example.test";
        phone.Find<TextBox>("sa_username")!.Text = "201";
        phone.Find<Garvora.Phone.Compat.PasswordBox>("sa_password")!.Password = "secret";
        Ui.Click(phone.Find<Button>("sa_save")!);
        await LogUi.ClickWhenShown(phone, "contacts");
        await LogUi.ClickWhenShown(phone, "blf_add");
        await LogUi.Until(phone, () => LogUi.Find<TextBox>(phone, "blf_edit_target") is not null);
        // Saved without a number, the page stays and asks for one.
        await LogUi.ClickWhenShown(phone, "blf_edit_save");
        await LogUi.Until(phone, () => LogUi.Shows(phone, "Enter the number to watch"));
        LogUi.Find<TextBox>(phone, "blf_edit_target")!.Text = "202";
        LogUi.Find<TextBox>(phone, "blf_edit_name")!.Text = "Reception";
        await LogUi.ClickWhenShown(phone, "blf_edit_save");
        // Row takes the first control whose test id starts with "blf-row-" and that carries a
        // context menu, so it is null once no such lamp row is left.
        Control? Row() => phone.Window.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => c.TestIdOf()?.StartsWith("blf-row-", StringComparison.Ordinal) == true && c.ContextMenu is not null);
        // Menu looks Row up again on each call, because the list may be drawn anew between steps;
        // "edit" picks the item whose test id ends in "-menu-edit".
        void Menu(string id) => Row()!.ContextMenu!.Items.OfType<MenuItem>().First(m => m.TestIdOf()!.EndsWith("-menu-" + id, StringComparison.Ordinal))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await LogUi.Until(phone, () => Row() is not null && LogUi.Shows(phone, "Reception"));

        Menu("edit");
        // The name field holding "Reception" shows that the edit page opened with the lamp's saved
        // values before the new name is typed.
        await LogUi.Until(phone, () => LogUi.Find<TextBox>(phone, "blf_edit_name")?.Text == "Reception");
        LogUi.Find<TextBox>(phone, "blf_edit_name")!.Text = "Front desk";
        await LogUi.ClickWhenShown(phone, "blf_edit_save");
        await LogUi.Until(phone, () => LogUi.Shows(phone, "Front desk"));
        // Single fails if the rename left two local rows instead of changing the one.
        Assert.Equal(("202", "Front desk"), phone.Host.Local.Rows().Where(r => r.Source == LampSource.Local).Select(r => (r.Target, r.Name)).Single());

        Menu("remove");
        await LogUi.Until(phone, () => Row() is null);
        Assert.DoesNotContain(phone.Host.Local.Rows(), r => r.Source == LampSource.Local);
    }

    /// <summary>H5: colleagues ticked in the home picker become favourites; an arrow moves one up, and home lists them in that order.</summary>
    [AvaloniaFact]
    public async Task Favourites_are_ticked_and_reordered_in_the_picker()
    {
        using var phone = new Phone();
        var shell = await LogUi.ShellAsync(phone, PhoneTab.Home);
        // The picker lists the colleagues of the directory as it is when it opens.
        await LogUi.Until(phone, () => shell.Data.Directory?.Items.Count(d => d.Extension is "102" or "103") == 2);
        await LogUi.ClickWhenShown(phone, "choose_colleagues");
        await LogUi.Until(phone, () => LogUi.Find<ToggleButton>(phone, "pick_102") is not null);
        LogUi.Find<ToggleButton>(phone, "pick_102")!.IsChecked = true;
        LogUi.Find<ToggleButton>(phone, "pick_103")!.IsChecked = true;
        // Picked reads the two toggles in their on-screen order and drops the five-letter "pick_"
        // prefix, so "pick_103" gives "103".
        List<string> Picked() => phone.Window.GetVisualDescendants().OfType<ToggleButton>()
            .Select(t => t.TestIdOf()).Where(id => id is "pick_102" or "pick_103").Select(id => id![5..]).ToList();
        // Whichever colleague is shown second is moved up, so the wait below holds only after the
        // move.
        var later = Picked()[1];
        await LogUi.ClickWhenShown(phone, $"pick_{later}_up");
        await LogUi.Until(phone, () => Picked()[0] == later);
        // Order sorts the favourites, so this checks which ones are stored, not their order; the
        // order is checked on home afterwards.
        Assert.Equal(["102", "103"], phone.Host.Prefs.Favorites(phone.Host.Sub!).Order());
        await LogUi.ClickText(phone, "Done");
        await LogUi.Until(phone, () => phone.Window.GetVisualDescendants().OfType<Control>()
            .Select(c => c.TestIdOf()).Where(id => id is "colleague_102" or "colleague_103").FirstOrDefault() == "colleague_" + later);
    }
}
