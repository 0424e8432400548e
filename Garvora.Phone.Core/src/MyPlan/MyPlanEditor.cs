using System.Text.Json.Nodes;
using Garvora.Phone.Api;

namespace Garvora.Phone.MyPlan;

/// <summary>The two sides of the ring plan: calls that reach the user through groups, and calls to the user's own number.</summary>
public enum MyPlanSide { Personal, Direct }

/// <summary>What keeps a plan from being saved: no phone rings, or a paid connection rings without a paid tariff.</summary>
public enum MyPlanProblem { Empty, Paid }

/// <summary>A row of the plan grid: the connection, whether it is on, and whether ringing it costs money.</summary>
public sealed record MyPlanConnection(string Id, bool Enabled, bool Paid);

/// <summary>One side's grid: the number of slots and, per connection, its mask ('1' rings in that slot).</summary>
public sealed record MyPlanGrid(int Slots, IReadOnlyDictionary<string, string> Masks)
{
    internal bool Same(MyPlanGrid other) =>
        Slots == other.Slots && Masks.Count == other.Masks.Count && Masks.All(m => other.Masks.GetValueOrDefault(m.Key) == m.Value);
}

/// <summary>
/// The plan being edited: the server's document it started from, the rows, slot length and the
/// longest plan, whether direct calls follow the group side, both grids, and the state it started in.
/// </summary>
public sealed record MyPlanDraft(
    PhoneRingPlanDoc Server,
    IReadOnlyList<MyPlanConnection> Connections,
    int SlotSec,
    int MaxSlots,
    bool DirectFollows,
    MyPlanGrid Personal,
    MyPlanGrid Direct,
    (bool Follows, MyPlanGrid Personal, MyPlanGrid Direct) Start);

/// <summary>The result of a cell tap: the draft after it, whether anything changed, and whether a paid cell was refused.</summary>
public sealed record MyPlanToggle(MyPlanDraft Draft, bool Changed, bool Denied);

/// <summary>Which variant of a side the administrator runs now: unknown, the main one (null id), or a named or numbered one.</summary>
public sealed record MyPlanVariants(bool NowUnknown, string? NowId, string? NowName, int NowIndex);

/// <summary>The plan to save (<c>PUT …/my/plan</c>): the revision it was edited from, the grids, and the direct flag; no direct grid while it follows.</summary>
public sealed record MyPlanRequest(long Rev, int SlotSec, MyPlanGrid Personal, MyPlanGrid? Direct, bool DirectFollows)
{
    public JsonObject Body() => new()
    {
        ["rev"] = Rev, ["slotSec"] = SlotSec, ["directFollows"] = DirectFollows,
        ["personal"] = Json(Personal), ["direct"] = Direct is null ? null : Json(Direct),
    };

    private static JsonObject Json(MyPlanGrid g) => new()
    {
        ["slots"] = g.Slots,
        ["masks"] = new JsonObject(g.Masks.Select(m => KeyValuePair.Create(m.Key, (JsonNode?)JsonValue.Create(m.Value)))),
    };
}

/// <summary>Edits of the ring plan grid; every edit returns a new draft.</summary>
public static class MyPlanEditor
{
    /// <summary>Slots of a plan made from nothing.</summary>
    private const int NewPlanSlots = 6;

    /// <summary>
    /// The draft of the user's plan. Without a personal plan, one is proposed: every enabled
    /// connection that costs nothing rings for the first slots. The direct side starts as the
    /// server's, else as the personal one.
    /// </summary>
    public static MyPlanDraft Draft(PhoneMyConnections source, string? thisConnectionId)
    {
        var server = source.Plan ?? new PhoneRingPlanDoc();
        var rows = source.List.Select(c => new MyPlanConnection(c.Id, c.Enabled, c.Paid))
            .OrderByDescending(c => c.Id == thisConnectionId).ToList();
        var personal = server.Personal is { } p
            ? Fit(rows, p.Slots > 0 ? Math.Min(p.Slots, server.MaxSlots) : NewPlanSlots, p.Masks)
            : Fit(rows, Math.Min(NewPlanSlots, server.MaxSlots),
                rows.Where(c => c.Enabled && !c.Paid).ToDictionary(c => c.Id, _ => new string('1', server.MaxSlots)));
        var direct = server.Direct is { } d ? Fit(rows, d.Slots > 0 ? Math.Min(d.Slots, server.MaxSlots) : personal.Slots, d.Masks) : personal;
        var follows = server.DirectFollows || server.DirectLocked;
        return new MyPlanDraft(server, rows, server.SlotSec, server.MaxSlots, follows, personal, direct, (follows, personal, direct));
    }

    public static bool DirectLocked(MyPlanDraft d) => d.Server.DirectLocked;

    /// <summary>Direct calls follow the group side; a locked side always follows.</summary>
    public static MyPlanDraft SetDirectFollows(MyPlanDraft d, bool on) => d with { DirectFollows = on || DirectLocked(d) };

    /// <summary>Anything differs from where the edit started.</summary>
    public static bool Dirty(MyPlanDraft d) =>
        d.DirectFollows != d.Start.Follows || !d.Personal.Same(d.Start.Personal) || !d.DirectFollows && !d.Direct.Same(d.Start.Direct);

