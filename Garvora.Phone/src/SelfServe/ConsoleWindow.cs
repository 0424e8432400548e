/*
 * Shows the board console: a content panel torn down and rebuilt from a screen model on every
 * one-second tick and whenever the board, the monitor or the command center signals a change.
 * Render feeds the current board view to the command center, builds a ConsoleScreenModel from that
 * view, the current Unix time in milliseconds and the center's command statuses, then lays out
 * sections in a fixed order. User actions on calls, operators and queues go through
 * ConsoleCommandCenter.PerformAsync with the current place, and the center reports progress back
 * through Changed. The board hold, the timer and the hub subscriptions start on Loaded and are
 * released on Closed, which also closes any open transcript window.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Offline;
using Garvora.Phone.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Phone.Ui.SelfServe;

/// The board console: live calls with their action menu, operator strip,
/// queues and monitoring. The board stream is held while the window is open.
internal sealed class ConsoleWindow : SsWindow
{
    /// <summary>
    /// Context with every argument null, used wherever Hub.Ctx is null so ConsoleReserve.Visible
    /// always receives a context.
    /// </summary>
    private static readonly PhoneSsContext NoCtx = PhoneSsContext.Of(null, null, null, null, null, null);

    /// <summary>
    /// Each tick first lets the command center advance its own state, then re-renders, so ages and
    /// call durations refresh even when the board itself has not changed.
    /// </summary>
    private readonly DispatcherTimer _tick;
    private readonly StackPanel _content = new StackPanel();
    private readonly ConsoleCommandCenter _center;

    /// <summary>
    /// Taken from Board.Hold on Loaded; disposing it on Closed releases the board stream.
    /// </summary>
    private IDisposable? _hold;
    /// <summary>
    /// Kept in a field so the expanded or collapsed state of the extra operators survives each
    /// rebuild.
    /// </summary>
    private bool _showMore;
    /// <summary>
    /// Extension to answered-today count, rebuilt by Operators on every Live render before the
    /// tiles read it; only counts above zero are stored, so operators with none get no answered
    /// caption.
    /// </summary>
    private Dictionary<string, int> _answeredToday = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// At most one transcript window is tracked; the field is cleared when that window closes.
    /// </summary>
    private TranscriptWindow? _transcript;

    public ConsoleWindow(PbxHub hub) : base(hub, SsText.T("brdConsoleTitle"), 1040, 760)
    {
        Body.TestId(PhoneUiElements.Id(PhoneUiElement.BoardConsole));
        // The send delegate hands PaBoardCommands the command, the board for the command's owner
        // and location, and a function that sends the command through the API.
        _center = new ConsoleCommandCenter((cmd, place) => PaBoardCommands.SendAsync(
            cmd, hub.PbxBoard(place.OwnerId, place.LocationId),
            () =>
            {
                var a = hub.Host.Connector.Account;
                // The host's Ops value is passed only when the connected account's owner and
                // location both match the target place; for any other place, null is passed.
                var q = a != null && a.OwnerId == place.OwnerId && a.LocationId == place.LocationId
                    ? hub.Host.Ops : null;
                return ConsoleCommandCenter.Send(
                    hub.Host.Api, cmd, place, CancellationToken.None, q);
            }));
        _center.Changed += Schedule;
        // A revoked command makes the board retry, which refreshes the view the console is built
        // from.
        _center.Revoked += () => hub.Board.Retry();

        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        toolbar.Children.Add(Kit.Button(UiStrings.Refresh, false, "console.refresh", hub.Board.Retry));
        Body.Children.Add(toolbar);
        Body.Children.Add(_content);

        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) =>
        {
            _center.Tick();
            Render();
        };
        hub.Board.Changed += Schedule;
        hub.Monitor.Changed += Schedule;
        // The hold is taken before the first render, so the board stream is held for as long as
        // the window is shown.
        Loaded += (_, _) =>
        {
            _hold = hub.Board.Hold();
            _tick.Start();
            Render();
        };
        // Unsubscribing here stops the hub's events from re-rendering a closed window; the hold is
        // released and the transcript window closed with it.
        Closed += (_, _) =>
        {
            hub.Board.Changed -= Schedule;
            hub.Monitor.Changed -= Schedule;
            _tick.Stop();
            _hold?.Dispose();
            _transcript?.Close();
        };
    }

    /// <summary>
    /// Event handlers only post Render to the window's dispatcher instead of rebuilding inline, so
    /// rebuilding happens on the dispatcher and not in whatever context raised the event.
    /// </summary>
    private void Schedule() => WpfCompat.BeginInvoke(Dispatcher, Render);

    /// <summary>
    /// Null when either the owner id or the location id is missing; each action handler checks this
    /// and then sends nothing.
    /// </summary>
    private ConsolePlace? Place
    {
        get
        {
            var o = Hub.OwnerId;
            var l = Hub.LocationId;
            return o == null || l == null ? null : new ConsolePlace(o, l);
        }
    }

    private void Render()
    {
        var b = Hub.Board.View;
        // The center observes the view before its Statuses are read into the model, so the
        // statuses shown match this view.
        _center.Observe(b);
        var m = ConsoleModel.Screen(b, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _center.Statuses);
        BoardUi.Rebuild(_content, () => Build(b, m));
    }

    /// <summary>
    /// The monitoring banner always comes first. Denied and Idle show a message and stop; NoData
    /// adds a hint and goes on to the summary. Calls, operators and queues are built only in the
    /// Live phase.
    /// </summary>
    private void Build(BoardView b, ConsoleScreenModel m)
    {
        MonitorBar();
        switch (m.Phase)
        {
            case ConsolePhase.Denied:
                // A denial without its own error key falls back to the scope-forbidden text; its
                // Retry action re-requests the board.
                _content.Children.Add(BoardUi.Message(
                    SsText.T(m.ErrorKey ?? "sseScopeForbidden"), "console.denied", Hub.Board.Retry));
                return;
            case ConsolePhase.Idle:
                _content.Children.Add(BoardUi.Message(SsText.T("brdNoData"), "console.idle"));
                return;
            case ConsolePhase.NoData:
                _content.Children.Add(Kit.Caption(SsText.T("brdNoDataHint")).TestId("console.noData"));
                break;
        }

        // The stale notice appears only while Live, since the other phases have no live data to
        // age.
        if (m.Stale && m.Phase == ConsolePhase.Live)
            _content.Children.Add(BoardUi.Stale(m.AgeSec));
        if (m.ReadOnly)
            _content.Children.Add(Kit.Caption(SsText.T("brdReadOnly")).TestId("console.readOnly"));

        Summary(m);
        if (m.Phase != ConsolePhase.Live) return;
        Calls(b, m);
        Operators(b, m);
        Queues(m);
    }

    private void Section(string titleKey) =>
        _content.Children.Add(Kit.Label(SsText.T(titleKey), 16));

    private void Summary(ConsoleScreenModel m)
    {
        Section("brdSummary");
        var grid = new UniformGrid { Columns = 4 }.TestId("console.summary");
        foreach (var t in m.Summary ?? Array.Empty<WallTileView>())
        {
            // A tile opens history across all scopes only when its id maps to a history metric;
            // tiles without a metric get no tap action.
            var metric = WallHistory.MetricOfTile(t.Tile.Id);
            Action? tap = metric == null ? null : (() => OpenHistory(
                new WallHistoryTarget(WallHistoryScope.All, metric.Value), null));
            grid.Children.Add(BoardUi.Tile(t, 28, tap).TestId("console.tile." + t.Tile.Id));
        }
        _content.Children.Add(grid);
        var reserve = m.Reserve;
        // The reserve button needs both a reserve item in the model and the ConsoleReserve entry
        // to be visible for the current context.
        if (reserve != null && PhoneSsEntry.ConsoleReserve.Visible(Hub.Ctx ?? NoCtx))
            _content.Children.Add(CommandButton(
                reserve, SsText.T("brdReserve"), SsText.T("brdReserveHint"),
                PhoneUiElements.Id(PhoneUiElement.BoardConsoleReserve)));
    }

    private void OpenHistory(WallHistoryTarget target, string? scopeName)
        => WallHistoryWindow.Open(this, Hub, target, scopeName);

    private void Calls(BoardView b, ConsoleScreenModel m)
    {
        Section("brdLiveCalls");
        var calls = m.Calls ?? Array.Empty<ConsoleCallCard>();
        if (calls.Count == 0)
        {
            _content.Children.Add(Kit.Text(SsText.T("brdNoLiveCalls")).TestId("console.noCalls"));
            return;
        }

        foreach (var card in calls)
        {
            var host = CallBody(card, m.Stale);
            CallActions(card, host);
            MonitorOffer(b, card.Id, host);
            var frame = Kit.Card(host, 8);
            // The accessible name is "From › To", or just From when To is empty.
            BoardUi.AutomationName(frame, card.From + (card.To.Length > 0 ? " › " + card.To : ""));
            _content.Children.Add(frame.TestId("console.call." + card.Id));
        }
    }

    /// <summary>
    /// Builds the text block of one call card. With stale data, tone colours are not applied and
    /// the whole block is dimmed to 60% opacity.
    /// </summary>
    internal static StackPanel CallBody(ConsoleCallCard c, bool stale)
    {
        var p = new StackPanel();
        // An empty caller is shown as a dash so the heading is never blank.
        p.Children.Add(Kit.Text(c.From.Length == 0 ? "—" : c.From, "Garvora.Text.Section"));
        if (c.Quality is { } q)
        {
            var tb = Kit.Caption(SsText.T(q.LabelKey));
            if (!stale && BoardUi.ToneBrush(q.Tone) is { } qb) tb.Foreground = qb;
            p.Children.Add(tb);
        }
        if (c.To.Length > 0) p.Children.Add(Kit.Caption("› " + c.To, 2));
        if (c.RingingAt.Count > 0)
            p.Children.Add(Kit.Text(SsText.F("brdCallRingingAt", ("names", string.Join(", ", c.RingingAt))), "Garvora.Text.Body", 2));
        // OfType drops a null line or queue name, and Distinct removes duplicates: Line "Sales"
        // with QueueName "Sales" gives "Sales", and both null gives an empty string and no
        // caption.
        var line = string.Join(" · ", new[] { c.Line, c.QueueName }.OfType<string>().Distinct(StringComparer.Ordinal));
        if (line.Length > 0) p.Children.Add(Kit.Caption(SsText.F("brdCallLine", ("line", line)), 2));
        // A waiting call with a known wait shows the wait time coloured by WaitTone; otherwise a
        // known talk time is shown, and neither when both are missing.
        if (c.Waiting && c.WaitSec is { } w)
        {
            var tb = Kit.Caption(SsText.F("brdCallWaiting", ("time", WallModel.FormatDuration(w))), 2);
            if (!stale && BoardUi.ToneBrush(c.WaitTone) is { } wb) tb.Foreground = wb;
            p.Children.Add(tb);
        }
        else if (c.TalkSec is { } t) p.Children.Add(Kit.Caption(SsText.F("brdCallTalking", ("time", WallModel.FormatDuration(t))), 2));
        if (stale) p.Opacity = .6;
        return p;
    }

    /// <summary>
    /// A Transcript action becomes a button. Every other action kind becomes a switch that starts
    /// on for CoachOn. Toggling the switch sends the action's command for the current place; with
    /// no place, a re-render resets the switch to the model's state.
    /// </summary>
    private void CallActions(ConsoleCallCard c, Panel host)
    {
        if (c.Actions.Count == 0) return;
        var menu = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        menu.Children.Add(Kit.Text(SsText.T("brdActionsTitle"), "Garvora.Text.Section"));
        foreach (var a in c.Actions)
        {
            Control ctrl;
            if (a.Kind == ConsoleCallActionKind.Transcript)
            {
                var b = Kit.Button(
                    Phone.Strings.PhoneStrings.Transcript, false,
                    "console.act.transcript:" + c.Id, () => OpenTranscript(c.Id));
                b.Margin = new Thickness(0, 6, 0, 0);
                ctrl = b;
            }
            else
            {
                var cmd = a.Command;
                ctrl = Kit.Switch(Phone.Strings.PhoneStrings.Tips, null,
                    a.Kind == ConsoleCallActionKind.CoachOn, "console.act." + cmd.Key,
                    _ =>
                    {
                        var place = Place;
                        if (place != null) _center.PerformAsync(cmd, place);
                        else Render();
                    });
            }
            ctrl.IsEnabled = a.Enabled;
            // A disabled action explains itself through a tooltip. The caption under it shows the
            // command status when there is one, otherwise the same reason.
            if (!a.Enabled && a.ReasonKey is { } r) ctrl.ToolTip = SsText.T(r);
            menu.Children.Add(ctrl);
            if (a.Status is { } s)
                menu.Children.Add(Kit.Caption(CommandText(s), 2).TestId("console.cmd." + s.Command.Key));
            else if (!a.Enabled && a.ReasonKey is { } hint)
                menu.Children.Add(Kit.Caption(SsText.T(hint), 2));
        }
        host.Children.Add(menu);
    }

    /// <summary>
    /// Needs a location id. A loaded window for the same call is restored from minimized and
    /// brought forward; otherwise any other transcript window closes and a new one opens, owned by
    /// this window.
    /// </summary>
    private void OpenTranscript(string callId)
    {
        var location = Hub.LocationId;
        if (location == null) return;
        var existing = _transcript;
        if (existing != null && existing.CallId == callId && existing.IsLoaded)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        _transcript?.Close();
        var w = new TranscriptWindow(Hub, callId, location);
        // The field is cleared only if it still points at this window, so a late Closed from a
        // replaced window cannot drop the newer one.
        w.Closed += (_, _) => { if (ReferenceEquals(_transcript, w)) _transcript = null; };
        _transcript = w;
        w.Show(this);
    }

    private void MonitorOffer(BoardView view, string callId, Panel host)
    {
        var offer = Hub.Monitor.Offer(view, callId);
        if (!offer.Visible) return;
        var box = new StackPanel { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.BoardConsoleMonitor));
        box.Children.Add(Kit.Text(SsText.T("brdMonitorTitle"), "Garvora.Text.Section"));
        box.Children.Add(Kit.Caption(SsText.T("brdMonThisPhone")));
        var row = new WrapPanel();
        foreach (var opt in offer.Modes)
        {
            var mode = opt.Mode;
            var b = Kit.Button(
                SsText.T(MonitorModes.LabelKey(mode)), mode == PhoneSsMonitorMode.Listen,
                "console.monitor." + MonitorModes.Id(mode), () => StartMonitorAsync(callId, mode, offer.OwnCallBusy));
            // A mode can be used while the offer itself is disabled only because this phone's own
            // call is busy; StartMonitorAsync then ends that call first.
            b.IsEnabled = opt.Enabled && (offer.Enabled || offer.OwnCallBusy);
            b.Margin = new Thickness(0, 6, 8, 0);
            if (!opt.Enabled && opt.ReasonKey is { } reason) b.ToolTip = SsText.T(reason);
            row.Children.Add(b);
        }
        box.Children.Add(row);
        if (offer.ReasonKey is { } why) box.Children.Add(Kit.Caption(SsText.T(why), 4).TestId("console.monitor.reason"));
        host.Children.Add(box);
    }

    /// When this phone is busy on a call of its own, that call ends first,
    /// after confirmation, through the existing hangup path.
    private async Task StartMonitorAsync(string callId, PhoneSsMonitorMode mode, bool ownCallBusy)
    {
        if (ownCallBusy)
        {
            if (!await GarvoraDialogs.ConfirmIrreversibleAsync(
                    Scaffold, SsText.T("brdMonEndMyCall"), SsText.T("brdMonEndMyCallHint"),
                    SsText.T("brdMonEndMyCall")))
                return;
            var engine = Hub.Host.Engine;
            // The active calls are copied to a list before any hangup, so the engine's call
            // collection may change during the loop; with no engine the list is empty and nothing
            // is hung up.
            foreach (var c in engine?.Calls.Where(c => c.IsActive).ToList()
                     ?? new List<PhoneCallView>())
                engine!.Hangup(c.Id);
        }

        // Listen starts without a further prompt; every other mode needs its own confirmation, and
        // declining it starts nothing.
        if (mode != PhoneSsMonitorMode.Listen)
        {
            if (!await ConfirmModeAsync(mode)) return;
        }
        Hub.Monitor.Begin(callId, mode);
    }

    private Task<bool> ConfirmModeAsync(PhoneSsMonitorMode mode)
        => MonitorBarUi.ConfirmModeAsync(Scaffold, mode);

    /// The monitoring banner, when there is one to show.
    private void MonitorBar()
    {
        var banner = MonitorBarUi.Build(Hub, Scaffold);
        if (banner != null) _content.Children.Add(banner);
    }

    private void Operators(BoardView b, ConsoleScreenModel m)
    {
        Section("brdOperators");
        // Agents with no answered count or a count of zero are left out; with no Today data, the
        // map is empty.
        _answeredToday = b.Today?.Agents
                .Where(a => a.Answered is > 0)
                .ToDictionary(a => a.Extension, a => a.Answered!.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, int>(StringComparer.Ordinal);
        var host = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.BoardConsoleOperators));
        host.Children.Add(OperatorGrid(m.Operators ?? Array.Empty<ConsoleOperatorTile>(), m));
        var rest = m.MoreOperators ?? Array.Empty<ConsoleOperatorTile>();
        if (rest.Count > 0)
        {
            var more = Kit.TextButton(
                SsText.T("brdMoreOperators") + " (" + rest.Count + ")" + (_showMore ? " ▴" : " ▾"),
                "console.moreOperators", () => { _showMore = !_showMore; Render(); });
            host.Children.Add(more);
            if (_showMore) host.Children.Add(OperatorGrid(rest, m));
        }
        _content.Children.Add(host);
    }

    private WrapPanel OperatorGrid(
        IReadOnlyList<ConsoleOperatorTile> tiles, ConsoleScreenModel m)
    {
        var g = new WrapPanel();
        foreach (var t in tiles) g.Children.Add(OperatorTile(t, m));
        return g;
    }

    private Border OperatorTile(ConsoleOperatorTile t, ConsoleScreenModel m)
    {
        var p = new StackPanel();
        p.Children.Add(Kit.Text(t.Name, "Garvora.Text.Section"));
        p.Children.Add(Kit.Caption(t.Extension));
        var headline = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var status = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = m.Stale
                ? Kit.Gray
                : BoardUi.ToneBrush(t.Status.Tone) ?? Kit.Gray,
        };
        headline.Children.Add(status);
        var reason = t.Status.Reason;
        // The label text plus " · reason" when the status carries a reason; this text also goes
        // into the card's accessible name.
        var statusText = SsText.T(t.Status.LabelKey) + (reason != null ? " · " + reason : "");
        headline.Children.Add(Kit.Caption(statusText));
        p.Children.Add(headline);
        if (_answeredToday.TryGetValue(t.Extension, out var answered))
        {
            var text = WallHistoryStrings.Fill(
                BoardUi.HistoryStrings.AgentAnswered,
                [("n", answered.ToString(CultureInfo.CurrentCulture))]);
            var caption = Kit.Caption(text, 2);
            caption.TextDecorations = TextDecorations.Underline;
            // The agent name is passed to history only when it differs from the extension, so an
            // operator named by extension gets no separate scope name.
            var name = t.Name == t.Extension ? null : t.Name;
            p.Children.Add(BoardUi.Clickable(
                caption,
                t.Name + ": " + text, BoardUi.HistoryHint("brdAnswered"),
                () => OpenHistory(new WallHistoryTarget(
                    new WallHistoryScope.Agent(t.Extension), WallHistoryMetric.Answered), name))
                .TestId("console.operator." + t.Extension + ".answered"));
        }
        // Only the first action that has a status gets a caption, placed above the action buttons.
        if (t.Actions.FirstOrDefault(a => a.Status != null)?.Status is { } hs)
            p.Children.Add(Kit.Caption(CommandText(hs), 2));
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var a in t.Actions)
        {
            string label;
            // PresenceReady and PauseOn get their own labels; every other action is labelled as
            // DND, with a check mark while it is on.
            switch (a.Action)
            {
                case PhoneSsOperatorAction.PresenceReady: label = SsText.T("brdActReady"); break;
                case PhoneSsOperatorAction.PauseOn: label = SsText.T("brdActPause"); break;
                default: label = SsText.T("brdActDnd")
                    + (a.IsOn ? " ✓" : ""); break;
            }
            var b = Kit.Button(label, false, "console.act." + a.Id, () => PerformAsync(a, t, m));
            b.IsEnabled = a.Enabled;
            b.Margin = new Thickness(0, 0, 6, 0);
            if (!a.Enabled && a.ReasonKey is { } r) b.ToolTip = SsText.T(r);
            row.Children.Add(b);
        }
        if (row.Children.Count > 0) p.Children.Add(row);
        if (m.Stale) p.Opacity = .6;
        var card = Kit.Card(p, 0);
        card.Margin = new Thickness(0, 0, 8, 8);
        card.MinWidth = 200;
        BoardUi.AutomationName(card, t.Name + " " + t.Extension + ": " + statusText);
        return card.TestId("console.operator." + t.Extension);
    }

    /// Pausing on a board that declares pause reasons picks one first.
    private async Task PerformAsync(ConsoleActionItem a, ConsoleOperatorTile t, ConsoleScreenModel m)
    {
        var cmd = a.Command;
        // The picker appears for a pause-on command when reasons exist and either this operator is
        // someone else or the own pause needs a reason; a reason is required only in the own-tile
        // case.
        if (cmd is ConsoleCommand.Pause { On: true } &&
            (m.PauseReasons?.Count ?? 0) > 0 &&
            (m.OwnPauseNeedsReason || !t.IsMe))
        {
            var reason = await PickReasonAsync(m.PauseReasons!, m.OwnPauseNeedsReason && t.IsMe);
            if (reason == null) return;
            // Null from the picker means the dialog was cancelled and nothing is sent; an empty
            // string means pause without a reason, sent as Reason = null.
            cmd = ((ConsoleCommand.Pause)cmd) with { Reason = reason.Length == 0 ? null : reason };
        }
        // Without a place, the command is dropped silently.
        if (Place is { } place) await _center.PerformAsync(cmd, place);
    }

    private async Task<string?> PickReasonAsync(IReadOnlyList<BoardPauseReason> reasons, bool required)
    {
        var panel = new StackPanel();
        // In required mode, picked starts as null, so confirming without choosing returns null
        // like a cancel. In optional mode, it starts as the empty "no reason" choice, which is
        // checked by default.
        var picked = required ? null : "";
        if (!required)
        {
            var none = new WpfRadioButton
            {
                Content = SsText.T("brdActPause"), GroupName = "pause-reason", IsChecked = true, MinHeight = 32,
            }.TestId("pause-reason-none");
            none.Checked += (_, _) => picked = "";
            panel.Children.Add(none);
        }
        foreach (var r in reasons)
        {
            var rb = new WpfRadioButton
            {
                Content = r.Label ?? r.Code ?? r.Id, GroupName = "pause-reason", MinHeight = 32,
            }.TestId("pause-reason-" + r.Id);
            rb.Checked += (_, _) => picked = r.Id;
            panel.Children.Add(rb);
        }
        var chosen = await GarvoraDialogs.ShowAsync(Scaffold, new GarvoraDialog
        {
            Title = SsText.T("brdActPauseReason"), Content = panel,
            PrimaryText = SsText.T("brdActPause"),
        }.TestId("console.pauseReason"));
        // The picked value is returned only when the dialog was confirmed; otherwise null.
        return chosen ? picked : null;
    }

    /// <summary>
    /// Any state other than sending, accepted or applied shows the status's failure key, or the
    /// unknown text when it has none.
    /// </summary>
    internal static string CommandText(ConsoleCommandStatus s) => (s.State switch
    {
        PhoneSsCommandState.Sending => SsText.T("brdCmdSending"),
        PhoneSsCommandState.Accepted => SsText.T("brdCmdAccepted"),
        PhoneSsCommandState.Applied => SsText.T("brdCmdApplied"),
        _ => SsText.T(s.FailureKey ?? "sseUnknown"),
    });

    private void Queues(ConsoleScreenModel m)
    {
        Section("brdQueues");
        var queues = m.Queues ?? Array.Empty<ConsoleQueueCard>();
        if (queues.Count == 0)
        {
            _content.Children.Add(Kit.Text(SsText.T("brdNoQueues")).TestId("console.noQueues"));
            return;
        }
        var grid = new WrapPanel();
        // Reserve buttons appear only where the console allows reserving.
        var canReserve = PhoneSsEntry.ConsoleReserve.Visible(Hub.Ctx ?? NoCtx);
        foreach (var q in queues)
        {
            var card = WallWindow.QueueCard(q.Queue, OpenHistory).TestId("console.queue." + q.Id);
            // A reserve button is added only when the queue has a reserve item, reserving is
            // visible, and the queue card's child is a panel that can take it.
            if (q.Reserve is { } res && canReserve &&
                card.Child is Panel inner)
                inner.Children.Add(CommandButton(
                    res, SsText.T("brdReserve"), null, "console.reserve." + q.Id));
            grid.Children.Add(card);
        }
        _content.Children.Add(grid);
    }

    private StackPanel CommandButton(ConsoleActionItem item, string label, string? hint, string testId)
    {
        var row = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The button sends the item's command for the current place and does nothing when there is
        // no place.
        var b = Kit.Button(label, false, testId, () =>
        {
            if (Place is { } place) _center.PerformAsync(item.Command, place);
        });
        b.IsEnabled = item.Enabled;
        if (!item.Enabled && item.ReasonKey is { } r) b.ToolTip = SsText.T(r);
        row.Children.Add(b);
        // The status caption appends the Sent value after " · " when present; the hint is shown
        // only when there is no status.
        if (item.Status is { } s)
            row.Children.Add(Kit.Caption(CommandText(s) + (s.Sent is { } n ? " · " + n : ""), 2)
                .TestId("console.cmd." + s.Command.Key));
        else if (hint != null)
            row.Children.Add(Kit.Caption(hint, 2));
        return row;
    }
}
