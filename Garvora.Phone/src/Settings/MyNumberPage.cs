using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Settings;

/// <summary>My number: this device, the schedule, my plan from settings, your
/// devices, and your groups — assembled from the declared blocks.
/// Attach/Detach wire the blocks to the engine and the data.</summary>
/// <param name="switchLocation">Sign in at another place (stops the device first).</param>
public sealed class MyNumberPage : PhonePage
{
    private readonly Func<Task> _switchLocation;

    // This phone's section, filled in RenderThisPhone.
    private readonly ContentControl _thisPhone = new();

    public MyNumberPage(PhoneShell shell, Func<Task> switchLocation)
        : base(shell, PhoneScreen.MyNumber, "my_extension") => _switchLocation = switchLocation;

    public override Action? HeaderAction(PhoneScreenAction a) =>
        a.Action == "refresh" ? () => _ = RefreshAsync() : null;

    protected override void Attach()
    {
        // The device and its registration drive "this phone".
        var e = Host.Engine;
        if (e is not null)
        {
            e.Changed += OnChanged;
            e.CloudChanged += OnChanged;
        }
        Shell.Data.Changed += OnChanged; // my schedule / my devices / my groups
    }

    protected override void Detach()
    {
        // This must mirror Attach, so that a detached page no longer re-renders on engine or data
        // events.
        var e = Host.Engine;
        if (e is not null)
        {
            e.Changed -= OnChanged;
            e.CloudChanged -= OnChanged;
        }
        Shell.Data.Changed -= OnChanged;
    }

    // Provider events may come from other threads; route to the UI one.
    private void OnChanged() => Dispatcher.BeginInvoke(RenderThisPhone);

    protected override void Render()
    {
        Body.Children.Clear();
        foreach (var block in PhoneScreens.Blocks(Screen))
        {
            // "this_phone" returns the same ContentControl every time, so data events refill only
            // that section and never rebuild the cards.
            var c = Block(block);
            if (c is not null) Body.Children.Add(c);
        }
        // The section is filled after it has been placed in the body. Its content is replaced in
        // place on each change.
        RenderThisPhone();
    }

    private Control? Block(PhoneScreenItem b) => b.TestId switch
    {
        "this_phone" => _thisPhone,
        "home.hours" => new HoursCard(Shell, always: true, planEntry: false),
        "settings.myPlan" => new PlanEntryCard(Shell),
        "home.devices" => new DevicesCard(Shell, always: true),
        "home.groups" => new QueuesCard(Shell, always: true),
        _ => null,
    };

    // Reconnect is disabled while there is no engine.
    private void RenderThisPhone()
    {
        var account = Host.Connector.Account;
        // The extension from the shell's data wins, and the account's is the fallback.
        var number = Shell.Data.Extension?.Extension ?? account?.Extension;
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var reconnect = Kit.Button(PhoneStrings.AppReconnect, false, "this_phone_reconnect",
            () => _ = Host.Engine?.ReregisterAsync(TimeSpan.FromSeconds(10))!);
        reconnect.IsEnabled = Host.Engine is not null;
        actions.Children.Add(reconnect);
        var moveNumber = Kit.Button(PhoneStrings.AppConnectAnother, false, "this_phone_switch_location",
            () => SettingsPage.SwitchLocationAsync(Shell, _switchLocation));
        moveNumber.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(moveNumber);
        _thisPhone.Content = Kit.Section(PhoneStrings.ThisPhone, "this_phone",
            [Kit.Text(Shell.PresenceText()),
            Kit.Caption(string.Join(" · ",
                new[] { number is null ? null : PhoneStrings.InternalNumber(number), account?.LocationName }
                    .Where(s => !string.IsNullOrEmpty(s)))),
            CloudLineUi.SettingsRow(Host.Engine?.CloudSnapshot,
                Host.Cloud?.Config is null ? null : number),
            actions]);
    }

    // Reload my extension and my queue memberships.
    private async Task RefreshAsync() =>
        await Task.WhenAll(Shell.Data.RefreshExtensionAsync(), HomeData.For(Shell).RefreshAsync());
}
