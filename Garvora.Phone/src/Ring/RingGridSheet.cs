/*
 * Opens at most one dialog listing the board's calls and rebuilds its content on every hub change.
 * It also defines a strip that draws grid cells in equal-width columns with an optional position
 * cursor. Show stores the dialog in a static field, brings the shell's window forward, and starts
 * the dialog without waiting for it. A local async helper then unsubscribes from the hub and
 * clears the field once the dialog ends, even if showing it throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Garvora.UI.Controls;
using Garvora.Phone.Ring;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;

using Garvora.Phone.Compat;
using Window = Avalonia.Controls.Window;
using static Garvora.Phone.Compat.WpfCompat;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Garvora.Phone.Ui.Ring;

// лист со всеми звонками сетки (или только своими); обновляется при каждом изменении хаба.

[SuppressMessage("Style", "IDE0060")] // обработчики событий оставляют форму (sender, args) по конвенции
internal static class RingGridSheet
{
    /// <summary>
    /// This guard is shared by every caller and is cleared only in the finally block of the inner
    /// Show.
    /// </summary>
    private static GarvoraDialog? _open;

    public static void Show(RingHub hub, string? focusKey, bool mineOnly)
    {
        // A second request while a sheet is open is dropped, even if it asks for a different focus
        // key or filter.
        if (_open is not null) return;
        var body = new StackPanel { MaxWidth = 560D };
        var scroll = new ScrollViewer {
            MaxHeight = 560D,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body
        };
        scroll.TestId("ring_grid_sheet");
        // Ensures the scroll to the focused call happens at most once, so later rebuilds do not
        // jump the view back to it.
        var focused = false;

        void Populate()
        {
            var calls = hub.Board.Calls(mineOnly);
            body.Children.Clear();
            // Counts unanswered calls not handed to anyone, and adds the header only for two or
            // more: three waiting shows it, one does not.
            var waiting = calls.Count(c => !c.Answered && c.HandedTo is null);
            if (waiting >= 2)
                body.Children.Add(Kit.Text(PhoneStrings.GridCallsWaiting(waiting), "Garvora.Text.Body"));
            if (calls.Count == 0)
                body.Children.Add(Kit.Text(PhoneStrings.RingNobody, "Garvora.Text.Section"));
            Control? target = null;
            foreach (var call in calls)
            {
                var block = RingGridVisuals.CallBlock(call, calls.Count > 1);
                if (call.Key == focusKey) target = block;
                body.Children.Add(block);
            }
            body.Children.Add(Kit.Caption(PhoneStrings.RingSheetNote, 12));
            if (!focused && target is not null)
            {
                focused = true;
                // The new block has no layout yet, so scrolling waits until it has loaded.
                target.Loaded += (_, _) => target.BringIntoView();
            }
        }
        Populate();
        // Subscribing after the first fill avoids a duplicate rebuild; the finally block removes
        // the handler.
        hub.Changed += Populate;

        var dialog = new GarvoraDialog { Title = PhoneStrings.GridSheetTitle, Content = scroll, ShowSecondary = false };
        _open = dialog;
        var window = WpfCompat.GetWindow(hub.Shell);
        if (window is not null && !window.IsVisible) window.Show();
        if (window is not null && window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window?.Activate();
        // Show returns at once, and the helper's finally does the cleanup when the dialog closes.
        _ = Show(hub.Shell, dialog);
        return;

        async Task Show(PhoneShell shell, GarvoraDialog d)
        {
            try
            {
                await GarvoraDialogs.ShowAsync(shell, d);
            }
            finally
            {
                hub.Changed -= Populate;
                _open = null;
            }
        }
    }
}

// полоса ячеек сетки; курсор отмечает текущую позицию
internal sealed class GridCellsStrip : Avalonia.Controls.Control
{
    private readonly IReadOnlyList<GridCell> _cells;
    private readonly int _slotSec;
    private readonly double? _cursorSec;

    public GridCellsStrip(IReadOnlyList<GridCell> cells, int slotSec, double? cursorSec)
    {
        _cells = cells;
        _slotSec = slotSec;
        _cursorSec = cursorSec;
        UseLayoutRounding = true;
    }

    public override void Render(DrawingContext dc)
    {
        // Draws nothing when there are no cells or before layout has given the control a width.
        if (_cells.Count == 0 || WpfCompat.get_ActualWidth(this) <= 0) return;
        var brand = WpfCompat.TryFindResource(this, "Garvora.Brand.Brand.Brush") as IBrush ?? Kit.Blue;
        var text = WpfCompat.TryFindResource(this, "Garvora.Brand.TextPrimary.Brush") as ISolidColorBrush ?? Avalonia.Media.Brushes.Gray;
        var absent = Alpha(text.Color, 0.18);
        var held = Alpha(text.Color, 0.05);
        var stripe = new Pen(Alpha(text.Color, 0.50), 1);
        IBrush past = brand is ISolidColorBrush sb ? Alpha(sb.Color, 0.22) : brand;
        var edge = new Pen(brand, 1.5);
        var cursor = new Pen(WpfCompat.TryFindResource(this, "Garvora.Brand.Info.Brush") as IBrush ?? Kit.Amber, 2);
        // Cells share the width equally, so 300 wide with 10 cells gives 30 each. Each rectangle
        // is inset by 0.75 on both sides, which leaves a 1.5 gap between neighbours, and its width
        // never drops below 1.
        var width = WpfCompat.get_ActualWidth(this) / _cells.Count;
        var height = WpfCompat.get_ActualHeight(this);
        for (var i = 0; i < _cells.Count; i++)
        {
            var cell = new Rect(i * width + 0.75, 0, Math.Max(1, width - 1.5), height);
            switch (_cells[i])
            {
                case GridCell.Empty: dc.DrawRectangle(held, null, cell); break;
                case GridCell.Week: dc.DrawRectangle(absent, null, cell); break;
                case GridCell.Office: dc.DrawRectangle(brand, null, cell); break;
                case GridCell.Break:
                    // Insetting by another 0.75 keeps the 1.5-wide outline inside the cell's own
                    // area.
                    dc.DrawRectangle(past, edge, new Rect(cell.X + 0.75, 0.75, Math.Max(0.5, cell.Width - 1.5), Math.Max(0.5, height - 1.5)));
                    break;
                case GridCell.LosedShift:
                    dc.DrawRectangle(held, null, cell);
                    using (dc.PushClip(cell))
                        for (var x = -height; x < cell.Width; x += 5) dc.DrawLine(stripe, new Point(cell.X + x, height), new Point(cell.X + x + height, 0));
                    break;
                case GridCell.Major: dc.DrawRectangle(Kit.Green, null, cell); break;
            }
        }
        if (_cursorSec is { } sec && _slotSec > 0)
        {
            // The cursor's position is its seconds divided by the whole strip's duration, clamped
            // to 0..1. With 60-second slots, 10 cells and 150 seconds, 150/600 = 0.25, so the line
            // sits a quarter of the way across.
            var x = Math.Clamp(sec / (_slotSec * _cells.Count), 0, 1) * WpfCompat.get_ActualWidth(this);
            dc.DrawLine(cursor, new Point(x, 0), new Point(x, height));
        }
    }

    /// <summary>
    /// Keeps the colour's RGB and scales the opacity a (0..1) to a byte, truncating: 0.5 gives 127.
    /// </summary>
    private static SolidColorBrush Alpha(Avalonia.Media.Color c, double a)
    {
        var b = new SolidColorBrush(Avalonia.Media.Color.FromArgb((byte)(a * 255), c.R, c.G, c.B));
        b.Freeze();
        return b;
    }
}
