using System.Globalization;

namespace Garvora.Phone.Ring;

/// <summary>Ring grid rules for the small surfaces: the summary line, the compact rows, the place in the stack of ringing calls.</summary>
public static class RingGrid
{
    /// <summary>Several waiting calls said in one line: how many, their group when they share one, the longest wait.</summary>
    public sealed record Summary(int Count, string? GroupName, long? LongestWaitMs);

    /// <summary>A ringing call's line in the stack: whether it is this window's call, and how long it waits.</summary>
    public sealed record StackLine(string Key, bool Shown, long? WaitMs);

    /// <summary>This window's call is number <see cref="Position"/> of <see cref="Total"/> ringing calls.</summary>
    public sealed record Stack(int Position, int Total, IReadOnlyList<StackLine> Lines);

    /// <summary>When more than three calls wait unanswered, one summary line instead of one each.</summary>
    public static Summary? SummaryOf(IReadOnlyList<RingGridView> calls)
    {
        var waiting = calls.Where(c => !c.Answered && c.HandedTo is null).ToList();
        if (waiting.Count <= 3) return null;
        var groups = waiting.Select(c => c.GroupName).Distinct().ToList();
        return new Summary(waiting.Count, groups.Count == 1 ? groups[0] : null, waiting.Max(c => c.WaitMs));
    }

    /// <summary>People worth a line in the compact grid: the ones ringing, answering or about to ring first, me always.</summary>
    public static int CompactPeople(RingGridView v) => Order(v).Count();

    /// <summary>How many rows fit in <paramref name="available"/> px (null: all); with a "more" line when some must go.</summary>
    public static int CompactFit(int people, double? available, double rowPx, double morePx)
    {
        if (available is not { } a || people * rowPx <= a) return people;
        return Math.Max(1, (int)Math.Floor((a - morePx) / rowPx));
    }

    /// <summary>The first <paramref name="limit"/> rows in the order that matters now, how many more, and the fallback.</summary>
    public static GridCompact Compact(RingGridView v, int limit)
    {
        var rows = Order(v).ToList();
        var shown = rows.Take(Math.Max(0, limit)).ToList();
        return new GridCompact(shown, rows.Count - shown.Count, v.Answered || v.HandedTo is not null ? null : v.Fallback);
    }

    /// <summary>
    /// Where <paramref name="callId"/> stands among the calls ringing here now (oldest first);
    /// null unless more than one rings.
    /// </summary>
    public static Stack? IncomingStackOf(string callId, IReadOnlyList<(string Id, string? Key)> responders,
        IReadOnlyList<(string Key, long StartedAtMs)> ringing, long nowServer)
    {
        if (responders.Count < 2) return null;
        var mine = responders.FirstOrDefault(r => r.Id == callId).Key;
        var lines = responders.Select(r => (r, at: ringing.FirstOrDefault(x => x.Key == r.Key).StartedAtMs))
            .OrderBy(x => x.at == 0 ? long.MaxValue : x.at)
            .Select(x => new StackLine(x.r.Key ?? x.r.Id, x.r.Id == callId, x.at == 0 ? null : Math.Max(0, nowServer - x.at))).ToList();
        var position = lines.FindIndex(l => l.Shown) + 1;
        return new Stack(mine is null && position == 0 ? 0 : position, lines.Count, lines);
    }

    private static IEnumerable<GridRow> Order(RingGridView v) => v.RowList
        .Where(r => r.Me || r.Status is GridRowStatus.Ringing or GridRowStatus.Answered or GridRowStatus.Judging or GridRowStatus.ChecksOut)
        .OrderBy(r => r.Status switch { GridRowStatus.Answered => 0, GridRowStatus.Ringing => 1, _ => 2 })
        .ThenByDescending(r => r.Me).ThenBy(r => r.SoonInSec ?? int.MaxValue);
}

/// <summary>Who-words of the ring surfaces.</summary>
public static class RingWho
{
    /// <summary>"m:ss" for a duration in ms (minutes are not capped: 62:05).</summary>
    public static string Clock(long ms)
    {
        var s = Math.Max(0, ms / 1000);
        return $"{s / 60}:{s % 60:00}";
    }

    /// <summary>Up to three names joined, "+N" for the rest.</summary>
    public static string ShortList(IReadOnlyList<string> names) =>
        names.Count <= 3 ? string.Join(", ", names) : string.Join(", ", names.Take(3)) + " +" + (names.Count - 3).ToString(CultureInfo.InvariantCulture);

    /// <summary>The AI secretary's take on this user's call, when it took the call first.</summary>
    public static RingMyCall? Secretary(IReadOnlyList<RingMyCall> mine, string? key) =>
        key is null ? null : mine.FirstOrDefault(c => c.Key == key && c.Summary is { Length: > 0 });
}

/// <summary>How an unanswered call ended: a colleague answered (who), the caller gave up, the AI took it, voicemail took it.</summary>
public enum RingOutcomeKind { Answered, CallerGone, AiHandoff, Voicemail }

public sealed record RingOutcome(RingOutcomeKind Kind, string? Name);

/// <summary>What the board says about the ended call at one moment: the outcome when known, and its grid (null once the board dropped the call).</summary>
public sealed record RingOutcomeState(RingOutcome? Outcome, RingGridView? View)
{
    /// <summary>The board has nothing more to say about the call.</summary>
    public bool Done => View is null;
}

/// <summary>
/// Follows the board after a call stopped ringing here, to learn how it ended. A call taken on
/// another device is "answered" at once; otherwise the board's call decides.
/// </summary>
public sealed class RingOutcomeWatch(RingBoard board, string key, long endedAt, bool answeredElsewhere)
{
    public long EndedAt { get; } = endedAt;

    public RingOutcomeState Evaluate()
    {
        var view = board.GridByKey(key);
        RingOutcome? outcome = view switch
        {
            { Answered: true } v => new RingOutcome(RingOutcomeKind.Answered, v.AnsweredBy is { } by ? board.NameOf(by) ?? by : null),
            { HandedTo: "ai" } => new RingOutcome(RingOutcomeKind.AiHandoff, null),
            { HandedTo: "voicemail" } => new RingOutcome(RingOutcomeKind.Voicemail, null),
            null when answeredElsewhere => new RingOutcome(RingOutcomeKind.Answered, null),
            null => new RingOutcome(RingOutcomeKind.CallerGone, null),
            _ when answeredElsewhere => new RingOutcome(RingOutcomeKind.Answered, null),
            _ => null,
        };
        return new RingOutcomeState(outcome, view);
    }
}

/// <summary>
/// How long the incoming window stays to show the outcome: it waits at most <see cref="WaitMs"/>
/// after the call ended for the board, then shows the outcome for <see cref="ShowMs"/>.
/// </summary>
public sealed class RingOutcomeHold(long endedAt)
{
    public const long WaitMs = 2500, ShowMs = 3000;
    private long? _shownAt;

    /// <summary>The outcome on screen; null while still waiting.</summary>
    public RingOutcome? Showing { get; private set; }

    /// <summary>Advances with the board's state; true when the window should close now.</summary>
    public bool Step(RingOutcomeState state, long now)
    {
        if (Showing is null && state.Outcome is { } o) { Showing = o; _shownAt = now; }
        if (Showing is null) return now - endedAt >= WaitMs;
        return now - _shownAt >= ShowMs;
    }
}
