using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.Settings;
using Garvora.Voip.Cloud;

namespace Garvora.Phone.CallTranslate;

/// <summary>An offer from the translation service: start translating into a language, or switch the guest's language.</summary>
public sealed record TranslateOffer(string Id, string Kind, string Lang, string? From);

/// <summary>What the user can do about a stop: turn translation on again, or retry the request.</summary>
public enum TranslateFix { Restart, Retry }

/// <summary>Why translation stopped, its texts, and the fix the user can run.</summary>
public sealed record TranslateStopUi(string Reason, string TextKey, string? WhyKey, string? FixKey, TranslateFix? Fix);

/// <summary>How the translate entry shows in a call's menu: hidden, shown, or shown with an explanation why it cannot start.</summary>
public abstract record TranslateEntry
{
    public static readonly TranslateEntry Hidden = new Plain(false);
    public static readonly TranslateEntry Shown = new Plain(true);
    private sealed record Plain(bool Visible) : TranslateEntry;
    public sealed record Explained(string LabelKey) : TranslateEntry;
}

/// <summary>The main button of the sheet: what it shows, whether pressing turns translation on, whether it can be pressed.</summary>
public sealed record TranslateButtonModel(PhoneTranslateButton Kind)
{
    public bool TurnOn => Kind == PhoneTranslateButton.TurnOn;
    public bool Enabled => Kind != PhoneTranslateButton.Starting;
}

