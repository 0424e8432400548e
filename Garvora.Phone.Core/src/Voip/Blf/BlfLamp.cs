namespace Garvora.Voip.Blf;

/// <summary>A busy-lamp-field lamp: the state of a watched extension.</summary>
public static class BlfLamp
{
    public enum State { Unknown, Idle, Ringing, Talking, Busy, OnHold, Away, Offline }

    /// <summary>
    /// The state from a dialog-info notification ("confirmed", "early", "terminated", ...) or a
    /// directory presence word ("free", "ringing", "talking", "paused", "dnd", "offline").
    /// </summary>
    public static State Of(string? word) => word?.ToLowerInvariant() switch
    {
        "terminated" or "free" or "idle" or "available" => State.Idle,
        "early" or "proceeding" or "trying" or "ringing" => State.Ringing,
        "confirmed" or "talking" or "incall" => State.Talking,
        "held" or "hold" or "onhold" => State.OnHold,
        "dnd" or "busy" => State.Busy,
        "paused" or "away" => State.Away,
        "offline" => State.Offline,
        _ => State.Unknown,
    };
}

/// <summary>What can be done with a lamp.</summary>
public static class BlfActions
{
    /// <summary>
    /// How to pick up the watched call: dial a prefix before the extension, dial the extension
    /// with Replaces, or dial the group pickup code.
    /// </summary>
    public sealed record DialPlan(string? PickupPrefix, string? PickupReplaces, string? PickupGroup);

    /// <summary>The lamp's dial plan, its action ids ("call", "pickup", "transferBlind") and the ones shown disabled with why.</summary>
    public sealed record Result(DialPlan Dial, IReadOnlyList<string> Actions, IReadOnlyDictionary<string, string> Disabled);
}
