using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Theme;

namespace Garvora.Phone.Ui;

/// <summary>
/// The phone window's frame: a slim bar with the flag of the interface language, the window title
/// and the zoom button, above the window's content.
/// </summary>
public sealed class PhoneFrame : DockPanel
{
    private readonly ContentControl _flag = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _zoom = new() { Content = new GarvoraIcon { Concept = "minimize" } };

    public PhoneFrame(Window window, Control content)
    {
        _zoom.Classes.Add(GarvoraTheme.Keys.IconButton);
        _zoom.TestId("frame_zoom");
        _zoom.Click += (_, _) => Zoom?.Invoke();
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) }
            .TextRole(GarvoraTheme.Keys.TextCaption);
        title.Bind(TextBlock.TextProperty, window.GetObservable(Window.TitleProperty));
        DockPanel.SetDock(_flag, Dock.Left);
        DockPanel.SetDock(_zoom, Dock.Right);
        var bar = new Border
        {
            Padding = new Thickness(8, 0, 4, 0),
            Child = new DockPanel { Children = { _flag, _zoom, title } },
        };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Garvora.Brand.Surface.Brush"));
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);
        Children.Add(content);
    }

    /// <summary>What the zoom button does.</summary>
    public Action? Zoom { get; set; }

    /// <summary>Takes up a new interface language: its flag and the button's words.</summary>
    public void Relocalize()
    {
        _flag.Content = LanguageFlag.Of(GarvoraLanguage.Current, 20, 15);
        AutomationProperties.SetName(_zoom, PhoneStrings.ZoomTitle);
        ToolTip.SetTip(_zoom, PhoneStrings.ZoomTitle);
    }
}
