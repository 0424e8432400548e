using Garvora.Phone.Api;
using Garvora.Phone.Calls;

namespace Garvora.Phone.Calllog;

/// <summary>A call this app placed or took, from the engine's recent list.</summary>
public sealed record LocalCall(string Id, string Number, string? Name, bool Outgoing, long StartedAtMs, long EndedAtMs,
    int DurationSec, bool Connected, bool NotAnsweredHere, string? PbxCallId, string? Line, string? LineNumber)
{
    /// <summary>The call as ended at <paramref name="endedAtMs"/>; its length runs from the answer.</summary>
    public static LocalCall Of(PhoneCallView c, long endedAtMs) => new(c.Id, c.Number, c.Name, c.Outgoing,
        c.StartedAt.ToUnixTimeMilliseconds(), endedAtMs,
        c.ConnectedAt is { } at ? (int)Math.Max(0, (endedAtMs - at.ToUnixTimeMilliseconds()) / 1000) : 0,
        c.ConnectedAt is not null, c.AnsweredElsewhere, c.PbxCallId, c.Line, c.LineNumber);

    /// <summary>An incoming call nobody answered here or elsewhere.</summary>
    public bool Missed => !Outgoing && !Connected && !NotAnsweredHere;
}

/// <summary>A row of the merged call log: a PBX log entry or a call only this app knows.</summary>
public abstract record LogItem
{
    private LogItem() { }

    /// <summary>When the call started (Unix ms).</summary>
    public abstract long AtMs { get; }
    /// <summary>Unique key of the row.</summary>
    public abstract string Key { get; }
    /// <summary>The other party's number.</summary>
    public abstract string? PeerNumber { get; }

    public sealed record Server(PhonePbxLogEntry Entry) : LogItem
    {
        public override long AtMs => Entry.StartedAtMs ?? 0;
        public override string Key => "pbx_" + Entry.CallId;
        public override string? PeerNumber
        {
            get
            {
                var p = CallAttempts.Outbound(Entry) ? Entry.To : Entry.From;
                return Entry.PeerNumber ?? p.Number ?? p.Extension;
            }
        }
    }

    public sealed record Local(LocalCall Call) : LogItem
    {
        public override long AtMs => Call.StartedAtMs;
        public override string Key => "local_" + Call.Id;
        public override string? PeerNumber => Call.Number;
    }
}

/// <summary>Joins the PBX log with the calls of this app that the PBX has not logged yet.</summary>
public static class LocalLogMerge
{
    /// <summary>A local call matches a PBX row by the PBX call id, else by peer within a minute of its start.</summary>
    private const long SameCallMs = 60_000;

    /// <summary>
    /// Server rows plus the local calls they lack, newest first. Local calls older than the oldest
    /// server row join only on the <paramref name="last"/> page, so an older page can still bring them.
    /// </summary>
    public static IReadOnlyList<LogItem> Merge(IReadOnlyList<LocalCall> locals, IReadOnlyList<PhonePbxLogEntry> items, bool last)
    {
        var oldest = items.Count == 0 ? long.MinValue : items.Min(e => e.StartedAtMs ?? long.MaxValue);
        var merged = new List<LogItem>(items.Select(e => new LogItem.Server(e)));
        foreach (var c in locals)
        {
            if (items.Any(e => Same(e, c))) continue;
            if (!last && c.StartedAtMs < oldest) continue;
            merged.Add(new LogItem.Local(c));
        }
        return [.. merged.OrderByDescending(i => i.AtMs)];
    }

    /// <summary>The PBX row and the local call are one call.</summary>
    public static bool Same(PhonePbxLogEntry e, LocalCall c) =>
        c.PbxCallId is { Length: > 0 } id ? id == e.CallId || id == e.TransferOf
        : PeerKey(e.PeerNumber) is { } k && k == PeerKey(c.Number) && e.StartedAtMs is { } at
          && Math.Abs(at - c.StartedAtMs) <= SameCallMs;

    /// <summary>A number's comparison key: its last ten digits; null when it has no digits.</summary>
    public static string? PeerKey(string? number)
    {
        if (number is null) return null;
        var digits = new string([.. number.Where(char.IsAsciiDigit)]);
        return digits.Length == 0 ? null : digits.Length > 10 ? digits[^10..] : digits;
    }
}

/// <summary>Folds repeated calls with one number into a visit: its latest call and the earlier attempts.</summary>
public static class CallAttempts
{
    /// <summary>Calls with one number less than an hour apart belong to one visit.</summary>
    private const long VisitGapMs = 3_600_000;

    /// <summary>A visit: the newest call, the earlier ones (newest first) and how many there were.</summary>
    public sealed record Row(LogItem Latest, IReadOnlyList<LogItem> Earlier)
    {
        public string Key => Latest.Key;
        public int Attempts => Earlier.Count + 1;
    }

    public static bool Outbound(PhonePbxLogEntry e) => e.Direction == "outbound";

