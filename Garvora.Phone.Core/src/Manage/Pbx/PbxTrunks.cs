using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>A provider from the trunk catalog, with the server and how it authenticates.</summary>
public sealed record PbxTrunkProvider(string Id, string Name, string Host, bool Register, string? GuideUrl,
    string Port, string Transport)
{
    public static PbxTrunkProvider Parse(JsonElement e) => new(e.S("id"), e.S("name"), e.S("host"), e.B("register", true),
        e.Str("guideUrl"), e.S("port"), e.S("transport", "udp"));
}

/// <summary>The trunk form's values; everything but name, host, login and register is "advanced".</summary>
public sealed record PbxTrunkForm(string Name, string Host, string Port, string Transport, string Username, bool Register,
    string AuthUsername, string OutboundProxy, string FromDomain, string FromUser, string Srtp, string MaxCalls)
{
    public static IReadOnlyList<string> Transports { get; } = ["udp", "tcp", "tls"];
    public static IReadOnlyList<string> SrtpModes { get; } = ["off", "optional", "required"];
    public static IReadOnlySet<string> AdvancedFields { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "port", "transport", "outboundProxy", "fromDomain", "fromUser", "authUsername", "srtp", "maxCalls" };

    public static PbxTrunkForm Of(PbxTrunk t) => new(t.Name, t.Host, t.Port, t.Transport, t.Username, t.Register,
        t.AuthUsername, t.OutboundProxy, t.FromDomain, t.FromUser, t.Srtp, t.MaxCalls?.ToString() ?? "");

    /// <summary>A new trunk to a catalog provider, or an empty one for "other provider".</summary>
    public static PbxTrunkForm Of(PbxTrunkProvider? p) => new(p?.Name ?? "", p?.Host ?? "", p?.Port ?? "",
        p?.Transport ?? "udp", "", p?.Register ?? true, "", "", "", "", "off", "");

    public JsonObject ToJson() => new()
    {
        ["name"] = Name.Trim(), ["host"] = Host.Trim(), ["port"] = Port.Trim(), ["transport"] = Transport,
        ["username"] = Username.Trim(), ["register"] = Register, ["authUsername"] = AuthUsername.Trim(),
        ["outboundProxy"] = OutboundProxy.Trim(), ["fromDomain"] = FromDomain.Trim(), ["fromUser"] = FromUser.Trim(),
        ["srtp"] = Srtp, ["maxCalls"] = int.TryParse(MaxCalls, out var n) ? n : null,
    };
}

/// <summary>The state of one step of the trunk check.</summary>
public enum PbxStep { Pending, Waiting, Ok, Fail }

/// <summary>The trunk check after a save: does the server answer, did it register, and why not.</summary>
public sealed record PbxTrunkCheck(PbxStep Answers, PbxStep Registered, bool Applying, int? AppliedAfterSec,
    string? FailKey, string? FailCode, string? FixKey)
{
    private static PbxStep StepOf(string? s) => s switch
    {
        "ok" => PbxStep.Ok, "fail" => PbxStep.Fail, "waiting" => PbxStep.Waiting, _ => PbxStep.Pending,
    };

    public bool Done => Registered is PbxStep.Ok or PbxStep.Fail || Answers == PbxStep.Fail;

    public static PbxTrunkCheck Parse(JsonElement e) => new(StepOf(e.Str("answers")), StepOf(e.Str("registered")),
        e.B("applying"), e.Int("appliedAfterSec"), e.Str("failKey"), e.Str("failCode"), e.Str("fixKey"));
}

/// <summary>A number found on the trunk that is not a line yet, and what can be done with it.</summary>
public sealed record PbxDiscovered(string Number, IReadOnlyList<string> Actions)
{
    public static PbxDiscovered Parse(JsonElement e) => new(e.S("number"), e.Strs("actions"));
}

/// <summary>What deleting a trunk takes with it.</summary>
public sealed record PbxTrunkDeleteEffects(IReadOnlyList<string> Numbers, bool OnlyProvider)
{
    public static PbxTrunkDeleteEffects Parse(JsonElement e) => new(e.Strs("numbers"), e.B("onlyProvider"));
}

/// <summary>One thing that still uses a trunk.</summary>
public sealed record PbxTrunkUsage(string Kind, string Name, string? OperatorId)
{
    public static PbxTrunkUsage Parse(JsonElement e) => new(e.S("kind"), e.S("name"), e.Str("operatorId"));
}

/// <summary>Where a trunk delete stands: confirming, blocked by uses, or forceable.</summary>
public sealed record PbxTrunkDeleteFlow(bool Confirm, bool Blocked, bool CanForce, string? Key, IReadOnlyList<PbxTrunkUsage> Usage)
{
    public static PbxTrunkDeleteFlow Start { get; } = new(true, false, false, null, []);

    public static PbxTrunkDeleteFlow Parse(JsonElement e) => new(false, e.Str("status") == "blocked", e.B("canForce"),
        e.Str("key"), [.. e.Arr("usage").Select(PbxTrunkUsage.Parse)]);
}

/// <summary>One finding of a trunk diagnosis.</summary>
public sealed record PbxTrunkFinding(string Code, string Key, IReadOnlyList<(string Name, object? Value)> Args)
{
    public string Text(PbxText t) => t(Key, [.. Args]);
}

