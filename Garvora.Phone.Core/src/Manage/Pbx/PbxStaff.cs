using System.Globalization;
using System.Text.Json;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>One connection of a staff member: an app account (a phone) or an external number.</summary>
public sealed record PbxStaffConn(string Id, string Kind, bool Enabled, string? Label, string? Platform, string? Number)
{
    public bool IsAccount => Kind != "external";

    public static PbxStaffConn Parse(JsonElement e) => new(e.S("id"), e.S("kind", "account"), e.B("enabled", true),
        e.Str("label"), e.Str("platform"), e.Str("number"));
}

/// <summary>A staff member (operator) with an extension.</summary>
public sealed record PbxStaffOp(string Id, string Extension, string Name, string Kind, bool Enabled, string? StaffSub,
    string? ExternalNumber, bool Migrated, IReadOnlyList<PbxStaffConn> Connections, string? CallTranslate,
    string? TranslateLang, string? Person, DateTimeOffset? LastSeenAt)
{
    /// <summary>The name, or the extension when there is none.</summary>
    public string Display => Name.Length > 0 ? Name : Extension;

    public static PbxStaffOp Parse(JsonElement e) => new(e.S("id"), e.S("extension"), e.S("name"), e.S("kind", "app"),
        e.B("enabled", true), e.Str("staffSub"), e.Str("externalNumber"), e.B("migrated", true),
        [.. e.Arr("connections").Select(PbxStaffConn.Parse)], e.Str("callTranslate"), e.Str("translateLang"),
        e.Str("person"), e.Time("lastSeenAt"));
}

/// <summary>A row of the staff list: the member, its light and one light per phone.</summary>
public sealed record PbxStaffRow(PbxStaffOp Op, PbxLevel Level, IReadOnlyList<(string Platform, PbxLevel Level)> Devices)
{
    public string? Person => Op.Person;
}

/// <summary>The staff list's filter chips.</summary>
public enum PbxStaffFilter { All, Problem, Offline, NoPhone }

/// <summary>A person of the account that a staff member can be linked to.</summary>
public sealed record PbxPerson(string Sub, string Name, string? CallTranslate, bool Owner)
{
    public static PbxPerson Parse(JsonElement e) => new(e.S("sub"), e.S("name"), e.Str("callTranslate"), e.B("owner"));
}

/// <summary>What the app reports about one connected phone.</summary>
public sealed record PbxDeviceHealth(string ConnectionId, string OperatorId, string Health, string? Platform)
{
    public static PbxDeviceHealth Parse(JsonElement e) => new(e.S("connectionId"), e.S("operatorId"), e.S("health", "unknown"),
        e.Str("platform"));
}

/// <summary>Whether the PBX sees a connection registered.</summary>
public sealed record PbxDeviceReg(string ConnectionId, bool Registered)
{
    public static PbxDeviceReg Parse(JsonElement e) => new(e.S("connectionId"), e.B("registered"));
}

/// <summary>What deleting a member would take with it.</summary>
public sealed record PbxDeleteEffects(int Devices, IReadOnlyList<string> Groups, IReadOnlyList<string> Rules, bool Voicemail)
{
    public static PbxDeleteEffects Parse(JsonElement e) => new(e.Int("devices") ?? 0, e.Strs("groups"), e.Strs("rules"),
        e.B("voicemail"));
}

/// <summary>The steps of the delete sheet.</summary>
public enum PbxDeleteStep { Confirm, Blocked, Queue, Gone }

/// <summary>Where a delete stands: the step, what blocks it, and how many rules it switched off.</summary>
public sealed record PbxDeleteState(PbxDeleteStep Step, IReadOnlyList<string> UsedIn, string? BlockedKey, int RulesOff)
{
    public static PbxDeleteState Start { get; } = new(PbxDeleteStep.Confirm, [], null, 0);

    /// <summary>The answer of <c>staff.delete</c>: deleted, blocked by links, or held by a queue the web must edit.</summary>
    public static PbxDeleteState Parse(JsonElement e) => e.Str("status") switch
    {
        "blocked" => new(PbxDeleteStep.Blocked, e.Strs("usedIn"), e.Str("key"), 0),
        "queue" => new(PbxDeleteStep.Queue, e.Strs("usedIn"), e.Str("key"), 0),
        _ => new(PbxDeleteStep.Gone, [], null, e.Int("rulesOff") ?? 0),
    };
}

