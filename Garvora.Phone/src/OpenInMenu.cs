using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Contacts.Presentation;
using Garvora.Phone.Platform;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
namespace Garvora.Phone.Ui;

/// The «открыть через» verb of a phone number: the chosen messengers as a submenu,
/// plus a setup item. A messenger whose app is not available copies the number to the
/// clipboard; a web messenger copies the number and opens its page.
public static class OpenInMenu
{
    public static MenuItem? MenuItem(PhoneShell shell, string number, string? lineNumber = null)
    {
        var digits = MessengerLinks.Digits(number, MessengerLinks.HomeCode(lineNumber, Region()));
        // A number that yields no digits gets no submenu at all.
        if (digits is null)
            return null;
        var item = new MenuItem { Header = PhoneStrings.BrdOpenIn }.TestId("row_action_open_in");
        var enabled = MessengerLinks.Enabled("linux", shell.Host.Prefs.OpenInMessengers);
        // With none chosen, a disabled placeholder shows and setup stays reachable.
        if (enabled.Count == 0)
            item.Items.Add(new MenuItem { Header = PhoneStrings.BrdOpenInNone, IsEnabled = false });
        foreach (var m in enabled)
        {
            var target = MessengerLinks.Target(m, digits);
            var sub = new MenuItem { Header = m.Name }.TestId($"open_in_{m.Id}");
            // The fire-and-forget call keeps the menu from waiting, and each item keeps its own
            // target from this pass of the loop.
            sub.Click += (_, _) => _ = OpenAsync(shell, target);
            item.Items.Add(sub);
        }
        item.Items.Add(new Separator());
        var setup = new MenuItem { Header = PhoneStrings.BrdOpenInSetup }.TestId("open_in_setup");
        setup.Click += (_, _) => _ = SetupAsync(shell);
        item.Items.Add(setup);
        return item;
    }

    /// The user's default. An unsupported .NET runtime ICU identifier means no region family,
    /// so those numbers stay on their processed notation.
    private static string? Region()
    {
        try { return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch (ArgumentException) { return null; }
    }

    /// A web messenger gets the number copied and its page opened. Otherwise the app's scheme
    /// is checked and the desktop link opened; failing that, the number is copied.
    internal static async Task OpenAsync(PhoneShell shell, MessengerTarget t)
    {
        var log = shell.Host.Log;
        var plus = "+" + t.Digits;
        if (t.Messenger.Mode == MessengerMode.Web)
        {
            // The number is copied before the page opens, so it can be pasted there.
            Clipboard.SetText(plus);
            if (t.WebUri is { } web)
                MessengerLauncher.Open(web, log);
            GarvoraToasts.Show(shell, PhoneStrings.BrdOpenInMaxCopied);
            return;
        }
        var scheme = MessengerLinks.AppScheme(t.Messenger);
        // With no scheme, the app counts as missing, but DesktopUri may still return a link.
        var hasApp = scheme is not null && await MessengerLauncher.SchemeAvailableAsync(scheme);
        // The number is copied only when there is no desktop link or opening it fails.
        if (MessengerLinks.DesktopUri(t, hasApp) is { } desktop && MessengerLauncher.Open(desktop, log))
            return;
        Clipboard.SetText(plus);
        GarvoraToasts.Show(shell, PhoneStrings.BrdOpenInNotInstalled(t.Messenger.Name));
    }

    /// Open in setup: a picker over all known messengers; the saved choice follows their
    /// listed order.
    internal static async Task SetupAsync(PhoneShell shell)
    {
        var prefs = shell.Host.Prefs;
        var chosen = MessengerLinks.Enabled("linux", prefs.OpenInMessengers).Select(m => m.Id).ToHashSet();
        var list = new StackPanel().TestId("open_in_setup_sheet");
        list.Children.Add(Kit.Caption(PhoneStrings.BrdOpenInSetupHint));
        foreach (var m in MessengerLinks.For("linux"))
        {
            var box = new WpfCheckBox { Content = m.Name, IsChecked = chosen.Contains(m.Id), MinHeight = 44, VerticalContentAlignment = VerticalAlignment.Center }.TestId("open_in_pick_" + m.Id);
            // These handlers change only the local set, so Cancel leaves the saved choice
            // untouched.
            box.Checked += (_, _) => chosen.Add(m.Id);
            box.Unchecked += (_, _) => chosen.Remove(m.Id);
            list.Children.Add(box);
        }
        var dialog = new GarvoraDialog { Title = PhoneStrings.BrdOpenInSetupTitle, PrimaryText = PhoneStrings.Done, SecondaryText = PhoneStrings.Cancel, Content = list };
        if (!await GarvoraDialogs.ShowAsync(shell, dialog))
            return;
        // The saved list follows the listed order rather than the order of clicks, and only keeps
        // ids that are listed now.
        prefs.OpenInMessengers = MessengerLinks.For("linux").Where(m => chosen.Contains(m.Id)).Select(m => m.Id).ToList();
    }
}
