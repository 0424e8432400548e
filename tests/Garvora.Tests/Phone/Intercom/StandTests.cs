using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Garvora.Core.Support;
using Garvora.Phone;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Platform.Linux.Desktop;
using Garvora.Tests.Phone.Start;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Intercom;

/// <summary>J6, J7: this computer as a translation stand, its service menu, PIN lock and exit guard.</summary>
[Collection("calls-ring")] // while this computer is a stand, a call's intercom leg goes to the stand (F12)
public class StandTests
{
    private static Window? Stand() =>
        (Window?)typeof(IntercomKioskWindow).GetProperty("Current", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    /// <summary>Home's intercom row, then the hub's "place a stand" button.</summary>
    internal static async Task<Window> OpenStandAsync(Phone phone)
    {
        await IcomUi.HubAsync(phone);
        await Ui.Until(() => phone.Find<Button>("icom-place-stand") is not null);
        Ui.Click(phone.Find<Button>("icom-place-stand")!);
        await Ui.Until(() => Stand() is not null);
        return Stand()!;
    }

    private static void Pin(Window stand, string pin)
    {
        Ui.Find<PasswordBox>(stand, "icom-point-pin-field")!.Password = pin;
        Ui.Click(Ui.Find<Button>(stand, "icom-point-pin-submit")!);
    }

    [AvaloniaFact]
    public async Task The_stand_shows_a_pairing_code_and_a_free_row_that_goes_offline_when_it_closes()
    {
        using var phone = new Phone();
        var stand = await OpenStandAsync(phone);
        await Ui.Until(() => Ui.Find<TextBlock>(stand, "icom-point-code")?.Text?.Any(char.IsDigit) == true);
        int Free() => Ui.All<TextBlock>(phone.Window).Count(t => t.TestIdOf() == "icom-stand-state" && t.Text == "Listen");
        await phone.Host.Intercom!.LoadStandsAsync();
        await Ui.Until(() => Free() == 1);
        stand.Close();
        await Ui.Until(() => Stand() is null);
        await Task.Delay(300);
        await phone.Host.Intercom!.LoadStandsAsync();
        await Ui.Until(() => Free() == 0);
        Assert.Contains(Ui.All<TextBlock>(phone.Window), t => t.TestIdOf() == "icom-stand-state" && t.Text!.StartsWith("No connection"));
        // The cloud keeps a closed stand, and a call's intercom leg would go to it: opened again, it is left once its line
        // is up (it shows a code), as a leave sent before that reaches nobody.
        Ui.Click(phone.Find<Button>("icom-place-stand")!);
        await Ui.Until(() => Stand() is { } again && Ui.Find<TextBlock>(again, "icom-point-code")?.Text?.Any(char.IsDigit) == true);
        await LeaveAsync(Stand()!);
    }

    [AvaloniaFact]
    public async Task A_locked_stand_refuses_a_wrong_pin_and_holds_the_exit_until_the_right_one()
    {
        using var phone = new Phone();
        var stand = await OpenStandAsync(phone);
        try
        {
            stand.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await Ui.Until(() => Ui.Find<Button>(stand, "icom-point-service-lock") is not null);
            Ui.Click(Ui.Find<Button>(stand, "icom-point-service-lock")!);
            Pin(stand, "2468");
            Pin(stand, "1357");
            Assert.Equal("PINs don't match", Ui.Find<TextBlock>(stand, "icom-point-pin-error")?.Text?[..16]);
            Pin(stand, "2468");
            Pin(stand, "2468");
            Assert.Equal(WindowState.FullScreen, stand.WindowState);

            // Exit in the tray, which PhoneApp joins to the window's exit (the tray sits on a window of its own, which
            // it keeps from closing: the phone's closes when the test ends).
            using var desk = LinuxDesktopShell.Start(Program.Identity, [], NullCoreLog.Instance, out _, claim: false)!;
            DesktopPhone.AttachTray(desk, new Window(), phone.Window.Exit, []);
            ((INativeMenuItemExporterEventsImplBridge)TrayIcon.GetIcons(Application.Current!)!.Single().Menu!.Items
                .OfType<NativeMenuItem>().Single(i => i.Header == PhoneStrings.WinTrayExit)).RaiseClicked();
            await Ui.Until(() => Ui.Find<PasswordBox>(stand, "icom-point-pin-field") is not null);
            Pin(stand, "1111");
            Assert.Equal("Wrong PIN. 4 tries left.", Ui.Find<TextBlock>(stand, "icom-point-pin-error")?.Text);
            stand.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.Null(Ui.Find<PasswordBox>(stand, "icom-point-pin-field"));
            Assert.True(phone.Window.IsVisible);

            stand.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Pin(stand, "2468");
            Ui.Click(Ui.Find<Button>(stand, "icom-point-service-leave")!);
            Ui.Click(Ui.Find<Button>(stand, "icom-point-leave-yes")!);
            await Ui.Until(() => Stand() is null);
        }
        finally
        {
            Stand()?.Close();
        }
    }

    [AvaloniaFact]
    public async Task A_code_no_stand_shows_is_refused_and_the_shown_code_connects_the_staff_page()
    {
        using var phone = new Phone();
        var stand = await OpenStandAsync(phone);
        try
        {
            await Ui.Until(() => Ui.Find<TextBlock>(stand, "icom-point-code")?.Text?.Any(char.IsDigit) == true);
            var code = new string(Ui.Find<TextBlock>(stand, "icom-point-code")!.Text!.Where(char.IsDigit).ToArray());
            Ui.Click(phone.Find<Button>("icom-hub-more")!);
            await Ui.Until(() => phone.Find<Button>("icom-hub-by-code") is not null);
            Ui.Click(phone.Find<Button>("icom-hub-by-code")!);
            // A visitor's conversation this person still runs (another test's knock) opens instead: end it first.
            await Ui.Until(() => phone.Find<TextBox>("icom-staff-code") is not null || phone.Find<Button>("icom-staff-end") is not null);
            if (phone.Find<Button>("icom-staff-end") is { } end)
            {
                Ui.Click(end);
                await Ui.Until(() => phone.Find<Button>("icom-hub-by-code") is not null);
                Ui.Click(phone.Find<Button>("icom-hub-by-code")!);
            }
            await Ui.Until(() => phone.Find<TextBox>("icom-staff-code") is not null);

            phone.Find<TextBox>("icom-staff-code")!.Text = code == "000000" ? "999999" : "000000";
            Ui.Click(phone.Find<Button>("icom-staff-code-connect")!);
            await Ui.Until(() => phone.Find<TextBlock>("icom-staff-error")?.Text == "No stand shows this code. Check it and try again.");

            phone.Find<TextBox>("icom-staff-code")!.Text = code;
            Ui.Click(phone.Find<Button>("icom-staff-code-connect")!);
            await Ui.Until(() => phone.Find<TextBlock>("icom-staff-device")?.Text == Environment.MachineName);
            await Ui.Until(() => Ui.Find<Control>(stand, "icom-point-code") is null);
        }
        finally
        {
            // A paired stand shows no code to the next test.
            await LeaveAsync(stand);
        }
    }

    /// <summary>Leaves the stand from its service menu: the cloud forgets it.</summary>
    private static async Task LeaveAsync(Window stand)
    {
        stand.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await Ui.Until(() => Ui.Find<Button>(stand, "icom-point-service-leave") is not null);
        Ui.Click(Ui.Find<Button>(stand, "icom-point-service-leave")!);
        await Ui.Until(() => Ui.Find<Button>(stand, "icom-point-leave-yes") is not null);
        Ui.Click(Ui.Find<Button>(stand, "icom-point-leave-yes")!);
        await Ui.Until(() => Stand() is null);
    }
}
