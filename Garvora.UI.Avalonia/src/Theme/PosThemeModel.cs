using System.Globalization;

namespace Garvora.UI.Theme;

/// <summary>Состояние, которое POS-атом показывает принудительно (<see cref="PosVisual.StateProperty"/>).</summary>
public enum PosVisualState { Normal, Hover, Pressed, Focus }

/// <summary>Тень в терминах CSS; Color — 0xRRGGBB, прозрачность — Alpha.</summary>
public sealed record GarvoraPosShadow(double X, double Y, double Blur, double Spread, uint Color, double Alpha);

/// <summary>Свечение вокруг атома; Color — 0xRRGGBB.</summary>
public sealed record GarvoraPosGlow(double Blur, uint Color, double Alpha);

/// <summary>Отступы или толщина рамки по сторонам.</summary>
public sealed record PosThickness(double Left, double Top, double Right, double Bottom)
{
    public PosThickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
    public PosThickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
}

/// <summary>
/// Тень в терминах WPF DropShadowEffect: направление в градусах против часовой стрелки от оси X,
/// глубина, размытие, цвет 0xRRGGBB и непрозрачность.
/// </summary>
public sealed record PosEffect(double Direction, double ShadowDepth, double BlurRadius, uint Color, double Opacity)
{
    /// <summary>The same shadow as a drop-shadow effect; a missing shadow gives a fully transparent one.</summary>
    public static PosEffect From(GarvoraPosShadow? s) => s is null
        ? new(0, 0, 0, 0, 0)
        : new((Math.Atan2(-s.Y, s.X) * 180 / Math.PI + 360) % 360, Math.Sqrt(s.X * s.X + s.Y * s.Y), s.Blur, s.Color, s.Alpha);
}

/// <summary>Нажатие: масштаб, а при масштабе ровно 1 — сдвиг вниз на ShiftY.</summary>
public sealed record PosPress(double Scale, double ShiftY);

/// <summary>
/// Палитра POS-экрана. Цвета — 0xAARRGGBB. KeyStyle: "raised" (клавиша с кромкой),
/// "soft" (клавиша с тенью) или "flat". FontNumeric: "mono" или "ui".
/// </summary>
public sealed record GarvoraPosTheme(
    bool IsDark,
    uint Bg, uint Surface, uint SurfaceAlt, uint Border, uint BorderStrong,
    uint TextPrimary, uint TextSecondary, uint TextMuted,
    uint Accent, uint OnAccent, uint Danger, uint Success, uint Warning, uint Info,
    string KeyStyle, string FontNumeric,
    GarvoraPosShadow? Shadow1, GarvoraPosShadow? Shadow2, GarvoraPosGlow? Glow, double BorderWidth = 1)
{
    public uint SelectedBorder => Accent;
    public uint FocusRing => Accent;
    /// <summary>The gap between the control and its focus ring takes the surface colour.</summary>
    public uint FocusRingGap => Surface;
}

/// <summary>Встроенные палитры POS.</summary>
public static class GarvoraPosThemes
{
    public static GarvoraPosTheme Light { get; } = new(false,
        Bg: 0xFFF3F4F6, Surface: 0xFFFFFFFF, SurfaceAlt: 0xFFF1F5F9, Border: 0xFFE2E8F0, BorderStrong: 0xFFCBD5E1,
        TextPrimary: 0xFF111827, TextSecondary: 0xFF374151, TextMuted: 0xFF64748B,
        Accent: 0xFF059669, OnAccent: 0xFFFFFFFF, Danger: 0xFFDC2626, Success: 0xFF16A34A, Warning: 0xFFD97706, Info: 0xFF0284C7,
        KeyStyle: "raised", FontNumeric: "ui",
        Shadow1: new(0, 1, 3, 0, 0x0F172A, 0.10), Shadow2: new(0, 12, 32, -4, 0x0F172A, 0.18), Glow: null);

    public static GarvoraPosTheme Dark { get; } = new(true,
        Bg: 0xFF0F172A, Surface: 0xFF1F2937, SurfaceAlt: 0xFF27272A, Border: 0xFF3F3F46, BorderStrong: 0xFF52525B,
        TextPrimary: 0xFFE5E7EB, TextSecondary: 0xFFD4D4D8, TextMuted: 0xFFA1A1AA,
        Accent: 0xFF10B981, OnAccent: 0xFF000000, Danger: 0xFFEF4444, Success: 0xFF22C55E, Warning: 0xFFF59E0B, Info: 0xFF38BDF8,
        KeyStyle: "soft", FontNumeric: "mono",
        Shadow1: new(0, 1, 3, 0, 0x000000, 0.40), Shadow2: new(0, 12, 32, -4, 0x000000, 0.55), Glow: new(12, 0x10B981, 0.35));
}

/// <summary>Признаки представления POS. SyncKitTone — подстраивать светлую/тёмную тему кита под палитру.</summary>
public sealed record PosThemeOptions(bool SyncKitTone = true)
{
    public static PosThemeOptions Default { get; } = new();
}