/// <summary>The service's state of a call's translation, as it answers or pushes it.</summary>
public sealed record TranslateSnapshot(PhoneTranslateState State, string? Mine, string? Guest, string? Detected, string? Phrase,
    long? LiveSinceMs, long? LastLiveMs, bool Switching, bool SameLang, bool Warn, string? MessageKey, string? SourceKey,
    TranslateOffer? Offer, TranslateStopUi? Stop, string? Unavailable, TranslateStatus? Status = null)
{
    internal static TranslateSnapshot Parse(JsonElement e)
    {
        string? S(JsonElement o, string n) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        long? L(string n) => BoardJson.L(e, n);
        bool B(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        var offer = e.TryGetProperty("offer", out var o) && o.ValueKind == JsonValueKind.Object && S(o, "lang") is { } ol
            ? new TranslateOffer(S(o, "id") ?? "", S(o, "kind") ?? "start", ol, S(o, "from")) : null;
        var stop = e.TryGetProperty("stop", out var st) && st.ValueKind == JsonValueKind.Object && S(st, "reason") is { } reason
            ? new TranslateStopUi(reason, "CtrStop" + DialTranslate.Pascal(reason), S(st, "why") is { } why ? "CtrWhy" + DialTranslate.Pascal(why) : null,
                S(st, "fix") is { } fix ? "CtrFix" + DialTranslate.Pascal(fix) : null,
                S(st, "fix") switch { "restart" => TranslateFix.Restart, "retry" => TranslateFix.Retry, _ => null })
            : null;
        return new TranslateSnapshot(
            S(e, "state") switch { "starting" => PhoneTranslateState.Starting, "on" => PhoneTranslateState.On, "translating" => PhoneTranslateState.Translates, "broken" => PhoneTranslateState.Broken, _ => PhoneTranslateState.Off },
            S(e, "mine"), S(e, "guest"), S(e, "detected"), S(e, "phrase"), L("liveSince"), L("lastLive"),
            B("switching"), B("sameLang"), B("warn"), S(e, "message"), S(e, "source"), offer, stop, S(e, "unavailable"),
            e.TryGetProperty("disclose", out _) || e.TryGetProperty("pricePerMinUsd", out _) ? TranslateStatus.Parse(e) : null);
    }
}

/// <summary>
/// What the screens draw of a call's translation: state, languages, the button, the offer
/// (as a card outside the sheet once it waited, as a chip before), the duration warning, the stop reason.
/// </summary>
public sealed record TranslateUi(PhoneTranslateState State, string MyLang, string GuestLang, string? Detected, bool Busy, bool Stuck,
    bool Switching, bool SameLang, string LiveLineKey, string? LastPhrase, TranslateStatus? Status, TranslateEntry Entry,
    TranslateButtonModel Button, TranslateOffer? Offer, TranslateOffer? OfferCard, TranslateOffer? OfferChip, string? Warn,
    TranslateStopUi? StopReason, string? CurrentGuest, bool Answering, long? LiveSinceMs, long? LastLiveMs, bool CloseSheet,
    string? MessageKey, string? SourceLabelKey);

/// <summary>Where a call's translation is driven.</summary>
public interface ITranslateBackend
{
    /// <summary>The state of the call's translation; <paramref name="callRef"/> is the server's id of the call.</summary>
    Task<TranslateSnapshot> StateAsync(string callRef, string uiTag, CancellationToken ct);
    Task<TranslateSnapshot> SetAsync(string callRef, bool on, string mine, string guest, CancellationToken ct);
    Task<TranslateSnapshot> AnswerOfferAsync(string callRef, string offerId, bool yes, CancellationToken ct);
    Task<TranslateSnapshot> ExtendAsync(string callRef, CancellationToken ct);
}

/// <summary>Translation of a PBX call through the cloud: <c>/v1/phone/places/{owner}/{location}/translate</c>.</summary>
public sealed class ApiTranslateBackend(PhoneApi api, string ownerId, string locationId) : ITranslateBackend
{
    private string Path(string rest) => PhoneApi.PlacePath(ownerId, locationId, "/translate" + rest);

    public async Task<TranslateSnapshot> StateAsync(string callRef, string uiTag, CancellationToken ct) => TranslateSnapshot.Parse(
        await api.CallAsync(HttpMethod.Get, Path($"?callRef={Uri.EscapeDataString(callRef)}&ui={Uri.EscapeDataString(uiTag)}"), null, ct));

    public async Task<TranslateSnapshot> SetAsync(string callRef, bool on, string mine, string guest, CancellationToken ct) => TranslateSnapshot.Parse(
        await api.CallAsync(HttpMethod.Post, Path(""), new JsonObject { ["callRef"] = callRef, ["on"] = on, ["mine"] = mine, ["guest"] = guest }, ct));

    public async Task<TranslateSnapshot> AnswerOfferAsync(string callRef, string offerId, bool yes, CancellationToken ct) => TranslateSnapshot.Parse(
        await api.CallAsync(HttpMethod.Post, Path("/offer"), new JsonObject { ["callRef"] = callRef, ["offerId"] = offerId, ["yes"] = yes }, ct));

    public async Task<TranslateSnapshot> ExtendAsync(string callRef, CancellationToken ct) => TranslateSnapshot.Parse(
        await api.CallAsync(HttpMethod.Post, Path("/extend"), new JsonObject { ["callRef"] = callRef }, ct));
}

/// <summary>The cloud line as the cloud translation sees it: which cloud call is up, and when that changes.</summary>
public sealed class CloudLineTranslatePort(CloudLine line)
{
    public string? ActiveCallId => line.Snapshot.Active?.CallId;
    public event Action? Changed { add => line.Changed += value; remove => line.Changed -= value; }
}

/// <summary>
/// Translation of a cloud-line call: the cloud translates its own call (<c>/v1/phone/cloud/calls/{id}/translate</c>);
/// <see cref="Updated"/> tells when the line's call changes so the session asks again.
/// </summary>
public sealed class CloudDeviceTranslateBackend : ITranslateBackend, IDisposable
{
    private readonly PhoneApi _api;
    private readonly string _path;
    private readonly CloudLineTranslatePort _port;

    public CloudDeviceTranslateBackend(PhoneApi api, string ownerId, string? locationId, string cloudCallId, CloudLineTranslatePort port)
    {
        _api = api;
        _port = port;
        _path = $"/v1/phone/cloud/calls/{Uri.EscapeDataString(cloudCallId)}/translate?owner={Uri.EscapeDataString(ownerId)}&location={Uri.EscapeDataString(locationId ?? "")}";
        port.Changed += OnLine;
    }

    public string UiTag { get; set; } = "en";

    public event Action? Updated;

    public async Task<TranslateSnapshot> StateAsync(string callRef, string uiTag, CancellationToken ct) =>
        TranslateSnapshot.Parse(await _api.CallAsync(HttpMethod.Get, _path + "&ui=" + Uri.EscapeDataString(uiTag), null, ct));

    public async Task<TranslateSnapshot> SetAsync(string callRef, bool on, string mine, string guest, CancellationToken ct) => TranslateSnapshot.Parse(
        await _api.CallAsync(HttpMethod.Post, _path, new JsonObject { ["on"] = on, ["mine"] = mine, ["guest"] = guest, ["ui"] = UiTag }, ct));

    public async Task<TranslateSnapshot> AnswerOfferAsync(string callRef, string offerId, bool yes, CancellationToken ct) => TranslateSnapshot.Parse(
        await _api.CallAsync(HttpMethod.Post, _path, new JsonObject { ["offerId"] = offerId, ["yes"] = yes }, ct));

    public async Task<TranslateSnapshot> ExtendAsync(string callRef, CancellationToken ct) => TranslateSnapshot.Parse(
        await _api.CallAsync(HttpMethod.Post, _path, new JsonObject { ["extend"] = true }, ct));

    public void Dispose() => _port.Changed -= OnLine;

    private void OnLine() => Updated?.Invoke();
}

/// <summary>A translate frame pushed over the assist socket for one call.</summary>
public sealed record TranslateFrame(string CallRef, TranslateSnapshot Snapshot)
{
    /// <summary>Reads <c>{"sub":..,"callRef":..,"state":{…}}</c>; null when it is not for this person or not a translate frame.</summary>
    public static TranslateFrame? Parse(JsonElement raw, string? sub)
    {
        if (raw.ValueKind != JsonValueKind.Object || !raw.TryGetProperty("callRef", out var r) || r.GetString() is not { } callRef
            || !raw.TryGetProperty("state", out var state) || state.ValueKind != JsonValueKind.Object) return null;
        if (raw.TryGetProperty("sub", out var s) && s.GetString() is { } forSub && sub is not null && forSub != sub) return null;
        return new TranslateFrame(callRef, TranslateSnapshot.Parse(state));
    }
}

/// <summary>
/// The translation of one call: asks the service for its state (<see cref="PollAsync"/>), takes
/// pushed frames (<see cref="OnFrame"/>), and turns the user's choices into requests. The screens
/// draw <see cref="Ui"/>; <see cref="Changed"/> says when it changed, <see cref="Kick"/> asks the
/// hub's loop to poll now.
/// </summary>
public sealed class CallTranslateSession(string callId, ITranslateBackend backend, PrefsTranslateMemory memory, Func<string> uiTag,
    Func<string?> myLang)
{
    /// <summary>An offer shows as a card (outside the sheet) once it waited this long as a chip.</summary>
    public const long OfferCardAfterMs = 4000;
    /// <summary>Polling stops being "stuck" news only after this long without an answer.</summary>
    public const long StuckAfterMs = 15_000;

    private TranslateSnapshot _snap = new(PhoneTranslateState.Off, null, null, null, null, null, null, false, false, false, null, null, null, null, null);
    private string? _callRef;
    private string? _mine, _guest;
    private bool _busy, _answering, _armed = true, _stopDismissed;
    private long _lastAnswerMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private long? _offerSeenMs;

    public string CallId { get; } = callId;

    /// <summary>The PBX is expected to start translating the call by itself.</summary>
    public bool AutoExpected { get; set; }

    public event Action? Changed;
    public event Action? Kick;

    public TranslateUi Ui
    {
        get
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var s = _snap;
            var mine = _mine ?? s.Mine ?? myLang() ?? uiTag().Split('-', '_')[0];
            var guest = _guest ?? s.Guest ?? "auto";
            var active = PhoneTranslateStates.IsActive(s.State);
            var offer = s.Offer;
            var asCard = offer is not null && _offerSeenMs is { } seen && now - seen >= OfferCardAfterMs;
            return new TranslateUi(s.State, mine, guest, s.Detected, _busy, active && now - _lastAnswerMs > StuckAfterMs,
                s.Switching, s.SameLang, guest == "auto" ? "CtrLineTranslatesAuto" : "CtrLineTranslates", s.Phrase, s.Status,
                s.Unavailable is { } why ? new TranslateEntry.Explained("CtrWhy" + DialTranslate.Pascal(why)) : TranslateEntry.Shown,
                new TranslateButtonModel(_busy || s.State == PhoneTranslateState.Starting ? PhoneTranslateButton.Starting
                    : active ? PhoneTranslateButton.TurnOff : PhoneTranslateButton.TurnOn),
                offer, asCard && _armed ? offer : null, !asCard ? offer : null, s.Warn && active ? "duration" : null,
                _stopDismissed ? null : s.Stop, s.Detected ?? (guest == "auto" ? null : guest), _answering,
                s.LiveSinceMs, s.LastLiveMs, false, s.MessageKey, s.SourceKey);
        }
    }

    /// <summary>Asks the service for the state; <paramref name="callRef"/> gives the server's id of the call once it knows it.</summary>
    public async Task PollAsync(Func<string?> callRef, CancellationToken ct)
    {
        if ((_callRef ??= callRef()) is not { } reference) return;
        Take(await backend.StateAsync(reference, uiTag(), ct));
    }

    /// <summary>The clock: an offer turns into a card, a warning ages.</summary>
    public void Tick()
    {
        if (_snap.Offer is not null) _offerSeenMs ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        else _offerSeenMs = null;
        Changed?.Invoke();
    }

    /// <summary>Seconds until the next poll: often while translating, rarely while off, never fast on a held call.</summary>
    public double WaitSec(bool talking) => !talking ? 10 : PhoneTranslateStates.IsActive(_snap.State) || _busy ? 2 : AutoExpected ? 3 : 8;

    /// <summary>Takes a pushed frame for this call; true when it changed the state.</summary>
    public bool OnFrame(TranslateFrame f)
    {
        if (_callRef is not null && f.CallRef != _callRef) return false;
        _callRef ??= f.CallRef;
        if (f.Snapshot == _snap) return false;
        Take(f.Snapshot);
        return true;
    }

    public Task SetOnAsync(bool on) => Act(r => backend.SetAsync(r, on, Ui.MyLang, Ui.GuestLang, default));

    public Task PickMineAsync(string code)
    {
        _mine = code;
        memory.Remember(code);
        return PhoneTranslateStates.IsActive(_snap.State) ? SetOnAsync(true) : Changed0();
    }

    public Task PickGuestAsync(string code)
    {
        _guest = code;
        if (code != "auto") memory.Remember(code);
        return PhoneTranslateStates.IsActive(_snap.State) ? SetOnAsync(true) : Changed0();
    }

    public async Task AnswerOfferAsync(bool yes)
    {
        if (_snap.Offer is not { } o) return;
        _answering = true;
        if (yes) _guest = null;
        Changed?.Invoke();
        try { await Act(r => backend.AnswerOfferAsync(r, o.Id, yes, default)); }
        finally { _answering = false; Changed?.Invoke(); }
    }

    public Task ExtendAsync() => Act(r => backend.ExtendAsync(r, default));

    /// <summary>Runs the stop reason's fix: turns translation on again.</summary>
    public Task StopFixAsync()
    {
        _stopDismissed = true;
        return SetOnAsync(true);
    }

    public void DismissStop()
    {
        _stopDismissed = true;
        Changed?.Invoke();
    }

    /// <summary>The sheet closed: an offer no longer pops up as a card for this call.</summary>
    public void Disarm()
    {
        _armed = false;
        Changed?.Invoke();
    }

    private Task Changed0()
    {
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    private async Task Act(Func<string, Task<TranslateSnapshot>> request)
    {
        if (_callRef is not { } reference || _busy) { Kick?.Invoke(); return; }
        _busy = true;
        Changed?.Invoke();
        try { Take(await request(reference)); }
        catch (PhoneApiException e) { _snap = _snap with { MessageKey = e.Offline ? "NoInternet" : "CtrFailed" }; }
        finally { _busy = false; Changed?.Invoke(); Kick?.Invoke(); }
    }

    private void Take(TranslateSnapshot s)
    {
        _lastAnswerMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (s.Stop != _snap.Stop) _stopDismissed = false;
        _snap = s;
        Changed?.Invoke();
    }
}
