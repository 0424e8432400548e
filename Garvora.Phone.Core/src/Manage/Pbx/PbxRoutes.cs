using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>What an inbound section of the routes page is about.</summary>
public enum PbxInboundKind { Line, Trunk, All }

/// <summary>An inbound section: a line with its route, a trunk's rules, or the rules for all numbers.</summary>
public sealed record PbxInboundSection(string Id, PbxInboundKind Kind, PbxLine? Line, string? TrunkId, string? TrunkName,
    IReadOnlyList<PbxRouteRule> Rules);

/// <summary>How a line is routed: by one rule the simple form describes, or by rules it does not.</summary>
public abstract record PbxRouteShape
{
    public sealed record Simple(PbxSimpleRoute Route) : PbxRouteShape;
    public sealed record Complex : PbxRouteShape;
}

/// <summary>Inbound routing read from the configuration.</summary>
public static class PbxRoutes
{
    /// <summary>One section per line (of the filtered trunk), then each trunk's rules, then the rules for all numbers.</summary>
    public static IReadOnlyList<PbxInboundSection> Inbound(PbxRouteCanon c, string? trunkFilter)
    {
        var list = c.Lines.Where(l => trunkFilter is null || l.TrunkId == trunkFilter)
            .Select(l => new PbxInboundSection("line:" + l.Id, PbxInboundKind.Line, l, l.TrunkId, null, OwnRules(c, l.Id)))
            .ToList();
        foreach (var t in c.Trunks.Where(t => trunkFilter is null || t.Id == trunkFilter))
            if (c.Rules.Where(r => r.LineId is null && r.TrunkId == t.Id).ToList() is { Count: > 0 } rules)
                list.Add(new("trunk:" + t.Id, PbxInboundKind.Trunk, null, t.Id, t.Name, rules));
        if (trunkFilter is null && c.Rules.Where(r => r.LineId is null && r.TrunkId is null).ToList() is { Count: > 0 } all)
            list.Add(new("all", PbxInboundKind.All, null, null, null, all));
        return list;
    }

    public static IReadOnlyList<PbxRouteRule> OwnRules(PbxRouteCanon c, string lineId) => [.. c.Rules.Where(r => r.LineId == lineId)];

    /// <summary>Null when the line has no rule of its own and the general rules take its calls.</summary>
    public static PbxRouteShape? Shape(PbxRouteCanon c, string lineId) => OwnRules(c, lineId) switch
    {
        { Count: 0 } => null,
        [{ Simple: { } route }] => new PbxRouteShape.Simple(route),
        _ => new PbxRouteShape.Complex(),
    };

    public static string Summary(PbxSimpleRoute r, PbxRouteCanon c, PbxText t)
    {
        var who = r.Who switch
        {
            PbxRouteWho.Staff s => ExtensionLabel(s.Ext, c, t),
            PbxRouteWho.Group g => ExtensionLabel(g.Ext, c, t),
            PbxRouteWho.All => t("pmRtWhoAll"),
            _ => t("pmRtWhoVoicemail"),
        };
        return r.Who is PbxRouteWho.Voicemail ? who
            : who + " · " + t("pmRtWaitSec", ("sec", r.WaitSec)) + " → "
              + t(r.Then == PbxRouteThen.Voicemail ? "pmRtWhoVoicemail" : "pmRtThenHangup");
    }

    /// <summary>A rule in words: its simple route, or its kind.</summary>
    public static string? Retell(PbxRouteRule r, PbxRouteCanon c, PbxText t) =>
        r.Simple is { } s ? Summary(s, c, t) : r.ComplexKind is { } k ? t(k) : null;

    /// <summary>System rules are switched on the web only.</summary>
    public static string? ToggleWhy(PbxRouteRule r) => r.ComplexKind == "system" ? "pmWhyWebOnly" : null;

    public static IReadOnlyList<(string Ext, string Label)> StaffChoices(PbxRouteCanon c) =>
        [.. c.Operators.Where(o => o.Enabled).OrderBy(o => o.Extension, StringComparer.Ordinal)
            .Select(o => (o.Extension, o.Extension + " · " + o.Display))];

