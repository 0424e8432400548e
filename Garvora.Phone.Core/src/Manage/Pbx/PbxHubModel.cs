using System.Globalization;
using System.Text.Json;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>
/// The health overview (<c>GET /v1/pbx/overview</c>): the PBX, trunk, phone and inbound
/// summaries, the problems worth attention, the parts that could not be read, the rights the server
/// withholds (right → reason key) and where each line's calls go now (line id → destination).
/// </summary>
public sealed record PbxOverview(DateTimeOffset? UpdatedAt, string? Timezone, bool Preparing,
    bool? PbxOnline, DateTimeOffset? PbxSeenAt, int TrunksTotal, int TrunksDown, int Staff, int PhonesTotal,
    int PhonesOnline, int PhonesProblem, int Lines, int Unrouted, bool? Closed,
    IReadOnlyDictionary<string, int> Counts, IReadOnlyList<PbxProblem> Problems, IReadOnlyList<string> Failed,
    IReadOnlyDictionary<string, string> Rights, IReadOnlyDictionary<string, string> Goes)
{
    public static PbxOverview Parse(JsonElement e)
    {
        var pbx = e.Obj("pbx");
        var trunks = e.Obj("trunks");
        var phones = e.Obj("phones");
        var inbound = e.Obj("inbound");
        var counts = e.Obj("counts");
        var rights = e.Obj("rights");
        return new(e.Time("updatedAt"), e.Str("timezone"), e.Str("state") == "preparing", pbx.Bool("online"),
            pbx.Time("seenAt"), trunks.Int("total") ?? 0, trunks.Int("down") ?? 0, phones.Int("staff") ?? 0,
            phones.Int("total") ?? 0, phones.Int("online") ?? 0, phones.Int("problem") ?? 0, inbound.Int("lines") ?? 0,
            inbound.Int("unrouted") ?? 0, inbound.Bool("closed"),
            counts.ValueKind == JsonValueKind.Object
                ? counts.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Number)
                    .ToDictionary(p => p.Name, p => p.Value.GetInt32())
                : new Dictionary<string, int>(),
            [.. e.Arr("problems").Select(PbxProblem.Parse)], e.Strs("failed"),
            Map(rights), Map(e.Obj("goes")));
    }

    private static Dictionary<string, string> Map(JsonElement o) => o.ValueKind == JsonValueKind.Object
        ? o.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "") : new();
}

/// <summary>A problem the overview reports: its text key and values, its severity and where it leads.</summary>
public sealed record PbxProblem(string Key, IReadOnlyList<(string Name, object? Value)> Args, bool Error, PbxOpen Open)
{
    public static PbxProblem Parse(JsonElement e) => new(e.S("key", "pmWhyUnknown"),
        [.. e.Obj("args") is { ValueKind: JsonValueKind.Object } a ? a.EnumerateObject().Select(p => (p.Name, (object?)(
            p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble() : p.Value.ToString()))) : []],
        e.B("error"), new PbxOpen(Enum.TryParse<PbxTarget>(e.Str("target"), true, out var t) ? t : PbxTarget.Diagnostics,
            e.Str("objectId"), e.Str("operatorId")));
}

/// <summary>A row under "needs your attention".</summary>
public sealed record PbxAttentionRow(string Text, bool Error, PbxOpen Open);

/// <summary>A section row of the hub: where it leads, the right that gates it, its count.</summary>
public sealed record PbxSectionRow(PbxTarget Target, string Right, string? Count);

/// <summary>What the hub lacks: a PBX still being prepared, no trunk, no staff.</summary>
public sealed record PbxHubEmpty(bool Preparing, bool NoTrunks, bool NoStaff);

/// <summary>Where a target that the window does not show itself goes.</summary>
public abstract record PbxHubDest
{
    public sealed record Web(ManagePurpose Purpose, string? Section) : PbxHubDest;
    public sealed record Order : PbxHubDest;
    public sealed record Browser(string Path) : PbxHubDest;
}

/// <summary>The hub's rules: rights, lights, attention, sections and where targets go.</summary>
public static class PbxHubModel
{
    /// <summary>How often a visible hub refreshes its overview.</summary>
    public static TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(30);

