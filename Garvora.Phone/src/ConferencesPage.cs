/*
 * Shows the conference rooms returned by ConferencesUi.LoadAsync as a scrollable column of cards,
 * with a refresh button in the page's actions. The constructor builds this chrome and starts the
 * first load. LoadAsync, guarded by a flag, rebuilds the list with one card per room from Row, or
 * a caption when no rooms come back. Joining an enabled room pops this page off its stack and has
 * the shell dial that room's extension.
 */
namespace Garvora.Phone.Ui;

using Avalonia.Controls;
using Avalonia.Layout;

using Garvora.Phone.Api;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

using Garvora.Phone.Compat;

using Garvora.UI.Strings;

/// <summary>
/// Lists the conference rooms and lets the user join an enabled one.
/// </summary>
internal sealed class ConferencesPage : StackPage
{
    private readonly PhoneShell _shell;
    private readonly StackPanel _list = new StackPanel();
    /// <summary>
    /// Set while a fetch is in flight, so a refresh click during a load returns early instead of
    /// starting a second fetch that would add a duplicate set of rows.
    /// </summary>
    private bool _loading;

    public ConferencesPage(PhoneShell shell)
    {
        _shell = shell;
        Title = PhoneStrings.SettingsConferencesTitle;
        this.TestId("conferences");
        var refresh = new Button { Content = new GarvoraIcon { Concept = "refresh" }, ToolTip = UiStrings.Refresh };
        refresh.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Style.IconButton");
        refresh.TestId("conferences_refresh").A11yName(UiStrings.Refresh);
        refresh.Click += (_, _) => LoadAsync();
        Actions = refresh;
        var scroller = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border
            {
                MaxWidth = 720,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Avalonia.Thickness(16, 12, 20, 16),
                Child = _list,
            },
        };
        Content = scroller;
        // Starts the first load without awaiting it, so the page can be shown while rooms are
        // fetched.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading)
            return;
        _loading = true;
        // The loading box appears only on an empty list, so a refresh keeps the previous rows
        // visible until the new result replaces them.
        if (_list.Children.Count == 0)
            _list.Children.Add(new LoadingBox());
        var rooms = await ConferencesUi.LoadAsync(_shell);
        _loading = false;
        _list.Children.Clear();
        // With no rooms, a caption stands in for the rows.
        if (rooms.Count == 0)
            _list.Children.Add(Kit.Caption(PhoneStrings.RoomsByManager, 8));
        foreach (var room in rooms)
            _list.Children.Add(Row(room));
    }

    private Control Row(PhoneConference room)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = Kit.Text(room.Title, "Garvora.Text.Section", 0);
        if (!room.Enabled)
            title.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        info.Children.Add(title);
        // A MaxMembers of zero or less picks the caption without a limit.
        info.Children.Add(Kit.Caption(
            room.MaxMembers > 0 ? PhoneStrings.SettingsRoomExtensionMax(room.Extension, room.MaxMembers) : PhoneStrings.SettingsRoomExtension(room.Extension),
            0));
        var badges = new WrapPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        if (room.Pin != null)
            badges.Children.Add(Kit.Caption("🔒 " + PhoneStrings.RoomCodeHint, 0));
        if (!room.Enabled)
            badges.Children.Add(Kit.Caption((badges.Children.Count > 0 ? " · " : "") + PhoneStrings.RoomDisabled, 0));
        if (badges.Children.Count > 0)
            info.Children.Add(badges);
        grid.Children.Add(info);

        // Join: close this page and dial the room's extension.
        if (room.Enabled)
        {
            // The extension in the test id keeps each join button distinct, and the page is popped
            // before dialing.
            var join = Kit.Button("👥  " + PhoneStrings.JoinRoom, false, "conference_enter_" + room.Extension, () =>
            {
                Stack?.Pop(this);
                _shell.Dial(room.Extension, room.Title);
            });
            join.A11yName(PhoneStrings.JoinRoom + ": " + room.Title);
            join.MinHeight = 40;
            join.VerticalAlignment = VerticalAlignment.Center;
            join.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            Grid.SetColumn(join, 1);
            grid.Children.Add(join);
        }
        return Kit.Card(grid, 8).TestId("conference_" + room.Extension);
    }
}
