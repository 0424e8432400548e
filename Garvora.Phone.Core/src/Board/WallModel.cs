/*
 * Turns a board view, which combines the live queue snapshot with today's totals, into what the
 * wallboard draws. Of works out the snapshot's age and staleness. It then builds the big tiles
 * from live queue numbers, the small tiles from today's totals, and one row per live queue joined
 * with that queue's figures for today. Each number is wrapped as a WallValue, with None where the
 * board lacks it, and gets a tone from fixed thresholds. FormatDuration is also used by the
 * history chart.
 */
using System.Globalization;

namespace Garvora.Phone.Board;

/// <summary>The colour a number is drawn in.</summary>
public enum WallTone { Normal, Green, Amber, Red }

/// <summary>A board value: a count, a duration, a percentage, a rating, or ready of staffed.</summary>
public abstract record WallValue
{
    public sealed record Count(int N) : WallValue;
    public sealed record Seconds(int Sec) : WallValue;
    public sealed record Percent(int Pct) : WallValue;
    public sealed record Rating(double Avg, int? Votes) : WallValue;
    public sealed record OfStaffed(int Ready, int Staffed) : WallValue;
    public sealed record None : WallValue;

    /// <summary>
    /// A missing count becomes None rather than zero, so it stays distinct from a real 0.
    /// </summary>
    internal static WallValue Of(int? n) => n is { } x ? new Count(x) : new None();
}

/// <summary>A tile kind: its id and label key.</summary>
public sealed record WallTile(string Id, string LabelKey);

public sealed record WallTileView(WallTile Tile, WallValue Value, WallTone Tone);

/// <summary>One queue on the wall: the live three with their tones, and today's numbers.</summary>
public sealed record WallQueueView(string Name, string GroupExtension, WallValue Waiting, WallTone WaitingTone, WallValue LongestWait,
    WallTone LongestTone, WallValue Ready, WallTone ReadyTone, WallValue Missed, WallValue Answered, WallValue Abandoned,
    WallValue Sl, WallValue Asa, WallValue Csat);

/// <summary>The wall: its state, whether the numbers are old, the big and small tiles, the queues.</summary>
public sealed record WallScreenView(BoardStatus Status, string? Error, bool Stale, long? DataAgeSec, IReadOnlyList<WallTileView> Primary,
    IReadOnlyList<WallTileView> Secondary, IReadOnlyList<WallQueueView> Queues);

/// <summary>The wallboard's rules: tiles, tones, staleness.</summary>
public static class WallModel
{
    /// <summary>Board data older than this is shown as stale.</summary>
    public const long StaleAfterMs = 30_000;

    /// <summary>Board evidence older than this no longer counts for gates (monitoring, coaching).</summary>
    public const long EvidenceMs = 60_000;