/// <summary>A password held only until it is shown or sent; wiping overwrites it.</summary>
public sealed class PbxSecret
{
    private readonly char[] _chars;

    public PbxSecret(ReadOnlySpan<char> text) => _chars = text.ToArray();

    public bool IsWiped { get; private set; }

    public string Reveal() => IsWiped ? "" : new string(_chars);

    public void Wipe()
    {
        Array.Clear(_chars);
        IsWiped = true;
    }
}

/// <summary>The translate right a member ends up with, and the reason.</summary>
public sealed record PbxTranslateLine(string Key, string? WhyKey);

/// <summary>Staff rules and texts.</summary>
public static class PbxStaffModel
{
    public static IReadOnlyList<PbxStaffOp> Operators(JsonElement raw) => [.. raw.Arr("operators").Select(PbxStaffOp.Parse)];

    public static IReadOnlyList<PbxDeviceReg> Registrations(JsonElement raw) => [.. raw.Arr("registrations").Select(PbxDeviceReg.Parse)];

    public static PbxElementState State(string right, PhoneSsContext? ctx, PbxOverview? overview) =>
        PbxHubModel.State(right, ctx, overview);

    /// <summary>Linking a person needs the account's people list.</summary>
    public static PbxElementState BindState(PhoneSsContext? ctx, PbxOverview? overview, bool peopleLoaded) =>
        !peopleLoaded ? PbxElementState.Off("pmWhyUnknown") : State("staff.bind", ctx, overview);

    /// <summary>Ring switches act on the member's own connections; an unmigrated member's live on the web.</summary>
    public static PbxElementState RingToggleState(PbxStaffOp op, PhoneSsContext? ctx, PbxOverview? overview) =>
        !op.Migrated ? PbxElementState.Off("pmWhyWebOnly") : State("staff.ring", ctx, overview);

    /// <summary>Letting a member go is done on the web; a missing right says so first.</summary>
    public static PbxElementState FireState(PhoneSsContext? ctx, PbxOverview? overview) =>
        State("staff.fire", ctx, overview) is { IsEnabled: false } off ? off : PbxElementState.Off("pmWhyWebOnly");

    public static PbxLevel LevelOf(string health) => health switch
    {
        "ok" => PbxLevel.Green,
        "degraded" => PbxLevel.Amber,
        "broken" => PbxLevel.Red,
        _ => PbxLevel.Unknown,
    };

    /// <summary>2 to 6 digits.</summary>
    public static bool ValidExtension(string ext) => ext.Length is >= 2 and <= 6 && ext.All(char.IsAsciiDigit);

    /// <summary>
    /// The list rows: a disabled or phoneless member is grey; a member whose phones the PBX does not
    /// see is red; one with a degraded or broken phone amber; otherwise green.
    /// </summary>
    public static IReadOnlyList<PbxStaffRow> Rows(IReadOnlyList<PbxStaffOp> ops, IReadOnlyList<PbxDeviceHealth>? health,
        IReadOnlyList<PbxDeviceReg> regs) => [.. ops.Select(op =>
    {
        var phones = op.Connections.Where(c => c.IsAccount && c.Enabled).ToList();
        var devices = phones.Select(c => (c.Platform ?? "", health?.FirstOrDefault(h => h.ConnectionId == c.Id) is { } h
            ? LevelOf(h.Health) : PbxLevel.Unknown)).ToList();
        var level = !op.Enabled || (phones.Count == 0 && op.Kind != "external") ? PbxLevel.Gray
            : phones.Count > 0 && phones.All(c => regs.FirstOrDefault(r => r.ConnectionId == c.Id) is not { Registered: true }) ? PbxLevel.Red
            : devices.Any(d => d.Item2 is PbxLevel.Red or PbxLevel.Amber) ? PbxLevel.Amber
            : PbxLevel.Green;
        return new PbxStaffRow(op, level, devices);
    })];

