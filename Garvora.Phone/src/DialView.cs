using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Dial;
using Garvora.Phone.Platform;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Phone.Board;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.Ui.Settings;

namespace Garvora.Phone.Ui;

/// <summary>
/// The dial screen: one text box (type a number, or a colleague's name), a
/// keypad, and Call.
/// </summary>
public sealed class DialView : UserControl, IScreenHeader
{
    private readonly PhoneShell _shell;
    private readonly WpfTextBox _input;
    private readonly TextBlock _placeholder;
    private readonly StackPanel _colleagueHits, _contactHits;
    private readonly ContentControl _recent, _favorites;
    private readonly TextBlock _willDial, _emptyHint;
    private readonly ScrollViewer _secondaryScroll;
    private readonly Button _backspace, _call;
    private readonly DialWaysPanel _ways;
    private readonly DialTranslateUi _translate;
    private readonly ContentControl _callFrom;
    private readonly TextBlock _prefillNote;

    // What Prefill put in, so the "arrived from a link" note can step down the
    // moment the person edits it. Null when the field holds a typed number.
    private string? _prefilled;

    private const double MinKey = 44, MaxKey = 76, TightKey = 36;
    // Suggestions of each kind show at most this many.
    private const int SuggestionLimit = 5;

    public DialView(PhoneShell shell)
    {
        _input = new()
        {
            FontSize = 24, MinHeight = 52,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(12, 0, 4, 0),
        };
        _placeholder = new() { FontSize = 18, IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        _colleagueHits = new();
        _contactHits = new();
        _recent = new();
        _favorites = new();
        _willDial = Kit.Caption("", 4);
        _emptyHint = Kit.Caption("", 4);
        _secondaryScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalAlignment = VerticalAlignment.Bottom };
        _callFrom = new() { HorizontalAlignment = HorizontalAlignment.Center };
        _prefillNote = Kit.Caption("", 0);

        _shell = shell;
        _ways = new DialWaysPanel(shell, this);
        // A line turning up or ending changes whether Call can act.
        _ways.LineChanged += UpdateCallButton;
        _translate = new DialTranslateUi(shell);
        _ways.TranslateLang = _translate.LangFor;
        _ways.Readiness.TestId(PhoneUiElements.Id(PhoneUiElement.Conn));

        _secondaryScroll.Content = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom }
            .With(p => { p.Children.Add(_colleagueHits); p.Children.Add(_contactHits.TestId("dial_contact_hit")); p.Children.Add(_recent.TestId(PhoneUiElements.Id(PhoneUiElement.Recent))); p.Children.Add(_favorites.TestId(PhoneUiElements.Id(PhoneUiElement.Favorites))); p.Children.Add(SaveContactFlow.DialEntry(shell, _input).With(e => e.HorizontalAlignment = HorizontalAlignment.Left)
                    .TestId("dial_save_contact")); p.Children.Add(Garvora.Phone.Ui.Tasks.TaskDialEntry.Of(shell, _input).With(e => e.HorizontalAlignment = HorizontalAlignment.Left)); p.Children.Add(_willDial.TestId("dial_will_dial")); _emptyHint.TextAlignment = TextAlignment.Center; p.Children.Add(_emptyHint.TestId("dial_empty_hint")); });
        _input.TestId(PhoneUiElements.Id(PhoneUiElement.Input));
        AutomationProperties.SetName(_input, PhoneStrings.NameOrNumber);
        _input.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        _input.TextChanged += (_, _) => OnTyped();
        _input.KeyDown += (_, e) => { if (e.Key == Key.Enter) CallTyped(); };
        _input.PastingFromClipboard += OnPaste;
        _placeholder.Text = PhoneStrings.NameOrNumber;
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var paste = PhoneChips.FieldIcon("\uF2D6", PhoneStrings.Paste, "dial_paste", PasteFromClipboard);
        _backspace = PhoneChips.FieldIcon("\uF1B2", PhoneStrings.SipBackspace, "dial_backspace", Backspace, ClearAll);
        var field = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } },
            Children = { _input, _placeholder }
        };
        Grid.SetColumn(_translate.Button, 1); field.Children.Add(_translate.Button);
        Grid.SetColumn(paste, 2); field.Children.Add(paste);
        Grid.SetColumn(_backspace, 3); field.Children.Add(_backspace);
        var fieldBorder = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = field, Padding = new Thickness(0, 0, 4, 0), Margin = new Thickness(0, 6, 0, 6) };
        fieldBorder.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        fieldBorder.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        _input.GotFocus += (_, _) => fieldBorder.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        _input.LostFocus += (_, _) => fieldBorder.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");

        // The keypad sits between the field and Call; the 0 key's second action types "+".
        var plus = () => Press("+");
        var keypad = RoundKeypad(Press, k => "key_" + k, plus).TestId("dial_keypad");

        var column = new Grid
        {
            MaxWidth = 440, Margin = new Thickness(16, 4, 16, 12)
        };
        // Rows are readiness, scroll area, field, keypad, connect-via, call and others. The two
        // star rows share the leftover height 1:3, and the keypad row is held between 144 and 328.
        foreach (var h in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(3, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            column.RowDefinitions.Add(new RowDefinition { Height = h }); column.RowDefinitions[3].MinHeight = 144; column.RowDefinitions[3].MaxHeight = 328;
        Place(column, _ways.Readiness, 0);                      // the readiness strip
        Place(column, _secondaryScroll, 1);    // matches, recents and favourites, above the field
        _prefillNote.Visibility = Visibility.Collapsed; _prefillNote.TextWrapping = TextWrapping.Wrap; _prefillNote.Margin = new Thickness(4, 0, 4, 4);
        // The link note rides with the prefilled field it belongs to.
        var numberField = new StackPanel { Children = { fieldBorder, _prefillNote.TestId("dial-prefill-note") } }.TestId("dial.prefillFromLink");
        Place(column, numberField, 2);               // the number/name box
        Place(column, keypad, 3);                            // the keypad, between the field and Call
        Place(column, _ways.ConnectVia, 4);
        _call = PhoneChips.CallPill(PhoneStrings.Call, "dial_call", CallTyped);
        _call.Margin = new Thickness(0, 8, 0, 0);
        var callZone = new StackPanel { Children = { _callFrom, _call } };
        Place(column, callZone, 5);
        Place(column, _ways.Others, 6);
        // The scroll area above the field gets what the fixed rows and the keypad
        // leave over; it is re-read whenever the column or one of the fixed rows
        // changes size.
        Content = column;
        column.SizeChanged += (_, _) => FitKeypad();
        EventHandler<SizeChangedEventArgs> refit = (_, _) => FitKeypad();
        // These are the rows FitKeypad counts as fixed. A size change in any of them alters what
        // is left for the scroll area.
        foreach (var rowControl in new Control[] { _ways.Readiness, numberField, _ways.ConnectVia, callZone, _ways.Others })
            rowControl.SizeChanged += refit;

        void FitKeypad()
        {
            var rows = column.RowDefinitions;
            var fixedRows = rows[0].ActualHeight + rows[2].ActualHeight + rows[4].ActualHeight + rows[5].ActualHeight + rows[6].ActualHeight;
            // Rows 1 and 3 are the only ones not counted as fixed. A further 176 is held back, and
            // what is left caps the scroll area, never below zero. For a 700-high column with 300
            // in fixed rows, the cap is 224.
            var room = Math.Max(0, column.Bounds.Height - fixedRows - 176);
            // Only a change of more than half a pixel is written back. Setting MaxHeight starts
            // another layout pass, which resizes the rows and runs this again, so rounding noise
            // alone does not start one.
            if (Math.Abs(rows[1].MaxHeight - room) > 0.5) rows[1].MaxHeight = room;
        }

        // A printable key typed anywhere on the screen lands in the name-or-number
        // box. Not while the box itself has focus: the box is the input handler,
        // and the same key would be set down twice.
        AddHandler(InputElement.TextInputEvent, OnTextAnywhere, RoutingStrategies.Tunnel);
        Loaded += (_, _) =>
        {
            // Subscribed on Loaded and dropped on Unloaded. Each load therefore leaves one handler
            // per event, and an unloaded view is not rendered again.
            shell.Data.Changed += RenderExtras;
            ContactsHub.Of(shell).MineChanged += RenderMatches;
            ColleagueOrderUi.Changed += RenderExtras;
            RenderCallFrom();
            _translate.Refresh();
            OnTyped();
            _input.Focus();
            {
                var bk = ContactsHub.Of(shell).Book;
                // The address book loads only when it has no items yet and access is on request.
                // The load is not awaited, and matches render again once it finishes.
                if (bk.Items == null && bk.Access() == PhoneBookAccess.OnRequest) _ = LoadBookAsync(bk);
            }
        };
        Unloaded += (_, _) => { shell.Data.Changed -= RenderExtras;
            ContactsHub.Of(shell).MineChanged -= RenderMatches;
            ColleagueOrderUi.Changed -= RenderExtras;
            _translate.Forget(); };
    }

    public PhoneScreen Screen => PhoneScreen.Dial;

    /// <summary>Which place the call goes out from — offered as a menu when there is
    /// more than one place, nothing otherwise.</summary>
    private void RenderCallFrom()
    {
        // Revoked places are left out. No engine gives an empty list, and so no menu.
        var places = _shell.Host.Engine?.Places.Where(p => !p.Revoked).ToList() ?? new();
        // One place, or none being viewed, shows nothing.
        if (places.Count <= 1 || places.FirstOrDefault(p => p.IsView) is not { } viewed)
        {
            _callFrom.Content = null; return;
        }

        var line = PhoneStrings.CallFrom(viewed.LocationName);
        // The button's own action is empty. A click opens the menu attached below.
        var target = Kit.TextButton(line, "dial_call_from", () => { });
        target.Content = new StackPanel { Orientation = Orientation.Horizontal }
            .With(s =>
            {
                s.Children.Add(new TextBlock { Text = line, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                s.Children.Add(new GarvoraIcon { Glyph = "\uF2A4", Margin = new Thickness(8, 0, 0, 0), FontSize = 12 });
            });
        var menu = new WpfContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        foreach (var p in places)
        {
            var item = new MenuItem { Header = p.LocationName, IsChecked = p.IsView }
                .TestId("dial_call_from_" + p.LocationId);
            // When switching, Key is used in preference to LocationId.
            var id = p.Key ?? p.LocationId;
            // The place already being viewed gets a tick and no action.
            if (!p.IsView)
            {
                item.Click += (_, _) => _ = _shell.SwitchViewAsync(id, s => s.OpenTab(PhoneTab.Calls));
            }

            menu.Items.Add(item);
        }

        target.ContextMenu = menu; target.Click += (_, _) => menu.IsOpen = true;
        _callFrom.Content = target;
    }

    /// <summary>Search focuses the box; settings opens the settings.</summary>
    public Action? HeaderAction(PhoneScreenAction action) => action.Action switch
    {
        // The search is this screen's job — there is nothing else to find on it, so
        // the icon takes you there rather than opening a box with one button in it.
        "search" => () => { _input.Focus(); _input.SelectAll(); },
        "settings" => _shell.OpenSettings,
        _ => null,
    };

    private static void Place(Grid g, Control e, int row)
    {
        Grid.SetRow(e, row); g.Children.Add(e);
    }

    /// <summary>The twelve keys in a 3×4 grid, each kept square within its cell; the 0
    /// takes <paramref name="plus"/> as its second action. Public so other pages lay keys
    /// out with the same code as the app, not a copy of it.</summary>
    public static Grid RoundKeypad(Action<string> press, Func<string, string> testId, Action? plus = null)
    {
        // Always left to right — the digits keep their places however the chrome
        // around them mirrors.
        var grid = new UniformGrid { Columns = 3, Rows = 4, FlowDirection = FlowDirection.LeftToRight };
        // The grid fills row by row in threes, so this order gives the usual phone layout with * 0
        // # on the bottom row.
        foreach (var k in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" })
        {
            var key = PhoneChips.Key(k, testId(k), () => press(k), k == "0" ? plus : null);
            // Centred in its cell, not stretched to it.
            key.HorizontalAlignment = HorizontalAlignment.Center; key.VerticalAlignment = VerticalAlignment.Center;
            var slot = new Border { Background = Brushes.Transparent, Child = key };
            // Square and as large as the cell allows, from both reported sizes.
            slot.SizeChanged += (_, e) => { var side = Math.Max(0, Math.Min(e.NewSize.Width - key.Margin.Left - key.Margin.Right, e.NewSize.Height - key.Margin.Top - key.Margin.Bottom)); key.Width = side; key.Height = side; };
            grid.Children.Add(slot);
        }

        return new Grid { MaxWidth = 300, Margin = new Thickness(0, 4, 0, 4), Children = { grid } };
    }

    // Types the key at the caret, replacing any selection.
    private void Press(string k)
    {
        // Take the smaller end, since a selection dragged backwards has its start after its end.
        // With 5..2 selected, "7" replaces the three characters and the caret lands at 3.
        var at = Math.Min(_input.SelectionStart, _input.SelectionEnd);
        _input.SelectedText = k;
        _input.CaretIndex = at + k.Length;
        _input.Focus();
    }

    private void Backspace()
    {
        // A selection is deleted whole. Otherwise the one character before the caret goes, and at
        // position 0 nothing does.
        if (_input.SelectionEnd != _input.SelectionStart) _input.SelectedText = "";
        else if (_input.CaretIndex > 0) { var c = _input.CaretIndex; _input.Text = _input.Text.Remove(c - 1, 1); _input.CaretIndex = c - 1; }
        _input.Focus();
    }

    /// <summary>Empties the box.</summary>
    private void ClearAll()
    {
        _input.Clear(); _input.Focus();
    }

    private void OnTextAnywhere(object? sender, TextInputEventArgs e)
    {
        // This runs on the tunnel, before the focused control sees the text. Whitespace, and text
        // headed for any other text box, are left alone so other fields keep their own typing.
        if (_input.IsKeyboardFocusWithin || string.IsNullOrWhiteSpace(e.Text) || e.Source is WpfTextBox) return;
        // The caret moves to the end first, so the typed text is appended instead of replacing
        // whatever was selected. It moves to the end again afterwards.
        _input.Focus(); _input.CaretIndex = _input.Text.Length; _input.SelectedText = e.Text;
        _input.CaretIndex = _input.Text.Length; e.Handled = true;
    }

    private async Task LoadBookAsync(WindowsContactBook book)
    {
        await book.LoadAsync(false);
        RenderMatches();
    }

    private void OnTyped()
    {
        // The link note goes the moment the box no longer holds what was prefilled.
        if (_prefilled != null && _input.Text != _prefilled)
        {
            _prefilled = null; _prefillNote.Visibility = Visibility.Collapsed;
        }

        _placeholder.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The backspace button, offered only once there is something in the box.
        _backspace.Visibility = _input.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _ways.Update(_input.Text);
        RenderMatches();
        RenderExtras();
        UpdateCallButton();
    }

    /// <summary>Call needs something in the box and a line to send it on; it is
    /// dimmed rather than hidden when it cannot act.</summary>
    private void UpdateCallButton()
    {
        // The text is trimmed, so a box of spaces keeps Call dimmed.
        _call.IsEnabled = _input.Text.Trim().Length > 0 && _ways.HasLine;
        // The hint shows only while the box is empty and there is a line.
        _emptyHint.Text = PhoneStrings.DialEmptyHint;
        _emptyHint.Visibility = _input.Text.Trim().Length == 0 && _ways.HasLine ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CallTyped()
    {
        // A box holding only whitespace dials nothing.
        var text = _input.Text.Trim();
        if (text.Length == 0) return;
        // A number: dial it straight. Otherwise the first matching colleague, and
        // failing that the text as typed.
        if (DialInput.DialableOf(text) is { } number) _shell.Dial(number, headers: _translate.HeadersFor(number));
        else if (Match(text).FirstOrDefault() is { } exact) _shell.Dial(exact.Extension, exact.Name);
        else
        {
            _shell.Dial(text);
        }

        // The box empties as soon as the call is asked for.
        _input.Clear();
    }

    private async void OnPaste(object? sender, RoutedEventArgs e)
    {
        // Set before the first await: the handler returns to its caller at that await, and a paste
        // not yet marked handled would already have gone into the box as raw text.
        e.Handled = true; // take over the paste, so the pasted text goes through FromPaste
        var text = await Clipboard.GetTextAsync(_input);
        if (!string.IsNullOrWhiteSpace(text)) Fill(DialInput.FromPaste(text));
    }

    private async void PasteFromClipboard()
    {
        var text = await Clipboard.GetTextAsync(_input) ?? "";
        if (!string.IsNullOrWhiteSpace(text)) Fill(DialInput.FromPaste(text));
        _input.Focus();
    }

    /// <summary>Puts a number in the box; one that arrived from a link shows a note
    /// until it is edited.</summary>
    public void Prefill(string number, bool fromLink)
    {
        // Set before Fill. Filling the box runs OnTyped, which drops the note unless the text
        // equals _prefilled, so the new number has to be in place first.
        _prefilled = fromLink ? number : null;
        _prefillNote.Text = PhoneStrings.TelPrefillNote;
        Fill(number);
        // Set after Fill, so the final visibility follows fromLink whatever OnTyped did in
        // between.
        _prefillNote.Visibility = fromLink ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Fill(string number)
    {
        _input.Text = number;
        _input.CaretIndex = number.Length;
        _input.Focus();
    }

    /// <summary>Colleagues whose name holds the text or whose extension starts with its
    /// dialable form — the first of them is what <see cref="CallTyped"/> dials.</summary>
    private IEnumerable<PhoneDirectoryEntry> Match(string q)
    {
        // Text that is not dialable is compared as typed, so a name is also tested as an extension
        // prefix, ordinal and case-sensitive.
        var number = DialInput.DialableOf(q) ?? q;
        // First in the list is what Enter dials, so the arranged order decides
        // which colleague the first keypress calls.
        return ColleagueOrderUi.Arranged(_shell,
            RingHub.Of(_shell).DirectoryView().Item1?.Items ?? Array.Empty<PhoneDirectoryEntry>())
            .Where(x => !x.Me && (x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || x.Extension.StartsWith(number, StringComparison.Ordinal)));
    }

    /// <summary>Saved numbers worth offering for a partial dial box — the person's
    /// own contacts first, then the device's address book.</summary>
    private sealed record DialContact(string Name, string Number, bool Mine);

    private List<DialContact> ContactHits(string q)
    {
        var mine = ContactsHub.Of(_shell).Mine
            .Where(c => c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || DialInput.NumberMatches(c.Number, q) || DialInput.NumberMatches(c.SecondaryNumber, q))
            .Select(c => new DialContact(c.Name, DialInput.NumberMatches(c.SecondaryNumber, q)
                ? c.SecondaryNumber! : c.Number, true));
        var book = (ContactsHub.Of(_shell).Book.Items ?? Array.Empty<SearchItem>())
            .Select(c => (c.Name, Number: c.Numbers.FirstOrDefault(n => DialInput.NumberMatches(n, q))
                ?? (c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ? c.Numbers[0] : null)))
            .Where(c => c.Number != null).Select(c => new DialContact(c.Name, c.Number!, false));
        // Own contacts come first in the Concat, so when the same person and number appear in
        // both, DistinctBy keeps the own copy. The key keeps only the ASCII digits of the number:
        // "Ann" with "+1 555-0100" and "Ann" with "15550100" both give "Ann|15550100". The limit
        // counts both sources together.
        return mine.Concat(book)
            .DistinctBy(c => $"{c.Name}|{new string(c.Number.Where(char.IsAsciiDigit).ToArray())}")
            .Take(SuggestionLimit).ToList();
    }

    private void RenderMatches()
    {
        _colleagueHits.Children.Clear(); _contactHits.Children.Clear();
        var q = _input.Text.Trim();
        // What Call will dial, shown under the field.
        var willDial = DialInput.WillDial(q);
        _willDial.Text = willDial == null ? "" : PhoneStrings.WillDial(willDial);
        _willDial.Visibility = willDial == null ? Visibility.Collapsed : Visibility.Visible;
        // An empty box lists no colleagues or contacts.
        if (q.Length > 0)
        {
            foreach (var c in Match(q).Take(SuggestionLimit))
                _colleagueHits.Children.Add(ColleagueRow.Build(_shell, c, true));
            foreach (var c in ContactHits(q))
                _contactHits.Children.Add(ContactHitRow(c));
        }

        _contactHits.Visibility = _contactHits.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The scroll panel is bottom-aligned next to the field, so its end is the part nearest the
        // box.
        _secondaryScroll.ScrollToEnd();
    }

    private Control ContactHitRow(DialContact c)
    {
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 6, 0, 6) }
            .With(s => { s.Children.Add(Kit.Text(c.Name, "Garvora.Text.Title")); s.Children.Add(Kit.Caption($"{c.Number} · {(c.Mine ? PhoneStrings.ContactSourceMine : PhoneStrings.ContactSourcePhone)}", 0)); });
        var call = PhoneChips.RoundCall(PhoneStrings.Call, null, () =>
        {
            // A number that DialableOf cannot read is dialled as stored.
            var dial = DialInput.DialableOf(c.Number) ?? c.Number;
            _shell.Dial(dial, c.Name, headers: _translate.HeadersFor(dial));
        }, MinKey);
        var row = new Grid { MinHeight = 56, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } }, Children = { info } };
        Grid.SetColumn(call, 1); row.Children.Add(call);
        // Clicking the row only puts the number in the box. Only the round button dials.
        return CallsView.Clickable(row, "dial_contact_hit_row", $"{c.Name}, {c.Number}", () => Fill(c.Number));
    }

    private void RenderExtras()
    {
        var v = _shell.View;
        var empty = _input.Text.Trim().Length == 0;
        _recent.Content = _favorites.Content = null;

        // Recents and favourites show only while the box is empty. Typing replaces them with
        // matches.
        if (empty && v.Visible(PhoneUiElement.Recent, true))
        {
            var recent = RecentNumbers()
                .Take(v.Setting(PhoneUiElement.Recent).Limit.GetValueOrDefault(5))
                .ToList();
            if (recent.Count > 0) _recent.Content = PhoneChips.Row(recent.Select(r =>
                PhoneChips.Suggestion(r.Name ?? r.Number, PhoneChips.Icon("history"), "dial_recent_" + r.Number, () => Fill(r.Number))));
        }

        if (empty && v.Visible(PhoneUiElement.Favorites, true))
        {
            var favorites = ColleagueOrderUi.Favorites(_shell, v.Setting(PhoneUiElement.Favorites).Limit);
            if (favorites.Count > 0) _favorites.Content = PhoneChips.Row(favorites.Select(f =>
            {
                var btn = PhoneChips.Suggestion(f.Name, Kit.PresenceDot(f.Presence), "dial_favorite_" + f.Extension, () => Fill(f.Extension));
                btn.ToolTip = $"{PhoneStrings.InternalNumber(f.Extension)} · {ColleagueRow.PresenceText(f)}"; btn.ContextMenu = ColleagueRow.MenuFor(_shell, f);
                return btn;
            }));
        }

        _recent.Visibility = _recent.Content == null ? Visibility.Collapsed : Visibility.Visible;
        _favorites.Visibility = _favorites.Content == null ? Visibility.Collapsed : Visibility.Visible;
        _secondaryScroll.ScrollToEnd();
    }

    /// <summary>Recently called numbers, each once: this session's calls (monitor
    /// entries left out), then the PBX call log.</summary>
    private IEnumerable<(string Number, string Name)> RecentNumbers()
    {
        // One set covers both sources. A number from this session's calls is not repeated from the
        // log, and the session entry's name is the one shown.
        var seen = new HashSet<string>();
        foreach (var r in _shell.Host.Engine?.Recent ?? Array.Empty<PhoneCallView>())
            if (!MonitorText.IsMonitorName(r.Name, SsText.T) && seen.Add(r.Number)) yield return (r.Number, r.Name!);
        foreach (var e in _shell.Data.Log?.Items ?? Array.Empty<PhonePbxLogEntry>())
        {
            // Without PeerNumber, the other side depends on direction: the called party for
            // outbound calls, the caller otherwise, taking the number before the extension.
            // Entries with neither are skipped.
            var n = e.PeerNumber ?? (e.Direction == "outbound" ? e.To.Number ?? e.To.Extension : e.From.Number ?? e.From.Extension);
            if (n != null && seen.Add(n)) yield return (n, e.PeerName ?? _shell.Data.NameOf(n));
        }
    }
}
