/*
 * Hosts the phone's main Avalonia UI: a bottom navigation shell whose content is either a page
 * stack, rooted at a tab header plus the selected tab's view, or a full-screen call view. Render
 * chooses between the two from the engine's active calls and the `_callMinimized` flag. When the
 * stack is showing during a live call, the call bar appears so the user can get back to the call.
 * Event subscriptions are made on Loaded and undone on Unloaded. A one-second timer keeps the call
 * bar current and redraws the banners every 60 ticks. Tab views are built lazily and cached, and
 * view or language changes throw the cache away.
 */
using System;
using Garvora.Phone.Compat;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Automation;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Emergency;
using Garvora.Phone.Strings;
using Garvora.Phone.Handoff;
using Garvora.Phone.Offline;
using Avalonia.Interactivity;
using Garvora.Phone.UiModel;
using Garvora.Phone.Ui.Settings;
using Garvora.UI.Controls;
using Garvora.UI.Navigation;
using Garvora.UI.Theme;
using Garvora.UI.Localization;
using Garvora.Voip;

namespace Garvora.Phone.Ui;

/// Main shell: tab navigation, the call surface, state banners and the
/// call bar.
public sealed class PhoneShell : UserControl
{
    readonly PhoneHost _host;
    readonly PhoneWindow _window;
    /// <summary>
    /// Callbacks handed through to SettingsPage, both when it is pushed and for the location-switch
    /// and sign-out flows.
    /// </summary>
    readonly Func<Task> _switchLocation, _signOut;
    readonly NavigationShell _nav = new();
    readonly PageStack _stack = new();
    /// <summary>
    /// Holds either `_stack` or `_callView`; comparing its content with `_stack` is how the shell
    /// tells whether the call surface is covering the pages.
    /// </summary>
    readonly ContentControl _main = new();
    /// <summary>
    /// Emptied and rebuilt by every RenderBanners call, so it never accumulates old banners.
    /// </summary>
    readonly StackPanel _banners = new();
    readonly TextBlock _tabTitle = new()
    {
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
    };
    readonly ContentControl _tabActions = new()
    {
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly ContentControl _tabContent = new();
    readonly TextBlock _state = Kit.Caption("");
    /// <summary>
    /// Starts collapsed; only RenderCallBar makes it visible, and only while a call is active and
    /// the page stack is shown.
    /// </summary>
    readonly CallBar _callBar = new() { Visibility = Visibility.Collapsed, Padding = new Avalonia.Thickness(12, 8, 12, 8) };
    readonly ContentControl _monitorBar = new()
    {
        Margin = new Avalonia.Thickness(12, 4, 12, 4),
        Visibility = Visibility.Collapsed
    };
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Caches one view per tab so switching tabs keeps each view's state; cleared on view and
    /// language changes so views are rebuilt.
    /// </summary>
    readonly Dictionary<PhoneTab, Control> _tabs = new();
    /// <summary>
    /// Created by Render on the first render with an active call, and reused while the call is
    /// minimized. It is dropped once no active calls remain, or on a view or language change.
    /// </summary>
    CallView _callView;
    /// <summary>
    /// Set when the user backgrounds a live call. Render resets it once the active-call count
    /// reaches zero, so the next call opens full-screen.
    /// </summary>
    bool _callMinimized;
    /// <summary>
    /// Counts timer ticks; at the one-second interval, `% 60` redraws the banners about once a
    /// minute even when no event fires.
    /// </summary>
    int _paTicks;

    public PhoneShell(
        PhoneHost host, PhoneWindow window,
        Func<Task> switchLocation, Func<Task> signOut)
    {
        _host = host;
        _window = window;
        _switchLocation = switchLocation;
        _signOut = signOut;
        // Created here but not started until Loaded, after Render is subscribed to its Changed
        // event.
        Data = new PhoneData(host);
        // Paired with the `Leave()` call in Unloaded; the returned value is not kept.
        Ring.RingHub.Of(this);

        // One nav item per enum value. TabItem maps any value other than Home, Dial or Calls to
        // the Contacts item.
        foreach (PhoneTab tab in Enum.GetValues<PhoneTab>()) _nav.Items.Add(TabItem(tab));
        _nav.Mode = NavMode.Bottom;
        _nav.TestId(PhoneUiElements.Id(PhoneUiElement.BottomNav));
        // The selected item's test id is the tab key; a null or unknown id makes ShowTab return
        // without changing anything.
        _nav.SelectionChanged += (_, e) => ShowTab(e.Item2?.TestId);
        _tabTitle.SetResourceReference(
            TextBlock.FontSizeProperty,
            "Garvora.Density.TitleFontSize");
        _tabTitle.SetResourceReference(
            TextBlock.ForegroundProperty,
            "Garvora.Brand.TextPrimary.Brush");

        // Docked right before being added, so the actions sit at the trailing edge and the title,
        // as the last child, fills the remaining width.
        DockPanel.SetDock(_tabActions, Dock.Right);
        Control tabHeader = new Border
        {
            Padding = new Avalonia.Thickness(16, 4, 8, 4),
            Child = new DockPanel
            {
                MinHeight = 56,
                Children =
                {
                    _tabActions,
                    _tabTitle.TestId("tab_title")
                }
            }
        };
        tabHeader.SetResourceReference(
            Border.BackgroundProperty,
            "Garvora.Brand.Surface.Brush");

        // The header docks to the top and `_tabContent`, the last child, takes the rest, so tab
        // switches replace only that inner content.
        DockPanel.SetDock(tabHeader, Dock.Top);
        Control tabShell = new DockPanel
        {
            Children =
            {
                tabHeader,
                _tabContent
            }
        };
        // The tab shell is the stack's root, so pushed pages cover the tabs and popping back to
        // the root reveals them again.
        _stack.Root = tabShell;
        // Pushing or popping changes whether the nav should show (only at the root) and whether
        // the call bar applies.
        _stack.Changed += (_, _) =>
        {
            RenderNav();
            RenderCallBar();
        };
        _state.TestId(PhoneUiElements.Id(PhoneUiElement.PresenceLine));
        _callBar.SetResourceReference(
            Border.BackgroundProperty,
            "Garvora.Brand.Brand.Brush");
        _callBar.TestId(PhoneUiElements.Id(PhoneUiElement.CallBar));
        _callBar.Invoked += ShowCalls;
        // Everything above the nav content: banners, then the monitor bar, then the call bar, then
        // the intercom and talk strips.
        _nav.Header = new StackPanel
        {
            Children = { _banners, _monitorBar, _callBar,
                new IntercomActiveStrip(this),
                new TalkIncomingStrip(this),
                new IntercomKnockStrip(this)
            }
        };
        _main.Content = _stack;
        // Nesting is `_nav` → `_main` → either `_stack` or the call view.
        _nav.Content = _main;
        Content = _nav;

        _tick.Tick += (_, _) =>
        {
            RenderCallBar();
            // `_host.Engine?.Line` may be null here; RenderBanners passes it on to
            // PaStartView.Axes unchanged.
            if (++_paTicks % 60 == 0) RenderBanners(_host.Engine?.Line);
        };
        Loaded += (_, _) =>
        {
            _host.Engine.Changed += OnEngineChanged;
            _host.Circuit.Changed += OnPaChanged;
            _host.Pa.Changed += OnPaChanged;
            _host.ViewChanged += OnViewChanged;
            GarvoraLanguage.Changed += OnLanguageChanged;
            Data.Changed += Render;
            // Started after Render is subscribed, so data arriving from the first load reaches the
            // UI.
            Data.Start();
            HomeServices.Attach(this);
            ContactsHub.Of(this).Start();
            CallsHub.Of(this).Start();
            NumberCardHub.Attach();
            NumberCardHub.Of(this);
            // Monitor bar is PBX-only; hide it when other admins change the mode.
            Garvora.Phone.Ui.SelfServe.PbxHub.For(this).Monitor.Changed +=
                OnMonitorChanged;
            RenderMonitorBar();
            _tick.Start();
            // The configured start tab is selected only when nothing is selected yet; a reload
            // keeps the user's current tab.
            if (_nav.SelectedItem is null)
            {
                _nav.Select(PhoneTabs.Id(_host.View.StartTab));
            }
            Render();
            // The returned task is not awaited, so Loaded finishes without waiting for it.
            Garvora.Phone.Ui.IntercomKioskWindow.ResumeIfOpenAsync(this);
        };
        // Removes the handlers added in Loaded and stops the data source, hubs and timer, so
        // loading the shell again does not add duplicate handlers.
        Unloaded += (_, _) =>
        {
            _host.Engine.Changed -= OnEngineChanged;
            _host.Circuit.Changed -= OnPaChanged;
            _host.Pa.Changed -= OnPaChanged;
            _host.ViewChanged -= OnViewChanged;
            GarvoraLanguage.Changed -= OnLanguageChanged;
            Data.Changed -= Render;
            Data.Stop();
            ContactsHub.Of(this).Stop();
            CallsHub.Of(this).Stop();
            Ring.RingHub.Of(this).Leave();
            Garvora.Phone.Ui.Tasks.TaskHub.Of(this).Leave();
            _tick.Stop();
            Garvora.Phone.Ui.SelfServe.PbxHub.For(this).Monitor.Changed -=
                OnMonitorChanged;
        };
    }

    /// <summary>
    /// Posts the rebuild to the UI dispatcher rather than running it inside the event.
    /// </summary>
    void OnMonitorChanged() =>
        Dispatcher.BeginInvoke(RenderMonitorBar);

    void RenderMonitorBar()
    {
        var bar =
            Garvora.Phone.Ui.SelfServe.MonitorBarUi.Build(
                Garvora.Phone.Ui.SelfServe.PbxHub.For(this), this);
        _monitorBar.Content = bar;
        // A null result from Build means no bar applies, so the slot collapses instead of leaving
        // empty space.
        _monitorBar.Visibility = bar is null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    public PhoneData Data { get; }
    public PhoneHost Host => _host;
    public PhoneUiPrefs View => _host.View;
    public PageStack Pages => _stack;
    public TextBlock PresenceLine => _state;

    static NavItem TabItem(PhoneTab tab) => tab switch
    {
        PhoneTab.Home => new(PhoneTabs.Id(PhoneTab.Home), PhoneStrings.TabHome, "home"),
        PhoneTab.Dial => new(PhoneTabs.Id(PhoneTab.Dial), PhoneStrings.TabDial, "dialpad"),
        PhoneTab.Calls => new(PhoneTabs.Id(PhoneTab.Calls), PhoneStrings.TabCalls, "history"),
        _ => new(PhoneTabs.Id(PhoneTab.Contacts), PhoneStrings.TabContacts, "contacts")
    };

    void ShowTab(string id)
    {
        // PhoneTabs.Of returns no tab for a null or unrecognised id, and the method then stops.
        if (PhoneTabs.Of(id) is not { } tab) return;
        if (!_tabs.TryGetValue(tab, out var view))
        {
            // The default arm builds ContactsView, mirroring TabItem's fallback.
            view = tab switch
            {
                PhoneTab.Home => new HomeView(this),
                PhoneTab.Dial => new DialView(this),
                PhoneTab.Calls => new CallsView(this),
                _ => new ContactsView(this)
            };
            _tabs[tab] = view;
        }
        _tabContent.Content = view;
        RenderTabHeader(tab, view);
        // This runs on every show of Calls, including a cached view, so the log is refreshed each
        // time the tab is opened.
        if (tab == PhoneTab.Calls)
        {
            _ = Data.RefreshLogAsync();
            CallsHub.Of(this).OnCallsShown();
        }
    }

    /// Title + trailing actions follow the visible tab. Child views can
    /// contribute actions without owning another top bar.
    void RenderTabHeader(PhoneTab tab, Control view)
    {
        var screen = PhoneScreens.Of(tab);
        string titleKey = PhoneScreens.TitleKey(screen);
        // Screens without a title key get an empty title instead of keeping the previous tab's
        // text.
        _tabTitle.Text = titleKey is null ? "" : PhoneStrings.Table.Get(titleKey);
        // Set to null for views without IScreenHeader, so the previous tab's actions do not stay
        // in the header.
        _tabActions.Content = view is IScreenHeader header
            ? ScreenHeaderUi.Actions(header)
            : null;
    }

    /// <summary>True when the Calls tab is the visible root and the window
    /// is shown, active and not minimized.</summary>
    public bool IsCallsVisible =>
        ReferenceEquals(_main.Content, _stack) &&
        _stack.AtRoot &&
        _tabContent.Content is CallsView &&
        _window.IsVisible && _window.IsActive &&
        _window.WindowState != WindowState.Minimized;

    public void OpenTab(PhoneTab tab)
    {
        // Clears pushed pages first so the selected tab's root is what becomes visible.
        _stack.PopAll();
        _nav.Select(PhoneTabs.Id(tab));
        // When the call view is covering the stack, the call is minimized; it stays live and the
        // call bar leads back to it.
        if (!ReferenceEquals(_main.Content, _stack)) MinimizeCall();
    }

    /// <summary>Opens Calls; when Calls was already the selected tab, the
    /// log is refreshed and the calls-shown hook runs again.</summary>
    public void OpenCallsFresh()
    {
        // Read before OpenTab. When Calls was not already selected, the selection change reaches
        // ShowTab, which refreshes; the code below covers the case where it already was.
        bool hadCalls = _nav.SelectedItem?.TestId == PhoneTabs.Id(PhoneTab.Calls);
        OpenTab(PhoneTab.Calls);
        if (!hadCalls) return;
        _ = Data.RefreshLogAsync();
        CallsHub.Of(this).OnCallsShown();
    }

    public void OpenSettings()
    {
        var pages = _stack.Pages;
        // Looks for an existing SettingsPage so repeated calls never push a second one.
        int existing = pages.ToList().FindIndex(p => p is SettingsPage);
        if (existing < 0)
        {
            _stack.Push(new SettingsPage(this, _switchLocation, _signOut));
        }
        else if (existing < pages.Count - 1)
        {
            _stack.Pop(pages[existing + 1]);
        }
    }

    public Task SwitchLocationAsync() =>
        SettingsPage.SwitchLocationAsync(this, _switchLocation);

    /// <summary>Switches this same window to another view.</summary>
    public Task SwitchViewAsync(string place,
        Action<PhoneShell> then = null) =>
        _window.SwitchViewAsync(place, then);

    public Task DisconnectThisAsync() =>
        SettingsPage.DisconnectThisAsync(this, _window.DisconnectViewAsync);

    /// <summary>Answers a ringing call as the window does (the client card on answer, the call view).</summary>
    public void AnswerCall(string id) => _window.AnswerCall(id);

    public void OpenNumberCard(string number, string name, string line,
        bool stacked = false)
    {
        // Minimizing first puts the stack back in `_main`, so the number card opens in view.
        if (!ReferenceEquals(_main.Content, _stack)) MinimizeCall();
        CallsPages.NumberCard(this, number, name, line, stacked);
    }

    public void Dial(string number, string name = null,
        string source = null, IReadOnlyList<(string Name, string Value)> headers = null)
    {
        // Emergency numbers are never dialled from here; they get the
        // emergency card instead.
        if (EmergencyNumbers.IsEmergency(number, EmergencyCountries()))
        {
            // Only the part before '@' is normalised, so a SIP-style value such as `100@pbx`
            // becomes `100`.
            _ = TelLinksUi.ShowEmergencyAsync(
                this, EmergencyNumbers.Normalize(number.Split('@')[0]), _host.Log);
            return;
        }
        var engine = _host.Engine;
        // Without an engine, nothing is dialled and no message is shown.
        if (engine is null) return;
        // Blocks only while another call is talking, being placed or ringing at the far end. A
        // call that is merely ringing in does not stop an outgoing call.
        if (engine.Calls.Any(c => c.IsTalking || c.State == VoipCallState.Calling ||
                                   c.State == VoipCallState.RemoteRinging))
        {
            GarvoraToasts.Show(this, PhoneStrings.EndCallFirst);
            return;
        }
        // A null result from the engine's Dial means the call was not created.
        if (engine.Dial(number, name, source, headers) is null)
        {
            GarvoraToasts.Show(this, PhoneStrings.CannotCallNow);
            return;
        }
        // Clears any minimized state so the new call's view takes over the main area.
        ShowCalls();
    }

    /// Emergency countries for the dial-path allowlist, taken from the
    /// system region.
    public static IReadOnlyList<string> EmergencyCountries() =>
        EmergencyNumbers.Countries(EmergencyNumbers.SystemRegion());

    public void HandleCallRequest(CallRequest r)
    {
        // The same emergency-country list as Dial, so a link can route to the emergency card too.
        var route = CallRoutes.Of(r, EmergencyCountries());
        switch (route.Kind)
        {
            case CallRouteKind.Number:
                // Number routes only prefill the dial pad; the user still places the call.
                OpenDialFromLink(route.Number);
                break;
            case CallRouteKind.Emergency:
                _ = TelLinksUi.ShowEmergencyAsync(this, route.Number, _host.Log);
                break;
            default:
                // Any other route kind needs the user to confirm before a call is placed.
                ConfirmCall(r);
                break;
        }
    }

    public void OpenDialFromLink(string number)
    {
        OpenTab(PhoneTab.Dial);
        // If OpenTab did not build the Dial view, ShowTab is called directly so Prefill below has
        // a DialView to target.
        if (!_tabs.ContainsKey(PhoneTab.Dial))
            ShowTab(PhoneTabs.Id(PhoneTab.Dial));
        if (number is null)
        {
            // The Dial tab is already open by now, so the toast appears over an empty dial pad.
            GarvoraToasts.Show(this, PhoneStrings.TelLinkNoNumber);
            return;
        }
        if (_tabs.GetValueOrDefault(PhoneTab.Dial) is DialView d)
            d.Prefill(number, fromLink: true);
    }

    public async void ConfirmCall(CallRequest r)
    {
        // Confirm before placing a call requested from outside the app.
        string body = PhoneStrings.CallViaGarvoraPhone;
        // With a display name the message is `name\nnumber`; without one it is just the number.
        string message = r.DisplayName is { } dn ? $"{dn}\n{r.Number}" : r.Number;
        // "shortcut" and "missed" add no source line. "business" and "work" get fixed labels, and
        // any other source is shown as given, e.g. "mail" appends WinCallFrom("mail").
        if (r.Source is { } src && src != "shortcut" && src != "missed")
            message += "\n" + PhoneStrings.WinCallFrom(src switch
            {
                "business" => "Garvora Admin",
                "work" => "Garvora Team",
                _ => src
            });
        if (await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = body,
            Content = Kit.Text(message, "Garvora.Text.Body"),
            PrimaryText = PhoneStrings.Call,
            SecondaryText = PhoneStrings.Cancel,
            ShowSecondary = true
        }))
        {
            // Goes through Dial, so the emergency and call-in-progress checks still apply after
            // the user confirms.
            Dial(r.Number, r.DisplayName, r.Source);
        }
    }

