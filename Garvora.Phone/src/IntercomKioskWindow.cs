using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Phone.Ui;

/// <summary>The stand window: the guest-facing translation point, scaled with the window.
/// Closing is blocked while locked.</summary>
public sealed class IntercomKioskWindow : Window {

    /// <summary>
    /// The single open stand. It is set before Show and cleared only by that same window's Closed,
    /// so the static members below see at most one instance.
    /// </summary>
    private static IntercomKioskWindow? current;

    private readonly PhoneShell shell;
    private readonly IntercomKiosk kiosk;
    private readonly ContentControl main;
    private readonly Grid overlay;          // languages / service / PIN / the leave confirmation
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer serviceIdle = new() { Interval = OverlayIdle }; // the overlay closes when untouched
    /// <summary>
    /// Read again at every RestartIdle, so a new value takes effect from the next touch of the
    /// overlay, not only at construction.
    /// </summary>
    internal static TimeSpan OverlayIdle { get; set; } = TimeSpan.FromMinutes(2);
    private readonly string? country = RegionOf(); // the device's country: part of the invitation language
    private readonly DockPanel page = new() { LastChildFill = true }; // the header and the page
    private readonly DockPanel headerRow = new() { Margin = new Thickness(24, 16, 24, 8) }; // the title and the mic lamp beside it
    private readonly ContentControl micHost = new() { Focusable = false }; // the mic lamp, right of the title
    private readonly TextBlock headerText = new() { FontSize = 22, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold }; // the title inside HoldHeader
    private readonly HoldHeader hold;       // touch-and-hold the header opens the service
    private readonly ContentControl bodyHost = new() { Focusable = false }; // the page by the phase
    private Pin pinFor;              // who asked for the PIN
    private Action? exitAction;      // what to do after the PIN
    private string? noticeShownFor;  // the notice whose expiry is counted
    private DateTimeOffset noticeAt; // and when it appeared
    private bool volumeHint;         // the hint of the "+" demand, remembered across the renders
    private IDisposable? awake;      // the hold that keeps the monitor awake while the stand shows

    /// <summary>Whether incoming calls stay off the screen: the stand is locked and not minimized.</summary>
    public static bool SuppressesIncoming {
        get {
            var w = current;
            // A minimized stand lets calls through even while locked, because nothing of it is on
            // screen to keep them off.
            return w is not null && w.kiosk.Locked && w.WindowState != WindowState.Minimized;
        }
    }

