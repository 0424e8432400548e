/*
 * Shows and edits one paired device, identified by its hex key, and rebuilds the whole body from
 * the hub's current record of that device on every render. Hub change events are moved onto the UI
 * dispatcher. If the device is gone, the page pops itself; while the alias box has focus, only the
 * title is refreshed. The safety number and the direct check are fetched asynchronously, and each
 * callback stores its result in a field and renders again, so the fields, not the controls, carry
 * state across rebuilds. Unpairing goes through a confirmation helper that the devices list also
 * uses.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.P2p;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.P2p;

// One paired device: call, alias, safety number, direct check, unpair.
public sealed class P2pDevicePage : PhonePage
{
    private readonly string _hex;
    /// <summary>
    /// After the first callback this is never null again, so the safety number is requested only
    /// once per page instance.
    /// </summary>
    private string? _safety;            // null = checking; "" = unavailable
    /// <summary>
    /// Result of the last direct check; it is cleared when a new check starts.
    /// </summary>
    private string? _verdict;
    /// <summary>
    /// Stops a second check from starting while one is outstanding, and keeps the check button
    /// disabled across rebuilds.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Set and cleared only by the alias box's focus handlers.
    /// </summary>
    private bool _editing;

    public P2pDevicePage(PhoneHost host, string hex)
        : base(host, PhoneScreen.P2pDevices, "p2p-device")
    {
        _hex = hex;
    }

    protected override string PageTitle => Host.Peer.Device(_hex)?.Shown ?? PhoneStrings.PpMyDevices;

    private PeerHub Peer => Host.Peer;

    protected override void Attach() => Peer.Changed += OnChanged;
    protected override void Detach() => Peer.Changed -= OnChanged;

    private void OnChanged()
        => WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            // The device can disappear from the hub while this page is open; leaving the page
            // keeps Render from being asked to show a missing device.
            if (Peer.Device(_hex) is null) { Stack?.Pop(this); return; }
            RefreshTitle();
            if (_editing) return;   // never rebuild a focused TextBox
            Render();
        });

    protected override void Render()
    {
        Body.Children.Clear();
        PeerDevice? d = Peer.Device(_hex);
        if (d is null) return;

        StackPanel stack = new();
        Button call = Kit.Button(PhoneStrings.Call, true, "p2p-device-call", () => Peer.Call(_hex));
        call.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
        stack.Children.Add(call);
        if (!d.Verified)
            stack.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.PpUnverified, 8), "Garvora.Brand.Warning.Brush"));

        stack.Children.Add(Kit.Label(PhoneStrings.PpAlias, 12));
        // A new alias box is created on each render, starting from the stored alias or an empty
        // string.
        WpfTextBox alias = new WpfTextBox { Text = d.Alias ?? "", MaxLength = 64 }.TestId("p2p-alias");
        global::Avalonia.Automation.AutomationProperties.SetName(alias, PhoneStrings.PpAlias);
        alias.GotFocus += (_, _) => _editing = true;
        // Losing focus commits, and Enter commits while the box keeps focus, so one edit can reach
        // Commit twice; Commit skips the write when nothing changed.
        alias.LostFocus += (_, _) => { _editing = false; Commit(alias); };
        alias.KeyDown += (_, e) => { if (e.Key == global::Avalonia.Input.Key.Enter) Commit(alias); };
        stack.Children.Add(alias);

        stack.Children.Add(Kit.Caption(d.Name, 0));   // original name

        StackPanel safetyCard = new StackPanel { Margin = new(0, 12, 0, 0) }.TestId("p2p-safety");
        safetyCard.Children.Add(Kit.Label(PhoneStrings.PpSafetyNumber, 0));
        // On the first render only the label is shown and the fetch starts. The callback turns a
        // null result into an empty string so no second request is made, then renders again.
        if (_safety is null)
            Peer.SafetyNumber(_hex, n => WpfCompat.BeginInvoke(Dispatcher, () => { _safety = n ?? ""; Render(); }));
        else if (_safety.Length > 0)
        {
            // A 12-character number is shown as two groups of six in a fixed-width font.
            safetyCard.Children.Add(Kit.Text(Group(_safety), "Garvora.Text.Title", 4)
                .Tune(t => t.FontFamily = new("Consolas")).TestId("p2p-safety-number"));
            safetyCard.Children.Add(Kit.Caption(PhoneStrings.PpSafetyHint, 0));
            // The match button appears only for unverified devices, and only when a number is
            // shown.
            if (!d.Verified)
                safetyCard.Children.Add(Kit.Button(PhoneStrings.PpCodeMatch, false, "p2p-safety-match",
                    () => Peer.MarkVerified(_hex))
                    .Tune(b => { b.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left; b.Margin = new(0, 6, 0, 0); }));
        }
        stack.Children.Add(Kit.Card(safetyCard, 12));

        StackPanel diagCard = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.PpDiagVerdict));
        diagCard.Children.Add(Kit.Button(PhoneStrings.PpCheckDirect, false, "p2p-diag",
            () =>
            {
                // Extra taps while a check runs are ignored, which backs up the disabled button.
                if (_checking) return;
                // Rendering before the call makes the disabled button and the checking caption
                // show at once.
                _checking = true; _verdict = null; Render();
                Peer.CheckDirect(_hex, c => WpfCompat.BeginInvoke(Dispatcher, () =>
                {
                    // The verdict is stored and shown from whatever the hub hands back; the check
                    // button is enabled again by this render.
                    _checking = false; _verdict = c; Render();
                }));
            }).Tune(b => { b.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left; b.IsEnabled = !_checking; }));
        // While a check runs, the checking caption takes the verdict's place; before any check,
        // nothing is shown here.
        if (_checking)
            diagCard.Children.Add(Kit.Caption(PhoneStrings.PpChecking, 4).TestId("p2p-diag-verdict"));
        else if (_verdict is { } v)
            diagCard.Children.Add(Kit.Text(P2pUi.DiagText(v), "Garvora.Text.Body", 4)
                .TestId("p2p-diag-verdict"));
        stack.Children.Add(Kit.Card(diagCard, 12));

        // Destructive: danger colour and a confirm dialog.
        Button remove = Kit.TextButton(PhoneStrings.PpRemoveDevice, "p2p-remove",
            async () => await ConfirmRemove(this, Peer, d));
        WpfCompat.SetResourceReference(remove, global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
            "Garvora.Brand.Danger.Brush");
        remove.Margin = new(0, 16, 0, 0);
        stack.Children.Add(remove);
        stack.Children.Add(Kit.Caption(PhoneStrings.PpRemoveHint, 0));

        Body.Children.Add(stack);

        // Compares against the hub's current alias, not the one captured at render time, and
        // treats a missing device or a null alias as an empty string.
        void Commit(WpfTextBox b)
        {
            // Normalises the typed text before it is compared and stored.
            string norm = PeerSettings.Clamp(b.Text);
            if (norm != (Peer.Device(_hex)?.Alias ?? "")) Peer.SetAlias(_hex, norm);
        }
    }

    // Six-char groups.
    private static string Group(string n)
        => n.Length == 12 ? n[..6] + " " + n[6..] : n;

    // Asks for confirmation before unpairing.
    internal static async Task ConfirmRemove(Control anchor, PeerHub peer, PeerDevice d)
    {
        // If the dialog is declined, the method returns and nothing is unpaired.
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(anchor, PhoneStrings.PpRemoveDevice,
                PhoneStrings.PpRemoveHint, PhoneStrings.PpRemoveDevice, "p2p-remove-confirm"))
            return;
        // Unpairs by the hex of the device object captured when the page or row was rendered.
        peer.Unpair(d.Hex);
        GarvoraToasts.Show(anchor, PhoneStrings.PpUnpaired);
    }
}