    /// <summary>The rows matching the search (extension, name, person or number) and the chip.</summary>
    public static IReadOnlyList<PbxStaffRow> Filter(IReadOnlyList<PbxStaffRow> rows, string? query, PbxStaffFilter filter)
    {
        var q = (query ?? "").Trim();
        return [.. rows.Where(r => q.Length == 0
                || r.Op.Extension.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Op.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || r.Op.Person?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true
                || r.Op.ExternalNumber?.Contains(q, StringComparison.Ordinal) == true)
            .Where(r => filter switch
            {
                PbxStaffFilter.Problem => r.Level is PbxLevel.Amber or PbxLevel.Red,
                PbxStaffFilter.Offline => r.Level == PbxLevel.Red,
                PbxStaffFilter.NoPhone => r.Op.Kind != "external" && !r.Op.Connections.Any(c => c.IsAccount),
                _ => true,
            })];
    }

    /// <summary>Who the member is: the linked person, or the external number.</summary>
    public static string? PersonText(PbxStaffRow row, PbxText t) => row.Op.Person is { Length: > 0 } p
        ? t("pmStaffPerson", ("name", p))
        : row.Op.Kind == "external" ? t("pmKindExternal") + (row.Op.ExternalNumber is { } n ? " " + n : "") : null;

    /// <summary>The member's state in words: disabled, no phone, offline since, or nothing when all is well.</summary>
    public static string? StateText(PbxStaffRow row, PbxText t, TimeZoneInfo zone) =>
        !row.Op.Enabled ? t("pmStateDisabled")
        : row.Level == PbxLevel.Gray ? t("pmFilterNoPhone")
        : row.Level == PbxLevel.Red ? row.Op.LastSeenAt is { } at
            ? t("pmStateOfflineSince", ("time", TimeZoneInfo.ConvertTime(at, zone).ToString("g", CultureInfo.CurrentCulture)))
            : t("pmFilterOffline")
        : row.Level == PbxLevel.Amber ? t("pmFilterProblem") : null;

    /// <summary>The effective translate right: the member's own mark, else the location's policy.</summary>
    public static PbxTranslateLine TranslateLine(PbxStaffOp op, string? personMode) => (personMode ?? op.CallTranslate) switch
    {
        "allow" => new("pmTrModeAllow", op.StaffSub is null ? "pmTrModeLocation" : null),
        "deny" => new("pmTrModeDeny", null),
        _ => new("pmTrModeLocation", "pmTrModeRole"),
    };

    /// <summary>What a delete takes with it, line by line.</summary>
    public static IReadOnlyList<string> EffectLines(PbxDeleteEffects e, PbxStaffOp op, PbxText t)
    {
        var lines = new List<string> { t("pmDelNumberFreed", ("ext", op.Extension)) };
        if (e.Devices > 0) lines.Add(t("pmDelEffDevices", ("n", e.Devices)));
        if (e.Groups.Count > 0) lines.Add(t("pmDelEffGroups", ("names", string.Join(", ", e.Groups))));
        if (e.Rules.Count > 0) lines.Add(t("pmDelRulesOff", ("n", e.Rules.Count)));
        if (e.Voicemail) lines.Add(t("pmDelEffVoicemail"));
        return lines;
    }
}

/// <summary>Staff reads of the management API.</summary>
public static class PbxStaffApi
{
    /// <summary><c>GET /v1/pbx/staff/health</c>: what each connected app reports.</summary>
    public static async Task<IReadOnlyList<PbxDeviceHealth>> DeviceHealthAsync(PbxManageApi api, PbxScope scope) =>
        [.. (await api.GetAsync("staff/health", scope)).Arr("items").Select(PbxDeviceHealth.Parse)];

    /// <summary><c>GET /v1/pbx/staff/people</c>: the account's people a member can be linked to.</summary>
    public static async Task<IReadOnlyList<PbxPerson>> PeopleAsync(PbxManageApi api, PbxScope scope) =>
        [.. (await api.GetAsync("staff/people", scope)).Arr("items").Select(PbxPerson.Parse)];
}
