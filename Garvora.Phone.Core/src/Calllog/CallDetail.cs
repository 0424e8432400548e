using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Garvora.Phone.Api;

namespace Garvora.Phone.Calllog;

/// <summary>A line of a call's text: from/to (seconds into the recording), who spoke, what was said.</summary>
public sealed record PhoneTextSegment(double Start, double End, string Text, string? Speaker = null);

/// <summary>A transcript or a summary: its title, a plain body (a summary) or the timed lines (a transcript).</summary>
public sealed record PhoneCallText(string? Title = null, string? Body = null,
    [property: JsonPropertyName("segments")] IReadOnlyList<PhoneTextSegment>? Segments = null)
{
    private static readonly IReadOnlyList<PhoneTextSegment> None = [];
    public IReadOnlyList<PhoneTextSegment> SegmentList => Segments ?? None;
}

/// <summary>
/// The state of a call's transcript or summary: <c>none</c>, <c>running</c> (since <see cref="StartedAtMs"/>),
/// <c>done</c>, <c>empty</c>, <c>failed</c> (why; whether the budget ran out) or <c>expired</c>
/// (kept <see cref="Days"/> days; expires at <see cref="ExpiresAtMs"/>).
/// </summary>
public sealed record PhoneTextEntry(string Status = "none", long? StartedAtMs = null, string? Reason = null, bool Budget = false,
    int? Days = null, long? ExpiresAtMs = null);

/// <summary>
/// A call's recording (<c>GET …/calls/{id}/recording</c>): <c>done</c>, <c>processing</c>,
/// <c>unavailable</c>, <c>missing</c>, <c>own_off</c> or <c>away</c> (in an archive that is offline);
/// its signed link, length, whether only its text was kept, where it is, its texts and the access
/// (<c>share</c>, <c>denied</c>, <c>own</c>; null when allowed).
/// </summary>
public sealed record PhoneRecording
{
    public string State { get; init; } = "done";
    public string? AudioUrl { get; init; }
    public double DurationSec { get; init; }
    public bool OwnTranscript { get; init; }
    /// <summary><c>workbox</c> or <c>workbox_away</c>: the recording sits in the work archive.</summary>
    public string? Where { get; init; }
    public PhoneTextEntry? Transcript { get; init; }
    public PhoneTextEntry? Summary { get; init; }
    public string? Access { get; init; }
}

/// <summary>The recording's state on the card.</summary>
public enum RecState { Loading, Done, Unavailable, NeedsNetwork, Failed, OwnOff, Missing }

/// <summary>Where the recording is kept: unknown, on the PBX (until a date), in the work archive (offline).</summary>
public enum RecWhere { None, Cloud, CloudUntil, WorkBox, WorkBoxAway }

/// <summary>Why a transcription cannot be started: the person's own calls are not transcribed, or there is no audio.</summary>
public enum NoStartReason { Own, NoAudio }

/// <summary>Why the text may not be read: the owner has to share it, it is denied, or another reason.</summary>
public enum NoAccessReason { Share, Denied, Other }

/// <summary>Why starting a transcription failed.</summary>
public enum TranscribeError { Own, NoAudio, Offline, Failed }

/// <summary>A text that was loaded, or failed to load (offline, or the HTTP status).</summary>
public abstract record TextLoad
{
    private TextLoad() { }
    public sealed record Loaded(PhoneCallText Text) : TextLoad;
    public sealed record Failed(bool Offline, int Status) : TextLoad;
}

/// <summary>What the transcript block shows.</summary>
public abstract record TranscriptView
{
    private TranscriptView() { }
    public sealed record Hidden : TranscriptView;
    public sealed record Loading : TranscriptView;
    public sealed record Ready(PhoneCallText Text) : TranscriptView;
    public sealed record Running : TranscriptView;
    public sealed record Empty : TranscriptView;
    public sealed record None : TranscriptView;
    public sealed record Failed(bool Budget, string? Reason) : TranscriptView;
    public sealed record Expired(int? Days) : TranscriptView;
    public sealed record NoAccess(NoAccessReason Reason) : TranscriptView;
    public sealed record LoadFailed(bool Offline) : TranscriptView;
}

