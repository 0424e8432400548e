/*
 * Shows the home-screen intercom entry row and keeps it collapsed while there is nothing to show.
 * On Loaded it subscribes to Changed on the intercom hub and the talk service, asks both to
 * refresh their entry state, then renders once; on Unloaded it unsubscribes. Change notifications
 * are merged in Queue into a single Update posted to the dispatcher. Update rebuilds the content
 * from the hub's EntryView, which is fed the talk service's entry talks, and may dock a guest QR
 * button to the right of the row.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Avalonia.Threading;
using Garvora.Phone.Compat;

namespace Garvora.Phone.Ui;

/// <summary>Entry-панель главного экрана; состояние — IntercomHub.EntryView.</summary>
public sealed class IntercomHomeRow : ContentControl
{
    private readonly PhoneShell _shell;
    public IntercomHomeRow(PhoneShell shell)
    {
        _shell = shell;
        // Starts collapsed so the row stays hidden until the first Update decides whether it
        // should appear.
        WpfCompat.set_Visibility(this, Visibility.Collapsed);   // явно: главный экран не должен «вздрагивать»
        Loaded += (_, _) =>
        {
            if (_shell.Host.Intercom is { } hub) { hub.Changed += Queue; hub.RefreshEntryAsync(); }
            if (_shell.Host.Talk is { } talk) { talk.Changed += Queue; talk.RefreshEntryAsync(); }
            Update();
        };
        Unloaded += (_, _) =>
        {
            if (_shell.Host.Intercom is { } hub) hub.Changed -= Queue;
            if (_shell.Host.Talk is { } talk) talk.Changed -= Queue;
        };
    }
    /// <summary>
    /// Set while a posted Update is pending, so further Changed calls in that window are dropped
    /// instead of posting more work.
    /// </summary>
    private bool _queued;
    /// <summary>Changed может приходить часто и не на UI-потоке — не перерисовываем на каждое.</summary>
    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        // The flag is cleared before Update runs, so a change that arrives during Update posts one
        // more pass.
        WpfCompat.BeginInvoke(base.Dispatcher, () => { _queued = false; Update(); });
    }
    private void Update()
    {
        var hub = _shell.Host.Intercom;
        // With no hub the view falls back to IntercomEntryView.Hidden, and the branch below then
        // collapses the row.
        var view = hub?.EntryView(_shell.Host.Talk?.EntryTalks()) ?? IntercomEntryView.Hidden;
        if (hub is null || !view.Visible)
        {
            // Содержимое убираем: родительский StackPanel не должен оставлять дырку от
            // затворённого Visibility.Collapsed.
            Content = null;
            WpfCompat.set_Visibility(this, Visibility.Collapsed);
            return;
        }
        var sub = view.Subtitle is { } t ? IntercomSimpleUi.Text(t) : null;
        var row = Kit.NavRow(PhoneStrings.CtrIcTitle, sub, PhoneUiElements.Id(PhoneUiElement.ControlCicHomeRow), () => IntercomSimpleUi.Tap(_shell, view),
            c => c.TestId("icom-entry-state"));
        // The QR button is added only when the view asks for a QR and the overview policy carries
        // guest availability; the entry's Owner decides whether reasons include owner diagnostics.
        if (view.Qr != IntercomEntryQr.None && hub.Overview?.Policy.Guest is { } g)
        {
            var dock = new DockPanel();
            var qr = IntercomUi.GuestQrButton(_shell, g, hub.Entry!.Owner, wide: false, fromEntry: true);
            // The dock is set before the children are added, and the row is added last so that it
            // takes the remaining width.
            DockPanel.SetDock(qr, Dock.Right);
            dock.Children.Add(qr);
            dock.Children.Add(row);
            Content = dock;
        }
        else Content = row;
        WpfCompat.set_Visibility(this, Visibility.Visible);
    }
}