    public void ShowCalls()
    {
        _callMinimized = false;
        Render();
    }

    /// <summary>Brings the call surface back and opens the deflect dialog
    /// for the ringing call.</summary>
    public void OpenDeflect(string callId)
    {
        ShowCalls();
        // Acts only if the call still exists and is still ringing. If Render did not create a call
        // view, `_callView` is null and no dialog opens.
        if (_host.Engine?.Calls.FirstOrDefault(c =>
                c.Id == callId && c.IsRinging) is { } call)
            _callView?.OpenDeflect(call);
    }

    /// <summary>Backgrounds the live call; the call bar brings it
    /// back.</summary>
    public void MinimizeCall()
    {
        _callMinimized = true;
        Render();
    }

    void OnEngineChanged() => Render();
    /// <summary>
    /// Banner redraws for these sources are posted to the UI dispatcher rather than run inline.
    /// </summary>
    void OnPaChanged() => Dispatcher.BeginInvoke(
        () => RenderBanners(_host.Engine?.Line));
    void OnViewChanged()
    {
        // Cached views and the call view belong to the old view, so they are dropped; ShowTab
        // rebuilds the current tab and Render rebuilds the call view if a call is active.
        _tabs.Clear();
        _callView = null;
        ShowTab(_nav.SelectedItem?.TestId);
        Render();
    }

