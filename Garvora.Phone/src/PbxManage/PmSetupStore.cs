/*
 * Holds one location's setup wizard state for the screen and performs its writes. ReloadAsync
 * reads the progress, the steps' data and the route configuration in parallel, then sets them
 * together with the load state. WriteAsync wraps each form write with a busy key, turns failures
 * into message keys, and ends with a reload or a Changed event. Wipe bumps a generation counter
 * that every async path captures before its first await. Answers that arrive after the place
 * changed are therefore dropped instead of landing in the new place's state. Results reach the
 * window only through the Changed, Message and Revoked events.
 */
using System.Text.Json.Nodes;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// The setup wizard's data for one place: progress, the steps' data and the configuration, read
/// together; and the writes of the wizard, hours and voicemail forms. Progress lives on the server.
/// </summary>
internal sealed class PmSetupStore(PbxHub hub, Func<PhoneSsContext?> ctx, Func<PbxOverview?> overview)
{
    /// <summary>
    /// Keys of writes in flight. A key already present makes WriteAsync return at once, so a second
    /// tap on the same form sends nothing.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);
    /// <summary>
    /// Generation captured by every async path and compared after each await; only Wipe changes it.
    /// </summary>
    private int _gen;

    public event Action? Changed;
    public event Action<string>? Message;
    public event Action? Revoked;

    public PbxHubLoad Load { get; private set; } = PbxHubLoad.Loading;
    public PbxWizSetup? Setup { get; private set; }
    public PbxWizSteps? Steps { get; private set; }
    public PbxRouteCanon? Canon { get; private set; }

    /// <summary>Bumped when the store is wiped, so forms drafted for another place start over.</summary>
    public int FormEpoch { get; private set; }

    /// <summary>
    /// A missing context or kind counts as not owner, so the owner-only step is then disabled.
    /// </summary>
    public bool IsOwner => ctx()?.Kind?.Id == "owner";

    public string? OwnerExtension => Steps?.OwnerExtension;

    private PbxManageApi Api => hub.Host.PbxManage;

    /// <summary>
    /// Null when no location is chosen; every read and write then returns without a request or an
    /// event.
    /// </summary>
    private PbxScope? Scope() => hub.LocationId is { } loc ? PbxHubModel.Scope(hub.OwnerId, loc, hub.Host.Sub) : null;

    /// <summary>
    /// The server's right for one named action, judged from the current context and overview. State
    /// falls through to it only after its own busy, load and owner checks.
    /// </summary>
    public PbxElementState StateOf(string right) => PbxHubModel.State(right, ctx(), overview());

    /// <summary>A step's state: busy, not loaded, owner-only, or the server's right for it.</summary>
    public PbxElementState State(PbxWizStep step, string? busyKey = null) =>
        busyKey is not null && _busy.Contains(busyKey) ? PbxElementState.Off("pmWhyBusy")
        : Load != PbxHubLoad.Loaded ? PbxElementState.Off("pmWhyUnknown")
        : step == PbxWizStep.OwnerExtension && !IsOwner ? PbxElementState.Off("pmWhyOwnerOnly")
        : StateOf("wizard." + step.Id);

