using System.Text.Json.Nodes;

namespace Garvora.Phone.Api;

// The phone's own endpoints. Place-scoped paths are
// /v1/phone/places/{ownerId}/{locationId}/….
public sealed partial class PhoneApi
{
    /// <summary><c>GET /v1/phone/places</c>: the places the user can take calls at; null when the business has no telephony (404 <c>no_telephony</c>).</summary>
    public async Task<PhonePlaceList?> PlacesAsync(CancellationToken ct = default)
    {
        try { return await SendAsync<PhonePlaceList>(HttpMethod.Get, "/v1/phone/places", ct: ct).ConfigureAwait(false); }
        catch (PhoneApiException e) when (e is { Status: 404, Code: "no_telephony" }) { return null; }
    }

    /// <summary><c>GET /v1/locations</c>: the business's locations.</summary>
    public async Task<IReadOnlyList<PhoneLocation>> LocationsAsync(CancellationToken ct = default) =>
        (await SendAsync<ItemList<PhoneLocation>>(HttpMethod.Get, "/v1/locations", ct: ct).ConfigureAwait(false)).List;

    /// <summary><c>DELETE …/devices/{deviceId}</c>: disconnects a device of the user's number.</summary>
    public Task<PhoneDeviceDisconnect> DeviceDisconnectAsync(string ownerId, string locationId, string deviceId, string requestId,
        CancellationToken ct = default) =>
        SendAsync<PhoneDeviceDisconnect>(HttpMethod.Delete, PlacePath(ownerId, locationId, "/devices/" + Uri.EscapeDataString(deviceId)),
            requestId: requestId, ct: ct);

    /// <summary><c>GET /v1/phone/staff/me</c>: the signed-in staff member.</summary>
    public Task<PhoneStaffMe> StaffMeAsync(CancellationToken ct = default) =>
        SendAsync<PhoneStaffMe>(HttpMethod.Get, "/v1/phone/staff/me", ct: ct);

    /// <summary><c>GET …/conferences</c>: the place's conference rooms.</summary>
    public async Task<IReadOnlyList<PhoneConference>> ConferencesAsync(string ownerId, string locationId, CancellationToken ct = default) =>
        (await SendAsync<ItemList<PhoneConference>>(HttpMethod.Get, PlacePath(ownerId, locationId, "/conferences"), ct: ct).ConfigureAwait(false)).List;

    /// <summary><c>GET …/record/my</c>: the user's own recent calls.</summary>
    public Task<PhoneMyRecord> MyRecordAsync(string ownerId, string locationId, CancellationToken ct = default) =>
        SendAsync<PhoneMyRecord>(HttpMethod.Get, PlacePath(ownerId, locationId, "/record/my"), ct: ct);

    /// <summary><c>GET …/my/translate-lang</c>; 404 when none is set.</summary>
    public Task<MyTranslateLang> MyTranslateLangAsync(string ownerId, string locationId, CancellationToken ct = default) =>
        SendAsync<MyTranslateLang>(HttpMethod.Get, PlacePath(ownerId, locationId, "/my/translate-lang"), ct: ct);

    /// <summary><c>PUT …/my/translate-lang</c>; the language as saved.</summary>
    public Task<MyTranslateLang> SetMyTranslateLangAsync(string ownerId, string locationId, string? lang, CancellationToken ct = default) =>
        SendAsync<MyTranslateLang>(HttpMethod.Put, PlacePath(ownerId, locationId, "/my/translate-lang"), new JsonObject { ["lang"] = lang }, ct: ct);

    /// <summary><c>GET …/my/extension</c>: the user's number at the place and its devices.</summary>
    public Task<PhoneMyExtension> MyExtensionAsync(string ownerId, string locationId, CancellationToken ct = default) =>
        SendAsync<PhoneMyExtension>(HttpMethod.Get, PlacePath(ownerId, locationId, "/my/extension"), ct: ct);

    /// <summary><c>GET …/my/connections</c>: the connections of the user's number and the ring plan.</summary>
    public Task<PhoneMyConnections> MyConnectionsAsync(string ownerId, string locationId, CancellationToken ct = default) =>
        SendAsync<PhoneMyConnections>(HttpMethod.Get, PlacePath(ownerId, locationId, "/my/connections"), ct: ct);

    /// <summary><c>GET …/my/queues</c>: the user's queue groups.</summary>
    public Task<PhoneMyQueues> MyQueuesAsync(string ownerId, string locationId, CancellationToken ct = default) =>
        SendAsync<PhoneMyQueues>(HttpMethod.Get, PlacePath(ownerId, locationId, "/my/queues"), ct: ct);

    /// <summary><c>GET …/callbacks</c>: open and recent callbacks and callback tasks.</summary>
    public async Task<IReadOnlyList<PhoneCallback>> CallbacksAsync(string ownerId, string locationId, CancellationToken ct = default) =>
        (await SendAsync<ItemList<PhoneCallback>>(HttpMethod.Get, PlacePath(ownerId, locationId, "/callbacks"), ct: ct).ConfigureAwait(false)).List;

    /// <summary><c>GET …/calls?scope=&amp;before=&amp;number=</c>: one page of the PBX call log.</summary>
    public Task<PhonePbxLogPage> PbxLogAsync(string ownerId, string locationId, string scope, long? before = null, string? number = null,
        CancellationToken ct = default)
    {
        var query = "?scope=" + Uri.EscapeDataString(scope)
            + (before is { } b ? "&before=" + b : "") + (number is { } n ? "&number=" + Uri.EscapeDataString(n) : "");
        return SendAsync<PhonePbxLogPage>(HttpMethod.Get, PlacePath(ownerId, locationId, "/calls" + query), ct: ct);
    }

    /// <summary><c>GET …/directory</c>: the place's colleagues with their presence.</summary>
    public Task<PhoneDirectory> DirectoryAsync(string ownerId, string locationId, CancellationToken ct = default) =>
        SendAsync<PhoneDirectory>(HttpMethod.Get, PlacePath(ownerId, locationId, "/directory"), ct: ct);

    /// <summary>
    /// The body of a caller save (<c>POST /v1/phone/callers</c>): into the business base
    /// <paramref name="centerId"/>, a new card (<c>create</c>), a note on a card (<c>note</c>) or the
    /// number linked to one (<c>link</c>).
    /// </summary>
    public static JsonObject CallerSaveBody(string centerId, string centerName, string phone, string mode, string? name,
        string? note, string? counterpartyId, string requestId) => new()
    {
        ["centerId"] = centerId, ["centerName"] = centerName, ["phone"] = phone, ["mode"] = mode,
        ["name"] = name, ["note"] = note, ["counterpartyId"] = counterpartyId, ["requestId"] = requestId,
    };

    /// <summary>A list answer <c>{"items":[…]}</c>.</summary>
    private sealed record ItemList<T>(IReadOnlyList<T>? Items)
    {
        public IReadOnlyList<T> List => Items ?? [];
    }
}
