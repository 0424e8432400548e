/*
 * Follows a reminder from Contacts to Home. The colleague menu's remind-later item is clicked by
 * raising its Click event, and Home's pending card must then name the colleague. Its cancel button
 * must remove the card again.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.SelfServe;

/// <summary>M7: "remind me later" about a colleague, from the colleague's menu to Home's pending card.</summary>
public class RemindTests
{
    [AvaloniaFact] // M7
    public async Task Remind_later_from_a_colleague_menu_shows_on_home_until_cancelled()
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        var shell = Ui.All<PhoneShell>(phone.Window).First();
        shell.OpenTab(PhoneTab.Contacts);
        // Waits until the colleague entry exists and has its context menu, since the item is taken
        // from that menu.
        await Ui.Until(() => phone.Find<Control>("colleague_103")?.ContextMenu is not null);
        var item = phone.Find<Control>("colleague_103")!.ContextMenu!.Items.OfType<MenuItem>()
            .First(m => m.TestIdOf() == PhoneUiElements.Id(PhoneUiElement.RemindLater));
        item.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));

        shell.OpenTab(PhoneTab.Home);
        await Ui.Until(() => phone.Find<Control>("remind-pending") is not null);
        Assert.Contains(Ui.All<TextBlock>(phone.Find<Control>("remind-pending")!), t => t.Text?.Contains("Boris Kim") == true);
        Ui.Click(Ui.Find<Button>(phone.Find<Control>("remind-pending")!, "remind-cancel")!);
        await Ui.Until(() => phone.Find<Control>("remind-pending") is null);
    }
}
