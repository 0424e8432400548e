using System.Text.Json;

namespace Garvora.Phone.Coach;

/// <summary>A tip of the call coach: its id, title and answer.</summary>
public sealed record CoachCard(string Id, string? Title, string Answer);

/// <summary>A transcript line: who said it ("me", "guest") and what; partial while still being recognized.</summary>
public sealed record CoachFeedLine(string Speaker, string Text, bool Partial = false);

/// <summary>What the assistant knows about the guest: known, name, orders, a reservation, an open callback.</summary>
public sealed record CoachGuestCard(bool Known, string? Name, int? OrdersCount, string? ReservationStart, int? PartySize, bool OpenCallback);

/// <summary>A checklist point of the call: its id and whether it was covered.</summary>
public sealed record CoachChecklistItem(string Id, bool Done);

/// <summary>A warning the assistant raised during the call.</summary>
public sealed record CoachAlert(string Kind, string Text, string? Detail);

/// <summary>
/// One frame of the assist channel (socket or PBX channel), for a call: a transcript line, a tip, the
/// guest card, the checklist, an alert, a pause, the catch-up summary, the last guest phrase, who
/// took the call's work, the call's end; and the task and translate signals passed on as they came.
/// </summary>
public abstract record CoachFrame(string? CallId, long Seq)
{
    public sealed record Transcript(string? CallId, long Seq, CoachFeedLine Line) : CoachFrame(CallId, Seq);
    public sealed record Tip(string? CallId, long Seq, CoachCard Card, bool Preliminary) : CoachFrame(CallId, Seq);
    public sealed record Guest(string? CallId, long Seq, CoachGuestCard Card) : CoachFrame(CallId, Seq);
    public sealed record Checklist(string? CallId, long Seq, IReadOnlyList<CoachChecklistItem> Items, string? Topic) : CoachFrame(CallId, Seq);
    public sealed record Alert(string? CallId, long Seq, CoachAlert Item) : CoachFrame(CallId, Seq);
    public sealed record Paused(string? CallId, long Seq, bool On, string? Reason) : CoachFrame(CallId, Seq);
    public sealed record Catchup(string? CallId, long Seq, string Text) : CoachFrame(CallId, Seq);
    public sealed record Said(string? CallId, long Seq, string Text) : CoachFrame(CallId, Seq);
    public sealed record Work(string? CallId, long Seq, string? TakenBy, bool Mine) : CoachFrame(CallId, Seq);
    public sealed record Ended(string? CallId, long Seq) : CoachFrame(CallId, Seq);
    public sealed record TaskSignal(JsonElement Raw) : CoachFrame(null, 0);
    public sealed record TranslateSignal(JsonElement Raw) : CoachFrame(null, 0);

    /// <summary>The frame of a channel message <c>{"type":..,"callId":..,"seq":..,…}</c>; null for a type this app does not know.</summary>
    public static CoachFrame? Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        string? S(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        bool B(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        int? I(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.TryGetInt32(out var i) ? i : null;
        var type = S(e, "type") ?? "";
        var call = S(e, "callId");
        var seq = e.TryGetProperty("seq", out var sq) && sq.TryGetInt64(out var s) ? s : 0;
        if (type.StartsWith("task", StringComparison.Ordinal)) return new TaskSignal(e);
        return type switch
        {
            "translate" => new TranslateSignal(e),
            "transcript" => new Transcript(call, seq, new CoachFeedLine(S(e, "speaker") ?? "guest", S(e, "text") ?? "", B(e, "partial"))),
            "tip" => new Tip(call, seq, new CoachCard(S(e, "id") ?? seq.ToString(), S(e, "title"), S(e, "answer") ?? ""), B(e, "preliminary")),
            "guest" => new Guest(call, seq, new CoachGuestCard(B(e, "known"), S(e, "name"), I(e, "orders"), S(e, "reservationStart"), I(e, "partySize"), B(e, "openCallback"))),
            "checklist" => new Checklist(call, seq, e.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
                ? [.. items.EnumerateArray().Select(i => new CoachChecklistItem(S(i, "id") ?? "", B(i, "done")))] : [], S(e, "topic")),
            "alert" => new Alert(call, seq, new CoachAlert(S(e, "kind") ?? "other", S(e, "text") ?? "", S(e, "detail"))),
            "paused" => new Paused(call, seq, B(e, "paused"), S(e, "reason")),
            "catchup" => new Catchup(call, seq, S(e, "text") ?? ""),
            "said" => new Said(call, seq, S(e, "text") ?? ""),
            "work" => new Work(call, seq, S(e, "takenBy"), B(e, "mine")),
            "ended" => new Ended(call, seq),
            _ => null,
        };
    }
}

/// <summary>Lets each frame through once when it comes over both the socket and the PBX channel.</summary>
public sealed class CoachMerge
{
    private readonly HashSet<(string?, long, string)> _seen = [];

    /// <summary>True the first time a frame (by call, sequence number and kind) is seen; frames without a number always pass.</summary>
    public bool Accept(CoachFrame f) => f.Seq == 0 || _seen.Add((f.CallId, f.Seq, f.GetType().Name));
}

/// <summary>
/// A coach call's transcript as a supervisor's console shows it: lines, tips, whether the call
/// ended. Each frame makes a new one.
/// </summary>
public sealed record SupervisorCoachTranscript(string CallId, IReadOnlyList<CoachFeedLine>? LineList, IReadOnlyList<CoachCard>? CardList, bool Ended)
{
    public IReadOnlyList<CoachFeedLine> Lines => LineList ?? [];
    public IReadOnlyList<CoachCard> Cards => CardList ?? [];

    public SupervisorCoachTranscript Apply(CoachFrame f) => f switch
    {
        CoachFrame.Transcript t => this with { LineList = [.. Lines.Where(l => !l.Partial || l.Speaker != t.Line.Speaker), t.Line] },
        CoachFrame.Tip tip => this with { CardList = [.. Cards.Where(c => c.Id != tip.Card.Id), tip.Card] },
        CoachFrame.Ended => this with { Ended = true },
        _ => this,
    };
}
