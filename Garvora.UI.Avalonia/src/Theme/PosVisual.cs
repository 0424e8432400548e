/*
 * Declares attached properties that POS styles and templates can read from any Control: shadow,
 * stripe and edge brushes, edge thickness, visual state, placeholder text and an error flag. Each
 * Get/Set pair only forwards to GetValue and SetValue. The one piece of behaviour is in the static
 * constructor, which copies Placeholder into a TextBox's own PlaceholderText whenever it changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Garvora.UI.Theme;

/// <summary>
/// Присоединённые свойства POS-атомов: тень, полоска, кромка, состояние,
/// подсказка поля ввода и признак ошибки.
/// </summary>
public sealed class PosVisual : AvaloniaObject
{
    /// <summary>
    /// Тень атома.
    /// </summary>
    public static readonly AttachedProperty<BoxShadows> EffectProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, Control, BoxShadows>("Effect");

    /// <summary>
    /// Кисть цветной полоски у кромки.
    /// </summary>
    public static readonly AttachedProperty<IBrush?> StripeBrushProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, Control, IBrush?>("StripeBrush");

    /// <summary>
    /// Кисть кромки.
    /// </summary>
    public static readonly AttachedProperty<IBrush?> EdgeBrushProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, Control, IBrush?>("EdgeBrush");

    /// <summary>
    /// Ширина кромки.
    /// </summary>
    public static readonly AttachedProperty<Thickness> EdgeThicknessProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, Control, Thickness>("EdgeThickness");

    /// <summary>
    /// Визуальное состояние атома.
    /// </summary>
    public static readonly AttachedProperty<PosVisualState> StateProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, Control, PosVisualState>("State", PosVisualState.Normal);

    /// <summary>
    /// Подсказка пустого поля ввода; у <see cref="TextBox"/> попадает в <c>PlaceholderText</c>.
    /// </summary>
    public static readonly AttachedProperty<string?> PlaceholderProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, Control, string?>("Placeholder");

    /// <summary>
    /// Признак ошибки поля ввода.
    /// </summary>
    public static readonly AttachedProperty<bool> HasErrorProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, Control, bool>("HasError");

    /// <summary>
    /// Private constructor: the type only owns the registrations and is never instantiated.
    /// </summary>
    private PosVisual() { }

    /// <summary>
    /// Runs once before the first access to the type's static fields, so the handler is in place
    /// before any Placeholder value can be set through them.
    /// </summary>
    static PosVisual()
    {
        // Fires only for TextBox instances; on other controls Placeholder is merely stored.
        // Clearing it sets PlaceholderText to null.
        PlaceholderProperty.Changed.AddClassHandler<TextBox>(
            (t, e) => t.PlaceholderText = e.NewValue as string);
    }

    /// <summary>
    /// The Get/Set naming is what Avalonia looks for, so XAML can use these as attached properties.
    /// </summary>
    public static BoxShadows GetEffect(Control o) => o.GetValue(EffectProperty);
    public static void SetEffect(Control o, BoxShadows v) => o.SetValue(EffectProperty, v);

    public static IBrush? GetStripeBrush(Control o) => o.GetValue(StripeBrushProperty);
    public static void SetStripeBrush(Control o, IBrush? v) => o.SetValue(StripeBrushProperty, v);

    public static IBrush? GetEdgeBrush(Control o) => o.GetValue(EdgeBrushProperty);
    public static void SetEdgeBrush(Control o, IBrush? v) => o.SetValue(EdgeBrushProperty, v);

    public static Thickness GetEdgeThickness(Control o) => o.GetValue(EdgeThicknessProperty);
    public static void SetEdgeThickness(Control o, Thickness v) => o.SetValue(EdgeThicknessProperty, v);

    /// <summary>
    /// State falls back to Normal when never set; the other properties default to their type's
    /// default, such as null brushes, zero thickness and false.
    /// </summary>
    public static PosVisualState GetState(Control o) => o.GetValue(StateProperty);
    public static void SetState(Control o, PosVisualState v) => o.SetValue(StateProperty, v);

    public static string? GetPlaceholder(Control o) => o.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(Control o, string? v) => o.SetValue(PlaceholderProperty, v);

    public static bool GetHasError(Control o) => o.GetValue(HasErrorProperty);
    public static void SetHasError(Control o, bool v) => o.SetValue(HasErrorProperty, v);
}