    public static MyPlanRequest Request(MyPlanDraft d) =>
        new(d.Server.Rev, d.SlotSec, d.Personal, d.DirectFollows ? null : d.Direct, d.DirectFollows);

    /// <summary>The grid a side shows; the direct side shows the group side while it follows it.</summary>
    public static MyPlanGrid View(MyPlanDraft d, MyPlanSide side) =>
        side == MyPlanSide.Direct && !d.DirectFollows ? d.Direct : d.Personal;

    /// <summary>The administrator's variants of a side and the one running; null when the side has none.</summary>
    public static MyPlanVariants? VariantsInfo(PhoneRingPlanDoc server, MyPlanSide side)
    {
        var s = side == MyPlanSide.Direct ? server.Direct : server.Personal;
        if (s is not { Variants.Count: > 0 }) return null;
        var index = s.Variants.Select((v, i) => (v, i)).FirstOrDefault(x => x.v.Id == s.VariantNow);
        return new MyPlanVariants(!s.VariantNowKnown, s.VariantNow, index.v?.Name, index.v is null ? 0 : index.i);
    }

    /// <summary>What blocks a save, per side edited: no enabled connection rings, or a paid one rings without a paid tariff.</summary>
    public static IReadOnlyList<(MyPlanSide Side, MyPlanProblem Problem)> Problems(MyPlanDraft d)
    {
        var list = new List<(MyPlanSide, MyPlanProblem)>();
        foreach (var (side, grid) in d.DirectFollows ? [(MyPlanSide.Personal, d.Personal)] : new[] { (MyPlanSide.Personal, d.Personal), (MyPlanSide.Direct, d.Direct) })
        {
            if (!d.Connections.Any(c => c.Enabled && grid.Masks.GetValueOrDefault(c.Id)?.Contains('1') == true))
                list.Add((side, MyPlanProblem.Empty));
            if (!d.Server.PaidAllowed && d.Connections.Any(c => c.Paid && grid.Masks.GetValueOrDefault(c.Id)?.Contains('1') == true))
                list.Add((side, MyPlanProblem.Paid));
        }
        return list;
    }

    /// <summary>The stretches a mask rings, in seconds from the start: "0110" with 5 s slots is (5, 10).</summary>
    public static IReadOnlyList<(long From, long Length)> Runs(string mask, int slotSec)
    {
        var runs = new List<(long, long)>();
        for (var k = 0; k < mask.Length; k++)
        {
            if (mask[k] != '1') continue;
            var start = k;
            while (k + 1 < mask.Length && mask[k + 1] == '1') k++;
            runs.Add((start * (long)slotSec, (k - start + 1) * (long)slotSec));
        }
        return runs;
    }

    public static bool IsPaid(MyPlanConnection c) => c.Paid;

    /// <summary>A cell may be turned on unless its connection costs money and the tariff does not allow it.</summary>
    public static bool CellAllowed(MyPlanDraft d, MyPlanSide side, string connectionId, int slot) =>
        d.Server.PaidAllowed || d.Connections.FirstOrDefault(c => c.Id == connectionId) is not { Paid: true };

    /// <summary>Flips one cell of a side; turning on a cell that is not allowed is refused.</summary>
    public static MyPlanToggle Toggle(MyPlanDraft d, MyPlanSide side, string connectionId, int slot)
    {
        var grid = View(d, side);
        if (slot < 0 || slot >= grid.Slots || d.Connections.All(c => c.Id != connectionId)) return new(d, false, false);
        var mask = (grid.Masks.GetValueOrDefault(connectionId) ?? "").PadRight(grid.Slots, '0').ToCharArray();
        if (mask[slot] != '1' && !CellAllowed(d, side, connectionId, slot)) return new(d, false, true);
        mask[slot] = mask[slot] == '1' ? '0' : '1';
        var masks = grid.Masks.ToDictionary();
        masks[connectionId] = new string(mask);
        return new(With(d, side, grid with { Masks = masks }), true, false);
    }

    /// <summary>Makes a side one to <see cref="MyPlanDraft.MaxSlots"/> slots long; masks are cut or padded silent.</summary>
    public static MyPlanDraft SetSlots(MyPlanDraft d, MyPlanSide side, int slots)
    {
        var grid = View(d, side);
        var n = Math.Clamp(slots, 1, d.MaxSlots);
        return With(d, side, new MyPlanGrid(n, grid.Masks.ToDictionary(m => m.Key, m => Cut(m.Value, n))));
    }

    private static MyPlanDraft With(MyPlanDraft d, MyPlanSide side, MyPlanGrid grid) =>
        side == MyPlanSide.Direct && !d.DirectFollows ? d with { Direct = grid } : d with { Personal = grid };

    /// <summary>A grid with a mask of exactly <paramref name="slots"/> for every row.</summary>
    private static MyPlanGrid Fit(IReadOnlyList<MyPlanConnection> rows, int slots, IReadOnlyDictionary<string, string> masks) =>
        new(slots, rows.ToDictionary(c => c.Id, c => Cut(masks.GetValueOrDefault(c.Id) ?? "", slots)));

    private static string Cut(string mask, int slots) => mask.Length >= slots ? mask[..slots] : mask.PadRight(slots, '0');
}
