using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.Calls;
using Garvora.Phone.Device;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>The coordinator around the pure monitor state: it follows board events, pending calls, established calls, stop/error
/// acknowledgements, the effectful start/mode/stop calculations, and time-boxed board retries.</summary>
internal sealed class MonitorHub
{
    /// <summary>
    /// Used when no monitor context is mounted, so Visible is evaluated against an all-null
    /// context.
    /// </summary>
    private static readonly PhoneSsContext Empty = PhoneSsContext.Of(null, null, null, null, null, null);

    private readonly PbxHub _hub;
    private readonly MonitorSessionBook _book = new(SsText.T);
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly HashSet<string> _seenCalls = new(StringComparer.Ordinal);
    private PhoneEngine? _engine;
    private IDisposable? _hold;
    public event Action? Changed;
    public MonitorHub(PbxHub hub)
    {
        _hub = hub;
        _tick.Tick += (_, _) => Observe();
        hub.Board.Changed += Observe;
    }

    /// <summary>Display state of the active or last monitor.</summary>
    public MonitorSessionState? Session => _book.Session;

    /// <summary>Current time in Unix milliseconds.</summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The authenticated monitor's own extension. Sibling-party changes cannot retarget an existing session.</summary>
    public MonitorTarget? Target
    {
        get
        {
            PhoneDeviceAccount? a = _hub.Host.Connector.Account;
            string? x = a?.Extension;
            // Needs both the account and its extension; either missing means no target.
            return a is not null && x is not null ? new MonitorTarget(a.OwnerId, a.LocationId, a.ConnectionId, x) : null;
        }
    }

    /// <summary>The monitor's current PBX Line presence (<c>null</c> before the presence contact has resolved).</summary>
    public bool? TargetOnline => _hub.Host.Engine?.Line.Registered;

    /// <summary>Whether the monitor has an active call of its own, other than the monitor session's call.</summary>
    public bool OwnCallActive =>
        _hub.Host.Engine?.Calls.Any(c => c.IsActive && c.Id != _book.Session?.SipCallId && !MonitorText.IsMonitorName(c.Name, SsText.T)) == true;

    /// <summary>Offer against whatever context the Console has last mounted (a console without data-route package yet offers nothing).</summary>
    public MonitorOffer Offer(BoardView view, string callId) =>
        MonitorGate.Offer(view, callId, PhoneSsEntry.ConsoleMonitor.Visible(_hub.MonitorCtx ?? Empty),
            Target, TargetOnline, OwnCallActive, _book.Session);

    /// <summary>Sign the pure session up for one offer and SEND its effects.</summary>
    public void Begin(string callId, PhoneSsMonitorMode mode)
    {
        // Without an account extension nothing starts and nothing is published.
        if (Target is not { } place) return;
        BindEngine();
        // Each Begin passes a fresh 32-hex-digit id without hyphens, so two starts never share
        // one.
        MonitorEffect? start = _book.Begin(callId, mode, place, _hub.Board.View, Guid.NewGuid().ToString("N"), Now);
        if (start is not null) Run([start]);
        Publish();
    }

    /// <summary>Manual retry after a board failure. Retrying is deliberately not automatic.</summary>
    public void Retry()
    {
        if (_book.BeginRetry(Now) is { } start) Run([start]);
        Publish();
    }

    /// <summary>Switch the open monitor mode.</summary>
    public void SwitchMode(PhoneSsMonitorMode mode)
    {
        if (_book.SwitchMode(mode, Now) is { } effect) Run([effect]);
        Publish();
    }

    /// <summary>Stop a started session without revoking the gate: a confirmed stop is the only normal completion.</summary>
    public void Stop()
    {
        Run(_book.Stop(Now));
        Publish();
    }

    /// <summary>Close a terminal, non-authoritatively stopped result after the person has read it.</summary>
    public void Dismiss()
    {
        _book.Dismiss();
        Publish();
    }

    /// <summary>Local cleanup after stop cannot get close/current: the ordinary bounded revocation still runs.</summary>
    public void Terminate()
    {
        Run(_book.Terminate(Now));
        Publish();
    }

    /// <summary>Watch a claimed console and a monitor's own immediate hang-up.</summary>
    private void BindEngine()
    {
        PhoneEngine? e = _hub.Host.Engine;
        // Rebinds only when the engine instance changed, detaching the old handler so OnEngine
        // never runs twice per change.
        if (ReferenceEquals(e, _engine)) return;
        if (_engine is not null) _engine.Changed -= OnEngine;
        _engine = e;
        if (e is not null) e.Changed += OnEngine;
    }

