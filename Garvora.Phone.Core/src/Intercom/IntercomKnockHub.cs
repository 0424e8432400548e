using Garvora.Phone.Api;

namespace Garvora.Phone.Intercom;

/// <summary>A visitor's request: arriving, arriving while this person is busy, or closed.</summary>
public enum IntercomKnockState { Arriving, Busy, Closed }

/// <summary>
/// The visitor's request as the strip shows it: its id, the guest code's label, the guest's
/// language, and — once the request went away — a note (<see cref="NoteKey"/>, a table key) instead of the actions.
/// </summary>
public sealed record IntercomKnockCard(string Id, string Label, string? Lang, bool Note, string? NoteKey, IntercomKnockState State)
{
    public static readonly IntercomKnockCard None = new("", "", null, false, null, IntercomKnockState.Closed);
}

/// <summary>
/// Visitors knocking with a guest code (<c>host.Knocks</c>): polls the place's request
/// (<c>GET …/intercom/knock</c>) every few seconds, raises <see cref="Rang"/> for a new one and
/// <see cref="Settled"/> when one goes, and accepts, postpones or revokes it. The requests are REST
/// calls under the API's own sign-in; <paramref name="token"/> (the live line's) is not needed for them.
/// </summary>
public sealed class IntercomKnockHub(PhoneApi api, IntercomHub icom, Func<CancellationToken, Task<string?>> token,
    Action<string>? log = null, Func<bool>? isBusy = null)
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(3);
    private int _polling;
    private bool _started;
    private volatile bool _stopped;

    /// <summary>A new request arrived.</summary>
    public event Action<IntercomKnockCard>? Rang;
    /// <summary>The request (its id) is closed: accepted, postponed, revoked or gone.</summary>
    public event Action<string>? Settled;
    public event Action? Changed;
    public IntercomKnockCard Card { get; private set; } = IntercomKnockCard.None;
    /// <summary>The last action's failure (table key); null when it went through.</summary>
    public string? ErrorKey { get; private set; }

    public void Start()
    {
        if (_started) return;
        _started = true;
        _ = LoopAsync();
    }

    /// <summary>Ends the polling (the person signed out or the host closes).</summary>
    public void Stop() => _stopped = true;

    /// <summary>Reads the request again now.</summary>
    public void Resync() => _ = PollAsync();

    /// <summary>Takes the request: the cloud joins this person with the visitor; the request's id, or null when it was not taken.</summary>
    public async Task<string?> AcceptAsync()
    {
        if (Card is not { Note: false, State: IntercomKnockState.Arriving } c || icom.Place is not { } p) return null;
        try
        {
            var r = IntercomApi.Read<AcceptAnswer>(await api.SendAsync(p, HttpMethod.Post, "/knock/" + Uri.EscapeDataString(c.Id) + "/accept"));
            Close(c.Id);
            if (r?.DeviceId is { } device) await icom.OpenSessionAsync(p, device);
            return c.Id;
        }
        catch (PhoneApiException e) { Fail(c, e); return null; }
    }

    /// <summary>Not now: the request goes back to the others of the place.</summary>
    public async Task LaterAsync()
    {
        if (Card is not { Note: false, State: not IntercomKnockState.Closed } c || icom.Place is not { } p) return;
        try
        {
            await api.SendAsync(p, HttpMethod.Post, "/knock/" + Uri.EscapeDataString(c.Id) + "/later");
            Close(c.Id);
        }
        catch (PhoneApiException e) { Fail(c, e); }
    }

    /// <summary>Not ours: deletes the guest code; false when the cloud could not be reached.</summary>
    public async Task<bool> RevokeAsync()
    {
        if (Card is not { State: not IntercomKnockState.Closed } c || icom.Place is not { } p) return false;
        try
        {
            await api.SendAsync(p, HttpMethod.Delete, "/knock/" + Uri.EscapeDataString(c.Id));
            Close(c.Id);
            return true;
        }
        catch (PhoneApiException e)
        {
            log?.Invoke($"запрос посетителя не удалён: {e.Status} {e.Code}");
            return false;
        }
    }

    /// <summary>Hides the note of a request that went away.</summary>
    public void CloseNote()
    {
        Card = IntercomKnockCard.None;
        Changed?.Invoke();
    }

    private async Task LoopAsync()
    {
        using var timer = new PeriodicTimer(Every);
        do await PollAsync();
        while (await timer.WaitForNextTickAsync() && !_stopped);
    }

    private async Task PollAsync()
    {
        if (icom.Place is not { } p || Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var k = (await api.GetAsync<KnockAnswer>(p, "/knock")).Knock;
            var old = Card;
            if (k is { State: "waiting" })
            {
                var state = isBusy?.Invoke() == true ? IntercomKnockState.Busy : IntercomKnockState.Arriving;
                Card = new IntercomKnockCard(k.Id, k.Label ?? "", k.Lang, false, null, state);
                if (old.Id != k.Id) { ErrorKey = null; Rang?.Invoke(Card); }
            }
            else if (old is { Note: false, State: not IntercomKnockState.Closed })
            {
                // The request left before anyone here acted: a colleague took it, or the guest went.
                Card = old with { Note = true, NoteKey = k?.Id == old.Id && k.State == "taken" ? "ctrIcPeerTalking" : "ctrIsKnockGone" };
                Settled?.Invoke(old.Id);
            }
            if (Card != old) Changed?.Invoke();
        }
        catch (PhoneApiException e) { log?.Invoke($"запросы посетителей: {e.Status} {e.Code}"); }
        finally { Volatile.Write(ref _polling, 0); }
    }

    private void Close(string id)
    {
        ErrorKey = null;
        Card = IntercomKnockCard.None;
        Settled?.Invoke(id);
        Changed?.Invoke();
    }

    private void Fail(IntercomKnockCard c, PhoneApiException e)
    {
        log?.Invoke($"запрос посетителя: {e.Status} {e.Code}");
        if (e.Status is 409 or 410)
        {
            Card = c with { Note = true, NoteKey = e.Status == 409 ? "ctrIcPeerTalking" : "ctrIsKnockGone" };
            Settled?.Invoke(c.Id);
        }
        else ErrorKey = e.Offline ? "CtrIcNoServer" : "CtrUnavailable";
        Changed?.Invoke();
    }

    private sealed record Knock(string Id, string? Label, string? Lang, string State);
    private sealed record KnockAnswer(Knock? Knock);
    private sealed record AcceptAnswer(string? DeviceId);
}
