/*
 * Exercises incoming calls end to end in a headless Avalonia window. Each test builds a Phone,
 * waits for ReadyAsync and has the PBX ring it through RingAsync. It then polls with Ui.Until
 * until the call screen, reached by element ids through Find, Seen and Tap, and the engine's Calls
 * and Recent lists reach the expected state. A test passes only when screen and engine agree. The
 * shared collection keeps these tests from ringing the device at the same time.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>E1, E3: a call the PBX rings on this device; answer, decline, and the far end hanging up a held call.</summary>
[Collection("calls-ring")] // rings share the one device of the run: one ringing test at a time
public class IncomingTests
{
    [AvaloniaFact]
    public async Task A_ringing_call_shows_the_caller_and_answers()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.RingAsync(name: "Eva Gast");
        await Ui.Until(() => phone.Find<Button>("call_answer") is not null);
        Assert.Contains(phone.Seen<TextBlock>(), t => t.Text?.Contains("Eva Gast") == true);
        phone.Tap("call_answer");
        // Answering is proven on the engine rather than on the button: SingleOrDefault yields
        // null, so the wait goes on, while no call or more than one call is listed.
        await Ui.Until(() => phone.Host.Engine!.Calls.SingleOrDefault()?.State == VoipCallState.Connected);
    }

    [AvaloniaFact]
    public async Task Declining_ends_the_ringing_call()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.RingAsync();
        await Ui.Until(() => phone.Find<Button>("call_decline") is not null);
        phone.Tap("call_decline");
        // Waits for both the engine's empty call list and the decline button's removal, so the
        // test fails if either the call or its screen lingers.
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0 && phone.Find<Button>("call_decline") is null);
    }

    [AvaloniaFact]
    public async Task A_held_call_the_far_end_hangs_up_closes_the_call_view()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        // The value RingAsync returns identifies this call at the PBX and is used below to make
        // the far end hang up.
        var pbxCall = await phone.RingAsync();
        await Ui.Until(() => phone.Find<Button>("call_answer") is not null);
        phone.Tap("call_answer");
        await Ui.Until(() => phone.Find<Button>("call_hold")?.IsEnabled == true);
        phone.Tap("call_hold");
        // Hold must show on the engine before the hangup is stubbed, so the far end ends a call
        // that is really held.
        await Ui.Until(() => phone.Host.Engine!.Calls[0].HeldLocal);
        await Cloud.StubAsync("hangup", new { callId = pbxCall });
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0 && phone.Find<Button>("call_end") is null);
        // Recent[0] is read as the newest entry; an end reason of BYE, the SIP hangup request,
        // shows the far end ended the call.
        Assert.Equal("BYE", phone.Host.Engine!.Recent[0].EndReason);
    }

    [AvaloniaTheory]
    [InlineData(0)]
    [InlineData(1)]
    public async Task Auto_answer_picks_the_call_up_after_its_delay(int delaySec)
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        // AutoAnswer lives on shared prefs, so the finally below puts back a default setting for
        // the tests that follow.
        phone.Host.Prefs.AutoAnswer = new Garvora.Phone.Calls.AutoAnswerSettings(Garvora.Phone.Calls.AutoAnswerMode.All, delaySec);
        try
        {
            await phone.RingAsync();
            var rang = DateTime.UtcNow;
            await Ui.Until(() => phone.Host.Engine!.Calls.SingleOrDefault()?.State == VoipCallState.Connected);
            // The window allows 0.2 s early and 3 s late: with delaySec 1 the answer must land
            // between 0.8 s and 4 s after RingAsync returned, and with delaySec 0 it may come at
            // once.
            Assert.InRange((DateTime.UtcNow - rang).TotalSeconds, delaySec - 0.2, delaySec + 3);
            await Ui.Until(() => phone.Find<Control>("call-auto-answered") is not null);
        }
        finally { phone.Host.Prefs.AutoAnswer = new(); }
    }

    /// <summary>E4: the caller dossier of a ringing call names the caller's card from the place's CRM.</summary>
    [AvaloniaFact]
    public async Task The_dossier_of_a_known_caller_shows_the_card()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.RingAsync("+4930555111", name: null);
        var dossier = Garvora.Phone.UiModel.PhoneUiElements.Id(Garvora.Phone.UiModel.PhoneUiElement.IncomingDossierNow);
        await Ui.Until(() => phone.Find<Control>(dossier) is not null
            && phone.Seen<TextBlock>().Any(t => t.Text?.Contains("Müller GmbH") == true));
    }
}
