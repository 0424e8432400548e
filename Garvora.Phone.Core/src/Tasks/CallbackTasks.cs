using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;

namespace Garvora.Phone.Tasks;

/// <summary>What the task card's badge says: it is the user's, someone else took it, it is late, or the assistant is preparing it.</summary>
public enum CallbackTaskBadge { Mine, Taken, Overdue, Preparing }

/// <summary>Rules of callback tasks (callbacks made as tasks, possibly prepared by the assistant).</summary>
public static class CallbackTaskRules
{
    public static bool IsTask(PhoneCallback c) => c.Source == "task";

    /// <summary>The assistant is still preparing the task.</summary>
    public static bool Preparing(PhoneCallback c) => c.Preparation is { State: "pending" };

    /// <summary>The assistant could not prepare it: a person has to fill it in.</summary>
    public static bool NeedsManual(PhoneCallback c) => c.Preparation is { State: "failed" };

    /// <summary>The assistant filled it in.</summary>
    public static bool AiFilled(PhoneCallback c) => c.Preparation is { State: "done", AiFilled: true };

    /// <summary>Still open past its due time.</summary>
    public static bool Overdue(PhoneCallback c, long nowMs) => c.Status == "new" && c.DueAtMs is { } due && due < nowMs;

    public static CallbackTaskBadge? Badge(PhoneCallback c, string? me, long nowMs) =>
        Preparing(c) ? CallbackTaskBadge.Preparing
        : c.Assignee is { } who ? who == me ? CallbackTaskBadge.Mine : CallbackTaskBadge.Taken
        : Overdue(c, nowMs) ? CallbackTaskBadge.Overdue : null;

    /// <summary>An open task not held by someone else may be edited.</summary>
    public static bool CanEdit(PhoneCallback c, string? me) => IsTask(c) && c.Status == "new" && (c.Assignee is null || c.Assignee == me);

    /// <summary>An open task may be cancelled by whoever made it or holds it.</summary>
    public static bool CanCancel(PhoneCallback c, string? me) =>
        IsTask(c) && c.Status == "new" && me is not null && (c.CreatedBy == me || c.Assignee == me);
}

/// <summary>The fields of a task the user changed (null: unchanged).</summary>
public sealed record CallbackTaskEdit(string? Name, string? Comment)
{
    public bool Empty => Name is null && Comment is null;

    /// <summary>The edit from what the form holds: trimmed, and only what differs from the task.</summary>
    public static CallbackTaskEdit Of(PhoneCallback c, string? name, string? comment)
    {
        var n = (name ?? "").Trim();
        var m = (comment ?? "").Trim();
        return new(n == (c.Name ?? "") ? null : n, m == (c.Comment ?? "") ? null : m);
    }
}

/// <summary>How a task write ended: taken, kept for a later try, refused with the server's code, or the task is already closed.</summary>
public abstract record CallbackCaseResult
{
    private CallbackCaseResult() { }

    public sealed record Ok : CallbackCaseResult;

    public sealed record RetryLater : CallbackCaseResult;

    public sealed record Rejected(string Code) : CallbackCaseResult;

    public sealed record Closed : CallbackCaseResult;
}

/// <summary>A task the user has been offered and not answered yet; <see cref="Waiting"/>: the caller is still waiting for the callback.</summary>
public sealed record HeldOffer(string TaskId, bool Waiting, long OfferedAtMs);

/// <summary>The place's callback tasks as last read.</summary>
public sealed record TaskList(IReadOnlyList<PhoneCallback> Items, long AtMs)
{
    public static readonly TaskList Empty = new([], 0);
}

/// <summary>
/// What a new task starts with: the number and name, the line it came on, and, when made from a
/// call, that call (its id, start, the log row or the user's own record of it).
/// </summary>
public sealed record TaskPrefill
{
    public string Phone { get; init; } = "";
    public string Name { get; init; } = "";
    public string? CallLine { get; init; }
    public string? CallId { get; init; }
    public long? CallAtMs { get; init; }
    public string? LineId { get; init; }
    /// <summary>Made from a call still going on.</summary>
    public bool FromLiveCall { get; init; }

    /// <summary>From a row of the call log.</summary>
    public static TaskPrefill FromCall(PhonePbxLogEntry e, string phone, string name) => new()
    {
        Phone = phone, Name = name, CallId = e.CallId, CallAtMs = e.StartedAtMs, CallLine = e.LineLabel,
    };

    /// <summary>
    /// From a call going on: its number and name, the user's record of it when found, the PBX
    /// call id, its line label (null: from the record), when the form was opened, and the line.
    /// </summary>
    public static TaskPrefill FromLive(string phone, string name, PhoneRecordCall? call, string? pbxCallId, string? lineLabel,
        long atMs, string? lineId) => new()
    {
        Phone = phone, Name = name, CallId = pbxCallId ?? call?.CallId, CallAtMs = call?.StartedAtMs ?? atMs,
        CallLine = lineLabel ?? call?.LineLabel, LineId = lineId, FromLiveCall = true,
    };
}

/// <summary>A task write waiting in the task outbox: its key, whose and for which owner, the task it edits (null: a new one), the case sent, and how it stands.</summary>
public sealed record TaskOutboxEntry(string Key, string Sub, string OwnerId, string? ItemId, string Case, long AtMs,
    bool Rejected = false, string? Code = null);

/// <summary>The buttons of a task offer notification, and what a click on one brings back.</summary>
public static class TaskToastActions
{
    /// <summary>Take, call, not now: action ids with their text keys.</summary>
    public static readonly IReadOnlyList<(string Action, string Key)> OfferButtons =
        [("take", "TaskTake"), ("call", "TaskCall"), ("later", "TaskNotNow")];

    /// <summary>A click on a task notification: which task, which button (<c>open</c>: the notification itself), and whether it was the note.</summary>
    public sealed record Click(string TaskId, string Action, bool Note);

    /// <summary>The click a notification activation carries; null when it is not a task notification.</summary>
    public static Click? FromLaunch(string? type, IReadOnlyDictionary<string, string> data, string? action) =>
        type == "task" && data.TryGetValue("task", out var id) && id.Length > 0
            ? new Click(id, string.IsNullOrEmpty(action) ? "open" : action, data.ContainsKey("note"))
            : null;
}

/// <summary>The callback-task signal in a push.</summary>
public static class CallbackTaskSignal
{
    public const string Type = "callback.task";

    /// <summary>The data of a push whose <c>type</c> is <see cref="Type"/>, its values as text; null for any other push.</summary>
    public static IReadOnlyDictionary<string, string>? WnsData(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var t) || t.GetString() != Type) return null;
            return root.EnumerateObject().ToDictionary(p => p.Name,
                p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText());
        }
        catch (JsonException) { return null; }
    }
}