    public async Task ReloadAsync()
    {
        if (Scope() is not { } scope) return;
        var gen = _gen;
        try
        {
            // All three requests start before the await, so they run together. Any one failing
            // fails the reload and none of the three answers is stored.
            var setup = Api.SetupAsync(scope);
            var steps = Api.GetAsync("setup/steps", scope);
            var canon = Api.StatusAsync(scope);
            await Task.WhenAll(setup, steps, canon);
            // A Wipe happened during the reads, so these answers belong to the previous place and
            // must not be shown.
            if (gen != _gen) return;
            (Setup, Steps, Canon, Load) = (setup.Result, PbxWizSteps.Parse(steps.Result), canon.Result, PbxHubLoad.Loaded);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen != _gen) return;
            // Setup, Steps and Canon keep their earlier values; only the load state reflects the
            // failure.
            Load = PbxHubModel.LoadOf(e);
            if (Load == PbxHubLoad.AccessRevoked) Revoked?.Invoke();
        }
        // Raised after a success or a failure, but not when the answers were dropped for a newer
        // generation.
        Changed?.Invoke();
    }

    /// <summary>Only the progress, as the test-call poll needs it.</summary>
    public async Task ReloadProgressAsync()
    {
        if (Scope() is not { } scope) return;
        var gen = _gen;
        try
        {
            // A failed read is ignored, so the progress already held stays on screen.
            var setup = await Api.SetupAsync(scope);
            if (gen != _gen) return;
            Setup = setup;
            Changed?.Invoke();
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    public void Wipe()
    {
        // Bumping first makes every pending answer stale. Clearing _busy lets the new place write
        // at once, even while an old write is still awaiting.
        ++_gen;
        _busy.Clear();
        (Setup, Steps, Canon, Load) = (null, null, null, PbxHubLoad.Loading);
        FormEpoch++;
    }

    /// <summary>Stores the step (and the objects chosen on it) as the wizard's progress.</summary>
    public Task AdvanceAsync(PbxWizStep step, IReadOnlyDictionary<string, string>? refs = null) => WriteAsync("patch", async scope =>
    {
        var body = new JsonObject { ["step"] = step.Id };
        // Each chosen object becomes a string property under "refs"; with no refs the body carries
        // only the step id.
        if (refs is not null) body["refs"] = new JsonObject([.. refs.Select(r => KeyValuePair.Create(r.Key, (JsonNode?)r.Value))]);
        // An answer that does not parse keeps the progress already held instead of clearing it.
        Setup = PbxWizSetup.Parse(await Api.SendAsync("setup.advance", scope, body)) ?? Setup;
    }, reload: false);

    public Task CreateOwnerExtensionAsync() => WriteAsync("owner", async scope =>
        await Api.SendAsync("setup.ownerExtension", scope, null, invalidate: true));

    /// <summary>Saves the chosen line's simple route and moves on.</summary>
    public Task SaveInboundAsync(PbxSimpleRoute route, string? lineId, string label) => WriteAsync("inbound", async scope =>
    {
        // Sends the revision Canon was read with, where hours and voicemail send Steps'
        // ConfigRevision. The route is saved before advancing, so a failed save never moves the
        // progress.
        await Api.SendAsync("route.simple", scope, new JsonObject { ["lineId"] = lineId, ["label"] = label, ["route"] = route.ToJson() },
            rev: Canon?.Rev, invalidate: true);
        await AdvanceRaw(scope, PbxWizStep.Inbound);
    });

    public Task SaveHoursAsync(PbxWizHoursDraft draft, bool advance) => WriteAsync("hours", async scope =>
    {
        await Api.SendAsync("setup.hours", scope, draft.ToJson(), rev: Steps?.ConfigRevision, invalidate: true);
        if (advance) await AdvanceRaw(scope, PbxWizStep.Hours);
        else Message?.Invoke("pmSaved");
    });

    public Task SaveVoicemailAsync(PbxWizVmDraft draft, bool advance) => WriteAsync("voicemail", async scope =>
    {
        await Api.SendAsync("setup.voicemail", scope, draft.ToJson(), rev: Steps?.ConfigRevision, invalidate: true);
        if (advance) await AdvanceRaw(scope, PbxWizStep.Voicemail);
        else Message?.Invoke("pmSaved");
    });

    /// <summary>
    /// Stores as progress the step that PbxWizard.NextFor picks after the finished one for the
    /// current owner status, not the finished step itself.
    /// </summary>
    private async Task AdvanceRaw(PbxScope scope, PbxWizStep after) =>
        Setup = PbxWizSetup.Parse(await Api.SendAsync("setup.advance", scope,
            new JsonObject { ["step"] = PbxWizard.NextFor(after, IsOwner).Id })) ?? Setup;

    /// <summary>One write under a busy key; a failure is told as a message; a lost right tells the window.</summary>
    private async Task WriteAsync(string busyKey, Func<PbxScope, Task> write, bool reload = true)
    {
        // No scope, or the same key already busy, means nothing is sent and no event is raised.
        if (Scope() is not { } scope || !_busy.Add(busyKey)) return;
        var gen = _gen;
        // Raised before the request, so the form redraws with its key busy through State.
        Changed?.Invoke();
        try { await write(scope); }
        catch (PbxManageException e)
        {
            if (gen != _gen) return;
            Message?.Invoke(e.Key);
            // Any error action other than None is handed to the window as lost access, after the
            // message.
            if (e.Action != PbxErrorAction.None) Revoked?.Invoke();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen == _gen) Message?.Invoke("pmErrGeneric");
        }
        finally { if (gen == _gen) _busy.Remove(busyKey); }
        // After a Wipe, the old place's result is neither reloaded nor announced; Wipe already
        // cleared the busy key.
        if (gen != _gen) return;
        // A reload picks up what the write changed. AdvanceAsync passes reload false because it
        // already parsed the new progress.
        if (reload) await ReloadAsync();
        else Changed?.Invoke();
    }
}