/// <summary>Палитра, выбранная по имени темы.</summary>
public sealed record PosThemeSelection(string Id, GarvoraPosTheme Theme)
{
    /// <summary>
    /// themeId "light" or "dark" (any case) picks that palette; any other id falls back to themeBase,
    /// then to light. An accent "#RRGGBB" replaces the palette accent; a malformed one is ignored.
    /// </summary>
    public static PosThemeSelection Resolve(string? themeId, string? themeBase = null, string? accent = null)
    {
        var id = new[] { themeId, themeBase }.Select(x => x?.Trim().ToLowerInvariant())
            .FirstOrDefault(x => x is "light" or "dark") ?? "light";
        var theme = id == "dark" ? GarvoraPosThemes.Dark : GarvoraPosThemes.Light;
        if (accent?.TrimStart('#') is { Length: 6 } hex
            && uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            theme = theme with { Accent = 0xFF000000 | rgb };
        return new(id, theme);
    }
}

/// <summary>Вид ресурса палитры; задаёт тип <see cref="PosResource.Value"/>.</summary>
public enum PosResourceKind { Color, Number, Radius, Thickness, FontWeight, FontFamily, Effect, Press }

/// <summary>
/// Один ресурс палитры. Value: Color — uint 0xAARRGGBB; Number и Radius — double;
/// Thickness — <see cref="PosThickness"/>; FontWeight — int; FontFamily — "ui" или "mono";
/// Effect — <see cref="PosEffect"/>; Press — <see cref="PosPress"/>.
/// </summary>
public sealed record PosResource(PosResourceKind Kind, string Key, object Value);

/// <summary>Палитра POS как плоский список ресурсов, без привязки к UI-фреймворку.</summary>
public static class PosThemeResources
{
    /// <summary>Классы стилей.</summary>
    public static class Styles
    {
        /// <summary>Text roles that grey out when disabled.</summary>
        public static IReadOnlyList<string> Text { get; } =
        [
            "Pos.Text.Caption", "Pos.Text.Label", "Pos.Text.Body", "Pos.Text.Title", "Pos.Text.Price",
            "Pos.Text.LineTotal", "Pos.Text.Total", "Pos.Text.Key", "Pos.Text.Hero", "Pos.Text.Display",
        ];
    }

