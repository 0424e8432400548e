/*
 * Builds the screen for adding a paired device. While the page is attached it listens to PeerHub's
 * Changed and Paired events, and it marks the add-device screen open on the hub. Each change
 * queues a full Render, which rebuilds the body from Peer.State and from the page's own toggle,
 * text and message fields. Every route leads to a pairing request: a nearby peer, a QR link that
 * refreshes itself, a link pasted from the clipboard, or a typed address. The hub's
 * code-comparison session then drives a panel with confirm, reject, cancel and close actions.
 * Detach removes the handlers, cancels an unfinished session and stops the QR timer.
 */
using System;
using System.Linq;
using System.Net;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Peer;
using Garvora.Phone.Compat;
using Garvora.Phone.P2p;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Phone.Ui.P2p;

/// <summary>
/// Экран «Добавить устройство» Профиля KeyPeer: поиск в пределах 1 hop, QR,
/// ссылка, адрес и подтверждение минорного кода. Повторяет
/// <c>PeerAddDevicePage</c> десктопа на тонком слое <c>PeerHub</c>.
/// </summary>
public sealed class P2pAddDevicePage : PhonePage
{
    /// <summary>
    /// The QR and address sections are toggled by their NavRows, and Render reads these flags to
    /// decide which sections to build.
    /// </summary>
    bool _qrOpen;
    bool _addrOpen;
    /// <summary>
    /// Stays null until the hub delivers a link. _qrUntil is then set to 120 seconds after that
    /// delivery.
    /// </summary>
    string? _qrLink;
    DateTime _qrUntil;
    /// <summary>
    /// Created on first use in RefreshQr and thrown away in StopQr, so the next opening makes a new
    /// timer.
    /// </summary>
    DispatcherTimer? _qrTimer;
    /// <summary>
    /// The countdown caption in the current QR panel. The timer rewrites its text every second
    /// without rebuilding the page. QrPanel resets it on every render.
    /// </summary>
    TextBlock? _qrLeft;
    string? _addrError;
    /// <summary>
    /// Keeps the typed address between renders, because Render creates a new text box each time.
    /// </summary>
    string _addrText = "";
    /// <summary>
    /// A one-shot request to focus the address box. It is set only when the address section opens
    /// and is cleared once it has been used.
    /// </summary>
    bool _addrFocus;
    /// <summary>
    /// A warning caption for link or pairing failures. It is cleared when a new code pairing
    /// starts.
    /// </summary>
    string? _message;

    public P2pAddDevicePage(PhoneHost host)
        : base(host, PhoneScreen.P2pAddDevice, PhoneUiElements.Id(PhoneUiElement.PageP2pAddDevice))
    {
    }

    protected override string PageTitle => PhoneStrings.PpAdd;

    PeerHub Peer => Host.Peer;

    protected override void Attach()
    {
        Peer.Changed += OnChanged;
        Peer.Paired += OnPaired;
        // The handlers are subscribed before the hub is told that the screen is open.
        Peer.SetAddDeviceOpen(true);
    }

    protected override void Detach()
    {
        Peer.Changed -= OnChanged;
        Peer.Paired -= OnPaired;
        Peer.SetAddDeviceOpen(false);
        var sas = Peer.State.Sas;
        // Any session that has not reached "done" or "aborted" is cancelled by its Sid, so leaving
        // the page leaves no pending comparison behind.
        if (sas is not null && sas.St is not "done" and not "aborted") Peer.PairCodeCancel(sas.Sid);
        StopQr();
    }

    /// <summary>
    /// Hub events are handed to the page's Dispatcher through WpfCompat.BeginInvoke instead of
    /// rendering inline. The same pattern is used for every hub callback below.
    /// </summary>
    void OnChanged() => WpfCompat.BeginInvoke(Dispatcher, Render);

    void OnPaired(PeerDevice d) => WpfCompat.BeginInvoke(Dispatcher, () =>
    {
        StopQr();
        // The toast's undo action unpairs the new device by its Hex.
        GarvoraToasts.Show(this, PhoneStrings.PpAdded(d.Shown), PhoneStrings.PpUndo, () => Peer.Unpair(d.Hex));
        Render();
    });

