using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.Offline;

namespace Garvora.Phone.Calls;

/// <summary>What the PBX channel last told about this user: the lines, and when (Unix ms).</summary>
public sealed record PaSelfView(PhoneMyLines? Lines, long AtMs);

/// <summary>
/// The PBX operations of this phone over the direct PBX channel (<c>host.Ops</c>): calls go to the
/// channel when there is one (<see cref="PaOutcome.Code"/> "no_channel" otherwise), and
/// <see cref="View"/> keeps the last "self" answer (op <c>self.view</c>).
/// </summary>
public sealed class PaOps(IPaChannel? channel) : IPaChannel
{
    public PaSelfView? View { get; private set; }

    /// <summary>The view changed; raised on the thread that refreshed it.</summary>
    public event Action<PaSelfView?>? Changed;

    public bool Equipped => channel is not null;

    public Task<PaOutcome> CallAsync(string op, JsonObject? args) =>
        channel?.CallAsync(op, args) ?? Task.FromResult(new PaOutcome(false, default, "no_channel"));

    /// <summary>Asks the PBX for the user's own view (lines) and keeps it.</summary>
    public async Task RefreshAsync()
    {
        var r = await CallAsync("self.view", null);
        if (!r.Ok) return;
        View = new PaSelfView(r.Data.TryGetProperty("lines", out _) ? PhoneMyLines.Parse(r.Data) : null,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Changed?.Invoke(View);
    }
}

/// <summary>The PBX channel's view laid over the cloud's answer.</summary>
public static class PaSelfProjection
{
    /// <summary>The lines from the PBX's own view (with the cloud's conference and park rights); null when it has none.</summary>
    public static PhoneMyLines? Lines(PhoneMyLines cloud, PaSelfView? view) => view?.Lines is { } pa
        ? pa with { Conference = cloud.Conference, ParkSupported = cloud.ParkSupported, DefaultEditable = pa.DefaultEditable || cloud.DefaultEditable }
        : null;
}

/// <summary>The answer of "call me to check my line": the command id and this phone's place in the ring plan.</summary>
public sealed record LinecheckAccepted(string CommandId, PhoneRingPlan? RingPlan);

/// <summary>Call actions that go over the PBX channel.</summary>
public static class PaCallActions
{
    /// <summary>Makes <paramref name="via"/> the default outgoing line; the PBX's fresh lines, or null when it sent none. Throws <see cref="PaOpException"/> on refusal.</summary>
    public static async Task<PhoneMyLines?> SetDefaultLineAsync(IPaChannel? ops, string via)
    {
        var r = await Call(ops, "lines.default.set", new JsonObject { ["via"] = via });
        return r.Data.ValueKind == JsonValueKind.Object && r.Data.TryGetProperty("lines", out _) ? PhoneMyLines.Parse(r.Data) : null;
    }

    /// <summary>Asks the PBX to ring this device now (the incoming check). Throws <see cref="PaOpException"/> on refusal.</summary>
    public static async Task<LinecheckAccepted> LinecheckAsync(IPaChannel? ops, string? deviceId)
    {
        var r = await Call(ops, "linecheck", new JsonObject { ["deviceId"] = deviceId });
        var id = r.Data.TryGetProperty("commandId", out var c) ? c.GetString() ?? "" : "";
        var plan = r.Data.TryGetProperty("ringPlan", out var p) && p.ValueKind == JsonValueKind.Object
            ? p.Deserialize<PhoneRingPlan>(PhoneJson.Options) : null;
        return new LinecheckAccepted(id, plan);
    }

    private static async Task<PaOutcome> Call(IPaChannel? ops, string op, JsonObject args)
    {
        if (ops is null) throw new PaOpException(new PaOpResult("no_channel", null, "PaReasonNeedsPbx"));
        var r = await ops.CallAsync(op, args);
        if (!r.Ok) throw new PaOpException(new PaOpResult(r.Code ?? "failed", null, r.Code == "no_channel" ? "PaReasonNeedsPbx" : null));
        return r;
    }
}
