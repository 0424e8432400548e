using System.Threading.Channels;
using Garvora.Core.Support;
using Garvora.Platform.Notifications;

namespace Garvora.Platform.Linux.Notifications;

/// <summary>
/// Показ тостов через сервер уведомлений Freedesktop на сессионной шине. XML тоста разбирается в
/// <see cref="ToastContent"/> и переводится в вызов <c>Notify</c>; все обращения к шине идут по одной очереди.
/// </summary>
public sealed class LinuxNotificationPresenter : INotificationPresenter, IDisposable
{
    private readonly string _appName;
    private readonly string _desktopEntry;
    private readonly string _icon;
    private readonly INotificationBus _bus;
    private readonly ICoreLog _log;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Всё, что идёт к шине: показ, закрытие, истечение срока. Одна очередь с одним читателем.
    /// </summary>
    private readonly Channel<Func<Task>> _queue = Channel.CreateUnbounded<Func<Task>>(new()
    {
        SingleReader = true,
    });

    private readonly Task _worker;
    private readonly object _lock = new();
    private readonly Dictionary<string, Shown> _byKey = new(StringComparer.Ordinal);
    private readonly Dictionary<uint, string> _byId = new();
    private readonly Dictionary<uint, string> _tokens = new();
    private IReadOnlySet<string>? _caps;
    private int _anon;

    /// <summary>
    /// Презентер по имени приложения и его десктоп-файлу. <paramref name="desktopEntry"/> — имя файла без
    /// расширения; без явной иконки используется оно же.
    /// </summary>
    public LinuxNotificationPresenter(
        string appName,
        string desktopEntry,
        string? icon = null,
        INotificationBus? bus = null,
        ICoreLog? log = null,
        Func<DateTimeOffset>? now = null)
    {
        _appName = appName;
        _desktopEntry = desktopEntry;
        // Falls back to the desktop entry name, and to an empty string only when both are null.
        _icon = icon ?? desktopEntry ?? "";
        _log = log ?? NullCoreLog.Instance;
        _bus = bus ?? new FreedesktopNotifications(log: _log);
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Bus signals can arrive on the bus's own thread, so the handlers touch shared maps only
        // under _lock.
        _bus.ActionInvoked += OnAction;
        _bus.Closed += OnClosed;
        _bus.ActivationToken += OnToken;
        // There is a single worker, so bus calls never overlap and run in the order they were
        // queued.
        _worker = Task.Run(Work);
    }

    /// <summary>
    /// Нажатие по уведомлению или его кнопке: действие из тоста и токен активации, если сервер его прислал.
    /// </summary>
    public event Action<LinuxNotificationActivation>? Activated;

    /// <summary>
    /// Последняя ошибка обращения к серверу уведомлений; сбрасывается после удачного показа.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>Для тестов: сколько уведомлений ещё идёт. Не свойство поведения.</summary>
    internal int Tracked { get { lock (_lock) return _byId.Count; } }

    // --- INotificationPresenter ----------------------------------------------------------------

    public void Show(string toastXml, string? tag, string? group, DateTimeOffset? expiresAt)
    {
        var content = ToastContent.Parse(toastXml);
        if (content == null)
        {
            _log.Warn("notify", "toast не разобран — уведомление не показано");
            return;
        }

        // Без тега каждый показ — отдельное анонимное уведомление.
        var key = Key(tag, group) ?? "anon/" + Interlocked.Increment(ref _anon);
        Enqueue(() => ShowAsync(key, content, expiresAt));
    }

    public void Remove(string? tag, string? group)
    {
        var key = Key(tag, group);
        if (key != null) Enqueue(() => RemoveAsync(key));
    }

    /// <summary>
    /// Маркер очереди — для тестов: завершается, когда выполнено всё, что поставлено в очередь до него.
    /// </summary>
    public Task FlushAsync(CancellationToken ct = default)
    {
        // Continuations run asynchronously so the awaiting caller does not run on the worker and
        // stall the queue.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() => { done.TrySetResult(); return Task.CompletedTask; });
        return done.Task.WaitAsync(ct);
    }

    public void Dispose()
    {
        // The writer is completed first, so later Enqueue calls, including from timers that still
        // fire, are dropped and logged.
        _queue.Writer.TryComplete();
        _bus.ActionInvoked -= OnAction;
        _bus.Closed -= OnClosed;
        _bus.ActivationToken -= OnToken;
        lock (_lock) foreach (var s in _byKey.Values) s.Expiry?.Dispose();
    }

