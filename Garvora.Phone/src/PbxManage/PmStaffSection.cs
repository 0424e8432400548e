/*
 * Runs the staff page: a member list with a side panel that shows one sheet at a time (card, add,
 * delete or translate), plus a pushed device page. LoadAsync fills the status, health, people and
 * registration fields. Every render builds a fresh view record from those fields, so a reload
 * followed by RenderList and RenderCard redraws everything. Member writes go through RunAsync,
 * which holds one busy flag, records the server's error key and field, and returns the answer for
 * the caller to apply before reloading. Page and Wipe bump a generation counter so answers meant
 * for an earlier page are discarded. One-time passwords are wiped whenever they leave the screen.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Staff: the list with search and filters, the member card, adding a member and connecting a
/// phone, deleting, translate rights, and a phone's device page.
/// </summary>
internal sealed class PmStaffSection
{
    /// <summary>
    /// Which sheet the side panel shows. None, or a sheet whose member is missing from the rows,
    /// hands the host null.
    /// </summary>
    private enum CardKind { None, Card, Add, Delete, Translate }

    /// <summary>
    /// Used when the context getter yields null, so views always receive a context.
    /// </summary>
    private static readonly PhoneSsContext NoCtx = PhoneSsContext.Of(null, null, null, null, null, null);

    private readonly PbxHub _hub;
    private readonly Func<PhoneSsContext?> _ctx;
    private readonly Func<PbxOverview?> _overview;
    private readonly PmStaffHost _host;
    private readonly StaffListScreenPane _list;
    private readonly StaffCardScreenPane _card;
    private readonly PmStaffAddActions _addActions;
    private StaffAddSheetPane _add;
    private readonly StaffDeleteSheetPane _delete;
    private readonly TranslateRightSheetPane _translate;
    private readonly DeviceScreenPane _device;
    /// <summary>
    /// Ticks every 3 s while a device self-check is awaited; PollDiagAsync decides when to stop.
    /// </summary>
    private readonly DispatcherTimer _diagPoll = new() { Interval = TimeSpan.FromSeconds(3) };

    private PbxHubLoad _load = PbxHubLoad.Loading;
    private PbxRouteCanon? _canon;
    private IReadOnlyList<PbxStaffRow> _rows = [];
    private IReadOnlyList<PbxDeviceHealth>? _health;
    private IReadOnlyList<PbxDeviceReg> _regs = [];
    private IReadOnlyList<PbxPerson>? _people;
    private string _query = "";
    private PbxStaffFilter _filter;
    private string? _selected;
    private CardKind _shown;
    private bool _busy;
    /// <summary>
    /// _error is a text key, _errorField the server's field name to mark, _message an already
    /// translated line.
    /// </summary>
    private string? _error, _errorField, _message;
    /// <summary>
    /// The one-time login on screen; its password is wiped before the reference is replaced or
    /// dropped.
    /// </summary>
    private PmOneTime? _oneTime;
    /// <summary>
    /// 1 is the add form; 2 is the step after a member exists (connect a phone, invite, desk
    /// password).
    /// </summary>
    private int _addStep = 1;
    private string? _suggested;
    /// <summary>
    /// The member the add sheet works on: the one just created, or the card's member when opened
    /// from the card.
    /// </summary>
    private PbxStaffOp? _created;
    private bool _inviteSent, _fromCard;
    /// <summary>
    /// What deleting the member would affect, read when the delete sheet opens.
    /// </summary>
    private PbxDeleteEffects _effects = new(0, [], [], false);
    private PbxDeleteState _deleteState = PbxDeleteState.Start;
    private PmDeskPage? _page;
    private string? _deviceId;
    private PmDeviceView? _deviceView;
    private DateTimeOffset _diagSince;
    /// <summary>
    /// Bumped by Page and Wipe; RunAsync, SuggestAsync and LoadAsync compare it after awaiting.
    /// </summary>
    private int _gen;

    public PmStaffSection(PbxHub hub, Func<PhoneSsContext?> ctx, Func<PbxOverview?> overview, PmStaffHost host)
    {
        (_hub, _ctx, _overview, _host) = (hub, ctx, overview, host);
        // Search and filter only re-render from the loaded rows; they never reach the server.
        _list = new StaffListScreenPane(new PmStaffListActions(
            Add: () => OpenAdd(null),
            // Another member's card shows none of this one's one-time login or "Saved" line.
            Select: id => { _oneTime?.Password?.Wipe(); (_selected, _oneTime, _message) = (id, null, null); ShowCard(CardKind.Card); },
            Search: q => { _query = q; RenderList(); },
            Filter: f => { _filter = f; RenderList(); },
            Why: host.Why,
            Retry: () => _ = LoadAsync()));
        // ResetPassword passes once: true so the answer's one-time login is shown instead of a
        // "Saved" line. Admin links escape the extension and id.
        _card = new StaffCardScreenPane(new PmStaffCardActions(
            SaveHead: (name, ext, person, dirty) => _ = SaveHeadAsync(name, ext, person, dirty),
            OpenDevice: OpenDevice,
            ConnectMore: () => { if (Selected is { } op) OpenAdd(op); },
            RingToggle: (conn, on) => _ = WriteAsync("staff.ring", new JsonObject { ["connectionId"] = conn, ["enabled"] = on }),
            Translate: () => ShowCard(CardKind.Translate),
            ResetPassword: () => _ = WriteAsync("staff.resetPassword", null, once: true),
            Disable: () => _ = WriteAsync("staff.disable", null),
            Delete: () => _ = OpenDeleteAsync(),
            Calls: () => { if (Selected is { } op) host.OpenAdmin("/telephony/calls?extension=" + Uri.EscapeDataString(op.Extension)); },
            FireWeb: () => { if (Selected is { } op) host.OpenAdmin("/telephony/staff/" + Uri.EscapeDataString(op.Id)); },
            Copy: Copy,
            Why: host.Why));
        // The actions are kept in _addActions because OpenAdd builds a new add pane on each
        // opening. Done opens the created member's card, and Close returns to the card only when
        // the sheet came from one.
        _add = new StaffAddSheetPane(_addActions = new PmStaffAddActions(
            Create: (external, name, ext, person, number, trunk) => _ = CreateAsync(external, name, ext, person, number, trunk),
            Invite: email => _ = AddWriteAsync("staff.invite", new JsonObject { ["email"] = email.Trim() }),
            DeskPassword: () => _ = AddWriteAsync("staff.resetPassword", null),
            Copy: Copy,
            Done: () => { _selected = _created?.Id ?? _selected; Wipe1(); ShowCard(_selected is null ? CardKind.None : CardKind.Card); },
            Close: () => { Wipe1(); ShowCard(_fromCard ? CardKind.Card : CardKind.None); },
            Why: host.Why));
        // Close falls back to no sheet once the delete reached Gone, since the member is no longer
        // there to show.
        _delete = new StaffDeleteSheetPane(new PmDeleteActions(
            Disable: () => _ = WriteAsync("staff.disable", null, then: () => ShowCard(CardKind.Card)),
            Delete: () => _ = DeleteAsync(false),
            Force: () => _ = DeleteAsync(true),
            Web: () => host.OpenAdmin("/telephony/staff"),
            Diag: () => host.Open(new PbxOpen(PbxTarget.DiagSelftest)),
            Close: () => ShowCard(_deleteState.Step == PbxDeleteStep.Gone ? CardKind.None : CardKind.Card),
            Why: host.Why));
        _translate = new TranslateRightSheetPane(new PmTranslateActions(
            SetPerson: mode => _ = WriteAsync("staff.translatePerson", new JsonObject { ["staffSub"] = Selected?.StaffSub, ["mode"] = mode }),
            SetShared: mode => _ = WriteAsync("staff.translateShared", new JsonObject { ["mode"] = mode }),
            SetLang: lang => _ = WriteAsync("staff.translateLang", new JsonObject { ["lang"] = lang }),
            Policy: () => host.Open(new PbxOpen(PbxTarget.RouteRules, "translate")),
            Close: () => ShowCard(CardKind.Card),
            Why: host.Why));
        _device = new DeviceScreenPane(new PmDeviceActions(
            Diag: () => _ = DeviceDiagAsync(),
            ResetPassword: () => _ = DeviceWriteAsync("device.resetPassword", once: true),
            Revoke: () => _ = DeviceWriteAsync("device.revoke", once: false),
            Retry: () => _ = LoadDeviceAsync(),
            Why: host.Why,
            Copy: Copy));
        // Each tick starts a poll without awaiting it; overlapping ticks are not blocked here.
        _diagPoll.Tick += (_, _) => _ = PollDiagAsync();
    }

    private PhoneSsContext Ctx => _ctx() ?? NoCtx;
    private PbxManageApi Api => _hub.Host.PbxManage;
    private TimeZoneInfo Zone => PbxHubModel.ZoneOf(_overview());
    /// <summary>
    /// Looked up in the latest rows, so it becomes null once a reload no longer lists the member.
    /// </summary>
    private PbxStaffOp? Selected => _rows.FirstOrDefault(r => r.Op.Id == _selected)?.Op;
    private PbxScope? Scope() => _hub.LocationId is { } loc ? PbxHubModel.Scope(_hub.OwnerId, loc, _hub.Host.Sub) : null;

    /// <summary>The staff page; an operator id opens its card, a device id its phone, <paramref name="add"/> the add sheet.</summary>
    public PmDeskPage Page(string? operatorId, bool add, string? deviceId = null)
    {
        // Invalidates answers still pending for the previous page before the fields are reset.
        ++_gen;
        (_selected, _shown, _query, _filter) = (operatorId, CardKind.None, "", PbxStaffFilter.All);
        Wipe1();
        _page = new PmDeskPage(SsText.T("pmStaffTitle"), _list.Root);
        RenderList();
        // Loaded after the window has pushed the page, so its card lands on this page.
        Dispatcher.UIThread.Post(() => _ = LoadAsync(() =>
        {
            // Runs after the first load, so the selected member exists in the rows and its card
            // can render.
            if (add) OpenAdd(null);
            else if (_selected is not null) ShowCard(CardKind.Card);
            if (deviceId is not null) OpenDevice(deviceId);
        }));
        return _page;
    }

    /// <summary>Leaving a page never keeps a one-time password on screen, nor a device check polling.</summary>
    public void OnBack()
    {
        // Stopping the poll here is what ends a device check when the device page is left.
        _diagPoll.Stop();
        _oneTime?.Password?.Wipe();
        _oneTime = null;
        // Clearing the id makes a device answer still in flight drop itself in LoadDeviceAsync.
        _deviceId = null;
    }

    public void Wipe()
    {
        ++_gen;
        OnBack();
        // Wipe1 runs after OnBack, so the one-time password is wiped on both paths before the
        // loaded data is dropped.
        Wipe1();
        (_canon, _rows, _health, _people, _page) = (null, [], null, null, null);
    }

    /// <summary>Drops the transient state of a sheet.</summary>
    private void Wipe1()
    {
        _oneTime?.Password?.Wipe();
        (_busy, _error, _errorField, _message, _oneTime) = (false, null, null, null, null);
        (_addStep, _created, _inviteSent, _fromCard) = (1, null, false, false);
    }

    /// <summary>
    /// Only the first load shows the loading state. Later loads keep the current rows on screen and
    /// swap them when the new status arrives.
    /// </summary>
    private async Task LoadAsync(Action? then = null)
    {
        if (Scope() is not { } scope) return;
        if (_canon is null) { _load = PbxHubLoad.Loading; RenderList(); }
        // The generation getter, load-state setter, revoke handler and render callback are handed
        // to PmSectionLoad together with the read. The read returns a closure that applies all
        // fields at once.
        await PmSectionLoad.RunAsync(() => _gen, async () =>
        {
            // Health and people start before status is awaited, so the three reads overlap. Their
            // failures become null through TryAsync, while a status failure fails the load.
            var health = TryAsync(() => PbxStaffApi.DeviceHealthAsync(Api, scope));
            var people = TryAsync(() => PbxStaffApi.PeopleAsync(Api, scope));
            var canon = await Api.StatusAsync(scope);
            var (h, p) = (await health, await people);
            return () =>
            {
                (_canon, _health, _people) = (canon, h, p);
                // Registrations come from the raw status. Rows join operators with health and
                // registrations, so a missing health list still yields rows.
                _regs = PbxStaffModel.Registrations(canon.Raw);
                _rows = PbxStaffModel.Rows(canon.Operators, _health, _regs);
            };
        }, load => _load = load, _host.Revoked, () => { RenderList(); RenderCard(); }, then);
    }

    /// <summary>
    /// Returns null for any failure except cancellation and a PbxManageException with an error
    /// action. Those two propagate, so lost access still reaches the revoke handler.
    /// </summary>
    private static async Task<T?> TryAsync<T>(Func<Task<T>> read) where T : class
    {
        try { return await read(); }
        catch (PbxManageException e) when (e.Action != PbxErrorAction.None) { throw; }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    private void RenderList() =>
        _list.Render(new PmStaffListView(_load, Ctx, _overview(), _rows, _query, _filter, _selected, Zone));

    private void ShowCard(CardKind kind)
    {
        _shown = kind;
        // Every sheet but Add starts with no error shown. OpenAdd has already cleared it through
        // Wipe1.
        if (kind != CardKind.Add) (_error, _errorField) = (null, null);
        RenderList();
        RenderCard();
        // A member-based sheet whose member is not in the rows passes null, which closes the
        // panel.
        _host.ShowCard(kind switch
        {
            CardKind.Card when Selected is not null => _card.Root,
            CardKind.Add => _add.Root,
            CardKind.Delete when Selected is not null => _delete.Root,
            CardKind.Translate when Selected is not null => _translate.Root,
            _ => null,
        });
    }

    private void RenderCard()
    {
        var row = _rows.FirstOrDefault(r => r.Op.Id == _selected);
        var overview = _overview();
        // The linked person is matched by staff sub. It feeds the translate line, and null means
        // the member has no linked person.
        var person = row?.Op.StaffSub is { } sub ? _people?.FirstOrDefault(p => p.Sub == sub) : null;
        switch (_shown)
        {
            case CardKind.Card when row is not null:
                _card.Render(new PmStaffCardView(row, Ctx, overview, _people, _busy, _error, _errorField, _message, _oneTime,
                    _health, _regs, PbxStaffModel.TranslateLine(row.Op, person?.CallTranslate), Zone));
                break;
            case CardKind.Add:
                _add.Render(new PmStaffAddView(_addStep, _suggested,
                    [.. (_canon?.Trunks ?? []).Where(t => t.Enabled).Select(t => (t.Id, t.Name))], _people, Ctx, overview, _busy,
                    _error, _errorField, _created, _inviteSent, !PbxStaffModel.State("staff.selfInstall", Ctx, overview).IsEnabled,
                    _oneTime, _fromCard));
                break;
            case CardKind.Delete when row is not null:
                _delete.Render(new PmDeleteView(Ctx, overview!, row.Op, _effects, _deleteState, _busy, _error));
                break;
            case CardKind.Translate when row is not null:
                // A member without a linked person or setting is shown with mode "inherit".
                _translate.Render(new PmTranslateView(Ctx, overview!, row.Op, person?.CallTranslate ?? "inherit", person?.Owner == true,
                    PbxStaffModel.TranslateLine(row.Op, person?.CallTranslate), _busy, _error));
                break;
        }
    }

    private void OpenAdd(PbxStaffOp? fromCard)
    {
        Wipe1();
        // A new sheet and no old suggestion: the pane keeps its typed fields across renders, so the
        // last member's name, extension and e-mail would stand in this one's.
        _add = new StaffAddSheetPane(_addActions);
        (_fromCard, _created, _addStep, _suggested) = (fromCard is not null, fromCard, fromCard is null ? 1 : 2, null);
        // Opened from a card, the sheet starts at step 2 with that member as _created. Its invite
        // and desk-password writes then act on that member, and no extension is suggested.
        ShowCard(CardKind.Add);
        if (fromCard is null) _ = SuggestAsync();
    }

    /// <summary>The server's next free extension for the add form.</summary>
    private async Task SuggestAsync()
    {
        if (Scope() is not { } scope) return;
        try
        {
            var gen = _gen;
            var e = await Api.GetAsync("staff/suggest", scope);
            // The answer is dropped if the page changed or the add sheet closed meanwhile. A
            // missing "extension" property leaves no suggestion.
            if (gen != _gen || _shown != CardKind.Add) return;
            _suggested = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("extension", out var x) ? x.GetString() : null;
            RenderCard();
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    private async Task CreateAsync(bool external, string name, string ext, string? person, string number, string? trunk)
    {
        // An empty extension is sent as null. Number and trunk are sent only for an external
        // member and are null for an app member.
        var result = await RunAsync("staff.create", new JsonObject
        {
            ["kind"] = external ? "external" : "app", ["name"] = name.Trim(), ["extension"] = ext.Length == 0 ? null : ext,
            ["staffSub"] = person, ["externalNumber"] = external ? number.Trim() : null, ["trunkId"] = external ? trunk : null,
        }, null);
        // A failed create ends here. When the extension was the bad field, a fresh suggestion is
        // fetched so the form can offer another free one.
        if (result is not { ValueKind: JsonValueKind.Object } e) { if (_errorField == "extension") _ = SuggestAsync(); return; }
        _created = PbxStaffOp.Parse(e.GetProperty("operator"));
        // The new member becomes the selection and the sheet moves to step 2. The reload makes the
        // member appear in the rows.
        _selected = _created.Id;
        _oneTime = OneTimeOf(e);
        _addStep = 2;
        await LoadAsync();
    }

    private async Task AddWriteAsync(string op, JsonObject? body)
    {
        // Invite and desk password need a member, so they do nothing before the create succeeded.
        if (_created is not { } created) return;
        var result = await RunAsync(op, body, created.Id);
        if (result is not { } e) return;
        // An invite only flips the sent flag; any other write shows the answer's one-time login.
        if (op == "staff.invite") _inviteSent = true;
        else _oneTime = OneTimeOf(e);
        RenderCard();
        // The write raised the PBX revision; the next create sends the new one.
        await LoadAsync();
    }

    private async Task SaveHeadAsync(string name, string ext, string? person, bool personDirty)
    {
        if (Selected is not { } op) return;
        // The extension is checked locally first, so an invalid one marks the field without a
        // request.
        if (!PbxStaffModel.ValidExtension(ext.Trim())) { (_error, _errorField) = ("pmErrInvalidField", "extension"); RenderCard(); return; }
        var body = new JsonObject { ["name"] = name.Trim(), ["extension"] = ext.Trim() };
        // staffSub is sent only when the person choice changed, so an untouched link is not
        // rewritten. A changed-to-none choice sends JSON null.
        if (personDirty) body["staffSub"] = person;
        if (await RunAsync("staff.update", body, op.Id) is null) return;
        // Editing ends only after the server accepted the change; a failure leaves the form open
        // with its error.
        _card.Editing = false;
        _message = SsText.T("pmSaved");
        await LoadAsync();
    }

    /// <summary>A write on the selected member; the answer's one-time login replaces the shown one.</summary>
    private async Task WriteAsync(string op, JsonObject? body, bool once = false, Action? then = null)
    {
        if (Selected is not { } member) return;
        var result = await RunAsync(op, body, member.Id);
        if (result is not { } e) return;
        // A once write shows the answer's one-time login and no "Saved" line; any other write
        // shows "Saved".
        _message = once ? null : SsText.T("pmSaved");
        if (once) _oneTime = OneTimeOf(e);
        await LoadAsync();
        // Runs after the reload, so the callback sees the refreshed rows.
        then?.Invoke();
    }

    private async Task OpenDeleteAsync()
    {
        if (Selected is not { } op || Scope() is not { } scope) return;
        // The sheet opens before the effects arrive and re-renders when the read finishes. A
        // PbxManageException shows its key as the sheet's error.
        _deleteState = PbxDeleteState.Start;
        ShowCard(CardKind.Delete);
        try
        {
            _effects = PbxDeleteEffects.Parse(await Api.GetAsync("staff/delete-effects", scope,
                new Dictionary<string, string?> { ["id"] = op.Id }));
        }
        catch (PbxManageException e) { _error = e.Key; }
        RenderCard();
    }

    private async Task DeleteAsync(bool force)
    {
        if (Selected is not { } op) return;
        var result = await RunAsync("staff.delete", new JsonObject { ["force"] = force }, op.Id);
        if (result is not { } e) return;
        // The answer decides the next delete step shown. Only a completed deletion triggers a
        // reload, and that reload removes the member from the rows.
        _deleteState = PbxDeleteState.Parse(e);
        RenderCard();
        if (_deleteState.Step == PbxDeleteStep.Gone) await LoadAsync();
    }

    /// <summary>Runs one op with the sheet busy; a failure becomes the sheet's error and field.</summary>
    private async Task<JsonElement?> RunAsync(string op, JsonObject? body, string? objectId)
    {
        // One busy flag covers every member write, so a second write while one runs returns null
        // without a request.
        if (Scope() is not { } scope || _busy) return null;
        var gen = _gen;
        (_busy, _error, _errorField, _message) = (true, null, null, null);
        RenderCard();
        try
        {
            // Sends the revision the rows were loaded with, and the member's id as the object.
            var result = await Api.SendAsync(op, scope, body, objectId, _canon?.Rev, null, null, invalidate: true);
            // An answer for an earlier page is returned as null, so callers apply nothing to the
            // new page.
            return gen == _gen ? result : null;
        }
        catch (PbxManageException e)
        {
            if (gen == _gen) (_error, _errorField) = (e.Key, e.Field);
            // Lost access is reported even when the page changed, since it concerns the whole
            // location.
            if (e.Action != PbxErrorAction.None) _host.Revoked();
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen == _gen) _error = "pmErrGeneric";
            return null;
        }
        finally
        {
            // A stale run leaves the flags alone, because Page or Wipe already reset them.
            if (gen == _gen) { _busy = false; RenderCard(); }
        }
    }

    /// <summary>
    /// Reads the "desk" object of an answer. Login and server stay plain strings; the password is
    /// wrapped in a PbxSecret. A desk object without a password yields a one-time entry with no
    /// secret.
    /// </summary>
    private static PmOneTime? OneTimeOf(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("desk", out var d) && d.ValueKind == JsonValueKind.Object
            ? new PmOneTime(Str(d, "login"), Str(d, "server"), Str(d, "password") is { } p ? new PbxSecret(p) : null)
            : null;

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private void Copy(string text)
    {
        // The copy is started without awaiting it, and the toast appears at once.
        _ = PmSecureScreen.CopyTextAsync(_list.Root, text);
        _host.Toast(SsText.T("pmCopied"));
    }

    // --- The device page ---------------------------------------------------------------------

    private void OpenDevice(string connectionId)
    {
        if (Selected is not { } op) return;
        _deviceId = connectionId;
        var conn = op.Connections.FirstOrDefault(c => c.Id == connectionId);
        // Until the device is read, a connection missing from the member's list is treated as an
        // enabled account.
        var device = new PbxDeviceRef(connectionId, conn?.IsAccount ?? true, false, conn?.Label, conn?.Platform, conn?.Enabled ?? true);
        _deviceView = new PmDeviceView(Ctx, _overview()!, op, device, null, false, null!, [], new PbxPushChannel("none", null, null),
            Zone, Loading: true);
        _device.Render(_deviceView);
        _host.Push(new PmDeskPage(DeviceScreenPane.TitleOf(op, device), _device.Root));
        _ = LoadDeviceAsync();
    }

    /// <summary><c>GET /v1/pbx/staff/device?id=</c>: the device, the app's report, the PBX's view and history.</summary>
    private async Task LoadDeviceAsync()
    {
        // Nothing happens unless a device page is open with a view to update.
        if (Scope() is not { } scope || _deviceId is not { } id || _deviceView is not { } v) return;
        try
        {
            var e = await Api.GetAsync("staff/device", scope, new Dictionary<string, string?> { ["id"] = id });
            // The page was left or another device opened during the read, so this answer is
            // discarded.
            if (_deviceId != id) return;
            // Device and push keep their earlier values when absent. A missing report or stability
            // becomes null, and a missing history becomes empty.
            _deviceView = v with
            {
                Device = e.TryGetProperty("device", out var d) ? PbxDeviceRef.Parse(d) : v.Device,
                Report = e.TryGetProperty("report", out var r) && r.ValueKind == JsonValueKind.Object ? PbxDeviceReport.Parse(r) : null,
                ReportFailed = false,
                Stability = e.TryGetProperty("stability", out var s) && s.ValueKind == JsonValueKind.Object ? PbxStability.Parse(s) : null!,
                History = e.TryGetProperty("history", out var h) && h.ValueKind == JsonValueKind.Array
                    ? [.. h.EnumerateArray().Select(PbxDeviceRegEvent.Parse)] : [],
                Push = e.TryGetProperty("push", out var p) ? PbxPushChannel.Parse(p) : v.Push,
                Loading = false, Ctx = Ctx, Overview = _overview()!,
            };
            _device.Render(_deviceView);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (_deviceId != id) return;
            // The view keeps its last data and shows the error key, or "pmErrGeneric" for failures
            // that are not PbxManageException.
            _deviceView = v with { Loading = false, ReportFailed = true, Error = e is PbxManageException m ? m.Key : "pmErrGeneric" };
            _device.Render(_deviceView);
            if (e is PbxManageException { Action: not PbxErrorAction.None }) _host.Revoked();
            return;
        }
    }

    /// <summary>Asks the app to check itself, then waits up to 30 s for a run newer than the request.</summary>
    private async Task DeviceDiagAsync()
    {
        if (_deviceView is not { } v || Scope() is not { } scope) return;
        // The time is taken before the request, so any self-check run recorded at or after it
        // counts as the answer.
        _diagSince = DateTimeOffset.UtcNow;
        _device.Render(_deviceView = v with { Phase = PbxDiagPhase.Waiting, Error = null, Message = null });
        try
        {
            await Api.SendAsync("device.diag", scope, new JsonObject { ["connectionId"] = v.Device.ConnectionId });
            // Polling starts only after the request succeeded; a failed request returns the view
            // to idle with its error.
            _diagPoll.Start();
        }
        catch (PbxManageException e)
        {
            _device.Render(_deviceView = _deviceView with { Phase = PbxDiagPhase.Idle, Error = e.Key });
        }
    }

    private async Task PollDiagAsync()
    {
        // With no device view there is nothing to update, so the timer is stopped.
        if (_deviceView is null) { _diagPoll.Stop(); return; }
        await LoadDeviceAsync();
        if (_deviceView is not { } v) return;
        // Done when the report holds a run at or after the request time.
        var done = v.Report?.Runs.Any(r => r.At >= _diagSince) == true;
        // Keeps waiting while under 30 s. A tick 31 s after the request with no newer run ends the
        // wait as TimedOut.
        if (!done && DateTimeOffset.UtcNow - _diagSince < TimeSpan.FromSeconds(30)) return;
        _diagPoll.Stop();
        _device.Render(_deviceView = v with { Phase = done ? PbxDiagPhase.Done : PbxDiagPhase.TimedOut });
    }

    private async Task DeviceWriteAsync(string op, bool once)
    {
        // A write already running on this device blocks another, using the view's own busy flag.
        if (_deviceView is not { } v || Scope() is not { } scope || v.Busy) return;
        _device.Render(_deviceView = v with { Busy = true, Error = null, Message = null });
        try
        {
            var e = await Api.SendAsync(op, scope, new JsonObject { ["connectionId"] = v.Device.ConnectionId }, invalidate: true);
            // Password reset shows the answer's one-time login; revoke shows "Saved".
            _deviceView = _deviceView with { Busy = false, OneTime = once ? OneTimeOf(e) : null, Message = once ? null : SsText.T("pmSaved") };
        }
        catch (PbxManageException e)
        {
            _deviceView = _deviceView with { Busy = false, Error = e.Key };
            if (e.Action != PbxErrorAction.None) _host.Revoked();
        }
        _device.Render(_deviceView);
        // The device is re-read first, then the staff rows are reloaded in the background so
        // connection state matches.
        await LoadDeviceAsync();
        _ = LoadAsync();
    }
}
