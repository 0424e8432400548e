/*
 * Keeps one coach session tied to whichever call the phone engine reports as active. On each
 * engine change it takes the first active call. A different call id stops the old session and
 * starts BeginAsync, which checks consent, picks the call's line account and extension, builds the
 * session, and then feeds it frames from both the Pa feed and the live coach socket. All frames
 * are posted to the UI dispatcher and applied only while that session is still current. Start
 * subscribes to engine and consent changes, and Leave removes both subscriptions and stops.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Garvora.Phone.Board;
using Garvora.Phone.Calls;
using Garvora.Phone.Coach;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Ui.Tasks;
using Garvora.Voip;
using Garvora.Core.Support;

namespace Garvora.Phone.Ui;

/// <summary>
/// Проводка суфлёра в телефон: активный звонок → сессия суфлёра и канал
/// событий на линии этого звонка; конец звонка — остановка.
/// </summary>
internal sealed class CallAssistService
{
    private readonly PhoneShell _shell;
    private readonly AiConsentStore _consent;
    /// <summary>
    /// Set before BeginAsync's awaits finish, so BeginAsync compares the call's id against it to
    /// notice that the call changed in the meantime.
    /// </summary>
    private string? _callId;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Created on the first call and then kept across calls: Stop only stops it and never clears
    /// the field.
    /// </summary>
    private PaCoachFeed? _pa;

	public CallAssistService(PhoneShell shell, AiConsentStore consent)
    {
        _shell = shell;
        _consent = consent;
    }

    public event Action? Changed;

    public CallAssistSession? Session { get; private set; }

    public string? CallId => _callId;

    public void Start()
    {
        PhoneEngine? engine = _shell.Host.Engine;
        // Without an engine nothing is subscribed, so the service stays idle until Start is called
        // again.
        if (engine is null) return;
        engine.Changed += OnEngine;
        _consent.Changed += OnConsent;
        // Runs once now so that a call already active at start gets a session without waiting for
        // the next engine change.
        OnEngine();
    }

    /// <summary>The shell left the window (another sign-in or place replaced it): its coach no
    /// longer follows calls, its consent starts nothing and is sent for nobody.</summary>
    public void Leave()
    {
        if (_shell.Host.Engine is { } engine) engine.Changed -= OnEngine;
        _consent.Changed -= OnConsent;
        Stop();
        // Clearing the id makes any BeginAsync still waiting on consent fail its id check and
        // return.
        _callId = null;
    }

    private void OnConsent()
    {
        Session?.OnConsentChanged();
        AiConsentUi.PromptIfNeeded(_shell);
    }

    private void OnEngine()
    {
        PhoneEngine? engine = _shell.Host.Engine;
        PhoneCallView? active = engine?.Calls.FirstOrDefault(c => c.IsActive);
        // На звонке открытый запрос согласия закрывается.
        if (active is not null && _consent.Open is not null)
            _shell.Dispatcher.BeginInvoke(_consent.CloseForCall);
        // Also returns when both are null, meaning no call before and none now.
        if (active?.Id == _callId) return;                                    // тот же звонок — ничего
        // True only when a call has just ended: there was an id and no call is active now. The
        // consent prompt is then offered after hang-up.
        bool wasOnCall = _callId is not null && active is null;
        // Stopping before the id is reassigned cancels the previous call's socket and detaches its
        // session first.
        Stop();
        _callId = active?.Id;
        if (active is not null) _ = BeginAsync(active);
        else if (wasOnCall) AiConsentUi.PromptIfNeeded(_shell);
    }

    private void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _pa?.Stop();
        // Changed is raised only when a session actually existed, so repeated stops stay silent.
        if (Session is null) return;
        Session = null;
        Changed?.Invoke();
    }

    private async Task BeginAsync(PhoneCallView call)
    {
        // Consent is refreshed only when it is not already allowed. The second check after it also
        // drops the work if the active call changed during the await.
        if (!_consent.CoachAllowed) await _consent.RefreshAsync();
        if (!_consent.CoachAllowed || _callId != call.Id) return;   // нет права / звонок сменился за ждущим
        PhoneHost host = _shell.Host;
        PhoneDeviceAccount? principal = host.Connector.Account;
        if (principal is null) return;
        // Линия этого звонка; без неё — основная.
        string? placeId = host.Engine?.PlaceOf(call.Id);
        PhoneDeviceAccount? line = placeId is not null
            ? host.Connector.LineOf(placeId) : null;
        PhoneDeviceAccount account = line ?? principal;
        // Example: if the call's place resolves to the principal's own line (same LineKey), the
        // shell's stored extension wins over account.Extension. Any other line uses its own
        // extension.
        string? extension = PhoneDeviceConnector.LineKey(account) == PhoneDeviceConnector.LineKey(principal)
            ? _shell.Data.Extension?.Extension ?? account.Extension : account.Extension;
        if (string.IsNullOrEmpty(extension)) return;

        var session = new CallAssistSession(host.Api, account.OwnerId, account.LocationId,
            extension, () => _consent.State) { CallId = call.PbxCallId };
        session.InitWishes(host.Sub is { } s && host.Prefs.LiveTranscriptOn(s),
            LiveAssistLogic.CoachWish(_shell.View)); // транскрипту — сохранённый выбор
        session.Changed += () => Changed?.Invoke();
        Session = session;
        Changed?.Invoke();
        // Not awaited: the bases load in the background while the channels start.
        session.LoadBasesAsync(default);
        var cts = new CancellationTokenSource();
        _cts = cts;
        CoachLiveClient client = host.SocketOf(account.OwnerId, account.LocationId)
            .Coach(new ClientWebSocketCoachTransport(), null);
        var token = cts.Token;
        // Shared by the Pa feed and the socket, so one Accept decides which frames from either
        // source reach the session.
        var merge = new CoachMerge();
        if (_pa is null)   // Pa-канал суфлёра
            _pa = new PaCoachFeed(host.PaChannel, null);
        // The Pa feed is restarted for each call with callbacks bound to this session. Session ==
        // session drops frames arriving after a newer call replaced it.
        _pa.Start(f => _shell.Dispatcher.BeginInvoke(() =>
        {
            if (Session == session && merge.Accept(f)) session.OnFrame(f);
        }), null, () => _shell.Dispatcher.BeginInvoke(() =>
        {
            if (Session == session) session.OnAuthRejected();
        }));
        try
        {
            string ownerParam = host.ForeignOwner(account.OwnerId, account.LocationId);
            // RunAsync runs on the thread pool with the call's token. It returns true when the
            // channel was closed for lack of rights.
            bool rejected = await Task.Run(() =>
                client.RunAsync(account.LocationId, f => _shell.Dispatcher.BeginInvoke(() =>
                {
                    // Task and translate signals go to their hubs even when this session is no
                    // longer current. Only coach events are gated.
                    if (f is Garvora.Phone.Coach.CoachFrame.TaskSignal ts)
                        TaskHub.Of(_shell).OnFrame(ts.Raw);            // сигнал задач
                    else if (f is Garvora.Phone.Coach.CoachFrame.TranslateSignal tr)
                        CallTranslateHub.Of(_shell).OnSignal(tr.Raw);  // сигнал перевода
                    else if (Session == session && merge.Accept(f))    // события суфлёра
                        session.OnFrame(f);
                }), token, ownerParam), token);
            if (rejected && Session == session)
            {
                host.Log.Info("coach", "канал суфлёра закрыт по правам");
                session.OnAuthRejected();
            }
        }
        catch (OperationCanceledException) { }
    }
}