    /// <summary>"4:05", or "1:02:03" from an hour on.</summary>
    public static string FormatDuration(int sec)
    {
        // Negative seconds are treated as 0.
        var t = TimeSpan.FromSeconds(Math.Max(0, sec));
        // Hours come from TotalHours, so they can exceed 24. Examples: 245 s gives "4:05", 3723 s
        // gives "1:02:03" and 59 s gives "0:59". The colons are escaped because custom TimeSpan
        // formats require it.
        return t.TotalHours >= 1 ? ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + t.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
            : ((int)t.TotalMinutes).ToString(CultureInfo.InvariantCulture) + t.ToString(@"\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>The board as of <paramref name="extraMs"/> from now: a snapshot too old to trust is dropped.</summary>
    public static BoardView Aged(BoardView view, long extraMs) =>
        view.Snapshot is not null && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + extraMs - view.ReceivedAtMs > EvidenceMs
            ? view with { Snapshot = null } : view;

    /// <summary>
    /// Over 180 s is red and over 60 s is amber, so 90 s is amber. Null is normal.
    /// </summary>
    private static WallTone WaitTone(int? sec) => sec switch { > 180 => WallTone.Red, > 60 => WallTone.Amber, _ => WallTone.Normal };

    /// <summary>
    /// Without a target, 80 % is assumed. At or above target is green, up to 15 points below is
    /// amber, and anything lower is red. With a target of 90, 78 is amber and 74 is red.
    /// </summary>
    private static WallTone SlTone(int? pct, int? target) => pct is not { } p ? WallTone.Normal
        : p >= (target ?? 80) ? WallTone.Green : p >= (target ?? 80) - 15 ? WallTone.Amber : WallTone.Red;

    /// <summary>
    /// With no snapshot every sum is null. The live tiles then read None, and because null
    /// comparisons are false, they stay Normal.
    /// </summary>
    internal static IReadOnlyList<WallTileView> Primary(BoardSnapshot? s, BoardToday? today)
    {
        var waiting = s?.Queues.Sum(q => q.Waiting);
        var longest = s?.Queues.Max(q => q.LongestWaitSec);
        var ready = s?.Queues.Sum(q => q.Ready);
        // Waiting over 5 is red and 1 to 5 is amber. Ready is red only when nobody is ready while
        // calls wait. Missed today turns amber from 1.
        return
        [
            new(new("waiting", "brdWaiting"), WallValue.Of(waiting), waiting switch { > 5 => WallTone.Red, > 0 => WallTone.Amber, _ => WallTone.Normal }),
            new(new("longestWait", "brdLongestWait"), longest is { } l ? new WallValue.Seconds(l) : new WallValue.None(), WaitTone(longest)),
            new(new("ready", "brdReady"), WallValue.Of(ready), ready == 0 && waiting > 0 ? WallTone.Red : WallTone.Normal),
            new(new("missed", "brdMissedToday"), WallValue.Of(today?.Total.Missed), today?.Total.Missed > 0 ? WallTone.Amber : WallTone.Normal),
        ];
    }

    internal static IReadOnlyList<WallTileView> Secondary(BoardToday? today)
    {
        // Uses today's totals only, and a null today gives None on every tile. Abandoned turns
        // amber from 1. Service level uses SlTone with the board's target, answer delay uses the
        // wait thresholds, and the rating carries its vote count.
        var t = today?.Total;
        return
        [
            new(new("answered", "brdAnswered"), WallValue.Of(t?.Answered), WallTone.Normal),
            new(new("abandoned", "brdAbandoned"), WallValue.Of(t?.Abandoned), t?.Abandoned > 0 ? WallTone.Amber : WallTone.Normal),
            new(new("sl", "brdSl"), t?.SlPct is { } sl ? new WallValue.Percent(sl) : new WallValue.None(), SlTone(t?.SlPct, t?.SlTargetPct)),
            new(new("asa", "brdAsa"), t?.AsaSec is { } asa ? new WallValue.Seconds(asa) : new WallValue.None(), WaitTone(t?.AsaSec)),
            new(new("csat", "brdCsat"), t?.Csat is { } c ? new WallValue.Rating(c, t.CsatVotes) : new WallValue.None(), WallTone.Normal),
            new(new("outbound", "brdOutbound"), WallValue.Of(t?.Outbound), WallTone.Normal),
        ];
    }

    /// <summary>
    /// Makes one row per queue in the live snapshot. A queue that appears only in today's figures
    /// gets no row, and a live queue with no figures today shows None for them.
    /// </summary>
    internal static IReadOnlyList<WallQueueView> Queues(BoardSnapshot? s, BoardToday? today) =>
        [.. (s?.Queues ?? []).Select(q =>
        {
            // Today's figures are joined to the live queue by extension.
            var t = today?.Queues.FirstOrDefault(x => x.Ext == q.Ext);
            // Waiting is always a Count because it comes from the live queue. Here it turns amber
            // at 1, not at the total tile's 5.
            return new WallQueueView(q.Name, q.Ext, new WallValue.Count(q.Waiting),
                q.Waiting > 0 ? WallTone.Amber : WallTone.Normal,
                q.LongestWaitSec is { } l ? new WallValue.Seconds(l) : new WallValue.None(), WaitTone(q.LongestWaitSec),
                new WallValue.OfStaffed(q.Ready, q.Staffed), q.Ready == 0 && q.Waiting > 0 ? WallTone.Red : WallTone.Normal,
                WallValue.Of(t?.Missed), WallValue.Of(t?.Answered), WallValue.Of(t?.Abandoned),
                t?.SlPct is { } sl ? new WallValue.Percent(sl) : new WallValue.None(),
                t?.AsaSec is { } asa ? new WallValue.Seconds(asa) : new WallValue.None(),
                t?.Csat is { } c ? new WallValue.Rating(c, t.CsatVotes) : new WallValue.None());
        })];

    public static WallScreenView Of(BoardView v, long nowMs)
    {
        // Age in whole seconds, rounded down and never negative, or null when there is no
        // snapshot.
        long? age = v.Snapshot is null ? null : Math.Max(0, (nowMs - v.ReceivedAtMs) / 1000);
        // The view is stale when age × 1000 exceeds 30 000, that is from 31 whole seconds on. For
        // example, 30 999 ms gives age 30, and 30 000 is not over the limit, so the view is still
        // fresh. A null age is never stale.
        return new(v.Status, v.Error, age * 1000 > StaleAfterMs, age, Primary(v.Snapshot, v.Today), Secondary(v.Today),
            Queues(v.Snapshot, v.Today));
    }
}
