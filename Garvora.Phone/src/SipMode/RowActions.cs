using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Strings;
using PString = Garvora.Phone.Strings.PhoneStrings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.SipMode;

/// <summary>The per-row chrome of the SIP lists: hover action buttons, a context menu on right-click, keyboard
/// shortcuts and, when enabled, a horizontal touch swipe that runs the start or end action. These are the row's
/// primary actions, surfaced as one idiom: icon buttons + a context menu + a swipe gesture.</summary>
internal static class RowActions
{
    /// <summary>Wraps <paramref name="row"/> in a swipeable, action-revealing binding on a <see cref="Grid"/>.</summary>
    public static Control Wrap(Control row, string testId, string name, RowAction? start, RowAction? end,
        GestureSettings g, IReadOnlyList<RowAction>? more = null, bool ownChrome = false)
    {
        // The transparent background makes empty areas hit-testable for hover and touch. Being
        // focusable lets the Enter and Delete shortcuts reach this grid.
        var grid = new Grid { Focusable = true, Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var body = new ContentControl { Content = row, Focusable = false, RenderTransform = new TranslateTransform() };
        grid.Children.Add(body);
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // ownChrome: the row keeps its own visible actions, so the hover strip is suppressed and the context menu
        // is not attached; only the keyboard and swipe side-channels are wrapped.
        foreach (var a in !ownChrome ? new[] { start, end }.OfType<RowAction>() : Array.Empty<RowAction>())
        {
            // For test id "call-3" and action id "delete", the button id is "call-3-delete".
            var b = Kit.TextButton(a.Label, testId + "-" + a.Id, a.Run);
            b.Padding = new Avalonia.Thickness(8, 4, 8, 4);
            buttons.Children.Add(b);
        }
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        // Never shows an empty strip, as under ownChrome.
        void Show(bool on) => buttons.Visibility = on && buttons.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        grid.PointerEntered += (_, _) => Show(true);
        grid.PointerExited += (_, _) => Show(grid.IsKeyboardFocusWithin);
        grid.GotFocus += (_, _) => Show(true);
        // Focus events bubble up from the row buttons, so the strip stays visible while focus is
        // still inside or the pointer is over the row.
        grid.LostFocus += (_, _) => Show(grid.IsPointerOver || grid.IsKeyboardFocusWithin);
        // Context menu: distinct-Id union of the explicit start/end pair plus any caller-supplied extras. An action
        // with no handler simply does not appear; never a dead item.
        var menu = new[] { start, end }.OfType<RowAction>().Concat(more ?? Array.Empty<RowAction>())
            .GroupBy(a => a.Id).Select(x => x.First()).ToList();
        if (menu.Count > 0 && !ownChrome)
        {
            var cm = new WpfContextMenu();
            foreach (var a in menu)
            {
                // For the same row and action, the menu item id is "call-3-menu-delete".
                var item = new MenuItem { Header = a.Label }.TestId(testId + "-menu-" + a.Id);
                item.Click += (_, _) => a.Run();
                cm.Items.Add(item);
            }
            grid.ContextMenu = cm;
        }

        // Keyboard parity: Enter activates the PRIMARY action (like a press), Delete runs the "delete"/"remove"
        // action. KeyDown bubbles up from a focused row button too; we claim the event.
        grid.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && start != null) { start.Run(); e.Handled = true; }
            else if (e.Key == Key.Delete && end?.Id is "delete" or "remove") { end.Run(); e.Handled = true; }
        };

        AttachTouch(grid, body, start, end, g);
        grid.TestId(testId);
        grid.Tag = PhoneUiElements.Id(PhoneUiElement.SipRow);
        AutomationProperties.SetName(grid, name);
        return grid;
    }

    private static void AttachTouch(Grid grid, ContentControl body, RowAction? start, RowAction? end, GestureSettings g)
    {
        if (!g.SwipeEnabled)
        {
            return;
        }                    // a touch is never a delete gesture unless on

        Point? origin = null;
        // Reuses the transform set on the body when the row was wrapped, so its offset and the
        // swipe offset are the same object.
        var shift = body.RenderTransform as TranslateTransform ?? new TranslateTransform();
        body.RenderTransform = shift;          // the row lifts past the left OR right edge
        // Under RTL, start/end swap sides while the drag vector stays physical, so the zone computation mirrors.
        bool rtl = grid.FlowDirection == FlowDirection.RightToLeft;
        (SwipeZone zone, SwipeDir? dir) Zone(Point at, Point p) => SwipeRules.Zone(
            grid.Bounds.Width, at.X, p.X - at.X, p.Y - at.Y, rtl, g.SwipeFull, start != null, end != null, 8);

        grid.PointerPressed += (_, e) =>
        {
            // Mouse and pen presses start no swipe; they use the hover buttons and the context
            // menu instead.
            if (e.Pointer.Type != PointerType.Touch)
            {
                return;
            }

            origin = e.GetPosition(grid);
            // Capture keeps move and release events coming to this grid after the finger leaves
            // the row's bounds.
            e.Pointer.Capture(grid);
        };
        grid.PointerMoved += (_, e) =>
        {
            if (origin == null || e.Pointer.Type != PointerType.Touch)
            {
                return;
            }

            var p = e.GetPosition(grid);
            // Only drag, reveal and full zones move the row with the finger; any other zone, such
            // as a mostly vertical drag, keeps it in place.
            shift.X = Zone(origin.Value, p).zone is SwipeZone.Drag or SwipeZone.Reveal or SwipeZone.Full ? p.X - origin.Value.X : 0;
        };
        grid.PointerReleased += (_, e) =>
        {
            if (origin == null || e.Pointer.Type != PointerType.Touch)
            {
                return;
            }

            var (zone, dir) = Zone(origin.Value, e.GetPosition(grid));
            // Origin and capture are cleared before the action runs, so later moves without a
            // fresh press are ignored.
            origin = null;
            e.Pointer.Capture(null);
            // The release direction picks the side's action; with no direction there is none, and
            // a null id goes to the release rule.
            var leaf = dir == SwipeDir.Start ? start : dir == SwipeDir.End ? end : null;
            // Snap back always; a reveal waits for an explicit tap (never a half-open unlabelled target).
            shift.X = 0;
            switch (SwipeRules.OnRelease(zone, leaf?.Id))
            {
                case SwipeRelease.RunFull: leaf!.Run(); break;
                case SwipeRelease.RevealFocus: grid.Focus(); break;
            }
        };
    }

    /// <summary>The localized label of an action, looked up by its id.</summary>
    public static string Label(string id) => PString.Table.Get(SwipeRules.LabelKey(id));
}
