/*
 * Shows the detail page for one call. The page opens either from a server log entry or from a
 * local call whose server row may still be loading, and with no server row yet it shows only local
 * data. Each render clears the body and rebuilds it from the page's fields: the CallDetailModel
 * state, the cloud and PBX caller cards, the search text, and the player flags. Model changes,
 * finished card loads, live panel changes and PBX playback changes all post Render to the
 * dispatcher. There are two players. A MediaPlayer plays recordings that have an audio URL, and it
 * drives a seek slider, a pinned strip and transcript lines you can tap to seek. A PaPlayback
 * plays the PBX's own file. Close sets _closed, which async continuations check before touching
 * the UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;
using Garvora.UI.Controls;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.NumberCard;
using Garvora.Phone.Platform;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.Tasks;
using Grid = Avalonia.Controls.Grid;

namespace Garvora.Phone.Ui;

/// <summary>Карточка одного звонка — журнал и рабочий лог сведены в неё.
/// Открывается и по серверной записи, и по ещё не загрузившемуся локальному
/// вызову; второго пути нет.</summary>
public sealed partial class CallDetailView : PhonePage
{
    /// <summary>
    /// Segment count at which a searchable transcript gets a search box. A transcript with fewer
    /// segments lists its lines with no box.
    /// </summary>
    public const int SearchMinSegments = 8;

    /// <summary>Не дольше этого после начала локального вызова держим под
    /// карточкой живую панель АТС.</summary>
    internal const long LiveCandidateMs = 180L * 60 * 1000;

    /// <summary>
    /// Drives UpdatePlayer four times a second while the MediaPlayer plays. It is started and
    /// stopped together with _playing.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _playTick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// The scroll viewer the base page built as Content. It is kept so UpdatePin can measure where
    /// the recording block sits in the viewport.
    /// </summary>
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Strip laid over the top of the scroll area. UpdatePlayer updates its play button and
    /// position text on every call, even when no recording block is rendered.
    /// </summary>
    private readonly Border _pin;
    private readonly Button _pinPlay;
    private readonly TextBlock _pinPos;
    /// <summary>
    /// Recording block from the latest render, or null. UpdatePin compares its bottom edge with the
    /// viewport top.
    /// </summary>
    private Control? _recBlock;
    /// <summary>
    /// Set only while a searchable transcript with timed segments is shown. Segments uses this list
    /// instance to decide which lines get a clock and a seek button, and UpdateActive uses it to
    /// find the current line.
    /// </summary>
    private IReadOnlyList<PhoneTextSegment>? _timed;
    /// <summary>
    /// Search text kept across renders. The search box is rebuilt on every render and starts from
    /// this value.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Seek buttons paired with their index in the full segment list, not the filtered one.
    /// Highlighting therefore still matches ActiveIndex while the search hides some lines.
    /// </summary>
    private readonly List<(Button Button, int Index)> _segRows = new();
    /// <summary>
    /// -1 means no line is highlighted. UpdateActive compares with this value so that rows are
    /// re-marked only when the active line changes.
    /// </summary>
    private int _activeSeg = -1;

    /// <summary>
    /// The constructor wires the page layout first and then starts whichever load the item needs. A
    /// local call is only resolved to a server row when it carries a PBX id.
    /// </summary>
    public CallDetailView(PhoneShell shell, LogItem item, bool focusRecording) : base(shell, PhoneScreen.CallDetail)
    {
        _shell = shell;
        _hub = CallsHub.Of(shell);
        _focusRecording = focusRecording;
        _playTick.Tick += (_, _) => UpdatePlayer();
        // The cast relies on the base page having put a ScrollViewer into Content. Content is
        // cleared next so the viewer can be given its new parent.
        _scroll = (ScrollViewer)Content!;
        Content = null; // прокрутка переезжает в сетку с плашкой плеера
        _scroll.TestId("call_detail");
        var (pin, pinPlay, pinPos) = PinnedPlayer();
        _pin = pin;
        _pinPlay = pinPlay;
        _pinPos = pinPos;
        // Both children share the grid's single cell. The top-aligned pin therefore overlays the
        // scroll area instead of pushing it down.
        Grid host = new();
        host.Children.Add(_scroll);
        host.Children.Add(_pin);
        Content = host;
        // Scrolling can move the recording block out of view, so pin visibility is checked again
        // on every scroll change.
        _scroll.ScrollChanged += (_, _) => UpdatePin();

        // Сначала рисуется то, что уже есть, затем оно дополняется —
        // пользователь не ждёт сети/БД перед карточкой.
        switch (item)
        {
            // A server entry gets its model at once.
            case LogItem.Server server:
                StartServer(server.Entry);
                break;
            // A local call first looks for a matching row in the log already in memory.
            case LogItem.Local local:
                _local = local.Call;
                var row = Resolve(local.Call);
                // If there is no row but the call has a PBX id, the log is refreshed in the
                // background while a spinner shows. Without a PBX id there is nothing to match,
                // and the page stays on local data.
                if (row != null) StartServer(row);
                else if (local.Call.PbxCallId != null)
                {
                    _resolving = true;
                    // The task is discarded. ResolveAsync checks _closed itself after its await.
                    _ = ResolveAsync(local.Call);
                }
                break;
        }
        // First render, straight away, with whatever is already known.
        Render();
    }

    /// <summary>
    /// Hook assigned from outside. While it is null, the number card button is left out. It
    /// receives the shell, the external number, the shown name and the line label.
    /// </summary>
    public static Action<PhoneShell, string, string, string>? OpenNumberCard { get; set; }

    /// <summary>Открывает экран всех звонков с номером (кнопка «Все звонки
    /// с номером»).</summary>
    public static Action<PhoneShell, string?>? OpenAllCalls { get; set; }

    /// <summary>
    /// Body comes from the base page and is read with the null-forgiving operator, so it is used
    /// only after the base constructor has built it.
    /// </summary>
    private StackPanel _body => Body!;

    private string _title = "";
    private readonly PhoneShell _shell;
    private readonly CallsHub _hub;

    /// <summary>
    /// Hub handlers exist only while the page is attached. Detach removes the same two handlers, so
    /// each attach and detach pair leaves the hub's subscriptions as they were.
    /// </summary>
    protected override void Attach()
    {
        // Обновить заголовок, когда имя досинхронизируется.
        NumberCardHub.Of(_shell).NamesChanged += Render;
        // Карточка по номеру грузится уже на открытом экране — без подписки
        // перерисовка зависит от случайных фоновых событий.
        NumberCardHub.Of(_shell).CallerChanged += OnCallerChanged;
        // _live is null for server cards and for local calls outside the live window. If LivePanel
        // creates it while the page is already loaded, the panel is started through the
        // dispatcher.
        _live?.Start();
    }

    protected override void Detach()
    {
        NumberCardHub.Of(_shell).NamesChanged -= Render;
        NumberCardHub.Of(_shell).CallerChanged -= OnCallerChanged;
        _live?.Stop();
    }
    /// <summary>
    /// Closing the page tears down the players and the model through Close.
    /// </summary>
    protected override void OnClosed() => Close();
    protected override string PageTitle => _title;

    /// <summary>
    /// Does nothing when the title has not changed, so a render with the same title does not
    /// refresh the header.
    /// </summary>
    void SetTitle(string title)
    {
        if (_title == title) return;
        _title = title;
        RefreshTitle(); // Body всегда внутри PageHost — Shell.RequestTitle молча игнорируется, RequestPage не на том хосте
    }

    /// <summary>Меню «⋯»: открывает подтверждённое действие на
    /// устройстве — то же контекстное меню, что на строке журнала. Имя в
    /// элементе — оно у Платформы; копировать не ограничиваем — оператор
    /// передаёт номер коллеге.</summary>
    public override Action? HeaderAction(PhoneScreenAction a)
    {
        // The "more" action exists only while the menu holds a phone-like number. Returning null
        // hides that header action and every other one.
        return a.Action == "more" ? _menu.Number == null ? null : OpenMenu : null;
    }

    (string? Number, string? Name) _menu;

    /// <summary>Запись звонка из серверной модели карточки.</summary>
    private PhonePbxLogEntry? Entry => _model?.State.Entry;
    /// <summary>
    /// Set only for a LogItem.Local. RenderLocal shows it while _model is still null.
    /// </summary>
    private LocalCall? _local;

    /// <summary>Живое состояние вызова, привязанного к местному. Записи
    /// шлюза до карточки не доходят, а у только что завершённого вызова
    /// расшифровка ещё на подходе — PULL под карточкой лечит оба. <c>null</c> —
    /// локальный вызов старше окна (<see cref="LiveCandidateMs"/>), догонять
    /// нечего.</summary>
    private LiveCallPanel? _live;

    /// <summary>
    /// Returns null when the call has no PBX id or the log is not loaded. Otherwise it returns the
    /// first row whose CallId or TransferOf equals the id, so a transferred leg also resolves.
    /// </summary>
    private PhonePbxLogEntry? Resolve(LocalCall c)
    {
        if (c.PbxCallId == null) return null;
        var log = _shell.Data.Log;
        return log?.Items.FirstOrDefault(e => e.CallId == c.PbxCallId || e.TransferOf == c.PbxCallId);
    }

    /// <summary>Запись ещё не загрузилась — локальных данных достаточно, карточка
    /// <b>уже открыта</b>. Обновить журнал и, если добралась, перейти на
    /// серверную модель.</summary>
    private async Task ResolveAsync(LocalCall c)
    {
        // The page may close while the log refreshes, so nothing is touched after that.
        await _shell.Data.RefreshLogAsync();
        if (_closed) return;
        // The spinner flag is cleared even when no row is found, so RenderLocal switches to the
        // "not in PBX" text.
        _resolving = false;
        var row = Resolve(c);
        if (row != null) StartServer(row);
        Render();
    }

    /// <summary>
    /// True only from the constructor's call to ResolveAsync until that call finishes.
    /// </summary>
    private bool _resolving;
    /// <summary>
    /// Null until a server row is known. RenderBody renders the local view while it is null.
    /// </summary>
    private CallDetailModel? _model;
    /// <summary>
    /// Cloud caller card. _cardFailed records an API failure, and the failure caption appears only
    /// when neither card can be shown.
    /// </summary>
    private PhoneCallerCard? _card;
    private bool _cardFailed;
    /// <summary>
    /// PBX caller card. It is shown only when the cloud card is missing or empty and its
    /// ValidUntilMs is still in the future.
    /// </summary>
    private PaCallerCard? _paCard;
    /// <summary>
    /// Cleared by the first render that shows the recording block in a state other than Loading, so
    /// the scroll to the recording happens once.
    /// </summary>
    private bool _focusRecording;
    /// <summary>
    /// Whether the call trace is expanded. The toggle button flips it, and it survives re-renders.
    /// </summary>
    private bool _traceOpen;

    /// <summary>Плеер записи с телефона. Звук на многострочном устройстве
    /// воспроизводит только оно; карточка живёт по собственной просьбе оператора,
    /// фоновые обращения его не выключают.</summary>
    private MediaPlayer? _player;
    /// <summary>
    /// URL opened by the MediaPlayer. The first URL seen by Player is kept, and only the refresh
    /// paths replace it.
    /// </summary>
    private string? _playUrl;
    /// <summary>
    /// Play state as this code has set it. MediaEnded and DropPlayer reset it to false.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// Set when a media failure could not be healed. While set, the seek rows and the pin are
    /// hidden and Player shows a retry button.
    /// </summary>
    private bool _playError;
    /// <summary>Короткий срок ссылки вылечен перезагрузкой записи с места, и
    /// вторая попытка не повторяется: либо ссылка не нужна (перенесли в архив),
    /// либо её выдало бы то же состояние.</summary>
    private bool _urlRefreshed;
    /// <summary>
    /// False until MediaOpened fires for the current player. Until then PlayFrom also keeps its
    /// seek in _pendingSeek.
    /// </summary>
    private bool _opened;
    private long? _pendingSeek;
    /// <summary>
    /// Seek slider, position text and play button from the latest render. Each is null when the
    /// recording player is not rendered, and UpdatePlayer skips null ones.
    /// </summary>
    private Slider? _seek;
    private TextBlock? _posText;
    private Button? _playButton;
    /// <summary>
    /// Raised while UpdatePlayer writes the slider value. Without it, ValueChanged would seek the
    /// player to the position it just reported.
    /// </summary>
    private bool _seekFromPlayer;
    /// <summary>
    /// Set once by Close and never cleared. Render and the async continuations check it.
    /// </summary>
    private bool _closed;

    /// <summary>Воспроизведение записи АТС по ПУЛЛ (КРМ-8). Собственное, не
    /// плеер звонка: карточка живёт по просьбе оператора, и оба играть разом не
    /// должны.</summary>
    private PaMediaPlayerOutput? _pbxOut;
    /// <summary>
    /// Created on the first press of the PBX play button. _pbxOut is given a reference back to it
    /// right after.
    /// </summary>
    private PaPlayback? _pbxPlay;

    /// <summary>
    /// _closed is set first, so any callback that arrives during teardown finds the page closed.
    /// The PBX playback is stopped before it is disposed.
    /// </summary>
    void Close()
    {
        _closed = true;
        _live?.Stop();
        _model?.Close();
        _playTick.Stop();
        _player?.Close();
        _player = null;
        _pbxPlay?.Stop();
        _pbxPlay?.Dispose();
        _pbxPlay = null;
        _pbxOut?.Dispose();
        _pbxOut = null;
    }

    /// <summary>
    /// Called from the constructor or from ResolveAsync once a row is found. The call reference
    /// comes from the entry, or else from a lookup by CallId.
    /// </summary>
    void StartServer(PhonePbxLogEntry e)
    {
        var account = _shell.Host.Connector.Account;
        var callRef = e.PaRef ?? _shell.Host.Calllog.PaRef(e.CallId);
        // The equipped and online delegates are evaluated by the model whenever it calls them, so
        // it reads the current device and network state rather than a snapshot.
        _model = new CallDetailModel(_shell.Host.Api, e,
            account?.OwnerId ?? "", account?.LocationId ?? "", _hub.IsOwner,
            paJournalPort: _shell.Host.PaData, paRef: callRef,
            paEquipped: () => _shell.Host.PaMedia?.Equipped == true,
            online: () => !_shell.Data.Offline,
            logScope: _shell.Data.LogScope);
        // Model changes are posted to the dispatcher so the page re-renders on the UI thread.
        _model.Changed += _ => WpfCompat.BeginInvoke(Dispatcher, Render);
        // Fire and forget: Safe swallows cancellation and logs API errors.
        Safe(_model.LoadAsync);
        var external = LogPeer.ExternalNumber(e);
        // The card loads run in parallel with the model load. Each one re-renders when it
        // finishes.
        if (external != null) LoadCardAsync(external);
        if (callRef != null) LoadPaCardAsync(callRef);
    }

    async Task LoadPaCardAsync(string callRef)
    {
        // Any exception except OutOfMemoryException is logged by its type name only. _paCard then
        // keeps its previous value.
        try { _paCard = await _shell.Host.PaData.CallerAsync(callRef); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _shell.Host.Log.Warn("caller", $"карточка с АТС: {ex.GetType().Name}"); }
        if (!_closed && _paCard != null) Render();
    }

    /// <summary>Карточка номера подгрузилась — перерисовать, если там уже
    /// лежал этот звонок, иначе блок так и не появится до следующего
    /// случайного события.</summary>
    void OnCallerChanged(string number)
    {
        // Reloads the card only when the changed number has the same LogPeer.Key as this call's
        // external number, so the same number written two ways still matches.
        var entry = Entry;
        if (entry == null) return;
        var external = LogPeer.ExternalNumber(entry);
        if (external != null && LogPeer.Key(external) == LogPeer.Key(number)) LoadCardAsync(external);
    }

    async Task LoadCardAsync(string number)
    {
        // Only PhoneApiException is caught here. After a failure _card keeps any value it already
        // had.
        try { _card = await _shell.Data.CallerCardAsync(number); }
        catch (PhoneApiException) { _cardFailed = true; }
        if (!_closed) Render();
    }

    /// <summary>
    /// Drops the task from SafeAsync. Errors that SafeAsync catches are handled there.
    /// </summary>
    void Safe(Func<Task> f) => SafeAsync(f);

    /// <summary>
    /// Cancellation means the page was closed and is ignored. API errors are logged with status and
    /// code. Any other exception stays on the returned task.
    /// </summary>
    async Task SafeAsync(Func<Task> f)
    {
        try
        {
            await f();
        }
        catch (OperationCanceledException)
        {
            // закрыли карточку
        }
        catch (PhoneApiException ex)
        {
            _shell.Host.Log.Warn("calls", $"карточка звонка: {ex.Status} {ex.Code}");
        }
    }

    protected override void Render()
    {
        // A closed page never renders, so late events after Close do nothing.
        if (_closed) return;
        FocusKeeper.Rebuild(_body, RenderBody);
    }

    void RenderBody()
    {
        // Every reference to a per-render control is cleared before the rebuild. UpdatePlayer and
        // UpdatePin then never touch controls from the discarded tree, and TextBody and Segments
        // fill _timed and _segRows again.
        _body.Children.Clear();
        _seek = null;
        _posText = null;
        _playButton = null;
        _recBlock = null;
        _timed = null;
        _segRows.Clear();
        _activeSeg = -1;
        // With no model, only the local call data can be shown.
        if (_model == null)
        {
            RenderLocal();
            return;
        }

        var st = _model.State;
        var e = st.Entry;
        var texts = CallsHub.Texts;
        var words = new PbxWords(texts);
        var guest = _hub.Guest; // живой, не из снимка (плюрализация может смениться на лету)
        SetTitle(texts.DirectionTitle(e.Direction));
        var group = LogPeer.IsConference(e);
        var external = LogPeer.ExternalNumber(e);
        // A name from the user's own contacts, looked up by PeerNumber, wins over every card name.
        var mine = MyContacts.FindByNumber(ContactsHub.Of(_shell).Mine, e.PeerNumber)?.Name;
        var (titleFallback, titleEntry) = NumberTitle.Names(e, NumberCardHub.Of(_shell).Names, _card?.Counterparty?.Name);
        // Name order: own contact, then the title fallback, then the peer name on the entry chosen
        // for the title.
        var baseName = mine ?? titleFallback ?? titleEntry.PeerName;
        var shownName = baseName;
        var number = e.PeerNumber;
        // The menu gets the number only when it looks like a phone number. Otherwise the header
        // action disappears.
        SetMenu(number != null && LogPeer.IsPhoneLike(number) ? number : null, shownName);

        _body.Children.Add(BriefBlock(e, titleEntry, mine, titleFallback, words, guest, texts));

        // The call button and its actions appear for any peer number unless the entry is a
        // conference.
        if (number != null && !group)
        {
            // A missed call labels the button as a call back.
            var call = Kit.Button("📞  " + (e.IsMissed ? PhoneStrings.FilterCallBack : PhoneStrings.Call), true,
                "detail_call", () => _shell.Dial(number, shownName));
            call.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            call.MinHeight = 48;
            call.Margin = new(0, 6, 0, 2);
            _body.Children.Add(call);
            WrapPanel act = new();
            // "Other ways" is offered only when the features report at least one way for this
            // number.
            if (PhoneShellFeatures.Features(_shell).Ways(number).Count > 0)
                act.Children.Add(Kit.TextButton(PhoneStrings.WaysOther, "detail_ways",
                    () => PhoneShellFeatures.Features(_shell).ShowWaysAsync(number, shownName)));
            // A new task form needs an external number.
            if (external != null)
                act.Children.Add(Kit.TextButton(PhoneStrings.FormAdd, "detail_task_new",
                    () => TaskForms.OpenFromCall(_shell, e, shownName)));
            // An empty action row is not added.
            if (act.Children.Count > 0) _body.Children.Add(act);
        }

        // RecordingBlock returns null when there is nothing to say about a recording.
        if (RecordingBlock(st) is { } recBlock)
        {
            _recBlock = recBlock;
            _body.Children.Add(recBlock);
            // Waits until the state leaves Loading, so the one-time scroll is not spent on the
            // loading bar.
            if (_focusRecording && st.RecState != RecState.Loading)
            {
                _focusRecording = false;
                // Прокрутка сразу не примется — макет карточки ещё не замерян.
                WpfCompat.BeginInvoke(Dispatcher, Avalonia.Threading.DispatcherPriority.Loaded,
                    () => recBlock.BringIntoView());
            }
        }

        _body.Children.Add(Summary(e, words, guest, texts));

        // Card order: a cloud card with content, then a PBX card that is still valid, then the
        // failure caption. While a load is still running, nothing is shown.
        if (external != null)
        {
            if (_card is { IsEmpty: false } card)
                _body.Children.Add(CallerCard(card));
            else if (_paCard is { ValidUntilMs: var until } && until > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                _body.Children.Add(PaCallerBlock(_paCard));
            else if (_cardFailed)
                _body.Children.Add(Kit.Caption(PhoneStrings.NoCallCard, 8));

            WrapPanel actions = new() { Margin = new(0, 4, 0, 0) };
            // Карточка из Запрещена (404/403) — ссылки ведут в пустоту,
            // остаётся запись по номеру.
            var counterparty = SaveContactLogic.EntryTarget(_card) != null;
            actions.Children.Add(Kit.TextButton(counterparty ? PhoneStrings.AddNote : PhoneStrings.SaveContact,
                "detail_save_contact", () => SaveContactFlow.OpenAsync(_shell, external, shownName ?? "", _card)));
            // The hook is copied into a local so the button calls the hook set when it was
            // rendered.
            var open = OpenNumberCard;
            if (open != null)
                actions.Children.Add(Kit.TextButton(PhoneStrings.BrdNumTitle, "detail_number_card",
                    () => open(_shell, external, shownName, e.LineLabel)));
            _body.Children.Add(actions);
        }
        else if (number is { } peerNumber && !group && OpenAllCalls is { } all)
        {
            var others = Kit.TextButton(PhoneStrings.AllCallsWithNumber, "detail_all_calls", () => all(_shell, peerNumber));
            others.Margin = new(0, 4, 0, 0);
            _body.Children.Add(others);
        }

        // The forget block is present only when the state allows it.
        if (st.CanForget)
            _body.Children.Add(ForgetBlock(st));
        if (SummaryBlock(st) is { } summaryBlock) _body.Children.Add(summaryBlock);
        if (TranscriptBlock(st) is { } transcriptBlock) _body.Children.Add(transcriptBlock);

        // The toggle appears only when the entry has steps, and the trace lines are built only
        // while it is open.
        if (e.Steps.Count > 0)
        {
            _body.Children.Add(Kit.TextButton(PhoneStrings.HowCallWent + (_traceOpen ? "  ▴" : "  ▾"),
                "detail_trace_toggle", () =>
                {
                    _traceOpen = !_traceOpen;
                    Render();
                }));
            if (_traceOpen)
            {
                StackPanel trace = new() { Margin = new(8, 0, 0, 0) };
                foreach (var step in e.Steps)
                {
                    var line = PbxTraceText.Step(step, words, guest);
                    // Time of the step in local time, using the culture's long time pattern and
                    // followed by two spaces. Steps without AtMs get no time prefix.
                    var clock = step.AtMs is { } ms
                        ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("T", CultureInfo.CurrentCulture) + "  "
                        : "";
                    var t = Kit.Text(clock + line.Text, "Garvora.Text.Body");
                    // Steps marked as warnings are drawn in red.
                    if (line.Warn) t.Foreground = Kit.Red;
                    trace.Children.Add(t);
                    // Each target of a step is an indented bullet caption under that step.
                    foreach (var target in line.TargetList)
                        trace.Children.Add(Kit.Caption("   • " + target));
                }
                _body.Children.Add(TaskGroup.Of(trace, "detail_trace", PhoneStrings.HowCallWent));
            }
        }

        // A note is added when the PBX reports the entry as incomplete.
        if (e.Incomplete)
            _body.Children.Add(Kit.Caption(PhoneStrings.WorkIncomplete, 8));

        // Labels and slider go onto the freshly built controls at once, without waiting for the
        // tick.
        UpdatePlayer();
        // Положение блока записи известно только после разметки.
        WpfCompat.BeginInvoke(Dispatcher, Avalonia.Threading.DispatcherPriority.Loaded, UpdatePin);
    }

    /// <summary>
    /// Local view, used while no server row is known.
    /// </summary>
    void RenderLocal()
    {
        var c = _local;
        // There is no model and no local call, so only the "not loaded" text is shown.
        if (c == null)
        {
            _body.Children.Add(Kit.Text(PhoneStrings.WorkCallNotLoaded));
            return;
        }
        SetTitle(PhoneStrings.WorkCallDetails);
        SetMenu(LogPeer.IsPhoneLike(c.Number) ? c.Number : null, c.Name);

        StackPanel inner = new();
        // A blank name falls back to the number.
        var title = string.IsNullOrWhiteSpace(c.Name) ? c.Number : c.Name;
        inner.Children.Add(Kit.Text((PhoneTexts.DirectionArrow(c.Outgoing ? "outbound" : "inbound")) + " " + title, "Garvora.Text.Title"));
        // May create the live panel as a side effect.
        var live = LivePanel(c);
        var isLive = live?.IsLive == true;
        // Null parts are dropped by OfType<string>. A connected, finished call of 65 s shows "date
        // · duration". A call not answered here shows "date · not answered here". A connected call
        // of 0 s shows the date alone.
        inner.Children.Add(Kit.Text(string.Join(" · ", new[]
        {
            When(c.StartedAtMs),
            isLive ? PhoneStrings.LogCallLive
                : c.NotAnsweredHere ? PhoneStrings.LogNotAnsweredHere
                : c.Connected && c.DurationSec > 0 ? CallsHub.Texts.Duration(c.DurationSec) : null
        }.OfType<string>()), "Garvora.Text.Section"));

        // While the call is live, the live panel replaces the status line.
        if (!isLive)
        {
            StackPanel status = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new(0, 8, 0, 8) };
            // The spinner shows only while ResolveAsync is running.
            if (_resolving)
                status.Children.Add(new ProgressBar
                {
                    IsIndeterminate = true,
                    Width = 24,
                    Height = 4,
                    Margin = new(0, 0, 8, 0)
                });
            status.Children.Add(Kit.Caption(_resolving
                ? PhoneStrings.LogCallLoading
                : PhoneStrings.LogCallNotInPbx));
            inner.Children.Add(status);
        }

        // The same panel instance is reused on every render.
        if (live != null)
        {
            // Панель переживает перерисовку — снимаем с прежнего родителя
            // до добавления здесь.
            (live.Parent as Panel)?.Children.Remove(live);
            // Vertical margins are applied only while the call is live.
            live.Margin = new(0, isLive ? 8 : 0, 0, isLive ? 8 : 0);
            inner.Children.Add(live);
        }

        // The call button needs a phone-like number.
        if (LogPeer.IsPhoneLike(c.Number))
        {
            var call = Kit.Button("📞  " + PhoneStrings.Call, true, "detail_call", () => _shell.Dial(c.Number, c.Name));
            call.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            call.MinHeight = 48;
            inner.Children.Add(call);
        }
        _body.Children.Add(TaskGroup.Of(inner, "detail_local", title));
    }

    /// <summary>Живую панель собирает новый сеанс по вызову АТС, пока вызов
    /// вообще возможен; свежий местный без привязки — не обязан кормить
    /// сеансом память и шлюз.</summary>
    LiveCallPanel? LivePanel(LocalCall c)
    {
        // Returns null without a PBX id, or when the call started longer ago than LiveCandidateMs,
        // which is three hours. A call started 2 hours ago (7,200,000 ms) still gets a panel; one
        // started 4 hours ago (14,400,000 ms) does not. A panel that already exists is not stopped
        // here; it is just no longer returned.
        if (string.IsNullOrWhiteSpace(c.PbxCallId)
            || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - c.StartedAtMs > LiveCandidateMs) return null;
        // Создаётся один раз: переход строки в «тихо завершён» перерисовал
        // бы карточку, а беседу и её индикатор закрытие съело бы заново.
        if (_live == null)
        {
            // Only the first call that passes the checks creates the panel.
            _live = new LiveCallPanel(_shell, c.PbxCallId);
            // Live changes re-render on the UI thread and are skipped once the page is closed.
            _live.LiveChanged += _ => WpfCompat.BeginInvoke(Dispatcher, () =>
            {
                if (!_closed) Render();
            });
            // Attach has already run on a loaded page and will not start this panel, so it is
            // started from the dispatcher. If the page is not loaded yet, Attach starts it.
            if (IsLoaded) WpfCompat.BeginInvoke(Dispatcher, () =>
            {
                if (!_closed && IsLoaded) _live?.Start();
            });
        }
        return _live;
    }

    /// <summary>
    /// The title refreshes only when a number appears or disappears, because the header icon
    /// depends only on that.
    /// </summary>
    void SetMenu(string? number, string? name)
    {
        if (_menu == (number, name)) return;
        var was = _menu.Number != null;
        _menu = (number, name);
        if (was != (number != null)) RefreshTitle(); // значок меню обновляется внутри PageHost
    }

    /// <summary>
    /// Builds a new menu on every open, at the pointer. The number and name are read from _menu at
    /// the moment it opens.
    /// </summary>
    void OpenMenu()
    {
        if (_menu.Number is not { } number) return;
        var name = _menu.Name;
        WpfContextMenu menu = new() { Placement = PlacementMode.Pointer };
        menu.TestId("detail_menu");
        MenuItem copy = new() { Header = PhoneStrings.CopyNumber };
        copy.TestId("detail_copy");
        copy.Click += (_, _) =>
        {
            Clipboard.SetText(number);
            GarvoraToasts.Show(this, PhoneStrings.NumberCopied);
        };
        menu.Items.Add(copy);
        // The "open in" item is added only when OpenInMenu returns one for this number.
        if (OpenInMenu.MenuItem(_shell, number) is { } openIn) menu.Items.Add(openIn);
        PhoneShellFeatures.Features(_shell).AddWaysMenuItem(menu, number, name);
        // Reminders are offered only while an account is connected.
        if (_shell.Host.Connector.Account != null)
        {
            MenuItem remind = new() { Header = PhoneStrings.RemindLater };
            remind.TestId("detail_remind");
            remind.Click += (_, _) =>
            {
                // The reminder name falls back to the number. A toast appears only when Remind
                // returns something.
                var reminder = ContactsHub.Of(_shell).Reminders.Remind(number, name ?? number, ReminderWhy.CallLog);
                if (reminder != null) GarvoraToasts.Show(this, reminder);
            };
            menu.Items.Add(remind);
        }
        menu.PlacementTarget = this;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Local time in the current culture's general pattern, short date plus short time.
    /// </summary>
    static string When(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
            .ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// A card titled with a label. The caller fills the returned inner panel.
    /// </summary>
    static Border Block(string testId, string title, out StackPanel inner)
    {
        inner = new();
        inner.Children.Add(Kit.Label(title));
        return TaskGroup.Card(inner, testId, title, 10);
    }

    /// <summary>Краткая карточка сверху: что, кем и куда, когда, состояние —
    /// до всех подробностей (КРМ-8).</summary>
    Control BriefBlock(PhonePbxLogEntry e, PhonePbxLogEntry shown, string? mine, string? baseName, PbxWords words,
        string guest, PhoneTexts texts)
    {
        // When LogPeer.Title gives no title, it is built from the direction. Outbound shows the To
        // party, inbound shows the From party, and any other direction shows "From › To".
        var title = LogPeer.Title(shown, mine, baseName, PhoneStrings.Conference)
            ?? (e.Direction switch
            {
                "outbound" => PbxTraceText.PartyTitle(e.To, words),
                "inbound" => PbxTraceText.PartyTitle(e.From, words),
                _ => PbxTraceText.PartyTitle(e.From, words) + " › " + PbxTraceText.PartyTitle(e.To, words)
            });
        StackPanel block = new() { Margin = new(0, 4, 0, 4) };
        block.Children.Add(Kit.Text(title, "Garvora.Text.Title"));
        var outcome = CallOutcomeText.Of(e, _hub.MyExtensions, guest, words, RingHub.Of(_shell).Board.AnsweredByDisplay);
        // The outcome line is skipped when the title already contains it, ignoring case, so the
        // same words do not appear twice.
        if (!title.Contains(outcome, StringComparison.CurrentCultureIgnoreCase))
        {
            var kind = Kit.Text(outcome, "Garvora.Text.Section");
            if (e.IsMissed) kind.Foreground = Kit.Red;
            block.Children.Add(kind);
        }
        // Start time and talk time. The caption line appears only if at least one of them is
        // present.
        string?[] parts = [e.StartedAtMs is { } at ? When(at) : null, e.TalkSec > 0 ? texts.Duration(e.TalkSec) : null];
        if (parts.OfType<string>().ToList() is { Count: > 0 } line)
            block.Children.Add(Kit.Caption(string.Join(" · ", line)));
        return TaskGroup.Of(block, "detail_brief", title);
    }

    /// <summary>Текст реплик с поиском. Точные фразы здесь бывают
    /// важнее записи: по ним диспетчер ищет имя и время, которые выговорил
    /// клиент.</summary>
    Control? TranscriptBlock(CallDetailState st)
    {
        // The view is chosen for the current time. A Hidden view means no block at all.
        var view = st.View(CallsHub.Now);
        if (view is TranscriptView.Hidden) return null;
        var why = st.NoStart;
        // A ready text supplies its own title; otherwise the generic transcript title is used.
        var block = Block("transcript", (view as TranscriptView.Ready)?.Text.Title ?? PhoneStrings.Transcript, out var inner);
        switch (view)
        {
            case TranscriptView.Loading:
                inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 4) });
                break;
            case TranscriptView.Ready ready:
                TextBody(inner, ready.Text, true);
                break;
            case TranscriptView.Running:
                inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 4) });
                inner.Children.Add(Kit.Text(PhoneStrings.TrRunning).TestId("transcript_running"));
                inner.Children.Add(Kit.TextButton(PhoneStrings.TrRefresh, "transcript_refresh",
                    () => Safe(_model!.RefreshTranscriptionAsync)));
                break;
            case TranscriptView.Empty:
                inner.Children.Add(Kit.Text(PhoneStrings.TrEmpty).TestId("transcript_empty"));
                break;
            case TranscriptView.None:
                // A call that cannot be started because it is the user's own gets its own text.
                inner.Children.Add(Kit.Text(why == NoStartReason.Own ? PhoneStrings.TrOwnNone
                    : PhoneStrings.TrNone).TestId("transcript_none"));
                break;
            case TranscriptView.Failed failed:
                var failedText = Kit.Text(PhoneStrings.TrFailed).TestId("transcript_failed");
                failedText.Foreground = Kit.Red;
                inner.Children.Add(failedText);
                // A budget failure uses a fixed text; otherwise the server's reason is shown, and
                // nothing is shown when the reason is null.
                if ((failed.Budget ? PhoneStrings.TrFailedBudget : failed.Reason) is { } reason) inner.Children.Add(Kit.Caption(reason));
                break;
            case TranscriptView.Expired expired:
                // Shows the number of days when it is known.
                inner.Children.Add(Kit.Text((expired.Days is { } d ? PhoneStrings.TrExpiredDays(d) : PhoneStrings.TrExpired)).TestId("transcript_expired"));
                break;
            case TranscriptView.NoAccess noAccess:
                inner.Children.Add(Kit.Text(noAccess.Reason switch
                {
                    NoAccessReason.Share => PhoneStrings.TrNoAccessShare,
                    NoAccessReason.Denied => PhoneStrings.TrNoAccessDenied,
                    _ => PhoneStrings.TrNoAccess
                }).TestId("transcript_no_access"));
                break;
            case TranscriptView.LoadFailed loadFailed:
                inner.Children.Add(Kit.Text(loadFailed.Offline ? PhoneStrings.TrNeedsInternet : PhoneStrings.TrLoadFailed));
                inner.Children.Add(Kit.TextButton(PhoneStrings.Retry, "transcript_retry", () => Safe(_model!.RetryTextsAsync)));
                break;
        }
        // The start button can appear next to any view. Its label depends on whether a transcript
        // ever existed, and it is disabled while a transcription runs.
        if (st.CanStart(CallsHub.Now))
        {
            var start = Kit.Button(view is TranscriptView.None ? PhoneStrings.TrStart : PhoneStrings.TrStartAgain, false,
                "transcribe", () => Safe(_model!.TranscribeAsync));
            start.IsEnabled = !st.Transcribing;
            start.Margin = new(0, 8, 0, 0);
            inner.Children.Add(start);
            if (st.Transcribing) inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 6, 0, 0) });
        }
        // Start errors are shown in red under the block.
        if (st.TranscribeError is { } fail)
        {
            var text = Kit.Caption(fail switch
            {
                TranscribeError.Own => PhoneStrings.TrNoAccess,
                TranscribeError.NoAudio => PhoneStrings.TrNoAudio,
                TranscribeError.Offline => PhoneStrings.TrNeedsInternet,
                _ => PhoneStrings.TrStartFailed
            });
            text.Foreground = Kit.Red;
            inner.Children.Add(text.TestId("transcribe_error"));
        }
        return block;
    }

    /// <summary>
    /// Only a searchable text with timed segments becomes _timed. A text without segments shows its
    /// body. From SearchMinSegments segments on, a search box filters the lines.
    /// </summary>
    void TextBody(StackPanel inner, PhoneCallText t, bool searchable = false)    {
        if (searchable && TranscriptTimeline.Timed(t.SegmentList)) _timed = t.SegmentList;
        if (t.SegmentList.Count == 0)
        {
            inner.Children.Add(Kit.Text(t.Body ?? "")); // summary приходит в body, segments пуст
            return;
        }
        StackPanel lines = new();
        if (searchable && t.SegmentList.Count >= SearchMinSegments)
        {
            WpfTextBox search = new() { Text = _query, Margin = new(0, 4, 0, 4), MinHeight = 32 };
            search.TestId("transcript_search");
            AutomationProperties.SetName(search, PhoneStrings.TrSearch);
            search.ToolTip = PhoneStrings.TrSearch;
            // Typing refills only the lines panel, not the whole page, so the text box itself is
            // not rebuilt.
            search.TextChanged += (_, _) =>
            {
                _query = search.Text;
                Segments(lines, t, _query);
            };
            inner.Children.Add(Kit.Caption(PhoneStrings.TrSearch));
            inner.Children.Add(search);
        }
        inner.Children.Add(lines);
        // A text that is not searchable ignores the stored query.
        Segments(lines, t, searchable ? _query : "");
    }

    /// <summary>Реплики с подсветкой совпадений. В полной записи каждая строка —
    /// маршрутная кнопка: время и прокрутка.</summary>
    void Segments(StackPanel lines, PhoneCallText t, string? query = "")
    {
        // Rebuilds the lines panel for one text, using the query as a filter and to highlight
        // matches.
        lines.Children.Clear();
        var linear = ReferenceEquals(_timed, t.SegmentList); // сниппет без записи новый объект — к нему время не привязано
        if (linear)
        {
            // The row list is reset only for the timed list, because only that list produces seek
            // rows.
            _segRows.Clear();
            _activeSeg = -1;
        }
        var filtered = TranscriptLogic.Matching(t.SegmentList, query ?? "");
        if (filtered.Count == 0)
            lines.Children.Add(Kit.Caption(PhoneStrings.TrNoMatches));
        var texts = CallsHub.Texts;
        // One frozen brush is shared by every match run in this pass.
        SolidColorBrush hit = new(Color.FromArgb(102, 245, 158, 11));
        hit.Freeze();
        // Maps each segment instance to its index in the full list. TryAdd keeps the first index
        // if the same instance appears twice, so filtered lines still map to their original
        // position.
        Dictionary<PhoneTextSegment, int> rowIndex = new(ReferenceEqualityComparer.Instance);
        for (var r = 0; r < t.SegmentList.Count; r++) rowIndex.TryAdd(t.SegmentList[r], r);
        foreach (var seg in filtered)
        {
            TextBlock tb = Kit.Text("", "Garvora.Text.Body", 2);
            if (linear)
            {
                // Timed lines start with their time in a muted brush.
                Run clockRun = new(TranscriptTimeline.Clock(seg.Start) + "  ");
                WpfCompat.SetResourceReference(clockRun, TextElement.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
                tb.Runs().Add(clockRun);
            }
            if (seg.Speaker is { } speaker) tb.Runs().Add(new Run(texts.Speaker(speaker) + ": ") { FontWeight = FontWeights.SemiBold });
            var pos = 0;
            // Each hit splits the text. For "hello world" with the hit (6, 5), the runs are "hello
            // " plain, "world" highlighted, then an empty tail. The slicing needs the hits in
            // ascending order without overlap.
            foreach (var (start, length) in TranscriptLogic.Hits(seg.Text, query ?? ""))
            {
                tb.Runs().Add(new Run(seg.Text[pos..start]));
                tb.Runs().Add(new Run(seg.Text.Substring(start, length)) { Background = hit });
                pos = start + length;
            }
            tb.Runs().Add(new Run(seg.Text[pos..]));
            // Lines become seek buttons only when there is a playable URL and no play error;
            // otherwise they are plain text.
            if (linear && _playUrl is { } && !_playError)
                lines.Children.Add(SegmentRow(tb, seg, rowIndex.GetValueOrDefault(seg)));
            else lines.Children.Add(tb);
        }
        // The highlight is redone for the freshly built rows.
        if (linear) UpdateActive();
    }

    /// <summary>Строка реплики — маршрутная кнопка: тап перемещает к времени.</summary>
    Button SegmentRow(TextBlock tb, PhoneTextSegment seg, int i)
    {
        // Tapping a line seeks to its time and starts playback if it is stopped.
        var row = Kit.Button("", false, "transcript_segment", () => PlayFrom(TranscriptTimeline.SeekMs(seg)));
        row.Content = tb;
        row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        row.Padding = new(6, 2);
        row.Margin = new(0, 1, 0, 1);
        row.BorderThickness = new(1);
        Mark(row, false);
        // The accessible name is the line's time followed by its text.
        AutomationProperties.SetName(row, TranscriptTimeline.Clock(seg.Start) + " " + seg.Text);
        AutomationProperties.SetHelpText(row, PhoneStrings.TrSeekHint);
        row.ToolTip = PhoneStrings.TrSeekHint;
        _segRows.Add((row, i));
        return row;
    }

    /// <summary>
    /// The test id changes with the state. The active row uses theme brushes by resource reference;
    /// inactive rows are transparent.
    /// </summary>
    static void Mark(Button b, bool on)
    {
        b.TestId(on ? "transcript_segment_active" : "transcript_segment");
        if (on)
        {
            WpfCompat.SetResourceReference(b, Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush"); // белая строка на фоне сливается с лентой — СЛ-2.3.1
            WpfCompat.SetResourceReference(b, Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        }
        else b.Background = b.BorderBrush = Avalonia.Media.Brushes.Transparent;
    }

    void UpdateActive()
    {
        var p = -1;
        // Nothing is highlighted until playback has started or the position has moved past zero.
        if (_timed is { } segs && _player is { } pl && (_playing || pl.Position > TimeSpan.Zero))
            p = TranscriptTimeline.ActiveIndex(segs, pl.Position.TotalSeconds);
        if (p == _activeSeg) return;
        _activeSeg = p;
        // When the active line changes, every row is marked again.
        foreach (var (b, i) in _segRows) Mark(b, i == p);
    }

    /// <summary>
    /// Seeks to the time and starts playback if it was stopped. Nothing happens when there is no
    /// URL to open.
    /// </summary>
    void PlayFrom(long ms)
    {
        EnsurePlayer();
        if (_player == null) return;
        _player.Position = TimeSpan.FromMilliseconds(ms);
        // The seek is also set on the player now; MediaOpened applies the pending seek once the
        // file opens.
        _pendingSeek = _opened ? null : ms; // чужой файл до MediaOpened Position сбрасывает
        // If playback is already running, only the seek happens.
        if (!_playing)
        {
            _playError = false;
            _player.Play();
            _playing = true;
            _playTick.Start();
        }
        UpdatePlayer(); // гонки не даём: положение ползунка не ждёт тик
    }

    /// <summary>Плашка закреплённого плеера поверх прокрутки; скрыта, пока
    /// блок записи виден.</summary>
    (Border Root, Button Play, TextBlock Position) PinnedPlayer()
    {
        // The pinned strip's button calls the same TogglePlay as the recording block's button.
        Button play = Kit.Button("", false, "pinned_play", TogglePlay); // подпись — через UpdatePlayer
        DockPanel.SetDock(play, Avalonia.Controls.Dock.Left);
        TextBlock position = Kit.Text("", "Garvora.Text.Section");
        position.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        position.Margin = new(8, 0, 0, 0);
        DockPanel.SetDock(position, Avalonia.Controls.Dock.Right);
        TextBlock caption = Kit.Caption(PhoneStrings.TrPinnedPlayer);
        caption.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        caption.Margin = new(10, 0, 0, 0);
        DockPanel row = new();
        row.Children.Add(play);
        row.Children.Add(position);
        row.Children.Add(caption);
        // The strip's width is capped to the body width and it sits at the top. Its bottom border
        // separates it from the content.
        Border pin = new()
        {
            Child = row,
            MaxWidth = MaxBodyWidth,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Padding = new(12, 6),
            Margin = new(16, 0, 20, 0),
            BorderThickness = new(0, 0, 0, 1)
        };
        // Hidden until UpdatePin finds the recording block scrolled out of view.
        pin.Visibility = Compat.Visibility.Collapsed;
        WpfCompat.SetResourceReference(pin, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        WpfCompat.SetResourceReference(pin, Border.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        AutomationProperties.SetName(pin, PhoneStrings.TrPinnedPlayer);
        return (pin.TestId("transcript_pinned_player"), play, position);
    }

    /// <summary>Видно ровно тогда, когда своя строка записи уже ушла выше
    /// видимой области: иначе плашка дублировала бы плеер прямо под собой.</summary>
    void UpdatePin()
    {
        // Needs a timed transcript, a playable URL, no error and a loaded recording block. The
        // block's bottom-left corner is mapped into the scroll viewer: at Y = -20 the block has
        // left the view and the pin shows; at Y = 15 it is hidden.
        var scrolled = _timed != null && _playUrl != null && !_playError
            && _recBlock is { IsLoaded: true } rec
            && rec.TranslatePoint(new(0, rec.Bounds.Height), _scroll) is { Y: < 0 };
        _pin.Visibility = scrolled ? Compat.Visibility.Visible : Compat.Visibility.Collapsed;
    }

    /// <summary>Карточка звонящего по данным АТС — когда облачной карточки
    /// нет.</summary>
    Control PaCallerBlock(PaCallerCard card)
    {
        // PBX card: name, company and label, the data's age, and a note when the data is minimal.
        var block = Block("detail_caller_card", PhoneStrings.CallerCard, out var inner);
        inner.Children.Add(Kit.Text(card.Name, "Garvora.Text.Section"));
        // Company and label are joined with " · ", and blank ones are skipped.
        if (new[] { card.Company, card.Label }.Where(x => !string.IsNullOrWhiteSpace(x)) is { } rest && rest.Any())
            inner.Children.Add(Kit.Caption(string.Join(" · ", rest!)));
        // Age is clamped at zero, so an AtMs later than the local clock shows zero instead of a
        // negative age.
        var age = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - card.AtMs);
        inner.Children.Add(Kit.Caption(PhoneStrings.PaSourcePbx + " · "
                                       + PhoneStrings.PaDataAge(Kit.Duration(TimeSpan.FromMilliseconds(age)))).TestId("caller_card_source"));
        if (card.Minimal)
            inner.Children.Add(Kit.Caption(PhoneStrings.PaReasonNeedsCloud).TestId("caller_card_minimal"));
        return block;
    }

    /// <summary>
    /// Shows at most two visits and two orders. An order line is the date, then the total in the
    /// "0.##" format, then "№" and the number, each only when present. For example, 1234.5 prints
    /// as "1234.5" and 12.0 as "12".
    /// </summary>
    Control CallerCard(PhoneCallerCard card)
    {
        var block = Block("detail_caller_card", PhoneStrings.CallerCard, out var inner);
        if (card.Counterparty is { } cp) inner.Children.Add(Kit.Text(cp.Name, "Garvora.Text.Section"));
        // The call count shows only when it is positive and the entry has a peer number.
        if (card.LastCalls is > 0 && Entry?.PeerNumber is { } peer)
            inner.Children.Add(Kit.Caption(PhoneStrings.CallsWithNumber(peer) + ": " + card.LastCalls));
        foreach (var visit in card.VisitList.Take(2))
            inner.Children.Add(Kit.Caption(visit.At + " · " + visit.Status));
        foreach (var order in card.OrderList.Take(2))
        {
            var at = order.AtMs is { } s
                ? DateTimeOffset.FromUnixTimeMilliseconds(s).ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
                : "";
            var total = order.Total is { } sum ? $" · {sum:0.##}" : "";
            inner.Children.Add(Kit.Caption(at + total + (order.Number is { } orderNumber ? " · №" + orderNumber : "")));
        }
        if (card.OpenCallbacks is > 0)
            inner.Children.Add(Kit.Caption(PhoneStrings.NeedCallBack + ": " + card.OpenCallbacks));
        return block;
    }

    Control? SummaryBlock(CallDetailState st)
    {
        // A summary appears only when the recording has finished loading, has a summary entry, and
        // the user has access to it.
        if (st.RecState != RecState.Done || st.Recording is not { } rec0) return null;
        var sum = TranscriptLogic.SummaryEntry(rec0);
        if (sum == null || TranscriptLogic.NoAccess(rec0, st.IsOwner) is not null) return null;
        var block = Block("summary", (st.Summary as TextLoad.Loaded)?.Text.Title ?? PhoneStrings.Summary, out var inner);
        // An expired summary shows a note and nothing else.
        if (sum.Status == "expired")
        {
            inner.Children.Add(Kit.Text(PhoneStrings.TrSummaryExpired));
            return block;
        }
        switch (st.Summary)
        {
            case TextLoad.Loaded { Text: var t }:
                TextBody(inner, t);
                break;
            case TextLoad.Failed failed:
                // Offline, 403 and other failures each get their own text. Retry is offered for
                // every failure except 403.
                inner.Children.Add(Kit.Text(failed.Offline ? PhoneStrings.TrNeedsInternet : failed.Status == 403 ? PhoneStrings.TrNoAccess : PhoneStrings.TrSummaryFailed));
                if (failed.Status != 403) inner.Children.Add(Kit.TextButton(PhoneStrings.Retry, "summary_retry", () => Safe(_model!.RetryTextsAsync)));
                break;
            // Anything not yet loaded or failed shows a loading bar.
            default:
                inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 4) });
                break;
        }
        return block;
    }

    /// <summary>Запись разговора: по <see cref="RecState"/> — плеер,
    /// причина или повтор.</summary>
    Control? RecordingBlock(CallDetailState st)
    {
        // Запись ведёт теперь АТС (КРМ-8): её файл воспроизводит Платформа из
        // пришедшей по ПУЛЛ разметки, без своего ключа.
        var pbxFile = st.PbxFile is { } pf && _shell.Host.PaMedia is { Equipped: true } ? pf : null;
        // Where the recording is kept decides the hint. CloudUntil with an UntilMs shows the date;
        // without one it falls back to the plain text.
        var hint = st.Where switch
        {
            RecWhere.Cloud => PhoneStrings.LsrRecOnPbx,
            RecWhere.CloudUntil when st.Entry.RecLocal?.UntilMs is { } until => PhoneStrings.LsrRecOnPbxUntil(
                DateTimeOffset.FromUnixTimeMilliseconds(until).ToLocalTime().ToString("d", CultureInfo.CurrentCulture)),
            RecWhere.CloudUntil => PhoneStrings.LsrRecOnPbx,
            RecWhere.WorkBox => PhoneStrings.LsrRecInArchive,
            RecWhere.WorkBoxAway => PhoneStrings.LsrRecArchiveOffline,
            _ => null
        };
        // No block is built for a missing recording with no PBX file and no hint.
        if (st.RecState == RecState.Missing && pbxFile == null && hint == null) return null;
        var block = Block("recording", PhoneStrings.WorkRecording, out var inner);
        if (hint != null) inner.Children.Add(Kit.Caption(hint).TestId(PhoneUiElements.Id(PhoneUiElement.RecordingBanner)));
        // The PBX player replaces every other recording state.
        if (pbxFile != null)
        {
            PbxPlayer(inner, pbxFile);
            return block;
        }
        var rec = st.Recording;
        switch (st.RecState)
        {
            // Case order matters. NeedsNetwork for an away archive gets only a retry button, since
            // its hint already explains the problem, before the general NeedsNetwork case.
            case RecState.NeedsNetwork when st.Where == RecWhere.WorkBoxAway:
                inner.Children.Add(Kit.TextButton(PhoneStrings.Retry, "recording_retry",
                    () => SafeAsync(_model!.RetryRecordingAsync)));
                break;
            case RecState.Loading:
                inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 4) });
                break;
            case RecState.Unavailable:
                inner.Children.Add(Kit.Text(PhoneStrings.RecordingUnavailable));
                break;
            case RecState.NeedsNetwork:
            case RecState.Failed:
                inner.Children.Add(Kit.Text(st.RecState == RecState.NeedsNetwork
                    ? PhoneStrings.RecordingNeedsInternet : PhoneStrings.RecordingLoadFailed));
                inner.Children.Add(Kit.TextButton(PhoneStrings.Retry, "recording_retry",
                    () => SafeAsync(_model!.RetryRecordingAsync)));
                break;
            case RecState.OwnOff:
                inner.Children.Add(Kit.Text(PhoneStrings.TrOwnOff).TestId("recording_own_off"));
                break;
            case RecState.Missing:
                break; // выше — баннер места; файла не было
            default:
                // In any other state: an own transcript without audio gets its note, a recording
                // without a URL gets a caption, and otherwise the player is built.
                if (rec is { OwnTranscript: true, AudioUrl: null })
                    inner.Children.Add(Kit.Text(PhoneStrings.TrOwnTranscript).TestId("recording_own_transcript"));
                else if (rec?.AudioUrl is not { } url)
                    inner.Children.Add(Kit.Caption(PhoneStrings.WorkRecordingNoAudio));
                else Player(inner, rec, url);
                break;
        }
        return block;
    }

    /// <summary>Запуск и пауза записи с АТС: плеер создаётся при
    /// первом нажатии, звук выводит Платформа.</summary>
    void TogglePbx(string file)
    {
        // Nothing happens unless PaMedia is equipped.
        if (_shell.Host.PaMedia is not { Equipped: true } media) return;
        if (_pbxPlay == null)
        {
            // The output runs its callbacks on the dispatcher. Playback changes re-render the
            // page.
            _pbxOut = new PaMediaPlayerOutput(a => WpfCompat.BeginInvoke(Dispatcher, a));
            _pbxPlay = media.CreatePlayback(_pbxOut);
            _pbxOut.Playback = _pbxPlay;
            _pbxPlay.Changed += _ => WpfCompat.BeginInvoke(Dispatcher, Render);
        }
        // Playing pauses. Paused or Failed tries Resume and starts again from the file if Resume
        // returns false. Loading ignores the press. Any other state starts playback.
        switch (_pbxPlay.State)
        {
            case PaPlaybackState.Playing:
                _pbxPlay.Pause();
                break;
            case PaPlaybackState.Paused or PaPlaybackState.Failed:
                if (!_pbxPlay.Resume()) _ = _pbxPlay.PlayAsync(file);
                break;
            case PaPlaybackState.Loading:
                break;
            default:
                _ = _pbxPlay.PlayAsync(file);
                break;
        }
        // The button label and the loading bar follow the new state.
        Render();
    }

    void Player(StackPanel inner, PhoneRecording rec, string url)
    {
        // Only the first URL is kept here; refreshed URLs are written directly by the failure and
        // retry paths.
        _playUrl ??= url;
        // After an error no player is created; playback restarts only through retry.
        if (!_playError) EnsurePlayer();

        DockPanel row = new() { Margin = new(0, 6, 0, 0) };
        _playButton = Kit.Button("", false, "play", TogglePlay); // подпись и доступность — UpdatePlayer
        DockPanel.SetDock(_playButton, Avalonia.Controls.Dock.Left);
        row.Children.Add(_playButton);
        _posText = Kit.Text("", "Garvora.Text.Section");
        _posText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        _posText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        row.Children.Add(_posText);
        inner.Children.Add(row);

        // The maximum is at least 1, so the slider never has an empty range.
        _seek = new Slider { Minimum = 0, Maximum = Math.Max(1, DurationMs(rec)), Margin = new(0, 8, 0, 0) };
        _seek.TestId("recording_seek");
        AutomationProperties.SetName(_seek, PhoneStrings.PlaybackPosition);
        // A user move creates the player if needed and seeks it.
        _seek.ValueChanged += (_, e) =>
        {
            if (_seekFromPlayer) return; // отражаем положение, не трогаем плеер
            EnsurePlayer();
            if (_player != null) _player.Position = TimeSpan.FromMilliseconds(e.NewValue);
            UpdatePlayer();
        };
        inner.Children.Add(_seek);

        // The failure text and a retry button sit under the slider.
        if (_playError)
        {
            DockPanel d = new();
            Button retry = Kit.TextButton(PhoneStrings.Retry, "play_retry", () => RetryPlayAsync());
            DockPanel.SetDock(retry, Avalonia.Controls.Dock.Right);
            d.Children.Add(retry);
            var failedText = Kit.Text(PhoneStrings.RecordingLoadFailed);
            failedText.Foreground = Kit.Red;
            d.Children.Add(failedText);
            inner.Children.Add(d);
        }
        UpdatePlayer();
    }

    double DurationMs(PhoneRecording rec)
    {
        // Uses the player's natural duration when it is known and positive, and otherwise the
        // recording's DurationSec, so 95 s gives 95000.
        if (_player?.NaturalDuration is { HasTimeSpan: true } natural && natural.TimeSpan.TotalMilliseconds > 0)
            return natural.TimeSpan.TotalMilliseconds;
        return rec.DurationSec * 1000d;
    }

    void EnsurePlayer()
    {
        // Does nothing when a player already exists or there is no URL.
        if (_player != null || _playUrl == null) return;
        _player = new MediaPlayer();
        _opened = false;
        _player.MediaFailed += (_, _) => OnMediaFailedAsync();
        _player.MediaOpened += (_, _) =>
        {
            _opened = true;
            // A seek remembered before the file opened is applied once and then cleared.
            if (_pendingSeek is { } ms && _player != null) _player.Position = TimeSpan.FromMilliseconds(ms);
            _pendingSeek = null;
            UpdatePlayer();
        };
        _player.MediaEnded += (_, _) =>
        {
            // At the end, the state, player and tick are reset, so the next press starts over.
            _playing = false;
            _player?.Stop();
            _playTick.Stop();
            UpdatePlayer();
        };
        _player.Open(new Uri(_playUrl));
    }

    /// <summary>
    /// Creates the player on demand and flips between play and pause.
    /// </summary>
    void TogglePlay()
    {
        EnsurePlayer();
        if (_player == null) return;
        if (_playing)
        {
            _player.Pause();
            _playing = false;
            _playTick.Stop();
        }
        else
        {
            // Pressing play clears an earlier error flag.
            _playError = false;
            _player.Play();
            _playing = true;
            _playTick.Start();
        }
        UpdatePlayer();
    }

    /// <summary>Ссылка на запись подписана на короткий срок — без нового
    /// запроса плеер мёртв до перезапуска. Запрос правит модель
    /// (<see cref="CallDetailModel.RefreshAudioUrlAsync"/>); вторая неудача —
    /// устойчивая, не следующая попытка.</summary>
    async Task OnMediaFailedAsync()
    {
        // Position and play state are captured before the player is dropped.
        var at = _player?.Position ?? TimeSpan.Zero;
        var wasPlaying = _playing;
        DropPlayer();
        // Only one automatic URL refresh happens. RetryPlayAsync is the only thing that allows
        // another.
        if (!_urlRefreshed && _model != null)
        {
            _urlRefreshed = true;
            string? fresh;
            try { fresh = await _model.RefreshAudioUrlAsync(); }
            catch (OperationCanceledException) { return; } // закрыли экран
            if (_closed) return;
            // A fresh URL opens a new player at the old position. TogglePlay resumes it because
            // DropPlayer has already cleared _playing.
            if (fresh != null)
            {
                _playUrl = fresh;
                EnsurePlayer();
                if (_player != null)
                {
                    _player.Position = at;
                    if (wasPlaying) TogglePlay();
                }
                return;
            }
        }
        // No refresh, or a refresh that returned nothing, leaves the error state and a retry
        // button.
        _playError = true;
        Render();
    }

    /// <summary>Ручной повтор воспроизведения — новая ссылка берётся заново:
    /// кнопкой её иногда берут сразу.</summary>
    async Task RetryPlayAsync()
    {
        // Allows one automatic refresh again. The old URL is kept when the refresh returns null,
        // and TogglePlay then starts playback.
        _urlRefreshed = false;
        _playError = false;
        DropPlayer();
        if (_model != null)
        {
            try
            {
                var fresh = await _model.RefreshAudioUrlAsync();
                _playUrl = fresh ?? _playUrl;
            }
            catch (OperationCanceledException) { return; }
        }
        if (_closed) return;
        TogglePlay();
    }

    void DropPlayer()
    {
        // Stops everything tied to the current player, so the next EnsurePlayer starts fresh.
        _playTick.Stop();
        _playing = false;
        _opened = false;
        _player?.Close();
        _player = null;
    }

    void UpdatePlayer()
    {
        // Does nothing when the model has no recording.
        if (_model?.State.Recording is not { } rec) return;
        var dur = DurationMs(rec);
        // The position is clamped to the duration. A player at 100 s with a 95000 ms duration
        // shows 95000.
        var pos = Math.Min(_player?.Position.TotalMilliseconds ?? 0, Math.Max(0, dur));
        var texts = CallsHub.Texts;
        if (_playButton != null)
        {
            _playButton.Content = (_playing ? "⏸ " : "▶ ") + (_playing ? PhoneStrings.Pause : PhoneStrings.Listen);
            AutomationProperties.SetName(_playButton, _playing ? PhoneStrings.Pause : PhoneStrings.Listen);
        }
        if (_posText != null)
            _posText.Text = Kit.Duration(TimeSpan.FromMilliseconds(pos)) + " / " + Kit.Duration(TimeSpan.FromMilliseconds(dur));
        if (_seek != null)
        {
            // The guard keeps the write-back from being treated as a user seek.
            _seekFromPlayer = true;
            _seek.Maximum = Math.Max(1, dur);
            _seek.Value = pos;
            _seekFromPlayer = false;
            // The accessible help text uses whole seconds, truncated.
            AutomationProperties.SetHelpText(_seek, PhoneStrings.PositionOf(texts.Duration((int)(pos / 1000)), texts.Duration((int)(dur / 1000))));
        }
        var playText = _playing ? PhoneStrings.Pause : PhoneStrings.Listen;
        // The pin's labels are updated even when no recording block is rendered.
        _pinPlay.Content = (_playing ? "⏸ " : "▶ ") + playText;
        AutomationProperties.SetName(_pinPlay, playText);
        _pinPos.Text = Kit.Duration(TimeSpan.FromMilliseconds(pos)) + " / " + Kit.Duration(TimeSpan.FromMilliseconds(dur));
        UpdateActive();
    }

    static Control Summary(PhonePbxLogEntry e, PbxWords words, string guest, PhoneTexts texts)
    {
        // Rows whose value is blank are dropped. "To" prefers the line label and number. Status
        // prefers the special label, then the colleague who answered, then the general status.
        // Hang-up falls back to the raw value.
        var rows = new List<(string Key, string? Value)>
        {
            (PhoneStrings.WorkFromLabel, PbxTraceText.PartyTitle(e.From, words)),
            (PhoneStrings.WorkToLabel, CallLine.Full(e.LineLabel, e.LineNumber) ?? PbxTraceText.PartyTitle(e.To, words)),
            (PhoneStrings.WorkWhenLabel, e.StartedAtMs is { } at ? When(at) : null),
            (PhoneStrings.WorkStatusLabel, e.Special is { } sp ? texts.SpecialLabel(sp) : PbxTraceText.ColleagueAnswered(e, texts) ?? PbxTraceText.Status(e, words, guest)),
            (PhoneStrings.WorkAnsweredByLabel, e.AnsweredBy is { } ab ? PbxTraceText.PartyTitle(ab, words) : null),
            (PhoneStrings.WorkTransferredToLabel, e.TransferredTo is { } tt ? PbxTraceText.PartyTitle(tt, words) : null),
            (PhoneStrings.WorkTransferredByLabel, e.TransferredBy is { } tb ? PbxTraceText.PartyTitle(tb, words) : null),
            (PhoneStrings.WorkWaitLabel, e.RingSec > 0 ? texts.Duration(e.RingSec) : null),
            (PhoneStrings.WorkTalkLabel, e.TalkSec > 0 ? texts.Duration(e.TalkSec) : null),
            (PhoneStrings.WorkHangupByLabel, e.HangupBy is { } hb ? words.HangupBy(hb) ?? hb : null),
            (PhoneStrings.WorkLineLabel, e.TrunkName)
        };

        Grid grid = new();
        // Key and value columns split the width 40 to 60.
        grid.ColumnDefinitions.Add(new() { Width = new(0.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(0.6, GridUnitType.Star) });
        var row = 0;
        // The row index counts only the rows that were kept.
        foreach (var (key, value) in rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
        {
            grid.RowDefinitions.Add(new() { Height = Avalonia.Controls.GridLength.Auto });
            var k = Kit.Caption(key);
            Grid.SetRow(k, row);
            grid.Children.Add(k);
            var v = Kit.Text(value!);
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            grid.Children.Add(v);
            row++;
        }
        return TaskGroup.Card(grid, "detail_summary", PhoneStrings.WorkCallDetails);
    }

    /// <summary>Блок «не запоминать номер»: одно подтверждённое действие,
    /// результат — текстом на месте.</summary>
    Control ForgetBlock(CallDetailState st)
    {
        // A null Forgot shows the button; true or false shows the result text. Any failure shows
        // in red below.
        StackPanel inner = new() { Margin = new(0, 4, 0, 0) };
        if (st.Forgot is { } forgot)
            inner.Children.Add(Kit.Text(forgot ? PhoneStrings.Forgotten : PhoneStrings.NotRemembered).TestId("forget_done"));
        else
            inner.Children.Add(Kit.TextButton(PhoneStrings.DontRememberStaff, "forget_number",
                () => _ = ConfirmForgetAsync()));
        if (st.ForgetFailed is { } err)
        {
            var failed = Kit.Caption(err.Offline ? PhoneStrings.NoInternet : $"{PhoneStrings.LoadFailed} ({err.Status} {err.Code})");
            failed.Foreground = Kit.Red;
            inner.Children.Add(failed);
        }
        return inner;
    }

    async Task ConfirmForgetAsync()
    {
        // The number is forgotten only after the user confirms, and only when a model exists.
        var dialog = new GarvoraDialog { Title = PhoneStrings.DontRememberStaff };
        dialog.Content = Kit.Text(PhoneStrings.ForgetExplain);
        dialog.PrimaryText = PhoneStrings.Apply;
        dialog.SecondaryText = PhoneStrings.Cancel;
        dialog.ShowSecondary = true;
        dialog.TestId("forget_confirm");
        if (await GarvoraDialogs.ShowAsync(_shell, dialog) && _model != null)
            Safe(_model.ForgetAsync);
    }

    /// <summary>
    /// The PBX's own recording file: one button that plays, pauses and resumes it (<see cref="TogglePbx"/>),
    /// a bar while the file loads, and the failure.
    /// </summary>
    void PbxPlayer(StackPanel inner, string file)
    {
        // With no playback created yet, the state is Idle. The button is disabled while the file
        // loads.
        var state = _pbxPlay?.State ?? PaPlaybackState.Idle;
        var playing = state == PaPlaybackState.Playing;
        var play = Kit.Button((playing ? "⏸ " : "▶ ") + (playing ? PhoneStrings.Pause : PhoneStrings.Listen), false,
            "recording_pbx_play", () => TogglePbx(file));
        play.IsEnabled = state != PaPlaybackState.Loading;
        play.Margin = new(0, 6, 0, 0);
        inner.Children.Add(play);
        if (state == PaPlaybackState.Loading)
            inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 6, 0, 0) });
        if (state == PaPlaybackState.Failed)
        {
            var failed = Kit.Text(PhoneStrings.RecordingLoadFailed);
            failed.Foreground = Kit.Red;
            inner.Children.Add(failed);
        }
    }
}
