using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Coach;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Voip.Cloud;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garvora.UI.Controls;                   // TestIdExtensions
using Garvora.Core.Support;                  // Info/Warn (CoreLogExtensions)

namespace Garvora.Phone.Ui;

internal sealed class CallTranslateHub
{
    private readonly PhoneShell _shell;
    private readonly Button _line;
    private readonly StackPanel _lineBox;
    private readonly StackPanel _lineHost;
    // Поток под плашкой — внутри той же _lineHost, прямо под ней.
    private readonly ContentControl _flow;
    private readonly TextBlock _lineText;
    private readonly TextBlock _phrase;

    // сессия перевода текущего звонка (одна на хаб)
    public CallTranslateSession? Session { get; private set; }
    public event Action? Changed;

    /// <summary>Один хаб на оболочку: все просмотры панели видят одну и ту же сессию.</summary>
    private static readonly ConditionalWeakTable<PhoneShell, CallTranslateHub> All = [];
    /// <summary>
    /// GetValue creates at most one hub per shell, and the table does not keep the shell alive, so
    /// the hub lives as long as its shell.
    /// </summary>
    public static CallTranslateHub Of(PhoneShell shell) =>
        All.GetValue(shell, static s => new CallTranslateHub(s));

    private CallTranslateHub(PhoneShell shell)
    {
        _shell = shell;

        // Свёрнутая плашка — прозрачная кнопка без заливки.
        _line = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new(8, 4, 8, 4), Margin = new(0, 6, 0, 0),
        };
        _line.TestId("translate-line");
        _line.Click += (_, _) => _openLine?.Invoke();

        // схлопнутая строка: короткое состояние и под ним превью последней фразы перевода
        _lineBox = new StackPanel();
        _lineText = Kit.Caption("");
        _phrase = Kit.Text("", "Garvora.Text.Body");
        _lineBox.Children.Add(_lineText);
        _lineBox.Children.Add(_phrase);

