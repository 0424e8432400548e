using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Coach;

/// <summary>
/// The live assistant of one active call, for one extension of a place: the transcript and
/// checklist feed, the coach's tips, tip search and rating, the knowledge base, who took the call's
/// work, and the user's wishes (transcript on, coach on). Frames come in through
/// <see cref="OnFrame"/>; the rest is the place's assist API (<c>/v1/phone/places/{owner}/{location}/assist/…</c>).
/// Every change raises <see cref="Changed"/>; callers marshal it to their UI thread.
/// Nothing about the call is sent or kept while AI consent is not granted.
/// </summary>
public sealed class CallAssistSession
{
    private readonly PhoneApi _api;
    private readonly string _owner, _location, _ext;
    private readonly Func<AiConsentState> _consent;
    private readonly Dictionary<string, bool> _rated = [];
    private bool _transcriptWish, _coachWish;
    private bool _transcriptOffered, _coachOffered, _rejected;
    private long _statusAt = -(long)StatusFresh.TotalMilliseconds;
    private bool _statusBusy;
    private LiveAssistCaptureView _capture = LiveAssistCaptureView.Off;

    /// <summary>How long a loaded status is fresh: renders within it do not ask again.</summary>
    public static readonly TimeSpan StatusFresh = TimeSpan.FromSeconds(10);

    public CallAssistSession(PhoneApi api, string ownerId, string locationId, string extension, Func<AiConsentState> consent)
    {
        _api = api;
        _owner = ownerId;
        _location = locationId;
        _ext = extension;
        _consent = consent;
    }

    public event Action? Changed;

    public string Extension => _ext;

    /// <summary>The PBX's id of the call this session follows, as the phone knows it; null when the PBX gave none.</summary>
    public string? CallId { get; init; }

    /// <summary>The place runs the assistant, consent is granted, and the channel was not refused.</summary>
    public bool AiOn { get; private set; }

    /// <summary>The place has a coach (a knowledge base to draw tips from).</summary>
    public bool HasCoach => _coachOffered;

    public CoachFeedState Feed { get; private set; } = CoachFeedState.Empty;

    public CoachTips Coach { get; private set; } = CoachTips.None;

    public CoachSearch Search { get; private set; } = CoachSearch.None;

    public CoachWork Work { get; private set; } = CoachWork.Nobody;

    public IReadOnlyList<CoachBase> Bases { get; private set; } = [];

    /// <summary>The knowledge base the user switched to; null while tips come from the main one.</summary>
    public CoachBase? Base { get; private set; }

    /// <summary>Tips rated in this call: card id → helpful.</summary>
    public IReadOnlyDictionary<string, bool> Rated => _rated;

    private bool Granted => _consent() == AiConsentState.Granted;

    private string Path(string rest) => PhoneApi.PlacePath(_owner, _location, "/assist" + rest);

    private string Q => "ext=" + Uri.EscapeDataString(_ext);

    /// <summary>The wishes the call starts with: the saved transcript choice and the screen's coach setting.</summary>
    public void InitWishes(bool transcript, bool coach)
    {
        _transcriptWish = transcript;
        _coachWish = coach;
        Raise();
    }

    /// <summary>The view for a render; <paramref name="allowed"/> is whether AI features are allowed (consent).</summary>
    public LiveAssistView View(bool allowed) =>
        LiveAssistLogic.View(_transcriptOffered && !_rejected, _coachOffered && !_rejected, allowed, _transcriptWish, _coachWish, _capture);

    /// <summary>
    /// The call's assist status: what the place offers, the capture, the guest card, the work, the
    /// followed call. Asked at most once per <see cref="StatusFresh"/>; failures keep the last status.
    /// </summary>
    public async Task LoadStatusAsync(CancellationToken ct = default)
    {
        var now = Environment.TickCount64;
        if (_statusBusy || now - _statusAt < (long)StatusFresh.TotalMilliseconds || !Granted) return;
        _statusBusy = true;
        try
        {
            var e = await _api.CallAsync(HttpMethod.Get, Path("/status?" + Q), null, ct).ConfigureAwait(false);
            _statusAt = Environment.TickCount64;
            ApplyStatus(e);
        }
        catch (PhoneApiException x) when (x.Status is 401 or 403)
        {
            _statusAt = Environment.TickCount64;
            OnAuthRejected();
        }
        catch (PhoneApiException) { _statusAt = Environment.TickCount64; }
        finally { _statusBusy = false; }
    }

