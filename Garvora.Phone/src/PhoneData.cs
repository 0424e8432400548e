using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Cache;
using Garvora.Phone.Calls;
using Garvora.Phone.Home;
using Garvora.Phone.NumberCard;
using Garvora.Phone.Offline;

namespace Garvora.Phone.Ui;

/// <summary>
/// The shared data of the signed-in place of one shell: the user's number and presence, the
/// colleagues directory, the PBX call log (with its search and number feed), and the outbox.
/// Reads come from the cloud; the number and the directory start from the stored copy. Every
/// change raises <see cref="Changed"/> on the UI thread.
/// </summary>
public sealed class PhoneData
{
    /// <summary>How often the number and the directory are read again while the shell is shown.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);

    private readonly PhoneHost _host;
    private readonly DispatcherTimer _timer = new() { Interval = Every };
    private PhonePbxLogPage? _main;
    private string? _feedDigits;
    private bool _started;

    public PhoneData(PhoneHost host)
    {
        _host = host;
        Row = new PresenceRow(WriteAsync, RefreshExtensionAsync, n => ServiceDial?.Invoke(n));
        Row.Changed += Raise;
        _timer.Tick += (_, _) => { _ = RefreshExtensionAsync(); _ = RefreshDirectoryAsync(); };
    }

    /// <summary>Something was read or changed; raised on the UI thread.</summary>
    public event Action? Changed;

    // ---- the user's number and presence ----

    /// <summary>The user's number at the place; null until read.</summary>
    public PhoneMyExtension? Extension { get; private set; }

    public FreshnessNote? ExtensionNote { get; private set; }

    /// <summary>The availability row's change runner.</summary>
    public PresenceRow Row { get; }

    /// <summary>Dials a PBX service code (DND by code).</summary>
    public Action<string>? ServiceDial { get; set; }

    /// <summary>The facts the availability row is drawn from; null until the number is read.</summary>
    public PresenceRowInput? Presence => PresenceRowInput();

    /// <summary>The PBX said auto-answer took calls while the user was away; shown until dismissed.</summary>
    public AaAbsentEvent? AaAbsentShown { get; private set; }

    // ---- the directory ----

    public PhoneDirectory? Directory { get; private set; }

    public FreshnessNote? DirectoryNote { get; private set; }

    /// <summary>Where the directory came from: <c>cloud</c>, <c>pbx</c> (the PBX's own list), or <c>cache</c> for the stored copy; null until any.</summary>
    public string? DirectorySource { get; private set; }

    // ---- the call log ----

    /// <summary>Whose calls the log shows: <c>mine</c> or <c>location</c>.</summary>
    public string LogScope { get; private set; } = "mine";

    /// <summary>The log as shown: the search or number feed while one is open, else the log of <see cref="LogScope"/>.</summary>
    public PhonePbxLogPage? Log => SearchText is not null || FeedNumber is not null ? Feed : _main;

    public FreshnessNote? LogNote { get; private set; }

    /// <summary>The search typed in the log; null when none.</summary>
    public string? SearchText { get; private set; }

    /// <summary>The calls of the search or of <see cref="FeedNumber"/>; null while there is none (a search too short).</summary>
    public PhonePbxLogPage? Feed { get; private set; }

    /// <summary>The number the server filtered the feed by; null when the log is not filtered there.</summary>
    public string? FeedNumber { get; private set; }

    /// <summary>
    /// The start of the oldest cloud row when the whole cloud log is shown and this computer kept
    /// older calls; null otherwise.
    /// </summary>
    public long? LogOfflineFromMs =>
        _main is { NextBefore: null, Items.Count: > 0 } page && page.Items.Min(e => e.StartedAtMs) is { } oldest
        && _host.Engine?.Recent.Any(c => c.StartedAt.ToUnixTimeMilliseconds() < oldest) == true ? oldest : null;

    /// <summary>The first row read from the cloud after rows of another source; the log here has only cloud rows, so none.</summary>
    public string? LogCloudFromCallId => null;

    // ---- state ----

    /// <summary>The last read found no network.</summary>
    public bool Offline { get; private set; }

