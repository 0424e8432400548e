using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;

namespace Garvora.UI.Theme;

/// <summary>
/// Единая тема приложений Garvora: токены + единые стили контролов + динамика (светлая/тёмная, плотность, язык, контрастность).
/// Установка:
///   GarvoraTheme.Install(Application.Current!, preferences);
/// Вся стилизация view делается через классы (cn-btn-primary, cn-card, …) и StaticResource,
/// без жёстких цветов/размеров. Смена Theme/Density/Language — GarvoraTheme.Apply(preferences): без перезапуска.
/// </summary>
public static class GarvoraTheme
{
    public const string TokensUri = "avares://Garvora.UI.Avalonia/Theme/GarvoraTokens.g.axaml";

    /// <summary>
    /// Theme state is static and belongs to one Application at a time. Install on a different app
    /// uninstalls the previous one first.
    /// </summary>
    private static Application? _app;
    private static ResourceDictionary? _tokens;
    private static Styles? _styles;
    /// <summary>
    /// Keys this theme has written into app.Resources. Apply uses them to drop keys it no longer
    /// produces, and Uninstall removes all of them.
    /// </summary>
    private static readonly HashSet<object> Owned = new();
    /// <summary>
    /// Non-null only inside Apply's try block. While it is set, Set collects values here instead of
    /// writing them.
    /// </summary>
    private static Dictionary<object, object>? _pending;
    /// <summary>
    /// Cached accent dictionary and the palette it was built for. ApplyAccent rebuilds only when
    /// the palette differs or the dictionary is no longer merged.
    /// </summary>
    private static ResourceDictionary? _accent;
    private static GarvoraPalette? _accentPalette;

    /// <summary>Палитра, выбранная при установке. Меняется только переустановкой.</summary>
    public static GarvoraPalette Palette { get; private set; }

    public static UiPreferences Preferences { get; private set; } = UiPreferences.Default;
    public static bool IsDark { get; private set; }

    /// <summary>Плотностные метрики текущих предпочтений. Вьюхам — не браться за DensityMetrics.For напрямую.</summary>
    public static DensityMetrics Metrics => DensityMetrics.For(Preferences.Density);
    public static bool IsInstalled => _app is not null;

    /// <summary>Тема изменилась (смена Theme/Density/Language или системы). Подписывайтесь для перерисовки своих view.</summary>
    public static event EventHandler? Changed;

    public static void Install(Application app, UiPreferences preferences,
        GarvoraPalette palette = GarvoraPalette.Brand)
    {
        ArgumentNullException.ThrowIfNull(app);
        // A second Install on the same app throws rather than stacking a second set of tokens,
        // styles and handlers.
        if (ReferenceEquals(_app, app)) throw new InvalidOperationException("GarvoraTheme уже установлена");
        if (_app is not null) Uninstall();

        _app = app;
        Palette = palette;

        LinuxLanguage.Install();

        // FluentTheme — база Avalonia-контролов; ставим, если приложение не сделало это само (до своих стилей).
        if (!app.Styles.OfType<FluentTheme>().Any())
            app.Styles.Add(new FluentTheme());

        // The cast throws if the resource root is not a ResourceDictionary. Tokens must be loaded
        // before Apply, because ApplyKitchenAliases reads from _tokens.
        _tokens = (ResourceDictionary)AvaloniaXamlLoader.Load(new Uri(TokensUri));
        app.Resources.MergedDictionaries.Add(_tokens);

        _styles = GarvoraStyles.Build();
        app.Styles.Add(_styles);

        // Handlers are attached before the first Apply so that later system changes are not
        // missed. Uninstall detaches the same two.
        app.ActualThemeVariantChanged += OnThemeVariantChanged;
        if (app.PlatformSettings is { } ps)
            ps.ColorValuesChanged += OnPlatformColorsChanged;
        Apply(preferences);
    }

