using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AVisual = Avalonia.Visual;

namespace Garvora.Phone.Compat;

// ======================================================================
// Static value stand-ins for WPF's FontWeights / FontStyles / Cursors.
// ======================================================================

/// <summary>WPF's FontWeights names mapped onto Avalonia's FontWeight values.</summary>
public static class FontWeights
{
    public static FontWeight Thin => FontWeight.Thin;
    public static FontWeight Light => FontWeight.Light;
    public static FontWeight Normal => FontWeight.Normal;
    public static FontWeight Regular => FontWeight.Regular;
    public static FontWeight Medium => FontWeight.Medium;
    public static FontWeight SemiBold => FontWeight.SemiBold;
    public static FontWeight Bold => FontWeight.Bold;
    public static FontWeight ExtraBold => FontWeight.ExtraBold;
    public static FontWeight Black => FontWeight.Black;
}

public static class FontStyles
{
    public static FontStyle Normal => FontStyle.Normal;
    public static FontStyle Italic => FontStyle.Italic;
}

/// <summary>WPF's Cursors as shared Avalonia cursor instances.</summary>
public static class Cursors
{
    public static Cursor Hand { get; } = new(StandardCursorType.Hand);
    public static Cursor Arrow { get; } = new(StandardCursorType.Arrow);
    public static Cursor Wait { get; } = new(StandardCursorType.Wait);
    public static Cursor IBeam { get; } = new(StandardCursorType.Ibeam);
    public static Cursor SizeWE { get; } = new(StandardCursorType.SizeWestEast);
    public static Cursor SizeNS { get; } = new(StandardCursorType.SizeNorthSouth);
}

// ======================================================================
// Wpf* — CheckBox / RadioButton / ContextMenu with WPF's Checked/Unchecked
// events and IsOpen setter, styled as the Avalonia controls they derive from.
// ======================================================================

public class WpfCheckBox : CheckBox
{
    /// <summary>
    /// Without this the derived type would match no theme style; the CheckBox theme is used
    /// instead.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(CheckBox);
    public event EventHandler<Avalonia.Interactivity.RoutedEventArgs>? Checked;
    public event EventHandler<Avalonia.Interactivity.RoutedEventArgs>? Unchecked;
    protected override void OnIsCheckedChanged(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnIsCheckedChanged(e);
        // Base runs first so IsChecked already holds the new value; an indeterminate (null) state
        // raises neither event.
        if (IsChecked == true) Checked?.Invoke(this, e);
        else if (IsChecked == false) Unchecked?.Invoke(this, e);
    }
}

public class WpfRadioButton : RadioButton
{
    protected override Type StyleKeyOverride => typeof(RadioButton);
    public event EventHandler<Avalonia.Interactivity.RoutedEventArgs>? Checked;
    public event EventHandler<Avalonia.Interactivity.RoutedEventArgs>? Unchecked;
    protected override void OnIsCheckedChanged(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnIsCheckedChanged(e);
        if (IsChecked == true) Checked?.Invoke(this, e);
        else if (IsChecked == false) Unchecked?.Invoke(this, e);
    }
}

public class WpfContextMenu : ContextMenu
{
    protected override Type StyleKeyOverride => typeof(ContextMenu);

    /// <summary>The control whose ContextMenu this is: Avalonia opens a menu only on that control.</summary>
    private Control? _owner;
    private TopLevel? _top;
    private bool _picked;

    static WpfContextMenu() => ContextMenuProperty.Changed.AddClassHandler<Control>((c, e) =>
    {
        if (e.OldValue is WpfContextMenu old && old._owner == c) old._owner = null;
        if (e.NewValue is WpfContextMenu menu) menu._owner = c;
    });

