namespace Garvora.Phone.LocalSip;

/// <summary>
/// Swipe preferences: swiping on at all, a full swipe running the action, and for each list what a
/// left swipe does ("auto" = its usual action, "none").
/// </summary>
public sealed record GestureSettings(bool SwipeEnabled = true, bool SwipeFull = true,
    string LeftCalls = "auto", string LeftContacts = "auto", string LeftLamps = "auto");

/// <summary>
/// Which side of a row a swipe opens: the start side (a swipe from start to end, rightwards in a
/// left-to-right layout) or the end side. The other names are the same two values.
/// </summary>
public enum SwipeDir { Start, End, StartToEnd = Start, Right = Start, EndToStart = End, Left = End }

/// <summary>How far a drag has gone: not a swipe, following the finger, showing the action, or far enough to run it.</summary>
public enum SwipeZone { None, Drag, Reveal, Full }

/// <summary>What a release does: nothing (snap back), run the action, or keep focus on the revealed row.</summary>
public enum SwipeRelease { None, RunFull, RevealFocus }

/// <summary>The swipe rules shared by every list of rows.</summary>
public static class SwipeRules
{
    /// <summary>The lists: recent calls, quick contacts, and everything else (lamps).</summary>
    public enum ListKind { Recents, Quick, Normal }

    /// <summary>
    /// A row as the rules see it: whether it can be called, its line, its source ("my" contact),
    /// whether it is the user's own, its lamp state, whether it can be picked up, whether it is on
    /// a local line.
    /// </summary>
    public sealed record Item(bool Callable, string? Line = null, string? Source = null, bool Me = false,
        string? LampState = null, bool CanPickup = false, bool Local = false);

    /// <summary>Share of the row's width after which the action shows, and after which a release runs it.</summary>
    public const double RevealAt = 0.25, FullAt = 0.6;

    /// <summary>
    /// The action id a swipe runs on a row, or null: a start-to-end swipe calls; an end-to-start
    /// swipe deletes a recent call, edits a quick contact, and on a lamp picks a ringing call up or
    /// else transfers the current call to it — each unless that list's left swipe is "none".
    /// </summary>
    public static string? Action(ListKind list, SwipeDir dir, Item item, GestureSettings g, bool canTransfer = false)
    {
        if (!g.SwipeEnabled || item.Me) return null;
        if (dir == SwipeDir.Start) return item.Callable ? "call" : null;
        return list switch
        {
            ListKind.Recents when g.LeftCalls != "none" => "delete",
            ListKind.Quick when g.LeftContacts != "none" && item.Source == "my" => "edit",
            ListKind.Normal when g.LeftLamps != "none" => item.CanPickup && item.LampState == "Ringing" ? "pickup"
                : canTransfer ? "transferBlind" : null,
            _ => null,
        };
    }

    /// <summary>
    /// The zone of a drag of (<paramref name="dx"/>, <paramref name="dy"/>) over a row
    /// <paramref name="width"/> wide: a mostly vertical or too short drag, or one toward a side
    /// without an action, is no swipe. Under right-to-left layout the sides swap.
    /// </summary>
    public static (SwipeZone Zone, SwipeDir? Dir) Zone(double width, double x0, double dx, double dy, bool rtl,
        bool full, bool hasStart, bool hasEnd, double slop)
    {
        if (Math.Abs(dx) < slop || Math.Abs(dy) > Math.Abs(dx) || width <= 0) return (SwipeZone.None, null);
        var dir = dx > 0 != rtl ? SwipeDir.Start : SwipeDir.End;
        if (dir == SwipeDir.Start ? !hasStart : !hasEnd) return (SwipeZone.None, null);
        var share = Math.Abs(dx) / width;
        var zone = share >= FullAt && full ? SwipeZone.Full : share >= RevealAt ? SwipeZone.Reveal : SwipeZone.Drag;
        return (zone, dir);
    }

    /// <summary>A full swipe runs the action; a reveal keeps the row focused so the action can be chosen; anything else snaps back.</summary>
    public static SwipeRelease OnRelease(SwipeZone zone, string? actionId) => actionId is null ? SwipeRelease.None : zone switch
    {
        SwipeZone.Full => SwipeRelease.RunFull,
        SwipeZone.Reveal => SwipeRelease.RevealFocus,
        _ => SwipeRelease.None,
    };

    /// <summary>PhoneStrings key of an action id: "call" → SaActCall, "transferBlind" → SaActTransferBlind.</summary>
    public static string LabelKey(string id) => "SaAct" + char.ToUpperInvariant(id[0]) + id[1..];
}
