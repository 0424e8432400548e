namespace Garvora.Phone.Coach;

/// <summary>The catch-up summary shown to someone who joins a call already in progress.</summary>
public sealed record CoachCatchup(string Text);

/// <summary>The checklist topic in force, and whether the user pinned it (then the assistant's topic guesses no longer move it).</summary>
public sealed record CoachNudges(string Active, bool Pinned);

/// <summary>
/// What the live-assist panel shows for a call: transcript lines and the guest's words still being
/// recognized, the catch-up card, the checklist (topic and ticked points), alerts, the guest card,
/// and whether the feed is paused and why ("hold", "mute", "offline", …).
/// </summary>
public sealed record CoachFeedState(
    IReadOnlyList<CoachFeedLine> Lines,
    string? Partial,
    CoachCatchup? Catchup,
    IReadOnlyList<CoachChecklistItem> Items,
    CoachNudges Nudges,
    IReadOnlyList<CoachAlert> Alerts,
    CoachGuestCard? GuestCard,
    bool Paused,
    string? PausedReason,
    bool HasChecklist)
{
    public static CoachFeedState Empty { get; } = new([], null, null, [], new CoachNudges(CoachFeed.Topics[0], false), [], null, false, null, false);
}

/// <summary>The checklist topics, the points of each, and how a frame changes the feed.</summary>
public static class CoachFeed
{
    /// <summary>At most this many transcript lines are kept; older ones drop off the top.</summary>
    public const int MaxLines = 200;

    /// <summary>Checklist topics, in menu order; the first is the default.</summary>
    public static IReadOnlyList<string> Topics { get; } = ["general", "booking", "delivery", "complaint"];

    private static readonly Dictionary<string, string[]> Points = new()
    {
        ["general"] = ["greeting", "name", "need", "phone", "goodbye"],
        ["booking"] = ["greeting", "date", "time", "party", "name", "phone", "confirm"],
        ["delivery"] = ["greeting", "address", "order", "phone", "payment", "eta"],
        ["complaint"] = ["greeting", "listen", "apology", "solution", "phone", "followup"],
    };

    /// <summary>The point ids of a topic; an unknown topic has the general points.</summary>
    public static IReadOnlyList<string> PointsOf(string topic) => Points.TryGetValue(topic, out var p) ? p : Points["general"];

    /// <summary>The feed after a frame. Frames the feed does not show (tips, work, signals) leave it as it is.</summary>
    public static CoachFeedState Apply(CoachFeedState s, CoachFrame f)
    {
        switch (f)
        {
            case CoachFrame.Transcript t when t.Line.Partial:
                // Only the guest's words are shown while still being recognized.
                return s with { Partial = t.Line.Text.Length == 0 ? null : t.Line.Text };
            case CoachFrame.Transcript t:
                var lines = s.Lines.Count >= MaxLines ? s.Lines.Skip(s.Lines.Count - MaxLines + 1) : s.Lines;
                return s with
                {
                    Lines = [.. lines, t.Line],
                    Partial = t.Line.Speaker == "guest" ? null : s.Partial,
                };
            case CoachFrame.Checklist c:
                var topic = s.Nudges.Pinned || c.Topic is null || !Topics.Contains(c.Topic) ? s.Nudges.Active : c.Topic;
                // Points the user ticked by hand stay ticked; the assistant can only add ticks.
                var done = s.Items.Where(i => i.Done).Select(i => i.Id).ToHashSet();
                foreach (var i in c.Items.Where(i => i.Done)) done.Add(i.Id);
                var ids = c.Items.Select(i => i.Id).Concat(s.Items.Select(i => i.Id)).Distinct();
                return s with
                {
                    Items = [.. ids.Select(id => new CoachChecklistItem(id, done.Contains(id)))],
                    Nudges = s.Nudges with { Active = topic },
                    HasChecklist = true,
                };
            case CoachFrame.Alert a:
                return s with { Alerts = [.. s.Alerts.Where(x => x.Kind != a.Item.Kind), a.Item] };
            case CoachFrame.Guest g:
                return s with { GuestCard = g.Card };
            case CoachFrame.Paused p:
                return s with { Paused = p.On, PausedReason = p.On ? p.Reason : null, Partial = p.On ? null : s.Partial };
            case CoachFrame.Catchup c:
                return s with { Catchup = c.Text.Length == 0 ? null : new CoachCatchup(c.Text) };
            case CoachFrame.Ended:
                return s with { Partial = null, Paused = false, PausedReason = null };
            default:
                return s;
        }
    }

    /// <summary>The feed with a point ticked or unticked by hand.</summary>
    public static CoachFeedState Tick(CoachFeedState s, string id, bool done) => s with
    {
        Items = s.Items.Any(i => i.Id == id)
            ? [.. s.Items.Select(i => i.Id == id ? i with { Done = done } : i)]
            : [.. s.Items, new CoachChecklistItem(id, done)],
        HasChecklist = true,
    };

    /// <summary>The feed with a topic pinned by the user.</summary>
    public static CoachFeedState Pin(CoachFeedState s, string topic) =>
        Topics.Contains(topic) ? s with { Nudges = new CoachNudges(topic, true), HasChecklist = true } : s;
}

/// <summary>The tips of the call coach: the call it follows, the cards (newest first), whether they are still a first guess, the guest's last words.</summary>
public sealed record CoachTips(string? CallId, IReadOnlyList<CoachCard> CardList, bool Preliminary, string? LastGuest)
{
    public static CoachTips None { get; } = new(null, [], false, null);

    /// <summary>At most this many tips are kept.</summary>
    public const int MaxCards = 8;

    public CoachTips Apply(CoachFrame f) => f switch
    {
        CoachFrame.Tip t => this with
        {
            CallId = t.CallId ?? CallId,
            CardList = [.. new[] { t.Card }.Concat(CardList.Where(c => c.Id != t.Card.Id)).Take(MaxCards)],
            Preliminary = t.Preliminary,
        },
        CoachFrame.Said s => this with { CallId = s.CallId ?? CallId, LastGuest = s.Text.Length == 0 ? null : s.Text },
        CoachFrame.Work w => this with { CallId = w.CallId ?? CallId },
        CoachFrame.Ended => this with { Preliminary = false },
        _ => this,
    };
}

/// <summary>A knowledge base the coach can draw tips from; <see cref="Main"/> is the place's main one.</summary>
public sealed record CoachBase(string Id, string Name, bool Main);

/// <summary>Who took on the call's follow-up work: this user (<see cref="Mine"/>), someone else (<see cref="TakenBy"/>), or nobody; and a claim in flight or failed.</summary>
public sealed record CoachWork(bool Mine, string? TakenBy, bool Busy, bool Failed)
{
    public static CoachWork Nobody { get; } = new(false, null, false, false);
}

/// <summary>A tip search: running, failed, or its result (null before the first search).</summary>
public sealed record CoachSearch(bool Busy, bool Failed, IReadOnlyList<CoachCard>? Cards)
{
    public static CoachSearch None { get; } = new(false, false, null);
}
