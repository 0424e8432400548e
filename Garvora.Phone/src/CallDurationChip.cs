using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Phone.Calllog;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// A compact call-duration chip for a call-log row. Its tooltip and accessible name come from
/// <c>PhoneStrings.LogDurationHint</c>.
/// </summary>
internal static class CallDurationChip
{
    /// <summary>The chip for a row, or <see langword="null"/> when there is no positive duration
    /// or no formatted text for it.</summary>
    public static Button? Of(int durationSec)
    {
        if (durationSec <= 0) return null;
        if (CallsRowMeta.Paren(CallsHub.Texts.Duration(durationSec)) is not { } face) return null;

        var hint = PhoneStrings.LogDurationHint;
        Button? chip = null;
        // The chip is declared before it is created so the click lambda can capture it. The lambda
        // runs only after the assignment.
        chip = Kit.TextButton("", PhoneUiElements.Id(PhoneUiElement.LogDuration), () => Show(chip!));

        chip.Content = Kit.Caption(face);
        chip.Padding = new(4, 0, 4, 0);
        chip.MinHeight = 24;
        chip.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(chip, hint);
        ToolTip.SetPlacement(chip, PlacementMode.Bottom);
        // The visible content is only a caption, so the name pairs the hint with the duration for
        // screen readers.
        AutomationProperties.SetName(chip, $"{hint}: {face}");
        return chip;
    }

    /// <summary>Opens the hint tooltip on click and closes it again after three seconds.</summary>
    private static void Show(Button b)
    {
        ToolTip.SetIsOpen(b, true);
        // Each click starts its own timer, which closes the tooltip regardless of later clicks.
        DispatcherTimer.RunOnce(() => ToolTip.SetIsOpen(b, false), TimeSpan.FromSeconds(3));
    }
}
