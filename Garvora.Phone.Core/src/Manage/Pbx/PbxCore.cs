using System.Globalization;
using System.Text.Json;

namespace Garvora.Phone.Manage.Pbx;

/// <summary>Translates a text key, with named values when the text has placeholders.</summary>
public delegate string PbxText(string key, params (string Name, object? Value)[] args);

/// <summary>Colour of a state: the three lights, grey for off or not set up, unknown when unread.</summary>
public enum PbxLevel { Green, Amber, Red, Gray, Unknown }

/// <summary>Load state of a management page.</summary>
public enum PbxHubLoad { Preload, Loading, Loaded, Unavailable, AccessRevoked }

/// <summary>Where a navigation request points.</summary>
public enum PbxTarget
{
    Staff, Operators, Guests, NewStaff, Phone,
    Trunks, Trunk, NewTrunk,
    Routes, InboundRoutes, NewRoute, RouteCheck,
    Rules, RouteRules,
    Diagnostics, DiagIndex, DiagSelftest, DiagServer, DeliveryCheck, CallHelp, ForwardingChain,
    Wizard, QuickSetup,
    Money, Billing, Order, WebAdmin,
}

/// <summary>A navigation request: the target and, when it names one, the object and its operator.</summary>
public sealed record PbxOpen(PbxTarget Target, string? ObjectId = null, string? OperatorId = null);

/// <summary>Whether an element can be used, and the text key saying why not.</summary>
public readonly record struct PbxElementState(bool IsEnabled, string? Why)
{
    public static PbxElementState Enabled => new(true, null);

    public static PbxElementState Off(string whyKey) => new(false, whyKey);
}

/// <summary>One status light of the hub.</summary>
public sealed record PbxLight(string Id, PbxLevel Level, string Text, string? Detail);

/// <summary>Who and where a management call acts for.</summary>
public sealed record PbxScope(string? OwnerId, string LocationId, string? Sub)
{
    /// <summary>Cache key of the scope: session, owner and location.</summary>
    public string Key => Sub + ":" + OwnerId + ":" + LocationId;
}

/// <summary>What the window must do after a failed management call.</summary>
public enum PbxErrorAction { None, Revoked, FetchStatement }

/// <summary>A management call that failed: the text key to show, the field it blames, what to do.</summary>
public sealed class PbxManageException(int status, string key, PbxErrorAction action, string? field = null,
    string? code = null) : Exception(code ?? key)
{
    public int Status { get; } = status;
    public string Key { get; } = key;
    public PbxErrorAction Action { get; } = action;
    public string? Field { get; } = field;
    public string? Code { get; } = code;
}

/// <summary>Short readers of the management API's JSON.</summary>
internal static class PbxJson
{
    public static JsonElement? Prop(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v : null;

    public static string? Str(this JsonElement e, string name) => e.Prop(name) is { } v
        ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText() : null;

    public static string S(this JsonElement e, string name, string fallback = "") => e.Str(name) ?? fallback;

    public static bool? Bool(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } v ? v.GetBoolean() : null;

    public static bool B(this JsonElement e, string name, bool fallback = false) => e.Bool(name) ?? fallback;

    public static long? Long(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : null;

    public static int? Int(this JsonElement e, string name) => (int?)e.Long(name);

    public static double? Num(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;

    public static IEnumerable<JsonElement> Arr(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : [];

    public static IReadOnlyList<string> Strs(this JsonElement e, string name) =>
        [.. e.Arr(name).Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.GetRawText())];

    public static JsonElement Obj(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.Object } v ? v : default;

    public static DateTimeOffset? Time(this JsonElement e, string name) =>
        e.Str(name) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public static PbxLevel Level(this JsonElement e, string name) => e.Str(name) switch
    {
        "green" or "ok" => PbxLevel.Green,
        "amber" or "warn" or "degraded" => PbxLevel.Amber,
        "red" or "error" or "broken" => PbxLevel.Red,
        "gray" or "off" => PbxLevel.Gray,
        _ => PbxLevel.Unknown,
    };
}

/// <summary>
/// Hold to confirm: sampled while the button may be pressed, it completes once after an unbroken
/// press of <see cref="HoldFor"/>; letting go sooner only tells that it was too early.
/// </summary>
public sealed class PbxHoldGesture
{
    public static readonly TimeSpan HoldFor = TimeSpan.FromSeconds(1.2);

    private DateTimeOffset? _since;
    private bool _fired;

    /// <summary>How far the current press is, from 0 to 1.</summary>
    public double Progress { get; private set; }

    /// <summary>The last press ended before it completed.</summary>
    public bool ReleasedEarly { get; private set; }

    /// <summary>One sample; true only on the sample that completes a hold.</summary>
    public bool Tick(DateTimeOffset now, bool pressed)
    {
        if (!pressed)
        {
            if (_since is not null) ReleasedEarly = !_fired;
            (_since, _fired, Progress) = (null, false, 0);
            return false;
        }
        ReleasedEarly = false;
        _since ??= now;
        Progress = Math.Min(1, (now - _since.Value) / HoldFor);
        if (Progress < 1 || _fired) return false;
        _fired = true;
        return true;
    }
}
