/*
 * Shows a modal message box as an Avalonia window owned by the app's main window. Show builds the
 * offered buttons, an optional glyph and wrapped text, then awaits the dialog. It returns the
 * button pressed, or a default result when the window is closed another way.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garvora.Phone.Compat;

/// <summary>
/// Each value sets which results get a button, in the order they appear left to right.
/// </summary>
public enum MessageBoxButton { OK, OKCancel, YesNoCancel, YesNo }

/// <summary>
/// Picks the glyph drawn left of the text; None draws no glyph.
/// </summary>
public enum MessageBoxImage { None, Error, Question, Warning, Information }

/// <summary>
/// None is returned when a YesNo box is closed without pressing a button.
/// </summary>
public enum MessageBoxResult { None, OK, Cancel, Yes, No }

/// <summary>WPF's MessageBox as a modal Avalonia window over the app's main window.</summary>
public static class MessageBox
{
    /// <summary>
    /// Shows the text with the buttons asked for and completes with the one pressed. Closing the
    /// window without a button gives Cancel when offered, OK for an OK-only box, else None.
    /// </summary>
    public static async Task<MessageBoxResult> Show(string text, string caption = "",
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        // Button order follows these arrays, e.g. YesNoCancel shows Yes, No, Cancel.
        MessageBoxResult[] offered = button switch
        {
            MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
            MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
            MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
            _ => [MessageBoxResult.OK],
        };
        // The result if the window closes without a click: YesNoCancel gives Cancel, OK gives OK,
        // YesNo gives None.
        var chosen = offered.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
            : button == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.None;
        var window = new Window
        {
            Title = caption, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            MinWidth = 280, MaxWidth = 480,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var result in offered)
        {
            // Button text is the result's enum name. OK and Yes answer Enter, and Cancel answers
            // Escape.
            var b = new Button { Content = result.ToString(), MinWidth = 80,
                IsDefault = result is MessageBoxResult.OK or MessageBoxResult.Yes, IsCancel = result == MessageBoxResult.Cancel };
            // The result is stored before closing, so ShowDialog completes with this result
            // already set.
            b.Click += (_, _) => { chosen = result; window.Close(); };
            buttons.Children.Add(b);
        }
        var message = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        // The glyph docks left by DockPanel's default, and the text, added last, fills the rest.
        var glyph = icon switch
        {
            MessageBoxImage.Error => "⛔", MessageBoxImage.Warning => "⚠",
            MessageBoxImage.Question => "?", MessageBoxImage.Information => "ℹ", _ => null,
        };
        if (glyph is not null)
            message.Children.Add(new TextBlock { Text = glyph, FontSize = 24, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top });
        message.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var root = new DockPanel { Margin = new Thickness(16) };
        // The buttons are added first and docked to the bottom, so the message, added last, fills
        // the space above them.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(message);
        window.Content = root;
        // Needs a main window to own the dialog; Show completes only after the window closes.
        await window.ShowDialog(Application.Current!.MainWindow!);
        return chosen;
    }
}
