using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Phone.Calllog;
using Garvora.Phone.Tasks;

namespace Garvora.Phone.Calls;

/// <summary>
/// "Decline and call back": a ringing outside call is declined and a callback task is made for
/// it, due in 10 minutes, in an hour, this evening (19:00 at the place) or at a chosen time.
/// </summary>
public static class DeclineCallback
{
    /// <summary>The evening preset's hour in the place's time zone.</summary>
    public const int EveningHour = 19;

    /// <summary>Offered for an outside number on a known ring key at a place, when tasks are allowed and the line is the user's.</summary>
    public static bool Available(string number, string? key, string? locationId, bool tasksAllowed, bool ownLine) =>
        tasksAllowed && ownLine && CallVia.IsExternal(number) && !string.IsNullOrEmpty(locationId) && !string.IsNullOrEmpty(key);

    /// <summary>The callback task's case: the caller, the call, and when it is due (Unix ms; a preset's due comes from the preset).</summary>
    public static JsonObject Draft(PhoneCallView call, string? key, string locationId, string preset, string tz, long due)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return new JsonObject
        {
            ["locationId"] = locationId,
            ["phone"] = call.Number,
            ["name"] = call.Name,
            ["source"] = "declined",
            ["callKey"] = key,
            ["pbxCallId"] = call.PbxCallId,
            ["lineLabel"] = call.Line,
            ["dueAtMs"] = preset == "custom" ? due : DueOf(preset, tz, now),
            ["timezone"] = tz,
        };
    }

    /// <summary>When a preset is due: "10m", "1h", or "evening" (today at 19:00 in <paramref name="tz"/>, tomorrow when that has passed).</summary>
    public static long DueOf(string preset, string tz, long nowMs) => preset switch
    {
        "10m" => nowMs + 10 * 60_000,
        "1h" => nowMs + 60 * 60_000,
        _ => Evening(tz, nowMs),
    };

    /// <summary>The custom picker's start: tomorrow's date when it is past the evening, and the time "HH:mm" an hour from now.</summary>
    public static (DateTime Date, string Time) CustomDefault(string tz, long nowMs)
    {
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), Zone(tz)).AddHours(1);
        return (local.Date, local.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>The chosen date at "HH:mm" in <paramref name="tz"/>; null when the time is not a time or not in the future.</summary>
    public static long? CustomDue(DateTime date, string time, string tz, long nowMs)
    {
        if (!TimeOnly.TryParseExact(time.Trim(), ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) return null;
        var zone = Zone(tz);
        var local = date.Date + t.ToTimeSpan();
        var due = new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUnixTimeMilliseconds();
        return due > nowMs ? due : null;
    }

    /// <summary>What to tell after the task was sent: made, queued, or refused (with why).</summary>
    public static string ResultText(CallbackCaseResult result, PhoneTexts t, string tz, bool declined) => result switch
    {
        CallbackCaseResult.Ok => t.Text(declined ? "IncDeclineCbDone" : "IncCbDone", "Declined. A callback task is made"),
        CallbackCaseResult.RetryLater => t.Text("IncDeclineCbQueued", "Declined. The callback task will be sent when online"),
        CallbackCaseResult.Rejected r => t.Text("IncDeclineCbRejected", "The callback task was not made: {code}", ("code", r.Code)),
        _ => t.Text("IncDeclineCbClosed", "The callback task is closed"),
    };

    private static long Evening(string tz, long nowMs)
    {
        var zone = Zone(tz);
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone);
        var at = local.Date.AddHours(EveningHour);
        if (at <= local.DateTime) at = at.AddDays(1);
        return new DateTimeOffset(at, zone.GetUtcOffset(at)).ToUnixTimeMilliseconds();
    }

    private static TimeZoneInfo Zone(string tz)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(tz); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }
}

/// <summary>The PBX's "decline for everybody" offer on a ringing call.</summary>
public static class DeclineAllSignal
{
    public static bool Offered(PhoneCallView call) => call.IsRinging && call.DeclineAllOffered;
}
