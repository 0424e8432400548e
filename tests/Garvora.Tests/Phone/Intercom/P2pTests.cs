/*
 * Tests peer-to-peer calling against real peer code on loopback. A second PeerHub or a bare
 * PeerNode plays the other device, and Loopback reads a hub's port from its pairing link so each
 * side can be reached at 127.0.0.1. OpenP2pSettingsAsync and OnboardAsync bring the phone to P2P
 * settings or to the pairing page. PairAndOpenAsync pairs and opens the device page, and
 * StrangerCalls makes an unpaired node call in. Pairing and removal are checked in both hubs'
 * State, so each result holds on both ends.
 */
using System.Net;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using Garvora.Core.Support;
using Garvora.Peer;
using Garvora.Phone.P2p;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SipMode;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Intercom;

/// <summary>
/// K1-K8: P2P settings, turning it on from the sign-in screen, pairing with the code compare, the device
/// list and page, a stranger's call. The other device is a
/// second PeerHub (the program's own peer code) on 127.0.0.1; both stay hidden, so nothing is announced.
/// </summary>
public class P2pTests
{
    private static async Task OpenP2pSettingsAsync(Phone phone)
    {
        var shell = await IcomUi.ShellAsync(phone);
        // Visibility is set to off before P2P is switched on below, so it already holds when the
        // hub comes on.
        phone.Host.Peer.Update(s => s with { Visibility = "off" });
        shell.OpenSettings();
        await Ui.Until(() => phone.Find<Button>("settings_p2p") is not null);
        Ui.Click(phone.Find<Button>("settings_p2p")!);
        await Ui.Until(() => phone.Find<ToggleButton>("p2p-enable") is not null);
        // Waiting for the add button shows the toggle took effect.
        phone.Find<ToggleButton>("p2p-enable")!.IsChecked = true;
        await Ui.Until(() => phone.Find<Button>("p2p-settings-add") is not null);
    }

    private static PeerHub OtherDevice(string dir)
    {
        // The other device keeps its files in dir, a temp folder apart from the phone's data, and
        // its log output is dropped.
        var other = new PeerHub(dir, NullCoreLog.Instance);
        // The name Other desk is what the device list and page are later matched by.
        other.Update(s => s with { Enabled = true, Visibility = "off", Name = "Other desk" });
        return other;
    }

    /// <summary>This device's port, as its pairing link carries it.</summary>
    private static IPEndPoint Loopback(PeerHub peer)
    {
        string link = "";
        // The link is read right after this call, so the callback must have run before
        // PairLinkShow returns, or the split below has nothing to work on.
        peer.PairLinkShow(l => link = l);
        var addr = Uri.UnescapeDataString(link.Split("addr=")[1].Split('&')[0]);
        return new IPEndPoint(IPAddress.Loopback, int.Parse(addr[(addr.LastIndexOf(':') + 1)..]));
    }

    [AvaloniaFact]
    public async Task P2p_turns_on_in_settings_with_its_rows_and_privacy_page_and_off_again()
    {
        using var phone = new Phone();
        await OpenP2pSettingsAsync(phone);
        Assert.True(phone.Host.Peer.Enabled);
        Assert.NotNull(phone.Find<Control>("p2p-visibility"));
        Ui.Click(phone.Find<Button>("p2p-privacy-row")!);
        await Ui.Until(() => phone.Find<Control>("p2p-privacy") is not null);
        Ui.Click(phone.Find<Button>("page_back")!);
        await Ui.Until(() => phone.Find<ToggleButton>("p2p-enable") is not null);
        phone.Find<ToggleButton>("p2p-enable")!.IsChecked = false;
        await Ui.Until(() => phone.Find<Button>("p2p-settings-add") is null);
        Assert.False(phone.Host.Peer.Enabled);
    }

