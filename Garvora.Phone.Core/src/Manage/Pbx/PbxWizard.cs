using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>A step of the setup wizard, in order; steps with a check are confirmed by the server.</summary>
public sealed class PbxWizStep
{
    public static readonly PbxWizStep Number = new("number", "ssStepNumber", 1, true),
        OwnerExtension = new("ownerExtension", "ssStepOwnerExt", 2, true), Team = new("team", "ssStepTeam", 3, false),
        Inbound = new("inbound", "ssStepInbound", 4, true), Hours = new("hours", "ssStepHours", 5, true),
        Voicemail = new("voicemail", "ssStepVoicemail", 6, false), TestCall = new("testCall", "ssStepTestCall", 7, true),
        Done = new("done", "ssStepDone", 8, false);

    public static IReadOnlyList<PbxWizStep> All { get; } = [Number, OwnerExtension, Team, Inbound, Hours, Voicemail, TestCall, Done];

    public static int Total => All.Count;

    private PbxWizStep(string id, string labelKey, int position, bool check) =>
        (Id, LabelKey, Position, Check) = (id, labelKey, position, check ? id : null);

    public string Id { get; }
    public string LabelKey { get; }
    public int Position { get; }

    /// <summary>The name of the server's check of this step, null for a step nothing checks.</summary>
    public string? Check { get; }

    public static PbxWizStep Of(string? id) => All.FirstOrDefault(s => s.Id == id) ?? Number;
}

/// <summary>The server's verdict on a step.</summary>
public enum PbxWizCheck { Pending, Confirmed, Failed }

/// <summary>The wizard's progress (<c>GET /v1/pbx/setup</c>): the current step, the checks, the chosen objects.</summary>
public sealed record PbxWizSetup(PbxWizStep Step, IReadOnlyDictionary<string, PbxWizCheck> Checks,
    IReadOnlyDictionary<string, string> DraftRefs, string? OperatorId)
{
    public PbxWizCheck? Check(PbxWizStep step) => step.Check is { } c && Checks.TryGetValue(c, out var v) ? v : null;

    public static PbxWizSetup? Parse(JsonElement e) => e.ValueKind != JsonValueKind.Object || e.Str("step") is null ? null : new(
        PbxWizStep.Of(e.Str("step")),
        e.Obj("checks") is { ValueKind: JsonValueKind.Object } c
            ? c.EnumerateObject().ToDictionary(p => p.Name, p => Enum.TryParse<PbxWizCheck>(p.Value.GetString(), true, out var v) ? v : PbxWizCheck.Pending)
            : new Dictionary<string, PbxWizCheck>(),
        e.Obj("draftRefs") is { ValueKind: JsonValueKind.Object } r
            ? r.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString()) : new Dictionary<string, string>(),
        e.Str("operatorId"));
}

/// <summary>After hours or on overflow: to voicemail, or not.</summary>
public enum PbxWizOff { On, Off }

/// <summary>The voicemail greeting.</summary>
public enum PbxWizGreeting { Default, Recorded }

/// <summary>One weekly window: weekdays (0 = Sunday) and from/to as "HH:mm".</summary>
public sealed record PbxWizWindow(IReadOnlyList<int> Days, string From, string To)
{
    public static PbxWizWindow Standard => new([1, 2, 3, 4, 5], "09:00", "18:00");

    public PbxWizWindow WithDay(int day, bool on) =>
        this with { Days = on ? [.. Days.Append(day).Distinct().Order()] : [.. Days.Where(d => d != day)] };
}

/// <summary>Opening hours being edited.</summary>
public sealed record PbxWizHoursDraft(bool AlwaysOpen, IReadOnlyList<PbxWizWindow> Windows, PbxWizOff OffHours)
{
    public static PbxWizHoursDraft Default => new(false, [PbxWizWindow.Standard], PbxWizOff.On);

    public JsonObject ToJson() => new()
    {
        ["alwaysOpen"] = AlwaysOpen, ["offHours"] = PbxWizard.Wire(OffHours),
        ["windows"] = new JsonArray([.. Windows.Select(w => (JsonNode?)new JsonObject
        {
            ["days"] = new JsonArray([.. w.Days.Select(d => (JsonNode?)d)]), ["from"] = w.From, ["to"] = w.To,
        })]),
    };
}

