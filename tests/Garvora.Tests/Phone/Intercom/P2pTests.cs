using System.Net;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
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
        phone.Host.Peer.Update(s => s with { Visibility = "off" });
        shell.OpenSettings();
        await Ui.Until(() => phone.Find<Button>("settings_p2p") is not null);
        Ui.Click(phone.Find<Button>("settings_p2p")!);
        await Ui.Until(() => phone.Find<ToggleButton>("p2p-enable") is not null);
        phone.Find<ToggleButton>("p2p-enable")!.IsChecked = true;
        await Ui.Until(() => phone.Find<Button>("p2p-settings-add") is not null);
    }

    private static PeerHub OtherDevice(string dir)
    {
        var other = new PeerHub(dir, NullCoreLog.Instance);
        other.Update(s => s with { Enabled = true, Visibility = "off", Name = "Other desk" });
        return other;
    }

    /// <summary>This device's port, as its pairing link carries it.</summary>
    private static IPEndPoint Loopback(PeerHub peer)
    {
        string link = "";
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
    public async Task A_code_the_person_says_does_not_match_pairs_nothing_and_a_matching_one_pairs_both()
    {
        using var phone = new Phone();
        var dir = Directory.CreateTempSubdirectory("garvora-peer-").FullName;
        using var other = OtherDevice(dir);
        await OpenP2pSettingsAsync(phone);
        Ui.Click(phone.Find<Button>("p2p-settings-add")!);
        await Ui.Until(() => phone.Find<Control>("p2p-add") is not null);
        var me = Loopback(phone.Host.Peer);

        var sid = other.PairByCode(me)!;
        await Ui.Until(() => phone.Find<TextBlock>("p2p-code-digits") is not null && other.State.Sas?.Code is not null);
        Assert.Equal(other.State.Sas!.Code!.Replace(" ", ""), phone.Find<TextBlock>("p2p-code-digits")!.Text!.Replace(" ", ""));
        // This person says the codes differ; the other one says they match: neither pairs.
        Ui.Click(phone.Find<Button>("p2p-code-mismatch")!);
        other.PairCodeAnswer(sid, true);
        await Ui.Until(() => phone.Find<Control>("p2p-code-aborted") is not null && other.State.Sas?.St == "aborted");
        Assert.Empty(phone.Host.Peer.State.Devices);
        Assert.Empty(other.State.Devices);
        Ui.Click(phone.Find<Button>("p2p-code-close")!);
        other.SasDismiss();

        sid = other.PairByCode(me)!;
        await Ui.Until(() => phone.Find<Button>("p2p-code-match") is not null);
        Ui.Click(phone.Find<Button>("p2p-code-match")!);
        other.PairCodeAnswer(sid, true);
        await Ui.Until(() => phone.Host.Peer.State.Devices.Count == 1 && other.State.Devices.Count == 1);

        // The paired device in the list, and its page with the safety number both sides compute alike.
        Ui.Click(phone.Find<Button>("page_back")!);
        await Ui.Until(() => phone.Find<Button>("p2p-settings-devices") is not null);
        Ui.Click(phone.Find<Button>("p2p-settings-devices")!);
        await Ui.Until(() => phone.Find<Button>("p2p-device-row") is not null);
        Assert.True(IcomUi.Shows(phone, "Other desk"));
        Ui.Click(phone.Find<Button>("p2p-device-row")!);
        await Ui.Until(() => phone.Find<TextBlock>("p2p-safety-number")?.Text?.Any(char.IsDigit) == true);
        string? theirs = null;
        other.SafetyNumber(other.State.Devices[0].Hex, n => theirs = n);
        await Ui.Until(() => theirs is not null);
        Assert.Equal(theirs!.Replace(" ", ""), phone.Find<TextBlock>("p2p-safety-number")!.Text!.Replace(" ", ""));

        // Removing it (confirmed) unpairs both sides.
        Ui.Click(phone.Find<Button>("p2p-remove")!);
        await Ui.Until(() => phone.Window.GetVisualDescendants().OfType<GarvoraDialog>().Any());
        phone.Window.GetVisualDescendants().OfType<GarvoraDialog>().Last().RequestClose(true);
        await Ui.Until(() => phone.Host.Peer.State.Devices.Count == 0 && other.State.Devices.Count == 0);
    }

    /// <summary>The sign-in screen's P2P button: P2P on (hidden), the SIP-mode shell and its pairing page.</summary>
    private static async Task OnboardAsync(Phone phone)
    {
        await Ui.Until(() => phone.Find<Button>("p2p-onboarding") is not null);
        phone.Host.Peer.Update(s => s with { Visibility = "off" });
        Ui.Click(phone.Find<Button>("p2p-onboarding")!);
        await Ui.Until(() => phone.Find<Control>("p2p-add") is not null);
    }

    [AvaloniaFact] // K7
    public async Task P2p_from_the_sign_in_screen_opens_sip_mode_at_pairing()
    {
        using var phone = new Phone();
        await OnboardAsync(phone);
        Assert.True(phone.Host.Peer.Enabled);
        Assert.Single(Ui.All<SipShell>(phone.Window));
    }

    [AvaloniaFact] // K8
    public async Task A_strangers_call_shows_its_path_and_the_stranger_banner()
    {
        using var phone = new Phone();
        await OnboardAsync(phone);
        phone.Host.Peer.Update(s => s with { Strangers = "show" });
        var dir = Directory.CreateTempSubdirectory("garvora-peer-").FullName;
        using var stranger = new PeerNode(PeerIdentity.Load(Path.Combine(dir, "p2p.key")), () => "Stranger desk", _ => null, NullCoreLog.Instance) { Announce = false };
        stranger.Start();
        var me = Loopback(phone.Host.Peer);
        stranger.Calls.EndpointOf = _ => me;
        stranger.Calls.Invite("peer", "k8-call", "phone", null);

        // The caller's name may reach the banner a moment after the call.
        await Ui.Until(() => phone.Find<Control>("p2p-stranger") is not null && phone.Find<TextBlock>("p2p-path") is not null
            && IcomUi.Shows(phone, PhoneStrings.PpStrangerCalls("Stranger desk")));
        Assert.Equal(PhoneStrings.PpPathDirect, phone.Find<TextBlock>("p2p-path")!.Text);
        Ui.Click(phone.Find<Button>("sip_call_decline")!);
        await Ui.Until(() => phone.Find<Control>("sip_call") is null);
    }
}
