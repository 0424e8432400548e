/*
 * Shows the first pending talk invitation as a card with a caption and accept and decline buttons,
 * and collapses itself when there is none. On load it subscribes to the hub's Changed event and
 * starts the hub, and on unload it unsubscribes. Each Changed event schedules Update on the
 * dispatcher, which rebuilds the whole card from the hub's current invites.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.UI.Controls;
using static Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>
/// Vhodjaščij talk-vyzov: imja zvonjaščego (ili gruppy) i knopki otvet/otkaz.
/// </summary>
public sealed class TalkIncomingStrip : ContentControl
{
    readonly PhoneShell _shell;

    public TalkIncomingStrip(PhoneShell shell)
    {
        _shell = shell;
        this.Visibility = Visibility.Collapsed;
        Margin = new Thickness(12, 4, 12, 4);
        Loaded += (_, _) =>
        {
            var hub = _shell.Host.Talk;
            // The hub polls the invitations from here on, so one that comes while the program runs shows.
            if (hub != null) { hub.Changed += Queue; hub.Start(); }
            Update();
        };
        Unloaded += (_, _) =>
        {
            var hub = _shell.Host.Talk;
            // Removing the handler stops the hub's event from keeping a reference to this strip
            // and from scheduling rebuilds after it leaves the tree.
            if (hub != null) hub.Changed -= Queue;
        };
    }

    /// <summary>
    /// Update is posted to the dispatcher instead of being run inline, so the rebuild runs on the
    /// UI thread whichever thread raises Changed.
    /// </summary>
    void Queue() => Dispatcher.BeginInvoke(Update);

    void Update()
    {
        var hub = _shell.Host.Talk;
        // Only the first pending invite is shown. Later ones appear when a later rebuild finds
        // them first.
        var inv = hub?.Invites.FirstOrDefault();
        if (hub == null || inv == null)
        {
            Content = null;
            this.Visibility = Visibility.Collapsed;
            return;
        }

        // A non-empty group name selects the group caption. A null or empty name falls back to the
        // caller-only caption.
        var caption = inv.GroupName is { Length: > 0 } group
            ? CtrTkIncomingGroup(inv.Who, group)
            : CtrTkIncoming(inv.Who);
        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(caption, "Garvora.Text.Title"));
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var accept = Kit.Button(CtrTkAnswer, true, "talk-incoming-accept", async () =>
        {
            // A returned session opens the talk screen, and an error key shows a toast. If neither
            // is set, nothing happens.
            var r = await hub.AcceptAsync(inv);
            if (r.Session != null)
                TalkScreenPage.Open(_shell, r.Session);
            else if (r.ErrorKey is { } error)
                GarvoraToasts.Show(_shell, TalkUi.Error(error));
        });
        var decline = Kit.Button(CtrTkDecline, false, "talk-incoming-decline", () => hub.Decline(inv));
        decline.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(accept);
        row.Children.Add(decline);
        stack.Children.Add(row);
        Content = Kit.Card(stack, 0).TestId("talk-incoming");
        // The assertive live setting makes screen readers announce the strip as soon as it
        // changes.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Assertive);
        this.Visibility = Visibility.Visible;
    }
}
