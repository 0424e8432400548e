/*
 * Turns the backend's daily board history into chart data for one scope and one metric.
 * BoardHistory.Parse reads the JSON into days. Each day holds metric-id→value maps for all queues,
 * for each queue and for each operator. WallHistoryCache keeps one parsed history per key for five
 * minutes, so several windows share one load. WallHistory.View then looks up the metric by its id
 * for every day of a window ending on the history's Today, and works out the period figure, the
 * per-day average and the bar scale. The metric ids from MetricId must match both the JSON keys
 * and the tile ids that MetricOfTile reads.
 */
using System.Globalization;
using System.Text.Json;

namespace Garvora.Phone.Board;

/// <summary>A board number the backend keeps a daily history of.</summary>
public enum WallHistoryMetric { Answered, Missed, Abandoned, ServiceLevel, AnswerDelay, Satisfaction, Outbound }

/// <summary>How a metric's values read: a count, a service level, a duration, a rating.</summary>
public enum WallHistoryKind { Count, ServiceLevel, Seconds, Rating }

/// <summary>Whose history: all queues, one queue, one operator.</summary>
public abstract record WallHistoryScope
{
    public sealed record Total : WallHistoryScope;
    public sealed record Queue(string GroupExtension) : WallHistoryScope;
    public sealed record Agent(string Extension) : WallHistoryScope;

    /// <summary>
    /// One shared Total instance. Records compare by value, so any new Total() is equal to it.
    /// </summary>
    public static WallHistoryScope All { get; } = new Total();
}

/// <summary>A history to show: a scope and a metric.</summary>
public sealed record WallHistoryTarget(WallHistoryScope Scope, WallHistoryMetric Metric)
{
    /// <summary>
    /// Joins the metric id and the scope into one id. For example, ServiceLevel for queue 200 gives
    /// "sl.queue.200", and Answered for all queues gives "answered.all". Total, and any scope not
    /// matched above, falls to "all".
    /// </summary>
    public string Id => WallHistory.MetricId(Metric) + "." + Scope switch
    {
        WallHistoryScope.Queue q => "queue." + q.GroupExtension,
        WallHistoryScope.Agent a => "agent." + a.Extension,
        _ => "all",
    };
}

/// <summary>One day's values: for all queues, per queue, per operator (metric id → value).</summary>
public sealed record BoardHistoryDay(DateOnly Day, IReadOnlyDictionary<string, double?> Total,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, double?>> Queues,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, double?>> Agents);

/// <summary>The daily history of a place (<c>GET /v1/phone/board/history</c>).</summary>
public sealed record BoardHistory(DateOnly Today, IReadOnlyDictionary<string, string> QueueNames, IReadOnlyList<BoardHistoryDay> Days)
{
    /// <summary>
    /// A non-object gives an empty map. Every property keeps its key: numbers are read as double,
    /// and any other JSON kind, such as null or a string, is stored as null.
    /// </summary>
    private static IReadOnlyDictionary<string, double?> Metrics(JsonElement e) => e.ValueKind != JsonValueKind.Object
        ? new Dictionary<string, double?>()
        : e.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble() : (double?)null);

    /// <summary>
    /// Reads an object of objects, such as queues keyed by group extension, and reads each inner
    /// object through Metrics. A missing or non-object property gives an empty map.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, double?>> Nested(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? v.EnumerateObject().ToDictionary(p => p.Name, p => Metrics(p.Value)) : new();

    /// <summary>
    /// "today", "days" and each day's "day" are required, because GetProperty throws when one is
    /// absent; dates parse with the invariant culture. queueNames and each day's total, queues and
    /// agents are optional and become empty maps when missing. A queue name that is JSON null falls
    /// back to its key.
    /// </summary>
    public static BoardHistory Parse(JsonElement e) => new(
        DateOnly.Parse(e.GetProperty("today").GetString()!, CultureInfo.InvariantCulture),
        e.TryGetProperty("queueNames", out var n) && n.ValueKind == JsonValueKind.Object
            ? n.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? p.Name) : new Dictionary<string, string>(),
        [.. e.GetProperty("days").EnumerateArray().Select(d => new BoardHistoryDay(
            DateOnly.Parse(d.GetProperty("day").GetString()!, CultureInfo.InvariantCulture),
            d.TryGetProperty("total", out var t) ? Metrics(t) : new Dictionary<string, double?>(), Nested(d, "queues"), Nested(d, "agents")))]);
}

