/*
 * Dials from a freshly built phone and checks what the call engine and the screens do. It covers a
 * call connecting to the dialled number, a busy far end ending the call, and emergency numbers
 * showing a card with no call placed. It also checks one active call at a time, the other-ways
 * sheet, that suggestions do not carry across a sign-out, and switching the place a call goes out
 * from. Each test builds its own phone and waits on engine state or test ids.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>D1, D2, D3, D9: the dial screen places a call through the engine, with its emergency check and one-call rule.</summary>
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
        // The engine call's number is the dialled one, unchanged.
        Assert.Equal("+4930555111", phone.Host.Engine!.Calls[0].Number);
    }

    [AvaloniaFact]
    public async Task A_busy_far_end_ends_the_call()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync("+4930555110");
        await Ui.Until(() => phone.Host.Engine!.Recent.Any(c => c.Number == "+4930555110"));
        // No active call remains; the ended call is kept only in Recent.
        Assert.Empty(phone.Host.Engine!.Calls.Where(c => c.IsActive));
        // The busy far end's end code is kept on the ended call.
        Assert.Equal(486, phone.Host.Engine!.Recent.First(c => c.Number == "+4930555110").EndCode);
        // The screen returns to the dialler once the call ends.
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
        // The emergency card shows, and nothing reaches the engine.
        Assert.Empty(phone.Host.Engine!.Calls);
    }

    [AvaloniaFact]
    public async Task A_second_call_while_one_is_active_is_refused_with_a_note()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync("+4930555119");
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 1);
        // Dial runs synchronously here, so the refusal toast and the single call can be checked
        // straight after it.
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
        // Setting the input's text directly is enough to offer the other-ways button.
        phone.Find<TextBox>(input)!.Text = "+4930555191";
        await Ui.Until(() => phone.Find<Button>("dial_other_ways") is not null);
        phone.Tap("dial_other_ways");
        await Ui.Until(() => phone.Seen<Button>("way_connect") is not null);
        // The sheet names the typed number.
        Assert.Contains(Ui.All<TextBlock>(phone.Seen<Control>("call_ways_sheet")!), t => t.Text == "+4930555191");
    }

    [AvaloniaFact] // D1: the calls made here before a sign-out are not suggested to the next person
    public async Task The_calls_before_a_sign_out_are_not_suggested_to_the_next_person()
    {
        using var phone = new Phone();
        // Random.Next's upper bound is exclusive, so the suffix runs from 200 to 998.
        var number = "+4930555" + Random.Shared.Next(200, 999);
        await phone.ShellAsync("anna@garvora.test", "garvora-anna");
        // The earlier person places a call to that number before signing out.
        await Log.LogUi.LocalCallAsync(phone, number);
        await Ui.SignOutAsync(phone.Window);
        var shell = await phone.ShellAsync();
        shell.OpenTab(PhoneTab.Dial);
        // The suggestions show once the place's call log is read; this phone's own calls come first.
        await Ui.Until(() => Ui.All<Button>(phone.Window).Any(b => b.TestIdOf()?.StartsWith("dial_recent_") == true));
        // The earlier person's number must be missing from the next person's suggestions.
        Assert.Null(phone.Find<Button>("dial_recent_" + number));
    }

    [AvaloniaFact] // D3: with a number at two places, the dial screen offers the other one and switches the view to it
    public async Task The_dial_screen_switches_the_place_a_call_goes_out_from()
    {
        using var own = new Home.OwnPhone();
        // The sign-in and place steps wait up to 30 s each.
        await Ui.Until(() => Ui.Find<TextBox>(own.Window, "sign-in-email") is not null, 30000);
        Ui.SubmitSignIn(own.Window, "carla@garvora.test", "garvora-carla");
        await Ui.Until(() => Ui.Find<CheckBox>(own.Window, "connect-place-loc-deli-south") is { IsEnabled: true }, 30000);
        // Both places are ticked and connected at once.
        foreach (var place in new[] { "north", "south" }) Ui.Find<CheckBox>(own.Window, "connect-place-loc-deli-" + place)!.IsChecked = true;
        Ui.Click(Ui.Find<Button>(own.Window, "connect-places-go")!);
        // The engine must hold two places and a phone shell must be shown before dialling.
        await Ui.Until(() => own.Host.Engine?.Places.Count == 2 && Ui.All<PhoneShell>(own.Window).Any(), 30000);
        var from = own.Host.Connector.Account!.LocationId;
        // The other place is whichever of the two the account is not currently on.
        var other = from == "loc-deli-north" ? "loc-deli-south" : "loc-deli-north";
        Ui.All<PhoneShell>(own.Window).Single().OpenTab(Garvora.Phone.UiModel.PhoneTab.Dial);
        await Ui.Until(() => Ui.Find<Button>(own.Window, "dial_call_from") is not null);
        var menu = Ui.Find<Button>(own.Window, "dial_call_from")!.ContextMenu!;
        // The menu marks the place the account is on as checked.
        Assert.True(menu.Items.OfType<MenuItem>().Single(i => i.TestIdOf() == "dial_call_from_" + from).IsChecked);
        // Clicking the other place's item must switch the account's location and show the calls
        // view.
        menu.Items.OfType<MenuItem>().Single(i => i.TestIdOf() == "dial_call_from_" + other).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Ui.Until(() => own.Host.Connector.Account?.LocationId == other && Ui.All<CallsView>(own.Window).Any());
    }
}
