/*
 * Lists the paired devices from the hub's current state and rebuilds the body on each hub change,
 * moved onto the UI dispatcher. Each row sums up the device's lamp label, reachability and
 * verification. Tapping a row opens that device's page, and its context menu offers call and
 * remove. An empty list shows an empty state with its own prominent add button; otherwise a text
 * add button follows the group.
 */
using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.LocalSip;
using Garvora.Phone.P2p;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.P2p;

// Paired devices.
public sealed class P2pDevicesPage : PhonePage
{
    public P2pDevicesPage(PhoneHost host)
        : base(host, PhoneScreen.P2pDevices, PhoneUiElements.Id(PhoneUiElement.PpScreen))
    {
    }

    protected override string PageTitle => PhoneStrings.PpMyDevices;

    private PeerHub Peer => Host.Peer;

    protected override void Attach() => Peer.Changed += OnChanged;
    protected override void Detach() => Peer.Changed -= OnChanged;

    /// <summary>
    /// There is no focus guard here, unlike the device page, because this page holds no text boxes.
    /// </summary>
    private void OnChanged() => WpfCompat.BeginInvoke(Dispatcher, Render);

    protected override void Render()
    {
        Body.Children.Clear();
        PeerHubState st = Peer.State;

        StackPanel list = new StackPanel().TestId("p2p-devices");
        // The two add buttons differ in style and test id, but both open the same add page.
        if (st.Devices.Count == 0)
        {
            list.Children.Add(new EmptyState { Title = PhoneStrings.PpDevicesEmpty });
            list.Children.Add(Kit.Button(PhoneStrings.PpAdd, true, "p2p-devices-add-empty", Add));
        }
        else
        {
            list.Children.Add(Kit.Group(null,
                st.Devices.Select(d => (Control)Row(d)), 0));
            list.Children.Add(Kit.TextButton($"＋ {PhoneStrings.PpAdd}", "p2p-devices-add", Add)
                .Tune(b => b.Margin = new(0, 12, 0, 0)));
        }
        Body.Children.Add(list);
        Body.Children.Add(Kit.Caption(PhoneStrings.PpRemoveHint, 12));
    }

    private void Add()
        => Stack?.Push(new P2pAddDevicePage(Host));

    private Control Row(PeerDevice d)
    {
        // The lamp label always comes first. Reach text is added only when ReachText returns
        // non-null, and unverified devices get a warning part. The parts are joined with a middle
        // dot, so three parts read "A · B · C".
        List<string> parts = new() { PhoneStrings.Table.Get(LampBoard.LabelKey(d.Lamp)) };
        string? reach = P2pUi.ReachText(d.Reach);
        if (reach is not null) parts.Add(reach);
        if (!d.Verified) parts.Add(PhoneStrings.PpUnverified);

        // Only the hex is captured for navigation, so the device page looks the device up fresh
        // from the hub.
        Button row = Kit.NavRow(d.Shown, string.Join(" · ", parts), "p2p-device-row",
            () => Stack?.Push(new P2pDevicePage(Host, d.Hex)));

        WpfContextMenu menu = new();
        MenuItem callItem = new() { Header = PhoneStrings.Call };
        callItem.Click += (_, _) => Peer.Call(d.Hex);
        menu.Items.Add(callItem);
        MenuItem removeItem = new() { Header = PhoneStrings.PpRemoveDevice };
        // Remove reuses the device page's confirmation, with this page as the anchor for both the
        // dialog and the toast.
        removeItem.Click += async (_, _) => await P2pDevicePage.ConfirmRemove(this, Peer, d);
        menu.Items.Add(removeItem);
        row.ContextMenu = menu;
        return row;
    }
}
