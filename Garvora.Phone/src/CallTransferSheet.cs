using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Strings;
using Garvora.Phone.Transfer;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.Ui.Tasks;
using Garvora.UI.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Garvora.Phone.Ui;

/// <summary>
/// The Transfer screen: an optional note, saved favorites, a search box over the directory, a
/// "Dial a number" row and the people list. When <paramref name="addTitle"/> is given it only
/// picks one person.
///
/// <para><b>Favorites</b>: a row for each saved favorite (<see cref="TransferFavoritesRepo"/>),
/// edited in <see cref="TransferFavoritesEditor"/>. Under deflection only extension favorites are
/// shown unless any target is allowed.</para>
///
/// <para><b>Transfer now</b> from a list row is not instant: it shows who is being handed over with
/// a draining bar and a Cancel; only when the bar empties (<see cref="UndoMs"/>) does the
/// transfer fire.</para>
/// </summary>
internal sealed class CallTransferSheet : UserControl
{
    /// <summary>The window that opens before an actual blind transfer commits.</summary>
    public const int UndoMs = 3000;

    private const string NoteId = "transfer.note";

    private readonly PhoneShell _shell;
    private readonly string _caller;
    private readonly string? _addTitle;
    private readonly Action<string, string?> _talkFirst;
    private readonly Action<string, string?> _transferNow;
    private readonly Action _close;
    private readonly bool _deflect;
    private readonly bool _deflectAny;

    /// <summary>Picker mode: one pick is the answer, there is no transfer to perform.</summary>
    public bool IsAdd => _addTitle != null;

    private readonly StackPanel _body = new();
    private readonly WpfTextBox _search = new() { FontSize = 16, MinHeight = 36 };
    private readonly StackPanel _favorites = new();
    private readonly StackPanel _list = new();
    private readonly XferHub _hub;
    private readonly Func<TransferNoteDraft, Task>? _sendNote;
    private readonly WpfTextBox _noteText = new() { MaxLength = 120, MinHeight = 32 };
    private readonly WrapPanel _noteChips = new() { Margin = new Thickness(0, 4, 0, 4) };
    private Control? _noteBlock;
    private string? _notePreset;
    private DispatcherTimer? _undo;