    [AvaloniaFact]
    public async Task A_code_the_person_says_does_not_match_pairs_nothing_and_a_matching_one_by_link_pairs_both()
    {
        using var phone = new Phone();
        var dir = Directory.CreateTempSubdirectory("garvora-peer-").FullName;
        using var other = OtherDevice(dir);
        await OpenP2pSettingsAsync(phone);
        Ui.Click(phone.Find<Button>("p2p-settings-add")!);
        await Ui.Until(() => phone.Find<Control>("p2p-add") is not null);
        var me = Loopback(phone.Host.Peer);

        // The other hub starts pairing to this phone's endpoint and returns the session id used to
        // answer the code compare.
        var sid = other.PairByCode(me)!;
        await Ui.Until(() => phone.Find<TextBlock>("p2p-code-digits") is not null && other.State.Sas?.Code is not null);
        // Spaces are removed before comparing, so the two sides may group the digits differently.
        Assert.Equal(other.State.Sas!.Code!.Replace(" ", ""), phone.Find<TextBlock>("p2p-code-digits")!.Text!.Replace(" ", ""));
        // This person says the codes differ; the other one says they match: neither pairs.
        Ui.Click(phone.Find<Button>("p2p-code-mismatch")!);
        other.PairCodeAnswer(sid, true);
        // Both sides must reach aborted: one side answering mismatch cancels the pairing even
        // though the other answered match.
        await Ui.Until(() => phone.Find<Control>("p2p-code-aborted") is not null && other.State.Sas?.St == "aborted");
        Assert.Empty(phone.Host.Peer.State.Devices);
        Assert.Empty(other.State.Devices);
        Ui.Click(phone.Find<Button>("p2p-code-close")!);
        // Dismisses the other hub's finished compare before the second pairing begins.
        other.SasDismiss();

        // The other device's link, pasted here: both confirm, and the page says it is added, not failed.
        string link = "";
        other.PairLinkShow(l => link = l);
        // The link is put on the clipboard before p2p-qr-scan is clicked; the test relies on that
        // button taking it from there.
        await phone.Window.Clipboard!.SetTextAsync(link);
        Ui.Click(phone.Find<Button>("p2p-qr-scan")!);
        await Ui.Until(() => phone.Find<Button>("p2p-code-match") is not null && other.State.Sas?.St == "compare");
        Ui.Click(phone.Find<Button>("p2p-code-match")!);
        // The session id comes from the other hub's state, since this pairing was started from the
        // phone's side.
        other.PairCodeAnswer(other.State.Sas!.Sid, true);
        // Waits until both hubs list one device and the connecting message is gone; the Assert
        // then requires no message at all, so no failure text is showing.
        await Ui.Until(() => phone.Host.Peer.State.Devices.Count == 1 && other.State.Devices.Count == 1
            && phone.Find<TextBlock>("p2p-add-message")?.Text != PhoneStrings.PpConnecting);
        Assert.Null(phone.Find<TextBlock>("p2p-add-message"));

        // The paired device in the list, and its page with the safety number both sides compute alike.
        Ui.Click(phone.Find<Button>("page_back")!);
        await Ui.Until(() => phone.Find<Button>("p2p-settings-devices") is not null);
        Ui.Click(phone.Find<Button>("p2p-settings-devices")!);
        await Ui.Until(() => phone.Find<Button>("p2p-device-row") is not null);
        Assert.True(IcomUi.Shows(phone, "Other desk"));
        Ui.Click(phone.Find<Button>("p2p-device-row")!);
        // Waits for any digit, as the safety number may be filled in after the page appears.
        await Ui.Until(() => phone.Find<TextBlock>("p2p-safety-number")?.Text?.Any(char.IsDigit) == true);
        string? theirs = null;
        // SafetyNumber answers through a callback, so theirs is polled until it arrives.
        other.SafetyNumber(other.State.Devices[0].Hex, n => theirs = n);
        await Ui.Until(() => theirs is not null);
        Assert.Equal(theirs!.Replace(" ", ""), phone.Find<TextBlock>("p2p-safety-number")!.Text!.Replace(" ", ""));
        // Not verified until this person says the safety numbers match.
        Ui.Click(phone.Find<Button>("p2p-safety-match")!);
        // The match button disappearing is what signals the device was marked verified.
        await Ui.Until(() => phone.Find<Button>("p2p-safety-match") is null);
        Assert.True(phone.Host.Peer.State.Devices[0].Verified);

        // Removing it (confirmed) unpairs both sides.
        Ui.Click(phone.Find<Button>("p2p-remove")!);
        await Ui.Until(() => phone.Window.GetVisualDescendants().OfType<GarvoraDialog>().Any());
        // Last() takes the most recently added dialog, the removal confirmation, and closes it as
        // confirmed.
        phone.Window.GetVisualDescendants().OfType<GarvoraDialog>().Last().RequestClose(true);
        // Removal is mutual: the other hub must drop this device too.
        await Ui.Until(() => phone.Host.Peer.State.Devices.Count == 0 && other.State.Devices.Count == 0);
    }

