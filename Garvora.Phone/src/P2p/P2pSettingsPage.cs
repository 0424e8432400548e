/*
 * Builds the P2P settings screen from the peer hub's current State and Settings, and rebuilds the
 * whole body whenever the hub raises Changed while the page is attached. Each control writes back
 * through Peer.Update with a with-expression that copies the settings and changes one property.
 * Turning P2P on goes through the injected _enable delegate, which reports success. The _editing
 * flag is shared by the name box and OnChanged, so redraws are skipped while the user types.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Garvora.Phone.Compat;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Phone.Strings;
using Garvora.Phone.P2p;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.P2p;

/// <summary>Settings → P2P: enable, name, visibility, strangers, devices,
/// internet, contour.</summary>
public sealed class P2pSettingsPage : PhonePage
{
    /// <summary>
    /// Async enable action that reports whether P2P was turned on; a false result makes Toggle
    /// redraw so the switch returns to off.
    /// </summary>
    private readonly Func<Task<bool>> _enable;
    /// <summary>
    /// True while the device-name box has focus; OnChanged reads it to skip redraws.
    /// </summary>
    private bool _editing;

    /// <summary>
    /// With no delegate given, enabling falls back to the host's own UI enable flow.
    /// </summary>
    public P2pSettingsPage(PhoneHost host, Func<Task<bool>>? enable = null)
        : base(host, PhoneScreen.PeerSettings, PhoneUiElements.Id(PhoneUiElement.PeerSettings))
        => _enable = enable ?? host.EnablePeerFromUiAsync;

    protected override string PageTitle => PhoneStrings.PpSettingsTitle;
    private PeerHub Peer => Host.Peer;

    /// <summary>
    /// Attach and Detach must stay paired, or the handler stays on the hub's Changed event after
    /// the page is detached.
    /// </summary>
    protected override void Attach() => Peer.Changed += OnChanged;
    protected override void Detach() => Peer.Changed -= OnChanged;

    /// <summary>
    /// Render is queued on the page's Dispatcher instead of running inside the event handler.
    /// </summary>
    private void OnChanged() => WpfCompat.BeginInvoke(Dispatcher, () =>
    {
        // A redraw would replace the focused text box and lose the caret, so updates are dropped
        // until focus leaves.
        if (_editing) return; // no re-render (focus loss) while typing
        Render();
    });

    protected override void Render()
    {
        // Each render rebuilds from scratch, so the old children are removed first to avoid
        // duplicating every row.
        Body.Children.Clear();
        PeerHubState st = Peer.State;
        PeerSettings s = Peer.Settings;

        StackPanel list = new StackPanel().TestId("p2p-settings");

        if (st.KeyError)
        {
            list.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.PpKeyError, 4), "Garvora.Brand.Danger.Brush").TestId("p2p-key-error"));
        }

        list.Children.Add(Kit.Group(null,
            [Kit.SwitchRow(PhoneStrings.PpEnable, s.Enabled ? null : PhoneStrings.PpOnbHint, s.Enabled, "p2p-enable", on => _ = Toggle(on))], 4));

        // Name, devices, visibility, strangers, internet and contour appear only while P2P is
        // enabled.
        if (s.Enabled)
        {
            list.Children.Add(NameBlock(s));

            list.Children.Add(Kit.Group(null,
                [Kit.NavRow(PhoneStrings.PpMyDevices, st.Devices.Count == 0 ? PhoneStrings.PpDevicesEmpty : st.Devices.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    "p2p-settings-devices", () => Stack?.Push(new P2pDevicesPage(Host))),
                Kit.NavRow(PhoneStrings.PpAdd, null, "p2p-settings-add", () => Stack?.Push(new P2pAddDevicePage(Host)))]));

            list.Children.Add(Kit.GroupLabel(PhoneStrings.PpVisibility));
            WrapPanel visibility = Kit.Segmented(["all", "own", "off"], s.Visibility,
                v => v == "all" ? PhoneStrings.PpVisAll : v == "off" ? PhoneStrings.PpVisOff : PhoneStrings.PpVisOwn,
                v => Peer.Update(x => x with { Visibility = v }), "p2p-vis", v => "p2p-visibility-" + v);
            _ = visibility.TestId("p2p-visibility");
            list.Children.Add(visibility);
            list.Children.Add(Kit.Caption(PhoneStrings.PpVisAllHint));

            list.Children.Add(Kit.GroupLabel(PhoneStrings.PpStrangers));
            list.Children.Add(Kit.Segmented(["reject", "show"], s.Strangers,
                v => v == "show" ? PhoneStrings.PpStrangersShow : PhoneStrings.PpStrangersReject,
                v => Peer.Update(x => x with { Strangers = v }), "p2p-str", v => "p2p-strangers-" + v).TestId("p2p-strangers"));

            list.Children.Add(Kit.Group(null,
                [Kit.SwitchRow(PhoneStrings.PpInternet, PhoneStrings.PpInternetHint, s.Internet, "p2p-internet", on => Peer.Update(x => x with { Internet = on })),
                Kit.SwitchRow(PhoneStrings.PpAlwaysRelay, PhoneStrings.PpAlwaysRelayHint, s.AlwaysRelay, "p2p-relay", on => Peer.Update(x => x with { AlwaysRelay = on })),
                Kit.SwitchRow(PhoneStrings.PpShowStatus, null, s.ShowStatus, "p2p-show-status", on => Peer.Update(x => x with { ShowStatus = on }))]));

            // The warning shows only when the user asked for internet but the hub state reports it
            // unavailable.
            if (s.Internet && !st.InternetAvailable)
            {
                list.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.PpInternetUnavailable, 4), "Garvora.Brand.Warning.Brush").TestId("p2p-internet-unavailable"));
            }

            // The contour choice applies only to internet use, so it is hidden when Internet is
            // off; unknown keys are labelled Auto.
            if (s.Internet)
            {
                list.Children.Add(Kit.GroupLabel(PhoneStrings.PpContour));
                list.Children.Add(Kit.Segmented(["auto", "com", "ru"], s.Contour,
                    v => v == "com" ? PhoneStrings.PpContourCom : v == "ru" ? PhoneStrings.PpContourRu : PhoneStrings.PpContourAuto,
                    v => Peer.Update(x => x with { Contour = v }), "p2p-contour", v => "p2p-contour-" + v));
            }

            list.Children.Add(Kit.Caption(PhoneStrings.PpBgLimit, 8));
        }

        list.Children.Add(Kit.Group(null,
            [Kit.NavRow(PhoneStrings.PpSeesTitle, null, "p2p-privacy-row", () => Stack?.Push(new P2pPrivacyPage(Host)))]));

        // Wipe stays visible while devices remain, even with P2P off, so leftover pairings can
        // still be removed.
        if (s.Enabled || st.Devices.Count > 0)
        {
            Button wipe = Kit.TextButton(PhoneStrings.PpWipe, "p2p-wipe", async () =>
            {
                // Wipe runs only after the irreversible-action dialog confirms; cancelling leaves
                // everything untouched.
                if (!await Garvora.UI.Controls.GarvoraDialogs.ConfirmIrreversibleAsync(
                        this, PhoneStrings.PpWipe, PhoneStrings.PpWipeConfirm, PhoneStrings.PpWipe, "p2p-wipe-confirm"))
                {
                    return;
                }

                Peer.Wipe();
            });
            // The danger colour is bound as a resource reference, not copied as a fixed brush.
            WpfCompat.SetResourceReference(wipe, TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            wipe.Margin = new Thickness(0, 16, 0, 0);
            list.Children.Add(wipe);
        }

        Body.Children.Add(list);
    }

    /// <summary>
    /// Handles the enable switch; a value equal to the current Enabled state does nothing.
    /// </summary>
    private async Task Toggle(bool on)
    {
        if (on == Peer.Enabled)
        {
            return;
        }

        if (!on)
        {
            // Turning off needs no confirmation and writes the settings directly.
            Peer.Update(x => x with { Enabled = false });
        }
        else if (!await _enable())
        {
            // The switch already shows on, so after a failed enable a redraw from the unchanged
            // settings turns it back off.
            Render(); // switch back
        }
    }

    private Control NameBlock(PeerSettings s)
    {
        StackPanel block = new() { Margin = new Thickness(0, 12, 0, 0) };
        block.Children.Add(Kit.Label(PhoneStrings.PpDeviceName, 0));
        // The box caps input at 64 characters.
        WpfTextBox name = new WpfTextBox { Text = s.Name, MaxLength = 64 }.TestId("p2p-name");

        // Persist the name only on commit, not on every keystroke. The
        // re-render while focused is suppressed by OnChanged, so the caret
        // stays where the user typed.
        void Commit()
        {
            // The typed text is normalised by Clamp, and the update is made only if the result
            // differs from the stored name, which avoids a needless change notification.
            string cleaned = PeerSettings.Clamp(name.Text);
            if (cleaned != Peer.Settings.Name)
            {
                Peer.Update(x => x with { Name = cleaned });
            }
        }

        Avalonia.Automation.AutomationProperties.SetName(name, PhoneStrings.PpDeviceName);
        name.GotFocus += (_, _) => _editing = true;
        // _editing is cleared before Commit, so the redraw queued after the update is not skipped.
        name.LostFocus += (_, _) => { _editing = false; Commit(); };
        name.KeyDown += (_, e) =>
        {
            // Enter saves without leaving the box, so _editing stays true and the page does not
            // redraw under the caret.
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                Commit();
            }
        };

        block.Children.Add(name);
        block.Children.Add(Kit.Caption(PhoneStrings.PpDeviceNameHint));
        return block;
    }
}