/// <summary>Reading a call's texts: search, hits, the summary's entry and the access.</summary>
public static class TranscriptLogic
{
    /// <summary>A transcription running longer than this is taken as failed.</summary>
    public const long StaleMs = 30 * 60 * 1000;

    /// <summary>The lines containing the query (case-insensitive); all of them for an empty query.</summary>
    public static IReadOnlyList<PhoneTextSegment> Matching(IReadOnlyList<PhoneTextSegment> segments, string query) =>
        string.IsNullOrWhiteSpace(query) ? segments : [.. segments.Where(s => Hits(s.Text, query).Any())];

    /// <summary>Where the query occurs in the text, in order and without overlaps: (start, length).</summary>
    public static IEnumerable<(int Start, int Length)> Hits(string text, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) yield break;
        for (var i = text.IndexOf(q, StringComparison.OrdinalIgnoreCase); i >= 0; i = text.IndexOf(q, i + q.Length, StringComparison.OrdinalIgnoreCase))
            yield return (i, q.Length);
    }

    public static PhoneTextEntry? SummaryEntry(PhoneRecording rec) => rec.Summary is { Status: not "none" } s ? s : null;

    /// <summary>Why the texts may not be read; null when they may. The owner reads the texts of the person's own calls.</summary>
    public static NoAccessReason? NoAccess(PhoneRecording rec, bool isOwner) => rec.Access switch
    {
        null => null,
        "share" => NoAccessReason.Share,
        "denied" => NoAccessReason.Denied,
        "own" when isOwner => null,
        _ => NoAccessReason.Other,
    };
}

/// <summary>The transcript against the recording's time.</summary>
public static class TranscriptTimeline
{
    /// <summary>The lines carry times, so they can be played from.</summary>
    public static bool Timed(IReadOnlyList<PhoneTextSegment> segments) => segments.Count > 0 && segments.Any(s => s.End > 0 || s.Start > 0);

    public static long SeekMs(PhoneTextSegment s) => (long)Math.Round(Math.Max(0, s.Start) * 1000);

    /// <summary>The line being played at <paramref name="seconds"/>: the last one started; -1 before the first.</summary>
    public static int ActiveIndex(IReadOnlyList<PhoneTextSegment> segments, double seconds)
    {
        var found = -1;
        for (var i = 0; i < segments.Count && segments[i].Start <= seconds; i++) found = i;
        return found;
    }

    /// <summary>"1:05", "1:02:03".</summary>
    public static string Clock(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}

/// <summary>The PBX journal: the recording file it keeps for a call (by the PBX's reference).</summary>
public interface IPaJournalPort
{
    Task<string?> RecordingFileAsync(string paRef, CancellationToken ct = default);
}

/// <summary>
/// The call card's state: the entry, the recording (its state, where it is, a PBX file), the
/// summary and transcript texts, a transcription being started and how it failed, and the
/// "don't remember me" action.
/// </summary>
public sealed record CallDetailState
{
    public required PhonePbxLogEntry Entry { get; init; }
    public bool IsOwner { get; init; }
    public RecState RecState { get; init; } = RecState.Loading;
    public PhoneRecording? Recording { get; init; }
    public RecWhere Where { get; init; }
    public string? PbxFile { get; init; }
    public TextLoad? Summary { get; init; }
    public TextLoad? Transcript { get; init; }
    public bool Transcribing { get; init; }
    public TranscribeError? TranscribeError { get; init; }
    public bool CanForget { get; init; }
    /// <summary>null until the action ran; then whether there was a link to forget.</summary>
    public bool? Forgot { get; init; }
    public PhoneApiException? ForgetFailed { get; init; }

    /// <summary>Why a transcription cannot start; null when it can.</summary>
    public NoStartReason? NoStart => Recording switch
    {
        null => null,
        { Access: "own" } => NoStartReason.Own,
        { AudioUrl: null } => NoStartReason.NoAudio,
        _ => null,
    };

