using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Log;

/// <summary>I5, I6: saving a dialled number as a contact, and "Open in" a messenger.</summary>
public class SaveContactTests
{
    /// <summary>I5: a number typed on the dial pad is saved as a contact; its number card then carries the name.</summary>
    [AvaloniaFact]
    public async Task A_dialled_number_is_saved_as_a_contact()
    {
        using var phone = new Phone();
        var shell = await LogUi.ShellAsync(phone, PhoneTab.Dial);
        var number = "+4930" + Random.Shared.Next(1_000_000, 9_999_999);
        var name = "Guest " + Guid.NewGuid().ToString("N")[..6];
        await LogUi.Until(phone, () => Ui.All<DialView>(phone.Window).Any(d => d.GetVisualDescendants().OfType<TextBox>().Any()));
        Ui.All<DialView>(phone.Window).First().GetVisualDescendants().OfType<TextBox>().First().Text = number;
        await LogUi.ClickWhenShown(phone, "save-contact");
        await LogUi.Until(phone, () => LogUi.Find<TextBox>(phone, "save_contact_name") is not null);
        LogUi.Find<TextBox>(phone, "save_contact_name")!.Text = name;
        await LogUi.ClickWhenShown(phone, "save_contact_save");
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "save_contact_name") is null);
        shell.OpenNumberCard(number, "", "");
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "number_card_caller") is not null);
        Assert.True(LogUi.Shows(phone, name));
    }
}

/// <summary>I6: "Open in" a messenger from a call-log row hands the messenger's link to the desktop.</summary>
public class OpenInTests
{
    [AvaloniaFact]
    public async Task Open_in_whatsapp_hands_its_link_to_the_browser()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Calls);
        await LogUi.RowAsync(phone, "pbx_pbx-seed-3");
        var openIn = LogUi.Find<Button>(phone, "pbx_pbx-seed-3")!.ContextMenu!.Items.OfType<MenuItem>().First(m => m.TestIdOf() == "row_action_open_in");
        openIn.Items.OfType<MenuItem>().First(m => m.TestIdOf() == "open_in_whatsapp").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        var log = Environment.GetEnvironmentVariable("GARVORA_BROWSER_LOG")!;
        await LogUi.Until(phone, () => File.Exists(log) && File.ReadAllText(log).Contains("wa.me/4930777888"));
    }
}

/// <summary>I4: with "open the client card on answer" on, answering a CRM client's call opens their card in the browser.</summary>
public class OpenClientTests
{
    [AvaloniaFact]
    public async Task Answering_a_clients_call_opens_the_client_card()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone);
        await LogUi.Until(phone, () => phone.Host.Engine?.Line.Registered == true, 30000);
        phone.Host.Prefs.OpenClientOnAnswer = true;
        await Cloud.StubAsync("ring", new { to = phone.Host.Connector.Account!.ConnectionId, from = "+4930555111" });
        await LogUi.ClickWhenShown(phone, "call_answer");
        var log = Environment.GetEnvironmentVariable("GARVORA_BROWSER_LOG")!;
        await LogUi.Until(phone, () => File.Exists(log) && File.ReadAllText(log).Contains("/clients/cp-1"));
        phone.Host.Engine!.HangupAll();
    }
}
