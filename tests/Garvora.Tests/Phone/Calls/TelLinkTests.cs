using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.UiModel;

namespace Garvora.Tests.Phone.Calls;

/// <summary>D8, D9: a tel: link handed to the running program fills the dial screen, an emergency one shows the card.</summary>
public class TelLinkTests
{
    [AvaloniaFact]
    public async Task A_tel_link_fills_the_dial_screen_without_calling()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        phone.Window.ShowFront(["tel:+49-30-555-181"]);
        var input = PhoneUiElements.Id(PhoneUiElement.Input);
        await Ui.Until(() => phone.Find<TextBox>(input)?.Text?.Replace(" ", "") is { Length: > 0 } t && t.Contains("30555181"));
        Assert.Empty(phone.Host.Engine!.Calls);
    }

    [AvaloniaFact]
    public async Task An_emergency_tel_link_shows_the_emergency_card()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        phone.Window.ShowFront(["tel:112"]);
        await Ui.Until(() => phone.Seen<Control>("tel-emergency") is not null);
        Assert.Empty(phone.Host.Engine!.Calls);
    }
}
