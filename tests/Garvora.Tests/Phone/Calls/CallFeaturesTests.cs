/*
 * Checks two actions from the More menu of an answered PBX call. Recording shows a legal explainer
 * first, then waits for the other side's consent before its indicator and stop button appear.
 * Adding a participant dials a typed number, holds the first call and connects the new one.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>F7, F8: from More on a PBX call - record after the legal explainer, add a participant.</summary>
[Collection("calls-ring")]
public class CallFeaturesTests
{
    [AvaloniaFact]
    public async Task Recording_starts_after_the_explainer_and_the_other_sides_consent()
    {
        using var phone = await CallSteps.AnsweredAsync();
        await phone.MoreAsync("ui-call-record");
        await Ui.Until(() => phone.Seen<Button>("record-begin") is not null);
        // The explainer sheet must carry the expected legal text before recording can begin.
        Assert.Contains(Ui.All<TextBlock>(phone.Seen<Control>("record-sheet")!), t => t.Text!.Contains("Deutschland"));
        Ui.Click(phone.Seen<Button>("record-begin")!);
        // Starting the recording first shows the wait-for-consent toast; the indicator and stop
        // button come only after it.
        await Ui.Until(() => phone.Toasts().Contains(PhoneStrings.Table.Format("RecordConsentWait")));
        await Ui.Until(() => phone.Find<Control>("record-indicator") is not null && phone.Find<Button>("record-stop") is not null);
    }

    [AvaloniaFact]
    public async Task Add_participant_holds_the_caller_and_calls_the_new_one()
    {
        using var phone = await CallSteps.AnsweredAsync();
        await phone.MoreAsync("ui-call-add-participant");
        await Ui.Until(() => phone.Seen<Button>("transfer_dial_number") is not null);
        Ui.Click(phone.Seen<Button>("transfer_dial_number")!);
        await Ui.Until(() => phone.Seen<TextBox>("transfer_number") is not null);
        // The number is typed straight into the transfer sheet's box and then picked.
        phone.Seen<TextBox>("transfer_number")!.Text = "+4930555171";
        Ui.Click(phone.Seen<Button>("transfer_number_pick")!);
        // Success needs two calls in the engine, one held locally and the new number connected.
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 2 && phone.Host.Engine!.Calls.Any(c => c.HeldLocal)
            && phone.Host.Engine!.Calls.Any(c => c.Number == "+4930555171" && c.State == VoipCallState.Connected));
    }
}
