/*
 * Builds the Avalonia controls that show how a call rang through its members: single rows, a
 * compact list for the incoming-call screen, a placeholder while the grid loads, a per-call result
 * card with a scrollable time chart, and a final outcome view. The wording, statuses and row
 * selection come from RingText, RingGrid and RingWho, and these methods only arrange and style
 * what those return. Line is the shared row builder used by Compact, CallBlock and Outcome. Every
 * built control gets a test id and an accessible name.
 */
using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Ring;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Ring;

/// <summary>
/// 呼び出しの経路図と結果ブロックの画面写し。画面は表示だけを担い、
/// 決める箇所は Ring の関数で閉じている。
/// </summary>
internal static class RingGridVisuals
{
    /// <summary>
    /// 経路図の一行。受けた者に ✓、名前、状態の字、compact なら枡の帯を並べる。
    /// dimAll なら受けた者以外をすべて暗くする。
    /// </summary>
    public static Control Line(
        GridRow r, RingGridView v, bool compact, double nameWidth = 112,
        bool dimAll = false)
    {
        // With dimAll, every row except Taken is dimmed; otherwise Skipped rows dim, and once the
        // call is answered every non-Taken row dims too. For example, an answered call shows a
        // NotRang row at 0.55 and the Taken row at 1.0.
        bool dim = dimAll ? r.Status != GridRowStatus.Taken
            : r.Status == GridRowStatus.Skipped
              || (v.Answered && r.Status != GridRowStatus.Taken);

        var grid = new Grid
        {
            MinHeight = 28,
            Opacity = dim ? 0.55 : 1.0,
        };
        // Column 0 holds the check mark, which is added only for Taken rows, so for other rows it
        // stays empty.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(nameWidth) });
        // When a compact row has cells, the status column sizes to its text and the strip column
        // takes the rest. Otherwise the status column takes the rest and the strip column is zero
        // wide. This test must match the one that adds the strip below.
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = compact && r.CellList.Count > 0
                ? GridLength.Auto : new GridLength(1, GridUnitType.Star),
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = compact && r.CellList.Count > 0
                ? new GridLength(1, GridUnitType.Star) : new GridLength(0),
        });

        if (r.Status == GridRowStatus.Taken)
            grid.Children.Add(new TextBlock
            {
                Text = "✓", Foreground = Kit.Green, FontWeight = FontWeights.Bold,
                Margin = new(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
            });

        // The name sits in the fixed-width column and is trimmed with an ellipsis rather than
        // wrapped, so every row stays one line high.
        var name = Kit.Text(RingText.Name(r), "Garvora.Text.Body");
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        if (r.Me) name.FontWeight = FontWeights.SemiBold;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        var status = Kit.Caption(RingText.Status(r));
        status.TextWrapping = TextWrapping.NoWrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new(6, 0, 6, 0);
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);

        if (compact && r.CellList.Count > 0)
        {
            // The strip gets the row's cells plus the view's slot length and cursor, the same
            // inputs Chart passes to its strips.
            var strip = new GridCellsStrip(r.CellList, v.SlotSec, v.CursorSec)
            {
                Height = 12, MinWidth = 60, VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(strip, 3);
            grid.Children.Add(strip);
        }

        // The test id is keyed by extension, and Chart gives its name cells the same pattern.
        grid.TestId("ring_grid_row_" + r.Extension);
        AutomationProperties.SetName(grid, RingText.A11y(r));
        return grid;
    }

    /// <summary>フォールバック行。代わりの受け先を案内する1行。</summary>
    public static Control FallbackLine(GridFallback f)
    {
        // The robot prefix is only on the visible text; the accessible name uses the plain
        // fallback wording.
        var line = Kit.Caption("🤖 " + RingText.Fallback(f));
        AutomationProperties.SetName(line, RingText.Fallback(f));
        return line;
    }

    /// <summary>
    /// 着信画面の圧縮経路図。行もフォールバックもなければ null。
    /// </summary>
    public static Control? Compact(RingGridView v, GridCompact c)
    {
        // Callers get null when there is nothing to draw and must handle it.
        if (c.Rows.Count == 0 && c.Fallback is null)
            return null;
        var stack = new StackPanel { Margin = new(0, 6, 0, 0) };
        foreach (var r in c.Rows)
            stack.Children.Add(Line(r, v, true));
        // More is the count of rows left out of c.Rows, shown as a single caption.
        if (c.More > 0)
            stack.Children.Add(Kit.Caption(PhoneStrings.GridMore(c.More)));
        if (c.Fallback is { } f)
            stack.Children.Add(FallbackLine(f));
        return stack;
    }

    /// <summary>経路図を待っている間の仮表示。灰の横線を2本。</summary>
    public static Control Pending()
    {
        var name = PhoneStrings.GridSheetTitle + "…";
        var stack = new StackPanel { Margin = new(0, 6, 0, 0) };
        stack.Children.Add(Kit.Caption(name));
        // The two bars come out 270 and 210 wide, which reads as text lines still loading.
        foreach (var frac in new[] { 0.9, 0.7 })
        {
            var bar = new Border
            {
                Height = 12, CornerRadius = new(6), Margin = new(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, Width = 300 * frac,
            };
            // A resource reference keeps the bar colour in step with the current theme.
            bar.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            stack.Children.Add(bar);
        }
        stack.TestId("call_ring_grid_pending");
        AutomationProperties.SetName(stack, name);
        return stack;
    }

    /// <summary>通話ごとの結果ブロック。見出し・待ち時間・結果・経路・フォールバックを並べる。</summary>
    public static Control CallBlock(RingGridView v, bool numbered)
    {
        var stack = new StackPanel();

        // An empty header adds nothing.
        var header = RingText.Header(v, numbered);
        if (header.Length > 0)
            stack.Children.Add(Kit.Text(header, "Garvora.Text.Section"));

        // The wait is shown only for queue calls that carry a wait value, given in milliseconds to
        // RingWho.Clock.
        if (v.Queue && v.QueueWaitMs is { } wait)
            stack.Children.Add(Kit.Caption(PhoneStrings.GridQueueWait(RingWho.Clock(wait))));

        if (RingText.Result(v) is { } result)
            stack.Children.Add(Kit.Colored(Kit.Text(result, "Garvora.Text.Section", 4),
                "Garvora.Brand.Brand.Brush")
                .TestId("ring_grid_result"));

        // Kinds ToMe and ToExtension get the time chart. Other kinds get plain rows with a wider
        // 160 name column and no strips.
        if (v.Kind is GridKind.ToMe or GridKind.ToExtension)
            stack.Children.Add(Chart(v));
        else
            foreach (var r in v.RowList)
                stack.Children.Add(Line(r, v, false, 160));

        if (v.Kind == GridKind.ToGroupAll)
            stack.Children.Add(Kit.Caption(PhoneStrings.GridNoPlan, 4));

        // The fallback hint is shown only while the call is neither answered nor handed to
        // someone.
        if (!v.Answered && v.HandedTo is null && v.Fallback is { } fallback)
            stack.Children.Add(FallbackLine(fallback));

        return Kit.Card(stack, 10).TestId("ring_grid_call_" + v.Key);
    }

    /// <summary>
    /// 名の列の右に、枡ごとの帯を一人1行で並べ、横へスクロールできる表にする。
    /// </summary>
    private static Control Chart(RingGridView v)
    {
        var grid = new Grid { Margin = new(0, 6, 0, 0) };
        // The names column takes the spare width, and the scrolling chart sizes to its content up
        // to its MaxWidth.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The 18 top margin matches the axis height. Each name cell is 40 high, equal to a 20
        // strip plus 10 above and 10 below, so every name lines up with its strip.
        var names = new StackPanel { Margin = new(0, 18, 8, 0) };
        foreach (var r in v.RowList)
        {
            var cell = new StackPanel
            {
                Height = 40, VerticalAlignment = VerticalAlignment.Center,
            };
            var label = Kit.Text((r.Status == GridRowStatus.Taken ? "✓ " : "")
                + RingText.Name(r), "Garvora.Text.Body");
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            if (r.Me)
                label.FontWeight = FontWeights.SemiBold;
            cell.Children.Add(label);
            var caption = Kit.Caption(RingText.Status(r));
            caption.TextWrapping = TextWrapping.NoWrap;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            cell.Children.Add(caption);
            // Same dimming rule as Line without dimAll.
            cell.Opacity = r.Status == GridRowStatus.Skipped
                           || (v.Answered && r.Status != GridRowStatus.Taken)
                ? 0.55 : 1.0;
            cell.TestId("ring_grid_row_" + r.Extension);
            AutomationProperties.SetName(cell, RingText.A11y(r));
            names.Children.Add(cell);
        }
        grid.Children.Add(names);

        // Each slot is 22 wide, so 12 slots give 264. Ticks fall on every second slot: i = 0, 2,
        // …, 10 at x = 0, 44, …, 220. With SlotSec 5, the tick at i = 2 is labelled from 10000 ms.
        var width = 22.0 * v.Slots;
        var body = new StackPanel { Width = width };
        var axis = new Canvas { Height = 18, Width = width };
        for (var i = 0; i < v.Slots; i += 2)
        {
            var tick = Kit.Caption(RingWho.Clock(i * v.SlotSec * 1000L));
            tick.TextWrapping = TextWrapping.NoWrap;
            Canvas.SetLeft(tick, i * 22.0);
            axis.Children.Add(tick);
        }
        body.Children.Add(axis);
        foreach (var r in v.RowList)
        {
            var strip = new GridCellsStrip(r.CellList, v.SlotSec, v.CursorSec)
            {
                Height = 20, Width = width, Margin = new(0, 10, 0, 10),
            };
            body.Children.Add(strip);
        }

        // Width beyond 240 scrolls sideways only. The viewer is kept out of keyboard focus.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            MaxWidth = 240,
            Content = body,
            Focusable = false,
        };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        return grid;
    }

    /// <summary>着信画面の決着表示。</summary>
    public static Control Outcome(RingOutcome o, RingGridView? view)
    {
        var stack = new StackPanel { Margin = new(16, 24, 16, 24) };
        // The large check mark appears only for an answered outcome.
        if (o.Kind == RingOutcomeKind.Answered)
            stack.Children.Add(new TextBlock
            {
                Text = "✓", FontSize = 40, Foreground = Kit.Green,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        var text = Kit.Text(RingText.Outcome(o), "Garvora.Text.Title");
        text.TextAlignment = TextAlignment.Center;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.TestId("ring_grid_outcome_text");
        stack.Children.Add(text);

        // Only ToMe and ToExtension views add the row list, and a null view skips it.
        if (view?.Kind is GridKind.ToMe or GridKind.ToExtension)
        {
            var compact = new StackPanel { Margin = new(0, 16, 0, 0) };
            // Only the Rows of RingGrid.Compact(view, 4) are used; its More and Fallback are
            // ignored here.
            foreach (var r in RingGrid.Compact(view, 4).Rows)
                compact.Children.Add(Line(r with
                {
                    Status = r.Status is GridRowStatus.Unchecked or GridRowStatus.ChecksOut
                        ? GridRowStatus.NotRang : r.Status,
                    SoonInSec = null, RunLeftSec = null,
                }, view, true, dimAll: true));
            stack.Children.Add(compact);
        }

        stack.TestId("ring_grid_outcome");
        AutomationProperties.SetName(stack, RingText.Outcome(o));
        // The polite live setting lets assistive technology announce the outcome when it appears.
        AutomationProperties.SetLiveSetting(stack, AutomationLiveSetting.Polite);
        return stack;
    }
}
