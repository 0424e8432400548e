using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>
/// The PBX configuration as <c>GET /v1/pbx/status</c> returns it: trunks, numbers, staff, ring
/// groups, routing rules, hours, outbound and blocklist, with the revision writes must name.
/// </summary>
public sealed record PbxRouteCanon(JsonElement Raw, long Rev, bool PhoneCode, string? Timezone,
    PbxRoutingNow RoutingNow, IReadOnlyList<PbxTrunk> Trunks, IReadOnlyList<PbxLine> Lines,
    IReadOnlyList<PbxStaffOp> Operators, IReadOnlyList<PbxRingGroup> Groups, IReadOnlyList<PbxRouteRule> Rules,
    IReadOnlyList<PbxHoursWindow> Hours, PbxOutboundView? Outbound, bool BlockAnonymous,
    IReadOnlyList<PbxBlockEntry> Blocked)
{
    public static PbxRouteCanon Parse(JsonElement e) => new(e, e.Long("rev") ?? 0, e.B("phoneCode"),
        e.Str("timezone"), PbxRoutingNow.Parse(e.Obj("routingNow")), PbxTrunkCanon.Parse(e),
        [.. e.Arr("lines").Select(PbxLine.Parse)], PbxStaffModel.Operators(e),
        [.. e.Arr("groups").Select(PbxRingGroup.Parse)], [.. e.Arr("rules").Select(PbxRouteRule.Parse)],
        [.. e.Arr("hours").Select(PbxHoursWindow.Parse)],
        e.Prop("outbound") is { } o ? PbxOutboundView.Parse(o) : null,
        e.Obj("blocklist").B("anonymous"), [.. e.Obj("blocklist").Arr("entries").Select(PbxBlockEntry.Parse)]);

    public PbxLine? Line(string id) => Lines.FirstOrDefault(l => l.Id == id);

    public PbxTrunk? Trunk(string id) => Trunks.FirstOrDefault(t => t.Id == id);

    public IReadOnlyList<PbxLine> LinesOf(string trunkId) => [.. Lines.Where(l => l.TrunkId == trunkId)];

    /// <summary>Where a trunk is used: the inbound rules that take its calls, and whether outbound defaults to it.</summary>
    public PbxTrunkUse Use(string trunkId) => new(
        [.. Rules.Where(r => r.TrunkId == trunkId || (r.LineId is { } l && Line(l)?.TrunkId == trunkId))
            .Select(r => r.Name ?? r.Id)],
        Outbound is { Enabled: true, Fallback.Ref: var fb } && fb == trunkId, Outbound?.Enabled == true);
}

/// <summary>Whether inbound calls are taken as closed right now, why, and in which time zone.</summary>
public sealed record PbxRoutingNow(bool? Closed, string? Reason, string? Timezone)
{
    public static PbxRoutingNow Parse(JsonElement e) => new(e.Bool("closed"), e.Str("reason"), e.Str("timezone"));
}

/// <summary>A trunk's state: its light, whether it is switched off, whether the PBX stopped it.</summary>
public sealed record PbxTrunkStatus(PbxLevel Level, bool Off, bool Stopped, string? Code)
{
    public static PbxTrunkStatus Parse(JsonElement e) => new(e.Level("level"), e.B("off"), e.B("stopped"), e.Str("code"));
}

/// <summary>One SIP trunk to a provider.</summary>
public sealed record PbxTrunk(string Id, string Name, string Host, string Port, string Transport, string Username,
    bool Register, string AuthUsername, string OutboundProxy, string FromDomain, string FromUser, string Srtp,
    int? MaxCalls, bool Enabled, bool PasswordSet, string CidRules, string AllowedIps, string? DidSource,
    bool AutoTranslateOn, string? AutoTranslateLang, PbxTrunkStatus Status)
{
    public static PbxTrunk Parse(JsonElement e) => new(e.S("id"), e.S("name"), e.S("host"), e.S("port"),
        e.S("transport", "udp"), e.S("username"), e.B("register", true), e.S("authUsername"), e.S("outboundProxy"),
        e.S("fromDomain"), e.S("fromUser"), e.S("srtp", "off"), e.Int("maxCalls"), e.B("enabled", true),
        e.B("passwordSet"), e.S("cidRules", "0"), e.S("allowedIps", "0"), e.Str("didSource"),
        e.B("autoTranslate"), e.Str("autoTranslateLang"), PbxTrunkStatus.Parse(e.Obj("status")));
}

/// <summary>Reads the trunks out of a configuration.</summary>
public static class PbxTrunkCanon
{
    public static IReadOnlyList<PbxTrunk> Parse(JsonElement raw) => [.. raw.Arr("trunks").Select(PbxTrunk.Parse)];
}

/// <summary>A trunk with its state, as a list row.</summary>
public sealed record PbxTrunkRow(PbxTrunk Trunk, PbxTrunkStatus Status);

/// <summary>Where a trunk is used.</summary>
public sealed record PbxTrunkUse(IReadOnlyList<string> InboundRules, bool OutboundDefault, bool OutboundOn);

/// <summary>One phone number (line) on a trunk.</summary>
public sealed record PbxLine(string Id, string Number, string? Label, bool Enabled, string? Language, string? TrunkId)
{
    public string Title => Label is { Length: > 0 } l ? l + " · " + Number : Number;

    public static PbxLine Parse(JsonElement e) => new(e.S("id"), e.S("number"), e.Str("label"), e.B("enabled", true),
        e.Str("language"), e.Str("trunkId"));
}

