/*
 * Hosts PBX management as a stack of list/card pages in a two-pane control, rooted at a hub page
 * built from the hub pane. Hub entries and section callbacks all route through Open. Open either
 * explains why billing is off, pushes a native page from a section that is created lazily and
 * cached, or hands off to the web, the order page or the admin site. Sections read the hub pane's
 * context and overview through getter lambdas and call back through host records to push pages,
 * show cards, toast or reload the hub. Popping notifies the created sections, closing wipes them,
 * and a location change drops them and resets to a fresh hub page.
 */
namespace Garvora.Phone.Ui.PbxManage;

using Avalonia;
using Avalonia.Controls;
using Garvora.Phone.Compat;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garvora.Phone.Device;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using System.Windows.Input;

/// <summary>
/// Standalone PBX management window.  Navigation is by panes: every
/// drill-in is a <see cref="PmDeskPage"/> list/card pair pushed onto
/// <see cref="Panes"/>.  The scaffold title and back command follow the
/// pane model, so no caller restates a title.
/// </summary>
internal sealed class PbxManageWindow : SsWindow
{
    /// <summary>
    /// The page stack; its top page supplies the scaffold title through TitleChanged.
    /// </summary>
    private readonly PmTwoPane _panes = new();
    private readonly PmHubScreenPane _hubPane;
    /// <summary>
    /// Location id the cached sections were built for; OnHubChanged compares against it.
    /// </summary>
    private string _location;
    /// <summary>
    /// Time of the last activation-triggered reload; it starts at its default value, so the first
    /// activation after loading always reloads.
    /// </summary>
    private DateTime _activatedAt;
    /// <summary>
    /// Set once so that OnContextChanged schedules its close-and-reopen a single time.
    /// </summary>
    private bool _swapped;
    /// <summary>
    /// These sections are null until their accessor first builds them, which is why every handler
    /// below reaches them with ?.
    /// </summary>
    private PmStaffSection? _staff;
    private PmTrunkSection? _trunks;
    private PmRouteSection? _routes;
    private PmRulesSection? _rules;
    private PmSetupStore? _setup;
    private PbxWizardScreenPane? _wizard;
    private PmDeskPage? _wizardPage;
    private PmDiagSection? _diag;

