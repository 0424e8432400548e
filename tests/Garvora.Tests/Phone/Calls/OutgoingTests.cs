using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Calls;

/// <summary>D4, D5, D7, D10: the translation of outgoing calls, line readiness, "call me first", the default outgoing line.</summary>
public class OutgoingTests
{
    private static async Task TypeAsync(Phone phone, string number)
    {
        phone.Shell()!.OpenTab(PhoneTab.Dial);
        var input = PhoneUiElements.Id(PhoneUiElement.Input);
        await Ui.Until(() => phone.Find<TextBox>(input) is not null);
        phone.Find<TextBox>(input)!.Text = number;
    }

    /// <summary>D4: the translate button picks the language outgoing calls are translated into.</summary>
    [AvaloniaFact]
    public async Task The_translate_button_picks_the_language_of_outgoing_calls()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await TypeAsync(phone, "");
        var button = PhoneUiElements.Id(PhoneUiElement.DialTranslate);
        // The button is dimmed until the cloud says translation is available here.
        await Ui.Until(() => Ui.All<GarvoraIcon>(phone.Find<Button>(button)!).First().Opacity == 1);
        phone.Tap(button);
        await Ui.Until(() => phone.Seen<Button>("translate-lang-auto") is not null);
        Ui.Click(phone.Seen<Button>("translate-lang-auto")!);
        await Ui.Until(() => phone.Host.Prefs.TranslateDial(phone.Host.Sub!) == "auto");
        Assert.Equal(PhoneStrings.DtButtonOn(PhoneStrings.CtrAuto), Avalonia.Automation.AutomationProperties.GetName(phone.Find<Button>(button)!));
    }

    /// <summary>D5: with the line check on, the dial screen says the line is ready and offers the other ways for an outside number.</summary>
    [AvaloniaFact]
    public async Task The_dial_screen_tells_the_line_is_ready_and_offers_other_ways()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        phone.Host.SetView(phone.Host.View.SetToggle(PhoneUiElement.LineCheck, true));
        await TypeAsync(phone, "+4930555193");
        var ready = PhoneStrings.Table.Format("LrReady");
        await Ui.Until(() => phone.Find<Control>(PhoneUiElements.Id(PhoneUiElement.Conn)) is { IsVisible: true } c
            && Ui.All<StateBanner>(c).Any(b => b.Text == ready) && phone.Find<Button>("dial_other_ways") is not null);
        Assert.True(phone.Find<Button>("dial_call")!.IsEnabled);
    }

    /// <summary>D7: "call me first" from the ways sheet orders the connect from my mobile and follows it until the PBX calls the target.</summary>
    [AvaloniaFact]
    public async Task Call_me_first_rings_my_mobile_then_calls_the_number()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await TypeAsync(phone, "+4930555192");
        await Ui.Until(() => phone.Find<Button>("dial_other_ways") is not null);
        phone.Tap("dial_other_ways");
        await Ui.Until(() => phone.Seen<Button>("way_connect") is not null);
        Ui.Click(phone.Seen<Button>("way_connect")!);
        await Ui.Until(() => phone.Seen<Button>("connect_number_conn-mobile-dana") is not null);
        Ui.Click(phone.Seen<Button>("connect_number_conn-mobile-dana")!);
        string? Title() => phone.Seen<TextBlock>("connect_progress_title")?.Text;
        await Ui.Until(() => Title() == PhoneStrings.Table.Format("CbRingingYou", ("last4", "2233")));
        await Ui.Until(() => Title() == PhoneStrings.Table.Format("CbReady", ("number", "+4930555192")), 10000);
    }

    /// <summary>D10: the settings row changes the line my outgoing calls leave on (and back, for the next test).</summary>
    [AvaloniaFact]
    public async Task The_default_line_row_changes_the_outgoing_line()
    {
        using var phone = new Phone();
        var shell = await phone.ReadyAsync();
        shell.OpenSettings();
        async Task PickAsync(string via, string label)
        {
            await Ui.Until(() => phone.Find<Button>("default_line_change") is not null);
            phone.Tap("default_line_change");
            await Ui.Until(() => phone.Seen<Button>("line_" + via) is not null);
            Ui.Click(phone.Seen<Button>("line_" + via)!);
            await Ui.Until(() => Ui.All<TextBlock>(phone.Find<Button>("default_line_change")!).Any(t => t.Text == label));
        }
        await PickAsync("l-2", "Delivery");
        Assert.Contains(PhoneStrings.DefaultLineChanged("Delivery"), phone.Toasts());
        await PickAsync("l-1", "Main");
    }
}
