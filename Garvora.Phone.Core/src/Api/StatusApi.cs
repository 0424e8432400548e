using System.Text.Json.Nodes;
using Garvora.Core.Telemetry;

namespace Garvora.Phone.Api;

/// <summary>
/// The device status endpoint: this device reports its line on a place, and the answer says how
/// calls reach it there (ring plan) and how its relay servers are doing.
/// </summary>
public sealed class StatusApi(string apiRoot, Func<CancellationToken, Task<string?>> idToken, HttpClient? http = null)
{
    private readonly PhoneApi _api = new(apiRoot, idToken, http);

    /// <summary>Reports answers the client could not read.</summary>
    public ErrorTelemetry? Telemetry { get => _api.Telemetry; set => _api.Telemetry = value; }

    /// <summary><c>POST /v1/phone/places/{owner}/{location}/devices/{deviceId}/status</c>.</summary>
    public async Task<PhoneDeviceStatus> ReportAsync(string ownerId, string locationId, string deviceId, string connectionId,
        bool? registered, CancellationToken ct = default)
    {
        var body = new JsonObject { ["connectionId"] = connectionId, ["registered"] = registered };
        return await _api.SendAsync<PhoneDeviceStatus>(HttpMethod.Post,
            PhoneApi.PlacePath(ownerId, locationId, $"/devices/{Uri.EscapeDataString(deviceId)}/status"), body, ct: ct)
            .ConfigureAwait(false);
    }
}

/// <summary>The status answer: whether the device's connection still exists, its ring plan, and its relay health.</summary>
public sealed record PhoneDeviceStatus(bool Connected = true, string? LossReason = null, PhoneRingPlan? RingPlan = null, PhoneTurnHealth? TurnHealth = null);

/// <summary>The relay servers' health; <see cref="Problem"/> is a problem code or null when fine.</summary>
public sealed record PhoneTurnHealth(string? Problem);
