/*
 * Hosts top-level navigation. Items feed a one-row bar of buttons, which RenderBar rebuilds on
 * every collection change and every selection. Select changes SelectedItem and raises
 * SelectionChanged, whether reached by a button click, HandleKey or a direct call. A collection
 * change only re-matches the selection and raises no event. The bar host is created once in the
 * constructor, and the template places it at the bottom of a DockPanel, below the Header presenter
 * and the content presenter. HandleKey does nothing on its own: the window must pass its key
 * events to it.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.UI.Controls;
using Keys = Garvora.UI.Theme.GarvoraTheme.Keys;

namespace Garvora.UI.Navigation;

/// <summary>Where the navigation bar sits.</summary>
public enum NavMode { Bottom }

/// <summary>One destination of the navigation bar: its id (also its test id), title and icon concept.</summary>
public sealed record NavItem(string TestId, string Title, string Icon);

/// <summary>
/// Top-level navigation: a bar of destinations, a header strip and the content. The host swaps the
/// content when <see cref="SelectionChanged"/> reports a new item.
/// </summary>
public class NavigationShell : ContentControl
{
    public static readonly StyledProperty<Control?> HeaderProperty =
        AvaloniaProperty.Register<NavigationShell, Control?>(nameof(Header));
    public static readonly StyledProperty<bool> IsNavVisibleProperty =
        AvaloniaProperty.Register<NavigationShell, bool>(nameof(IsNavVisible), true);

    /// <summary>
    /// One row makes every destination an equal-width column, however many items there are.
    /// </summary>
    private readonly UniformGrid _bar = new() { Rows = 1 };
    /// <summary>
    /// Built once per shell and reused by Build, so the background and visibility bindings set in
    /// the constructor stay with it.
    /// </summary>
    private readonly Border _barHost = new() { MinHeight = 56 };

    public NavigationShell()
    {
        _barHost.Child = _bar;
        _barHost.Bind(Border.BackgroundProperty, _barHost.GetResourceObservable("Garvora.Brand.Surface.Brush"));
        _barHost.Bind(IsVisibleProperty, this.GetObservable(IsNavVisibleProperty));
        // If the selected item was removed, no item matches and the selection becomes null without
        // raising SelectionChanged.
        Items.CollectionChanged += (_, _) =>
        {
            // A replaced item keeps the selection by id.
            if (SelectedItem is { } selected)
                SelectedItem = Items.FirstOrDefault(i => i.TestId == selected.TestId);
            RenderBar();
        };
        Template = new FuncControlTemplate<NavigationShell>(Build);
    }

    public ObservableCollection<NavItem> Items { get; } = new();
    public NavMode Mode { get; set; } = NavMode.Bottom;
    /// <summary>
    /// Set only by Select and by the collection handler, so the bar highlight and the event stay in
    /// step with it.
    /// </summary>
    public NavItem? SelectedItem { get; private set; }
    /// <summary>Controls shown above the content on every destination.</summary>
    public Control? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public bool IsNavVisible { get => GetValue(IsNavVisibleProperty); set => SetValue(IsNavVisibleProperty, value); }

    /// <summary>(previous, new) selection.</summary>
    public event EventHandler<(NavItem? Old, NavItem? New)>? SelectionChanged;

    /// <summary>Selects the item with this id; an unknown id changes nothing.</summary>
    public void Select(string id)
    {
        // An id already selected is a no-op with no event; with duplicate ids the first match
        // wins.
        if (Items.FirstOrDefault(i => i.TestId == id) is not { } item || ReferenceEquals(item, SelectedItem)) return;
        var old = SelectedItem;
        SelectedItem = item;
        // The bar is redrawn before the event, so handlers already see the new highlight.
        RenderBar();
        SelectionChanged?.Invoke(this, (old, item));
    }

    /// <summary>
    /// Window keys while the bar shows: Ctrl+1…9 picks that item, Ctrl+Tab and Ctrl+Shift+Tab the
    /// next and previous one.
    /// </summary>
    public void HandleKey(KeyEventArgs e)
    {
        // Ignores keys another handler took, keys while the bar is hidden or empty, and any key
        // without Ctrl.
        if (e.Handled || !IsNavVisible || Items.Count == 0 || !e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        // With nothing selected the index is -1, so Ctrl+Tab lands on the first item and
        // Ctrl+Shift+Tab on the second ((-2 + 3) % 3 = 1 with three items).
        var at = SelectedItem is null ? -1 : Items.IndexOf(SelectedItem);
        // Adding Items.Count keeps the modulo non-negative: with three items, Ctrl+Tab from index
        // 2 gives (3 + 3) % 3 = 0, and Ctrl+Shift+Tab from 0 gives (-1 + 3) % 3 = 2. Ctrl+3 picks
        // index 2, while Ctrl+5 with three items fails the guard and yields null.
        int? next = e.Key switch
        {
            >= Key.D1 and <= Key.D9 when e.Key - Key.D1 < Items.Count => e.Key - Key.D1,
            Key.Tab => ((e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? at - 1 : at + 1) + Items.Count) % Items.Count,
            _ => null,
        };
        // Keys that choose nothing are left unhandled so other handlers can still see them.
        if (next is not { } index) return;
        Select(Items[index].TestId);
        // Marked handled even when Select changed nothing, such as Ctrl+1 on the item already
        // selected.
        e.Handled = true;
    }

    private void RenderBar()
    {
        // The whole bar is rebuilt, so the old buttons and their click handlers are dropped on
        // every change.
        _bar.Children.Clear();
        foreach (var item in Items)
        {
            // Compared by reference, so an equal record that is not the stored SelectedItem is not
            // highlighted.
            var selected = ReferenceEquals(item, SelectedItem);
            var icon = new GarvoraIcon { Concept = item.Icon, FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center };
            var title = new TextBlock { Text = item.Title, HorizontalAlignment = HorizontalAlignment.Center }.TextRole(Keys.TextCaption);
            var button = new Button
            {
                Content = new StackPanel { Spacing = 2, Children = { icon, title } },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
            }.TestId(item.TestId);
            if (selected)
            {
                // Only the selected item gets the brand brush; the others keep the foreground
                // their text role gives them.
                icon.Bind(TextBlock.ForegroundProperty, icon.GetResourceObservable("Garvora.Brand.Brand.Brush"));
                title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Garvora.Brand.Brand.Brush"));
            }
            AutomationProperties.SetName(button, item.Title);
            // Clicks go through Select by id, so a replaced item with the same id still selects
            // correctly.
            button.Click += (_, _) => Select(item.TestId);
            _bar.Children.Add(button);
        }
    }

    private static Control Build(NavigationShell s, INameScope scope)
    {
        // Whatever control is set as Header shows above the content on every destination, without
        // a template of its own.
        var header = new ContentPresenter { [!ContentPresenter.ContentProperty] = s[!HeaderProperty] };
        var presenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = s[!ContentProperty],
            [!ContentPresenter.ContentTemplateProperty] = s[!ContentTemplateProperty],
        };
        presenter.RegisterInNameScope(scope);
        DockPanel.SetDock(s._barHost, Dock.Bottom);
        DockPanel.SetDock(header, Dock.Top);
        // Order matters: the bar docks to the bottom and the header to the top before the
        // presenter, the last child, fills the remaining space.
        return new DockPanel { Children = { s._barHost, header, presenter } };
    }
}
