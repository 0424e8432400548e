/*
 * Covers the app theme: Install, Apply and Uninstall on Application.Current, the resolver's
 * dark-or-light table, the token XAML against the token constants, system theme probing, and icon
 * and glyph lookups, including the embedded icon font. Install keeps process-wide state, and a
 * second Install throws. For that reason every test that installs calls Uninstall in a finally
 * block, so later tests start clean. Colors are compared only after passing through the theme's
 * own ToColor, so expected and actual values come from the same conversion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;

namespace Garvora.Tests.UI;

/// <summary>R1 app theme, R2 system settings, R4 tokens, icons and glyphs.</summary>
public sealed class GarvoraThemeTests
{
    /// <summary>
    /// The choice is forced to Light so the starting variant does not depend on the host's system
    /// theme.
    /// </summary>
    private static readonly UiPreferences Light = UiPreferences.Default with { Theme = ThemeChoice.Light };

    private static Color Rgb(uint rgb) => GarvoraTheme.ToColor(rgb);

    [AvaloniaFact]
    public void Install_applies_tokens_and_Apply_switches_dark_and_light()
    {
        var app = Application.Current!;
        // Uninstall sits in the finally block so that a failed assert cannot leave the theme
        // installed and make the next Install throw.
        GarvoraTheme.Install(app, Light);
        try
        {
            Assert.Equal(Rgb(GarvoraTokens.Brand.BrandLight), GarvoraTheme.ColorOf("Garvora.Brand.Brand"));
            Assert.Equal(DensityMetrics.For(UiDensity.Standard).FontSize, app.Resources[GarvoraTheme.Keys.FontSize]);
            Assert.True(app.TryGetResource("SystemAccentColor", null, out _));

            // One Apply changes both the variant and the density. The checks that follow expect
            // the dark brand color and the Touch font size together.
            GarvoraTheme.Apply(Light with { Theme = ThemeChoice.Dark, Density = UiDensity.Touch });
            Assert.True(GarvoraTheme.IsDark);
            Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
            Assert.Equal(Rgb(GarvoraTokens.Brand.BrandDark), GarvoraTheme.ColorOf("Garvora.Brand.Brand"));
            Assert.Equal(DensityMetrics.For(UiDensity.Touch).FontSize, app.Resources[GarvoraTheme.Keys.FontSize]);

            // The handler is attached only around the Apply back to Light, so the count of 1 means
            // exactly one Changed raise per Apply call.
            var changed = 0;
            EventHandler count = (_, _) => changed++;
            GarvoraTheme.Changed += count;
            GarvoraTheme.Apply(Light);
            GarvoraTheme.Changed -= count;
            Assert.Equal(1, changed);
            Assert.False(GarvoraTheme.IsDark);
            Assert.Equal(Rgb(GarvoraTokens.Brand.SurfaceLight), GarvoraTheme.ColorOf("Garvora.Brand.Surface"));
            // Install while the theme is already installed throws, even with the same preferences.
            Assert.Throws<InvalidOperationException>(() => GarvoraTheme.Install(app, Light));
        }
        finally { GarvoraTheme.Uninstall(); }
        // After Uninstall, the font-size resource that Install added is gone from the application
        // resources.
        Assert.False(app.Resources.ContainsKey(GarvoraTheme.Keys.FontSize));
    }

    [AvaloniaFact]
    public void Kitchen_palette_is_dark_with_kitchen_surfaces_whatever_the_choice()
    {
        // The Kitchen palette is installed with a Light choice, yet IsDark must come out true and
        // the surfaces must come from the Kitchen tokens.
        GarvoraTheme.Install(Application.Current!, Light, GarvoraPalette.Kitchen);
        try
        {
            Assert.True(GarvoraTheme.IsDark);
            Assert.Equal(Rgb(GarvoraTokens.Kitchen.Bg), GarvoraTheme.ColorOf("Garvora.Brand.Bg"));
            Assert.Equal(Rgb(GarvoraTokens.Kitchen.TextPrimary), GarvoraTheme.ColorOf("Garvora.Brand.TextPrimary"));
        }
        finally { GarvoraTheme.Uninstall(); }
    }

    /// <summary>
    /// An explicit Light or Dark choice ignores the system setting, and System follows systemDark.
    /// Kitchen is dark even with a Light choice and a light system.
    /// </summary>
    [Theory]
    [InlineData(ThemeChoice.Light, true, GarvoraPalette.Brand, false)]
    [InlineData(ThemeChoice.Dark, false, GarvoraPalette.Brand, true)]
    [InlineData(ThemeChoice.System, true, GarvoraPalette.Brand, true)]
    [InlineData(ThemeChoice.System, false, GarvoraPalette.Brand, false)]
    [InlineData(ThemeChoice.Light, false, GarvoraPalette.Kitchen, true)]
    public void IsDark_follows_choice_then_system_and_kitchen_is_always_dark(ThemeChoice choice, bool systemDark, GarvoraPalette palette, bool dark) =>
        Assert.Equal(dark, ThemeResolver.IsDark(choice, systemDark, palette));

    /// <summary>Each ThemePairs key resolves per variant to the GarvoraTokens constant its Light/Dark name names.</summary>
    [AvaloniaFact]
    public void Token_file_matches_the_token_constants_in_both_variants()
    {
        // Loads the token dictionary directly from its URI, without installing the theme.
        var tokens = (ResourceDictionary)AvaloniaXamlLoader.Load(new Uri(GarvoraTheme.TokensUri));
        // Drops the "Garvora.Brand." prefix and reads the GarvoraTokens.Brand static field of the
        // remaining name by reflection. For example, a name ending in ".BrandLight" reads the
        // BrandLight field.
        uint Constant(string key) => (uint)typeof(GarvoraTokens.Brand).GetField(key["Garvora.Brand.".Length..])!.GetValue(null)!;
        foreach (var (color, light, dark) in GarvoraTokens.ThemePairs)
        {
            // The light side is checked through the .Color resource and the dark side through the
            // .Brush resource. Each pair therefore proves both resource kinds exist for their
            // variant.
            Assert.True(tokens.TryGetResource(color + ".Color", ThemeVariant.Light, out var l));
            Assert.True(tokens.TryGetResource(color + ".Brush", ThemeVariant.Dark, out var d));
            Assert.Equal(Rgb(Constant(light)), l);
            Assert.Equal(Rgb(Constant(dark)), ((ISolidColorBrush)d!).Color);
        }
        // Danger is read with the plain indexer, with no variant, so it must resolve outside the
        // variant pairs.
        Assert.Equal(Rgb(GarvoraTokens.Brand.Danger), ((ISolidColorBrush)tokens["Garvora.Brand.Danger.Brush"]!).Color);
    }

    [AvaloniaFact]
    public void System_theme_reads_platform_defaults_unless_overridden()
    {
        // Under the headless platform, both probes report false by default.
        Assert.False(SystemTheme.IsDark());
        Assert.False(SystemTheme.IsHighContrast());
        // Override replaces the platform probe. It is reset in finally so other tests see the
        // platform value again.
        SystemTheme.Override = () => true;
        try { Assert.True(SystemTheme.IsDark()); }
        finally { SystemTheme.Override = null; }
    }

    /// <summary>
    /// Lookup is case-sensitive: "micOff" maps to a glyph but "MicOff" gives null.
    /// </summary>
    [Theory]
    [InlineData("phone", GarvoraIcons.Phone)]
    [InlineData("micOff", GarvoraIcons.MicOff)]
    [InlineData("MicOff", null)]
    [InlineData("nope", null)]
    public void ForConcept_matches_names_exactly(string concept, string? glyph) =>
        Assert.Equal(glyph, GarvoraIcons.ForConcept(concept));

    /// <summary>
    /// Unfinished and Error share one glyph.
    /// </summary>
    [Theory]
    [InlineData(StateBannerKind.Offline, GarvoraGlyphs.CloudOff)]
    [InlineData(StateBannerKind.Waiting, GarvoraGlyphs.Sync)]
    [InlineData(StateBannerKind.Unfinished, GarvoraGlyphs.ErrorCircle)]
    [InlineData(StateBannerKind.Error, GarvoraGlyphs.ErrorCircle)]
    [InlineData(StateBannerKind.Missed, GarvoraGlyphs.Info)]
    public void Banner_glyph_per_kind(StateBannerKind kind, string glyph) =>
        Assert.Equal(glyph, GarvoraGlyphs.Banner(kind));

    [AvaloniaFact]
    public void Icon_font_loads_from_the_assembly_and_maps_the_glyphs()
    {
        // Resolving the typeface by the icon family name proves the font loads from the assembly.
        // The first character of the Phone glyph string must also exist in its character map.
        Assert.True(FontManager.Current.TryGetGlyphTypeface(new Typeface(GarvoraIcons.FontFamily), out var font));
        Assert.Equal("FluentSystemIcons-Regular", font!.FamilyName);
        Assert.True(font.CharacterToGlyphMap.ContainsGlyph(GarvoraIcons.Phone[0]));
    }
}
