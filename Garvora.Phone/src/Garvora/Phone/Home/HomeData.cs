using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Cache;
using Garvora.Phone.MyPlan;
using Garvora.Phone.Offline;
using Garvora.Phone.Ui;

namespace Garvora.Phone.Home;

/// <summary>
/// The Home cards' data of one shell: the connections of the user's number (with the ring plan),
/// the callbacks, and the queue groups, read for the line in view. Changes go through the outbox,
/// and a delivered change reads the data again.
/// </summary>
public sealed class HomeData
{
    private static readonly ConditionalWeakTable<PhoneShell, HomeData> All = new();

    private readonly PhoneHost _host;
    private int _generation;

    private HomeData(PhoneShell shell)
    {
        _host = shell.Host;
        _host.Actions.Queue.Delivered += a =>
        {
            if (a.Kind is "connection.change" or "plan.save" or "callback.mark") _ = RefreshAsync();
        };
        _ = RefreshAsync();
    }

    /// <summary>The shell's data; the first call starts reading it.</summary>
    public static HomeData For(PhoneShell shell) => All.GetValue(shell, s => new HomeData(s));

    /// <summary>Something was read or written; raised on the UI thread.</summary>
    public event Action? Changed;

    /// <summary>The connections of the user's number; null until read.</summary>
    public PhoneMyConnections? Connections { get; private set; }

    /// <summary>Callbacks and callback tasks; null until read.</summary>
    public IReadOnlyList<PhoneCallback>? Callbacks { get; private set; }

    /// <summary>The queue groups; null until read.</summary>
    public PhoneMyQueues? Queues { get; private set; }

    /// <summary>How fresh the queue figures are.</summary>
    public FreshnessNote? QueuesNote { get; private set; }

    /// <summary>Reads all three again; a part that fails keeps what was shown (the queues then say so).</summary>
    public async Task RefreshAsync()
    {
        if (_host.Connector.Account is not { } a) return;
        var gen = ++_generation;
        var connections = Read(() => _host.Api.MyConnectionsAsync(a.OwnerId, a.LocationId));
        var callbacks = Read(() => _host.Api.CallbacksAsync(a.OwnerId, a.LocationId));
        var queues = Read(() => _host.Api.MyQueuesAsync(a.OwnerId, a.LocationId));
        await Task.WhenAll(connections, callbacks, queues);
        // A newer refresh, or a switch to another place, wins over this one.
        if (gen != _generation || _host.Connector.Account?.LocationId != a.LocationId) return;
        if (connections.Result.Value is { } c) Connections = c;
        if (callbacks.Result.Value is { } cb) Callbacks = cb;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (queues.Result.Value is { } q) { Queues = q; QueuesNote = new FreshnessNote(FreshnessKind.Fresh, now); }
        else if (queues.Result.Error is { } e && QueuesNote?.AtMs is { } at) QueuesNote = new FreshnessNote(FreshnessKind.Stale, at, e, true);
        Raise();
    }

    /// <summary>Changes a connection's label or schedule (<c>PATCH …/my/connections/{id}</c>).</summary>
    public async Task<SendOutcome> SaveConnectionAsync(PhoneConnectionChange change)
    {
        if (_host.Connector.Account is not { } a) return new SendOutcome.Rejected("no_place");
        var body = new JsonObject();
        if (change.Label is not null) body["label"] = change.Label;
        if (change.Schedule is { } s)
            body["schedule"] = System.Text.Json.JsonSerializer.SerializeToNode(s, PhoneJson.Options);
        var outcome = await _host.Actions.SubmitAsync("connection.change", "PATCH",
            PhoneApi.PlacePath(a.OwnerId, a.LocationId, "/my/connections/" + Uri.EscapeDataString(change.Id)), body,
            change.Label);
        await AfterAsync(outcome);
        return outcome;
    }

    /// <summary>Saves the user's ring plan (<c>PUT …/my/plan</c>).</summary>
    public async Task<SendOutcome> SavePlanAsync(MyPlanRequest request)
    {
        if (_host.Connector.Account is not { } a) return new SendOutcome.Rejected("no_place");
        var outcome = await _host.Actions.SubmitAsync("plan.save", "PUT", PhoneApi.PlacePath(a.OwnerId, a.LocationId, "/my/plan"),
            request.Body());
        await AfterAsync(outcome);
        return outcome;
    }

    /// <summary>Marks a callback <c>done</c>, <c>gaveup</c>, or back to <c>new</c> (<c>POST …/callbacks/{id}/status</c>).</summary>
    public async Task<SendOutcome> MarkCallbackAsync(PhoneCallback callback, string status)
    {
        if (_host.Connector.Account is not { } a) return new SendOutcome.Rejected("no_place");
        // The list shows the mark at once; a refusal is put right by the refresh that follows.
        if (Callbacks is { } list)
        {
            Callbacks = list.Select(c => c.Id == callback.Id ? c with { Status = status } : c).ToList();
            Raise();
        }
        var outcome = await _host.Actions.SubmitAsync("callback.mark", "POST",
            PhoneApi.PlacePath(a.OwnerId, a.LocationId, $"/callbacks/{Uri.EscapeDataString(callback.Id)}/status"),
            new JsonObject { ["status"] = status }, callback.Name ?? callback.Phone);
        await AfterAsync(outcome);
        return outcome;
    }

    /// <summary>The cards redraw on <see cref="Changed"/>, so it is always raised on the UI thread.</summary>
    private void Raise() => Dispatcher.UIThread.Post(() => Changed?.Invoke());

    private Task AfterAsync(SendOutcome outcome) => outcome is SendOutcome.RetryLater ? Task.CompletedTask : RefreshAsync();

    private async Task<(T? Value, PhoneApiException? Error)> Read<T>(Func<Task<T>> read) where T : class
    {
        try { return (await read(), null); }
        catch (PhoneApiException e)
        {
            _host.Log.Warn("home", $"{typeof(T).Name}: {e.Status} {e.Code}");
            return (null, e);
        }
    }
}
