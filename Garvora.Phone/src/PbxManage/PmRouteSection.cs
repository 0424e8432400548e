/*
 * Drives the routes page and its four side cards from one immutable state record, which Show
 * replaces whole before re-rendering every pane. All five panes share one action record. Its
 * closures either change the state locally or start a write through WriteAsync, which guards the
 * write with a busy key, sends one operation and then reloads the status. A generation counter,
 * bumped by Page and Wipe, lets late load, check and write results be dropped once the page has
 * been reopened or left. Page resets the view and loads before it opens any card named by its id.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Routes: the routes page with day/night, inbound sections and the blocklist, and its cards —
/// an inbound route, outbound routing, ring groups and the route check.
/// </summary>
internal sealed class PmRouteSection
{
    private readonly PbxHub _hub;
    private readonly Func<PhoneSsContext?> _ctx;
    private readonly Func<PbxOverview?> _overview;
    private readonly PmRouteHost _host;
    /// <summary>
    /// Keys of writes in flight. The same set is passed into the state record, so panes read it,
    /// and Page and Wipe clear it when a new generation starts.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);
    private readonly RoutesScreenPane _list;
    private readonly RouteInboundScreenPane _inbound;
    private readonly RouteOutboundScreenPane _outbound;
    private readonly RingGroupsScreenPane _groups;
    private readonly RouteCheckScreenPane _check;
    private PmRoutesState _s;
    private PmDeskPage? _page;
    private Control? _shown;
    /// <summary>
    /// Async work captures this at its start and drops its result when the value has changed since.
    /// </summary>
    private int _gen;

    public PmRouteSection(PbxHub hub, Func<PhoneSsContext?> ctx, Func<PbxOverview?> overview, PmRouteHost host)
    {
        (_hub, _ctx, _overview, _host) = (hub, ctx, overview, host);
        // Starts in the Loading state with no status and no card; the last argument is the shared
        // busy set.
        _s = new PmRoutesState(PbxHubLoad.Loading, null, null, null, [], null, null, PmRouteCard.None, null, false, null, null, null,
            null, null, null, null, false, null, false, _busy);
        // Writes to the same object share a busy key, so the three outbound settings cannot
        // overlap and neither can group saves and deletes, while toggles are keyed per route id.
        // Follow-up closures, such as storing Closed, clearing the group draft or clearing the
        // block field, run only after a write succeeds in the same generation.
        var a = new PmRouteActions(
            Open: host.Open,
            OpenLine: OpenLine,
            OpenOutbound: () => Show(_s with { Card = PmRouteCard.Outbound, Error = null }),
            OpenGroups: () => Show(_s with { Card = PmRouteCard.Groups, Error = null }),
            OpenCheck: line => { Show(_s with { Card = PmRouteCard.Check, Error = null }); if (line is not null) _ = CheckAsync(line); },
            Tab: outbound => Show(_s with { OutboundTab = outbound }),
            SetClosed: closed => _ = WriteAsync("daynight", "daynight.set", new JsonObject { ["closed"] = closed }, null,
                () => _s = _s with { Closed = closed }),
            Toggle: (id, on) => _ = WriteAsync("toggle:" + id, "route.toggle", new JsonObject { ["enabled"] = on }, id),
            Draft: d => _s = _s with { Draft = d },
            SaveRoute: check => _ = SaveRouteAsync(check),
            OutboundEnabled: on => _ = WriteAsync("outbound", "outbound.set", new JsonObject { ["enabled"] = on }, null),
            OutboundFallback: via => _ = WriteAsync("outbound", "outbound.set",
                new JsonObject { ["fallback"] = new JsonObject { ["ref"] = via.Ref, ["kind"] = via.Kind } }, null),
            OutboundCountries: (mode, list) => _ = WriteAsync("outbound", "outbound.set", new JsonObject
                { ["countriesMode"] = mode, ["countries"] = new JsonArray([.. list.Select(c => (JsonNode?)c)]) }, null),
            SelectGroup: SelectGroup,
            GroupDraft: d => _s = _s with { GroupDraft = d },
            SaveGroup: () => { if (_s.GroupDraft is { } d) _ = WriteAsync("group", "group.save", d.ToJson(), d.Id,
                () => _s = _s with { GroupDraft = null, GroupId = null }); },
            DeleteGroup: () => { if (_s.GroupId is { } id) _ = WriteAsync("group", "group.delete", null, id,
                () => _s = _s with { GroupDraft = null, GroupId = null }); },
            BlockAdd: number => _ = WriteAsync("block", "blocklist.add", new JsonObject { ["number"] = PbxRoutes.CleanPhone(number) }, null,
                () => _list!.ClearBlock()),
            BlockRemove: value => _ = WriteAsync("block", "blocklist.remove", new JsonObject { ["value"] = value }, null),
            Check: line => _ = CheckAsync(line),
            EditWeb: () => host.OpenAdmin("/telephony/routes"),
            Why: host.Why,
            Retry: () => _ = LoadAsync());
        _list = new RoutesScreenPane(a);
        _inbound = new RouteInboundScreenPane(a);
        _outbound = new RouteOutboundScreenPane(a);
        _groups = new RingGroupsScreenPane(a);
        _check = new RouteCheckScreenPane(a);
    }

    private PbxManageApi Api => _hub.Host.PbxManage;
    /// <summary>
    /// Null while no location is chosen; loads, checks and writes then return without doing
    /// anything.
    /// </summary>
    private PbxScope? Scope() => _hub.LocationId is { } loc ? PbxHubModel.Scope(_hub.OwnerId, loc, _hub.Host.Sub) : null;

    /// <summary>
    /// The routes page. The id names a line (its inbound card; <paramref name="isNew"/> starts a new
    /// simple route), a trunk (the page filtered to it), or a card: "outbound", "groups", "check".
    /// </summary>
    public PmDeskPage Page(string? id, bool isNew)
    {
        // Bumping the generation and clearing busy keys makes any work still running from an
        // earlier visit discard its result.
        ++_gen;
        _busy.Clear();
        // The loaded status, hours and outbound tab are kept, so a reopened page shows the last
        // known data while it reloads.
        _s = _s with { Card = PmRouteCard.None, LineId = null, TrunkFilter = null, Draft = null, GroupDraft = null, GroupId = null,
            Check = null, CheckLineId = null, Error = null, Closed = null };
        _shown = null;
        _page = new PmDeskPage(SsText.T("pmRoutesTitle"), _list.Root);
        Render();
        // The id is resolved only after loading, because trunks and lines are looked up in the
        // fresh status. An id that matches no case leaves the plain list.
        _ = LoadAsync(() =>
        {
            switch (id)
            {
                case "outbound": Show(_s with { Card = PmRouteCard.Outbound }); break;
                case "groups": Show(_s with { Card = PmRouteCard.Groups }); break;
                case "check": Show(_s with { Card = PmRouteCard.Check }); break;
                // A trunk match is tried before a line match, so an id known as both filters the
                // list instead of opening a line.
                case { } x when _s.Canon?.Trunk(x) is not null: Show(_s with { TrunkFilter = x }); break;
                case { } x when _s.Canon?.Line(x) is not null:
                    OpenLine(x);
                    // For a new route the default draft replaces the one OpenLine took from the
                    // line's current route.
                    if (isNew) Show(_s with { Draft = PbxSimpleRoute.Default });
                    break;
            }
        });
        return _page;
    }

    public void OnBack(PmDeskPage page)
    {
        // Only the current page instance wipes the section; going back from an older page leaves
        // the live one alone.
        if (ReferenceEquals(page, _page)) Wipe();
    }

    public void Wipe()
    {
        ++_gen;
        _busy.Clear();
        (_page, _shown) = (null, null);
        _s = _s with { Card = PmRouteCard.None, Draft = null, GroupDraft = null, Check = null };
    }

    private async Task LoadAsync(Action? then = null)
    {
        if (Scope() is not { } scope) return;
        // The loading state is shown only when nothing is loaded yet, so reloads after a write
        // keep the current content visible.
        if (_s.Canon is null) Show(_s with { Load = PbxHubLoad.Loading });
        await PmSectionLoad.RunAsync(() => _gen, async () =>
        {
            var canon = await Api.StatusAsync(scope);
            // The fetch returns the change as an action rather than applying it, and the loader
            // also gets the generation getter.
            return () => _s = _s with { Canon = canon, Hours = canon.Hours, RoutingNow = canon.RoutingNow };
        }, load => _s = _s with { Load = load }, _host.Revoked, () => Show(_s), then);
    }

    private void OpenLine(string lineId)
    {
        if (_s.Canon is not { } c || c.Line(lineId) is not { } line) return;
        // The shadow is the first enabled rule that is tied to no line, is not a simple route, and
        // covers this line's trunk or every trunk. Example: an enabled rule with no line and no
        // trunk shadows every line.
        var shadow = c.Rules.FirstOrDefault(r => r.Enabled && r.LineId is null && r.Simple is null
            && (r.TrunkId is null || r.TrunkId == line.TrunkId));
        Show(_s with
        {
            Card = PmRouteCard.Inbound, LineId = lineId, Error = null, Shadow = shadow is null ? null : shadow.Name ?? shadow.Id,
            Draft = PbxRoutes.Shape(c, lineId) is PbxRouteShape.Simple s ? s.Route : PbxSimpleRoute.Default,
        });
    }

    private void SelectGroup(string? id)
    {
        // Choosing nothing while an unsaved new group is open closes that draft instead of
        // starting another.
        if (id is null && _s.GroupDraft is { Id: null } && _s.GroupId is null)
        {
            Show(_s with { GroupDraft = null, Error = null });
            return;
        }
        // An id not found among the groups acts like null: GroupId becomes null and a blank new
        // draft opens.
        var group = id is null ? null : _s.Canon?.Groups.FirstOrDefault(g => g.Id == id);
        Show(_s with { Card = PmRouteCard.Groups, GroupId = group?.Id, Error = null,
            GroupDraft = group is null ? PbxRingGroupDraft.New : PbxRingGroupDraft.Of(group) });
    }

    private async Task SaveRouteAsync(bool check)
    {
        if (_s.LineId is not { } line || _s.Draft is not { } d) return;
        // The check card opens only when the save succeeded in this generation.
        if (await WriteAsync("save", "route.simple", new JsonObject { ["lineId"] = line, ["route"] = d.ToJson() }, null) && check)
        {
            Show(_s with { Card = PmRouteCard.Check });
            await CheckAsync(line);
        }
    }

    /// <summary><c>GET /v1/pbx/route/check?line=</c>: where a call to the line goes right now.</summary>
    private async Task CheckAsync(string lineId)
    {
        if (Scope() is not { } scope || _s.Canon is not { } c) return;
        var gen = _gen;
        Show(_s with { CheckLineId = lineId, CheckLoading = true, Check = null, Error = null });
        try
        {
            var e = await Api.GetAsync("route/check", scope, new Dictionary<string, string?> { ["line"] = lineId });
            // Dropped if the page was reset or a check for another line started meanwhile.
            if (gen != _gen || _s.CheckLineId != lineId) return;
            Show(_s with { CheckLoading = false, Check = PbxRouteChecks.Walk(e, c, PmKit.T) });
        }
        catch (PbxManageException e)
        {
            if (gen == _gen) Show(_s with { CheckLoading = false, Error = e.Key });
        }
    }

    /// <summary>One write under a busy key; the configuration is read again after it.</summary>
    private async Task<bool> WriteAsync(string busyKey, string op, JsonObject? body, string? objectId, Action? then = null)
    {
        // If the key is already busy, the same kind of write is running, and this call returns
        // false without sending.
        if (Scope() is not { } scope || !_busy.Add(busyKey)) return false;
        var gen = _gen;
        Show(_s with { Error = null, ErrorWeb = false });
        var ok = false;
        try
        {
            await Api.SendAsync(op, scope, body, objectId, _s.Canon?.Rev, null, null, invalidate: true);
            // A write that finishes after a reset counts as failed, so its follow-up and toast are
            // skipped.
            ok = gen == _gen;
            if (ok)
            {
                then?.Invoke();
                _host.Toast(SsText.T("pmSaved"));
            }
        }
        catch (PbxManageException e)
        {
            if (gen != _gen) return false;
            // ErrorWeb marks errors that only the web admin can handle.
            _s = _s with { Error = e.Key, ErrorWeb = e.Key is "pmWhyWebOnly" or "pmWhyComplexRule" || e.Code == "web_only" };
            if (e.Action != PbxErrorAction.None) _host.Revoked();
        }
        finally { if (gen == _gen) _busy.Remove(busyKey); }
        // Reloads after success and failure alike, so the panes reflect the server's
        // configuration.
        if (gen == _gen) await LoadAsync();
        return ok;
    }

    private void Show(PmRoutesState s)
    {
        _s = s;
        Render();
    }

    private void Render()
    {
        _s = _s with { Ctx = _ctx(), Overview = _overview() };
        _list.Render(_s);
        Control? card = null;
        if (_s.Load == PbxHubLoad.Loaded)
            switch (_s.Card)
            {
                case PmRouteCard.Inbound: _inbound.Render(_s); card = _inbound.Root; break;
                case PmRouteCard.Outbound: _outbound.Render(_s); card = _outbound.Root; break;
                case PmRouteCard.Groups: _groups.Render(_s); card = _groups.Root; break;
                case PmRouteCard.Check: _check.Render(_s); card = _check.Root; break;
            }
        // Like the diagnostics page: the card is handed over only while this page is on top.
        if (ReferenceEquals(card, _shown) || _host.Top() is not { } top || !ReferenceEquals(top.List, _list.Root)) return;
        // The card is passed only when it differs from the one last handed over, including null
        // when no card is open.
        _shown = card;
        _host.ShowCard(card!);
    }
}
