namespace Garvora.Phone.Api;

/// <summary>
/// The user's number at the place: the number and its owner, DND (and how it is controlled), the
/// self-pause, what the administrator allows, and the devices behind it.
/// </summary>
public sealed record PhoneMyExtension
{
    public string? Extension { get; init; }
    public string? DisplayName { get; init; }
    /// <summary><c>user</c>, <c>shared</c>, <c>external</c>.</summary>
    public string? Kind { get; init; }
    public string? ExternalNumber { get; init; }
    public bool Enabled { get; init; } = true;
    public bool? Dnd { get; init; }
    public PhoneDndControl? DndControl { get; init; }
    public PhoneSelfPause? SelfPause { get; init; }
    public PhonePresenceAllow? PresenceAllow { get; init; }
    /// <summary>The devices and connections of the number, with the device quota.</summary>
    public PhoneDeviceInventory? DeviceInventory { get; init; }
    /// <summary>The registration of each connection, as the PBX reports it.</summary>
    public IReadOnlyList<PhoneDeviceReport> DeviceList { get; init; } = [];
}

/// <summary>
/// DND of this number as the PBX controls it: its state (null: unknown), whether the PBX can
/// switch it, a switch the PBX has not confirmed yet and its target, and how it is switched:
/// directly (<c>api</c>) or by dialling a service code (<c>service</c>, with the codes).
/// </summary>
public sealed record PhoneDndControl(bool? On, bool? Supported = true, bool Pending = false, bool? RequestedOn = null,
    string Via = "api", string? ServiceOn = null, string? ServiceOff = null);

/// <summary>The user's own pause ("stepped away").</summary>
public sealed record PhoneSelfPause(bool Paused, long? SinceMs = null);

/// <summary>What the administrator lets the user switch: DND, the pause.</summary>
public sealed record PhonePresenceAllow(bool? Dnd, bool? Pause);

/// <summary>The PBX's registration report of one connection.</summary>
public sealed record PhoneDeviceReport(string ConnectionId, bool? Registered);

/// <summary>The devices of the number and the device quota (null: no limit).</summary>
public sealed record PhoneDeviceInventory(IReadOnlyList<PhoneInventoryItem> Items, int? Limit);

/// <summary>
/// One device of the number, as the server knows it: what it is, how it connects and when it was
/// last seen, whether it rings now and which calls, its health, and what the user may do with it.
/// </summary>
public sealed record PhoneInventoryItem
{
    public string ConnectionId { get; init; } = "";
    public string? DeviceId { get; init; }
    /// <summary><c>app</c> or <c>sipAccount</c>.</summary>
    public string Kind { get; init; } = "app";
    /// <summary><c>android</c>, <c>ios</c>, <c>desktop</c>, <c>browser</c>, <c>extension</c>, <c>poly</c>.</summary>
    public string? Platform { get; init; }
    public string? Name { get; init; }
    /// <summary><c>online</c>, <c>offline</c>, <c>background</c>, <c>disabled</c>, <c>connected</c>, <c>neverSeen</c>.</summary>
    public string? Status { get; init; }
    public string? LastSeenAt { get; init; }
    public string? LastCallAt { get; init; }
    /// <summary><c>in</c> or <c>out</c>.</summary>
    public string? LastCallDirection { get; init; }
    public string? ConnectedAt { get; init; }
    public bool CountsTowardLimit { get; init; }
    public int? RegisteredContacts { get; init; }
    /// <summary>Phones signed in on this SIP account (desk phones sharing one login).</summary>
    public int? Phones { get; init; }
    public PhoneDeviceDetails? Details { get; init; }
    public PhoneDeviceActions Actions { get; init; } = new(new(true, ""), new(true, ""));
    public PhoneScheduleState? ScheduleState { get; init; }
    public PhoneRingPlan? RingPlan { get; init; }
    public PhoneDeviceHealth Health { get; init; } = new("unknown", [], null, null);
}

/// <summary>The device's own facts.</summary>
public sealed record PhoneDeviceDetails(string? OsName, string? OsVersion, string? AppVersion);

/// <summary>Whether the user may disconnect and edit the device, each with the reason when not.</summary>
public sealed record PhoneDeviceActions(PhoneDeviceAction Disconnect, PhoneDeviceAction Edit);

public sealed record PhoneDeviceAction(bool Allowed, string Reason);

/// <summary>The server's evaluation of the schedule: open now (null: cannot tell), the next change and its direction.</summary>
public sealed record PhoneScheduleState(bool? OpenNow, string? NextChangeAt, bool? NextOpen);

/// <summary>The device's health: <c>ok</c>, <c>problem</c>, <c>unknown</c>, its problems, and when it last reported and was checked.</summary>
public sealed record PhoneDeviceHealth(string State, IReadOnlyList<PhoneHealthProblem> Problems, string? ReportAt, string? LastCheckAt);

/// <summary>A problem code and its severity (<c>blocker</c>, <c>warn</c>, <c>info</c>).</summary>
public sealed record PhoneHealthProblem(string Code, string Severity);

/// <summary>The user's queue groups at the place.</summary>
public sealed record PhoneMyQueues(IReadOnlyList<PhoneMyQueue> Items);

/// <summary>A queue group: its ring mode (<c>queue</c> or <c>ring</c>), the user's membership and, when visible, its live figures.</summary>
public sealed record PhoneMyQueue(string Name, string Extension, string Mode, PhoneQueueMember? Member, PhoneQueueStats? Queue);

/// <summary>The user's membership: <c>active</c>, <c>paused</c>, <c>offline</c>, <c>outsideHours</c>, <c>none</c>, and the pause reason.</summary>
public sealed record PhoneQueueMember(string State, string? PauseReason = null);

public sealed record PhoneQueueStats(int Waiting, int LongestWaitSec, int Ready, int Staffed);