    /// <summary>Reads <c>{ai, transcript, coach, capture, captureError, callId, guest, work:{mine,takenBy}, base}</c>.</summary>
    internal void ApplyStatus(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return;
        static bool B(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        static string? S(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var ai = B(e, "ai");
        _transcriptOffered = ai && B(e, "transcript");
        _coachOffered = ai && B(e, "coach");
        AiOn = ai && Granted && !_rejected;
        _capture = LiveAssistCaptureView.Parse(S(e, "capture"), S(e, "captureError"));
        if (S(e, "callId") is { } callId) Coach = Coach with { CallId = callId };
        if (e.TryGetProperty("guest", out var g) && g.ValueKind == JsonValueKind.Object)
            Feed = Feed with
            {
                GuestCard = new CoachGuestCard(B(g, "known"), S(g, "name"),
                    BoardJson.I(g, "orders"), S(g, "reservationStart"),
                    BoardJson.I(g, "partySize"), B(g, "openCallback")),
            };
        if (e.TryGetProperty("work", out var w) && w.ValueKind == JsonValueKind.Object && !Work.Busy)
            Work = Work with { Mine = B(w, "mine"), TakenBy = S(w, "takenBy") };
        if (S(e, "base") is { } baseId && Bases.FirstOrDefault(b => b.Id == baseId) is { Main: false } chosen) Base = chosen;
        Raise();
    }

    /// <summary>The knowledge bases of the place (<c>GET …/assist/bases</c> → <c>{items:[{id,name,main}]}</c>).</summary>
    public async Task LoadBasesAsync(CancellationToken ct)
    {
        if (!Granted) return;
        try
        {
            var e = await _api.CallAsync(HttpMethod.Get, Path("/bases"), null, ct).ConfigureAwait(false);
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                Bases = [.. items.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object).Select(i => new CoachBase(
                    i.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    i.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "",
                    i.TryGetProperty("main", out var m) && m.ValueKind == JsonValueKind.True)).Where(b => b.Id.Length > 0)];
                Raise();
            }
        }
        catch (PhoneApiException) { }
        catch (OperationCanceledException) { }
    }

    /// <summary>Switches the call's tips to another base; on success the base is remembered and the tips start over.</summary>
    public async Task SwitchBaseAsync(CoachBase b)
    {
        if (Coach.CallId is not { } callId) return;
        try
        {
            await _api.CallAsync(HttpMethod.Post, Path("/base"), new JsonObject { ["callId"] = callId, ["ext"] = _ext, ["base"] = b.Id }).ConfigureAwait(false);
            Base = b;
            Coach = Coach with { CardList = [], Preliminary = false };
            Raise();
        }
        catch (PhoneApiException) { }
    }

    /// <summary>Searches the knowledge base (<c>GET …/assist/search?q=&amp;base=</c> → <c>{items:[{id,title,answer}]}</c>).</summary>
    public async Task SearchTipAsync(string query)
    {
        if (Search.Busy || !Granted) return;
        Search = Search with { Busy = true, Failed = false };
        Raise();
        try
        {
            var path = Path("/search?" + Q + "&q=" + Uri.EscapeDataString(query.Trim()) + (Base is { } b ? "&base=" + Uri.EscapeDataString(b.Id) : ""));
            var e = await _api.CallAsync(HttpMethod.Get, path).ConfigureAwait(false);
            var cards = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(CardOf).Where(c => c is not null).Select(c => c!).ToList() : [];
            Search = new CoachSearch(false, false, cards);
        }
        catch (PhoneApiException)
        {
            Search = new CoachSearch(false, true, Search.Cards);
        }
        Raise();
    }

    private static CoachCard? CardOf(JsonElement i) =>
        i.ValueKind != JsonValueKind.Object || !i.TryGetProperty("id", out var id) || id.GetString() is not { Length: > 0 } s ? null
            : new CoachCard(s, i.TryGetProperty("title", out var t) ? t.GetString() : null,
                i.TryGetProperty("answer", out var a) ? a.GetString() ?? "" : "");

    /// <summary>Rates a tip; the thanks shows at once, and a failed send is not retried.</summary>
    public async Task RateAsync(string cardId, bool helpful)
    {
        if (!_rated.TryAdd(cardId, helpful)) return;
        Raise();
        try
        {
            await _api.CallAsync(HttpMethod.Post, Path("/rate"), new JsonObject
            {
                ["callId"] = Coach.CallId, ["ext"] = _ext, ["card"] = cardId, ["helpful"] = helpful,
            }).ConfigureAwait(false);
        }
        catch (PhoneApiException) { }
    }

    /// <summary>
    /// Takes on the call's follow-up work under the staff name, or gives it back. A conflict (409
    /// with <c>{takenBy}</c>) shows who has it.
    /// </summary>
    public async Task ClaimAsync(string? staffName, bool giveBack = false)
    {
        if (Work.Busy || Coach.CallId is not { } callId) return;
        Work = Work with { Busy = true, Failed = false };
        Raise();
        try
        {
            var e = await _api.CallAsync(HttpMethod.Post, Path("/claim"), new JsonObject
            {
                ["callId"] = callId, ["ext"] = _ext, ["name"] = staffName, ["giveBack"] = giveBack,
            }).ConfigureAwait(false);
            var takenBy = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("takenBy", out var t) ? t.GetString() : null;
            Work = new CoachWork(!giveBack, giveBack ? null : takenBy, false, false);
        }
        catch (PhoneApiException x) when (x.Status == 409)
        {
            var who = x.Answer.ValueKind == JsonValueKind.Object && x.Answer.TryGetProperty("takenBy", out var t) ? t.GetString() : null;
            Work = new CoachWork(false, who, false, who is null);
        }
        catch (PhoneApiException)
        {
            Work = Work with { Busy = false, Failed = true };
        }
        Raise();
    }

