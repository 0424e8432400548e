/*
 * Builds a pair of cards about the device's error reports: the report-sending status with known
 * problems on top, and the entries the server's journal holds for this device below. The control
 * subscribes to the reporter's Changed event only while it is loaded. Each change queues a full
 * Render on the dispatcher, which rebuilds the whole content instead of patching it. Render reads
 * the reporter's queued count, last-send time, health problems, support code and remote journal at
 * that moment. The send-now button starts a report and does not wait for it, so the view updates
 * only through Changed.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Diag;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using static Garvora.Phone.Compat.FontWeights;
using static Garvora.Phone.Compat.Visibility;

namespace Garvora.Phone.Ui;

/// <summary>
/// The device's error reports: what was sent, and what the server's journal holds about it.
/// </summary>
public sealed class DeviceReportSection : ContentControl
{
    /// <summary>
    /// Cap on journal rows drawn: with 15 entries, only the first 10 returned by Remote are shown,
    /// and the "none" text still depends on the full count.
    /// </summary>
    private const int Shown = 10;

    private readonly PhoneShell _shell;
    private readonly DeviceReporter _reporter;

    public DeviceReportSection(PhoneShell shell)
    {
        _shell = shell;
        _reporter = DeviceReports.For(shell.Host);
        Margin = new Thickness(0, 12, 0, 0);

        // Render on load picks up anything that changed while the control was detached, since no
        // Changed events reach it then.
        Loaded += delegate { _reporter.Changed += OnChanged; Render(); };
        Unloaded += delegate { _reporter.Changed -= OnChanged; };
    }

    /// <summary>
    /// Render creates controls, so it is queued on this control's dispatcher with BeginInvoke
    /// instead of running inside the event.
    /// </summary>
    private void OnChanged() => WpfCompat.BeginInvoke(Dispatcher, Render);

    private void Render()
    {
        // It is a device action. Without a device account there is nothing to report on.
        if (_shell.Host.Connector.Account is null)
        {
            Content = null;
            return;
        }

        var r = _reporter;
        var box = new StackPanel();
        box.Children.Add(Kit.Text(PhoneStrings.RptTitle, "Garvora.Text.Section"));

        // One of three headlines. Queued=2 with no send yet gives the queued text. No send and
        // nothing queued gives "never". Otherwise it shows the last send time, and a queued count
        // then adds the amber caption below.
        var last = r.Queued > 0 && r.LastSentAtMs is null ? PhoneStrings.RptQueued
            : r.LastSentAtMs is null ? PhoneStrings.RptNever : PhoneStrings.RptSentAt(Time(r.LastSentAtMs.Value));
        box.Children.Add(Kit.Text(last, "Garvora.Text.Body").TestId("report.sent"));

        if (r.Queued > 0 && r.LastSentAtMs is not null)
        {
            var queued = Kit.Caption(PhoneStrings.RptQueued);
            queued.Foreground = Kit.Amber;
            box.Children.Add(queued);
        }

        PbxSees(box, r);

        if (r.SupportCode is { } code)
            box.Children.Add(Kit.Caption(PhoneStrings.RptSupportCode(code), top: 4).TestId("report.supportCode"));

        // The task is discarded, so its outcome is not awaited here; a new result reaches the view
        // only if the reporter raises Changed.
        var now = Kit.Button(PhoneStrings.RptSendNow, false, "report.sendNow",
            () => _ = _reporter.ReportAsync("check"));
        now.Margin = new Thickness(0, 8, 0, 0);
        box.Children.Add(now);

        // The server's side: what its journal holds for this device.
        var remote = new StackPanel();
        remote.Children.Add(Kit.Text(PhoneStrings.RptRemoteTitle, "Garvora.Text.Section"));
        remote.Children.Add(Kit.Caption(PhoneStrings.RptRemoteNote));

        if (r.Remote.Count == 0)
            remote.Children.Add(Kit.Text(PhoneStrings.RptRemoteNone, "Garvora.Text.Body", top: 4));

        foreach (var e in r.Remote.Take(Shown))
        {
            // Any kind other than "log" is labelled as a check.
            var when = e.Kind == "log" ? PhoneStrings.RptRemoteLog(Time(e.AtMs))
                : PhoneStrings.RptRemoteCheck(Time(e.AtMs));

            var row = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            row.Children.Add(Kit.Text(when, "Garvora.Text.Body"));

            // Every state that is neither Pending nor Sent, including unknown ones, reads as
            // failed in amber.
            var (state, colour) = e.State switch
            {
                RemoteJournal.States.Pending => (PhoneStrings.RptRemoteRunning, Kit.Gray),
                RemoteJournal.States.Sent => (PhoneStrings.RptRemoteSent, Kit.Green),
                _ => (PhoneStrings.RptRemoteFailed, Kit.Amber),
            };
            var stateText = Kit.Caption(state);
            stateText.Foreground = colour;
            row.Children.Add(stateText);

            remote.Children.Add(row.TestId("report.remote." + e.Id));
        }

        var stack = new StackPanel();
        stack.Children.Add(Kit.Card(box).TestId(PhoneUiElements.Id(PhoneUiElement.ReportSection)));
        stack.Children.Add(Kit.Card(remote, 8).TestId("report.remote"));
        Content = stack;
    }

    // Problems that are not the PBX's come first; what the PBX sees gets its own heading.
    private static void PbxSees(StackPanel box, DeviceReporter r)
    {
        // Without health data, both the problem list and the PBX heading are left out, even when
        // Problems has entries.
        if (r.Health is null) return;

        // Source "pbx" or "both" goes under the PBX heading. Every other problem is listed before
        // it, in the order Except yields them.
        var problems = r.Problems.Where(p => p.Source == "pbx" || p.Source == "both").ToList();

        foreach (var rest in r.Problems.Except(problems)) box.Children.Add(Problem(rest));

        box.Children.Add(Kit.Label(PhoneStrings.RptPbxTitle, top: 8));

        if (problems.Count == 0)
        {
            var ok = Kit.Caption(PhoneStrings.RptPbxOk);
            ok.Foreground = Kit.Green;
            box.Children.Add(ok);
            return;
        }
        foreach (var p in problems) box.Children.Add(Problem(p));
    }

    private static Control Problem(PhoneReportProblem p)
    {
        // An unknown code shows its raw code as the title and gets no fix caption.
        var known = PhoneCheckProblem.Of(p.Code);
        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

        var title = Kit.Text(known is null ? p.Code : PhoneStrings.Table.Get(known.TitleKey), "Garvora.Text.Body");
        // blocker is red and warn is amber; any other severity, including none, is blue.
        title.Foreground = p.Severity switch { "blocker" => Kit.Red, "warn" => Kit.Amber, _ => Kit.Blue };
        stack.Children.Add(title);

        if (known is not null)
            stack.Children.Add(Kit.Caption(PhoneStrings.Table.Get(known.FixKey)));

        if (p.EvidenceFor(GarvoraLanguage.Current) is { } evidence)
            stack.Children.Add(Kit.Caption(evidence));

        return stack.TestId("report.problem." + p.Code);
    }

    /// <summary>
    /// Only hour and minute are kept, so times from different days read alike; the value is
    /// converted from Unix milliseconds to local time first.
    /// </summary>
    internal static string Time(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture);
}