    /// <summary>Visits from a newest-first list; a row without a number stays on its own.</summary>
    public static IReadOnlyList<Row> Group(IReadOnlyList<LogItem> items)
    {
        var rows = new List<(LogItem Latest, List<LogItem> Earlier)>();
        foreach (var item in items)
        {
            var key = LocalLogMerge.PeerKey(item.PeerNumber);
            var last = rows.Count > 0 ? rows[^1] : default;
            var prev = last.Earlier is { Count: > 0 } e ? e[^1] : last.Latest;
            if (key is not null && prev is not null && LocalLogMerge.PeerKey(prev.PeerNumber) == key
                && prev.AtMs - item.AtMs <= VisitGapMs)
                last.Earlier.Add(item);
            else
                rows.Add((item, []));
        }
        return [.. rows.Select(r => new Row(r.Latest, r.Earlier))];
    }
}

/// <summary>Narrowing the log: to one number, or to the open callbacks.</summary>
public static class LogFilters
{
    /// <summary>An open callback and its newest log row, when the log has one.</summary>
    public sealed record CallbackMatch(CallAttempts.Row? Row, PhoneCallback Callback);

    public static IReadOnlyList<CallAttempts.Row> ByNumber(IEnumerable<CallAttempts.Row> rows, string number)
    {
        var key = LocalLogMerge.PeerKey(number);
        return [.. rows.Where(r => LocalLogMerge.PeerKey(r.Latest.PeerNumber) == key)];
    }

    /// <summary>Each callback with the newest row of its number; each row serves one callback.</summary>
    public static IReadOnlyList<CallbackMatch> Callbacks(IEnumerable<PhoneCallback> callbacks, IReadOnlyList<CallAttempts.Row> rows)
    {
        var used = new HashSet<CallAttempts.Row>(ReferenceEqualityComparer.Instance);
        var list = new List<CallbackMatch>();
        foreach (var cb in callbacks)
        {
            var key = LocalLogMerge.PeerKey(cb.Phone);
            var row = rows.FirstOrDefault(r => !used.Contains(r) && key is not null
                && LocalLogMerge.PeerKey(r.Latest.PeerNumber) == key);
            if (row is not null) used.Add(row);
            list.Add(new(row, cb));
        }
        return list;
    }
}

/// <summary>Who the other party of a log row is.</summary>
public static class LogPeer
{
    /// <summary>A conference call: a conference party or a "conference" special.</summary>
    public static bool IsConference(PhonePbxLogEntry e) =>
        e.Special == "conference" || e.From.Kind == "conference" || e.To.Kind == "conference";

    /// <summary>The row's title: the saved contact, the number-card name, the PBX name; null when none.</summary>
    public static string? Title(PhonePbxLogEntry e, string? saved, string? numberName, string conference) =>
        IsConference(e) ? conference
        : !string.IsNullOrWhiteSpace(saved) ? saved
        : !string.IsNullOrWhiteSpace(numberName) ? numberName
        : !string.IsNullOrWhiteSpace(e.PeerName) ? e.PeerName
        : null;

    /// <summary>Dialable: digits with + * # and separators, at least two digits.</summary>
    public static bool IsPhoneLike(string? number) =>
        number is { Length: > 0 } && number.All(c => char.IsAsciiDigit(c) || "+*#()- .".Contains(c))
        && number.Count(char.IsAsciiDigit) >= 2;

    /// <summary>The row's outside number (not an extension); null for internal calls.</summary>
    public static string? ExternalNumber(PhonePbxLogEntry e) =>
        IsConference(e) ? null : External(new LogItem.Server(e).PeerNumber);

    /// <summary>A number of five digits or more that is not a service code.</summary>
    public static string? External(string? number) =>
        IsPhoneLike(number) && !number!.TrimStart().StartsWith('*') && number.Count(char.IsAsciiDigit) >= 5 ? number.Trim() : null;

    /// <summary>The comparison key of a number (see <see cref="LocalLogMerge.PeerKey"/>); "" when it has no digits.</summary>
    public static string Key(string? number) => LocalLogMerge.PeerKey(number) ?? "";
}

/// <summary>When the call log needs reading again.</summary>
public static class CallLogRefresh
{
    /// <summary>A log older than a minute is stale.</summary>
    public const long StaleMs = 60_000;
    /// <summary>A call is followed into the PBX log for two minutes after it ended.</summary>
    public const long FollowMs = 120_000;
    /// <summary>Spacing of the follow-up reads.</summary>
    public const long StepMs = 5_000;

    public static bool Stale(long? fetchedAt, long now) => fetchedAt is not { } at || now - at >= StaleMs;

    /// <summary>Local calls that ended in the last two minutes and the PBX log does not show yet.</summary>
    public static IReadOnlyList<LocalCall> Waiting(IReadOnlyList<LocalCall> locals, IReadOnlyList<PhonePbxLogEntry> items,
        long? fetchedAt, long now) =>
        [.. locals.Where(c => now - c.EndedAtMs <= FollowMs && !items.Any(e => LocalLogMerge.Same(e, c)))];

    /// <summary>Delay until the next read while some call waits; null when none does.</summary>
    public static long? NextFollowInMs(IReadOnlyList<LocalCall> waiting, long? fetchedAt, long now) =>
        waiting.Count == 0 ? null : Math.Max(0, (fetchedAt ?? now) + StepMs - now);
}

/// <summary>Small pieces of a log row.</summary>
public static class CallsRowMeta
{
    /// <summary>"(text)", or null for no text.</summary>
    public static string? Paren(string? text) => string.IsNullOrWhiteSpace(text) ? null : "(" + text + ")";
}
