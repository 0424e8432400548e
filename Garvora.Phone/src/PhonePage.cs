using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Phone.Ui;

/// <summary>The header buttons of a view: one per action of its screen that the view answers.</summary>
public static class ScreenHeaderUi
{
    /// <summary>The buttons, or null when the view answers none of its screen's actions.</summary>
    public static Control? Actions(IScreenHeader header)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var a in PhoneScreens.Actions(header.Screen))
        {
            if (header.HeaderAction(a) is not { } act) continue;
            var name = PhoneStrings.Table.Get(a.TitleKey);
            var glyph = GarvoraIcons.ForConcept(a.Icon);
            var button = new Button { Content = glyph is null ? name : new GarvoraIcon { Glyph = glyph } }.TestId("header_" + a.Action);
            if (glyph is not null) button.Classes.Add(GarvoraTheme.Keys.IconButton);
            AutomationProperties.SetName(button, name);
            ToolTip.SetTip(button, name);
            button.Click += (_, _) => act();
            row.Children.Add(button);
        }
        return row.Children.Count > 0 ? row : null;
    }
}

/// <summary>
/// A page of the phone's screens: a scrolling <see cref="Body"/> under the screen's title. While the
/// page is in view it is attached (<see cref="Attach"/>) and drawn (<see cref="Render"/>); it is
/// detached when it leaves the view.
/// </summary>
public abstract class PhonePage : StackPage, IScreenHeader
{
    protected PhonePage(PhoneShell shell, PhoneScreen screen, string? testId = null) : this(shell.Host, screen, testId) =>
        Shell = shell;

    protected PhonePage(PhoneHost host, PhoneScreen screen, string? testId)
    {
        Host = host;
        Shell = null!;
        Screen = screen;
        if (testId is not null) this.TestId(testId);
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Body,
        };
        Loaded += (_, _) =>
        {
            RefreshTitle();
            Actions = ScreenHeaderUi.Actions(this);
            Attach();
            Render();
        };
        Unloaded += (_, _) => Detach();
    }

    public PhoneHost Host { get; }
    /// <summary>The shell the page was opened from; null on pages made from the host alone.</summary>
    public PhoneShell Shell { get; }
    public PhoneScreen Screen { get; }
    /// <summary>The widest a page's column of content grows.</summary>
    protected const double MaxBodyWidth = 720;

    protected StackPanel Body { get; } = new() { Margin = new Thickness(16, 8, 16, 16), MaxWidth = MaxBodyWidth, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>The header title; the screen's title unless a page says otherwise.</summary>
    protected virtual string PageTitle => PhoneStrings.Table.Get(PhoneScreens.TitleKey(Screen));

    public virtual Action? HeaderAction(PhoneScreenAction a) => null;

    /// <summary>Subscribe to what the page shows.</summary>
    protected virtual void Attach() { }
    /// <summary>Undo <see cref="Attach"/>.</summary>
    protected virtual void Detach() { }
    /// <summary>Rebuild <see cref="Body"/>.</summary>
    protected virtual void Render() { }

    public void RefreshTitle() => Title = PageTitle;

    /// <summary>Redraws title, header and body in a new interface language.</summary>
    public void Relocalize()
    {
        RefreshTitle();
        Actions = ScreenHeaderUi.Actions(this);
        Render();
    }

    /// <summary>Pushes a page over this one.</summary>
    protected void Open(StackPage page) => Stack?.Push(page);
}
