namespace Garvora.UI.Preferences;

/// <summary>Светлая, тёмная или как в системе.</summary>
public enum ThemeChoice { System, Light, Dark }

/// <summary>Плотность интерфейса: размеры контролов, шрифтов и отступов.</summary>
public enum UiDensity { Compact, Standard, Touch }

/// <summary>
/// Предпочтения оформления, которые применяет GarvoraTheme.Apply. Language null — язык системы.
/// </summary>
public sealed record UiPreferences(ThemeChoice Theme, UiDensity Density, string? Language)
{
    public static UiPreferences Default { get; } = new(ThemeChoice.System, UiDensity.Standard, null);
}

/// <summary>Размеры одной плотности, в единицах Avalonia.</summary>
public sealed record DensityMetrics(
    double ControlMinHeight, double FontSize, double TitleFontSize, double CaptionFontSize, double IconSize,
    double HorizontalPadding, double VerticalPadding, double ListItemMinHeight, double NavItemMinHeight, double Spacing)
{
    private static readonly DensityMetrics Compact = new(32, 13, 18, 11, 16, 10, 4, 40, 40, 6);
    private static readonly DensityMetrics Standard = new(36, 14, 20, 12, 20, 12, 6, 48, 48, 8);
    /// <summary>Touch keeps every target at 44 or more.</summary>
    private static readonly DensityMetrics Touch = new(44, 15, 22, 13, 24, 16, 10, 56, 56, 12);

    public static DensityMetrics For(UiDensity density) => density switch
    {
        UiDensity.Compact => Compact,
        UiDensity.Touch => Touch,
        _ => Standard,
    };
}
