/*
 * Static builders for P2P pieces shown on other screens: the settings entry row, the onboarding
 * block, the call-screen path chip and the stranger banner, plus code-to-text lookups. Each
 * builder reads host or call state once when called and returns a new control, or null when
 * nothing applies. The class keeps no state of its own, so callers rebuild these pieces to reflect
 * changes.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.P2p;

/// <summary>P2P UI helpers (Settings rows, call-screen chips/banners).</summary>
internal static class P2pUi
{
    /// <summary>The Settings → P2P row (activity subtitle).</summary>
    public static Button SettingsRow(PhoneHost host, Action<StackPage> open)
    {
        var s = host.Peer.State;
        // Subtitle is null when P2P is off; a key error takes precedence over the count, otherwise
        // it reads, for example, "<My devices>: 3".
        var sub = !s.Enabled ? null
            : s.KeyError ? PhoneStrings.PpKeyError
            : PhoneStrings.PpMyDevices + ": " + s.Devices.Count;
        return Kit.NavRow(PhoneStrings.PpSettingsTitle, sub, "settings_p2p", () => open(new P2pSettingsPage(host)));
    }

    /// <summary>The P2P onboarding block: the button enables P2P and reports
    /// success through the callback.</summary>
    public static Control Onboarding(Func<Task<bool>> enable, Action enabled)
    {
        var block = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        _ = block.TestId(PhoneUiElements.Id(PhoneUiElement.PeerOnboarding));
        Button turn = Kit.Button(PhoneStrings.PpOnbTitle, false, "p2p-onboarding", async () =>
        {
            // The enabled callback runs only when enabling reports success.
            if (await enable()) enabled();
        });
        turn.HorizontalAlignment = HorizontalAlignment.Left;
        block.Children.Add(turn);
        block.Children.Add(Kit.Caption(PhoneStrings.PpOnbHint, 4));
        return block;
    }

    /// <summary>Connection-path chip on the call screen. Reconnecting/failed-media
    /// states replace its text.</summary>
    public static Control? PathChip(PhoneCallView call)
    {
        // Non-peer calls get no chip.
        if (!PhoneEngine.IsPeer(call.Id)) return null;

        string? stateText = StateText(call);
        // State text overrides the path, so a reconnecting relay call shows the reconnecting text;
        // "lan" and "direct" share one label, and an unknown path with no state gives no chip.
        string? text = stateText ?? call.PeerPath switch
        {
            "relay" => PhoneStrings.PpPathRelay,
            "lan" or "direct" => PhoneStrings.PpPathDirect,
            _ => null,
        };
        if (text is null) return null;

        TextBlock label = Kit.Caption(text);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // The test id shows whether the chip carries a call state or a connection path.
        _ = label.TestId(stateText is null ? "p2p-path" : "p2p-call-state");

        var chip = new Border { Padding = new Thickness(10, 3, 10, 3), CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), Child = label };
        WpfCompat.SetResourceReference(chip, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        _ = chip.TestId(PhoneUiElements.Id(PhoneUiElement.PeerPathChip));
        // Screen readers get the same text the chip shows.
        Avalonia.Automation.AutomationProperties.SetName(chip, text);
        return chip;
    }

    private static string? StateText(PhoneCallView call)
    {
        // Reconnecting is checked first; only an ended call with end code 503 maps to the
        // media-failed text, and any other case gives null.
        if (call.MediaReconnecting) return PhoneStrings.PpReconnecting;
        if (call.State == Garvora.Voip.VoipCallState.Ended && call.EndCode == 503) return PhoneStrings.PpMediaFailed;
        return null;
    }

    /// <summary>The "caller is not in your contacts" banner (incoming or active call).</summary>
    public static Control? StrangerBanner(PhoneHost host, PhoneCallView call, Action openAdd)
    {
        // The banner appears only for peer calls flagged as strangers.
        if (!PhoneEngine.IsPeer(call.Id) || !call.PeerStranger) return null;

        var stack = new StackPanel().TestId("p2p-stranger");
        stack.Children.Add(Kit.Colored(Kit.Text(PhoneStrings.PpStranger, "Garvora.Text.Section"), "Garvora.Brand.Warning.Brush"));
        // The "calls" line is added only when the call carries a non-empty name.
        if (!string.IsNullOrEmpty(call.Name)) stack.Children.Add(Kit.Caption(PhoneStrings.PpStrangerCalls(call.Name)));

        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Block is offered only during an active call; the add-after-call button is always
        // present.
        if (call.IsActive)
        {
            // When the host has no engine, the null-conditional call does nothing.
            Button block = Kit.Button(PhoneStrings.PpBlock, false, "p2p-block", () => host.Engine?.BlockPeer(call.Id));
            block.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(block);
        }
        row.Children.Add(Kit.TextButton(PhoneStrings.PpAddAfterCall, "p2p-add-after", openAdd));
        stack.Children.Add(row);

        return Kit.Card(stack, 6).TestId(PhoneUiElements.Id(PhoneUiElement.PeerStranger));
    }

    /// <summary>
    /// Any unlisted diagnostic code falls back to the unreachable text.
    /// </summary>
    public static string DiagText(string code) => code switch
    {
        "ok" => PhoneStrings.PpDiagOk,
        "lan_isolated" => PhoneStrings.PpDiagIsolated,
        "mdns_blocked" => PhoneStrings.PpDiagMdns,
        "different_networks" => PhoneStrings.PpDiagDifferent,
        _ => PhoneStrings.PpDiagUnreachable,
    };

    /// <summary>Marker panel holding the contacts lamp row.</summary>
    public static Control PeerLampsMarker()
    {
        // The outer panel carries the contacts-peer id and holds one empty child tagged
        // "p2p-lamps".
        var host = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.ContactsPeer));
        host.Children.Add(new Control { }.TestId("p2p-lamps"));
        return host;
    }

    /// <summary>
    /// Only "push" has a text; any other reach value gives null.
    /// </summary>
    public static string? ReachText(string reach)
        => reach == "push" ? PhoneStrings.PpReachPush : null;
}
