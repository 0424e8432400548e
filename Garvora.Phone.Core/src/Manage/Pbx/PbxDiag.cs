using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>What a chain row's "fix" button leads to.</summary>
public enum PbxDiagFix { Trunks, AddTrunk, Staff, Routes, Hours, Server, Web }

/// <summary>Where a fix goes: a page of the window, the server card, the admin site, or an explanation.</summary>
public abstract record PbxDiagGo
{
    public sealed record Open(PbxOpen To) : PbxDiagGo;
    public sealed record Server : PbxDiagGo;
    public sealed record Browser(string Path) : PbxDiagGo;
    public sealed record Why(string Key) : PbxDiagGo;
}

/// <summary>One link of the call-delivery chain as a self-test or the overview found it.</summary>
public sealed record PbxChainRow(string Id, string LinkKey, PbxLevel Level, bool First, string ResultKey,
    IReadOnlyList<(string Name, object? Value)> Args, string? Detail, PbxDiagFix? Fix, string? Said = null)
{
    public string Text(PbxText t) => Said ?? t(ResultKey, [.. Args]);
}

/// <summary>One step of a self-test run as the server reports it.</summary>
public sealed record PbxDiagStep(string Id, string Link, string Status, string Key, IReadOnlyList<(string Name, object? Value)> Args,
    string? Detail, PbxDiagFix? Fix);

/// <summary>A self-test run: when it finished and its steps along the chain.</summary>
public sealed record PbxDiagRun(DateTimeOffset? At, IReadOnlyList<PbxDiagStep> Steps)
{
    public static PbxDiagRun Parse(JsonElement e) => new(e.Time("at"), [.. e.Arr("steps").Select(s => new PbxDiagStep(
        s.S("id"), s.S("link", "pmChainPbx"), s.S("status", "unknown"), s.S("key", "pmWhyUnknown"),
        [.. s.Obj("args") is { ValueKind: JsonValueKind.Object } a ? a.EnumerateObject().Select(p => (p.Name, (object?)p.Value.ToString())) : []],
        s.Str("detail"), Enum.TryParse<PbxDiagFix>(s.Str("fix"), true, out var f) ? f : null))]);
}

/// <summary>One server error of the last hour.</summary>
public sealed record PbxDiagLogLine(DateTimeOffset Ts, string Service, string Msg)
{
    public static PbxDiagLogLine Parse(JsonElement e) => new(e.Time("ts") ?? DateTimeOffset.MinValue, e.S("service"), e.S("msg"));
}

/// <summary>The audit's top-level groups.</summary>
public enum PbxAuditGroup { Trunks, Directory, Queues, Security, System, Other }

/// <summary>One change in the audit: a field, its old and new value.</summary>
public sealed record PbxAuditChange(string Field, string? From, string? To);

/// <summary>One audit event: who changed what, when and from where.</summary>
public sealed record PbxAuditRow(string Id, DateTimeOffset At, PbxAuditGroup Group, string? ActorName, string ActorKind,
    string? Via, IReadOnlyList<string> Objects, IReadOnlyList<PbxAuditChange> Changes, int More, string? Note)
{
    public static PbxAuditRow Parse(JsonElement e) => new(e.S("id"), e.Time("at") ?? DateTimeOffset.MinValue,
        Enum.TryParse<PbxAuditGroup>(e.Str("group"), true, out var g) ? g : PbxAuditGroup.Other, e.Str("actorName"),
        e.S("actorKind", "person"), e.Str("via"), e.Strs("objects"),
        [.. e.Arr("changes").Select(c => new PbxAuditChange(c.S("field"), c.Str("from"), c.Str("to")))], e.Int("more") ?? 0, e.Str("note"));
}

/// <summary>A page of audit rows and the cursor of the next one.</summary>
public sealed record PbxAuditPage(IReadOnlyList<PbxAuditRow> Rows, string? Next);

/// <summary>A staff phone the diagnostics list: the member, the connection's health, and its label.</summary>
public sealed record PbxProblemPhone(PbxStaffOp Op, PbxDeviceHealth Device, string Label);

/// <summary>The built-in PBX server's state and load, as the server card shows it.</summary>
public sealed record PbxServerView(string? Tier, DateTimeOffset? LastSeenAt, string? Version, string? LastError,
    string? HealthVerdict, bool HealthStale, int? LoadPct, int? MemFreePct, int? DiskFreePct, int? HangsDay, DateTimeOffset? LastHangAt);

/// <summary>Diagnostics reads of the management API.</summary>
public static class PbxDiagApi
{
    /// <summary><c>ops/diag.selftest</c>: runs the chain self-test and gives its run.</summary>
    public static async Task<PbxDiagRun?> SelftestAsync(PbxManageApi api, PbxScope scope) =>
        (await api.SendAsync("diag.selftest", scope, null)) is { ValueKind: JsonValueKind.Object } e ? PbxDiagRun.Parse(e) : null;

