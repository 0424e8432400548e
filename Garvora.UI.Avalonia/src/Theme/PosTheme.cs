/*
 * Turns a POS palette into an Avalonia resource dictionary and swaps it into the application's
 * merged dictionaries. Apply by name resolves a PosThemeSelection and hands its palette to the
 * palette overload, which installs the style set, converts each PosThemeResources entry through
 * ResourcesFor, replaces the previously installed dictionary in place and only then raises
 * Changed, so handlers read the new Current, Options and Selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Garvora.UI.Preferences;

namespace Garvora.UI.Theme;

/// <summary>
/// Применение темы POS-экрана к приложению: палитра превращается в словарь
/// ресурсов (кисти, цвета, размеры, шрифты, тени), который подменяет предыдущий.
/// </summary>
public static class PosTheme
{
    /// <summary>
    /// Inter comes from the font collection registered under the fonts:Inter key; the
    /// comma-separated names after it are system families tried in order when it is unavailable.
    /// </summary>
    public const string UiFont = "fonts:Inter#Inter, Ubuntu, Noto Sans, DejaVu Sans";

    /// <summary>
    /// Used only for the Pos.Font.Numeric resource, and only when the palette's FontNumeric is
    /// "mono"; every other font resource gets UiFont.
    /// </summary>
    public const string MonoFont = "JetBrains Mono, Ubuntu Mono, DejaVu Sans Mono, Liberation Mono, monospace";

    public const string FocusShadowKey = "Pos.Focus.Shadow";

    /// <summary>Применённая прямо сейчас палитра. До первого экрана — <see cref="GarvoraPosThemes.Light"/>.</summary>
    public static GarvoraPosTheme Current { get; private set; } = GarvoraPosThemes.Light;

    /// <summary>Применённые признаки представления.</summary>
    public static PosThemeOptions Options { get; private set; } = PosThemeOptions.Default;

    /// <summary>Что сейчас применено по имени темы (<see cref="Apply(string?, string?, string?, PosThemeOptions?, Application?)"/>); ручной <see cref="Apply(GarvoraPosTheme, PosThemeOptions?, Application?)"/> выбор снимает.</summary>
    public static PosThemeSelection? Selection { get; private set; }

    /// <summary>Срабатывает после применения палитры.</summary>
    public static event EventHandler? Changed;

    /// <summary>Применить тему по имени.</summary>
    public static PosThemeSelection Apply(string? themeId, string? themeBase = null, string? accent = null, PosThemeOptions? options = null, Application? app = null)
    {
        var selection = PosThemeSelection.Resolve(themeId, themeBase, accent);
        Apply(selection.Theme, options, app);
        // Must follow the palette overload, which sets Selection to null; swapping these lines
        // would leave Selection null after a named apply.
        Selection = selection;
        return selection;
    }

    public static void Apply(GarvoraPosTheme theme, PosThemeOptions? options = null, Application? app = null)
    {
        ArgumentNullException.ThrowIfNull(theme);

        var target = app ?? Application.Current
            ?? throw new InvalidOperationException("Нет Application: PosTheme.Apply зовут после старта приложения");
        // Null options keep the previously applied Options, so a palette change does not reset
        // them.
        var effective = options ?? Options;

        EnsureStyles(target);
        // A fresh dictionary replaces the old one whole, so keys the new palette lacks do not
        // linger.
        var dict = new ResourceDictionary();

        // The indexer overwrites, so a repeated key keeps its later value.
        foreach (var (key, value) in ResourcesFor(theme, effective))
            dict[key] = value;

        var merged = target.Resources.MergedDictionaries;
        // IndexOf gives -1 on the first call, or when the old dictionary was removed or belongs to
        // another application; then the new one is appended, otherwise it takes the old one's
        // position.
        var index = _dict is null ? -1 : merged.IndexOf(_dict);
        if (index >= 0)
            merged[index] = dict;
        else
            merged.Add(dict);
        _dict = dict;
        Current = theme;
        Options = effective;
        Selection = null;
        if (effective.SyncKitTone)
            SyncKitTone(theme);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Заменить только признаки представления, сохранив палитру.</summary>
    public static void ApplyOptions(PosThemeOptions options, Application? app = null) => Apply(Current, options, app);

    private static ResourceDictionary? _dict;

    private static Styles? _styles;
    private static Application? _stylesApp;

    /// <summary>Установлены ли POS-стили в приложение.</summary>
    public static bool IsInstalled => _styles is not null;

    private static void EnsureStyles(Application app)
    {
        // Rebuild is skipped only while the same set is still in the same application's styles; if
        // it was removed there, a new set is built and added again.
        if (_styles is not null && ReferenceEquals(_stylesApp, app) && app.Styles.Contains(_styles))
            return;
        if (_styles is not null && _stylesApp is not null)
            _stylesApp.Styles.Remove(_styles);
        _styles = GarvoraPosStyles.Build();
        _stylesApp = app;
        app.Styles.Add(_styles);
    }

    /// <summary>Подстраивает светлую/тёмную тему кита под палитру POS (кроме палитры Kitchen).</summary>
    private static void SyncKitTone(GarvoraPosTheme theme)
    {
        if (!GarvoraTheme.IsInstalled || GarvoraTheme.Palette == GarvoraPalette.Kitchen)
            return;

        // GarvoraTheme.Apply is called only when the tone differs, with a copy of the preferences
        // that changes just Theme.
        var want = theme.IsDark ? ThemeChoice.Dark : ThemeChoice.Light;
        if (GarvoraTheme.Preferences.Theme != want)
            GarvoraTheme.Apply(GarvoraTheme.Preferences with { Theme = want });
    }

    /// <summary>
    /// Ресурсы палитры. Для цвета — пара ключей <c>{name}</c> (неизменная кисть)
    /// и <c>{name}.Color</c> (цвет).
    /// </summary>
    public static IReadOnlyList<(string Key, object Value)> ResourcesFor(GarvoraPosTheme theme, PosThemeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(theme);

        var output = new List<(string Key, object Value)>(200);
        foreach (var resource in PosThemeResources.For(theme, options))
        {
            switch (resource.Kind)
            {
                case PosResourceKind.Color:
                    // The boxed value must be exactly a uint here (a double for Number, an int for
                    // FontWeight), or the cast throws InvalidCastException. 0xFF336699 reads as
                    // opaque R 0x33, G 0x66, B 0x99.
                    var color = Color.FromUInt32((uint)resource.Value);
                    output.Add(($"{resource.Key}.Color", color));
                    output.Add((resource.Key, new ImmutableSolidColorBrush(color)));
                    break;
                case PosResourceKind.Number:
                    output.Add((resource.Key, (double)resource.Value));
                    break;
                case PosResourceKind.Radius:
                    output.Add((resource.Key, new CornerRadius((double)resource.Value)));
                    break;
                case PosResourceKind.Thickness:
                    var t = (PosThickness)resource.Value;
                    output.Add((resource.Key, new Thickness(t.Left, t.Top, t.Right, t.Bottom)));
                    break;
                case PosResourceKind.FontWeight:
                    output.Add((resource.Key, (FontWeight)(int)resource.Value));
                    break;
                case PosResourceKind.FontFamily:
                    var numeric = resource.Key == "Pos.Font.Numeric" && theme.FontNumeric == "mono";
                    output.Add((resource.Key, new FontFamily(numeric ? MonoFont : UiFont)));
                    break;
                case PosResourceKind.Effect:
                    output.Add((resource.Key, Effect(resource.Key, theme, resource.Value as PosEffect)));
                    break;
                case PosResourceKind.Press:
                    var press = (PosPress)resource.Value;
                    // A scale other than 1 wins and ShiftY is ignored: Scale 0.96 shrinks
                    // uniformly, while Scale 1 with ShiftY 2 moves the element down 2 units.
                    output.Add((resource.Key, new ImmutableTransform(press.Scale != 1
                        ? Matrix.CreateScale(press.Scale, press.Scale)
                        : Matrix.CreateTranslation(0, press.ShiftY))));
                    break;
            }
        }
        output.Add((FocusShadowKey, FocusShadow(theme)));
        return output;
    }

    /// <summary>
    /// Named keys are composed from the palette's own shadows and glow; only unknown keys use the
    /// fallback PosEffect. Missing parts drop out: Pos.Effect.Primary with glow alpha 0 keeps only
    /// Shadow1, and Key and KeyHover carry Shadow1 only when KeyStyle is "soft".
    /// </summary>
    internal static BoxShadows Effect(string key, GarvoraPosTheme theme, PosEffect? fallback)
    {
        var a = Css(theme.Shadow1);
        var b = Css(theme.Shadow2);
        var g = Glow(theme.Glow);
        var key2 = theme.KeyStyle == "soft" ? a : (BoxShadow?)null;
        return key switch
        {
            "Pos.Effect.Shadow1" => Of(a),
            "Pos.Effect.Shadow2" => Of(b),
            "Pos.Effect.Glow" => Of(g),
            "Pos.Effect.Primary" => Of(a, g),
            "Pos.Effect.RaisedHover" => Of(a, g),
            "Pos.Effect.FlatHover" => Of(g),
            "Pos.Effect.Selected" => Of(new BoxShadow
            {
                Spread = 1,
                Color = Color.FromUInt32(theme.SelectedBorder),
                IsInset = true,
            }, g),
            "Pos.Effect.Key" => Of(key2),
            "Pos.Effect.KeyHover" => Of(key2, g),
            _ => Of(FromEffect(fallback)),
        };
    }

    internal static BoxShadows FocusShadow(GarvoraPosTheme theme)
    {
        // Ring spread is 2 + BorderWidth + 1, so BorderWidth 1 gives 4, reaching past the border
        // and beyond the 2-unit gap shadow in FocusRingGap colour.
        var ring = new BoxShadow
        {
            Spread = 2 + theme.BorderWidth + 1,
            Color = Color.FromUInt32(theme.FocusRing),
        };
        return new BoxShadows(ring, [new BoxShadow
        {
            Spread = 2,
            Color = Color.FromUInt32(theme.FocusRingGap),
        }]);
    }

    /// <summary>
    /// A missing shadow or one with alpha at or below 0 becomes null, which Of then drops.
    /// </summary>
    private static BoxShadow? Css(GarvoraPosShadow? s) => s is null || s.Alpha <= 0
        ? null
        : new BoxShadow
        {
            OffsetX = s.X,
            OffsetY = s.Y,
            Blur = s.Blur,
            Spread = s.Spread,
            Color = WithAlpha(s.Color, s.Alpha),
        };

    private static BoxShadow? Glow(GarvoraPosGlow? g) => g is null || g.Alpha <= 0
        ? null
        : new BoxShadow
        {
            Blur = g.Blur,
            Color = WithAlpha(g.Color, g.Alpha),
        };

    /// <summary>
    /// Тень из параметров эффекта: направление в градусах, глубина, размытие и прозрачность.
    /// </summary>
    private static BoxShadow? FromEffect(PosEffect? e)
    {
        if (e is null)
            return null;
        // Degrees to radians; Y is negated because screen Y grows downward. Direction 315 with
        // ShadowDepth 4 gives OffsetX 2.83 and OffsetY 2.83, a shadow down and to the right.
        var rad = e.Direction * Math.PI / 180d;
        return new BoxShadow
        {
            OffsetX = Math.Round(e.ShadowDepth * Math.Cos(rad), 2),
            OffsetY = Math.Round(-e.ShadowDepth * Math.Sin(rad), 2),
            Blur = e.BlurRadius,
            Color = WithAlpha(e.Color, e.Opacity),
        };
    }

    private static Color WithAlpha(uint rgb, double alpha)
    {
        // Alpha is clamped to 0..1 and scaled; 0.5 gives 127.5, which Math.Round takes to even,
        // 128. The byte casts keep the low 8 bits, so rgb's top byte is ignored.
        var value = (byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255);
        return Color.FromArgb(value, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    private static BoxShadows Of(params BoxShadow?[] shadows)
    {
        // Nulls are dropped and order kept; with none left, default means no shadow, otherwise the
        // first becomes the main shadow and the rest follow it.
        var present = shadows.Where(s => s.HasValue).Select(s => s!.Value).ToArray();
        return present.Length == 0 ? default : new BoxShadows(present[0], present[1..]);
    }
}
