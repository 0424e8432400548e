/*
 * Builds the phone screen's chips, tabs, dial keys and call buttons as Avalonia controls made in
 * code. Each public factory creates a control, gives it one of four shared templates, looks up its
 * brushes by resource key, and sets an automation name and an optional test id. It then wires the
 * caller's action. The templates are built through Tpl and redraw their layers from a state
 * callback that reports hover, press, focus, checked and enabled. Row and ClickOrHold add pointer
 * handling on top: the mouse wheel scrolls the chip row sideways, and a timer tells a hold apart
 * from a tap.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

internal static class PhoneChips
{
    /// <summary>
    /// Shared by Filter, Toggle, Assist and Suggestion. The layers, from bottom to top, are a frame
    /// border, a brand-tinted selection wash at 16% opacity, and the wrapped content. On each state
    /// change, hover fills the frame and checked shows the wash and turns the frame brand-colored.
    /// Focus thickens the frame from 1 to 2, and disabled halves the opacity of the whole control.
    /// </summary>
    static readonly IControlTemplate ChipTemplate = Tpl.Make<ContentControl>((c, scope) =>
    {
        // A Transparent background, rather than none, lets the empty parts of the grid still
        // receive pointer input.
        var root = new Grid { MinHeight = 36, Background = Brushes.Transparent };
        var bd = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Background = Brushes.Transparent };
        var sel = Tpl.Res<Border>(new Border { CornerRadius = new CornerRadius(8), Opacity = 0.16, IsVisible = false }, Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        root.Children.Add(bd);
        root.Children.Add(sel);
        root.Children.Add(Tpl.Presenter(c, scope, wrap: true));
        Tpl.OnState(c, st =>
        {
            // Leaving hover puts back a plain transparent fill instead of a resource brush.
            if (st.Over) Tpl.Res<Border>(bd, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            else bd.Background = Brushes.Transparent;
            sel.IsVisible = st.Checked;
            Tpl.Res<Border>(bd, Border.BorderBrushProperty, st.Checked ? "Garvora.Brand.Brand.Brush" : "Garvora.Brand.Border.Brush");
            bd.BorderThickness = new Thickness(st.Focused ? 2 : 1);
            c.Opacity = st.Enabled ? 1 : 0.5;
        });
        return root;
    });

    /// <summary>
    /// Builds a single-choice chip in a radio group. onClick runs when the chip becomes checked. It
    /// also runs on a click of a chip that was created as selected.
    /// </summary>
    public static WpfRadioButton Filter(string label, bool selected, string? testId, string group, Action onClick)
    {
        var rb = new WpfRadioButton { Content = label, GroupName = group, IsChecked = selected, Template = ChipTemplate, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand };
        rb.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        if (testId != null) rb.TestId(testId);
        AutomationProperties.SetName(rb, label);
        // fired records that Checked already ran onClick during this click, so the Click handler
        // doesn't run it a second time. The Click handler then clears the flag.
        var fired = false;
        rb.Checked += (_, _) => { fired = true; onClick(); };
        // selected is the value captured at creation, not the current IsChecked. For example, a
        // chip built with selected=false, checked by a click and then clicked again runs onClick
        // here only if Checked is raised again.
        rb.Click += (_, _) => { if (!fired && selected) onClick(); fired = false; };
        return rb;
    }

    public static ToggleButton Toggle(string label, bool on, string? testId, string? a11y, Action onClick)
    {
        // The check-mark prefix and IsChecked come from on and never change afterwards, so showing
        // the other state needs a new chip built with the opposite value.
        var b = new OwnedToggle(on, onClick) { Content = (on ? "✓ " : "") + label, IsChecked = on, Template = ChipTemplate, Padding = new Thickness(12, 6, 14, 6), Margin = new Thickness(0, 0, 8, 6), Cursor = Cursors.Hand };
        b.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        if (testId != null) b.TestId(testId);
        // When a11y is null, the plain label becomes the automation name, without the check mark
        // shown on screen.
        AutomationProperties.SetName(b, a11y ?? label);
        return b;
    }

    /// <summary>Toggle button whose toggle keeps a fixed on-state and runs the action.</summary>
    sealed class OwnedToggle : ToggleButton
    {
        /// <summary>
        /// The on-value given at construction; Toggle resets IsChecked to it on every click.
        /// </summary>
        readonly bool state;
        readonly Action onToggle;

        public OwnedToggle(bool on, Action onToggle)
        {
            state = on;
            this.onToggle = onToggle;
        }

        /// <summary>
        /// Reports ToggleButton as the style key, so styles written for ToggleButton still apply to
        /// this subclass.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ToggleButton);
        /// <summary>
        /// Replaces the base flip: IsChecked is put back to state before the action runs, so a
        /// click never changes the checked look.
        /// </summary>
        protected override void Toggle()
        {
            IsChecked = state;
            onToggle();
        }
    }

    public static Button Assist(string label, string? concept, string? testId, Action onClick)
    {
        // A plain action chip with no group or checked state; WithIcon places an optional
        // brand-colored icon before the label.
        var assist = new Button { Content = WithIcon(label, concept), Template = ChipTemplate, Padding = new Thickness(12, 6, 14, 6), Cursor = Cursors.Hand };
        assist.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        if (testId != null) assist.TestId(testId);
        AutomationProperties.SetName(assist, label);
        assist.Click += (_, _) => onClick();
        return assist;
    }

    /// <summary>Suggestion chip: label text trimmed so a chip can't swallow the row.</summary>
    public static Button Suggestion(string label, Control? lead, string? testId, Action onClick)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        // The optional lead control goes left of the label.
        if (lead != null) inner.Children.Add(lead);
        // The label is capped at 200 units and cut with an ellipsis; the automation name below
        // still carries the full text.
        inner.Children.Add(new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = inner, Template = ChipTemplate, Padding = new Thickness(10, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand };
        b.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        if (testId != null) b.TestId(testId);
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A chip label with its feature icon in the brand color.</summary>
    public static Control WithIcon(string label, string? concept)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Without a concept, only the text is added. The right margin of 8 separates the icon from
        // the label.
        if (concept != null) panel.Children.Add(Icon(concept, brand: true, right: 8));
        panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    public static GarvoraIcon Icon(string concept, bool brand = false, double right = 0)
    {
        var icon = new GarvoraIcon { Concept = concept, Margin = new Thickness(0, 0, right, 0) };
        // Only brand icons get a resource-bound foreground; otherwise no foreground is set here.
        if (brand) icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        return icon;
    }

    /// <summary>Horizontal overflow row of chips; the mouse wheel scrolls it sideways.</summary>
    public static ScrollViewer Row(IEnumerable<Control> chips, string? testId = null)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var chip in chips) panel.Children.Add(chip);
        // The scroll bar is hidden and vertical scrolling is disabled, so the wheel handler below
        // is the only way to move the row with the mouse.
        var sv = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 4, 0, 4), Focusable = false };
        // tunneling, so the wheel is turned into horizontal scrolling before the content handles it
        sv.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            // Nothing overflows, so the wheel event is left unhandled for any outer scroller.
            if (sv.ScrollableWidth <= 0) return;
            // Each unit of Delta.Y moves the row 60 units, and wheel down (negative Y) moves it
            // right. For example, offset 100 with Delta.Y −1 gives x = 160.
            var x = sv.HorizontalOffset - e.Delta.Y * 60;
            // When the row is already at an edge and the wheel pushes past it, the event stays
            // unhandled so the page can scroll. For example, with ScrollableWidth 300, offset 280
            // and Delta.Y −1, x = 340 is clamped to 300 and handled; the next notch, at offset
            // 300, returns here.
            if (x < 0 && sv.HorizontalOffset <= 0 || (x > sv.ScrollableWidth && sv.HorizontalOffset >= sv.ScrollableWidth)) return;
            sv.ScrollToHorizontalOffset(Math.Clamp(x, 0, sv.ScrollableWidth));
            // Marking the event handled stops it from reaching the content or any outer scroller.
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        if (testId != null) sv.TestId(testId);
        return sv;
    }

    /// <summary>Tab with a wrapped, centered label; selection is shown by an underline bar.</summary>
    public static WpfRadioButton Tab(string label, bool selected, string testId, string group, Action onSelect)
    {
        // Wrapping and centering let a long label break onto two lines within the tab's width.
        var content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        var rb = new WpfRadioButton { Content = content, GroupName = group, IsChecked = selected, Template = TabTemplate, Cursor = Cursors.Hand };
        rb.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        rb.FontWeight = FontWeights.SemiBold;
        rb.TestId(testId);
        AutomationProperties.SetName(rb, label);
        // Only Checked is wired, with no Click fallback as in Filter, so onSelect runs only when
        // the tab becomes checked.
        rb.Checked += (_, _) => onSelect();
        return rb;
    }

    /// <summary>Round icon button — reachable by touch, reads as a dial/action at a glance.</summary>
    public static Button RoundCall(string label, string? testId, Action onClick, double size = 48)
    {
        var icon = new GarvoraIcon { Concept = "phone" };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Success.Brush");
        // The icon is always a phone in the Success color; label appears only as the tooltip and
        // automation name.
        var b = new Button { Content = icon, Template = RoundTemplate, Width = size, Height = size, Margin = new Thickness(8, 0, 4, 0), ToolTip = label, Cursor = Cursors.Hand };
        if (testId != null) b.TestId(testId);
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => onClick();
        return b;
    }

    // Round template: own circle fill for rest, hover and press, plus a focus ring.
    static readonly IControlTemplate RoundTemplate = Tpl.Make<ContentControl>((c, scope) =>
    {
        // Static fields like this one are initialized before they are first read, so placing the
        // field after RoundCall and Key has no effect.
        var root = new Grid { Background = Brushes.Transparent };
        // Uniform stretch keeps the ellipse circular even when the button isn't square, as with
        // Key, which sets no size.
        var circle = new Ellipse { Stretch = Stretch.Uniform };
        var focus = Tpl.Res<Ellipse>(new Ellipse { Stretch = Stretch.Uniform, StrokeThickness = 2, IsVisible = false }, Shape.StrokeProperty, "Garvora.Brand.Brand.Brush");
        root.Children.Add(circle);
        root.Children.Add(focus);
        root.Children.Add(Tpl.Presenter(c, scope));
        Tpl.OnState(c, st =>
        {
            // Pressed takes priority over hover: the fill is SurfaceAlt at rest, Border on hover
            // and TextFaint while pressed.
            Tpl.Res<Ellipse>(circle, Shape.FillProperty, st.Pressed ? "Garvora.Brand.TextFaint.Brush" : st.Over ? "Garvora.Brand.Border.Brush" : "Garvora.Brand.SurfaceAlt.Brush");
            focus.IsVisible = st.Focused;
            // A disabled button dims to 0.45, slightly more than the chip template's 0.5.
            c.Opacity = st.Enabled ? 1 : 0.45;
        });
        return root;
    });

    /// <summary>Big numeric key; 0 shows a '+', and a right-click runs the optional long-press action.</summary>
    public static Button Key(string key, string? testId, Action press, Action? longPress = null)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var digit = new TextBlock { Text = key, FontSize = 26, HorizontalAlignment = HorizontalAlignment.Center };
        digit.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        stack.Children.Add(digit);
        // Only the 0 key gets a small '+' beneath it; the top margin of −4 tucks the plus close
        // under the digit.
        if (key == "0")
        {
            var plus = new TextBlock { Text = "+", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -4, 0, 0) };
            plus.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
            stack.Children.Add(plus);
        }
        // Not focusable, so clicking a key doesn't take keyboard focus from another control.
        var k = new Button { Content = stack, Template = RoundTemplate, Margin = new Thickness(6, 3, 6, 3), Focusable = false, Cursor = Cursors.Hand };
        k.TestId(testId);
        AutomationProperties.SetName(k, key);
        k.Click += (_, _) => press();
        if (longPress != null)
            k.PointerReleased += (_, e) =>
            {
                // A right-button release stands in for a long press; releases of other buttons are
                // ignored by this handler.
                if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Right) return;
                longPress();
                e.Handled = true;
            };
        return k;
    }

    /// <summary>The green "Call" pill with a phone icon.</summary>
    public static Button CallPill(string label, string? testId, Action onClick)
    {
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(new GarvoraIcon { Concept = "phone", Margin = new Thickness(0, 0, 10, 0) });
        body.Children.Add(new TextBlock { Text = label, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // MinHeight 52 matches the template's corner radius of 26 (half of 52), so the ends are
        // fully round at minimum height. The white text sits on the Success fill.
        var pill = new Button { Content = body, Template = PillTemplate, MinHeight = 52, HorizontalAlignment = HorizontalAlignment.Stretch, Foreground = Brushes.White, Cursor = Cursors.Hand };
        pill.TestId(testId);
        AutomationProperties.SetName(pill, label);
        pill.Click += (_, _) => onClick();
        return pill;
    }

    /// <summary>Pill template: green resting fill (muted when disabled), white scrim on hover/press, and a focus ring.</summary>
    static readonly IControlTemplate PillTemplate = Tpl.Make<ContentControl>((c, scope) =>
    {
        var root = new Grid();
        var bd = new Border { CornerRadius = new CornerRadius(26) };
        var hi = new Border { CornerRadius = new CornerRadius(26), Background = Brushes.White, Opacity = 0 };
        var focus = Tpl.Res<Border>(new Border { CornerRadius = new CornerRadius(26), BorderThickness = new Thickness(2), IsVisible = false }, Border.BorderBrushProperty, "Garvora.Brand.TextPrimary.Brush");
        root.Children.Add(bd);
        root.Children.Add(hi);
        root.Children.Add(focus);
        // A horizontal margin of 16 keeps the content clear of the rounded ends.
        root.Children.Add(Tpl.Presenter(c, scope, margin: new Thickness(16, 0)));
        Tpl.OnState(c, st =>
        {
            // When disabled, this template swaps to the SurfaceAlt fill instead of lowering
            // opacity as the other templates do.
            Tpl.Res<Border>(bd, Border.BackgroundProperty, st.Enabled ? "Garvora.Brand.Success.Brush" : "Garvora.Brand.SurfaceAlt.Brush");
            // A white overlay lightens the fill: 0.12 on hover and 0.24 while pressed.
            hi.Opacity = st.Pressed ? 0.24 : st.Over ? 0.12 : 0;
            focus.IsVisible = st.Focused;
        });
        return root;
    });

    /// <summary>Flat icon button in the icon-button style; an optional hold action is told apart from a tap.</summary>
    public static Button FieldIcon(string glyph, string label, string? testId, Action onClick, Action? onHold = null)
    {
        var b = new Button { Content = new GarvoraIcon { Glyph = glyph }, ToolTip = label, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        // The look and template come from the IconButton style resource rather than from a
        // template in this class.
        b.SetResourceReference(ContentControl.StyleProperty, "Garvora.Style.IconButton");
        b.TestId(testId);
        AutomationProperties.SetName(b, label);
        // Without onHold, a plain Click is enough; with it, ClickOrHold separates a tap from a
        // hold.
        if (onHold == null) b.Click += (_, _) => onClick();
        else ClickOrHold(b, onClick, onHold);
        return b;
    }

    /// <summary>Tap = click, hold (or right-click) = hold.
    /// Mouse only for the hold; keyboard activation arrives via Button.Click.</summary>
    public static void ClickOrHold(Button b, Action click, Action hold)
    {
        // held and timer belong to this one button and are captured by the handlers below. held is
        // set when the timer fires, telling the next Click to do nothing.
        var held = false;
        var timer = new DispatcherTimer { Interval = HoldDelay };
        // Stopping the timer inside Tick makes hold fire once per press. For example, a 1.5 s
        // press runs hold once, at 600 ms.
        timer.Tick += (_, _) => { timer.Stop(); held = true; hold(); };
        // tunneling: the button marks its own press handled, so a bubbling handler would never see it
        b.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, e) => { if (e.GetCurrentPoint(b).Properties.IsLeftButtonPressed) { held = false; timer.Start(); } }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // A release before 600 ms stops the timer, so held stays false and the Click that follows
        // runs click.
        b.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) => timer.Stop(), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The last argument true makes this run even for events already marked handled. A press
        // that ends without a normal release therefore still cancels the pending hold.
        b.AddHandler(Avalonia.Input.InputElement.PointerCaptureLostEvent, (_, _) => timer.Stop(), Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        b.Click += (_, _) =>
        {
            // After a hold, the Click that the release produces is consumed and held is reset. A
            // left press clears held again before starting the timer.
            if (held) { held = false; return; }
            click();
        };
        b.PointerReleased += (_, e) =>
        {
            // A right-button release runs hold at once without the timer; left releases pass by
            // here and end in Click.
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Right) return;
            hold();
            e.Handled = true;
        };
    }

    // Tab template: hover/focus fill, a bottom rule and a brand bar when checked; MinHeight keeps the tap target.
    static readonly IControlTemplate TabTemplate = Tpl.Make<ContentControl>((c, scope) =>
    {
        // MinHeight 44 keeps the tab a usable tap target even with a one-line label.
        var root = new Grid { MinHeight = 44, Background = Brushes.Transparent };
        var hover = Tpl.Res<Border>(new Border { IsVisible = false }, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        var rule = Tpl.Res<Border>(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom }, Border.BackgroundProperty, "Garvora.Brand.Border.Brush");
        // The bar is added after the 1-unit rule and is also bottom-aligned, so when checked its 3
        // units cover the rule.
        var bar = Tpl.Res<Border>(new Border { Height = 3, VerticalAlignment = VerticalAlignment.Bottom, IsVisible = false }, Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        root.Children.Add(hover);
        root.Children.Add(Tpl.Presenter(c, scope, margin: new Thickness(12, 8)));
        root.Children.Add(rule);
        root.Children.Add(bar);
        Tpl.OnState(c, st =>
        {
            // Focus reuses the hover fill because this template has no separate focus ring.
            hover.IsVisible = st.Over || st.Focused;
            bar.IsVisible = st.Checked;
        });
        return root;
    });

    /// <summary>
    /// A left press held for 600 ms counts as a hold in ClickOrHold. The value is read only when
    /// ClickOrHold runs, after static initialization.
    /// </summary>
    static readonly TimeSpan HoldDelay = TimeSpan.FromMilliseconds(600);
}