    public static Task<JsonElement> VmStatusAsync(PbxManageApi api, PbxScope scope) => api.GetAsync("server/status", scope);

    public static Task<JsonElement> VmStatsAsync(PbxManageApi api, PbxScope scope) => api.GetAsync("server/stats", scope);

    /// <summary><c>GET /v1/pbx/server/errors?since=</c>: the server's errors of the hour before <paramref name="now"/>.</summary>
    public static async Task<IReadOnlyList<PbxDiagLogLine>> ErrorsHourAsync(PbxManageApi api, PbxScope scope, DateTimeOffset now) =>
        [.. (await api.GetAsync("server/errors", scope, new Dictionary<string, string?>
            { ["since"] = now.AddHours(-1).ToString("O", CultureInfo.InvariantCulture) })).Arr("items").Select(PbxDiagLogLine.Parse)];

    public static async Task<PbxAuditPage?> AuditAsync(PbxManageApi api, PbxScope scope, string? cursor)
    {
        var e = await api.GetAsync("audit", scope, new Dictionary<string, string?> { ["cursor"] = cursor });
        return e.ValueKind == JsonValueKind.Object ? new([.. e.Arr("items").Select(PbxAuditRow.Parse)], e.Str("next")) : null;
    }
}

/// <summary>Diagnostics: the self-test chain and its verdict, the server card, the audit texts.</summary>
public static class PbxDiag
{
    private static readonly ConcurrentDictionary<string, PbxDiagRun> Runs = new(StringComparer.Ordinal);

    /// <summary>The last self-test of a scope in this app run, kept for the next visit.</summary>
    public static PbxDiagRun? LastRun(PbxScope scope) => Runs.TryGetValue(scope.Key, out var run) ? run : null;

    public static void Remember(PbxScope scope, PbxDiagRun run) => Runs[scope.Key] = run;

    private static PbxLevel LevelOf(string status) => status switch
    {
        "ok" => PbxLevel.Green, "warn" => PbxLevel.Amber, "fail" or "error" => PbxLevel.Red, "skip" => PbxLevel.Gray,
        _ => PbxLevel.Unknown,
    };

    /// <summary>The run's steps as rows; the first one not green is marked as where the chain breaks.</summary>
    public static IReadOnlyList<PbxChainRow> Rows(PbxDiagRun run)
    {
        var first = run.Steps.FirstOrDefault(s => LevelOf(s.Status) is PbxLevel.Red or PbxLevel.Amber);
        return [.. run.Steps.Select(s => new PbxChainRow(s.Id, s.Link, LevelOf(s.Status), ReferenceEquals(s, first), s.Key, s.Args,
            s.Detail, s.Fix))];
    }

    /// <summary>The chain as the overview alone shows it, before any self-test ran.</summary>
    public static IReadOnlyList<PbxChainRow> Passive(IReadOnlyList<PbxLight> lights, bool noTrunks, bool noStaff)
    {
        var rows = lights.Select(l => new PbxChainRow(l.Id, l.Id switch
            {
                "pbx" => "pmChainPbx", "trunks" => "pmChainTrunk", "phones" => "pmChainStaff", _ => "pmChainRoute",
            }, l.Level, false, "", [], l.Detail, l.Id switch
            {
                "pbx" => PbxDiagFix.Server,
                "trunks" => noTrunks ? PbxDiagFix.AddTrunk : PbxDiagFix.Trunks,
                "phones" => PbxDiagFix.Staff,
                _ => PbxDiagFix.Routes,
            }, l.Text)).ToList();
        if (rows.FindIndex(r => r.Level is PbxLevel.Red or PbxLevel.Amber) is var i and >= 0) rows[i] = rows[i] with { First = true };
        return rows;
    }

    public static (string Headline, PbxLevel Level) Verdict(IReadOnlyList<PbxChainRow> rows, PbxText t) =>
        rows.FirstOrDefault(r => r.First) is { } first
            ? (t(first.Level == PbxLevel.Red ? "pmChainBroken" : "pmChainWarnLink", ("link", t(first.LinkKey))), first.Level)
            : rows.Any(r => r.Level == PbxLevel.Unknown) ? (t("pmWhyUnknown"), PbxLevel.Unknown) : (t("pmChainOk"), PbxLevel.Green);

    /// <summary>A fix as a destination; a fix whose page the person may not open explains why instead.</summary>
    public static PbxDiagGo Go(PbxDiagFix fix, Func<string, string?, PbxElementState> state, string? problemTrunk)
    {
        PbxDiagGo To(string right, PbxOpen open) => state(right, null) is { IsEnabled: false, Why: { } why }
            ? new PbxDiagGo.Why(why) : new PbxDiagGo.Open(open);
        return fix switch
        {
            PbxDiagFix.Trunks => To("trunk.view", new PbxOpen(PbxTarget.Trunks, problemTrunk)),
            PbxDiagFix.AddTrunk => To("trunk.add", new PbxOpen(PbxTarget.NewTrunk)),
            PbxDiagFix.Staff => To("staff.view", new PbxOpen(PbxTarget.Operators)),
            PbxDiagFix.Routes => To("route.view", new PbxOpen(PbxTarget.InboundRoutes)),
            PbxDiagFix.Hours => To("rules.view", new PbxOpen(PbxTarget.RouteRules, "hours")),
            PbxDiagFix.Server => state("diag.server", null) is { IsEnabled: false, Why: { } w } ? new PbxDiagGo.Why(w) : new PbxDiagGo.Server(),
            _ => new PbxDiagGo.Browser("/telephony"),
        };
    }