/// <summary>The hours step as the server has it: what blocks the form, its limits, the stored hours, the next change.</summary>
public sealed record PbxWizHours(string? Problem, int MaxWindows, bool CanKeep, bool AlwaysOpen, IReadOnlyList<PbxWizWindow> Windows,
    PbxWizOff OffHours, string? NextKey, string? NextAt)
{
    public static PbxWizHours Parse(JsonElement e) => new(e.Str("problem"), e.Int("maxWindows") ?? 4, e.B("canKeep"),
        e.B("alwaysOpen"), [.. e.Arr("windows").Select(w => new PbxWizWindow([.. w.Arr("days").Select(d => d.GetInt32())], w.S("from"), w.S("to")))],
        e.Str("offHours") == "off" ? PbxWizOff.Off : PbxWizOff.On, e.Obj("next").Str("key"), e.Obj("next").Str("at"));
}

/// <summary>The voicemail step as the server has it.</summary>
public sealed record PbxWizVmView(string? GroupName, bool GroupOverflow, IReadOnlyList<int> MaxSecChoices, string? Greeting,
    bool Overflow, int MaxSec)
{
    public static PbxWizVmView Parse(JsonElement e) => new(e.Str("groupName"), e.B("groupOverflow"),
        [.. e.Arr("maxSecChoices").Select(x => x.GetInt32())], e.Str("greeting"), e.B("overflow", true), e.Int("maxSec") ?? 60);
}

/// <summary>Voicemail being edited.</summary>
public sealed record PbxWizVmDraft(PbxWizOff Overflow, int MaxSec, PbxWizGreeting Greeting)
{
    public static PbxWizVmDraft Default => new(PbxWizOff.On, 60, PbxWizGreeting.Default);

    public JsonObject ToJson() => new()
    {
        ["overflow"] = Overflow == PbxWizOff.On, ["maxSec"] = MaxSec, ["greeting"] = PbxWizard.Wire(Greeting),
    };
}

/// <summary>A number to call for the test call.</summary>
public sealed record PbxWizTestNumber(string Number, string LineId);

/// <summary>The steps' data (<c>GET /v1/pbx/setup/steps</c>), revisioned with the configuration.</summary>
public sealed record PbxWizSteps(long ConfigRevision, string? Timezone, PbxWizHours? Hours, PbxWizVmView? Voicemail,
    IReadOnlyList<PbxWizTestNumber> TestNumbers, string? OwnerExtension)
{
    public static PbxWizSteps Parse(JsonElement e) => new(e.Long("configRevision") ?? 0, e.Str("timezone"),
        e.Prop("hours") is { } h ? PbxWizHours.Parse(h) : null, e.Prop("voicemail") is { } v ? PbxWizVmView.Parse(v) : null,
        [.. e.Arr("testNumbers").Select(n => new PbxWizTestNumber(n.S("number"), n.S("lineId")))], e.Str("ownerExtension"));
}

/// <summary>The wizard's step logic.</summary>
public static class PbxWizard
{
    /// <summary>Where to resume: the server's step; someone other than the owner skips the owner's extension.</summary>
    public static PbxWizStep Resume(PbxWizSetup setup, bool isOwner) =>
        setup.Step == PbxWizStep.OwnerExtension && !isOwner ? PbxWizStep.Team : setup.Step;

    public static PbxWizStep NextFor(PbxWizStep after, bool isOwner)
    {
        var next = PbxWizStep.All[Math.Min(after.Position, PbxWizStep.Total - 1)];
        return next == PbxWizStep.OwnerExtension && !isOwner ? PbxWizStep.Team : next;
    }

    public static PbxLevel CheckLevel(PbxWizCheck c) => c switch
    {
        PbxWizCheck.Confirmed => PbxLevel.Green, PbxWizCheck.Failed => PbxLevel.Red, _ => PbxLevel.Amber,
    };

    public static string CheckKey(PbxWizCheck c) => c switch
    {
        PbxWizCheck.Confirmed => "ssCheckApplied", PbxWizCheck.Failed => "ssCheckFailed", _ => "ssCheckPending",
    };

    public static bool Stored(PbxWizCheck? c) => c is PbxWizCheck.Confirmed;

    public static string? OperatorExtension(PbxRouteCanon c, string? operatorId) =>
        operatorId is null ? null : c.Operators.FirstOrDefault(o => o.Id == operatorId)?.Extension;

    /// <summary>The team: extension, name, and the linked person when there is one.</summary>
    public static IEnumerable<(string Number, string Name, string? Staff)> Team(PbxRouteCanon c) =>
        c.Operators.OrderBy(o => o.Extension, StringComparer.Ordinal).Select(o => (o.Extension, o.Display, o.Person));