    /// <summary>
    /// The user turned the transcript or the coach on or off. The wish is kept either way; it
    /// reaches the server only with AI allowed (<c>POST …/assist/wish {ext, transcript, coach}</c>).
    /// </summary>
    public async Task SetWishAsync(PhoneLiveAssistChange change, bool allowed)
    {
        switch (change)
        {
            case PhoneLiveAssistChange.TranscriptOn: _transcriptWish = true; break;
            case PhoneLiveAssistChange.TranscriptOff: _transcriptWish = false; break;
            case PhoneLiveAssistChange.CoachOn: _coachWish = true; break;
            case PhoneLiveAssistChange.CoachOff: _coachWish = false; break;
        }
        if (!_transcriptWish && !_coachWish) _capture = LiveAssistCaptureView.Off;
        else if (allowed && _capture.State is PhoneLiveAssistCapture.Off or PhoneLiveAssistCapture.Failed)
            _capture = new LiveAssistCaptureView(PhoneLiveAssistCapture.Starting, null);
        Raise();
        if (!allowed) return;
        await SendWishAsync().ConfigureAwait(false);
    }

    private async Task SendWishAsync()
    {
        try
        {
            var e = await _api.CallAsync(HttpMethod.Post, Path("/wish"), new JsonObject
            {
                ["ext"] = _ext, ["callId"] = Coach.CallId, ["transcript"] = _transcriptWish, ["coach"] = _coachWish,
            }).ConfigureAwait(false);
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("capture", out var c))
            {
                _capture = LiveAssistCaptureView.Parse(c.GetString(), e.TryGetProperty("captureError", out var ce) ? ce.GetString() : null);
                Raise();
            }
        }
        catch (PhoneApiException x)
        {
            _capture = new LiveAssistCaptureView(PhoneLiveAssistCapture.Failed, x.Code);
            Raise();
        }
    }

    /// <summary>Pins a checklist topic for this call.</summary>
    public void PinTopic(string topic)
    {
        Feed = CoachFeed.Pin(Feed, topic);
        Raise();
        _ = PostQuietAsync("/checklist", new JsonObject { ["callId"] = Coach.CallId, ["ext"] = _ext, ["topic"] = topic });
    }

    /// <summary>Ticks or unticks a checklist point by hand.</summary>
    public void ToggleItem(string id, bool done)
    {
        Feed = CoachFeed.Tick(Feed, id, done);
        Raise();
        _ = PostQuietAsync("/checklist", new JsonObject { ["callId"] = Coach.CallId, ["ext"] = _ext, ["item"] = id, ["done"] = done });
    }

    private async Task PostQuietAsync(string rest, JsonObject body)
    {
        if (!Granted) return;
        try { await _api.CallAsync(HttpMethod.Post, Path(rest), body).ConfigureAwait(false); }
        catch (PhoneApiException) { }
    }

    /// <summary>A frame of the call's assist channel. Dropped without consent, or when it is another call's.</summary>
    public void OnFrame(CoachFrame f)
    {
        if (!Granted || f.CallId is { } id && (CallId ?? Coach.CallId) is { } mine && id != mine) return;
        if (f is CoachFrame.Work w)
            Work = new CoachWork(w.Mine, w.Mine ? null : w.TakenBy, false, false);
        Feed = CoachFeed.Apply(Feed, f);
        Coach = Coach.Apply(f);
        if (f is CoachFrame.Transcript or CoachFrame.Tip && !AiOn && !_rejected)
        {
            // Frames flowing mean the place runs the assistant even before the first status answer.
            AiOn = true;
            if (f is CoachFrame.Transcript) _transcriptOffered = true;
            else _coachOffered = true;
        }
        if (f is CoachFrame.Transcript && _capture.State != PhoneLiveAssistCapture.Live)
            _capture = new LiveAssistCaptureView(PhoneLiveAssistCapture.Live, null);
        Raise();
    }

    /// <summary>The channel was closed for lack of rights: the assistant is off for this call.</summary>
    public void OnAuthRejected()
    {
        _rejected = true;
        AiOn = false;
        Raise();
    }

    /// <summary>
    /// Consent changed: withdrawn consent clears everything heard so far; granted consent sends the
    /// held wishes and asks for the status.
    /// </summary>
    public void OnConsentChanged()
    {
        if (!Granted)
        {
            AiOn = false;
            Feed = CoachFeedState.Empty;
            Coach = CoachTips.None with { CallId = Coach.CallId };
            Search = CoachSearch.None;
            _capture = LiveAssistCaptureView.Off;
            Raise();
            return;
        }
        _statusAt = -(long)StatusFresh.TotalMilliseconds;
        _ = LoadStatusAsync();
        if (_transcriptWish || _coachWish) _ = SendWishAsync();
    }

    private void Raise() => Changed?.Invoke();
}
