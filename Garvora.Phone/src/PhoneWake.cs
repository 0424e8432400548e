/*
 * Handles incoming calls that arrive as push payloads while no window is open. Raw payloads come
 * from the push channel through the UI dispatcher and are sorted in OnRaw. Call pushes and toast
 * activations both go to PhoneWakeFlow, and Apply carries out the WakePushOutcome it returns,
 * using the engine and the callbacks passed to the constructor. A wait timer per call id runs
 * until a SIP INVITE (OnInvite), a cancel or its own timeout ends it, and lost attempts are passed
 * to the engine. PhonePushRegistrar keeps the channel registered through SyncAsync and withdraws
 * it in DropAsync.
 */
using System.IO;

using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Platform;
using Garvora.Phone.Push;
using Garvora.Phone.Tasks;
using Garvora.Phone.Ui.Tasks;
using Garvora.Platform;

using Avalonia.Threading;

namespace Garvora.Phone.Ui;

/// <summary>Входящие звонки, когда окна нет: гонка фоновые доставки.
/// push только будит. Зовёт <see cref="PhoneWakeFlow"/> и исполняет на диспетчере то, что он вернул.</summary>
internal sealed class PhoneWake : IDisposable
{
    /// <summary>Имя установки по умолчанию, если у пакета нет PackageFamilyName.</summary>
    public const string IdentityName = "SamplePublisher.GarvoraPhone";

    private readonly PhoneHost _host;

    private readonly ICoreLog _log;

    private readonly Dispatcher _ui;

    /// <summary>
    /// Takes a call id and removes that call's incoming toast.
    /// </summary>
    private readonly Action<string> _removeWakeToast;

    private readonly Action _missed;

    private readonly Action<string> _answerRinging;

    private readonly PbxEventDedup _events = new();

    /// <summary>
    /// Holds one pending wait timer per push call id. StopWait removes it when an INVITE, a cancel
    /// or the tick itself ends the wait.
    /// </summary>
    private readonly Dictionary<string, DispatcherTimer> _waits = new(StringComparer.Ordinal);

    private readonly EntraPushChannel? _push;

    private readonly PhonePushRegistrar _registrar;

    private readonly Action<PbxEventPush, PbxEventAction> _pbxEvent;

    public PhoneWake(PhoneHost host, ICoreLog log, Dispatcher ui, Action<string> removeWakeToast, Action missed,
        Action<string> answerRinging, Action<PbxEventPush, PbxEventAction> pbxEvent)
    {
        _host = host;
        _log = log;
        _ui = ui;
        _removeWakeToast = removeWakeToast;
        _missed = missed;
        _answerRinging = answerRinging;
        _pbxEvent = pbxEvent;
        Flow = new PhoneWakeFlow(new PushCallBook(), trace: m => log.Info("wake", m), traces: host.WakeTraces);
        PackageIdentity identity = WindowsAppPaths.Package();
        EntraPushChannel? push = EntraPushChannel.Current;
        if (push is not null)
        {
            _push = push;
            // Raw payloads are queued onto the UI dispatcher, so OnRaw runs on the same dispatcher
            // as the wait timers.
            _push.Attach(raw => WpfCompat.BeginInvoke(_ui, () => OnRaw(raw)));
            // A changed channel forces a sync. The task is not awaited, and SyncAsync logs its own
            // failures instead of throwing.
            _push.ChannelChanged += _ => WpfCompat.BeginInvoke(_ui, () => SyncAsync(true));
        }
        else
        {
            log.Info("wake", "linux: push-канала нет (D-07) — входящие по постоянной регистрации");
        }

        string? family = identity.FamilyName;
        // The identity name is the family name with its last underscore suffix cut off:
        // "Pub.App_x1y2" gives "Pub.App". A null family, no underscore, or an underscore at index
        // 0 fall back to IdentityName.
        int cut = family?.LastIndexOf('_') ?? -1;
        string identityName = cut > 0 ? family![..cut] : IdentityName;

        // Один регистратор на процесс: пара {бренд, канал} набирает аккаунты со всех АТС разом.
        _registrar = new PhonePushRegistrar(host.Api, new JsonFilePhonePushStore(Path.Combine(host.Layout.Root, "phone-push.json")), () => _push is null ? null : new WnsChannel(_push), identityName, Program.Version, trace: m => log.Info("wake", m), health: ct => PcHealth.ReadAsync(host, ct), apiFor: host.ApiForBrand);
    }

