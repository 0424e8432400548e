/*
 * Immutable snapshot and callback records for the PBX management panes. Each pane renders from a
 * View or State record and reports user input through the matching Actions record of delegates, so
 * the pane never changes the data itself. The Host records list what staff and diagnostics pages
 * need from the surrounding window, such as pushing a page, showing a side card or reporting
 * revocation. The two S helpers share one rule: a write in flight under a busy key disables a
 * control with the "pmWhyBusy" reason, and otherwise the right is judged by PbxHubModel.State from
 * the context and overview. PmSecureScreen reaches the clipboard through the anchor control's
 * TopLevel.
 */
using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>The hub's snapshot: load, context, overview, clock, place and its neighbours, flags.</summary>
internal sealed record PmHubView(PbxHubLoad Load, PhoneSsContext? Ctx, PbxOverview? Overview, DateTimeOffset Now,
    string? LocationName, IReadOnlyList<PmHubPlace>? Places, bool SetupUnfinished, bool DaynightBusy);

/// <summary>What the hub's controls do.</summary>
internal sealed record PmHubActions(Action<PbxOpen> Open, Action<string> Why, Action? Retry, Action<bool> SetClosed,
    Action OpenConsole, Action OpenWall, Action<string> SwitchPlace, Action ConnectAnother);

/// <summary>Another place this computer is connected to.</summary>
internal sealed record PmHubPlace(string Key, string LocationId, string Name, bool Revoked);

/// <summary>What the staff pages ask of the window.</summary>
internal sealed record PmStaffHost(Action<PmDeskPage> Push, Action Close, Action<Control?> ShowCard, Action<string> Why,
    Action<string> Toast, Action<string> OpenAdmin, Action<PbxOpen> Open, Action Revoked);

/// <summary>What the diagnostics pages ask of the window.</summary>
internal sealed record PmDiagHost(Func<PmDeskPage?> Top, Action<Control?> ShowCard, Action<string> Why, Action<string> OpenAdmin,
    Action<PbxOpen> Open, Action Revoked, Action ThisPhone);

/// <summary>
/// Rows, Query, Filter and Selected arrive together, so the list shows the rows it was given and
/// does no filtering of its own; Zone is carried for formatting times in the list.
/// </summary>
internal sealed record PmStaffListView(PbxHubLoad Load, PhoneSsContext Ctx, PbxOverview? Overview, IReadOnlyList<PbxStaffRow> Rows,
    string Query, PbxStaffFilter Filter, string? Selected, TimeZoneInfo Zone);

/// <summary>
/// Search reports the query text and Filter the chosen PbxStaffFilter; the list's new state comes
/// back as a fresh PmStaffListView.
/// </summary>
internal sealed record PmStaffListActions(Action Add, Action<string> Select, Action<string> Search, Action<PbxStaffFilter> Filter,
    Action<string> Why, Action Retry);

/// <summary>
/// Busy, Error, ErrorField and Message describe the last write. ErrorField is a string alongside
/// Error, and OneTime, Health and Regs may each be null.
/// </summary>
internal sealed record PmStaffCardView(PbxStaffRow Row, PhoneSsContext Ctx, PbxOverview? Overview, IReadOnlyList<PbxPerson>? People,
    bool Busy, string? Error, string? ErrorField, string? Message, PmOneTime? OneTime, IReadOnlyList<PbxDeviceHealth>? Health,
    IReadOnlyList<PbxDeviceReg>? Regs, PbxTranslateLine Translate, TimeZoneInfo Zone);

/// <summary>
/// SaveHead carries three strings, the third nullable, plus a bool; RingToggle pairs a string key
/// with the new on or off value.
/// </summary>
internal sealed record PmStaffCardActions(Action<string, string, string?, bool> SaveHead, Action<string> OpenDevice,
    Action ConnectMore, Action<string, bool> RingToggle, Action Translate, Action ResetPassword, Action Disable, Action Delete,
    Action Calls, Action FireWeb, Action<string> Copy, Action<string> Why);

/// <summary>
/// The add wizard's step is a plain int here, unlike the trunk wizard's PmAddStep enum. Created,
/// InviteSent and OneTime describe what the last steps produced; FromCard records a flag for how
/// the wizard was opened.
/// </summary>
internal sealed record PmStaffAddView(int Step, string? Suggested, IReadOnlyList<(string Id, string Name)> Trunks,
    IReadOnlyList<PbxPerson>? People, PhoneSsContext Ctx, PbxOverview? Overview, bool Busy, string? Error, string? ErrorField,
    PbxStaffOp? Created, bool InviteSent, bool SelfOff, PmOneTime? OneTime, bool FromCard);