    void OnLanguageChanged(object sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() =>
        {
            // Saved before the nav items are replaced, so the same tab can be reselected
            // afterwards.
            var selected = _nav.SelectedItem?.TestId;
            for (int i = 0; i < _nav.Items.Count; i++)
                if (PhoneTabs.Of(_nav.Items[i].TestId) is { } tab)
                    _nav.Items[i] = TabItem(tab);
            _tabs.Clear();
            _callView = null;
            if (selected is not null) _nav.Select(selected);
            ShowTab(selected);
            // Pushed pages are not rebuilt, so each PhonePage is asked to redo its own texts.
            foreach (var page in _stack.Pages.OfType<PhonePage>())
                page.Relocalize();
            _stack.RefreshTexts();
            Render();
        });

    /// <summary>Forwards window key presses to the navigation shell.</summary>
    public void HandleWindowKey(Avalonia.Input.KeyEventArgs e) => _nav.HandleKey(e);

    void RenderNav()
    {
        // Hidden while pages are pushed or while the call view fills the main area.
        _nav.IsNavVisible = ReferenceEquals(_main.Content, _stack) && _stack.AtRoot;
    }

    void Render()
    {
        var engine = _host.Engine;
        var line = engine?.Line;
        _state.Text = PresenceText();
        RenderBanners(line);
        // An empty list when there is no engine, which sends Render down the stack branch.
        var active = engine?.Calls.Where(c => c.IsActive).ToList() ?? [];
        // _callMinimized: the call is backgrounded but still live; the call
        // bar is the way back.
        if (active.Count > 0 && !_callMinimized)
        {
            _callView ??= new CallView(this);
            _main.Content = _callView;
            _callView.Render();
        }
        else
        {
            _main.Content = _stack;
            // When calls are still active but minimized, the call view is kept so restoring reuses
            // it.
            if (active.Count == 0)
            {
                _callView = null;
                _callMinimized = false;
            }
        }
        // Both depend on which content was just chosen, so they run last.
        RenderNav();
        RenderCallBar();
    }

