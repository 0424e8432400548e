using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Phone.Calls;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui.Ring;

/// <summary>
/// F0.9.87: the one-click "decline everything waiting" row in an INCOMING dialog —
/// shown only while the decline-all signal is offered for the call; a red-tinted
/// button whose single press declines every declinable call.
/// </summary>
internal static class DeclineAllRow
{
    public static Control? For(PhoneCallView call, Action declineAll)
    {
        if (!DeclineAllSignal.Offered(call)) return null;
        // Declared first so the click handler can refer to the button it belongs to.
        Button? button = null;
        button = Kit.Button(PhoneStrings.IncDeclineAll, false, PhoneUiElements.Id(PhoneUiElement.PhoneIncDeclineAll), () =>
        {
            // The first press disables the button, so repeated presses call declineAll only once.
            if (!button.IsEnabled) return;
            button.IsEnabled = false;
            declineAll();
        });
        button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        button.Margin = new Avalonia.Thickness(4, 8, 4, 0);
        button.Foreground = Kit.Red;
        button.BorderBrush = Kit.Red;
        ToolTip.SetTip(button, PhoneStrings.IncDeclineAllA11y);
        AutomationProperties.SetName(button, PhoneStrings.IncDeclineAllA11y);
        return button;
    }
}
