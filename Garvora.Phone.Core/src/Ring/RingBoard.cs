using System.Text.Json;
using Garvora.Phone.Api;
using Garvora.Phone.Board;

namespace Garvora.Phone.Ring;

/// <summary>How a person stands in a call's ring plan: not due, ringing, to be judged soon (rules decide), due to ring, skipped with a reason, rang without answer, answered, never rang. Taken, Skipped and Unchecked are other names of Answered, Declined and Judging.</summary>
public enum GridRowStatus { Free, Ringing, Judging, ChecksOut, Declined, Done, Answered, NotRang, Taken = Answered, Skipped = Declined, Unchecked = Judging }

/// <summary>Why a person is skipped.</summary>
public enum GridReason { Busy, Dnd, Paused, Offline, Offtime, OtherCall }

/// <summary>One time slot of a person's row: no plan, out of the week, office hours, a break, a lost shift, the main slot.</summary>
public enum GridCell { Empty, Week, Office, Break, LosedShift, Major }

/// <summary>Who a call rings: only me, one extension, everyone of a group at once, or a group by plan.</summary>
public enum GridKind { ToMe, ToExtension, ToGroupAll, ToGroup }

/// <summary>What takes the call when nobody answers ("voicemail" or "ai") and after how many seconds.</summary>
public sealed record GridFallback(string Kind, int AtSec);

/// <summary>A person in a call's ring plan with their state and time slots.</summary>
public sealed record GridRow(string Extension, string Name, bool Me, GridRowStatus Status, GridReason? Reason,
    int? SoonInSec, int? RunLeftSec, IReadOnlyList<GridCell> CellList);

/// <summary>A call's ring plan as the sheet draws it.</summary>
public sealed record RingGridView(string Key, int Index, GridKind Kind, string? GroupName, long? WaitMs, int? QueuePosition,
    bool Queue, long? QueueWaitMs, bool Answered, string? AnsweredBy, string? HandedTo, GridFallback? Fallback,
    IReadOnlyList<GridRow> RowList, int Slots, int SlotSec, double? CursorSec);

/// <summary>The few rows shown in the incoming window, how many more there are, and the fallback.</summary>
public sealed record GridCompact(IReadOnlyList<GridRow> Rows, int More, GridFallback? Fallback);

/// <summary>A "ringing now" strip line: the call's group, whether someone answered (and who), whether it rings me, who else, the queue, how long.</summary>
public sealed record RingStrip(string Key, string? GroupName, bool Answered, string? AnsweredBy, bool IncludesMe,
    IReadOnlyList<string> Names, bool Queue, long? ElapsedMs);

/// <summary>Who else a call rings, as the incoming window says it.</summary>
public sealed record IncomingRingView(string? GroupName, bool Answered, string? AnsweredBy, bool OnlyMe, IReadOnlyList<string> OthersList);

/// <summary>The grid of the incoming call: this phone's view of it, and whether it is still on its way.</summary>
public sealed record IncomingGrid(RingGridView? Mine, bool Pending);

/// <summary>The board's facts about a ringing call: when it started (ISO), and who last talked with the caller.</summary>
public sealed record PhoneRingingBlock(string? StartedAt, string? LastAgent, string? LastAgentName);

/// <summary>This user's own call on the board: its key, and the AI secretary's summary when one took it first.</summary>
public sealed record RingMyCall(string Key, string? CallId, string? Summary);

/// <summary>One call of the board as the server sent it.</summary>
public sealed record RingBoardCall(string Key, string? CallId, bool Mine, long StartedAtMs, RingGridView Grid, bool Recording,
    string? TransferredBy, string? TransferNote, PhoneRingingBlock Block, string? Summary, IReadOnlyList<string> RingingAt);

/// <summary>
/// The ring board of the place (<c>GET /v1/phone/ring-board?owner=&amp;location=</c>): every call
/// ringing there, who it rings and how it ended. The hub loads it (<see cref="LoadAsync"/>) and
/// the screens ask it by call id and ring key.
/// </summary>
public sealed class RingBoard
{
    private IReadOnlyList<RingBoardCall> _calls = [];
    private IReadOnlyDictionary<string, string> _names = new Dictionary<string, string>();
    private long _serverAt, _localAt;

    public event Action? Changed;

    /// <summary>The user's extensions at the place.</summary>
    public IReadOnlySet<string> MyExtensions { get; private set; } = new HashSet<string>();

