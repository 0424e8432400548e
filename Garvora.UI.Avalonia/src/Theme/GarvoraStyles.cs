/*
 * Builds one Styles collection in which each theme key becomes a style for a control type carrying
 * a class of that name. Text roles go through Text and everything else through Add. Setter values
 * are mostly dynamic resource references, so theme or density changes repaint controls without
 * rebuilding the styles. The result only takes effect once it is added to an application's or a
 * control's Styles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Keys = Garvora.UI.Theme.GarvoraTheme.Keys;

namespace Garvora.UI.Theme;

/// <summary>
/// Единые стили контролов: класс с именем ключа из <see cref="GarvoraTheme.Keys"/>
/// (<c>Classes.Add("Garvora.Text.Body")</c>). Размеры и цвета — только через ресурсы темы.
/// </summary>
public static class GarvoraStyles
{
    public static Styles Build()
    {
        var s = new Styles();
        // Text roles: size from density, colour from the brand tokens.
        Text(s, Keys.TextHeadline, Keys.TitleFontSize, FontWeight.SemiBold, "Garvora.Brand.TextPrimary.Brush");
        // Headline and Title share the title font size and differ only in weight, SemiBold against
        // Bold.
        Text(s, Keys.TextTitle, Keys.TitleFontSize, FontWeight.Bold, "Garvora.Brand.TextPrimary.Brush");
        Text(s, Keys.TextSection, Keys.FontSize, FontWeight.SemiBold, "Garvora.Brand.TextPrimary.Brush");
        Text(s, Keys.TextBody, Keys.FontSize, FontWeight.Normal, "Garvora.Brand.TextPrimary.Brush");
        Text(s, Keys.TextMuted, Keys.FontSize, FontWeight.Normal, "Garvora.Brand.TextMuted.Brush");
        // Caption is the only role with the caption size, and it shares the muted brush with
        // TextMuted.
        Text(s, Keys.TextCaption, Keys.CaptionFontSize, FontWeight.Normal, "Garvora.Brand.TextMuted.Brush");

        // The foreground comes from the resource key AccentButtonForeground rather than a
        // Garvora.Brand key, so it must be defined by whichever theme is loaded.
        Add<Button>(s, Keys.PrimaryButton,
            (TemplatedControl.BackgroundProperty, Dyn("Garvora.Brand.Brand.Brush")),
            (TemplatedControl.ForegroundProperty, Dyn("AccentButtonForeground")),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        // The foreground is a fixed white brush, not a resource, so it stays the same in every
        // theme.
        Add<Button>(s, Keys.DangerButton,
            (TemplatedControl.BackgroundProperty, Dyn(Keys.DangerBackground)),
            (TemplatedControl.ForegroundProperty, Brushes.White));
        // Minimum width and height both use ControlMinHeight, giving icon buttons a square minimum
        // target; the icon font is fixed, while its size follows IconSize.
        Add<Button>(s, Keys.IconButton,
            (TemplatedControl.BackgroundProperty, Brushes.Transparent),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.FontFamilyProperty, new FontFamily(GarvoraIcons.FontFamily)),
            (TemplatedControl.FontSizeProperty, Dyn(Keys.IconSize)),
            (Layoutable.MinWidthProperty, Dyn(Keys.ControlMinHeight)),
            (Layoutable.MinHeightProperty, Dyn(Keys.ControlMinHeight)));
        // Typed as Control, so the Switch and Radio classes set a minimum height on any control
        // that carries them.
        Add<Control>(s, Keys.Switch, (Layoutable.MinHeightProperty, Dyn(Keys.ControlMinHeight)));
        Add<Control>(s, Keys.Radio, (Layoutable.MinHeightProperty, Dyn(Keys.ControlMinHeight)));
        Add<Border>(s, Keys.Card,
            (Border.BackgroundProperty, Dyn("Garvora.Brand.Surface.Brush")),
            (Border.BorderBrushProperty, Dyn("Garvora.Brand.Border.Brush")),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, Dyn("Garvora.Radius.Medium")),
            (Decorator.PaddingProperty, Dyn(Keys.Padding)));
        // A divider is a Border one unit tall whose background draws the line.
        Add<Border>(s, Keys.Divider,
            (Border.BackgroundProperty, Dyn("Garvora.Brand.Border.Brush")),
            (Layoutable.HeightProperty, 1d));
        return s;
    }

    /// <summary>
    /// Every text role sets size, weight and colour together, so a TextBlock with a role class gets
    /// all three.
    /// </summary>
    private static void Text(Styles s, string role, string size, FontWeight weight, string brush) =>
        Add<TextBlock>(s, role,
            (TextBlock.FontSizeProperty, Dyn(size)),
            (TextBlock.FontWeightProperty, weight),
            (TextBlock.ForegroundProperty, Dyn(brush)));

    /// <summary>
    /// Styles are added in call order, and for equal selectors Avalonia lets the later one win, so
    /// a control carrying two of these classes takes the later setter for any shared property.
    /// </summary>
    private static void Add<T>(Styles s, string key, params (AvaloniaProperty Property, object Value)[] setters) where T : StyledElement
    {
        // Is<T> matches T and its subclasses, so the Button styles also reach controls derived
        // from Button.
        var style = new Style(x => x.Is<T>().Class(key));
        foreach (var (p, v) in setters)
            style.Setters.Add(new Setter(p, v));
        s.Add(style);
    }

    /// <summary>
    /// A new reference is created for each setter, and the key is resolved when the style applies
    /// to a control, not here.
    /// </summary>
    private static DynamicResourceExtension Dyn(string key) => new(key);
}
