/*
 * Builds the gesture settings screen from the stored gesture preferences. It has a swipe switch,
 * an auto/none choice for each left-swipe target, a full-swipe switch, and read-only notes about
 * incoming calls. Each control passes a changed copy of the settings record to Set. Set stores it
 * in the host prefs and queues Render, which rebuilds the whole body from the new values. Every
 * handler captures the snapshot read at render time, so the rebuild is what lets later changes
 * start from the stored values.
 */
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Avalonia.Collections;
using Avalonia.Controls;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// Wischgesten: Wischen an/aus, je Links-Wisch-Ziel "Auto" oder "Aus",
/// Voll-Wisch an/aus, dazu Hinweise zu eingehenden Anrufen.
/// </summary>
public sealed class GesturesPage : PhonePage
{
    public GesturesPage(PhoneHost host)
        : base(host, PhoneScreen.Gestures, PhoneUiElements.Id(PhoneUiElement.GesturesPage))
    {
    }

    protected override void Render()
    {
        // This snapshot is read once per render, and each handler builds its change from it with a
        // with-expression, so all other fields keep their current values.
        var g = Host.Prefs.Gestures;
        // The body is cleared first because Render runs again after every change and would
        // otherwise stack duplicate controls.
        Body.Children.Clear();
        Body.Children.Add(Kit.Caption(PhoneStrings.SaSwipeHint));

        Body.Children.Add(Kit.Group(null,
        [
            Kit.SwitchRow(PhoneStrings.SaSwipeEnabled, PhoneStrings.SaSwipeRightCall,
                g.SwipeEnabled, "sa_swipe_enabled",
                on => Set(g with { SwipeEnabled = on })),
        ], 12));

        var left = new StackPanel().TestId("sa_swipe_left");
        left.Children.Add(Kit.Label(PhoneStrings.SaSwipeLeft));
        Row(PhoneStrings.SaSwipeLeftCalls, g.LeftCalls, "sa_swipe_left_calls",
            v => g with { LeftCalls = v });
        Row(PhoneStrings.SaSwipeLeftContacts, g.LeftContacts, "sa_swipe_left_contacts",
            v => g with { LeftContacts = v });
        Row(PhoneStrings.SaSwipeLeftLamps, g.LeftLamps, "sa_swipe_left_lamps",
            v => g with { LeftLamps = v });
        Body.Children.Add(left);

        Body.Children.Add(Kit.Group(null,
        [
            Kit.SwitchRow(PhoneStrings.SaSwipeFull,
                g.SwipeFull ? null : PhoneStrings.SaSwipeFullOffHint,
                g.SwipeFull, "sa_swipe_full",
                on => Set(g with { SwipeFull = on }))
        ], 12));

        var incoming = new StackPanel().TestId("sa_incoming_info");
        incoming.Children.Add(Kit.Label(PhoneStrings.SaIncomingGesture));
        incoming.Children.Add(Kit.Caption(PhoneStrings.SaIncomingButtons));
        Body.Children.Add(incoming);

        // Appends a caption and a segmented control to the left panel, and apply turns the chosen
        // value into a new settings record.
        void Row(string title, string value, string id, System.Func<string, Garvora.Phone.LocalSip.GestureSettings> apply)
        {
            left.Children.Add(Kit.Caption(title, 8));
            left.Children.Add(Kit.Segmented<string>(
                ["auto", "none"], value,
                v => v == "none" ? PhoneStrings.SaSwipeLeftNone : PhoneStrings.SaSwipeLeftAuto,
                v => Set(apply(v)), group: id,
                testId: v => id + "_" + v));
        }
    }

    private void Set(Garvora.Phone.LocalSip.GestureSettings g)
    {
        Host.Prefs.Gestures = g;
        // Render runs later on the dispatcher, after the event handler that called Set has
        // returned.
        Dispatcher.BeginInvoke(Render);
    }
}
