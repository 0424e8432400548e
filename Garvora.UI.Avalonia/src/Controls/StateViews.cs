using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Reactive;
using Garvora.UI.Strings;
using Garvora.UI.Theme;
using Keys = Garvora.UI.Theme.GarvoraTheme.Keys;

namespace Garvora.UI.Controls;

/// <summary>A centred muted line where a list has nothing to show.</summary>
public class EmptyState : Border
{
    private readonly TextBlock _title = Centred(Keys.TextMuted);

    public EmptyState()
    {
        Padding = new Thickness(16, 32);
        Child = _title;
    }

    public string? Title
    {
        get => _title.Text;
        set => Say(this, _title, value);
    }

    /// <summary>Shows the line and gives the owner the same accessible name.</summary>
    internal static void Say(Control owner, TextBlock line, string? value)
    {
        line.Text = value;
        AutomationProperties.SetName(owner, value);
    }

    internal static TextBlock Centred(string role) => new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    }.TextRole(role);
}

/// <summary>A running progress bar with a caption, while something loads.</summary>
public class LoadingBox : Border
{
    private readonly TextBlock _text = EmptyState.Centred(Keys.TextCaption);

    public LoadingBox()
    {
        Padding = new Thickness(16, 24);
        Child = new StackPanel
        {
            Spacing = 8,
            Children = { new ProgressBar { IsIndeterminate = true, MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Center }, _text },
        };
        Text = UiStrings.Loading;
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
    }

    /// <summary>The caption; <see cref="UiStrings.Loading"/> unless set.</summary>
    public string? Text
    {
        get => _text.Text;
        set => EmptyState.Say(this, _text, value);
    }
}

/// <summary>A screen-size message that something failed, in the danger colour.</summary>
public class ErrorBox : Border
{
    private readonly TextBlock _message = EmptyState.Centred(Keys.TextBody);

    public ErrorBox()
    {
        Padding = new Thickness(24);
        VerticalAlignment = VerticalAlignment.Center;
        _message.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Garvora.Brand.Danger.Brush"));
        Child = _message;
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Assertive);
    }

    public string? Message
    {
        get => _message.Text;
        set => EmptyState.Say(this, _message, value);
    }
}

/// <summary>A full-width strip telling the state of things: an icon and a line, tinted by kind.</summary>
public class StateBanner : Border
{
    public static readonly StyledProperty<StateBannerKind> KindProperty =
        AvaloniaProperty.Register<StateBanner, StateBannerKind>(nameof(Kind));

    private readonly GarvoraIcon _icon = new() { Margin = new Thickness(0, 0, 10, 0), FontSize = 18 };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private IDisposable? _tint;

    public StateBanner()
    {
        Padding = new Thickness(16, 10);
        this.Bind(BackgroundProperty, this.GetResourceObservable("Garvora.Brand.SurfaceAlt.Brush"));
        Child = new DockPanel { Children = { _icon, _text } };
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
        this.GetObservable(KindProperty).Subscribe(new AnonymousObserver<StateBannerKind>(kind =>
        {
            _icon.Glyph = GarvoraGlyphs.Banner(kind);
            _tint?.Dispose();
            _tint = _icon.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(BrushOf(kind)));
        }));
    }

    public StateBannerKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public string? Text
    {
        get => _text.Text;
        set => EmptyState.Say(this, _text, value);
    }

    /// <summary>The tint of each kind: trouble in danger, waiting in warning.</summary>
    private static string BrushOf(StateBannerKind kind) => kind switch
    {
        StateBannerKind.Error or StateBannerKind.Missed or StateBannerKind.Offline or StateBannerKind.Disconnected
            => "Garvora.Brand.Danger.Brush",
        StateBannerKind.Warning or StateBannerKind.Waiting or StateBannerKind.Unfinished => "Garvora.Brand.Warning.Brush",
        StateBannerKind.Success => "Garvora.Brand.Success.Brush",
        StateBannerKind.Brand => "Garvora.Brand.Brand.Brush",
        _ => "Garvora.Brand.Info.Brush",
    };
}

/// <summary>A text box for a search query, with a search glyph and a placeholder.</summary>
public class SearchBox : TextBox
{
    public SearchBox()
    {
        InnerLeftContent = new GarvoraIcon { Glyph = GarvoraIcons.Search, Margin = new Thickness(8, 0, 0, 0), Opacity = 0.6 };
        AutomationProperties.SetName(this, UiStrings.Search);
    }

    protected override Type StyleKeyOverride => typeof(TextBox);

    /// <summary>The hint shown while the box is empty.</summary>
    public string? Placeholder { get => PlaceholderText; set => PlaceholderText = value; }
}