        // обёртка линии хранит её в одном месте дерева панели; _flow — под чертой, внутри неё же
        _lineHost = new StackPanel();
        _lineHost.Children.Add(_line);
        _flow = new ContentControl { Margin = new(8, 0, 8, 0) };
        _lineHost.Children.Add(_flow);
        // поток и плашка перерисовываются отдельно по каждому Changed
        Changed += RenderFlow;
        Changed += RenderLine;
    }

    private PhoneHost Host => _shell.Host;

    /// <summary>тег UI-языка: язык из настроек, иначе язык интерфейса ОС</summary>
    public string UiTag => UiTagOf(Host);
    public static string UiTagOf(PhoneHost host) => host.Prefs.Language ?? CultureInfo.CurrentUICulture.Name;

    /// <summary>Заводит сессию перевода для звонка и подписывается на изменения движка.</summary>
    public void Follow(PhoneCallView c)
    {
        if (Session?.CallId == c.Id) return;
        Stop();                                              // звонок сменился — прежний хвост обрываем
        var engine = Host.Engine;
        // resubscribe only when the engine instance changes, so repeated Follow calls never stack
        // OnEngine handlers.
        if (engine is not null && !ReferenceEquals(engine, _engine))
        {
            if (_engine is not null)
                _engine.Changed -= OnEngine;
            _engine = engine;
            engine.Changed += OnEngine;
        }

        // облачный вызов — перевод через облачную линию, только пока этот вызов активен
        var cloud = c.CloudCallId;
        if (cloud is not null)
        {
            var cloudLine = Host.Engine?.Cloud;
            // a cloud call gets a session only while it is the cloud line's active call; otherwise
            // Stop has already run and no session remains.
            if (cloudLine?.Snapshot.Active is not { } active || active.CallId != cloud)
                return;
            var backend = new CloudDeviceTranslateBackend(Host.Api, Host.Connector.Account?.OwnerId ?? "",
                active.LocationId, cloud, new CloudLineTranslatePort(cloudLine)) { UiTag = UiTag };
            backend.Updated += Wake;
            _cloudBackend = backend;
            // no socket location is passed, so the frame socket is never started for cloud
            // sessions; updates come through Updated waking the loop.
            StartSession(c, backend, null);
            return;
        }
        // without a cloud call, translation needs both the allowed API root and a signed-in
        // account; otherwise there is simply no session.
        if (CallTranslateLogic.CloudAllowed(Host.Api.ApiRoot) && Host.Connector.Account is { } acc)
        {
            StartSession(c,
                new ApiTranslateBackend(Host.Api,
                    acc.OwnerId, acc.LocationId), acc.LocationId);
        }
    }

    private void StartSession(PhoneCallView c, ITranslateBackend backend, string? socketLocation)
    {
        var prefsTl = new PrefsTranslateMemory(Host.Prefs, () => Host.Sub);
        // "My language" starts as the user's translation language, read now if it never was.
        var xfer = XferHub.Of(_shell);
        if (xfer.Lang is null) _ = xfer.RefreshLangAsync();
        var session = new CallTranslateSession(c.Id, backend, prefsTl, () => UiTag, () => xfer.Lang?.Effective);
        session.AutoExpected = c.TranslateAuto is not null;
        session.Changed += OnSession;
        session.Kick += Wake;
        _socketLoc = socketLocation;
        Session = session;
        var cts = new CancellationTokenSource();
        _loop = cts;
        _ = LoopAsync(session, socketLocation, cts.Token);
        Changed?.Invoke();
    }

    /// <summary>Сессия этого вызова (<c>null</c> — нет / другой звонок).</summary>
    public CallTranslateSession? For(string callId) => Session?.CallId == callId ? Session : null;

    /// <summary>Сокет кадров перевода нужен, пока перевод активен или занят и известна локация.</summary>
    private void SyncSocket(string? locationId = null)
    {
        if (locationId is not null) _socketLoc = locationId;
        // the location is set when a session starts and refreshed by its loop; cloud sessions have none.
        var want = Session is { } s && (PhoneTranslateStates.IsActive(s.Ui.State) || s.Ui.Busy)
                   && _socketLoc is not null;
        if (want && _socket is null) StartSocket(_socketLoc!);
        else if (!want && _socket is not null) StopSocket();
    }

    private void StartSocket(string locationId)
    {
        var cts = new CancellationTokenSource();
        _socket = cts;
        var acc = Host.Connector.Account;
        // the owner id goes with the socket only when the account's own location is the one
        // requested; any other location connects without it.
        var client = Host.SocketOf(acc is not null && acc.LocationId == locationId ? acc.OwnerId : null,
                locationId)
            .Coach(new ClientWebSocketCoachTransport());
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // frames arrive on a pool thread, so each one is marshalled to the UI dispatcher
                // before it touches the session. A true result means the socket was closed for
                // lack of rights, and polling carries on alone.
                if (await client.RunAsync(locationId, f =>
                {
                    if (f is CoachFrame.TranslateSignal t) _shell.Dispatcher.BeginInvoke(() => OnSignal(t.Raw));
                }, token).ConfigureAwait(false))
                    Host.Log.Info("translate", "сокет кадров перевода закрыт по правам — только опрос");
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    private void StopSocket() { _socket?.Cancel(); _socket?.Dispose(); _socket = null; }

    /// <summary>Кадр перевода разбирает сессия (<c>CallTranslateSession.OnFrame</c>), хаб только будит цикл.</summary>
    public void OnSignal(JsonElement raw)
    {
        if (Session is not { } s || TranslateFrame.Parse(raw, Host.Sub) is not { } t) return;
        // the loop is woken only when the session reports the frame changed something.
        if (s.OnFrame(t)) Wake();
    }

    /// <summary>
    /// engine changes may be raised off the UI thread; the check and Stop run on the dispatcher. A
    /// call that is missing or no longer active ends the session.
    /// </summary>
    private void OnEngine() => _shell.Dispatcher.BeginInvoke(() =>
    {
        if (Session is { } s && Host.Engine?.Calls.Any(x => x.Id == s.CallId && x.IsActive) != true)
        {
            Stop();
            Changed?.Invoke();                              // звонок завершён — сессии больше нет
        }
    });

    private void OnSession()
    {
        SyncSocket();
        Changed?.Invoke();
    }

    private void Stop()
    {
        _loop?.Cancel();
        _loop?.Dispose();
        _loop = null;
        StopSocket();
        // unsubscribe before dropping the session, so a stale session can neither re-render the
        // hub nor wake the next loop.
        if (Session is not null) { Session.Changed -= OnSession; Session.Kick -= Wake; }
        Session = null;
        if (_cloudBackend is { } cb)
        {
            cb.Updated -= Wake;
            cb.Dispose();
            _cloudBackend = null;
        }
    }

    /// <summary>
    /// TrySetResult makes repeated wakes a no-op until the loop arms a new source.
    /// </summary>
    private void Wake() => _kick?.TrySetResult();

    private PhoneEngine? _engine;
    private CancellationTokenSource? _loop, _socket;
    private TaskCompletionSource? _kick;
    private CloudDeviceTranslateBackend? _cloudBackend;                   // держим для подписки на Updated
    private string? _socketLoc;
    private string? _lineFor;
    private Action? _openLine;

    private async Task LoopAsync(CallTranslateSession s, string? locationId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // звонок сняли — опрос окончен
            var call = Host.Engine?.Calls.FirstOrDefault(x => x.Id == s.CallId);
            if (call is null || !call.IsActive) break;
            // polling happens only while talking; Tick and the wait still run when the call is not
            // in conversation.
            if (call.IsTalking)
            {
                try { await s.PollAsync(() => FallbackCallRef(call), ct); }
                catch (Exception ex) when (ex is not OperationCanceledException) { Host.Log.Warn("translate", $"my-translate: {ex.GetType().Name}"); }
                if (ct.IsCancellationRequested) break;
            }
            s.Tick();
            if (locationId is not null) SyncSocket(locationId);
            // continuations run asynchronously, so Wake called from the UI thread never runs the
            // next loop turn inline.
            var kick = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _kick = kick;
            // the turn ends after WaitSec seconds or on a wake, whichever is first. A cancelled
            // delay also completes WhenAny, and the while check then exits.
            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(s.WaitSec(call.IsTalking)), ct), kick.Task);
        }
    }

    /// <summary>Фолбэк ключа звонка: серверный id записи, иначе у входящего — PBX id.</summary>
    private string? FallbackCallRef(PhoneCallView call)
    {
        var serverId = PhoneShellFeatures.Features(_shell).Recorder.ServerCallId(call.Id);
        // for outgoing calls there is no PBX fallback, so the result can be null.
        if (serverId is null && !call.Outgoing) serverId = call.PbxCallId;
        return serverId;
    }

    /// <summary>Пункт меню перевода у активного звонка <see cref="CallView"/>: a11y-имя <c>call.translate</c>,
    /// при активном переводе — ещё строка состояния. Клик — <c>OpenTranslate</c> самого экрана.</summary>
    public MenuItem? MenuItem(PhoneCallView c, CallView view)
    {
        // no menu entry unless the call is talking, this hub's session belongs to it and the entry
        // is not hidden.
        if (!c.IsTalking || For(c.Id) is not { } s || s.Ui.Entry == TranslateEntry.Hidden) return null;
        var menuCap = new StackPanel();
        menuCap.Children.Add(new TextBlock { Text = PhoneStrings.CtrMenu });
        if (PhoneTranslateStates.IsActive(s.Ui.State))
        {
            var mCap = Kit.Caption(PhoneStrings.Table.Get(PhoneTranslateStates.LabelKey(s.Ui.State)));
            mCap.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Accent.Brush");
            menuCap.Children.Add(mCap);
        }
        var item = new MenuItem { Header = menuCap };
        item.TestId("call.translate").A11yName(PhoneStrings.CtrMenu);
        item.Click += (_, _) => view.OpenTranslate(c);
        return item;
    }

    /// <summary>Плашка и поток перевода в линии звонка; <paramref name="open"/> вызывается кликом по плашке.</summary>
    public Control LineFor(PhoneCallView c, Action open)
    {
        // A control has only one visual parent, so the shared line is detached from its previous
        // panel before being handed to the caller, who adds it again.
        if (_lineHost.Parent is Panel p) p.Children.Remove(_lineHost);         // переставить в другую колонку
        // later renders look the session up by this id, so if the hub is following a different
        // call, the line and flow hide.
        _lineFor = c.Id;                                     // подпись плашки — ко звонку экрана
        _openLine = open;
        _line.Content = _lineBox;
        _phrase.FontStyle = FontStyles.Italic;
        _phrase.TextAlignment = _lineText.TextAlignment = TextAlignment.Center;
        _phrase.TextWrapping = _lineText.TextWrapping = TextWrapping.Wrap;
        RenderLine();
        RenderFlow();
        return _lineHost;
    }

    /// <summary>Поток под плашкой — внутри _lineHost; без сессии скрыт.</summary>
    private void RenderFlow()
    {
        // по id звонка экрана: плашка закреплена на одном звонке
        var callId = _lineFor;
        CallTranslateSession? s = callId is null ? null : For(callId);
        var view = s is null ? null : CallTranslateFlow.Block(s, LangName, inSheet: false, _openLine);
        _flow.Content = view;
        _flow.Visibility = view is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Свёрнутая плашка: короткое состояние + превью последней фразы в курсиве,
    /// длинная фраза обрезается с многоточием.</summary>
    private void RenderLine()
    {
        var callId = _lineFor;
        TranslateUi? u = callId is null ? null : For(callId)?.Ui;
        if (u is null || (!PhoneTranslateStates.IsActive(u.State) && u.State != PhoneTranslateState.Broken))
        {
            _line.Visibility = Visibility.Collapsed;
            return;
        }
        // an error outranks switching, same-language and the live text.
        bool err = u.Stuck || u.State == PhoneTranslateState.Broken;
        _lineText.Text = err ? PhoneStrings.CtrLineError
            : u.Switching ? PhoneStrings.CtrSwitching
            : u.SameLang ? PhoneStrings.CtrTkSameLang
            : u.State == PhoneTranslateState.Translates
                ? PhoneStrings.Table.Format(u.LiveLineKey, ("lang", GuestName(u)))
            : PhoneStrings.Table.Get(PhoneTranslateStates.LineKey(u.State)
                ?? PhoneTranslateStates.LabelKey(u.State));
        // the local red value is replaced by the resource reference once the error clears.
        if (err) _lineText.Foreground = Kit.Red;
        else _lineText.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var phrase = u.State == PhoneTranslateState.Translates ? u.LastPhrase : null;
        // a 200-character phrase shows as its first 157 characters plus "…", 158 in all; exactly
        // 160 is shown whole.
        _phrase.Text = phrase is { Length: > 160 } p ? p[..157] + "…" : phrase ?? "";
        _phrase.Visibility = string.IsNullOrEmpty(phrase) ? Visibility.Collapsed : Visibility.Visible;
        _line.A11yName(phrase is null ? _lineText.Text : _lineText.Text + ". " + phrase);
        _line.Visibility = Visibility.Visible;
    }

    /// <summary>Недавние языки перевода из настроек подписчика.</summary>
    public IReadOnlyList<string> Recent => new PrefsTranslateMemory(Host.Prefs, () => Host.Sub).Recent;

    /// <summary>Имя языка в UI-языке; неизвестный код возвращается как есть.</summary>
    public string LangName(string code)
    {
        // an unknown code is shown as the raw code.
        CallTranslateLanguages.Language? l = CallTranslateLanguages.ByCode(code);
        return l is null ? code : CallTranslateLogic.DisplayName(l, UiTag);
    }

    /// <summary>Имя языка гостя; при автоопределении — распознанный язык, а без него <c>PhoneStrings.CtrAuto</c>.</summary>
    public string GuestName(TranslateUi u) => u.GuestLang != "auto"
        ? LangName(u.GuestLang)
        : u.Detected is { } det ? LangName(det) : PhoneStrings.CtrAuto;
}