    public WpfContextMenu()
    {
        Opened += (_, _) => (_top, _picked) = (_owner is null ? null : TopLevel.GetTopLevel(_owner), false);
        AddHandler(MenuItem.ClickEvent, (_, _) => _picked = true, handledEventsToo: true);
        // WPF leaves an open menu open when the list it was opened on is drawn again; Avalonia closes
        // it as its control leaves the window. The menu of the control drawn in its place opens instead.
        Closed += (_, _) =>
        {
            if (_owner is not { } gone || TopLevel.GetTopLevel(gone) is not null || _top is not { } top) return;
            var (at, placement) = (PlacementTarget, Placement);
            Dispatcher.UIThread.Post(() =>
            {
                // A picked item may draw the list again before its click reaches the menu.
                if (_picked || Find(top, gone) is not { ContextMenu: WpfContextMenu menu } now) return;
                menu.PlacementTarget = at is null || at == gone ? now : Find(now, at) ?? now;
                menu.Placement = placement;
                menu.IsOpen = true;
            }, DispatcherPriority.Loaded);
        };
    }

    /// <summary>The one control under <paramref name="root"/> with the test id of <paramref name="like"/>; null when none or several
    /// (rows of a list that share one id), so a menu never opens on another entry's row.</summary>
    private static Control? Find(AVisual root, Control like) =>
        Avalonia.Automation.AutomationProperties.GetAutomationId(like) is { } id
            ? root.GetVisualDescendants().OfType<Control>().Where(c => Avalonia.Automation.AutomationProperties.GetAutomationId(c) == id).Take(2).ToList() is [var one] ? one : null
            : null;

    /// <summary>
    /// Hides the base property, so only code holding a WpfContextMenu reference goes through Open
    /// and Close; reads pass straight through. Like WPF's, the menu opens at PlacementTarget whichever
    /// control holds it.
    /// </summary>
    public new bool IsOpen
    {
        get => base.IsOpen;
        set
        {
            if (value) Open(_owner ?? PlacementTarget);
            else Close();
        }
    }
}

// ────────────────────────────────────────────────────────────────────
// StyleMarker.Property — attached to StyledElement, holds the style key
// that SetResourceReference applied as a class.
// ────────────────────────────────────────────────────────────────────

internal sealed class StyleMarker
{
    /// <summary>
    /// Attachable to any StyledElement; holds the class name last applied by SetResourceReference
    /// so it can be removed on the next swap.
    /// </summary>
    public static readonly AttachedProperty<string?> Property =
        AvaloniaProperty.RegisterAttached<StyleMarker, StyledElement, string?>("WpfStyleKey");
}

/// <summary>WPF's Style property read off any element type (Button.StyleProperty,
/// Control.StyleProperty): the same marker as WpfCompat.StyleProperty.</summary>
public static class WpfElementStyle
{
    extension(StyledElement)
    {
        public static AvaloniaProperty StyleProperty => StyleMarker.Property;
    }
}

public static class WpfCompat
{
    extension(WpfCompat)
    {
        /// <summary>WPF's Style property: the marker that SetResourceReference turns into a style class.</summary>
        public static AvaloniaProperty StyleProperty => StyleMarker.Property;
    }

    extension(Control c)
    {
        // ── Visibility → IsVisible/Opacity/IsHitTestVisible ───────────────
        // WPF's Visibility.Hidden keeps the element in layout but suppresses
        // input; Collapsed removes the layout.
        /// <summary>
        /// Hidden is encoded as visible, Opacity 0 and not hit-testable; get_Visibility reads exactly
        /// that combination back as Hidden.
        /// </summary>
        public Visibility Visibility
        {
            get =>
                !c.IsVisible ? Visibility.Collapsed
                : c.Opacity == 0 && !c.IsHitTestVisible ? Visibility.Hidden
                : Visibility.Visible;
            set
            {
                if (value == Visibility.Hidden)
                {
                    c.IsVisible = true;
                    c.Opacity = 0;
                    c.IsHitTestVisible = false;
                }
                else
                {
                    // Restore the suppressed properties.
                    if (c.Opacity == 0 && !c.IsHitTestVisible) { c.Opacity = 1; c.IsHitTestVisible = true; }
                    // Leaving Hidden always resets Opacity to 1, not to any earlier value, before
                    // Collapsed or Visible is applied.
                    c.IsVisible = value == Visibility.Visible;
                }
            }
        }

