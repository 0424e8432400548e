namespace Garvora.Phone.Ui;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;

/// <summary>
/// The line we dialled from, above “incoming call”. Say nothing rather than say
/// the extension on its own.
/// </summary>
internal static class CallLineRow
{
    /// <summary>
    /// A blank or whitespace-only place gives the generic incoming title; any other place is named
    /// in it.
    /// </summary>
    public static string IncomingTitle(PhoneCallView call)
    {
        if (!string.IsNullOrWhiteSpace(call.Place))
        {
            return PhoneStrings.WorkCallAt(call.Place);
        }
        return PhoneStrings.IncomingWorkCall;
    }

    public static Control? For(PhoneCallView call)
    {
        string? text = CallLine.Full(call.Line, call.LineNumber);
        // A null line text means no row at all, so callers must accept a null control here.
        if (text == null) return null;
        TextBlock tb = Kit.Text(PhoneStrings.CallLine(text), "Garvora.Text.Caption");
        // One ellipsised line inside the chip's 320 px cap, so a long line name never wraps the
        // card taller.
        tb.TextTrimming = TextTrimming.CharacterEllipsis;
        tb.TextAlignment = TextAlignment.Center;
        // A faint capsule around the text: equal weight with the phone number
        // above it, rather than a line of small print floating below it.
        var chip = new Border
        {
            Child = tb,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 3, 12, 3),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 320,
        };
        chip.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // The chip carries the formatted text as its accessible name, so the capsule is announced
        // as one item.
        AutomationProperties.SetName(chip, tb.Text);
        return chip;
    }
}