    /// <summary>The chosen line, else the first.</summary>
    public static string? LineOf(PbxRouteCanon c, IReadOnlyDictionary<string, string>? refs) =>
        refs?.TryGetValue("lineId", out var id) == true && c.Line(id) is not null ? id : c.Lines.FirstOrDefault()?.Id;

    /// <summary>The first line's simple route, or the default one.</summary>
    public static PbxSimpleRoute InboundDraft(PbxRouteCanon c) =>
        c.Lines.FirstOrDefault() is { } l && PbxRoutes.Shape(c, l.Id) is PbxRouteShape.Simple s ? s.Route : PbxSimpleRoute.Default;

    public static bool InboundComplex(PbxRouteCanon c) => c.Lines.Any(l => PbxRoutes.Shape(c, l.Id) is PbxRouteShape.Complex);

    public static string? HoursBlocker(PbxWizHours? h) => h is null ? "pmWhyUnknown" : h.Problem switch
    {
        null => null, "full_editor" => "pmWizHoursComplex", "no_pbx" => "pmWizNoPbx", _ => "pmWhyWebOnly",
    };

    public static PbxWizHoursDraft HoursDraft(PbxWizHours? h) => h is null ? PbxWizHoursDraft.Default
        : new(h.AlwaysOpen, h.Windows.Count > 0 ? h.Windows : [PbxWizWindow.Standard], h.OffHours);

    public static bool TimeOk(string time) => TimeOnly.TryParseExact(time, "HH:mm", out _);

    /// <summary>The text key of what is wrong with the hours, or null.</summary>
    public static string? HoursError(PbxWizHoursDraft d, int maxWindows) => d.AlwaysOpen ? null
        : d.Windows.Count == 0 || d.Windows.Count > maxWindows ? "pmErrInvalidField"
        : d.Windows.Any(w => !TimeOk(w.From) || !TimeOk(w.To) || string.CompareOrdinal(w.From, w.To) >= 0) ? "pmHrsErrOrder"
        : d.Windows.All(w => w.Days.Count == 0) ? "pmHrsErrNoDays"
        : null;

    /// <summary>The first window's weekday hours copied to all of Monday–Friday.</summary>
    public static PbxWizHoursDraft CopyWeekdays(PbxWizHoursDraft d) => d.Windows.Count == 0 ? d
        : d with { Windows = [d.Windows[0] with { Days = [.. d.Windows[0].Days.Union([1, 2, 3, 4, 5]).Order()] },
            .. d.Windows.Skip(1).Select(w => w with { Days = [.. w.Days.Except([1, 2, 3, 4, 5])] })] };

    public static IReadOnlyList<PbxWizOff> OffChoices(bool offAllowed) => offAllowed ? [PbxWizOff.On, PbxWizOff.Off] : [PbxWizOff.On];

    public static string OffKey(PbxWizOff o) => o == PbxWizOff.On ? "pmWizOffVoicemail" : "pmWizOffKeep";

    public static string Wire(PbxWizOff o) => o == PbxWizOff.On ? "on" : "off";

    public static string Wire(PbxWizGreeting g) => g == PbxWizGreeting.Recorded ? "recorded" : "default";

    /// <summary>When the stored hours next open or close, as a key and a time.</summary>
    public static (string Key, string? At)? Preview(PbxWizHours? h, string? timezone) =>
        h?.NextKey is { } key ? (key, h.NextAt) : null;

    public static string? VoicemailBlocker(PbxWizVmView? v) => v is null ? "pmWhyUnknown" : v.GroupOverflow ? "pmWhyWebOnly" : null;

    public static PbxWizVmDraft VoicemailDraft(PbxWizVmView? v) => v is null ? PbxWizVmDraft.Default
        : new(v.Overflow ? PbxWizOff.On : PbxWizOff.Off, v.MaxSec,
            v.Greeting == "recorded" ? PbxWizGreeting.Recorded : PbxWizGreeting.Default);

    public static IReadOnlyList<PbxWizGreeting> GreetingChoices(PbxWizVmView v) =>
        v.Greeting == "recorded" ? [PbxWizGreeting.Default, PbxWizGreeting.Recorded] : [PbxWizGreeting.Default];

    public static string GreetingKey(PbxWizGreeting g) => g == PbxWizGreeting.Recorded ? "pmVmGreetRecorded" : "pmVmGreetDefault";
}