    /// <summary>What the transcript block shows at <paramref name="now"/> (Unix ms): a transcription may run stale, a text expire.</summary>
    public TranscriptView View(long now)
    {
        if (RecState == RecState.Loading && Entry.Recorded) return new TranscriptView.Loading();
        if (RecState != RecState.Done || Recording is not { } rec) return new TranscriptView.Hidden();
        if (TranscriptLogic.NoAccess(rec, IsOwner) is { } no) return new TranscriptView.NoAccess(no);
        var t = rec.Transcript;
        if (t is { ExpiresAtMs: { } x } && x <= now) return new TranscriptView.Expired(t.Days);
        return t?.Status switch
        {
            "running" when now - (t.StartedAtMs ?? now) < TranscriptLogic.StaleMs => new TranscriptView.Running(),
            "running" => new TranscriptView.Failed(false, null),
            "failed" => new TranscriptView.Failed(t.Budget, t.Reason),
            "expired" => new TranscriptView.Expired(t.Days),
            "empty" => new TranscriptView.Empty(),
            "done" => Transcript switch
            {
                TextLoad.Loaded { Text: var text } when text.SegmentList.Count == 0 && string.IsNullOrWhiteSpace(text.Body) => new TranscriptView.Empty(),
                TextLoad.Loaded { Text: var text } => new TranscriptView.Ready(text),
                TextLoad.Failed f => new TranscriptView.LoadFailed(f.Offline),
                _ => new TranscriptView.Loading(),
            },
            _ => new TranscriptView.None(),
        };
    }

    /// <summary>Whether the transcription can be (re)started: nothing stops it and there is no text or a running one.</summary>
    public bool CanStart(long now) => NoStart is null && Recording is not null
        && View(now) is TranscriptView.None or TranscriptView.Failed or TranscriptView.Empty or TranscriptView.Expired;
}

/// <summary>
/// One call's card (<c>…/calls/{id}/…</c> of the place): loads its recording, the PBX's own file,
/// the summary and the transcript; starts a transcription; refreshes the signed audio link; forgets
/// the caller's link to the person. Every change raises <see cref="Changed"/>.
/// </summary>
public sealed class CallDetailModel
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly PhoneApi _api;
    private readonly string _owner, _location;
    private readonly IPaJournalPort? _journal;
    private readonly string? _paRef;
    private readonly Func<bool> _paEquipped, _online;
    private readonly CancellationTokenSource _close = new();

    public CallDetailModel(PhoneApi api, PhonePbxLogEntry e, string ownerId, string locationId, bool isOwner,
        IPaJournalPort? paJournalPort = null, string? paRef = null, Func<bool>? paEquipped = null, Func<bool>? online = null,
        string? logScope = null)
    {
        _api = api;
        _owner = ownerId;
        _location = locationId;
        _journal = paJournalPort;
        _paRef = paRef;
        _paEquipped = paEquipped ?? (() => false);
        _online = online ?? (() => true);
        State = new CallDetailState
        {
            Entry = e,
            IsOwner = isOwner,
            RecState = e.Recorded || e.RecLocal is not null ? RecState.Loading : RecState.Missing,
            Where = e.RecLocal is { } l ? l.UntilMs is null ? RecWhere.Cloud : RecWhere.CloudUntil : RecWhere.None,
            // The person's own answered call with an outside number: the caller may be linked to them.
            CanForget = logScope != "location" && !e.IsMissed && e.TalkSec > 0 && LogPeer.ExternalNumber(e) is not null,
        };
    }

    public event Action<CallDetailState>? Changed;
    public CallDetailState State { get; private set; }

    private string CallPath(string rest) => PhoneApi.PlacePath(_owner, _location, "/calls/" + Uri.EscapeDataString(State.Entry.CallId) + rest);

