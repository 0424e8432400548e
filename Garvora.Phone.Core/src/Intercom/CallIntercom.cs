using Garvora.Phone.Api;
using Garvora.Phone.Calls;

namespace Garvora.Phone.Intercom;

/// <summary>Where the intercom leg of a call is: none yet, being set up, waiting for the other side, joined, or failed.</summary>
public enum CallIntercomPhase { Idle, Starting, Waiting, Connected, Failed }

/// <summary>
/// The intercom leg of one call: its phase, whether its dialog is open, where the leg went
/// ("stand", "staff" or "talk"), why it failed, and whether the intercom can be used at all.
/// </summary>
public sealed record CallIntercomUi(string CallId, CallIntercomPhase Phase = CallIntercomPhase.Idle, bool Dialog = false,
    string? Mode = null, string? Reason = null, bool Enabled = true)
{
    public bool Waiting => Phase is CallIntercomPhase.Starting or CallIntercomPhase.Waiting;
}

/// <summary>What the intercom leg asks of the app: this computer's name, hanging up the call, and the screens the leg went to.</summary>
public interface ICallIntercomHost
{
    string DeviceLabel { get; }
    void Hangup(string callId);
    /// <summary>The leg went to this computer's stand.</summary>
    void ShowStand();
    /// <summary>The leg went to a stand this person serves.</summary>
    void ShowStaff(string standDeviceId);
    /// <summary>The leg became a talk.</summary>
    void ShowTalk(TalkSession session);
}

/// <summary>Texts of the call's intercom leg (the table's <c>str</c>) and its timing.</summary>
public static class CallIntercomLogic
{
    /// <summary>How long the call stays up after the leg joined, so both sides hear the switch.</summary>
    public static readonly TimeSpan HangupDelay = TimeSpan.FromSeconds(1.5);

    /// <summary>Why the intercom cannot be used: the owner is told it is off, others to ask the owner.</summary>
    public static string ReasonText(string reason, bool owner, Func<string, string> str) => reason switch
    {
        "intercom_off" or "off" => str(owner ? "CtrIcWhyOff" : "CtrIsOffAskOwner"),
        "suspicious" => str("CtrIcGuestSilent"),
        "declined" => str("CtrTkDeclined"),
        _ => str(IntercomKeys.ExplainKey(reason) ?? "CtrUnavailable"),
    };

    /// <summary>The menu item's state line; null when there is nothing to say.</summary>
    public static string? Subtitle(CallIntercomUi u, bool owner, Func<string, string> str, string talk) => u.Phase switch
    {
        CallIntercomPhase.Idle => u.Enabled ? null : str("CtrIcWhyOff"),
        CallIntercomPhase.Starting => str("CtrIcConnecting"),
        CallIntercomPhase.Waiting => str("CtrIcCallTalkWaiting"),
        CallIntercomPhase.Connected => talk,
        _ => ReasonText(u.Reason ?? "", owner, str),
    };

    /// <summary>The dialog's line; null closes the dialog.</summary>
    public static string? DialogText(CallIntercomUi u, bool owner, Func<string, string> str, string waiting) => u.Phase switch
    {
        CallIntercomPhase.Starting => str("CtrIcConnecting"),
        CallIntercomPhase.Waiting => waiting,
        CallIntercomPhase.Connected => str("CtrIcCallTalk"),
        CallIntercomPhase.Failed => ReasonText(u.Reason ?? "", owner, str),
        _ => null,
    };
}

