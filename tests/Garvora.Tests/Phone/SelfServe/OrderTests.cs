using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.Tests.Hosts;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.SelfServe;

/// <summary>O2: ordering a PBX for the demo's second place, against the stand-in's plain billing.</summary>
public class OrderTests
{
    static string Opened() => File.Exists(Host.Env("GARVORA_BROWSER_LOG")) ? File.ReadAllText(Host.Env("GARVORA_BROWSER_LOG")) : "";

    [AvaloniaFact] // O2
    public async Task An_order_waits_unpaid_until_billing_pays_it_and_then_offers_activation()
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        // Connect another place → Bistro Terrace's PBX entry → order details.
        await Ui.All<PhoneShell>(phone.Window).First().SwitchLocationAsync();
        await Ui.Until(() => phone.Find<Button>("connect-place-setup-loc-terrace") is { IsEnabled: true });
        Ui.Click(phone.Find<Button>("connect-place-setup-loc-terrace")!);
        await Ui.Until(() => phone.Window.OwnedWindows.Any(w => Ui.Find<Button>(w, "pm_hub_order") is not null));
        Ui.Click(phone.Window.OwnedWindows.Select(w => Ui.Find<Button>(w, "pm_hub_order")).First(b => b is not null)!);
        await Ui.Until(() => phone.Window.OwnedWindows.Any(w => w.GetType().Name == "OrderWindow"));
        var order = phone.Window.OwnedWindows.First(w => w.GetType().Name == "OrderWindow");
        T? Find<T>(string id) where T : Control => Ui.Find<T>(order, id);

        await Ui.Until(() => Find<Button>("order-quote-request") is { IsEnabled: true });
        Ui.Click(Find<Button>("order-quote-request")!);
        await Ui.Until(() => Find<CheckBox>("order-consent") is not null);
        Find<CheckBox>("order-consent")!.IsChecked = true;
        await Ui.Until(() => Find<Button>("order-confirm") is { IsEnabled: true });
        Ui.Click(Find<Button>("order-confirm")!);
        await Ui.Until(() => Find<Button>("order-top-up") is { IsEnabled: true });
        Ui.Click(Find<Button>("order-top-up")!);

        // The checkout opens in the browser; billing answers unpaid, so the order waits.
        string id = "";
        Assert.True(await Host.Until(() => (id = System.Text.RegularExpressions.Regex.Match(Opened(), @"/billing/checkout/(ord-[^\s/]+)").Groups[1].Value).Length > 0));
        await Task.Delay(1500);
        await Ui.Until(() => true);
        Assert.Null(Find<Button>("order-activate"));

        // Only the billing provider's own report pays it; the window then offers activation.
        await Cloud.StubAsync($"orders/{id}/paid");
        await Ui.Until(() => Find<Button>("order-activate") is not null, 20000);
        await Ui.Until(() => Ui.Texts(Find<Control>(PhoneUiElements.Id(PhoneUiElement.OrderHistory))).Contains(PhoneStrings.SsPaymentCredited));

        // Leave the place without a PBX for the other tests: cancel (refund) the paid order.
        Ui.Click(Find<Button>("order-cancel")!);
        await Ui.Until(() => TaskTests.V<GarvoraDialog>(order, null) is not null);
        TaskTests.V<GarvoraDialog>(order, null)!.RequestClose(true); // "Cancel order" confirmed
        await Ui.Until(() => Find<Control>("order-closed") is not null);
    }
}
