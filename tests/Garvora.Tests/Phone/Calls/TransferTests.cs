/*
 * Tests the transfer sheet. TalkingAsync brings a phone to a connected call, either dialled out or
 * rung in on the cloud line and answered. PickAsync walks the sheet from an opener button to a
 * typed target number. Each test then does a blind transfer, a consult followed by a join, or a
 * deflect of a ringing call, and waits until the engine's call list shows the outcome.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Strings;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>F5, F6, E7: the transfer sheet hands a talking call over (blind or after a consult) and deflects a ringing one.</summary>
[Collection("calls-ring")]
public class TransferTests
{
    /// <summary>A talking call: dialled from here, or (<paramref name="cloudLine"/>) rung on the cloud line and answered.</summary>
    private static async Task<Phone> TalkingAsync(string number, bool cloudLine = false)
    {
        // The caller owns the returned phone and disposes it with using; nothing here disposes it.
        var phone = new Phone();
        await phone.ReadyAsync();
        if (cloudLine)
        {
            // The ring is sent to this account's connection id only once the cloud snapshot
            // reports ready.
            await Ui.Until(() => phone.Host.Engine!.CloudSnapshot?.Status == "ready");
            await Cloud.StubAsync("ring", new { to = phone.Host.Connector.Account!.ConnectionId, from = number, line = "cloud" });
            await Ui.Until(() => phone.Find<Button>("call_answer") is not null);
            phone.Tap("call_answer");
        }
        else await phone.DialAsync(number);
        // Both paths end on an enabled transfer button, the point every caller of this helper
        // starts from.
        await Ui.Until(() => phone.Find<Button>("call_transfer")?.IsEnabled == true);
        return phone;
    }

    /// <summary>Opens the sheet's typed-number screen and picks <paramref name="number"/>.</summary>
    private static async Task PickAsync(Phone phone, string opener, string number)
    {
        // The opener is call_transfer for a talking call or call_deflect for a ringing one; both
        // lead to the same typed-number steps.
        phone.Tap(opener);
        await Ui.Until(() => phone.Seen<Button>("transfer_dial_number") is not null);
        Ui.Click(phone.Seen<Button>("transfer_dial_number")!);
        await Ui.Until(() => phone.Seen<TextBox>("transfer_number") is not null);
        phone.Seen<TextBox>("transfer_number")!.Text = number;
        Ui.Click(phone.Seen<Button>("transfer_number_pick")!);
        await Ui.Until(() => phone.Seen<Button>("transfer_now") is not null);
    }

    [AvaloniaTheory]
    [InlineData("+4930555142", true)]
    [InlineData("+4930555140", false)]
    public async Task Transfer_now_hands_the_call_over_unless_the_pbx_refuses(string target, bool handedOver)
    {
        using var phone = await TalkingAsync("+4930555141");
        await PickAsync(phone, "call_transfer", target);
        Ui.Click(phone.Seen<Button>("transfer_now")!);
        Assert.Contains(PhoneStrings.Transferring("+4930555141"), phone.Toasts());
        // For a refused target (handedOver false) the wait below passes as soon as any call is
        // still active, which holds right after the click. The pause gives a wrongly accepted
        // transfer time to drop the call first. For the accepted target (handedOver true) the wait
        // runs until no call is active.
        await Task.Delay(400);
        await Ui.Until(() => phone.Host.Engine!.Calls.Any(c => c.IsActive) != handedOver);
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)] // the consult call goes out on the cloud line the caller came in on
    public async Task Talk_first_then_join_transfers_the_held_caller(bool cloudLine)
    {
        using var phone = await TalkingAsync("+4930555143", cloudLine);
        await PickAsync(phone, "call_transfer", "+4930555144");
        Ui.Click(phone.Seen<Button>("transfer_talk_first")!);
        // After talk-first the consult call is the single connected call and the original caller
        // is held locally; the join button is pressed only once it is enabled in that state.
        await Ui.Until(() => phone.Host.Engine!.Calls.Count(c => c.State == VoipCallState.Connected) == 1
            && phone.Host.Engine!.Calls.Any(c => c.HeldLocal) && phone.Find<Button>("consult_join")?.IsEnabled == true);
        phone.Tap("consult_join");
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
    }

    [AvaloniaFact]
    public async Task A_ringing_call_is_deflected_without_answering()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.RingAsync();
        await Ui.Until(() => phone.Find<Button>("call_deflect") is not null);
        await PickAsync(phone, "call_deflect", "+4930555145");
        Ui.Click(phone.Seen<Button>("transfer_now")!);
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
        // A null ConnectedAt on the newest entry shows the call left without ever being answered.
        Assert.Null(phone.Host.Engine!.Recent[0].ConnectedAt);
    }
}