/// <summary>
/// The intercom from inside a call: the cloud joins the call to the intercom
/// (<c>POST …/intercom/call-leg</c>) — to this computer's stand, a stand this person serves, or a
/// talk — and once the leg is joined the phone call is hung up after <see cref="CallIntercomLogic.HangupDelay"/>.
/// </summary>
public sealed class CallIntercomHub(PhoneApi api, Func<Task<IntercomPlace?>> placeAsync, IntercomHub intercom, TalkHub? talk,
    ICallIntercomHost host, TimeProvider? time, Action<string>? log) : IDisposable
{
    private TalkSession? _talk;
    private CancellationTokenSource _hangup = new();

    public event Action? Changed;
    /// <summary>The followed call's leg; null without a call.</summary>
    public CallIntercomUi? Ui { get; private set; }

    private bool On => intercom.Entry.State == "on";

    /// <summary>Follows a call: a new call starts without a leg.</summary>
    public void Follow(PhoneCallView c)
    {
        if (Ui?.CallId == c.Id) return;
        Reset();
        Ui = new CallIntercomUi(c.Id, Enabled: On);
        Changed?.Invoke();
    }

    /// <summary>The leg of a call for its menu item.</summary>
    public CallIntercomUi For(string callId) => Ui?.CallId == callId ? Ui with { Enabled = On } : new CallIntercomUi(callId, Enabled: On);

    /// <summary>The menu item: starts the leg, or shows it again.</summary>
    public void Press()
    {
        if (Ui is not { } u) return;
        if (u.Waiting) { Set(u with { Dialog = true }); return; }
        if (u.Phase == CallIntercomPhase.Connected) { Reopen(u); return; }
        if (!On) { Set(u with { Phase = CallIntercomPhase.Failed, Reason = intercom.Entry.Reason ?? "intercom_off", Dialog = true }); return; }
        _ = StartAsync(u.CallId);
    }

    /// <summary>Gives up the leg still waiting: the other side's ringing stops too.</summary>
    public void Cancel()
    {
        if (Ui is not { } u) return;
        var session = _talk;
        Reset();
        Set(u with { Phase = CallIntercomPhase.Idle, Dialog = false, Mode = null });
        if (session is not null) _ = session.EndAsync();
        _ = DropLegAsync(u.CallId);
    }

    /// <summary>Closes the dialog; the leg goes on.</summary>
    public void Dismiss()
    {
        if (Ui is { } u) Set(u with { Dialog = false });
    }

    /// <summary>The call is over: a leg still waiting is given up.</summary>
    public void Ended(string callId)
    {
        if (Ui?.CallId != callId) return;
        if (Ui.Waiting) Cancel();
        Reset();
        Ui = null;
        Changed?.Invoke();
    }

    private async Task StartAsync(string callId)
    {
        Set(new CallIntercomUi(callId, CallIntercomPhase.Starting, Dialog: true));
        if (await placeAsync() is not { } p) { Fail(callId, "unavailable"); return; }
        LegAnswer? r;
        try
        {
            r = IntercomApi.Read<LegAnswer>(await api.SendAsync(p, HttpMethod.Post, "/call-leg",
                new() { ["callId"] = callId, ["device"] = host.DeviceLabel }));
        }
        catch (PhoneApiException e)
        {
            log?.Invoke($"интерком из звонка: {e.Status} {e.Code}");
            Fail(callId, e.Offline ? "offline" : e.Code);
            return;
        }
        if (Ui?.CallId != callId || Ui.Phase != CallIntercomPhase.Starting) return;
        switch (r)
        {
            case { Mode: "stand" }:
                host.ShowStand();
                Joined(callId, "stand");
                break;
            case { Mode: "staff", StandDeviceId: { } stand }:
                host.ShowStaff(stand);
                Joined(callId, "staff");
                break;
            case { Mode: "talk", Room: { } room } when talk is not null:
                var start = await talk.JoinAsync(room);
                if (start.Session is not { } session) { Fail(callId, start.ErrorKey ?? "unavailable"); return; }
                _talk = session;
                host.ShowTalk(session);
                if (Colleague(session.View)) { Joined(callId, "talk"); break; }
                Set(Ui! with { Phase = CallIntercomPhase.Waiting, Mode = "talk" });
                // The talk may end before anyone joined (everyone invited declined): the wait ends with why.
                session.Changed += v =>
                {
                    if (Ui is not { CallId: var id, Phase: CallIntercomPhase.Waiting } || id != callId) return;
                    if (Colleague(v)) Joined(callId, "talk");
                    else if (v.Ended is { } end) Fail(callId, end);
                };
                break;
            default:
                Fail(callId, "unavailable");
                break;
        }
    }

    /// <summary>The cloud's view of the talk has a colleague in it (the view before the cloud's first one has nobody).</summary>
    private static bool Colleague(TalkView v) => v.Members.Any(m => !m.Me && m.State == TalkPresence.Online);

    private void Joined(string callId, string mode)
    {
        Set(Ui! with { Phase = CallIntercomPhase.Connected, Mode = mode });
        var ct = _hangup.Token;
        _ = Task.Delay(CallIntercomLogic.HangupDelay, time ?? TimeProvider.System, ct).ContinueWith(t =>
        {
            if (!t.IsCanceled && Ui is { Phase: CallIntercomPhase.Connected } u && u.CallId == callId) host.Hangup(callId);
        }, TaskScheduler.Default);
    }

    private void Reopen(CallIntercomUi u)
    {
        switch (u.Mode)
        {
            case "stand": host.ShowStand(); break;
            case "staff" when intercom.Entry.StandDeviceId is { } stand: host.ShowStaff(stand); break;
            case "talk" when _talk is { } s: host.ShowTalk(s); break;
        }
    }

    private async Task DropLegAsync(string callId)
    {
        if (await placeAsync() is not { } p) return;
        try { await api.SendAsync(p, HttpMethod.Delete, "/call-leg/" + Uri.EscapeDataString(callId)); }
        catch (PhoneApiException e) { log?.Invoke($"интерком из звонка: отмена — {e.Status} {e.Code}"); }
    }

    private void Fail(string callId, string reason)
    {
        if (Ui?.CallId == callId) Set(Ui with { Phase = CallIntercomPhase.Failed, Reason = reason, Dialog = true });
    }

    private void Set(CallIntercomUi u)
    {
        Ui = u;
        Changed?.Invoke();
    }

    private void Reset()
    {
        _hangup.Cancel();
        _hangup = new CancellationTokenSource();
        _talk = null;
    }

    public void Dispose() => _hangup.Cancel();

    private sealed record LegAnswer(string? Mode, string? StandDeviceId, string? Room);
}