    /// <summary>Follow the engine's monotonic edges. An answer that arrives in the same frame as a pending id update may appear
    /// as an ended pending call first; the answered edge therefore still removes the timeout truth.</summary>
    private void OnEngine()
    {
        if (_engine is not { } engine) return;
        long now = Now;
        IReadOnlyList<PhoneCallView> calls = engine.Calls;
        foreach (PhoneCallView c in calls)
        {
            // Short-circuit order matters: each unseen incoming ringing call reaches Incoming
            // once, and ShouldDecline is asked only when Incoming returned true.
            if (c.IsRinging && !c.Outgoing && _seenCalls.Add(c.Id) && _book.Incoming(c.Id, c.Name, now) && _book.ShouldDecline(c.Id))
                engine.Reject(c.Id, false);
            if (c.IsTalking && _book.Session?.SipCallId == c.Id) _book.Answered(c.Id, now);
        }
        string? sip = _book.Session?.SipCallId;
        // A session call missing from the engine list counts as ended, the same as one present but
        // no longer active.
        if (sip is not null && calls.All(c => c.Id != sip || !c.IsActive)) Run(_book.CallEnded(sip, now));
        // Keeps only active ids so the set stays small; an id that becomes inactive and later
        // rings again is offered to the book again.
        _seenCalls.IntersectWith(calls.Where(c => c.IsActive).Select(c => c.Id));
        Publish();
    }

    /// <summary>Recompute only the target/telephony inputs on every board-model refresh; the deadline and failure arithmetic lives
    /// entirely in the unit-tested state book.</summary>
    private void Observe() { MonitorSessionState? before = _book.Session; Run(_book.Observe(WallModel.Aged(_hub.Board.View, 0), Now)); if (!Equals(before, _book.Session)) Publish(); else UpdateTimer(); }

    /// <summary>Every state and telephony input changed; refresh timer/hold and then the Console.</summary>
    private void Publish() { UpdateTimer(); Changed?.Invoke(); }

    private void UpdateTimer()
    {
        // The timer keeps running for a final session too, so it stays observed until it is
        // dismissed.
        bool extend = _book.Session is not null || _book.Orphan is not null;
        if (extend && !_tick.IsEnabled) _tick.Start(); else if (!extend && _tick.IsEnabled) _tick.Stop();
        // The board hold, unlike the timer, is released as soon as the session is final, unless an
        // orphan remains.
        bool hold = _book.Session is { IsFinal: false } || _book.Orphan is not null;
        if (hold && _hold is null) _hold = _hub.Board.Hold();
        else if (!hold && _hold is not null) { _hold.Dispose(); _hold = null; }
    }

    /// <summary>
    /// Effects start in list order but are not awaited, so their completions can arrive in any
    /// order and each one re-reads the book.
    /// </summary>
    private void Run(IReadOnlyList<MonitorEffect> effects) { foreach (MonitorEffect e in effects) _ = RunAsync(e); }

    private async Task RunAsync(MonitorEffect effect)
    {
        PhoneApi api = _hub.Host.Api;
        switch (effect)
        {
            case MonitorEffect.SendStart start:
                MonitorStartResult result = await PaBoardCommands.StartAsync(start.Request, _hub.PbxBoard(start.Request.OwnerId, start.Request.LocationId), () => api.BoardMonitorStartAsync(start.Request));
                _book.StartResult(result, start.Request.IdempotencyKey, Now);
                // A revoked start failure also asks the board to retry, in addition to the book
                // recording the failure.
                if (result is MonitorStartResult.Failed { Failure.Revoked: true }) _hub.Board.Retry();
                Publish();
                break;
            case MonitorEffect.SendMode mode:
                // If the session or its target is gone by the time this runs, the mode command is
                // not sent at all.
                if (_book.Session?.Target is not { } place) break;
                MonitorFailure? modeFailure = await PaBoardCommands.ControlAsync(mode.MonitorId, mode.Mode,
                    _hub.PbxBoard(place.OwnerId, place.LocationId), () => api.BoardMonitorControlAsync(place.OwnerId, place.LocationId, mode.MonitorId, mode.Mode));
                _book.ModeResult(mode.Mode, modeFailure);
                Publish();
                break;
            case MonitorEffect.SendStop stop:
                // Falls back to the current account target when the session is gone; the stop
                // result is discarded and never reaches the book.
                if ((_book.Session?.Target ?? Target) is not { } stopTarget) break;
                _ = await PaBoardCommands.ControlAsync(stop.MonitorId, null, _hub.PbxBoard(stopTarget.OwnerId, stopTarget.LocationId),
                    () => api.BoardMonitorControlAsync(stopTarget.OwnerId, stopTarget.LocationId, stop.MonitorId, null));
                break;
            case MonitorEffect.HangUp h:
                _hub.Host.Engine?.Hangup(h.SipCallId);
                break;
            case MonitorEffect.Relabel r:
                _hub.Host.Engine?.RelabelMonitor(r.SipCallId, r.Mode);
                Publish();
                break;
        }
    }
}
