using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;

namespace Garvora.Phone.SelfServe;

/// <summary>What the place's self-service context grants.</summary>
public enum PhoneSsCapability { OpsManage, PbxManage, Agreement, PbxAdmin, PbxConfig, DialCodes }

/// <summary>The screen a self-service entry sits on.</summary>
public enum PhoneSsScreen { Home, Manage, Order, Console }

/// <summary>Who the signed-in person is at the place ("owner", "staff").</summary>
public sealed record PhoneSsKind(string Id);

/// <summary>How the place buys: the hint key shown next to prices (null when it cannot buy here).</summary>
public sealed record PhoneSsCommerce(string? HintKey);

/// <summary>The state of the place's PBX, with its label and hint keys.</summary>
public sealed class PhoneSsPbxState
{
    public static readonly PhoneSsPbxState None = new("none"), Prospect = new("prospect"), Ordered = new("ordered"),
        Active = new("active"), Suspended = new("suspended"), Ended = new("ended");

    private static readonly PhoneSsPbxState[] All = [None, Prospect, Ordered, Active, Suspended, Ended];

    private PhoneSsPbxState(string id) => Id = id;

    public string Id { get; }
    public string LabelKey => "ssPbx" + char.ToUpperInvariant(Id[0]) + Id[1..];
    public string HintKey => LabelKey + "Hint";

    public static PhoneSsPbxState? Of(string? id) => All.FirstOrDefault(s => s.Id == id);
}

/// <summary>
/// The place's self-service context from <c>POST /v1/phone/context</c>: who the person is there,
/// the PBX state, how the place buys, the capabilities it grants and the entries the server shows.
/// </summary>
public sealed record PhoneSsContext(PhoneSsKind? Kind, PhoneSsPbxState? Pbx, PhoneSsCommerce Commerce,
    IReadOnlySet<PhoneSsCapability> Capabilities, IReadOnlySet<string> Entries, string? LocationId)
{
    public bool Has(PhoneSsCapability capability) => Capabilities.Contains(capability);

    /// <summary>A context from its wire values; nulls give an empty context.</summary>
    public static PhoneSsContext Of(string? kind, string? pbx, string? commerce, IEnumerable<string>? capabilities,
        IEnumerable<string>? entries, string? locationId) => new(
        kind is null ? null : new PhoneSsKind(kind), PhoneSsPbxState.Of(pbx),
        new PhoneSsCommerce(commerce switch
        {
            "external" => "ssCommerceExternalHint",
            "program" => "ssCommerceProgramHint",
            _ => null,
        }),
        (capabilities ?? []).Select(c => Enum.TryParse<PhoneSsCapability>(c, true, out var v) ? v : (PhoneSsCapability?)null)
            .OfType<PhoneSsCapability>().ToHashSet(),
        (entries ?? []).ToHashSet(StringComparer.Ordinal), locationId);

    public static PhoneSsContext Parse(JsonElement e)
    {
        string? S(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        IEnumerable<string>? L(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!) : null;
        return Of(S("kind"), S("pbx"), S("commerce"), L("capabilities"), L("entries"), S("locationId"));
    }
}

/// <summary>How a phone identifies itself to the context endpoint.</summary>
public sealed record PhoneSsClient(string Kind, string Version, string Language);

/// <summary>The answer of the context endpoint: a context, a refusal, or no answer.</summary>
public abstract record PhoneContextResult
{
    public sealed record Ok(PhoneSsContext Context) : PhoneContextResult;
    public sealed record Denied(string? Code) : PhoneContextResult;
    public sealed record Unavailable(string Reason) : PhoneContextResult;

    public PhoneSsContext? ContextOrNull => (this as Ok)?.Context;

    /// <summary>An HTTP answer as a result: 2xx with a readable body is Ok, 401/403 Denied, the rest Unavailable.</summary>
    public static PhoneContextResult Classify(int status, string? json)
    {
        if (status is 401 or 403)
        {
            string? code = null;
            try { if (json is { Length: > 0 } && JsonDocument.Parse(json).RootElement.TryGetProperty("code", out var c)) code = c.GetString(); }
            catch (JsonException) { }
            return new Denied(code);
        }
        if (status is < 200 or >= 300 || json is not { Length: > 0 }) return new Unavailable("http_" + status);
        try { return new Ok(PhoneSsContext.Parse(JsonDocument.Parse(json).RootElement)); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return new Unavailable("unreadable"); }
    }
}

/// <summary>A self-service entry point; the context lists the ids of the entries the server shows.</summary>
public sealed class PhoneSsEntry
{
    public static readonly PhoneSsEntry
        PbxCard = new("pbxCard", PhoneSsScreen.Home), PbxSetup = new("pbxSetup", PhoneSsScreen.Home),
        PbxManage = new("pbxManage", PhoneSsScreen.Home), PbxConsole = new("pbxConsole", PhoneSsScreen.Home),
        PbxWall = new("pbxWall", PhoneSsScreen.Home),
        OrderOffer = new("orderOffer", PhoneSsScreen.Order), OrderProvisioning = new("orderProvisioning", PhoneSsScreen.Order),
        OrderQuote = new("orderQuote", PhoneSsScreen.Order), OrderTopUp = new("orderTopUp", PhoneSsScreen.Order),
        OrderInvoice = new("orderInvoice", PhoneSsScreen.Order), OrderHistory = new("orderHistory", PhoneSsScreen.Order),
        ManageWizard = new("manageWizard", PhoneSsScreen.Manage), ManageSettings = new("manageSettings", PhoneSsScreen.Manage),
        ManageTeam = new("manageTeam", PhoneSsScreen.Manage),
        ConsoleReserve = new("consoleReserve", PhoneSsScreen.Console), ConsoleMonitor = new("consoleMonitor", PhoneSsScreen.Console);

    private static readonly PhoneSsEntry[] All =
    [
        PbxCard, PbxSetup, PbxManage, PbxConsole, PbxWall, OrderOffer, OrderProvisioning, OrderQuote, OrderTopUp,
        OrderInvoice, OrderHistory, ManageWizard, ManageSettings, ManageTeam, ConsoleReserve, ConsoleMonitor,
    ];

    private PhoneSsEntry(string id, PhoneSsScreen screen) => (Id, Screen) = (id, screen);

    public string Id { get; }
    public PhoneSsScreen Screen { get; }

    public bool Visible(PhoneSsContext ctx) => ctx.Entries.Contains(Id);

    /// <summary>The entries of one screen that the context shows, in their fixed order.</summary>
    public static IReadOnlyList<PhoneSsEntry> VisibleOn(PhoneSsScreen screen, PhoneSsContext ctx) =>
        [.. All.Where(e => e.Screen == screen && e.Visible(ctx))];
}

/// <summary>Texts of the self-service error codes the server sends.</summary>
public static class PhoneSelfServeModel
{
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "scope_forbidden", "target_forbidden", "owner_only", "route_forbidden", "policy_forbidden",
        "commerce_not_allowed", "target_unsupported", "rate_limited", "dependency_unavailable",
        "storage_unavailable", "auth_required", "session_expired", "quote_stale", "not_found",
    };

    /// <summary>"scope_forbidden" → "sseScopeForbidden"; an unknown or missing code → "sseUnknown".</summary>
    public static string ErrorKey(string? code) => code is not null && Known.Contains(code)
        ? "sse" + string.Concat(code.Split('_').Select(p => char.ToUpperInvariant(p[0]) + p[1..]))
        : "sseUnknown";
}

