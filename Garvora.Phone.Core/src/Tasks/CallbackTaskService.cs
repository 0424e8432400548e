using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Device;

namespace Garvora.Phone.Tasks;

/// <summary>
/// Task writes kept on disk until the cloud takes them: a new task
/// (<c>POST /v1/phone/owners/{owner}/tasks</c>) or an edit of one (<c>PATCH …/tasks/{id}</c>).
/// </summary>
public sealed class TaskOutbox(string file, PhoneApi api, ICoreLog log)
{
    private readonly object _gate = new();
    private List<TaskOutboxEntry>? _entries;

    public event Action? Changed;

    /// <summary>The person's entries, oldest first.</summary>
    public IReadOnlyList<TaskOutboxEntry> Of(string sub)
    {
        lock (_gate) return Entries().Where(e => e.Sub == sub).ToList();
    }

    public void Dismiss(string key, string sub)
    {
        lock (_gate)
            if (Entries().RemoveAll(e => e.Key == key && e.Sub == sub) > 0) Save();
        Changed?.Invoke();
    }

    /// <summary>Keeps a write and sends it at once; the outcome of that try.</summary>
    public async Task<CallbackCaseResult> Submit(string key, string sub, string ownerId, string? itemId, JsonObject @case)
    {
        var entry = new TaskOutboxEntry(key, sub, ownerId, itemId, @case.ToJsonString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        lock (_gate)
        {
            Entries().RemoveAll(e => e.Key == key);
            Entries().Add(entry);
            Save();
        }
        Changed?.Invoke();
        return await SendAsync(entry).ConfigureAwait(false);
    }

    /// <summary>Sends the person's waiting entries again.</summary>
    public async Task FlushAsync(string sub)
    {
        foreach (var e in Of(sub).Where(e => !e.Rejected)) await SendAsync(e).ConfigureAwait(false);
    }

    private async Task<CallbackCaseResult> SendAsync(TaskOutboxEntry e)
    {
        var path = $"/v1/phone/owners/{Uri.EscapeDataString(e.OwnerId)}/tasks" + (e.ItemId is { } id ? "/" + Uri.EscapeDataString(id) : "");
        CallbackCaseResult result;
        try
        {
            await api.SendAsync(e.ItemId is null ? HttpMethod.Post : HttpMethod.Patch, path, JsonNode.Parse(e.Case), e.Key,
                CancellationToken.None).ConfigureAwait(false);
            result = new CallbackCaseResult.Ok();
        }
        catch (PhoneApiException x) when (x.Offline || x.Status is >= 500 or 429 or 408)
        {
            log.Info("tasks", $"task {e.Key}: later ({x.Status} {x.Code})");
            return new CallbackCaseResult.RetryLater();
        }
        catch (PhoneApiException x) when (x.Status == 410 || x.Code == "closed")
        {
            result = new CallbackCaseResult.Closed();
        }
        catch (PhoneApiException x)
        {
            var code = x.Code.Length > 0 ? x.Code : x.Status.ToString(System.Globalization.CultureInfo.InvariantCulture);
            lock (_gate)
            {
                var at = Entries().FindIndex(k => k.Key == e.Key);
                if (at >= 0) { Entries()[at] = e with { Rejected = true, Code = code }; Save(); }
            }
            Changed?.Invoke();
            return new CallbackCaseResult.Rejected(code);
        }
        lock (_gate)
            if (Entries().RemoveAll(k => k.Key == e.Key) > 0) Save();
        Changed?.Invoke();
        return result;
    }

    private List<TaskOutboxEntry> Entries()
    {
        if (_entries is not null) return _entries;
        try
        {
            _entries = File.Exists(file) ? JsonSerializer.Deserialize<List<TaskOutboxEntry>>(File.ReadAllText(file), PhoneJson.Options) ?? [] : [];
        }
        catch (Exception x) when (x is JsonException or IOException)
        {
            log.Warn("tasks", "task outbox unreadable: " + x.Message);
            _entries = [];
        }
        return _entries;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(_entries, PhoneJson.Options));
    }
}