    /// <summary>The server's clock now (Unix ms), from its last answer.</summary>
    public long NowServer => _serverAt == 0 ? Now : _serverAt + (Now - _localAt);
    public long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Keys of the calls ringing this user now, oldest first.</summary>
    public IReadOnlyList<(string Key, long StartedAtMs)> Ringing =>
        [.. _calls.Where(c => c.Mine && !c.Grid.Answered && c.Grid.HandedTo is null).OrderBy(c => c.StartedAtMs).Select(c => (c.Key, c.StartedAtMs))];

    /// <summary>This user's calls on the board.</summary>
    public IReadOnlyList<RingMyCall> MyCalls => [.. _calls.Where(c => c.Mine).Select(c => new RingMyCall(c.Key, c.CallId, c.Summary))];

    /// <summary>Names an extension by the board's directory.</summary>
    public Func<string, string?> AnsweredByDisplay => NameOf;

    public string? NameOf(string extension) => _names.GetValueOrDefault(extension);

    public async Task LoadAsync(PhoneApi api, string owner, string location, CancellationToken ct)
    {
        Apply(await api.CallAsync(HttpMethod.Get,
            $"/v1/phone/ring-board?owner={Uri.EscapeDataString(owner)}&location={Uri.EscapeDataString(location)}", null, ct));
    }

