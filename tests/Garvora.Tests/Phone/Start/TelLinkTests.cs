using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Start;

/// <summary>
/// Q4, Q9: a tel:/phone: link handed to the window (second launch, notification click) opens the dial screen;
/// Q8: settings tell who opens tel: links.
/// </summary>
public class TelLinkTests
{
    [AvaloniaTheory]
    [InlineData("tel:+49 30 123456", "+4930123456", false)]
    [InlineData("phone://0301234", "0301234", true)] // came before sign-in: waits for the shell
    [InlineData("tel:", "", false)] // no number: the dial screen opens empty and says why
    [InlineData("tel:abc", "", true)]
    public async Task A_call_link_opens_the_dial_screen(string link, string shown, bool beforeSignIn)
    {
        using var phone = new Phone();
        if (beforeSignIn) phone.Window.Activate([link]);
        await phone.ShellAsync();
        if (!beforeSignIn) phone.Window.Activate([link]);

        var input = PhoneUiElements.Id(PhoneUiElement.Input);
        await Ui.Until(() => phone.Find<TextBox>(input) is { IsEffectivelyVisible: true });
        Assert.Equal(shown, phone.Find<TextBox>(input)!.Text ?? "");
        var toasts = phone.Window.GetVisualDescendants().OfType<Control>().Where(c => c.TestIdOf() == "toast").Select(AutomationProperties.GetName);
        Assert.Equal(shown.Length == 0, toasts.Contains(PhoneStrings.TelLinkNoNumber));
    }

    [AvaloniaFact] // Q8: the run's home names no tel: handler, so the system asks; Home hints at it until dismissed
    public async Task Home_and_settings_tell_who_opens_tel_links()
    {
        using var phone = new Phone();
        await phone.ShellAsync();
        await Ui.Until(() => phone.Find<Button>("tel-links-hint-dismiss") is not null);
        Ui.Click(phone.Find<Button>("tel-links-hint-dismiss")!);
        await Ui.Until(() => phone.Find<Control>("tel-links-hint") is null);
        await Ui.Until(() => phone.Find<Button>("header_settings") is not null);
        Ui.Click(phone.Find<Button>("header_settings")!);
        await Ui.Until(() => phone.Find<TextBlock>("tel-links-state") is not null);
        Assert.Equal(PhoneStrings.TelLinksAsk, phone.Find<TextBlock>("tel-links-state")!.Text);
    }
}