/// <summary>
/// Create takes a bool followed by five strings, of which the fourth and sixth may be null.
/// </summary>
internal sealed record PmStaffAddActions(Action<bool, string, string, string?, string, string?> Create, Action<string> Invite,
    Action DeskPassword, Action<string> Copy, Action Done, Action Close, Action<string> Why);

/// <summary>The steps of adding a trunk.</summary>
internal enum PmAddStep { Provider, Data, Check }

/// <summary>
/// Saved, Answers and Registered are three separate PbxStep values, so each check stage keeps its
/// own progress. FailKey, FailCode and FixKey describe a failed check, and AppliedAfter is null
/// until a duration is known.
/// </summary>
internal sealed record PmTrunkAddView(PmAddStep Step, IReadOnlyList<PbxTrunkProvider>? Operators, IReadOnlyList<string> Countries,
    string Country, bool CatalogFailed, PbxTrunkProvider? Operator, string? PbxAddress, bool Saving, PbxStep Saved, PbxStep Answers,
    PbxStep Registered, bool Applying, TimeSpan? AppliedAfter, string? FailKey, string? FailCode, string? FixKey, string? TrunkId,
    bool Register, bool Erased, string? Error, string? ErrorField, PhoneSsContext Ctx, PbxOverview? Overview);

/// <summary>
/// Save hands over the form and an optional PbxSecret together, so the secret may be absent while
/// the form is still saved.
/// </summary>
internal sealed record PmTrunkAddActions(Action<PbxTrunkProvider?> Choose, Action<string> Country, Action<string> Guide,
    Action<string> Copy, Action<PbxTrunkForm, PbxSecret?> Save, Action BackStep, Action FixData, Action Recheck, Action AddNumber,
    Action Inbound, Action TestCall, Action Done, Action<string> Why);

/// <summary>
/// Probe is a three-valued bool, and Busy holds one string key per write in flight so that each
/// control can be locked on its own.
/// </summary>
internal sealed record PmTrunkCardView(PbxTrunk Trunk, PbxTrunkStatus Status, bool? Probe, IReadOnlySet<string> Busy, bool CallAsk,
    PbxRouteCanon Canon, PhoneSsContext Ctx, PbxOverview? Overview, string? Message, string? Error);

/// <summary>
/// CallAsk, AutoTranslate and SetEnabled report the new bool value rather than toggling.
/// </summary>
internal sealed record PmTrunkCardActions(Action Register, Action Probe, Action<bool> CallAsk, Action<string> TestCall, Action Numbers,
    Action Inbound, Action Outbound, Action<bool> AutoTranslate, Action Edit, Action Diag, Action<bool> SetEnabled, Action Delete,
    Action<string> Why);

/// <summary>The card beside the routes page.</summary>
internal enum PmRouteCard { None, Inbound, Outbound, Groups, Check }

/// <summary>Everything the route panes render from, with the writes in flight.</summary>
internal sealed record PmRoutesState(PbxHubLoad Load, PbxRouteCanon? Canon, PhoneSsContext? Ctx, PbxOverview? Overview,
    IReadOnlyList<PbxHoursWindow> Hours, PbxRoutingNow? RoutingNow, bool? Closed, PmRouteCard Card, string? LineId, bool OutboundTab,
    string? TrunkFilter, PbxSimpleRoute? Draft, PbxRingGroupDraft? GroupDraft, string? GroupId, string? Shadow, PbxRouteCheck? Check,
    string? CheckLineId, bool CheckLoading, string? Error, bool ErrorWeb, IReadOnlySet<string> Busy)
{
    /// <summary>A right's state; a write in flight under <paramref name="busyKey"/> locks it.</summary>
    public PbxElementState S(string right, string? busyKey = null) =>
        busyKey is not null && Busy.Contains(busyKey) ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State(right, Ctx, Overview);
}

