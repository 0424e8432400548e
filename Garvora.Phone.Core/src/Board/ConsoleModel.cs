/*
 * Builds the board console's screen and runs its commands. ConsoleModel.Screen takes the latest
 * BoardView and the command statuses and produces the phase, staleness, call cards, operator tiles
 * and queue cards. Every button carries its command and that command's current status.
 * ConsoleCommandCenter owns those statuses, keyed by ConsoleCommand.Key. PerformAsync records
 * Sending, runs the injected sender and stores the result. Observe promotes Accepted to Applied
 * once a board shows the effect, and Tick expires old entries. Send posts to the cloud and, when
 * offline, can use the PA channel instead.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Board;

/// <summary>The place a console command acts on.</summary>
public sealed record ConsolePlace(string OwnerId, string LocationId);

/// <summary>A board command: its status key (one per thing it changes), the op and its arguments.</summary>
public abstract record ConsoleCommand
{
    /// <summary>
    /// Key names the thing changed, not the request. Pause on and Pause off for extension 101 both
    /// use "pause.101", so a new status replaces the old one.
    /// </summary>
    public abstract string Key { get; }
    public abstract string Op { get; }
    public abstract JsonObject Args();

    public sealed record Pause(string Extension, bool On, string? Reason = null) : ConsoleCommand
    {
        public override string Key => "pause." + Extension;
        public override string Op => "agent.pause";
        public override JsonObject Args() => new() { ["extension"] = Extension, ["on"] = On, ["reason"] = Reason };
    }

    public sealed record Ready(string Extension) : ConsoleCommand
    {
        public override string Key => "ready." + Extension;
        public override string Op => "agent.ready";
        public override JsonObject Args() => new() { ["extension"] = Extension };
    }

    public sealed record Dnd(string Extension, bool On) : ConsoleCommand
    {
        public override string Key => "dnd." + Extension;
        public override string Op => "agent.dnd";
        public override JsonObject Args() => new() { ["extension"] = Extension, ["on"] = On };
    }

    /// <summary>Calls the reserve staff into a queue (all queues when none is named).</summary>
    public sealed record Reserve(string? QueueExt) : ConsoleCommand
    {
        /// <summary>
        /// With no queue, the key is "reserve.all" and "queue" is sent as JSON null.
        /// </summary>
        public override string Key => "reserve." + (QueueExt ?? "all");
        public override string Op => "queue.reserve";
        public override JsonObject Args() => new() { ["queue"] = QueueExt };
    }

    public sealed record Coach(string CallId, bool On) : ConsoleCommand
    {
        public override string Key => "coach." + CallId;
        public override string Op => "call.coach";
        public override JsonObject Args() => new() { ["callId"] = CallId, ["on"] = On };
    }
}

/// <summary>What a command's sender got back.</summary>
public sealed record ConsoleSendResult(PhoneSsCommandState State, string? FailureKey, bool Revoked)
{
    /// <summary>
    /// Only these three codes set Revoked. A null code, which stands for an unexpected exception,
    /// fails without revoking.
    /// </summary>
    public static ConsoleSendResult Failed(string? code) =>
        new(PhoneSsCommandState.Failed, PhoneSelfServeModel.ErrorKey(code), code is "scope_forbidden" or "auth_required" or "session_expired");
}

/// <summary>Where a command stands, and when it was sent ("14:05:09").</summary>
public sealed record ConsoleCommandStatus(ConsoleCommand Command, PhoneSsCommandState State, string? FailureKey, string? Sent, long AtMs);

/// <summary>The console's console screen: its phase and every card.</summary>
public enum ConsolePhase { Idle, NoData, Live, Denied }

/// <summary>What a call's action is.</summary>
public enum ConsoleCallActionKind { Transcript, CoachOn, CoachOff }

/// <summary>
/// Transcript actions carry no command, while coach actions carry the command that flips coaching.
/// </summary>
public sealed record ConsoleCallAction(ConsoleCallActionKind Kind, ConsoleCommand? Command, bool Enabled, string? ReasonKey,
    ConsoleCommandStatus? Status);

public sealed record ConsoleCallQuality(string LabelKey, WallTone Tone);

public sealed record ConsoleCallCard(string Id, string From, string To, ConsoleCallQuality? Quality, IReadOnlyList<string> RingingAt,
    string? Line, string? QueueName, bool Waiting, int? WaitSec, WallTone WaitTone, int? TalkSec, IReadOnlyList<ConsoleCallAction> Actions);

/// <summary>A command button of an operator tile or a queue.</summary>
public sealed record ConsoleActionItem(string Id, PhoneSsOperatorAction? Action, bool IsOn, bool Enabled, string? ReasonKey,
    ConsoleCommand Command, ConsoleCommandStatus? Status);

public sealed record ConsoleOperatorStatus(WallTone Tone, string LabelKey, string? Reason);

public sealed record ConsoleOperatorTile(string Name, string Extension, ConsoleOperatorStatus Status, IReadOnlyList<ConsoleActionItem> Actions,
    bool IsMe);

public sealed record ConsoleQueueCard(string Id, WallQueueView Queue, ConsoleActionItem? Reserve);

public sealed record ConsoleScreenModel(ConsolePhase Phase, string? ErrorKey, bool Stale, long? AgeSec, bool ReadOnly,
    IReadOnlyList<WallTileView>? Summary, ConsoleActionItem? Reserve, IReadOnlyList<ConsoleCallCard>? Calls,
    IReadOnlyList<ConsoleOperatorTile>? Operators, IReadOnlyList<ConsoleOperatorTile>? MoreOperators,
    IReadOnlyList<ConsoleQueueCard>? Queues, IReadOnlyList<BoardPauseReason>? PauseReasons, bool OwnPauseNeedsReason);

/// <summary>The console's rules: what the board shows and which commands it offers.</summary>
public static class ConsoleModel
{
    /// <summary>The operator tiles shown before "more".</summary>
    public const int OperatorsShown = 12;

    /// <summary>
    /// Paused and dnd tiles keep the agent's reason. Any other status, including "offline" or an
    /// unknown value, shows as offline with a normal tone.
    /// </summary>
    private static ConsoleOperatorStatus StatusOf(BoardAgent a) => a.Status switch
    {
        "ready" => new(WallTone.Green, "presenceAvailable", null),
        "ringing" => new(WallTone.Amber, "presenceRinging", null),
        "busy" or "talking" => new(WallTone.Red, "presenceInCall", null),
        "paused" => new(WallTone.Amber, "brdActPause", a.Reason),
        "wrapup" => new(WallTone.Amber, "brdOpWrapup", null),
        "dnd" => new(WallTone.Red, "dnd", a.Reason),
        _ => new(WallTone.Normal, "presenceOffline", null),
    };

    public static ConsoleScreenModel Screen(BoardView view, long nowMs, IReadOnlyDictionary<string, ConsoleCommandStatus> statuses)
    {
        var s = view.Snapshot;
        // Denied and Idle apply whether or not there is a snapshot. Loading or Loaded becomes Live
        // only once a snapshot exists, and NoData otherwise.
        var phase = view.Status switch
        {
            BoardStatus.Denied => ConsolePhase.Denied,
            BoardStatus.Idle => ConsolePhase.Idle,
            _ => s is null ? ConsolePhase.NoData : ConsolePhase.Live,
        };
        // Age is whole seconds since the view arrived, never below 0. For example, now 125_900 and
        // received 120_000 give 5.
        long? age = s is null ? null : Math.Max(0, (nowMs - view.ReceivedAtMs) / 1000);
        // Without a snapshot the console is read-only, so every Item is disabled with the reason
        // "brdReadOnly".
        var readOnly = s?.ReadOnly ?? true;
        string? Why() => readOnly ? "brdReadOnly" : null;
        // Item finds its status by the command's Key, not by the item id. The ids equal the keys
        // except for the global reserve: its id is "reserve" but its key is "reserve.all".
        ConsoleActionItem Item(string id, PhoneSsOperatorAction? action, bool on, ConsoleCommand cmd) =>
            new(id, action, on, !readOnly, Why(), cmd, statuses.GetValueOrDefault(cmd.Key));
        // Waiting calls come first, then ringing calls, then the rest, each group ordered by start
        // time. A call with no start time sorts before timed ones.
        var calls = (s?.Calls ?? []).OrderBy(c => c.State switch { "waiting" => 0, "ringing" => 1, _ => 2 })
            .ThenBy(c => c.StartedAtMs).Select(c =>
            {
                var waiting = c.State == "waiting";
                int? Sec(long? from) => from is { } f ? (int)Math.Max(0, (nowMs - f) / 1000) : null;
                var actions = new List<ConsoleCallAction>();
                // s is non-null here, because without a snapshot the call list is empty. A
                // transcript button needs both the board capability and the call's own flag.
                if (s!.Transcript && c.Transcript) actions.Add(new(ConsoleCallActionKind.Transcript, null, !readOnly, Why(), null));
                if (s.Coach)
                {
                    // The command asks for the opposite of the current coaching, while the kind
                    // names the current state. So a coached call gets CoachOn with a command whose
                    // On is false.
                    var cmd = new ConsoleCommand.Coach(c.Id, !c.Coach);
                    actions.Add(new(c.Coach ? ConsoleCallActionKind.CoachOn : ConsoleCallActionKind.CoachOff, cmd, !readOnly, Why(),
                        statuses.GetValueOrDefault(cmd.Key)));
                }
                // Only waiting calls get a wait, timed from StartedAtMs. Its tone is Amber above
                // 60 s and Red above 180 s, so 90 s is Amber and no wait is Normal.
                var wait = waiting ? Sec(c.StartedAtMs) : null;
                return new ConsoleCallCard(c.Id, c.FromName ?? c.From ?? "", c.ToName ?? c.To ?? "", c.Quality switch
                    {
                        "good" => new ConsoleCallQuality("brdQualityGood", WallTone.Green),
                        "poor" => new ConsoleCallQuality("brdQualityPoor", WallTone.Red),
                        _ => null,
                    }, c.RingingAt, c.Line, c.QueueName, waiting, wait,
                    wait switch { > 180 => WallTone.Red, > 60 => WallTone.Amber, _ => WallTone.Normal },
                    c.AnsweredAtMs is not null && !waiting ? Sec(c.AnsweredAtMs) : null, actions);
            }).ToList();
        // This phone's own operator comes first, then the rest by extension in ordinal order, so
        // "101" sorts before "20".
        var tiles = (s?.Agents ?? []).OrderByDescending(a => a.Me).ThenBy(a => a.Extension, StringComparer.Ordinal).Select(a =>
        {
            var actions = new List<ConsoleActionItem>();
            // An operator who is already ready gets no ready button. The pause and dnd buttons
            // always appear: IsOn shows the current state and the command flips it.
            if (a.Status != "ready") actions.Add(Item("ready." + a.Extension, PhoneSsOperatorAction.PresenceReady, false, new ConsoleCommand.Ready(a.Extension)));
            var paused = a.Status == "paused";
            actions.Add(Item("pause." + a.Extension, PhoneSsOperatorAction.PauseOn, paused, new ConsoleCommand.Pause(a.Extension, !paused)));
            var dnd = a.Status == "dnd";
            actions.Add(Item("dnd." + a.Extension, PhoneSsOperatorAction.Dnd, dnd, new ConsoleCommand.Dnd(a.Extension, !dnd)));
            return new ConsoleOperatorTile(a.Name, a.Extension, StatusOf(a), actions, a.Me);
        }).ToList();
        var reserve = s?.Reserve == true ? Item("reserve", null, false, new ConsoleCommand.Reserve(null)) : null;
        // The error key is filled only in the Denied phase. Stale compares the age in milliseconds
        // with WallModel.StaleAfterMs. With no snapshot the age is null, the comparison is false,
        // and the screen is never stale. Tiles past the first 12 go to MoreOperators.
        return new(phase, phase == ConsolePhase.Denied ? PhoneSelfServeModel.ErrorKey(view.Error) : null,
            age * 1000 > WallModel.StaleAfterMs, age, readOnly,
            [.. WallModel.Primary(s, view.Today), .. WallModel.Secondary(view.Today)], reserve, calls,
            [.. tiles.Take(OperatorsShown)], [.. tiles.Skip(OperatorsShown)],
            [.. WallModel.Queues(s, view.Today).Select(q => new ConsoleQueueCard(q.GroupExtension, q,
                s?.Reserve == true ? Item("reserve." + q.GroupExtension, null, false, new ConsoleCommand.Reserve(q.GroupExtension)) : null))],
            s?.PauseReasons, s?.OwnPauseNeedsReason ?? false);
    }
}

/// <summary>
/// Sends console commands and follows each one: sending, accepted by the server, applied once the
/// board shows the change. Finished statuses fade after a while.
/// </summary>
public sealed class ConsoleCommandCenter(Func<ConsoleCommand, ConsolePlace, Task<ConsoleSendResult>> send)
{
    /// <summary>
    /// Applied and Failed entries are kept 10 s, and Accepted entries the board never confirms are
    /// kept 30 s. Sending entries never expire.
    /// </summary>
    private static readonly long DoneKeepMs = 10_000, AcceptedKeepMs = 30_000;
    private readonly Dictionary<string, ConsoleCommandStatus> _statuses = new(StringComparer.Ordinal);

    /// <summary>
    /// Statuses is the live dictionary, not a copy, and Changed is raised after each change to it.
    /// </summary>
    public IReadOnlyDictionary<string, ConsoleCommandStatus> Statuses => _statuses;

    public event Action? Changed;

    /// <summary>Raised when the server refused a command because the person's rights are gone.</summary>
    public event Action? Revoked;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Sends a command unless the same thing is still being sent.</summary>
    public async Task PerformAsync(ConsoleCommand cmd, ConsolePlace place)
    {
        // A key still in Sending blocks a second send of the same thing. An entry in any other
        // state is overwritten.
        if (_statuses.TryGetValue(cmd.Key, out var s) && s.State == PhoneSsCommandState.Sending) return;
        // Sent is the local time in the current culture's long time pattern, e.g. "14:05:09". AtMs
        // is UTC epoch milliseconds and drives expiry.
        _statuses[cmd.Key] = new(cmd, PhoneSsCommandState.Sending, null, DateTime.Now.ToString("T", CultureInfo.CurrentCulture), Now);
        Changed?.Invoke();
        ConsoleSendResult result;
        // Any sender failure except cancellation becomes a failure without revoke. Cancellation
        // propagates to the caller without updating the entry.
        try { result = await send(cmd, place); }
        catch (Exception e) when (e is not OperationCanceledException) { result = ConsoleSendResult.Failed(null); }
        // The entry still exists here: Tick never drops Sending entries, and no other send for
        // this key can start. The with expression keeps the command and Sent, and AtMs restarts
        // the expiry clock.
        _statuses[cmd.Key] = _statuses[cmd.Key] with { State = result.State, FailureKey = result.FailureKey, AtMs = Now };
        Changed?.Invoke();
        if (result.Revoked) Revoked?.Invoke();
    }

    /// <summary>Marks accepted commands applied when the board shows their effect.</summary>
    public void Observe(BoardView view)
    {
        if (view.Snapshot is not { } s) return;
        var changed = false;
        // The loop walks a copy, because entries are replaced inside it.
        foreach (var (key, st) in _statuses.ToList())
        {
            if (st.State != PhoneSsCommandState.Accepted) continue;
            BoardAgent? Agent(string ext) => s.Agents.FirstOrDefault(a => a.Extension == ext);
            // Only Accepted entries reach this point. A Pause or Dnd counts as applied when the
            // agent's status agrees with On: Pause on needs "paused", and Pause off needs any
            // other status. A missing agent or call never counts. Reserve commands never apply, so
            // they expire after 30 s.
            var applied = st.Command switch
            {
                ConsoleCommand.Pause p => Agent(p.Extension)?.Status is { } x && (x == "paused") == p.On,
                ConsoleCommand.Ready r => Agent(r.Extension)?.Status == "ready",
                ConsoleCommand.Dnd d => Agent(d.Extension)?.Status is { } x && (x == "dnd") == d.On,
                ConsoleCommand.Coach c => s.Calls.FirstOrDefault(x => x.Id == c.CallId)?.Coach == c.On,
                _ => false,
            };
            if (!applied) continue;
            // Resetting AtMs keeps the Applied mark visible for another 10 s.
            _statuses[key] = st with { State = PhoneSsCommandState.Applied, AtMs = Now };
            changed = true;
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Drops finished statuses after 10 s and accepted ones the board never showed after 30 s.</summary>
    public void Tick()
    {
        var now = Now;
        // Ages are measured from AtMs, which each state change resets. For example, an entry
        // applied at t and ticked at t + 10_001 ms is dropped.
        var old = _statuses.Where(p => p.Value.State switch
        {
            PhoneSsCommandState.Applied or PhoneSsCommandState.Failed => now - p.Value.AtMs > DoneKeepMs,
            PhoneSsCommandState.Accepted => now - p.Value.AtMs > AcceptedKeepMs,
            _ => false,
        }).Select(p => p.Key).ToList();
        foreach (var key in old) _statuses.Remove(key);
        if (old.Count > 0) Changed?.Invoke();
    }

    /// <summary>
    /// <c>POST /v1/phone/board/command</c>; when the cloud cannot be reached and this phone holds the
    /// place, the command goes over its own PA channel (<paramref name="ops"/>) instead.
    /// </summary>
    public static async Task<ConsoleSendResult> Send(PhoneApi api, ConsoleCommand cmd, ConsolePlace place, CancellationToken ct,
        IPaChannel? ops = null)
    {
        // Success from the cloud means only Accepted. Applied comes later, through Observe.
        try
        {
            await api.CallAsync(HttpMethod.Post, "/v1/phone/board/command", new JsonObject
            {
                ["owner"] = place.OwnerId, ["location"] = place.LocationId, ["op"] = cmd.Op, ["args"] = cmd.Args(),
            }, ct);
            return new(PhoneSsCommandState.Accepted, null, false);
        }
        catch (PhoneApiException e) when (e.Offline && ops is not null)
        {
            // When offline with a channel, the same op and arguments go over the PA channel, and
            // its code goes through the same failure mapping.
            var o = await ops.CallAsync(cmd.Op, cmd.Args());
            // Without a channel, offline becomes "dependency_unavailable", and other API errors
            // keep their code. Exceptions of any other type reach PerformAsync's catch.
            return o.Ok ? new(PhoneSsCommandState.Accepted, null, false) : ConsoleSendResult.Failed(o.Code);
        }
        catch (PhoneApiException e) { return ConsoleSendResult.Failed(e.Offline ? "dependency_unavailable" : e.Code); }
    }
}
