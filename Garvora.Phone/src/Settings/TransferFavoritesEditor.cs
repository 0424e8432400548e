/*
 * Edits a server-side list of transfer favorites. Rows come from the hub's favorites repository
 * and can be reordered with arrow buttons or a drag handle, removed, or added from the
 * organization directory or as external numbers. Each edit builds a complete new list through
 * TransferFavoritesLogic and hands it to CommitAsync, which saves it via the repository. The panel
 * rebuilds itself on every hub Changed event while loaded. The fields _adding, _focusKey and
 * _focusUp carry UI state across these rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Transfer;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using PhoneStrings = Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// Избранные для переадресации (серверная настройка): порядок строк, удаление и добавление строк.
/// </summary>
internal sealed class TransferFavoritesEditor : StackPanel
{
    /// <summary>
    /// In-process drag format whose payload is only the favorite's key; drags that carry other data
    /// get no drop effect.
    /// </summary>
    private static readonly DataFormat<string> DragFormat = DataFormat.CreateInProcessFormat<string>("garvora-phone/transfer-favorite");
    private readonly PhoneShell _shell;
    /// <summary>
    /// Whether the add choices are expanded; the add button toggles it, and it survives redraws.
    /// </summary>
    private bool _adding;
    /// <summary>
    /// Key of the row last moved with ▲ or ▼; CommitAsync clears it once the save finishes.
    /// </summary>
    private string? _focusKey;
    /// <summary>
    /// Direction of the last arrow move, true for up; it only matters while _focusKey is set.
    /// </summary>
    private bool _focusUp;

    public TransferFavoritesEditor(PhoneShell shell)
    {
        _shell = shell;
        this.TestId("settings.transferFavorites");
        // The Changed subscription lives only between Loaded and Unloaded, so a detached panel
        // stops redrawing; the refresh call is not awaited.
        Loaded += (_, _) =>
        {
            Hub.Changed += Render;
            Hub.RefreshFavoritesAsync();
        };
        Unloaded += (_, _) => Hub.Changed -= Render;
        // First draw before loading shows either the list already held by the hub or the loading
        // caption.
        Render();
    }

    /// <summary>
    /// Resolved from the shell on every access rather than cached.
    /// </summary>
    private XferHub Hub => XferHub.Of(_shell);

    private void Render()
    {
        // Every redraw discards all child controls, including focused buttons, which is why focus
        // is restored through _focusKey.
        Children.Clear();
        TransferFavoritesList? list = Hub.Favorites?.List;
        if (list is null)
        {
            Children.Add(Kit.Caption(UiStrings.Loading));
            return;
        }
        // Each row receives its index and the total count so it can decide which arrows are
        // enabled and whether to offer dragging.
        var rows = list.Items.Select((f, i) => Row(f, i, list.Items.Count) as Control).ToList();
        // An empty list shows no group, only the add button and the note.
        if (rows.Count > 0)
        {
            Children.Add(Kit.Group(null, rows));
        }
        Children.Add(AddButton(list));
        // A full list shows the maximum caption instead of the add choices, even while _adding is
        // true.
        if (list.Full)
        {
            Children.Add(Kit.Caption(PhoneStrings.XfMaxReached(list.Max), 4));
        }
        else if (_adding)
        {
            Children.Add(AddChoices(list));
        }
        Children.Add(Note());
    }

    private Grid Row(TransferFavorite f, int index, int count)
    {
        var row = new Grid
        {
            MinHeight = 56,
            Margin = new Thickness(16, 4, 8, 4),
            Background = Brushes.Transparent
        }.TestId("xfav-row-" + f.Key);
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = f.Disabled ? 0.55 : 1.0
        };
        text.Children.Add(Kit.Text(f.Title));
        text.Children.Add(Kit.Caption(f.External ? f.Target + " · " + PhoneStrings.XfExternalBadge : PhoneStrings.InternalNumber(f.Target)));
        if (f.Disabled)
        {
            text.Children.Add(Kit.Caption(PhoneStrings.XfExternalOff));
        }
        row.Children.Add(text);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Button up = Tool("▲", PhoneStrings.XfMoveUp + ": " + f.Title, "xfav-up-" + f.Key, () => Move(f, -1));
        Button down = Tool("▼", PhoneStrings.XfMoveDown + ": " + f.Title, "xfav-down-" + f.Key, () => Move(f, +1));
        up.IsEnabled = index > 0;
        down.IsEnabled = index < count - 1;
        tools.Children.Add(up);
        tools.Children.Add(down);
        tools.Children.Add(Tool("✕", PhoneStrings.XfRemove + ": " + f.Title, "xfav-remove-" + f.Key, () => Remove(f)));
        // Повторная отрисовка пересоздаёт кнопки, и фокус выпал бы. Поэтому он возвращается к строке, которую двигали:
        // на ▲ после подъёма (если строка не наверху) и всегда у низа списка, иначе на ▼ — на ту кнопку, что осталась доступна.
        if (_focusKey == f.Key)
        {
            // && binds tighter than ||. With 3 rows, moving up onto index 0 focuses ▼, because ▲
            // is disabled there. Moving down onto index 2 focuses ▲, because it is the last row.
            Button target = _focusUp && index > 0 || index == count - 1 ? up : down;
            // The new button is not in the visual tree yet, so focus waits for its Loaded event.
            target.Loaded += (_, _) => target.Focus();
        }
        // A single row has nothing to swap with, so it gets neither a handle nor a drop target.
        if (count > 1)
        {
            tools.Children.Add(Handle(f));
        }
        Grid.SetColumn(tools, 1);
        row.Children.Add(tools);
        if (count > 1)
        {
            AcceptDrop(row, f);
        }
        return row;
    }

    /// <summary>
    /// The glyph alone says nothing to a screen reader, so the name doubles as tooltip and
    /// accessible name.
    /// </summary>
    private static Button Tool(string glyph, string name, string testId, Action run)
    {
        Button button = Kit.TextButton(glyph, testId, run);
        button.MinWidth = 36;
        button.Padding = new Thickness(6, 2, 6, 2);
        button.VerticalContentAlignment = VerticalAlignment.Center;
        WpfCompat.set_ToolTip(button, (string?)name);
        AutomationProperties.SetName(button, name);
        return button;
    }

    private static TextBlock Handle(TransferFavorite f)
    {
        var handle = new TextBlock
        {
            Text = "≡",
            FontSize = 22,
            Width = 36,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.SizeNS
        };
        WpfCompat.set_ToolTip(handle, (string?)PhoneStrings.XfDragHandle);
        WpfCompat.SetResourceReference(handle, TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        AutomationProperties.SetName(handle, PhoneStrings.XfDragHandle);
        handle.PointerPressed += async (_, e) =>
        {
            // Строку таскают за ручку, а не за весь ряд; с клавиатуры порядок меняют кнопки ▲▼.
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
            {
                return;
            }
            // Marked handled so the press does not reach the row or other handlers.
            e.Handled = true;
            var data = new DataTransfer();
            // Only the key travels; the drop target finds both positions in the current list by
            // key.
            data.Add(DataTransferItem.Create(DragFormat, f.Key));
            await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);
        };
        return handle;
    }

    private void AcceptDrop(Grid grid, TransferFavorite f)
    {
        DragDrop.SetAllowDrop(grid, true);
        DragDrop.AddDragOverHandler(grid, (_, d) =>
        {
            // Sets the effect to Move only when the drag carries this editor's format.
            d.DragEffects = d.DataTransfer.Contains(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
            d.Handled = true;
        });
        DragDrop.AddDragEnterHandler(grid, (_, _) =>
            WpfCompat.SetResourceReference(grid, Panel.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush"));
        DragDrop.AddDragLeaveHandler(grid, (_, _) => grid.Background = Brushes.Transparent);
        DragDrop.AddDropHandler(grid, (_, d) =>
        {
            // Dropping also restores the normal background, the same as leaving.
            grid.Background = Brushes.Transparent;
            string? key = d.DataTransfer.TryGetValue(DragFormat);
            // A drop onto its own row, a drag without a key, or a list that is not loaded changes
            // nothing.
            if (key is null || key == f.Key || Items is not { } items)
            {
                return;
            }
            // MoveTo places the dragged key relative to the target row's key; the save is not
            // awaited.
            _ = CommitAsync(TransferFavoritesLogic.MoveTo(items, key, f.Key));
        });
    }

    /// <summary>
    /// Null until the repository and its list exist.
    /// </summary>
    private IReadOnlyList<TransferFavorite>? Items => Hub.Favorites?.List?.Items;

    /// <summary>▲ ▼: после перерисовки фокус возвращается к кнопке перемещённой строки (выставляется в Row).</summary>
    private void Move(TransferFavorite f, int delta)
    {
        if (Items is not { } items)
        {
            return;
        }
        // Set before saving so a redraw caused by the save can put focus back on this row.
        _focusKey = f.Key;
        _focusUp = delta < 0;
        _ = CommitAsync(TransferFavoritesLogic.MoveBy(items, f.Key, delta));
    }

    private void Remove(TransferFavorite f)
    {
        if (Items is { } items)
        {
            // Removal tracks no focus, because the row itself goes away.
            _ = CommitAsync(TransferFavoritesLogic.Remove(items, f.Key));
        }
    }

    /// <summary>Текст ошибки берётся по ответу шлюза (<see cref="TransferFavoritesLogic.ErrorKey"/>) и показывается
    /// уведомлением. После сохранения в любом исходе фокус к строке больше не привязан.</summary>
    private async Task CommitAsync(IReadOnlyList<TransferFavorite> next)
    {
        // Without a repository there is nothing to save into.
        TransferFavoritesRepo? repo = Hub.Favorites;
        if (repo is null)
        {
            return;
        }
        PhoneApiException? error = await repo.SaveAsync(next);
        // Queued on the control's dispatcher, so the field is reset on the UI thread whichever
        // thread the await resumed on.
        WpfCompat.BeginInvoke(Dispatcher, () => _focusKey = null);
        if (error is null)
        {
            return;
        }
        _shell.Host.Log.Warn("xfer", $"избранные для переадресации: {error.Status} {error.Code}");
        // The "max" placeholder falls back to 30 when the repository has no list.
        GarvoraToasts.Show(_shell, PhoneStrings.Table.Format(TransferFavoritesLogic.ErrorKey(error), ("max", repo.List?.Max ?? 30)));
    }

    // --- добавление: подбор из телефонной книги организации --------------------------------------------

    private Button AddButton(TransferFavoritesList list)
    {
        Button add = Kit.Button(PhoneStrings.XfAdd, primary: false, "xfav-add", () =>
        {
            // Toggles the choices and redraws at once, because Render reads _adding.
            _adding = !_adding;
            Render();
        });
        add.Margin = new Thickness(0, 12, 0, 0);
        // Disabled at capacity, matching the caption Render shows in that case.
        add.IsEnabled = !list.Full;
        return add;
    }

    private Border AddChoices(TransferFavoritesList list)
    {
        return Kit.Group(null, new[]
        {
            Kit.NavRow(PhoneStrings.XfAddColleague, null, "xfav-add-colleague", () => _ = PickFromDirectoryAsync("ext")),
            Kit.NavRow(PhoneStrings.XfAddGroup, null, "xfav-add-group", () => _ = PickFromDirectoryAsync("group")),
            list.ExternalAllowed ? Kit.NavRow(PhoneStrings.XfAddExternal, null, "xfav-add-external", () => _ = AddExternalAsync()) : null
        }, 8);
    }

    /// <summary>Подбор из списка организации (<see cref="PhoneData.Directory"/>): сама уже загружена, отдельного
    /// запроса на каждый поиск не нужно.</summary>
    private async Task PickFromDirectoryAsync(string kind)
    {
        // "group" selects group entries; any other kind, such as "ext", selects person entries.
        var entryKind = kind == "group" ? "group" : "person";
        // Skips the user's own entry and entries without an extension; a missing directory gives
        // an empty list.
        List<PhoneDirectoryEntry> entries = (_shell.Data.Directory?.Items ?? Array.Empty<PhoneDirectoryEntry>())
            .Where(d => d.Kind == entryKind && !d.Me && d.Extension.Length > 0)
            .ToList();
        var search = new WpfTextBox { FontSize = 16, MinHeight = 36 }.TestId("xfav-search").A11yName(PhoneStrings.NameOrExtension);
        var rows = new StackPanel();

        void Refill()
        {
            rows.Children.Clear();
            // Names match case-insensitively in the current culture and extensions match as exact
            // substrings, so "12" matches extension "1203".
            string q = search.Text.Trim();
            List<PhoneDirectoryEntry> shown = entries.Where(d => q.Length == 0
                || d.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || d.Extension.Contains(q, StringComparison.Ordinal)).ToList();
            if (shown.Count == 0)
            {
                // An empty query with no results means the directory has no candidates; otherwise
                // the search found nobody.
                rows.Children.Add(Kit.Caption(q.Length == 0 ? PhoneStrings.NoColleagues : PhoneStrings.NobodyFound, 12));
            }
            foreach (PhoneDirectoryEntry d in shown)
            {
                // Refill is passed down so a pick can redraw the list after saving.
                rows.Children.Add(PickRow(kind, d, Refill));
            }
        }

        search.TextChanged += (_, _) => Refill();
        Refill();
        var content = new StackPanel();
        content.Children.Add(search);
        content.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420, Margin = new Thickness(0, 8, 0, 0), Content = rows });
        var dialog = new GarvoraDialog { Title = kind == "group" ? PhoneStrings.XfAddGroup : PhoneStrings.XfAddColleague, Content = content, PrimaryText = PhoneStrings.Done, ShowSecondary = false }
            .TestId("xfav-picker");
        // The dialog's result is ignored; picks are saved as they are clicked, and Done only
        // closes it.
        await GarvoraDialogs.ShowAsync(_shell, dialog);
    }

    private Button PickRow(string kind, PhoneDirectoryEntry d, Action refill)
    {
        // Decided against the list as it stands when the row is built, so a redraw is needed to
        // reflect new additions.
        bool added = Items is { } items && TransferFavoritesLogic.Contains(items, kind, d.Extension);
        string name = d.Name.Length > 0 ? d.Name : d.Extension;
        var content = new StackPanel();
        content.Children.Add(Kit.Text(name));
        content.Children.Add(Kit.Caption(added ? PhoneStrings.XfAlreadyAdded : PhoneStrings.InternalNumber(d.Extension)));
        var pick = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
            MinHeight = 48,
            IsEnabled = !added && Hub.Favorites?.List?.Full != true
        }.TestId("xfav-pick-" + d.Extension).A11yName(added ? name + ", " + PhoneStrings.XfAlreadyAdded : name);
        pick.Click += async (_, _) =>
        {
            if (Items is not { } current)
            {
                return;
            }
            // The save starts first, then the rows redraw right away and once more after it
            // finishes, so they show the list after the save.
            Task saved = CommitAsync(current.Append(new TransferFavorite(kind, d.Extension, null, d.Name))
                .ToList());
            refill();
            await saved;
            refill();
        };
        return pick;
    }

    /// <summary>Внешний номер с подписью; кнопка добавления доступна, только когда номер и подпись годятся.</summary>
    private async Task AddExternalAsync()
    {
        var number = new WpfTextBox { FontSize = 16, MinHeight = 36 }.TestId("xfav-number").A11yName(PhoneStrings.XfNumber);
        var label = new WpfTextBox { FontSize = 16, MinHeight = 36, MaxLength = 60 }
            .TestId("xfav-label").A11yName(PhoneStrings.XfLabel);
        var content = new StackPanel();
        content.Children.Add(Kit.Text(PhoneStrings.XfNumber));
        content.Children.Add(number);
        content.Children.Add(Kit.Caption(PhoneStrings.XfNumberHint, 2));
        content.Children.Add(Kit.Text(PhoneStrings.XfLabel, top: 8));
        content.Children.Add(label);
        content.Children.Add(Kit.Caption(PhoneStrings.XfLabelHint, 2));
        // Starts disabled; Recheck enables it only when TransferFavoritesLogic.ExternalReady
        // accepts both fields.
        GarvoraDialog dialog = new GarvoraDialog { Title = PhoneStrings.XfAddExternal, Content = content, PrimaryText = PhoneStrings.XfAdd, IsPrimaryEnabled = false, PrimaryTestId = "xfav-external-add" }
            .TestId("xfav-external");
        void Recheck() => dialog.IsPrimaryEnabled = TransferFavoritesLogic.ExternalReady(number.Text, label.Text);
        number.TextChanged += (_, _) => Recheck();
        label.TextChanged += (_, _) => Recheck();
        number.Loaded += (_, _) => number.Focus();
        // A cancelled dialog adds nothing.
        if (!await GarvoraDialogs.ShowAsync(_shell, dialog))
        {
            return;
        }
        // The list may have become unavailable while the dialog was open.
        if (Items is not { } current)
        {
            return;
        }
        // The number is normalized by CleanNumber and the label trimmed before the entry is
        // appended as kind "external".
        await CommitAsync(current.Append(new TransferFavorite("external", TransferFavoritesLogic.CleanNumber(number.Text), label.Text.Trim(), null))
            .ToList());
    }

    /// <summary>
    /// Added last on every redraw, below the rows and the add controls.
    /// </summary>
    private static Control Note()
    {
        return Kit.Caption(PhoneStrings.XfSeparateNote, 12).TestId("xfav-note");
    }
}