/// <summary>One bar: a day, whether it was measured, and its value.</summary>
public sealed record WallHistoryPoint(DateOnly Day, bool Known, double? Value);

/// <summary>A window of the history: the bars, the period's figure and what the chart needs.</summary>
public sealed record WallHistoryView(IReadOnlyList<WallHistoryPoint> Points, bool IsCount, double? Period, double? PerDay,
    int KnownDays, DateOnly? FirstKnownDay, int? LastKnownIndex, double Max);

/// <summary>The history window's words, in English or Russian.</summary>
public sealed record WallHistoryStrings(string OpenHint, string AgentAnswered, string Title, string WindowDays, string WindowAria,
    string Queue, string Agent, string Total, string Loading, string Forbidden, string Failed, string ShowTable, string HideTable,
    string PeriodSum, string PeriodValue, string PerDay, string SlNote, string NoHistory, string Partial, string Today,
    string ChartAria, string ColDay, string ColValue, string NotMeasured, string NoValue, string Sec)
{
    /// <summary>
    /// The constructor arguments go by position, so En and Ru must list their texts in the
    /// parameter order. Placeholders such as {metric}, {n}, {v}, {sec}, {target}, {date} and {k}
    /// are filled in later by Fill.
    /// </summary>
    private static readonly WallHistoryStrings En = new("Show the history of {metric}", "Answered today: {n}", "{metric} · {scope}",
        "{n} days", "History period", "Queue", "Operator", "All queues", "Loading…", "You cannot see this history.",
        "The history could not be loaded.", "Show as table", "Hide table", "Total for {n} days", "For {n} days",
        "{v} per day", "Answered within {sec} s, target {target} %", "No history yet.",
        "History since {date}: {k} of {n} days", "today", "{metric}, last {n} days", "Day", "Value", "not measured", "no calls", "s");

    private static readonly WallHistoryStrings Ru = new("Открыть историю: {metric}", "Принято сегодня: {n}", "{metric} · {scope}",
        "{n} дней", "Период истории", "Очередь", "Оператор", "Все очереди", "Загрузка…", "Эта история вам недоступна.",
        "Историю не удалось загрузить.", "Показать таблицей", "Скрыть таблицу", "Всего за {n} дней", "За {n} дней",
        "{v} в день", "Ответ за {sec} с, цель {target} %", "Истории пока нет.",
        "История с {date}: {k} из {n} дней", "сегодня", "{metric}, последние {n} дней", "День", "Значение", "не измерялось",
        "звонков не было", "с");

    /// <summary>
    /// Any tag starting with "ru", in any case (for example "ru-RU"), picks Russian; every other
    /// tag gets English.
    /// </summary>
    public static WallHistoryStrings For(string language) =>
        language.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>Replaces each "{name}" with its value.</summary>
    public static string Fill(string template, params (string Name, string Value)[] values) =>
        values.Aggregate(template, (s, v) => s.Replace("{" + v.Name + "}", v.Value, StringComparison.Ordinal));
}

/// <summary>The history of a place, shared by the history windows for a few minutes.</summary>
public sealed class WallHistoryCache
{
    /// <summary>
    /// Entries older than this are no longer served by Fresh. They stay in the map until the same
    /// key is loaded again and overwrites them.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Keyed by Key's "owner:location" form. Every read and write locks on this dictionary itself.
    /// </summary>
    private readonly Dictionary<string, (BoardHistory Data, DateTimeOffset At)> _kept = new(StringComparer.Ordinal);

    public static WallHistoryCache Shared { get; } = new();

    public static string Key(string owner, string location) => owner + ":" + location;

    /// <summary>The kept history if it is recent enough to show at once.</summary>
    public BoardHistory? Fresh(string key)
    {
        // An entry counts as fresh only while it is strictly younger than five minutes by UTC. A
        // missing key or an older entry gives null.
        lock (_kept) return _kept.TryGetValue(key, out var k) && DateTimeOffset.UtcNow - k.At < MaxAge ? k.Data : null;
    }

    /// <summary>The kept history, or a newly loaded one when it is old, missing or <paramref name="force"/>d.</summary>
    public async Task<BoardHistory> GetAsync(string key, bool force, Func<Task<BoardHistory>> load)
    {
        // Without force, a fresh entry is returned and load is never called.
        if (!force && Fresh(key) is { } kept) return kept;
        // load runs outside the lock. If it throws, nothing is stored and the exception reaches
        // the caller. Two callers that miss at the same time each run load, and the later store
        // wins.
        var data = await load();
        // The timestamp is taken after load finishes, so the five minutes count from when the data
        // arrived.
        lock (_kept) _kept[key] = (data, DateTimeOffset.UtcNow);
        return data;
    }
}

