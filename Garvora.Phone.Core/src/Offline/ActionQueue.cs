using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Device;

namespace Garvora.Phone.Offline;

/// <summary>
/// The outbox: writes kept on disk until the server takes them. Each is tried at once; a missing
/// network or a server fault keeps it for a later try (backing off), a refusal keeps it as
/// rejected until the user resolves, retries or discards it. Only the signed-in person's writes
/// are sent.
/// </summary>
public sealed class PendingQueue : IDisposable
{
    private static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(30);

    private readonly string _file;
    private readonly PhoneApi _api;
    private readonly Func<string?> _sub;
    private readonly ICoreLog _log;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly Timer _timer;
    private List<PendingAction> _items;
    // Ids are never reused while the app runs, so an undo cannot collide with a newer write.
    private long _lastId;

    /// <param name="file">where the outbox is kept (JSON)</param>
    /// <param name="sub">the signed-in person; null sends nothing</param>
    public PendingQueue(string file, PhoneApi api, Func<string?> sub, ICoreLog log)
    {
        _file = file;
        _api = api;
        _sub = sub;
        _log = log;
        _items = Load();
        _lastId = _items.Count == 0 ? 0 : _items.Max(a => a.Id);
        _timer = new Timer(_ => _ = FlushAsync(false), null, FlushEvery, FlushEvery);
    }

    /// <summary>The outbox changed (added, sent, refused, removed); raised off the UI thread.</summary>
    public event Action? Changed;

    /// <summary>The server took a write.</summary>
    public event Action<PendingAction>? Delivered;

    /// <summary>The server refused a write.</summary>
    public event Action<PendingAction>? RejectedRow;

    /// <summary>A write was delivered, with the server's answer.</summary>
    internal event Action<PendingAction, JsonElement>? Answered;

    /// <summary>Every kept write, oldest first.</summary>
    public IReadOnlyList<PendingAction> Items
    {
        get { lock (_gate) return _items.ToList(); }
    }

    /// <summary>Keeps a write and tries it at once; the outcome of that first try.</summary>
    public async Task<(PendingAction Action, SendOutcome Outcome)> SubmitAsync(PendingAction action)
    {
        PendingAction kept;
        lock (_gate)
        {
            kept = action with
            {
                Id = _lastId = Math.Max(_lastId, _items.Count == 0 ? 0 : _items.Max(a => a.Id)) + 1,
                RequestId = action.RequestId.Length > 0 ? action.RequestId : PhoneApi.NewRequestId(),
                CreatedAt = action.CreatedAt > 0 ? action.CreatedAt : Now(),
                State = "waiting",
            };
            _items.Add(kept);
            Save();
        }
        Changed?.Invoke();
        return (kept, await SendAsync(kept.Id).ConfigureAwait(false));
    }

    /// <summary>Tries every waiting write that is due, or all of them when <paramref name="force"/>.</summary>
    public async Task FlushAsync(bool force)
    {
        var due = Items.Where(a => !a.Rejected && a.Sub == _sub() && (force || a.NextAttemptAt <= Now())).Select(a => a.Id).ToList();
        foreach (var id in due) await SendAsync(id).ConfigureAwait(false);
    }

    /// <summary>Tries one write now, rejected or not.</summary>
    public Task<SendOutcome> RetryNowAsync(long id) => SendAsync(id);

