/*
 * Builds the point-of-sale Avalonia style set in code, from a table of button roles and a series
 * of fixed groups. Build collects role, list-item, text-entry, switch, container, typography and
 * focus-ring styles into one Styles collection. Each style is assembled by the small Style and
 * Setter helpers, and nearly every value is a DynamicResourceExtension on a theme token, so
 * colours and sizes resolve at runtime from the resources in scope. Button, list-item and switch
 * styles install templates built here; the named parts of those templates are registered in the
 * template name scope, and the state styles then reach them by name through Template() selectors.
 * Within each control the styles are added in a fixed order so that later states take precedence,
 * and hover, pressed and focus are each added twice: once for the real pseudo-class and once for a
 * forced PosVisual.StateProperty value.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace Garvora.UI.Theme;

/// <summary>
/// The designed POS styling surface built PROGRAMMATICALLY from the
/// semantic/typography/sizing tokens (the sibling partial holds the keys).
/// Every visual knob reads a theme token through a dynamic resource, so the
/// roles own the whole visual ladder — rest, hover, pressed, selected,
/// disabled — as setters on the live PartChrome.
/// </summary>
public static partial class GarvoraPosStyles
{
    // Template part names shared by the templates and the selectors.
    public const string PartRoot = "PosRoot";
    /// <summary>
    /// These names are shared between the templates below and the Template().Name(...) selectors.
    /// Renaming one side without the other leaves the selector matching nothing, so the state
    /// styles stop reaching that part without any error.
    /// </summary>
    public const string PartChrome = "PosChrome";
    public const string PartEdge = "PosEdge";
    public const string PartStripe = "PosStripe";
    public const string PartSelectedStripe = "PosSelectedStripe";
    public const string PartCheck = "PosCheck";
    public const string PartContent = "PosContent";
    public const string PartTrack = "PosTrack";
    public const string PartThumb = "PosThumb";
    /// <summary>
    /// Unlike the other part names, this one is not created here. AddTextBox keeps the TextBox's
    /// existing template and aims its state styles at the Border of this name inside it.
    /// </summary>
    public const string PartFieldBorder = "PART_BorderElement"; // TextBox chrome

    /// <summary>
    /// Path markup of three points joined by two line segments. The check Path in ButtonTemplate
    /// scales it uniformly into its fixed box.
    /// </summary>
    private const string CheckPath = "M 1,7 L 5.5,11.5 L 15,2";

    /// <summary>
    /// Holds the role keys in Roles order. It is assigned by the static constructor alongside Keys.
    /// </summary>
    public static IReadOnlyList<string> ButtonRoles { get; }

    /// <summary>Tabular numerals for any pluggable control — prices/qty/targets.</summary>
    public static FontFeatureCollection TabularNumerals { get; } = new() { FontFeature.Parse("tnum") };

    /// <summary>
    /// Each call builds new Style objects and new templates. The role styles come first, one role
    /// after another in Roles order, and the other groups follow.
    /// </summary>
    public static Styles Build()
    {
        var styles = new Styles();
        // Each AddRole call appends that role's whole state ladder before the next role starts, so
        // the styles of different roles never interleave.
        foreach (var role in Roles)
            AddRole(styles, role);
        AddListBoxItem(styles);
        AddTextBox(styles);
        AddSwitch(styles);
        AddContainers(styles);
        AddText(styles);
        // This group is added last. It only sets FocusAdorner on controls that carry the
        // Pos.FocusVisual class.
        AddFocusVisual(styles);
        return styles;
    }

    /// <summary>
    /// Describes one button look. The positional parameters are resource keys for background,
    /// border and foreground at rest, on hover and when pressed, plus a hover shadow key, where
    /// null clears the shadow. The init properties carry rarer overrides with shared defaults.
    /// Every string is a resource key, except that "Transparent" is turned into Brushes.Transparent
    /// by Brush.
    /// </summary>
    private sealed record Role(
        string Key,
        string Bg, string Border, string Fg,
        string HoverBg, string HoverBorder, string HoverFg, string? HoverEffect,
        string PressedBg, string PressedBorder, string PressedFg)
    {
        /// <summary>
        /// Resting shadow key. When it is null, the role's base style sets an empty BoxShadows, so
        /// the button has no shadow at rest.
        /// </summary>
        public string? Effect { get; init; }
        /// <summary>
        /// Sets the :checked colours and shadow. They default to the shared selection tokens, and a
        /// role can override each one separately. A null SelEffect gives an empty shadow while
        /// checked.
        /// </summary>
        public string? SelBg { get; init; } = "Pos.SelectedBg";
        public string? SelBorder { get; init; } = "Pos.SelectedBorder";
        public string? SelFg { get; init; } = "Pos.SelectedText";
        public string? SelEffect { get; init; } = "Pos.Effect.Selected";
        /// <summary>
        /// Typography and sizing keys used by most roles. Primary, DangerSolid, Key, Tile, Chip and
        /// ListItem each override some of them.
        /// </summary>
        public string FontSize { get; init; } = "Pos.FontSize.Body";
        public string FontWeight { get; init; } = "Pos.Weight.Medium";
        public string FontFamily { get; init; } = "Pos.Font.Ui";
        public string MinHeight { get; init; } = "Pos.Size.Target";
        public string MinWidth { get; init; } = "Pos.Size.Target";
        public string Padding { get; init; } = "Pos.Padding.Button";
        public string Radius { get; init; } = "Pos.RadiusMd";
        public string BorderThickness { get; init; } = "Pos.BorderThickness";
        /// <summary>
        /// Key of the render transform applied while the button is pressed. The rest and disabled
        /// styles both set RenderTransform back to null.
        /// </summary>
        public string Press { get; init; } = "Pos.Press.Button";
        /// <summary>
        /// Copied to the presenter's content alignment through the template. Tile stretches both
        /// ways so its content can fill the whole face.
        /// </summary>
        public HorizontalAlignment ContentH { get; init; } = HorizontalAlignment.Center;
        public VerticalAlignment ContentV { get; init; } = VerticalAlignment.Center;
        /// <summary>
        /// When true, the PosCheck path is shown while the button is :checked. Otherwise it stays
        /// hidden in every state.
        /// </summary>
        public bool ShowCheck { get; init; }
        /// <summary>
        /// When true, the PosSelectedStripe border is shown while the button is :checked.
        /// </summary>
        public bool SelectedStripe { get; init; }
        /// <summary>
        /// The raised edge: an edge-coloured layer under the face, with the
        /// chrome inset by the edge thickness on top of it.
        /// </summary>
        public bool RaisedEdge { get; init; }
        /// <summary>
        /// Adds a separate style that stretches the button itself horizontally, not only its
        /// content.
        /// </summary>
        public bool Stretch { get; init; }
    }

    /// <summary>
    /// The order of this table sets the style order in Build and the order of ButtonRoles and Keys.
    /// Static field initializers run before the static constructor body, so Roles is already filled
    /// when that constructor projects its keys.
    /// </summary>
    private static readonly Role[] Roles =
    [
        new("Pos.Button.Primary",
            "Pos.Accent", "Pos.Accent", "Pos.OnAccent",
            "Pos.AccentHover", "Pos.AccentHover", "Pos.OnAccent", "Pos.Effect.Primary",
            "Pos.AccentPressed", "Pos.AccentPressed", "Pos.OnAccent")
        {
            // Primary uses the same key for its resting and hover shadow. Hovering therefore
            // changes only its colours and keeps the shadow.
            Effect = "Pos.Effect.Primary",
            FontSize = "Pos.FontSize.Title", FontWeight = "Pos.Weight.Bold",
            MinHeight = "Pos.Size.Critical", Radius = "Pos.RadiusLg",
            // The selection pair: a darker accent fill + on-accent text instead
            // of the global selection colours.
            SelBg = "Pos.AccentPressed", SelBorder = "Pos.AccentPressed", SelFg = "Pos.OnAccent",
        },
        new("Pos.Button.Secondary",
            "Pos.BgSurface", "Pos.BorderStrong", "Pos.TextPrimary",
            "Pos.BgSurfaceAlt", "Pos.BorderStrong", "Pos.TextPrimary", "Pos.Effect.RaisedHover",
            "Pos.KeyBgPressed", "Pos.BorderStrong", "Pos.TextPrimary")
        {
            Effect = "Pos.Effect.Shadow1",
        },
        new("Pos.Button.Tonal",
            "Pos.AccentSoft", "Pos.AccentSoft", "Pos.OnAccentSoft",
            "Pos.AccentSoft", "Pos.SelectedBorder", "Pos.OnAccentSoft", "Pos.Effect.FlatHover",
            "Pos.KeyBgPressed", "Pos.KeyBgPressed", "Pos.KeyText"),
        new("Pos.Button.Danger",
            "Pos.DangerSoft", "Pos.DangerSoft", "Pos.DangerText",
            "Pos.DangerSoft", "Pos.Danger", "Pos.DangerText", "Pos.Effect.FlatHover",
            "Pos.Danger", "Pos.Danger", "Pos.OnDanger"),
        // Solid Danger with on-danger text for destructive ACTIONS the cashier
        // must not miss (delete, remove serial, cancel sale); Danger stays the
        // soft kit.
        new("Pos.Button.DangerSolid",
            "Pos.Danger", "Pos.Danger", "Pos.OnDanger",
            "Pos.DangerText", "Pos.DangerText", "Pos.OnDanger", "Pos.Effect.RaisedHover",
            "Pos.DangerText", "Pos.DangerText", "Pos.OnDanger")
        {
            Effect = "Pos.Effect.Shadow1",
            FontWeight = "Pos.Weight.Bold",
        },
        new("Pos.Button.Quiet",
            "Transparent", "Transparent", "Pos.AccentText",
            "Pos.AccentSoft", "Pos.AccentSoft", "Pos.OnAccentSoft", "Pos.Effect.FlatHover",
            "Pos.KeyBgPressed", "Pos.KeyBgPressed", "Pos.KeyText"),
        new("Pos.Button.Key",
            "Pos.KeyBg", "Pos.KeyBorder", "Pos.KeyText",
            "Pos.KeyBgHover", "Pos.KeyBorder", "Pos.KeyText", "Pos.Effect.KeyHover",
            "Pos.KeyBgPressed", "Pos.KeyBorder", "Pos.KeyText")
        {
            FontSize = "Pos.FontSize.Key", FontFamily = "Pos.Font.Numeric",
            MinHeight = "Pos.Size.Key", MinWidth = "Pos.Size.Key",
            Padding = "Pos.Padding.Key",
            BorderThickness = "Pos.Key.BorderThickness",
            Effect = "Pos.Effect.Key", Press = "Pos.Press.Key",
            RaisedEdge = true,
        },
        new("Pos.Button.Tile",
            "Pos.TileBg", "Pos.TileBorder", "Pos.TileText",
            "Pos.TileBgHover", "Pos.TileBorder", "Pos.TileText", "Pos.Effect.RaisedHover",
            "Pos.TileBgPressed", "Pos.TileBorder", "Pos.TileText")
        {
            Effect = "Pos.Effect.Shadow1",
            MinHeight = "Pos.Size.Tile", MinWidth = "Pos.Size.TileMinWidth",
            Padding = "Pos.Padding.Tile", Radius = "Pos.Radius.Tile", Press = "Pos.Press.Tile",
            ContentH = HorizontalAlignment.Stretch, ContentV = VerticalAlignment.Stretch,
        },
        new("Pos.Chip",
            "Pos.ChipBg", "Pos.ChipBorder", "Pos.ChipText",
            "Pos.ChipBg", "Pos.BorderStrong", "Pos.ChipText", "Pos.Effect.FlatHover",
            "Pos.KeyBgPressed", "Pos.BorderStrong", "Pos.ChipText")
        {
            FontSize = "Pos.FontSize.Label",
            MinHeight = "Pos.Size.Chip", MinWidth = "Pos.Size.Chip",
            Padding = "Pos.Padding.Chip", Radius = "Pos.Radius.Chip", ShowCheck = true,
        },
        new("Pos.ListItem",
            "Transparent", "Transparent", "Pos.TextPrimary",
            "Pos.BgSurfaceAlt", "Transparent", "Pos.TextPrimary", null,
            "Pos.KeyBgPressed", "Transparent", "Pos.TextPrimary")
        {
            FontWeight = "Pos.Weight.Regular",
            Padding = "Pos.Padding.ListItem", Radius = "Pos.RadiusSm",
            ContentH = HorizontalAlignment.Stretch, Stretch = true,
            SelBorder = "Transparent", SelEffect = null, SelectedStripe = true,
        },
    ];

    /// <summary>
    /// Appends every style for one role, in the order that sets precedence: base look, optional
    /// stretch, hidden parts, hover, checked, optional check and stripe, pressed, disabled, and
    /// then keyboard focus. For example, a Pos.Button.Key that is both under the pointer and
    /// pressed ends with Pos.KeyBgPressed on the chrome and no shadow, because the pressed styles
    /// come after the hover ones.
    /// </summary>
    private static void AddRole(Styles s, Role r)
    {
        // This local function captures r, so every selector built in this call is limited to
        // Button-derived controls that carry this role's class. Is<Button> also matches subclasses
        // such as ToggleButton, which is what lets the :checked styles apply.
        Selector Of(Selector x) => x.Is<Button>().Class(r.Key);

        // Base style set on the control itself. The ButtonTemplate chrome template-binds its
        // background, border, thickness, radius and shadow to these control properties, so the
        // resting look flows in through the template. ClipToBounds is false so that drop shadows
        // drawn outside the control's bounds stay visible.
        s.Add(Style(Of,
        [
            Setter(TemplatedControl.TemplateProperty, ButtonTemplate()),
            Setter(Visual.ClipToBoundsProperty, false),
            Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Setter(TemplatedControl.FontFamilyProperty, Dyn(r.FontFamily)),
            Setter(TemplatedControl.FontSizeProperty, Dyn(r.FontSize)),
            Setter(TemplatedControl.FontWeightProperty, Dyn(r.FontWeight)),
            Setter(TemplatedControl.FontFeaturesProperty, (object)TabularNumerals),
            Setter(Layoutable.MinHeightProperty, Dyn(r.MinHeight)),
            Setter(Layoutable.MinWidthProperty, Dyn(r.MinWidth)),
            Setter(TemplatedControl.PaddingProperty, Dyn(r.Padding)),
            Setter(ContentControl.HorizontalContentAlignmentProperty, r.ContentH),
            Setter(ContentControl.VerticalContentAlignmentProperty, r.ContentV),
            Setter(TemplatedControl.BorderThicknessProperty, Dyn(r.BorderThickness)),
            Setter(TemplatedControl.CornerRadiusProperty, Dyn(r.Radius)),
            Setter(TemplatedControl.BackgroundProperty, Brush(r.Bg)),
            Setter(TemplatedControl.BorderBrushProperty, Brush(r.Border)),
            Setter(TemplatedControl.ForegroundProperty, Brush(r.Fg)),
            Setter(Visual.RenderTransformProperty, null),
            Setter(PosVisual.EffectProperty, r.Effect is null
                ? new BoxShadows()
                : Dyn(r.Effect)),
            Setter(PosVisual.EdgeBrushProperty, r.RaisedEdge ? Dyn("Pos.KeyEdge") : null),
            Setter(PosVisual.EdgeThicknessProperty,
                r.RaisedEdge ? Dyn("Pos.Key.EdgeThickness") : new Thickness(0)),
        ]));

        // Only Pos.ListItem sets Stretch. Keeping it in its own style leaves every other role at
        // the default horizontal alignment.
        if (r.Stretch)
            s.Add(Style(Of,
            [
                Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            ]));

        // The check mark and the selected stripe are hidden unless their role asks.
        s.Add(Style(x => Of(x).Template().OfType<Path>().Name(PartCheck),
        [
            Setter(Visual.IsVisibleProperty, false),
        ]));
        // Both hide styles are added for every role before any state style. This lets a later
        // :checked style turn either part back on.
        s.Add(Style(x => Of(x).Template().OfType<Border>().Name(PartSelectedStripe),
        [
            Setter(Visual.IsVisibleProperty, false),
        ]));

        // State ladder, later wins: hover < selected < pressed < disabled. The
        // pseudo-class and the forced PosVisual state activate the same setters.
        foreach (var on in Activated(Of, ":pointerover", PosVisualState.Hover))
        {
            // The foreground is set on the control. The presenter and the check path pick it up
            // through their template bindings to Foreground.
            s.Add(Style(x => on(x),
            [
                Setter(TemplatedControl.ForegroundProperty, Brush(r.HoverFg)),
            ]));
            // Hover colours are set on the chrome Border itself. A null HoverEffect, as for
            // Pos.ListItem, sets an empty shadow instead of keeping the resting one.
            s.Add(Style(x => on(x).Template().OfType<Border>().Name(PartChrome),
            [
                Setter(Border.BackgroundProperty, Brush(r.HoverBg)),
                Setter(Border.BorderBrushProperty, Brush(r.HoverBorder)),
                Setter(Border.BoxShadowProperty, r.HoverEffect is null
                    ? new BoxShadows()
                    : Dyn(r.HoverEffect)),
            ]));
        }

        // Checked puts r.SelFg on the control and SelBg, SelBorder and SelEffect on the chrome.
        // These styles come after hover, so a checked button under the pointer keeps its selection
        // colours.
        s.Add(Style(x => Of(x).Class(":checked"),
        [
            Setter(TemplatedControl.ForegroundProperty, Brush(r.SelFg)),
        ]));
        // For Pos.ListItem, SelBorder "Transparent" becomes Brushes.Transparent and a null
        // SelEffect becomes an empty BoxShadows. A selected list item therefore shows the
        // Pos.SelectedBg fill with no coloured border and no shadow.
        s.Add(Style(x => Of(x).Class(":checked").Template().OfType<Border>().Name(PartChrome),
        [
            Setter(Border.BackgroundProperty, Brush(r.SelBg)),
            Setter(Border.BorderBrushProperty, Brush(r.SelBorder)),
            Setter(Border.BoxShadowProperty, r.SelEffect is null
                ? new BoxShadows()
                : Dyn(r.SelEffect)),
        ]));

        // Only Pos.Chip sets ShowCheck. The check strokes in Foreground, so while checked it takes
        // SelFg.
        if (r.ShowCheck)
            s.Add(Style(x => Of(x).Class(":checked").Template().OfType<Path>().Name(PartCheck),
            [
                Setter(Visual.IsVisibleProperty, true),
            ]));

        // Only Pos.ListItem sets SelectedStripe. The stripe's fill is fixed to Pos.Accent in the
        // template, not taken from the role.
        if (r.SelectedStripe)
            s.Add(Style(x => Of(x).Class(":checked").Template().OfType<Border>().Name(PartSelectedStripe),
            [
                Setter(Visual.IsVisibleProperty, true),
            ]));

        // Pressed recolours the chrome, drops its shadow and applies the
        // role's press transform.
        foreach (var on in Activated(Of, ":pressed", PosVisualState.Pressed))
        {
            // The pressed transform goes on the control, so the whole button moves together, edge
            // layer included.
            s.Add(Style(x => on(x),
            [
                Setter(TemplatedControl.ForegroundProperty, Brush(r.PressedFg)),
                Setter(Visual.RenderTransformProperty, Dyn(r.Press)),
            ]));
            // The chrome shadow is cleared while pressed, whatever the role's Effect or SelEffect.
            // The edge layer keeps its EdgeBrush, because no pressed style touches it.
            s.Add(Style(x => on(x).Template().OfType<Border>().Name(PartChrome),
            [
                Setter(Border.BackgroundProperty, Brush(r.PressedBg)),
                Setter(Border.BorderBrushProperty, Brush(r.PressedBorder)),
                Setter(Border.BoxShadowProperty, new BoxShadows()),
            ]));
        }

        // Disabled comes after pressed, so its null RenderTransform cancels any press transform.
        // Its colours also replace those of hover, checked and pressed.
        s.Add(Style(x => Of(x).Class(":disabled"),
        [
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.DisabledText")),
            Setter(Visual.RenderTransformProperty, null),
        ]));
        s.Add(Style(x => Of(x).Class(":disabled").Template().OfType<Border>().Name(PartChrome),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.DisabledBg")),
            Setter(Border.BorderBrushProperty, Dyn("Pos.DisabledBorder")),
            Setter(Border.BoxShadowProperty, new BoxShadows()),
        ]));
        // Recolours the edge layer with the disabled border token. This way a raised key's edge
        // band matches the disabled chrome.
        s.Add(Style(x => Of(x).Class(":disabled").Template().OfType<Border>().Name(PartEdge),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.DisabledBorder")),
        ]));

        // Keyboard focus is added last, so Pos.Focus.Shadow replaces the chrome shadow set by any
        // earlier state, including the empty one from pressed or disabled.
        foreach (var on in Activated(Of, ":focus-visible", PosVisualState.Focus))
            s.Add(Style(x => on(x).Template().OfType<Border>().Name(PartChrome),
            [
                Setter(Border.BoxShadowProperty, Dyn("Pos.Focus.Shadow")),
            ]));
    }

    /// <summary>
    /// Turns one visual state into two selector builders. One matches the real pseudo-class; the
    /// other matches PosVisual.StateProperty equal to forced, so a state can be shown without real
    /// input. Each caller loops over both and adds the same setters twice.
    /// </summary>
    private static IEnumerable<Func<Selector, Selector>> Activated(
        Func<Selector, Selector> of, string pseudo, PosVisualState forced)
    {
        yield return x => of(x).Class(pseudo);
        yield return x => of(x).PropertyEquals(PosVisual.StateProperty, forced);
    }

    /// <summary>
    /// Builds the shared button visual tree: a root Panel with an edge Border underneath and the
    /// chrome Border on top, and the chrome holds two stripes and the content. Each call returns a
    /// new template, and AddRole calls it once per role.
    /// </summary>
    public static IControlTemplate ButtonTemplate() =>
        new FuncControlTemplate<Button>((b, scope) =>
        {
            // Bottom layer, filling the root with PosVisual.EdgeBrush and the button's corner
            // radius. Roles without RaisedEdge set EdgeBrush to null, so nothing is painted here
            // for them.
            var edge = new Border { Name = PartEdge };
            edge.Bind(Border.BackgroundProperty, new TemplateBinding(PosVisual.EdgeBrushProperty));
            edge.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            // Its fill comes only from PosVisual.StripeBrush on the button; none of the styles
            // built here set that property. IsHitTestVisible is false so that pointer input
            // reaches the button.
            var stripe = new Border
            {
                Name = PartStripe,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(2),
                IsHitTestVisible = false,
            };
            // Uses the same width and margin tokens as the selected stripe, so both stripes sit in
            // the same spot at the chrome's left edge.
            stripe.Bind(Layoutable.WidthProperty, Dyn("Pos.Stripe.Width"));
            stripe.Bind(Layoutable.MarginProperty, Dyn("Pos.Stripe.Margin"));
            stripe.Bind(Border.BackgroundProperty, new TemplateBinding(PosVisual.StripeBrushProperty));

            // Shown only by the :checked style of roles that set SelectedStripe. It is added after
            // the free stripe in the chrome panel, so it draws over it.
            var selectedStripe = new Border
            {
                Name = PartSelectedStripe,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(2),
                IsHitTestVisible = false,
            };
            selectedStripe.Bind(Layoutable.WidthProperty, Dyn("Pos.Stripe.Width"));
            selectedStripe.Bind(Layoutable.MarginProperty, Dyn("Pos.Stripe.Margin"));
            selectedStripe.Bind(Border.BackgroundProperty, Dyn("Pos.Accent"));

            // The check keeps a fixed 14 by 12 box with an 8-unit gap on its right.
            // Stretch.Uniform scales the path into that box without distorting it.
            var check = new Path
            {
                Name = PartCheck,
                Data = Geometry.Parse(CheckPath),
                StrokeThickness = 2,
                Width = 14,
                Height = 12,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
            };
            // The stroke follows the button's Foreground, so the check takes the rest, hover,
            // selected, pressed and disabled text colours.
            check.Bind(Shape.StrokeProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            DockPanel.SetDock(check, Dock.Left);

            // Focusable is false so that keyboard focus stays on the button and never moves to the
            // presenter.
            var presenter = new ContentPresenter { Name = PartContent, Focusable = false };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

            // The check sits first, docked left ahead of the content.
            var content = new DockPanel { LastChildFill = true };
            content.Children.Add(check);
            content.Children.Add(presenter);
            // Padding becomes the margin of the DockPanel, not of the chrome. The stripes stay
            // against the chrome edge while only the check and the content are inset.
            content.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            // The chrome border is what the role setters recolour
            // (setters hang on THIS element in every role).
            var chrome = new Border { Name = PartChrome, Child = new Panel { Children = { stripe, selectedStripe, content } } };
            // The chrome is inset by PosVisual.EdgeThickness, so the edge layer shows only in that
            // band around it. If the edge thickness token resolves to 0,0,0,3, the chrome stops 3
            // units above the bottom and a 3-unit strip of the edge brush shows below it. Other
            // roles set Thickness(0), and the chrome covers the whole root.
            chrome.Bind(Layoutable.MarginProperty, new TemplateBinding(PosVisual.EdgeThicknessProperty));
            chrome.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            chrome.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            chrome.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            chrome.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            // The resting shadow comes from PosVisual.Effect, which the base role style sets from
            // r.Effect, or to an empty BoxShadows when that is null.
            chrome.Bind(Border.BoxShadowProperty, new TemplateBinding(PosVisual.EffectProperty));

            // The edge is the first child and the chrome the second, so the chrome is drawn over
            // the edge.
            var root = new Panel
            {
                Name = PartRoot,
                Children = { edge, chrome },
            };
            // Registers the named parts in the template scope so the Template().Name(...)
            // selectors can find them. The root Panel is returned as the template's visual root.
            return root.Register(scope, edge, chrome, stripe, selectedStripe, check, presenter);
        });

    /// <summary>
    /// The ListBoxItem role: transparent at rest, sunken on hover, selected
    /// fill with the accent stripe.
    /// </summary>
    private static void AddListBoxItem(Styles s)
    {
        // There is only one list-item look, so the selector needs no captured state and is a
        // static local function.
        static Selector Of(Selector x) => x.Is<ListBoxItem>().Class("Pos.ListBoxItem");

        // Sets the template together with the resting values. The chrome binds Background and
        // CornerRadius from the control, and the presenter binds Foreground, alignment and
        // Padding.
        s.Add(Style(Of,
        [
            Setter(TemplatedControl.TemplateProperty, ListBoxItemTemplate()),
            Setter(Visual.ClipToBoundsProperty, false),
            Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.TextPrimary")),
            Setter(TemplatedControl.FontFamilyProperty, Dyn("Pos.Font.Ui")),
            Setter(TemplatedControl.FontSizeProperty, Dyn("Pos.FontSize.Body")),
            Setter(TemplatedControl.FontFeaturesProperty, (object)TabularNumerals),
            Setter(TemplatedControl.CornerRadiusProperty, Dyn("Pos.RadiusSm")),
            Setter(Layoutable.MinHeightProperty, Dyn("Pos.Size.Target")),
            Setter(TemplatedControl.PaddingProperty, Dyn("Pos.Padding.ListItem")),
            Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
        ]));
        // Hide the selected stripe unless selected.
        s.Add(Style(x => Of(x).Template().OfType<Border>().Name(PartSelectedStripe),
        [
            Setter(Visual.IsVisibleProperty, false),
        ]));
        // Hover changes only the chrome background. The :selected styles come later and take
        // precedence when both apply.
        foreach (var on in Activated(Of, ":pointerover", PosVisualState.Hover))
            s.Add(Style(x => on(x).Template().OfType<Border>().Name(PartChrome),
            [
                Setter(Border.BackgroundProperty, Dyn("Pos.BgSurfaceAlt")),
            ]));
        // Uses the :selected pseudo-class of ListBoxItem, unlike the button roles, which react to
        // :checked.
        s.Add(Style(x => Of(x).Class(":selected"),
        [
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.SelectedText")),
        ]));
        s.Add(Style(x => Of(x).Class(":selected").Template().OfType<Border>().Name(PartChrome),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.SelectedBg")),
        ]));
        s.Add(Style(x => Of(x).Class(":selected").Template().OfType<Border>().Name(PartSelectedStripe),
        [
            Setter(Visual.IsVisibleProperty, true),
        ]));
        // Disabled comes after selected, so its foreground replaces Pos.SelectedText.
        s.Add(Style(x => Of(x).Class(":disabled"),
        [
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.DisabledText")),
        ]));
        // The transparent chrome replaces both the hover fill and the selected fill while the item
        // is disabled.
        s.Add(Style(x => Of(x).Class(":disabled").Template().OfType<Border>().Name(PartChrome),
        [
            Setter(Border.BackgroundProperty, Brushes.Transparent),
        ]));
        foreach (var on in Activated(Of, ":focus-visible", PosVisualState.Focus))
            s.Add(Style(x => on(x).Template().OfType<Border>().Name(PartChrome),
            [
                Setter(Border.BoxShadowProperty, Dyn("Pos.Focus.Shadow")),
            ]));
    }

    /// <summary>
    /// The ListBoxItem template: a chrome border holding the selected stripe
    /// and the content.
    /// </summary>
    public static IControlTemplate ListBoxItemTemplate() =>
        new FuncControlTemplate<ListBoxItem>((item, scope) =>
        {
            // The stripe is inset 6 units top and bottom. As the first child of the chrome panel,
            // it is drawn under the presenter.
            var stripe = new Border
            {
                Name = PartSelectedStripe,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6),
                CornerRadius = new CornerRadius(2),
                IsHitTestVisible = false,
            };
            stripe.Bind(Layoutable.WidthProperty, Dyn("Pos.Stripe.Width"));
            stripe.Bind(Border.BackgroundProperty, Dyn("Pos.Accent"));

            // Here Padding becomes the presenter's margin. With no edge layer, the chrome is also
            // the template root and is registered along with its parts.
            var presenter = new ContentPresenter { Name = PartContent };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var chrome = new Border { Name = PartChrome, Child = new Panel { Children = { stripe, presenter } } };
            chrome.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            chrome.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            return chrome.Register(scope, chrome, stripe, presenter);
        });

    /// <summary>
    /// The text-entry role: surface + control border; hover, focus, error and
    /// disabled states recolour the template's PART_BorderElement.
    /// </summary>
    private static void AddTextBox(Styles s)
    {
        static Selector Of(Selector x) => x.Is<TextBox>().Class("Pos.TextBox");
        // Appends the template-part step to any control selector, so each state style can aim at
        // the same PART_BorderElement.
        static Selector FieldBorder(Selector x) => x.Template().OfType<Border>().Name(PartFieldBorder);

        // There is no TemplateProperty setter, so the TextBox keeps its existing template. These
        // control-level values reach PART_BorderElement only through that template's own bindings.
        s.Add(Style(Of,
        [
            Setter(Visual.ClipToBoundsProperty, false),
            Setter(TemplatedControl.BackgroundProperty, Dyn("Pos.BgInput")),
            Setter(TemplatedControl.BorderBrushProperty, Dyn("Pos.BorderStrong")),
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.TextPrimary")),
            Setter(TextBox.CaretBrushProperty, Dyn("Pos.TextPrimary")),
            Setter(TextBox.SelectionBrushProperty, Dyn("Pos.Accent")),
            Setter(TextBox.SelectionForegroundBrushProperty, Dyn("Pos.OnAccent")),
            Setter(TextBox.PlaceholderForegroundProperty, Dyn("Pos.TextMuted")),
            Setter(TemplatedControl.BorderThicknessProperty, Dyn("Pos.BorderThickness")),
            Setter(TemplatedControl.CornerRadiusProperty, Dyn("Pos.RadiusMd")),
            Setter(TemplatedControl.FontFamilyProperty, Dyn("Pos.Font.Ui")),
            Setter(TemplatedControl.FontSizeProperty, Dyn("Pos.FontSize.Body")),
            Setter(TemplatedControl.FontFeaturesProperty, (object)TabularNumerals),
            Setter(Layoutable.MinHeightProperty, Dyn("Pos.Size.Target")),
            Setter(TemplatedControl.PaddingProperty, Dyn("Pos.Padding.Field")),
            Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
        ]));
        // The validation adorner may spill past the field.
        s.Add(Style(x => Of(x).Template().OfType<DataValidationErrors>(),
        [
            Setter(Visual.ClipToBoundsProperty, false),
        ]));
        // Covers the second level, the ContentControl inside the DataValidationErrors template, so
        // that neither layer clips the error content.
        s.Add(Style(x => Of(x).Template().OfType<DataValidationErrors>()
            .Template().OfType<ContentControl>(),
        [
            Setter(Visual.ClipToBoundsProperty, false),
        ]));

        // Hover darkens the field border to Pos.TextSecondary and keeps the input fill.
        foreach (var on in Activated(Of, ":pointerover", PosVisualState.Hover))
        {
            s.Add(Style(x => on(x),
            [
                Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.TextPrimary")),
            ]));
            s.Add(Style(x => FieldBorder(on(x)),
            [
                Setter(Border.BackgroundProperty, Dyn("Pos.BgInput")),
                Setter(Border.BorderBrushProperty, Dyn("Pos.TextSecondary")),
            ]));
        }
        // Uses :focus rather than :focus-visible, so a pointer click into the field also shows the
        // ring. It is added after hover, so the focus border colour wins when both apply.
        foreach (var on in Activated(Of, ":focus", PosVisualState.Focus))
        {
            s.Add(Style(x => on(x),
            [
                Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.TextPrimary")),
            ]));
            s.Add(Style(x => FieldBorder(on(x)),
            [
                Setter(Border.BackgroundProperty, Dyn("Pos.BgInput")),
                Setter(Border.BorderBrushProperty, Dyn("Pos.FocusRing")),
                Setter(Border.BorderThicknessProperty, Dyn("Pos.BorderThickness")),
                Setter(Border.BoxShadowProperty, Dyn("Pos.Focus.Shadow")),
            ]));
        }
        // HasError is a PosVisual property, not a pseudo-class. It is added after focus, so a
        // focused field with an error shows the danger border while keeping the focus shadow.
        s.Add(Style(x => FieldBorder(Of(x).PropertyEquals(PosVisual.HasErrorProperty, true)),
        [
            Setter(Border.BorderBrushProperty, Dyn("Pos.Danger")),
        ]));
        s.Add(Style(x => Of(x).Class(":disabled"),
        [
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.DisabledText")),
            Setter(TextBox.PlaceholderForegroundProperty, Dyn("Pos.DisabledText")),
        ]));
        // Disabled is last. It replaces the hover, focus and error border colours and clears the
        // focus shadow.
        s.Add(Style(x => FieldBorder(Of(x).Class(":disabled")),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.DisabledBg")),
            Setter(Border.BorderBrushProperty, Dyn("Pos.DisabledBorder")),
            Setter(Border.BoxShadowProperty, new BoxShadows()),
        ]));
    }

    /// <summary>
    /// The switch role on CheckBox: track + thumb by name; :checked fills the
    /// track with the accent and moves the thumb to the right.
    /// </summary>
    private static void AddSwitch(Styles s)
    {
        static Selector Of(Selector x) => x.Is<CheckBox>().Class("Pos.Switch");
        static Selector Track(Selector x) => x.Template().OfType<Border>().Name(PartTrack);
        // The thumb is an Ellipse, so its colour is set through Shape.Fill rather than a
        // Background.
        static Selector Thumb(Selector x) => x.Template().OfType<Ellipse>().Name(PartThumb);

        // Sets the switch template together with the control-level values. Background is
        // Transparent, and the template root binds it.
        s.Add(Style(Of,
        [
            Setter(TemplatedControl.TemplateProperty, SwitchTemplate()),
            Setter(Visual.ClipToBoundsProperty, false),
            Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.TextPrimary")),
            Setter(TemplatedControl.FontFamilyProperty, Dyn("Pos.Font.Ui")),
            Setter(TemplatedControl.FontSizeProperty, Dyn("Pos.FontSize.Body")),
            Setter(Layoutable.MinHeightProperty, Dyn("Pos.Size.Target")),
            Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Setter(Visual.RenderTransformProperty, null),
        ]));
        // The track's size, radius and colours come entirely from these styles. The template only
        // names and nests the parts.
        s.Add(Style(x => Track(Of(x)),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.KeyBg")),
            Setter(Border.BorderBrushProperty, Dyn("Pos.BorderStrong")),
            Setter(Border.BorderThicknessProperty, Dyn("Pos.BorderThickness")),
            Setter(Border.CornerRadiusProperty, Dyn("Pos.Radius.Switch")),
            Setter(Layoutable.WidthProperty, Dyn("Pos.Size.SwitchTrackWidth")),
            Setter(Layoutable.HeightProperty, Dyn("Pos.Size.SwitchTrackHeight")),
        ]));
        // In the off state the thumb sits at the left. The 3-unit horizontal margin from the
        // template keeps it clear of the track edge.
        s.Add(Style(x => Thumb(Of(x)),
        [
            Setter(Shape.FillProperty, Dyn("Pos.TextSecondary")),
            Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            Setter(Layoutable.WidthProperty, Dyn("Pos.Size.SwitchThumb")),
            Setter(Layoutable.HeightProperty, Dyn("Pos.Size.SwitchThumb")),
        ]));
        foreach (var on in Activated(Of, ":pointerover", PosVisualState.Hover))
            s.Add(Style(x => Track(on(x)),
            [
                Setter(Border.BorderBrushProperty, Dyn("Pos.TextSecondary")),
            ]));
        // Checked fills the track with the accent. It comes after hover, so a checked switch under
        // the pointer keeps its accent border.
        s.Add(Style(x => Track(Of(x).Class(":checked")),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.Accent")),
            Setter(Border.BorderBrushProperty, Dyn("Pos.Accent")),
        ]));
        // Checked moves the thumb only by switching its alignment to Right. Travel is the track
        // width minus the thumb and both margins. With a 44-wide track and a 20-wide thumb, the
        // thumb goes from x=3 to x=21, 18 units.
        s.Add(Style(x => Thumb(Of(x).Class(":checked")),
        [
            Setter(Shape.FillProperty, Dyn("Pos.OnAccent")),
            Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
        ]));
        // Focus-visible puts the focus shadow on the track rather than on the whole row.
        foreach (var on in Activated(Of, ":focus-visible", PosVisualState.Focus))
            s.Add(Style(x => Track(on(x)),
            [
                Setter(Border.BoxShadowProperty, Dyn("Pos.Focus.Shadow")),
            ]));
        s.Add(Style(x => Of(x).Class(":disabled"),
        [
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.DisabledText")),
        ]));
        // Disabled comes after checked and focus. It replaces the accent fill and clears the focus
        // shadow.
        s.Add(Style(x => Track(Of(x).Class(":disabled")),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.DisabledBg")),
            Setter(Border.BorderBrushProperty, Dyn("Pos.DisabledBorder")),
            Setter(Border.BoxShadowProperty, new BoxShadows()),
        ]));
        s.Add(Style(x => Thumb(Of(x).Class(":disabled")),
        [
            Setter(Shape.FillProperty, Dyn("Pos.DisabledText")),
        ]));
    }

    /// <summary>
    /// The CheckBox template: the content in the first column, the track with
    /// its thumb in the second.
    /// </summary>
    public static IControlTemplate SwitchTemplate() =>
        new FuncControlTemplate<CheckBox>((c, scope) =>
        {
            // The content presenter gets a 12-unit gap on its right, before the track.
            var presenter = new ContentPresenter
            {
                Name = PartContent,
                Margin = new Thickness(0, 0, 12, 0),
            };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            // The presenter's own VerticalAlignment follows VerticalContentAlignment, so the label
            // centres in the row as the base style asks.
            presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            var thumb = new Ellipse
            {
                Name = PartThumb,
                Margin = new Thickness(3, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The track holds the thumb as its single child. Centring it vertically keeps it level
            // with the label whatever the row height.
            var track = new Border { Name = PartTrack, VerticalAlignment = VerticalAlignment.Center, Child = thumb };
            Grid.SetColumn(track, 1);

            // Column 0 takes the remaining width and column 1 sizes to the track. The presenter
            // has no column set, so it defaults to column 0.
            var root = new Grid
            {
                Name = PartRoot,
                ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
                Children = { presenter, track },
            };
            // The root's Background comes from the control, Transparent in the base style. The
            // whole row, label included, is therefore painted and takes pointer input.
            root.Bind(Panel.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            // Unlike ButtonTemplate, this template registers its root as well as its parts.
            return root.Register(scope, root, presenter, track, thumb);
        });

    /// <summary>
    /// POS containers — class-driven: "Pos.Window" Window (app fill),
    /// "Pos.Panel"/"Pos.Surface" Border (inset card), "Pos.Sheet"/"Pos.Dialog"
    /// Border (overlay card), shadow layers, "Pos.Strip" banner Border,
    /// "Pos.Overlay" modal wash, divider, badge and status banners.
    /// </summary>
    private static void AddContainers(Styles s)
    {
        // Window-level font, size, features and foreground are inherited by the window's content.
        s.Add(Style(x => x.Is<Window>().Class("Pos.Window"),
        [
            Setter(TemplatedControl.BackgroundProperty, Dyn("Pos.BgApp")),
            Setter(TemplatedControl.ForegroundProperty, Dyn("Pos.TextPrimary")),
            Setter(TemplatedControl.FontFamilyProperty, Dyn("Pos.Font.Ui")),
            Setter(TemplatedControl.FontSizeProperty, Dyn("Pos.FontSize.Body")),
            Setter(TemplatedControl.FontFeaturesProperty, (object)TabularNumerals),
        ]));
        // Panel and Surface are inset cards. Passing null for the effect gives them an empty
        // BoxShadows, so they have no shadow.
        BorderStyle(s, "Pos.Panel", "Pos.BgPanel", "Pos.RadiusXl", "Pos.Padding.Panel", null);
        BorderStyle(s, "Pos.Surface", "Pos.BgSurface", "Pos.RadiusLg", "Pos.Padding.Panel", null);
        // Border.Padding = the card's content inset: nothing seats flush at the
        // card edge — the inset is the container's job.
        BorderStyle(s, "Pos.Sheet", "Pos.BgPanel", "Pos.RadiusXl", "Pos.Padding.Window", "Pos.Effect.Shadow2");
        // Dialog has the same fill, radius, padding and shadow as Sheet, under its own class.
        BorderStyle(s, "Pos.Dialog", "Pos.BgPanel", "Pos.RadiusXl", "Pos.Padding.Window", "Pos.Effect.Shadow2");
        // Shadow layers: non-interactive floats that never take hit tests.
        s.Add(Style(x => x.Is<Border>().Class("Pos.Shadow.Surface"), [
            Setter(Border.BackgroundProperty, Dyn("Pos.BgSurface")),
            Setter(Border.CornerRadiusProperty, Dyn("Pos.RadiusLg")),
            Setter(Border.BoxShadowProperty, Dyn("Pos.Effect.Shadow1")),
            Setter(InputElement.IsHitTestVisibleProperty, false),
        ]));
        // Shadow.Sheet matches Sheet's fill, radius and shadow, and Shadow.Surface matches
        // Surface's in the same way.
        s.Add(Style(x => x.Is<Border>().Class("Pos.Shadow.Sheet"), [
            Setter(Border.BackgroundProperty, Dyn("Pos.BgPanel")),
            Setter(Border.CornerRadiusProperty, Dyn("Pos.RadiusXl")),
            Setter(Border.BoxShadowProperty, Dyn("Pos.Effect.Shadow2")),
            Setter(InputElement.IsHitTestVisibleProperty, false),
        ]));
        // Strip: a static read-only band (session chips, statuses).
        s.Add(Style(x => x.Is<Border>().Class("Pos.Strip"), [
            Setter(Border.BackgroundProperty, Dyn("Pos.BgStrip")),
            Setter(Border.BorderBrushProperty, Dyn("Pos.Border")),
            Setter(Border.BorderThicknessProperty, Dyn("Pos.Divider.Thickness")),
            Setter(Decorator.PaddingProperty, Dyn("Pos.Padding.Banner")),
            Setter(TextElement.ForegroundProperty, Dyn("Pos.TextSecondary")),
        ]));
        // The overlay only sets a fill. Its size and placement come from where it is used.
        s.Add(Style(x => x.Is<Border>().Class("Pos.Overlay"),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.BgOverlay")),
        ]));
        // A hairline divider.
        s.Add(Style(x => x.Is<Border>().Class("Pos.Divider.Line"),
        [
            Setter(Border.BorderBrushProperty, Dyn("Pos.Divider")),
            Setter(Border.BorderThicknessProperty, Dyn("Pos.Divider.Thickness")),
        ]));
        // The text properties set here are inherited through TextElement, so a plain TextBlock
        // inside the badge picks them up without a class of its own.
        s.Add(Style(x => x.Is<Border>().Class("Pos.Badge"),
        [
            Setter(Border.BackgroundProperty, Dyn("Pos.Accent")),
            Setter(Border.CornerRadiusProperty, Dyn("Pos.Radius.Badge")),
            Setter(Decorator.PaddingProperty, Dyn("Pos.Padding.Badge")),
            Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            Setter(TextElement.ForegroundProperty, Dyn("Pos.OnAccent")),
            Setter(TextElement.FontWeightProperty, Dyn("Pos.Weight.Bold")),
            Setter(TextElement.FontSizeProperty, Dyn("Pos.FontSize.Label")),
        ]));
        // Static status banners: a soft fill with matching text, one per status.
        (string Key, string Bg, string Fg)[] banners =
        [
            ("Pos.Banner.Success", "Pos.SuccessSoft", "Pos.SuccessText"),
            ("Pos.Banner.Warning", "Pos.WarningSoft", "Pos.WarningText"),
            ("Pos.Banner.Danger", "Pos.DangerSoft", "Pos.DangerText"),
            ("Pos.Banner.Info", "Pos.InfoSoft", "Pos.InfoText"),
        ];
        // Each iteration gets its own deconstructed key, bg and fg. Each selector lambda therefore
        // keeps the key of its own banner.
        foreach (var (key, bg, fg) in banners)
            s.Add(Style(x => x.Is<Border>().Class(key), [
                Setter(Border.CornerRadiusProperty, Dyn("Pos.RadiusMd")),
                Setter(Decorator.PaddingProperty, Dyn("Pos.Padding.Banner")),
                Setter(Border.BackgroundProperty, Dyn(bg)),
                Setter(TextElement.ForegroundProperty, Dyn(fg)),
                Setter(TextElement.FontWeightProperty, Dyn("Pos.Weight.Medium")),
                Setter(TextElement.FontSizeProperty, Dyn("Pos.FontSize.Label")),
            ]));
    }

    /// <summary>
    /// Shared card builder. Every card gets Pos.Border at Pos.BorderThickness and Pos.TextPrimary
    /// as its inherited text colour, and cards differ only in fill, radius, padding and shadow.
    /// </summary>
    private static void BorderStyle(
        Styles s, string key, string bg, string radius, string padding, string? effect = null) =>
        s.Add(Style(x => x.Is<Border>().Class(key), [
            Setter(Border.BackgroundProperty, Dyn(bg)),
            Setter(Border.BorderBrushProperty, Dyn("Pos.Border")),
            Setter(Border.BorderThicknessProperty, Dyn("Pos.BorderThickness")),
            Setter(Border.CornerRadiusProperty, Dyn(radius)),
            Setter(Decorator.PaddingProperty, Dyn(padding)),
            Setter(TextElement.ForegroundProperty, Dyn("Pos.TextPrimary")),
            Setter(Border.BoxShadowProperty, effect is null ? new BoxShadows() : Dyn(effect)),
        ]));

    /// <summary>
    /// Typography classes land on real TextBlocks (never a raw FontSize). Every
    /// role carries tabular numerals so money/totals stay aligned.
    /// </summary>
    private static void AddText(Styles s)
    {
        // One TextBlock class per text role; the numeric roles take the
        // numeric font.
        void AddText(string key, string size, string weight, string fg,
            bool wrap, string font = "Pos.Font.Ui")
        {
            // Inside this method, the local AddText hides the method's own name, so the calls
            // below reach this local function. Each call adds one TextBlock style.
            s.Add(Style(x => x.Is<TextBlock>().Class(key), [
                Setter(TextBlock.FontFamilyProperty, Dyn(font)),
                Setter(TextBlock.FontSizeProperty, Dyn(size)),
                Setter(TextBlock.FontWeightProperty, Dyn(weight)),
                Setter(TextBlock.ForegroundProperty, Dyn(fg)),
                Setter(TextBlock.FontFeaturesProperty, (object)TabularNumerals),
                Setter(TextBlock.TextWrappingProperty, wrap
                    ? TextWrapping.Wrap : TextWrapping.NoWrap),
            ]));
        }

        // Only caption, body and title wrap; label and every numeric role stay on one line.
        AddText("Pos.Text.Caption", "Pos.FontSize.Caption", "Pos.Weight.Regular", "Pos.TextMuted", wrap: true);
        AddText("Pos.Text.Label", "Pos.FontSize.Label", "Pos.Weight.Medium", "Pos.TextSecondary", wrap: false);
        AddText("Pos.Text.Body", "Pos.FontSize.Body", "Pos.Weight.Regular", "Pos.TextPrimary", wrap: true);
        AddText("Pos.Text.Title", "Pos.FontSize.Title", "Pos.Weight.Bold", "Pos.TextPrimary", wrap: true);
        // Price uses Pos.TilePrice instead of the primary text colour. The checked-toggle style
        // below overrides it.
        AddText("Pos.Text.Price", "Pos.FontSize.Price", "Pos.Weight.Bold", "Pos.TilePrice", wrap: false, font: "Pos.Font.Numeric");
        AddText("Pos.Text.LineTotal", "Pos.FontSize.LineTotal", "Pos.Weight.Bold", "Pos.TextPrimary", wrap: false, font: "Pos.Font.Numeric");
        AddText("Pos.Text.Total", "Pos.FontSize.Total", "Pos.Weight.Bold", "Pos.TextPrimary", wrap: false, font: "Pos.Font.Numeric");
        AddText("Pos.Text.Key", "Pos.FontSize.Key", "Pos.Weight.Medium", "Pos.KeyText", wrap: false, font: "Pos.Font.Numeric");
        AddText("Pos.Text.Hero", "Pos.FontSize.Hero", "Pos.Weight.Bold", "Pos.TextPrimary", wrap: false, font: "Pos.Font.Numeric");
        AddText("Pos.Text.Display", "Pos.FontSize.Display", "Pos.Weight.Bold", "Pos.TextPrimary", wrap: false, font: "Pos.Font.Numeric");
        // A bold, body-size numeric role, registered under the TextNumeric key.
        AddText(TextNumeric, "Pos.FontSize.Body", "Pos.Weight.Bold", "Pos.TextPrimary", wrap: false, font: "Pos.Font.Numeric");

        // A price inside a checked toggle takes the selected text colour
        // (ONE style, no handler).
        s.Add(Style(x => x.Is<ToggleButton>().Class(":checked")
                .Descendant().Is<TextBlock>().Class("Pos.Text.Price"),
        [
            Setter(TextBlock.ForegroundProperty, Dyn("Pos.SelectedText")),
        ]));
        // A single style whose Or selector joins every key in PosThemeResources.Styles.Text, plus
        // TextNumeric, each combined with :disabled. It is added after the checked-price style, so
        // a disabled price inside a checked toggle takes Pos.DisabledText.
        s.Add(Style(x => Selectors.Or((
            from key in PosThemeResources.Styles.Text.Append(TextNumeric)
            select x.Is<TextBlock>().Class(key).Class(":disabled")).ToArray()),
        [
            Setter(TextBlock.ForegroundProperty, Dyn("Pos.DisabledText")),
        ]));
    }

    /// <summary>
    /// One keyboard-focus adorner for every control carrying the focus class.
    /// </summary>
    private static void AddFocusVisual(Styles s) =>
        s.Add(Style(x => x.Is<Control>().Class("Pos.FocusVisual"),
        [
            Setter(Control.FocusAdornerProperty, new FuncTemplate<Control>(FocusRing)),
        ]));

    /// <summary>
    /// The focus ring: an outer ring around an inner gap border, both read
    /// from theme tokens.
    /// </summary>
    public static Control FocusRing()
    {
        // The inner border paints the gap colour just inside the outer ring, separating the ring
        // from the control.
        var gap = new Border();
        gap.Bind(Border.BorderBrushProperty, Dyn("Pos.FocusRingGap"));
        gap.Bind(Border.BorderThicknessProperty, Dyn("Pos.Focus.GapThickness"));
        gap.Bind(Border.CornerRadiusProperty, Dyn("Pos.Focus.RadiusMd"));
        // The outer ring. IsHitTestVisible is false so that the adorner never takes pointer input.
        var ring = new Border { Child = gap, IsHitTestVisible = false };
        // Pos.Focus.Margin sets how far the ring sits from the control's edge. A negative margin
        // such as -3 draws it 3 units outside the control.
        ring.Bind(Layoutable.MarginProperty, Dyn("Pos.Focus.Margin"));
        ring.Bind(Border.BorderBrushProperty, Dyn("Pos.FocusRing"));
        ring.Bind(Border.BorderThicknessProperty, Dyn("Pos.Focus.Thickness"));
        // Ring and gap share one radius token, so the two borders curve together.
        ring.Bind(Border.CornerRadiusProperty, Dyn("Pos.Focus.RadiusMd"));
        return ring;
    }

    // ---- helpers ----

    private static object Brush(string key) =>
        key == T ? Brushes.Transparent : Dyn(key);

    /// <summary>Every visual knob of the role reads a theme/size token at runtime.</summary>
    internal static DynamicResourceExtension Dyn(string key) => new(key);

    /// <summary>
    /// Keeps a property and its value paired until Style turns each pair into an Avalonia Setter.
    /// </summary>
    private static (AvaloniaProperty P, object V) Setter(AvaloniaProperty property, object value) =>
        (property, value);

    /// <summary>
    /// Wraps the selector function in a Style and appends the setters in the order given.
    /// </summary>
    private static Style Style(Func<Selector, Selector> selector, params (AvaloniaProperty P, object V)[] setters)
    {
        var style = new Style(selector);
        foreach (var (p, v) in setters)
            style.Setters.Add(new Setter(p, v));
        return style;
    }

    /// <summary>
    /// Extension used as the last step of each template lambda. It registers each named part in the
    /// scope so name-based template selectors resolve, then returns the root unchanged.
    /// </summary>
    private static T Register<T>(this T root, INameScope scope, params StyledElement[] parts) where T : Control
    {
        // A part with a null Name is skipped, not registered.
        foreach (var part in parts)
            if (part.Name is { } name)
                scope.Register(name, part);
        return root;
    }
}