    public async Task LoadAsync()
    {
        if (_paRef is { } paRef && _journal is { } journal && _paEquipped())
        {
            try { Set(State with { PbxFile = await journal.RecordingFileAsync(paRef, _close.Token) }); }
            catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException) { }
        }
        if (State.RecState != RecState.Missing) await RetryRecordingAsync();
    }

    /// <summary>Reads the recording again, then its texts.</summary>
    public async Task RetryRecordingAsync()
    {
        if (!_online()) { Set(State with { RecState = RecState.NeedsNetwork }); return; }
        Set(State with { RecState = RecState.Loading });
        try
        {
            var rec = (await _api.CallAsync(HttpMethod.Get, CallPath("/recording"), null, _close.Token)).Deserialize<PhoneRecording>(Json);
            Set(State with
            {
                Recording = rec,
                RecState = rec?.State switch
                {
                    "done" or null => RecState.Done,
                    "processing" => RecState.Loading,
                    "unavailable" => RecState.Unavailable,
                    "own_off" => RecState.OwnOff,
                    "away" => RecState.NeedsNetwork,
                    _ => RecState.Missing,
                },
                Where = rec?.Where switch
                {
                    "workbox" => RecWhere.WorkBox,
                    "workbox_away" => RecWhere.WorkBoxAway,
                    _ => State.Where,
                },
            });
        }
        catch (PhoneApiException e)
        {
            Set(State with { RecState = e.Status == 404 ? RecState.Missing : e.Offline ? RecState.NeedsNetwork : RecState.Failed });
            return;
        }
        await RetryTextsAsync();
    }

    /// <summary>Loads the summary and the transcript that are done.</summary>
    public async Task RetryTextsAsync()
    {
        if (State.Recording is not { } rec || TranscriptLogic.NoAccess(rec, State.IsOwner) is not null) return;
        if (rec.Summary is { Status: "done" }) Set(State with { Summary = null });
        if (rec.Transcript is { Status: "done" }) Set(State with { Transcript = null });
        if (rec.Summary is { Status: "done" }) Set(State with { Summary = await TextAsync("summary") });
        if (rec.Transcript is { Status: "done" }) Set(State with { Transcript = await TextAsync("transcript") });
    }

    /// <summary>Asks whether a running transcription is done.</summary>
    public Task RefreshTranscriptionAsync() => RetryRecordingAsync();

    /// <summary>Starts (or restarts) the transcription (<c>POST …/transcribe</c>).</summary>
    public async Task TranscribeAsync()
    {
        if (State.Transcribing) return;
        Set(State with { Transcribing = true, TranscribeError = null });
        try
        {
            await _api.CallAsync(HttpMethod.Post, CallPath("/transcribe"), null, _close.Token);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Set(State with
            {
                Transcribing = false,
                Transcript = null,
                Recording = State.Recording! with { Transcript = new PhoneTextEntry("running", StartedAtMs: now) },
            });
        }
        catch (PhoneApiException e)
        {
            Set(State with
            {
                Transcribing = false,
                TranscribeError = e.Offline ? Calllog.TranscribeError.Offline
                    : e.Code == "own" || e.Status == 403 ? Calllog.TranscribeError.Own
                    : e.Code == "no_audio" ? Calllog.TranscribeError.NoAudio
                    : Calllog.TranscribeError.Failed,
            });
        }
    }

    /// <summary>A fresh signed link of the recording; null when none comes.</summary>
    public async Task<string?> RefreshAudioUrlAsync()
    {
        try
        {
            var rec = (await _api.CallAsync(HttpMethod.Get, CallPath("/recording"), null, _close.Token)).Deserialize<PhoneRecording>(Json);
            if (rec is not null) Set(State with { Recording = rec });
            return rec?.AudioUrl;
        }
        catch (PhoneApiException) { return null; }
    }

    /// <summary>The caller stops coming to this person first (<c>POST …/calls/{id}/forget</c>).</summary>
    public async Task ForgetAsync()
    {
        Set(State with { ForgetFailed = null });
        try
        {
            var r = await _api.CallAsync(HttpMethod.Post, CallPath("/forget"), new JsonObject(), _close.Token);
            Set(State with { Forgot = r.ValueKind == JsonValueKind.Object && r.TryGetProperty("forgot", out var f) && f.GetBoolean() });
        }
        catch (PhoneApiException e) { Set(State with { ForgetFailed = e }); }
    }

    /// <summary>The card closed: loads in flight stop.</summary>
    public void Close() => _close.Cancel();

    private async Task<TextLoad> TextAsync(string kind)
    {
        try
        {
            var t = (await _api.CallAsync(HttpMethod.Get, CallPath("/texts/" + kind), null, _close.Token)).Deserialize<PhoneCallText>(Json);
            return new TextLoad.Loaded(t ?? new PhoneCallText());
        }
        catch (PhoneApiException e) { return new TextLoad.Failed(e.Offline, e.Status); }
    }

    private void Set(CallDetailState s)
    {
        State = s;
        Changed?.Invoke(s);
    }
}