/// <summary>The PBX's own diagnosis of a trunk, with the facts it was made from.</summary>
public sealed record PbxTrunkDiag(DateTimeOffset? FinishedAt, IReadOnlyList<PbxTrunkFinding> Findings,
    IReadOnlyList<(string Name, string Value)> Facts)
{
    public static PbxTrunkDiag Parse(JsonElement e) => new(e.Time("finishedAt"),
        [.. e.Arr("findings").Select(f => new PbxTrunkFinding(f.S("code"), f.S("key", "pmWhyUnknown"),
            [.. f.Obj("args") is { ValueKind: JsonValueKind.Object } a ? a.EnumerateObject().Select(p => (p.Name, (object?)p.Value.ToString())) : []]))],
        [.. e.Obj("facts") is { ValueKind: JsonValueKind.Object } o ? o.EnumerateObject().Select(p => (p.Name, p.Value.ToString())) : []]);

    /// <summary>The report as plain text for a ticket; it never holds the password.</summary>
    public string Report(string title, string trunkName, string noPasswordNote)
    {
        var s = new StringBuilder().AppendLine(title).AppendLine(trunkName);
        if (FinishedAt is { } at) s.AppendLine(at.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        foreach (var f in Findings) s.AppendLine("- " + f.Code + string.Concat(f.Args.Select(a => " " + a.Name + "=" + a.Value)));
        foreach (var (name, value) in Facts) s.AppendLine(name + ": " + value);
        return s.AppendLine(noPasswordNote).ToString();
    }
}

/// <summary>One registration event of a trunk.</summary>
public sealed record PbxTrunkRegEvent(DateTimeOffset At, string Kind, string? Detail)
{
    public static PbxTrunkRegEvent Parse(JsonElement e) => new(e.Time("at") ?? DateTimeOffset.MinValue, e.S("kind"), e.Str("detail"));
}

/// <summary>Trunk texts and input checks.</summary>
public static class PbxTrunkModel
{
    public static string StatusText(PbxTrunkStatus s, PbxText t) => s.Off ? t("pmTrkOff")
        : s.Stopped ? t("pmTrkStopped")
        : s.Level switch
        {
            PbxLevel.Green => t("pmTrkRegistered"),
            PbxLevel.Red => t("pmTrkNotRegistered") + (s.Code is { } c ? " · " + c : ""),
            PbxLevel.Amber => t("pmTrkChecking"),
            _ => t("pmWhyUnknown"),
        };

    public static string RowText(PbxTrunkRow r, PbxText t) => StatusText(r.Status, t) + " · " + r.Trunk.Host;

    /// <summary>Re-registering only makes sense for a registering, switched-on trunk.</summary>
    public static PbxElementState RegisterState(PbxElementState state, PbxTrunk trunk) =>
        !state.IsEnabled ? state : !trunk.Register ? PbxElementState.Off("pmTrkIpAccess")
        : !trunk.Enabled ? PbxElementState.Off("pmTrkOff") : state;

    /// <summary>A dialable number: an optional "+", then 3 to 15 digits; spaces, dashes and brackets are allowed.</summary>
    public static bool NumberOk(string number)
    {
        var n = number.Trim();
        var digits = n.Count(char.IsAsciiDigit);
        return digits is >= 3 and <= 15 && n.Select((c, i) => char.IsAsciiDigit(c) || c is ' ' or '-' or '(' or ')'
            || (c == '+' && i == 0)).All(x => x);
    }

    /// <summary>Empty (the location's language) or a language code such as "en" or "pt-br".</summary>
    public static bool LangOk(string lang) => lang.Trim() is var l && (l.Length == 0
        || System.Text.RegularExpressions.Regex.IsMatch(l, "^[a-zA-Z]{2,3}(-[a-zA-Z]{2,4})?$"));

    /// <summary>Where each line's calls go now (line id → a name or number, or the kind "all" or "voicemail"), from the overview.</summary>
    public static IReadOnlyDictionary<string, string> GoesTo(PbxOverview? o) => o?.Goes ?? new Dictionary<string, string>();

    public static string LineState(PbxLine l, IReadOnlyDictionary<string, string> goes, PbxText t) =>
        !l.Enabled ? t("pmNumOff") : !goes.TryGetValue(l.Id, out var to) ? t("pmNumNowhere")
        : to is "all" or "voicemail" ? t(to == "all" ? "pmNumGoesAll" : "pmNumGoesVoicemail") : t("pmNumGoesTo", ("to", to));

    public static string OutboundText(PbxTrunkUse use, PbxText t) =>
        !use.OutboundOn ? t("pmSrOff") : use.OutboundDefault ? t("pmTrkOutDefault") : t("pmTrkOutNone");

    public static string CredentialsText(PbxTrunk trunk, PbxText t) => trunk.Register
        ? trunk.Username + "@" + trunk.Host + " · " + t(trunk.PasswordSet ? "pmPwdSaved" : "pmPwdMissing")
        : t("pmTrkIpAccess") + " · " + trunk.Host;

    public static string FlowText(PbxTrunkDeleteFlow f, PbxText t) =>
        t(f.Key ?? (f.Blocked ? "pmErrTrunkInUseConnection" : f.CanForce ? "pmDelTrunkForce" : "pmErrGeneric"));

    public static string UsageText(PbxTrunkUsage u, PbxText t) => u.Kind switch
    {
        "operator" => t("pmDelTrunkUsedByStaff", ("name", u.Name)),
        "rule" => t("pmDelTrunkUsedByRule", ("name", u.Name)),
        _ => t("pmDelTrunkUsedOutbound", ("name", u.Name)),
    };

    public static string RegEventText(PbxTrunkRegEvent ev, PbxText t) => t(ev.Kind switch
    {
        "registered" => "pmTrkRegistered",
        "rejected" => "pmTrkRejected",
        _ => "pmTrkStale",
    }) + (ev.Detail is { } d ? " · " + d : "");
}
