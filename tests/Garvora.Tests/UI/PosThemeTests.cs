/*
 * Tests the POS theme layer that sits on the app theme. Applying a palette by id or by object must
 * swap its resources in place, set the focus shadow, switch the app theme's tone to match and give
 * POS buttons their templated chrome. Further tests check that every dynamic resource named by the
 * POS styles exists in both palettes, how a selection is resolved from id, base and accent, and
 * which press transform and key shadow each key style yields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;

namespace Garvora.Tests.UI;

/// <summary>R3: the POS palette as resources, the POS styles, the focus ring.</summary>
public sealed class PosThemeTests
{
    [AvaloniaFact]
    public void Apply_by_name_installs_palette_and_styles_and_syncs_kit_tone()
    {
        var app = Application.Current!;
        // The app theme is installed first and uninstalled in finally, as in the other theme
        // tests.
        GarvoraTheme.Install(app, UiPreferences.Default with { Theme = ThemeChoice.Light });
        try
        {
            // Applying by id sets Current and returns a selection. It also switches the app theme
            // preference to Dark, which is checked below.
            var selection = PosTheme.Apply("dark");
            Assert.Same(GarvoraPosThemes.Dark, PosTheme.Current);
            Assert.Equal("dark", selection.Id);
            Assert.True(PosTheme.IsInstalled);
            Assert.Equal(Color.FromUInt32(GarvoraPosThemes.Dark.Accent), ((ISolidColorBrush)app.FindResource("Pos.Accent")!).Color);
            Assert.Equal(2, ((BoxShadows)app.FindResource(PosTheme.FocusShadowKey)!).Count);
            Assert.Equal(ThemeChoice.Dark, GarvoraTheme.Preferences.Theme);

            // A second Apply must replace the POS dictionary rather than add one, so the merged
            // count stays the same.
            var merged = app.Resources.MergedDictionaries.Count;
            PosTheme.Apply(GarvoraPosThemes.Light);
            Assert.Equal(merged, app.Resources.MergedDictionaries.Count);
            // Applying a theme object instead of an id leaves Selection null.
            Assert.Null(PosTheme.Selection);
            Assert.Equal(Color.FromUInt32(GarvoraPosThemes.Light.Accent), ((ISolidColorBrush)app.FindResource("Pos.Accent")!).Color);

            // The button is shown in a window so its template is applied before the chrome part is
            // searched for.
            var button = new Button { Content = "Pay" }.Pos("Pos.Button.Primary");
            var window = new Window { Content = button };
            window.Show();
            Assert.NotNull(button.GetTemplateDescendants().OfType<Border>().SingleOrDefault(b => b.Name == GarvoraPosStyles.PartChrome));
            window.Close();
        }
        finally { GarvoraTheme.Uninstall(); }
    }

    /// <summary>Every dynamic resource a POS style setter names is a palette resource, in both palettes.</summary>
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void Every_style_token_is_in_the_palette(bool dark)
    {
        // Compares the resource keys the palette provides with the keys the style setters
        // reference. NotEmpty guards against a pass where no keys were collected.
        var keys = PosTheme.ResourcesFor(dark ? GarvoraPosThemes.Dark : GarvoraPosThemes.Light).Select(r => r.Key).ToHashSet();
        var used = GarvoraPosStyles.Build().OfType<Style>().SelectMany(s => s.Setters).OfType<Setter>()
            .Select(s => s.Value).OfType<DynamicResourceExtension>().Select(d => (string)d.ResourceKey!).Distinct().ToList();
        Assert.NotEmpty(used);
        Assert.All(used, k => Assert.Contains(k, keys));
    }

    /// <summary>
    /// A known id wins. The unknown "Neon" falls back to the base, read case-insensitively, so
    /// "DARK" gives dark, and no input gives light. A hex accent "#FF0000" replaces the palette
    /// accent with 0xFFFF0000u, while "red" is ignored and the palette's own accent is kept.
    /// </summary>
    [Theory]
    [InlineData("dark", null, null, "dark", 0xFF10B981u)]
    [InlineData("Neon", "DARK", null, "dark", 0xFF10B981u)]
    [InlineData(null, null, null, "light", 0xFF059669u)]
    [InlineData("light", null, "#FF0000", "light", 0xFFFF0000u)]
    [InlineData("light", null, "red", "light", 0xFF059669u)]
    public void Resolve_picks_palette_and_accent(string? id, string? themeBase, string? accent, string expectId, uint expectAccent)
    {
        var s = PosThemeSelection.Resolve(id, themeBase, accent);
        Assert.Equal(expectId, s.Id);
        Assert.Equal(expectAccent, s.Theme.Accent);
    }

    [Theory]
    [InlineData("raised", 1, 2, 0)]
    [InlineData("soft", 0.96, 0, 1)]
    public void Key_style_decides_press_and_key_shadow(string keyStyle, double scale, double shiftY, int shadows)
    {
        // Only KeyStyle changes on the Light palette, so any difference in the results comes from
        // the key style alone.
        var theme = GarvoraPosThemes.Light with { KeyStyle = keyStyle };
        var res = PosTheme.ResourcesFor(theme).ToDictionary(r => r.Key, r => r.Value);
        var press = ((ImmutableTransform)res["Pos.Press.Key"]).Value;
        // "raised" keeps scale 1, shifts the key down 2 and has no key shadow. "soft" scales to
        // 0.96 with no shift and one shadow.
        Assert.Equal(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(0, shiftY), press);
        Assert.Equal(shadows, ((BoxShadows)res["Pos.Effect.Key"]).Count);
    }
}