    // --- Разбор --------------------------------------------------------------------------------

    /// <summary>
    /// XML тоста → то, что примет <c>Notify</c>. Чистое сопоставление, без шины: именно его тестируют,
    /// чтобы не поднимать настоящий сеанс и не бить по настоящему серверу.
    /// </summary>
    public static FreedesktopNotification Map(string appName, string desktopEntry, string icon,
        ToastContent t, IReadOnlySet<string> caps, uint replacesId,
        out Dictionary<string, string> actions)
    {
        actions = new(StringComparer.Ordinal);
        var buttons = new List<FreedesktopAction>();
        var acts = caps.Contains("actions");

        // The server uses the "default" key for a click on the notification body. It is offered
        // only when the server reports "actions".
        if (acts && !string.IsNullOrEmpty(t.Launch))
        {
            actions["default"] = t.Launch;
            buttons.Add(new FreedesktopAction("default", appName));
        }

        if (acts)
            for (var i = 0; i < t.Buttons.Count; i++)
            {
                // Button keys are positional ("a0", "a1", …). OnAction maps them back to the
                // toast's action strings.
                var key = "a" + i;
                actions[key] = t.Buttons[i].Action;
                buttons.Add(new FreedesktopAction(key, t.Buttons[i].Label));
            }

        var markup = caps.Contains("body-markup");

        // Сценарий задаёт срочность, звук, удержание и срок показа.
        var (urgency, sound, resident, timeout) = t.Scenario switch
        {
            "incomingCall" => (NotificationUrgency.Critical, "phone-incoming-call", true, 0),
            "alarm" => (NotificationUrgency.Critical, "alarm-clock-elapsed", true, 0),
            "urgent" => (NotificationUrgency.Critical, "dialog-warning", false, -1),
            "reminder" => (NotificationUrgency.Normal, "message-new-instant", true, 0),
            _ => (NotificationUrgency.Normal, "message-new-instant", false, -1),
        };

        // Без заголовка текст тоста становится заголовком уведомления.
        var hasTitle = !string.IsNullOrWhiteSpace(t.Title);
        // For example, Title "" and Body "Hi" give summary "Hi" and an empty body.
        var summary = hasTitle ? t.Title! : (t.Body ?? "");
        var body = hasTitle ? (t.Body ?? "") : "";

        return new FreedesktopNotification
        {
            AppName = appName,
            ReplacesId = replacesId,
            Icon = icon,
            Summary = summary,
            Body = markup ? EscapeMarkup(body) : body,
            DesktopEntry = desktopEntry,
            Category = t.Scenario == "incomingCall" ? "call.incoming" : null,
            Actions = buttons,
            Urgency = urgency,
            SoundName = sound,
            SuppressSound = t.Silent,
            Resident = resident,
            ExpireTimeoutMs = timeout,
        };
    }