/// <summary>
/// Open-style callbacks change which card is shown, while the Save, Toggle and Block callbacks
/// start writes that show up in PmRoutesState.Busy.
/// </summary>
internal sealed record PmRouteActions(Action<PbxOpen> Open, Action<string> OpenLine, Action OpenOutbound, Action OpenGroups,
    Action<string?> OpenCheck, Action<bool> Tab, Action<bool> SetClosed, Action<string, bool> Toggle, Action<PbxSimpleRoute> Draft,
    Action<bool> SaveRoute, Action<bool> OutboundEnabled, Action<PbxOutboundVia> OutboundFallback,
    Action<string, IReadOnlyList<string>> OutboundCountries, Action<string?> SelectGroup, Action<PbxRingGroupDraft> GroupDraft,
    Action SaveGroup, Action DeleteGroup, Action<string> BlockAdd, Action<string> BlockRemove, Action<string> Check, Action EditWeb,
    Action<string> Why, Action Retry);

/// <summary>The card beside the diagnostics page.</summary>
internal enum PmDiagCard { None, Chain, Server, Audit }

/// <summary>Everything the diagnostics panes render from.</summary>
internal sealed record PmDiagState(PbxHubLoad Load, PhoneSsContext? Ctx, PbxOverview? Overview, IReadOnlyList<PbxTrunk>? Trunks,
    IReadOnlyList<PbxStaffOp> Ops, IReadOnlyList<PbxDeviceHealth>? Health, PmDiagCard Card, PbxDiagRun? Run, string? RunError,
    System.Text.Json.JsonElement? ServerStatus, System.Text.Json.JsonElement? ServerStats, IReadOnlyList<PbxDiagLogLine>? Logs,
    bool ServerFailed, IReadOnlyList<PbxAuditRow>? Audit, string? AuditNext, bool AuditFailed, PbxAuditGroup? AuditGroup,
    IReadOnlySet<string> Busy, DateTimeOffset Now)
{
    /// <summary>
    /// Same rule as PmRoutesState.S. For example, S(r, "k") with "k" in Busy returns
    /// Off("pmWhyBusy") whatever the right allows, and S(r) with no key always asks
    /// PbxHubModel.State.
    /// </summary>
    public PbxElementState S(string right, string? busyKey = null) =>
        busyKey is not null && Busy.Contains(busyKey) ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State(right, Ctx, Overview);

    /// <summary>
    /// Recomputed on every read. A null Trunks gives an empty list, and each row pairs a trunk with
    /// that trunk's own Status.
    /// </summary>
    public IReadOnlyList<PbxTrunkRow> TrunkRows => [.. (Trunks ?? []).Select(t => new PbxTrunkRow(t, t.Status))];

    /// <summary>
    /// Also recomputed on every read, passing Ops and the possibly null Health straight to
    /// PbxDiag.Phones.
    /// </summary>
    public IReadOnlyList<PbxProblemPhone> Phones => PbxDiag.Phones(Ops, Health);
}

/// <summary>
/// SupportLines is a Func, so the caller pulls the support text at the moment it is needed rather
/// than receiving a copy in advance.
/// </summary>
internal sealed record PmDiagActions(Action<PmDiagCard> Show, Action RunChain, Action<PbxDiagFix> Fix, Action<PbxOpen> Open,
    Action OpenRouteCheck, Action ThisPhone, Action WebLogs, Action<PbxAuditGroup?> AuditFilter, Action AuditMore,
    Action ReloadServer, Action<string> Why, Action Retry, Func<IReadOnlyList<string>> SupportLines);

/// <summary>Text keys the panes name as constants.</summary>
internal static class K
{
    /// <summary>
    /// Each constant's value is the key string itself, so a pane can name the key in code instead
    /// of repeating a literal.
    /// </summary>
    public const string PmTrunkInboundTitle = "pmTrunkInboundTitle";
    public const string PmTrunkOutTitle = "pmTrunkOutTitle";
}

/// <summary>The clipboard as the password fields use it.</summary>
internal static class PmSecureScreen
{
    /// <summary>The clipboard's text, or null when there is none or no window to read it through.</summary>
    public static async Task<string?> PasteTextAsync(Control anchor) =>
        TopLevel.GetTopLevel(anchor)?.Clipboard is { } clipboard
            ? await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(clipboard) : null;

    /// <summary>
    /// Does nothing when the anchor has no TopLevel or that TopLevel has no clipboard; the caller
    /// gets no error, and the text is not copied.
    /// </summary>
    public static async Task CopyTextAsync(Control anchor, string text)
    {
        if (TopLevel.GetTopLevel(anchor)?.Clipboard is { } clipboard)
            await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, text);
    }
}
