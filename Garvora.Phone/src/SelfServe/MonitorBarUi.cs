/*
 * Builds the monitor card from a snapshot of hub.Monitor.Session, returning null when there is no
 * session. A final session offers Close, plus Retry only for a network failure. An active session
 * offers Stop and, once live, one button per other mode. Mode buttons go through SwitchAsync,
 * which asks for confirmation before any mode other than Listen and only then calls
 * hub.Monitor.SwitchMode.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Board;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>The monitor control, mounted on the Console's own card: mode switch (confirmations only for both consent-raising
/// directions), stop and retry on a final failure. Mode buttons are disabled while a mode command is in flight.</summary>
internal static class MonitorBarUi
{
    /// <summary>The mounted bar, or <c>null</c> while no monitor is open.</summary>
    public static Border? Build(PbxHub hub, Control dialogHost)
    {
        MonitorSessionState? session = hub.Monitor.Session;
        if (session is null) return null;
        StackPanel body = new();
        // The mode label is shown only when live with no switch in flight; while a switch is
        // pending, or in any other phase, the session's status key is shown instead.
        string status = session.Phase == MonitorPhase.Live && !session.PendingMode.HasValue ? MonitorText.Label(session.Mode, SsText.T) : SsText.T(session.StatusKey);
        body.Children.Add(Kit.Text(status, "Garvora.Text.Section").TestId("monitor.status"));
        if (session.ModeErrorCode is { } modeError) body.Children.Add(Kit.Caption(SsText.T(MonitorText.FailureKey(modeError))));

        WrapPanel row = new() { Margin = new Thickness(0, 6, 0, 0) };
        if (session.IsFinal)
        {
            // Retry requires all three conditions: a failed phase, no command id, and the error
            // code "network".
            if (session.Phase == MonitorPhase.Failed && session.CommandId is null && session.ErrorCode == "network")
                row.Children.Add(Kit.Button(PhoneStrings.Retry, true, "monitor.retry", hub.Monitor.Retry));
            row.Children.Add(Kit.TextButton(UiStrings.Close, "monitor.dismiss", hub.Monitor.Dismiss));
        }
        else
        {
            Button stop = Kit.Button(SsText.T("brdMonStop"), true, "monitor.stop", hub.Monitor.Stop);
            stop.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(stop);
            if (session.Phase == MonitorPhase.Live) foreach (PhoneSsMonitorMode mode in MonitorModes.All)
            {
                // The current mode gets no button, so the row lists only the modes the session can
                // switch to.
                if (mode == session.Mode) continue;
                Button b = Kit.Button(SsText.T(MonitorModes.LabelKey(mode)), false, $"monitor.mode.{MonitorModes.Id(mode)}", () => _ = SwitchAsync(hub, dialogHost, mode));
                // All mode buttons are disabled while any switch is pending, and each one is also
                // disabled when MonitorGate.Allowed rejects it for the board view.
                b.IsEnabled = !session.PendingMode.HasValue && MonitorGate.Allowed(mode, hub.Board.View);
                b.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(b);
            }
        }
        body.Children.Add(row);
        return Kit.Card(body).TestId("monitor.bar");
    }

    /// <summary>Consent-raising modes need a person's confirmation.</summary>
    public static Task<bool> ConfirmModeAsync(Control dialogHost, PhoneSsMonitorMode mode)
    {
        GarvoraDialog dialog = new()
        {
            Title = SsText.T(MonitorModes.LabelKey(mode)),
            Content = new TextBlock { Text = SsText.T(mode == PhoneSsMonitorMode.Barge ? "brdMonConfirmBarge" : "brdMonConfirmWhisper"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            PrimaryText = SsText.T(MonitorModes.LabelKey(mode)),
        };
        return GarvoraDialogs.ShowAsync(dialogHost, dialog.TestId($"monitor.confirm.{MonitorModes.Id(mode)}"));
    }

    private static async Task SwitchAsync(PbxHub hub, Control dialogHost, PhoneSsMonitorMode mode)
    {
        // Listen switches at once; if the dialog returns false, nothing changes.
        if (mode != PhoneSsMonitorMode.Listen && !await ConfirmModeAsync(dialogHost, mode)) return;
        hub.Monitor.SwitchMode(mode);
    }
}
