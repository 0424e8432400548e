using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>One icon glyph drawn in the icon font (<see cref="GarvoraIcons.FontFamily"/>).</summary>
public class GarvoraIcon : TextBlock
{
    private static readonly FontFamily IconFont = new(GarvoraIcons.FontFamily);
    private string? _concept;

    public GarvoraIcon()
    {
        FontFamily = IconFont;
        VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>The glyph itself, one code point of the icon font.</summary>
    public string? Glyph { get => Text; set => Text = value; }

    /// <summary>The glyph by concept name (<see cref="GarvoraIcons.ForConcept"/>); an unknown name draws nothing.</summary>
    public string? Concept
    {
        get => _concept;
        set
        {
            _concept = value;
            Text = value is null ? null : GarvoraIcons.ForConcept(value);
        }
    }
}