/// <summary>
/// The place's callback tasks: the list as last read, single tasks fetched on demand, new tasks
/// and edits through the <see cref="TaskOutbox"/>, and the task actions (take, not now, give
/// back, cancel) sent straight away.
/// </summary>
public sealed class CallbackTaskService(PhoneApi api, TaskOutbox outbox, Func<PhoneDeviceAccount?> account, Func<string?> sub)
{
    private TaskList _list = TaskList.Empty;

    public TaskOutbox Outbox { get; } = outbox;

    /// <summary>The tasks as last read.</summary>
    public TaskList List => _list;

    /// <summary>The list changed.</summary>
    public event Action<TaskList>? Changed;

    public PhoneCallback? Item(string id) => _list.Items.FirstOrDefault(i => i.Id == id);

    /// <summary>Reads the place's tasks (<c>GET …/callbacks?source=task</c>).</summary>
    public async Task<TaskList> RefreshAsync(CancellationToken ct = default)
    {
        if (account() is not { } a) return Publish(TaskList.Empty);
        var items = await api.CallbacksAsync(a.OwnerId, a.LocationId, ct).ConfigureAwait(false);
        return Publish(new TaskList(items.Where(CallbackTaskRules.IsTask).ToList(), Now()));
    }

    /// <summary>Makes sure one task is in the list (<c>GET …/callbacks/{id}</c>).</summary>
    public async Task EnsureAsync(string id)
    {
        if (Item(id) is not null || account() is not { } a) return;
        var c = await api.SendAsync<PhoneCallback>(HttpMethod.Get,
            PhoneApi.PlacePath(a.OwnerId, a.LocationId, "/callbacks/" + Uri.EscapeDataString(id))).ConfigureAwait(false);
        Publish(_list with { Items = [.. _list.Items.Where(i => i.Id != c.Id), c] });
    }

    /// <summary>A new task from its case (the task's fields as the cloud takes them).</summary>
    public Task<CallbackCaseResult> CreateAsync(JsonObject @case) =>
        account() is { } a && sub() is { } s
            ? Outbox.Submit(PhoneApi.NewRequestId(), s, a.OwnerId, null, @case)
            : Task.FromResult<CallbackCaseResult>(new CallbackCaseResult.Rejected("no_place"));

    /// <summary>Changes a task's name and comment, at the revision the user saw; the list is read again after it.</summary>
    public async Task<CallbackCaseResult> EditContentAsync(PhoneCallback c, CallbackTaskEdit edit)
    {
        if (account() is not { } a || sub() is not { } s) return new CallbackCaseResult.Rejected("no_place");
        var @case = new JsonObject { ["rev"] = c.Rev };
        if (edit.Name is not null) @case["name"] = edit.Name;
        if (edit.Comment is not null) @case["comment"] = edit.Comment;
        var result = await Outbox.Submit(PhoneApi.NewRequestId(), s, a.OwnerId, c.Id, @case).ConfigureAwait(false);
        if (result is CallbackCaseResult.Ok) await RefreshAsync().ConfigureAwait(false);
        return result;
    }

    /// <summary>A task action: <c>claim</c>, <c>snooze</c>, <c>release</c> or <c>cancel</c> (<c>POST …/callbacks/{id}/{action}</c>); the list is read again after it.</summary>
    public async Task<CallbackCaseResult> ActAsync(PhoneCallback c, string action)
    {
        if (account() is not { } a) return new CallbackCaseResult.Rejected("no_place");
        try
        {
            await api.SendAsync(HttpMethod.Post, PhoneApi.PlacePath(a.OwnerId, a.LocationId,
                $"/callbacks/{Uri.EscapeDataString(c.Id)}/{action}"), new JsonObject { ["rev"] = c.Rev }, PhoneApi.NewRequestId(),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (PhoneApiException e) when (e.Offline) { return new CallbackCaseResult.RetryLater(); }
        catch (PhoneApiException e) when (e.Status == 410) { return new CallbackCaseResult.Closed(); }
        catch (PhoneApiException e) { return new CallbackCaseResult.Rejected(e.Code.Length > 0 ? e.Code : e.Status.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        await RefreshAsync().ConfigureAwait(false);
        return new CallbackCaseResult.Ok();
    }

    private TaskList Publish(TaskList list)
    {
        _list = list;
        Changed?.Invoke(list);
        return list;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
