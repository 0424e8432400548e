/*
 * Reads the rule editors' data and builds what the editors save. Parse methods turn the rules
 * response into per-card records; a section the server omitted stays null, and the names in its
 * "failed" list become flags. PbxRulesModel derives each card's summary and enabled state from the
 * hub's rights, validates typed inputs, and builds save bodies. Each body holds only the fields
 * that differ between the loaded and the edited record, or is null when nothing changed.
 * PbxRulesApi names the op each body is sent to.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>The rule cards, in list order.</summary>
public enum PbxRuleCard { Translate, Intercom, Recording, Presence, Connection, Security, Hours }

/// <summary>An operator as a rule's checklist shows it.</summary>
public sealed record PbxRuleOperator(string Id, string Extension, string Name, bool Enabled)
{
    public static PbxRuleOperator Parse(JsonElement e) => new(e.S("id"), e.S("extension"), e.S("name"), e.B("enabled", true));
}

public sealed record PbxTranslatePolicy(bool Enabled, string Who, IReadOnlyList<string> Roles, string OriginalAudio,
    bool Disclose, bool Preroll, decimal? MonthlyCapUsd, bool AllowRu)
{
    public static PbxTranslatePolicy Parse(JsonElement e) => new(e.B("enabled"), e.S("who", "all"), e.Strs("roles"),
        e.S("originalAudio", "duck"), e.B("disclose", true), e.B("preroll"), (decimal?)e.Num("monthlyCapUsd"), e.B("allowRu"));
}

public sealed record PbxIntercomPolicy(bool Enabled, string? DefaultGuestLang, bool Journal, bool GuestEnabled, string Stand,
    IReadOnlyList<string> StandRoles, string Denoise, string Listen, string Zone, bool AutoVolume)
{
    public static PbxIntercomPolicy Parse(JsonElement e) => new(e.B("enabled"), e.Str("defaultGuestLang"), e.B("journal"),
        e.B("guestEnabled"), e.S("stand", "all"), e.Strs("standRoles"), e.S("denoise", "auto"), e.S("listen", "near"),
        e.S("zone", "normal"), e.B("autoVolume", true));
}

/// <summary>Translation: the policy, its price and this month's spend, whether the RU cloud applies, and the intercom policy.</summary>
public sealed record PbxTranslateData(PbxTranslatePolicy Policy, decimal? PricePerMinuteUsd, decimal? MonthChargedUsd,
    bool RuCloud, string? UnavailableKey, PbxIntercomPolicy? Intercom)
{
    public static PbxTranslateData Parse(JsonElement e) => new(PbxTranslatePolicy.Parse(e.Obj("policy")),
        (decimal?)e.Num("pricePerMinuteUsd"), (decimal?)e.Num("monthChargedUsd"), e.B("ruCloud"), e.Str("unavailableKey"),
        e.Prop("intercom") is { } i ? PbxIntercomPolicy.Parse(i) : null);
}

public sealed record PbxRecordingPolicy(bool Enabled, string Scope, int RetentionDays)
{
    public static PbxRecordingPolicy Parse(JsonElement e) => new(e.B("enabled"), e.S("scope", "all"), e.Int("retentionDays") ?? 0);
}

public sealed record PbxRecordButton(bool Enabled, string Access, IReadOnlyList<string> OperatorIds)
{
    public static PbxRecordButton Parse(JsonElement e) => new(e.B("enabled"), e.S("access", "all"), e.Strs("operatorIds"));
}

/// <summary>The recording law of the place's country and the record button's settings.</summary>
public sealed record PbxRecordButtonInfo(string? Country, string Verdict, bool Forbidden, bool LawKnown, string? LawAsOf,
    string EffectiveNotice, int BeepSec, PbxRecordButton Settings)
{
    public static PbxRecordButtonInfo Parse(JsonElement e) => new(e.Str("country"), e.S("verdict", "allowed"),
        e.B("forbidden"), e.B("lawKnown"), e.Str("lawAsOf"), e.S("effectiveNotice", "voice"), e.Int("beepSec") ?? 15,
        PbxRecordButton.Parse(e.Obj("settings")));
}

public sealed record PbxPresenceButton(string Access, IReadOnlyList<string> OperatorIds)
{
    public static PbxPresenceButton Parse(JsonElement e) => new(e.S("access", "all"), e.Strs("operatorIds"));

    /// <summary>
    /// Both fields are always written, so a changed button is sent whole.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["access"] = Access, ["operatorIds"] = new JsonArray([.. OperatorIds.Select(x => (JsonNode?)x)]),
    };
}

public sealed record PbxPresencePolicy(PbxPresenceButton OnSite, PbxPresenceButton Dnd, PbxPresenceButton AutoAnswer,
    IReadOnlyList<PbxRuleOperator> Operators)
{
    public static PbxPresencePolicy Parse(JsonElement e) => new(PbxPresenceButton.Parse(e.Obj("onSite")),
        PbxPresenceButton.Parse(e.Obj("dnd")), PbxPresenceButton.Parse(e.Obj("autoAnswer")),
        [.. e.Arr("operators").Select(PbxRuleOperator.Parse)]);
}

/// <summary>The auto-answer watchdog: after how long unanswered auto-answers it steps in.</summary>
public sealed record PbxAaWatch(bool Enabled, int WindowSec)
{
    /// <summary>
    /// Without "windowSec" the watchdog window is taken as 30 seconds.
    /// </summary>
    public static PbxAaWatch Parse(JsonElement e) => new(e.B("enabled"), e.Int("windowSec") ?? 30);
}

public sealed record PbxConnectionRules(bool SelfDevices, int MaxDevices, bool PickLine, bool OwnSchedule, bool Press1)
{
    /// <summary>
    /// The device limit is 3 when missing and clamped to 1..10, so 25 becomes 10 and 0 becomes 1.
    /// </summary>
    public static PbxConnectionRules Parse(JsonElement e) => new(e.B("selfDevices", true), Math.Clamp(e.Int("maxDevices") ?? 3, 1, 10),
        e.B("pickLine"), e.B("ownSchedule"), e.B("press1"));
}

public sealed record PbxUnblocked(string Address, string? At);

public sealed record PbxSecurityData(IReadOnlyList<PbxUnblocked> Unblocked)
{
    public static PbxSecurityData Parse(JsonElement e) => new([.. e.Arr("unblocked").Select(u => new PbxUnblocked(u.S("address"), u.Str("at")))]);
}

/// <summary>
/// Everything the rule editors read (<c>GET /v1/pbx/rules</c>); a part the server could not read is
/// null and named in its "failed" list.
/// </summary>
public sealed record PbxRulesData(PbxTranslateData? Translate, bool TranslateFailed, IReadOnlyList<PbxPerson>? People,
    PbxRecordingPolicy? Recording, PbxRecordButtonInfo? RecordButton, bool RecordButtonFailed, bool CanonFailed,
    IReadOnlyList<PbxRuleOperator>? Operators, PbxPresencePolicy? Presence, bool PresenceFailed, PbxAaWatch? AaWatch,
    PbxConnectionRules? Connection, PbxSecurityData? Security)
{
    /// <summary>
    /// All sections absent and no failures, for use before the first load.
    /// </summary>
    public static PbxRulesData Empty { get; } = new(null, false, null, null, null, false, false, null, null, false, null, null, null);

    public static PbxRulesData Parse(JsonElement e)
    {
        // The "translate", "recordButton", "canon" and "presence" names here set the matching
        // failed flags; other names in the list have no flag.
        var failed = e.Strs("failed");
        // A section whose property is absent stays null rather than being parsed from an empty
        // element.
        T? Part<T>(string name, Func<JsonElement, T> parse) where T : class => e.Prop(name) is { } v ? parse(v) : null;
        return new(Part("translate", PbxTranslateData.Parse), failed.Contains("translate"),
            e.Prop("people") is not null ? [.. e.Arr("people").Select(PbxPerson.Parse)] : null,
            Part("recording", PbxRecordingPolicy.Parse), Part("recordButton", PbxRecordButtonInfo.Parse),
            failed.Contains("recordButton"), failed.Contains("canon"),
            e.Prop("operators") is not null ? [.. e.Arr("operators").Select(PbxRuleOperator.Parse)] : null,
            Part("presence", PbxPresencePolicy.Parse), failed.Contains("presence"), Part("aaWatch", PbxAaWatch.Parse),
            Part("connection", PbxConnectionRules.Parse), Part("security", PbxSecurityData.Parse));
    }
}

/// <summary>A rule row: its summary, and the reason it is greyed.</summary>
public sealed record PbxRuleSummary(string? Text, string? Why);

/// <summary>The ops each rule editor saves through.</summary>
public static class PbxRulesApi
{
    /// <summary>The op of a card; for recording the button, for presence the watchdog are their own ops.</summary>
    public static string Endpoint(PbxRuleCard card, bool button = false, bool watch = false) => card switch
    {
        PbxRuleCard.Recording when button => "rules.recordButton",
        PbxRuleCard.Presence when watch => "rules.aaWatch",
        PbxRuleCard.Security => "security.unblock",
        _ => "rules." + card.ToString().ToLowerInvariant(),
    };
}

/// <summary>Rule editors' rules, summaries and the bodies they send (only what changed).</summary>
public static class PbxRulesModel
{
    /// <summary>
    /// The card name is used as written, so Translate gives "pmRuleTranslateTitle".
    /// </summary>
    public static string TitleKey(PbxRuleCard card) => "pmRule" + card + "Title";

    /// <summary>The card a deep link names ("translate", "hours", …); null opens the list.</summary>
    public static PbxRuleCard? CardOf(string? id) => Enum.TryParse<PbxRuleCard>(id, true, out var c) ? c : null;

    /// <summary>
    /// The right is checked as "rules.&lt;card&gt;" in lower case for every card, including
    /// Security.
    /// </summary>
    public static PbxElementState Edit(PbxRuleCard card, PhoneSsContext? ctx, PbxOverview? overview, PbxRulesData data, bool busy) =>
        busy ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("rules." + card.ToString().ToLowerInvariant(), ctx, overview);

    public static PbxRuleSummary Summary(PbxRuleCard card, PbxRulesData d, PhoneSsContext? ctx, PbxOverview? overview, PbxText t)
    {
        // The state is computed without the busy flag, so a running save does not grey the list
        // rows.
        var state = PbxHubModel.State("rules." + card.ToString().ToLowerInvariant(), ctx, overview);
        string OnOff(bool on) => t(on ? "pmOn" : "pmOff");
        // A card whose section did not load has no summary text, and Hours never has one.
        var text = card switch
        {
            PbxRuleCard.Translate => d.Translate is { } tr ? OnOff(tr.Policy.Enabled) : null,
            PbxRuleCard.Intercom => d.Translate?.Intercom is { } ic ? OnOff(ic.Enabled) : null,
            PbxRuleCard.Recording => d.Recording is { } r ? OnOff(r.Enabled) : null,
            PbxRuleCard.Presence => d.AaWatch is { } w ? t("pmPrWatchdog") + ": " + OnOff(w.Enabled) : null,
            PbxRuleCard.Connection => d.Connection is { } c ? t("pmConMaxDevices") + ": " + c.MaxDevices.ToString(CultureInfo.CurrentCulture) : null,
            PbxRuleCard.Security => d.Security is { } s ? t("pmSecUnblocked", ("n", s.Unblocked.Count)) : null,
            _ => null,
        };
        // The reason is shown only when the hub reports the card disabled.
        return new(text, state.IsEnabled ? null : state.Why);
    }

    public static string? TranslateWhy(PbxTranslateData t) => t.UnavailableKey;

    /// <summary>Data in the RU cloud needs its own right (the owner's).</summary>
    public static PbxElementState AllowRu(PhoneSsContext? ctx, PbxOverview? overview, bool busy) =>
        busy ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("rules.translateRu", ctx, overview);

    /// <summary>
    /// Without watchdog data the switch is off with an unknown reason; otherwise it follows the
    /// card's edit state.
    /// </summary>
    public static PbxElementState Watchdog(PbxElementState edit, PbxAaWatch? watch) =>
        watch is null ? PbxElementState.Off("pmWhyUnknown") : edit;

    /// <summary>An empty text is "no cap"; otherwise a non-negative amount in dollars.</summary>
    public static bool TryCap(string? text, out decimal? cap)
    {
        cap = null;
        // Blank or whitespace input means no cap and is accepted with cap null.
        if (string.IsNullOrWhiteSpace(text)) return true;
        // A comma is read as the decimal point, so "12,5" gives 12.5. Negative amounts and
        // unparsable text are rejected, with cap left null.
        if (!decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) || v < 0)
            return false;
        cap = v;
        return true;
    }

    /// <summary>Days to keep recordings: 0 (forever) to 3650.</summary>
    public static bool TryDays(string? text, out int days) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out days) && days is >= 0 and <= 3650;

    /// <summary>
    /// At least two and at most four decimals: 3 gives "$3.00", 0.0125 gives "$0.0125".
    /// </summary>
    public static string Usd(decimal amount) => "$" + amount.ToString("0.00##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only changed fields are written. A changed field whose new value is null is still sent as
    /// JSON null, for example clearing the cap. No change at all gives null.
    /// </summary>
    private static JsonObject? Diff(params (string Name, JsonNode? Value, bool Changed)[] fields)
    {
        var body = new JsonObject();
        foreach (var (name, value, changed) in fields) if (changed) body[name] = value;
        return body.Count == 0 ? null : body;
    }

    private static JsonArray Arr(IEnumerable<string> items) => new([.. items.Select(x => (JsonNode?)x)]);

    public static JsonObject? TranslateBody(PbxTranslatePolicy from, PbxTranslatePolicy to, bool consent)
    {
        var body = Diff(("enabled", to.Enabled, to.Enabled != from.Enabled), ("who", to.Who, to.Who != from.Who),
            ("originalAudio", to.OriginalAudio, to.OriginalAudio != from.OriginalAudio),
            ("disclose", to.Disclose, to.Disclose != from.Disclose), ("preroll", to.Preroll, to.Preroll != from.Preroll),
            ("monthlyCapUsd", to.MonthlyCapUsd, to.MonthlyCapUsd != from.MonthlyCapUsd),
            ("allowRu", to.AllowRu, to.AllowRu != from.AllowRu));
        // Consent is attached only when RU data is being switched on in this save, since only then
        // does allowRu change from false to true.
        if (body is not null && to.AllowRu && !from.AllowRu) body["ruConsent"] = consent;
        return body;
    }

    public static JsonObject? IntercomBody(PbxIntercomPolicy from, PbxIntercomPolicy to) => Diff(
        ("enabled", to.Enabled, to.Enabled != from.Enabled),
        ("defaultGuestLang", to.DefaultGuestLang, to.DefaultGuestLang != from.DefaultGuestLang),
        ("journal", to.Journal, to.Journal != from.Journal), ("guestEnabled", to.GuestEnabled, to.GuestEnabled != from.GuestEnabled),
        ("stand", to.Stand, to.Stand != from.Stand), ("denoise", to.Denoise, to.Denoise != from.Denoise),
        ("listen", to.Listen, to.Listen != from.Listen), ("zone", to.Zone, to.Zone != from.Zone),
        ("autoVolume", to.AutoVolume, to.AutoVolume != from.AutoVolume));

    public static JsonObject? RecordingBody(PbxRecordingPolicy from, PbxRecordingPolicy to) => Diff(
        ("enabled", to.Enabled, to.Enabled != from.Enabled), ("scope", to.Scope, to.Scope != from.Scope),
        ("retentionDays", to.RetentionDays, to.RetentionDays != from.RetentionDays));

    public static JsonObject? RecordButtonBody(PbxRecordButton from, PbxRecordButton to) => Diff(
        ("enabled", to.Enabled, to.Enabled != from.Enabled), ("access", to.Access, to.Access != from.Access),
        ("operatorIds", Arr(to.OperatorIds), !to.OperatorIds.SequenceEqual(from.OperatorIds)));

    public static JsonObject? PresenceBody(PbxPresencePolicy from, PbxPresencePolicy to)
    {
        // A button counts as changed when its access differs or its operator ids differ in content
        // or order.
        static bool Same(PbxPresenceButton a, PbxPresenceButton b) => a.Access == b.Access && a.OperatorIds.SequenceEqual(b.OperatorIds);
        return Diff(("onSite", to.OnSite.ToJson(), !Same(from.OnSite, to.OnSite)), ("dnd", to.Dnd.ToJson(), !Same(from.Dnd, to.Dnd)),
            ("autoAnswer", to.AutoAnswer.ToJson(), !Same(from.AutoAnswer, to.AutoAnswer)));
    }

    /// <summary>
    /// The watchdog body carries only the switch, and only when it flips.
    /// </summary>
    public static JsonObject? AaWatchBody(bool from, bool to) => from == to ? null : new JsonObject { ["enabled"] = to };

    public static JsonObject? ConnectionPatch(PbxConnectionRules from, PbxConnectionRules to) => Diff(
        ("selfDevices", to.SelfDevices, to.SelfDevices != from.SelfDevices),
        ("maxDevices", to.MaxDevices, to.MaxDevices != from.MaxDevices), ("pickLine", to.PickLine, to.PickLine != from.PickLine),
        ("ownSchedule", to.OwnSchedule, to.OwnSchedule != from.OwnSchedule), ("press1", to.Press1, to.Press1 != from.Press1));

    /// <summary>The unblock request for an IPv4 or IPv6 address; null for anything else.</summary>
    public static JsonObject? UnblockBody(string? address, bool permanent) =>
        IPAddress.TryParse((address ?? "").Trim(), out var ip) && (address ?? "").Trim().Count(c => c is '.' or ':') >= 2
            ? new JsonObject { ["address"] = ip.ToString(), ["permanent"] = permanent } : null;
}
