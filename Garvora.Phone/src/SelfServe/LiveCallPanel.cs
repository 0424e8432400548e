/** Garvora.Phone.Ui.SelfServe — in-call console inside GarvoraPhone.
 *
 * The call board is evidence-backed: nothing is shown unless the PBX proves
 * it, and a call that leaves the board disappears rather than lingering as a
 * guessed row. THIS panel sits on top of the shared [ConsoleModel] /
 * [BoardView] — it fabricates no call. The open call is found by its PBX id,
 * never guessed from a dialled number.
 *
 * The coaching switch routes its command through the console command center
 * for the hub's current place. */

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Phone.Board;
using Garvora.Phone.Strings;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>The open call as an in-call console card, refreshed from the shared
/// board. Fires <see cref="LiveChanged"/> whenever the open call's board row
/// appears or leaves the board.</summary>
sealed class LiveCallPanel : StackPanel
{
    /// <summary>
    /// Shared per shell through PbxHub.For; the board subscription is counted by Hold, not owned by
    /// this panel.
    /// </summary>
    readonly PbxHub _hub;
    readonly string _pbxCallId;
    readonly ConsoleCommandCenter _center;
    readonly DispatcherTimer _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    IDisposable? _hold;
    TranscriptWindow? _transcript;
    bool _live;

    /// <summary>Raised with the new state each time the open call's board row
    /// shows up or goes away — evidence, never the tap.</summary>
    public event Action<bool>? LiveChanged;

    /// <summary>Whether the open call's own board row is showing.</summary>
    public bool IsLive => _live;

    public LiveCallPanel(PhoneShell shell, string pbxCallId)
    {
        _hub = PbxHub.For(shell);
        _pbxCallId = pbxCallId;
        // The fallback sender passes the host's Ops only when the connector account belongs to the
        // same owner and location as the place. For any other place it passes null.
        _center = new ConsoleCommandCenter((cmd, place) =>
            PaBoardCommands.SendAsync(cmd, _hub.PbxBoard(place.OwnerId, place.LocationId),
                () => ConsoleCommandCenter.Send(_hub.Host.Api, cmd, place, default,
                    _hub.Host.Connector.Account is { } a
                        && a.OwnerId == place.OwnerId && a.LocationId == place.LocationId
                            ? _hub.Host.Ops : null)));
        // Command status changes re-render the card just as board changes do.
        _center.Changed += Schedule;
        this.TestId("detail_live");
        // The once-a-second tick advances the command center and re-renders with a fresh clock, so
        // time-based state changes even when the board is quiet.
        _tick.Tick += (_, _) => { _center.Tick(); Render(); };
    }

    /// <summary>Subscribe to the shared board (refcounted inside the hub).</summary>
    public void Start()
    {
        // Start is idempotent. A second call would otherwise subscribe twice and take a second
        // hold.
        if (_hold != null) return;
        _hub.Board.Changed += Schedule;
        _hold = _hub.Board.Hold();
        _tick.Start();
        Render();
    }

    public void Stop()
    {
        // Stop before Start, or twice, does nothing.
        if (_hold == null) return;
        _hub.Board.Changed -= Schedule;
        _tick.Stop();
        _hold.Dispose();
        _hold = null;
        // The transcript window does not outlive the panel's subscription.
        _transcript?.Close();
    }

    /// <summary>
    /// Deferred through the dispatcher, so Render runs later on the UI thread rather than inside
    /// the event raiser.
    /// </summary>
    void Schedule() => WpfCompat.BeginInvoke(Dispatcher, Render);

    void Render()
    {
        // A queued render or tick that lands after Stop must not touch the board or the children.
        if (_hold == null) return;
        var board = _hub.Board.View;
        // Observe runs before Screen, so the statuses passed in already reflect this board.
        _center.Observe(board);
        var screen = ConsoleModel.Screen(board, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _center.Statuses);
        // The card is found only by its exact PBX id. With no match, the panel is left empty.
        var card = screen.Calls?.FirstOrDefault(c => c.Id == _pbxCallId);
        // Cleared on every render, so a call that left the board vanishes instead of lingering.
        Children.Clear();
        if (card != null)
        {
            Children.Add(Kit.Text(PhoneStrings.LogCallLive, "Garvora.Text.Section"));
            var body = ConsoleWindow.CallBody(card, screen.Stale);
            Actions(card, body);
            var b = Kit.Card(body, 8);
            BoardUi.AutomationName(b, $"{card.From}{(card.To.Length > 0 ? " › " + card.To : "")}");
            Children.Add(b.TestId("detail_live.card"));
        }
        var live = card != null;
        // Fires only on transitions. A first render with no call raises nothing, because _live
        // starts false.
        if (live == _live) return;
        _live = live;
        LiveChanged?.Invoke(_live);
    }

    void Actions(ConsoleCallCard c, Panel host)
    {
        foreach (var a in c.Actions)
        {
            Control ctl;
            if (a.Kind == ConsoleCallActionKind.Transcript)
            {
                ctl = Kit.Button(PhoneStrings.Transcript, false, "detail_live.transcript",
                    () => OpenTranscript(c.Id));
                ctl.Margin = new Avalonia.Thickness(0, 8, 0, 0);
                ctl.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            }
            else
            {
                // Every non-transcript action is expected to carry a command.
                var cmd = a.Command!;
                ctl = Kit.Switch(PhoneStrings.Tips, null, a.Kind == ConsoleCallActionKind.CoachOn,
                    "detail_live.coach", on =>
                    {
                        // The toggle is just a gesture; a disabled one (no place)
                        // still reports, and the model renders it unchanged.
                        if (_hub.OwnerId is { } ow && _hub.LocationId is { } loc)
                            _center.PerformAsync(cmd, new ConsolePlace(ow, loc));
                        else Render();
                    });
                ctl.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            }
            ctl.IsEnabled = a.Enabled;
            // The tooltip appears only on a disabled action that has a reason.
            if (!a.Enabled && a.ReasonKey is { } rk) WpfCompat.set_ToolTip(ctl, SsText.T(rk));
            host.Children.Add(ctl);
            // The command's own outcome, under its control.
            if (a.Status is { } st) host.Children.Add(Kit.Caption(ConsoleWindow.CommandText(st), 2));
            else if (!a.Enabled && a.ReasonKey is { } rs) host.Children.Add(Kit.Caption(SsText.T(rs), 2));
        }
    }

    void OpenTranscript(string callId)
    {
        // Without a location, the transcript button does nothing.
        if (_hub.LocationId is not { } loc) return;
        // One transcript window per panel: an open one is restored and focused instead of
        // duplicated.
        if (_transcript is { IsLoaded: true } open)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        var w = new TranscriptWindow(_hub, callId, loc);
        // The field is cleared only if it still holds this window, so a late Closed from an older
        // window keeps the newer one.
        w.Closed += (_, _) => { if (ReferenceEquals(_transcript, w)) _transcript = null; };
        _transcript = w;
        if (WpfCompat.GetWindow(this) is { } owner) w.Show(owner);
        else w.Show();
    }

    /// <summary>Which of `candidates` are the PBX's current calls (by id).</summary>
    public static HashSet<string> LiveIds(PbxHub hub, IReadOnlyCollection<string> candidates)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // No candidates means no board scan. A missing snapshot yields an empty set.
        if (candidates.Count == 0) return ids;
        foreach (var c in hub.Board.View.Snapshot?.Calls
                 ?? Array.Empty<Garvora.Phone.Api.BoardCall>())
            if (candidates.Contains(c.Id)) ids.Add(c.Id);
        return ids;
    }
}