    public string PresenceText()
    {
        var engine = _host.Engine;
        var extension = Data.Extension;
        var line = engine?.Line;
        // The first matching arm wins. For example, a registered line with DND on and a call in
        // progress shows PresenceInCall, because that arm comes before DND. A null line falls to
        // Connecting.
        return line switch
        {
            { Revoked: true } => PhoneStrings.AppDeviceRevoked,
            { PinMismatch: true } => PhoneStrings.AppStateCertMismatch,
            { Registered: true }
                when engine.Calls.Any(c => c.IsTalking) => PhoneStrings.PresenceInCall,
            { Registered: true } when extension?.SelfPause?.Paused == true =>
                PhoneStrings.AppAwayNow,
            { Registered: true } when extension?.Dnd == true => PhoneStrings.DndIsOn,
            { Registered: true } => PhoneStrings.ReadyForCalls,
            { Reconnecting: true } => PhoneStrings.Reconnecting,
            { State: Garvora.Voip.SipUaRegistrationState.Failed } failed =>
                PhoneStrings.AppStateFailed(
                    failed.Code is { } code ? "SIP " + code : failed.Reason ?? ""),
            _ => PhoneStrings.AppStateConnecting
        };
    }

    void RenderBanners(PhoneLineState line)
    {
        // Rebuilt from scratch on every call, whether it comes from Render, the timer or the
        // circuit and Pa events.
        _banners.Children.Clear();
        var now = _host.Pa.NowMs();
        var grant = _host.Pa.Grant();
        var axes = PaStartView.Axes(line, _host.Engine?.LastMediaPath,
            _host.Connector.Account?.Transport.TurnExpiresAt,
            _host.Circuit.State, grant, now);
        var banner = PaStartView.Banner(axes, grant, now, GarvoraLanguage.Current);
        if (banner.PrimaryText is { } text)
        {
            StateBannerKind kind = banner.Tone switch
            {
                PaBannerTone.Danger => StateBannerKind.Error,
                PaBannerTone.Warning => StateBannerKind.Warning,
                _ => StateBannerKind.Info
            };
            _banners.Children.Add(new StateBanner { Kind = kind, Text = text }
                .TestId("autonomy_banner"));
        }
        // Chips are added even when the banner has no primary text.
        foreach (var (name, value) in banner.Chips)
        {
            var chip = Kit.Caption(value);
            chip.Margin = new Avalonia.Thickness(16, 2, 16, 2);
            _banners.Children.Add(chip.TestId("autonomy_chip_" + name));
        }
        // Example: with PrimaryId "checkingAudio" and Data.Offline true, no NoInternet banner is
        // added, so that state does not also show as no internet.
        bool neverConnected = banner.PrimaryId is "cloudDownPhoneWorks" or "checkingAudio";
        if (Data.Offline && !neverConnected)
            _banners.Children.Add(new StateBanner
            {
                Kind = StateBannerKind.Disconnected,
                Text = PhoneStrings.NoInternet
            });
    }

