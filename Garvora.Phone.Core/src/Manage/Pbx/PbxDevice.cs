/*
 * Turns the device card's JSON into records and derives the card's coloured lines from them. Parse
 * methods map the server's device, report, stability, registration event and push channel objects
 * into records. PbxDeviceModel then compares what the app reports with what the PBX sees and
 * combines the two into a verdict. It also grades wake delay and drop counts into colour levels,
 * fills in missing permissions from the push channel, and gates the check and action buttons on
 * busy state and the hub's rights.
 */
using System.Globalization;
using System.Text.Json;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>A connected phone: the app, or a legacy/desk registration.</summary>
public sealed record PbxDeviceRef(string ConnectionId, bool App, bool Legacy, string? Label, string? Platform, bool Enabled)
{
    public static PbxDeviceRef Parse(JsonElement e) => new(e.S("connectionId"), e.B("app", true), e.B("legacy"),
        e.Str("label"), e.Str("platform"), e.B("enabled", true));
}

/// <summary>One check the app ran.</summary>
public sealed record PbxDeviceRun(DateTimeOffset At, bool Ok, string Kind, string? Detail)
{
    /// <summary>
    /// A missing or unreadable time becomes DateTimeOffset.MinValue, so the record always has a
    /// time to sort and format.
    /// </summary>
    public static PbxDeviceRun Parse(JsonElement e) => new(e.Time("at") ?? DateTimeOffset.MinValue, e.B("ok"),
        e.S("kind", "check"), e.Str("detail"));
}

/// <summary>What the app last reported about itself.</summary>
public sealed record PbxDeviceReport(DateTimeOffset? At, string? OsModel, string? OsVersion, string? AppVersion,
    bool? Registered, IReadOnlyDictionary<string, bool?> Permissions, string? Network, int? WakeDelaySec,
    IReadOnlyList<string> WakeHints, string? WakeFix, IReadOnlyList<PbxDeviceRun> Runs)
{
    public static PbxDeviceReport Parse(JsonElement e) => new(e.Time("at"), e.Str("osModel"), e.Str("osVersion"),
        e.Str("appVersion"), e.Bool("registered"),
        e.Obj("permissions") is { ValueKind: JsonValueKind.Object } p
            ? p.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.ValueKind switch
            {
                JsonValueKind.True => true, JsonValueKind.False => (bool?)false, _ => null,
            })
            : new Dictionary<string, bool?>(),
        e.Str("network"), e.Int("wakeDelaySec"), e.Strs("wakeHints"), e.Str("wakeFix"),
        [.. e.Arr("runs").Select(PbxDeviceRun.Parse)]);
}

/// <summary>How the PBX has seen the phone register over the last days.</summary>
public sealed record PbxStability(bool? Registered, DateTimeOffset? RegisteredAt, int Days, int Drops)
{
    /// <summary>
    /// Without "days" the window is taken as 7 days, and without "drops" as zero drops.
    /// </summary>
    public static PbxStability Parse(JsonElement e) => new(e.Bool("registered"), e.Time("registeredAt"),
        e.Int("days") ?? 7, e.Int("drops") ?? 0);
}

/// <summary>One registration event the PBX logged.</summary>
public sealed record PbxDeviceRegEvent(DateTimeOffset At, string Kind, string? Detail)
{
    public static PbxDeviceRegEvent Parse(JsonElement e) => new(e.Time("at") ?? DateTimeOffset.MinValue,
        e.S("kind", "registered"), e.Str("detail"));
}

/// <summary>The phone's push channel for incoming calls.</summary>
public sealed record PbxPushChannel(string Kind, bool? Registered, DateTimeOffset? LastAt)
{
    public static PbxPushChannel Parse(JsonElement e) => new(e.S("kind", "none"), e.Bool("registered"), e.Time("lastAt"));
}

/// <summary>One coloured line of the device card.</summary>
public sealed record PbxDeviceLine(string Text, PbxLevel Level);

/// <summary>What the app says, what the PBX sees, and what that adds up to.</summary>
public sealed record PbxDeviceVerdict(PbxDeviceLine PhoneSays, PbxDeviceLine PbxSees, PbxDeviceLine Verdict);

/// <summary>How quickly a push wakes the app: an icon concept, the state, hints and the technical cause.</summary>
public sealed record PbxWakeView(string? Icon, PbxDeviceLine Label, IReadOnlyList<string> Hints, string? Fix);

/// <summary>Where a device check stands.</summary>
public enum PbxDiagPhase { Idle, Waiting, TimedOut, Done }