    /// <summary>The sign-in screen's P2P button: P2P on (hidden), the SIP-mode shell and its pairing page.</summary>
    private static async Task OnboardAsync(Phone phone)
    {
        await Ui.Until(() => phone.Find<Button>("p2p-onboarding") is not null);
        // As in OpenP2pSettingsAsync, visibility goes off before P2P is switched on by the button.
        phone.Host.Peer.Update(s => s with { Visibility = "off" });
        Ui.Click(phone.Find<Button>("p2p-onboarding")!);
        await Ui.Until(() => phone.Find<Control>("p2p-add") is not null);
    }

    /// <summary>On the pairing page OnboardAsync opens: the other device pairs by code, both confirm; then its device page.</summary>
    private static async Task PairAndOpenAsync(Phone phone, PeerHub other)
    {
        // The phone confirms the code first and the other side then answers true, so pairing
        // succeeds on the first try.
        var sid = other.PairByCode(Loopback(phone.Host.Peer))!;
        await Ui.Until(() => phone.Find<Button>("p2p-code-match") is not null);
        Ui.Click(phone.Find<Button>("p2p-code-match")!);
        other.PairCodeAnswer(sid, true);
        await Ui.Until(() => phone.Host.Peer.State.Devices.Count == 1 && other.State.Devices.Count == 1);
        // Walks back from pairing to settings, then into P2P, the device list and the single
        // paired device, waiting for each button before clicking it.
        foreach (var id in new[] { "page_back", "settings_p2p", "p2p-settings-devices", "p2p-device-row" })
        {
            await Ui.Until(() => phone.Find<Button>(id) is not null);
            Ui.Click(phone.Find<Button>(id)!);
        }
        await Ui.Until(() => phone.Find<Button>("p2p-device-call") is not null);
    }

    /// <summary>A device that keeps this one among its own (this one does not list it) calls it.</summary>
    private static PeerNode StrangerCalls(Phone phone)
    {
        var dir = Directory.CreateTempSubdirectory("garvora-peer-").FullName;
        // The phone's public key is found as the single p2p.key under its data folder.
        var mine = PeerIdentity.Load(Directory.GetFiles(phone.Data, "p2p.key", SearchOption.AllDirectories).Single()).Public;
        // The stranger's key callback always returns the phone's key, so it keeps the phone among
        // its own while the phone does not list it. Announce false keeps it off discovery, so it
        // reaches the phone only through EndpointOf.
        var stranger = new PeerNode(PeerIdentity.Load(Path.Combine(dir, "p2p.key")), () => "Stranger desk", _ => mine, NullCoreLog.Instance) { Announce = false };
        stranger.Start();
        var me = Loopback(phone.Host.Peer);
        stranger.Calls.EndpointOf = _ => me;
        // The invite goes out only after EndpointOf maps every peer to this phone's loopback
        // endpoint.
        stranger.Calls.Invite("peer", "k8-call", "phone", null);
        return stranger;
    }

    [AvaloniaFact] // K4
    public async Task A_paired_device_is_reached_only_when_its_own_key_answers()
    {
        using var phone = new Phone();
        await OnboardAsync(phone);
        var other = OtherDevice(Directory.CreateTempSubdirectory("garvora-peer-").FullName);
        var at = Loopback(other);
        await PairAndOpenAsync(phone, other);
        // The other hub's port was kept in at before pairing, so after disposing it that address
        // can be handed to a stranger.
        other.Dispose();

        // Clicks the diagnostic check, waits for a verdict other than PpChecking and requires it
        // to read unreachable.
        async Task CheckAsync()
        {
            Ui.Click(phone.Find<Button>("p2p-diag")!);
            await Ui.Until(() => phone.Find<TextBlock>("p2p-diag-verdict")?.Text is { } t && t != PhoneStrings.PpChecking);
            Assert.Equal(PhoneStrings.PpDiagUnreachable, phone.Find<TextBlock>("p2p-diag-verdict")!.Text);
        }
        // The device is off: it can't be reached (the network isolates nothing).
        await CheckAsync();
        // Another device takes its address: neither the check nor a call takes it for the paired one.
        using var stranger = new PeerNode(PeerIdentity.Load(Path.Combine(Directory.CreateTempSubdirectory("garvora-peer-").FullName, "p2p.key")),
            () => "Other desk", _ => null, NullCoreLog.Instance) { Announce = false, RejectStrangers = false };
        // GARVORA_PEER_PORT pins the stranger to the paired device's old port and is cleared in
        // the finally, so later nodes pick their own ports. The stranger has the same name and
        // accepts unknown peers, so only its key tells it apart.
        Environment.SetEnvironmentVariable("GARVORA_PEER_PORT", at.Port.ToString());
        try { stranger.Start(); }
        finally { Environment.SetEnvironmentVariable("GARVORA_PEER_PORT", null); }
        // The stranger holding the old port means an unreachable verdict below comes from the
        // wrong key, not from an empty address.
        Assert.Equal(at.Port, stranger.Port);
        await CheckAsync();
        Ui.Click(phone.Find<Button>("p2p-device-call")!);
        // The call must end with SIP code 480 in Recent, and the stranger must not be busy, so it
        // never took the call.
        await Ui.Until(() => phone.Host.Engine!.Recent.Any(c => c.EndCode == 480));
        Assert.False(stranger.Calls.Busy);
    }