    private IntercomKioskWindow(PhoneShell shell, IntercomKiosk kiosk) {
        main = new ContentControl { Focusable = false };
        overlay = new Grid();
        // The overlay starts collapsed. RenderOverlay is the only place that shows or hides it
        // afterwards.
        WpfCompat.set_Visibility(overlay, Visibility.Collapsed);
        this.shell = shell;
        this.kiosk = kiosk;
        // Restored per monitor (RestoreScreen); the window opens maximized where it was.
        Title = PhoneStrings.CtrIcPointTitle;
        Width = 1024; Height = 720;
        MinWidth = 360; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        this.TestId("icom-point");

        this.SetResourceReference(TemplatedControl.BackgroundProperty, "Garvora.Brand.Bg.Brush");

        // One surface under the overlay: a pop-up is a window, behind it the page would be clickable.
        var layers = new Grid();
        layers.Children.Add(main);
        layers.Children.Add(overlay);
        Content = layers;

        headerText.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        hold = new HoldHeader(OpenService) { Child = headerText };
        AutomationProperties.SetHelpText(hold, PhoneStrings.CtrIcServiceA11y);
        // The mic lamp stands beside the title; the menu hides behind a deliberate touch of the title.
        DockPanel.SetDock(micHost, Dock.Right);
        headerRow.Children.Add(micHost);
        headerRow.Children.Add(hold.TestId("icom-point-header"));
        DockPanel.SetDock(headerRow, Dock.Top);
        page.Children.Add(headerRow);
        page.Children.Add(bodyHost);
        main.Content = page;
        // Runs before the PositionChanged handler is attached, so placing the window here does not
        // immediately save the same monitor back.
        RestoreScreen();
        PositionChanged += (_, _) => RememberScreen();

        kiosk.Changed += Queue;
        SizeChanged += (_, _) => Queue();
        Closing += OnClosing;
        Closed += OnClosed;
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Any handling of the overlay restarts its quiet countdown.
        AddHandler(PointerPressedEvent, (_, _) => KickServiceIdle(), RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(TextInputEvent, (_, _) => KickServiceIdle(), RoutingStrategies.Tunnel, handledEventsToo: true);
        // The first check avoids queuing work for an unlocked stand. The queued action checks
        // again, because by the time it runs the stand may be unlocked or hidden.
        Deactivated += (_, _) => {
            if (!kiosk.Locked) return;
            // Background priority lets the activation of the other window finish first, so the
            // stand's Activate comes after it and wins.
            Dispatcher.BeginInvoke(() => {
                if (!kiosk.Locked || !IsVisible) return;
                // A locked stand takes the screen back: full screen, on top, active.
                if (WindowState != WindowState.FullScreen) WindowState = WindowState.FullScreen;
                Topmost = true; Activate();
            }, DispatcherPriority.Background);
        };
        tick.Tick += (_, _) => OnTick();
        // The timer is stopped before closing, so it fires once per quiet period and not again on
        // an empty overlay.
        serviceIdle.Tick += (_, _) => { serviceIdle.Stop(); if (over != Overlay.None) CloseOverlay(); };
        tick.Start();
        Render();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        // The session follows the window; only an actual change.
        if (change.Property == WindowStateProperty) {
            // The base Window constructor can raise property changes before the constructor body
            // has assigned kiosk. The null-conditional covers that early call.
            kiosk?.SetForeground(WindowState != WindowState.Minimized);
            SyncAwake();
        } else if (change.Property == IsVisibleProperty) SyncAwake();
    }

    private void SyncAwake() {
        // Same early-call guard as above: the awake hold is not touched until the kiosk exists.
        if (kiosk is null) return;
        var on = KioskAwake.Stand(IsVisible && WindowState != WindowState.Minimized);
        // The hold is taken once and released once. Repeated calls with the same answer leave
        // awake untouched, so holds never stack.
        if (on && awake is null) awake = Garvora.Platform.Linux.Power.KeepAwake.Hold("intercom-stand");
        else if (!on && awake is not null) { awake.Dispose(); awake = null; }
    }

    public static bool IsOpen => current is not null;

    /// <summary>From a live call's strip: the stand's window of the running announcement.</summary>
    public static void OpenFromCall(PhoneShell shell) {
        var open = current;
        if (open is not null) {
            // A minimized stand comes back in the mode it would have anyway: full screen when
            // locked or asked for, otherwise maximized.
            if (open.WindowState == WindowState.Minimized) open.WindowState = open.kiosk.Locked || open.fullscreen ? WindowState.FullScreen : WindowState.Maximized;
            open.Activate();
            // The session is refreshed on top of bringing the window forward; the result is not
            // awaited.
            open.kiosk.OpenAsync();
        } else Open(shell); // no window: open it properly
    }

    /// <summary>Re-opens the stand that was open: called from the startup after an autostart.</summary>
    public static async Task ResumeIfOpenAsync(PhoneShell shell) {
        // A stand already open needs no resume, and the check runs again inside Open after the
        // await.
        if (current is not null) return;
        var hub = shell.Host.Intercom;
        var state = shell.Host.IntercomKiosk;
        if (hub is null || state is null) return;
        try {
            // The decision is awaited off the UI flow. The open itself is queued to the shell's
            // dispatcher, so it runs after whatever the startup has already queued there.
            if (await IntercomKiosk.ShouldResumeAsync(hub, state))
                // Serialized with anything the startup window did meanwhile.
                shell.Dispatcher.BeginInvoke(() => Open(shell));
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            shell.Host.Log.Warn("icom", $"стойка: возобновление — {ex.Message}");
        }
    }

    public static void Open(PhoneShell shell, bool open = false, bool place = false) {
        // A second open only surfaces the existing window. The open and place arguments of a
        // repeated call are ignored.
        if (current is { } existing) {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = existing.kiosk.Locked || existing.fullscreen ? WindowState.FullScreen : WindowState.Maximized;
            existing.Activate();
            return;
        }
        var hub = shell.Host.Intercom;
        var state = shell.Host.IntercomKiosk;
        // Without the intercom hub or the stored kiosk state there is nothing to show, and no
        // window is created.
        if (hub is null || state is null) return;
        var w = new IntercomKioskWindow(shell, new IntercomKiosk(hub, state, Environment.MachineName, open, place: place) {
            DeviceTags = IntercomDeviceLang.DeviceTags(),
        });
        // Assigned before Show, so handlers raised during Show already find the current window.
        current = w;
        w.Show();
        w.Activate();
        // Pull the real state at once; the window stays interactive meanwhile.
        _ = w.kiosk.OpenAsync();
    }

    /// <summary>Holds the app's exit behind the PIN while the stand needs one; true when it did.</summary>
    public static bool GuardExit(Action exit) {
        var w = current;
        // The PIN is the lock's concern, not the call's.
        if (w is null || !w.kiosk.NeedsPin || w.allowClose) return false;
        // Only the latest exit request is kept. Backing out of the exit PIN clears it in
        // CloseOverlay.
        w.exitAction = exit;
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.FullScreen;
        w.Activate();
        w.OpenPin(PinStep.Enter, Pin.Exit);
        return true;
    }

    /// <summary>The current window; null when the stand is not open.</summary>
    internal static IntercomKioskWindow? Current => current;

    private void OnClosing(object? sender, WindowClosingEventArgs e) {
        // This runs before the lock check, so even a refused close saves the monitor.
        RememberScreen(); // whatever closes the window passes here: restored on the next open
        if (allowClose || !kiosk.Locked) return;
        // A locked stand does not close by a click; the service menu's leave is the exit.
        e.Cancel = true; OpenService();
    }

    private void OnClosed(object? sender, EventArgs e) {
        tick.Stop();
        serviceIdle.Stop();
        kiosk.Changed -= Queue;
        // The kiosk is disposed after its Changed handler is detached, so a late notification
        // cannot queue a render on a closed window.
        kiosk.Dispose();
        awake?.Dispose(); awake = null;
        // Only this window clears the static. A newer stand opened meanwhile stays registered.
        if (ReferenceEquals(current, this)) current = null;
        // The phone's own window is shown again if the stand had hidden it.
        if (shell.GetWindow() is { } w && !w.IsVisible) w.Show();
    }

    private void ApplyWindowMode() {
        // Locked or asked for: full screen hides the rest of the desk.
        var full = kiosk.Locked || fullscreen;
        // Topmost follows only the lock. A full screen that was merely asked for does not stay
        // above other windows.
        Topmost = kiosk.Locked;
        CanResize = !full;
        if (full) {
            // A minimized unlocked stand stays minimized; a locked one always comes back full screen.
            if (WindowState != WindowState.FullScreen && (WindowState != WindowState.Minimized || kiosk.Locked))
                WindowState = WindowState.FullScreen;
        } else if (WindowState == WindowState.FullScreen) WindowState = WindowState.Maximized;
    }

    private enum Overlay { None, Langs, Service, Pin, Leave }
    private enum Pin { Service, Lock, Change, Exit }
    private enum PinStep { Enter, Set, Repeat }

    private void OnKey(object? sender, KeyEventArgs e) {
        KickServiceIdle();
        var k = e.Key;
        if (k == Key.Escape) {
            e.Handled = true;
            // Escape backs out of any overlay; without one it opens the service.
            if (over == Overlay.Langs) CloseOverlay();
            else if (over is Overlay.Service or Overlay.Leave) CloseOverlay();
            else if (over == Overlay.Pin) CloseOverlay();
            else OpenService();
            return;
        }
    }

    private Overlay over = Overlay.None;

    // The service has no visible button: it opens by a 3-second touch-and-hold of the header,
    // or by holding Enter/Space while the header has the focus.
    /// <summary>The stand's hold gesture: 3 seconds of touch, with a keyboard alternative.</summary>
    private sealed class HoldHeader : Border {
        private readonly Action open;
        private readonly DispatcherTimer hold = new() { Interval = TimeSpan.FromMilliseconds(3000) };
        private bool keyDown;

        public HoldHeader(Action open) {
            this.open = open;
            Background = Brushes.Transparent; // hit-testable even with no glyph
            Focusable = true;
            IsTabStop = true;
            // The timer fires once per hold. Releasing or losing capture before 3 s stops it, and
            // the menu does not open.
            hold.Tick += (_, _) => { hold.Stop(); open(); };
            PointerPressed += (_, e) => {
                if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
                Start();
                // With capture, a finger sliding off the header still delivers its release here,
                // so Cancel runs.
                e.Pointer.Capture(this); // a finger leaving the header must not keep the hold
                e.Handled = true;
            };
            // The left-button check is not repeated on release. Any release cancels a running
            // hold.
            PointerReleased += (_, e) => { Cancel(); e.Pointer.Capture(null); };
            PointerCaptureLost += (_, _) => Cancel();
            KeyDown += (_, e) => {
                if (e.Key is not (Key.Enter or Key.Space)) return;
                e.Handled = true;
                // keyDown ignores auto-repeat KeyDown events. Without it, each repeat would
                // restart the 3-second timer and the hold would never complete.
                if (!keyDown) Start();
                keyDown = true;
            };
            KeyUp += (_, e) => { if (e.Key is not (Key.Enter or Key.Space)) return; keyDown = false; Cancel(); };
            // Focus moving away mid-hold cancels it and clears keyDown, so a later KeyDown starts
            // a fresh hold.
            LostFocus += (_, _) => { keyDown = false; Cancel(); };
        }

        private void Start() { hold.Stop(); hold.Start(); }
        private void Cancel() => hold.Stop();

        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        private sealed class Peer : ControlAutomationPeer, IInvokeProvider {
            private readonly HoldHeader owner;
            public Peer(HoldHeader owner) : base(owner) { this.owner = owner; }
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
            protected override string GetClassNameCore() => nameof(HoldHeader);
            protected override bool IsKeyboardFocusableCore() => true;
            /// <summary>
            /// Assistive technology invokes the header like a button: the menu opens at once,
            /// without the 3-second hold, queued on the dispatcher.
            /// </summary>
            void IInvokeProvider.Invoke() => owner.Dispatcher.BeginInvoke(owner.open);
        }
    }

    /// <summary>
    /// Runs once a second. The counters below therefore count in seconds.
    /// </summary>
    private void OnTick() {
        // The code's countdown wears out by seconds.
        if (ttl is not null) {
            var v = kiosk.Session?.View;
            if (v is { CodeExpiresAt: > 0 })
                ttl.Text = PhoneStrings.CtrIcCodeTtl(IntercomCode.Countdown(IntercomCode.SecondsLeft(v.CodeExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
        }
        // unpairNoticeLeft starts at 5, so the notice is dismissed on the fifth tick, about 5 s
        // later. The return skips the rest of that tick; the dismissal's own change notification
        // brings the next render.
        if (unpairNoticeLeft > 0 && --unpairNoticeLeft == 0) { kiosk.DismissUnpairedNotice(); return; }
        // The pin's pause: the tick wears off, the screen follows once at the end.
        if (over == Overlay.Pin && pinStep == PinStep.Enter) {
            var p = kiosk.PinPausedFor;
            // The PIN overlay rerenders every second while paused, plus once more on the tick
            // where the pause has run out. That last render re-enables the field and clears the
            // pause text.
            if (p > 0 || pinPauseShown) RenderOverlay();
            pinPauseShown = p > 0;
        }
        // The notice wears off by itself after 10 s.
        if (noticeShownFor is not null && DateTimeOffset.UtcNow - noticeAt >= TimeSpan.FromSeconds(10)) {
            noticeShownFor = null;
            kiosk.Session?.DismissLangNotice();
        }
        // The invitation moves among the device's tags; a picked language stops it.
        if (++inviteTicks * 1000 >= 3000 && TextLang() is null && over == Overlay.None) {
            inviteTicks = 0; inviteIdx++;
            Render();
        }
    }

    private int inviteIdx, inviteTicks;
    private bool fullscreen, allowClose;

    // The quiet countdown belongs to the overlay only.

    private void KickServiceIdle() {
        if (over == Overlay.None) return;
        RestartIdle();
    }

    private void Queue() {
        if (queued) return;
        queued = true;
        // Several notifications in a row render once.
        Dispatcher.BeginInvoke(() => { queued = false; Render(); });
    }
    private bool queued;

    private string? TextLang() => kiosk.TextLang(UiLocales);

    private static System.Collections.Generic.IReadOnlyList<string> UiLocales { get; } =
        Garvora.UI.Localization.GarvoraLanguage.SupportedCodes;

    private static string? RegionOf() {
        try {
            return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        } catch (ArgumentException) {
            return null;
        }
    }

    /// <summary>The guest surface's language: its pick wins, else the stand's invitation tag.</summary>
    private string GuestUi() {
        var pick = TextLang();
        if (pick is not null) return pick;
        var tags = kiosk.InviteLangs(country, UiLocales);
        // inviteIdx keeps growing and is wrapped by the modulo. With 3 tags and inviteIdx 7,
        // tags[1] is shown. With no tags, the application's current language is used.
        return tags.Count > 0 ? tags[inviteIdx % tags.Count] : Garvora.UI.Localization.GarvoraLanguage.Current;
    }

    private static string G(string key, string lang) => PhoneStrings.Table.Get(key, lang);

    /// <summary>
    /// Only the single placeholder {name} is replaced, ordinally. Other braces in the string stay
    /// as they are.
    /// </summary>
    private static string G(string key, string lang, string name, string value) => PhoneStrings.Table.Get(key, lang).Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Only these four codes flip the layout to right-to-left. Any other code is laid out
    /// left-to-right.
    /// </summary>
    private static bool Rtl(string lang) => lang is "ar" or "he" or "fa" or "ur";

    private static string LangSelf(string code) => CallTranslateLanguages.ByCode(code)?.SelfName ?? code;

    private void Render() {
        Title = PhoneStrings.CtrIcPointTitle;
        ApplyWindowMode();
        // The page is rebuilt: the focused field is carried over.
        var keepFocus = IntercomFocus.Capture(main);
        // The kiosk's own size; Avalonia reports NaN before the first layout.
        var w = Bounds.Width > 0 ? Bounds.Width : double.IsNaN(Width) ? 1024 : Width;
        var h = Bounds.Height > 0 ? Bounds.Height : double.IsNaN(Height) ? 720 : Height;
        var kind = KioskLayout.Of(w, h);

        var phase = kiosk.Phase;
        // The countdown is armed only when it is 0, so repeated renders while the notice shows do
        // not restart it. Any overlay is dropped and a requested full screen is released.
        if (kiosk.UnpairedNotice && unpairNoticeLeft == 0) {
            // The notice must not stay hidden under another layer of the window.
            unpairNoticeLeft = 5; // set once, the tick wears it off
            over = Overlay.None; fullscreen = false;
        }
        // The language list has no meaning before pairing, so a Langs overlay left open closes
        // when the stand drops back to Unbound or Pairing.
        if (phase is KioskPhase.Unbound or KioskPhase.Pairing && over == Overlay.Langs) over = Overlay.None;

        // The host-side phases speak the host's language; only the guest surfaces follow the guest.
        var lang = phase is KioskPhase.Connecting or KioskPhase.Unavailable or KioskPhase.Unbound or KioskPhase.Pairing or KioskPhase.Offline or KioskPhase.Paused
            ? GarvoraLanguage.Current
            : GuestUi();
        page.FlowDirection = Rtl(lang) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Header(lang);

        bodyHost.Content = phase switch {
            KioskPhase.Connecting => Centered(Kit.Caption(PhoneStrings.CtrIcConnecting, 0)),
            KioskPhase.Offline => OfflineView(),
            KioskPhase.Paused => PausedView(),
            KioskPhase.Unavailable => UnavailableView(),
            KioskPhase.Unbound => UnboundView(),
            KioskPhase.Pairing => PairingView(w, h),
            _ => GuestView(kind, w, h, lang, phase),
        };

        // An open overlay is not rebuilt on ordinary renders. Rebuilding would wipe the typed
        // search text or PIN, and would restart their focus.
        if (over == Overlay.None) RenderOverlay();
        SyncAwake();
        // Focus is restored only with no overlay, because an open overlay places its own focus.
        if (over == Overlay.None) IntercomFocus.Restore(main, keepFocus);
    }

    /// <summary>The title: the device's own name when it has one, else the generic.</summary>
    private void Header(string lang) {
        var at = kiosk.Session?.View.DeviceLabel;
        // A null or empty device label both fall back to the generic title.
        var caption = at is not null and not "" ? G("CtrIcPointTitleAt", lang, "place", at) : G("CtrIcPointTitle", lang);
        // The text is assigned only when it differs, so a render with the same caption does not
        // re-measure the header.
        if (headerText.Text != caption) {
            headerText.Text = caption;
        }
        AutomationProperties.SetName(hold, caption);
        micHost.Content = kiosk.Phase is KioskPhase.Paired or KioskPhase.TranslatingGuest
            ? Mic(lang) : null;
    }

    /// <summary>The stand's mic lamp: a marked status the guest reads from a distance.</summary>
    private Control Mic(string lang) {
        var v = kiosk.Session?.View;
        // A reported mic issue shows the lamp as Off whatever the mic state says. No session also
        // reads as Off.
        var state = v?.MicIssue is not null ? IntercomMicState.Off : v?.Mic ?? IntercomMicState.Off;
        // The glyph carries the status; the color only echoes it.
        var glyph = Big("● " + G(IntercomKeys.LabelKey(state), lang), 18);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.SetResourceReference(TextBlock.ForegroundProperty,
            state == IntercomMicState.On ? "Garvora.Brand.Success.Brush" : "Garvora.Text.Secondary.Brush");
        return glyph.TestId(PhoneUiElements.Id(PhoneUiElement.KioskMicLamp));
    }

    /// <summary>No network: the page says so and offers the retry instead of blanking.</summary>
    private Control OfflineView() {
        var panel = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var text = Big(PhoneStrings.ChkNetNone, 22);
        text.TextAlignment = TextAlignment.Center;
        panel.Children.Add(text.TestId("icom-point-offline"));
        var wait = Kit.Caption(PhoneStrings.CtrIcConnecting, 8);
        wait.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(wait);
        // Try now, without leaving the stand.
        panel.Children.Add(RetryButton(() => {
            if (kiosk.Session is { } s) s.RetryStart();
            else _ = kiosk.OpenAsync();
        }));
        return panel;
    }

    /// <summary>Paused: the hub takes no calls through this stand until it resumes.</summary>
    private Control PausedView() {
        // Centred, not stretched.
        var panel = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var text = Big(PhoneStrings.CtrIcPointPausedHere, 22);
        text.TextAlignment = TextAlignment.Center;
        panel.Children.Add(text.TestId("icom-point-paused"));
        var resume = Kit.Button(PhoneStrings.CtrIcPointResume, true, "icom-point-resume",
            () => { _ = kiosk.ResumeAsync(); });
        resume.HorizontalAlignment = HorizontalAlignment.Center;
        resume.Margin = new Thickness(0, 16, 0, 0);
        resume.MinHeight = 48;
        panel.Children.Add(resume);
        return panel;
    }

    // The intercom is unavailable: say why and offer the retry.
    private Control UnavailableView() {
        var panel = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var text = Big(IntercomUi.ReasonText(kiosk.Session?.View.Reason) ?? PhoneStrings.CtrIcWhyOff, 22);
        text.TextAlignment = TextAlignment.Center;
        panel.Children.Add(text.TestId("icom-point-unavailable"));
        panel.Children.Add(RetryButton(() => _ = kiosk.ShowCodeAsync()));
        return panel;
    }

    /// <summary>Try again: the never-connected start and a dropped link are the same sentence.</summary>
    private Button RetryButton(Action retry) {
        var b = Kit.Button(kiosk.Attaching ? PhoneStrings.CtrIcConnecting : PhoneStrings.CtrRetry, false, "icom-point-retry", retry);
        // While an attach is in progress, the button shows the connecting text and cannot start
        // another one.
        b.IsEnabled = !kiosk.Attaching; // no stacked starts while one is still trying
        b.HorizontalAlignment = HorizontalAlignment.Center;
        b.Margin = new Thickness(0, 16, 0, 0);
        b.MinHeight = 48;
        return b;
    }

    private Control UnboundView() {
        var panel = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (kiosk.UnpairedNotice)
            panel.Children.Add(Kit.Colored(Big(PhoneStrings.CtrIcUnlockedByUnpair, 18), "Garvora.Brand.Danger.Brush")
                .TestId("icom-point-unpaired"));
        var seed = Big("文A", 64);
        seed.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(seed);
        var hint = Big(PhoneStrings.CtrIcPointIntro, 18);
        hint.Margin = new Thickness(0, 16, 0, 24);
        hint.TextAlignment = TextAlignment.Center;
        panel.Children.Add(hint);
        var show = Kit.Button(kiosk.Attaching ? PhoneStrings.CtrIcConnecting : PhoneStrings.CtrIcShowCode, true, "icom-point-show-code",
            () => _ = kiosk.ShowCodeAsync());
        show.IsEnabled = !kiosk.Attaching; // the link can still be dialling: one call is enough
        show.MinHeight = 56; show.FontSize = 18; show.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(show);
        return panel.TestId(PhoneUiElements.Id(PhoneUiElement.KioskPointIdle));
    }

    private Control PairingView(double w, double h) {
        var v = kiosk.Session!.View;
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var prompt = Big(PhoneStrings.CtrIcWaitPair, 20);
        prompt.TextAlignment = TextAlignment.Center;
        panel.Children.Add(prompt);
        if (v.Code is { } code) {
            // The scanned link carries the code without its separators.
            var qr = IntercomUi.Qr("garvora-icom:1:" + code.Replace("-", "", StringComparison.Ordinal), KioskLayout.QrSize(w, h));
            if (qr is not null) { qr.Margin = new Thickness(0, 16, 0, 16); qr.HorizontalAlignment = HorizontalAlignment.Center; panel.Children.Add(qr.TestId("icom-point-qr")); }
        }
        var digits = Big(PhoneStrings.CtrIcPairCode(v.Code ?? ""), 36);
        digits.FontFamily = new FontFamily("DejaVu Sans Mono, Ubuntu Mono, Liberation Mono, monospace");
        digits.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(digits.TestId("icom-point-code"));
        // Kept in the ttl field so that OnTick can update this caption every second. Without an
        // expiry time, the caption stays empty.
        ttl = Kit.Caption(v.CodeExpiresAt > 0
            ? PhoneStrings.CtrIcCodeTtl(IntercomCode.Countdown(IntercomCode.SecondsLeft(v.CodeExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())))
            : "", 8);
        ttl.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(ttl.TestId("icom-point-code-ttl"));
        var refresh = Kit.TextButton(PhoneStrings.CtrIcNewCode, "icom-point-new-code", () => _ = kiosk.ShowCodeAsync(fresh: true));
        refresh.IsEnabled = !kiosk.Attaching; // one code at a time: the refresh is a second attach
        refresh.HorizontalAlignment = HorizontalAlignment.Center;
        refresh.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(refresh);
        return panel.TestId(PhoneUiElements.Id(PhoneUiElement.KioskPointIdle));
    }

    // The guest's surface: the paired/translation layout plus the picking view.

    private TextBlock? ttl;
    private int unpairNoticeLeft;
    private bool pinPauseShown;
    private PinStep pinStep;
    private string? pinFirst;
    private string? pinError;
    private bool langsCollapsed;
    private int feedCount;

    /// <summary>The guest surface: an invitation + the conversation, or the conversation alone.</summary>
    private Control GuestView(KioskLayoutKind kind, double w, double h, string lang, KioskPhase phase) {
        // Clears the pairing countdown reference, so OnTick stops writing into a page that is no
        // longer shown.
        ttl = null;
        var live = kiosk.Session!.View;
        // Once a conversation exists, the quick row collapses.
        if (live.Feed.Count != feedCount) {
            if (live.Feed.Count > 0) langsCollapsed = true;
            feedCount = live.Feed.Count;
        }
        var quick = QuickLangs(kind, lang);
        var overlays = new System.Collections.Generic.List<Control>();
        if (PointOffer(live, lang) is { } offer) overlays.Add(offer);
        if (PointNotice(live, lang) is { } notice) overlays.Add(notice);
        if (PointIssue(live, lang) is { } issue) overlays.Add(issue);

        // Wide: the conversation on the left, the controls in a scrolling column on the right.
        if (kind == KioskLayoutKind.Wide) {
            var split = new Grid { Margin = new Thickness(24, 8, 24, 24) };
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            // The control column never shrinks below 320 px; the conversation column gives way
            // first.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 320 });
            var projection = phase == KioskPhase.TranslatingGuest ? Feed(live, w, h, lang) : IdleView(lang, wide: true);
            split.Children.Add(projection);
            var controls = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
            foreach (var o in overlays) controls.Children.Add(o);
            if (phase == KioskPhase.TranslatingGuest) controls.Children.Add(YourLang(live, lang));
            // The picking view shows its own row; the translating one also keeps it reachable.
            controls.Children.Add(quick);
            if (phase == KioskPhase.TranslatingGuest)
                foreach (var c in LiveControls(live, w, h, lang, kind)) controls.Children.Add(c);
            var side = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            side.Content = controls; side.SetValue(Grid.ColumnProperty, 1);
            split.Children.Add(side);
            return split;
        }
        if (phase == KioskPhase.Paired) {
            var idle = new StackPanel { Margin = new Thickness(16, 8, 16, 24), MaxWidth = kind == KioskLayoutKind.Compact ? 720 : double.PositiveInfinity };
            foreach (var o in overlays) idle.Children.Add(o);
            idle.Children.Add(IdleView(lang, wide: false));
            idle.Children.Add(quick);
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            scroll.Content = idle;
            return scroll;
        }
        // Grid + star-sized feed: the conversation takes the surface's height,
        // the controls below it never get pushed off.
        var stack = new Grid { Margin = new Thickness(16, 8, 16, 16), MaxWidth = kind == KioskLayoutKind.Compact ? 720 : double.PositiveInfinity };
        // Each call appends one row below the previous ones, Auto-sized unless a height is given.
        void Row(Control c, GridLength? height = null) {
            stack.RowDefinitions.Add(new RowDefinition { Height = height ?? GridLength.Auto });
            c.SetValue(Grid.RowProperty, stack.RowDefinitions.Count - 1);
            stack.Children.Add(c);
        }
        foreach (var o in overlays) Row(o); // an offer or an error comes before the talk
        Row(YourLang(live, lang)); // your language sits by itself, above the other languages
        // The quick row collapses once a conversation exists (reachable through "your language").
        if (!langsCollapsed) Row(quick);
        // The only star row: the feed absorbs the spare height and scrolls inside it, while the
        // Auto rows keep their natural size.
        Row(Feed(live, w, h, lang), new GridLength(1, GridUnitType.Star));
        var bottom = new StackPanel();
        foreach (var c in LiveControls(live, w, h, lang, kind)) bottom.Children.Add(c);
        Row(bottom);
        return stack;
    }

    /// <summary>The hub's language offer: "switch to X — yes / no", in the offered language's
    /// register and in the surface's own, answered by the offer's id.</summary>
    private Control? PointOffer(IntercomView v, string lang) {
        var o = v.LangOffer;
        // Only an announced offer that has not been collapsed shows a card; anything else, or no
        // session, shows nothing.
        if (o is not { Kind: LangOfferKind.Announce, Collapsed: false } || kiosk.Session is not { } s) return null;
        // When the offered language has no UI table of its own, the surface's language is used,
        // and the card then shows one line instead of two.
        var changeTo = IntercomGuestLangs.UiLangFor(o.Lang, UiLocales) ?? lang;
        var now = o.From is { } f ? LangSelf(f) : G("CtrIcPointAuto", lang);
        var texts = new StackPanel();
        // Example: offer language Spanish on a German surface gives the Spanish line first, then
        // the German one.
        foreach (var l in changeTo == lang ? new[] { lang } : new[] { changeTo, lang }) {
            var line = Big(G("CtrIcPointOfferSwitch", l, "lang", LangSelf(o.Lang)), 22);
            line.FlowDirection = Rtl(l) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            line.Margin = new Thickness(0, 0, 0, 4);
            texts.Children.Add(line);
        }
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var yes = Kit.Button(changeTo == lang ? G("CtrIcPointOfferYes", lang) : G("CtrIcPointOfferYes", changeTo) + " · " + G("CtrIcPointOfferYes", lang),
            true, "icom-point-lang-offer-yes", () => s.AnswerLangOffer(o.Id, accept: true));
        yes.MinHeight = 56; yes.FontSize = 20;
        yes.Margin = new Thickness(0, 0, 12, 8);
        row.Children.Add(yes);
        var no = Kit.Button(G("CtrOfferSwitchNo", lang, "from", now), false, "icom-point-lang-offer-no",
            () => s.AnswerLangOffer(o.Id, accept: false));
        no.MinHeight = 56; no.FontSize = 20;
        no.Margin = new Thickness(0, 0, 12, 8);
        row.Children.Add(no);
        texts.Children.Add(row);
        var card = Kit.Card(texts, 0);
        card.Margin = new Thickness(0, 0, 0, 12);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Assertive);
        AutomationProperties.SetName(card, G("CtrIcPointOfferSwitch", lang, "lang", LangSelf(o.Lang)));
        return card.TestId("icom-point-lang-offer");
    }

    /// <summary>The hub's language change notice, reachable from every conversation phase.
    /// Touching the note acknowledges it; a fresh appearance restarts the ten-second expiry.</summary>
    private Control? PointNotice(IntercomView v, string lang) {
        var n = v.LangNotice;
        // Clearing noticeShownFor here also stops OnTick's 10-second dismissal when the notice
        // disappears.
        if (n is not { Kind: "changed" } || kiosk.Session is not { } s) { noticeShownFor = null; return null; }
        var signature = n.Lang + "|" + n.Prev;
        // The language and the previous language form the identity of a notice. Rerendering the
        // same notice keeps its original start time; a different pair restarts the 10 s.
        if (noticeShownFor != signature) { noticeShownFor = signature; noticeAt = DateTimeOffset.UtcNow; }
        var texts = new StackPanel();
        texts.Children.Add(Big(G("CtrIcNoticeStaffPicked", lang, "lang", LangSelf(n.Lang)), 20));
        // The revert button returns to the language that was shown when this notice appeared.
        if (n.Prev is { Length: > 0 } previous) {
            var revert = Kit.Button(G("CtrNoticeRevert", lang, "from", LangSelf(previous)), false, "icom-lang-notice-revert", s.RevertLangNotice);
            revert.MinHeight = 48; revert.Margin = new Thickness(0, 8, 0, 0);
            texts.Children.Add(revert);
        }
        var card = Kit.Card(texts, 0);
        card.Margin = new Thickness(0, 0, 0, 12);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        // Releasing a pointer anywhere on the card acknowledges it, including a release that ends
        // on the revert button.
        card.PointerReleased += (_, _) => s.DismissLangNotice();
        return card.TestId("icom-lang-notice");
    }

    /// <summary>The device's own signal that it cannot translate: the mic has an issue or the
    /// conversation reported an error.</summary>
    private Control? PointIssue(IntercomView v, string lang) {
        if (v.MicIssue is null && v.Error is null) return null;
        var t = Big(G("CtrIcPointTranslateDown", lang), 20);
        t.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        t.Margin = new Thickness(0, 0, 0, 12);
        AutomationProperties.SetLiveSetting(t, AutomationLiveSetting.Assertive);
        return t.TestId("icom-point-issue");
    }

    /// <summary>Paired, nothing translated yet: the page says what it does.</summary>
    private Control IdleView(string lang, bool wide) {
        var col = new StackPanel { VerticalAlignment = wide ? VerticalAlignment.Center : VerticalAlignment.Top };
        var line = Big(G("CtrIcIdle", lang), wide ? 36 : 28);
        line.FontWeight = FontWeights.SemiBold;
        col.Children.Add(line.TestId("icom-point-idle-text"));
        var hint = Big(G("CtrIcIdleHint", lang), wide ? 20 : 16);
        hint.Margin = new Thickness(0, 8, 0, 16);
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Text.Secondary.Brush");
        col.Children.Add(hint);
        // A language nobody picked is not read aloud.
        if (TextLang() is null) AutomationProperties.SetLiveSetting(col, AutomationLiveSetting.Off);
        return col.TestId(PhoneUiElements.Id(PhoneUiElement.KioskPointListenIdle));
    }

    /// <summary>A few big buttons for the quick languages, then "other language" opens the full list.</summary>
    private Control QuickLangs(KioskLayoutKind kind, string lang) {
        var col = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        if (TextLang() is null) {
            var invite = Big(G("CtrIcPointPick", lang), 20);
            invite.Margin = new Thickness(0, 0, 0, 8);
            col.Children.Add(invite.TestId("icom-point-invite"));
        }
        var count = KioskLayout.QuickCount(kind);
        var codes = kiosk.QuickLangs(count, GarvoraLanguage.Current, country);
        var grid = new UniformGrid { Columns = KioskLayout.QuickColumns(kind) };
        // The pair's current language, wherever it came from, carries the check.
        var chosen = kiosk.ChosenLang;
        foreach (var code in codes) {
            // The check follows the pair's chosen language, including one set by the hub, not only
            // the last tap on this stand.
            var active = code == chosen;
            var b = new Button { Content = Big((active ? "✓ " : "") + LangSelf(code), 20), MinHeight = 72, Margin = new Thickness(4), HorizontalContentAlignment = HorizontalAlignment.Center };
            if (active) b.SetResourceReference(WpfCompat.get_StyleProperty(), "Garvora.Style.PrimaryButton");
            var call = CallTranslateLanguages.ByCode(code);
            AutomationProperties.SetName(b, call is null ? code : CallTranslateLogic.Label(call, lang));
            b.Click += (_, _) => Pick(code);
            grid.Children.Add(b.TestId("icom-point-quick-" + code));
        }
        var more = new Button { Content = Big(G("CtrIcOtherLang", lang), 18), MinHeight = 72, Margin = new Thickness(4), Background = Brushes.Transparent };
        AutomationProperties.SetName(more, G("CtrIcOtherLang", lang));
        more.Click += (_, _) => OpenLangs();
        grid.Children.Add(more.TestId("icom-point-lang-more"));
        col.Children.Add(grid.TestId("icom-point-quick"));
        return col.TestId(PhoneUiElements.Id(PhoneUiElement.KioskPointQuickLangs));
    }

    /// <summary>Touch a language: tell the hub and continue translating.</summary>
    private void Pick(string? code) {
        kiosk.PickLang(code);
        langsCollapsed = true;
        // Restarts the invitation at its first tag in case the pick is later cleared.
        inviteIdx = 0; // a pick stops the invitation
        // CloseOverlay renders itself, so only the no-overlay path renders here.
        if (over == Overlay.Langs) CloseOverlay(); else Render();
    }

    /// <summary>Your own language between the languages and the conversation; the button opens
    /// the list that changes it.</summary>
    private Control YourLang(IntercomView v, string lang) {
        var caption = v.PeerLang is { } code
            ? G("CtrIcYourLang", lang, "lang", LangSelf(code))
            : G("CtrIcYourLangAuto", lang);
        var b = new Button {
            Content = Big(caption + "  ›", 20), HorizontalContentAlignment = HorizontalAlignment.Left,
            MinHeight = 56, Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 8),
        };
        AutomationProperties.SetName(b, caption);
        b.Click += (_, _) => OpenLangs();
        return b.TestId("icom-point-your-lang");
    }

    private Control Feed(IntercomView v, double w, double h, string lang) {
        var size = KioskLayout.FeedSize(w, h);
        var stack = new StackPanel();
        foreach (var line in v.Feed) {
            var row = new StackPanel { Margin = new Thickness(0, 8, 0, 0) }.TestId(line.Mine ? "icom-feed-me" : "icom-feed-peer");
            // Mine: the speaker's own words, small, in the secondary tone. Theirs: the translation, large.
            var mine = Big(line.Mine ? line.Source : (line.Translated.Length > 0 ? line.Translated : line.Source),
                line.Mine ? KioskLayout.SourceSize(size) : size);
            if (line.Mine) mine.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Text.Secondary.Brush");
            row.Children.Add(mine);
            // A line shown untranslated is marked as the original.
            if (line.Original) {
                var original = Big(G("CtrIcFeedOriginal", lang), 14);
                original.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Text.Secondary.Brush");
                row.Children.Add(original.TestId("icom-feed-original"));
            }
            stack.Children.Add(row);
        }
        // Only the newest line is marked live, and only when it comes from the other side, so the
        // guest's own words are not read back.
        if (stack.Children.Count > 0 && v.Feed[v.Feed.Count - 1] is { Mine: false })
            // The newest line of the other side is announced by the screen reader.
            AutomationProperties.SetLiveSetting(stack.Children[stack.Children.Count - 1], AutomationLiveSetting.Polite);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, MinHeight = 160 };
        scroll.Content = stack;
        // The feed is rebuilt on every render. Scrolling to the end on Loaded keeps the newest
        // line in view after each rebuild.
        scroll.Loaded += (_, _) => scroll.ScrollToEnd();
        return scroll.TestId(PhoneUiElements.Id(PhoneUiElement.KioskPointFeed));
    }

    // The live controls: the talk, the volume, the disclosure.

    private IEnumerable<Control> LiveControls(IntercomView v, double w, double h, string lang, KioskLayoutKind kind) {
        // The talk button in the near and touch modes; the all mode needs none.
        var listen = kiosk.ListenMode;
        var talkName = G("CtrIcTalk", lang);
        if (listen is "near" or "touch") {
            var talk = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            var size = KioskLayout.TalkSize(w, h);
            // In the wide layout, the talk button is capped at a fifth of the window width with a
            // floor of 112. At w = 1600 that cap is 320.
            if (kind == KioskLayoutKind.Wide) size = Math.Min(size, Math.Max(112, w * 0.4 / 2));
            var btn = new Button { Content = Big(talkName, 24), Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center };
            btn.SetResourceReference(WpfCompat.get_StyleProperty(), "Garvora.Style.PrimaryButton");
            btn.Click += (_, _) => kiosk.Session?.GuestTouch();
            AutomationProperties.SetName(btn, talkName);
            talk.Children.Add(btn.TestId("icom-point-talk"));
            // The session's listening state in place of the bare button.
            var hint = v.Listen switch {
                "armed" => G("CtrIcPointArmed", lang),
                "calibrating" => G("CtrIcPointCalibrating", lang),
                _ when v.FarHint => G("CtrIcPointFarHint", lang, "talk", talkName),
                _ => listen == "touch" ? G("CtrIcPointTouchHint", lang, "talk", talkName) : null,
            };
            if (hint is not null) {
                var text = Big(hint, 18);
                text.TextAlignment = TextAlignment.Center;
                text.Margin = new Thickness(0, 8, 0, 0);
                talk.Children.Add(text.TestId("icom-point-listen-hint"));
            }
            yield return talk.TestId(PhoneUiElements.Id(PhoneUiElement.KioskPointListenMode));
        }
        // The always-at-hand volume of this stand's own speaker.
        var db = kiosk.VolumeDb;
        var volume = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var down = RoundButton("−", G("CtrIcVolumeDown", lang), "icom-point-volume-down", () => { kiosk.NudgeVolume(-1); });
        // −12 dB is the lowest step, so "−" is disabled there. "+" stays enabled at +12, so that a
        // press at the top can raise the hint below.
        down.IsEnabled = db > -12;
        row.Children.Add(down);
        var level = new Avalonia.Controls.ProgressBar {
            Minimum = -12, Maximum = 12, Value = db,
            Width = 140, Height = 10, VerticalAlignment = VerticalAlignment.Center, IsTabStop = false, MinWidth = 140,
        };
        AutomationProperties.SetName(level, DbLabel(db));
        row.Children.Add(level.TestId("icom-point-volume-level"));
        var up = RoundButton("+", G("CtrIcVolumeUp", lang), "icom-point-volume-up", () => {
            // The flag is taken before the nudge. A press while already at +12 sets it, the next
            // render shows the hint, and any render below +12 clears it.
            volumeHint = kiosk.VolumeDb >= 12;
            kiosk.NudgeVolume(1);
        });
        row.Children.Add(up);
        volume.Children.Add(row);
        if (volumeHint && db >= 12) {
            var hint = Big(G("CtrIcVolumeRaise", lang), 16);
            hint.TextAlignment = TextAlignment.Center;
            hint.Margin = new Thickness(0, 6, 0, 0);
            volume.Children.Add(hint.TestId("icom-point-volume-hint"));
        } else volumeHint = false;
        yield return volume.TestId(PhoneUiElements.Id(PhoneUiElement.KioskPointVolume));
        // The hub's disclosure lines in this surface's language; the built-in text otherwise.
        var disclosure = Big(v.Disclose.Count > 0 ? string.Join("\n", v.Disclose) : G("CtrIcDisclosure", lang), 14);
        disclosure.Margin = new Thickness(0, 16, 0, 0);
        disclosure.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Text.Secondary.Brush");
        yield return disclosure.TestId(PhoneUiElements.Id(PhoneUiElement.KioskDisclosure));
    }

    private static Button RoundButton(string glyph, string name, string testId, Action click) {
        var b = new Button { Content = Big(glyph, 28), Width = 64, Height = 64, Margin = new Thickness(12, 0, 12, 0) };
        AutomationProperties.SetName(b, name);
        ToolTip.SetTip(b, name);
        b.Click += (_, _) => click();
        return b.TestId(testId);
    }

    // The overlay: the full language list, the service menu, the PIN and the leave confirmation.

    private void OpenLangs() { search = ""; over = Overlay.Langs; RestartIdle(); RenderOverlay(); }
    private void OpenService() {
        // Without a PIN the service opens directly.
        if (kiosk.NeedsPin) { OpenPin(PinStep.Enter, Pin.Service); return; }
        over = Overlay.Service; RestartIdle(); RenderOverlay();
    }

    private void OpenPin(PinStep step, Pin purpose) {
        pinStep = step; pinFor = purpose; pinFirst = null; pinError = null;
        over = Overlay.Pin; RestartIdle(); RenderOverlay();
    }

    private void RestartIdle() {
        // The countdown starts over from the current setting.
        serviceIdle.Stop();
        // Re-read here so that a changed OverlayIdle applies from this restart on.
        serviceIdle.Interval = OverlayIdle;
        serviceIdle.Start();
    }

    private void CloseOverlay() {
        // Only a Pin.Exit prompt drops the pending exit. Closing any other overlay keeps it.
        if (over == Overlay.Pin && pinFor == Pin.Exit) exitAction = null; // backing out of the exit PIN backs out of the exit
        over = Overlay.None;
        serviceIdle.Stop();
        Render();
    }

    private string search = "";

    private void RenderOverlay() {
        if (over == Overlay.None) { overlay.Children.Clear(); WpfCompat.set_Visibility(overlay, Visibility.Collapsed); return; }
        overlay.Children.Clear();
        var v = over switch {
            Overlay.Langs => LangsView(),
            Overlay.Service => ServiceView(),
            Overlay.Leave => LeaveView(),
            _ => PinView(),
        };
        // Alpha 153 of 255 is a 60 % black veil: the page stays visible but dim behind the PIN
        // card.
        if (over == Overlay.Pin) {
            // The PIN is its own card above the page: the stand stays visible behind it.
            overlay.Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0), 1);
            var card = new Border {
                MaxWidth = 480, Padding = new Thickness(24), CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = v,
            };
            card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Bg.Brush");
            overlay.Children.Add(card);
        } else {
            // The other overlays are opaque and replace the page visually.
            overlay.SetResourceReference(Panel.BackgroundProperty, "Garvora.Brand.Bg.Brush");
            overlay.Children.Add(new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Focusable = false,
                Content = new Border { MaxWidth = 640, Padding = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center, Child = v },
            });
        }
        WpfCompat.set_Visibility(overlay, Visibility.Visible);
    }

    private Control LangsView() {
        var lang = GuestUi();
        var col = new StackPanel { FlowDirection = Rtl(lang) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        var head = new DockPanel();
        var back = Kit.TextButton("‹", "icom-point-lang-back", CloseOverlay);
        back.FontSize = 24; AutomationProperties.SetName(back, PhoneStrings.CtrIcServiceBack);
        DockPanel.SetDock(back, Dock.Left);
        head.Children.Add(back);
        head.Children.Add(Big(G("CtrIcPointPick", lang), 22));
        col.Children.Add(head);
        // The local TextBox shadows the search field. this.search keeps the typed text across
        // rebuilds of the list.
        var search = new WpfTextBox { FontSize = 20, MinHeight = 44, Margin = new Thickness(0, 12, 0, 12), Text = this.search };
        AutomationProperties.SetName(search, G("CtrSearch", lang));
        var list = new StackPanel();
        // Leading and trailing spaces are trimmed, so a lone space counts as an empty search.
        search.TextChanged += (_, _) => { this.search = search.Text?.Trim() ?? ""; Fill(); };
        col.Children.Add(search.TestId("icom-point-lang-search"));

        void Fill() {
            list.Children.Clear();
            // Automatic: the language settles from the conversation itself.
            var autoSelected = kiosk.ChosenLang is null;
            var auto = Kit.TextButton((autoSelected ? "✓ " : "") + G("CtrIcPointAuto", lang), "icom-point-auto", () => Pick(null));
            auto.FontSize = 18; auto.HorizontalAlignment = HorizontalAlignment.Stretch;
            auto.HorizontalContentAlignment = HorizontalAlignment.Left;
            // The automatic entry appears only with an empty search.
            if (this.search.Length == 0) list.Children.Add(auto);
            // Every language the intercom link can carry, filtered by the search.
            foreach (var call in CallTranslateLanguages.All)
                if (Garvora.Voip.Intercom.IcomLink.IsWireLang(call.Code)) {
                    var label = CallTranslateLogic.Label(call, lang);
                    // A language matches when the text appears in its self-name or localized label
                    // (culture-aware, case-insensitive), in its English name (ordinal,
                    // case-insensitive), or at the start of its code. Example: "fr" matches any
                    // code that begins with "fr".
                    if (this.search.Length > 0 && !call.SelfName.Contains(this.search, StringComparison.CurrentCultureIgnoreCase)
                        && !label.Contains(this.search, StringComparison.CurrentCultureIgnoreCase)
                        && !call.NameEn.Contains(this.search, StringComparison.OrdinalIgnoreCase)
                        && !call.Code.StartsWith(this.search, StringComparison.OrdinalIgnoreCase)) continue;
                    var content = new StackPanel();
                    content.Children.Add(Big((call.Code == kiosk.ChosenLang ? "✓ " : "") + call.SelfName, 20));
                    if (label != call.SelfName) content.Children.Add(Kit.Caption(label, 0));
                    var b = new Button {
                        Content = content,
                        HorizontalContentAlignment = HorizontalAlignment.Left, MinHeight = 56,
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    };
                    // The self-name is often in another script: the button is named by the localized name.
                    AutomationProperties.SetName(b, label);
                    b.Click += (_, _) => Pick(call.Code);
                    list.Children.Add(b.TestId("icom-lang-" + call.Code));
                }
        }

        Fill();
        col.Children.Add(list);
        // Focus is queued at Input priority, so the field is in the visual tree before it is
        // focused.
        Dispatcher.BeginInvoke(() => search.Focus(), DispatcherPriority.Input);
        return col.TestId(PhoneUiElements.Id(PhoneUiElement.KioskOverlayLangs));
    }

    private Control ServiceView() {
        var stack = new StackPanel();
        stack.Children.Add(Big(PhoneStrings.CtrIcService, 24));

        // Listen: near / touch / all — a setting of this device.
        stack.Children.Add(Kit.Label(PhoneStrings.CtrIcListenMode, 20));
        var listenMode = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (id, label) in new[] { ("near", PhoneStrings.CtrIcListenNear), ("touch", PhoneStrings.CtrIcListenTouch), ("all", PhoneStrings.CtrIcListenAll) }) {
            var mode = id;
            var b = Kit.Button((kiosk.ListenMode == id ? "✓ " : "") + label, kiosk.ListenMode == id,
                "icom-point-listen-mode-" + id, () => { kiosk.SetListen(mode); RenderOverlay(); });
            b.Margin = new Thickness(0, 6, 8, 0);
            listenMode.Children.Add(b);
        }
        stack.Children.Add(listenMode.TestId("icom-point-service-listen"));

        // Default loudness: the starting point when the stand opens.
        stack.Children.Add(Kit.Label(PhoneStrings.CtrIcDefaultVolume, 20));
        var dbText = Kit.Caption(PhoneStrings.CtrIcVolumeDb(DbLabel(kiosk.Prefs.VolumeDb)), 0);
        var defaultVol = new Slider {
            Minimum = -12, Maximum = 12,
            TickFrequency = 3, IsSnapToTickEnabled = true, TickPlacement = TickPlacement.BottomRight,
            Value = kiosk.Prefs.VolumeDb, MinWidth = 280, Margin = new Thickness(0, 6, 0, 0),
        };
        defaultVol.TestId("icom-point-volume-default");
        AutomationProperties.SetName(defaultVol, PhoneStrings.CtrIcDefaultVolume);
        // The slider snaps to steps of 3: −12, −9, …, +12. The caption is read back from Prefs, so
        // it shows the value as stored.
        defaultVol.ValueChanged += (_, e) => { kiosk.SetDefaultVolume((int)Math.Round(e.NewValue)); dbText.Text = PhoneStrings.CtrIcVolumeDb(DbLabel(kiosk.Prefs.VolumeDb)); };
        var volumeLine = new StackPanel();
        volumeLine.Children.Add(defaultVol);
        volumeLine.Children.Add(dbText);
        stack.Children.Add(volumeLine.TestId("icom-point-service-volume"));
        // The lock and the PIN.
        var lockBox = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
        if (kiosk.Locked) lockBox.Children.Add(Kit.Text(PhoneStrings.CtrIcLocked, "Garvora.Text.Body", 0).TestId("icom-point-lock-state"));
        var lockBtn = Kit.Button(kiosk.Locked ? PhoneStrings.CtrIcUnlock : PhoneStrings.CtrIcLock,
            !kiosk.Locked, "icom-point-service-lock", ToggleLock);
        lockBtn.Margin = new Thickness(0, 6, 0, 0);
        lockBox.Children.Add(lockBtn);
        // "Change PIN" appears only when a PIN exists; without one, the lock button itself starts
        // setting the PIN.
        if (!kiosk.PinMissing) {
            var change = Kit.TextButton(PhoneStrings.DphPinChange, "icom-point-pin-change", () => OpenPin(PinStep.Set, Pin.Change));
            change.HorizontalAlignment = HorizontalAlignment.Left;
            change.Margin = new Thickness(0, 6, 0, 0);
            lockBox.Children.Add(change);
        }
        {
            var hint = Kit.Caption(PhoneStrings.CtrIcLockDesktopHint, 6);
            hint.TextWrapping = TextWrapping.Wrap;
            lockBox.Children.Add(hint.TestId("icom-point-lock-hint"));
        }
        stack.Children.Add(lockBox.TestId(PhoneUiElements.Id(PhoneUiElement.KioskOverlayLock)));
        if (!kiosk.Locked) {
            // Between lock and leave; a locked stand is full screen anyway.
            var full = Kit.Button(fullscreen ? PhoneStrings.CtrIcFullscreenExit : PhoneStrings.CtrIcFullscreen, false,
                "icom-point-service-fullscreen",
                () => { fullscreen = !fullscreen; ApplyWindowMode(); RenderOverlay(); });
            full.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(full);
        }
        if (kiosk.CanShowOpenCode) {
            var code = Kit.Button((kiosk.OpenCodeShown ? "✓ " : "") + PhoneStrings.CtrIcShowCode, false,
                "icom-point-service-code", () => {
                    // Toggles the open code and returns to the page, where the change shows.
                    kiosk.ShowOpenCode(!kiosk.OpenCodeShown);
                    CloseOverlay();
                });
            code.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(code);
        }
        var leave = Kit.Button(PhoneStrings.CtrIcLeave, false, "icom-point-service-leave",
            () => { over = Overlay.Leave; RenderOverlay(); });
        leave.Margin = new Thickness(0, 24, 0, 0);
        leave.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        stack.Children.Add(leave);
        var close = Kit.Button(PhoneStrings.CtrIcServiceBack, true, "icom-point-service-back", CloseOverlay);
        close.Margin = new Thickness(0, 24, 0, 0);
        stack.Children.Add(close);
        return stack.TestId(PhoneUiElements.Id(PhoneUiElement.KioskOverlayServiceMenu));
    }

    /// <summary>A signed label: the volume in dB, with an explicit sign (0, +9, −9).</summary>
    private static string DbLabel(int db) => db > 0 ? "+" + db.ToString(System.Globalization.CultureInfo.InvariantCulture) : db == 0 ? "0" : "−" + (-db).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private void ToggleLock() {
        // Unlocking asks for no second PIN: with a PIN in place, the service menu holding this
        // button was itself reached through one.
        if (kiosk.Locked) { kiosk.Unlock(); RenderOverlay(); }
        else if (kiosk.PinMissing) OpenPin(PinStep.Set, Pin.Lock);
        else OpenPin(PinStep.Enter, Pin.Lock);
    }

    private Control LeaveView() {
        var stack = new StackPanel();
        var confirm = Big(PhoneStrings.CtrIcLeaveConfirm, 20);
        stack.Children.Add(confirm);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 0) };
        var yes = Kit.Button(PhoneStrings.CtrIcLeaveYes, true, "icom-point-leave-yes", () => { _ = ExitAsync(); });
        yes.Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(yes);
        row.Children.Add(Kit.Button(PhoneStrings.CtrIcCancel, false, "icom-point-leave-cancel", () => { over = Overlay.Service; RenderOverlay(); }));
        stack.Children.Add(row);
        return stack.TestId("icom-point-leave");
    }

    private async Task ExitAsync() {
        over = Overlay.None;
        // The leave is awaited before allowClose is set. If LeaveAsync throws, allowClose stays
        // false and the window stays open.
        await kiosk.LeaveAsync();
        allowClose = true;
        fullscreen = false; // leaving the stand drops its own full screen too
        // With allowClose set, OnClosing lets this close through even if the stand is locked.
        Close();
        // Back to the phone's own window.
        shell.OpenTab(PhoneTab.Dial);
    }

    // The PIN separates the administration (lock, leave, the PIN itself) from the guest.

    private Control PinView() {
        var panel = new StackPanel();
        var heading = pinStep switch {
            PinStep.Set => PhoneStrings.CtrIcPinSet,
            PinStep.Repeat => PhoneStrings.CtrIcPinRepeat,
            _ => PhoneStrings.CtrIcPinEnter,
        };
        panel.Children.Add(Big(heading, 22));
        if (pinStep == PinStep.Set) panel.Children.Add(Kit.Caption(PhoneStrings.CtrIcPinSetHint, 6));
        // A throttling pause applies only when an existing PIN is being entered, not when a new
        // one is being set.
        var paused = pinStep == PinStep.Enter ? kiosk.PinPausedFor : 0;
        var box = new PasswordBox {
            MaxLength = 6, FontSize = 28, MinHeight = 52,
            Margin = new Thickness(0, 16, 0, 0), IsEnabled = paused == 0,
        };
        // Only ASCII digits are typed; pasting is refused.
        InputMethod.SetIsInputMethodEnabled(box, false);
        AutomationProperties.SetName(box, heading);
        box.AddHandler(TextInputEvent, (_, e) => e.Handled = !(e.Text ?? "").All(char.IsAsciiDigit),
            RoutingStrategies.Tunnel, handledEventsToo: false);
        box.PastingFromClipboard += (_, e) => e.Handled = true;
        var ok = Kit.Button(PhoneStrings.CtrIcPinOk, true, "icom-point-pin-submit", () => SubmitPin(box.Password ?? ""));
        ok.Margin = new Thickness(0, 12, 0, 0);
        ok.IsEnabled = false; // enabled once the PIN is valid
        // The enabling is rechecked on every change, so a pause that starts while the prompt is
        // open keeps the button disabled.
        box.PasswordChanged += (_, _) => ok.IsEnabled = KioskPin.Valid(box.Password ?? "") && kiosk.PinPausedFor == 0;
        // Enter submits only when the button would, so an invalid or paused entry is not sent
        // through the keyboard.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter && ok.IsEnabled) SubmitPin(box.Password ?? ""); };
        panel.Children.Add(box.TestId("icom-point-pin-field"));
        // A running pause takes precedence over the last error message.
        var failure = paused > 0 ? PhoneStrings.CtrIcPinPause(paused) : pinError;
        if (failure is not null) panel.Children.Add(Kit.Colored(Kit.Caption(failure, 8), "Garvora.Brand.Danger.Brush").TestId("icom-point-pin-error"));
        panel.Children.Add(ok);
        if (pinStep == PinStep.Enter && pinFor == Pin.Lock) {
            // From the lock prompt, "change" goes to setting a new PIN for Pin.Lock. Confirming it
            // stores that PIN with the lock.
            var change = Kit.TextButton(PhoneStrings.DphPinChange, "icom-point-pin-change", () => OpenPin(PinStep.Set, Pin.Lock));
            change.HorizontalAlignment = HorizontalAlignment.Left;
            change.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(change);
        } else if (pinStep == PinStep.Enter) {
            var forgot = Kit.Caption(PhoneStrings.CtrIcPinForgot, 12);
            forgot.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(forgot.TestId("icom-point-pin-forgot"));
        }
        var cancel = Kit.TextButton(PhoneStrings.CtrIcCancel, "icom-point-pin-cancel", () => {
            // Changing the PIN returns to the service instead of closing the whole overlay.
            if (pinFor == Pin.Change) { over = Overlay.Service; RenderOverlay(); } else CloseOverlay();
        });
        cancel.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(cancel);
        Dispatcher.BeginInvoke(() => box.Focus(), DispatcherPriority.Input);
        return panel.TestId(PhoneUiElements.Id(PhoneUiElement.KioskOverlayLockPin));
    }

    private void SubmitPin(string pin) {
        if (!KioskPin.Valid(pin)) { pinError = PhoneStrings.CtrIcPinShort; RenderOverlay(); return; }
        switch (pinStep) {
            case PinStep.Set:
                // The first entry is only remembered here; nothing is stored until the repeat
                // matches.
                pinFirst = pin; pinStep = PinStep.Repeat; pinError = null; RenderOverlay();
                break;
            case PinStep.Repeat:
                if (pin != pinFirst) {
                    // A mismatch discards the first entry, and both entries are asked for again.
                    pinStep = PinStep.Set; pinFirst = null; pinError = PhoneStrings.CtrIcPinMismatch; RenderOverlay();
                    break;
                }
                pinFirst = null;
                if (pinFor == Pin.Change) {
                    kiosk.ChangePin(pin);
                    over = Overlay.Service; RestartIdle(); RenderOverlay();
                } else {
                    kiosk.Lock(pin); // a fresh PIN is stored with the lock
                    CloseOverlay();
                }
                break;
            default:
                var result = kiosk.CheckPin(pin);
                if (result.Outcome != KioskPinOutcome.Ok) {
                    pinError = result.Outcome == KioskPinOutcome.Throttled
                        ? PhoneStrings.CtrIcPinPause(result.PauseSec)
                        : PhoneStrings.CtrIcPinWrong(result.Left);
                    RenderOverlay();
                    break;
                }
                if (pinFor == Pin.Lock) {
                    // Null means the PIN is left unchanged and only the lock is applied.
                    kiosk.Lock(null); // the PIN is already stored: only the lock
                    CloseOverlay();
                } else if (pinFor == Pin.Exit) {
                    // The action is taken and cleared before it runs. The stand closes first, so
                    // its Closed no longer re-shows a phone window that the exit has closed.
                    var proceed = exitAction;
                    exitAction = null;
                    allowClose = true; over = Overlay.None; Close();
                    proceed?.Invoke();
                } else {
                    // Pin.Service and Pin.Change both end here on a correct entry and open the
                    // service menu.
                    over = Overlay.Service; RestartIdle(); RenderOverlay();
                }
                break;
        }
    }

    /// <summary>Remembers the bounds of the monitor the window is on, for the next open.</summary>
    private void RememberScreen() {
        if (shell.Host.IntercomKiosk is not { } state) return;
        if (Screens.ScreenFromVisual(this) is not { } screen) return;
        var r = screen.Bounds;
        // Stored as "x,y,width,height" with invariant digits, for example "1920,0,2560,1440".
        var value = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{r.X},{r.Y},{r.Width},{r.Height}");
        // Written only when the stored value differs, since PositionChanged fires often while the
        // window moves.
        if (state.LoadScreen() != value) state.SaveScreen(value);
    }

    private void RestoreScreen() {
        if (shell.Host.IntercomKiosk?.LoadScreen() is not { } saved) return;
        var parts = saved.Split(',');
        // Anything other than four invariant integers is ignored, and the default centered
        // placement stays.
        if (parts.Length != 4 || !parts.All(x => int.TryParse(x, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))) return;
        var (x, y, w, h) = (int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture), int.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture));
        // The monitor is found again by its center. "1920,0,2560,1440" gives (3200, 720), which
        // still matches if that monitor's size has changed slightly.
        var center = new PixelPoint(x + w / 2, y + h / 2);
        var screen = Screens.All.FirstOrDefault(sc => sc.Bounds.Contains(center));
        if (screen is null) return; // that monitor is gone: the default placement wins
        // A manual start before show places the window; CenterScreen would override the Position below.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window is placed 40 px inside that monitor. It opens maximized there, so this only
        // chooses the monitor.
        Position = new PixelPoint(screen.Bounds.X + 40, screen.Bounds.Y + 40);
    }

    private static TextBlock Big(string text, double size) {
        var b = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        b.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        return b;
    }

    private static Control Centered(Control e) {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        e.VerticalAlignment = VerticalAlignment.Center;
        return e;
    }
}