    /// <summary>
    /// Every Pos.* resource of the palette. Colours not in the palette are mixed from it: hover and
    /// pressed accents shift toward white on dark and black on light, soft fills are the colour
    /// over the surface. The options change no value.
    /// </summary>
    public static IReadOnlyList<PosResource> For(GarvoraPosTheme t, PosThemeOptions? options = null)
    {
        var list = new List<PosResource>(160);
        void Add(PosResourceKind kind, string key, object value) => list.Add(new(kind, "Pos." + key, value));
        void Color(string key, uint argb) => Add(PosResourceKind.Color, key, argb);

        var ink = t.IsDark ? 0xFFFFFFFFu : 0xFF000000u;
        uint Soft(uint c) => Mix(t.Surface, c, t.IsDark ? 0.22 : 0.12);
        uint Strong(uint c) => Mix(c, ink, t.IsDark ? 0.3 : 0.25);
        var accentText = Strong(t.Accent);
        var pressed = Mix(t.SurfaceAlt, t.TextPrimary, 0.1);

        Color("BgApp", t.Bg); Color("BgPanel", t.Surface); Color("BgSurface", t.Surface);
        Color("BgSurfaceAlt", t.SurfaceAlt); Color("BgInput", t.Surface); Color("BgStrip", t.SurfaceAlt);
        Color("BgOverlay", t.IsDark ? 0x99000000u : 0x660F172Au);
        Color("Border", t.Border); Color("BorderStrong", t.BorderStrong); Color("Divider", t.Border);
        Color("TextPrimary", t.TextPrimary); Color("TextSecondary", t.TextSecondary); Color("TextMuted", t.TextMuted);
        Color("DisabledBg", t.SurfaceAlt); Color("DisabledBorder", t.Border); Color("DisabledText", Mix(t.TextMuted, t.Surface, 0.4));
        Color("Accent", t.Accent); Color("AccentHover", Mix(t.Accent, ink, 0.1)); Color("AccentPressed", Mix(t.Accent, ink, 0.2));
        Color("AccentSoft", Soft(t.Accent)); Color("AccentText", accentText);
        Color("OnAccent", t.OnAccent); Color("OnAccentSoft", accentText);
        Color("Danger", t.Danger); Color("DangerSoft", Soft(t.Danger)); Color("DangerText", Strong(t.Danger)); Color("OnDanger", 0xFFFFFFFF);
        Color("SuccessSoft", Soft(t.Success)); Color("SuccessText", Strong(t.Success));
        Color("WarningSoft", Soft(t.Warning)); Color("WarningText", Strong(t.Warning));
        Color("InfoSoft", Soft(t.Info)); Color("InfoText", Strong(t.Info));
        Color("KeyBg", t.Surface); Color("KeyBgHover", t.SurfaceAlt); Color("KeyBgPressed", pressed);
        Color("KeyBorder", t.Border); Color("KeyEdge", t.BorderStrong); Color("KeyText", t.TextPrimary);
        Color("TileBg", t.Surface); Color("TileBgHover", t.SurfaceAlt); Color("TileBgPressed", pressed);
        Color("TileBorder", t.Border); Color("TileText", t.TextPrimary); Color("TilePrice", accentText);
        Color("ChipBg", t.SurfaceAlt); Color("ChipBorder", t.Border); Color("ChipText", t.TextPrimary);
        Color("SelectedBg", Soft(t.Accent)); Color("SelectedBorder", t.SelectedBorder); Color("SelectedText", accentText);
        Color("FocusRing", t.FocusRing); Color("FocusRingGap", t.FocusRingGap);

        foreach (var (key, value) in new (string, double)[] { ("FontSize.Caption", 12), ("FontSize.Label", 13),
            ("FontSize.Body", 15), ("FontSize.Price", 15), ("FontSize.LineTotal", 16), ("FontSize.Title", 17),
            ("FontSize.Key", 22), ("FontSize.Total", 24), ("FontSize.Hero", 32), ("FontSize.Display", 44),
            ("Size.Target", 44), ("Size.Critical", 56), ("Size.Key", 64), ("Size.Tile", 88), ("Size.TileMinWidth", 120),
            ("Size.Chip", 36), ("Size.SwitchTrackWidth", 44), ("Size.SwitchTrackHeight", 24), ("Size.SwitchThumb", 16),
            ("Stripe.Width", 4) })
            Add(PosResourceKind.Number, key, value);

        foreach (var (key, value) in new (string, double)[] { ("RadiusSm", 6), ("RadiusMd", 10), ("RadiusLg", 14),
            ("RadiusXl", 20), ("Radius.Badge", 10), ("Radius.Chip", 18), ("Radius.Switch", 12), ("Radius.Tile", 14),
            ("Focus.RadiusMd", 14) })
            Add(PosResourceKind.Radius, key, value);

        var raised = t.KeyStyle == "raised";
        foreach (var (key, value) in new (string, PosThickness)[] { ("BorderThickness", new(t.BorderWidth)),
            ("Key.BorderThickness", new(t.BorderWidth)), ("Key.EdgeThickness", new(0, 0, 0, raised ? 3 : 0)),
            ("Divider.Thickness", new(0, 0, 0, 1)), ("Focus.Thickness", new(2)), ("Focus.GapThickness", new(2)),
            ("Focus.Margin", new(-4)), ("Stripe.Margin", new(0, 6)),
            ("Padding.Badge", new(8, 2)), ("Padding.Banner", new(12, 8)), ("Padding.Button", new(16, 8)),
            ("Padding.Chip", new(12, 6)), ("Padding.Field", new(12, 8)), ("Padding.Key", new(8)),
            ("Padding.ListItem", new(12, 8)), ("Padding.Panel", new(16)), ("Padding.Tile", new(12)), ("Padding.Window", new(24)) })
            Add(PosResourceKind.Thickness, key, value);

        Add(PosResourceKind.FontWeight, "Weight.Regular", 400);
        Add(PosResourceKind.FontWeight, "Weight.Medium", 500);
        Add(PosResourceKind.FontWeight, "Weight.Bold", 700);
        Add(PosResourceKind.FontFamily, "Font.Ui", "ui");
        Add(PosResourceKind.FontFamily, "Font.Numeric", t.FontNumeric);

        // Each effect carries, as a drop shadow, the palette shadow it starts from.
        var glow = t.Glow is { } g ? new GarvoraPosShadow(0, 0, g.Blur, 0, g.Color, g.Alpha) : null;
        var key2 = t.KeyStyle == "soft" ? t.Shadow1 : null;
        foreach (var (key, shadow) in new (string, GarvoraPosShadow?)[] { ("Effect.Shadow1", t.Shadow1),
            ("Effect.Shadow2", t.Shadow2), ("Effect.Glow", glow), ("Effect.Primary", t.Shadow1),
            ("Effect.RaisedHover", t.Shadow1), ("Effect.FlatHover", glow), ("Effect.Selected", null),
            ("Effect.Key", key2), ("Effect.KeyHover", key2) })
            Add(PosResourceKind.Effect, key, PosEffect.From(shadow));

        Add(PosResourceKind.Press, "Press.Button", new PosPress(0.98, 0));
        Add(PosResourceKind.Press, "Press.Tile", new PosPress(0.97, 0));
        // A raised key sinks into its edge; other keys shrink.
        Add(PosResourceKind.Press, "Press.Key", raised ? new PosPress(1, 2) : new PosPress(0.96, 0));
        return list;
    }

    /// <summary>Blends ARGB a toward b by t (0 gives a, 1 gives b), channel by channel, alpha included.</summary>
    internal static uint Mix(uint a, uint b, double t)
    {
        uint result = 0;
        for (var shift = 0; shift < 32; shift += 8)
        {
            double x = (a >> shift) & 0xFF, y = (b >> shift) & 0xFF;
            result |= (uint)Math.Round(x + (y - x) * t) << shift;
        }
        return result;
    }
}
