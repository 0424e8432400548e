using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garvora.Phone.Ui;

/// <summary>
/// Keeps keyboard focus where it is across a strip rebuild: the focused
/// control's automation id is captured before the rebuild and the control
/// carrying the same id is focused again afterwards.
/// </summary>
internal static class IntercomFocus
{
    /// <summary>The focused control's identity to carry across a rebuild
    /// (null when nothing of mine is focused). Automation ids
    /// mean the same control in any instance of the strip.</summary>
    public static string? Capture(Control scope)
    {
        var f = TopLevel.GetTopLevel(scope)?.FocusManager?.GetFocusedElement() as Control;
        // Focus outside the scope gives null, so Restore never pulls focus back from elsewhere in
        // the window.
        if (f is not null && (f == scope || scope.IsVisualAncestorOf(f)))
        {
            var id = AutomationProperties.GetAutomationId(f);
            // A focused control without an automation id cannot be found after the rebuild, so it
            // counts as nothing captured.
            if (!string.IsNullOrEmpty(id)) return id;
        }
        return null;
    }

    /// <summary>Restores the focus to the control with the captured id
    /// (posted past the rebuild); nothing moves when it already holds focus.</summary>
    public static void Restore(Control scope, string? id)
    {
        if (id is null) return;
        // Loaded priority runs after the rebuilt strip is laid out, so its controls are in the
        // visual tree when searched.
        Dispatcher.UIThread.Post(() =>
        {
            if (TopLevel.GetTopLevel(scope)?.FocusManager?.GetFocusedElement() is Control now
                && scope.IsVisualAncestorOf(now) && AutomationProperties.GetAutomationId(now) == id)
                return; // the rebuild kept it — nothing to do
            // On duplicate ids the first match in tree order wins. With no match, focus stays
            // where it is.
            var target = scope.GetVisualDescendants().OfType<Control>().FirstOrDefault(
                c => c.IsEffectivelyVisible && c.Focusable
                    && AutomationProperties.GetAutomationId(c) == id);
            target?.Focus(NavigationMethod.Unspecified);
        }, DispatcherPriority.Loaded);
    }
}
