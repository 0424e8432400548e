namespace Garvora.Phone.Api;

/// <summary>One opening window of a weekly schedule: days (0 = Sunday … 6 = Saturday) and "HH:mm" bounds; From after To runs overnight.</summary>
public sealed record PhoneScheduleWindow(IReadOnlyList<int> Days, string From, string To);

/// <summary>When a connection rings: <c>always</c>, or <c>weekly</c> within its windows.</summary>
public sealed record PhoneSchedule(string Kind, IReadOnlyList<PhoneScheduleWindow> Windows)
{
    public static readonly PhoneSchedule AlwaysOn = new("always", []);

    public bool Always => Kind != "weekly";
}

/// <summary>
/// One connection of the user's number: its label, the number or SIP login it rings, its
/// schedule and whether it rings right now (null: unknown), and what the user may change.
/// </summary>
public sealed record PhoneMyConnection
{
    public string Id { get; init; } = "";
    public string? Label { get; init; }
    public string? Number { get; init; }
    public string? SipUsername { get; init; }
    public bool Enabled { get; init; } = true;
    public PhoneSchedule? Schedule { get; init; }
    public bool? OpenNow { get; init; }
    public bool CanEditLabel { get; init; }
    public bool CanEditSchedule { get; init; }
    /// <summary>Ringing it costs money (an outside number): its plan cells need a paid tariff.</summary>
    public bool Paid { get; init; }
}

/// <summary>A change of one connection: its new label and/or schedule (null: unchanged).</summary>
public sealed record PhoneConnectionChange(string Id, string? Label, PhoneSchedule? Schedule);

/// <summary>
/// The catalogue of the user's connections at the place: the connections, the place's time zone,
/// whether a change is still being applied, and what the user may do with them.
/// </summary>
public sealed record PhoneMyConnections
{
    public string Extension { get; init; } = "";
    public string Timezone { get; init; } = "";
    public IReadOnlyList<PhoneMyConnection> List { get; init; } = [];
    public bool ApplyPending { get; init; }
    /// <summary>The server could not read the connection settings.</summary>
    public bool Unreadable { get; init; }
    public int? MaxWindows { get; init; }
    public bool CanEditPlan { get; init; }
    public bool? CanConnectDevices { get; init; }
    /// <summary>The user's ring plan as the server holds it; null when the PBX has none to show.</summary>
    public PhoneRingPlanDoc? Plan { get; init; }
}

/// <summary>
/// The ring plan document: its revision, slot length and the longest plan, both sides of it
/// (null: no plan of that kind yet), whether direct calls follow the group side, whether that is
/// forced, and whether the tariff allows paid connections.
/// </summary>
public sealed record PhoneRingPlanDoc
{
    public long Rev { get; init; }
    public int SlotSec { get; init; } = 5;
    public int MaxSlots { get; init; } = 12;
    public PhoneRingPlanSide? Personal { get; init; }
    public PhoneRingPlanSide? Direct { get; init; }
    public bool DirectFollows { get; init; } = true;
    public bool DirectLocked { get; init; }
    public bool PaidAllowed { get; init; }
}

/// <summary>
/// One side of the ring plan: per connection a mask of slots ('1' rings), the number of slots,
/// and the administrator's variants with the one running now (null id: the main one; unknown
/// when the server cannot tell).
/// </summary>
public sealed record PhoneRingPlanSide
{
    public IReadOnlyDictionary<string, string> Masks { get; init; } = new Dictionary<string, string>();
    public int Slots { get; init; }
    public IReadOnlyList<PhoneRingPlanVariant> Variants { get; init; } = [];
    public string? VariantNow { get; init; }
    public bool VariantNowKnown { get; init; } = true;
}

/// <summary>A variant of a plan side, switched by the administrator.</summary>
public sealed record PhoneRingPlanVariant(string Id, string? Name);

/// <summary>Which calls ring one connection: in the plan at all, for some calls only, group calls, direct calls.</summary>
public sealed record PhoneRingPlan(bool Included, bool Partial, bool Group, bool Direct);
