/*
 * Billing in the PBX management window must open web Manage. The test waits for the button to be
 * enabled, remembers the browser log's length, clicks, and expects a ManageWebWindow plus the
 * Manage address in the log.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.UiModel;
using Garvora.Tests.Hosts;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.SelfServe;

/// <summary>O4: web Manage opened in the browser (xdg-open hands it to the recording $BROWSER of .ci/hosts).</summary>
public class ManageTests
{
    static string Opened() => File.Exists(Host.Env("GARVORA_BROWSER_LOG")) ? File.ReadAllText(Host.Env("GARVORA_BROWSER_LOG")) : "";

    [AvaloniaFact] // O4
    public async Task Billing_from_pbx_management_opens_web_manage_in_the_browser()
    {
        using var phone = new Phone();
        var pm = await BoardTests.OpenAsync(phone, "home-card-manage", "PbxManageWindow");
        var billing = PhoneUiElements.Id(PhoneUiElement.PmMoreBilling);
        await Ui.Until(() => Ui.Find<Button>(pm, billing) is { IsEnabled: true });
        var before = Opened().Length;
        Ui.Click(Ui.Find<Button>(pm, billing)!);
        await Ui.Until(() => phone.Window.OwnedWindows.Any(w => w.GetType().Name == "ManageWebWindow"));
        // Only text written after the click is searched. Math.Min keeps the start inside a log
        // that got shorter: before 120 and a length of 80 start the slice at 80.
        Assert.True(await Host.Until(() => Opened()[Math.Min(before, Opened().Length)..].Contains("https://admin.garvora.com/en/phone/manage")));
    }
}
