/*
 * Shows and edits this phone's own set of ring signals. The set can be one signal for every call
 * kind or one signal per kind, and each choice can be played before it is picked. Render rebuilds
 * the whole body from `_host.Rings.Current` plus the dialog's own fields (`_loading`, `_saving`,
 * `_message`, `_oneForAll`, `_picking`, `_playing`, `_previewFailed`), and each handler changes
 * those fields and then calls Render. LoadAsync refreshes the state from the server, and picking a
 * row in the picker screen closes it and hands the value to ChooseAsync, which saves the new set.
 * Playback goes through the nested PreviewPlayer, which keeps at most one clip and reports its end
 * on the UI thread.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using GroupBox = Garvora.Phone.Compat.GroupBox;
using Garvora.Phone.Platform;
using Garvora.Phone.Ring.Signals;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Ring;
using Garvora.UI.Controls;
using Garvora.Voip;
using System.Linq;
using CoreLog = Garvora.Core.Support.CoreLogExtensions;

namespace Garvora.Phone.Ui.Settings;

/// <summary>Cобственный набор сигналов звонков на этом телефоне: «у всех / по типу» + экран выбора из каталога.</summary>
public sealed class MyRingSignalsDialog : GarvoraDialog
{
    private readonly PhoneHost _host;
    private readonly StackPanel _body;
    private readonly PreviewPlayer _player = new();
    /// <summary>
    /// While set, these flags make Render add a progress bar; `_saving` also disables the signal
    /// rows.
    /// </summary>
    private bool _loading;
    private bool _saving;
    /// <summary>
    /// Error text that Render shows at the top; LoadAsync and ChooseAsync clear it before they
    /// start work.
    /// </summary>
    private string? _message;
    /// <summary>Показанный режим; <c>null</c> — по набору: единый, если все ключи равны.</summary>
    private bool? _oneForAll;
    /// <summary>Экран выбора: ключ набора; <c>null</c> — основной.</summary>
    private string? _picking;
    /// <summary>id, что сейчас прослушивается.</summary>
    private string? _playing;
    /// <summary>
    /// Set when a preview could not start; Render shows a note in the picker for it, and opening a
    /// row's picker clears it.
    /// </summary>
    private bool _previewFailed;

    /// <summary>
    /// The constructor builds only the fixed shell; everything inside `_body` is recreated by
    /// Render on each state change.
    /// </summary>
    public MyRingSignalsDialog(PhoneHost host)
    {
        _host = host;
        Title = PhoneStrings.RsMySignalsTitle;
        PrimaryText = PhoneStrings.RsClose;
        ShowSecondary = false;
        _body = new StackPanel { MinWidth = 340 };
        _body.TestId("my_ring_signals");
        Content = new ScrollViewer { MaxHeight = 600, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body };
        // Render runs before the awaited refresh, so the caption and notes appear at once; the
        // subscription made here is undone in Unloaded.
        Loaded += async (_, _) =>
        {
            // Выбор применится у открытого диалога: подписка — слушателю, не обновлению
            _host.Rings.Changed += OnRingsChanged;
            Render();
            await LoadAsync();
        };
        // Stopping the player here keeps a preview from playing on after the dialog is gone.
        Unloaded += (_, _) => { _host.Rings.Changed -= OnRingsChanged; _player.Stop(); };
        // Esc закрывает только экран выбора, не весь диалог
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Escape && _picking != null) { ClosePicker(); e.Handled = true; } }, RoutingStrategies.Bubble, handledEventsToo: false);
    }

    // Изменился набор — перерисуем
    private void OnRingsChanged()
    {
        // Render is queued through the dialog's dispatcher rather than called directly, so it runs
        // on the UI thread whichever thread raised Changed.
        WpfCompat.BeginInvoke(Dispatcher, () => Render());
    }

    private async Task LoadAsync()
    {
        // With no account there is nothing to load, and Render then shows only the no-place note.
        if (_host.Connector.Account == null) return;
        _loading = true;
        _message = null;
        Render();
        // Only API and IO errors are caught and turned into RsLoadFailed; other exception types
        // are not handled here.
        try { await _host.Rings.RefreshAsync(true); }
        catch (Exception e) when (e is PhoneApiException or IOException) { CoreLog.Warn(_host.Log, "ring", "«Сигналы моих звонков»: " + e.Message); _message = PhoneStrings.RsLoadFailed; }
        // `_loading` is reset after the catch, so on a caught failure the progress bar disappears
        // while the error message stays.
        _loading = false;
        Render();
    }

    private async Task ChooseAsync(string setKey, string? value, bool oneForAll)
    {
        var own = _host.Rings.Current?.RingSignals;
        // NextSet builds the set that the pick would produce; if SameSet finds it equal to the
        // current one, nothing is sent.
        var next = RingPick.NextSet(own, setKey, value, oneForAll);
        if (RingPick.SameSet(next, own)) return; // то же значение: без лишнего обращения к АТС
        // This Render shows the progress bar and disables the rows, because `changeable` requires
        // `!_saving`.
        _saving = true;
        _message = null;
        Render();
        PhoneApiException? fail = null;
        bool ioFailed = false;
        try
        {
            await _host.Rings.SetMineAsync(next);
            CoreLog.Info(_host.Log, "ring", "свой набор сигналов: " + (next == null ? "снят" : string.Join(",", next.Select(kv => kv.Key + "=" + kv.Value))));
        }
        catch (PhoneApiException e)
        {
            fail = e;
            CoreLog.Warn(_host.Log, "ring", $"свой набор сигналов: {e.Status} {e.Code}");
        }
        catch (IOException e)
        {
            ioFailed = true;
            CoreLog.Warn(_host.Log, "ring", "свой набор сигналов: " + e.Message);
        }
        _saving = false;
        // A 403 status wins over any code; otherwise the code picks the text. For example, status
        // 409 with code "rev_conflict" gives RsConflict, and an unknown code gives RsSaveFailed.
        // On an IO failure `fail` is null, so the next line sets the message instead.
        _message = fail == null
            ? null
            : fail.Status == 403 ? PhoneStrings.RsCantChange
            : fail.Code switch
            {
                "rev_conflict" => PhoneStrings.RsConflict,
                "ring_signal_unknown" => PhoneStrings.RsErrUnknown,
                _ => PhoneStrings.RsSaveFailed,
            };
        if (ioFailed) _message = PhoneStrings.RsSaveFailed;
        Render();
        // A reload happens only when the server state may differ from what is shown: 403, a
        // revision conflict or an unknown signal. A plain save failure keeps the shown state.
        bool needRefresh = fail is { Status: 403 } or { Code: "rev_conflict" or "ring_signal_unknown" };
        if (needRefresh) await LoadAsync();
    }

    private void Render()
    {
        // The body is cleared and rebuilt in full, so every control and handler below is new on
        // each call.
        _body.Children.Clear();
        _body.Children.Add(Kit.Caption(PhoneStrings.RsMySignalsHint));
        if (_host.Connector.Account == null) { _body.Children.Add(Note(PhoneStrings.RsNoPlace)); return; }
        if (!_host.Prefs.PbxRingSignals) _body.Children.Add(Note(PhoneStrings.WinRsSignalsOff));
        var state = _host.Rings.Current;
        if (_message is { } msg)
        {
            _body.Children.Add(Note(msg, error: true));
            // Retry appears only when there is no state yet; with a state, the main content stays
            // usable below the error.
            if (state == null) _body.Children.Add(Kit.Button(PhoneStrings.RsRetry, false, "ring_retry", () => _ = LoadAsync()));
        }
        if (state == null)
        {
            if (_loading) _body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) });
            return;
        }
        if (!state.FeatureReady) _body.Children.Add(Note(PhoneStrings.RsNeedsUpdate));
        if (!state.CanChange) _body.Children.Add(Note(PhoneStrings.RsCantChange).TestId("ring_owner_required"));
        if (state.AppOverride == "pbx") _body.Children.Add(Note(PhoneStrings.RsAppOverridePbx));

        var own = state.RingSignals ?? new Dictionary<string, string>();
        // `_oneForAll` is derived from the set only while it is null, and it is then kept, so a
        // mode the user switched to survives later renders and refreshes.
        bool oneForAll = _oneForAll ?? (_oneForAll = !RingPick.IsByKind(own)).Value;
        // The picker screen replaces the main screen; nothing below is drawn while a key is being
        // picked.
        if (_picking is { } key)
        {
            RenderPicker(state, own, key, oneForAll);
            return;
        }
        // Переключения и строки — только владельцу этого телефона: чужой АТС не меняется
        bool changeable = state.CanChange && !_saving;
        if (state.CanChange)
            _body.Children.Add(Kit.Segmented(
                new[] { true, false },
                oneForAll,
                one => one ? PhoneStrings.RsModeOne : PhoneStrings.RsModeByKind,
                one =>
                {
                    // Choosing the shown mode again does nothing. Switching mode only changes the
                    // view; nothing is saved until a signal is picked, and that pick carries the
                    // mode into NextSet.
                    if (_oneForAll == one) return;
                    _oneForAll = one;
                    Render();
                },
                group: "ring-mode").TestId("ring_mode"));
        var rows = new StackPanel();
        // Single mode shows one row keyed "all"; without an "all" entry it reads as inheriting the
        // by-kind setup.
        if (oneForAll)
            rows.Children.Add(SignalRow(PhoneStrings.RsAllLabel, null,
                own.TryGetValue("all", out var v0) ? TitleOf(v0, state) : PhoneStrings.RsInherit(PhoneStrings.RsModeByKind.ToLowerInvariant()),
                changeable, "ring_row_all", "all"));
        else
            foreach (var kind in PbxRing.Kinds)
            {
                // A kind without its own entry shows the "all" entry. For example, with the set
                // {all=a}, every kind row shows a's title; with neither entry, the row names what
                // the kind inherits.
                var value = own.GetValueOrDefault(kind) ?? own.GetValueOrDefault("all");
                rows.Children.Add(SignalRow(IncomingRingTone.KindName(kind) ?? kind, IncomingRingTone.KindHint(kind),
                    value != null ? TitleOf(value, state) : PhoneStrings.RsInherit(InheritWhat(state.InheritedOrEmpty.GetValueOrDefault(kind), state)),
                    changeable, "ring_row_" + kind, kind));
            }
        _body.Children.Add(Kit.Card(rows));
        // Фактически разрешённый набор; чей это — смотри строки выше
        var eff = new StackPanel();
        // Only kinds present in EffectiveOrEmpty are listed, and a source note is added only when
        // SourceText knows the source; with no kinds, the whole card is left out.
        foreach (var kind in PbxRing.Kinds)
            if (state.EffectiveOrEmpty.TryGetValue(kind, out var e))
            {
                var src = SourceText(e.Source);
                eff.Children.Add(Kit.Text(IncomingRingTone.KindName(kind) + ": " + TitleOf(e.Signal, state) + (src == null ? "" : " · " + src), "Garvora.Text.Body").TestId("ring_effective_" + kind));
            }
        if (eff.Children.Count > 0) _body.Children.Add(Group(Kit.Card(eff), "ring_effective"));
        if (_saving || _loading) _body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) });
    }

    /// <summary>Строка значения набора; нажатие ведёт на экран выбора.</summary>
    private Button SignalRow(string title, string? hint, string value, bool enabled, string testId, string setKey)
    {
        var head = new StackPanel();
        head.Children.Add(Kit.Text(title, "Garvora.Text.Body"));
        if (!string.IsNullOrEmpty(hint)) head.Children.Add(Kit.Caption(hint));
        // The current value is shown in the brand colour under the title and the optional hint;
        // automation gets the title as its name and the value as help text.
        head.Children.Add(Kit.Colored(Kit.Text(value), "Garvora.Brand.Brand.Brush"));
        var row = new Button
        {
            Content = head,
            IsEnabled = enabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8, 12, 8),
            MinHeight = 56,
            Cursor = Cursors.Hand,
        };
        row.TestId(testId);
        AutomationProperties.SetName(row, title);
        AutomationProperties.SetHelpText(row, value);
        // Opening the picker for a key also clears any earlier preview failure, so the note does
        // not carry over between keys.
        row.Click += (_, _) => { _picking = setKey; _previewFailed = false; Render(); };
        return row;
    }

    private void RenderPicker(RingAssetsState state, IReadOnlyDictionary<string, string> own, string setKey, bool oneForAll)
    {
        // For a kind key in by-kind mode, the "all" value counts as selected, so the checked radio
        // matches what the main row displayed; in single mode, or for "all" itself, only an
        // explicit entry counts.
        string? selected = own.GetValueOrDefault(setKey) ?? (setKey != "all" && !oneForAll ? own.GetValueOrDefault("all") : null);
        string title = setKey == "all" ? PhoneStrings.RsAllLabel : IncomingRingTone.KindName(setKey) ?? setKey;
        // Возвращает на основной; Esc делает то же
        var back = Kit.TextButton(PhoneStrings.Back, "ring_picker_back", ClosePicker);
        var backContent = new StackPanel { Orientation = Orientation.Horizontal };
        backContent.Children.Add(new GarvoraIcon { Glyph = "\uF15C", FontSize = 14, Margin = new Thickness(0, 0, 6, 0) });
        backContent.Children.Add(new TextBlock { Text = PhoneStrings.Back, VerticalAlignment = VerticalAlignment.Center });
        back.Content = backContent;
        _body.Children.Add(back);
        _body.Children.Add(Kit.Label(title, 4));
        var list = new StackPanel();
        // The group name includes the key, so radios from different pickers never share a group.
        string group = "ring-pick-" + setKey;
        string inheritWhat = setKey == "all" ? PhoneStrings.RsModeByKind.ToLowerInvariant() : InheritWhat(state.InheritedOrEmpty.GetValueOrDefault(setKey), state);
        // The inherit row passes null, which NextSet uses to drop the key from the set; it is
        // checked when nothing is selected.
        list.Children.Add(PickRow(PhoneStrings.RsInherit(inheritWhat), selected == null, null, "ring_pick_inherit", group, () => Pick(setKey, null, oneForAll)));
        list.Children.Add(PickRow(PhoneStrings.RsFactory, selected == "factory", null, "ring_pick_factory", group, () => Pick(setKey, "factory", oneForAll)));
        // Choices are split by Source into catalog and custom groups; choices with any other
        // source are not listed.
        var choices = state.Choices ?? [];
        var catalog = choices.Where(c => c.Source == "catalog").ToList();
        var custom = choices.Where(c => c.Source == "custom").ToList();
        if (catalog.Count > 0) list.Children.Add(Kit.Label(PhoneStrings.RsCatalogGroup, 10));
        foreach (var c in catalog)
            list.Children.Add(PickRow(ChoiceTitle(c), selected == c.Id, c, "ring_pick_" + c.Id, group, () => Pick(setKey, c.Id, oneForAll)));
        if (custom.Count > 0) list.Children.Add(Kit.Label(PhoneStrings.RsVenueTones, 10));
        foreach (var c in custom)
            list.Children.Add(PickRow(c.Title, selected == c.Id, c, "ring_pick_" + c.Id, group, () => Pick(setKey, c.Id, oneForAll)));
        // The progress bar appears only while choices are missing and a load is running.
        if (state.Choices == null && _loading) list.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) });
        if (_previewFailed) list.Children.Add(Note(PhoneStrings.RsPreviewFailed, error: true));
        _body.Children.Add(Group(list, "ring_picker"));
    }

    /// <summary>Группа без рамки и заголовка: пункты — в карточке.</summary>
    private static GroupBox Group(Control content, string testId)
    {
        var group = new GroupBox { Content = content, Header = null, BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0) };
        group.TestId(testId);
        return group;
    }

    private Control PickRow(string title, bool selected, RingChoice? choice, string testId, string group, Action onPick)
    {
        var row = new WpfRadioButton { Content = title, GroupName = group, IsChecked = selected, MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
        Kit.Radio(row).TestId(testId);
        AutomationProperties.SetName(row, title);
        // Click and Checked can both fire for one pick; the second call stops at Pick's guard,
        // because the first call already cleared `_picking`.
        row.Click += (_, _) => onPick();
        row.Checked += (_, _) => onPick();
        var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        if (choice != null)
        {
            // The play button turns into a stop button for the choice that is playing now.
            var play = Kit.TextButton(_playing == choice.Id ? "■ " + PhoneStrings.RsStop : "▶ " + PhoneStrings.RsPlay, "ring_play_" + choice.Id, () => _ = TogglePreviewAsync(choice));
            DockPanel.SetDock(play, Dock.Right);
            line.Children.Add(play);
        }
        line.Children.Add(row);
        return line;
    }

    private void Pick(string setKey, string? value, bool oneForAll)
    {
        if (_picking != setKey) return; // пересобранная группа выдала устаревший Checked
        // The picker closes before the save starts, so the main screen with its progress bar is
        // what the user sees during ChooseAsync.
        ClosePicker();
        _ = ChooseAsync(setKey, value, oneForAll);
    }

    private void ClosePicker()
    {
        _picking = null;
        // Leaving the picker always ends any preview and clears the playing mark.
        _player.Stop();
        _playing = null;
        Render();
    }

    private async Task TogglePreviewAsync(RingChoice c)
    {
        // Pressing play on the clip that is already playing stops it instead.
        if (_playing == c.Id) { _player.Stop(); _playing = null; Render(); return; }
        try
        {
            var file = await _host.Rings.PreviewFileAsync(c);
            // The volume has a floor of 10 percent: RingVolume 0 gives 0.1 and 60 gives 0.6.
            double volume = Math.Max(_host.Prefs.RingVolume, 10) / 100.0;
            _previewFailed = !_player.Play(file, volume, () => WpfCompat.BeginInvoke(Dispatcher, () =>
            {
                // The end callback clears `_playing` only if this clip is still the current one,
                // so the end of an older clip cannot reset a newer preview.
                if (_playing != c.Id) return;
                _playing = null;
                Render();
            }));
            // When Play returns false there is nothing playing, so no row shows a stop button.
            _playing = _previewFailed ? null : c.Id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            CoreLog.Warn(_host.Log, "ring", "прослушивание " + c.Id + ": " + e.Message);
            // File access errors while fetching or opening the clip become the preview-failed note
            // instead of an exception.
            _previewFailed = true;
            _playing = null;
        }
        Render();
    }

    private static TextBlock Note(string text, bool error = false)
    {
        var t = Kit.Caption(text, 8);
        // An error note is the same caption, coloured with the danger brush.
        if (error) Kit.Colored(t, "Garvora.Brand.Danger.Brush");
        return t;
    }

    /// <summary>Имя записи с характером в скобках.</summary>
    private static string ChoiceTitle(RingChoice c) => c.Character switch
    {
        "calm" => c.Title + " (" + PhoneStrings.RsCharacterCalm + ")",
        "urgent" => c.Title + " (" + PhoneStrings.RsCharacterUrgent + ")",
        _ => c.Title,
    };

    /// <summary>Название записи по id: фабричный, из вариантов выбора или из описания записи; иначе сам id.</summary>
    internal static string TitleOf(string id, RingAssetsState state)
        => id == "factory" ? PhoneStrings.RsFactory
            : state.Choices?.FirstOrDefault(c => c.Id == id)?.Title
              ?? state.Asset(id)?.Title ?? id;

    /// <summary>Пояснение к источнику: откуда взялся набор.</summary>
    private static string? SourceText(string source) => source switch
    {
        "connection" => PhoneStrings.RsFromConnection,
        "operator" => PhoneStrings.RsFromOperator,
        "location" => PhoneStrings.RsFromLocation,
        _ => null,
    };

    /// <summary>Во что наследуется строка сейчас: имя записи с пояснением источника, или фабричный.</summary>
    private static string InheritWhat(RingKindView? inh, RingAssetsState state)
    {
        // A missing inheritance or "factory" gives the factory label; otherwise the title is
        // followed by its source. For example, Signal "x" from "operator" becomes TitleOf("x") + "
        // — " + RsFromOperator.
        if (inh == null || inh.Signal == "factory") return PhoneStrings.RsInheritFactory;
        var src = SourceText(inh.Source);
        return TitleOf(inh.Signal, state) + (src == null ? "" : " — " + src);
    }

    /// <summary>Проигрывает запись сигнала для прослушивания.</summary>
    private sealed class PreviewPlayer
    {
        /// <summary>
        /// The one playback currently held; null when nothing is playing.
        /// </summary>
        private LinuxAudioPlayback? _mp;

        /// <summary>Доиграет — <paramref name="onDone"/> на потоке окна; иначе — <c>false</c>.</summary>
        public bool Play(string path, double volume, Action onDone)
        {
            // Any earlier clip is disposed first, so at most one preview plays at a time.
            Stop();
            var mp = LinuxAudioPlayback.Start(path, volume, role: "ring");
            // A null from Start means playback could not begin; the caller turns the false result
            // into the preview-failed note.
            if (mp == null) return false;
            // Both normal end and failure post onDone to the UI thread, so the dialog clears its
            // playing mark in either case.
            mp.Ended += () => Dispatcher.UIThread.Post(onDone);
            mp.Failed += _ => Dispatcher.UIThread.Post(onDone);
            _mp = mp;
            return true;
        }

        public void Stop()
        {
            // The field is cleared before Dispose, so calling Stop again, or with nothing playing,
            // does nothing.
            var mp = _mp;
            _mp = null;
            mp?.Dispose();
        }
    }
}
