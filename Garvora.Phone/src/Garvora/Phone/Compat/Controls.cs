using System;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garvora.Phone.Compat;

/// <summary>
/// Tiny helpers for writing ControlTemplates in C#. The single most mechanical thing is the
/// templated-parent wiring: ControlTemplate.TargetType="x:Type Foo" + TemplateBinding or
/// RelativeSource TemplatedParent → the Avalonia equivalents substituted by hand. These helpers
/// keep that to one line per primitive.
/// </summary>
public static class Tpl
{
    /// <summary>
    /// Wraps a builder that receives the templated control and the template's name scope; whatever
    /// it returns becomes the template root.
    /// </summary>
    public static FuncControlTemplate<T> Make<T>(Func<T, INameScope, Control> build)
        where T : TemplatedControl => new(build);

    /// <summary>Content slot bound one-way to the control's Content (WPF's ContentPresenter with
    /// Content="{Binding Content, RelativeSource={RelativeSource TemplatedParent}}"). With wrap, text
    /// content wraps at the presenter's width.</summary>
    public static ContentPresenter Presenter(ContentControl parent, INameScope scope,
        bool padding = true, HorizontalAlignment h = HorizontalAlignment.Center,
        VerticalAlignment v = VerticalAlignment.Center, Thickness? margin = null, bool wrap = false)
    {
        // Registered under this name in the template scope below, so the content control can
        // locate its presenter by name.
        var p = new ContentPresenter { Name = "PART_ContentPresenter",
            HorizontalAlignment = h, VerticalAlignment = v };
        // Bound to observables of the parent, so changes to Content and ContentTemplate flow one
        // way into the presenter.
        p.Bind(ContentPresenter.ContentProperty, parent.GetObservable(ContentControl.ContentProperty));
        p.Bind(ContentPresenter.ContentTemplateProperty, parent.GetObservable(ContentControl.ContentTemplateProperty));
        // When padding is false the control's Padding never reaches the presenter.
        if (padding) p.Bind(ContentPresenter.PaddingProperty, parent.GetObservable(TemplatedControl.PaddingProperty));
        if (margin is { } m) p.Margin = m;
        if (wrap) p.TextWrapping = TextWrapping.Wrap;
        scope.Register(p.Name, p);
        return p;
    }

    /// <summary>Bind a property to a resource key (WPF {DynamicResource key}).</summary>
    public static T Res<T>(this T target, AvaloniaProperty property, string key)
        where T : AvaloniaObject
    {
        target.Bind(property, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
        return target;
    }

    /// <summary>
    /// Replaces every <c>IsMouseOver / IsPressed / IsChecked / IsKeyboardFocused /
    /// IsKeyboardFocusWithin</c> DataTrigger of a hand-rolled template. <paramref name="update"/>
    /// is called once now and again on any state change; it is responsible for setting colours,
    /// effects, scale transforms, etc. directly on the resolved named elements.
    /// </summary>
    public static void OnState(TemplatedControl c, Action<State> update)
    {
        void Fire() => update(Read());
        State Read()
        {
            var over = c.IsPointerOver;
            // Pressed is reported only for a Button and Checked only for a ToggleButton; an
            // indeterminate (null) IsChecked counts as unchecked.
            var pressed = c is Button b && b.IsPressed;
            var checkedState = c is ToggleButton tb && tb.IsChecked == true;
            // Focused is true exactly when the control carries the :focus-visible class, whatever
            // IsFocused says.
            var focused = c.Classes.Contains(":focus-visible")
                          || (c.IsFocused && c.IsKeyboardFocusWithin && c.Classes.Contains(":focus-visible"));
            return new State(over, pressed, checkedState, focused, c.IsEffectivelyEnabled);
        }
        c.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsPointerOverProperty
                || e.Property == Button.IsPressedProperty
                || e.Property == ToggleButton.IsCheckedProperty
                || e.Property == InputElement.IsEffectivelyEnabledProperty
                || e.Property == InputElement.IsFocusedProperty
                || e.Property == InputElement.IsKeyboardFocusWithinProperty)
            {
                Fire();
            }
        };
        // Class changes such as :focus-visible raise no PropertyChanged, so the focus events
        // refire the update as well.
        c.GotFocus += (_, _) => Fire();
        c.LostFocus += (_, _) => Fire();
        // Runs once immediately so the template starts in the current state; none of these
        // handlers is ever detached.
        Fire();
    }

    /// <summary>The triggered states of a button/toggle-button template.</summary>
    public readonly record struct State(bool Over, bool Pressed, bool Checked, bool Focused, bool Enabled);
}

// ──────────────────────────────────────────────────────────────────────
// GroupBox — a header slot over a stretched content container.
// ──────────────────────────────────────────────────────────────────────

/// <summary>System.Windows.Controls.GroupBox reduced to what this app uses: a Header slot and
/// a stretched content presenter as its template.</summary>
public class GroupBox : ContentControl
{
    public static readonly StyledProperty<object?> HeaderProperty =
        AvaloniaProperty.Register<GroupBox, object?>(nameof(Header));

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public GroupBox()
    {
        // No padding and full stretch in both directions, so the content fills the whole box.
        Template = Tpl.Make<GroupBox>((g, s) => Tpl.Presenter(g, s, padding: false,
            h: HorizontalAlignment.Stretch, v: VerticalAlignment.Stretch));
    }

    private sealed class GroupPeer : ControlAutomationPeer
    {
        public GroupPeer(GroupBox owner) : base(owner) { }
        /// <summary>
        /// Reported to accessibility tools as a group, counted as both a control element and a
        /// content element.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}
