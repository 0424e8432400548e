/*
 * Builds the contacts screen: a row of source tabs for the user's own contacts, the OS phone book
 * and colleagues, then a search box, then the colleague lamp board or a list of contact rows. Each
 * render clears the header, board host and list and rebuilds them for the selected source and the
 * trimmed query. When a query is typed, matches from the other sources are added underneath.
 * Renders are triggered by search text changes and tab selection, and while the view is loaded
 * also by directory data, own-contact, colleague-order and line events. The lamp board is reused
 * across renders, and phone book loads run in the background behind a single in-flight flag.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.Phone.UiModel;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.SipMode;
using Garvora.Phone.Ui.Settings;

namespace Garvora.Phone.Ui;

/// <summary>Contacts: source tabs, then search, then the colleague lamp board or contact list</summary>
public sealed class ContactsView : UserControl, IScreenHeader
{
    private readonly PhoneShell _shell;
    /// <summary>
    /// Prefix for the tab test ids; the tab's index is appended, so the first tab is
    /// "contacts_tab_0".
    /// </summary>
    private const string TabId = "contacts_tab_";
    private readonly ContactsHub _hub;
    /// <summary>
    /// Fixed at construction from the phone book access state at that moment; the field is readonly
    /// and never recomputed here.
    /// </summary>
    private readonly IReadOnlyList<ContactSource> _sources;
    private readonly ContentControl _tabs = new();
    private readonly SearchBox _search = new() { Margin = new Thickness(0, 10, 0, 6) };
    private readonly StackPanel _head = new();
    private readonly ContentControl _boardHost = new() { Focusable = false };
    /// <summary>
    /// Selected source, starting at the enum's default value; only Select changes it.
    /// </summary>
    private ContactSource _source;
    private readonly StackPanel _list = new();
    /// <summary>
    /// True while a background phone book load is running, so LoadBook never starts a second one;
    /// reset on the dispatcher when the load finishes.
    /// </summary>
    private bool _loadingBook;
    /// <summary>
    /// Cached lamp board kept between renders; _boardLocal records whether it was built for
    /// lamp-store mode, so a mode change forces a new board.
    /// </summary>
    private BlfView? _board;
    private bool _boardLocal;

    public ContactsView(PhoneShell shell)
    {
        _shell = shell;
        _hub = ContactsHub.Of(shell);
        _sources = ContactSources.Tabs(_hub.Book.Access());
        RenderTabs();
        _search.TestId("contacts_search");
        _search.Placeholder = PhoneStrings.WorkSearchContacts;
        // Every change of the search text re-renders the current source, and also the other-source
        // hits.
        _search.PropertyChanged += (_, e) =>
        {
            if (e.Property == SearchBox.TextProperty) RenderList();
        };
        Content = new DockPanel
        {
            Children =
            {
                new StackPanel { Children = { _tabs,
                new StackPanel { Margin = new Thickness(16, 0, 16, 0), Children = { _search } } } }.With(p => DockPanel.SetDock(p, Dock.Top)),
                new ScrollViewer
                {
                    Focusable = false,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new Border
                    {
                        Padding = new Thickness(8, 0, 12, 16),
                        Child = new StackPanel { Children = { _head, _boardHost, _list } },
                    },
                },
            },
        };
        // Subscriptions live only while the view is in the tree, and each += has a matching -= in
        // Unloaded. This keeps repeated load/unload cycles from stacking handlers or holding the
        // view alive.
        Loaded += (_, _) =>
        {
            shell.Data.Changed += OnData;
            _hub.MineChanged += OnData;
            ColleagueOrderUi.Changed += RenderList;
            RingHub.Of(shell).LinesChanged += RenderList;
            // Renders at once from the data already present; the directory refresh is started
            // without awaiting it.
            OnData();
            shell.Data.RefreshDirectoryAsync();
        };
        Unloaded += (_, _) =>
        {
            shell.Data.Changed -= OnData;
            _hub.MineChanged -= OnData;
            ColleagueOrderUi.Changed -= RenderList;
            RingHub.Of(shell).LinesChanged -= RenderList;
        };
    }

    public PhoneScreen Screen => PhoneScreen.Contacts;

    /// <summary>
    /// Only the "settings" header action is handled; any other action id yields null.
    /// </summary>
    public Action? HeaderAction(PhoneScreenAction a) => a.Action == "settings" ? _shell.OpenSettings : null;

    private void OnData() => RenderList();

    private void RenderTabs()
    {
        // One row with one column per source, so the tabs share the width equally.
        var tabs = new UniformGrid { Rows = 1, Columns = _sources.Count };
        for (var i = 0; i < _sources.Count; i++)
        {
            var s = _sources[i];
            // s is declared inside the loop body, so each tab's click lambda captures its own
            // source.
            tabs.Children.Add(PhoneChips.Tab(Label(s), s == _source, TabId + i, "contacts-source", () => Select(s)));
        }
        _tabs.Content = tabs;
    }

    private void Select(ContactSource s)
    {
        // Tapping the already selected tab does nothing, so no rebuild happens.
        if (s == _source) return;
        _source = s;
        RenderTabs();
        OnData();
    }

    /// <summary>Tab label</summary>
    public static string Label(ContactSource s) => s switch
    {
        ContactSource.Mine => PhoneStrings.WorkTabMyContacts,
        ContactSource.PhoneBook => PhoneStrings.WinTabWindowsContacts,
        _ => PhoneStrings.ContactsColleagues,
    };

    private void RenderList()
    {
        // A null search text becomes "", and surrounding whitespace is dropped, so "  ann "
        // searches for "ann".
        var q = _search.Text?.Trim() ?? "";
        FocusKeeper.Rebuild(_list, () =>
        {
            _list.Children.Clear();
            _head.Children.Clear();
            // The board host is emptied only for the non-colleague sources. On the colleagues tab
            // the cached board stays attached, so RenderColleagues can re-render it in place.
            if (_source != ContactSource.Colleagues) _boardHost.Content = null;
            switch (_source)
            {
                case ContactSource.Mine: RenderMine(q); break;
                case ContactSource.PhoneBook: RenderBook(q); break;
                default: RenderColleagues(q); break;
            }
            // Runs after the content of every source; it returns at once when the query is empty.
            AppendOtherSources(q);
        });
    }

    private void RenderColleagues(string q)
    {
        // Yields the directory, which may be null, and whether the statuses come from the cache.
        var (dir, statusesCached) = RingHub.Of(_shell).DirectoryView();
        // The source caption is shown only when there is a directory card and the data source is
        // set and is not "cloud". For a cached card the age is now minus the snapshot time, so a
        // snapshot taken 90,000 ms ago shows 90 seconds through Kit.Duration. Math.Max clamps a
        // future snapshot time to zero.
        if (_shell.Host.PaData.Directory is { } card && _shell.Data.DirectorySource is not null and not "cloud")
        {
            var header = _head.Children;
            header.Add(Pad(Kit.Caption(card.FromCache
                    ? PhoneStrings.PaSourceCache + " · " +
                      PhoneStrings.PaDataAge(Kit.Duration(TimeSpan.FromMilliseconds(Math.Max(0L,
                          DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - card.Snapshot.AtMs))))
                    : PhoneStrings.PaSourcePbx, 0).TestId("contacts_source")));
        }
        else if (Freshness.Line(_shell.Data.DirectoryNote, 2) is { } note)
        {
            // When there is no card, the freshness note appears only if Freshness.Line returns
            // one.
            _head.Children.Add(Pad(note));
        }

        // With no directory yet, the board is removed. A failure state is shown if there was an
        // error or the app is offline; otherwise a loading spinner is shown.
        if (dir is null)
        {
            _boardHost.Content = null;
            _head.Children.Add(new StackPanel().TestId("contacts_colleagues")
                .With(p =>
                {
                    var children = p.Children;
                    children.Add(_shell.Data.LastError != null || _shell.Data.Offline
                        ? new EmptyState { Title = PhoneStrings.LoadFailed }
                        : new LoadingBox());
                }));
            return;
        }
        // partial data shows with this line until fresh data replaces it;
        // suppressed when the statuses come from the cache
        if (dir.Live == false && !statusesCached)
            _head.Children.Add(Pad(Kit.Caption(PhoneStrings.UpdatingStatuses, 0)));
        // The board's mode follows whether the local store holds any entries. The board is rebuilt
        // only on first use or when that answer flips.
        var lampBased = _shell.Host.Local.Store.Any();
        if (_board is null || lampBased != _boardLocal)
        {
            _board = CreateBoard(lampBased);
            _boardLocal = lampBased;
        }
        // A newly built board is swapped in as content. When the same board is already hosted, it
        // is asked to Render against the current data instead.
        if (_boardHost.Content != _board) _boardHost.Content = _board;
        else _board.Render();
    }

    /// <summary>
    /// Wires the board to ColleagueLamps for its rows, to the page stack and to BlfPage.Dial.
    /// Filter ids fall back to a lowercased name, so a filter Foo gets "contacts_filter_foo". The
    /// query is read from the search box on each use. The Updates filter shows only when a
    /// directory exists and is live or cached. Garvora rows map back to a directory entry by
    /// extension and are null when none matches.
    /// </summary>
    private BlfView CreateBoard(bool local) => new BlfView(_shell.Host, ColleagueLamps, local,
        p => _shell.Pages.Push(p),
        (number, line) => BlfPage.Dial(_shell, this, number, line),
        new BlfBoardOptions
        {
            Embedded = true,
            KindsId = PhoneUiElements.Id(PhoneUiElement.LampKinds),
            FilterId = f => f switch
            {
                LampFilter.Known => PhoneUiElements.Id(PhoneUiElement.LampKnown),
                LampFilter.Updates => PhoneUiElements.Id(PhoneUiElement.LampUpdates),
                LampFilter.Service => "contacts_filter_service",
                _ => "contacts_filter_" + f.ToString().ToLowerInvariant(),
            },
            Query = () => _search.Text,
            FilterShown = f => f switch
            {
                LampFilter.All or LampFilter.Service => _shell.View.Visible(PhoneUiElement.LampKinds, true, true),
                LampFilter.Known => _shell.View.Visible(PhoneUiElement.LampKnown, true, true),
                LampFilter.Updates => RingHub.Of(_shell).DirectoryView() is ({ } d, var cached) && (d.Live != false || cached),
                _ => true,
            },
            Trailing = Trailing,
            GarvoraRow = (r, cmds) => Entry(r.Target) is { } e ? ColleagueRow.Build(_shell, e, false, IsFavorite(e), MenuOf(e, cmds)) : null,
            GarvoraMenu = (r, cmds) => Entry(r.Target) is { } e ? MenuOf(e, cmds) : null,
            Empty = (q, filtered) => EmptyBoard(q, filtered),
        }).TestId("contacts_colleagues");

    private IReadOnlyList<LampRow> ColleagueLamps()
    {
        // Without a directory the board gets no rows.
        if (RingHub.Of(_shell).DirectoryView().Item1 is not { } dir) return Array.Empty<LampRow>();
        // Favorites are matched by ordinal extension; with no Sub the set is empty, so no one
        // counts as a favorite.
        var favs = _shell.Host.Sub is { } s ? _shell.Host.Prefs.Favorites(s).ToHashSet(StringComparer.Ordinal) : new HashSet<string>();
        var rank = ColleagueOrder.Rank(ColleagueOrderUi.Order(_shell.Host), dir.Items.Select(e => e.Extension).ToList());
        // The sort keys apply in order: favorites first, then the user's own entry, then persons
        // before other kinds, then the saved colleague rank. Unranked extensions sort last via
        // int.MaxValue. For example, two non-favorite persons with ranks 2 and 0 list the rank-0
        // one first. OrderBy is stable, so full ties keep directory order.
        return LampBoard.FromDirectory(dir.Items.OrderBy(e => favs.Contains(e.Extension) ? 0 : 1).ThenByDescending(e => e.Me).ThenBy(e => e.Kind != "person")
            .ThenBy(e => rank.TryGetValue(e.Extension, out var r) ? r : int.MaxValue), "", true);
    }

    /// <summary>
    /// The first entry whose extension is exactly equal wins; the result is null when nothing
    /// matches or there is no directory.
    /// </summary>
    private PhoneDirectoryEntry? Entry(string extension)
        => RingHub.Of(_shell).DirectoryView().Item1?.Items.FirstOrDefault(e => e.Extension == extension);

    private bool IsFavorite(PhoneDirectoryEntry e) => _shell.Host.Sub is { } s && _shell.Host.Prefs.Favorites(s).Contains(e.Extension);

    private WpfContextMenu MenuOf(PhoneDirectoryEntry e, IReadOnlyList<RowAction> lamp)
    {
        var m = ColleagueRow.MenuFor(_shell, e);
        // The lamp actions go after the menu's first item, or at index 0 when the menu is empty.
        var at = Math.Min(1, m.Items.Count);
        // The board's "call" action is skipped, and the rest keep their order. A menu [A, B] with
        // lamp actions [call, X, Y] becomes [A, X, Y, B].
        foreach (var a in lamp.Where(a => a.Id != "call"))
            m.Items.Insert(at++, new MenuItem { Header = a.Label }.TestId("colleague_" + e.Extension + "-menu-" + a.Id)
                .With(mi => mi.Click += (_, _) => a.Run()));
        return m;
    }

    /// <summary>Conferences plus the full-screen lamp board: the live monitoring screen
    /// stays one tap from the list itself, not from a tile in another tab</summary>
    private IEnumerable<Avalonia.Controls.Control> Trailing()
    {
        // The conferences chip appears only when the directory has rooms; the full-screen board
        // chip is always returned.
        if (ConferenceRooms.HasRooms(_shell.Data.Directory))
            yield return PhoneChips.Assist(PhoneStrings.ContactsConferences, "contacts", PhoneUiElements.Id(PhoneUiElement.CompatConferences), () => ConferencesUi.OpenAsync(_shell))
                .With(c => c.Margin = new Thickness(8, 0, 0, 0));
        yield return PhoneChips.Assist(PhoneStrings.SaBlfFullScreen, "contacts", "contacts_blf",
                () => _shell.Pages.Push(new BlfPage(_shell)))
            .With(c => c.Margin = new Thickness(8, 0, 0, 0));
    }

    /// <summary>Empty state for the lamp board: no colleagues vs nobody found,
    /// plus the clear-search action</summary>
    private Avalonia.Controls.Control EmptyBoard(string q, bool filtered)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0),
            Children =
            {
                new EmptyState
                {
                    // "No colleagues" is shown only when there is no query, no filter, and an
                    // empty or missing directory; every other empty result says nobody was found.
                    Title = q.Length == 0 && !filtered
                        && (RingHub.Of(_shell).DirectoryView().Item1?.Items.Count ?? 0) == 0
                        ? PhoneStrings.NoColleagues : PhoneStrings.NobodyFound,
                },
            },
        };
        // The clear-search button appears only with a query. Clearing the text fires the search
        // PropertyChanged handler, which re-renders.
        if (q.Length > 0)
            panel.Children.Add(Kit.TextButton(PhoneStrings.ClearSearch, "contacts_clear_search", () => _search.Clear())
                .With(b => b.HorizontalAlignment = HorizontalAlignment.Center));
        return panel;
    }

    /// <summary>List-row padding (8 left/right, 2 top/bottom)</summary>
    private static T Pad<T>(T e) where T : Avalonia.Controls.Control => e.With(c => c.Margin = new Thickness(8, 2, 8, 2));

    /// <summary>"My contacts": the phone's own list. '+ New contact' is
    /// always there (empty list included); each row has Call + edit/delete
    /// through the right-click menu</summary>
    private void RenderMine(string q)
    {
        var host = new StackPanel().TestId("contacts_my");
        _list.Children.Add(host);
        host.Children.Add(Pad(Kit.Caption(PhoneStrings.MyContactsHint, 0).TestId("my_contacts_hint")));
        host.Children.Add(Kit.Button("＋ " + PhoneStrings.AddContact, false, "my_contacts_add",
            () => _ = EditAsync(null)).With(b => b.Margin = new Thickness(8, 8, 0, 4)));
        // An empty query keeps every contact; otherwise each contact is matched through its search
        // item form.
        var matched = _hub.Mine.Where(c => q.Length == 0 || ContactSearch.Matches(q, MyContacts.SearchItem(c))).ToList();
        // When nothing matches, the add button and hint stay visible above the empty state.
        if (matched.Count == 0)
        {
            host.Children.Add(new EmptyState
            {
                Title = q.Length == 0 ? PhoneStrings.ContactSourceMine : PhoneStrings.NobodyFound,
            });
            return;
        }
        foreach (var c in matched)
        {
            // Joins all the numbers and appends the description when it is non-empty, so
            // ["100","200"] with "Sales" gives "100 · 200 · Sales".
            var sub = string.Join(" · ", c.Numbers) + (c.Description.Length > 0 ? " · " + c.Description : "");
            var menu = MineMenu(c);
            var row = ContactRow(Kit.Avatar(c.Name, c.Number, 40), c.Name, sub, "my_contact_row_" + c.Id, c.Name,
                PhoneChips.RoundCall(PhoneStrings.Call, "my_contact_call", () => _shell.Dial(c.Number, c.Name), 48), menu);
            // swipe start = Call, swipe end = Edit; deletion stays in the context menu,
            // where the undo toast makes it recoverable
            var g = _shell.Host.Prefs.Gestures;
            // Each swipe action exists only when the gesture preferences yield an action for that
            // direction on a quick list; otherwise null is passed to RowActions.Wrap.
            var item = new SwipeRules.Item(true, null, "my");
            var callC = SwipeRules.Action(SwipeRules.ListKind.Quick, SwipeDir.StartToEnd, item, g) is not null
                ? new RowAction("call", PhoneStrings.Call, () => _shell.Dial(c.Number, c.Name)) : null;
            var editC = SwipeRules.Action(SwipeRules.ListKind.Quick, SwipeDir.EndToStart, item, g) is not null
                ? new RowAction("edit", PhoneStrings.Edit, () => _ = EditAsync(c)) : null;
            host.Children.Add(RowActions.Wrap(row, PhoneUiElements.Id(PhoneUiElement.CompatRow) + "-" + c.Id, c.Name, callC, editC, g,
                null, true));
        }
    }

    private WpfContextMenu MineMenu(MyContact c)
    {
        var menu = new WpfContextMenu();
        // The menu order is: an optional number card, one Call item per number, Copy, optional
        // open-in and task items, Edit, then Delete.
        if (NumberCardHub.MenuItem(_shell, c.Number, c.Name) is { } card) menu.Items.Add(card);
        foreach (var n in c.Numbers)
        {
            var call = new MenuItem { Header = PhoneStrings.Call + " " + n };
            call.Click += (_, _) => _shell.Dial(n, c.Name);
            menu.Items.Add(call);
        }
        var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
        copy.Click += (_, _) => Copy(_shell, c.Number);
        menu.Items.Add(copy);
        if (OpenInMenu.MenuItem(_shell, c.Number) is { } open) menu.Items.Add(open);
        if (Tasks.TaskForms.MenuItem(_shell, c.Number, c.Name) is { } task) menu.Items.Add(task);
        var edit = new MenuItem { Header = PhoneStrings.Edit };
        edit.Click += (_, _) => _ = EditAsync(c);
        menu.Items.Add(edit);
        var del = new MenuItem { Header = PhoneStrings.Delete };
        del.Click += (_, _) =>
        {
            // Deletion happens immediately. The toast's undo re-saves the captured contact object
            // c.
            _hub.DeleteMine(c.Id);
            GarvoraToasts.Show(_shell, PhoneStrings.ContactDeleted, PhoneStrings.Undo, () => _hub.SaveMine(c));
        };
        menu.Items.Add(del);
        return menu;
    }

    /// <summary>New (<paramref name="c"/> null) or edit. Name and number required — an empty
    /// entry is never a contact</summary>
    private async Task EditAsync(MyContact? c)
    {
        // The fields are prefilled from the contact being edited, or left empty for a new one; the
        // MaxLength values cap input at 200, 64 and 2000 characters.
        var name = new WpfTextBox { Text = c?.Name ?? "", MaxLength = 200, MinHeight = 32 }.TestId("my_contact_name");
        var number = new WpfTextBox { Text = c?.Number ?? "", MaxLength = 64, MinHeight = 32 }.TestId("my_contact_number");
        var second = new WpfTextBox { Text = c?.SecondaryNumber ?? "", MaxLength = 64, MinHeight = 32 }.TestId("my_contact_number2");
        var description = new WpfTextBox
        {
            Text = c?.Description ?? "",
            MaxLength = 2000,
            MinHeight = 64,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
        }.TestId(PhoneUiElements.Id(PhoneUiElement.CompatDescription));
        var form = new StackPanel();
        foreach (var (label, box) in new[] { (PhoneStrings.SettingsContactName, name), (PhoneStrings.SettingsContactNumber, number), (PhoneStrings.SettingsContactSecondNumber, second), (PhoneStrings.ContactDescription, description) })
        {
            form.Children.Add(Kit.Caption(label, 8));
            // Gives each box an automation name equal to its visible caption, since the caption is
            // a separate control.
            AutomationProperties.SetName(box, label);
            form.Children.Add(box);
        }
        var dlg = new GarvoraDialog { Title = c is null ? PhoneStrings.SettingsNewContact : PhoneStrings.SettingsContactTitle, Content = form, PrimaryText = PhoneStrings.Save, SecondaryText = PhoneStrings.Cancel };
        // Dismissing or cancelling the dialog returns without touching the store.
        if (!await GarvoraDialogs.ShowAsync(_shell, dlg)) return;
        // Validation happens after the dialog closes, so an entry with a blank name or number is
        // dropped with a toast rather than kept open for correction.
        if (name.Text.Trim().Length == 0 || number.Text.Trim().Length == 0)
        {
            GarvoraToasts.Show(_shell, PhoneStrings.NameRequired);
            return;
        }
        // An existing contact keeps its Id, while a new one passes an empty Id. All four values
        // are trimmed before saving.
        _hub.SaveMine(new MyContact(c?.Id ?? "", name.Text.Trim(), number.Text.Trim(), second.Text.Trim(), description.Text.Trim()));
    }

    private void RenderBook(string q)
    {
        var host = new StackPanel().TestId("contacts_phonebook");
        _list.Children.Add(host);
        var access = _hub.Book.Access();
        // Without access, a card is shown instead of rows. NotDetermined offers Allow, and any
        // other state explains the denial and links to the OS settings.
        if (access != PhoneBookAccess.Granted)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            panel.Children.Add(Kit.Text(PhoneStrings.WinTabWindowsContacts, "Garvora.Text.Section", 0));
            if (access == PhoneBookAccess.NotDetermined)
            {
                panel.Children.Add(Kit.Button(PhoneStrings.Allow, true, "phonebook_allow", () => _ = AllowAsync()));
            }
            else
            {
                panel.Children.Add(Kit.Caption(PhoneStrings.WorkPhoneBookDenied, 4));
                panel.Children.Add(Kit.Button(PhoneStrings.OpenSettings, false, "phonebook_settings",
                    Garvora.Phone.Platform.WindowsContactBook.OpenSettings).With(b => b.Margin = new Thickness(0, 8, 0, 0)));
            }
            host.Children.Add(Kit.Card(panel, 0).TestId(PhoneUiElements.Id(PhoneUiElement.CompatCardAccess)));
            return;
        }
        // Null items mean the book has not been loaded. A spinner shows while LoadBook loads it in
        // the background and re-renders when done.
        if (_hub.Book.Items is null)
        {
            host.Children.Add(new LoadingBox());
            LoadBook();
            return;
        }
        var entries = _hub.Book.Items.Where(i => q.Length == 0 || ContactSearch.Matches(q, i)).ToList();
        if (entries.Count == 0)
        {
            host.Children.Add(new EmptyState { Title = PhoneStrings.NobodyFound });
            return;
        }
        foreach (var e in entries)
        {
            // The first number drives the avatar, the row's call button, Copy and open-in, so
            // every entry needs at least one number.
            var number = e.Numbers[0];
            var menu = new WpfContextMenu();
            foreach (var n in e.Numbers)
            {
                var call = new MenuItem { Header = PhoneStrings.Call + " " + n };
                call.Click += (_, _) => _shell.Dial(n, e.Name);
                menu.Items.Add(call);
            }
            var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
            copy.Click += (_, _) => Copy(_shell, number);
            menu.Items.Add(copy);
            if (OpenInMenu.MenuItem(_shell, number) is { } open) menu.Items.Add(open);
            // Unlike own contacts, all phone book rows share the test id "phonebook_row".
            host.Children.Add(ContactRow(Kit.Avatar(e.Name, number, 40), e.Name,
                string.Join(" · ", e.Numbers), "phonebook_row", e.Name,
                PhoneChips.RoundCall(PhoneStrings.Call, "phonebook_call", () => _shell.Dial(number, e.Name), 48), menu));
        }
    }

    /// <summary>Explicit user action only: an OS permission prompt never fires on
    /// tab switch or page load</summary>
    private async Task AllowAsync()
    {
        // Loads with true only after a grant. The list re-renders in either case so the card
        // reflects the new access state.
        if (await _hub.Book.RequestAsync() == PhoneBookAccess.Granted)
            await _hub.Book.LoadAsync(true);
        OnData();
    }

    private void LoadBook()
    {
        if (_loadingBook) return;
        _loadingBook = true;
        // The load runs off the UI thread. Clearing the flag and re-rendering are marshalled back
        // to the dispatcher because both touch UI state.
        _ = Task.Run(async () =>
        {
            await _hub.Book.LoadAsync(false);
            await _shell.Dispatcher.InvokeAsync(() =>
            {
                _loadingBook = false;
                OnData();
            });
        });
    }

    /// <summary>Cross-source results under a typed query (see <see cref="ContactSearch.OtherSources"/>)</summary>
    private void AppendOtherSources(string q)
    {
        // Cross-source hits appear only for a typed query.
        if (q.Length == 0) return;
        // BookSearchable gates whether a cold phone book is worth loading right now
        var book0 = _hub.Book.Access();
        // A cold book that is searchable starts loading here; its hits show on the re-render that
        // follows the load.
        if (ContactSources.BookSearchable(book0) && _hub.Book.Items is null) LoadBook();
        // Phone book items are offered only when access allows searching, and 3 is passed as the
        // limit argument.
        var hits = ContactSearch.OtherSources(q, _source, ContactSearch.Colleagues(_shell.Data.Directory),
            _hub.Mine.Select(MyContacts.SearchItem).ToList(),
            ContactSources.BookSearchable(book0) ? _hub.Book.Items : null, 3);
        if (hits.Count == 0) return;
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(new Separator());
        panel.Children.Add(Pad(Kit.Label(PhoneStrings.ContactsOtherSources, 4)));
        foreach (var h in hits)
        {
            // tapping the row switches to the hit's tab; the call button dials directly
            var tabLabel = Label(h.Source);
            // A hit with no numbers dials and shows "", and an unnamed hit is titled by its
            // number.
            var number = h.Item.Numbers.FirstOrDefault() ?? "";
            var name = h.Item.Name.Length > 0 ? h.Item.Name : number;
            // Captured per iteration so each row selects its own hit's source.
            var target = h.Source;
            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 6, 0, 6),
                Children =
                {
                    Kit.Text(name, "Garvora.Text.Title", 0),
                    Kit.Caption(tabLabel + " · " + number, 0),
                },
            };
            var text = new Grid { MinHeight = 56 };
            text.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            text.Children.Add(info);
            var call = PhoneChips.RoundCall(PhoneStrings.Call, "contacts-other-call", () => _shell.Dial(number, h.Item.Name), 44);
            Grid.SetColumn(call, 1);
            text.Children.Add(call);
            // Tapping the row switches to the hit's tab. The query stays in the box, so the new
            // list is already filtered to it.
            var row = CallsView.Clickable(text, "contacts-other-row", name + ", " + tabLabel,
                () => Select(target));
            row.ToolTip = tabLabel;
            panel.Children.Add(row);
        }
        _list.Children.Add(panel.TestId(PhoneUiElements.Id(PhoneUiElement.CompatOtherSources)));
    }

    /// <summary>A full-width tappable contact row: Avatar · name/subline · Call, an optional
    /// right-click menu — the one list-row anatomy for both lists on this tab</summary>
    private static Avalonia.Controls.Control ContactRow(
        Avalonia.Controls.Control avatar, string title, string subtitle,
        string testId, string name, Button call, WpfContextMenu? menu)
    {
        // Four columns: avatar, stretching name and subline, call button, and the three-dot
        // button.
        var text = new Grid { MinHeight = 64 };
        text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        text.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        avatar.Margin = new Thickness(8, 0, 4, 0);
        text.Children.Add(avatar);
        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 8, 0, 8),
            Children = { Kit.Text(title, "Garvora.Text.Title", 0).With(t =>
            {
                t.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
                t.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
            }) }
        };
        // The subline is omitted when empty, so the title centres alone.
        if (subtitle.Length > 0) info.Children.Add(Kit.Caption(subtitle, 0));
        Grid.SetColumn(info, 1);
        text.Children.Add(info);
        Grid.SetColumn(call, 2);
        text.Children.Add(call);
        // the three-dot opens the same menu as right-click
        var more = ColleagueRow.MoreButton(menu);
        Grid.SetColumn(more, 3);
        text.Children.Add(more);
        // A tap opens the menu anchored to the row content, and right-click opens the same menu
        // through ContextMenu.
        var row = CallsView.Clickable(text, testId, name, () => ColleagueRow.Open(menu, text));
        row.ContextMenu = menu;
        return row;
    }

    internal static void Copy(PhoneShell shell, string number)
    {
        // Copies the number, then confirms with a toast; it is also usable from other views
        // because it is internal static.
        Compat.Clipboard.SetText(number);
        GarvoraToasts.Show(shell, PhoneStrings.NumberCopied);
    }
}
