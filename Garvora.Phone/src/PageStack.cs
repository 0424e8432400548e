using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace Garvora.Phone.Ui;

/// <summary>
/// A page pushed on a <see cref="PageStack"/>: the stack's header shows its <see cref="Title"/>,
/// its <see cref="Actions"/> and a back button, and the page's content fills the rest.
/// </summary>
public class StackPage : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<StackPage, string?>(nameof(Title));
    public static readonly StyledProperty<Control?> ActionsProperty =
        AvaloniaProperty.Register<StackPage, Control?>(nameof(Actions));

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    /// <summary>Buttons at the right of the header.</summary>
    public Control? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    /// <summary>The stack the page is on; null before it is pushed and after it is popped.</summary>
    public PageStack? Stack { get; internal set; }

    /// <summary>Asked when the user goes back; false keeps the page.</summary>
    public virtual bool CanGoBack => true;

    /// <summary>The page came on top: pushed, or uncovered by a pop.</summary>
    protected virtual void OnShown() { }
    /// <summary>The page left the stack.</summary>
    protected virtual void OnClosed() { }

    internal void Shown() => OnShown();
    internal void Closed() => OnClosed();
}

/// <summary>
/// Pages pushed over a root view. At the root the root shows; otherwise the top page shows under
/// a header with the back button, the page title and the page's actions.
/// </summary>
public sealed class PageStack : ContentControl
{
    private readonly List<StackPage> _pages = new();
    private readonly Button _back = new() { Content = new GarvoraIcon { Glyph = GarvoraIcons.Back }, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ContentControl _actions = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _page = new();
    private readonly DockPanel _frame;
    private readonly List<IDisposable> _bound = new();
    private Control? _root;

    public PageStack()
    {
        _back.Classes.Add(GarvoraTheme.Keys.IconButton);
        _back.TestId("page_back");
        _back.Click += (_, _) =>
        {
            if (Top is { CanGoBack: true } top) Pop(top);
        };
        _title.TextRole(GarvoraTheme.Keys.TextTitle).TestId("page_title");
        AutomationProperties.SetHeadingLevel(_title, 1);
        DockPanel.SetDock(_back, Dock.Left);
        DockPanel.SetDock(_actions, Dock.Right);
        var header = new Border
        {
            Padding = new Thickness(8, 4, 8, 4),
            MinHeight = 56,
            Child = new DockPanel { Children = { _back, _actions, _title } },
        };
        header.Bind(Border.BackgroundProperty, header.GetResourceObservable("Garvora.Brand.Surface.Brush"));
        DockPanel.SetDock(header, Dock.Top);
        _frame = new DockPanel { Children = { header, _page } };
        RefreshTexts();
    }

    /// <summary>The view under all pages.</summary>
    public Control? Root
    {
        get => _root;
        set
        {
            _root = value;
            ShowTop();
        }
    }

    /// <summary>The pages from the bottom up.</summary>
    public IReadOnlyList<StackPage> Pages => _pages;
    public StackPage? Top => _pages.Count > 0 ? _pages[^1] : null;
    public bool AtRoot => _pages.Count == 0;

    /// <summary>A page was pushed or popped.</summary>
    public event EventHandler? Changed;

    public void Push(StackPage page)
    {
        _pages.Add(page);
        page.Stack = this;
        ShowTop();
        page.Shown();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Closes <paramref name="page"/> and every page above it; a page not on the stack changes nothing.</summary>
    public void Pop(StackPage page)
    {
        var at = _pages.IndexOf(page);
        if (at < 0) return;
        for (var i = _pages.Count - 1; i >= at; i--)
        {
            var closed = _pages[i];
            _pages.RemoveAt(i);
            closed.Stack = null;
            closed.Closed();
        }
        ShowTop();
        Top?.Shown();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Back to the root.</summary>
    public void PopAll()
    {
        if (_pages.Count > 0) Pop(_pages[0]);
    }

    /// <summary>Takes up the texts of a new interface language.</summary>
    public void RefreshTexts()
    {
        AutomationProperties.SetName(_back, UiStrings.Back);
        ToolTip.SetTip(_back, UiStrings.Back);
    }

    private void ShowTop()
    {
        _bound.ForEach(b => b.Dispose());
        _bound.Clear();
        if (Top is not { } top)
        {
            _page.Content = null;
            Content = _root;
            return;
        }
        _bound.Add(_title.Bind(TextBlock.TextProperty, top.GetObservable(StackPage.TitleProperty)));
        _bound.Add(_actions.Bind(ContentProperty, top.GetObservable(StackPage.ActionsProperty)));
        _page.Content = top;
        Content = _frame;
    }
}
