using Garvora.Phone.Api;

namespace Garvora.Phone.Home;

/// <summary>What the ring-plan banner says about the line in view.</summary>
public enum RingPlanNotice { None, Blocker, GroupOnlyDirect }

/// <summary>The user's state in a queue group.</summary>
public enum QueueMemberState { Active, Paused, Offline, OutsideHours }

/// <summary>When the Home cards show, and what they let the user do.</summary>
public static class HomeRules
{
    /// <summary>The banner for the line's ring plan: out of the plan is a blocker; only direct calls is a note.</summary>
    public static RingPlanNotice RingPlan(PhoneRingPlan? plan) => plan switch
    {
        null => RingPlanNotice.None,
        { Included: false } => RingPlanNotice.Blocker,
        { Direct: true, Group: false } => RingPlanNotice.GroupOnlyDirect,
        _ => RingPlanNotice.None,
    };

    /// <summary>The connections card shows once there is at least one connection to show.</summary>
    public static bool ShowConnections(PhoneMyConnections c) => c.List.Count > 0;

    /// <summary>The pencil: the user may change the label or the schedule, and nothing is being applied.</summary>
    public static bool Editable(PhoneMyConnections c, PhoneMyConnection conn) =>
        !c.ApplyPending && !c.Unreadable && (conn.CanEditLabel || conn.CanEditSchedule);

    /// <summary>The caption key of a connection the user may not change; null when it can be changed.</summary>
    public static string? ReadOnlyKey(PhoneMyConnection conn) =>
        conn.CanEditLabel || conn.CanEditSchedule ? null : "ManagerCanChange";

    /// <summary>The queues card shows once the user is in at least one group.</summary>
    public static bool ShowQueues(PhoneMyQueues? q) => q is { Items.Count: > 0 };

    /// <summary>The user's state in a group; null when the user is not a member.</summary>
    public static QueueMemberState? Member(PhoneQueueMember? member) => member?.State switch
    {
        "active" => QueueMemberState.Active,
        "paused" => QueueMemberState.Paused,
        "offline" => QueueMemberState.Offline,
        "outsideHours" => QueueMemberState.OutsideHours,
        _ => null,
    };

    /// <summary>The callbacks still to make, oldest miss first.</summary>
    public static IReadOnlyList<PhoneCallback> OpenCallbackList(IReadOnlyList<PhoneCallback>? callbacks) =>
        callbacks is null ? [] : callbacks.Where(c => c.Status == "new").OrderBy(c => c.LastMissedAtMs ?? c.MissedAtMs).ToList();

    /// <summary>How many callbacks are still to make.</summary>
    public static int OpenCallbacks(IReadOnlyList<PhoneCallback>? callbacks) => OpenCallbackList(callbacks).Count;
}
