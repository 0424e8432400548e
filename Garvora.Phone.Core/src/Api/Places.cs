namespace Garvora.Phone.Api;

/// <summary>A client location, as <c>GET /v1/locations</c> lists it.</summary>
public sealed record PhoneLocation(string Id, string Name);

/// <summary>Why a place cannot be chosen on this device.</summary>
public enum PhonePlaceBlock { None, NoExtension, SelfServiceDisabled, DeviceLimit, DeviceDisabled }

/// <summary>
/// One place the user can take calls at: its telephony state (<paramref name="Pbx"/>), the user's
/// number there, whether the server lets this device connect and, if not, why.
/// </summary>
public sealed record PhonePlace(
    string LocationId,
    string Name,
    string Pbx,
    string? Extension,
    string? DisplayName,
    bool Allowed,
    PhonePlaceBlock Block,
    int Devices,
    int MaxDevices,
    bool Connected,
    string OwnerId,
    string? OwnerName,
    string Brand)
{
    /// <summary>The place within its brand: owner and location.</summary>
    public string Key => OwnerId + ":" + LocationId;

    /// <summary>The place across brands: brand, owner and location.</summary>
    public string PlaceKey => Brand + ":" + Key;

    public PhoneLocation Location => new(LocationId, Name);
}

/// <summary>The places answer: every place, and whether the user owns the business.</summary>
public sealed record PhonePlaceList(IReadOnlyList<PhonePlace> Places, bool Owner);

/// <summary>A device holding one of the place's slots (the device-limit answer lists them).</summary>
public sealed record PhoneDevice(string DeviceId, string ConnectionId, string Label, string Platform, string? LastSeenAt);

/// <summary>What a device disconnect did: the device was already gone, its access revoked, its slot removed.</summary>
public sealed record PhoneDeviceDisconnect(bool AlreadyGone, bool Revoked, bool Removed);