    public PhoneWakeFlow Flow { get; }

    /// <summary>Канал ещё зарегистрирован: фоновая синхронизация гонится с заявками, один выигрывает.</summary>
    public bool HasChannel => _registrar.Current is not null;

    /// <summary>Канал входящих: держать зарегистрированным, лечить брошенную регистрацию 410.</summary>
    public async Task SyncAsync(bool force = false)
    {
        try
        {
            PhoneDeviceConnector connector = _host.Connector;
            // Revoked pairings are left out, so the registrar covers only the live other accounts.
            var others = connector.Others.Where(o => !connector.IsRevoked(o)).ToList();
            // NeedsRegister is answered by re-establishing the line: through the engine when one
            // exists, otherwise by verifying the connector.
            if (await _registrar.SyncAsync(connector.Account, force, others: others) == PhonePushSyncResult.NeedsRegister)
            {
                PhoneEngine? engine = _host.Engine;
                if (engine is not null)
                {
                    await engine.MaintainAsync();
                }
                else
                {
                    await _host.Connector.VerifyAsync();
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warn("wake", "регистрация канала: " + ex.Message);
        }
    }

    /// <summary>Ушла единственная учётка: снять канал с покинутого входа.</summary>
    public async Task DropAsync()
    {
        try
        {
            // A null account is passed to withdraw the registration.
            await _registrar.SyncAsync(null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warn("wake", "снятие канала: " + ex.Message);
        }
    }

    /// <summary>Нажатие кнопок toast: ответить сейчас или открыть как входящий (cold — свежий запуск процесса).</summary>
    public void OnActivation(PhoneWakeActivation a, bool cold = false)
    {
        _log.Info("wake", "toast входящего: " + (a.Answer ? "ответить" : "открыть") + (cold ? " (холодный старт)" : ""));
        // With no engine the flow sees an empty call list, and the result goes through the same
        // Apply as a raw push.
        Apply(a.Push, Flow.OnPush(a.Push, a.Answer, _host.Engine?.Calls ?? Array.Empty<PhoneCallView>(), cold));
    }

    /// <summary>Вызов пришёл по SIP: отдать его = ответить/отклонить по нажатию человека, иначе звонок идёт как есть.</summary>
    public WakeInviteAction OnInvite(PhoneCallView call)
    {
        WakeInviteAction action = Flow.OnInvite(call);
        // Only an INVITE carrying a PBX call id ends its wait timer and toast. The flow's decision
        // is returned either way.
        if (call.PbxCallId is { } id)
        {
            StopWait(id);
            _removeWakeToast(id);
        }

        return action;
    }

    /// <summary>Реализованные звонки — ставка звонит дальше, таймер снят; заявка на ручной ответ — свежие данные новому запуску.</summary>
    public void Observe(IReadOnlyList<PhoneCallView> calls)
    {
        Flow.Observe(calls);
    }

    private void OnRaw(string json)
    {
        // Задача на звонке обратного вызова: передать её сигнал хабу задач.
        IReadOnlyDictionary<string, string>? task = Garvora.Phone.Tasks.CallbackTaskSignal.WnsData(json);
        if (task is not null)
        {
            Garvora.Phone.Ui.Tasks.TaskHub.Current?.OnPush(task);
            return;
        }

        // События АТС из провода: свежие отдаются обработчику, повторы отбрасываются.
        PbxEventPush? ev = PbxEventPush.FromRaw(json);
        if (ev is not null)
        {
            // Repeats map straight to Ignore. Only a fresh event chooses its own action, and
            // Ignore is logged but not forwarded.
            var action = _events.Fresh(ev) ? ev.OnRaw() : PbxEventAction.Ignore;
            _log.Info("wake", $"событие АТС {ev.Kind}: {action}");
            if (action != PbxEventAction.Ignore)
            {
                _pbxEvent(ev, action);
            }

            return;
        }

        CallPush? push = PhoneWakeFlow.FromRaw(json);
        if (push is null)
        {
            return;
        }

        // Cancels are handled before the foreign-brand check, so they always remove the toast. An
        // attempt is recorded only when the flow accepts the cancel.
        if (push.Type == CallPushType.Cancel)
        {
            if (Flow.OnCancel(push.CallId))
            {
                StopWait(push.CallId);
                Attempt(push.CallId, "cancelled");
            }

            _removeWakeToast(push.CallId);
            return;
        }

        // Push бренда, которого я не веду, или моей старой пары — чужому не место здесь.
        if (_host.ForeignPush(push.Brand, push.ConnectionId))
        {
            _log.Info("wake", $"push {push.CallId}: бренд {push.Brand} без пары на этом ПК — не показываю");
            return;
        }

        Apply(push, Flow.OnPush(push, false, _host.Engine?.Calls ?? Array.Empty<PhoneCallView>()));
    }

    private void Apply(CallPush push, WakePushOutcome o)
    {
        // The engine learns the call id before any outcome is applied. Each engine step is skipped
        // when there is no engine.
        _host.Engine?.AttachWake(push.CallId);
        // Line details are remembered only when the push carries at least one of them.
        if (push.Line is not null || push.LineNumber is not null || push.LineId is not null || push.FreePhone is not null)
        {
            _host.Engine?.RememberPushLine(push.CallId, push.Line, push.LineNumber, push.LineId, push.FreePhone);
        }

        if (o.Register)
        {
            _host.Engine?.WakeRegister(push.ConnectionId);
        }

        if (o.AnswerNow is { } id)
        {
            _answerRinging(id);
        }

        // A push judged too late removes the toast, reports a missed call and records the attempt
        // as late.
        if (o.Missed)
        {
            _removeWakeToast(push.CallId);
            _missed();
            Attempt(push.CallId, "late");
        }

        if (o.WaitMs is { } wait)
        {
            // Any older timer for the same call is stopped first, so a repeated push restarts the
            // wait instead of adding a second timer.
            StopWait(push.CallId);
            var timer = new DispatcherTimer(DispatcherPriority.Normal, _ui) { Interval = TimeSpan.FromMilliseconds(wait) };
            timer.Tick += (_, _) =>
            {
                // The timer is one-shot: its first tick stops and removes it before doing anything
                // else.
                StopWait(push.CallId);
                // Успевший INVITE снимает проигранную попытку: исход — на месте отказа таймера.
                var outcomeNow = Flow.TimeoutOutcome(push.CallId);
                // The outcome text is read before this call. When the timeout is refused, the tick
                // ends with no toast removal, missed report or attempt.
                if (!Flow.OnInviteTimeout(push.CallId))
                {
                    return;
                }

                _removeWakeToast(push.CallId);
                _missed();
                Attempt(push.CallId, outcomeNow);
            };
            // Stored under the call id so OnInvite and a cancel can stop it early.
            _waits[push.CallId] = timer;
            timer.Start();
        }
    }

    /// <summary>Проигранную попытку — в разбор, без провода (user-side) и без уведомления.</summary>
    private void Attempt(string callId, string outcome)
    {
        // A null trace means there is nothing to record, so nothing is logged or offered.
        WakeTrace? attempt = Flow.EndAttempt(callId, outcome);
        if (attempt is null)
        {
            return;
        }

        _log.Info("wake", "попытка без звонка: " + outcome);
        _host.Engine?.OfferAttempt(attempt);
    }

    private void StopWait(string callId)
    {
        // An unknown id is a no-op.
        if (_waits.Remove(callId, out DispatcherTimer? timer))
        {
            timer.Stop();
        }
    }

    public void Dispose()
    {
        // Pending timers are stopped so no tick fires after disposal, and then the channel is
        // detached.
        foreach (DispatcherTimer timer in _waits.Values)
        {
            timer.Stop();
        }

        _waits.Clear();
        _push?.Detach();
    }

    /// <summary>Канал push в общем виде: токен берётся у канала этого устройства.</summary>
    private sealed class WnsChannel(EntraPushChannel wns) : IPhonePushChannel
    {
        public string Provider => wns.Provider;

        /// <summary>
        /// Failures other than cancellation and out-of-memory become a null token, while
        /// cancellation still propagates.
        /// </summary>
        public async Task<string?> TokenAsync(CancellationToken ct = default)
        {
            try
            {
                return await wns.TokenAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                return null;
            }
        }
    }
}
