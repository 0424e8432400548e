/*
 * Runs the trunk page: a trunk list with a side panel for the trunk card, the add flow or the
 * delete sheet, plus pushed pages for editing, numbers and diagnostics. The route configuration
 * read by LoadAsync feeds the list and card. The add flow and the drill-in pages keep their own
 * view records, replaced with `with` and re-rendered after each step. Card writes run under busy
 * keys. Registering, saving a new trunk or editing starts a 2-second check poll that stops once
 * the trunk is done or a minute has passed. Page and Wipe bump a generation counter so card
 * answers for an earlier page are dropped.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Trunks: the list, the trunk card with its tests, adding a trunk (provider, data, check), and the
/// pages for editing, numbers and diagnostics, and the delete sheet.
/// </summary>
internal sealed class PmTrunkSection
{
    /// <summary>
    /// Which panel content is shown. Card and Delete need the selected trunk to exist in the
    /// configuration.
    /// </summary>
    private enum CardKind { None, Card, Add, Delete }

    private static readonly PhoneSsContext NoCtx = PhoneSsContext.Of(null, null, null, null, null, null);

    private readonly PbxHub _hub;
    private readonly Func<PhoneSsContext?> _ctx;
    private readonly Func<PbxOverview?> _overview;
    private readonly PmTrunkHost _host;
    private readonly TrunkListScreenPane _list;
    private readonly TrunkCardScreenPane _card;
    private readonly TrunkAddScreenPane _add;
    private readonly TrunkDeleteSheetPane _delete;
    private readonly TrunkEditScreenPane _edit;
    private readonly TrunkNumbersScreenPane _numbers;
    private readonly TrunkDiagScreenPane _diag;
    /// <summary>
    /// Drives PollCheckAsync every 2 s; StartCheck sets its start time.
    /// </summary>
    private readonly DispatcherTimer _checkPoll = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Busy keys of card writes. Enabling, disabling and auto-translate share "toggle", so those
    /// writes exclude one another.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);

    private PbxHubLoad _load = PbxHubLoad.Loading;
    private PbxRouteCanon? _canon;
    private string? _selected;
    private CardKind _shown;
    /// <summary>
    /// Result of the last probe: null untested, otherwise whether the trunk answered "ok".
    /// </summary>
    private bool? _probe;
    /// <summary>
    /// Whether the card shows the test-call number field.
    /// </summary>
    private bool _callAsk;
    private string? _message, _error;
    /// <summary>
    /// State of the add flow. Each step replaces it through SetAdd, and Wipe drops it, which ends
    /// pending catalog answers.
    /// </summary>
    private PmTrunkAddView? _addView;
    /// <summary>
    /// Start of the current check poll; more than a minute after it counts as a timeout.
    /// </summary>
    private DateTimeOffset _checkSince;
    private PbxTrunkDeleteEffects _effects = new([], false);
    private PbxTrunkDeleteFlow _flow = PbxTrunkDeleteFlow.Start;
    /// <summary>
    /// Kept to recognise which page OnBack reports, by reference.
    /// </summary>
    private PmDeskPage? _page, _editPage, _numbersPage, _diagPage;
    private PmTrunkEditView? _editView;
    private PmTrunkNumbersView? _numbersView;
    private PmTrunkDiagView? _diagView;
    /// <summary>
    /// Bumped by Page and Wipe; CardOpAsync checks it after awaiting.
    /// </summary>
    private int _gen;

    public PmTrunkSection(PbxHub hub, Func<PhoneSsContext?> ctx, Func<PbxOverview?> overview, PmTrunkHost host)
    {
        (_hub, _ctx, _overview, _host) = (hub, ctx, overview, host);
        _list = new TrunkListScreenPane(new PmTrunkListActions(
            Add: OpenAdd, Select: id => Select(id, false), Why: host.Why, Retry: () => _ = LoadAsync()));
        _card = new TrunkCardScreenPane(new PmTrunkCardActions(
            Register: () => _ = CardOpAsync("register", "trunk.register", null),
            Probe: () => _ = CardOpAsync("test", "trunk.probe", null),
            CallAsk: on => { _callAsk = on; RenderCard(); },
            TestCall: number => _ = CardOpAsync("call", "trunk.testCall", new JsonObject { ["number"] = PbxRoutes.CleanPhone(number) }),
            Numbers: () => OpenNumbers(false),
            Inbound: () => host.Open(new PbxOpen(PbxTarget.InboundRoutes, _selected)),
            Outbound: () => host.Open(new PbxOpen(PbxTarget.Routes, "outbound")),
            AutoTranslate: on => _ = CardOpAsync("toggle", "trunk.autoTranslate", new JsonObject { ["on"] = on }),
            Edit: OpenEdit,
            Diag: OpenDiag,
            SetEnabled: on => _ = CardOpAsync("toggle", "trunk.enable", new JsonObject { ["enabled"] = on }),
            Delete: () => _ = OpenDeleteAsync(),
            Why: host.Why));
        // AddNumber selects the new trunk and opens its numbers page in adding mode. TestCall
        // opens the card with the call field already shown.
        _add = new TrunkAddScreenPane(new PmTrunkAddActions(
            Choose: Choose,
            Country: c => _ = CatalogAsync(c),
            Guide: host.OpenUrl,
            Copy: Copy,
            Save: (form, secret) => _ = SaveNewAsync(form, secret),
            BackStep: () => SetAdd(_addView! with { Step = PmAddStep.Provider, Error = null, ErrorField = null }),
            FixData: () => SetAdd(_addView! with { Step = PmAddStep.Data }),
            Recheck: () => _ = RecheckAsync(),
            AddNumber: () => { if (_addView?.TrunkId is { } id) { Select(id, false); OpenNumbers(true); } },
            Inbound: () => { if (_addView?.TrunkId is { } id) host.Open(new PbxOpen(PbxTarget.InboundRoutes, id)); },
            TestCall: () => { if (_addView?.TrunkId is { } id) Select(id, true); },
            Done: () => { if (_addView?.TrunkId is { } id) Select(id, false); else ShowCard(CardKind.None); },
            Why: host.Why));
        // Disabling from the delete sheet uses the card's "toggle" key, so it waits on any toggle
        // in flight.
        _delete = new TrunkDeleteSheetPane(new PmTrunkDeleteActions(
            Disable: () => _ = CardOpAsync("toggle", "trunk.enable", new JsonObject { ["enabled"] = false }),
            Delete: force => _ = DeleteAsync(force),
            Staff: op => host.Open(new PbxOpen(PbxTarget.Operators, op)),
            Close: () => ShowCard(Trunk is null ? CardKind.None : CardKind.Card),
            Why: host.Why));
        _edit = new TrunkEditScreenPane(new PmTrunkEditActions(
            Save: (form, secret) => _ = SaveEditAsync(form, secret),
            EditWeb: () => host.OpenAdmin("/telephony/trunks/" + Uri.EscapeDataString(_selected ?? "")),
            Why: host.Why));
        _numbers = new TrunkNumbersScreenPane(new PmTrunkNumbersActions(
            Update: (line, label, enabled, lang) => _ = NumbersOpAsync("line.update", line.Id, new JsonObject
                { ["label"] = string.IsNullOrWhiteSpace(label) ? null : label.Trim(), ["enabled"] = enabled, ["language"] = lang.Length == 0 ? null : lang }),
            Add: (number, label) => _ = NumbersOpAsync("line.add", null, new JsonObject
                { ["trunkId"] = _selected, ["number"] = PbxRoutes.CleanPhone(number), ["label"] = label }),
            Found: (number, kind) => _ = NumbersOpAsync("line.found", null, new JsonObject
                { ["trunkId"] = _selected, ["number"] = number, ["action"] = kind }),
            Why: host.Why));
        _diag = new TrunkDiagScreenPane(new PmTrunkDiagActions(
            Run: () => _ = RunDiagAsync(),
            Share: report => { Copy(report); },
            Why: host.Why));
        _checkPoll.Tick += (_, _) => _ = PollCheckAsync();
    }

    private PhoneSsContext Ctx => _ctx() ?? NoCtx;
    private PbxManageApi Api => _hub.Host.PbxManage;
    /// <summary>
    /// Null when nothing is selected, the configuration is not loaded, or the trunk is gone from
    /// it.
    /// </summary>
    private PbxTrunk? Trunk => _selected is { } id ? _canon?.Trunk(id) : null;
    private PbxScope? Scope() => _hub.LocationId is { } loc ? PbxHubModel.Scope(_hub.OwnerId, loc, _hub.Host.Sub) : null;

    /// <summary>The trunks page; a trunk id opens its card, <paramref name="add"/> the add flow.</summary>
    public PmDeskPage Page(string? trunkId, bool add)
    {
        ++_gen;
        // Clearing the busy keys lets the new page write at once, even while an old write is still
        // awaiting.
        _busy.Clear();
        (_selected, _shown, _probe, _callAsk, _message, _error) = (trunkId, CardKind.None, null, false, null, null);
        _page = new PmDeskPage(SsText.T("pmTrunksTitle"), _list.Root);
        RenderList();
        // Loaded after the window has pushed the page, so its card lands on this page.
        Dispatcher.UIThread.Post(() => _ = LoadAsync(() =>
        {
            if (add) OpenAdd();
            else if (Trunk is not null) ShowCard(CardKind.Card);
        }));
        return _page;
    }

    /// <summary>A drill-in page was left: stop what it held and show the card fresh.</summary>
    public void OnBack(PmDeskPage page)
    {
        // Leaving edit or numbers resets that pane and redraws the card. Leaving the trunk page
        // itself stops the check poll and wipes the add pane.
        if (ReferenceEquals(page, _editPage)) { _edit.Wipe(); _editPage = null; RenderCard(); }
        else if (ReferenceEquals(page, _numbersPage)) { _numbers.Reset(); _numbersPage = null; RenderCard(); }
        else if (ReferenceEquals(page, _diagPage)) _diagPage = null;
        else if (ReferenceEquals(page, _page)) { _checkPoll.Stop(); _add.Wipe(); _page = null; }
    }

    public void Wipe()
    {
        ++_gen;
        _checkPoll.Stop();
        _add.Wipe();
        _edit.Wipe();
        _busy.Clear();
        (_canon, _page, _editPage, _numbersPage, _diagPage, _addView) = (null, null, null, null, null, null);
    }

    private async Task LoadAsync(Action? then = null)
    {
        if (Scope() is not { } scope) return;
        // Only the first load shows the loading state; later loads keep the current list.
        if (_canon is null) { _load = PbxHubLoad.Loading; RenderList(); }
        await PmSectionLoad.RunAsync(() => _gen, async () =>
        {
            var canon = await Api.StatusAsync(scope);
            // The applying closure sets only the configuration; every list and card value is
            // derived from it when rendering.
            return () => _canon = canon;
        }, load => _load = load, _host.Revoked, () => { RenderList(); RenderCard(); }, then);
    }

    private void RenderList() => _list.Render(new PmTrunkListView(_load, Ctx, _overview(),
        [.. (_canon?.Trunks ?? []).Select(t => new PbxTrunkRow(t, t.Status))], _selected));

    private void Select(string id, bool callAsk)
    {
        (_selected, _probe, _callAsk, _message, _error) = (id, null, callAsk, null, null);
        ShowCard(CardKind.Card);
    }

    private void ShowCard(CardKind kind)
    {
        _shown = kind;
        RenderList();
        RenderCard();
        _host.ShowCard(kind switch
        {
            CardKind.Card when Trunk is not null => _card.Root,
            CardKind.Add => _add.Root,
            CardKind.Delete when Trunk is not null => _delete.Root,
            _ => null,
        });
    }

    private void RenderCard()
    {
        var t = Trunk;
        switch (_shown)
        {
            // The card needs both the trunk and the configuration, since its view reads other data
            // from _canon.
            case CardKind.Card when t is not null && _canon is not null:
                _card.Render(new PmTrunkCardView(t, t.Status, _probe, _busy, _callAsk, _canon, Ctx, _overview(), _message, _error));
                break;
            case CardKind.Add when _addView is not null:
                // The stored add view is refreshed with the current context and overview on each
                // render.
                _add.Render(_addView = _addView with { Ctx = Ctx, Overview = _overview() });
                break;
            case CardKind.Delete when t is not null:
                _delete.Render(new PmTrunkDeleteView(Ctx, _overview()!, t, _effects, _flow, _busy.Contains("delete"), _error));
                break;
        }
        // An open numbers page gets the freshly loaded trunk, while its lines stay as last read.
        if (_numbersPage is not null && t is not null && _numbersView is { } nv) _numbers.Render(_numbersView = nv with { Trunk = t });
    }

    private void Copy(string text)
    {
        // Copies through the host window, since the text may come from any page.
        _ = PmSecureScreen.CopyTextAsync(_host.Window(), text);
        _host.Toast(SsText.T("pmCopied"));
    }

    /// <summary>A write on the selected trunk under a busy key, with the card showing the outcome.</summary>
    private async Task<JsonElement?> CardOpAsync(string busyKey, string op, JsonObject? body)
    {
        // Nothing is sent without a scope, a selected trunk, or a free busy key.
        if (Scope() is not { } scope || _selected is not { } id || !_busy.Add(busyKey)) return null;
        var gen = _gen;
        (_message, _error) = (null, null);
        RenderCard();
        JsonElement? result = null;
        try
        {
            result = await Api.SendAsync(op, scope, body, id, _canon?.Rev, null, null, invalidate: true);
            if (gen != _gen) return null;
            // A probe records whether the answer has "ok" set. Other writes show a message, "call
            // placed" for a test call and "Saved" otherwise.
            if (op == "trunk.probe") _probe = result is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("ok", out var ok) && ok.GetBoolean();
            else _message = SsText.T(op == "trunk.testCall" ? "pmTrkCallPlaced" : "pmSaved");
            // A placed test call closes the number field.
            if (op == "trunk.testCall") _callAsk = false;
            // Registering starts the check poll for the card's trunk.
            if (op == "trunk.register") StartCheck();
        }
        catch (PbxManageException e)
        {
            // A stale error is dropped; the finally still runs but leaves the keys that Page
            // already cleared.
            if (gen != _gen) return null;
            _error = e.Key;
            if (e.Action != PbxErrorAction.None) _host.Revoked();
        }
        finally { if (gen == _gen) _busy.Remove(busyKey); }
        // Reloads after success and failure alike, so the card shows the server's current state.
        await LoadAsync();
        // Only a successful write tells the host that trunks changed.
        if (result is not null) _host.Changed();
        return result;
    }

    // --- Adding a trunk ------------------------------------------------------------------------

    private void OpenAdd()
    {
        // The pane is reset and a fresh view starts at the provider step with all checks pending.
        // The catalog is read with no country, and the answer's "country" fills it.
        _add.Reset();
        _addView = new PmTrunkAddView(PmAddStep.Provider, null, [], "", false, null, null, false, PbxStep.Pending, PbxStep.Pending,
            PbxStep.Pending, false, null, null, null, null, null, true, false, null, null, Ctx, _overview());
        ShowCard(CardKind.Add);
        _ = CatalogAsync(null);
    }

    private void SetAdd(PmTrunkAddView v)
    {
        _addView = v;
        // Outside the add sheet the view is only stored, so a later ShowCard(Add) renders it.
        if (_shown == CardKind.Add) _add.Render(v);
    }

    /// <summary><c>GET /v1/pbx/trunk/catalog?country=</c>: the providers of a country, the countries, this PBX's address.</summary>
    private async Task CatalogAsync(string? country)
    {
        if (Scope() is not { } scope || _addView is not { } v) return;
        // Operators set to null mark the list as loading until the catalog answers.
        SetAdd(v with { Operators = null, CatalogFailed = false });
        try
        {
            var e = await Api.GetAsync("trunk/catalog", scope, new Dictionary<string, string?> { ["country"] = country });
            // The add flow was wiped during the read, so the answer is dropped.
            if (_addView is not { } cur) return;
            SetAdd(cur with
            {
                Operators = [.. e.GetProperty("providers").EnumerateArray().Select(PbxTrunkProvider.Parse)],
                Countries = [.. e.GetProperty("countries").EnumerateArray().Select(c => c.GetString() ?? "")],
                Country = e.TryGetProperty("country", out var c) ? c.GetString() ?? "" : country ?? "",
                PbxAddress = e.TryGetProperty("pbxAddress", out var a) ? a.GetString() : null,
            });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed read shows an empty provider list with CatalogFailed set. It keeps the
            // asked country, or the current one when none was asked.
            if (_addView is { } cur) SetAdd(cur with { Operators = [], CatalogFailed = true, Country = country ?? cur.Country });
        }
    }

    private void Choose(PbxTrunkProvider? p)
    {
        // A null provider gives an empty form for manual entry. The second argument is true only
        // when the provider has a host.
        var form = PbxTrunkForm.Of(p);
        _add.StartData(form, p is { Host.Length: > 0 });
        SetAdd(_addView! with { Step = PmAddStep.Data, Operator = p, Register = form.Register, Error = null, ErrorField = null });
    }

    private async Task SaveNewAsync(PbxTrunkForm form, PbxSecret? secret)
    {
        if (Scope() is not { } scope || _addView is not { } v) return;
        var body = form.ToJson();
        // The password is put into the body only when one was typed, and the secret is wiped right
        // after.
        if (secret is not null) body["password"] = secret.Reveal();
        secret?.Wipe();
        SetAdd(v with { Saving = true, Error = null, ErrorField = null, Erased = false, Register = form.Register });
        try
        {
            // The first save creates the trunk. Once TrunkId is set, a later save from the add
            // flow updates the same trunk instead.
            var e = await Api.SendAsync(v.TrunkId is null ? "trunk.create" : "trunk.update", scope, body, v.TrunkId, invalidate: true);
            // On create the new id comes from the answer's "trunkId".
            var id = v.TrunkId ?? e.GetProperty("trunkId").GetString();
            SetAdd(_addView! with
            {
                // The flow moves to the check step: saved is Ok, and answering and registering
                // wait for the poll.
                Saving = false, TrunkId = id, Step = PmAddStep.Check, Saved = PbxStep.Ok, Answers = PbxStep.Waiting,
                Registered = PbxStep.Waiting, FailKey = null, FixKey = null,
            });
            // Selecting the new trunk lets later card actions and the numbers page work on it.
            _selected = id;
            StartCheck();
            _ = LoadAsync();
        }
        catch (PbxManageException e)
        {
            // Erased tells the form a typed password was sent and wiped, so it has to be entered
            // again.
            SetAdd(_addView! with { Saving = false, Error = e.Key, ErrorField = e.Field, Erased = secret is not null });
            if (e.Action != PbxErrorAction.None) _host.Revoked();
        }
    }

    private async Task RecheckAsync()
    {
        if (Scope() is not { } scope || _addView?.TrunkId is not { } id) return;
        // Both checks return to waiting before re-registering, so an old failure is not shown
        // during the new poll.
        SetAdd(_addView with { Answers = PbxStep.Waiting, Registered = PbxStep.Waiting, FailKey = null, FixKey = null });
        try { await Api.SendAsync("trunk.register", scope, null, id); }
        catch (PbxManageException e) { SetAdd(_addView with { Error = e.Key }); return; }
        StartCheck();
    }

    private void StartCheck()
    {
        // Resets the one-minute limit, so a re-register gets a full minute again.
        _checkSince = DateTimeOffset.UtcNow;
        _checkPoll.Start();
    }

    /// <summary>
    /// <c>GET /v1/pbx/trunk/check?id=</c> every 2 s, for up to a minute, until the trunk answers and registers or fails: the
    /// new trunk of the add flow, or the card's trunk after "Register again".
    /// </summary>
    private async Task PollCheckAsync()
    {
        // The add flow polls its new trunk; otherwise the selected trunk is polled. With neither,
        // the poll stops.
        var add = _shown == CardKind.Add;
        if (Scope() is not { } scope || (add ? _addView?.TrunkId : _selected) is not { } id) { _checkPoll.Stop(); return; }
        try
        {
            var check = PbxTrunkCheck.Parse(await Api.GetAsync("trunk/check", scope, new Dictionary<string, string?> { ["id"] = id }));
            var late = DateTimeOffset.UtcNow - _checkSince > TimeSpan.FromMinutes(1);
            // The poll stops when the server reports done or after a minute. The last answer is
            // still applied.
            if (check.Done || late) _checkPoll.Stop();
            if (add) SetAdd(_addView! with
            {
                // On timeout, a still-waiting check becomes Fail. For example, registration not
                // done at 61 s shows Fail with "pmTrkTimeout" unless the server sent its own fail
                // key.
                Answers = late && check.Answers == PbxStep.Waiting ? PbxStep.Fail : check.Answers,
                Registered = late && !check.Done ? PbxStep.Fail : check.Registered,
                Applying = check.Applying,
                AppliedAfter = check.AppliedAfterSec is { } sec ? TimeSpan.FromSeconds(sec) : null,
                FailKey = check.FailKey ?? (late && !check.Done ? "pmTrkTimeout" : null), FailCode = check.FailCode,
                FixKey = check.FixKey,
            });
            // The configuration read before the check still holds the trunk as registering.
            if (check.Done) { Api.Canon.Drop(scope); _ = LoadAsync(); _host.Changed(); }
        }
        catch (PbxManageException e)
        {
            // A server error ends the poll; in the add flow both checks show as failed with the
            // error key.
            _checkPoll.Stop();
            if (add) SetAdd(_addView! with { Error = e.Key, Answers = PbxStep.Fail, Registered = PbxStep.Fail });
        }
    }

    // --- Delete ---------------------------------------------------------------------------------

    private async Task OpenDeleteAsync()
    {
        if (Scope() is not { } scope || _selected is not { } id) return;
        (_flow, _error) = (PbxTrunkDeleteFlow.Start, null);
        // The sheet opens before the effects are read. Resetting the flow and error first avoids
        // showing the previous trunk's outcome.
        ShowCard(CardKind.Delete);
        try
        {
            _effects = PbxTrunkDeleteEffects.Parse(await Api.GetAsync("trunk/delete-effects", scope,
                new Dictionary<string, string?> { ["id"] = id }));
        }
        catch (PbxManageException e) { _error = e.Key; }
        RenderCard();
    }

    private async Task DeleteAsync(bool force)
    {
        // The delete runs under the "delete" busy key, and the card reloads whatever the outcome.
        if (await CardOpAsync("delete", "trunk.delete", new JsonObject { ["force"] = force }) is not { } e) return;
        // An answer with status "deleted" clears the selection and closes the panel. Any other
        // answer becomes the flow the sheet shows next.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("status", out var s) && s.GetString() == "deleted")
        {
            _selected = null;
            _host.Toast(SsText.T("pmSaved"));
            ShowCard(CardKind.None);
            return;
        }
        _flow = PbxTrunkDeleteFlow.Parse(e);
        RenderCard();
    }

    // --- Edit, numbers, diagnostics pages --------------------------------------------------------

    private void OpenEdit()
    {
        if (Trunk is not { } t) return;
        // The pane is opened with the trunk before its first render, and the page is remembered
        // for OnBack.
        _edit.Open(t);
        _edit.Render(_editView = new PmTrunkEditView(Ctx, _overview()!, t));
        _host.Push(_editPage = new PmDeskPage(SsText.T("pmTrunkEditTitle"), _edit.Root));
    }

    private async Task SaveEditAsync(PbxTrunkForm form, PbxSecret? secret)
    {
        if (Scope() is not { } scope || _editView is not { } v) return;
        var body = form.ToJson();
        // The password is added only when typed, then wiped right away.
        if (secret is not null) body["password"] = secret.Reveal();
        secret?.Wipe();
        _edit.Render(_editView = v with { Busy = true, Error = null, ErrorField = null, Erased = false });
        try
        {
            // Sends the revision of the loaded configuration.
            await Api.SendAsync("trunk.update", scope, body, v.Trunk.Id, _canon?.Rev, null, null, invalidate: true);
            // The check poll runs for the selected trunk because the card, not the add flow, is
            // shown.
            StartCheck();
            _host.Toast(SsText.T("pmSaved"));
            // Back is taken only if the edit page is still open; OnBack then wipes the edit pane
            // and redraws the card.
            if (_editPage is not null) _host.Back();
            await LoadAsync();
        }
        catch (PbxManageException e)
        {
            // The page stays open with the error, and Erased tells the form a typed password was
            // wiped.
            _edit.Render(_editView = _editView with { Busy = false, Error = e.Key, ErrorField = e.Field, Erased = secret is not null });
            if (e.Action != PbxErrorAction.None) _host.Revoked();
        }
    }

    private void OpenNumbers(bool adding)
    {
        if (Trunk is not { } t || _canon is null) return;
        _numbers.Reset();
        // Lines from the loaded configuration are shown at once, with no discovered numbers,
        // marked busy until the lines read returns.
        _numbers.Render(_numbersView = new PmTrunkNumbersView(Ctx, _overview()!, t, _canon.LinesOf(t.Id),
            PbxTrunkModel.GoesTo(_overview()), [], true));
        _host.Push(_numbersPage = new PmDeskPage(SsText.T("pmTrunkNumbersTitle"), _numbers.Root));
        // Adding mode is started after the render, so the add form appears on the fresh pane.
        if (adding) _numbers.StartAdding();
        _ = LoadNumbersAsync();
    }

    /// <summary><c>GET /v1/pbx/trunk/lines?id=</c>: the trunk's lines and the numbers found on it.</summary>
    private async Task LoadNumbersAsync()
    {
        if (Scope() is not { } scope || _numbersView is not { } v) return;
        try
        {
            var e = await Api.GetAsync("trunk/lines", scope, new Dictionary<string, string?> { ["id"] = v.Trunk.Id });
            // The full answer replaces lines and discovered numbers and clears busy.
            _numbers.Render(_numbersView = v with
            {
                Lines = [.. e.GetProperty("lines").EnumerateArray().Select(PbxLine.Parse)],
                Discovered = [.. e.GetProperty("discovered").EnumerateArray().Select(PbxDiscovered.Parse)],
                Goes = PbxTrunkModel.GoesTo(_overview()), Busy = false,
            });
        }
        catch (PbxManageException e) { _numbers.Render(_numbersView = v with { Busy = false, Error = e.Key }); }
    }

    private async Task NumbersOpAsync(string op, string? objectId, JsonObject body)
    {
        if (Scope() is not { } scope || _numbersView is not { } v) return;
        _numbers.Render(_numbersView = v with { Busy = true, Error = null });
        // The answer is not used; the lines are re-read after the write.
        try { await Api.SendAsync(op, scope, body, objectId, _canon?.Rev, null, null, invalidate: true); }
        catch (PbxManageException e)
        {
            _numbers.Render(_numbersView = v with { Busy = false, Error = e.Key });
            if (e.Action != PbxErrorAction.None) _host.Revoked();
            return;
        }
        await LoadNumbersAsync();
        // The configuration is reloaded in the background so the card and list see the change.
        _ = LoadAsync();
    }

    private void OpenDiag()
    {
        if (Trunk is not { } t) return;
        // The diagnosis starts empty and not read until LoadDiagAsync fills it.
        _diag.Render(_diagView = new PmTrunkDiagView(Ctx, _overview()!, t.Name, null!, false, false, null, []));
        _host.Push(_diagPage = new PmDeskPage(SsText.T("pmTrunkDiagTitle"), _diag.Root));
        _ = LoadDiagAsync();
    }

    /// <summary>The last diagnosis (<c>trunk/diag</c>) and the registration history (<c>trunk/history</c>).</summary>
    private async Task LoadDiagAsync()
    {
        if (Scope() is not { } scope || _diagView is not { } v || _selected is not { } id) return;
        var q = new Dictionary<string, string?> { ["id"] = id };
        try
        {
            // The two reads run one after the other; a failure of either leaves the history
            // unshown.
            var doc = await Api.GetAsync("trunk/diag", scope, q);
            var history = await Api.GetAsync("trunk/history", scope, q);
            // A non-object diagnosis answer means no diagnosis exists yet; Read is set either way
            // so the page stops loading.
            _diag.Render(_diagView = v with
            {
                Doc = doc.ValueKind == JsonValueKind.Object ? PbxTrunkDiag.Parse(doc) : null!, Read = true,
                History = [.. history.GetProperty("items").EnumerateArray().Select(PbxTrunkRegEvent.Parse)],
            });
        }
        catch (PbxManageException e) { _diag.Render(_diagView = v with { Read = true, Error = e.Key }); }
    }

    private async Task RunDiagAsync()
    {
        if (Scope() is not { } scope || _diagView is not { } v || _selected is not { } id) return;
        // The view is marked running and the previous error cleared until the new diagnosis or its
        // error arrives.
        _diag.Render(_diagView = v with { Running = true, Error = null });
        try
        {
            var doc = await Api.SendAsync("trunk.diag", scope, null, id);
            // The new diagnosis replaces the last one; the history is kept as it was.
            _diag.Render(_diagView = _diagView with { Running = false, Read = true, Doc = PbxTrunkDiag.Parse(doc) });
        }
        catch (PbxManageException e)
        {
            _diag.Render(_diagView = _diagView with { Running = false, Error = e.Key });
            if (e.Action != PbxErrorAction.None) _host.Revoked();
        }
    }
}
