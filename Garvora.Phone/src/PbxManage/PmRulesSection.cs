/*
 * Runs the rules page: a list of rule cards, plus one editor pane per card, all rendered from the
 * same loaded rules data. Selecting a card renders its editor and hands it to the host. Editors
 * save through SaveAsync, which sends each changed part in order and then reloads. A generation
 * counter, bumped by Page and Wipe, makes late loads and saves discard their results.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Rules: the list of seven cards and their editors, saved through the rule ops.</summary>
internal sealed class PmRulesSection
{
    /// <summary>
    /// Fallback used whenever the context getter returns null.
    /// </summary>
    private static readonly PhoneSsContext NoCtx = PhoneSsContext.Of(null, null, null, null, null, null);

    private readonly PbxHub _hub;
    private readonly Func<PhoneSsContext?> _ctx;
    private readonly Func<PbxOverview?> _overview;
    private readonly PmRulesHost _host;
    private readonly RulesScreenPane _list;
    private readonly RuleTranslateScreenPane _translate;
    private readonly RuleIntercomScreenPane _intercom;
    private readonly RuleRecordingScreenPane _recording;
    private readonly RulePresenceScreenPane _presence;
    private readonly RuleConnectionScreenPane _connection;
    private readonly RuleSecurityScreenPane _security;
    private readonly RuleHoursScreenPane _hours;
    private PbxHubLoad _load = PbxHubLoad.Loading;
    private PbxRulesData _data = PbxRulesData.Empty;
    private PbxRuleCard? _selected;
    /// <summary>
    /// _busy blocks a second save while one runs. _keepDraft tells editors to keep the user's
    /// unsaved input; it is set after a failed save or a local error.
    /// </summary>
    private bool _busy, _keepDraft;
    private string? _error;
    private int _gen;

    public PmRulesSection(PbxHub hub, Func<PhoneSsContext?> ctx, Func<PbxOverview?> overview, PmRulesHost host)
    {
        (_hub, _ctx, _overview, _host) = (hub, ctx, overview, host);
        _list = new RulesScreenPane(new PmRulesListActions(Select, host.Why, () => _ = LoadAsync()));
        // All seven editors share these actions. LocalError keeps the draft and re-renders only
        // the card.
        var a = new PmRuleActions(
            Why: host.Why,
            OpenWeb: () => host.OpenAdmin("/telephony/rules"),
            OpenPerson: sub => _ = OpenPersonAsync(sub),
            Save: (card, bodies) => _ = SaveAsync(card, bodies),
            LocalError: key => { (_error, _keepDraft) = (key, true); RenderCard(); });
        _translate = new RuleTranslateScreenPane(a);
        _intercom = new RuleIntercomScreenPane(a);
        _recording = new RuleRecordingScreenPane(a);
        _presence = new RulePresenceScreenPane(a);
        _connection = new RuleConnectionScreenPane(a);
        _security = new RuleSecurityScreenPane(a);
        _hours = new RuleHoursScreenPane(a, new PmSetupStore(hub, ctx, overview), host.Toast);
    }

    private PhoneSsContext Ctx => _ctx() ?? NoCtx;
    private PbxManageApi Api => _hub.Host.PbxManage;
    private PbxScope? Scope() => _hub.LocationId is { } loc ? PbxHubModel.Scope(_hub.OwnerId, loc, _hub.Host.Sub) : null;

    /// <summary>The rules page; a card opens its editor beside the list.</summary>
    public PmDeskPage Page(PbxRuleCard? card)
    {
        ++_gen;
        (_selected, _busy, _error, _keepDraft) = (null, false, null, false);
        var page = new PmDeskPage(SsText.T("pmRulesTitle"), _list.Root);
        RenderList();
        // Loaded after the window has pushed the page, so the editor lands on this page.
        Dispatcher.UIThread.Post(() => _ = LoadAsync(() => { if (card is { } c) Select(c); }));
        return page;
    }

    public void Wipe()
    {
        ++_gen;
        (_data, _selected, _load) = (PbxRulesData.Empty, null, PbxHubLoad.Loading);
        // The hours editor is told to wipe as well.
        _hours.Wipe();
    }

    /// <summary><c>GET /v1/pbx/rules</c>: everything the editors read.</summary>
    private async Task LoadAsync(Action? then = null)
    {
        if (Scope() is not { } scope) return;
        await PmSectionLoad.RunAsync(() => _gen, async () =>
        {
            var data = PbxRulesData.Parse(await Api.GetAsync("rules", scope));
            // The parsed data is returned as an action for the loader to apply.
            return () => _data = data;
        }, load => _load = load, _host.Revoked, () => { RenderList(); RenderCard(); }, then);
    }

    private void RenderList() => _list.Render(new PmRulesListView(_load, Ctx, _overview()!, _data, _selected));

    private void Select(PbxRuleCard card)
    {
        (_selected, _error, _keepDraft) = (card, null, false);
        RenderList();
        // The list is re-rendered so the selection moves, then the editor root goes to the host
        // and the card gets focus in the list.
        _host.ShowCard(RenderCard()!);
        _list.FocusSelected(card);
    }

    /// <summary>Renders the open editor and gives its root.</summary>
    private Control? RenderCard()
    {
        // Every editor gets the same view; only the selected one is rendered.
        var v = new PmRuleView(Ctx, _overview()!, _data, _busy, _error, _keepDraft);
        switch (_selected)
        {
            case PbxRuleCard.Translate: _translate.Render(v); return _translate.Root;
            case PbxRuleCard.Intercom: _intercom.Render(v); return _intercom.Root;
            case PbxRuleCard.Recording: _recording.Render(v); return _recording.Root;
            case PbxRuleCard.Presence: _presence.Render(v); return _presence.Root;
            case PbxRuleCard.Connection: _connection.Render(v); return _connection.Root;
            case PbxRuleCard.Security: _security.Render(v); return _security.Root;
            case PbxRuleCard.Hours: _hours.Render(v); return _hours.Root;
            default: return null;
        }
    }

    /// <summary>Sends each changed part in turn; a failure keeps the draft and shows why.</summary>
    private async Task SaveAsync(PbxRuleCard card, IReadOnlyList<(string Endpoint, System.Text.Json.Nodes.JsonObject Fields)> bodies)
    {
        // Only one save runs at a time; a call while busy is ignored.
        if (Scope() is not { } scope || _busy) return;
        // When nothing has changed, only the saved toast is shown and nothing is sent.
        if (bodies.Count == 0) { _host.Toast(SsText.T("pmSaved")); return; }
        var gen = _gen;
        (_busy, _error) = (true, null);
        RenderCard();
        try
        {
            // Parts are sent one after another. If the second of two parts fails, the first stays
            // saved, the error shows, and the reload brings in what the server now holds.
            foreach (var (op, fields) in bodies) await Api.SendAsync(op, scope, fields, invalidate: true);
            // A save that finishes after Page or Wipe leaves the fields alone.
            if (gen != _gen) return;
            (_busy, _keepDraft) = (false, false);
            _host.Toast(SsText.T("pmSaved"));
            await LoadAsync();
        }
        catch (PbxManageException e)
        {
            if (gen != _gen) return;
            (_busy, _error, _keepDraft) = (false, e.Key, true);
            if (e.Action != PbxErrorAction.None) _host.Revoked();
            RenderCard();
            // Reloads even after a failure, since earlier parts may already be saved.
            await LoadAsync();
        }
    }

    /// <summary>Opens the staff member linked to a person.</summary>
    private async Task OpenPersonAsync(string sub)
    {
        if (Scope() is not { } scope) return;
        try
        {
            // The status is fetched fresh to map the person to an operator. If no operator has
            // that sub, the operators target opens with a null id.
            var canon = await Api.StatusAsync(scope);
            _host.Open(new PbxOpen(PbxTarget.Operators, canon.Operators.FirstOrDefault(o => o.StaffSub == sub)?.Id));
        }
        catch (PbxManageException e) { _host.Why(e.Key); }
    }
}