/// <summary>The device card's texts and rules.</summary>
public static class PbxDeviceModel
{
    /// <summary>
    /// Converts to the given zone before formatting with the current culture's short date and time
    /// pattern.
    /// </summary>
    private static string At(DateTimeOffset at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(at, zone).ToString("g", CultureInfo.CurrentCulture);

    public static PbxDeviceVerdict Verdict(PbxDeviceRef device, PbxDeviceReport? report, PbxStability? stability,
        PbxText t, TimeZoneInfo zone, DateTimeOffset now)
    {
        // The app's own line is unknown when there is no report or it did not say. Its text then
        // tells apart an app device that has not reported from a device that is not the app.
        var says = report?.Registered switch
        {
            true => new PbxDeviceLine(t("pmDevAppOnline"), PbxLevel.Green),
            false => new PbxDeviceLine(t("pmDevAppOffline"), PbxLevel.Red),
            null => new PbxDeviceLine(t(device.App ? "pmWhyUnknown" : "pmWhyNotApp"), PbxLevel.Unknown),
        };
        // The report's age is appended to the line, for example "… · 5 min", when the report
        // carries a time.
        if (report?.At is { } at) says = says with { Text = says.Text + " · " + PbxHubModel.Ago(now - at, t) };
        var sees = Registration(device, report, stability, t, zone, now);
        // Arms are tried in order. A disabled device the PBX does not see is grey whatever the app
        // says. The PBX seeing it is OK unless the app says offline. The app online while the PBX
        // does not see it points to the network. The app offline is amber. For example (false,
        // true) reaches the app-off arm. (null, false) on an enabled device falls to unknown.
        var verdict = (report?.Registered, stability?.Registered) switch
        {
            (_, false) when !device.Enabled => new PbxDeviceLine(t("pmStateDisabled"), PbxLevel.Gray),
            (true, true) or (null, true) => new PbxDeviceLine(t("pmDevVerdictOk"), PbxLevel.Green),
            (true, false) => new PbxDeviceLine(t("pmDevVerdictNetwork"), PbxLevel.Red),
            (false, _) => new PbxDeviceLine(t("pmDevVerdictAppOff"), PbxLevel.Amber),
            _ => new PbxDeviceLine(t("pmWhyUnknown"), PbxLevel.Unknown),
        };
        return new(says, sees, verdict);
    }

    /// <summary>
    /// Only the PBX's stability view decides this line. A missing registration is red for an
    /// enabled device and grey for a disabled one, and the registration time is added when known.
    /// </summary>
    public static PbxDeviceLine Registration(PbxDeviceRef device, PbxDeviceReport? report, PbxStability? stability,
        PbxText t, TimeZoneInfo zone, DateTimeOffset now) => stability?.Registered switch
    {
        true => new(t("pmDevRegistered") + (stability.RegisteredAt is { } at ? " · " + At(at, zone) : ""), PbxLevel.Green),
        false => new(t("pmDevNotRegistered"), device.Enabled ? PbxLevel.Red : PbxLevel.Gray),
        null => new(t("pmWhyUnknown"), PbxLevel.Unknown),
    };

    /// <summary>
    /// Kind "none" wins over any registration state. The last push time is shown in the machine's
    /// local time, not in a zone passed in.
    /// </summary>
    public static PbxDeviceLine PushLine(PbxPushChannel push, PbxText t) => (push.Kind, push.Registered) switch
    {
        ("none", _) => new(t("pmDevPushNone"), PbxLevel.Gray),
        (_, true) => new(t("pmDevPushOk") + (push.LastAt is { } at ? " · " + at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : ""), PbxLevel.Green),
        (_, false) => new(t("pmDevPushFailing"), PbxLevel.Red),
        _ => new(t("pmWhyUnknown"), PbxLevel.Unknown),
    };

    /// <summary>The wake card, only when the app measured how long a push took to wake it.</summary>
    public static PbxWakeView? WakeView(PbxDeviceRef device, PbxDeviceReport? report, PbxPushChannel push, PbxText t,
        DateTimeOffset now, Func<TimeSpan, string> age)
    {
        // Non-app devices and reports without a measured delay get no card.
        if (!device.App || report?.WakeDelaySec is not { } sec) return null;
        // Up to 5 s is green, 6 to 20 s amber and above that red; 12 s gives amber and the
        // "pmDevWakeSlow" text with sec 12.
        var level = sec <= 5 ? PbxLevel.Green : sec <= 20 ? PbxLevel.Amber : PbxLevel.Red;
        var text = t(level == PbxLevel.Green ? "pmDevWakeFast" : level == PbxLevel.Amber ? "pmDevWakeSlow" : "pmDevWakeLate",
            ("sec", sec)) + (report.At is { } at ? " · " + age(now - at) : "");
        // The warning icon appears only when the push channel is known to be unregistered. A null
        // registration still shows the bell. Hints and the fix are translation keys passed through
        // t.
        return new(push.Registered == false ? "warning" : "bell", new(text, level), [.. report.WakeHints.Select(h => t(h))],
            report.WakeFix is { } fix ? t(fix) : null);
    }

    /// <summary>"5 min", "3 h", "2 d" — in Russian "5 мин", "3 ч", "2 дн".</summary>
    public static string WakeAge(TimeSpan age, string language)
    {
        // Any language starting with "ru", such as "ru-RU", gets the Russian units.
        var ru = language.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
        // The largest whole unit is used, truncated toward zero: 45 minutes gives "45 min", 3.5
        // hours "3 h", 50 hours "2 d".
        var (n, unit) = age.TotalHours < 1 ? ((int)age.TotalMinutes, ru ? "мин" : "min")
            : age.TotalDays < 1 ? ((int)age.TotalHours, ru ? "ч" : "h") : ((int)age.TotalDays, ru ? "дн" : "d");
        // Negative ages, from a report time in the future, show as 0.
        return Math.Max(0, n).ToString(CultureInfo.InvariantCulture) + " " + unit;
    }

    /// <summary>The permissions the app reported, with notifications from the push channel when the report lacks them.</summary>
    public static IEnumerable<(string Perm, bool? Granted)> Permissions(PbxDeviceReport? report, PbxPushChannel push)
    {
        // The four permissions are always listed, in this order, whether or not the report has
        // them.
        foreach (var perm in new[] { "pmPermMic", "pmPermNotifications", "pmPermBattery", "pmPermBackground" })
        {
            // A key that is missing from the report and a key reported as null both count as
            // unknown here.
            bool? granted = report?.Permissions.TryGetValue(perm, out var g) == true ? g : null;
            // Only notifications have a fallback: the push channel's registration state stands in
            // for the app's answer.
            if (granted is null && perm == "pmPermNotifications") granted = push.Registered;
            yield return (perm, granted);
        }
    }

    public static string? NetworkText(PbxDeviceReport? report, PbxText t) =>
        report?.Network is { } n ? t("pmDevNetwork", ("net", n)) : null;

    /// <summary>
    /// No drops is green, 1 to 3 drops amber and more red; 2 drops over 7 days gives amber with n 2
    /// and days 7.
    /// </summary>
    public static PbxDeviceLine StabilityLine(PbxStability? s, PbxText t) => s switch
    {
        null => new(t("pmWhyUnknown"), PbxLevel.Unknown),
        { Drops: 0 } => new(t("pmDevStable", ("days", s.Days)), PbxLevel.Green),
        { Drops: <= 3 } => new(t("pmDevDrops", ("n", s.Drops), ("days", s.Days)), PbxLevel.Amber),
        _ => new(t("pmDevDrops", ("n", s.Drops), ("days", s.Days)), PbxLevel.Red),
    };

    /// <summary>
    /// Any kind other than "registered" or "unregistered" is treated as a failed registration and
    /// shown red.
    /// </summary>
    public static PbxDeviceLine EventLine(PbxDeviceRegEvent ev, PbxText t, TimeZoneInfo zone, DateTimeOffset now) =>
        new(At(ev.At, zone) + " · " + t(ev.Kind switch
            {
                "registered" => "pmDevRegistered",
                "unregistered" => "pmDevNotRegistered",
                _ => "pmDevRegFailed",
            }) + (ev.Detail is { } d ? " · " + d : ""),
            ev.Kind switch { "registered" => PbxLevel.Green, "unregistered" => PbxLevel.Gray, _ => PbxLevel.Red });

    public static PbxDeviceLine RunLine(PbxDeviceRun run, PbxText t, TimeZoneInfo zone, DateTimeOffset now) =>
        new(At(run.At, zone) + " · " + t(run.Ok ? "pmDevHealthOk" : "pmDevHealthBroken") + (run.Detail is { } d ? " · " + d : ""),
            run.Ok ? PbxLevel.Green : PbxLevel.Red);

    /// <summary>A check needs the app, and one at a time.</summary>
    public static PbxElementState DiagState(PbxDeviceRef device, PbxDeviceReport? report, PbxDiagPhase phase, bool busy,
        PhoneSsContext? ctx, PbxOverview? overview) =>
        !device.App ? PbxElementState.Off("pmWhyNotApp")
        : busy || phase == PbxDiagPhase.Waiting ? PbxElementState.Off("pmWhyBusy")
        : PbxHubModel.State("device.diag", ctx, overview);

    /// <summary>
    /// Busy wins over rights, so the reason shown while an action runs is always the busy one.
    /// </summary>
    public static PbxElementState ActionState(string right, bool busy, PhoneSsContext? ctx, PbxOverview? overview) =>
        busy ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State(right, ctx, overview);
}
