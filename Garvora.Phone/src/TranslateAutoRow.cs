namespace Garvora.Phone.Ui;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

/// <summary>
/// The note telling the agent a ringing call will be auto-translated.
/// </summary>
internal static class TranslateAutoRow
{
    /// <summary>
    /// Null unless the call is ringing and a hint comes back. A hint without a language name gives
    /// the generic auto-translate text; with one, the language is named. For builds its row from
    /// this same text, so both always agree.
    /// </summary>
    public static string? Text(PhoneCallView call, string? uiTag)
    {
        if (call.IsRinging)
        {
            (string? tag, string? name)? note = CallTranslateLogic.IncomingHint(call.TranslateAuto, uiTag);
            return note is { } hint
                ? hint.name == null ? PhoneStrings.CtrIncomingAuto : PhoneStrings.CtrIncomingLang(hint.name)
                : null;
        }
        return null;
    }

    public static Control? For(PhoneCallView call, string? uiTag)
    {
        string? note = Text(call, uiTag);
        // No note means no row; the card must accept null here.
        if (note == null) return null;
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };
        var icon = new GarvoraIcon { Glyph = "\uF45B", FontSize = 12, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        TextBlock text = Kit.Caption(note);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        row.Children.Add(icon);
        row.Children.Add(text);
        // The row is announced with the same text the agent sees, and the icon glyph adds nothing
        // spoken.
        AutomationProperties.SetName(row, note);
        return row.TestId("call.translateAuto");
    }
}
