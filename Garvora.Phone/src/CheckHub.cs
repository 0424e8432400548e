using System.Linq;
using System.Runtime.CompilerServices;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Check;
using Garvora.Phone.Diag;
using Garvora.Voip;

namespace Garvora.Phone.Ui;

/// <summary>
/// Последняя проверка на устройстве. Живёт на <see cref="PhoneHost"/> — иначе телефон
/// ушёл со страницы и <em>проверенного не видно</em>.
///
/// <para>Звуковой тракт и входящий тракт — разные пути, и проверять их нужно по-разному:
/// свой *43 доказывает тракт <em>наружу</em>, «позвони мне» — <em>внутрь</em>. Они живут
/// здесь, а не в контроллерах: контроллер умирает с окном, а прогон, с которым работают
/// несколько экранов, — нет.</para>
/// </summary>
public sealed class CheckHub : ICheckLine
{
    /// <summary>
    /// One hub per host, created lazily; the table holds no strong reference to the host, so the
    /// hub lives exactly as long as its host.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneHost, CheckHub> All = new();

    private readonly PhoneHost _host;
    private PhoneEngine? _engine;
    private string? _lastIncoming;
    private long _registeredAt;
    private bool _wasRegistered;

    private CheckHub(PhoneHost host)
    {
        _host = host;

        // Two different clocks: TickCount64 is monotonic and measures durations, while Unix
        // milliseconds are wall-clock stamps that get compared with RegisteredAtMs.
        Sound = new SoundCheck(this, () => Environment.TickCount64,
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Task.Delay);
        Incoming = new IncomingCheck(this, () => Environment.TickCount64, Task.Delay);
        Sound.Changed += () => Changed?.Invoke();
        Incoming.Changed += () => Changed?.Invoke();

        // Замер контура — повод отправить отчёт.
        Sound.LoopMeasured += rep => DeviceReports.For(host).ReportAsync("check");
    }

    public static CheckHub For(PhoneHost host)
    {
        // GetValue creates the hub only on first use. Bind runs on every call because the engine
        // may not have existed when the hub was created.
        var hub = All.GetValue(host, _ => new CheckHub(host));
        hub.Bind();
        return hub;
    }

    public SoundCheck Sound { get; }
    public IncomingCheck Incoming { get; }

    /// <summary>Идёт «позвони мне» — второй запрос не даём.</summary>
    public bool CallMeBusy { get; private set; }

    public event Action? Changed;

    private void Bind()
    {
        // Once an engine is captured, Bind does nothing, so handlers are attached at most once.
        // With no engine yet, it returns and the next call tries again.
        if (_engine is not null) return;
        var engine = _host.Engine;
        if (engine is null) return;
        _engine = engine;
        engine.IncomingCall += c => _lastIncoming = c.Id;

        // Отметка «на связи» — по ПЕРЕХОДУ регистрации, а не по моменту открытия страницы.
        engine.Changed += () =>
        {
            var registered = engine.Line.Registered;
            // Only a false-to-true change stamps the time. Staying registered keeps the old stamp,
            // while dropping and coming back stamps again.
            if (registered && !_wasRegistered) _registeredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _wasRegistered = registered;
        };
        // The Changed handler only sees later transitions, so a line already registered at bind
        // time is stamped here.
        if (engine.Line.Registered)
        {
            _wasRegistered = true;
            _registeredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    public bool Busy => _engine is { } e && e.Calls.Any(c => c.IsActive);

    public PhoneCallView? ActiveCall(string id) =>
        _engine?.Calls.FirstOrDefault(c => c.Id == id && c.IsActive);

    public string? LastIncomingId => _lastIncoming;

    public string? Dial(string code) =>
        _engine?.Dial(code, null, "soundcheck");

    public void Hangup(string id) => _engine?.Hangup(id);

    public IEchoLoopMeter? EchoLoopMeter(string callId) =>
        _engine?.EchoLoopMeter(callId, m => _host.Log.Info("check", m));

    public long RegisteredAtMs => _registeredAt;
    public Task<MediaStats?> CallStatsAsync(string callId) =>
        _engine?.StatsAsync(callId) ?? Task.FromResult<MediaStats?>(null);

    /// <summary>
    /// Null means unknown (no account or no engine), which is kept distinct from false, meaning not
    /// registered.
    /// </summary>
    public bool? CallTestLine
    {
        get
        {
            Bind();   // страница могла открыться до регистрации — догоняющий снимок с двигателя едет ОДИН раз
            return _host.Connector.Account is not null && _engine is not null
                ? _engine.Line.Registered
                : null;
        }
    }
    public async Task<CallTestRun?> CallTestAsync(CancellationToken ct)
    {
        Bind();
        if (_engine is null) return null;
        // В журнал — ДО звонка.
        _host.Log.Info("check", "тестовый звонок: *43");
        var run = await Sound.CallTestAsync(ct);
        // A null run means the sound check refused to start because a call or another check was
        // busy.
        _host.Log.Info("check", run is null
            ? "тестовый звонок: занято (звонок или проверка звука)"
            : "тестовый звонок: " + (run.NoConnect ? "не соединился" : $"{run.Stats.Seconds} с, rx {run.Stats.RxSeconds} с, tx {run.Stats.TxSeconds} с")
            + (run.FullWindow ? "" : " · прервано") + (run.Loop is null ? "" : " · " + run.Loop.Summary));
        return run;
    }

    public bool SoundAllowed => _host.Connector.Account is not null
        && _engine is not null && !Busy && Sound.Run?.Active != true;

    /// <summary>
    /// Попросить сервер позвонить на наш телефон.
    /// </summary>
    public async Task<(bool Started, Exception? Failure)> CallMeAsync()
    {
        // The flag is checked and set before the first await, so a second tap during the request
        // returns (false, null) instead of sending a duplicate.
        if (CallMeBusy || _host.Connector.Account is null) return (false, null);
        CallMeBusy = true;
        Changed?.Invoke();
        // The last incoming id is captured before the request, so Incoming.Started can tell the
        // server's callback apart from an earlier call.
        var before = Incoming.LastIncomingId();
        try
        {
            // The registration stamp is passed as a delegate, so it is read when needed rather
            // than frozen now.
            var (done, failure) = await IncomingCheck.CallMeAsync(
                () => PaCallActions.LinecheckAsync(_host.Ops, _host.Connector.DeviceId),
                () => RegisteredAtMs,
                () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Task.Delay);

            if (done is not null)
            {
                // Источник плана — само событие; статус берём лишь как перестраховку на
                // случай, если сервер когда-то перестанет присылать его в ответе.
                var plan = done.RingPlan ?? _host.Connector.LastStatus?.RingPlan;
                _host.Log.Info("check", $"позвони мне: принято ({done.CommandId})" +
                    (plan?.Included == false ? " · вне плана обзвона" : ""));
                // A missing plan counts as included; only an explicit Included == false marks the
                // call as outside the plan.
                Incoming.Started(before, plan?.Included == false);
                return (true, null);
            }
            _host.Log.Warn("check", "позвони мне: " + (failure is PhoneApiException api
                ? $"{api.Status} {api.Code}" : failure?.Message));
            Incoming.Failed();
            return (false, failure);
        }
        finally
        {
            // This runs even if CallMeAsync throws, so the button never stays locked.
            CallMeBusy = false;
            Changed?.Invoke();
        }
    }
}
