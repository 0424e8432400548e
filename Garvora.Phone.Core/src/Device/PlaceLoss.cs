namespace Garvora.Phone.Device;

/// <summary>Why a place was lost: it was deleted, the user was removed from its staff, or this device was revoked there.</summary>
public enum PlaceLossReason { Deleted, StaffRemoved, DeviceRevoked }

/// <summary>
/// A place this device lost. <paramref name="Withdrawn"/>: the place took the line away (it is
/// gone from the device); a revoked device keeps its line, marked revoked.
/// </summary>
public sealed record PlaceLoss(string OwnerId, string LocationId, string LocationName, PlaceLossReason Reason, bool Withdrawn);

/// <summary>How connecting this device to a place ended.</summary>
public abstract record ConnectOutcome
{
    private ConnectOutcome() { }

    /// <summary>Connected; the new line.</summary>
    public sealed record Connected(PhoneDeviceAccount Account) : ConnectOutcome;

    /// <summary>The user has no number at the place.</summary>
    public sealed record NoExtension : ConnectOutcome;

    /// <summary>The place does not let staff connect devices themselves.</summary>
    public sealed record SelfServiceDisabled : ConnectOutcome;

    /// <summary>The number has all its devices; these hold the slots.</summary>
    public sealed record DeviceLimit(IReadOnlyList<Api.PhoneDevice> Devices) : ConnectOutcome;

    /// <summary>The place has no telephony deployed.</summary>
    public sealed record NotDeployed : ConnectOutcome;

    /// <summary>The place's PBX is not ready yet.</summary>
    public sealed record PbxNotReady : ConnectOutcome;

    /// <summary>No network.</summary>
    public sealed record Offline : ConnectOutcome;

    /// <summary>Any other refusal: the status and the server's code.</summary>
    public sealed record Failed(int Status, string Code) : ConnectOutcome;
}
