/*
 * Builds the screen frame in code: the constructor installs a template whose Build method creates
 * a header row and a content presenter inside a DockPanel. Everything in the header is bound to
 * this control's own properties. So changing Title, BackCommand or ShowHeader after the template
 * is applied updates the frame without building it again.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.UI.Strings;
using Garvora.UI.Theme;
using Keys = Garvora.UI.Theme.GarvoraTheme.Keys;

namespace Garvora.UI.Controls;

/// <summary>A screen's frame: a header with the back button and the title above the content.</summary>
public class ScreenScaffold : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<ScreenScaffold, string?>(nameof(Title));
    public static readonly StyledProperty<ICommand?> BackCommandProperty =
        AvaloniaProperty.Register<ScreenScaffold, ICommand?>(nameof(BackCommand));
    public static readonly StyledProperty<bool> ShowHeaderProperty =
        AvaloniaProperty.Register<ScreenScaffold, bool>(nameof(ShowHeader), true);

    /// <summary>
    /// Each instance gets its own template; Build runs whenever the template is applied and creates
    /// fresh child controls each time.
    /// </summary>
    public ScreenScaffold() => Template = new FuncControlTemplate<ScreenScaffold>(Build);

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    /// <summary>The back button's command; without one there is no back button.</summary>
    public ICommand? BackCommand { get => GetValue(BackCommandProperty); set => SetValue(BackCommandProperty, value); }
    public bool ShowHeader { get => GetValue(ShowHeaderProperty); set => SetValue(ShowHeaderProperty, value); }

    private static Control Build(ScreenScaffold s, INameScope scope)
    {
        var back = new Button { Content = new GarvoraIcon { Glyph = GarvoraIcons.Back }, Margin = new Thickness(0, 0, 8, 0) }.TestId("screen_back");
        back.Classes.Add(Keys.IconButton);
        // The name is read once here, when the template is built, so a later change of app
        // language is not reflected until the template is built again.
        AutomationProperties.SetName(back, UiStrings.Back);
        back.Bind(Button.CommandProperty, s.GetObservable(BackCommandProperty));
        // The same observable is mapped to a bool, so the button appears or disappears whenever
        // the command is set or cleared.
        back.Bind(IsVisibleProperty, s.GetObservable(BackCommandProperty, c => c is not null));
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }
            .TextRole(Keys.TextTitle).TestId("screen_title");
        title.Bind(TextBlock.TextProperty, s.GetObservable(TitleProperty));
        // Marks the title as a level-one heading for assistive technology.
        AutomationProperties.SetHeadingLevel(title, 1);
        var header = new Border
        {
            Padding = new Thickness(8, 4, 16, 4),
            MinHeight = 56,
            Child = new DockPanel { Children = { back, title } },
        };
        // The title is the DockPanel's last child, so it fills the space right of the back button
        // and is cut with an ellipsis when it does not fit.
        DockPanel.SetDock(back, Dock.Left);
        // Taken from a resource observable so the header background follows theme and resource
        // changes while the screen is open.
        header.Bind(Border.BackgroundProperty, header.GetResourceObservable("Garvora.Brand.Surface.Brush"));
        header.Bind(IsVisibleProperty, s.GetObservable(ShowHeaderProperty));
        DockPanel.SetDock(header, Dock.Top);

        // The name and the name-scope registration below make this the presenter that
        // ContentControl hosts its Content in; Content and ContentTemplate are bound straight
        // through to it.
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = s[!ContentProperty],
            [!ContentPresenter.ContentTemplateProperty] = s[!ContentTemplateProperty],
        };
        presenter.RegisterInNameScope(scope);
        // The header docks on top and the presenter, as last child, fills the rest, so hiding the
        // header hands its space to the content.
        return new DockPanel { Children = { header, presenter } };
    }
}
