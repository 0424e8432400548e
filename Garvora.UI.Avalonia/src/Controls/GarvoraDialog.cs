using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Reactive;
using Garvora.UI.Strings;
using Garvora.UI.Theme;
using Keys = Garvora.UI.Theme.GarvoraTheme.Keys;

namespace Garvora.UI.Controls;

/// <summary>
/// A modal card: title with a close button, the content, then the primary and secondary buttons.
/// Shown by <see cref="GarvoraDialogs.ShowAsync"/>; the primary button gives true, every other
/// way out gives false.
/// </summary>
public class GarvoraDialog : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<GarvoraDialog, string?>(nameof(Title));
    public static readonly StyledProperty<string?> PrimaryTextProperty = AvaloniaProperty.Register<GarvoraDialog, string?>(nameof(PrimaryText));
    public static readonly StyledProperty<string?> SecondaryTextProperty = AvaloniaProperty.Register<GarvoraDialog, string?>(nameof(SecondaryText));
    public static readonly StyledProperty<bool> ShowSecondaryProperty = AvaloniaProperty.Register<GarvoraDialog, bool>(nameof(ShowSecondary), true);
    public static readonly StyledProperty<bool> IsPrimaryEnabledProperty = AvaloniaProperty.Register<GarvoraDialog, bool>(nameof(IsPrimaryEnabled), true);
    public static readonly StyledProperty<bool> IsDestructiveProperty = AvaloniaProperty.Register<GarvoraDialog, bool>(nameof(IsDestructive), false);
    public static readonly StyledProperty<string?> PrimaryTestIdProperty = AvaloniaProperty.Register<GarvoraDialog, string?>(nameof(PrimaryTestId));
    public static readonly StyledProperty<string?> SecondaryTestIdProperty = AvaloniaProperty.Register<GarvoraDialog, string?>(nameof(SecondaryTestId));
    public static readonly StyledProperty<string?> CloseTestIdProperty = AvaloniaProperty.Register<GarvoraDialog, string?>(nameof(CloseTestId));

    private TaskCompletionSource<bool>? _result;

    public GarvoraDialog()
    {
        Template = new FuncControlTemplate<GarvoraDialog>(Build);
        MinWidth = 300;
        MaxWidth = 560;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(16);
    }

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    /// <summary>Primary button text; null shows UiStrings.Ok.</summary>
    public string? PrimaryText { get => GetValue(PrimaryTextProperty); set => SetValue(PrimaryTextProperty, value); }
    /// <summary>Secondary button text; null shows UiStrings.Cancel.</summary>
    public string? SecondaryText { get => GetValue(SecondaryTextProperty); set => SetValue(SecondaryTextProperty, value); }
    public bool ShowSecondary { get => GetValue(ShowSecondaryProperty); set => SetValue(ShowSecondaryProperty, value); }
    public bool IsPrimaryEnabled { get => GetValue(IsPrimaryEnabledProperty); set => SetValue(IsPrimaryEnabledProperty, value); }
    /// <summary>The primary button does something that cannot be undone and is drawn in the danger style.</summary>
    public bool IsDestructive { get => GetValue(IsDestructiveProperty); set => SetValue(IsDestructiveProperty, value); }
    public string? PrimaryTestId { get => GetValue(PrimaryTestIdProperty); set => SetValue(PrimaryTestIdProperty, value); }
    public string? SecondaryTestId { get => GetValue(SecondaryTestIdProperty); set => SetValue(SecondaryTestIdProperty, value); }
    public string? CloseTestId { get => GetValue(CloseTestIdProperty); set => SetValue(CloseTestIdProperty, value); }
    /// <summary>A click on the dimmed backdrop closes the dialog with false.</summary>
    public bool CloseOnBackdrop { get; set; } = true;

    /// <summary>Raised once, as the dialog closes by any way.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Closes the shown dialog with <paramref name="result"/>; a closed dialog ignores it.</summary>
    public void RequestClose(bool result)
    {
        if (_result is not { } pending) return;
        _result = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
        pending.TrySetResult(result);
    }

    internal Task<bool> Begin()
    {
        _result = new TaskCompletionSource<bool>();
        return _result.Task;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape || e.Handled) return;
        e.Handled = true;
        RequestClose(false);
    }

    /// <summary>
    /// The button row comes first in the tree, primary before secondary, so a subclass finds the
    /// primary button as the first button it looks for.
    /// </summary>
    private static Control Build(GarvoraDialog d, INameScope scope)
    {
        var primary = new Button { MinWidth = 96, IsDefault = true };
        primary.Bind(ContentProperty, d.GetObservable(PrimaryTextProperty, t => (object?)(t ?? UiStrings.Ok)));
        primary.Bind(IsEnabledProperty, d.GetObservable(IsPrimaryEnabledProperty));
        primary.Bind(AutomationProperties.AutomationIdProperty, d.GetObservable(PrimaryTestIdProperty));
        d.GetObservable(IsDestructiveProperty).Subscribe(new AnonymousObserver<bool>(danger =>
        {
            primary.Classes.Set(Keys.PrimaryButton, !danger);
            primary.Classes.Set(Keys.DangerButton, danger);
        }));
        primary.Click += (_, _) => d.RequestClose(true);

        var secondary = new Button { MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
        secondary.Bind(ContentProperty, d.GetObservable(SecondaryTextProperty, t => (object?)(t ?? UiStrings.Cancel)));
        secondary.Bind(IsVisibleProperty, d.GetObservable(ShowSecondaryProperty));
        secondary.Bind(AutomationProperties.AutomationIdProperty, d.GetObservable(SecondaryTestIdProperty));
        secondary.Click += (_, _) => d.RequestClose(false);

        var buttons = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        DockPanel.SetDock(primary, Dock.Right);
        DockPanel.SetDock(secondary, Dock.Right);
        buttons.Children.Add(primary);
        buttons.Children.Add(secondary);
        DockPanel.SetDock(buttons, Dock.Bottom);

        var close = new Button { Content = new GarvoraIcon { Glyph = GarvoraGlyphs.Dismiss }, VerticalAlignment = VerticalAlignment.Top };
        close.Classes.Add(Keys.IconButton);
        AutomationProperties.SetName(close, UiStrings.Close);
        close.Bind(AutomationProperties.AutomationIdProperty, d.GetObservable(CloseTestIdProperty));
        close.Click += (_, _) => d.RequestClose(false);
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }.TextRole(Keys.TextTitle);
        title.Bind(TextBlock.TextProperty, d.GetObservable(TitleProperty));
        AutomationProperties.SetHeadingLevel(title, 1);
        DockPanel.SetDock(close, Dock.Right);
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12), Children = { close, title } };
        DockPanel.SetDock(header, Dock.Top);

        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = d[!ContentProperty],
            [!ContentPresenter.ContentTemplateProperty] = d[!ContentTemplateProperty],
        };
        presenter.RegisterInNameScope(scope);
        var card = new Border { Child = new DockPanel { Children = { buttons, header, presenter } } };
        card.Classes.Add(Keys.Card);
        card.Padding = new Thickness(20);
        return card;
    }
}

