/*
 * Opens the phone shell on its Contacts tab in a headless Avalonia session and checks the
 * colleague search, the conferences chip, personal contacts and the system phone book through test
 * ids, accessible names and visible texts. LogUi helpers find controls and wait on the UI; rows
 * are located by test id or by their automation name. Two tests redraw the list with
 * RefreshDirectoryAsync while a row's context menu is open, to check that the menu still acts on
 * the same contact. The phone-book test writes vCard files into the user's data directory and
 * deletes them afterwards.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Contacts;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Log;

/// <summary>H1, H6, H7, H8: the contacts tab, conference rooms and my own contacts.</summary>
public class ContactsTests
{
    /// <summary>H1: the search narrows the colleagues; a search that finds nobody leaves none.</summary>
    [AvaloniaTheory]
    [InlineData("Anna", true)]
    [InlineData("Zzyzx", false)]
    public async Task The_contacts_search_narrows_the_colleagues(string query, bool anna)
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Contacts);
        // Waits for the list to load, then sets the search text through the SearchBox's styled
        // property.
        await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "colleague_103") is not null);
        LogUi.Find<Control>(phone, "contacts_search")!.SetValue(SearchBox.TextProperty, query);
        // Colleague 103 is hidden by both queries, so its row vanishing shows the filter ran; when
        // Anna is expected, row 102 must also be shown before the name is checked.
        await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "colleague_103") is null
            && (!anna || LogUi.Find<Button>(phone, "colleague_102") is not null));
        Assert.Equal(anna, LogUi.Shows(phone, "Anna Berg"));
    }

    /// <summary>H7: the conferences chip lists the place's rooms.</summary>
    [AvaloniaFact]
    public async Task The_conferences_chip_lists_the_rooms()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Contacts);
        await LogUi.ClickWhenShown(phone, "compat-conferences");
        // The conference_800 row shows the rooms list has loaded before its name is looked for.
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "conference_800") is not null);
        Assert.True(LogUi.Shows(phone, "Team room"));
    }

    /// <summary>H8: a personal contact is added, then deleted, and Undo restores it.</summary>
    [AvaloniaFact]
    public async Task A_personal_contact_is_added_deleted_and_restored()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Contacts);
        await LogUi.Until(phone, () => LogUi.Find<RadioButton>(phone, "contacts_tab_1") is not null);
        // contacts_tab_1 holds the user's own contacts; checking its radio button selects it.
        LogUi.Find<RadioButton>(phone, "contacts_tab_1")!.IsChecked = true;
        await LogUi.ClickWhenShown(phone, "my_contacts_add");
        await LogUi.Until(phone, () => LogUi.Find<TextBox>(phone, "my_contact_name") is not null);
        LogUi.Find<TextBox>(phone, "my_contact_name")!.Text = "Grete Koch";
        LogUi.Find<TextBox>(phone, "my_contact_number")!.Text = "+4930444555";
        await LogUi.ClickText(phone, "Save");
        await LogUi.Until(phone, () => LogUi.Shows(phone, "Grete Koch"));
        // Takes the first personal row that carries a context menu; its last item is Delete,
        // clicked by raising its Click event without opening the menu.
        var row = Ui.All<Control>(phone.Window).First(c => c.TestIdOf()?.StartsWith("my_contact_row_") == true && c.ContextMenu is not null);
        var delete = row.ContextMenu!.Items.OfType<MenuItem>().Last();
        delete.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await LogUi.Until(phone, () => !LogUi.Shows(phone, "Grete Koch"));
        // Delete is undoable: Undo brings the contact back into the list.
        await LogUi.ClickText(phone, "Undo");
        await LogUi.Until(phone, () => LogUi.Shows(phone, "Grete Koch"));
    }

    /// <summary>H6: a personal contact's menu kept open while the list is drawn again stays that contact's; its Delete deletes that contact.</summary>
    [AvaloniaFact]
    public async Task A_personal_contact_menu_stays_its_own_across_a_redraw()
    {
        using var phone = new Phone();
        var shell = await LogUi.ShellAsync(phone, PhoneTab.Contacts);
        var hub = ContactsHub.Of(shell);
        // The two contacts are saved directly through the hub model, skipping the form, so the
        // list holds Lars and Mia.
        hub.SaveMine(new MyContact("", "Lars Lund", "+4930111222"));
        hub.SaveMine(new MyContact("", "Mia Moll", "+4930333444"));
        await LogUi.Until(phone, () => LogUi.Find<RadioButton>(phone, "contacts_tab_1") is not null);
        LogUi.Find<RadioButton>(phone, "contacts_tab_1")!.IsChecked = true;
        // Finds Mia's row by accessible name among buttons with a context menu; it is evaluated
        // afresh on each call, so after a redraw it can return a different button.
        Button? Mia() => Ui.All<Button>(phone.Window).FirstOrDefault(b => b.ContextMenu is not null && AutomationProperties.GetName(b) == "Mia Moll");
        await LogUi.Until(phone, () => Mia() is { IsLoaded: true });
        var row = Mia()!;
        // The click opens the row's menu; the refresh then draws the list again while that menu
        // stays open.
        Ui.Click(row);
        await shell.Data.RefreshDirectoryAsync();
        // Looks for an open menu that is not the clicked row's own, meaning the menu carried over
        // to the redrawn row.
        ContextMenu? Open() => Ui.All<Button>(phone.Window).Select(b => b.ContextMenu).FirstOrDefault(m => m is { IsOpen: true } && m != row.ContextMenu);
        await LogUi.Until(phone, () => Open() is not null);
        Open()!.Items.OfType<MenuItem>().Last().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // Only Lars is left, so the Delete from the carried-over menu removed Mia.
        Assert.Equal(["Lars Lund"], hub.Mine.Select(c => c.Name));
    }

    /// <summary>H9: the system phone book is read only after "Allow"; its cards are then searchable.
    /// H6: a card's menu held open while the list is drawn again never opens as another card's (all its rows share one id).</summary>
    [AvaloniaFact]
    public async Task The_system_phone_book_is_read_after_allow()
    {
        // A random six-character tag makes the card names unique to this run, so other contacts
        // never match.
        var tag = Guid.NewGuid().ToString("N")[..6];
        // The cards go into the contacts folder under XDG_DATA_HOME, or under ~/.local/share when
        // that variable is unset or empty.
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x ? x
            : Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local/share");
        var dir = Directory.CreateDirectory(Path.Combine(home, "contacts")).FullName;
        var cards = new[] { ("Olga " + tag, "+4930444555"), ("Zora " + tag, "+4930123999") };
        foreach (var (name, number) in cards)
            File.WriteAllText(Path.Combine(dir, name + ".vcf"), $"BEGIN:VCARD\nVERSION:3.0\nFN:{name}\nTEL;TYPE=cell:{number}\nEND:VCARD\n");
        try
        {
            using var phone = new Phone();
            var shell = await LogUi.ShellAsync(phone, PhoneTab.Contacts);
            await LogUi.Until(phone, () => LogUi.Find<RadioButton>(phone, "contacts_tab_2") is not null);
            LogUi.Find<RadioButton>(phone, "contacts_tab_2")!.IsChecked = true;
            // The book stays unread until Allow; Zora's name appearing shows it has been read.
            await LogUi.ClickWhenShown(phone, "phonebook_allow");
            await LogUi.Until(phone, () => LogUi.Shows(phone, cards[1].Item1));
            // Takes the last card row with this run's tag, then looks up its number by name, so
            // either card works.
            var row = Ui.All<Button>(phone.Window).Last(b => b.ContextMenu is not null && AutomationProperties.GetName(b) is { } n && n.EndsWith(tag));
            var number = cards.Single(c => c.Item1 == AutomationProperties.GetName(row)).Item2;
            Ui.Click(row);
            await shell.Data.RefreshDirectoryAsync();
            // Waits until the clicked row has left the visual tree, which shows the list was drawn
            // again.
            await LogUi.Until(phone, () => TopLevel.GetTopLevel(row) is null);
            // An empty dispatch at Background priority lets pending layout and menu work finish
            // before the check.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            // Every menu still open must list the clicked card's number, so no open menu belongs
            // to the other card.
            Assert.All(Ui.All<Button>(phone.Window).Select(b => b.ContextMenu).Where(m => m is { IsOpen: true }),
                m => Assert.Contains(number, string.Join(" ", m!.Items.OfType<MenuItem>().Select(i => i.Header))));
            // A search that matches nobody hides the cards, showing they are searchable.
            LogUi.Find<Control>(phone, "contacts_search")!.SetValue(SearchBox.TextProperty, "Zzyzx");
            await LogUi.Until(phone, () => !LogUi.Shows(phone, cards[1].Item1));
        }
        finally { foreach (var (name, _) in cards) File.Delete(Path.Combine(dir, name + ".vcf")); }
    }
}
