/*
 * Headless Avalonia tests that drive the phone's home screen from start to finish against the
 * run's cloud. Each test starts a Phone, or an OwnPhone when it signs in as boris and later takes
 * the device off, and waits in PlacesTests until the home screen shows. It then finds controls by
 * test id, clicks them or sets their values, and waits with Ui.Until until the drawn controls or
 * the shell's Data show the result. Controls appear asynchronously, so each Find comes after a
 * wait for that same control.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Home;

/// <summary>C1-C3, C5, C8-C12, C14, C16-C20: the shell and the home screen's blocks.</summary>
public class HomeTests
{
    [AvaloniaFact]
    public async Task Home_shows_identity_presence_and_its_cards()
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        await Ui.Until(() => phone.Find<Control>("devices-card") is not null && phone.Find<Control>("queue_600") is not null);
        Assert.Contains("101", phone.Find<TextBlock>("home_identity_number")!.Text);
        Assert.NotEmpty(phone.Find<TextBlock>("presence-line")!.Text!);
        foreach (var id in new[] { "bottom-nav", "presence-buttons", "home-favorites", "choose_colleagues", "hours-card", "plan-entry", "readiness-action" })
            Assert.NotNull(phone.Find<Control>(id));
        // A read of the call log (as after every call) leaves Home as drawn.
        var data = PlacesTests.Shell(phone.Window).Data;
        // Wait until the extension, directory and log have loaded and the PBX block is drawn, so
        // the refresh below is the only thing that could change it.
        await Ui.Until(() => data is { Extension: not null, Directory: not null, Log: not null } && phone.Find<Control>("home_pbx") is not null);
        var pbx = phone.Find<Control>("home_pbx");
        await data.RefreshLogAsync();
        // Assert.Same compares references, so it fails if Home rebuilt the block after the log
        // refresh, even if the new block looks the same.
        Assert.Same(pbx, phone.Find<Control>("home_pbx"));
    }

    [AvaloniaFact]
    public async Task The_dial_quick_action_opens_the_dial_tab_and_home_comes_back()
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        var shell = PlacesTests.Shell(phone.Window);
        HomeShortcuts.Run(shell, QuickKind.Dial);
        await Ui.Until(() => Ui.All<DialView>(phone.Window).Any());
        // While the dial tab is open, Home's scroll area can no longer be found. Reopening the
        // Home tab has to bring it back.
        Assert.Null(phone.Find<Control>("home_scroll"));
        shell.OpenTab(Garvora.Phone.UiModel.PhoneTab.Home);
        await Ui.Until(() => phone.Find<Control>("home_scroll") is not null);
    }

    [AvaloniaFact]
    public async Task Device_details_of_a_seen_device_show_its_state_without_no_last_seen()
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        await Ui.Until(() => phone.Find<Button>("device-info-row") is not null);
        Ui.Click(phone.Find<Button>("device-info-row")!);
        await Ui.Until(() => PlacesTests.Dialogs(phone.Window).OfType<DeviceDetailsDialog>().Any());
        var texts = Ui.All<TextBlock>(Ui.Find<Control>(PlacesTests.Dialogs(phone.Window).OfType<DeviceDetailsDialog>().Single(), "device_connection")!).Select(t => t.Text).ToList();
        Assert.DoesNotContain(PhoneStrings.DevicesNoLastSeen, texts);
        Assert.DoesNotContain(PhoneStrings.DevicesUnknownState, texts);
        // The whole body shows in the phone's narrow window.
        var body = Ui.All<ScrollViewer>(PlacesTests.Dialogs(phone.Window).OfType<DeviceDetailsDialog>().Single()).First();
        // The viewport width is 0 until layout runs, and comparing against it before then would
        // fail.
        await Ui.Until(() => body.Viewport.Width > 0);
        // If the extent is no wider than the viewport, the body needs no horizontal scrolling.
        Assert.True(body.Extent.Width <= body.Viewport.Width, $"{body.Extent.Width} > {body.Viewport.Width}");
    }

    [AvaloniaFact]
    public async Task Renaming_a_connection_on_the_hours_card_is_saved_and_shown()
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        await Ui.Until(() => phone.Find<Button>("connection_edit_conn-mobile-dana") is not null);
        Ui.Click(phone.Find<Button>("connection_edit_conn-mobile-dana")!);
        await Ui.Until(() => PlacesTests.Dialogs(phone.Window).OfType<ConnectionEditDialog>().Any());
        var dialog = PlacesTests.Dialogs(phone.Window).OfType<ConnectionEditDialog>().Single();
        // Six random hex digits make a label that no earlier run saved. A stale name left at the
        // cloud therefore cannot satisfy the checks below.
        var name = "Mobile " + Guid.NewGuid().ToString("n")[..6];
        Ui.Find<TextBox>(dialog, "connection_label")!.Text = name;
        // Passing true closes the dialog as confirmed, the same way PlacesTests.ConfirmAsync does,
        // and this triggers the save.
        dialog.RequestClose(true);
        await Ui.Until(() => phone.Find<Control>("hours-card") is { } card && Ui.All<TextBlock>(card).Any(t => t.Text?.Contains(name) == true));
        // Read the label back from the cloud API for the signed-in owner at loc-main, so the check
        // covers the server as well as the card.
        var mine = await phone.Host.Api.MyConnectionsAsync(phone.Host.Connector.Account!.OwnerId, "loc-main");
        Assert.Contains(mine.List, c => c.Label == name);
    }

    [AvaloniaFact] // C19
    public async Task The_dnd_and_on_site_buttons_switch_at_the_cloud()
    {
        // OwnPhone keeps this device's keyring items apart, so the disconnect at the end cannot
        // sign out other phones in the run.
        using var own = new OwnPhone();
        await PlacesTests.HomeAsync(own.Window, "boris@garvora.test", "garvora-boris");
        await Ui.Until(() => Ui.Find<ToggleButton>(own.Window, "home.dnd") is { IsChecked: false });
        Ui.Find<ToggleButton>(own.Window, "home.dnd")!.IsChecked = true;
        var shell = PlacesTests.Shell(own.Window);
        // When the extension reports a DndControl, its On value decides. Otherwise the plain Dnd
        // flag does.
        await Ui.Until(() => (shell.Data.Extension?.DndControl?.On ?? shell.Data.Extension?.Dnd) == true);
        await Ui.Until(() => Ui.Find<ToggleButton>(own.Window, "home.dnd") is { IsChecked: true });
        // Stepping away pauses me at the cloud; coming back ends the pause.
        foreach (var away in new[] { true, false })
        {
            // First pass (away = true): wait until on-site is checked, uncheck it, then expect
            // Paused == true. Second pass: wait until it is unchecked, check it, then expect
            // Paused == false.
            await Ui.Until(() => Ui.Find<ToggleButton>(own.Window, "home.onSite") is { IsChecked: var on, IsEnabled: true } && on == away);
            Ui.Find<ToggleButton>(own.Window, "home.onSite")!.IsChecked = !away;
            await Ui.Until(() => shell.Data.Extension?.SelfPause?.Paused == away);
        }
        // The new device is taken off again: the cloud lets boris have three.
        await own.Host.Connector.DisconnectAsync(own.Host.Connector.Account!);
    }

    /// <summary>C9 and C14: the plan entry of the hours card opens my ring plan; Settings opens the outbox.</summary>
    [AvaloniaFact]
    public async Task The_ring_plan_and_the_outbox_open_from_home_and_settings()
    {
        using var phone = await PlacesTests.AtHomeAsync(new Phone());
        await Ui.Until(() => phone.Find<Button>("plan-entry") is not null);
        Ui.Click(phone.Find<Button>("plan-entry")!);
        await Ui.Until(() => phone.Find<Button>("myplan-save") is not null);
        var shell = PlacesTests.Shell(phone.Window);
        // Clear the pushed ring-plan page first, so Settings opens on a bare stack.
        shell.Pages.PopAll();
        shell.OpenSettings();
        await Ui.Until(() => phone.Find<Button>("settings_outbox") is not null);
        Ui.Click(phone.Find<Button>("settings_outbox")!);
        await Ui.Until(() => phone.Find<Control>("outbox_screen") is not null && phone.Find<Control>("outbox.empty") is not null);
        // The empty-outbox view matches the shell's data: no pending items are queued.
        Assert.Empty(shell.Data.Pending);
    }
}
