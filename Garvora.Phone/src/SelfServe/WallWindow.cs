/*
 * Shows the call board in its own window, with a fixed bar (fullscreen button and keep-awake
 * switch) above a content panel that is rebuilt on every render. On Loaded it takes a hold on the
 * hub's board, starts a one-second timer and renders once. After that, each tick and each board
 * Changed event rebuild the content through BoardUi.Rebuild, so keyboard focus survives the
 * rebuild. Closed undoes all of it: it unsubscribes, stops the timer, disposes the hold and drops
 * any keep-awake hold. Tiles and queue metrics that have a history open a WallHistoryWindow owned
 * by this window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garvora.Phone.Board;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux.Power;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>The call board itself: large numbers, several queues; fullscreen,
/// keep awake. Pressing a number opens its history.</summary>
internal sealed class WallWindow : SsWindow
{
    /// <summary>
    /// The handle from hub.Board.Hold(), taken on Loaded and disposed on Closed.
    /// </summary>
    private IDisposable? _hold;
    /// <summary>
    /// Render passes the current time to WallModel.Of, so this tick refreshes the time-based values
    /// even when no board change arrives.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly StackPanel _content = new();
    private bool _keepAwake;
    /// <summary>
    /// The window state from just before entering fullscreen, so leaving fullscreen can return to
    /// it.
    /// </summary>
    private WindowState _restoreState;
    /// <summary>
    /// The keep-awake hold; it is non-null only while the switch is on.
    /// </summary>
    private IDisposable? _inhibit;

    public WallWindow(PbxHub hub) : base(hub, SsText.T("brdWallTitle"), 960, 680)
    {
        Body.TestId(PhoneUiElements.Id(PhoneUiElement.PhoneWallScreen));
        WrapPanel bar = new() { Margin = new(0, 0, 0, 8) };
        bar.Children.Add(Kit.Button(SsText.T("brdFullscreen") + " (F11)", primary: false, "wall-fullscreen", ToggleFullscreen));
        WpfCheckBox awake = Kit.Switch(SsText.T("brdKeepAwake"), null, false, "wall-keep-awake", on => KeepAwake(on));
        awake.Margin = new(12, 0, 0, 0);
        bar.Children.Add(awake);
        Body.Children.Add(bar);
        Body.Children.Add(_content);

        _tick.Tick += (_, _) => Render();
        // Subscribed here and removed in Closed, so a closed window stops reacting to board
        // changes.
        hub.Board.Changed += OnBoard;
        Loaded += (_, _) =>
        {
            _hold = hub.Board.Hold();
            _tick.Start();
            Render();
        };
        Closed += (_, _) =>
        {
            hub.Board.Changed -= OnBoard;
            _tick.Stop();
            _hold?.Dispose();
            KeepAwake(false);
        };
        // Tunnel routing lets the window see F11 and Escape before the focused child does. Escape
        // is only consumed in fullscreen; otherwise it passes on.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.F11)
            {
                ToggleFullscreen();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && WindowState == WindowState.FullScreen)
            {
                ToggleFullscreen();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Render is queued on the window's dispatcher instead of running inside the Changed handler,
    /// because it replaces controls.
    /// </summary>
    private void OnBoard() => WpfCompat.BeginInvoke(Dispatcher, Render);

    private void Render()
    {
        // The current time is passed in milliseconds since the Unix epoch.
        WallScreenView w = WallModel.Of(Hub.Board.View, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        BoardUi.Rebuild(_content, () => Build(w));
    }

    private void Build(WallScreenView w)
    {
        // Denied and Idle show only a message and return. Loading adds a caption and then falls
        // through, so whatever tiles the view already holds are still drawn below it.
        switch (w.Status)
        {
            case BoardStatus.Denied:
                _content.Children.Add(BoardUi.Message(SsText.T(PhoneDeniedKey(w.Error)),
                                                      "wall-denied", Hub.Board.Retry));
                return;
            case BoardStatus.Idle:
                _content.Children.Add(BoardUi.Message(SsText.T("brdNoData"), "wall-idle", null));
                return;
            case BoardStatus.Loading:
                _content.Children.Add(Kit.Caption(SsText.T("brdNoDataHint")).TestId("wall-loading"));
                break;
        }
        // The stale banner is shown only for loaded data; while loading, the caption takes its
        // place.
        if (w.Stale && w.Status == BoardStatus.Loaded) _content.Children.Add(BoardUi.Stale(w.DataAgeSec));

        UniformGrid big = new() { Columns = 4 };
        foreach (WallTileView t in w.Primary) big.Children.Add(BoardUi.Tile(t, 44, TileHistory(t)));
        _content.Children.Add(big);

        WrapPanel smallPanel = new() { Margin = new(0, 8, 0, 0) };
        foreach (WallTileView t in w.Secondary) smallPanel.Children.Add(BoardUi.Tile(t, 24, TileHistory(t)));
        _content.Children.Add(smallPanel);

        // The queue heading and row are left out entirely when there are no queues.
        if (w.Queues.Count == 0) return;
        _content.Children.Add(Kit.Label(SsText.T("brdQueues"), 16));
        WrapPanel row = new();
        foreach (WallQueueView q in w.Queues) row.Children.Add(QueueCard(q, OpenHistory));
        _content.Children.Add(row);
    }

    /// <summary>What a tile stands for, when the backend keeps its history: that tile opens that history.</summary>
    private Action? TileHistory(WallTileView t)
    {
        Garvora.Phone.Board.WallHistoryMetric? metric = WallHistory.MetricOfTile(t.Tile.Id);
        // A tile with no history metric gets null, so BoardUi.Tile draws it as a plain,
        // unclickable card.
        return metric is not { } m ? null
            : () => OpenHistory(new(WallHistoryScope.All, m), null);
    }

    private void OpenHistory(WallHistoryTarget target, string? scopeName) =>
        WallHistoryWindow.Open(this, Hub, target, scopeName);

    private static string PhoneDeniedKey(string? code)
    {
        string k = Garvora.Phone.SelfServe.PhoneSelfServeModel.ErrorKey(code);
        // An unknown error code is shown as a scope denial, since this branch is reached only with
        // a Denied status.
        return k == "sseUnknown" ? "sseScopeForbidden" : k;
    }

    /// <summary>One queue: waiting, longest wait, ready, each with its tone; missed,
    /// answered, abandoned, service level, answer delay, satisfaction, each opening its history.</summary>
    internal static Border QueueCard(WallQueueView q, Action<WallHistoryTarget, string?>? openHistory = null)
    {
        StackPanel body = new();
        body.Children.Add(Kit.Text(q.Name, "Garvora.Text.Section"));

        WrapPanel top = new() { Margin = new(0, 4, 0, 0) };
        top.Children.Add(Pair("brdWaiting", q.Waiting, q.WaitingTone));
        top.Children.Add(Pair("brdLongestWait", q.LongestWait, q.LongestTone));
        top.Children.Add(Pair("brdReady", q.Ready, q.ReadyTone));
        body.Children.Add(top);

        WrapPanel foot = new();
        Control Metric(string labelKey, WallValue v, Garvora.Phone.Board.WallHistoryMetric metric)
        {
            StackPanel pair = Pair(labelKey, v, Garvora.Phone.Board.WallTone.Normal);
            // Without a handler, or without a group extension to build a queue scope from, the
            // metric stays a plain label pair.
            if (openHistory == null || q.GroupExtension.Length == 0) return pair;
            Garvora.Phone.Board.WallHistoryTarget target = new(new WallHistoryScope.Queue(q.GroupExtension), metric);
            return BoardUi.Clickable(pair, q.Name + " · " + SsText.T(labelKey) + ": " + BoardUi.Value(v),
                                     BoardUi.HistoryHint(labelKey),
                                     () => openHistory(target, q.Name == q.GroupExtension ? null : q.Name))
                .TestId("queue-" + q.GroupExtension + "-" + WallHistory.MetricId(metric));
        }
        foot.Children.Add(Metric("brdMissedToday", q.Missed, Garvora.Phone.Board.WallHistoryMetric.Missed));
        foot.Children.Add(Metric("brdAnswered", q.Answered, Garvora.Phone.Board.WallHistoryMetric.Answered));
        foot.Children.Add(Metric("brdAbandoned", q.Abandoned, Garvora.Phone.Board.WallHistoryMetric.Abandoned));
        foot.Children.Add(Metric("brdSl", q.Sl, Garvora.Phone.Board.WallHistoryMetric.ServiceLevel));
        foot.Children.Add(Metric("brdAsa", q.Asa, Garvora.Phone.Board.WallHistoryMetric.AnswerDelay));
        foot.Children.Add(Metric("brdCsat", q.Csat, Garvora.Phone.Board.WallHistoryMetric.Satisfaction));
        body.Children.Add(foot);

        Border card = Kit.Card(body);
        card.Margin = new(0, 0, 8, 8);
        card.MinWidth = 260;
        return card.TestId("queue-" + q.GroupExtension);
    }

    private static StackPanel Pair(string labelKey, WallValue v, WallTone tone)
    {
        StackPanel s = new();
        s.Margin = new(0, 0, 16, 4);
        s.Children.Add(Kit.Caption(SsText.T(labelKey)));
        TextBlock value = Kit.Text(BoardUi.Value(v), "Garvora.Text.Section");
        if (BoardUi.ToneBrush(tone) is { } brush) value.Foreground = brush;
        s.Children.Add(value);
        return s;
    }

    private void ToggleFullscreen()
    {
        // For example, from Maximized this saves Maximized and goes fullscreen, and the next
        // toggle puts the window back to Maximized.
        if (WindowState != WindowState.FullScreen) { _restoreState = WindowState; WindowState = WindowState.FullScreen; }
        else WindowState = _restoreState;
    }

    private void KeepAwake(bool on)
    {
        // Repeating the current value does nothing, so Closed can call KeepAwake(false) even if
        // the switch was never turned on.
        if (on == _keepAwake) return;
        _keepAwake = on;
        // ??= keeps a second hold from being taken while one is already held.
        if (on) _inhibit ??= Garvora.Platform.Linux.Power.KeepAwake.Hold("call wall is open");
        else { _inhibit?.Dispose(); _inhibit = null; }
    }
}