    public static IReadOnlyList<(string Ext, string Label)> GroupChoices(PbxRouteCanon c) =>
        [.. c.Groups.Where(g => g.Enabled).Select(g => (g.Ext, g.Ext + " · " + g.Name))];

    public static string ExtensionLabel(string ext, PbxRouteCanon c, PbxText t) =>
        c.Operators.FirstOrDefault(o => o.Extension == ext) is { } op ? ext + " · " + op.Display
        : c.Groups.FirstOrDefault(g => g.Ext == ext) is { } g ? ext + " · " + g.Name
        : t("pmRtUnknownExt", ("ext", ext));

    /// <summary>Abbreviated day names, Sunday first.</summary>
    public static IReadOnlyList<string> Weekdays(CultureInfo culture) => culture.DateTimeFormat.AbbreviatedDayNames;

    /// <summary>"Mon, Tue 09:00–18:00; Sat 10:00–14:00".</summary>
    public static string HoursText(IReadOnlyList<PbxHoursWindow> hours, IReadOnlyList<string> weekdays) =>
        string.Join("; ", hours.Select(h => string.Join(", ", h.Days.OrderBy(d => (d + 6) % 7).Select(d => weekdays[d % 7]))
            + " " + h.From + "–" + h.To));

    /// <summary>A typed number reduced to a leading "+" and digits.</summary>
    public static string CleanPhone(string? text)
    {
        var s = (text ?? "").Trim();
        var digits = new string(s.Where(char.IsAsciiDigit).ToArray());
        return s.StartsWith('+') && digits.Length > 0 ? "+" + digits : digits;
    }
}

/// <summary>The outcome of a route check, in words.</summary>
public sealed record PbxRouteCheck(string? Closed, IReadOnlyList<string> Skipped, string? Matched, string Result, bool Nobody,
    bool DependsOnCaller);

/// <summary>Texts of routing right now and of the route check.</summary>
public static class PbxRouteChecks
{
    public static string? ClosedText(PbxRoutingNow? now, PbxText t) => now?.Closed switch
    {
        true => t(now.Reason switch
        {
            "holiday" => "pmInboundClosedHoliday",
            "schedule" => "pmInboundClosedSchedule",
            _ => "pmInboundClosedManual",
        }),
        false => t("pmInboundOpen"),
        null => null,
    };

    public static string? TimezoneId(PbxRoutingNow? now) => now?.Timezone;

    /// <summary>
    /// The answer of <c>GET /v1/pbx/route/check?line=</c>: the closing reason, the rules skipped on the
    /// way, the rule that matched and where the call ends.
    /// </summary>
    public static PbxRouteCheck Walk(JsonElement e, PbxRouteCanon c, PbxText t)
    {
        string RuleName(string? id) => c.Rules.FirstOrDefault(r => r.Id == id)?.Name ?? id ?? "—";
        var result = e.Obj("result");
        return new(e.Str("closed") is { } reason ? ClosedText(new PbxRoutingNow(true, reason, null), t) : null,
            [.. e.Arr("skipped").Select(s => t("pmRchSkipped", ("name", RuleName(s.Str("ruleId"))), ("why", t(s.S("reason", "pmSrOff")))))],
            e.Str("matched") is { } m ? t("pmRchMatched", ("name", RuleName(m))) : null,
            result.Str("kind") switch
            {
                "staff" or "group" => t("pmRchRings", ("who", PbxRoutes.ExtensionLabel(result.S("ext"), c, t))),
                "all" => t("pmRtWhoAll"),
                "voicemail" => t("pmRtWhoVoicemail"),
                "forward" => t("pmRtThenForward") + " " + result.S("number"),
                _ => t("pmRtThenHangup"),
            },
            e.B("nobody"), e.B("dependsOnCaller"));
    }
}

/// <summary>Where outbound calls leave: a trunk referenced by id.</summary>
public sealed record PbxOutboundVia(string Ref, string Kind)
{
    public static PbxOutboundVia? Parse(JsonElement e) => e.Str("ref") is { } r ? new(r, e.S("kind", "trunk")) : null;
}

