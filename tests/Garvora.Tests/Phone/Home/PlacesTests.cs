using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Phone;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Home;

/// <summary>B2, B4, B6-B9: the session across starts, this device's place, its loss and sign-out.</summary>
public class PlacesTests
{
    /// <summary>Signs in on the sign-in screen (unless a session came back from the keyring) and waits for the home screen.</summary>
    internal static async Task HomeAsync(PhoneWindow w, string email = "demo@garvora.test", string password = "garvora-demo")
    {
        await Ui.Until(() => Ui.Find<TextBox>(w, "sign-in-email") is not null || Ui.Find<Control>(w, "location_switcher") is not null, 30000);
        if (Ui.Find<TextBox>(w, "sign-in-email") is not null) Ui.SubmitSignIn(w, email, password);
        // The only allowed place is connected by itself, or (when it is not) ticked for the user's "Connect".
        await Ui.Until(() => Ui.Find<Control>(w, "location_switcher") is not null || Ui.Find<Button>(w, "connect-places-go") is { IsEnabled: true }, 30000);
        if (Ui.Find<Button>(w, "connect-places-go") is { IsEnabled: true } go) Ui.Click(go);
        await Ui.Until(() => Ui.Find<Control>(w, "location_switcher") is not null, 30000);
    }

    internal static async Task<Phone> AtHomeAsync(Phone phone)
    {
        await HomeAsync(phone.Window);
        return phone;
    }

    internal static PhoneShell Shell(Window w) => Ui.All<PhoneShell>(w).Single();

    /// <summary>The open dialogs (they sit in the window's overlay layer).</summary>
    internal static List<GarvoraDialog> Dialogs(Window w) => w.GetVisualDescendants().OfType<GarvoraDialog>().ToList();

    private static async Task ConfirmAsync(Window w)
    {
        await Ui.Until(() => Dialogs(w).Count > 0);
        Dialogs(w)[^1].RequestClose(true);
    }

    [AvaloniaFact]
    public async Task Signing_in_connects_the_demo_place_and_shows_it_on_home()
    {
        using var phone = await AtHomeAsync(new Phone());
        Assert.Equal("loc-main", phone.Host.Connector.Account?.LocationId);
        Assert.Contains(Ui.All<TextBlock>(phone.Find<Button>("location_switcher")!), t => t.Text == "Bistro Main Street");
    }

    [AvaloniaFact]
    public async Task The_next_start_restores_the_session_and_the_place()
    {
        var first = await AtHomeAsync(new Phone());
        first.Window.Exit();
        first.Host.Dispose();
        using var second = new Phone(first.Data);
        await Ui.Until(() => second.Find<Control>("location_switcher") is not null);
        Assert.Null(second.Find<Control>("sign-in"));
        Assert.Equal("loc-main", second.Host.Connector.Account?.LocationId);
    }

    [AvaloniaFact]
    public async Task Connect_at_another_place_lists_the_places_and_goes_back()
    {
        using var phone = await AtHomeAsync(new Phone());
        await Shell(phone.Window).SwitchLocationAsync();
        await Ui.Until(() => phone.Find<CheckBox>("connect-place-loc-main") is not null);
        Assert.False(phone.Find<CheckBox>("connect-place-loc-main")!.IsEnabled);
        Assert.NotNull(phone.Find<CheckBox>("connect-place-loc-terrace"));
        Ui.Click(phone.Find<Button>("connect-back")!);
        await Ui.Until(() => phone.Find<Control>("location_switcher") is not null);
    }

    [AvaloniaFact]
    public async Task Disconnecting_this_device_returns_to_the_connect_screen()
    {
        using var own = new OwnPhone();
        await HomeAsync(own.Window, "boris@garvora.test", "garvora-boris");
        _ = Shell(own.Window).DisconnectThisAsync();
        await ConfirmAsync(own.Window);
        await Ui.Until(() => own.Host.Connector.Account is null && Ui.All<ConnectView>(own.Window).Any());
        Assert.Null(Ui.Find<Control>(own.Window, "location_switcher"));
    }

    /// <summary>B8: the cloud revoked this device at its place; the line stays, marked, and a dialog over the shell says why.</summary>
    [AvaloniaFact]
    public async Task A_revoked_device_is_told_as_a_lost_place()
    {
        using var own = new OwnPhone();
        await HomeAsync(own.Window, "boris@garvora.test", "garvora-boris");
        await Cloud.StubAsync("place-lost", new { location = "loc-main", reason = "deviceRevoked", email = "boris@garvora.test", device = own.Host.Connector.DeviceId });
        await own.Host.Connector.VerifyAsync();
        GarvoraDialog? Told() => Dialogs(own.Window).FirstOrDefault(d => d.Title?.Contains("Bistro Main Street") == true);
        await Ui.Until(() => Told() is not null);
        Assert.Equal(PhoneStrings.BrdPlaceLostDeviceRevoked, Ui.Find<TextBlock>(Told()!, "place_lost_reason")?.Text);
        Assert.True(own.Host.Connector.Lines.Single().Revoked);
        // The cloud counts a revoked device in boris's three: it is taken off, so the next boris device connects.
        await own.Host.Connector.DisconnectAsync(own.Host.Connector.Lines.Single());
    }

    /// <summary>B8: the cloud took boris off the place's staff (his device status answers 403): the connect screen says why.</summary>
    [AvaloniaFact]
    public async Task A_removed_staff_member_is_told_as_a_lost_place()
    {
        try
        {
            using var own = new OwnPhone();
            await HomeAsync(own.Window, "boris@garvora.test", "garvora-boris");
            await Cloud.StubAsync("place-lost", new { location = "loc-main", reason = "staffRemoved", email = "boris@garvora.test", device = own.Host.Connector.DeviceId });
            await own.Host.Connector.VerifyAsync();
            await Ui.Until(() => Ui.Find<TextBlock>(own.Window, "place_lost_reason")?.Text == PhoneStrings.BrdPlaceLostStaffRemoved);
            Assert.Empty(own.Host.Connector.Lines);
        }
        finally
        {
            // The run's one cloud keeps boris as staff for the tests after this one (his extension 103 is op-3),
            // once this phone is gone (its connect screen would connect him again).
            using var back = new HttpRequestMessage(HttpMethod.Post, Cloud.Root + "/v1/pbx/ops/staff.update?location=loc-main") { Content = JsonContent.Create(new { id = "op-3", staffSub = "u-boris" }) };
            back.Headers.Authorization = new("Bearer", await Cloud.TokenAsync("demo@garvora.test", "garvora-demo"));
            (await Cloud.Http.SendAsync(back)).EnsureSuccessStatusCode();
        }
    }

    [AvaloniaFact]
    public async Task Signing_out_ends_the_session_and_shows_sign_in()
    {
        using var own = new OwnPhone();
        await HomeAsync(own.Window, "anna@garvora.test", "garvora-anna");
        Shell(own.Window).OpenSettings();
        await Ui.Until(() => Ui.Find<Button>(own.Window, "sign_out") is not null);
        Ui.Click(Ui.Find<Button>(own.Window, "sign_out")!);
        await ConfirmAsync(own.Window);
        await Ui.Until(() => Ui.Find<Control>(own.Window, "sign-in") is not null);
        Assert.False(await own.Host.Auth.Sessions.IsSignedInAsync());
    }
}
