using Garvora.UI.Preferences;

namespace Garvora.UI.Theme;

/// <summary>Палитра приложения: фирменная или «кухня» (всегда тёмная, для экранов кухни).</summary>
public enum GarvoraPalette
{
    Brand,
    Kitchen,
    Default = Brand,
}

/// <summary>Тон баннера состояния; задаёт его глиф (<see cref="GarvoraGlyphs.Banner"/>).</summary>
public enum StateBannerKind { Info, Brand, Success, Warning, Error, Offline, Disconnected, Waiting, Unfinished, Missed }

/// <summary>Правила выбора тёмной темы и подмены ключей палитры.</summary>
public static class ThemeResolver
{
    /// <summary>Kitchen is always dark; a system choice follows the system.</summary>
    public static bool IsDark(ThemeChoice choice, bool systemDark, GarvoraPalette palette) =>
        palette == GarvoraPalette.Kitchen || choice switch
        {
            ThemeChoice.Light => false,
            ThemeChoice.Dark => true,
            _ => systemDark,
        };

    private static readonly string[] KitchenSurfaces = ["Bg", "Surface", "SurfaceAlt", "Border", "TextPrimary", "TextMuted", "TextFaint"];

    /// <summary>
    /// Pairs (brand key, kitchen key) whose brand colour the palette replaces in the given variant:
    /// the Kitchen palette in dark replaces the surfaces and text, for example
    /// ("Garvora.Brand.Bg", "Garvora.Kitchen.Bg"). Other cases replace nothing.
    /// </summary>
    public static IEnumerable<(string Brand, string Kitchen)> Aliases(bool dark, GarvoraPalette palette) =>
        dark && palette == GarvoraPalette.Kitchen
            ? KitchenSurfaces.Select(n => ("Garvora.Brand." + n, "Garvora.Kitchen." + n))
            : [];
}

/// <summary>Оттенок акцентной шкалы Fluent.</summary>
public enum AccentShade { Accent, Light1, Light2, Light3, Dark1, Dark2, Dark3 }

/// <summary>Семь оттенков акцента палитры, 0xRRGGBB.</summary>
public sealed record AccentRamp(uint Accent, uint Light1, uint Light2, uint Light3, uint Dark1, uint Dark2, uint Dark3)
{
    /// <summary>Brand: emerald around GarvoraTokens.Brand (BrandDark is the accent, BrandLight is Dark1).</summary>
    private static readonly AccentRamp Brand = new(0x10B981, 0x34D399, 0x6EE7B7, 0xA7F3D0, 0x059669, 0x047857, 0x065F46);
    /// <summary>Kitchen: amber around GarvoraTokens.Kitchen.Amber.</summary>
    private static readonly AccentRamp Kitchen = new(0xF59E0B, 0xFBBF24, 0xFCD34D, 0xFDE68A, 0xD97706, 0xB45309, 0x92400E);

    public static AccentRamp For(GarvoraPalette palette) => palette == GarvoraPalette.Kitchen ? Kitchen : Brand;
}

/// <summary>Акцентные ключи Fluent-темы Avalonia, выведенные из шкалы палитры.</summary>
public static class FluentAccentMap
{
    public static uint Shade(AccentRamp ramp, AccentShade shade) => shade switch
    {
        AccentShade.Light1 => ramp.Light1,
        AccentShade.Light2 => ramp.Light2,
        AccentShade.Light3 => ramp.Light3,
        AccentShade.Dark1 => ramp.Dark1,
        AccentShade.Dark2 => ramp.Dark2,
        AccentShade.Dark3 => ramp.Dark3,
        _ => ramp.Accent,
    };

    /// <summary>
    /// Accent fills as in WinUI: Light2 on dark, Dark1 on light; pointer-over at 0.9 and pressed at
    /// 0.8 opacity. Borders of accent controls take the same fill, opaque.
    /// </summary>
    public static IEnumerable<(string Key, uint Rgb, double Alpha)> For(AccentRamp ramp, bool dark)
    {
        var fill = Shade(ramp, dark ? AccentShade.Light2 : AccentShade.Dark1);
        foreach (var key in new[] { "AccentButtonBackground", "AccentButtonBorderBrush", "ToggleButtonBackgroundChecked",
            "ToggleButtonBorderBrushChecked", "CheckBoxCheckBackgroundFillChecked", "RadioButtonOuterEllipseCheckedStroke",
            "ToggleSwitchFillOn", "ToggleSwitchStrokeOn", "SliderThumbBackground" })
        {
            yield return (key, fill, 1);
            yield return (key + "PointerOver", fill, 0.9);
            yield return (key + "Pressed", fill, 0.8);
        }
        yield return ("TextControlBorderBrushFocused", fill, 1);
    }
}
