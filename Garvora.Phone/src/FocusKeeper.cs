using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>Rebuilds a tree while keeping keyboard focus on the element the operator was in.</summary>
/// <remarks>
/// A rebuild disposes the focused control. Capture the focused element's <c>TestIdOf</c>, rebuild,
/// then refocus the newly built element carrying the same id.
/// </remarks>
internal static class FocusKeeper
{
    public static void Rebuild(Control root, Action rebuild)
    {
        var focused = Keyboard.FocusedElement as Control;
        // The id must be read before the rebuild disposes the focused control. Focus outside root
        // is left alone.
        var id = focused is not null && IsInside(focused, root) ? TestIdExtensions.TestIdOf(focused) : null;

        rebuild();

        if (id is null) return;

        // Loaded priority lets the rebuilt controls attach before focusing. If nothing carries the
        // id, focus is not restored.
        root.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            FindById(root, id)?.Focus();
        });
    }

    private static bool IsInside(Control d, Control root) =>
        ReferenceEquals(d, root) || d.GetLogicalAncestors().Any(x => ReferenceEquals(x, root));

    /// <summary>
    /// With duplicate ids, the root wins first, then the first matching descendant.
    /// </summary>
    private static Control? FindById(Control root, string id) =>
        TestIdExtensions.TestIdOf(root) == id
            ? root
            : root.GetLogicalDescendants().OfType<Control>().FirstOrDefault(c => TestIdExtensions.TestIdOf(c) == id);
}
