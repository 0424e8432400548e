using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>D1, D2, D9: the dial screen places a call through the engine, with its emergency check and one-call rule.</summary>
public class DialTests
{
    [AvaloniaFact]
    public async Task Dialling_a_number_opens_the_call_view_and_the_far_end_answers()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync("+4930555111");
        await Ui.Until(() => phone.Find<Button>("call_end") is not null);
        await Ui.Until(() => phone.Host.Engine!.Calls.SingleOrDefault()?.State == VoipCallState.Connected);
        Assert.Equal("+4930555111", phone.Host.Engine!.Calls[0].Number);
    }

    [AvaloniaFact]
    public async Task A_busy_far_end_ends_the_call()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync("+4930555110");
        await Ui.Until(() => phone.Host.Engine!.Recent.Any(c => c.Number == "+4930555110"));
        Assert.Empty(phone.Host.Engine!.Calls.Where(c => c.IsActive));
        Assert.Equal(486, phone.Host.Engine!.Recent.First(c => c.Number == "+4930555110").EndCode);
        await Ui.Until(() => phone.Find<Button>("call_end") is null && phone.Find<Button>("dial_call") is not null);
    }

    [AvaloniaTheory]
    [InlineData("112")]
    [InlineData("911")]
    public async Task An_emergency_number_shows_the_emergency_card_and_places_no_call(string number)
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync(number);
        await Ui.Until(() => phone.Seen<Control>("tel-emergency") is not null);
        Assert.Empty(phone.Host.Engine!.Calls);
    }

    [AvaloniaFact]
    public async Task A_second_call_while_one_is_active_is_refused_with_a_note()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync("+4930555119");
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 1);
        phone.Shell()!.Dial("+4930555222");
        Assert.Contains(Garvora.Phone.Strings.PhoneStrings.EndCallFirst, phone.Toasts());
        Assert.Single(phone.Host.Engine!.Calls);
    }

    /// <summary>D6: the typed number's other ways to call, in a sheet that offers "call me first".</summary>
    [AvaloniaFact]
    public async Task Other_ways_to_call_offer_call_me_first_for_the_typed_number()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        phone.Shell()!.OpenTab(Garvora.Phone.UiModel.PhoneTab.Dial);
        var input = Garvora.Phone.UiModel.PhoneUiElements.Id(Garvora.Phone.UiModel.PhoneUiElement.Input);
        await Ui.Until(() => phone.Find<TextBox>(input) is not null);
        phone.Find<TextBox>(input)!.Text = "+4930555191";
        await Ui.Until(() => phone.Find<Button>("dial_other_ways") is not null);
        phone.Tap("dial_other_ways");
        await Ui.Until(() => phone.Seen<Button>("way_connect") is not null);
        Assert.Contains(Ui.All<TextBlock>(phone.Seen<Control>("call_ways_sheet")!), t => t.Text == "+4930555191");
    }
}