    protected override void Render()
    {
        Body.Children.Clear();
        var st = Peer.State;
        var col = new StackPanel();
        // While the peer is disabled or its key is broken, only a hint and the enable button are
        // shown. The early return skips every other section.
        if (!st.Enabled || st.KeyError)
        {
            col.Children.Add(Kit.Text(
                st.KeyError ? PhoneStrings.PpKeyError : PhoneStrings.PpOnbHint,
                "Garvora.Text.Body").TestId("p2p-add-off"));
            var enable = Kit.Button(PhoneStrings.PpEnable, true, "p2p-add-enable", async () =>
            {
                // After a successful enable, the screen is marked open again on the hub.
                if (await Host.EnablePeerFromUiAsync())
                    Peer.SetAddDeviceOpen(true);
            });
            // With a key error the button is shown but disabled, so enabling is not offered.
            enable.IsEnabled = !st.KeyError;
            enable.HorizontalAlignment = HorizontalAlignment.Left;
            enable.Margin = new Thickness(0, 12, 0, 0);
            col.Children.Add(enable);
            Body.Children.Add(col);
            return;
        }

        // A running session is placed at the top, above the discovery list.
        if (st.Sas is { } sas) col.Children.Add(SasPanel(sas));

        if (_message is { } msg)
            col.Children.Add(Kit.Colored(Kit.Caption(msg, 4), "Garvora.Brand.Warning.Brush").TestId("p2p-add-message"));

        var found = new StackPanel().TestId("p2p-nearby");
        found.Children.Add(Kit.Label(PhoneStrings.PpNearby));
        // Peers that are already paired, and peers with no endpoint, are hidden. Each row pairs
        // with the first endpoint of its peer.
        var showing = st.Nearby.Where(n => n.PairedHex is null && n.Endpoints.Count > 0).ToList();
        if (showing.Count == 0) found.Children.Add(Kit.Caption(PhoneStrings.PpNearbyEmpty, 4));
        foreach (var n in showing)
        {
            var ep = n.Endpoints[0];
            found.Children.Add(Kit.NavRow(
                "«" + (n.Name ?? PhoneStrings.PpDefaultPhone) + "»",
                null, "p2p-nearby-row", () => StartCode(ep)));
        }
        found.Children.Add(Kit.Caption(PhoneStrings.PpVisAllHint, 6));
        // Shown only when the hub reports an mDNS error.
        if (st.MdnsError is not null) found.Children.Add(Kit.Caption(PhoneStrings.PpDiagMdns, 4));
        col.Children.Add(Kit.Card(found, 8).TestId("p2p-add"));

        var manual = new StackPanel();
        manual.Children.Add(Kit.NavRow(PhoneStrings.PpShowQr, null, "p2p-qr-show", ToggleQr));
        if (_qrOpen) manual.Children.Add(QrPanel());
        manual.Children.Add(Kit.NavRow(PhoneStrings.PpPasteLink, PhoneStrings.PpScanQr, "p2p-qr-scan", PasteLink));
        manual.Children.Add(Kit.NavRow(PhoneStrings.PpByLink, null, "p2p-link", CopyLink));
        manual.Children.Add(Kit.NavRow(PhoneStrings.PpByAddress, null, "p2p-address", () =>
        {
            _addrOpen = !_addrOpen;
            // Focus is requested only when the section opens, not when it closes.
            _addrFocus = _addrOpen;
            Render();
        }));
        if (_addrOpen) manual.Children.Add(AddressPanel());
        col.Children.Add(Kit.Card(manual, 12));

        // The caption listing this device's own addresses is left out when the list is empty.
        var reach = Peer.MyAddresses();
        if (reach.Count > 0)
            col.Children.Add(Kit.Caption(PhoneStrings.PpMyAddress(string.Join(", ", reach)), 12)
                .TestId("p2p-my-address"));
        Body.Children.Add(col);
    }

    // ---- QR / ссылка -----------------------------------------------------

    void ToggleQr()
    {
        _qrOpen = !_qrOpen;
        // Opening asks the hub for a link. Closing drops the link and the timer.
        if (_qrOpen) RefreshQr(); else StopQr();
        Render();
    }