/// <summary>Shows <see cref="GarvoraDialog"/>s over the window of an anchor control.</summary>
public static class GarvoraDialogs
{
    /// <summary>
    /// Shows the dialog above the anchor's window and waits: true for the primary button, false
    /// for any other way out. Without a window there is no dialog and the answer is false.
    /// </summary>
    public static Task<bool> ShowAsync(Control anchor, GarvoraDialog dialog) =>
        DialogHost.Of(anchor) is { } host ? host.Show(dialog) : Task.FromResult(false);

    /// <summary>Asks before an action that cannot be undone; true when it is confirmed.</summary>
    public static Task<bool> ConfirmIrreversibleAsync(Control anchor, string title, string text, string confirm,
        string? testId = null)
    {
        var dialog = new GarvoraDialog { Title = title, Content = Message(text), PrimaryText = confirm, IsDestructive = true };
        if (testId is not null)
        {
            dialog.TestId(testId);
            dialog.PrimaryTestId = testId + "_yes";
            dialog.SecondaryTestId = testId + "_no";
        }
        return ShowAsync(anchor, dialog);
    }

    /// <summary>A message with one button to close it.</summary>
    public static Task AlertAsync(Control anchor, string title, string text, string? testId = null)
    {
        var dialog = new GarvoraDialog { Title = title, Content = Message(text), ShowSecondary = false };
        if (testId is not null) dialog.TestId(testId);
        return ShowAsync(anchor, dialog);
    }

    /// <summary>Dialog body text, wrapped.</summary>
    public static Control Message(string text) =>
        new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }.TextRole(Keys.TextBody);
}

/// <summary>
/// The layer over a window's content that holds its open dialogs and toasts. It lives in the
/// window's overlay layer and lets clicks through where nothing is shown.
/// </summary>
public sealed class DialogHost : Grid
{
    /// <summary>The host of the anchor's window, or null while that window has none.</summary>
    public static DialogHost? For(Control anchor) =>
        OverlayLayer.GetOverlayLayer(anchor)?.Children.OfType<DialogHost>().FirstOrDefault();

    /// <summary>True while a dialog is shown in this window.</summary>
    public bool IsOpen => Children.OfType<Backdrop>().Any();

    /// <summary>The anchor's host, made on first use; null when the anchor is in no window.</summary>
    internal static DialogHost? Of(Control anchor)
    {
        if (OverlayLayer.GetOverlayLayer(anchor) is not { } layer) return null;
        if (For(anchor) is { } host) return host;
        host = new DialogHost();
        layer.Children.Add(host);
        return host;
    }

    internal async Task<bool> Show(GarvoraDialog dialog)
    {
        var backdrop = new Backdrop(dialog);
        Children.Add(backdrop);
        var result = dialog.Begin();
        dialog.Focus();
        try { return await result; }
        finally { Children.Remove(backdrop); }
    }

    /// <summary>Fills the whole window whatever the overlay layer offers its children.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    /// <summary>The dimmed surface behind one dialog; it takes every click meant for the window.</summary>
    private sealed class Backdrop : Border
    {
        public Backdrop(GarvoraDialog dialog)
        {
            Background = new SolidColorBrush(Colors.Black, 0.4);
            Child = dialog;
            PointerPressed += (_, e) =>
            {
                if (e.Source == this && dialog.CloseOnBackdrop) dialog.RequestClose(false);
            };
        }
    }
}
