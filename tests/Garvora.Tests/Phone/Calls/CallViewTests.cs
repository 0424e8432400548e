/*
 * Drives the call screen of a connected outgoing call: mute, hold, minimize to the call bar and
 * back, hang up, the DTMF keypad and the speaker picker. TalkingAsync dials a number and returns
 * only once the engine's single call is connected and the hold button is enabled. Each test
 * therefore starts with controls it can tap.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>F1, F2, F3: the call screen of a talking call, its controls, the call bar and the keypad.</summary>
public class CallViewTests
{
    private static async Task<Phone> TalkingAsync(string number)
    {
        var phone = new Phone();
        await phone.ReadyAsync();
        await phone.DialAsync(number);
        // Both conditions must hold before returning: the call is connected and the hold button is
        // usable.
        await Ui.Until(() => phone.Host.Engine!.Calls.SingleOrDefault()?.State == VoipCallState.Connected && phone.Find<Button>("call_hold")!.IsEnabled);
        return phone;
    }

    [AvaloniaFact]
    public async Task Mute_hold_minimize_return_and_hang_up()
    {
        using var phone = await TalkingAsync("+4930555131");
        var engine = phone.Host.Engine!;
        phone.Tap("call_mic");
        await Ui.Until(() => engine.Calls[0].Muted);
        phone.Tap("call_hold");
        // Hold moves the engine call to LocalHold, and the screen shows the you-put-on-hold text.
        await Ui.Until(() => engine.Calls[0].State == VoipCallState.LocalHold);
        Assert.Contains(phone.Seen<TextBlock>(), t => t.Text == PhoneStrings.YouPutOnHold);

        phone.Tap("call_minimize");
        // Minimizing shows a visible call bar and removes the call screen's end button.
        await Ui.Until(() => phone.Window.GetVisualDescendants().OfType<CallBar>().Any(b => b.IsVisible) && phone.Find<Button>("call_end") is null);
        var bar = phone.Window.GetVisualDescendants().OfType<CallBar>().First(b => b.IsVisible);
        // Enter on the bar, as from the keyboard, reopens the full call screen.
        bar.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Ui.Until(() => phone.Find<Button>("call_end") is not null);

        phone.Tap("call_end");
        // Hanging up empties the engine and closes the call screen.
        await Ui.Until(() => engine.Calls.Count == 0 && phone.Find<Button>("call_end") is null);
    }

    [AvaloniaFact]
    public async Task The_keypad_sends_digits_and_shows_them()
    {
        using var phone = await TalkingAsync("+4930555132");
        phone.Tap("call_keypad");
        await Ui.Until(() => phone.Find<Button>("dtmf_1") is not null);
        foreach (var d in new[] { "1", "2", "#" }) phone.Tap("dtmf_" + d);
        // The keypad display shows the tapped digits in order, so 1, 2 and # read 12#.
        Assert.Contains(Ui.All<TextBlock>(phone.Find<Control>("call_dtmf")!), t => t.Text == "12#");
    }

    /// <summary>F4: the audio button lists the sound server's devices; the speaker picked is kept.</summary>
    [AvaloniaFact]
    public async Task The_audio_button_picks_the_speaker_from_the_sound_servers_devices()
    {
        using var phone = await TalkingAsync("+4930555133");
        phone.Tap("call_audio");
        // Waits for more than one device, then picks the last one.
        await Ui.Until(() => phone.Seen<ComboBox>("settings-speaker") is { ItemCount: > 1 });
        var box = phone.Seen<ComboBox>("settings-speaker")!;
        box.SelectedIndex = box.ItemCount - 1;
        var picked = (string?)((ComboBoxItem)box.SelectedItem!).Tag;
        Assert.NotNull(picked);
        // The pick is stored in the preferences as the selected item's Tag.
        Assert.Equal(picked, phone.Host.Prefs.AudioOutput);
    }
}