/// <summary>The history chart's rules.</summary>
public static class WallHistory
{
    /// <summary>
    /// The offered window lengths, in days.
    /// </summary>
    public static IReadOnlyList<int> Windows { get; } = [7, 30];

    /// <summary>
    /// Maps a wall tile id to its history metric. The ids are the tile ids that WallModel builds.
    /// Tiles without a history, such as "waiting" or "ready", give null.
    /// </summary>
    public static WallHistoryMetric? MetricOfTile(string tileId) => tileId switch
    {
        "answered" => WallHistoryMetric.Answered, "missed" => WallHistoryMetric.Missed, "abandoned" => WallHistoryMetric.Abandoned,
        "sl" => WallHistoryMetric.ServiceLevel, "asa" => WallHistoryMetric.AnswerDelay, "csat" => WallHistoryMetric.Satisfaction,
        "outbound" => WallHistoryMetric.Outbound, _ => null,
    };

    /// <summary>
    /// Gives the key used in the history JSON and in target ids. Three metrics have short ids; the
    /// rest use their lowercased name, so Outbound gives "outbound".
    /// </summary>
    public static string MetricId(WallHistoryMetric m) => m switch
    {
        WallHistoryMetric.ServiceLevel => "sl", WallHistoryMetric.AnswerDelay => "asa", WallHistoryMetric.Satisfaction => "csat",
        _ => m.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Returns the same label keys as the matching WallModel tiles, with Outbound as the
    /// fallthrough case.
    /// </summary>
    public static string LabelKey(WallHistoryMetric m) => m switch
    {
        WallHistoryMetric.Answered => "brdAnswered", WallHistoryMetric.Missed => "brdMissedToday",
        WallHistoryMetric.Abandoned => "brdAbandoned", WallHistoryMetric.ServiceLevel => "brdSl",
        WallHistoryMetric.AnswerDelay => "brdAsa", WallHistoryMetric.Satisfaction => "brdCsat", _ => "brdOutbound",
    };

    /// <summary>
    /// Answered, Missed, Abandoned and Outbound are counts, which View sums over a period. The
    /// other kinds are averaged.
    /// </summary>
    public static WallHistoryKind Kind(WallHistoryMetric m) => m switch
    {
        WallHistoryMetric.ServiceLevel => WallHistoryKind.ServiceLevel, WallHistoryMetric.AnswerDelay => WallHistoryKind.Seconds,
        WallHistoryMetric.Satisfaction => WallHistoryKind.Rating, _ => WallHistoryKind.Count,
    };

    /// <summary>Operators have only an answered history; queues have no outbound one.</summary>
    public static bool Allowed(WallHistoryScope scope, WallHistoryMetric m) => scope switch
    {
        WallHistoryScope.Agent => m == WallHistoryMetric.Answered,
        WallHistoryScope.Queue => m != WallHistoryMetric.Outbound,
        _ => true,
    };

    /// <summary>The service-level target (answered within seconds, target percent) of a scope, when the board has one.</summary>
    public static (int Done, int Target)? SlOf(BoardToday? today, WallHistoryScope scope)
    {
        // A queue scope looks up today's queue by its group extension. Every other scope,
        // operators included, uses the total.
        var q = scope is WallHistoryScope.Queue qs ? today?.Queues.FirstOrDefault(x => x.Ext == qs.GroupExtension) : today?.Total;
        // Both the seconds and the percent must be set; otherwise the result is null.
        return q is { SlTargetSec: { } sec, SlTargetPct: { } pct } ? (sec, pct) : null;
    }

    /// <summary>
    /// window is the number of bars. The bars run from Today minus (window − 1) days up to Today.
    /// </summary>
    public static WallHistoryView View(BoardHistory data, WallHistoryTarget target, int window)
    {
        var id = MetricId(target.Metric);
        var points = Enumerable.Range(0, window).Select(i =>
        {
            // Example: with window 7 and Today on the 10th, i=0 gives the 4th and i=6 gives the
            // 10th.
            var day = data.Today.AddDays(i - window + 1);
            // A day missing from the history becomes an unmeasured bar.
            var d = data.Days.FirstOrDefault(x => x.Day == day);
            // A day counts as known only when the scope has an entry for that day. A known day may
            // still lack the metric, which gives a Value of null.
            IReadOnlyDictionary<string, double?>? m = d is null ? null : target.Scope switch
            {
                WallHistoryScope.Queue q => d.Queues.GetValueOrDefault(q.GroupExtension),
                WallHistoryScope.Agent a => d.Agents.GetValueOrDefault(a.Extension),
                _ => d.Total,
            };
            return new WallHistoryPoint(day, m is not null, m?.GetValueOrDefault(id));
        }).ToList();
        var known = points.Where(p => p.Known).ToList();
        var values = known.Select(p => p.Value).OfType<double>().ToList();
        var isCount = Kind(target.Metric) == WallHistoryKind.Count;
        // Counts are summed and the other kinds are averaged over the known values. For example,
        // answered 10, 0 and 5 gives 15, and SL 80 and 90 gives 85. A count with known days but no
        // values gives 0; with no known days it stays null.
        double? period = values.Count == 0 ? (isCount && known.Count > 0 ? 0 : null) : isCount ? values.Sum() : values.Average();
        // Index in points of the last measured bar, or null when no bar is measured.
        var last = points.FindLastIndex(p => p.Known);
        // PerDay divides by all known days, including those without a value, so 15 over 3 known
        // days gives 5; only counts get a PerDay. Max is fixed at 100 for service level; otherwise
        // it is the largest value, or 0 when there are none.
        return new(points, isCount, period, isCount && known.Count > 0 ? period / known.Count : null, known.Count,
            known.FirstOrDefault()?.Day, last >= 0 ? last : null,
            Kind(target.Metric) == WallHistoryKind.ServiceLevel ? 100 : values.DefaultIfEmpty(0).Max());
    }

    /// <summary>
    /// A missing value reads "—". Service level rounds to a whole percent. Seconds round to whole
    /// seconds for FormatDuration. Ratings keep one decimal. Counts use the culture's group
    /// separators, so 12345 becomes "12,345" in English.
    /// </summary>
    public static string Format(WallHistoryMetric m, double? v, WallHistoryStrings s, CultureInfo culture) => v is not { } x ? "—" : Kind(m) switch
    {
        WallHistoryKind.ServiceLevel => x.ToString("0", culture) + " %",
        WallHistoryKind.Seconds => WallModel.FormatDuration((int)Math.Round(x)),
        WallHistoryKind.Rating => x.ToString("0.0", culture),
        _ => x.ToString("N0", culture),
    };

    /// <summary>
    /// Unmeasured days and measured days without a value get different words.
    /// </summary>
    public static string PointText(WallHistoryMetric m, WallHistoryPoint p, WallHistoryStrings s, CultureInfo culture) =>
        !p.Known ? s.NotMeasured : p.Value is null ? s.NoValue : Format(m, p.Value, s, culture);

    /// <summary>
    /// The short form looks like "5 Mar"; the detailed form adds the weekday, as in "Tue 5 Mar".
    /// Both use the culture's names, and a missing day reads "—".
    /// </summary>
    public static string DayLabel(DateOnly? day, CultureInfo culture, bool detailed = false) =>
        day?.ToString(detailed ? "ddd d MMM" : "d MMM", culture) ?? "—";

    /// <summary>
    /// Bar height as a fraction of max, clamped to 0..1; for example, 30 of 120 gives 0.25. A
    /// missing value, or a max of 0 or less, gives 0.
    /// </summary>
    public static double BarFraction(WallHistoryPoint p, double max) =>
        max <= 0 || p.Value is not { } v ? 0 : Math.Clamp(v / max, 0, 1);

    /// <summary>The bar an arrow or Home/End key moves to; right-to-left swaps the arrows.</summary>
    public static int? Step(int? active, int count, string dir, bool rtl)
    {
        // With no bars there is no active bar.
        if (count == 0) return null;
        // With no bar active, moves start from the last bar. For example, count 7 and Left gives
        // 5.
        var i = active ?? count - 1;
        // Arrow moves clamp at the ends instead of wrapping. In right-to-left, Left adds 1 and
        // Right subtracts 1. Any other key gives null.
        return dir switch
        {
            "Home" => 0,
            "End" => count - 1,
            "Left" => Math.Clamp(i + (rtl ? 1 : -1), 0, count - 1),
            "Right" => Math.Clamp(i + (rtl ? -1 : 1), 0, count - 1),
            _ => null,
        };
    }
}