    internal static void Uninstall()
    {
        if (_app is { } app)
        {
            app.ActualThemeVariantChanged -= OnThemeVariantChanged;
            if (app.PlatformSettings is { } ps)
                ps.ColorValuesChanged -= OnPlatformColorsChanged;
            // Only keys recorded in Owned are removed; resources the app set itself are left in
            // place.
            foreach (var key in Owned)
                app.Resources.Remove(key);
            if (_tokens is not null) app.Resources.MergedDictionaries.Remove(_tokens);
            if (_styles is not null) app.Styles.Remove(_styles);
            RemoveAccent(app);
        }
        _app = null;
        _tokens = null;
        _styles = null;
        Owned.Clear();
        Preferences = UiPreferences.Default;
        Palette = GarvoraPalette.Brand;
    }

    /// <summary>Применить новые предпочтения: переключить тему, плотность и язык без перезапуска, затем поднять <see cref="Changed"/>.</summary>
    public static void Apply(UiPreferences preferences)
    {
        var app = _app ?? throw new InvalidOperationException("Сначала GarvoraTheme.Install");
        Preferences = preferences;

        // Kitchen всегда тёмная, независимо от выбранной темы.
        var variant = Palette == GarvoraPalette.Kitchen
            ? ThemeVariant.Dark
            : preferences.Theme switch
            {
                ThemeChoice.Light => ThemeVariant.Light,
                ThemeChoice.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
        // Computed separately from variant: for a system choice the requested variant is Default,
        // and brightness comes from the system.
        IsDark = ThemeResolver.IsDark(preferences.Theme, SystemTheme.IsDark(app), Palette);

        // Значения сначала собираются в _pending, а в app.Resources пишутся только изменившиеся.
        var pending = new Dictionary<object, object>();
        // The finally clears _pending even if a step throws. Set then writes straight to Resources
        // instead of into a discarded dictionary.
        _pending = pending;
        try
        {
            if (Palette == GarvoraPalette.Kitchen)
                ApplyKitchenAliases(app);
            ApplyDensity(app, DensityMetrics.For(preferences.Density));
        }
        finally
        {
            _pending = null;
        }

        // Keys owned from the previous Apply but not produced this time are removed, for example a
        // Kitchen alias whose token lookup failed.
        foreach (var key in Owned.Where(k => !pending.ContainsKey(k)).ToList())
            app.Resources.Remove(key);
        Owned.Clear();
        foreach (var (key, value) in pending)
        {
            // Values that compare equal (sizes, Thickness, Color) are not reassigned, so they
            // raise no resource change. Owned still records every pending key.
            if (!app.Resources.TryGetValue(key, out var current) || !Equals(current, value))
                app.Resources[key] = value;
            // Owned — все ключи, которыми управляет тема, даже если значение не пришлось перезаписывать.
            Owned.Add(key);
        }

        // При высоком контрасте акцент палитры снимается, остаются системные цвета.
        if (!SystemTheme.IsHighContrast(app))
            ApplyAccent(app);
        else
            RemoveAccent(app);

        // Assigning only on a real change avoids an extra variant switch. Default lets Avalonia
        // follow the system variant.
        if (app.RequestedThemeVariant != variant)
            app.RequestedThemeVariant = variant;

        GarvoraLanguage.SetOverride(preferences.Language);

        // Raised on every Apply, including reapplications after system colour changes. Sender is
        // null because the theme is static.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Appends ".Color" and resolves for the current actual variant: "Garvora.Brand.Brand" looks up
    /// "Garvora.Brand.Brand.Color". Returns null when not installed, when the key is missing, or
    /// when the value is not a Color.
    /// </summary>
    public static Color? ColorOf(string key) =>
        _app is not null && _app.TryGetResource(key + ".Color", _app.ActualThemeVariant, out var v) && v is Color c ? c : null;

    /// <summary>
    /// Внутри Apply кладёт значение в <see cref="_pending"/>; иначе пишет прямо в app.Resources
    /// и регистрирует ключ в <see cref="Owned"/>.
    /// </summary>
    private static void Set(Application app, object key, object value)
    {
        if (_pending is { } pending)
            pending[key] = value;
        else
        {
            app.Resources[key] = value;
            Owned.Add(key);
        }
    }

    /// <summary>
    /// rgb is 0xRRGGBB; bits above 24 are dropped and alpha comes from a. Example: 0x059669 gives
    /// A=0xFF, R=0x05, G=0x96, B=0x69.
    /// </summary>
    internal static Color ToColor(uint rgb, byte a = 0xFF) =>
        Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static void ApplyAccent(Application app)
    {
        // Palette changes only through Install. After the first build this returns early unless
        // high contrast removed the dictionary.
        if (_accent is not null && _accentPalette == Palette && app.Resources.MergedDictionaries.Contains(_accent)) return;

        var ramp = AccentRamp.For(Palette);
        var system = new ResourceDictionary();
        // The seven SystemAccentColor shades sit at the top level and apply to both variants.
        foreach (var (key, shade) in new[] { ("SystemAccentColor", AccentShade.Accent),
            ("SystemAccentColorLight1", AccentShade.Light1), ("SystemAccentColorLight2", AccentShade.Light2),
            ("SystemAccentColorLight3", AccentShade.Light3), ("SystemAccentColorDark1", AccentShade.Dark1),
            ("SystemAccentColorDark2", AccentShade.Dark2), ("SystemAccentColorDark3", AccentShade.Dark3) })
            system[key] = ToColor(FluentAccentMap.Shade(ramp, shade));

        // Brushes go into ThemeDictionaries, so lookup picks the Light or Dark set by the app's
        // actual variant.
        foreach (var (variant, dark) in new[] { (ThemeVariant.Light, false), (ThemeVariant.Dark, true) })
        {
            var dict = new ResourceDictionary();
            foreach (var (key, rgb, alpha) in FluentAccentMap.For(ramp, dark))
                dict[key] = new SolidColorBrush(ToColor(rgb), alpha);
            foreach (var (key, rgb) in AvaloniaFluentExtras(ramp, dark))
                dict[key] = new SolidColorBrush(Color.FromUInt32(rgb));
            system.ThemeDictionaries[variant] = dict;
        }

        // Заливки «опасных» кнопок; уже подключённый словарь акцента заменяется на том же месте.
        var danger = ToColor(GarvoraTokens.Brand.Danger);
        system[GarvoraTheme.Keys.DangerBackground] = new SolidColorBrush(danger);
        // Pointer-over and pressed reuse the same red at 0.9 and 0.8 opacity, shared by both
        // variants.
        system[GarvoraTheme.Keys.DangerBackgroundPointerOver] = new SolidColorBrush(danger, 0.9);
        system[GarvoraTheme.Keys.DangerBackgroundPressed] = new SolidColorBrush(danger, 0.8);

        var merged = app.Resources.MergedDictionaries;
        // Replacing at the same index keeps the accent dictionary's position among the merged
        // dictionaries, so lookup precedence does not shift between rebuilds.
        var at = _accent is not null ? merged.IndexOf(_accent) : -1;
        if (at >= 0) merged[at] = system;
        else merged.Add(system);
        _accent = system;
        _accentPalette = Palette;
    }

    /// <summary>Ключи Fluent-темы Avalonia, переопределяемые палитрой: цвет поверх акцента, акцентные заливки,
    /// нейтральные заливки и рамки кнопок, переключателей, полей ввода и выпадающих списков.</summary>
    internal static IEnumerable<(string Key, uint Rgb)> AvaloniaFluentExtras(AccentRamp ramp, bool dark)
    {
        // Text and glyphs on accent fills are opaque black in dark mode and opaque white in light
        // mode.
        var onAccent = dark ? 0xFF000000u : 0xFFFFFFFFu;
        // Shade returns RGB only, so alpha 0xFF is ORed in. Dark mode uses the Dark3 shade and
        // light mode uses Dark1.
        var accent = 0xFF000000u | FluentAccentMap.Shade(ramp, dark ? AccentShade.Dark3 : AccentShade.Dark1);
        foreach (var key in new[] { "AccentButtonForeground", "AccentButtonForegroundPointerOver",
            "AccentButtonForegroundPressed", "ToggleButtonForegroundChecked",
            "ToggleButtonForegroundCheckedPointerOver", "ToggleButtonForegroundCheckedPressed",
            "CheckBoxCheckGlyphForegroundChecked", "CheckBoxCheckGlyphForegroundCheckedPointerOver",
            "CheckBoxCheckGlyphForegroundCheckedPressed", "CheckBoxCheckGlyphForegroundIndeterminate",
            "RadioButtonCheckGlyphFill", "RadioButtonCheckGlyphFillPointerOver",
            "RadioButtonCheckGlyphFillPressed", "ToggleSwitchKnobFillOn",
            "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed" })
            yield return (key, onAccent);
        foreach (var key in new[] { "SliderTrackValueFill", "SliderTrackValueFillPointerOver",
            "SliderTrackValueFillPressed", "SystemControlHighlightAccentBrush" })
            yield return (key, accent);

        // Top byte is alpha: 0x0F = 15/255 ≈ 6%, 0xB3 = 179/255 ≈ 70%.
        var fill = dark ? 0x0FFFFFFFu : 0xB3FFFFFFu;        // 6% белого / 70% белого
        var fillOver = dark ? 0x15FFFFFFu : 0x80F9F9F9u;    // 8% белого / 50% #F9F9F9
        var fillPressed = dark ? 0x08FFFFFFu : 0x4DF9F9F9u; // 3% белого / 30% #F9F9F9
        var stroke = dark ? 0x24FFFFFFu : 0x29000000u;      // 14% белого / 16% чёрного
        yield return ("ButtonBackground", fill);
        yield return ("ButtonBackgroundPointerOver", fillOver);
        yield return ("ButtonBackgroundPressed", fillPressed);
        yield return ("ButtonBackgroundDisabled", dark ? 0x0BFFFFFFu : 0x4DF9F9F9u); // 4% белого / 30% #F9F9F9
        yield return ("ButtonBorderBrush", stroke);          // одна рамка на всех состояниях
        yield return ("ButtonBorderBrushPointerOver", stroke);
        yield return ("ButtonBorderBrushPressed", stroke);
        // Переключатели — как обычная кнопка.
        yield return ("ToggleButtonBackground", fill);
        yield return ("ToggleButtonBackgroundPointerOver", fillOver);
        yield return ("ToggleButtonBackgroundPressed", fillPressed);
        yield return ("ToggleButtonBorderBrush", stroke);
        // Поля ввода.
        yield return ("TextControlBackground", fill);
        yield return ("TextControlBackgroundPointerOver", fillOver);
        yield return ("TextControlBorderBrush", stroke);
        yield return ("TextControlBorderBrushPointerOver", stroke);
        // Выпадающие списки — та же база.
        yield return ("ComboBoxBackground", fill);
        yield return ("ComboBoxBackgroundPointerOver", fillOver);
        yield return ("ComboBoxBorderBrush", stroke);
        yield return ("ComboBoxBorderBrushPointerOver", stroke);
    }

    private static void RemoveAccent(Application app)
    {
        if (_accent is not null)
            app.Resources.MergedDictionaries.Remove(_accent);
        _accent = null;
        _accentPalette = null;
    }

    /// <summary>
    /// Every value goes through Set, so during Apply it is compared and written together with the
    /// other pending keys.
    /// </summary>
    private static void ApplyDensity(Application app, DensityMetrics m)
    {
        Set(app, Keys.ControlMinHeight, m.ControlMinHeight);
        Set(app, Keys.FontSize, m.FontSize);
        Set(app, Keys.TitleFontSize, m.TitleFontSize);
        Set(app, Keys.CaptionFontSize, m.CaptionFontSize);
        Set(app, Keys.IconSize, m.IconSize);
        // Left and right take HorizontalPadding; top and bottom take VerticalPadding.
        Set(app, Keys.Padding, new Thickness(m.HorizontalPadding, m.VerticalPadding, m.HorizontalPadding, m.VerticalPadding));
        Set(app, Keys.ListItemMinHeight, m.ListItemMinHeight);
        Set(app, Keys.NavItemMinHeight, m.NavItemMinHeight);
        Set(app, Keys.Spacing, m.Spacing);

        // Базовый размер шрифта нативных Fluent-контролов следует плотности.
        Set(app, "ControlContentThemeFontSize", m.FontSize);
    }

    private static void ApplyKitchenAliases(Application app)
    {
        // Kitchen values are read from the loaded tokens under the Dark variant, since Kitchen is
        // always dark. A key that is missing or not a Color is skipped, and Apply then removes its
        // earlier brand override.
        foreach (var (brand, kitchen) in ThemeResolver.Aliases(true, Palette))
        {
            if (!_tokens!.TryGetResource(kitchen + ".Color", ThemeVariant.Dark, out var value) || value is not Color color) continue;
            // Через Set: внутри Apply значения уходят в _pending, а не прямо в Resources.
            Set(app, brand + ".Color", color);
            Set(app, brand + ".Brush", new SolidColorBrush(color));
        }
    }

    private static void OnThemeVariantChanged(object? sender, EventArgs e)
    {
        // Kitchen всегда тёмная; Changed поднимается только при реальной смене яркости.
        if (_app is null) return;
        // Same rule as Apply: Kitchen counts as dark whatever the actual variant is.
        var dark = Palette == GarvoraPalette.Kitchen || _app.ActualThemeVariant == ThemeVariant.Dark;
        if (dark == IsDark) return;
        IsDark = dark;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Системные цвета могут смениться без смены светлого/тёмного варианта,
    /// поэтому тема переприменяется целиком.</summary>
    private static void OnPlatformColorsChanged(object? sender, PlatformColorValues e)
    {
        if (_app is null) return;
        // Apply трогает Application.Resources, поэтому выполняется на потоке UI.
        Dispatcher.UIThread.Post(() =>
        {
            if (_app is not null) Apply(Preferences);
        });
    }

    /// <summary>Ключи ресурсов и стилей темы.</summary>
    public static class Keys
    {
        public const string ControlMinHeight = "Garvora.Density.ControlMinHeight";
        public const string FontSize = "Garvora.Density.FontSize";
        public const string TitleFontSize = "Garvora.Density.TitleFontSize";
        public const string CaptionFontSize = "Garvora.Density.CaptionFontSize";
        public const string IconSize = "Garvora.Density.IconSize";
        public const string Padding = "Garvora.Density.Padding";
        public const string ListItemMinHeight = "Garvora.Density.ListItemMinHeight";
        public const string NavItemMinHeight = "Garvora.Density.NavItemMinHeight";
        public const string Spacing = "Garvora.Density.Spacing";
        public const string PrimaryButton = "Garvora.Style.PrimaryButton";
        public const string DangerButton = "Garvora.Style.DangerButton";
        public const string IconButton = "Garvora.Style.IconButton";
        public const string Switch = "Garvora.Switch";
        public const string Radio = "Garvora.Radio";
        public const string TextHeadline = "Garvora.Text.Headline";
        public const string TextTitle = "Garvora.Text.Title";
        public const string TextBody = "Garvora.Text.Body";
        public const string TextMuted = "Garvora.Text.Muted";
        public const string TextCaption = "Garvora.Text.Caption";
        public const string TextSection = "Garvora.Text.Section";
        public const string Card = "Garvora.Card";
        public const string Divider = "Garvora.Divider";
        /// <summary>
        /// Written only by ApplyAccent. These keys exist only while the accent dictionary is
        /// merged, so not under high contrast.
        /// </summary>
        internal const string DangerBackground = "Garvora.Danger.Background";
        internal const string DangerBackgroundPointerOver = "Garvora.Danger.BackgroundPointerOver";
        internal const string DangerBackgroundPressed = "Garvora.Danger.BackgroundPressed";
    }
}