    void RefreshQr()
    {
        // Each link delivered by the hub starts a new 120-second validity window.
        Peer.PairQrShow(link => WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            _qrLink = link;
            _qrUntil = DateTime.UtcNow.AddSeconds(120);
            Render();
        }));
        // An existing timer is kept and only restarted, so repeated refreshes never stack Tick
        // handlers.
        if (_qrTimer is null)
        {
            _qrTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _qrTimer.Tick += (_, _) => QrTick();
        }
        _qrTimer.Start();
    }

    void QrTick()
    {
        // A tick that arrives after the section has closed also stops the timer.
        if (!_qrOpen)
        {
            StopQr();
            return;
        }

        // When the window expires, the link is cleared and a new one is requested. The old QR
        // stays on screen, and its countdown stops, until the new link's callback renders.
        if (_qrLink is not null && DateTime.UtcNow >= _qrUntil)
        {
            _qrLink = null;
            RefreshQr();
            return;
        }

        if (_qrLeft is not null) _qrLeft.Text = QrLeft();
    }

    void StopQr()
    {
        _qrTimer?.Stop();
        _qrTimer = null;
        _qrLink = null;
    }

    /// <summary>
    /// Rounds up and never goes below zero. For example, 119.2 seconds left shows as 120, and −3
    /// seconds shows as 0.
    /// </summary>
    string QrLeft() => PhoneStrings.PpQrExpires(Math.Max(0, (int)Math.Ceiling((_qrUntil - DateTime.UtcNow).TotalSeconds)));

    Control QrPanel()
    {
        var col = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 12),
        }.TestId("p2p-qr");
        // Cleared first, so the timer never updates a caption from an earlier render.
        _qrLeft = null;
        // If there is no link yet, or IntercomUi.Qr returns null, a "connecting" caption is shown
        // instead.
        if (_qrLink is { } link && IntercomUi.Qr(link, 220) is { } qr)
        {
            col.Children.Add(qr);
            var left = Kit.Caption(QrLeft(), 6);
            left.HorizontalAlignment = HorizontalAlignment.Center;
            left.TestId("p2p-qr-left");
            col.Children.Add(left);
            _qrLeft = left;
        }
        else col.Children.Add(Kit.Caption(PhoneStrings.PpConnecting, 0));
        return col;
    }

    void CopyLink() => Peer.PairLinkShow(link => WpfCompat.BeginInvoke(Dispatcher, () =>
    {
        Clipboard.SetText(link);
        GarvoraToasts.Show(this, PhoneStrings.PpByLink + " ✓");
    }));

    async void PasteLink()
    {
        var text = await Clipboard.GetTextAsync(this) ?? "";
        // This is only a quick check for "/p2p/pair" (ordinal match). Full parsing is left to
        // PairWithLink.
        if (string.IsNullOrWhiteSpace(text) || !text.Contains("/p2p/pair", StringComparison.Ordinal))
        {
            _message = PhoneStrings.PpQrInvalid;
            Render();
            return;
        }
        _message = PhoneStrings.PpConnecting;
        Render();
        Peer.PairWithLink(text, d => WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            // A null device means failure. Success simply clears the message.
            _message = d is null ? PhoneStrings.PpPairFailed : null;
            Render();
        }));
    }

    Control AddressPanel()
    {
        var col = new StackPanel { Margin = new Thickness(16, 0, 16, 12) };
        var input = new WpfTextBox { Text = _addrText }.TestId("p2p-address-input");
        // Stores the text on every edit so the next Render can restore it.
        input.TextChanged += (_, _) => _addrText = input.Text;
        AutomationProperties.SetName(input, PhoneStrings.PpByAddress);
        col.Children.Add(input);
        col.Children.Add(Kit.Caption(_addrError ?? PhoneStrings.PpAddressHint, 0)
            .TestId("p2p-address-hint"));
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) Submit();
        };
        var go = Kit.Button(PhoneStrings.PpAdd, true, "p2p-address-go", Submit);
        go.HorizontalAlignment = HorizontalAlignment.Left;
        go.Margin = new Thickness(0, 6, 0, 0);
        col.Children.Add(go);
        if (_addrFocus)
        {
            _addrFocus = false;
            // Focus is queued on the dispatcher at Input priority instead of being called while
            // the panel is still being built.
            WpfCompat.BeginInvoke(Dispatcher, () => input.Focus(), DispatcherPriority.Input);
        }
        return col;

        void Submit()
        {
            // An address that does not parse keeps the panel open with an error caption. A valid
            // one clears the error, closes the panel and starts code pairing.
            var ep = PeerHub.ParseAddress(input.Text);
            if (ep is null)
            {
                _addrError = PhoneStrings.PpAddressInvalid;
                Render();
                return;
            }
            _addrError = null;
            _addrOpen = false;
            StartCode(ep);
        }
    }

    // ---- Код сравнения (минорный) ----------------------------------------

    void StartCode(IPEndPoint ep)
    {
        _message = null;
        // A null result from PairByCode is reported as a failure. On success the session appears
        // through the Changed event, and SasPanel renders it.
        if (Peer.PairByCode(ep) is null) _message = PhoneStrings.PpPairFailed;
        Render();
    }

    Control SasPanel(PeerNode.SasState s)
    {
        var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch }.TestId("p2p-code");
        col.Children.Add(Kit.Text(PhoneStrings.PpCodeTitle, "Garvora.Text.Title"));
        switch (s.St)
        {
            // "compare" is handled here only when a code is present. Without one it falls through
            // to the default "connecting" branch.
            case "compare" when s.Code is { } c:
            {
                // A six-digit code is split for reading, so "482915" becomes "482 915". Codes of
                // any other length are shown as they are.
                var digits = c.Length == 6 ? c[..3] + " " + c[3..] : c;
                var digitsText = Kit.Text(digits, "Garvora.Text.Title", 8).TestId("p2p-code-digits");
                digitsText.FontSize = 40;
                digitsText.FontFamily = new FontFamily("Consolas");
                digitsText.HorizontalAlignment = HorizontalAlignment.Center;
                col.Children.Add(digitsText);
                col.Children.Add(Kit.Text(PhoneStrings.PpCodeQuestion(s.Name), "Garvora.Text.Body", 4));
                var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                var match = Kit.Button(PhoneStrings.PpCodeMatch, true, "p2p-code-match",
                    () => Peer.PairCodeAnswer(s.Sid, true));
                match.Margin = new Thickness(0, 0, 8, 0);
                actions.Children.Add(match);
                actions.Children.Add(Kit.Button(PhoneStrings.PpCodeMismatch, false, "p2p-code-mismatch",
                    () => Peer.PairCodeAnswer(s.Sid, false)));
                col.Children.Add(actions);
                break;
            }
            case "waiting":
                col.Children.Add(Kit.Caption(PhoneStrings.PpCodeWaiting(s.Name), 6).TestId("p2p-code-waiting"));
                col.Children.Add(Cancel());
                break;
            case "aborted":
                // The hub's Reason is mapped to a hint by AbortText. The user dismisses it with
                // the close button.
                col.Children.Add(Kit.Colored(Kit.Caption(AbortText(s.Reason), 6), "Garvora.Brand.Warning.Brush")
                    .TestId("p2p-code-aborted"));
                col.Children.Add(Kit.TextButton(UiStrings.Close, "p2p-code-close", Peer.SasDismiss));
                break;
            case "done":
                col.Children.Add(Kit.Caption(PhoneStrings.PpAdded(s.Name), 6));
                col.Children.Add(Kit.TextButton(UiStrings.Close, "p2p-code-close", Peer.SasDismiss));
                break;
            default:
                col.Children.Add(Kit.Caption(PhoneStrings.PpConnecting, 6));
                col.Children.Add(Cancel());
                break;
        }
        return Kit.Card(col, 4).TestId(PhoneUiElements.Id(PhoneUiElement.P2pPairingPanel));

        // Cancels the session by its Sid. It is used by the "waiting" branch and the default
        // branch.
        Button Cancel() => Kit.TextButton(UiStrings.Cancel, "p2p-code-cancel", () => Peer.PairCodeCancel(s.Sid));
    }

    /// <summary>
    /// "mismatch" gets its own hint, "limit" and "rate" share the limit message, and any other
    /// reason, including null, shows the generic failure text.
    /// </summary>
    static string AbortText(string? reason) => reason switch
    {
        "mismatch" => PhoneStrings.PpCodeMismatchHint,
        "limit" or "rate" => PhoneStrings.PpCodeLimit,
        _ => PhoneStrings.PpPairFailed,
    };
}