    public static PbxScope Scope(string? owner, string location, string? sub) => new(owner, location, sub);

    /// <summary>The native window applies to a place whose context grants PBX administration.</summary>
    public static bool Native(PhoneSsContext? ctx) => ctx?.Has(PhoneSsCapability.PbxAdmin) == true;

    /// <summary>
    /// Whether a right can be used: the context must grant administration, the server may withhold
    /// a right with its reason, and writes also need the configure capability.
    /// </summary>
    public static PbxElementState State(string right, PhoneSsContext? ctx, PbxOverview? overview)
    {
        if (ctx is null || overview is null) return PbxElementState.Off("pmWhyUnknown");
        if (!ctx.Has(PhoneSsCapability.PbxAdmin)) return PbxElementState.Off("pmErrAccessRevoked");
        if (overview.Rights.TryGetValue(right, out var why)) return PbxElementState.Off(why);
        if (!ReadOnly(right) && !ctx.Has(PhoneSsCapability.PbxConfig)) return PbxElementState.Off("pmWhyReadOnly");
        return PbxElementState.Enabled;
    }

    private static bool ReadOnly(string right) =>
        right.EndsWith(".view", StringComparison.Ordinal) || right.EndsWith("View", StringComparison.Ordinal)
        || right.StartsWith("diag.", StringComparison.Ordinal) || right.StartsWith("more.", StringComparison.Ordinal)
        || right is "route.check" or "hub.quick.selftest";

    /// <summary>A failed load as the page shows it: lost rights, or unavailable.</summary>
    public static PbxHubLoad LoadOf(Exception e) => e is PbxManageException { Action: not PbxErrorAction.None }
        ? PbxHubLoad.AccessRevoked : PbxHubLoad.Unavailable;

    /// <summary>The text key of a failed day/night switch.</summary>
    public static string DaynightMessage(Exception e) => e is PbxManageException m ? m.Key : "pmErrGeneric";

    public static bool SetupUnfinished(PbxWizSetup? setup) => setup is not null && setup.Step != PbxWizStep.Done;

    public static bool? ClosedNow(PbxOverview? o) => o?.Closed;