/// <summary>A dial-pattern rule of outbound routing (edited on the web).</summary>
public sealed record PbxPatternRule(string Name, bool Enabled);

/// <summary>Outbound routing: on/off, the default trunk, the country filter and the pattern rules.</summary>
public sealed record PbxOutboundView(bool Enabled, PbxOutboundVia? Fallback, IReadOnlyList<string> Countries,
    string CountriesMode, IReadOnlyList<PbxPatternRule> PatternRules)
{
    public static PbxOutboundView Parse(JsonElement e) => new(e.B("enabled"), PbxOutboundVia.Parse(e.Obj("fallback")),
        e.Strs("countries"), e.S("countriesMode", "all"),
        [.. e.Arr("patternRules").Select(p => new PbxPatternRule(p.S("name"), p.B("enabled", true)))]);
}

/// <summary>Outbound routing read from the configuration.</summary>
public static class PbxOutbound
{
    public static PbxOutboundView View(PbxRouteCanon c) => c.Outbound ?? new(false, null, [], "all", []);

    public static IReadOnlyList<(PbxOutboundVia Provider, string Name)> Choices(PbxRouteCanon c) =>
        [.. c.Trunks.Where(t => t.Enabled).Select(t => (new PbxOutboundVia(t.Id, "trunk"), t.Name))];

    public static string Label(PbxOutboundVia? via, PbxRouteCanon c, PbxText t) =>
        via is null ? t("pmRtOutNoDefault") : c.Trunk(via.Ref)?.Name ?? via.Ref;

    /// <summary>Every country (ISO code and name in <paramref name="culture"/>), by name.</summary>
    public static IReadOnlyList<(string Code, string Name)> AllCountries(CultureInfo culture) =>
        [.. CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Select(ci => { try { return new RegionInfo(ci.Name); } catch (ArgumentException) { return null; } })
            .OfType<RegionInfo>().Where(r => r.TwoLetterISORegionName.Length == 2 && char.IsLetter(r.TwoLetterISORegionName[0]))
            .DistinctBy(r => r.TwoLetterISORegionName)
            .Select(r => (r.TwoLetterISORegionName, r.DisplayName))
            .OrderBy(x => x.DisplayName, StringComparer.Create(culture, true))];
}

/// <summary>Ring groups read from the configuration.</summary>
public static class PbxRingGroups
{
    public static IReadOnlyList<PbxRingGroup> Groups(PbxRouteCanon c) => c.Groups;

    /// <summary>How many switched-on rules send calls to the group (they are switched off with it).</summary>
    public static int RulesUsing(PbxRouteCanon c, string ext) => c.Rules.Count(r => r.Enabled
        && (r.Uses.Contains(ext) || r.Simple?.Who is PbxRouteWho.Group g && g.Ext == ext));
}

/// <summary>A ring group being edited.</summary>
public sealed record PbxRingGroupDraft(string? Id, string? Name, string Strategy, int TimeoutSec, IReadOnlyList<string> Members)
{
    public bool Valid => !string.IsNullOrWhiteSpace(Name) && Members.Count > 0 && TimeoutSec is >= 5 and <= 300;

    public static PbxRingGroupDraft New => new(null, "", "all", 20, []);

    public static PbxRingGroupDraft Of(PbxRingGroup g) => new(g.Id, g.Name, g.Strategy, g.TimeoutSec, g.Members);

    public JsonObject ToJson() => new()
    {
        ["name"] = Name?.Trim(), ["strategy"] = Strategy, ["timeoutSec"] = TimeoutSec,
        ["members"] = new JsonArray([.. Members.Select(m => (JsonNode?)m)]),
    };
}

/// <summary>The caller blocklist read from the configuration.</summary>
public static class PbxBlocklist
{
    public static bool Anonymous(PbxRouteCanon c) => c.BlockAnonymous;

    public static IReadOnlyList<PbxBlockEntry> Entries(PbxRouteCanon c) => c.Blocked;
}