    public CallTransferSheet(PhoneShell shell, string caller, Action<string, string?> talkFirst,
        Action<string, string?> transferNow, Action close, string? addTitle = null, bool deflect = false,
        bool deflectAny = false, Func<TransferNoteDraft, Task>? sendNote = null)
    {
        _deflect = deflect;
        // Any-target deflection is only possible while deflecting.
        _deflectAny = deflect && deflectAny;
        _shell = shell;
        _hub = XferHub.Of(shell);
        _caller = caller;
        _addTitle = addTitle;
        // A note can be sent only on a real transfer, never in picker mode or deflection.
        _sendNote = addTitle == null && !deflect ? sendNote : null;
        // Outside picker mode and deflection both actions first send the note and then hand the
        // call on. The returned task is not awaited, so the action returns at once and the
        // hand-off follows after the note wait.
        _talkFirst = _sendNote == null ? talkFirst : (n, nm) => WithNoteAsync(talkFirst, n, nm);
        _transferNow = _sendNote == null ? transferNow : (n, nm) => WithNoteAsync(transferNow, n, nm);
        _close = close;
        this.TestId("transfer_sheet");
        _search.TestId("transfer_search").A11yName(PhoneStrings.NameOrExtension);
        _search.TextChanged += (_, _) => RenderList();

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(16, 12, 20, 16), Child = _body },
        };
        // Handlers are attached on Loaded and removed on Unloaded, so a detached sheet holds no
        // subscriptions. The favorites refresh is not awaited; its result arrives through
        // _hub.Changed.
        Loaded += (_, _) =>
        {
            _shell.Data.Changed += RenderList;
            _hub.Changed += RenderList;
            _hub.RefreshFavoritesAsync();
        };
        Unloaded += (_, _) =>
        {
            _shell.Data.Changed -= RenderList;
            _hub.Changed -= RenderList;
            // Stopping the timer here means a pending transfer never fires after the sheet has
            // left the tree.
            StopUndo();
        };
        ShowList();
    }

    /// <summary>Test seam: choose the blind-transfer path by number alone.</summary>
    internal void TransferNowForTests(string number) => _transferNow(number, null);

    // --- header ---

    /// <summary>Clears the panel and writes the shared heading (the picker title falls back to
    /// "Who should take this one?"); the caller line is omitted when empty.</summary>
    private void Head()
    {
        // Clearing the body detaches _list, and RenderList then returns early. Data and hub
        // changes therefore do not redraw the list while the editor, manual, picked or pending
        // screen is shown.
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(_addTitle ?? PhoneStrings.TransferWho, "Garvora.Text.Title"));
        if (_caller.Length > 0) _body.Children.Add(Kit.Caption(PhoneStrings.TransferCaller(_caller)));
    }

    // --- browse mode ---

    private void ShowList()
    {
        StopUndo();
        Head();
        // The same note block is reused, so the typed text and chosen preset survive a trip to
        // another screen and back.
        if (NoteBlock() is { } note) _body.Children.Add(note);
        _body.Children.Add(_favorites);
        _body.Children.Add(Kit.Caption(PhoneStrings.NameOrExtension, 8));
        _body.Children.Add(_search);
        if (!_deflect || _deflectAny)
        {
            var dial = Kit.NavRow(PhoneStrings.TransferDialNumber, null, "transfer_dial_number", ShowManual);
            dial.Margin = new Thickness(0, 6, 0, 6);
            _body.Children.Add(dial);
        }
        _body.Children.Add(_list);
        _body.Children.Add(CancelButton());
        RenderList();
        // Focus is posted at Input priority so it runs after the new controls are attached.
        WpfCompat.BeginInvoke(Dispatcher, DispatcherPriority.Input, () => { _search.Focus(); });
    }

    /// <summary>The optional note above the list: preset chips plus free text. Built once and
    /// reused; null when no note can be sent.</summary>
    private Control? NoteBlock()
    {
        if (_sendNote == null) return null;           // picker mode or deflection
        if (_noteBlock != null)
        {
            // Detach from the previous body before it is added again.
            (_noteBlock.Parent as Avalonia.Controls.Panel)?.Children.Remove(_noteBlock);
            return _noteBlock;
        }
        var column = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
        column.Children.Add(Kit.Label(PhoneStrings.IncNoteTitle));
        RenderNoteChips();
        column.Children.Add(_noteChips);
        _noteText.TestId("transfer_note_text").A11yName(PhoneStrings.IncNoteHint);
        ToolTip.SetTip(_noteText, PhoneStrings.IncNoteHint);
        column.Children.Add(_noteText);
        column.Children.Add(Kit.Caption(PhoneStrings.IncNoteHint, 2));
        AutomationProperties.SetName(column, PhoneStrings.IncNoteTitle);
        // The block is cached here and returned on later calls.
        return _noteBlock = column.TestId(NoteId);
    }

    private void RenderNoteChips()
    {
        _noteChips.Children.Clear();
        foreach (var chip in TransferNoteDraft.Chips)
        {
            var selected = _notePreset == chip.Id;
            var b = new ToggleButton
            {
                Content = PhoneStrings.Table.Get(chip.Key), IsChecked = selected,
                Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 3, 10, 3),
            };
            b.TestId("transfer_note_chip_" + chip.Id)
                .Click += (_, _) => { _notePreset = _notePreset == chip.Id ? null : chip.Id; RenderNoteChips(); };
            _noteChips.Children.Add(b);
        }
    }

    private async Task WithNoteAsync(Action<string, string?> act, string number, string? name)
    {
        var note = TransferNoteDraft.Of(_notePreset, _noteText.Text, CallsHub.Texts);
        if (_sendNote is { } send && !note.Empty)
        {
            // Wait for the note at most 1.5 s; a failure shows a toast. The call is handed on
            // either way.
            try
            {
                var sending = send(note);
                // If the note finishes within 1500 ms it is awaited, so a failure reaches the
                // catch and shows the toast. If the delay wins, the call is handed on while the
                // send keeps running.
                if (await Task.WhenAny(sending, Task.Delay(1500)) == sending) await sending;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                GarvoraToasts.Show(this, PhoneStrings.IncNoteFailed);
            }
        }
        act(number, name);
    }

    private void RenderList()
    {
        if (_list.Parent == null) return;   // not shown yet — Head() adds the list after this call
        RenderFavorites();
        _list.Children.Clear();
        var d = _shell.Data.Directory;
        // The caption appears only when a loaded directory reports it is not live. A null
        // directory shows nothing.
        if (d?.Live is false) _list.Children.Add(Kit.Caption(PhoneStrings.UpdatingStatuses, 4));
        // Names match case-insensitively in the current culture, while extensions match exactly.
        var q = _search.Text.Trim();
        var entries = (d?.Items ?? []).Where(e => !e.Me && e.Kind != "bot")
            // Deflection: only people, and groups too when any target is allowed.
            .Where(e => !_deflect || e.Kind == "person" || (_deflectAny && e.Kind == "group"))
            .Where(e => q.Length == 0
                || e.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || e.Extension.Contains(q, StringComparison.Ordinal))
            .OrderBy(e => e.Kind == "person" ? 0 : 1);
        foreach (var e in entries) _list.Children.Add(Row(e));
        // With no directory loaded, no empty-state caption is shown.
        if (!entries.Any() && d != null)
            _list.Children.Add(Kit.Caption(q.Length == 0 ? PhoneStrings.NoColleagues : PhoneStrings.NobodyFound, 12));
    }

    /// <summary>The saved-favorites slot above the full list: one row per favorite the user kept,
    /// filtered by the search text. The header opens the editor; an empty list shows a row that
    /// opens it too.</summary>
    private void RenderFavorites()
    {
        _favorites.Children.Clear();
        // Favorites that are hidden or not yet loaded leave the slot empty.
        if (_hub.Favorites is not { Hidden: false, List: { } list }) return;
        var favorites = TransferFavoritesLogic.Shown(list.Items, _search.Text)
            // Deflection: only extension favorites, unless any target is allowed.
            .Where(f => !_deflect || _deflectAny || f.Kind == "ext")
            .ToList();
        // A search that matches no favorite hides the whole slot, header included. An empty search
        // still shows the row that opens the editor.
        if (favorites.Count == 0 && _search.Text.Trim().Length > 0) return;
        var header = new DockPanel { Margin = new Thickness(0, 8, 0, 2) };
        var configure = Kit.TextButton(PhoneStrings.XfConfigure, "xfav-configure", ShowEditor);
        configure.MinHeight = 0;    // match the compact caption header
        DockPanel.SetDock(configure, Dock.Right);
        header.Children.Add(configure);
        var title = Kit.Label(PhoneStrings.XfTitle);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        var panel = new StackPanel();
        panel.Children.Add(header);
        if (favorites.Count == 0)
            panel.Children.Add(Kit.NavRow(PhoneStrings.XfEmpty, null, "xfav-empty", ShowEditor));
        foreach (var f in favorites)
            panel.Children.Add(FavoriteRow(f));
        _favorites.Children.Add(Garvora.Phone.Ui.Tasks.TaskGroup.Of(panel, FavoritesId, PhoneStrings.XfTitle));
    }

    private const string FavoritesId = "call.transferFavorites";

    /// <summary>The one place to edit favorites — opened from the header's Configure and from the
    /// empty list.</summary>
    private void ShowEditor()
    {
        StopUndo();
        Head();
        _body.Children.Add(new TransferFavoritesEditor(_shell));
        _body.Children.Add(BackButton());
    }

    /// <summary>A favorite as a target row: an internal one is matched to its directory entry for
    /// presence and gets the Transfer now / Talk first actions; an external one shows a badge and
    /// no actions.</summary>
    private Control FavoriteRow(TransferFavorite f)
    {
        // An internal favorite takes the first directory entry with the same extension. With no
        // match there is no presence and it is never marked busy.
        var entry = f.External ? null : _shell.Data.Directory?.Items
            .FirstOrDefault(x => x.Extension == f.Target);
        var pick = new Pick(f.Target, f.Title, IsBusy(entry),
            Entry: entry, External: f.External);
        var number = f.External
            ? $"{f.Target} · {PhoneStrings.XfExternalBadge}"
            : PhoneStrings.InternalNumber(f.Target);
        return TargetRow(pick, f.Title, number, entry, $"xfav-target-{f.Key}", $"xfav-now-{f.Key}",
            $"xfav-ask-{f.Key}", hasActions: !f.External && !_deflect);
    }

    /// <summary>
    /// A null InCall counts as not busy.
    /// </summary>
    private static bool IsBusy(PhoneDirectoryEntry? d) => d is not null
        && (d.Presence == "talking" || d.InCall == true);

    private Control Row(PhoneDirectoryEntry d)
        => TargetRow(new Pick(d.Extension, d.Name, IsBusy(d), Entry: d), d.Name.Length > 0 ? d.Name : d.Extension,
            PhoneStrings.InternalNumber(d.Extension), d, "transfer_target_" + d.Extension,
            "transfer_now_" + d.Extension, "transfer_ask_" + d.Extension);

    private Control TargetRow(Pick pick, string who, string number, PhoneDirectoryEntry? d, string targetId,
        string nowId, string askId, bool hasActions = true)
    {
        var busy = pick.Busy;
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2), MinHeight = 56 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Busy marker: a bold name and a red edge on the row.
        var nameText = Kit.Text(who, "Garvora.Text.Body");
        if (busy) nameText.FontWeight = FontWeights.SemiBold;
        copy.Children.Add(nameText);
        copy.Children.Add(Kit.Caption(number));
        if (d is not null)
        {
            var l = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            l.Children.Add(Kit.PresenceDot(d.Presence));
            l.Children.Add(Kit.Caption(ColleagueRow.PresenceText(d)));
            copy.Children.Add(l);
        }
        var target = new Button
        {
            Content = copy, Background = Brushes.Transparent, BorderThickness = new Thickness(busy ? 4 : 0, 0, 0, 0),
            BorderBrush = Kit.Red, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 4, 8, 4),
        };
        target.TestId(targetId).A11yName(d is not null ? $"{who}, {ColleagueRow.PresenceText(d)}" : who)
            .Click += (_, _) => Choose(pick);
        grid.Children.Add(target);
        // Row actions exist only for a real transfer outside deflection.
        if (_addTitle == null && hasActions && !_deflect)
        {
            // Short button labels; the accessible names carry the person.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Transfer now from a row goes through the countdown, while Talk first acts
            // immediately.
            var now = Kit.Button(PhoneStrings.TrNow, false, nowId, () => ShowPending(pick));
            now.A11yName($"{PhoneStrings.TransferNow}: {who}");
            var later = Kit.Button(PhoneStrings.TrAsk, true, askId, () => _talkFirst(pick.Number, pick.Name));
            later.A11yName($"{PhoneStrings.TalkFirst}: {who}");
            later.Margin = new Thickness(6, 0, 0, 0);
            actions.Children.Add(now);
            actions.Children.Add(later);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
        }
        return grid;
    }

    /// <summary>A tap on a target: in picker mode it is the answer; under deflection a directory
    /// target goes to the undo window; otherwise the picked screen offers the actions.</summary>
    private void Choose(Pick pick)
    {
        // In picker mode _talkFirst carries the chosen person back, and no transfer happens.
        if (_addTitle != null) { _talkFirst(pick.Number, pick.Name); return; }
        // Directory targets under deflection skip the picked screen and go straight to the
        // countdown. Typed and external targets go to ShowPicked, where Transfer now fires at
        // once.
        if (_deflect && !pick.Typed && !pick.External) { ShowPending(pick); return; }
        ShowPicked(pick);
    }

    private void ShowManual()
    {
        StopUndo();
        Head();
        var number = new WpfTextBox { FontSize = 20, MinHeight = 40, Margin = new Thickness(0, 8, 0, 0) };
        number.TestId("transfer_number").A11yName(PhoneStrings.Number);
        _body.Children.Add(Kit.Caption(PhoneStrings.Number, 8));
        _body.Children.Add(number);
        var go = Kit.Button(PhoneStrings.Transfer, true, "transfer_number_pick", () =>
        {
            // Normalise the display mask before validating: spaces, dashes and brackets are not a
            // recipient. An asterisk code or plus-prefixed external number survives untouched.
            var value = new string(number.Text.Where(c => char.IsAsciiDigit(c) || "+*#".Contains(c)).ToArray());
            // Input that holds no kept character does nothing, even though the button was enabled
            // by the untrimmed text.
            if (value.Length > 0) Choose(new Pick(value, null, false, true));
        });
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        go.MinHeight = 44;
        go.Margin = new Thickness(0, 8, 0, 0);
        go.IsEnabled = false;
        // The button stays disabled until something other than whitespace is typed.
        number.TextChanged += (_, _) => go.IsEnabled = number.Text.Trim().Length > 0;
        number.KeyDown += (_, e) =>
        {
            // Enter confirms, and is marked handled so it goes no further.
            if (e.Key != Avalonia.Input.Key.Return || !go.IsEnabled) return;
            e.Handled = true;
            go.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        _body.Children.Add(go);
        _body.Children.Add(BackButton());
        _body.Children.Add(CancelButton());
        WpfCompat.BeginInvoke(Dispatcher, DispatcherPriority.Input, () => { number.Focus(); });
    }

    /// <summary>The selection screen: the picked target, an external-number check, a busy note with
    /// an optional reminder, then Talk first / Transfer now (only Transfer now under deflection).
    /// Transfer now here fires at once.</summary>
    private void ShowPicked(Pick p)
    {
        StopUndo();
        Head();
        var who = p.Name is { Length: > 0 } ? $"{p.Name} · {p.Number}" : p.Number;
        _body.Children.Add(Kit.Text(who, p.Typed || p.External ? "Garvora.Text.Headline" : "Garvora.Text.Title", 12).TestId("transfer_picked"));
        // The warning shows for an external favorite or a typed number that SaveContactLogic
        // classifies as external.
        if (p.External || (p.Typed && SaveContactLogic.ExternalNumber(p.Number) != null))
        {
            var ext = Kit.Text(PhoneStrings.TrExternalCheck, "Garvora.Text.Body", 4);
            ext.Foreground = Kit.Red;
            _body.Children.Add(ext.TestId("transfer_external_check"));
        }
        if (p.Busy)
        {
            _body.Children.Add(Kit.Text(PhoneStrings.ColleagueBusyTransfer(p.Name ?? p.Number), "Garvora.Text.Body", 6));
            // A reminder is offered only when a directory entry is known and RemindLaterUi
            // provides a button.
            if (p.Entry is { } pe && RemindLaterUi.Button(_shell, pe) is { } reminder) _body.Children.Add(reminder);
        }
        var now = Kit.Button(PhoneStrings.TransferNow, _deflect, "transfer_now", () => _transferNow(p.Number, p.Name));
        // Under deflection Transfer now is the only action.
        Control[] actions = _deflect ? [now] : [Kit.Button(PhoneStrings.TalkFirst, true, "transfer_talk_first", () => _talkFirst(p.Number, p.Name)), now];
        foreach (var b in actions)
        {
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.MinHeight = 48;
            b.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(b);
        }
        _body.Children.Add(BackButton());
        _body.Children.Add(CancelButton());
    }

    // --- the undo window (see the class summary) ---

    /// <summary>The point of no return, made visible: who is being handed over, how long to cancel,
    /// and a Cancel that returns to the list. The headline is announced assertively.</summary>
    private void ShowPending(Pick p)
    {
        // Every screen entry stops the previous timer, so at most one countdown runs.
        StopUndo();
        Head();
        var card = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        card.TestId("transfer_pending");
        var line = Kit.Text(PhoneStrings.TrSending(p.Name ?? p.Number), "Garvora.Text.Headline");
        line.SetValue(AutomationProperties.LiveSettingProperty, AutomationLiveSetting.Assertive);
        card.Children.Add(line);
        if (p.Name != null) card.Children.Add(Kit.Text(PhoneStrings.InternalNumber(p.Number), "Garvora.Text.Section", 4));
        if (p.Busy) card.Children.Add(Kit.Text(PhoneStrings.ColleagueBusyTransfer(p.Name ?? p.Number), "Garvora.Text.Body", 6));
        // The bar counts in milliseconds, running from 0 to UndoMs.
        var bar = new ProgressBar { Minimum = 0, Maximum = UndoMs, Height = 6, Margin = new Thickness(0, 12, 0, 0) };
        card.Children.Add(bar);
        var hint = Kit.Caption(PhoneStrings.TrUndoHint(UndoMs / 1000), 8);
        card.Children.Add(hint);
        // Cancel returns to the list, and ShowList stops the timer.
        var cancel = Kit.Button(PhoneStrings.Cancel, true, "transfer_undo", ShowList);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        cancel.MinHeight = 52;
        cancel.Margin = new Thickness(0, 12, 0, 0);
        card.Children.Add(cancel);
        _body.Children.Add(card);

        // Elapsed time comes from the clock, not from counting ticks, so late or skipped ticks
        // cannot stretch the window beyond UndoMs.
        var started = DateTime.UtcNow;
        _undo = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _undo.Tick += (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - started).TotalMilliseconds;
            bar.Value = Math.Min(UndoMs, elapsed);
            // Seconds left are rounded up and never shown below 1. For example, 2100 ms elapsed
            // leaves 900 ms, shown as 1, and a fresh start shows 3.
            hint.Text = PhoneStrings.TrUndoHint(Math.Max(1, (int)Math.Ceiling((UndoMs - elapsed) / 1000)));
            if (elapsed < UndoMs) return;
            // The timer stops before the transfer so a later tick cannot fire it a second time.
            StopUndo();
            _transferNow(p.Number, p.Name);
        };
        _undo.Start();
        // Focus the way out; the timer runs regardless.
        WpfCompat.BeginInvoke(Dispatcher, DispatcherPriority.Input, () => { cancel.Focus(); });
    }

    /// <summary>
    /// Nulling the field makes repeated calls harmless.
    /// </summary>
    private void StopUndo()
    {
        _undo?.Stop();
        _undo = null;
    }

    private Button BackButton() => Kit.TextButton(PhoneStrings.Back, "transfer_back", ShowList);

    private Button CancelButton()
    {
        // The countdown is stopped before closing so no transfer fires afterwards.
        var cancel = Kit.TextButton(PhoneStrings.Cancel, "transfer_cancel", () => { StopUndo(); _close(); });
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        cancel.Margin = new Thickness(0, 8, 0, 0);
        return cancel;
    }

    /// <summary>One target the picker commits to: a number with an optional name, whether it is
    /// busy, typed by hand or external, and its directory entry if known.</summary>
    private sealed record Pick(string Number, string? Name, bool Busy, bool Typed = false,
        PhoneDirectoryEntry? Entry = null, bool External = false);
}
