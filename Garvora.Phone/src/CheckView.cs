/*
 * Runs the phone's connection check inside a dialog and shows each step as it finishes. The
 * constructor builds the layout and starts RunAsync once the dialog loads. Closing the dialog
 * cancels the shared token, which stops the run. Probes binds the host's HTTP client, SIP engine,
 * media layer and connector into the delegates the runner calls; most of them return null or a
 * neutral value when a piece is missing. Each step adds a row above a spinner and a report line
 * for the support button, and after the run the distinct problems are listed with title and fix
 * and a summary is logged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Calls;
using Garvora.Phone.Check;
using Garvora.Phone.Diag;
using Garvora.Phone.UiModel;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.Voip;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Ui;

/// <summary>
/// The connection check inside a dialog. The steps stream in as they pass, and every problem
/// shows its own title and its own fix. The support button attaches the check's report lines.
/// </summary>
public sealed class CheckView : GarvoraDialog
{
    /// <summary>
    /// Step rows go here in finishing order, with the spinner kept as the last child while the run
    /// lasts.
    /// </summary>
    private readonly StackPanel _steps = new();
    private readonly StackPanel _problems = new();
    /// <summary>
    /// Filled by the step callback in RunAsync and read by the support button whenever it asks.
    /// </summary>
    private readonly List<string> _reportLines = new();
    /// <summary>
    /// Cancelled when the dialog closes; RunAsync passes its token to the runner.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private CheckView(PhoneShell shell)
    {
        Title = PhoneStrings.ChkTitle;
        PrimaryText = PhoneStrings.Done;
        ShowSecondary = false;
        var stack = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        stack.Children.Add(Kit.Caption(PhoneStrings.ChkIntro));
        stack.Children.Add(_steps);
        stack.Children.Add(_problems);
        // ToList hands the button a new list of the lines gathered so far, so later steps don't
        // change what it already took.
        stack.Children.Add(new SupportButton(shell, "channel_test", () => _reportLines.ToList(), false));
        stack.Children.Add(new DeviceReportSection(shell));
        var scroll = new ScrollViewer { MaxHeight = 560, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = stack };
        Content = scroll;
        // RunAsync catches the cancellation from a closed dialog itself, so this handler only
        // needs to await it.
        Loaded += async (_, _) => await RunAsync(shell);
        CloseRequested += (_, _) => _cts.Cancel();
    }

    public static void Open(PhoneShell shell) => GarvoraDialogs.ShowAsync(shell, new CheckView(shell));

    /// <summary>The check's probes over the phone's live pieces.</summary>
    internal static CheckProbes Probes(PhoneHost host) => new()
    {
        CaptiveProbe = async ct =>
        {
            try
            {
                // The runner gets the raw status code. Network errors and cancellation, including
                // the shared client's 6-second timeout, become null.
                using var response = await Http.GetAsync("https://connectivitycheck.gstatic.com/generate_204", ct);
                return (int)response.StatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
        },
        ServerDate = async ct =>
        {
            try
            {
                // Only the response's Date header is used, not the body, so even an error status
                // still yields the server's clock.
                using var response = await Http.GetAsync(host.Api.ApiRoot + "/sip/my-extension", ct);
                return response.Headers.Date;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
        },
        Register = async (re, ct) =>
        {
            // With re set, a fresh registration is awaited for up to 8 seconds; otherwise the
            // current line is reported. With no engine the result falls back to Idle with null
            // code and reason.
            var line = host.Engine is { } engine
                ? re ? await engine.ReregisterAsync(TimeSpan.FromSeconds(8), ct) : engine.Line
                : null;
            return (line?.State ?? SipUaRegistrationState.Idle, line?.Code, line?.Reason);
        },
        Microphones = async () => host.Media is { } m
            ? (await m.DevicesAsync()).Count(d => d.IsInput) : 0,
        SignalingPath = () => host.Engine is { Line.Registered: true } e ? e.SignalingPath : null,
        Relay = async ct =>
        {
            // The transport refresh is cut off after 3 seconds. A timeout or HTTP failure is
            // ignored, so the relay config is still read from the cached account.
            try { await host.Connector.RefreshTransportIfDueAsync(force: false, ct).WaitAsync(TimeSpan.FromSeconds(3), ct); }
            catch (Exception ex) when (ex is TimeoutException or HttpRequestException) { }
            return host.Connector.Account is { } a
                ? new RelayConfig(a.Transport.VoipIceServers(), a.Transport.TurnUnavailable,
                    host.Connector.LastStatus?.TurnHealth?.Problem)
                : null;
        },
        ProbeRelay = async (servers, waitMs, ct) =>
        {
            if (host.Media is not { } m)
            {
                return null;
            }
            // The outer limit is the probe's own wait plus 2000 ms. For example, waitMs 5000 gives
            // up after 7000 ms with a TimeoutException to the runner.
            var (count, started, final) = await m.ProbeRelayAsync(servers, waitMs).WaitAsync(TimeSpan.FromMilliseconds(waitMs + 2000), ct);
            return new RelayProbeResult(count, started, final);
        },
        ProbeRelayMedia = async (servers, budgetMs, packets, intervalMs, ct) =>
        {
            if (host.Media is not { } m)
            {
                return null;
            }
            // Same guard as the relay probe, with a 3000 ms margin over the budget.
            return await m.ProbeRelayMediaAsync(servers, budgetMs, packets, intervalMs)
                .WaitAsync(TimeSpan.FromMilliseconds(budgetMs + 3000), ct);
        },
        Mic = async (ms, ct) =>
        {
            if (host.Media is not { } m)
            {
                return null;
            }
            // The mic measurement gets a 5000 ms margin over its sampling time.
            var (ok, peak, frames, error) = await m.MicLevelAsync(ms).WaitAsync(TimeSpan.FromMilliseconds(ms + 5000), ct);
            return new MicMeasure(ok, peak, frames, error);
        },
        AudioOutputs = async () =>
        {
            if (host.Media is not { } m)
            {
                // Without media, the runner sees no outputs and no preferred one.
                return (Array.Empty<(string, string)>(), (string?)null);
            }
            // Outputs are the non-input devices, returned with the saved preference so the runner
            // can compare them.
            var outputs = (await m.DevicesAsync()).Where(d => !d.IsInput).Select(d => (d.Id, d.Label)).ToList();
            return (outputs, host.Prefs.AudioOutput);
        },
        CallStats = async () => host.Engine is { } e
            && e.Calls.FirstOrDefault(c => c.IsTalking) is { } c ? await e.StatsAsync(c.Id) : null,
        CallTestLine = () => CheckHub.For(host).CallTestLine,
        CallTest = ct => CheckHub.For(host).CallTestAsync(ct)
    };

    private async Task RunAsync(PhoneShell shell)
    {
        var host = shell.Host;
        var probes = Probes(host);
        var rec = new PhoneCheckRecorder(PhoneCheckMode.Check, log: null,
            clock: () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Null when the connector has no account; the runner receives it as is.
        var account = host.Connector.Account?.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly);
        // A spinner under the steps while the check runs.
        var spinner = new LoadingBox();
        // The spinner goes in first, so inserting at Count - 1 below puts every step row above it.
        _steps.Children.Add(spinner);
        IReadOnlyList<CheckResult> results;
        try
        {
            results = await new PhoneCheckRunner(probes).RunAsync(
            PhoneCheckMode.Check, account,
            r =>
            {
                rec.Step(r);
                // Produces lines like "[check] id=Warning · detail", with the detail part left out
                // when it is empty.
                _reportLines.Add($"[check] {PhoneCheckSteps.Id(r.Step)}={r.Status}"
                    + (r.Detail.Length > 0 ? " · " + r.Detail : ""));
                _steps.Children.Insert(_steps.Children.Count - 1, Row(r));
            }, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Returning here skips the device report, the problem list and the spinner removal.
            host.Log.Info("check", "проверка отменена: окно закрыто");
            return;
        }
        // The finished check goes to the device reports without waiting.
        DeviceReports.For(host).CheckFinishedAsync(rec.Finish(results));
        // The spinner is removed only after a full run.
        _steps.Children.Remove(spinner);

        // Several steps can raise the same problem key; Distinct shows each one once.
        var problems = results.SelectMany(r => r.Problems).Distinct().ToList();
        _problems.Children.Add(Kit.Label(PhoneStrings.ChkProblemsTitle, 12));
        if (problems.Count == 0)
        {
            _problems.Children.Add(Kit.Caption(PhoneStrings.ChkNoProblems));
        }
        foreach (var key in problems)
        {
            // Keys with no known entry get no title or fix in the dialog, but they still appear in
            // the log line below.
            if (PhoneCheckProblem.Of(key) is not
                { } entry)
            {
                continue;
            }
            _problems.Children.Add(Kit.Text(PhoneStrings.Table.Get(entry.TitleKey), "Garvora.Text.Section", 6));
            _problems.Children.Add(Kit.Caption(PhoneStrings.Table.Get(entry.FixKey)));
        }
        // Logs one line such as "a=Ok b=Error · key1,key2".
        host.Log.Info("check", string.Join(" ", results.Select(r => $"{PhoneCheckSteps.Id(r.Step)}={r.Status}"))
            + (problems.Count > 0 ? " · " + string.Join(",", problems) : ""));
        // Вердикты с пояснением — в лог, чтобы по ним можно было разобрать отчёт.
        var notes = results.Where(r => r.Status is not (CheckStatus.Ok or CheckStatus.Skipped)
            && r.Detail.Length > 0).ToList();
        // Only steps that are neither Ok nor Skipped and carry a detail get logged here.
        if (notes.Count > 0)
        {
            host.Log.Info("check", "подробности: " + string.Join("; ",
                notes.Select(r => $"{PhoneCheckSteps.Id(r.Step)}: {r.Detail}")));
        }
    }

    /// <summary>One step's row: its mark, its label and its text.</summary>
    private static Control Row(CheckResult r)
    {
        // Any status other than the three named ones, Skipped included, gets a dash and gray.
        var mark = r.Status switch
        {
            CheckStatus.Ok => "✓", CheckStatus.Warning => "⚠", CheckStatus.Error => "✕", _ => "–"
        };
        // Rendered texts are joined with the step's own separator; a step without texts shows its
        // raw detail.
        var mainText = r.Texts.Count > 0
            ? string.Join(r.Separator, r.Texts.Select(x => x.Render(PhoneStrings.Table.Get)))
            : r.Detail;
        // The step's own hint for the fix goes under its text.
        if (r.Hint is { } fix)
        {
            mainText += "\n" + fix.Render(PhoneStrings.Table.Get);
        }
        var grid = Kit.Row(new TextBlock
        {
            Text = mark,
            Width = 24,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (r.Status switch
            {
                CheckStatus.Ok => Kit.Green,
                CheckStatus.Warning => Kit.Amber,
                CheckStatus.Error => Kit.Red,
                _ => Kit.Gray
            })
        }, PhoneStrings.Table.Get(r.LabelKey), mainText);
        // The test id is "check." followed by the step's id.
        return grid.TestId("check." + PhoneCheckSteps.Id(r.Step));
    }

    /// <summary>
    /// One client with a 6-second timeout, shared by the captive-portal and server-date probes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
}