    /// <summary>Removes a write; a missing one is no error.</summary>
    public Task DismissAsync(long id)
    {
        bool removed;
        lock (_gate)
        {
            removed = _items.RemoveAll(a => a.Id == id) > 0;
            if (removed) Save();
        }
        if (removed) Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Puts a dismissed write back exactly as it was.</summary>
    public Task RestoreAsync(PendingAction action)
    {
        lock (_gate)
        {
            if (_items.Any(a => a.Id == action.Id)) return Task.CompletedTask;
            _items.Add(action);
            _items.Sort((x, y) => x.Id.CompareTo(y.Id));
            Save();
        }
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Drops the writes of everyone but <paramref name="keepSub"/> (null: drops all).</summary>
    public void Wipe(string? keepSub)
    {
        lock (_gate)
        {
            _items.RemoveAll(a => a.Sub != keepSub);
            Save();
        }
        Changed?.Invoke();
    }

    private async Task<SendOutcome> SendAsync(long id)
    {
        await _sending.WaitAsync().ConfigureAwait(false);
        try
        {
            var action = Items.FirstOrDefault(a => a.Id == id);
            if (action is null) return new SendOutcome.Done();
            if (action.Sub != _sub()) return new SendOutcome.RetryLater();
            try
            {
                var answer = await _api.SendAsync(new HttpMethod(action.Method), action.Path, action.BodyObject(), action.RequestId,
                    CancellationToken.None).ConfigureAwait(false);
                Update(id, null);
                _log.Info("outbox", $"{action.Kind} #{id}: sent");
                Answered?.Invoke(action, answer);
                Delivered?.Invoke(action);
                Changed?.Invoke();
                return new SendOutcome.Done();
            }
            catch (PhoneApiException e) when (e.Offline || e.Status is >= 500 or 429 or 408 or 401)
            {
                var attempts = action.Attempts + 1;
                var wait = TimeSpan.FromSeconds(Math.Min(15 * Math.Pow(2, attempts - 1), 15 * 60));
                Update(id, action with { Attempts = attempts, NextAttemptAt = Now() + (long)wait.TotalMilliseconds, State = "waiting" });
                _log.Info("outbox", $"{action.Kind} #{id}: later ({e.Status} {e.Code})");
                Changed?.Invoke();
                return new SendOutcome.RetryLater();
            }
            catch (PhoneApiException e)
            {
                var code = e.Code.Length > 0 ? e.Code : e.Status.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var rejected = action with
                {
                    State = "rejected", LastError = code, Attempts = action.Attempts + 1,
                    Answer = e.Answer.ValueKind == JsonValueKind.Undefined ? null : e.Answer.GetRawText(),
                };
                Update(id, rejected);
                _log.Warn("outbox", $"{action.Kind} #{id}: rejected {e.Status} {code}");
                RejectedRow?.Invoke(rejected);
                Changed?.Invoke();
                return new SendOutcome.Rejected(code);
            }
        }
        finally { _sending.Release(); }
    }

    /// <summary>Replaces a write, or removes it when <paramref name="now"/> is null.</summary>
    private void Update(long id, PendingAction? now)
    {
        lock (_gate)
        {
            var at = _items.FindIndex(a => a.Id == id);
            if (at < 0) return;
            if (now is null) _items.RemoveAt(at); else _items[at] = now;
            Save();
        }
    }

    private List<PendingAction> Load()
    {
        try
        {
            return File.Exists(_file) ? JsonSerializer.Deserialize<List<PendingAction>>(File.ReadAllText(_file), PhoneJson.Options) ?? [] : [];
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            _log.Warn("outbox", "outbox unreadable: " + e.Message);
            return [];
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_items, PhoneJson.Options));
        File.Move(tmp, _file, true);
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void Dispose() => _timer.Dispose();
}

/// <summary>
/// The person's queued writes as the screens use them: contact and phone-book saves, connection,
/// plan, callback and availability changes, with what each delivery brought back.
/// </summary>
public sealed class ActionQueue
{
    private readonly Func<PhoneDeviceAccount?> _account;
    private readonly Func<string?> _sub;

    /// <param name="queue">the outbox</param>
    /// <param name="account">the line in view: new writes go to its place</param>
    /// <param name="sub">the signed-in person</param>
    public ActionQueue(PendingQueue queue, Func<PhoneDeviceAccount?> account, Func<string?> sub)
    {
        Queue = queue;
        _account = account;
        _sub = sub;
        queue.Answered += OnAnswered;
    }

    public PendingQueue Queue { get; }

    /// <summary>The signed-in person's writes.</summary>
    public IReadOnlyList<PendingAction> Mine => Queue.Items.Where(a => a.Sub == _sub()).ToList();

    /// <summary>A caller save was delivered, with the card it made or grew.</summary>
    public event Action<PendingAction, PhoneCallerSaved>? CallerSaved;

    /// <summary>A phone-book save was delivered: the number, its location, what was stored.</summary>
    public event Action<string, string, PhoneNumberSaveResult>? PhonebookSaved;

    /// <summary>Names asked for numbers at a location and not yet taken by the server.</summary>
    public IReadOnlyList<PendingName> PendingNames(string locationId) =>
        Mine.Where(a => a.LocationId == locationId && !a.Rejected)
            .Select(a => (a, w: QueuedWrite.Of(a)))
            .Where(x => x.w is { Mode: "create" or "book", Name: { Length: > 0 } })
            .Select(x => new PendingName(x.a.Id, x.w!.Phone, x.w.Name!)).ToList();

    /// <summary>The writes about one number at a location.</summary>
    public IReadOnlyList<PendingAction> AboutNumber(string locationId, string number) =>
        Mine.Where(a => a.LocationId == locationId && QueuedWrite.Of(a) is { } w && Digits(w.Phone) == Digits(number)).ToList();

    public Task DismissAsync(long id) => Queue.DismissAsync(id);

    public Task RetryNowAsync(long id) => Queue.RetryNowAsync(id);

    public Task RestoreAsync(PendingAction action) => Queue.RestoreAsync(action);

    /// <summary>
    /// Queues a caller save (<c>POST /v1/phone/callers</c>, body from <see cref="PhoneApi.CallerSaveBody"/>);
    /// the row's id, or null when there is no place to save for.
    /// </summary>
    public async Task<long?> EnqueueCallerSaveAsync(JsonObject body, string label, string source = "dialog")
    {
        if (Scope() is not { } s) return null;
        var requestId = body["requestId"] is JsonValue v && v.TryGetValue<string>(out var r) && r.Length > 0 ? r : PhoneApi.NewRequestId();
        var (action, _) = await Queue.SubmitAsync(NewAction("caller.save", s, "POST", "/v1/phone/callers", body, label) with
        {
            Source = source, RequestId = requestId,
        }).ConfigureAwait(false);
        return action.Id;
    }

    /// <summary>Queues a phone-book entry for a number (<c>PUT …/phonebook/{number}</c>); the row's id.</summary>
    public async Task<long?> EnqueuePhonebookAsync(string ownerId, string locationId, string number, string name, string description)
    {
        if (_sub() is not { } sub || ownerId.Length == 0 || locationId.Length == 0) return null;
        var body = new JsonObject { ["phone"] = number, ["name"] = name, ["description"] = description };
        var (action, _) = await Queue.SubmitAsync(NewAction("phonebook.number", (sub, ownerId, locationId), "PUT",
            PhoneApi.PlacePath(ownerId, locationId, "/phonebook/" + Uri.EscapeDataString(number)), body, name.Length > 0 ? name : number)
            with { Source = "card" }).ConfigureAwait(false);
        return action.Id;
    }

    /// <summary>Sends a change of the place in view through the outbox; the first try's outcome.</summary>
    public async Task<SendOutcome> SubmitAsync(string kind, string method, string path, JsonObject body, string? label = null)
    {
        if (Scope() is not { } s) return new SendOutcome.Rejected("no_place");
        var (_, outcome) = await Queue.SubmitAsync(NewAction(kind, s, method, path, body, label)).ConfigureAwait(false);
        return outcome;
    }

    /// <summary>Queues an availability switch (<c>POST …/my/availability</c>).</summary>
    public Task<SendOutcome> SubmitAvailabilityAsync(AvailabilityKind kind, bool on) => Scope() is { } s
        ? SubmitAsync("availability." + JsonNamingPolicy.CamelCase.ConvertName(kind.ToString()), "POST",
            PhoneApi.PlacePath(s.Owner, s.Location, "/my/availability"),
            new JsonObject { ["kind"] = JsonNamingPolicy.CamelCase.ConvertName(kind.ToString()), ["on"] = on })
        : Task.FromResult<SendOutcome>(new SendOutcome.Rejected("no_place"));

    /// <summary>The person's queued availability switches.</summary>
    public IReadOnlyList<AvailabilityIntent> Availability(long nowMs) =>
        Mine.Where(a => !a.Rejected).Select(a => AvailabilityIntent.Of(a, nowMs)).OfType<AvailabilityIntent>().ToList();

    private (string Sub, string Owner, string Location)? Scope() =>
        _sub() is { } sub && _account() is { } acc ? (sub, acc.OwnerId, acc.LocationId) : null;

    private static PendingAction NewAction(string kind, (string Sub, string Owner, string Location) s, string method, string path,
        JsonObject body, string? label) => new()
    {
        Kind = kind, Sub = s.Sub, OwnerId = s.Owner, LocationId = s.Location, Method = method, Path = path,
        Body = body.ToJsonString(), Label = label,
    };

    private void OnAnswered(PendingAction action, JsonElement answer)
    {
        try
        {
            if (action.Kind == "caller.save" && answer.ValueKind == JsonValueKind.Object)
                CallerSaved?.Invoke(action, answer.Deserialize<PhoneCallerSaved>(PhoneJson.Options)!);
            else if (action.Kind == "phonebook.number" && QueuedWrite.Of(action) is { } w && answer.ValueKind == JsonValueKind.Object)
                PhonebookSaved?.Invoke(w.Phone, action.LocationId, answer.Deserialize<PhoneNumberSaveResult>(PhoneJson.Options)!);
        }
        catch (JsonException) { }
    }

    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
}