    /// <summary>The code of the last failed read; null after a read went through.</summary>
    public string? LastError { get; private set; }

    /// <summary>The signed-in person's queued writes.</summary>
    public IReadOnlyList<PendingAction> Pending => _host.Actions.Mine;

    /// <summary>Starts from the stored copies, reads everything and keeps reading the number and the directory.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        _host.Actions.Queue.Changed += Raise;
        if (_host.Connector.Account is { } a)
        {
            if (Directory is null && _host.Cache.Peek(Key("dir", a), e => e.Deserialize<PhoneDirectory>(PhoneJson.Options)) is { Data: { } d } dir)
                (Directory, DirectoryNote, DirectorySource) = (d, new FreshnessNote(FreshnessKind.Cached, dir.UpdatedAt), "cache");
            if (Extension is null && _host.Cache.Peek(Key("ext", a), e => e.Deserialize<PhoneMyExtension>(PhoneJson.Options)) is { Data: { } x } ext)
                (Extension, ExtensionNote) = (x, new FreshnessNote(FreshnessKind.Cached, ext.UpdatedAt));
        }
        _timer.Start();
        _ = RefreshExtensionAsync();
        _ = RefreshDirectoryAsync();
        _ = RefreshLogAsync();
        Raise();
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _host.Actions.Queue.Changed -= Raise;
        _timer.Stop();
    }

    // ---- reads ----

    public async Task RefreshExtensionAsync()
    {
        if (_host.Connector.Account is not { } a) return;
        if (await ReadAsync(() => _host.Api.MyExtensionAsync(a.OwnerId, a.LocationId)) is { } x && Same(a))
        {
            Extension = x;
            ExtensionNote = new FreshnessNote(FreshnessKind.Fresh, Now);
            _host.Cache.Put(Key("ext", a), JsonSerializer.Serialize(x, PhoneJson.Options));
        }
        else if (Same(a)) ExtensionNote = Failed(ExtensionNote);
        Raise();
    }

    public async Task RefreshDirectoryAsync()
    {
        if (_host.Connector.Account is not { } a) return;
        if (await ReadAsync(() => _host.Api.DirectoryAsync(a.OwnerId, a.LocationId)) is { } d && Same(a))
        {
            (Directory, DirectoryNote, DirectorySource) = (d, new FreshnessNote(FreshnessKind.Fresh, Now), "cloud");
            _host.Cache.Put(Key("dir", a), JsonSerializer.Serialize(d, PhoneJson.Options));
        }
        // Without the cloud's list, the PBX's own (its source and age are on host.PaData.Directory).
        else if (await _host.PaData.DirectoryAsync() is { } pbx && Same(a))
            (Directory, DirectoryNote, DirectorySource) = (pbx, new FreshnessNote(FreshnessKind.Fresh, Now), "pbx");
        else if (Same(a)) DirectoryNote = Failed(DirectoryNote);
        Raise();
    }

    /// <summary>Reads the newest page of the log, of <paramref name="scope"/> when given (it then stays).</summary>
    public async Task RefreshLogAsync(string? scope = null)
    {
        if (scope is not null && scope != LogScope)
        {
            LogScope = scope;
            _main = null;
            Raise();
            if (_feedDigits is not null) _ = SearchAsync(SearchText);
        }
        if (_host.Connector.Account is not { } a) return;
        var asked = LogScope;
        if (await ReadAsync(() => _host.Api.PbxLogAsync(a.OwnerId, a.LocationId, asked)) is { } page && Same(a) && asked == LogScope)
        {
            _main = page;
            LogNote = new FreshnessNote(FreshnessKind.Fresh, Now);
            if (SearchText is not null && _feedDigits is null) Feed = Matching(page, SearchText);
        }
        else if (Same(a)) LogNote = Failed(LogNote);
        Raise();
    }

    /// <summary>Reads the next older page of what is shown and adds it below.</summary>
    public async Task MoreLogAsync()
    {
        if (_host.Connector.Account is not { } a) return;
        var number = FeedNumber ?? _feedDigits;
        var shown = number is not null ? Feed : _main;
        if (shown?.NextBefore is not { } before) return;
        if (await ReadAsync(() => _host.Api.PbxLogAsync(a.OwnerId, a.LocationId, LogScope, before, number)) is not { } page || !Same(a)) { Raise(); return; }
        var joined = new PhonePbxLogPage([.. shown.Items, .. page.Items], page.NextBefore);
        if (number is not null) Feed = joined;
        else
        {
            _main = joined;
            if (SearchText is not null) Feed = Matching(joined, SearchText);
        }
        Raise();
    }

    /// <summary>
    /// Searches the log: three digits or more ask the server for that number, two letters or more
    /// filter the log by name and number, anything shorter shows nothing yet; null or empty ends the search.
    /// </summary>
    public async Task SearchAsync(string? text)
    {
        var t = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        var digits = t is null ? "" : new string([.. t.Where(char.IsAsciiDigit)]);
        (SearchText, FeedNumber, Feed) = (t, null, null);
        _feedDigits = t is not null && digits.Length >= 3 && digits.Length * 2 >= t.Length ? digits : null;
        if (t is not null && _feedDigits is null && t.Length >= 2 && _main is { } main) Feed = Matching(main, t);
        Raise();
        if (_feedDigits is not { } asked || _host.Connector.Account is not { } a) return;
        var page = await ReadAsync(() => _host.Api.PbxLogAsync(a.OwnerId, a.LocationId, LogScope, null, asked));
        if (page is not null && asked == _feedDigits && Same(a)) Feed = page;
        Raise();
    }

    /// <summary>Shows the calls with one number, filtered by the server (null: all calls again).</summary>
    public async Task FilterNumberAsync(string? number)
    {
        (SearchText, FeedNumber, Feed, _feedDigits) = (null, null, null, null);
        Raise();
        if (number is null || _host.Connector.Account is not { } a) return;
        var page = await ReadAsync(() => _host.Api.PbxLogAsync(a.OwnerId, a.LocationId, LogScope, null, number));
        if (page is null || !Same(a) || SearchText is not null) return;
        (FeedNumber, Feed) = (number, page);
        Raise();
    }

    /// <summary>The caller card of an outside number from the client base; null without a place.</summary>
    public async Task<PhoneCallerCard?> CallerCardAsync(string number)
    {
        if (_host.Connector.Account is not { } a) return null;
        return PhoneJson.NumberCard(await _host.Api.NumberCardRawAsync(a.OwnerId, a.LocationId, number)).Caller;
    }

    /// <summary>A colleague's name by extension, else the name the log gives the number; null when unknown.</summary>
    public string? NameOf(string number) =>
        Directory?.Items.FirstOrDefault(e => e.Extension == number)?.Name
        ?? _main?.Items.FirstOrDefault(e => e.PeerNumber == number && e.PeerName is { Length: > 0 })?.PeerName;

    // ---- presence ----

    public PresenceRowInput? PresenceRowInput()
    {
        if (Extension is not { } x) return null;
        var dnd = x.DndControl;
        var service = dnd is { Via: "service", ServiceOn: { } on, ServiceOff: { } off } ? (on, off) : ((string, string)?)null;
        return new PresenceRowInput(x.SelfPause?.Paused, x.PresenceAllow?.Pause != false, dnd is not null ? dnd.On : x.Dnd,
            dnd?.Supported != false, x.PresenceAllow?.Dnd != false, _host.Prefs.AutoAnswer.Mode != AutoAnswerMode.Off,
            ExtensionNote?.AtMs, ExtensionNote?.Kind != FreshnessKind.Fresh, Row.Op, service?.Item1, service?.Item2);
    }

    /// <summary>
    /// Switches DND through the outbox: the DND as the PBX reports it once taken, null when the
    /// switch waits for the network; a refusal throws.
    /// </summary>
    public async Task<PhoneDndControl?> SetDndAsync(bool on)
    {
        if (!await SubmitAsync(AvailabilityKind.Dnd, on)) return null;
        return Extension?.DndControl ?? new PhoneDndControl(on);
    }

    public void OnAaAbsent(AaAbsentEvent e)
    {
        AaAbsentShown = e;
        Raise();
    }

    public void DismissAaAbsent()
    {
        AaAbsentShown = null;
        Raise();
    }

    // ---- the outbox ----

    /// <summary>Sends the waiting writes that are due, or all of them when <paramref name="force"/> (the user asks).</summary>
    public Task FlushWaitingAsync(bool force) => _host.Actions.Queue.FlushAsync(force);

    /// <summary>The availability switches waiting in the outbox.</summary>
    public IReadOnlyList<AvailabilityIntent> WaitingOutsideRow() => _host.Actions.Availability(Now);

    public void CancelWaiting(AvailabilityIntent w) => _ = _host.Actions.DismissAsync(w.Id);

    /// <summary>An old switch: sent now when the user still wants it, else dropped.</summary>
    public Task ConfirmWaitingAsync(AvailabilityIntent w, bool apply) =>
        apply ? _host.Actions.RetryNowAsync(w.Id) : _host.Actions.DismissAsync(w.Id);

    // ---- helpers ----

    /// <summary>The availability row's write: auto-answer is this computer's setting, the pause and DND go to the PBX.</summary>
    private async Task WriteAsync(PresenceButton button, bool target)
    {
        if (button == PresenceButton.AutoAnswer)
        {
            _host.Prefs.AutoAnswer = _host.Prefs.AutoAnswer with { Mode = target ? AutoAnswerMode.All : AutoAnswerMode.Off };
            return;
        }
        // "In office" on is stepping away, as the outbox words it (Freshness.AskStaleAsync).
        await SubmitAsync(button == PresenceButton.Dnd ? AvailabilityKind.Dnd : AvailabilityKind.InOffice,
            button == PresenceButton.Dnd ? target : !target);
    }

    /// <summary>Queues a switch; true when the server took it (the number is then read again), false when it waits.</summary>
    private async Task<bool> SubmitAsync(AvailabilityKind kind, bool on)
    {
        switch (await _host.Actions.SubmitAvailabilityAsync(kind, on))
        {
            case SendOutcome.Rejected r:
                throw new PhoneApiException(400, r.Code, r.Code);
            case SendOutcome.Done:
                await RefreshExtensionAsync();
                return true;
            default:
                Raise();
                return false;
        }
    }

    /// <summary>One read; a failure leaves null and is noted in <see cref="Offline"/> and <see cref="LastError"/>.</summary>
    private async Task<T?> ReadAsync<T>(Func<Task<T>> read) where T : class
    {
        try
        {
            var v = await read();
            (Offline, LastError, _error) = (false, null, null);
            return v;
        }
        catch (PhoneApiException e)
        {
            (Offline, LastError, _error) = (e.Offline, e.Offline ? null : e.Code.Length > 0 ? e.Code : e.Status.ToString(System.Globalization.CultureInfo.InvariantCulture), e);
            _host.Log.Info("data", $"чтение не удалось: {e.Status} {e.Code}");
            return null;
        }
    }

    private PhoneApiException? _error;

    /// <summary>A failed refresh: shown data becomes stale with a warning; without data, the retry gave up.</summary>
    private FreshnessNote Failed(FreshnessNote? was) => was?.AtMs is { } at
        ? new FreshnessNote(FreshnessKind.Stale, at, _error, true)
        : new FreshnessNote(FreshnessKind.RetryFailed, null, _error);

    private static PhonePbxLogPage Matching(PhonePbxLogPage page, string text) => new(
        [.. page.Items.Where(e => new[] { e.PeerName, e.PeerNumber, e.From.Name, e.To.Name, e.From.Number, e.To.Number }
            .Any(s => s?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true))], page.NextBefore);

    private bool Same(Device.PhoneDeviceAccount a) => _host.Connector.Account?.LocationId == a.LocationId;

    private static string Key(string what, Device.PhoneDeviceAccount a) => $"{what}:{a.OwnerId}:{a.LocationId}";

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void Raise()
    {
        if (Dispatcher.UIThread.CheckAccess()) Changed?.Invoke();
        else Dispatcher.UIThread.Post(() => Changed?.Invoke());
    }
}
