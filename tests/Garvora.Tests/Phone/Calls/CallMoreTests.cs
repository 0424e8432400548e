using Garvora.UI.Controls;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Garvora.Phone.UiModel;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>F10, F11: the More menu's technical details and the call-quality badge of a talking call.</summary>
public class CallMoreTests
{
    [AvaloniaFact]
    public async Task Tech_details_show_the_codec_and_round_trip_of_the_call()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync("+4930555161");
        await Ui.Until(() => phone.Host.Engine!.Calls.SingleOrDefault()?.State == VoipCallState.Connected && phone.Find<Button>("call_more") is not null);
        // F11: the badge names the measured tier of the clean stand-in path (40 ms, no loss).
        await Ui.Until(() => Ui.All<TextBlock>(phone.Find<Control>("call-quality-badge")!).Any(t => t.Text?.StartsWith(
            Garvora.Phone.Strings.PhoneStrings.Table.Get("LaLevelExcellent")) == true || t.Text?.StartsWith(Garvora.Phone.Strings.PhoneStrings.Table.Get("LaLevelGood")) == true));
        phone.Tap("call_more");
        await Ui.Until(() => phone.Menus().Any());
        var tech = phone.Menus().SelectMany(m => m.Items.OfType<MenuItem>()).First(i => i.TestIdOf() == "call_tech");
        tech.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Ui.Until(() => phone.Seen<TextBlock>(PhoneUiElements.Id(PhoneUiElement.TechDetails)) is not null);
        var text = phone.Seen<TextBlock>(PhoneUiElements.Id(PhoneUiElement.TechDetails))!.Text!;
        Assert.Contains("codec: opus", text);
        Assert.Contains("RTT: 40 ms", text);
    }

    /// <summary>F7-F13: the call screen is drawn anew while More's menu is open (here by the reading of the
    /// user's number the shell does every minute); the menu stays open.</summary>
    [AvaloniaFact]
    public async Task More_menu_stays_open_when_the_call_screen_is_drawn_again()
    {
        using var phone = await CallSteps.AnsweredAsync();
        var more = phone.Find<Button>("call_more");
        phone.Tap("call_more");
        await Ui.Until(() => phone.Menus().Any());
        await phone.Shell()!.Data.RefreshExtensionAsync();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.NotSame(more, phone.Find<Button>("call_more"));
        Assert.Single(phone.Menus());
    }
}