        // ── ActualWidth/ActualHeight → the rendered Bounds ────────────────
        public double ActualWidth => c.Bounds.Width;
        /// <summary>
        /// Bounds comes from layout, so both sizes read zero until the control has been arranged.
        /// </summary>
        public double ActualHeight => c.Bounds.Height;

        // ── ToolTip → ToolTip.Tip attached; IsKeyboardFocusWithin passthrough ──
        public object? ToolTip
        {
            get => ToolTip.GetTip(c);
            set => ToolTip.SetTip(c, value);
        }
        public bool IsKeyboardFocusWithin => c.IsKeyboardFocusWithin;
    }

    // ── Resource lookups / DynamicResource bindings ───────────────────
    /// <summary>
    /// WPF SetResourceReference. For the Style marker the element's previous style class is
    /// swapped for the new key; any other property gets a DynamicResource binding.
    /// </summary>
    public static void SetResourceReference(this StyledElement target,
        AvaloniaProperty property, object key)
    {
        if (property == StyleMarker.Property)
        {
            // The key's string form becomes the class name; a null key throws here.
            var className = key.ToString()!;
            var previous = target.GetValue(StyleMarker.Property);
            // Applying "a" then "b" leaves only class "b"; applying "a" twice keeps a single "a".
            if (previous is { } old && old != className) target.Classes.Remove(old);
            target.SetValue(StyleMarker.Property, className);
            if (!target.Classes.Contains(className)) target.Classes.Add(className);
            return;
        }
        // Any other property follows the resource and updates when it changes or the theme variant
        // switches.
        target.Bind(property, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
    }

    // ── Resource key discrimination ───────────────────────────────────
    /// <summary>WPF TryFindResource: the control's resource scope for its theme variant first,
    /// then the application's resources; null when the key is not found.</summary>
    public static object? TryFindResource(this Control c, object key)
    {
        // Looked up for the control's current theme variant first; a resource stored as null is
        // treated as not found.
        if (c.TryFindResource(key, c.ActualThemeVariant, out var local)) return local;
        if (Application.Current is { } app && app.TryFindResource(key, out var found)) return found;
        return null;
    }

    /// <summary>
    /// Throws KeyNotFoundException for a missing key, and also for a key whose value is null.
    /// </summary>
    public static object FindResource(this Control c, object key) =>
        c.TryFindResource(key) ?? throw new System.Collections.Generic.KeyNotFoundException($"ресурс {key}");

    // ── Dispatcher: WPF's BeginInvoke overloads over Avalonia's Post ──
    public static void BeginInvoke(this Dispatcher d, Action a) => d.Post(a);
    /// <summary>
    /// The returned Task is discarded; the dispatcher neither waits for it nor sees its exceptions.
    /// </summary>
    public static void BeginInvoke(this Dispatcher d, Func<System.Threading.Tasks.Task> a) =>
        d.Post(() => a());
    public static void BeginInvoke(this Dispatcher d, DispatcherPriority p, Action a) => d.Post(a, p);
    public static void BeginInvoke(this Dispatcher d, Action a, DispatcherPriority p) => d.Post(a, p);
    /// <summary>
    /// The delegate must take no parameters; DynamicInvoke wraps anything it throws in
    /// TargetInvocationException.
    /// </summary>
    public static void BeginInvoke(this Dispatcher d, DispatcherPriority p, Delegate a) => d.Post(() => a.DynamicInvoke(), p);

    // ── TextBlock.Inlines (WPF Runs collection) ───────────────────────
    // The collection is created on first access when the TextBlock has none yet.
    public static InlineCollection Runs(this TextBlock t) =>
        t.Inlines ??= new InlineCollection();

    // ── Freeze: a no-op, Avalonia brushes have no freezing ────────────
    public static void Freeze(this Avalonia.Media.Brush brush)
    {
    }

    // ── ScrollViewer: WPF's scroll methods and offsets over Offset/Viewport/Extent ───
    public static void ScrollToTop(this ScrollViewer s) => s.Offset = new Vector(s.Offset.X, 0);
    public static void ScrollToBottom(this ScrollViewer s) => s.ScrollToEnd();
    /// <summary>
    /// Only the vertical offset changes; the horizontal offset is kept as it is.
    /// </summary>
    public static void ScrollToVerticalOffset(this ScrollViewer s, double y) =>
        s.Offset = new Vector(s.Offset.X, y);
    public static void ScrollToHorizontalOffset(this ScrollViewer s, double x) =>
        s.Offset = new Vector(x, s.Offset.Y);

    extension(ScrollViewer s)
    {
        public double ViewportHeight => s.Viewport.Height;
        public double ExtentHeight => s.Extent.Height;
        /// <summary>
        /// Clamped at zero when the content fits: an extent of 300 in a viewport of 500 gives 0, not
        /// -200.
        /// </summary>
        public double ScrollableHeight => Math.Max(0, s.Extent.Height - s.Viewport.Height);
        public double ScrollableWidth => Math.Max(0, s.Extent.Width - s.Viewport.Width);
        public double VerticalOffset => s.Offset.Y;
        public double HorizontalOffset => s.Offset.X;
    }

    // ── Window (WPF ResizeMode/Left/Top/Owner over Avalonia's CanResize/Position/Owner)
    extension(Window w)
    {
        /// <summary>
        /// CanResizeWithGrip also maps to resizable, so it reads back as CanResize.
        /// </summary>
        public ResizeMode ResizeMode
        {
            get => w.CanResize ? ResizeMode.CanResize : ResizeMode.NoResize;
            set => w.CanResize = value is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
        }

        // Avalonia window position is physical pixels WPF coords are
        // logical. WPF coordinates stay stable; divide back out on read.
        /// <summary>
        /// The product is truncated: Left 100.5 at scaling 1.5 becomes pixel 150 and reads back as 100.
        /// </summary>
        public double Left
        {
            get => w.Position.X / w.RenderScaling;
            set => w.Position = new PixelPoint((int)(value * w.RenderScaling), w.Position.Y);
        }
        public double Top
        {
            get => w.Position.Y / w.RenderScaling;
            set => w.Position = new PixelPoint(w.Position.X, (int)(value * w.RenderScaling));
        }
    }

    /// <summary>
    /// Keyed weakly, so an entry does not keep its owned window alive.
    /// </summary>
    internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, Window> OwnerOf = new();
    /// <summary>
    /// Null when the visual is detached or its top level is not a Window.
    /// </summary>
    public static Window? GetWindow(this AVisual? v) => v is null ? null : TopLevel.GetTopLevel(v) as Window;

    extension(Window w)
    {
        /// <summary>
        /// A null owner leaves any recorded entry unchanged.
        /// </summary>
        public Window? Owner
        {
            get => w.Owner as Window;
            set { if (value is not null) OwnerOf.AddOrUpdate(w, value); }
        }
    }
    extension(Application app)
    {
        /// <summary>
        /// Empty when the application does not run under the classic desktop lifetime; in that case
        /// MainWindow yields null and Shutdown does nothing.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<Window> Windows =>
            (app.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows ?? Array.Empty<Window>();
        public Window? MainWindow =>
            (app.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }
    public static void Shutdown(this Application app) =>
        (app.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    // First visual ancestor of type T; null when the element has no visual parent.
    public static T? FindAncestor<T>(this AVisual v) where T : class =>
        v.FindAncestorOfType<AVisual>() is not null
            ? v.GetVisualAncestors().OfType<T>().FirstOrDefault()
            : null;
}