/// <summary>The provisioning steps of an ordered PBX, and where an order is among them.</summary>
public sealed class PhoneSsProvisioningStage
{
    public static readonly PhoneSsProvisioningStage Request = new("ssProvRequest"), Machine = new("ssProvMachine"),
        Network = new("ssProvNetwork"), Ready = new("ssProvReady"), Retrying = new("ssProvRetrying");

    private PhoneSsProvisioningStage(string labelKey) => LabelKey = labelKey;

    public string LabelKey { get; }

    /// <summary>The stage of an order from its state and the machine status; null before provisioning.</summary>
    public static PhoneSsProvisioningStage? Of(string orderState, string? vmStatus) => orderState switch
    {
        "active" => Ready,
        "provisioning" or "paid" => vmStatus switch
        {
            null or "" or "requested" or "pending" => Request,
            "creating" or "booting" => Machine,
            "networking" or "configuring" => Network,
            "running" or "ready" => Ready,
            "retrying" or "failed" => Retrying,
            _ => Request,
        },
        _ => null,
    };
}

/// <summary>Where a board command stands.</summary>
public enum PhoneSsCommandState { Sending, Accepted, Applied, Failed }

/// <summary>What an operator tile's buttons do.</summary>
public enum PhoneSsOperatorAction { PresenceReady, PauseOn, Dnd }

/// <summary>How a supervisor monitors a call: listen only, whisper to the staff, or join.</summary>
public enum PhoneSsMonitorMode { Listen, Whisper, Barge }

/// <summary>The context endpoint on the phone's cloud API.</summary>
public static class PhoneContextApi
{
    /// <summary><c>POST /v1/phone/context</c>: the result and, for an Ok answer, the raw JSON to keep as a copy.</summary>
    public static async Task<(PhoneContextResult Result, string? RawJson)> PhoneContextRawAsync(this PhoneApi api,
        string locationId, PhoneSsClient client, string? foreignOwner = null)
    {
        var body = new JsonObject
        {
            ["locationId"] = locationId, ["foreignOwner"] = foreignOwner,
            ["client"] = new JsonObject { ["kind"] = client.Kind, ["version"] = client.Version, ["language"] = client.Language },
        };
        try
        {
            var raw = (await api.CallAsync(HttpMethod.Post, "/v1/phone/context", body)).GetRawText();
            var result = PhoneContextResult.Classify(200, raw);
            return (result, result is PhoneContextResult.Ok ? raw : null);
        }
        catch (PhoneApiException e)
        {
            return (e.Status is 401 or 403 ? new PhoneContextResult.Denied(e.Code)
                : new PhoneContextResult.Unavailable(e.Offline ? "offline" : "http_" + e.Status), null);
        }
    }

    public static async Task<PhoneContextResult> PhoneContextAsync(this PhoneApi api, string locationId,
        PhoneSsClient client, string? foreignOwner = null) =>
        (await api.PhoneContextRawAsync(locationId, client, foreignOwner)).Result;
}