/// <summary>One opening-hours window: weekdays (0 = Sunday) and a from/to time.</summary>
public sealed record PbxHoursWindow(IReadOnlyList<int> Days, string From, string To)
{
    public static PbxHoursWindow Parse(JsonElement e) => new([.. e.Arr("days").Select(d => d.GetInt32())],
        e.S("from", "09:00"), e.S("to", "18:00"));
}

/// <summary>A ring group: extension, name, strategy and member extensions.</summary>
public sealed record PbxRingGroup(string Id, string Ext, string Name, string Strategy, IReadOnlyList<string> Members,
    bool Simple, bool Enabled, int TimeoutSec)
{
    public static PbxRingGroup Parse(JsonElement e) => new(e.S("id"), e.S("ext"), e.S("name"), e.S("strategy", "all"),
        e.Strs("members"), e.B("simple", true), e.B("enabled", true), e.Int("timeoutSec") ?? 20);
}

/// <summary>An inbound routing rule; one that the simple form describes carries its route.</summary>
public sealed record PbxRouteRule(string Id, string? Name, bool Enabled, string? ComplexKind, string? LineId,
    string? TrunkId, PbxSimpleRoute? Simple, IReadOnlyList<string> Uses)
{
    public static PbxRouteRule Parse(JsonElement e) => new(e.S("id"), e.Str("name"), e.B("enabled", true),
        e.Str("kind"), e.Str("lineId"), e.Str("trunkId"),
        e.Prop("simple") is { } s ? PbxSimpleRoute.Parse(s) : null, e.Strs("uses"));
}

/// <summary>A blocked caller: a whole number, a prefix, or another kind kept on the web.</summary>
public sealed record PbxBlockEntry(string Kind, string Value, string? Note)
{
    public static PbxBlockEntry Parse(JsonElement e) => new(e.S("kind", "number"), e.S("value"), e.Str("note"));
}

/// <summary>Who takes an inbound call first.</summary>
public abstract record PbxRouteWho
{
    public sealed record Staff(string Ext) : PbxRouteWho;
    public sealed record Group(string Ext) : PbxRouteWho;
    public sealed record All : PbxRouteWho;
    public sealed record Voicemail : PbxRouteWho;
}

/// <summary>What happens when nobody answers in time.</summary>
public enum PbxRouteThen { Voicemail, Hangup }

/// <summary>What happens to calls after hours.</summary>
public abstract record PbxAfterHours
{
    public sealed record Same : PbxAfterHours;
    public sealed record Voicemail : PbxAfterHours;
    public sealed record Forward(string Number) : PbxAfterHours;
    public sealed record Hangup : PbxAfterHours;
}

/// <summary>An inbound route in simple terms: who, how long, then what, and after hours.</summary>
public sealed record PbxSimpleRoute(PbxRouteWho Who, int WaitSec, PbxRouteThen Then, PbxAfterHours AfterHours)
{
    public static PbxSimpleRoute Default => new(new PbxRouteWho.All(), 20, PbxRouteThen.Voicemail, new PbxAfterHours.Same());

    /// <summary>The text key of what stops the route being saved, or null.</summary>
    public string? Problem(bool hasHours) => Who switch
    {
        PbxRouteWho.Staff { Ext.Length: 0 } or PbxRouteWho.Group { Ext.Length: 0 } => "pmRtErrPickWho",
        _ when WaitSec is < 5 or > 300 => "pmErrInvalidField",
        _ => AfterHours switch
        {
            PbxAfterHours.Forward f when PbxRoutes.CleanPhone(f.Number).Count(char.IsDigit) < 3 => "pmRtErrForwardNumber",
            not PbxAfterHours.Same when !hasHours => "pmScheduleWeb",
            _ => null,
        },
    };

    public static PbxSimpleRoute Parse(JsonElement e)
    {
        var who = e.Obj("who");
        var after = e.Obj("afterHours");
        return new(who.Str("kind") switch
            {
                "staff" => new PbxRouteWho.Staff(who.S("ext")),
                "group" => new PbxRouteWho.Group(who.S("ext")),
                "voicemail" => new PbxRouteWho.Voicemail(),
                _ => new PbxRouteWho.All(),
            }, e.Int("waitSec") ?? 20, e.Str("then") == "hangup" ? PbxRouteThen.Hangup : PbxRouteThen.Voicemail,
            after.Str("kind") switch
            {
                "voicemail" => new PbxAfterHours.Voicemail(),
                "forward" => new PbxAfterHours.Forward(after.S("number")),
                "hangup" => new PbxAfterHours.Hangup(),
                _ => new PbxAfterHours.Same(),
            });
    }

    public JsonObject ToJson() => new()
    {
        ["who"] = Who switch
        {
            PbxRouteWho.Staff s => new JsonObject { ["kind"] = "staff", ["ext"] = s.Ext },
            PbxRouteWho.Group g => new JsonObject { ["kind"] = "group", ["ext"] = g.Ext },
            PbxRouteWho.Voicemail => new JsonObject { ["kind"] = "voicemail" },
            _ => new JsonObject { ["kind"] = "all" },
        },
        ["waitSec"] = WaitSec,
        ["then"] = Then == PbxRouteThen.Hangup ? "hangup" : "voicemail",
        ["afterHours"] = AfterHours switch
        {
            PbxAfterHours.Voicemail => new JsonObject { ["kind"] = "voicemail" },
            PbxAfterHours.Forward f => new JsonObject { ["kind"] = "forward", ["number"] = f.Number },
            PbxAfterHours.Hangup => new JsonObject { ["kind"] = "hangup" },
            _ => new JsonObject { ["kind"] = "same" },
        },
    };
}
