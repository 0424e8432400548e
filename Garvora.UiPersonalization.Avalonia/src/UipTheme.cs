/*
 * Builds the editor's text blocks, bordered surfaces and buttons as Avalonia controls, binding
 * every brush through Brush as a dynamic resource by key, so replacing a theme resource recolors
 * widgets that already exist. Each factory reads HighContrast only while it builds, and in high
 * contrast switches to the primary text brush, the plain background and 2-pixel borders. A later
 * contrast change does not rebuild or restyle widgets that were already made.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.UiPersonalization.Avalonia;

/// <summary>
/// Personalization-aware editor widget factories: resolve Garvora theme resources dynamically so
/// live overwrites propagate, and honor High Contrast.
/// </summary>
public static class UipTheme
{
    private const string TextPrimary = "Garvora.Brand.TextPrimary.Brush";

    /// <summary>
    /// Test seam: non-null overrides the process-global system-contrast probe (headless tests).
    /// Null (default) uses <see cref="SystemTheme"/>.
    /// </summary>
    public static Func<bool>? HighContrastOverride { get; set; }

    /// <summary>
    /// The override wins whenever it is set. The value is re-evaluated on every read, so Surface
    /// reads it once to keep the border thickness and brushes consistent.
    /// </summary>
    public static bool HighContrast => HighContrastOverride?.Invoke() ?? SystemTheme.IsHighContrast();

    public static TextBlock Text(string text, string role = "Garvora.Text.Body", double top = 0)
    {
        var textBlock = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) }
            .TextRole(role);
        // Binding after TextRole makes the primary text brush the last foreground set, which
        // replaces the role's color in high contrast.
        if (HighContrast)
        {
            Brush(textBlock, TextBlock.ForegroundProperty, TextPrimary);
        }

        return textBlock;
    }

    public static TextBlock Caption(string text, double top = 0)
    {
        var textBlock = Text(text, "Garvora.Text.Caption", top);
        // In high contrast Text has already bound the primary text brush, so the muted color is
        // only applied outside it.
        if (!HighContrast)
        {
            Brush(textBlock, TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        }

        return textBlock;
    }

    public static TextBlock Error(string text)
    {
        var textBlock = Text(text, "Garvora.Text.Caption", 2);
        textBlock.FontWeight = FontWeight.SemiBold;
        // Error always binds its own foreground, replacing any brush Text set, and uses the
        // primary text color instead of the danger color in high contrast.
        Brush(textBlock, TextBlock.ForegroundProperty, HighContrast ? TextPrimary : "Garvora.Brand.Danger.Brush");
        return textBlock;
    }

    public static Border Surface(Control child)
    {
        var hc = HighContrast;
        var border = new Border
        {
            Child = child,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(hc ? 2 : 1),
            Margin = new Thickness(0, 4, 0, 4),
        };
        Brush(border, Border.BackgroundProperty, hc ? "Garvora.Brand.Bg.Brush" : "Garvora.Brand.Surface.Brush");
        Brush(border, Border.BorderBrushProperty, hc ? TextPrimary : "Garvora.Brand.Border.Brush");
        return border;
    }

    public static Button Button(UiElementSpec spec, bool primary, Action onClick)
    {
        var button = new Button
        {
            Content = spec.Label,
            MinHeight = spec.MinHeight,
            Padding = new Thickness(14, 6, 14, 6),
            IsEnabled = spec.Enabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // In high contrast the primary style is skipped, so primary and secondary buttons get the
        // same 2-pixel border.
        if (primary && !HighContrast)
        {
            button.Primary();
        }

        if (HighContrast)
        {
            button.BorderThickness = new Thickness(2);
            Brush(button, TemplatedControl.BorderBrushProperty, TextPrimary);
        }

        // When Label is null, the accessible name falls back to Id.
        button.TestId(spec.Id).A11yName(spec.Label ?? spec.Id);
        button.Click += (_, _) => onClick();
        return button;
    }

    public static T Live<T>(T el, UiElementSpec spec) where T : Control
    {
        el.TestId(spec.Id);
        // A null label gives an empty automation name, unlike Button, which falls back to Id.
        AutomationProperties.SetName(el, spec.Label ?? "");
        if (spec.LiveRegion)
        {
            AutomationProperties.SetLiveSetting(el, AutomationLiveSetting.Polite);
        }

        return el;
    }

    internal static void Brush(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(
                property,
                new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
}