    public static TimeZoneInfo ZoneOf(PbxOverview? o)
    {
        try { return o?.Timezone is { } id ? TimeZoneInfo.FindSystemTimeZoneById(id) : TimeZoneInfo.Local; }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    public static PbxHubEmpty Empty(PhoneSsContext? ctx, PbxOverview? o) =>
        new(o?.Preparing == true || ctx?.Pbx == PhoneSsPbxState.Ordered, o is { TrunksTotal: 0 }, o is { Staff: 0 });

    /// <summary>The four lights: PBX, trunks, phones, inbound. A part the server could not read is unknown.</summary>
    public static IReadOnlyList<PbxLight> Lights(PbxOverview o, PbxText t, DateTimeOffset now)
    {
        PbxLight Light(string id, PbxLevel level, string text, string? detail = null) =>
            o.Failed.Contains(id) ? new(id, PbxLevel.Unknown, t("pmWhyUnknown"), null) : new(id, level, text, detail);
        var seen = o.PbxSeenAt is { } at ? t("pmSrvHeartbeat", ("time", Ago(now - at, t))) : null;
        return
        [
            o.PbxOnline switch
            {
                true => Light("pbx", PbxLevel.Green, t("pmLightPbxOnline"), seen),
                false => Light("pbx", PbxLevel.Red, t("pmLightPbxOffline"), seen),
                null => new("pbx", PbxLevel.Unknown, t("pmWhyUnknown"), null),
            },
            o.TrunksTotal == 0 ? Light("trunks", PbxLevel.Gray, t("pmTrkEmpty"))
                : o.TrunksDown > 0 ? Light("trunks", PbxLevel.Red, t("pmLightTrunksDown", ("n", o.TrunksDown), ("total", o.TrunksTotal)))
                : Light("trunks", PbxLevel.Green, t("pmLightTrunksOk", ("n", o.TrunksTotal))),
            o.Staff == 0 ? Light("phones", PbxLevel.Gray, t("pmStaffEmpty"))
                : o.PhonesProblem > 0 ? Light("phones", PbxLevel.Amber, t("pmLightPhonesProblem", ("n", o.PhonesProblem)),
                    t("pmLightPhonesOnline", ("n", o.PhonesOnline), ("total", o.PhonesTotal)))
                : Light("phones", PbxLevel.Green, t("pmLightPhonesOnline", ("n", o.PhonesOnline), ("total", o.PhonesTotal))),
            o.Lines == 0 ? Light("inbound", PbxLevel.Gray, t("pmNumEmpty"))
                : o.Unrouted > 0 ? Light("inbound", PbxLevel.Amber, t("pmLightInboundUnrouted", ("n", o.Unrouted)))
                : o.Closed == true ? Light("inbound", PbxLevel.Gray, t("pmInboundClosedHoliday"))
                : Light("inbound", PbxLevel.Green, t("pmInboundOpen")),
        ];
    }

    /// <summary>How old the overview is, or null when the server gave no time.</summary>
    public static string? Freshness(PbxOverview o, PbxText t) => o.UpdatedAt is { } at
        ? t("pmFreshAt", ("time", TimeZoneInfo.ConvertTime(at, ZoneOf(o)).ToString("t", CultureInfo.CurrentCulture)))
        : null;

    /// <summary>The problems as rows, errors first, at most <paramref name="max"/>.</summary>
    public static IReadOnlyList<PbxAttentionRow> Attention(PbxOverview o, PbxText t, int max = int.MaxValue) =>
        [.. o.Problems.OrderByDescending(p => p.Error).Take(max).Select(p => new PbxAttentionRow(t(p.Key, [.. p.Args]), p.Error, p.Open))];

    /// <summary>How many problems the hub's three rows leave out.</summary>
    public static int AttentionMore(PbxOverview o) => Math.Max(0, o.Problems.Count - 3);

    public static IReadOnlyList<PbxSectionRow> Sections(PbxOverview o, PbxText t)
    {
        PbxSectionRow Row(PbxTarget target, string right, string id) => new(target, right,
            o.Counts.TryGetValue(id, out var n) ? n.ToString(CultureInfo.CurrentCulture) : null);
        return
        [
            Row(PbxTarget.Staff, "staff.view", "staff"), Row(PbxTarget.Trunks, "trunk.view", "trunks"),
            Row(PbxTarget.Routes, "route.view", "routes"), Row(PbxTarget.Rules, "rules.view", "rules"),
            new(PbxTarget.Diagnostics, "diag.view", o.Problems.Count > 0 ? t("pmAttnMore", ("n", o.Problems.Count)) : null),
        ];
    }

    /// <summary>
    /// Where a target without a native page goes: the order page, the admin site in the browser,
    /// or — when the place has dial codes — the web manage screen of that purpose.
    /// </summary>
    public static PbxHubDest Dest(PbxOpen open, bool dialCodes) => open.Target switch
    {
        PbxTarget.Order => new PbxHubDest.Order(),
        PbxTarget.WebAdmin => new PbxHubDest.Browser("/telephony"),
        PbxTarget.Money or PbxTarget.Billing => dialCodes
            ? new PbxHubDest.Web(ManagePurpose.Settings, "billing") : new PbxHubDest.Browser("/billing"),
        PbxTarget.Wizard or PbxTarget.QuickSetup => dialCodes
            ? new PbxHubDest.Web(ManagePurpose.Wizard, null) : new PbxHubDest.Browser("/telephony"),
        _ => dialCodes ? new PbxHubDest.Web(ManagePurpose.Settings, "team") : new PbxHubDest.Browser("/telephony"),
    };

    /// <summary>A short age: seconds, minutes or hours.</summary>
    internal static string Ago(TimeSpan age, PbxText t) => age.TotalSeconds < 60 ? t("pmAgoSec", ("n", Math.Max(0, (int)age.TotalSeconds)))
        : age.TotalMinutes < 60 ? t("pmAgoMin", ("n", (int)age.TotalMinutes)) : t("pmAgoHour", ("n", (int)age.TotalHours));
}
