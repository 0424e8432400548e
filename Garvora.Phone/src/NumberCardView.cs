/*
 * Shows one phone number as a page: a header with the name and a call button, a phone-book editor,
 * open callbacks, CRM caller data and a merged call history. The constructor builds a
 * NumberCardModel and posts each of its events to the UI dispatcher, relaying loads, saves and
 * denials to the NumberCardHub so other views hear about them. It then renders once and starts
 * loading. Every redraw goes through Render(force), which turns the model state into a tuple key
 * and rebuilds the body only when that key changes or a hub, queue, calls or home-data event
 * forces it. The name and description boxes live for the whole page and are moved into each
 * rebuilt body, with _fromUi keeping programmatic writes from echoing back into the model. Once
 * Close sets _closed, renders and delivery reloads stop.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Home;
using Garvora.Phone.NumberCard;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using LogItem = Garvora.Phone.Calllog.LogItem;
using Offline = Garvora.Phone.Offline;

namespace Garvora.Phone.Ui;

/// <summary>
/// Карточка номера — звонок, текущая задача, заметка конца разговора, телефонная книга,
/// CRM-карточка собеседника, предыдущие звонки этого устройства с потолка (хвост — с сервера, и только тот,
/// где номер первый). Стейт (грузы, пагинация, сборка хвоста) — в <see cref="NumberCardModel"/>.
/// </summary>
public sealed class NumberCardView : PhonePage
{
    private readonly PhoneShell _shell;
    private readonly NumberCardHub _hub;
    private readonly CallsHub _calls;
    /// <summary>
    /// Owns all card state (loads, paging, draft, saving). The view only reads State and calls its
    /// methods.
    /// </summary>
    private readonly NumberCardModel _model;
    /// <summary>Линия открывшего (для новой задачи отсюда), null — пусто.</summary>
    private readonly string? _line;
    /// <summary>
    /// Key of the last full rebuild, compared by value in Render. It starts as null, so the first
    /// Render always builds.
    /// </summary>
    private object? _rendered;
    /// <summary>
    /// Set only by Close and never cleared. Callbacks already queued on the dispatcher can still
    /// run after leaving, so they check it.
    /// </summary>
    private bool _closed;
    /// <summary>Поля перерисовываются и из модели (после чужого сохранения) — без origin назад в камень.</summary>
    private bool _fromUi;
    /// <summary>
    /// Created once and moved into each rebuilt book block, so focus, caret and typed text survive
    /// rebuilds.
    /// </summary>
    private readonly WpfTextBox _name = new() { MaxLength = 100, MinHeight = 32 };
    /// <summary>
    /// Caps input at 2200 characters. RenderBookActions shows a counter against 2000, so text past
    /// that can be typed and is flagged in red.
    /// </summary>
    private readonly WpfTextBox _description = new() { MaxLength = 2200, MinHeight = 72, MaxHeight = 220, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Holds the save/revert/remove buttons. RenderBookActions refills it on its own, so the
    /// buttons follow typing without a full body rebuild.
    /// </summary>
    private readonly StackPanel _bookActions = new();

    /// <summary>
    /// number is the card's key. rowName is the telephony row's label, used as a fallback title.
    /// line is the opener's line for new tasks.
    /// </summary>
    internal NumberCardView(PhoneShell shell, string number, string rowName, string? line)
        : base(shell, PhoneScreen.NumberCard)
    {
        _shell = shell;
        _hub = NumberCardHub.Of(shell);
        _calls = CallsHub.Of(shell);
        // A blank or whitespace line becomes null, so the task prefill in Header falls back to the
        // first history item's line label.
        _line = string.IsNullOrWhiteSpace(line) ? null : line;
        var acc = shell.Host.Connector.Account;
        // Without an account, owner and location become empty strings, and those are what the
        // queue and the model receive.
        var owner = acc?.OwnerId ?? "";
        var loc = acc?.LocationId ?? "";
        var actions = shell.Host.Actions;
        // Each delegate reports success when the enqueue call returned a value. The phone-book one
        // keys the edit by owner, location and number; the caller-save one tags the body with the
        // "card" source.
        var queue = new NumberCardQueue(
            // Правка, не создание (SPEC 2.21): того же номера из этой очереди больше не бывает.
            async (name, description) => (await actions.EnqueuePhonebookAsync(owner, loc, number, name, description)).HasValue,
            async (body, label) => (await actions.EnqueueCallerSaveAsync(body, label, "card")).HasValue);
        // The copy callback asks the hub for this number; the three nulls are passed as they
        // stand.
        _model = new NumberCardModel(shell.Host.Api, owner, loc, number, rowName,
            () => _hub.Copy(number), null, null, null, queue);
        // Every model event is marshalled with Dispatcher.BeginInvoke, so hub calls and redraws
        // run on the UI thread whatever thread raised the event.
        _model.Changed += _ => this.Dispatcher.BeginInvoke(OnState);
        // _model.Number is read when the posted action runs, not when the event fires.
        _model.Loaded += (c, at) => this.Dispatcher.BeginInvoke(() => _hub.Learned(_model.Number, c, at));
        _model.LoadedRaw += raw => this.Dispatcher.BeginInvoke(() => _hub.LearnedRaw(_model.Number, raw));
        _model.Denied += () => this.Dispatcher.BeginInvoke(() => _hub.Forget(_model.Number));
        _model.Saved += r => this.Dispatcher.BeginInvoke(() => _hub.Saved(_model.Number, r));
        _model.CallerChanged += () => this.Dispatcher.BeginInvoke(() => _hub.RaiseCallerChanged(_model.Number));

        (Content as Control)?.TestId("number_card");
        // Test ids and accessible names are set once here because the boxes are reused across
        // rebuilds.
        _name.TestId("number_card_name");
        _description.TestId("number_card_description");
        AutomationProperties.SetName(_name, PhoneStrings.BrdNumNameLabel);
        AutomationProperties.SetName(_description, PhoneStrings.BrdNumDescLabel);
        // Typing feeds the model's draft. Writes made by SetField are filtered out through
        // _fromUi.
        _name.TextChanged += (_, _) => { if (!_fromUi) _model.EditName(_name.Text); };
        _description.TextChanged += (_, _) => { if (!_fromUi) _model.EditDescription(_description.Text); };

        // Tunnel routing lets OnKey see Ctrl+S before a focused text box handles the key.
        AddHandler(KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        // _rendered is still null, so this first pass builds the header with the loading or cached
        // state.
        Render(force: false);
        // Fire-and-forget load: SafeAsync drops cancellation and logs API failures, and the screen
        // shows the failure itself.
        _ = SafeAsync(_model.LoadAsync);
        // Refreshes home data so CallbacksBlock has current callbacks. This call is not wrapped in
        // SafeAsync.
        _ = HomeData.For(_shell).RefreshAsync();
    }

    /// <summary>Тот номер, который открыт сейчас (стекер одного номера не плодит).</summary>
    public string Number => _model.Number;

    /// <summary>
    /// Shorthand for the base page's Body panel that all blocks are added to.
    /// </summary>
    private StackPanel _body => Body;

    /// <summary>
    /// Events from these sources change what is shown without changing the model state key, so most
    /// of them force a rebuild.
    /// </summary>
    protected override void Attach()
    {
        _hub.NamesChanged += Rerender;
        _hub.QueueSettled += OnQueueSettled;
        // The queue's Changed event goes through OnQueueChanged, which posts the forced rebuild to
        // the dispatcher.
        _shell.Host.Actions.Queue.Changed += OnQueueChanged;
        _calls.Changed += Rerender;
        HomeData.For(_shell).Changed += Rerender;
    }
    /// <summary>
    /// Removes exactly the five handlers added in Attach. Any new subscription there needs its
    /// matching removal here.
    /// </summary>
    protected override void Detach()
    {
        _hub.NamesChanged -= Rerender;
        _hub.QueueSettled -= OnQueueSettled;
        _shell.Host.Actions.Queue.Changed -= OnQueueChanged;
        _calls.Changed -= Rerender;
        HomeData.For(_shell).Changed -= Rerender;
    }
    /// <summary>
    /// Closing the page runs Close, which stops rendering and closes the model.
    /// </summary>
    protected override void OnClosed() => Close();

    /// <summary>Запись истории — на экран сведений об этом звонке (тот же, что в журнале); назад — сюда.</summary>
    private void OpenCall(LogItem item) => Open(new CallDetailView(_shell, item,
        focusRecording: false));
    /// <summary>
    /// The flag makes every later Render, OnState and OnQueueSettled a no-op for this page.
    /// </summary>
    private void Close()
    {
        _closed = true;
        _model.Close();
    }

    /// <summary>
    /// Modifiers must equal Control exactly, so Ctrl+Shift+S does not match. Saving also needs an
    /// editable state and a draft that can save.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && Keyboard.Modifiers == KeyModifiers.Control
            && _model.State.Editable && _model.State.Draft.CanSave)
        {
            e.Handled = true;
            // The key is marked handled before the save starts. A draft that removes the entry
            // asks for confirmation first.
            _ = SaveOrRemoveAsync();
        }
    }

    // Сетевой отказ карточки не обязан всплывать — экран честно показывает это, тихую модель не валим.
    private async Task SafeAsync(Func<Task> f)
    {
        // Only cancellation (silently) and PhoneApiException (logged under "calls" with status and
        // code) are caught; any other exception stays in the returned task, and most callers
        // discard that task.
        try { await f(); }
        catch (OperationCanceledException) { }
        catch (PhoneApiException e) { _shell.Host.Log.Warn("calls", $"карточка номера: {e.Status} {e.Code}"); }
    }

    /// <summary>
    /// Forcing skips the key comparison, for changes the state key cannot see: names, calls, home
    /// data and the queue.
    /// </summary>
    private void Rerender() => Render(force: true);

    // Фоновая запись только меняет хвост — перерисуем (та же ветка, без своей же), иначе строка висит до ухода.
    private void OnQueueChanged() => this.Dispatcher.BeginInvoke(Rerender);

    // Доехала своя правка — карточку перечитываем, но не сносим: вписанное в поля (заметка конца разговора) стоит.
    private void OnQueueSettled(Offline.PendingAction a)
    {
        // Reloads only when the page is open, the hub can map the action to a phone, and that
        // phone matches this number.
        if (!_closed && NumberCardHub.PhoneOf(a) is { } phone && NumberCardHistory.SameNumber(phone, Number))
            _ = SafeAsync(_model.DeliveredAsync);
    }

    /// <summary>Свои записи об этом номере: бессмысленно предложенные уже только тут.</summary>
    private IReadOnlyList<Offline.PendingAction> Queued()
    {
        // With no account there is nothing queued to show. Otherwise the pending actions are
        // looked up by location and number.
        var a = _shell.Host.Connector.Account;
        return a == null ? Array.Empty<Offline.PendingAction>() : _shell.Host.Actions.AboutNumber(a.LocationId, Number);
    }

    /// <summary>
    /// Правки этого вида — отказанная знает оператор: номер в очереди — будет уже по новой (SPEC 2.21).
    /// Сохраняется верхний блок (книга — свой).
    /// </summary>
    private void QueueRows(StackPanel inner, string kind)
    {
        // Each pending action of the given kind gets a row. A rejected one shows its red reason
        // and a dismiss button; a waiting one shows a clock caption and a send-now button.
        foreach (var a in Queued().Where(x => x.Kind == kind))
        {
            var row = new DockPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
            if (a.Rejected)
            {
                // The action Id in the test id keeps buttons apart when several actions are
                // queued.
                var fix = Kit.TextButton(PhoneStrings.WorkDismiss, $"number_card_queue_dismiss_{a.Id}",
                    () => _shell.Host.Actions.DismissAsync(a.Id));
                // The button is docked right first, so the caption added after it fills the rest
                // of the row and wraps.
                DockPanel.SetDock(fix, Dock.Right);
                row.Children.Add(fix);
                var why = Kit.Caption(Attention.Text(a), 0);
                why.Foreground = Kit.Red;
                why.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                row.Children.Add(why.TestId("number_card_queue_rejected"));
            }
            else
            {
                var now = Kit.TextButton(PhoneStrings.AttnSendNow, $"number_card_queue_send_{a.Id}",
                    () => _shell.Host.Actions.RetryNowAsync(a.Id));
                DockPanel.SetDock(now, Dock.Right);
                row.Children.Add(now);
                row.Children.Add(Kit.Caption("🕓 " + PhoneStrings.AttnWaiting, 0).TestId("number_card_queue_waiting"));
            }
            inner.Children.Add(row);
        }
    }

    /// <summary>
    /// Тихую перерисовку пропускаем, если ничего не переменилось (тот же принцип, что в текущей задаче: тикающие
    /// текстбоксы не должны перестраиваться каждую секунду). Стейт — запись: равенство значимое, модель отдаёт
    /// одни и те же объекты, поэтому догоняющая перерисовка от HomeData или «Моих коллег» в покое не пройдёт.
    /// </summary>
    private void OnState()
    {
        if (_closed) return; // детач от шелла страницу не отцепляет — гонка таймера с уходом назад
        Render(force: false);
    }

    /// <summary>
    /// The base class's redraw request never forces, so it is skipped while the state key is
    /// unchanged.
    /// </summary>
    protected override void Render() => Render(force: false);
    private void Render(bool force)
    {
        // After Close nothing is drawn, even on a forced redraw.
        if (_closed) return;
        var s = _model.State;
        // Boxed value tuples compare element by element, so the key matches whenever every part is
        // equal. Only the saved name and description are in it, not the live draft, so typing does
        // not rebuild the body.
        var key = (s.Card, s.Loading, s.Forbidden, s.FromCache, s.Saving, s.SaveNoteKey, s.Items,
            (s.NextBefore, s.LoadingMore, s.MoreFailed, s.CrmBusy, s.CrmNote, s.CrmNoteName, s.Draft.SavedName,
                (s.Draft.SavedDescription, (s.CrmQueued, s.Error))));
        // With an unchanged key only the buttons are refreshed, so Save/Revert, the counter and
        // draft problems follow the text being typed.
        if (!force && Equals(key, _rendered))
        {
            RenderBookActions(); // общий стейт правок обновит смежные карточки, а кнопки — здесь
            return;
        }
        _rendered = key;
        // FocusKeeper wraps the rebuild so the focused control is restored after the children are
        // replaced.
        FocusKeeper.Rebuild(_body, RenderBody);
    }

    /// <summary>
    /// Заглавное имя: живая книга (будет искать сразу же, не дожидаясь этого ответа), потом та, что прочитана
    /// минуту назад (имя уже есть — не ждём серверного эха в 2–3 с), потом CRM, потом строка телефонии — пустую
    /// CRM карточку она не перетирает (SPEC Карточка номера, регл. 3).
    /// </summary>
    private string DisplayName()
    {
        // The first non-blank candidate wins, trimmed. For example, with no hub name and a book
        // name of "  Reception " the result is "Reception". If the hub has cleared the name, the
        // telephony row name is skipped, and when every candidate is blank the number itself is
        // returned.
        var s = _model.State; var hub = _hub.Names; var n = s.Number;
        return new[] { hub.Name(n), s.Card?.Book?.Name, s.Card?.Caller?.Counterparty?.Name,
                hub.IsCleared(n) ? null : s.RowName }
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? n;
    }

    /// <summary>
    /// Order: header, then either a spinner or a failure text, or else the book block, callbacks,
    /// caller card, CRM block, history and the partial note.
    /// </summary>
    private void RenderBody()
    {
        // Кнопочный блок подбирает состояние сам перезапуском (RenderBookActions) — здесь его не сносим.
        _body.Children.Clear();
        var s = _model.State;
        var card = s.Card;
        _body.Children.Add(Header(s));
        // A load that already has a card (from cache) falls through and draws the full card;
        // Header then adds the refresh bar.
        if (s.Loading && card == null)
        {
            _body.Children.Add(new LoadingBox());
            return;
        }
        // No card and not loading means the load failed. A forbidden result offers no retry,
        // because retrying would only be refused again.
        if (card == null)
        {
            var failed = new StackPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
            failed.Children.Add(Kit.Text(s.Forbidden ? PhoneStrings.BrdNumErrNoAccess : PhoneStrings.LoadFailed,
                "Garvora.Text.Body").TestId("number_card_failed"));
            if (!s.Forbidden) failed.Children.Add(Kit.Button(PhoneStrings.Retry, false, "number_card_retry", () => _ = SafeAsync(_model.LoadAsync)));
            _body.Children.Add(failed);
            return;
        }
        _body.Children.Add(BookBlock(s, card));
        var cbs = CallbacksBlock();
        if (cbs != null) _body.Children.Add(cbs);
        var caller = card.Caller;
        // The caller block is shown only for a caller that is present and not empty.
        if (caller is { IsEmpty: false }) _body.Children.Add(CallerBlock(card, caller));
        // The CRM block appears only when NumberCardCrm.Caps returns something for this card.
        if (NumberCardCrm.Caps(card) != null) _body.Children.Add(CrmBlock(s, card));
        History(s, card);
        if (card.Partial) _body.Children.Add(Muted(PhoneStrings.BrdNumPartial, "number_card_partial"));
    }

    /// <summary>Шапка: заглавное имя, номер, позвонить — первое касание без промотки (SPEC, регл. 2).</summary>
    private Control Header(NumberCardState s)
    {
        // title equals the number exactly when DisplayName found no name, and several branches
        // below test that.
        var number = s.Number;
        var title = DisplayName();
        var head = new StackPanel { Margin = new Avalonia.Thickness(0, 4, 0, 4) };
        head.Children.Add(Kit.Text(title, "Garvora.Text.Title"));
        // The number gets its own line only when the title is a name; otherwise it would appear
        // twice.
        if (title != number) head.Children.Add(Kit.Text(number, "Garvora.Text.Section").TestId("number_card_number"));
        // FetchedAt — миллисекунды эпохи: часы читателя показывают ровно то, что сообщает ответ.
        if (s.FromCache && s.FetchedAt is { } at)
        {
            // Without an error the caption reads as "updated at" time; with an error it reads as a
            // cached copy and turns red.
            var note = Kit.Caption(s.Error == null ? PhoneStrings.WorkUpdatedAt(Time(at))
                : PhoneStrings.WorkCachedCopy(Time(at)), 0).TestId("number_card_cached");
            if (s.Error != null) note.Foreground = Kit.Red;
            head.Children.Add(note);
            // The thin bar shows only while a refresh runs over cached data.
            if (s.Loading) head.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 2,
                Margin = new Avalonia.Thickness(0, 2, 0, 0) }.TestId("number_card_refreshing"));
        }
        // The dial request gets the title as the contact name only when it is a real name, not the
        // number.
        var call = Kit.Button("📞  " + PhoneStrings.Call, true, "number_card_call", () =>
            _shell.Dial(number, title == number ? null : title, null, null));
        call.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        call.MinHeight = 48; // сестра ведущего звена (SPEC, регл. 9): та же высота, что у кнопки плавающей панели
        call.Margin = new Avalonia.Thickness(0, 8, 0, 2);
        head.Children.Add(call);
        var row = new WrapPanel();
        // The "other ways" link appears only if the features report at least one way for this
        // number.
        if (PhoneShellFeatures.Features(_shell).Ways(number).Count > 0)
            row.Children.Add(Kit.TextButton(PhoneStrings.WaysOther, "number_card_ways", () =>
                PhoneShellFeatures.Features(_shell).ShowWaysAsync(number, title, null)));
        // The task prefill leaves the name empty when no name is known. Its line comes from the
        // opener, else from the first history item.
        row.Children.Add(Kit.TextButton(PhoneStrings.FormAdd, "number_card_task", () =>
            TaskForms.Open(_shell, new TaskPrefill { Phone = number, Name = title == number ? "" : title,
                CallLine = _line ?? s.Items.FirstOrDefault()?.LineLabel })));
        row.Children.Add(Kit.TextButton(PhoneStrings.CopyNumber, "number_card_copy", () =>
        { Clipboard.SetText(number); GarvoraToasts.Show(this, PhoneStrings.NumberCopied); }));
        head.Children.Add(row);
        // The header is wrapped as a task group tagged with the title.
        return Garvora.Phone.Ui.Tasks.TaskGroup.Of(head, "number_card_header", title);
    }

    /// <summary>
    /// Appends straight into _body rather than returning a control, because it adds a variable
    /// number of rows.
    /// </summary>
    private void History(NumberCardState s, PhoneNumberCard card)
    {
        _body.Children.Add(Kit.Label(PhoneStrings.BrdNumHistory, 12).TestId("number_card_history"));
        // When NumberCardHistory.NoLog is true, only the "no history" text is shown and nothing
        // else is drawn.
        if (NumberCardHistory.NoLog(card))
        {
            _body.Children.Add(Muted(PhoneStrings.BrdNumHistoryNone, "number_card_history_none"));
            return;
        }
        // The "mine" scope gets an explanatory note before the rows.
        if (card.History.Scope == "mine")
            _body.Children.Add(Muted(PhoneStrings.BrdNumHistoryMine, "number_card_history_mine"));
        // This phone's local calls for the same number are merged with the server pages. The third
        // argument tells the merge whether the server pages are exhausted.
        var merged = LocalLogMerge.Merge(_calls.Locals.Where(l => NumberCardHistory.SameNumber(l.Number, Number)).ToList(),
            s.Items, s.NextBefore == null);
        // The empty text is held back while more pages are loading, so it does not flash before
        // they arrive.
        if (merged.Count == 0 && !s.LoadingMore)
            _body.Children.Add(Muted(PhoneStrings.BrdNumHistoryEmpty, "number_card_history_empty"));
        // Any LogItem kind other than Server and Local renders as an empty TextBlock.
        foreach (var item in merged) _body.Children.Add(item switch
        {
            LogItem.Server v => HistoryRow(v.Entry),
            LogItem.Local l => LocalRow(l.Call),
            _ => new TextBlock(),
        });
        // Footer, first match wins: a spinner while loading more, then "more" (or "retry" after a
        // failed page) while a cursor remains, then the cap note.
        if (s.LoadingMore)
            _body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Avalonia.Thickness(0, 8, 0, 8) });
        else if (s.NextBefore != null)
            _body.Children.Add(Kit.TextButton(s.MoreFailed ? PhoneStrings.Retry : PhoneStrings.BrdNumHistoryMore,
                "number_card_more", () => _ = SafeAsync(_model.MoreAsync)));
        else if (card.History.AtCap) _body.Children.Add(Muted(PhoneStrings.WorkLogCapped, "number_card_capped"));
    }

    /// <summary>
    /// The outcome text uses this user's extensions, the guest flag, the call words and the ring
    /// board's answered-by display.
    /// </summary>
    private Control HistoryRow(PhonePbxLogEntry e)
    {
        var words = _calls.Words;
        var text = CallOutcomeText.Of(e, _calls.MyExtensions, _calls.Guest, words, RingHub.Of(_shell).Board.AnsweredByDisplay);
        var body = new StackPanel();
        var arrow = Kit.Text(PhoneTexts.DirectionArrow(e.Direction) + " " + text, "Garvora.Text.Section");
        // Missed calls are drawn in red.
        if (e.IsMissed) arrow.Foreground = Kit.Red;
        body.Children.Add(arrow);
        var meta = new WrapPanel();
        // The time, duration chip and recording mark share one wrapped line, which is added only
        // if at least one of them exists.
        if (e.StartedAtMs is { } at) meta.Children.Add(Centered(Kit.Caption(When(at))));
        if (CallDurationChip.Of(e.TalkSec) is { } dur) meta.Children.Add(dur);
        if (e.Recorded) meta.Children.Add(Centered(Kit.Caption("· 🎙 " + PhoneStrings.WorkRecording)));
        if (meta.Children.Count > 0) body.Children.Add(meta);
        // A separate "answered by" line appears only when AnsweredBy is set and
        // AnsweredByColleague is null.
        if (e.AnsweredByColleague == null && e.AnsweredBy is { } answeredBy)
            body.Children.Add(Kit.Caption(PhoneStrings.WorkAnsweredByLabel + ": " + PbxTraceText.Party(answeredBy, words)));
        // Clicking opens the call detail. The row id is built from the call id, and the arrow
        // line's text is passed along.
        return Row(CallsView.Clickable(body, "nc_row_" + e.CallId, arrow.Text ?? "", () => OpenCall(new LogItem.Server(e))));
    }

    /// <summary>Строка по центру ряда рядом с длительностью (выше и ниже — разные строки).</summary>
    private static TextBlock Centered(TextBlock t)
    { t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; return t; }

    /// <summary>Строка журнала этого приложения — из локального файла (бывает, что сервер её ещё не записал).</summary>
    private Control LocalRow(LocalCall c)
    {
        // Shows "not answered here", or a duration only for connected calls longer than zero
        // seconds, or nothing. A null part is dropped by OfType, so a connected zero-second call
        // shows only its time.
        var body = new StackPanel();
        var answered = c.NotAnsweredHere ? PhoneStrings.LogNotAnsweredHere
            : c.Connected && c.DurationSec > 0 ? CallsHub.Texts.Duration(c.DurationSec) : null;
        // The local direction is turned into the same "outbound"/"inbound" strings the server
        // entries use, so the arrows match.
        var line = Kit.Text(PhoneTexts.DirectionArrow(c.Outgoing ? "outbound" : "inbound")
            + " " + string.Join(" · ", new[] { When(c.StartedAtMs), answered }.OfType<string>()), "Garvora.Text.Body");
        body.Children.Add(line);
        body.Children.Add(Kit.Caption(PhoneStrings.LogFromThisPhone));
        // The caption marks that the row comes from this phone's own log.
        return Row(CallsView.Clickable(body, "nc_local_" + c.Id, line.Text ?? "", () => OpenCall(new LogItem.Local(c))));
    }

    /// <summary>
    /// Shared row frame for server and local entries.
    /// </summary>
    private static Border Row(Control content)
    {
        var border = new Border
        {
            Margin = new Avalonia.Thickness(0, 4, 0, 4), Padding = new Avalonia.Thickness(8, 6),
            CornerRadius = new Avalonia.CornerRadius(8), Child = content,
        };
        // The background is a resource reference, so a theme change repaints existing rows.
        WpfCompat.SetResourceReference(border, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return border;
    }

    /// <summary>
    /// Блок телефонной книги — на карточку (SPEC, регл. 3): нет записи — сразу поля ввода имени и описания, вписанные
    /// без промежуточной кнопки, кнопка «Сохранить» только при правке; своя запись — правится (SPEC v1.16.0 правило
    /// 6 прозрачность). Без права правки — поля только для чтения с пометкой.
    /// </summary>
    private Control BookBlock(NumberCardState s, PhoneNumberCard card)
    {
        // The editable branch reuses the long-lived boxes and the buttons panel. The read-only
        // branch shows the book entry as plain text.
        var book = card.Book;
        var inner = new StackPanel();
        inner.Children.Add(Kit.Label(PhoneStrings.BrdNumBook));
        if (s.Editable)
        {
            // Живое поле не задаём повторно — иначе каждая перерисовка сбрасывала бы курсор и ввод с клавиатуры.
            SetField(_name, s.Draft.Name); SetField(_description, s.Draft.Description);
            // A control can sit in only one panel, so each reused control is removed from its
            // previous parent before being added here.
            Detach(_name); Detach(_description); Detach(_bookActions);
            // Both boxes are locked while a save is in flight.
            _name.IsEnabled = _description.IsEnabled = !s.Saving;
            inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumNameLabel, 8));
            inner.Children.Add(_name);
            inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumDescLabel, 8));
            inner.Children.Add(_description);
            inner.Children.Add(_bookActions);
            // The buttons are filled after the panel joins the tree, so they match the current
            // draft.
            RenderBookActions();
            inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumNameHint, 6));
            // "Not in book" is shown only while nothing has been typed into an empty entry.
            if (book == null && !s.Draft.Dirty) inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumNotInBook, 4));
        }
        else
        {
            if (book != null)
            {
                inner.Children.Add(Kit.Text(book.Name, "Garvora.Text.Section").TestId("number_card_name_ro"));
                if (!string.IsNullOrWhiteSpace(book.Description)) inner.Children.Add(Kit.Text(book.Description, "Garvora.Text.Body"));
            }
            else inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumNotInBook, 4));
            inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumReadOnly, 6));
        }
        // The save note's text comes from the string table by key. It is red after a failure and
        // uses the success brush otherwise.
        if (s.SaveNoteKey is { } noteKey)
        {
            var note = Kit.Caption(PhoneStrings.Table.Get(noteKey), 6).TestId("number_card_save_note");
            if (s.SaveFailed) note.Foreground = Kit.Red; else WpfCompat.SetResourceReference(note, TextBlock.ForegroundProperty, "Garvora.Brand.Success.Brush");
            inner.Children.Add(note);
        }
        // Pending or rejected phone-book edits for this number are listed under the editor.
        QueueRows(inner, "phonebook.number");
        var shown = NumberCardHistory.ShownDiffers(card);
        if (shown != null) inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumShown(shown), 4).TestId("number_card_shown"));
        // An entry shared by more than one phone says how many share it.
        if (book is { Phones: > 1 }) inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumShared(book.Phones), 4));
        // Последний сохранивший и когда.
        if (book is { UpdatedByName: { } writer })
            inner.Children.Add(Kit.Caption(string.Join(" · ", new[]
                { PhoneStrings.BrdNumUpdatedBy(writer), book.UpdatedAtMs is { } w ? When(w) : null }.OfType<string>()), 4)
                .TestId("number_card_updated_by"));
        // The book block is wrapped as a card titled with the book label.
        return Garvora.Phone.Ui.Tasks.TaskGroup.Card(inner, "number_card_book", PhoneStrings.BrdNumBook, 10);
    }

    /// <summary>
    /// Called both from a full rebuild and on its own from Render. It redraws only the buttons
    /// panel and does nothing in read-only mode.
    /// </summary>
    private void RenderBookActions()
    {
        var s = _model.State;
        if (!s.Editable) return;
        var draft = s.Draft;
        FocusKeeper.Rebuild(_bookActions, () =>
        {
            _bookActions.Children.Clear();
            // Worked values: 1700 characters shows no counter, 1950 shows "1950/2000" in the
            // normal colour, and 2100 shows it in red. The length counted is that of the trimmed
            // description.
            var len = draft.TrimmedDescription.Length;
            // Близко к пределу — показываем счётчик, за пределом — красным.
            if (len > 1800)
            {
                var count = Kit.Caption($"{len}/{2000}", 0);
                if (len > 2000) count.Foreground = Kit.Red;
                count.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                _bookActions.Children.Add(count);
            }
            // A draft problem gets red text looked up through NumberCardWords.
            if (draft.Problem is { } problem)
            {
                var problemText = Kit.Caption(PhoneStrings.Table.Get(NumberCardWords.Key(problem)), 4)
                    .TestId("number_card_problem");
                problemText.Foreground = Kit.Red;
                _bookActions.Children.Add(problemText);
            }
            var row = new WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            // Save and Revert appear while there are edits or a save is running. The primary
            // button becomes a red, non-primary Remove when the draft would delete the entry.
            if (draft.Dirty || s.Saving)
            {
                var save = Kit.Button(draft.Removes ? PhoneStrings.BrdNumRemove : PhoneStrings.BrdNumSave,
                    !draft.Removes, "number_card_save", () => _ = SaveOrRemoveAsync());
                save.IsEnabled = draft.CanSave && !s.Saving;
                save.ToolTip = "Ctrl+S";
                save.Margin = new Avalonia.Thickness(0, 0, 8, 0);
                if (draft.Removes) save.Foreground = Kit.Red;
                row.Children.Add(save);
                var revert = Kit.Button(PhoneStrings.BrdNumRevert, false, "number_card_revert", () =>
                { _model.Revert(); Render(force: true); });
                revert.IsEnabled = !s.Saving;
                row.Children.Add(revert);
                if (s.Saving) row.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 32, Height = 4,
                    Margin = new Avalonia.Thickness(12, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            }
            else if (s.Card?.Book is not null) // запись есть — удаляем явно, не ждём первой же правки (SPEC, регл. 5)
            {
                // With a clean draft and an existing entry, Remove is offered directly and goes
                // through the confirmation dialog.
                var remove = Kit.TextButton(PhoneStrings.BrdNumRemove, "number_card_remove", () => _ = ConfirmRemoveAsync());
                remove.Foreground = Kit.Red;
                row.Children.Add(remove);
            }
            // An empty row (no edits and no entry) is not added.
            if (row.Children.Count > 0) _bookActions.Children.Add(row);
        });
    }

    /// <summary>
    /// Saving runs directly through SafeAsync. A draft that removes the entry is confirmed first.
    /// </summary>
    private Task SaveOrRemoveAsync()
    {
        // Удаление — деструктивное: сперва спрашиваем (SPEC, регл. 5).
        if (!_model.State.Draft.Removes) return SafeAsync(_model.SaveAsync);
        return ConfirmRemoveAsync();
    }

    private async Task ConfirmRemoveAsync()
    {
        // The dialog is marked destructive, with Remove as the primary action and Cancel as the
        // secondary one.
        var confirmed = await GarvoraDialogs.ShowAsync(this, new NumberCardDialog
        {
            Title = PhoneStrings.BrdNumRemove,
            Content = Kit.Text(PhoneStrings.BrdNumRemoveConfirm, "Garvora.Text.Body"),
            PrimaryText = PhoneStrings.BrdNumRemove, SecondaryText = PhoneStrings.Cancel,
            ShowSecondary = true, IsDestructive = true, PrimaryTestId = "number_card_remove_yes", SecondaryTestId = "number_card_remove_no",
        }.TestId("number_card_remove_confirm"));
        // Отказ от удаления: опустошённый черновик откатываем.
        if (!confirmed) { if (_model.State.Draft.Removes) { _model.Revert(); Render(force: true); } return; }
        // Removal starts only after confirmation, and errors are handled by SafeAsync.
        await SafeAsync(_model.RemoveAsync);
    }

    /// <summary>Вписывает текст без origin назад в камень и без порчи курсора приёма.</summary>
    private void SetField(WpfTextBox box, string text)
    {
        // Equal text is left alone, so a redraw does not move the caret of someone typing.
        if (box.Text == text) return;
        // The flag brackets the assignment, so the TextChanged handler fired by it does not report
        // the text back. The caret then goes to the end.
        _fromUi = true; box.Text = text; box.CaretIndex = text.Length; _fromUi = false;
    }
    /// <summary>Снятие ссылки протянутого поля прежним родителем (FocusKeeper, SPEC v1.3.1).</summary>
    private static void Detach(Control e) { if (e.Parent is Panel p) p.Children.Remove(e); }

    /// <summary>Открытые обращения этого номера с кнопками — в карточку номера, как «Сегодня» и телефонный путь (SPEC 2.5).</summary>
    private Control? CallbacksBlock()
    {
        // Open callbacks from home data are filtered to this number. Returning null lets
        // RenderBody skip the block.
        var mine = HomeRules.OpenCallbackList(HomeData.For(_shell).Callbacks)
            .Where(c => NumberCardHistory.SameNumber(c.Phone, Number)).ToList();
        if (mine.Count == 0) return null;
        var inner = new StackPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        foreach (var cb in mine)
        {
            var row = new StackPanel();
            // The attempts count is always shown in red.
            var attempts = Kit.Caption(PhoneStrings.WorkCallbackOpen(cb.Attempts), 0); attempts.Foreground = Kit.Red;
            row.Children.Add(attempts);
            if (cb.Comment is { Length: > 0 } c) row.Children.Add(Kit.Caption(c));
            var actions = new WrapPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            // The two buttons mark the callback "done" or "gaveup" through home data.
            actions.Children.Add(Kit.TextButton(PhoneStrings.Reached, "number_card_cb_done_" + cb.Id, () => _ = MarkAsync(cb, "done")));
            actions.Children.Add(Kit.TextButton(PhoneStrings.NotReached, "number_card_cb_gaveup_" + cb.Id, () => _ = MarkAsync(cb, "gaveup")));
            row.Children.Add(actions);
            inner.Children.Add(Kit.Card(row, 4));
        }
        return Garvora.Phone.Ui.Tasks.TaskGroup.Of(inner, "number_card_callbacks", PhoneStrings.NeedCallBack);
    }

    private async Task MarkAsync(PhoneCallback cb, string status)
    {
        // An offline failure shows the no-internet toast. Otherwise the error code is shown when
        // non-empty, else the status.
        try { await HomeData.For(_shell).MarkCallbackAsync(cb, status); }
        catch (PhoneApiException e) { GarvoraToasts.Show(this, e.Offline ? PhoneStrings.NoInternet : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? (object)e.Code : e.Status)); }
    }

    /// <summary>
    /// Shows the counterparty, the call count, up to two visits and up to two orders, then open
    /// callbacks.
    /// </summary>
    private Control CallerBlock(PhoneNumberCard card, PhoneCallerCard c)
    {
        var inner = new StackPanel();
        inner.Children.Add(Kit.Label(PhoneStrings.CallerCard));
        if (c.Counterparty is { } cp) inner.Children.Add(Kit.Text(cp.Name, "Garvora.Text.Section"));
        if (c.LastCalls is > 0) inner.Children.Add(Kit.Caption(PhoneStrings.CallsWithNumber(Number) + ": " + c.LastCalls));
        foreach (var v in c.VisitList.Take(2)) inner.Children.Add(Kit.Caption($"{v.At} · {v.Status}"));
        foreach (var o in c.OrderList.Take(2))
            inner.Children.Add(Kit.Caption($"{(o.AtMs is { } at ? DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture) : "")}{(o.Total is { } t ? $" · {t:0.##}" : "")}{(o.Number is { } n ? " · №" + n : "")}"));
        if (c.OpenCallbacks is > 0) inner.Children.Add(Kit.Caption(PhoneStrings.NeedCallBack + ": " + c.OpenCallbacks));
        // The hint appears only when both a CRM name and a book entry exist and the names differ.
        if (c.Counterparty?.Name is { } crmName && card.Book is { } book && crmName != book.Name)
            inner.Children.Add(Kit.Caption(PhoneStrings.BrdNumCrmHint, 6));
        return Garvora.Phone.Ui.Tasks.TaskGroup.Card(inner, "number_card_caller", PhoneStrings.CallerCard, 10);
    }

    /// <summary>
    /// CRM-карточка собеседника этого номера: привязка по id, без автопоиска (SPEC Карточка номера, регл. 5).
    /// Каждый исход — своим словом; создание — в той же форме, после неё карточка перечитывается сразу.
    /// заметка конца разговора и вписанные поля — те же правила, что в CRM-карточке.
    /// </summary>
    private Control CrmBlock(NumberCardState s, PhoneNumberCard card)
    {
        // The link and create buttons depend on NumberCardCrm rules and are both disabled while a
        // CRM action runs.
        var inner = new StackPanel();
        inner.Children.Add(Kit.Label(PhoneStrings.WorkCrmTitle));
        var linked = NumberCardCrm.Linked(card);
        if (!linked) inner.Children.Add(Kit.Caption(PhoneStrings.WorkCrmNotLinked, 4).TestId("number_card_crm_none"));
        var row = new WrapPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        // Привязанному номеру «найти другую карточку» — то же действие, та же форма (SPEC, регл. 5):
        // повтор поиска другой строкой; неверная привязка снимается на экране выбора.
        if (NumberCardCrm.CanLink(card))
        {
            // The link button's label changes when a link already exists; both labels open the
            // same dialog.
            var find = Kit.Button(linked ? PhoneStrings.WorkCrmLinkAnother : PhoneStrings.WorkCrmLinkAction,
                false, "number_card_crm_link", () => NumberCardCrmDialogs.LinkAsync(this, _model));
            find.Margin = new Avalonia.Thickness(0, 0, 8, 4); find.IsEnabled = !s.CrmBusy;
            row.Children.Add(find);
        }
        if (NumberCardCrm.CanCreate(card))
        {
            var create = Kit.Button(PhoneStrings.WorkCrmCreateAction, false, "number_card_crm_create",
                () => NumberCardCrmDialogs.CreateAsync(this, _model, DisplayName() is var crmN && crmN != Number ? crmN : ""));
            create.Margin = new Avalonia.Thickness(0, 0, 8, 4); create.IsEnabled = !s.CrmBusy;
            row.Children.Add(create);
        }
        if (s.CrmBusy) row.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 32, Height = 4, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        inner.Children.Add(row);
        if (NumberCardCrmDialogs.NoteText(s) is { } note)
        {
            // A queued outcome gets a clock prefix. The colour follows CrmOutcomes.IsFailure on
            // the note's outcome.
            var n = Kit.Caption(s.CrmQueued ? "🕓 " + note : note, 4).TestId("number_card_crm_note");
            if (CrmOutcomes.IsFailure(s.CrmNote!.Value)) n.Foreground = Kit.Red;
            else WpfCompat.SetResourceReference(n, TextBlock.ForegroundProperty, "Garvora.Brand.Success.Brush");
            inner.Children.Add(n);
        }
        // Pending or rejected caller saves for this number are listed under the CRM block.
        QueueRows(inner, "caller.save");
        return Garvora.Phone.Ui.Tasks.TaskGroup.Card(inner, "number_card_crm", PhoneStrings.WorkCrmTitle, 10);
    }

    /// <summary>
    /// The muted caption has a top margin of 6 and a test id.
    /// </summary>
    private static TextBlock Muted(string text, string testId) => Kit.Caption(text, 6).TestId(testId);
    /// <summary>
    /// Unix milliseconds are shown in local time in the culture's short date-and-time ("g") format.
    /// </summary>
    private static string When(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Same conversion, but time only ("t"). It is used for the cached-copy caption.
    /// </summary>
    private static string Time(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
        .ToString("t", System.Globalization.CultureInfo.CurrentCulture);
}