    [AvaloniaFact] // K3, K4
    public async Task A_call_from_the_device_page_shows_its_screen_over_a_minimized_one()
    {
        using var phone = new Phone();
        await OnboardAsync(phone);
        using var other = OtherDevice(Directory.CreateTempSubdirectory("garvora-peer-").FullName);
        await PairAndOpenAsync(phone, other);
        Ui.Click(phone.Find<Button>("p2p-device-call")!);
        // After the call screen is minimized, the device page is back, and a second call from it
        // must bring the call screen up again.
        await Ui.Until(() => phone.Find<Button>("sip_call_minimize") is not null);
        Ui.Click(phone.Find<Button>("sip_call_minimize")!);
        await Ui.Until(() => phone.Find<Button>("p2p-device-call") is not null);
        Ui.Click(phone.Find<Button>("p2p-device-call")!);
        await Ui.Until(() => phone.Find<Control>("sip_call") is not null);
    }

    [AvaloniaFact] // K7
    public async Task P2p_from_the_sign_in_screen_opens_sip_mode_at_pairing()
    {
        using var phone = new Phone();
        await OnboardAsync(phone);
        Assert.True(phone.Host.Peer.Enabled);
        // Exactly one SipShell in the window shows the sign-in screen switched to SIP mode without
        // leaving a second shell behind.
        Assert.Single(Ui.All<SipShell>(phone.Window));
    }

    [AvaloniaFact] // K8
    public async Task A_strangers_call_shows_its_path_and_the_stranger_banner()
    {
        using var phone = new Phone();
        await OnboardAsync(phone);
        // Strangers set to show lets the unknown caller's call appear with its banner.
        phone.Host.Peer.Update(s => s with { Strangers = "show" });
        using var stranger = StrangerCalls(phone);

        // The caller's name may reach the banner a moment after the call.
        await Ui.Until(() => phone.Find<Control>("p2p-stranger") is not null && phone.Find<TextBlock>("p2p-path") is not null
            && IcomUi.Shows(phone, PhoneStrings.PpStrangerCalls("Stranger desk")));
        // With both ends on loopback, the path must read direct.
        Assert.Equal(PhoneStrings.PpPathDirect, phone.Find<TextBlock>("p2p-path")!.Text);
        // Declining must close the call screen, so no call is left ringing at the end.
        Ui.Click(phone.Find<Button>("sip_call_decline")!);
        await Ui.Until(() => phone.Find<Control>("sip_call") is null);
    }

    [AvaloniaFact] // K8
    public async Task Adding_a_stranger_from_the_signed_in_call_screen_opens_the_pairing_page_over_the_call()
    {
        using var phone = new Phone();
        // Here the phone is signed in and reaches P2P through settings rather than through the
        // sign-in screen.
        await OpenP2pSettingsAsync(phone);
        phone.Host.Peer.Update(s => s with { Strangers = "show" });
        using var stranger = StrangerCalls(phone);
        await Ui.Until(() => phone.Find<Button>("p2p-add-after") is not null);
        Ui.Click(phone.Find<Button>("p2p-add-after")!);
        // The p2p-nearby element shows the pairing page opened on top of the call.
        await Ui.Until(() => phone.Find<Control>("p2p-nearby") is not null);
    }
}
