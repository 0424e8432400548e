namespace Garvora.Phone.Ui;

using Garvora.Voip.Intercom;

using System.Linq;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.UI.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;

/// <summary>
/// Client-side "intercom mode is armed" strip: an always-visible bar right under the app header while this client's own port has an armed mode session. "Back" opens the work screen directly and "Off" leaves the mode (Avalonia port of <c>IntercomActiveStrip.ts</c>).
/// </summary>
public sealed class IntercomActiveStrip : ContentControl
{
    readonly PhoneShell _shell;
    IntercomSession? _s;
    bool _queued;

    public IntercomActiveStrip(PhoneShell shell)
    {
        _shell = shell;
        // Collapsed = removed from the flow. Collapsed until the first Update().
        this.Visibility = Visibility.Collapsed;
        Margin = new Avalonia.Thickness(12, 4, 12, 4);
        Loaded += (_, _) =>
        {
            // Hooked on Loaded rather than in the constructor, so a strip that is unloaded and
            // loaded again re-subscribes. With no hub, nothing is hooked.
            _shell.Host.Intercom?.Changed += Queue;
            _shell.Pages.Changed += OnPages;
            Update();
        };
        Unloaded += (_, _) =>
        {
            _shell.Host.Intercom?.Changed -= Queue;
            _shell.Pages.Changed -= OnPages;
            // Detaches from the session on unload, so session changes stop reaching a strip that
            // is out of the tree.
            Bind(null);
        };
    }
    void OnPages(object? sender, System.EventArgs e) => Queue();
    void Queue()
    {
        // Coalesces page, hub and session changes into one Update per dispatcher pass.
        if (_queued) return;
        _queued = true;
        Compat.WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            _queued = false;
            Update();
        });
    }
    void Bind(IntercomSession? s)
    {
        // Unhooks the old session before hooking the new one, so at most one session handler is
        // ever attached.
        if (ReferenceEquals(s, _s)) return;
        if (_s != null) _s.Changed -= OnSession;
        _s = s;
        if (_s != null) _s.Changed += OnSession;
    }
    void OnSession(IntercomView v) => Queue();
    void Update()
    {
        var hub = _shell.Host.Intercom;
        // The strip is the STAFF entry to the work mode only — any other role keeps it gone.
        var s = hub?.Session is { Role: IcomRole.Source } ss ? ss : null;
        Bind(s);
        var v = s?.View;
        // Hidden while the full-screen work screen is on top — it carries its own controls.
        var coveredFullScreen = _shell.Pages.Pages.LastOrDefault() is IntercomStaffPage;
        // Visible only when a view exists, no staff page is on top, and either Mode or AutoOff is
        // set (&& binds tighter than ||).
        if (v is null || coveredFullScreen || !v.Mode && !v.AutoOff)
        {
            Content = null;
            this.Visibility = Visibility.Collapsed;
            return;
        }
        var root = new DockPanel { MinHeight = 48 };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Buttons appear only while Mode is on; in the auto-off-only state the strip is text
        // alone.
        if (v.Mode)
        {
            // Back reopens the mode's work screen; Off leaves the mode.
            foreach (var a in new[]
                {
                   Kit.TextButton(PhoneStrings.CtrIcBarBack, "icom-active-bar-back", () =>
                   {
                       IntercomStaffPage.Open(_shell);
                   }),
                   Kit.TextButton(PhoneStrings.CtrIcBarOff, "icom-active-bar-off", () => s!.SetModeAsync(false)),
                })
            {
                a.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.Bg.Brush");
                a.FontWeight = FontWeights.SemiBold;
                actions.Children.Add(a);
            }
        }
        DockPanel.SetDock(actions, Dock.Right);
        root.Children.Add(actions);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // An empty device label falls back to the point title.
        string label = !v.Mode ? PhoneStrings.CtrIcAutoOff(15) : PhoneStrings.CtrIcBarOn(v.DeviceLabel is { Length: > 0 } ? v.DeviceLabel : PhoneStrings.CtrIcPointTitle);
        text.Children.Add(Kit.Colored(Kit.Text(label, "Garvora.Text.Body"), "Garvora.Brand.Bg.Brush"));
        // Talk phase — only on the mode's own strip, and suppressed while this port already has a live call.
        var onLive = _shell.Host.Engine is { } eng && System.Linq.Enumerable.Any(eng.Calls, c => c.IsActive);
        if (v.Mode && v.Talk == IntercomTalkState.Talking && !onLive)
            text.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.CtrIcPeerTalking), "Garvora.Brand.Bg.Brush"));
        root.Children.Add(text);
        var border = new Border { Child = root, Padding = new Avalonia.Thickness(12, 4, 8, 4), CornerRadius = new Avalonia.CornerRadius(8) };
        border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Success.Brush");
        // Name the strip as the control it is (WCAG 4.1.2).
        Avalonia.Automation.AutomationProperties.SetName(border, label);
        Content = border.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomArmStrip));
        this.Visibility = Visibility.Visible;
    }
}
