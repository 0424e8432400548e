using System.Globalization;
using Garvora.Phone.Api;

namespace Garvora.Phone.Home;

/// <summary>Weekly schedules: the place's zone, window checks, and the next opening or closing.</summary>
public static class ScheduleRules
{
    /// <summary>What is wrong with one window.</summary>
    public enum Problem { NoDays, SameTime }

    /// <summary>A check of all windows: per-window errors, overnight windows, whether two overlap, and whether the whole is valid.</summary>
    public sealed record Check(IReadOnlyDictionary<int, Problem> Errors, IReadOnlyList<int> Overnight, bool Overlap)
    {
        public bool Ok => Errors.Count == 0 && !Overlap;
    }

    /// <summary>The day order of the week editor: Monday first, Sunday last (0 = Sunday).</summary>
    public static readonly IReadOnlyList<int> WeekOrder = [1, 2, 3, 4, 5, 6, 0];

    private const int Day = 24 * 60;

    /// <summary>The zone of an IANA (or Windows) id; null when empty or unknown.</summary>
    public static TimeZoneInfo? Zone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }

    /// <summary>Minutes into the day as "HH:mm": 570 → "09:30".</summary>
    public static string Hhmm(int minutes) =>
        $"{minutes / 60 % 24:00}:{minutes % 60:00}";

    /// <summary>Checks every window: days chosen, times readable and different; overnight windows noted; overlaps across the week found.</summary>
    public static Check Validate(IReadOnlyList<PhoneScheduleWindow> windows)
    {
        var errors = new Dictionary<int, Problem>();
        var overnight = new List<int>();
        var spans = new List<(int Start, int End)>();
        for (var i = 0; i < windows.Count; i++)
        {
            var w = windows[i];
            if (w.Days.Count == 0) { errors[i] = Problem.NoDays; continue; }
            if (Minutes(w.From) is not { } from || Minutes(w.To) is not { } to || from == to) { errors[i] = Problem.SameTime; continue; }
            if (to < from) overnight.Add(i);
            foreach (var d in w.Days.Distinct())
                spans.Add((d * Day + from, d * Day + (to > from ? to : to + Day)));
        }
        var week = 7 * Day;
        // Spans are compared on the week's circle, so a Sunday night window meets a Monday morning one.
        var overlap = spans.SelectMany((a, i) => spans.Skip(i + 1), (a, b) => (a, b))
            .Any(p => Meets(p.a, p.b) || Meets((p.a.Start + week, p.a.End + week), p.b) || Meets(p.a, (p.b.Start + week, p.b.End + week)));
        return new Check(errors, overnight, overlap);
    }

    /// <summary>
    /// The next moment the schedule opens or closes after <paramref name="now"/> in the place's zone;
    /// null for always-on, empty or unreadable schedules.
    /// </summary>
    public static (DateTimeOffset At, bool Opens)? NextChange(PhoneSchedule? schedule, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (schedule is null || schedule.Always || schedule.Windows.Count == 0) return null;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var open = IsOpen(schedule, local.DateTime);
        // Minute steps over the next eight days find the first flip of the open state.
        var start = local.DateTime.AddSeconds(-local.Second).AddMilliseconds(-local.Millisecond);
        for (var m = 1; m <= 8 * Day; m++)
        {
            var t = start.AddMinutes(m);
            if (IsOpen(schedule, t) == open) continue;
            var at = new DateTimeOffset(t, zone.GetUtcOffset(t));
            return (at, !open);
        }
        return null;
    }

    /// <summary>Whether the weekly schedule is open at a local wall-clock time.</summary>
    public static bool IsOpen(PhoneSchedule schedule, DateTime local)
    {
        if (schedule.Always) return true;
        var minute = local.Hour * 60 + local.Minute;
        var today = (int)local.DayOfWeek;
        var yesterday = (today + 6) % 7;
        foreach (var w in schedule.Windows)
        {
            if (Minutes(w.From) is not { } from || Minutes(w.To) is not { } to || from == to) continue;
            if (to > from ? w.Days.Contains(today) && minute >= from && minute < to
                : w.Days.Contains(today) && minute >= from || w.Days.Contains(yesterday) && minute < to)
                return true;
        }
        return false;
    }

    private static bool Meets((int Start, int End) a, (int Start, int End) b) => a.Start < b.End && b.Start < a.End;

    private static int? Minutes(string hhmm) =>
        TimeSpan.TryParseExact(hhmm, ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out var t) && t < TimeSpan.FromDays(1)
            ? (int)t.TotalMinutes : null;
}
