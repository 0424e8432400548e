/*
 * Drives a headless Avalonia phone through answered calls and its settings screens, checking what
 * the cloud adds to a call: recording, intercom, translation, coach, transcript, AI consent, cloud
 * line state and transfer favourites. Each test uses Cloud.StubAsync to ring calls, push coach
 * frames or set consent, then polls with Ui.Until until the window or its overlay shows the
 * result. CoachedAsync grants consent before it builds and answers the phone, and every test that
 * grants or withdraws consent resets it in a finally through ForgetConsentAsync, so that cloud
 * state does not carry into the next test. PushUntilAsync resends frames because the phone's
 * socket joins after the call starts. The class is in the "calls-ring" collection, so xUnit runs
 * it one test at a time with the other classes in that collection.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>F9, F12-F18, F20: what the cloud adds to a call: recording chip, intercom leg, translation, coach and transcript, AI consent, cloud line, transfer favourites.</summary>
[Collection("calls-ring")]
public class ActiveCallTests
{
    /// <summary>
    /// A control that cannot be found counts as hidden, so the waits for a chip to go away pass
    /// whether it is removed or only made invisible.
    /// </summary>
    private static bool Shown(Phone phone, string testId) => phone.Find<Control>(testId) is { IsVisible: true };

    [AvaloniaFact] // F9
    public async Task The_recording_chip_shows_while_the_call_is_recorded()
    {
        using var phone = await CallSteps.AnsweredAsync();
        var chip = PhoneUiElement.RecChip.Id();
        // The chip must be hidden before recording starts, so the later wait proves that the
        // record action showed it.
        Assert.False(Shown(phone, chip));
        await phone.MoreAsync("ui-call-record");
        // The record sheet opens in the overlay after the menu item is clicked, so it is looked up
        // with Seen and waited for.
        await Ui.Until(() => phone.Seen<Button>("record-begin") is not null);
        Ui.Click(phone.Seen<Button>("record-begin")!);
        await Ui.Until(() => Shown(phone, chip));
        // Tap finds its button with Find and throws InvalidOperationException when Find returns
        // null, so the stop button is waited for first.
        await Ui.Until(() => phone.Find<Button>("record-stop") is not null);
        phone.Tap("record-stop");
        await Ui.Until(() => !Shown(phone, chip));
    }

    [AvaloniaFact] // F12
    public async Task Intercom_from_the_call_joins_a_leg_and_hangs_the_call_up()
    {
        using var phone = await CallSteps.AnsweredAsync();
        await phone.MoreAsync(PhoneUiElement.IntercomMenu.Id());
        // The UI thread runs at once, as the program's does, while the talk's line opens: the cloud's first view may come after it.
        var open = Environment.TickCount64 + 30000;
        while (phone.Host.Talk!.Session is not { View.Connecting: false } && Environment.TickCount64 < open) Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        string? Text() => phone.Seen<TextBlock>("call-intercom-dialog-text")?.Text;
        // Any non-empty dialog text other than the connecting string means the dialog has moved
        // past the connection stage.
        await Ui.Until(() => Text() is { Length: > 0 } t && t != PhoneStrings.Table.Get("CtrIcConnecting"));
        // A talk (no stand of this computer's at the place yet) invites the place's colleagues: while nobody joined, the call stays up.
        var end = Environment.TickCount64 + 4000;
        // This wait is bounded at 4000 ms. It returns early only if the waiting text changes or
        // the call ends. In the expected case neither happens, so it returns once the 4 s are up,
        // and the two asserts check that the text still says waiting and that the one call is
        // still up.
        await Ui.Until(() => Text() != PhoneStrings.CtrIcCallTalkWaiting || phone.Host.Engine!.Calls.Count == 0 || Environment.TickCount64 > end);
        Assert.Equal(PhoneStrings.CtrIcCallTalkWaiting, Text());
        Assert.Single(phone.Host.Engine!.Calls);
        // Anna joins it.
        using var anna = await Intercom.IcomUi.AnnaJoinsAsync(phone.Host.Talk!.Session!.Room);
        // The call ends once someone joins the leg, so the engine's call list empties.
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
    }

    [AvaloniaFact] // F12
    public async Task Intercom_from_the_call_ends_the_wait_and_says_why_when_everyone_invited_declines()
    {
        using var phone = await CallSteps.AnsweredAsync();
        await phone.MoreAsync(PhoneUiElement.IntercomMenu.Id());
        string? Text() => phone.Seen<TextBlock>("call-intercom-dialog-text")?.Text;
        // The declines are sent only once the dialog says it is waiting, so they go to the room
        // that the call's talk has opened.
        await Ui.Until(() => Text() == PhoneStrings.CtrIcCallTalkWaiting);
        await Intercom.IcomUi.EveryoneDeclinesAsync(phone.Host.Talk!.Session!.Room);
        // The done button appears when the wait ends, and the dialog text then gives the reason.
        await Ui.Until(() => phone.Seen<Button>("call-intercom-done") is not null);
        Assert.Equal(PhoneStrings.CtrTkDeclined, Text());
    }

    [AvaloniaFact] // F13
    public async Task Translation_is_turned_on_from_the_sheet_and_off_again()
    {
        using var phone = await CallSteps.AnsweredAsync();
        var a = phone.Host.Connector.Account!;
        // My effective translation language comes from the cloud API for the account's owner and
        // location. It is resolved to a language entry, which the "my language" check below
        // compares by English or native name.
        var mine = CallTranslateLanguages.ByCode((await phone.Host.Api.MyTranslateLangAsync(a.OwnerId, a.LocationId)).Effective)!;
        await phone.MoreAsync("call.translate");
        // The language picker opens a second time.
        for (var i = 0; i < 2; i++)
        {
            // Each round waits for the button to be enabled again, because it is not clickable
            // until the picker has closed and the sheet is back.
            await Ui.Until(() => phone.Seen<Button>("translate-my-lang")?.IsEnabled == true);
            Ui.Click(phone.Seen<Button>("translate-my-lang")!);
            Ui.Click(phone.Seen<Button>("translate-picker-back")!);
        }
        await Ui.Until(() => phone.Seen<Button>("translate-button")?.IsEnabled == true);
        // "My language" starts as my translation language (F20).
        await Ui.Until(() => Ui.Texts(phone.Seen<Control>("translate-my-lang")) is var t && (t.Contains(mine.NameEn) || t.Contains(mine.SelfName)));
        // The per-minute price is shown on the sheet before translation is turned on.
        await Ui.Until(() => phone.Seen<TextBlock>().Any(t => t.Text == "$0.05 per minute"));
        Ui.Click(phone.Seen<Button>("translate-button")!);
        // The translate line appears only once translation is on, so its visibility marks the
        // switch.
        await Ui.Until(() => Shown(phone, "translate-line"));
        // The guest's language picked by hand, then the service's offer to switch it accepted: the switched one counts.
        await Ui.Until(() => phone.Seen<Button>("translate-guest-lang")?.IsEnabled == true);
        Ui.Click(phone.Seen<Button>("translate-guest-lang")!);
        Ui.Click(phone.Seen<Button>("translate-lang-fr")!);
        await Ui.Until(() => phone.Seen<Button>("translate-guest-lang")?.IsEnabled == true);
        var offer = new { id = "of-f13", kind = "switch", lang = "es", from = "fr" };
        // The frame reports translation on, with the guest set to French and an offer to switch
        // from French to Spanish. Its callRef is the PBX id of the one call; Single throws if the
        // engine holds more than one.
        await Cloud.StubAsync("coach", new { location = "loc-main", frame = new { type = "translate", callRef = phone.Host.Engine!.Calls.Single().PbxCallId, state = new { state = "on", mine = mine.Code, guest = "fr", offer } } });
        await Ui.Until(() => phone.Seen<Button>("translate-offer-yes")?.IsEnabled == true);
        Ui.Click(phone.Seen<Button>("translate-offer-yes")!);
        // The offer's button is gone and the translate button is enabled again only once accepting
        // the offer has been handled.
        await Ui.Until(() => phone.Seen<Button>("translate-offer-yes") is null && phone.Seen<Button>("translate-button")?.IsEnabled == true);
        Assert.Contains(CallTranslateLanguages.ByCode("es")!.NameEn, Ui.Texts(phone.Seen<Control>("translate-guest-lang")));
        Ui.Click(phone.Seen<Button>("translate-button")!);
        // A second click on the same button turns translation off, and the line hides.
        await Ui.Until(() => !Shown(phone, "translate-line"));
    }

    /// <summary>Pushes coach frames to the place's socket until <paramref name="shown"/> holds (the phone's socket joins a moment after the call starts).</summary>
    private static async Task PushUntilAsync(Func<bool> shown, params object[] frames)
    {
        // At most 15 rounds are run. Each round sends the frames and then waits up to 1000 ms. A
        // TimeoutException from that wait is swallowed so the next round can resend, which gives
        // about 15 s in all before the final assert fails.
        for (var i = 0; i < 15 && !shown(); i++)
        {
            // Several frames go in one push as the "frames" array, unlike the single "frame" that
            // the other stubs send.
            await Cloud.StubAsync("coach", new { location = "loc-main", frames });
            try { await Ui.Until(shown, 1000); } catch (TimeoutException) { }
        }
        Assert.True(shown());
    }

    /// <summary>A call answered by a person who already allowed the AI features; the consent is taken back after the test.</summary>
    private static async Task<(Phone, string)> CoachedAsync()
    {
        // Consent is granted in the cloud before the phone is created, so the new shell starts
        // with it already granted.
        await Cloud.StubAsync("ai-consent", new { email = "demo@garvora.test", state = "granted" });
        var phone = new Phone();
        await phone.ReadyAsync();
        var call = await phone.RingAsync();
        await Ui.Until(() => phone.Find<Button>("call_answer") is not null);
        phone.Tap("call_answer");
        // The caller gets back the PBX call id from RingAsync. The coach frames carry that id as
        // callId, so they match this call.
        await Ui.Until(() => phone.Host.Engine!.Calls.SingleOrDefault()?.State == VoipCallState.Connected);
        return (phone, call);
    }

    /// <summary>
    /// This sends the consent stub without a state. Tests await it in finally, after the phone is
    /// disposed, to undo a consent they granted or declined.
    /// </summary>
    internal static Task ForgetConsentAsync() => Cloud.StubAsync("ai-consent", new { email = "demo@garvora.test" });

    /// <summary>Presses a toggle as the keyboard does (a raised click event would not toggle it).</summary>
    private static void Press(Control c) => c.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });


    [AvaloniaFact] // F14
    public async Task The_coach_session_follows_the_answered_call_and_ends_with_it()
    {
        try
        {
            var (phone, _) = await CoachedAsync();
            // The phone is disposed when the try block ends, before the finally clears the
            // consent.
            using var _ = phone;
            var chip = PhoneLiveAssistToggles.Anchor(PhoneLiveAssistToggle.Transcript);
            await Ui.Until(() => Shown(phone, chip));
            phone.Tap("call_end");
            // Both conditions are needed: the call leaves the engine, and then the transcript chip
            // hides with it.
            await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0 && !Shown(phone, chip));
        }
        finally { await ForgetConsentAsync(); }
    }

    [AvaloniaFact] // F15; F14, F16: a call's assist starts clean (no frames from before it) and takes no other call's frames or work
    public async Task A_coach_tip_shows_in_the_call_and_takes_a_rating()
    {
        try
        {
            // This tip is pushed before the call exists. The DoesNotContain check further down
            // proves that the call's assist starts without frames from before it.
            await Cloud.StubAsync("coach", new { location = "loc-main", frame = new { type = "tip", id = "tip-f15-before", answer = "Before this call" } });
            var (phone, call) = await CoachedAsync();
            using var _ = phone;
            string Coach() => Ui.Texts(phone.Find<Control>(PhoneUiElement.CoachPanel.Id()));
            async Task OpenAsync()
            {
                await Ui.Until(() => phone.Find<Button>(PhoneUiElement.CoachPanel.Id()) is not null);
                phone.Tap(PhoneUiElement.CoachPanel.Id()); // the coach opens on demand (the panel's default)
            }
            await OpenAsync();
            // The tip carries this call's id, so it should show in this call's coach panel.
            await PushUntilAsync(() => Coach().Contains("Offer the terrace at 8 pm"),
                new { type = "tip", callId = call, id = "tip-f15", title = "Tonight", answer = "Offer the terrace at 8 pm" });
            phone.Tap("coach_up");
            await Ui.Until(() => Coach().Contains(PhoneStrings.ThanksFeedback));
            Assert.DoesNotContain("Before this call", Coach());
            // "Find a tip": the answer comes back off the UI thread.
            phone.Tap("coach_find_tip");
            phone.Find<TextBox>("coach_query")!.Text = "deposit";
            phone.Tap("coach_search");
            // The wait absorbs the delay of the answer, which arrives off the UI thread.
            await Ui.Until(() => Coach().Contains("Tables for more than eight"));
            string Work() => Ui.Texts(phone.Find<Control>("call_work"));
            phone.Tap("call_take_on");
            // The take-on button goes away once the claim is made.
            await Ui.Until(() => phone.Find<Button>("call_take_on") is null);
            // The claim's own work frame, heard after it, leaves the work this phone's (not "Dana Demo is already handling it").
            await PushUntilAsync(() => Coach().Contains("Note the allergy"), new { type = "tip", callId = call, id = "tip-f15-work", answer = "Note the allergy" });
            Assert.Contains(PhoneStrings.TakenOn, Work());
            phone.Tap("call_end");
            // A different caller number is used because RingAsync waits for an incoming call from
            // that number. With the first number it could match the call that just ended.
            var next = await phone.RingAsync("+4915112345679");
            await Ui.Until(() => phone.Find<Button>("call_answer") is not null);
            phone.Tap("call_answer");
            await OpenAsync();
            // The next call's work row (once the status names its call) is not the taken first call's.
            await Ui.Until(() => phone.Find<Control>("call_work") is not null);
            Assert.DoesNotContain(PhoneStrings.TakenOn, Work());
            // One push holds a tip for the new call and a late tip for the first call. Only the
            // new call's tip may show.
            await PushUntilAsync(() => Coach().Contains("Ask for the party size"),
                new { type = "tip", callId = next, id = "tip-f15-next", answer = "Ask for the party size" },
                new { type = "tip", callId = call, id = "tip-f15-late", answer = "Not this call" });
            // The first call's tip must not carry over into the second call's panel.
            Assert.DoesNotContain("Offer the terrace at 8 pm", Coach());
            Assert.DoesNotContain("Not this call", Coach());
        }
        finally { await ForgetConsentAsync(); }
    }

    [AvaloniaFact] // F16
    public async Task The_live_transcript_turned_on_in_the_call_shows_what_the_guest_says()
    {
        try
        {
            var (phone, call) = await CoachedAsync();
            using var _ = phone;
            var chip = PhoneLiveAssistToggles.Anchor(PhoneLiveAssistToggle.Transcript);
            await Ui.Until(() => Shown(phone, chip));
            // Pressing toggles the button, so it is pressed only when it is not already on.
            // Pressing an already checked chip would turn the transcript off.
            if (phone.Find<ToggleButton>(chip)!.IsChecked != true) Press(phone.Find<ToggleButton>(chip)!);
            await Ui.Until(() => Shown(phone, "call.liveTranscript"));
            // The check reads the Run inlines of the guest's transcript line, not its Text
            // property.
            await PushUntilAsync(() => phone.Find<TextBlock>("transcript-line-guest")?.Inlines?.OfType<Avalonia.Controls.Documents.Run>()
                    .Any(r => r.Text == "A table for four tonight?") == true,
                new { type = "transcript", callId = call, speaker = "guest", text = "A table for four tonight?" });
            // A checklist point the assistant sends reads in words.
            var coach = PhoneLiveAssistToggles.Anchor(PhoneLiveAssistToggle.Coach);
            if (phone.Find<ToggleButton>(coach)!.IsChecked != true) Press(phone.Find<ToggleButton>(coach)!);
            // The checklist frame sends only the item id "greet" and its done flag. The visible
            // words must come from the phone, not from the frame.
            await PushUntilAsync(() => Ui.Texts(phone.Find<Control>("checklist-item-greet")).Contains("Greet the caller"),
                new { type = "checklist", callId = call, topic = "general", items = new[] { new { id = "greet", done = true } } });
        }
        finally { await ForgetConsentAsync(); }
    }

    [AvaloniaFact] // F17
    public async Task Home_asks_for_ai_consent_and_the_settings_switch_takes_it_back()
    {
        // Consent is cleared first so that home asks for it.
        await ForgetConsentAsync();
        try
        {
            using var phone = new Phone();
            var shell = await phone.ShellAsync();
            await Ui.Until(() => phone.Seen<Button>("ai-consent-allow") is not null);
            Ui.Click(phone.Seen<Button>("ai-consent-allow")!);
            var consent = ContactsHub.Of(shell).Consent;
            await Ui.Until(() => consent.State == Garvora.Phone.Coach.AiConsentState.Granted);
            // The state file that "Allow" wrote reads back in the next shell (B1).
            Assert.Null(Record.Exception(() => new Garvora.Phone.Coach.AiConsentStore(() => null, () => false,
                Path.Combine(phone.Host.Layout.Root, "ai-consent.json"))));
            Ui.Click(phone.Find<Button>("header_settings")!);
            await Ui.Until(() => phone.Find<ToggleButton>("ai-consent-setting") is { IsChecked: true });
            // The switch is set directly rather than pressed, and the change alone must take the
            // consent back.
            phone.Find<ToggleButton>("ai-consent-setting")!.IsChecked = false;
            await Ui.Until(() => consent.State == Garvora.Phone.Coach.AiConsentState.Declined);
            // After a refresh the state is still Declined, so it holds beyond the local change.
            await consent.RefreshAsync();
            Assert.Equal(Garvora.Phone.Coach.AiConsentState.Declined, consent.State);
        }
        finally { await ForgetConsentAsync(); }
    }

    [AvaloniaFact] // F14/F17: the consent of a person signed out here starts no coach on the next person's call and is sent for nobody
    public async Task An_earlier_persons_consent_coaches_no_call_of_the_next_person_and_is_not_sent_for_them()
    {
        // Consent is granted for the account that will take the call, before the earlier person
        // signs in.
        await Cloud.StubAsync("ai-consent", new { email = "demo@garvora.test", state = "granted" });
        try
        {
            using var phone = new Phone();
            var earlier = ContactsHub.Of(await phone.ShellAsync("anna@garvora.test", "garvora-anna"));
            await Ui.SignOutAsync(phone.Window);
            // Anna's "Don't allow" that her shell could not send (she has signed out) waits in its store.
            earlier.Consent.Set(false);
            // ReadyAsync signs the default account in on the same phone, and its consent is taken
            // from this new shell.
            var consent = ContactsHub.Of(await phone.ReadyAsync()).Consent;
            await phone.RingAsync();
            await Ui.Until(() => phone.Find<Button>("call_answer") is not null);
            phone.Tap("call_answer");
            // Demo's own coach follows his call; then the cloud still has his own answer.
            await Ui.Until(() => Shown(phone, PhoneLiveAssistToggles.Anchor(PhoneLiveAssistToggle.Transcript)));
            // After the call, refreshing still gives Granted. This shows that the earlier person's
            // stored decline was not sent for this account.
            await consent.RefreshAsync();
            Assert.Equal(Garvora.Phone.Coach.AiConsentState.Granted, consent.State);
        }
        finally { await ForgetConsentAsync(); }
    }

    [AvaloniaFact] // F18
    public async Task Home_and_my_number_show_the_cloud_line_state()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        // The home element's text must equal the line title and the ready state joined by " · ".
        var ready = PhoneStrings.ClLineTitle + " · " + PhoneStrings.Table.Get("ClStateReady");
        await Ui.Until(() => Ui.Texts(phone.Find<Control>(PhoneUiElement.CloudLineHome.Id())) == ready);
        Ui.Click(phone.Find<Button>("header_settings")!);
        await Ui.Until(() => phone.Find<Button>("settings_my_number") is not null);
        phone.Tap("settings_my_number");
        // The my-number page shows the same ready state on its own.
        await Ui.Until(() => phone.Find<TextBlock>("cloud-line-state")?.Text == PhoneStrings.Table.Get("ClStateReady"));
    }

    [AvaloniaFact] // F20
    public async Task A_favourite_added_from_the_transfer_sheet_is_offered_there_and_removed_again()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync("+4930555181");
        // Transfer becomes usable only once the outgoing call allows it, so it is waited for.
        await Ui.Until(() => phone.Find<Button>("call_transfer")?.IsEnabled == true);
        phone.Tap("call_transfer");
        await Ui.Until(() => phone.Seen<Button>("xfav-configure") is not null);
        Ui.Click(phone.Seen<Button>("xfav-configure")!);
        await Ui.Until(() => phone.Seen<Button>("xfav-add")?.IsEnabled == true);
        Ui.Click(phone.Seen<Button>("xfav-add")!);
        await Ui.Until(() => phone.Seen<Button>("xfav-add-colleague") is not null);
        Ui.Click(phone.Seen<Button>("xfav-add-colleague")!);
        await Ui.Until(() => phone.Seen<Button>("xfav-pick-102")?.IsEnabled == true);
        Ui.Click(phone.Seen<Button>("xfav-pick-102")!);
        // The pick button turns disabled once extension 102 is chosen.
        await Ui.Until(() => phone.Seen<Button>("xfav-pick-102")?.IsEnabled == false);
        // Layout is updated so the dialog's Done button is in the visual tree. First throws if no
        // default button with the Done content is found.
        phone.Window.UpdateLayout();
        Ui.Click(phone.Window.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault && Equals(b.Content, PhoneStrings.Done)));
        // A remove button for ext:102 shows that the favourite is now in the list.
        await Ui.Until(() => phone.Seen<Button>("xfav-remove-ext:102") is not null);
        Ui.Click(phone.Seen<Button>("transfer_back")!);
        // Back on the transfer sheet, the favourite is offered as a target.
        await Ui.Until(() => phone.Seen<Button>("xfav-target-ext:102") is not null);
        Ui.Click(phone.Seen<Button>("xfav-configure")!);
        await Ui.Until(() => phone.Seen<Button>("xfav-remove-ext:102") is not null);
        Ui.Click(phone.Seen<Button>("xfav-remove-ext:102")!);
        // The remove button disappears when the favourite is gone.
        await Ui.Until(() => phone.Seen<Button>("xfav-remove-ext:102") is null);
    }

    [AvaloniaFact] // F17: consent taken back during a call is asked again from the call's chip
    public async Task Consent_taken_back_in_a_call_is_asked_again_from_its_chip()
    {
        try
        {
            var (phone, _) = await CoachedAsync();
            using var _ = phone;
            var chip = PhoneLiveAssistToggles.Anchor(PhoneLiveAssistToggle.Transcript);
            await Ui.Until(() => Shown(phone, chip));
            // Minimizing the call brings back the header, so settings can be opened while the call
            // goes on.
            phone.Tap("call_minimize");
            await Ui.Until(() => phone.Find<Button>("header_settings") is not null);
            Ui.Click(phone.Find<Button>("header_settings")!);
            await Ui.Until(() => phone.Find<ToggleButton>("ai-consent-setting") is { IsChecked: true });
            phone.Find<ToggleButton>("ai-consent-setting")!.IsChecked = false;
            Press(phone.Window.GetVisualDescendants().OfType<CallBar>().First(b => b.IsVisible)); // back to the call
            // Taking the consent back leaves the chip shown but turned off.
            await Ui.Until(() => Shown(phone, chip) && phone.Find<ToggleButton>(chip)!.IsChecked != true);
            Press(phone.Find<ToggleButton>(chip)!);
            // Pressing the chip while consent is withdrawn asks for consent again instead of
            // starting the transcript.
            await Ui.Until(() => phone.Seen<Button>("ai-consent-allow") is not null);
            Ui.Click(phone.Seen<Button>("ai-consent-allow")!);
            await Ui.Until(() => Shown(phone, "call.liveTranscript"));
        }
        finally { await ForgetConsentAsync(); }
    }

    [AvaloniaFact] // F20: "my translation language" is picked in the sound settings and back to the place's again
    public async Task My_translation_language_is_picked_and_set_back_to_the_places()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        Ui.Click(phone.Find<Button>("header_settings")!);
        await Ui.Until(() => phone.Find<Button>("settings_sound") is not null);
        phone.Tap("settings_sound");
        var row = PhoneUiElement.TranslateLangRow.Id();
        // Opens the language row, taps the given choice, then waits until the picker has closed
        // and the row is back.
        async Task PickAsync(string id)
        {
            await Ui.Until(() => phone.Find<Button>(row) is not null);
            phone.Tap(row);
            await Ui.Until(() => phone.Find<Button>(id) is not null);
            phone.Tap(id);
            await Ui.Until(() => phone.Find<Button>(id) is null && phone.Find<Button>(row) is not null);
        }
        // The row shows this phrase while the place's language applies. After French is picked the
        // row's text no longer contains it, and after the default is picked it contains it again.
        var asPlace = PhoneStrings.CtrSetLangAsLocation("");
        await PickAsync("translate-lang-fr");
        await Ui.Until(() => Ui.Texts(phone.Find<Button>(row)) is { Length: > 0 } t && !t.Contains(asPlace));
        await PickAsync("translate-lang-default");
        await Ui.Until(() => Ui.Texts(phone.Find<Button>(row)).Contains(asPlace));
    }
}