    public PbxManageWindow(PbxHub hub)
        : base(hub, SsText.T("ssManageTitle"), 980, 720)
    {
        // The requested size shrinks to the work area, never below the minimum.
        Rect work = SystemParameters.WorkArea;
        // Example: with a work area 900 wide, Width becomes min(980, max(MinWidth, 868)), which is
        // 868 unless MinWidth is larger; with a work area 1200 wide it stays 980.
        Width = Math.Min(Width, Math.Max(MinWidth, work.Width - 32));
        Height = Math.Min(Height, Math.Max(MinHeight, work.Height - 32));
        // Hub, sections and cards all arrive in the same pane area.
        Scaffold.Content = _panes.TestId("pbx.manage.screen");
        Scaffold.BackCommand = new SsCommand(GoBack);
        _panes.TitleChanged += t => Scaffold.Title = t;
        // The handler receives the page just removed; the staff section takes no page, while the
        // others decide from it whether their own page left.
        _panes.Popped += page =>
        {
            _staff?.OnBack();
            _trunks?.OnBack(page);
            _routes?.OnBack(page);
            // Returning to the wizard's page refreshes its store.
            if (_wizardPage is not null && _panes.Top == _wizardPage && page != _wizardPage)
            {
                _setup?.ReloadAsync();
            }
            if (page == _wizardPage)
            {
                _wizard?.Stop();
            }
            _diag?.OnBack(page);
        };
        // Escape steps back one page; on the hub it closes the window.
        KeyDown += (_, e) =>
        {
            // Only an unhandled Escape with no modifiers whose source is the window itself steps
            // back; an Escape routed from a child element is left alone.
            if (e.Handled || !ReferenceEquals(e.Source, this) || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
            {
                return;
            }
            e.Handled = true;
            GoBack();
        };
        _hubPane = new PmHubScreenPane(hub, Open, key => _ = ShowWhyAsync(key), Toast, () => IsVisible && WindowState != WindowState.Minimized);
        _hubPane.ContextChanged += OnContextChanged;
        // The root page; GoBack relies on Back failing here to close the window.
        _panes.Reset(new PmDeskPage(SsText.T("ssManageTitle"), _hubPane.ListPart, _hubPane.CardPart));
        _location = hub.LocationId;
        Loaded += (_, _) =>
        {
            // Subscribed on Loaded and removed on Closed, so hub changes reach the window only
            // while it is open.
            hub.Changed += OnHubChanged;
            _hubPane.Start();
            _hubPane.ReloadAsync();
        };
        Closed += (_, _) =>
        {
            hub.Changed -= OnHubChanged;
            _hubPane.Stop();
            _staff?.Wipe();
            _trunks?.Wipe();
            _routes?.Wipe();
            _rules?.Wipe();
            _wizard?.Stop();
            _setup?.Wipe();
            _diag?.Wipe();
        };
        // Re-activation refreshes the hub, at most once every five seconds.
        Activated += (_, _) =>
        {
            // Skips activations before loading and any within five seconds of the last reload.
            // Example: activating 3 s after a reload returns without updating _activatedAt.
            if (!IsLoaded || DateTime.UtcNow - _activatedAt < TimeSpan.FromSeconds(5))
            {
                return;
            }
            _activatedAt = DateTime.UtcNow;
            _hubPane.ReloadAsync();
        };
    }

    /// <summary>The two-pane model.</summary>
    public PmTwoPane Panes => _panes;

    /// <summary>Pushes a page onto the panes.</summary>
    public void Push(PmDeskPage page) => _panes.Push(page);

    /// <summary>Shows a card in the card half.</summary>
    public void ShowCard(Control card) => _panes.ShowCard(card);

    /// <summary>
    /// Pops one page, or closes the window when Back reports there is nothing to pop.
    /// </summary>
    public void GoBack()
    {
        if (!_panes.Back())
        {
            Close();
        }
    }

    // Billing that is not enabled explains why; targets with a native page
    // open it here; the rest go to the web, the order page or the admin site.
    private void Open(PbxOpen open)
    {
        PhoneSsContext? ctx = _hubPane.Ctx;
        // The billing state is recomputed on every Open from the current context and overview.
        PbxElementState billingState = PbxHubModel.State("more.billing", ctx, _hubPane.Overview);
        // Both Billing and Money are gated. When billing is disabled and has no Why key, the call
        // does nothing at all.
        if (open.Target is PbxTarget.Billing or PbxTarget.Money && !billingState.IsEnabled)
        {
            if (billingState.Why is { } why)
            {
                _ = ShowWhyAsync(why);
            }
            return;
        }
        // Native pages take precedence over every web destination.
        PmDeskPage? native = NativePage(open);
        if (native is not null)
        {
            _panes.Push(native);
            return;
        }
        // One dispatch decides dial-code web / web-default web / order page /
        // browser from the same model the phone and the hub page use.
        switch (PbxHubModel.Dest(open, ctx?.Has(PhoneSsCapability.DialCodes) ?? false))
        {
            case PbxHubDest.Web web:
                Hub.OpenManageWeb(web.Purpose, web.Section);
                break;
            case PbxHubDest.Order:
                Hub.OpenOrder();
                break;
            case PbxHubDest.Browser browser:
                OpenAdmin(browser.Path);
                break;
        }
    }

    /// <summary>The targets the window shows natively; null for the rest.</summary>
    private PmDeskPage? NativePage(PbxOpen open)
    {
        // Example: Operators with OperatorId "7" and ObjectId "p1" gives Staff().Page("7", false,
        // "p1"); without an OperatorId it gives Page("p1", false, null). ForwardingChain opens the
        // self-test diagnostics page, and RouteCheck passes "check" as the object id.
        return open.Target switch
        {
            PbxTarget.Operators or PbxTarget.Staff or PbxTarget.Phone => Staff().Page(open.OperatorId ?? open.ObjectId, false, open.OperatorId is not null ? open.ObjectId : null),
            PbxTarget.Guests or PbxTarget.NewStaff => Staff().Page(null, true),
            PbxTarget.Trunks or PbxTarget.Trunk => Trunks().Page(open.ObjectId, false),
            PbxTarget.NewTrunk => Trunks().Page(null, true),
            PbxTarget.InboundRoutes or PbxTarget.Routes => Routes().Page(open.ObjectId, false),
            PbxTarget.RouteCheck => Routes().Page("check", false),
            PbxTarget.RouteRules or PbxTarget.Rules => Rules().Page(PbxRulesModel.CardOf(open.ObjectId)),
            PbxTarget.QuickSetup or PbxTarget.Wizard => WizardPage(),
            PbxTarget.NewRoute => Routes().Page(open.ObjectId, true),
            PbxTarget.ForwardingChain => Diag().Page(PbxTarget.DiagSelftest),
            PbxTarget.Diagnostics or PbxTarget.DeliveryCheck or PbxTarget.CallHelp or PbxTarget.DiagIndex
                or PbxTarget.DiagSelftest or PbxTarget.DiagServer => Diag().Page(open.Target),
            _ => null,
        };
    }

    /// <summary>
    /// Built on first use and kept until OnHubChanged discards it. Revoked in every host reloads
    /// the hub.
    /// </summary>
    private PmStaffSection Staff() => _staff ??= new PmStaffSection(
        Hub,
        () => _hubPane.Ctx,
        () => _hubPane.Overview,
        new PmStaffHost(
            Push: _panes.Push,
            Close: GoBack,
            ShowCard: _panes.ShowCard,
            Why: key => _ = ShowWhyAsync(key),
            Toast: Toast,
            OpenAdmin: OpenAdmin,
            Open: Open,
            Revoked: () => _ = _hubPane.ReloadAsync()));
    /// <summary>
    /// Unlike the other hosts, this one also exposes the window and a Changed callback, which
    /// refreshes the hub pane rather than reloading it.
    /// </summary>
    private PmTrunkSection Trunks() => _trunks ??= new PmTrunkSection(
        Hub,
        () => _hubPane.Ctx,
        () => _hubPane.Overview,
        new PmTrunkHost(
            Push: _panes.Push,
            Back: GoBack,
            ShowCard: _panes.ShowCard,
            Why: key => _ = ShowWhyAsync(key),
            Toast: Toast,
            OpenAdmin: OpenAdmin,
            OpenUrl: PbxHub.OpenExternal,
            Open: Open,
            Window: () => this,
            Revoked: () => _ = _hubPane.ReloadAsync(),
            Changed: () => _ = _hubPane.RefreshAsync()));
    private PmRulesSection Rules() => _rules ??= new PmRulesSection(
        Hub,
        () => _hubPane.Ctx,
        () => _hubPane.Overview,
        new PmRulesHost(
            ShowCard: _panes.ShowCard,
            Why: key => _ = ShowWhyAsync(key),
            Toast: Toast,
            OpenAdmin: OpenAdmin,
            Open: Open,
            Revoked: () => _ = _hubPane.ReloadAsync()));

    /// <summary>
    /// The store and wizard pane are reused across calls, but each call resets the wizard and
    /// creates a new page object. The identity checks in Popped and OpenWizard therefore match only
    /// the most recently returned page.
    /// </summary>
    private PmDeskPage WizardPage()
    {
        PmSetupStore store = _setup ??= NewSetupStore();
        if (_wizard is null)
        {
            _wizard = new PbxWizardScreenPane(store, new PmWizardHost(
                Why: key => _ = ShowWhyAsync(key),
                Toast: Toast,
                OpenAdmin: OpenAdmin,
                Open: Open,
                Close: GoBack,
                Revoked: () => _ = _hubPane.ReloadAsync(),
                Visible: () => IsVisible && WindowState != WindowState.Minimized,
                ConnectedHere: () => Hub.Host.Connector.Lines.Any(l => l.LocationId == Hub.LocationId),
                ConnectThis: Hub.ConnectPlace));
        }
        _wizard.Reset();
        _wizardPage = new PmDeskPage(SsText.T("ssWizardTitle"), _wizard.ListPart, _wizard.CardPart);
        _wizard.Render();
        // The reload is not awaited; the store's Changed event re-renders the wizard when the data
        // arrives.
        _ = store.ReloadAsync();
        return _wizardPage;
    }

    /// <summary>
    /// The store reports to the window through events, not a host record. Changed is ignored while
    /// no wizard exists.
    /// </summary>
    private PmSetupStore NewSetupStore()
    {
        PmSetupStore store = new(Hub, () => _hubPane.Ctx, () => _hubPane.Overview);
        store.Changed += () => _wizard?.Render();
        store.Message += key => Toast(SsText.T(key));
        store.Revoked += () => _ = _hubPane.ReloadAsync();
        return store;
    }

    /// <summary>Programmatic navigation for a create-flow finish.</summary>
    public void Navigate(PbxOpen open) => Open(open);

    /// <summary>Opens the setup wizard; when it is already on top, only
    /// refreshes its store.</summary>
    public void OpenWizard()
    {
        // Avoids pushing a second wizard page on top of the current one.
        if (_wizardPage is not null && _panes.Top == _wizardPage)
        {
            _ = _setup?.ReloadAsync();
            return;
        }
        Open(new PbxOpen(PbxTarget.QuickSetup));
    }

    private PmDiagSection Diag() => _diag ??= new PmDiagSection(
        Hub,
        () => _hubPane.Ctx,
        () => _hubPane.Overview,
        new PmDiagHost(
            Top: () => _panes.Top,
            ShowCard: _panes.ShowCard,
            Why: key => _ = ShowWhyAsync(key),
            OpenAdmin: OpenAdmin,
            Open: Open,
            Revoked: () => _ = _hubPane.ReloadAsync(),
            ThisPhone: ThisPhone));

    // Opens Call Help on the phone's own shell and raises the phone window;
    // without a shell it raises the owner.
    private void ThisPhone()
    {
        // With no shell, only the owner is raised, and only when the owner is a PhoneWindow.
        PhoneShell? shell = Hub.Shell;
        if (shell is null)
        {
            ((Owner as PhoneWindow))?.BringToFront();
            return;
        }
        CallHelpPage.Open(shell);
        ((WpfCompat.GetWindow(shell) as PhoneWindow))?.BringToFront();
    }

    private PmRouteSection Routes() => _routes ??= new PmRouteSection(
        Hub,
        () => _hubPane.Ctx,
        () => _hubPane.Overview,
        new PmRouteHost(
            Top: () => _panes.Top,
            ShowCard: _panes.ShowCard,
            Why: key => _ = ShowWhyAsync(key),
            Toast: Toast,
            OpenAdmin: OpenAdmin,
            Open: Open,
            Revoked: () => _ = _hubPane.ReloadAsync()));

    private void OpenAdmin(string path)
    {
        string lang = GarvoraLanguage.Current;
        // TrimEnd removes the base's trailing slashes, so base and language join with one slash.
        // No slash is inserted before path, so callers pass one at its start, as "/telephony"
        // below does.
        PbxHub.OpenExternal(Hub.Host.Auth.Sessions.Brand.AdminWebBase.TrimEnd('/') + "/" + lang + path);
    }

    private async Task ShowWhyAsync(string key)
    {
        // The web-only key gets a dialog with an open-web button, and a true result opens the
        // admin telephony page. Every other key gets a plain alert.
        if (key == "pmWhyWebOnly")
        {
            ScreenScaffold scaffold = Scaffold;
            GarvoraDialog dialog = new() { Title = SsText.T("pmWhyTitle"), Content = GarvoraDialogs.Message(SsText.T(key)), PrimaryText = SsText.T("pmOpenWeb") };
            if (await GarvoraDialogs.ShowAsync(scaffold, dialog.TestId("pm_hub_why")))
            {
                OpenAdmin("/telephony");
            }
            return;
        }
        await GarvoraDialogs.AlertAsync(Scaffold, SsText.T("pmWhyTitle"), SsText.T(key), "pm_hub_why");
    }

    private void OnContextChanged()
    {
        // A null context or a native one is ignored. Once a non-native context appears, later
        // changes are ignored too.
        if (_swapped || _hubPane.Ctx is not { } ctx || PbxHubModel.Native(ctx))
        {
            return;
        }
        _swapped = true;
        // Deferred at background priority so the window closes after the current context-change
        // handling has returned, not from inside it.
        WpfCompat.BeginInvoke(Dispatcher, DispatcherPriority.Background, () =>
        {
            Close();
            Hub.OpenManage();
        });
    }

    private void OnHubChanged()
    {
        // Hub changes that keep the same location leave every section in place.
        if (Hub.LocationId == _location)
        {
            return;
        }
        _location = Hub.LocationId;
        // Each section is wiped and dropped, so the next Open rebuilds it for the new location.
        // The wizard page is cleared so that stale identity checks cannot match.
        _staff?.Wipe();
        _staff = null;
        _trunks?.Wipe();
        _trunks = null;
        _routes?.Wipe();
        _routes = null;
        _rules?.Wipe();
        _rules = null;
        _wizard?.Stop();
        _wizard = null;
        _wizardPage = null;
        _setup?.Wipe();
        _setup = null;
        _diag?.Wipe();
        _diag = null;
        // Replaces the whole stack with a fresh hub page and then reloads the hub for the new
        // location.
        _panes.Reset(new PmDeskPage(SsText.T("ssManageTitle"), _hubPane.ListPart, _hubPane.CardPart));
        _hubPane.ReloadAsync();
    }
}

/// <summary>
/// What the window hands the setup wizard.  Visibility and the target device's
/// connection come from the window that is presenting the wizard.
/// </summary>
internal sealed record PmWizardHost(
    Action<string> Why,
    Action<string> Toast,
    Action<string> OpenAdmin,
    Action<PbxOpen> Open,
    Action Close,
    Action Revoked,
    Func<bool> Visible,
    Func<bool> ConnectedHere,
    Action ConnectThis);
