/*
 * Builds the home caption block: a workplace button that opens a location menu, then the user's
 * internal number and name, or a notice when no work number is assigned. An extension record from
 * Shell.Data takes precedence over the connector's account for the number and name. The account
 * supplies the workplace name. The menu lists the current workplace, the other connected places
 * and an entry to connect another place. Each entry calls an async shell method.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Cache;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>The caption above the greeting: the workplace line and its own switcher,
/// above the extension's identity line.</summary>
internal sealed class StatusHeader(PhoneShell shell) : HomeBlock(shell)
{
    protected override void Render()
    {
        var data = Shell.Data;
        var extension = data.Extension;
        var account = Shell.Host.Connector.Account;
        var column = new StackPanel();
        column.Children.Add(LocationSwitcher(account?.LocationName));
        // The account's extension is used only when there is no extension record at all. A record
        // whose number is null stays null.
        var internalNumber = extension != null ? extension.Extension : account?.Extension;
        // An extension record without a number shows the no-work-number notice. When neither
        // record nor account has a number, no identity lines appear.
        if (extension != null && internalNumber == null)
        {
            column.Children.Add(Kit.Text(PhoneStrings.NoWorkNumber, "Garvora.Text.Title"));
            column.Children.Add(Kit.Text(PhoneStrings.AskManager, "Garvora.Text.Body"));
        }
        else if (internalNumber != null)
        {
            var name = extension?.DisplayName ?? account?.DisplayName;
            column.Children.Add(Kit.Text(
                string.IsNullOrEmpty(name) ? PhoneStrings.InternalNumber(internalNumber)
                    : $"{PhoneStrings.InternalNumber(internalNumber)} · {name}",
                "Garvora.Text.Headline").TestId("home_identity_number"));
            // External extensions get an extra line with their external numbers, but only when
            // ExternalNumber is non-null.
            if (extension?.Kind == "external" && extension.ExternalNumber is { } numbers)
                column.Children.Add(Kit.Text(PhoneStrings.AppExternalExtension(numbers), "Garvora.Text.Body"));
        }
        // A stale-data line is added only when the note is flagged as a warning and Freshness.Line
        // returns a control for it.
        if (data.ExtensionNote is { Warning: true } note)
            if (Freshness.Line(note, top: 2) is { } stale)
                column.Children.Add(stale);
        // The group label joins the non-empty parts. With a location name and number 201, it reads
        // the name, " · ", then the internal-number text for 201. With neither part, TabHome is
        // used instead.
        var location = string.Join(" · ",
            new[] { account?.LocationName, internalNumber is null ? null : PhoneStrings.InternalNumber(internalNumber) }
                .Where(text => !string.IsNullOrEmpty(text)));
        Content = TaskGroup.Of(column,
            PhoneUiElements.Id(PhoneUiElement.Account),
            location.Length > 0 ? location : PhoneStrings.TabHome);
    }

    /// <summary>The workplace line doubles as its own change menu.</summary>
    private Button LocationSwitcher(string? location)
    {
        var label = string.IsNullOrEmpty(location) ? PhoneStrings.ChooseWorkplace : location;
        // The button's own click action is empty. Its content is replaced below, and the click
        // handler added at the end opens the menu instead.
        var button = Kit.TextButton(label, "location_switcher", () => { });
        var line = new TextBlock { Text = label };
        line.VerticalAlignment = VerticalAlignment.Center;
        line.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        var glyph = new GarvoraIcon { Glyph = "\uF2A4" };
        glyph.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        glyph.FontSize = 12;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(line);
        row.Children.Add(glyph);
        button.Content = row;
        // The negative left margin matching the padding keeps the label aligned with the lines
        // below it while the button keeps a wider hit area.
        button.Margin = new Avalonia.Thickness(-14, 0, 0, 0);
        button.Padding = new Avalonia.Thickness(14, 4, 14, 4);
        var menu = new WpfContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
        // The current workplace appears as a checked, disabled item only when it has a name.
        if (!string.IsNullOrEmpty(location))
            menu.Items.Add(new MenuItem { Header = location, IsChecked = true, IsEnabled = false }
                .TestId("location_current"));
        // A disabled credential is still listed, marked as disabled.
        foreach (var other in Shell.Host.Connector.Others)
        {
            // A revoked place is still listed and clickable. Only its label gets the disabled
            // suffix.
            var revoked = Shell.Host.Connector.IsRevoked(other);
            var item = new MenuItem
            {
                Header = revoked
                    ? $"{other.LocationName} · {PhoneStrings.BrdPlacesDeviceDisabled}"
                    : other.LocationName,
            }.TestId("location_switch_" + other.LocationId);
            // The line key is computed per item and captured, so each click switches to its own
            // place.
            var id = PhoneDeviceConnector.LineKey(other);
            // The returned task is discarded, so the click handler does not wait for the switch to
            // finish.
            item.Click += (_, _) => _ = Shell.SwitchViewAsync(id, null);
            menu.Items.Add(item);
        }
        var connect = new MenuItem { Header = PhoneStrings.ConnectAnotherPlace }.TestId("location_connect_another");
        connect.Click += (_, _) => _ = Shell.SwitchLocationAsync();
        menu.Items.Add(connect);
        button.ContextMenu = menu;
        button.Click += (_, _) => menu.IsOpen = true;
        return button;
    }
}
