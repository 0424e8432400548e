/*
 * Makes a Border behave like a button: a left-button release, Enter or Space all go through one
 * private Invoke that raises Invoked, and a nested automation peer lets assistive technology
 * trigger the same event through the UI dispatcher.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;

namespace Garvora.Phone.Ui;

/// <summary>
/// Active-call bar as an interactive control: focusable, activated
/// by a left click, Enter or Space, and exposed to assistive technology as
/// an invokable button.
/// </summary>
public sealed class CallBar : Border
{
    public CallBar()
    {
        Focusable = true;
        FocusAdorner = null;
        Cursor = Compat.Cursors.Hand;
        Avalonia.Input.KeyboardNavigation.SetIsTabStop(this, true);
        PointerReleased += (_, e) =>
        {
            // PointerReleased fires for any mouse button, so this checks the button that started
            // the press; right or middle clicks do nothing.
            if (e.InitialPressMouseButton == MouseButton.Left) Invoke();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Space)) return;
            // Marked handled before invoking so Enter and Space stop here and don't also reach
            // handlers further up the tree.
            e.Handled = true;
            Invoke();
        };
        // FocusAdorner is cleared above, so a 2 px bottom border in the brush bound below is the
        // only focus cue; LostFocus removes it again.
        GotFocus += (_, _) => BorderThickness = new Thickness(0, 0, 0, 2);
        LostFocus += (_, _) => BorderThickness = new Thickness(0);
        this.SetResourceReference(BorderBrushProperty, "Garvora.Brand.Bg.Brush");
    }

    public event Action? Invoked;

    private void Invoke() => Invoked?.Invoke();

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer(CallBar owner) : ControlAutomationPeer(owner),
        IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Button;

        protected override string GetClassNameCore() => nameof(CallBar);

        protected override bool IsKeyboardFocusableCore() => true;

        void IInvokeProvider.Invoke()
        {
            if (!IsEnabled()) throw new InvalidOperationException("элемент неактивен");
            // Goes through WpfCompat.BeginInvoke with the owner's Dispatcher instead of calling
            // Invoke inline, so the Invoked handlers run via the dispatcher.
            WpfCompat.BeginInvoke(owner.Dispatcher, owner.Invoke);
        }
    }
}
