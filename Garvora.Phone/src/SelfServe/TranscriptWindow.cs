/*
 * Shows a live transcript and coaching tips for one call for as long as the supervisor's board
 * allows it. On load the window checks SupervisorCoachGate, opens a coach client for the location
 * and runs it on a pool thread. Each frame for this call is marshalled to the UI thread, folded
 * into the transcript by Apply, and the content is rebuilt. Board changes re-run the gate and
 * close the window when it fails. Closed sets _closing, unsubscribes from the board and cancels
 * the channel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using AP = Avalonia.Automation.AutomationProperties;
using Garvora.Core.Support;
using Garvora.Phone.Board;
using Garvora.Phone.Coach;
using Garvora.UI.Controls;
using static Garvora.Phone.Compat.WpfCompat;

namespace Garvora.Phone.Ui.SelfServe;

// ---------------------------------------------------------------------------
//  Real-time supervisor transcript of one call, with coaching tips. Opening
//  the window opens the live coach channel; closing it closes the channel.
//  The window closes when the call leaves the supervisor's board or when the
//  server closes the channel on authorization.
// ---------------------------------------------------------------------------
internal sealed class TranscriptWindow : SsWindow
{
    private readonly string _callId;
    private readonly string _locationId;
    private SupervisorCoachTranscript _t;
    private readonly StackPanel _content = new();
    private readonly System.Threading.CancellationTokenSource _cts = new();
    /// <summary>
    /// UI callbacks still queued when the window closes check this flag and do nothing.
    /// </summary>
    private bool _closing;

    public TranscriptWindow(PbxHub hub, string callId, string locationId)
        : base(hub, Strings.PhoneStrings.Transcript, 520, 640)
    {
        _callId = callId; _locationId = locationId;
        // Starts with no lines, no cards and not ended; each frame replaces it with the result of
        // Apply.
        _t = new SupervisorCoachTranscript(callId, null, null, false);
        Body.TestId("console.transcript");
        Body.Children.Add(_content);
        hub.Board.Changed += OnBoard;
        // Render runs first so the empty caption shows before any frame arrives; RunAsync is
        // started without being awaited.
        Loaded += (_, _) => { Render(); RunAsync(); };
        Closed += (_, _) =>
        {
            _closing = true;
            hub.Board.Changed -= OnBoard;
            _cts.Cancel();
        };
    }

    public string CallId => _callId;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void OnBoard() => Compat.WpfCompat.BeginInvoke(Dispatcher, () =>
    {
        if (_closing) return;
        // The gate sees the board view aged by zero and the current Unix time in milliseconds.
        if (!SupervisorCoachGate.Allowed(
            WallModel.Aged(Hub.Board.View, 0), _locationId, _callId, Now))
            Close();          // The call left the board — the console closes.
    });

    private async System.Threading.Tasks.Task RunAsync()
    {
        // The same gate runs before connecting, so a call already gone from the board never opens
        // a channel.
        if (!SupervisorCoachGate.Allowed(WallModel.Aged(Hub.Board.View, 0), _locationId, _callId, Now))
        {
            Close();
            return;
        }
        // A new client is made on each run, scoped to the hub's owner and this location.
        var client = Hub.Host.SocketOf(Hub.OwnerId, _locationId).Coach(
            new ClientWebSocketCoachTransport());
        var token = _cts.Token;
        try
        {
            // The channel loop runs off the UI thread. The same token cancels both the pending
            // start of the task and the loop, and the resulting OperationCanceledException is
            // swallowed below.
            var closedByRights = await System.Threading.Tasks.Task.Run(() => client.RunAsync(
                _locationId,
                f => Compat.WpfCompat.BeginInvoke(Dispatcher, () =>
                {
                    // The channel is per location, so frames for other calls are ignored.
                    if (!_closing && f.CallId == _callId) { _t = _t.Apply(f); Render(); }
                }),
                token), token);
            // A true result means the server closed the channel on authorization.
            if (closedByRights && !_closing)
            {
                Hub.Host.Log.Info("coach", "суфлёр чужого звонка: канал закрыт по правам");
                Hub.Board.Retry();
                Close();
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Render() => BoardUi.Rebuild(_content, Build);

    /// <summary>
    /// Build only appends to _content and relies on BoardUi.Rebuild to manage the old children. It
    /// ends by scrolling to the end only when the view is within 24 pixels of the bottom, so a
    /// reader looking at earlier lines is not pulled down. The scroll is queued on the dispatcher
    /// so it runs after the rebuild.
    /// </summary>
    private void Build()
    {
        // The tips block and the Transcript heading appear only when there is at least one card;
        // with none, the lines start without a heading.
        if (_t.Cards.Count > 0)
        {
            _content.Children.Add(Kit.Label(Strings.PhoneStrings.Tips));
            foreach (var c in _t.Cards)
            {
                var line = new StackPanel();
                if (c.Title != null)
                    line.Children.Add(Kit.Text(c.Title, "Garvora.Text.Section"));
                line.Children.Add(Kit.Text(c.Answer, "Garvora.Text.Body"));
                _content.Children.Add(Kit.Card(line).TestId("console.transcript.tip." + c.Id));
            }
            _content.Children.Add(Kit.Label(Strings.PhoneStrings.Transcript));
        }

        if (_t.Lines.Count == 0)
            _content.Children.Add(
                Kit.Caption(SsText.T("brdNoData"), 0).TestId("console.transcript.empty"));
        foreach (var l in _t.Lines)
        {
            var row = new StackPanel { Margin = new global::Avalonia.Thickness(0, 8, 0, 0) };
            // Only the speaker value guest gets the guest label; any other value counts as staff.
            var kind = l.Speaker == "guest" ? SsText.T("brdSpeakerGuest") : SsText.T("ssKindStaff");
            row.Children.Add(Kit.Caption(kind, 0));
            var text = Kit.Text(l.Text, "Garvora.Text.Body");
            if (l.Partial) text.FontStyle = Compat.FontStyles.Italic;   // Live, not final.
            row.Children.Add(text);
            // The row's accessible name joins speaker and text, so assistive tools read each row
            // as one item.
            BoardUi.AutomationName(row, kind + ": " + l.Text);
            _content.Children.Add(row);
        }
        if (_t.Ended)
            _content.Children.Add(
                Kit.Caption(SsText.T("brdNoLiveCalls"), 12).TestId("console.transcript.ended"));

        // Keep the newest line in view.
        if (Scroll.VerticalOffset >= Scroll.ScrollableHeight - 24)
            Compat.WpfCompat.BeginInvoke(Dispatcher, Scroll.ScrollToEnd);
    }
}
