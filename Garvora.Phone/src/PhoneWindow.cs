/*
 * Main window of the phone app. It holds one content slot and swaps what it shows as the session,
 * account and place change: a loading box, the sign-in screen, the connect view, the cloud shell,
 * or the local SIP shell. StartAsync runs once and restores a session; it then goes either to the
 * signed-out screens or to OnSignedInAsync, which starts the engine, wires its incoming-call and
 * change events and opens the shell. Arguments from a second launch or a notice click go straight
 * into the open shell, or wait in pending fields until ShowShell drains them. Incoming calls are
 * shown as a toast or a separate window, tracked by call id, and torn down once the engine stops
 * reporting them as ringing. The window also keeps a phone-like size, its own zoom toggle and
 * saved placement, and hides to the tray on close unless it is exiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Calllog;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.DeskPhones;
using Garvora.Phone.Discovery;
using Garvora.Phone.Device;
using Garvora.Phone.Handoff;
using Garvora.Phone.Home;
using Garvora.Phone.Order;
using Garvora.Phone.Platform;
using Garvora.Phone.Platform.Headset;
using Garvora.Phone.Push;
using Garvora.Phone.Ring;
using Garvora.Phone.Session;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.Phone.UiModel;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.Ui.SipMode;
using Garvora.Phone.Ui.Tasks;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.Voip;
using Garvora.Voip.Local;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Ui;

/// <summary>
/// When there is no desktop lifetime and no exit is under way, closing only hides the window to the
/// tray. The process then ends through Exit and Shutdown.
/// </summary>
public sealed class PhoneWindow : Window
{
    public static string AppTitle => "Garvora Phone";

    private readonly PhoneHost _host;
    private readonly ICoreLog _log;
    private readonly PhoneTray _tray;
    /// <summary>
    /// The single content slot. Every screen change replaces its Content, and dialogs, the audio
    /// picker and the emergency notice are shown against it.
    /// </summary>
    private readonly ContentControl _screen = new();

    /// <summary>
    /// Null whenever the cloud shell is not on screen. Most handlers test it and, when it is null,
    /// store their work in a pending field instead.
    /// </summary>
    private PhoneShell? _shell;
    private readonly PhoneWake _wake;
    private HeadsetHub? _headset;
    /// <summary>
    /// The pending fields below, except _pendingSocial (which ShowSignIn takes), each hold one
    /// activation that came before a shell existed. ShowShell hands each to the new shell and
    /// clears it. A second activation of the same kind before that replaces the first.
    /// </summary>
    private TaskToastActions.Click? _pendingTask;
    private (string CallId, string EventId, string Kind)? _pendingMissed;
    private PbxEventPush? _pendingPbx;
    private DeskPhoneBindPush? _pendingDesk;
    private readonly DeskPhoneBindNotice _deskNotice;
    private CallRequest? _pendingRequest;
    private bool _pendingEmptyLink;
    private QuickKind? _pendingQuick;
    private CheckoutReturnLink? _pendingReturn;
    private string? _pendingSocial;
    private readonly IDisposable _sleep;
    private readonly IncomingToast _toast;
    /// <summary>
    /// Open incoming-call windows keyed by call id, compared ordinally. An entry leaves when its
    /// window closes, or when CloseIncoming removes it.
    /// </summary>
    private readonly Dictionary<string, IncomingWindow> _incoming = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of ringing calls shown as a system toast instead of a window. OnEngineChanged walks the
    /// union of this set and _incoming to clear calls that stopped ringing.
    /// </summary>
    private readonly HashSet<string> _toasted = new(StringComparer.Ordinal);
    private SignInFlow? _signIn;
    private readonly PhoneFrame _frame;
    /// <summary>
    /// Makes StartAsync run once. Sign-out and session revocation reset it, so the next
    /// BringToFront starts the sequence again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set by Exit and Shutdown. OnClosing then lets the close go through instead of hiding to the
    /// tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Line key of the account the current shell was built for. OnPlaceLostAsync compares the
    /// connector's current key with it to decide whether the shell must be rebuilt.
    /// </summary>
    private string? _shellKey;
    /// <summary>
    /// Keeps two runs of ShowLossesAsync from stacking their dialogs.
    /// </summary>
    private bool _lossShowing;
    private readonly LayoutTransformControl _zoom;
    /// <summary>
    /// Periodic maintenance every 15 minutes. OnWindowReturned also runs it, but only if at least
    /// ReturnMaintainEvery has passed since _lastMaintain; for example, activating the window 40
    /// seconds after a run does not run it again.
    /// </summary>
    private readonly DispatcherTimer _maintain = new() { Interval = TimeSpan.FromMinutes(15) };
    private DateTimeOffset _lastMaintain = DateTimeOffset.MinValue;
    private static readonly TimeSpan ReturnMaintainEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// One timeout shared by closing PBX pages and by revoking self-serve page sessions on
    /// sign-out, revocation, place loss and view switches.
    /// </summary>
    private static readonly TimeSpan SignOutRevokeTimeout = TimeSpan.FromSeconds(5);
    private readonly OpenClientOnAnswer _openOnAnswer = new();
    /// <summary>
    /// Makes a burst of revocation events handled once. It is cleared at the next sign-in.
    /// </summary>
    private bool _revoking;
    private SipShell? _sipShell;
    /// <summary>
    /// The normal rectangle from before the window was zoomed. While it is set, ToggleZoom can go
    /// back to it, and RememberPlacement saves it instead of the zoomed rectangle.
    /// </summary>
    private WinRect? _unzoomed;

    public PhoneWindow(PhoneHost host, ICoreLog log)
    {
        _host = host;
        _log = log;
        Title = AppTitle;

        // Must run after _host is set, because it reads the saved window placement from prefs.
        PlaceLikePhone();
        _zoom = new LayoutTransformControl
        {
            Child = new ScreenScaffold { ShowHeader = false, Content = _screen },
        };
        _frame = new PhoneFrame(this, _zoom);
        // The UI scale is applied as a layout transform on the wrapper around the scaffold, so the
        // whole screen scales while the frame does not.
        ApplyScale();
        // View-setting changes are posted to the dispatcher before the scale is applied again.
        _host.ViewChanged += () => WpfCompat.BeginInvoke(Dispatcher, ApplyScale);
        _frame.Relocalize();
        _frame.Zoom = ToggleZoom;
        GarvoraLanguage.Changed += (_, _) => WpfCompat.BeginInvoke(Dispatcher, _frame.Relocalize);
        Content = _frame;
        // The tunnel route hands each key press to the shell before any child control sees it. The
        // handler does nothing when no cloud shell is open.
        AddHandler(InputElement.KeyDownEvent, (_, e) => _shell?.HandleWindowKey(e), RoutingStrategies.Tunnel);

        PositionChanged += (_, _) => TrackNormal();
        SizeChanged += (_, _) => TrackNormal();
        PropertyChanged += (_, e) =>
        {
            // A native maximize is undone on the next dispatcher pass and replaced by the phone's
            // own zoom.
            if (e.Property == WindowStateProperty && WindowState == WindowState.Maximized)
                WpfCompat.BeginInvoke(Dispatcher, () =>
                {
                    // The state is checked again because it may have changed before the posted
                    // action runs.
                    if (WindowState != WindowState.Maximized) return;
                    WindowState = WindowState.Normal;
                    // Zoom is toggled only when the window is not already zoomed, so maximizing a
                    // zoomed window does not unzoom it.
                    if (!PhoneWindowLayout.IsZoomed(Here, WorkAreaHere())) ToggleZoom();
                });
        };

        _tray = new PhoneTray(host.Desktop);
        _toast = new IncomingToast(log);
        _deskNotice = new DeskPhoneBindNotice(host, log);
        host.Actions.Queue.RejectedRow += a => WpfCompat.BeginInvoke(Dispatcher, () => Attention.Notify(host, a));
        _wake = new PhoneWake(host, log, Dispatcher,
            id => _toast.Remove(id), () => _tray.Notify(PhoneStrings.WakeMissedTitle, PhoneStrings.WakeMissedText),
            id => AnswerCall(id), OnPbxEvent);
        Closing += OnClosing;
        _host.Prefs.AutoAnswerChanged += () => WpfCompat.BeginInvoke(Dispatcher, TrayAutoAnswer);
        // Host code gets a way to run on the UI thread: inline when already on it, otherwise
        // through a blocking Invoke.
        _host.OnUi = a =>
        {
            if (Dispatcher.CheckAccess())
                a();
            else
                Dispatcher.Invoke(a);
        };
        _host.DropPush = () => _wake.DropAsync();
        _host.ResyncPush = () => _wake.SyncAsync(force: true);
        // Session revocation and place loss may be raised off the UI thread, so both are posted to
        // the dispatcher before their async handlers run.
        _host.SessionRevoked += who =>
            WpfCompat.BeginInvoke(Dispatcher, async () => await OnSessionRevokedAsync(who));
        _host.Connector.PlaceLost += _ =>
            WpfCompat.BeginInvoke(Dispatcher, async () => await OnPlaceLostAsync());
        // Each activation of the window may show pending place losses and run throttled
        // maintenance.
        Activated += (_, _) => OnWindowReturned();
        IntercomKnockNotice.Bind(this);
        _maintain.Tick += async (_, _) => await MaintainAsync();
        // Address changes and wake from sleep both go to OnNetworkChanged. The string is only a
        // log label; addressOnly tells the engine which kind it was.
        NetworkChange.NetworkAddressChanged += (_, _) =>
            WpfCompat.BeginInvoke(Dispatcher, () => OnNetworkChanged("адрес", addressOnly: true));
        _sleep = Garvora.Phone.Platform.SleepWatch.Start(() =>
            WpfCompat.BeginInvoke(Dispatcher, () => OnNetworkChanged("пробуждение", addressOnly: false)), log);
        // Closed and Exit both lead to Shutdown, which guards itself with _shutDown.
        Closed += (_, _) => Shutdown();
    }

    /// <summary>Активирован фоновый старт или второй запуск — показываем окно тут же, регистрацию
    /// подхватят при старте из <see cref="StartAsync"/>.</summary>
    public void ShowFront(string[] args)
    {
        var pendingDesk = DeskPhoneBindNotice.Parse(args);
        // A desk-phone notice that needs no window starts the app hidden and is handled at once.
        // That is either an allowed detach, or a notice with no phone id, which opens the admin
        // side.
        if (pendingDesk is not null && DeskInBackground(pendingDesk))
        {
            StartHidden();
            OnDeskPhoneNotice(pendingDesk);
            return;
        }
        _pendingDesk = DeskPhoneBindNotice.Parse(args);
        // Every activation kind in the arguments is stored for ShowShell, because no shell exists
        // yet on this path.
        _pendingRequest = null;
        var request = Program.CallRequestOf(args);
        _pendingEmptyLink = args.Any(CallRequestParser.IsLinkWithoutNumber);
        _pendingQuick = QuickArgs.Parse(args);
        _pendingSocial = SocialCallback(args);
        _pendingMissed = MissedCallNotice.Parse(args);
        _pendingPbx = PbxEventPush.FromArgs(args);
        _pendingReturn = ReturnLinkOf(args);
        var wake = PhoneWakeActivation.FromArgs(args);
        // A wake activation goes to PhoneWake at once. This path passes true as the second
        // argument, while Activate passes false.
        if (wake is not null)
            _wake.OnActivation(wake, true);
        Show();
        // The call request is routed after Show. RouteRequest shows emergency numbers right away
        // and stores other requests until a shell exists.
        if (request is not null) RouteRequest(request);
        // Not awaited. StartAsync returns at once if it has already started.
        _ = StartAsync();
    }

    /// <summary>
    /// True for an allowed detach or a notice without a phone id. These are the two cases
    /// OnDeskPhoneNotice handles without showing the window.
    /// </summary>
    private static bool DeskInBackground(DeskPhoneBindPush p) =>
        (p.Detach && p.CanDetach) || p.PhoneId is null;

    /// <summary>
    /// Cases are checked in order: an allowed detach runs in the background, a notice with no phone
    /// id opens the admin side, and otherwise the window comes forward. The phone is then opened in
    /// the shell, or stored until ShowShell.
    /// </summary>
    private void OnDeskPhoneNotice(DeskPhoneBindPush p)
    {
        _log.Info("deskphones", $"уведомление о привязке аппарата: {(p.Detach ? "отвязать" : "открыть")} {p.PhoneId}");
        if (p.Detach && p.CanDetach)
        {
            _ = _deskNotice.DetachAsync(p);
            return;
        }
        if (p.PhoneId is null)
        {
            DeskPhoneBindNotice.OpenAdmin(_host, p);
            return;
        }
        BringToFront();
        if (_shell is not null)
            DeskPhoneBindNotice.Open(_shell, p);
        else
            _pendingDesk = p;
    }

    /// <summary>Обратный адрес входа в соцсети; ссылку на звонок и ответ платёжной системы
    /// уже разобрали раньше, и это массив того же второго запуска.</summary>
    private static string? SocialCallback(IEnumerable<string> args) =>
        args.FirstOrDefault(a => a.StartsWith(PhoneHost.Social.Scheme + "://", StringComparison.OrdinalIgnoreCase)
            && CallRequestParser.Parse(a) is null
            && CheckoutReturnLink.Parse(a, null, "garvora-phone") is null);

    private static CheckoutReturnLink? ReturnLinkOf(IEnumerable<string> args)
        => args.Select(a => CheckoutReturnLink.Parse(a, null, "garvora-phone")).FirstOrDefault(l => l is not null);

    /// <summary>Передаёт ответ платёжной системы в открытую оболочку.</summary>
    private void DeliverReturn(CheckoutReturnLink link)
    {
        // The shell is captured now, so the posted delivery goes to the shell open at call time.
        // With no shell the link is dropped here, so callers store it in _pendingReturn instead.
        var shell = _shell;
        if (shell is null) return;
        WpfCompat.BeginInvoke(Dispatcher, () => { PbxHub.For(shell).DeliverReturn(link); });
    }

    /// <summary>Фоновый старт из автозапуска: окно держит процесс, на экран не выходит.</summary>
    public void StartHidden() => _ = StartAsync();

    /// <summary>
    /// Handlers are tried in a fixed order, and the first matching kind handles the activation and
    /// returns. Only the fall-through part at the end can combine a social callback, a call request
    /// or empty link, and a quick action in one launch.
    /// </summary>
    public async void Activate(string[] args)
    {
        if (PhoneWakeActivation.FromArgs(args) is { } wake)
        {
            BringToFront();
            _wake.OnActivation(wake, false);
            return;
        }

        if (PbxEventPush.FromArgs(args) is { } push)
        {
            BringToFront();
            _log.Info("wake", $"уведомление АТС: {push.Kind}");
            OnPbxEvent(push, push.OnClick());
            return;
        }

        if (DeskPhoneBindNotice.Parse(args) is { } deskBind)
        {
            OnDeskPhoneNotice(deskBind);
            return;
        }

        if (IncomingToast.Parse(args) is { } toastClick)
        {
            OnToastAction(toastClick.Item1, toastClick.Item2);
            return;
        }
        if (IntercomKnockNotice.Parse(args) is { } knock)
        {
            BringToFront();
            IntercomKnockNotice.OnActivation(_shell, knock.Item1, knock.Item2);
            return;
        }
        if (TaskToast.Parse(args) is { } taskClick)
        {
            BringToFront();
            if (_shell is not null)
                TaskHub.Of(_shell).OnActivationAsync(taskClick);
            else
                _pendingTask = taskClick;
            return;
        }
        // A reminder's notice: its Call button calls the colleague (the reminder is done); a click on the body shows the window.
        if (Garvora.Platform.Notifications.NotificationLaunch.FromArgs(args, "phone") is { Type: ReminderNotice.Type } remind)
        {
            BringToFront();
            // The Call action only calls when a shell is open and a reminder with the notice's id
            // is still listed. Otherwise the click just brings the window forward.
            if (remind.Action == ReminderNotice.CallAction && _shell is not null
                && ContactsHub.Of(_shell).Reminders.Here.FirstOrDefault(r => r.Id == remind.Data.GetValueOrDefault("id")) is { } due)
                ContactsHub.Of(_shell).Reminders.Call(due);
            return;
        }
        if (MissedCallNotice.Parse(args) is { } missed)
        {
            BringToFront();
            if (_shell is not null)
                CallsHub.Of(_shell).OnNoticeAction(missed.Item1, missed.Item2, missed.Item3);
            else
                _pendingMissed = (missed.Item1, missed.Item2, missed.Item3);
            return;
        }
        if (ReturnLinkOf(args) is { } returnLink)
        {
            BringToFront();
            if (_shell is not null)
                DeliverReturn(returnLink);
            else
                _pendingReturn = returnLink;
            return;
        }

        BringToFront();
        var social = SocialCallback(args);
        // A social callback completes only while a sign-in flow is on screen; otherwise it is
        // ignored on this path.
        if (social is not null && _signIn is not null)
            await _signIn.CompleteSocialAsync(social);
        var request = Program.CallRequestOf(args);
        if (request is not null)
            RouteRequest(request);
        else if (args.Any(CallRequestParser.IsLinkWithoutNumber))
        {
            if (_shell is not null) _shell.OpenDialFromLink(null);
            else _pendingEmptyLink = true;
        }
        if (QuickArgs.Parse(args) is { } quick)
        {
            if (_shell is not null) HomeShortcuts.Run(_shell, quick);
            else _pendingQuick = quick;
        }
    }

    private void RouteRequest(CallRequest request)
    {
        // An emergency route shows the emergency notice instead of dialing, even before sign-in.
        // Other requests go to the cloud shell first, then the SIP shell, and are stored only when
        // neither is open.
        var route = CallRoutes.Of(request, PhoneShell.EmergencyCountries());
        if (route is { Kind: CallRouteKind.Emergency })
        {
            TelLinksUi.ShowEmergencyAsync(_screen, route.Number, _log);
            return;
        }
        if (_shell is not null)
            _shell.HandleCallRequest(request);
        else if (_sipShell is not null)
            _sipShell.Dial(request.Number);
        else
            _pendingRequest = request;
    }

    /// <summary>Открыть окно на виду и из трея, и по второму запуску.</summary>
    public void BringToFront()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Bringing the window forward also starts the sign-in sequence the first time, so a hidden
        // or tray start begins working once it is shown.
        if (!_started) _ = StartAsync();
    }

    private async Task StartAsync()
    {
        if (_started) return;
        // Set before the first await, so a second caller that arrives during startup returns at
        // once.
        _started = true;
        _screen.Content = new LoadingBox { Text = PhoneStrings.WinEngineStarting };
        try
        {
            await _host.Auth.Sessions.RestoreAsync();
            // When no session is restored, EndedWhileAwayAsync runs before the signed-out screen
            // is shown.
            if (!await _host.Auth.Sessions.IsSignedInAsync())
            {
                await _host.Person.EndedWhileAwayAsync();
                ShowSignedOut();
                return;
            }
            await OnSignedInAsync(restoring: true);
        }
        catch (Exception e)
        {
            _log.Error("start", "старт не удался", e);
            ShowSignedOut();
        }
    }

    private void ShowSignIn()
    {
        if (!IsVisible) Show();
        var flow = new SignInFlow(new AuthServicesSignInBackend(_host.Auth, "windows"),
            SignInOptions.Staff) { Language = GarvoraLanguage.Current };
        var typed = "";
        flow.PropertyChanged += (_, a) =>
        {
            // Only non-empty values are copied, so the last typed password survives if the field
            // is cleared before SignedIn fires.
            if (a.PropertyName == nameof(SignInFlow.Password) && flow.Password.Length > 0) typed = flow.Password;
        };
        flow.SignedIn += async e =>
        {
            _signIn = null;
            var pass = typed;
            // The copy is cleared at once, and a credential is made only for a password sign-in
            // that had one typed. A window signed in here counts as started, as a restored one does.
            typed = "";
            _started = true;
            // For example, a social or code sign-in, or a password sign-in with nothing captured,
            // gives no credential, and brand discovery starts without one.
            var cred = e.Via == SignInVia.Password && pass.Length > 0
                ? new DiscoveryCredential.Password(flow.Email.Trim(), pass.AsSpan())
                : null;
            await OnSignedInAsync(restoring: false, credential: cred);
        };
        _signIn = flow;
        // With no SIP shell, RouteRequest stores call requests instead of dialing while sign-in is
        // showing.
        _sipShell = null;
        _screen.Content = SignInWithLanguage(flow);
        // A social callback that came with the launch is handed to this new flow once and then
        // cleared.
        if (_pendingSocial is { } cb)
        {
            _pendingSocial = null;
            _ = flow.CompleteSocialAsync(cb);
        }
    }

    private Control SignInWithLanguage(SignInFlow flow)
    {
        // The grid sits in a page stack so the SIP account and language pages can push over the
        // sign-in screen.
        var stack = new PageStack();
        var grid = new Grid();
        grid.Children.Add(new SignInView(flow, AppTitle));
        var lang = Kit.TextButton("", "sign-in-language", () => { });
        void RefreshLang() => lang.Content = PhoneStrings.LangTitle + " · " + LanguagePage.CurrentLabel(_host);
        RefreshLang();
        lang.HorizontalAlignment = HorizontalAlignment.Right;
        lang.VerticalAlignment = VerticalAlignment.Top;
        lang.Margin = new Thickness(0, 8, 12, 0);
        grid.Children.Add(lang);
        var sip = Kit.TextButton(PhoneStrings.SaOnbOwnSip, PhoneUiElements.Id(PhoneUiElement.OwnSip),
            () => stack.Push(new SipAccountPage(_host, null, _ => WpfCompat.BeginInvoke(Dispatcher, ShowSipMode))));
        WpfCompat.set_ToolTip(sip, PhoneStrings.SaOnbOwnSipHint);
        sip.HorizontalAlignment = HorizontalAlignment.Center;
        sip.VerticalAlignment = VerticalAlignment.Bottom;
        sip.Margin = new Thickness(0, 0, 0, 12);
        var onboardingPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            MaxWidth = 420,
        };
        // Kept as a local function so the language callback can rebuild the block with the new
        // strings.
        Control Onboarding() => P2p.P2pUi.Onboarding(() => _host.EnablePeerAsync(),
            () => WpfCompat.BeginInvoke(Dispatcher, () =>
            {
                ShowSipMode();
                // After enabling peers from onboarding, SIP mode opens and goes straight to adding
                // a device.
                _sipShell?.OpenAddDevice();
            }));
        onboardingPanel.Children.Add(Onboarding());
        sip.VerticalAlignment = VerticalAlignment.Top;
        sip.Margin = new Thickness(0, 8, 0, 12);
        onboardingPanel.Children.Add(sip);
        grid.Children.Add(onboardingPanel);
        // A language picked here redraws the texts this screen set itself; the sign-in view follows the flow.
        lang.Click += (_, _) => stack.Push(new LanguagePage(_host, () =>
        {
            flow.Language = GarvoraLanguage.Current;
            RefreshLang();
            sip.Content = PhoneStrings.SaOnbOwnSip;
            Avalonia.Automation.AutomationProperties.SetName(sip, PhoneStrings.SaOnbOwnSip);
            WpfCompat.set_ToolTip(sip, PhoneStrings.SaOnbOwnSipHint);
            // Index 0 is the onboarding block, because it was added before the SIP button.
            onboardingPanel.Children[0] = Onboarding();
        }));
        stack.Root = grid;
        return stack;
    }

    /// <summary>
    /// The steps run in this order: person data is entered for the signed-in account, brand
    /// discovery starts in the background, the engine starts, and view settings load. Then events
    /// are wired and the headset hub starts once. Without an account the connect view opens; with
    /// one, registration, the shell, maintenance and push sync follow.
    /// </summary>
    private async Task OnSignedInAsync(bool restoring, DiscoveryCredential? credential = null)
    {
        _log.Info("auth", "сессия есть");
        _revoking = false;
        _host.SignedIn = true;
        _sipShell = null;
        var sub = await _host.CurrentSubAsync();
        if (sub is not null)
        {
            // When the person changes, the previous person's local trace is wiped before entry.
            // The log line tells whether the previous account was known.
            if (await _host.Person.EnterAsync(sub, restoring) is PersonChange.Wipe wiped)
                _log.Info("person", wiped.PreviousSub is null
                    ? "след неизвестного человека стёрт до входа"
                    : "след прежнего человека стёрт до входа");
            _host.Person.FlushPendingAsync(sub);
        }
        _ = StartBrandsAsync(credential);
        PhoneEngine engine;
        try
        {
            engine = await _host.StartEngineAsync(a => WpfCompat.BeginInvoke(Dispatcher, a));
        }
        catch (Exception e)
        {
            _log.Error("rtc", "CEF: " + e);
            if (!IsVisible) Show();
            _screen.Content = new ErrorBox { Message = LinuxPhoneStrings.CefMissing };
            return;
        }
        // The view is loaded from disk first; a failure is only logged. RefreshViewAsync then
        // fetches it in the background.
        try { _host.LoadViewLocal(); } catch (Exception bad) { _log.Warn("view", "«Вид» с диска: " + bad.Message); }
        _ = RefreshViewAsync();
        // Removing before adding keeps a single handler when this method runs again on the same
        // engine.
        engine.IncomingCall -= OnIncoming;
        engine.IncomingCall += OnIncoming;
        engine.Changed -= OnEngineChanged;
        engine.Changed += OnEngineChanged;
        if (_headset is null)
        {
            // The headset hub is created once per window and kept across later sign-ins.
            _headset = new HeadsetHub(_host, this, AnswerFromHeadset, _log);
            _headset.Start();
        }
        // With no account yet, the engine stays unstarted until the connect view finishes.
        if (_host.Connector.Account is null)
        {
            if (!IsVisible) Show();
            ShowConnect();
            return;
        }
        engine.Start();
        ShowShell();
        _maintain.Start();
        await MaintainAsync();
        await _wake.SyncAsync();
    }

    /// <summary>
    /// The brand line goes first and the channel line after it, joined by a newline. For example,
    /// brand "A" with channel "B" gives "A\nB", and brand "A" with no channel gives "A". Without a
    /// brand the channel comes back unchanged.
    /// </summary>
    private string? WithBrand(PhoneCallView call, string? channel)
    {
        var brand = _host.CallBrandLine(call);
        if (brand is null) return channel;
        return channel is null ? brand : brand + "\n" + channel;
    }

    private async Task StartBrandsAsync(DiscoveryCredential? credential)
    {
        try { await _host.StartBrandsAsync(credential); }
        catch (Exception bad) { _log.Warn("brands", "поиск брендов: " + bad.Message); }
    }

    private async Task RefreshViewAsync()
    {
        try { await _host.LoadViewAsync(); }
        catch (Exception bad) { _log.Warn("view", "«Вид»: " + bad.Message); }
    }

    private void ShowConnect(bool adding = false)
    {
        // The location id from before connecting is kept, so ring settings reset only when the
        // connected location differs.
        var view = _host.Connector.Account?.LocationId;
        // Clearing the shell makes shell-dependent activations wait in pending fields while the
        // connect view is shown.
        _shell = null;
        _screen.Content = new ConnectView(_host,
            async accounts =>
            {
                _host.Engine.Register();
                if (_host.Connector.Account?.LocationId != view) _host.Rings.AccountChanged();
                ShowShell();
                // Self-serve pages are closed with the shared timeout, and the new location id is
                // passed along.
                await PbxHub.ClosePlacesAsync(SignOutRevokeTimeout, _host.Connector.Account?.LocationId);
                _maintain.Start();
                await MaintainAsync();
                await _wake.SyncAsync(force: true);
            },
            SignOutAsync,
            adding ? () => { ShowShell(); return Task.CompletedTask; } : null);
    }

    internal PhoneShell OpenShellForTests()
    {
        ShowShell();
        return _shell!;
    }

    private void ShowShell()
    {
        // The line key is recorded so later place-loss checks can tell whether the account under
        // this shell changed.
        _shellKey = _host.Connector.Account is { } current
            ? PhoneDeviceConnector.LineKey(current)
            : null;
        _shell = new PhoneShell(_host, this, SwitchLocationAsync, SignOutAsync);
        _screen.Content = _shell;
        // Shell data changes refresh the tray's auto-answer badge, since presence is part of the
        // effective auto-answer settings.
        _shell.Data.Changed += TrayAutoAnswer;
        // A pending call request wins over an empty-link dial. The empty-link flag is cleared
        // either way, so it never survives to a later shell.
        if (_pendingRequest is { } request)
        {
            _pendingRequest = null;
            _shell.HandleCallRequest(request);
        }
        else if (_pendingEmptyLink) _shell.OpenDialFromLink(null);
        _pendingEmptyLink = false;
        if (_pendingQuick is { } quick)
        {
            _pendingQuick = null;
            HomeShortcuts.Run(_shell, quick);
        }
        if (_pendingTask is { } task)
        {
            _pendingTask = null;
            TaskHub.Of(_shell).OnActivationAsync(task);
        }
        if (_pendingMissed is { } missed)
        {
            _pendingMissed = null;
            CallsHub.Of(_shell).OnNoticeAction(missed.CallId, missed.EventId, missed.Kind);
        }
        if (_pendingPbx is { } p)
        {
            _pendingPbx = null;
            OnPbxEvent(p, p.OnClick());
        }
        if (_pendingDesk is { } d)
        {
            _pendingDesk = null;
            DeskPhoneBindNotice.Open(_shell, d);
        }
        if (_pendingReturn is { } returned)
        {
            _pendingReturn = null;
            DeliverReturn(returned);
        }
    }

    /// <summary>
    /// The timestamp is set before any await, so activations during a run are throttled too. Engine
    /// maintenance failures are only logged, and push sync still runs after them.
    /// </summary>
    private async Task MaintainAsync()
    {
        var engine = _host.Engine;
        if (engine is null) return;
        _lastMaintain = DateTimeOffset.UtcNow;
        _host.Rings.MaintainAsync();
        try { await engine.MaintainAsync(); }
        catch (Exception bad) { _log.Warn("device", "сверка: " + bad.Message); }
        await _wake.SyncAsync();
    }

    /// <summary>
    /// Nothing happens on the sign-in, connect or SIP screens. Place losses are shown on every
    /// activation, while the probe and maintenance run at most once per ReturnMaintainEvery.
    /// </summary>
    private void OnWindowReturned()
    {
        if (_shell is null) return;
        _ = ShowLossesAsync();
        if (DateTimeOffset.UtcNow - _lastMaintain < ReturnMaintainEvery) return;
        _host.Circuit.RequestProbe();
        _ = MaintainAsync();
    }

    private async Task OnPlaceLostAsync()
    {
        var engine = _host.Engine;
        // && binds tighter than ||. This returns when there is no engine, or when no shell is
        // shown while an account exists, such as while the connect view is open.
        if (engine is null || _shell is null && _host.Connector.Account is not null) return;
        engine.Register();
        var key = _host.Connector.Account is { } acc ? PhoneDeviceConnector.LineKey(acc) : null;
        // No line key left means access to the place was lost. Self-serve pages close, the tray
        // may notify, push is dropped and the connect view opens.
        if (key is null)
        {
            if (_shell is not null) await CloseSelfServeAsync("доступ к месту отключён");
            NotifyLossInTray();
            await _wake.DropAsync();
            ShowConnect();
            return;
        }
        // When the account changed under an open shell, the shell is rebuilt for the new line and
        // push is resynced.
        if (_shell is not null && key != _shellKey)
        {
            await CloseSelfServeAsync("доступ к месту отключён");
            _host.Rings.AccountChanged();
            ShowShell();
            _ = MaintainAsync();
            _ = _wake.SyncAsync(force: true);
        }
        await ShowLossesAsync();
    }

    /// <summary>
    /// True when the window is hidden or minimized. Place losses then go to a tray notice instead
    /// of dialogs.
    /// </summary>
    private bool InTray => !IsVisible || WindowState == WindowState.Minimized;

    /// <summary>Пока окно погашено, о последней потере места сообщает уведомление в трее.</summary>
    private void NotifyLossInTray()
    {
        // Only the newest loss ([^1]) is shown in the tray; the losses are not acknowledged here,
        // so they still show as dialogs later.
        if (InTray && _host.Connector.PendingLosses is { Count: > 0 } translated)
            _tray.Notify(PhoneStrings.BrdPlaceLostTitle(translated[^1].LocationName),
                PlaceLossText.Reason(translated[^1]));
    }

    /// <summary>Карточки потерь мест по очереди: переключиться или оставить.</summary>
    private async Task ShowLossesAsync()
    {
        if (_lossShowing || _shell is null) return;
        if (InTray) { NotifyLossInTray(); return; }
        var placeLosses = _host.Connector.PendingLosses;
        if (placeLosses.Count == 0) return;
        // The losses are acknowledged before the dialogs open, so a later trigger does not show
        // the same ones again. The loop stops at the first loss where the user chooses to switch,
        // or when the shell goes away.
        _lossShowing = true;
        _host.Connector.AcknowledgeLosses();
        try
        {
            foreach (var l in placeLosses)
            {
                if (_shell is null) break;
                if (await GarvoraDialogs.ShowAsync(_screen, PlaceLossText.Dialog(l)))
                {
                    await SwitchLocationAsync();
                    return;
                }
            }
        }
        finally
        {
            _lossShowing = false;
        }
    }

    private void OnNetworkChanged(string why, bool addressOnly = false)
    {
        // Peers are told even when no engine is running; everything after this needs the engine.
        _host.Peer.OnNetworkChanged();
        var engine = _host.Engine;
        if (engine is null) return;
        _log.Info("net", "сеть сменилась: " + why);
        _host.Circuit.RequestProbe();
        engine.NetworkChanged(why, addressOnly);
        _ = MaintainAsync();
        _host.FlushCallReportsAsync();
    }

    private void OnEngineChanged()
    {
        var engine = _host.Engine;
        if (engine is null) return;
        _wake.Observe(engine.Calls);
        // A copied list is walked, because closing windows and removing toast ids changes both
        // collections inside the loop.
        foreach (var id in _incoming.Keys.Concat(_toasted).Distinct().ToList())
        {
            var call = engine.Calls.FirstOrDefault(c => c.Id == id);
            // Open dossier windows stay open after ringing ends and get each update; the call
            // passed is null once the engine no longer lists it.
            if (_incoming.TryGetValue(id, out var w) && w.DossierShown)
                w.CallChanged(DossierInputFor(id), call);
            // A call that is gone or no longer ringing loses its ring tone, its window (unless a
            // dossier is shown), its toast id and its toast.
            if (call is null || !call.IsRinging)
            {
                IncomingRingTone.Stop(id);
                CloseIncoming(id);
                _toasted.Remove(id);
                _toast.Remove(id);
            }
        }
        IncomingRingTone.Sync(engine.Calls);
        _tray.SetState(engine.Line, engine.Calls.Count, AutoAnswer().Badge);
    }

    /// <summary>
    /// PhoneWake decides first and may answer, decline or close the card, with no UI shown. Next
    /// comes auto-answer: a zero delay answers at once without any UI, while a positive delay
    /// schedules the answer and still shows the call.
    /// </summary>
    private void OnIncoming(PhoneCallView call)
    {
        _log.Info("call", "входящий");
        switch (_wake.OnInvite(call))
        {
            case WakeInviteAction.AnswerNow:
                AnswerCall(call.Id);
                return;
            case WakeInviteAction.DeclineFromCard:
                _host.Engine?.Reject(call.Id, true);
                return;
            case WakeInviteAction.CloseCardDeclined:
                _host.Engine?.Reject(call.Id, false);
                return;
            case WakeInviteAction.CloseCardAccepted:
                _host.Engine?.DeclineAll(call.Id, true);
                return;
        }
        var auto = _host.Engine?.AutoAnswerFor(call.Id, AutoAnswer());
        if (auto is not null)
        {
            _log.Info("call", $"автоответ: через {auto.DelaySec} с, АТС: {(call.AutoAnswer is { } pbx ? pbx.Kind ?? "auto" : "—")}");
            if (auto.DelaySec == 0)
            {
                AutoAnswerNow(call.Id, auto);
                return;
            }
            ScheduleAutoAnswer(call.Id, auto.DelaySec);
        }
        // While the pinned interpreter stand is open, incoming calls get no toast, window or ring,
        // though a scheduled auto-answer still runs.
        if (IntercomKioskWindow.SuppressesIncoming)
        {
            _log.Info("call", "входящий не показан: открыта закреплённая стойка переводчика");
            return;
        }
        // The unmodified call is kept for FollowCallerAsync, while the toast and window get the
        // version with the caller name applied.
        var raw = call;
        call = WithCallerName(call);
        var hasRing = IncomingRingTone.Start(_host, call);
        // The system toast is preferred. When Show returns false, a separate incoming window and a
        // tray notice are used instead.
        if (_toast.Show(call, hasRing || IncomingRingTone.Muted(_host), WithBrand(call, ChannelLine(call)),
            TranslateAutoRow.Text(call, CallTranslateHub.UiTagOf(_host))))
        {
            _toasted.Add(call.Id);
            _ = FollowCallerAsync(raw);
        }
        else
        {
            ShowIncomingWindow(call);
            _tray.Notify(CallLineRow.IncomingTitle(call), call.OneLineName);
        }
    }

    private PhoneCallView WithCallerName(PhoneCallView call) =>
        _shell is null ? call : IncomingCallerHub.Of(_shell).Apply(call);

    /// <summary>Пришла карточка звонящего — подпись уточняется в уже показанном тосте.</summary>
    private async Task FollowCallerAsync(PhoneCallView signaled)
    {
        if (_shell is not { } shell || !IncomingCaller.External(signaled.Number)) return;
        var hub = IncomingCallerHub.Of(shell);
        void OnCard(string number)
        {
            if (number != signaled.Number) return;
            if (!_toasted.Contains(signaled.Id)
                || (_host.Engine?.Calls.FirstOrDefault(
                    c => c.Id == signaled.Id && c.IsRinging) is not { } ringing))
                return;
            var call = hub.Apply(ringing);
            _toast.UpdateCaller(call, hub.Lines(ringing, ringing.Name).Reason);
        }
        hub.CardArrived += OnCard;
        try
        {
            // A card returned directly by CardFor is applied the same way as one that arrives
            // through the event.
            if (await hub.CardFor(signaled.Number, signaled.Id) is not null) OnCard(signaled.Number);
        }
        finally
        {
            hub.CardArrived -= OnCard;
        }
    }

    /// <summary>Строка мелодии и группы вызова.</summary>
    private string? ChannelLine(PhoneCallView call)
    {
        var sound = IncomingRingTone.Label(_host, call);
        var group = RingHub.Current?.Board.Incoming(call.Id, call.RingKey) is { } v
            ? RingText.Group(v) : null;
        return sound is null ? group : group is null ? sound : sound + " · " + group;
    }

    private void ShowIncomingWindow(PhoneCallView call, bool dossier = false)
    {
        // The dossier shows when asked for or when view settings show it by default. An existing
        // window for the call is reused and only opens its dossier.
        var showDossier = dossier || _host.View.Visible(PhoneUiElement.CallDossier, true, true);
        if (_incoming.TryGetValue(call.Id, out var open))
        {
            if (showDossier) open.OpenDossier(null);
            return;
        }
        var w = new IncomingWindow(call, _host.View, () => AnswerCall(call.Id),
            () => _host.Engine?.Reject(call.Id, false), IncomingRingTone.Label(_host, call),
            _host.Prefs.ColorfulCallBackground, CallTranslateHub.UiTagOf(_host),
            ClaimDeskPhoneRow.For(_host, call),
            (_host.Engine?.CanDeflect(call.Id) ?? false) ? () =>
            {
                BringToFront();
                _shell?.OpenDeflect(call.Id);
            } : null,
            _shell is null ? null : IncomingCallerHub.Of(_shell),
            _shell is null ? null : () =>
            {
                BringToFront();
                _shell?.ShowCalls();
                _sipShell?.ShowCall();
            },
            DossierFor(call), showDossier,
            DeclineCallbackMenu.For(_shell, call, () => _host.Engine?.Reject(call.Id, false)),
            () => { BringToFront(); return _screen; },
            Garvora.Phone.Api.DeviceTimeZone.IanaId(),
            _host.CallBrandLine(call),
            () => _host.Engine?.DeclineAll(call.Id, false));
        _incoming[call.Id] = w;
        w.Closed += (_, _) =>
        {
            // The entry is removed only if it still maps to this window, so a later window for the
            // same id keeps its entry.
            if (_incoming.TryGetValue(call.Id, out var x) && x == w) _incoming.Remove(call.Id);
        };
        w.Show();
    }

    private void CloseIncoming(string id)
    {
        // Windows that show a dossier stay open; only a plain ringing window is closed.
        if (!_incoming.TryGetValue(id, out var w) || w.DossierShown) return;
        _incoming.Remove(id);
        w.Close();
    }

    /// <summary>Состояние кнопок панели досье: из текущего списка движка, а если там
    /// уже нет — из недавних звонков.</summary>
    private DossierBarInput DossierInputFor(string id)
    {
        var engine = _host.Engine;
        var live = engine?.Calls.FirstOrDefault(c => c.Id == id);
        var log = engine?.Recent.FirstOrDefault(c => c.Id == id);
        var call = live ?? log;
        var heard = call is not null ? RingHub.Current?.Board.Incoming(id, call.RingKey)?.AnsweredBy : null;
        return new DossierBarInput(DossierBar.CallOf(live, log), false,
            live?.IsRinging == true && (engine?.CanDeflect(id) ?? false),
            _shell?.Host.Connector.Account is not null && SaveContactLogic.ExternalNumber(call?.Number) is not null,
            IncomingCaller.External(call?.Number), heard);
    }

    private DossierHandlers? DossierFor(PhoneCallView call)
    {
        // Without a shell there are no dossier actions. The call-back, task, number-card and
        // client actions are null when the number is not external or, for the last three, when
        // there is no account.
        if (_shell is not { } shell) return null;
        var phone = SaveContactLogic.ExternalNumber(call.Number);
        return new DossierHandlers
        {
            Mute = on => _host.Engine?.Mute(call.Id, on),
            Audio = () => _ = AudioPickerAsync(),
            End = () => _host.Engine?.Hangup(call.Id),
            CallBack = phone is null ? null : () =>
            {
                BringToFront();
                shell.Dial(phone, call.Name, null);
            },
            TaskCallBack = phone is null || _shell!.Host.Connector.Account is null ? null : () =>
            {
                BringToFront();
                TaskForms.Open(shell, new TaskPrefill { Phone = phone, Name = call.Name ?? "" });
            },
            NumberCard = phone is null || _shell!.Host.Connector.Account is null ? null : () =>
            {
                BringToFront();
                NumberCardHub.Open(shell, phone, call.Name, call.Line);
            },
            Business = _shell!.Host.Connector.Account is null ? null : id => OpenClientCard(id),
            AllCalls = () =>
            {
                BringToFront();
                CallsPages.AllCalls(shell, call.Number);
            },
            OpenCall = callId =>
            {
                BringToFront();
                // The log entry matches either the call id or a transfer of that call. When none
                // is loaded, all calls for the number are shown instead.
                var entry = shell.Data.Log?.Items.FirstOrDefault(x => x.CallId == callId || x.TransferOf == callId);
                if (entry is not null)
                    CallsPages.Detail(shell, new LogItem.Server(entry));
                else
                    CallsPages.AllCalls(shell, call.Number);
            },
        };
    }

    private async Task AudioPickerAsync()
    {
        var media = _host.Media;
        if (media is null) return;
        // Devices are listed before the window comes forward, and then the picker dialog opens
        // over the screen.
        var devices = await media.DevicesAsync();
        BringToFront();
        await GarvoraDialogs.ShowAsync(_screen, AudioDevicesUi.Picker(_host, devices));
    }

    private void AnswerFromHeadset(string id)
    {
        // The window, toast and ring tone are cleared before answering, the same cleanup as
        // AutoAnswerNow.
        CloseIncoming(id);
        _toasted.Remove(id);
        _toast.Remove(id);
        IncomingRingTone.Stop(id);
        AnswerCall(id);
    }

    private void ScheduleAutoAnswer(string id, int delaySec)
    {
        // One-shot: the tick stops its own timer. For example, a delay of 5 waits 5 seconds.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delaySec) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The engine is asked again when the timer fires, so settings or call changes during
            // the delay count. When no decision comes back, nothing is answered.
            var decision = _host.Engine?.AutoAnswerFor(id, AutoAnswer());
            if (decision is not null) AutoAnswerNow(id, decision);
        };
        timer.Start();
    }

    private void AutoAnswerNow(string id, AutoAnswerDecision decision)
    {
        CloseIncoming(id);
        _toasted.Remove(id);
        _toast.Remove(id);
        IncomingRingTone.Stop(id);
        // The call is marked auto-answered and muted, if the decision says so, before it is
        // answered.
        _host.Engine?.MarkAutoAnswered(id, decision);
        if (decision.Mute) _host.Engine?.Mute(id, true);
        AnswerCall(id, decision);
    }

    /// <summary>
    /// Auto-answer prefs combined with the shell's presence; without a shell the presence passed is
    /// null.
    /// </summary>
    private AutoAnswerSettings AutoAnswer() =>
        PresenceButtons.Effective(_host.Prefs.AutoAnswer, _shell?.Data.Presence);

    private void TrayAutoAnswer()
    {
        var engine = _host.Engine;
        if (engine is not null) _tray.SetState(engine.Line, engine.Calls.Count, AutoAnswer().Badge);
    }

    internal void AnswerCall(string id, AutoAnswerDecision? auto = null)
    {
        // The ringing call is looked up before Answer, because it may not count as ringing
        // afterwards. Only a call that was ringing can open the client card.
        var ringing = _host.Engine?.Calls.FirstOrDefault(c => c.Id == id && c.IsRinging);
        _host.Engine?.Answer(id, auto);
        if (ringing is not null) _ = OpenClientOnAnswerAsync(ringing);
        BringToFront();
        _shell?.ShowCalls();
        _sipShell?.ShowCall();
    }

    private async Task OpenClientOnAnswerAsync(PhoneCallView call)
    {
        // Runs only with the pref on, a shell open and an external number. The card wait is capped
        // at 3 seconds, and a timeout or failure gives a null card.
        if (!_host.Prefs.OpenClientOnAnswer || _shell is not { } shell || !IncomingCaller.External(call.Number)) return;
        var card = await IncomingCallerHub.Of(shell).CardFor(call.Number, null)
            .WaitAsync(TimeSpan.FromSeconds(3))
            .ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : null);
        var counterpartyId = _openOnAnswer.Decide(call.Id, _host.Prefs.OpenClientOnAnswer, true, call.Outgoing, card);
        if (counterpartyId is not null)
        {
            _log.Info("call", "открываю карточку звонящего при ответе");
            OpenClientCard(counterpartyId);
        }
    }

    private void OpenClientCard(string counterpartyId)
    {
        // The address comes from the brand's admin web base, the current language and the
        // counterparty id. When it is null, nothing opens.
        var url = OpenClientOnAnswer.Url(_host.Auth.Sessions.Brand.AdminWebBase,
            GarvoraLanguage.Current, counterpartyId);
        if (url is not null) PbxHub.OpenExternal(url);
    }

    private void OnPbxEvent(PbxEventPush ev, PbxEventAction action)
    {
        if (action == PbxEventAction.None) return;
        var shell = _shell;
        if (shell is null)
        {
            // Without a shell, a log refresh is dropped and any other action waits for ShowShell.
            if (action != PbxEventAction.RefreshLog) _pendingPbx = ev;
            return;
        }
        if (action == PbxEventAction.RefreshLog)
        {
            shell.Data.RefreshLogAsync();
            return;
        }
        if (action == PbxEventAction.AaAbsent)
        {
            var ev2 = AaAbsentEvent.OfPush(ev);
            if (ev2 is not null)
                shell.Data.OnAaAbsent(ev2);
            shell.OpenTab(PhoneTab.Calls);
            return;
        }
        shell.OpenCallsFresh();
    }

    private void OnToastAction(string callId, string? action)
    {
        _log.Info("call", "уведомление входящего: " + (action ?? "открыть"));
        // The toast and toast id are removed for every action. The ring tone stops only for answer
        // and decline.
        var live = _host.Engine?.Calls.FirstOrDefault(c => c.Id == callId && c.IsRinging);
        var active = live is not null;
        _toasted.Remove(callId);
        _toast.Remove(callId);
        if (action is "answer" or "decline")
            IncomingRingTone.Stop(callId);
        if (live is not null && action == "details")
        {
            ShowIncomingWindow(WithCallerName(live), dossier: true);
            return;
        }
        // Claim works on any active call: a ringing one gets its window, and a non-ringing one
        // brings the main window forward. Without such a call it falls to the cases below.
        if (action == "claim")
        {
            if (_host.Engine?.Calls.FirstOrDefault(c => c.Id == callId && c.IsActive) is { } claimable)
            {
                if (claimable.IsRinging) ShowIncomingWindow(WithCallerName(claimable));
                else BringToFront();
                _host.Claims.ClaimAsync(claimable);
                return;
            }
        }
        // Answer and decline act only on a call that is still ringing; any other case just brings
        // the window forward.
        if (active && action == "answer")
        {
            CloseIncoming(callId);
            AnswerCall(callId);
        }
        else if (active && action == "decline")
            _host.Engine?.Reject(callId, false);
        else
            BringToFront();
    }

    private async Task CloseSelfServeAsync(string why)
    {
        // Places are closed even without a shell. PBX page sessions are then revoked through the
        // shell, and the count is logged only when there were any.
        await PbxHub.ClosePlacesAsync(SignOutRevokeTimeout);
        if (_shell is not { } shell) return;
        var (total, revoked) = await PbxHub.For(shell).PrepareSignOutAsync(SignOutRevokeTimeout);
        if (total > 0) _log.Info("manage", $"{why}: сеансов страницы АТС отозвано {revoked} из {total}");
    }

    public Task SwitchLocationAsync()
    {
        // Switching location means the connect view in adding mode, with a way back to the current
        // shell.
        ShowConnect(adding: true);
        return Task.CompletedTask;
    }

    /// <summary><paramref name="then"/> выполняется в только что открытой оболочке нового места.</summary>
    public async Task SwitchViewAsync(string place, Action<PhoneShell>? then = null)
    {
        var engine = _host.Engine;
        if (engine is null) return;
        var next = _host.Connector.Find(place);
        if (next is null) return;
        var current = _host.Connector.Account;
        if (current is not null && PhoneDeviceConnector.LineKey(current) == PhoneDeviceConnector.LineKey(next)) return;
        var place2 = PhoneDeviceConnector.LineKey(next);
        if (!engine.CanSwitchViewTo(place2))
        {
            GarvoraToasts.Show(this, PhoneStrings.EndCallFirst);
            return;
        }
        await CloseSelfServeAsync("смена места просмотра");
        if (!_host.Connector.SwitchView(place2)) return;
        engine.Register();
        _host.Rings.AccountChanged();
        ShowShell();
        if (_shell is { } shell) then?.Invoke(shell);
        // A call still active at another place stays there, and a notice names that place.
        if (engine.Calls.FirstOrDefault(c => c.IsActive && c.Place is not null) is { } live)
            GarvoraToasts.Show(this, PhoneStrings.CallStaysAt(live.Place));
        await MaintainAsync();
        await _wake.SyncAsync(force: true);
    }

    public async Task DisconnectViewAsync()
    {
        var engine = _host.Engine;
        if (engine is null) return;
        await CloseSelfServeAsync("отключение места");
        // API errors show an offline or generic notice with the code, or the status when the code
        // is empty, and the current screen stays.
        try { await engine.DisconnectAsync(); }
        catch (PhoneApiException e)
        {
            _log.Warn("device", $"отключение: {e.Status} {e.Code}");
            GarvoraToasts.Show(this, e.Offline ? PhoneStrings.AppErrOffline : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : (object)e.Status));
            return;
        }
        _host.Rings.AccountChanged();
        // When no account is left, push is dropped and the connect view opens; otherwise the shell
        // opens for the remaining account.
        if (_host.Connector.Account is null)
        {
            await _wake.DropAsync();
            ShowConnect();
            return;
        }
        ShowShell();
        await MaintainAsync();
        await _wake.SyncAsync(force: true);
    }

    private async Task OnSessionRevokedAsync(string who)
    {
        if (_revoking) return;
        _revoking = true;
        // Timer and incoming UI stop first, so no maintenance or ringing window outlives the
        // session.
        _maintain.Stop();
        CloseIncomingUi();
        _incoming.Clear();
        await CloseSelfServeAsync("отзыв сессии");
        // What sign-out clears goes too: the session, the brands, this device's places and lines.
        await _host.SignOutAsync();
        // The person side gets the revoking party before the window returns to the signed-out
        // screen and shows a notice.
        await _host.Person.RevokedAsync(who);
        _shell = null;
        _started = false;
        ShowSignedOut();
        GarvoraToasts.Show(this, PhoneStrings.SessionEnded);
    }

    private async Task SignOutAsync()
    {
        // Push is dropped and self-serve pages are closed before the host signs out.
        _maintain.Stop();
        await _wake.DropAsync();
        await CloseSelfServeAsync("выход");
        await _host.SignOutAsync();
        _shell = null;
        _started = false; // следующий вход запускает регистрацию заново
        ShowSignedOut();
    }

    private void ShowSignedOut()
    {
        _host.SignedIn = false;
        // Local SIP accounts or enabled peers keep the app useful without cloud sign-in, so SIP
        // mode is shown instead of the sign-in screen.
        if (_host.Local.Store.Any() || _host.Peer.Enabled)
        {
            ShowSipMode();
            return;
        }
        ShowSignIn();
    }

    /// <summary>Окно без облачного входа: локальные SIP-линии и пиры в <see cref="SipShell"/>.</summary>
    private void ShowSipMode()
    {
        if (!IsVisible) Show();
        _signIn = null;
        _shell = null;
        _host.SignedIn = false;
        // The SIP engine gets the same incoming and change handlers as the cloud engine, removed
        // first so they are never doubled.
        var engine = _host.StartSipEngine(a => WpfCompat.BeginInvoke(Dispatcher, a));
        engine.IncomingCall -= OnIncoming;
        engine.IncomingCall += OnIncoming;
        engine.Changed -= OnEngineChanged;
        engine.Changed += OnEngineChanged;
        _host.StartPeerAsync(engine);
        _sipShell = new SipShell(_host,
            () => { ShowSignIn(); return Task.CompletedTask; });
        _screen.Content = _sipShell;
    }

    /// <summary>Размер и положение окна по рабочей области и сохранённому месту.</summary>
    private void PlaceLikePhone()
    {
        var a = Garvora.Phone.Compat.SystemParameters.WorkArea;
        var work = new WinRect(a.Left, a.Top, a.Width, a.Height);
        var (width, height) = PhoneWindowLayout.DefaultSize(work);
        var (minWidth, minHeight) = PhoneWindowLayout.MinSize(work);
        MinWidth = minWidth;
        MinHeight = minHeight;
        // Width is capped at 428. Max height is 976 but never below the minimum height, so a
        // minimum of 1000 gives a maximum of 1000.
        MaxWidth = 428;
        MaxHeight = Math.Max(minHeight, 976);

        var saved = _host.Prefs.Window;
        var displays = Screens.All.Select(m => DipRect(m.WorkingArea, m.Scaling)).ToList();
        // Saved placement is restored only when PhoneWindowLayout accepts it for the current
        // displays; otherwise the default size is centered.
        if (PhoneWindowLayout.Restore(saved, displays) is { } spot)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            if (saved!.Value.Maximized)
            {
                // A saved maximized state keeps the normal rectangle for unzooming and zooms onto
                // the display that overlaps it most.
                _unzoomed = spot;
                spot = PhoneWindowLayout.Zoomed(spot, displays.MaxBy(m => Overlap(m, spot)));
            }
            WpfCompat.set_Left(this, spot.Left);
            WpfCompat.set_Top(this, spot.Top);
            Width = spot.Width;
            Height = spot.Height;
            return;
        }
        Width = width;
        Height = height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    private static WinRect DipRect(PixelRect px, double scaling)
    {
        // Device pixels become device-independent units. For example, a 3840-pixel width at
        // scaling 2 gives 1920; a scaling of zero or less counts as 1.
        var k = scaling > 0 ? 1 / scaling : 1;
        return new WinRect(px.X * k, px.Y * k, px.Width * k, px.Height * k);
    }

    /// <summary>
    /// Area of the intersection, 0 when the rectangles do not meet. For example, (0,0,100,100) and
    /// (50,50,100,100) overlap by 50 × 50 = 2500.
    /// </summary>
    private static double Overlap(WinRect a, WinRect b) =>
        Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left))
        * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));

    /// <summary>
    /// Laid-out bounds are used when they exist; otherwise the requested Width and Height.
    /// </summary>
    private WinRect Here => new(WpfCompat.get_Left(this), WpfCompat.get_Top(this),
        Bounds.Width > 0 ? Bounds.Width : Width, Bounds.Height > 0 ? Bounds.Height : Height);

    /// <summary>Рабочая область экрана с окном.</summary>
    private WinRect WorkAreaHere()
    {
        // Falls back to the primary screen, and then to the system work area when no screen is
        // known.
        var screen = Screens.ScreenFromVisual(this) ?? Screens.Primary;
        if (screen is null)
        {
            var w = Garvora.Phone.Compat.SystemParameters.WorkArea;
            return new(w.Left, w.Top, w.Width, w.Height);
        }
        return DipRect(screen.WorkingArea, screen.Scaling);
    }

    private void MoveTo(WinRect r)
    {
        WpfCompat.set_Left(this, r.Left);
        WpfCompat.set_Top(this, r.Top);
        Width = r.Width;
        Height = r.Height;
    }

    /// <summary>«На весь экран» из окна телефона — на ту же рабочую область и обратно.</summary>
    private void ToggleZoom()
    {
        // The native state is set back to Normal first, since zoom is done by resizing.
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
        var work = WorkAreaHere();
        var here = Here;
        // When zoomed with a saved rectangle, the window goes back to it; otherwise the current
        // rectangle is saved and the window zooms.
        if (PhoneWindowLayout.IsZoomed(here, work) && _unzoomed is { } back)
        {
            _unzoomed = null;
            MoveTo(back);
            return;
        }
        _unzoomed = here;
        MoveTo(PhoneWindowLayout.Zoomed(here, work));
    }

    private void ApplyScale()
    {
        // A percent of 125 gives 1.25. At exactly 100 the transform is removed.
        var scale = PhoneUiScales.Percent(_host.View.Scale) / 100d;
        _zoom.LayoutTransform = scale == 1d ? null : new ScaleTransform(scale, scale);
    }

    /// <summary>Последнее положение окна в обычном состоянии.</summary>
    private Avalonia.Rect _normal;

    private void TrackNormal()
    {
        // Only a normal, laid-out window updates the saved normal rectangle, so minimized or
        // maximized states never overwrite it.
        if (WindowState == WindowState.Normal && Bounds.Width > 0)
            _normal = new(WpfCompat.get_Left(this), WpfCompat.get_Top(this), Bounds.Width, Bounds.Height);
    }

    private void RememberPlacement()
    {
        if (!IsLoaded) return;
        TrackNormal();
        var r = _normal;
        if (r.Width <= 0) return;
        var here = new WinRect(r.Left, r.Top, r.Width, r.Height);
        // A zoomed window saves its unzoomed rectangle with the zoomed flag, so the next start
        // restores and zooms again. A failed save is only logged.
        var zoomed = _unzoomed is not null && PhoneWindowLayout.IsZoomed(here, WorkAreaHere());
        try { _host.Prefs.Window = new SavedWindow(zoomed ? _unzoomed!.Value : here, zoomed); }
        catch (Exception e) { _log.Warn("window", "положение окна не сохранилось: " + e.Message); }
    }

    /// <summary>Закрытие в трей.</summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        RememberPlacement();
        // Placement is saved on every close. The close is cancelled and the window hidden only
        // when not exiting and no desktop lifetime is present.
        if (_exiting || _host.Desktop is not null) return;
        e.Cancel = true;
        Hide();
        _tray.Hint();
        _log.Info("window", "окно скрыто в область уведомлений, регистрация держится");
    }

    private void CloseIncomingUi()
    {
        // All incoming windows close, including dossier windows, and every toast shown for a call
        // is removed.
        foreach (var w in _incoming.Values) w.Close();
        _incoming.Clear();
        foreach (var id in _toasted) _toast.Remove(id);
        _toasted.Clear();
    }

    /// <summary>Выход из приложения: регистрация гаснет вместе с процессом.</summary>
    public void Exit()
    {
        if (_exiting) return;
        // When the kiosk guard returns true, exit stops here; Exit itself is handed to it as the
        // callback.
        if (IntercomKioskWindow.GuardExit(Exit)) return;
        _exiting = true;
        var desktop = _host.Desktop;
        if (desktop is not null)
            desktop.Quit();
        else
        {
            // With no desktop lifetime, Close now goes through because _exiting is set, and
            // Shutdown follows.
            Close();
            Shutdown();
        }
    }

    /// <summary>
    /// Makes Shutdown run once, since both Closed and Exit call it.
    /// </summary>
    private bool _shutDown;

    private void Shutdown()
    {
        if (_shutDown) return;
        _shutDown = true;
        _exiting = true;
        _maintain.Stop();
        CloseIncomingUi();
        IncomingRingTone.StopAll();
        // All calls are hung up before the tray, wake, headset and sleep watch are disposed and
        // the application shuts down.
        _host.Engine?.HangupAll();
        _tray.Dispose();
        _wake.Dispose();
        _headset?.Dispose();
        _sleep?.Dispose();
        if (Avalonia.Application.Current is { } app)
            WpfCompat.Shutdown(app);
    }
}
