using System.Net;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>
/// The standing history of one wallboard number: seven or thirty days, today last, with a
/// changing readout and a table of the same values for anyone who wants the numbers rather
/// than the chart's shape. Opened from the number itself, which already holds the scope.
/// </summary>
internal sealed class WallHistoryWindow : SsWindow
{
    /// <summary>Height of the bar area, in device-independent pixels.</summary>
    private const double ChartHeight = 160;
    private const double ChartTop = 8;

    private readonly WallHistoryTarget _target;
    private readonly string _scopeName;
    private readonly (int Done, int Target)? _sl;
    private readonly WallHistoryStrings _s;
    private readonly CultureInfo _culture;
    private readonly string _metricLabel;
    private readonly StackPanel _content = new();
    private int _window = 7;
    private int? _sel;
    private bool _table;
    private bool _loading;
    private string? _error;
    private BoardHistory? _data;
    private WallHistoryView? _view;
    private Canvas? _chart;
    private Avalonia.Controls.TextBlock? _readout;

    private WallHistoryWindow(PbxHub hub, WallHistoryTarget target, string? scopeName, BoardToday today)
        : base(hub, "", 640, 620)
    {
        _target = target;
        // This may still be null; ScopeLabel checks for that.
        _scopeName = scopeName!;
        _s = BoardUi.HistoryStrings;
        _culture = CultureOf(GarvoraLanguage.Current);
        _metricLabel = SsText.T(WallHistory.LabelKey(target.Metric));
        // Service level has a target; every other metric has no line to draw.
        _sl = WallHistory.Kind(target.Metric) == WallHistoryKind.ServiceLevel
            ? WallHistory.SlOf(today, target.Scope)
            : null;

        ShowInTaskbar = false;
        this.ResizeMode = ResizeMode.CanResize;
        FlowDirection = GarvoraLanguage.IsRightToLeft(GarvoraLanguage.Current)
            ? Avalonia.Media.FlowDirection.RightToLeft : Avalonia.Media.FlowDirection.LeftToRight;
        Body.TestId("wall.history");
        Avalonia.Automation.AutomationProperties.SetAutomationId(this,
            "wall.history." + target.Id);

        Body.Children.Add(WindowSwitch());
        Body.Children.Add(_content);

        SetTitle();
        OpenNow.Add(this);
        // Rendering first shows the loading caption or cached data before the request finishes.
        Loaded += (_, _) => { Render(); _ = LoadAsync(false); };
        // Removal on Closed is what lets the next Open on the same owner go through.
        Closed += (_, _) => OpenNow.Remove(this);
        AddHandler(KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// One window per owner window; a second call while one of these is up does nothing
    /// rather than stacking another.
    /// </summary>
    public static void Open(Avalonia.Controls.Window owner, PbxHub hub, WallHistoryTarget target, string? scopeName)
    {
        if (!WallHistory.Allowed(target.Scope, target.Metric)) return;
        // At most one per owner: the check uses the owner, so another owner window can still open
        // its own.
        if (OpenNow.Any(w => ReferenceEquals(w.Owner, owner))) return;
        new WallHistoryWindow(hub, target, scopeName, hub.Board.View.Today).ShowDialog(owner);
    }

    private static readonly Avalonia.Media.SolidColorBrush BarBrush = Kit.Brush(0xFF0EA5E9);
    private static readonly Avalonia.Media.SolidColorBrush BarActiveBrush = Kit.Brush(0xFF0369A1);
    private static readonly Avalonia.Media.SolidColorBrush AxisBrush = Kit.Brush(0xFFD1D5DB);

    /// <summary>The history windows now open, at most one per owner window.</summary>
    private static readonly List<WallHistoryWindow> OpenNow = [];

    /// <summary>The app's own language as a culture, or the current culture if it is unknown.</summary>
    private static CultureInfo CultureOf(string language)
    {
        try { return CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { return CultureInfo.CurrentCulture; }
    }

    private string ScopeLabel()
    {
        switch (_target.Scope)
        {
            case WallHistoryScope.Queue q:
                // A supplied name wins even when it is empty; only null falls through to the
                // loaded queue names, then to the extension.
                return _scopeName is not null ? _scopeName
                    : _data?.QueueNames.GetValueOrDefault(q.GroupExtension) is { } picked ? picked
                    : _s.Queue + " " + q.GroupExtension;
            case WallHistoryScope.Agent a:
                // An agent's supplied name is used only if it is non-empty, and the extension is
                // always shown.
                return _scopeName is { Length: > 0 } ? _scopeName + " · " + a.Extension
                    : _s.Agent + " " + a.Extension;
            default:
                return _s.Total;
        }
    }

    private void SetTitle()
    {
        var title = WallHistoryStrings.Fill(_s.Title,
            ("metric", _metricLabel), ("scope", ScopeLabel()));
        Scaffold.Title = title;
        Title = title + " · Garvora Phone";
    }

    private Avalonia.Controls.Control WindowSwitch()
    {
        var wrap = Kit.Segmented(WallHistory.Windows, _window,
            n => WallHistoryStrings.Fill(_s.WindowDays, ("n", n.ToString(_culture))), n =>
            {
                if (n == _window) return;
                _window = n;
                // A selected index from the other window would name a different day, so the
                // selection is dropped.
                _sel = null;
                Render();
            }, "wall-history-window",
            n => "wall.history.window." + n.ToString(CultureInfo.InvariantCulture));
        wrap.Margin = new Thickness(0, 0, 0, 8);
        Avalonia.Automation.AutomationProperties.SetName(wrap, _s.WindowAria);
        foreach (var r in wrap.Children.OfType<WpfRadioButton>()) r.MinHeight = 44;
        return wrap;
    }

    private async Task LoadAsync(bool force)
    {
        // Without an owner and a location no request is made, and the failed message shows at
        // once.
        if (Hub.OwnerId is not { } owner || Hub.LocationId is not { } loc)
        {
            _error = "failed";
            Render();
            return;
        }
        _loading = true;
        // Show what was already held while the newer one arrives; never a blank over a
        // number that was fine a second ago.
        if (!force && _data is null)
            _data = WallHistoryCache.Shared.Fresh(WallHistoryCache.Key(owner, loc));
        _error = null;
        Render();
        try
        {
            _data = await WallHistoryCache.Shared.GetAsync(WallHistoryCache.Key(owner, loc), force,
                () => Hub.Host.Api.BoardHistoryAsync(owner, loc, 90));
            _error = null;
        }
        catch (PhoneApiException e) when (e.Status == (int)HttpStatusCode.Forbidden)
        {
            _error = "forbidden";
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _error = "failed"; }
        finally { _loading = false; }
        // The window may have closed during the await; nothing is rebuilt once it is gone.
        if (!IsLoaded) return;
        // The title is set again because a queue's name may come only from the loaded data.
        SetTitle();
        Render();
    }

    private void Render() => BoardUi.Rebuild(_content, Build);

    private void Build()
    {
        // Rebuilt from scratch: the previous chart and readout are gone.
        _chart = null;
        _readout = null;
        _view = null;
        // Forbidden gets no retry action; any other error offers one, which forces a fresh load.
        if (_error == "forbidden")
        {
            _content.Children.Add(BoardUi.Message(_s.Forbidden, "wall.history.error"));
            return;
        }
        if (_error is not null)
        {
            _content.Children.Add(BoardUi.Message(_s.Failed, "wall.history.error", () => _ = LoadAsync(true)));
            return;
        }
        // Reached only when nothing was cached and the first load has not finished.
        if (_data is null)
        {
            var loading = Kit.Caption(_s.Loading).TestId("wall.history.loading");
            Avalonia.Automation.AutomationProperties.SetLiveSetting(loading,
                Avalonia.Automation.AutomationLiveSetting.Polite);
            _content.Children.Add(loading);
            return;
        }
        var view = WallHistory.View(_data, _target, _window);
        _view = view;
        Period(view);
        Readout();
        Chart(view);

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var table = Kit.Button(_table ? _s.HideTable : _s.ShowTable, false, "wall.history.table.toggle",
            () => { _table = !_table; Render(); });
        table.MinHeight = 44;
        Avalonia.Automation.AutomationProperties.SetItemStatus(table, _table ? "expanded" : "collapsed");
        actions.Children.Add(table);
        // While a reload runs over data already shown, the data stays and only this caption marks
        // the update.
        if (_loading)
        {
            var updating = Kit.Caption(_s.Loading);
            updating.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            updating.Margin = new Thickness(12, 0, 0, 0);
            actions.Children.Add(updating);
        }
        _content.Children.Add(actions);

        if (_table) _content.Children.Add(Table(view));
    }

    private string Fmt(double? v) => WallHistory.Format(_target.Metric, v, _s, _culture);
    private string PointText(WallHistoryPoint p) => WallHistory.PointText(_target.Metric, p, _s, _culture);

    /// <summary>Sum over a count, or the period's value for a value metric, with the per-day figure.</summary>
    private void Period(WallHistoryView view)
    {
        var strip = new WrapPanel().TestId("wall.history.period");
        var box = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        var n = _window.ToString(_culture);
        box.Children.Add(Kit.Caption(WallHistoryStrings.Fill(view.IsCount ? _s.PeriodSum : _s.PeriodValue, ("n", n))));
        // With no known day the period shows a dash rather than a formatted zero.
        var v = Kit.Text(view.KnownDays > 0 ? Fmt(view.Period) : "—",
                "Garvora.Text.Title", 2)
            .TestId("wall.history.period.value");
        v.FontSize = 32;
        box.Children.Add(v);
        strip.Children.Add(box);

        var side = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom };
        if (view.PerDay is { } pd)
            side.Children.Add(Kit.Text(WallHistoryStrings.Fill(_s.PerDay,
                ("v", pd.ToString("0.#", _culture))), "Garvora.Text.Body", 0));
        if (_sl is { } sl)
            side.Children.Add(Kit.Caption(WallHistoryStrings.Fill(_s.SlNote,
                ("sec", sl.Done.ToString(_culture)), ("target", sl.Target.ToString(_culture)))));
        strip.Children.Add(side);
        _content.Children.Add(strip);

        if (view.KnownDays < _window)
        {
            // A missing first known day is treated like no history at all.
            var note = (view.KnownDays == 0 || view.FirstKnownDay is null)
                ? _s.NoHistory
                : WallHistoryStrings.Fill(_s.Partial,
                    ("date", WallHistory.DayLabel(view.FirstKnownDay, _culture)),
                    ("k", view.KnownDays.ToString(_culture)), ("n", n));
            var text = Kit.Caption(note, 4).TestId("wall.history.partial");
            text.Foreground = Kit.Amber;
            _content.Children.Add(text);
        }
    }

    /// <summary>What the pointer last rested on, spoken and written once rather than
    /// carried in a tooltip nobody sees and a name nobody is told changed.</summary>
    private void Readout()
    {
        _readout = Kit.Text("", "Garvora.Text.Section", 12)
            .TestId("wall.history.readout");
        _readout.MinHeight = 24;
        Avalonia.Automation.AutomationProperties.SetLiveSetting(_readout,
            Avalonia.Automation.AutomationLiveSetting.Polite);
        _content.Children.Add(_readout);
        UpdateReadout(false);
    }

    /// <summary>
    /// With nothing picked, the readout and highlight fall back to the last known day.
    /// </summary>
    private int? Active => _sel ?? _view?.LastKnownIndex;

    private void UpdateReadout(bool announce)
    {
        if (_readout is null || _view is null) return;
        // A selection past the end of the current points clears the readout rather than indexing
        // out of range.
        if (Active is not { } i || i >= _view.Points.Count) { _readout.Text = ""; return; }
        var p = _view.Points[i];
        var text = WallHistory.DayLabel(p.Day, _culture, true) + (_data?.Today == p.Day ? " · " + _s.Today : "");
        _readout.Text = text + " — " + PointText(p);
        // Unknown days and known days without a value are dimmed.
        _readout.Opacity = p is { Known: true, Value: not null } ? 1 : 0.7;
        // The chart's automation name carries the metric and window; this carries the point,
        // so a pointer move or an arrow key changes what is announced without renaming it.
        if (_chart is not null) Avalonia.Automation.AutomationProperties.SetItemStatus(_chart, _readout.Text);
    }

    /// <summary>
    /// Today last; one bar per day.
    /// </summary>
    private void Chart(WallHistoryView view)
    {
        var canvas = new Canvas
        {
            Height = ChartHeight,
            Background = Avalonia.Media.Brushes.Transparent,
            Focusable = true,
            ClipToBounds = true,
            Cursor = Cursors.Hand,
        }.TestId("wall.history.chart");
        Avalonia.Automation.AutomationProperties.SetName(canvas,
            WallHistoryStrings.Fill(_s.ChartAria, ("metric", _metricLabel), ("n", _window.ToString(_culture))));
        // Bars are drawn only here, once the canvas has a real width, and again on every resize,
        // because each column's width comes from ActualWidth.
        canvas.SizeChanged += (_, _) => DrawBars();
        canvas.PointerMoved += (_, e) => Pick(e.GetPosition(canvas).X, false);
        canvas.PointerPressed += (_, e) =>
        {
            // Focus on press lets the arrow keys continue from the clicked bar, and keeps a
            // pointer exit from clearing it.
            canvas.Focus();
            Pick(e.GetPosition(canvas).X, true);
        };
        canvas.PointerExited += (_, _) =>
        {
            // Leaving clears a hover, but never steals focus from someone using the keys.
            if (_sel is null || canvas.IsFocused) return;
            _sel = null;
            DrawBars();
            UpdateReadout(false);
        };
        _chart = canvas;
        var card = Kit.Card(canvas, 4);
        card.Padding = new Thickness(4, 0, 4, 0);
        _content.Children.Add(card);

        // The first and last day, and the middle one on the longer window.
        var axis = new Grid { Margin = new Thickness(4, 2, 4, 0) };
        axis.ColumnDefinitions.Add(new ColumnDefinition());
        axis.ColumnDefinitions.Add(new ColumnDefinition());
        axis.ColumnDefinitions.Add(new ColumnDefinition());
        // The seven-day window uses the detailed day labels and has no middle label; on thirty
        // days the middle one is index 15.
        var detailed = _window == 7;
        var pts = view.Points;
        if (pts.Count > 0)
        {
            AxisLabel(axis, WallHistory.DayLabel(pts[0].Day, _culture, detailed), 0, Avalonia.Layout.HorizontalAlignment.Left);
            if (!detailed)
                AxisLabel(axis, WallHistory.DayLabel(pts[pts.Count / 2].Day, _culture), 1, Avalonia.Layout.HorizontalAlignment.Center);
            AxisLabel(axis, WallHistory.DayLabel(pts[^1].Day, _culture, detailed), 2, Avalonia.Layout.HorizontalAlignment.Right);
        }
        _content.Children.Add(axis);
    }

    private static void AxisLabel(Grid g, string text, int col, Avalonia.Layout.HorizontalAlignment align)
    {
        var tb = Kit.Caption(text);
        tb.HorizontalAlignment = align;
        tb.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
    }

    private void Pick(double x, bool click)
    {
        // A zero width would make the column width zero and the index meaningless, so no pick
        // happens until layout.
        if (_chart is null || _view is not { } view || view.Points.Count == 0 || _chart.ActualWidth <= 0) return;
        // The column is the width divided by the day count, and the clamp keeps pointer positions
        // past either edge on the first or last bar; with a width of 700 and 7 days each column is
        // 100, so x = 250 picks index 2.
        var i = (int)Math.Clamp(Math.Floor(x / (_chart.ActualWidth / view.Points.Count)), 0, view.Points.Count - 1);
        // A hover over the bar already selected does nothing, but a click always redraws and
        // updates the readout.
        if (i == _sel && !click) return;
        _sel = i;
        DrawBars();
        UpdateReadout(click);
    }

    private void DrawBars()
    {
        if (_chart is null || _view is not { } view) return;
        _chart.Children.Clear();
        var n = view.Points.Count;
        var w = _chart.ActualWidth;
        if (n == 0 || w <= 0) return;
        var col = w / n;
        // One column per day with a gap of two pixels, the gap dropping when the columns
        // are too narrow to spare it.
        var gap = n >= 60 ? 1 : 2;
        // Never narrower than one pixel, even when the column is narrower than the gap.
        var bw = Math.Max(1, col - gap);
        // Bars and the target line scale into 152 of the 160 pixels, so ChartTop stays clear above
        // the tallest bar.
        const double usable = ChartHeight - ChartTop;
        var active = Active;

        if (_sl is { } sl)
        {
            // A level reference, not data: dashed, drawn first so a bar can cover it.
            var target = ChartHeight - (sl.Target / 100.0) * usable;
            // The target is read as a percentage of the usable height; a target of 80 puts the
            // line at y = 160 − 0.8 × 152 = 38.4.
            var line = new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Avalonia.Point(0, target), EndPoint = new Avalonia.Point(w, target),
                Stroke = Kit.Gray, StrokeThickness = 1,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 },
                IsHitTestVisible = false,
            };
            _chart.Children.Add(line);
        }

        for (var i = 0; i < n; i++)
        {
            var p = view.Points[i];
            var selected = i == active;
            Avalonia.Controls.Shapes.Shape bar;
            if (!p.Known)
            {
                // Not measured is a dashed outline, never a zero bar.
                var ghost = new Avalonia.Controls.Shapes.Rectangle { Height = 6, Stroke = AxisBrush, StrokeThickness = 1,
                    StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 2, 2 } };
                bar = ghost;
            }
            else if (p.Value is not { } v || v == 0)
            {
                // A measured, flat zero is a line on the axis, never an invisible gap.
                bar = new Avalonia.Controls.Shapes.Rectangle { Height = 2,
                    Fill = selected ? BarActiveBrush : AxisBrush };
            }
            else
            {
                // Any nonzero value gets at least two pixels, so a tiny value never looks like the
                // flat zero drawn below; a fraction of 0.5 gives 76.
                var h = Math.Max(2, WallHistory.BarFraction(p, view.Max) * usable);
                bar = new Avalonia.Controls.Shapes.Rectangle { Height = h,
                    Fill = selected ? BarActiveBrush : BarBrush, RadiusX = 2, RadiusY = 2 };
            }
            bar.Width = bw;
            // Bars never take the pointer, so moves and presses always land on the canvas and its
            // own coordinates.
            bar.IsHitTestVisible = false;
            // Half the gap goes on each side, so the bar sits centred in its column; with a column
            // of 100 and a gap of 2, bar i starts at i × 100 + 1 and is 98 wide.
            Canvas.SetLeft(bar, i * col + gap / 2.0);
            // Canvas coordinates grow downwards, so the top is set from the height to stand every
            // bar on the bottom edge.
            Canvas.SetTop(bar, ChartHeight - bar.Height);
            _chart.Children.Add(bar);
        }
    }

    /// <summary>Left and right step, Home and End jump to the ends.</summary>
    private void OnKey(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Arrows pressed on the window switch belong to the switch.
        if (e.Handled || _view is null || _chart is null || Keyboard.FocusedElement is WpfRadioButton) return;
        string? dir = e.Key switch
        {
            Avalonia.Input.Key.Left => "Left", Avalonia.Input.Key.Right => "Right",
            Avalonia.Input.Key.Home => "Home", Avalonia.Input.Key.End => "End", _ => null,
        };
        // Any modifier, such as Shift or Ctrl, leaves the key alone.
        if (dir is null || Keyboard.Modifiers != Avalonia.Input.KeyModifiers.None) return;
        // A null step leaves the key unhandled, so it carries on to the rest of the window;
        // right-to-left layouts are passed in so the arrows follow the screen.
        if (WallHistory.Step(Active, _view!.Points.Count, dir, FlowDirection == Avalonia.Media.FlowDirection.RightToLeft) is not { } next) return;
        _sel = next;
        DrawBars();
        UpdateReadout(true);
        // Focusing the chart also stops PointerExited from clearing a selection made with the
        // keys.
        if (!_chart.IsFocused) _chart.Focus();
        e.Handled = true;
    }

    /// <summary>The same values the chart draws, time down and value across, newest first.</summary>
    private Avalonia.Controls.Control Table(WallHistoryView view)
    {
        var grid = new Grid().TestId("wall.history.table");
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Header and every day each get a row, so a day's two cells read across together.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        void Cell(Avalonia.Controls.TextBlock t, int row, int col)
        {
            t.Margin = new Thickness(8, 3, 8, 3);
            if (col == 1) t.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            Grid.SetRow(t, row);
            Grid.SetColumn(t, col);
            grid.Children.Add(t);
        }
        Cell(Kit.Caption(_s.ColDay), 0, 0);
        Cell(Kit.Caption(_s.ColValue), 0, 1);
        var row = 1;
        // Walking backwards puts the newest day first; row 0 is the header, so days start at row
        // 1.
        for (var i = view.Points.Count - 1; i >= 0; i--)
        {
            var p = view.Points[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var day = Kit.Text(WallHistory.DayLabel(p.Day, _culture, true) + (_data?.Today == p.Day ? " · " + _s.Today : ""),
                "Garvora.Text.Body", 0);
            var value = Kit.Text(PointText(p), "Garvora.Text.Body", 0);
            if (!p.Known || p.Value is null) value.Opacity = 0.7;
            // The value's name carries its day, so it reads on its own when reached by itself.
            Avalonia.Automation.AutomationProperties.SetName(value, day.Text + ": " + value.Text);
            Cell(day, row, 0);
            Cell(value, row, 1);
            row++;
        }
        // Bounded and scrolling inside the window rather than growing past the window's limit.
        var scroll = new ScrollViewer
        {
            Content = grid,
            MaxHeight = 300,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        return Kit.Card(scroll, 8);
    }
}
