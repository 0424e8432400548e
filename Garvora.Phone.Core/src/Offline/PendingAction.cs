using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;

namespace Garvora.Phone.Offline;

/// <summary>
/// A queued write: what it is (<see cref="Kind"/>, e.g. <c>caller.save</c>, <c>phonebook.number</c>,
/// <c>callback.mark</c>, <c>connection.change</c>, <c>plan.save</c>, <c>availability.dnd</c>), whose
/// and where, the request it sends, and how its delivery stands: <c>waiting</c> or
/// <c>rejected</c>, with the server's refusal code and answer. Times are Unix milliseconds.
/// </summary>
public sealed record PendingAction
{
    public long Id { get; init; }
    public string Kind { get; init; } = "";
    public string Sub { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string LocationId { get; init; } = "";
    public string Method { get; init; } = "POST";
    public string Path { get; init; } = "";
    /// <summary>The request body as JSON text.</summary>
    public string Body { get; init; } = "{}";
    public string RequestId { get; init; } = "";
    /// <summary>What the row is about, in the user's words (a name, a number).</summary>
    public string? Label { get; init; }
    /// <summary>Where the write was made: <c>card</c> (number card) or <c>dialog</c>.</summary>
    public string? Source { get; init; }
    public long CreatedAt { get; init; }
    public long NextAttemptAt { get; init; }
    public int Attempts { get; init; }
    public string State { get; init; } = "waiting";
    public string? LastError { get; init; }
    /// <summary>The refusal's answer as JSON text.</summary>
    public string? Answer { get; init; }

    public bool Rejected => State == "rejected";

    internal JsonObject? BodyObject()
    {
        try { return JsonNode.Parse(Body) as JsonObject; }
        catch (JsonException) { return null; }
    }
}

/// <summary>How a send ended: delivered, kept for a later try, or refused with the server's code.</summary>
public abstract record SendOutcome
{
    private SendOutcome() { }

    public sealed record Done : SendOutcome;

    public sealed record RetryLater : SendOutcome;

    public sealed record Rejected(string Code) : SendOutcome;
}

/// <summary>A name the user has asked to save for a number and that the server has not taken yet.</summary>
public sealed record PendingName(long ActionId, string Phone, string Name);

/// <summary>
/// A contact write read back from its queued body: its mode (<c>create</c>, <c>note</c>, <c>link</c>
/// for a caller save, <c>book</c> for a phone-book entry), the number and names, and where it goes.
/// </summary>
public sealed record QueuedWrite(string Mode, string Phone, string? Name, string? Note, string? CounterpartyId,
    string Label, string? Source, string OwnerId, string LocationId)
{
    /// <summary>The write of a caller-save or phone-book action; null for other kinds or an unreadable body.</summary>
    public static QueuedWrite? Of(PendingAction a)
    {
        if (a.Kind is not ("caller.save" or "phonebook.number") || a.BodyObject() is not { } b) return null;
        string? S(string name) => b[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        if (S("phone") is not { } phone) return null;
        return a.Kind == "phonebook.number"
            ? new QueuedWrite("book", phone, S("name"), S("description"), null, a.Label ?? S("name") ?? phone, a.Source, a.OwnerId, a.LocationId)
            : new QueuedWrite(S("mode") ?? "create", phone, S("name"), S("note"), S("counterpartyId"), a.Label ?? "",
                a.Source, a.OwnerId, a.LocationId);
    }
}

/// <summary>The existing card a caller save ran into (<c>already_exists</c>): its id, name and how many cards match.</summary>
public sealed record RejectedCard(string Id, string Name, int? Matches)
{
    public static RejectedCard? Of(PendingAction a)
    {
        if (a.Answer is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(a.Answer);
            var root = doc.RootElement;
            var card = root.TryGetProperty("card", out var c) ? c : root.TryGetProperty("error", out var e) && e.TryGetProperty("card", out var ec) ? ec : default;
            if (card.ValueKind != JsonValueKind.Object || !card.TryGetProperty("id", out var id) || id.GetString() is not { } cardId) return null;
            return new RejectedCard(cardId, card.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                card.TryGetProperty("matches", out var m) && m.TryGetInt32(out var count) ? count : null);
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>What an outbox row is, for its label.</summary>
public enum OutboxWhat { Change, Callback, Task, Connection, Hours, Plan, Contact, Note, CrmLink, BookName }

/// <summary>An outbox row's label parts: what it is and the name it is about.</summary>
public sealed record OutboxItem(OutboxWhat What, string Name);

public static class OutboxItems
{
    public static OutboxItem Of(PendingAction a)
    {
        var w = QueuedWrite.Of(a);
        var what = a.Kind switch
        {
            "caller.save" => w?.Mode switch { "note" => OutboxWhat.Note, "link" => OutboxWhat.CrmLink, _ => OutboxWhat.Contact },
            "phonebook.number" => OutboxWhat.BookName,
            "connection.change" => a.BodyObject()?["schedule"] is not null ? OutboxWhat.Hours : OutboxWhat.Connection,
            "plan.save" => OutboxWhat.Plan,
            var k when k.StartsWith("callback.", StringComparison.Ordinal) => OutboxWhat.Callback,
            var k when k.StartsWith("task.", StringComparison.Ordinal) => OutboxWhat.Task,
            _ => OutboxWhat.Change,
        };
        return new OutboxItem(what, w?.Label is { Length: > 0 } label ? label : a.Label ?? w?.Phone ?? "");
    }
}

/// <summary>Which availability a queued change switches.</summary>
public enum AvailabilityKind { Dnd, InOffice, AutoAnswer }

/// <summary>
/// A queued availability change: which, to what, when it was asked, and whether it is old enough
/// that the user should confirm it before it is sent.
/// </summary>
public sealed record AvailabilityIntent(long Id, AvailabilityKind Kind, bool On, long At, bool NeedsConfirm)
{
    /// <summary>A change older than this is asked about before it goes out.</summary>
    public const long ConfirmAfterMs = 10 * 60_000;

    /// <summary>The change an <c>availability.*</c> action holds; null for other actions.</summary>
    public static AvailabilityIntent? Of(PendingAction a, long nowMs)
    {
        var kind = a.Kind switch
        {
            "availability.dnd" => AvailabilityKind.Dnd,
            "availability.inOffice" => AvailabilityKind.InOffice,
            "availability.autoAnswer" => AvailabilityKind.AutoAnswer,
            _ => (AvailabilityKind?)null,
        };
        if (kind is null || a.BodyObject()?["on"] is not JsonValue v || !v.TryGetValue<bool>(out var on)) return null;
        return new AvailabilityIntent(a.Id, kind.Value, on, a.CreatedAt, nowMs - a.CreatedAt >= ConfirmAfterMs);
    }
}

/// <summary>A PBX operation's refusal over the direct PBX channel: its code, detail, and the text key to show.</summary>
public sealed record PaOpResult(string Code, string? Detail = null, string? StringKey = null);

/// <summary>A PBX operation over the direct channel was refused.</summary>
public sealed class PaOpException(PaOpResult result) : Exception($"PBX: {result.Code}")
{
    public PaOpResult Result { get; } = result;
}