    /// <summary>Takes a board answer.</summary>
    public void Apply(JsonElement e)
    {
        _serverAt = e.TryGetProperty("now", out var now) && now.TryGetInt64(out var n) ? n : Now;
        _localAt = Now;
        MyExtensions = Strings(e, "me").ToHashSet(StringComparer.Ordinal);
        _names = e.TryGetProperty("names", out var names) && names.ValueKind == JsonValueKind.Object
            ? names.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? p.Name) : new Dictionary<string, string>();
        var calls = e.TryGetProperty("calls", out var arr) && arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray().ToList() : [];
        _calls = [.. calls.Select((c, i) => Call(c, i + 1, _serverAt))];
        Changed?.Invoke();
    }

    /// <summary>The board calls, this user's only when <paramref name="mine"/>.</summary>
    public IReadOnlyList<RingGridView> Calls(bool mine) => [.. _calls.Where(c => !mine || c.Mine).Select(c => c.Grid)];

    public IReadOnlyList<RingStrip> Strips(bool mine) => [.. _calls.Where(c => (!mine || c.Mine) && c.Grid.HandedTo is null)
        .Select(c => new RingStrip(c.Key, c.Grid.GroupName, c.Grid.Answered, Display(c.Grid.AnsweredBy), c.Mine,
            [.. c.RingingAt.Where(x => !MyExtensions.Contains(x)).Select(x => NameOf(x) ?? x)], c.Grid.Queue,
            NowServer - c.StartedAtMs))];

    /// <summary>The board key of an engine call: by its ring key, else by its PBX call id.</summary>
    public string? KeyOf(string callId, string? ringKey) => Find(callId, ringKey)?.Key;

    public RingMyCall? MyCallOf(string callId, string? ringKey) =>
        Find(callId, ringKey) is { Mine: true } c ? new RingMyCall(c.Key, c.CallId, c.Summary) : null;

    public IncomingRingView? Incoming(string callId, string? ringKey)
    {
        if (Find(callId, ringKey) is not { } c) return null;
        var others = c.RingingAt.Where(x => !MyExtensions.Contains(x)).Select(x => NameOf(x) ?? x).ToList();
        return new IncomingRingView(c.Grid.GroupName, c.Grid.Answered, Display(c.Grid.AnsweredBy), others.Count == 0, others);
    }

    /// <summary>
    /// The grid of a ringing call; while the board has not got it yet (a group call that started
    /// under 5 s ago) it is pending.
    /// </summary>
    public IncomingGrid? IncomingGridOf(string callId, string? ringKey, string? kind, bool hasGroup, long? ringingSince)
    {
        if (Find(callId, ringKey) is { } c) return new IncomingGrid(c.Grid, false);
        var young = ringingSince is { } since && Now - since < 5000;
        return hasGroup || kind == "distributed" ? new IncomingGrid(null, young) : null;
    }

    public bool Recording(string callId, string? ringKey) => Find(callId, ringKey)?.Recording == true;

    public PhoneRingingBlock? BlockOf(string callId, string? ringKey) => Find(callId, ringKey)?.Block;

    public string? TransferredByOf(string callId, string? ringKey) => Find(callId, ringKey)?.TransferredBy;

    public string? TransferNoteOf(string callId, string? ringKey) => Find(callId, ringKey)?.TransferNote;

    /// <summary>
    /// Starts watching how an unanswered call ended on the board; null when the board does not
    /// know the call (then there is nothing to show).
    /// </summary>
    public RingOutcomeWatch? BeginOutcome(string callId, string? ringKey, bool answeredHere, bool answeredElsewhere)
    {
        if (answeredHere || KeyOf(callId, ringKey) is not { } key) return null;
        return new RingOutcomeWatch(this, key, Now, answeredElsewhere);
    }

    internal RingGridView? GridByKey(string key) => _calls.FirstOrDefault(c => c.Key == key)?.Grid;

    private string? Display(string? ext) => ext is null ? null : NameOf(ext) ?? ext;

    private RingBoardCall? Find(string callId, string? ringKey) =>
        _calls.FirstOrDefault(c => ringKey is not null && c.Key == ringKey) ?? _calls.FirstOrDefault(c => c.CallId == callId || c.CallId == ringKey);

    private static RingBoardCall Call(JsonElement c, int index, long now)
    {
        var key = Str(c, "key") ?? index.ToString();
        var started = Long(c, "startedAt") ?? now;
        var rows = c.TryGetProperty("rows", out var rs) && rs.ValueKind == JsonValueKind.Array
            ? rs.EnumerateArray().Select(r => new GridRow(Str(r, "extension") ?? "", Str(r, "name") ?? Str(r, "extension") ?? "",
                Bool(r, "me"), Enum.TryParse<GridRowStatus>(Str(r, "status"), true, out var st) ? st : GridRowStatus.Free,
                Enum.TryParse<GridReason>(Str(r, "reason"), true, out var why) ? why : null,
                (int?)Long(r, "soonInSec"), (int?)Long(r, "runLeftSec"),
                r.TryGetProperty("cells", out var cs) && cs.ValueKind == JsonValueKind.Array
                    ? [.. cs.EnumerateArray().Select(x => x.TryGetInt32(out var v) && Enum.IsDefined((GridCell)v) ? (GridCell)v : GridCell.Empty)] : [])).ToList()
            : [];
        var fallback = c.TryGetProperty("fallback", out var fb) && fb.ValueKind == JsonValueKind.Object
            ? new GridFallback(Str(fb, "kind") ?? "voicemail", (int)(Long(fb, "atSec") ?? 0)) : null;
        var grid = new RingGridView(key, index,
            Str(c, "kind") switch { "toMe" => GridKind.ToMe, "toExtension" => GridKind.ToExtension, "toGroupAll" => GridKind.ToGroupAll, _ => GridKind.ToGroup },
            Str(c, "group"), now - started, (int?)Long(c, "queuePosition"), Bool(c, "queue"), Long(c, "queueWaitMs"),
            Bool(c, "answered"), Str(c, "answeredBy"), Str(c, "handedTo"), fallback, rows,
            (int)(Long(c, "slots") ?? rows.Select(r => r.CellList.Count).DefaultIfEmpty(0).Max()), (int)(Long(c, "slotSec") ?? 15),
            c.TryGetProperty("cursorSec", out var cur) && cur.TryGetDouble(out var cd) ? cd : (now - started) / 1000.0);
        return new RingBoardCall(key, Str(c, "callId"), Bool(c, "mine"), started, grid, Bool(c, "recording"),
            Str(c, "transferredBy"), Str(c, "transferNote"),
            new PhoneRingingBlock(DateTimeOffset.FromUnixTimeMilliseconds(started).ToString("O"), Str(c, "lastAgent"), Str(c, "lastAgentName")),
            c.TryGetProperty("secretary", out var sec) && sec.ValueKind == JsonValueKind.Object ? Str(sec, "summary") : null,
            Strings(c, "ringing"));
    }

    private static IReadOnlyList<string> Strings(JsonElement e, string n) =>
        e.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array ? [.. a.EnumerateArray().Select(x => x.GetString()).OfType<string>()] : [];
    private static string? Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static long? Long(JsonElement e, string n) => BoardJson.L(e, n);
    private static bool Bool(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
}
