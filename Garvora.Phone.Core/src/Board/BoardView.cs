/*
 * Turns the board's JSON answer into immutable records: the live snapshot of calls, operators and
 * queues with this person's rights, and today's totals per queue and per operator. BoardJson's
 * one-letter helpers read single properties leniently, so a missing, null or wrongly typed value
 * becomes null, false, zero or an empty list instead of an error. BoardView wraps a snapshot and
 * the totals with the stream status, the place, the receive time and an error.
 */
using System.Globalization;
using System.Text.Json;
using Garvora.Phone.Api;

namespace Garvora.Phone.Board;

/// <summary>Where the board stream stands.</summary>
public enum BoardStatus { Idle, Loading, Loaded, Denied }

/// <summary>A pause reason the PBX declares.</summary>
public sealed record BoardPauseReason(string Id, string? Code, string? Label);

/// <summary>An operator on the board: extension, name, presence and its reason, and whether it is this phone.</summary>
public sealed record BoardAgent(string Extension, string Name, string Status, string? Reason, long? SinceMs, bool Me);

/// <summary>A queue's live numbers.</summary>
public sealed record BoardQueue(string Ext, string Name, int Waiting, int? LongestWaitSec, int Ready, int Staffed);

/// <summary>Today's numbers of one queue (or of all, with an empty extension).</summary>
public sealed record BoardTodayQueue(string Ext, int? Answered, int? Missed, int? Abandoned, int? SlPct, int? AsaSec, double? Csat,
    int? CsatVotes, int? SlTargetSec, int? SlTargetPct, int? Outbound);

/// <summary>Today's answered calls of one operator.</summary>
public sealed record BoardTodayAgent(string Extension, int? Answered);

/// <summary>Today's totals, per queue and per operator.</summary>
public sealed record BoardToday(BoardTodayQueue Total, IReadOnlyList<BoardTodayQueue> Queues, IReadOnlyList<BoardTodayAgent> Agents);

/// <summary>The live part of the board: calls, operators, queues, and what this person may do on it.</summary>
public sealed record BoardSnapshot(long AtMs, IReadOnlyList<BoardCall> Calls, IReadOnlyList<BoardAgent> Agents,
    IReadOnlyList<BoardQueue> Queues, bool ReadOnly, bool Monitor, bool Coach, bool Transcript, bool Reserve,
    IReadOnlyList<BoardPauseReason> PauseReasons, bool OwnPauseNeedsReason);

/// <summary>The board as the poller last saw it.</summary>
public sealed record BoardView(BoardStatus Status, string? OwnerId, string? LocationId, BoardSnapshot? Snapshot, BoardToday? Today,
    long ReceivedAtMs, string? Error, bool Local)
{
    /// <summary>
    /// Idle is one shared instance with no place and no data, and its receive time is 0.
    /// </summary>
    public static BoardView Idle { get; } = new(BoardStatus.Idle, null, null, null, null, 0, null, false);
}

/// <summary>Reads the board answer (<c>GET /v1/phone/board</c>, or the PA channel's <c>board.snapshot</c>).</summary>
public static class BoardJson
{
    /// <summary>
    /// P returns the property only when e is an object, the name exists and the value is not JSON
    /// null, so an absent field and "x": null read alike. Passing default(JsonElement), whose kind
    /// is Undefined, gives null.
    /// </summary>
    private static JsonElement? P(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
        && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v : null;
    internal static string? S(JsonElement e, string n) => P(e, n) is { } v ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText() : null;
    internal static int? I(JsonElement e, string n) => P(e, n) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var x) ? x : null;
    internal static long? L(JsonElement e, string n) => P(e, n) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var x) ? x : null;
    internal static double? D(JsonElement e, string n) => P(e, n) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;
    internal static bool B(JsonElement e, string n) => P(e, n) is { ValueKind: JsonValueKind.True };
    internal static IEnumerable<JsonElement> A(JsonElement e, string n) =>
        P(e, n) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : [];

    /// <summary>
    /// Ms accepts epoch milliseconds as a number, or a date-time string parsed with the invariant
    /// culture. A string without an offset is taken as UTC, and an unparsable one gives null.
    /// </summary>
    private static long? Ms(JsonElement e, string n) => L(e, n) ?? (S(e, n) is { } s
        && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t.ToUnixTimeMilliseconds() : null);

    /// <summary>
    /// A call without an id gets "", and one without a state counts as "talking". Each ringingAt
    /// entry goes through GetString, so a JSON null becomes "" but a non-string entry throws.
    /// </summary>
    public static BoardCall Call(JsonElement c) => new(S(c, "id") ?? "", S(c, "state") ?? "talking", S(c, "from"), S(c, "fromName"),
        S(c, "to"), S(c, "toName"), Ms(c, "startedAt"), Ms(c, "answeredAt"), S(c, "line"), S(c, "queueExt"), S(c, "queueName"),
        [.. A(c, "ringingAt").Select(x => x.GetString() ?? "")], S(c, "quality"), B(c, "coach"), B(c, "transcript"));

    /// <summary>
    /// The snapshot time falls back to nowMs. Missing capabilities turn all four flags false: P
    /// gives null, ?? default supplies an Undefined element, and B finds nothing in it. Names fall
    /// back to extensions, agent status falls back to "offline", and counts fall back to 0.
    /// </summary>
    public static BoardSnapshot Snapshot(JsonElement e, long nowMs) => new(Ms(e, "at") ?? nowMs,
        [.. A(e, "calls").Select(Call)],
        [.. A(e, "agents").Select(a => new BoardAgent(S(a, "extension") ?? "", S(a, "name") ?? S(a, "extension") ?? "",
            S(a, "status") ?? "offline", S(a, "reason"), Ms(a, "since"), B(a, "me")))],
        [.. A(e, "queues").Select(q => new BoardQueue(S(q, "ext") ?? "", S(q, "name") ?? S(q, "ext") ?? "", I(q, "waiting") ?? 0,
            I(q, "longestWaitSec"), I(q, "ready") ?? 0, I(q, "staffed") ?? 0))],
        B(e, "readOnly"), B(P(e, "capabilities") ?? default, "monitor"), B(P(e, "capabilities") ?? default, "coach"),
        B(P(e, "capabilities") ?? default, "transcript"), B(P(e, "capabilities") ?? default, "reserve"),
        [.. A(e, "pauseReasons").Select(r => new BoardPauseReason(S(r, "id") ?? "", S(r, "code"), S(r, "label")))],
        B(e, "ownPauseNeedsReason"));

    private static BoardTodayQueue Queue(JsonElement q) => new(S(q, "ext") ?? "", I(q, "answered"), I(q, "missed"), I(q, "abandoned"),
        I(q, "slPct"), I(q, "asaSec"), D(q, "csat"), I(q, "csatVotes"), I(q, "slTargetSec"), I(q, "slTargetPct"), I(q, "outbound"));

    /// <summary>
    /// The today object's own fields become the Total row, and its queues and agents arrays become
    /// the detail rows. A today value that is not an object gives null.
    /// </summary>
    public static BoardToday? Today(JsonElement e) => P(e, "today") is { ValueKind: JsonValueKind.Object } t
        ? new(Queue(t), [.. A(t, "queues").Select(Queue)],
            [.. A(t, "agents").Select(a => new BoardTodayAgent(S(a, "extension") ?? "", I(a, "answered")))])
        : null;
}