    /// <summary>The trunk a trunks fix opens: one that fails, else one turned off.</summary>
    public static string? ProblemTrunkId(IReadOnlyList<PbxTrunkRow> rows) =>
        (rows.FirstOrDefault(r => !r.Status.Off && r.Status.Level == PbxLevel.Red) ?? rows.FirstOrDefault(r => r.Status.Off))?.Trunk.Id;

    public static IReadOnlyList<PbxProblemPhone> Phones(IReadOnlyList<PbxStaffOp> ops, IReadOnlyList<PbxDeviceHealth>? health) =>
        [.. (health ?? []).Where(h => h.Health != "ok")
            .OrderByDescending(h => h.Health == "broken")
            .Select(h => ops.FirstOrDefault(o => o.Id == h.OperatorId) is { } op
                ? new PbxProblemPhone(op, h, op.Extension + " · " + op.Display) : null)
            .OfType<PbxProblemPhone>()];

    /// <summary>The lines sent with a support report: the last self-test, step by step.</summary>
    public static IReadOnlyList<string> SupportLines(PbxDiagRun? run) => run is null ? ["pbx selftest: none"]
        : [$"pbx selftest at {run.At?.ToString("O", CultureInfo.InvariantCulture) ?? "?"}",
            .. run.Steps.Select(s => $"{s.Link}: {s.Status} {s.Key}{(s.Detail is { } d ? " — " + d : "")}")];

    /// <summary>A time in the PBX's zone: "14:05".</summary>
    public static string Clock(DateTimeOffset at, PbxOverview? o) =>
        TimeZoneInfo.ConvertTime(at, PbxHubModel.ZoneOf(o)).ToString("t", CultureInfo.CurrentCulture);

    /// <summary>Today's times as the clock, older ones with their date.</summary>
    public static string Stamp(DateTimeOffset at, PbxOverview? o, DateTimeOffset now)
    {
        var zone = PbxHubModel.ZoneOf(o);
        var local = TimeZoneInfo.ConvertTime(at, zone);
        return local.Date == TimeZoneInfo.ConvertTime(now, zone).Date
            ? local.ToString("T", CultureInfo.CurrentCulture) : local.ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>The server card from <c>server/status</c> and <c>server/stats</c>; either may be missing.</summary>
    public static PbxServerView Server(JsonElement? status, JsonElement? stats, PbxOverview? o)
    {
        var s = status ?? default;
        var x = stats ?? default;
        return new(s.Str("tier"), s.Time("lastSeenAt"), s.Str("version"), s.Str("lastError"), s.Str("health"),
            s.B("healthStale"), x.Int("loadPct"), x.Int("memFreePct"), x.Int("diskFreePct"), x.Int("hangsDay"), x.Time("lastHangAt"));
    }

    public static string? HealthKey(string? verdict) => verdict switch
    {
        "online" => "pmSrvHealthOnline", "degraded" => "pmSrvHealthDegraded", "frozen" => "pmSrvHealthFrozen", _ => null,
    };

    public static PbxLevel HealthLevel(string? verdict) => verdict switch
    {
        "online" => PbxLevel.Green, "degraded" => PbxLevel.Amber, "frozen" => PbxLevel.Red, _ => PbxLevel.Unknown,
    };

    public static IReadOnlyList<PbxAuditRow> Filter(IReadOnlyList<PbxAuditRow> rows, PbxAuditGroup? group) =>
        group is { } g ? [.. rows.Where(r => r.Group == g)] : rows;

    public static string GroupKey(PbxAuditGroup g) => "pmAudit" + g;

    public static string Actor(PbxAuditRow r, PbxText t) => r.ActorName ?? t(r.ActorKind switch
    {
        "system" => "pmAuditActorSystem", "support" => "pmAuditActorSupport", _ => "pmWhyUnknown",
    });

    public static string? Via(PbxAuditRow r, PbxText t) => r.Via switch
    {
        null => null, "phone" => t("pmAuditViaPhone"), "web" => t("pmAuditViaWeb"), "api" => t("pmAuditViaApi"), var v => v,
    };

    public static string ChangeText(PbxAuditChange c, PbxText t) =>
        t("pmAuditChange", ("field", c.Field), ("from", c.From ?? "—"), ("to", c.To ?? "—"));
}
