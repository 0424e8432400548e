using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Keys = Garvora.UI.Theme.GarvoraTheme.Keys;

namespace Garvora.UI.Controls;

/// <summary>Short notes at the bottom of the anchor's window that go away by themselves.</summary>
public static class GarvoraToasts
{
    /// <summary>How long a note stays; one with an action stays longer, so there is time to press it.</summary>
    private static readonly TimeSpan Duration = TimeSpan.FromSeconds(4), ActionDuration = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Shows <paramref name="text"/>, replacing the window's previous note. With an action, its
    /// button runs <paramref name="action"/> once and closes the note. Without a window nothing shows.
    /// </summary>
    public static void Show(Control anchor, string text, string? actionText = null, Action? action = null)
    {
        if (DialogHost.Of(anchor) is not { } host) return;
        foreach (var old in host.Children.OfType<Toast>().ToList()) host.Children.Remove(old);

        var toast = new Toast();
        var row = new DockPanel();
        if (actionText is not null && action is not null)
        {
            var button = new Button { Content = actionText, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            button.Classes.Add(Keys.PrimaryButton);
            button.TestId("toast_action");
            button.Click += (_, _) =>
            {
                host.Children.Remove(toast);
                action();
            };
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
        }
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White });
        toast.Child = row;
        toast.TestId("toast");
        AutomationProperties.SetName(toast, text);
        AutomationProperties.SetLiveSetting(toast, AutomationLiveSetting.Polite);
        host.Children.Add(toast);
        DispatcherTimer.RunOnce(() => host.Children.Remove(toast), action is null ? Duration : ActionDuration);
    }

    /// <summary>The note's card; a type of its own so a new note finds the old one.</summary>
    private sealed class Toast : Border
    {
        public Toast()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Bottom;
            MaxWidth = 480;
            Margin = new Thickness(16, 0, 16, 24);
            Padding = new Thickness(16, 10);
            CornerRadius = new CornerRadius(8);
            Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37));
        }
    }
}
