namespace Garvora.Phone.Ui;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;

/// <summary>
/// GUEST scan screen — plain token: full-screen QR + TTL countdown + renew/close. No PIN/name.
/// </summary>
public sealed partial class IntercomGuestCodePage : StackPage
{
    readonly PhoneShell _shell;
    readonly IntercomHub _hub;
    readonly Border _qrBox;
    readonly TextBlock _scan;
    readonly TextBlock _ttl;
    readonly StackPanel _status;
    readonly Button _new;
    readonly DispatcherTimer _tick;
    /// <summary>
    /// Every shipped UI language code, the pool the invite line picks from.
    /// </summary>
    static readonly System.Collections.Generic.IReadOnlyList<string> UiLocales = [.. GarvoraLanguages.All.Select(l => l.Code)];
    /// <summary>
    /// This machine's own 2-letter region (country) — a partial signal of who's around it.
    /// </summary>
    readonly string? _country = RegionOf();
    System.IDisposable? _awake;
    System.Action? _onHub;
    string? _qrFor;
    double _qrSize;
    /// <summary>
    /// Index into the "scan the code" invite cycle and its tick counter — each line shown in its own language.
    /// </summary>
    int _inviteIdx;

    int _inviteTicks;
    bool _done, _seen, _queued;

    public static async void Open(PhoneShell shell, bool fromEntry, bool next = false)
    {
        var hub = shell.Host.Intercom;
        if (hub == null) return;
        // A second open while this page is already on top does nothing, so it neither starts nor
        // advances another code.
        if (shell.Pages.Top is IntercomGuestCodePage) return;
        // The page is pushed before the await, so it is already showing while the code request
        // runs.
        var page = new IntercomGuestCodePage(shell, hub);
        shell.Pages.Push(page);
        if (next) await hub.NextGuestAsync();
        else await hub.StartGuestAsync(fromEntry, false);
        // If starting or advancing left no code and the page is still on a stack, take it back
        // down. _done is set first so OnClosed sends no close request.
        if (hub.GuestCode == null && !page._seen && page.Stack != null)
        {
            page._done = true;
            page.Stack.Pop(page);
        }
    }

    IntercomGuestCodePage(PhoneShell shell, IntercomHub hub)
    {
        _shell = shell;
        _hub = hub;
        Title = PhoneStrings.CtrIcGuestQr;
        this.TestId(PhoneUiElements.Id(PhoneUiElement.QrCode));
        _scan = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black }
            .TestId("icom-guest-code-scan").A11yName(PhoneStrings.CtrIcGuestScan);
        // Polite, so screen readers announce each rotated invite line without interrupting.
        Avalonia.Automation.AutomationProperties.SetLiveSetting(_scan, Avalonia.Automation.AutomationLiveSetting.Polite);
        _qrBox = new Border { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        _ttl = new TextBlock { FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 12, 0, 0), Foreground = Brushes.Black }
            .TestId("icom-guest-code-ttl");
        _status = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        _new = Kit.Button(PhoneStrings.CtrIcNewCode, primary: true, testId: "icom-guest-code-new", onClick: () => _hub.RenewGuestAsync());
        _new.Margin = new Avalonia.Thickness(0, 12, 8, 0);
        var close = Kit.Button(PhoneStrings.CtrIcGuestClose, primary: false, testId: "icom-guest-code-close", onClick: Close);
        close.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(_new); row.Children.Add(close);
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(24) };
        panel.Children.Add(_scan);
        panel.Children.Add(_qrBox);
        panel.Children.Add(_ttl);
        panel.Children.Add(_status);
        panel.Children.Add(row);
        // whole screen white (plain fullscreen token page, NO QR hero green) — text dark for contrast.
        // Wrapped in a ScrollViewer: a wrapped invite line can grow taller than the window, so the page scrolls instead of clipping its bottom line.
        Content = new Border { Background = Brushes.White, Child = new ScrollViewer { Focusable = false, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = panel } }
            .TestId("icom-guest-code");
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => OnTick();
        SizeChanged += (_, _) => Queue();
    }

    static string? RegionOf()
    {
        // CurrentRegion can throw ArgumentException; null then means no region signal for the
        // invite cycle.
        try { return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch (ArgumentException) { return null; }
    }

    protected override void OnShown()
    {
        // Subscribes once even if the page is shown repeatedly. The delegate is kept so OnClosed
        // removes the same instance.
        if (_onHub == null) { _onHub = Queue; _hub.Changed += _onHub; }
        // The keep-awake hold lasts from show until OnClosed disposes it.
        _awake ??= Garvora.Platform.Linux.Power.KeepAwake.Hold("intercom-guest-code");
        _tick.Start();
        Queue();
    }
    protected override void OnClosed()
    {
        _tick.Stop();
        if (_onHub != null) { _hub.Changed -= _onHub; _onHub = null; }
        _awake?.Dispose(); _awake = null;
        // Leaving by any route other than Close still ends a live code. Close sets _done so the
        // close request is not sent twice.
        if (!_done && _hub.GuestCode != null) _ = _hub.CloseGuestCodeAsync();
    }

    void Close()
    {
        _done = true;
        _ = _hub.CloseGuestCodeAsync();
        Stack?.Pop(this);
    }

    void Queue()
    {
        // Coalesces bursts of hub changes and resizes into one Render per dispatcher pass.
        if (_queued) return;
        _queued = true;
        Compat.WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            // Cleared before Render, so a change raised during Render queues a fresh pass instead
            // of being dropped.
            _queued = false;
            Render();
        });
    }

    void OnTick()
    {
        var code = _hub.GuestCode;
        // Only updated while the code has a URL; otherwise the last TTL text stays.
        if (code?.Url != null) _ttl.Text = PhoneStrings.CtrIcCodeTtl(IntercomGuest.TtlText(code, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // One tick is 1 s, so each invite line stays for 3 ticks, i.e. 3 s.
        if (++_inviteTicks * 1000 >= 3000) { _inviteTicks = 0; _inviteIdx++; RenderInvite(); }
    }
    /// <summary>
    /// Shows the scan invite in the next language of the cycle (point default language, region and shipped UI languages, at most four), advancing every 3 s; right-to-left scripts flip the flow direction.
    /// </summary>
    void RenderInvite()
    {
        var langs = IntercomGuestLangs.Invite(_hub.Session?.PointDefaultLang, _country, UiLocales, 4);
        // The index wraps by modulo; for example index 5 over 4 languages shows langs[1]. With no
        // languages it falls back to the current UI language.
        var line = langs.Count > 0 ? langs[_inviteIdx % langs.Count] : GarvoraLanguage.Current;
        _scan.Text = PhoneStrings.Table.Get("CtrIcGuestScan", line);
        _scan.FlowDirection = line is "ar" or "he" or "fa" or "ur" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}
