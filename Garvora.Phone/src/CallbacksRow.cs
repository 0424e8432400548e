/*
 * Renders a home card that shows how many callbacks are still open, and shows nothing when there
 * are none. HomeRules.OpenCallbacks counts them from Home.Callbacks. The count goes into both the
 * visible title and the screen-reader name. Clicking opens the callbacks page for the shell.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Home;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

internal sealed class CallbacksRow : HomeBlock
{
    public CallbacksRow(PhoneShell shell) : base(shell) {}

    protected override void Render()
    {
        var open = HomeRules.OpenCallbacks(Home.Callbacks);
        // A count of zero or below clears Content, so the block renders empty rather than showing
        // a "· 0" row.
        if (open <= 0) { Content = null; return; }
        // The count rides the row's title line and its announced name.
        var title = Kit.Text($"{PhoneStrings.NeedCallBack} · {open}", "Garvora.Text.Title");
        WpfCompat.SetResourceReference(title, TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        title.VerticalAlignment = VerticalAlignment.Center;
        var chevron = new GarvoraIcon { Glyph = HomeKit.ChevronGlyph, Margin = new Avalonia.Thickness(12, 0, 0, 0) };
        var top = new DockPanel();
        // The chevron is docked right and added before the title, so the title, as the last
        // DockPanel child, fills the remaining width.
        DockPanel.SetDock(chevron, Dock.Right);
        top.Children.Add(chevron);
        top.Children.Add(title);
        var row = HomeKit.FlatButton(top, minHeight: 56)
            .TestId(PhoneUiElements.Id(PhoneUiElement.CallbacksAction));
        row.Padding = new Avalonia.Thickness(16, 6, 12, 6);
        // The accessible name uses a space instead of the title's " · " separator, for example
        // "NeedCallBack 3".
        Avalonia.Automation.AutomationProperties.SetName(row, $"{PhoneStrings.NeedCallBack} {open}");
        row.Click += (_, _) => CallsPages.Callbacks(Shell);
        // The card is the tap target.
        var card = Kit.Card(row);
        card.Padding = new Avalonia.Thickness(0);
        Content = card;
    }
}