    /// <summary>
    /// Экранирует <c>&amp; &lt; &gt;</c> для серверов, которые разбирают разметку тела.
    /// </summary>
    internal static string EscapeMarkup(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Ключ уведомления — <c>{группа}/{тег}</c>. Без тега ключа нет, и уведомление анонимное.
    /// </summary>
    private static string? Key(string? tag, string? group) =>
        string.IsNullOrEmpty(tag) ? null : group + "/" + tag;

    private void Enqueue(Func<Task> op)
    {
        // An unbounded channel refuses a write only after it is completed in Dispose.
        if (!_queue.Writer.TryWrite(op)) _log.Warn("notify", "презентер закрыт — операция уведомления отброшена");
    }

    private async Task Work()
    {
        await foreach (var op in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // A failing operation does not stop the loop. Its message stays in LastError until the
            // next successful show.
            try { await op().ConfigureAwait(false); }
            catch (Exception ex) { LastError = ex.Message; _log.Warn("notify", "сервер уведомлений", ex); }
        }
    }

    private async Task ShowAsync(string key, ToastContent content, DateTimeOffset? expiresAt)
    {
        // Capabilities are fetched once, on the first show, and cached. Only the worker reads or
        // writes _caps.
        _caps ??= new HashSet<string>(
            await _bus.CapabilitiesAsync().ConfigureAwait(false), StringComparer.Ordinal);

        if (content.Buttons.Count > 0 && !_caps.Contains("actions"))
            _log.Info("notify", "сервер уведомлений не умеет кнопки (нет capability actions) — показ без них");

        uint replaces;
        // A notification already shown under the same key is replaced in place. 0 asks the server
        // for a new one.
        lock (_lock) replaces = _byKey.TryGetValue(key, out var old) ? old.Id : 0;

        var n = Map(_appName, _desktopEntry, _icon, content, _caps, replaces, out var actions);
        // The bus call is awaited outside the lock so signal handlers are not blocked meanwhile.
        var id = await _bus.NotifyAsync(n).ConfigureAwait(false);

        LastError = null;
        lock (_lock)
        {
            if (_byKey.TryGetValue(key, out var prev))
            {
                // The old timer is disposed so it cannot close the replacement when the server
                // reuses the same id.
                prev.Expiry?.Dispose();
                if (prev.Id != id) _byId.Remove(prev.Id);
            }

            var shown = new Shown { Id = id, Actions = actions };
            if (expiresAt is { } at)
            {
                // A deadline already in the past gives a zero delay, so the notification expires
                // at once.
                var due = at - _now();
                shown.Expiry = new Timer(
                    _ => Enqueue(() => ExpireAsync(key, id)), // таймер не трогает шину сам — очередь же
                    null,
                    due < TimeSpan.Zero ? TimeSpan.Zero : due,
                    Timeout.InfiniteTimeSpan);
            }

            // The maps must stay paired: _byId[id] is the key, and _byKey[key].Id is that id.
            _byKey[key] = shown;
            _byId[id] = key;
        }
    }

    private async Task RemoveAsync(string key)
    {
        uint id;
        lock (_lock)
        {
            // If the key is already gone (closed by the server or never shown), no close is sent.
            if (!_byKey.Remove(key, out var s)) return;
            s.Expiry?.Dispose();
            _byId.Remove(s.Id);
            id = s.Id;
        }

        await _bus.CloseAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    /// Закрывает уведомление по истечении срока, только если под ключом всё ещё то же самое.
    /// </summary>
    private async Task ExpireAsync(string key, uint id)
    {
        // A stale timer does nothing if the key now holds a notification with a different id.
        lock (_lock) { if (!_byKey.TryGetValue(key, out var s) || s.Id != id) return; }
        await RemoveAsync(key).ConfigureAwait(false);
    }

    // --- Сигналы -------------------------------------------------------------------------------

    private void OnToken(uint id, string token)
    {
        // Токен хранится до нажатия по тому же уведомлению.
        lock (_lock) if (_byId.ContainsKey(id)) _tokens[id] = token;
    }

    private void OnAction(uint id, string actionKey)
    {
        string? action;
        string? token;
        lock (_lock)
        {
            // An id not tracked here, such as another app's notification or one already closed, is
            // ignored.
            if (!_byId.TryGetValue(id, out var key) || !_byKey.TryGetValue(key, out var s)) return;
            s.Actions.TryGetValue(actionKey, out action);
            // The activation token is used for one click only.
            _tokens.Remove(id, out token);
        }

        if (string.IsNullOrEmpty(action)) return;
        // Subscribers run outside the lock, so they can call Show or Remove. Their exceptions are
        // logged, not thrown into the bus signal.
        try { Activated?.Invoke(new LinuxNotificationActivation(action, token)); }
        catch (Exception ex) { _log.Warn("notify", "обработчик нажатия уведомления", ex); }
    }

    private void OnClosed(uint id, NotificationCloseReason _)
    {
        lock (_lock)
        {
            if (!_byId.Remove(id, out var key)) return;
            _tokens.Remove(id);
            // When an id no longer current for its key is closed, the current entry under that key
            // is left alone.
            if (_byKey.TryGetValue(key, out var s) && s.Id == id)
            {
                s.Expiry?.Dispose();
                _byKey.Remove(key);
            }
        }
    }

    /// <summary>
    /// Per-notification state: server id, expiry timer, and action key to toast action.
    /// </summary>
    private sealed class Shown
    {
        public uint Id;
        public Timer? Expiry;
        public Dictionary<string, string> Actions = new(StringComparer.Ordinal);
    }
}