    void RenderCallBar()
    {
        var call = _host.Engine?.Calls.FirstOrDefault(x => x.IsActive);
        // The bar only makes sense when the stack is visible. While the call view is up, the
        // timer's tick is passed to `_callView.Tick()` instead.
        if (call is null || !ReferenceEquals(_main.Content, _stack))
        {
            _callBar.Visibility = Visibility.Collapsed;
            _callView?.Tick();
            return;
        }
        // Stays empty until the call connects, when the text switches to the Connecting string.
        string elapsed = call.ConnectedAt is { } c
            ? Kit.Duration(DateTimeOffset.UtcNow - c) : "";
        // Example shape: `Name · <timer> — <back to call>`, where the caller name comes from
        // IncomingCallerHub.
        string line = $"{IncomingCallerHub.Of(this).Apply(call).OneLineName} · " +
                      (call.ConnectedAt is not null
                          ? PhoneStrings.InCallTimer(elapsed)
                          : PhoneStrings.Connecting) +
                      $" — {PhoneStrings.BackToCall}";
        _callBar.Child = Kit.Colored(Kit.Text(line, "Garvora.Text.Body"),
            "Garvora.Brand.Bg.Brush");
        // The automation name is set to the same one-line text so assistive tools read what is
        // shown.
        AutomationProperties.SetName(_callBar, line);
        _callBar.Visibility = Visibility.Visible;
    }
}
