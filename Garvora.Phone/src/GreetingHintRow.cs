namespace Garvora.Phone.Ui;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

/// <summary>
/// The caller's greeting under the number.
/// Muted, italic, one line clipped at the card width with its full text on a
/// tooltip.
/// </summary>
internal static class GreetingHintRow
{
    public static Control? For(string? hint)
    {
        // A null, empty or whitespace-only greeting yields no row; the caller must handle null.
        if (string.IsNullOrWhiteSpace(hint)) return null;
        var row = new DockPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 320,
        };
        var icon = new GarvoraIcon { Concept = "mic", FontSize = 12, Margin = new Thickness(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Top };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        // The icon is docked before the text is added: the last DockPanel child fills what is
        // left, so the text gets the remaining width and trims inside it.
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        TextBlock text = Kit.Caption(hint);
        text.FontStyle = FontStyle.Italic;
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        // The clipped line keeps the whole greeting reachable on hover.
        ToolTip.SetTip(text, hint);
        row.Children.Add(text);
        // The row's name wraps the greeting in a phrase, since the icon alone carries no meaning
        // for a screen reader.
        AutomationProperties.SetName(row, PhoneStrings.IncGreetingHint(hint));
        return row;
    }
}
