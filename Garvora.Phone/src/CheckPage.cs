/*
 * Runs one device capability check and shows its progress, problems and summary. Render lays out
 * the screen's blocks and then calls RenderState, which redraws the summary and the run button
 * from three flags: `_running`, `_results` and `_started`. RunAsync streams each step result into
 * the step list above a spinner and into `_reportLines`. When the run ends, it fills the problem
 * list, logs and reports the results, and stores them for RenderState. Share and the support
 * button both read the same `_reportLines`. Closing the page cancels a run in progress.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Check;
using Garvora.Phone.Diag;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// Проверка возможностей: шаги одного прогона, найденные проблемы и отчёт для копирования.
/// </summary>
public sealed class CheckPage(PhoneShell shell, bool autoStart = false) : PhonePage(shell, PhoneScreen.Check, "check_screen")
{
    /// <summary>
    /// Null until a run completes. RunAsync clears it again at the start of each run, so during a
    /// run it is always null.
    /// </summary>
    private IReadOnlyList<CheckResult>? _results;
    private bool _running;
    /// <summary>
    /// Set by the first run and never reset. This stops autoStart from firing twice and keeps the
    /// "pending" summary visible while a run is in progress.
    /// </summary>
    private bool _started;
    private CancellationTokenSource? _cts;
    private readonly ContentControl _summary = new();
    private readonly ContentControl _run = new();
    private readonly StackPanel _problems = new();
    private readonly StackPanel _steps = new();
    /// <summary>
    /// One "[check] id=status · detail" line per step of the latest run. It is cleared when a new
    /// run starts.
    /// </summary>
    private readonly List<string> _reportLines = [];

    public override Action? HeaderAction(PhoneScreenAction a) => a.Action == "share" ? Share : null;
    /// <summary>
    /// Cancelling makes the runner throw OperationCanceledException, which RunAsync catches and
    /// logs.
    /// </summary>
    protected override void OnClosed() { base.OnClosed(); _cts?.Cancel(); }

    protected override void Render()
    {
        Body.Children.Clear();
        Body.Children.Add(Kit.Caption(PhoneStrings.ChkIntro, 0));
        foreach (var b in PhoneScreens.Blocks(Screen))
        {
            var v = Block(b);
            if (v is null) continue;
            v.Margin = new(0, 12, 0, 0);
            Body.Children.Add(v);
        }
        // The lambda copies the lines when it is invoked, so the button gets whatever the latest
        // run has produced by then.
        Body.Children.Add(new SupportButton(Shell, "channel_test", () => [.. _reportLines]));
        RenderState();   // итог/прогон/проблемы зависят от состояния, а не только от режима
        // The returned task is not awaited, so the page finishes rendering while the run
        // continues.
        if (autoStart && !_started) RunAsync();          // стартует ЕДИНОЖДЫ
    }

    /// <summary>
    /// Unknown test ids map to null, and Render skips those blocks.
    /// </summary>
    private Control? Block(PhoneScreenItem b) => b.TestId switch
    {
        "check_summary" => _summary,
        "check_run" => _run,
        "check.problems" => _problems,
        "check_step" => _steps,
        "global.deviceReport" => new DeviceReportSection(Shell),
        _ => null,
    };

    private void RenderState()
    {
        string? text; IBrush? tint;
        // Errors take precedence over warnings. For example, 2 errors and 3 warnings give the red
        // "fail(2)" text, while 0 errors and 3 warnings give amber "warn(3)".
        if (!_running && _results is not null)
        {
            var bad = _results.Count(r => r.Status == CheckStatus.Error);
            if (bad > 0) { text = PhoneStrings.DiagCheckSummaryFail(bad); tint = Kit.Red; }
            else
            {
                var warn = _results.Count(r => r.Status == CheckStatus.Warning);
                text = warn > 0 ? PhoneStrings.DiagCheckSummaryWarn(warn) : PhoneStrings.DiagCheckSummaryOk;
                tint = warn > 0 ? Kit.Amber : Kit.Green;
            }
        }
        else { text = _started ? PhoneStrings.DiagCheckSummaryPending : null; tint = Kit.Gray; }

        if (text is null) _summary.Content = null;
        else
        {
            var label = Kit.Text(text, "Garvora.Text.Section", 0);
            label.Foreground = tint;
            _summary.Content = Kit.Card(label, 0).TestId("check_summary");
        }

        var run = Kit.Button(_running ? PhoneStrings.DiagCheckRunning : _results is null ? PhoneStrings.DiagCheckStart : PhoneStrings.DiagCheckAgain,
            _results is null, "check_run", () => RunAsync());
        run.IsEnabled = !_running;
        run.HorizontalAlignment = HorizontalAlignment.Left;
        _run.Content = run;
    }

    private async Task RunAsync()
    {
        // A second click during a run does nothing.
        if (_running) return;                                // прогон уже идёт
        _running = _started = true; _results = null; _reportLines.Clear();
        _steps.Children.Clear(); _problems.Children.Clear();
        RenderState();

        var host = Host;
        var recorder = new PhoneCheckRecorder(PhoneCheckMode.Call, null, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Действующей линии нет — проба без регистрации и без звука (не заглушка, а честный пропуск).
        var account = host.Connector.Account?.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly);

        // Спиннер стоит последней строкой: шаги вставляются перед ним.
        var spinner = new LoadingBox();
        _steps.Children.Add(spinner);
        _cts?.Dispose();
        _cts = new();
        IReadOnlyList<CheckResult> results;
        try
        {
            // Each result is inserted at Count − 1, which is just above the spinner. With only the
            // spinner present, Count is 1, so the first step goes in at index 0.
            results = await new PhoneCheckRunner(CheckView.Probes(host)).RunAsync(PhoneCheckMode.Call, account, r =>
            {
                recorder.Step(r);
                _reportLines.Add($"[check] {PhoneCheckSteps.Id(r.Step)}={r.Status}" + (r.Detail.Length > 0 ? " · " + r.Detail : ""));
                _steps.Children.Insert(_steps.Children.Count - 1, Row(r));
            }, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            host.Log.Info("check", "проверка отменена: страница закрыта");
            _running = false;
            return;
        }
        // The finished report is sent without waiting for it.
        _ = DeviceReports.For(host).CheckFinishedAsync(recorder.Finish(results));
        _steps.Children.Remove(spinner);

        // The same problem raised by several steps is shown only once.
        var distinct = results.SelectMany(r => r.Problems).Distinct().ToList();
        _problems.Children.Add(Kit.Label(PhoneStrings.ChkProblemsTitle, 0));
        if (distinct.Count == 0) _problems.Children.Add(Kit.Caption(PhoneStrings.ChkNoProblems, 0));
        foreach (var p in distinct)
        {
            var meta = PhoneCheckProblem.Of(p);
            // Problems without metadata are logged but not displayed.
            if (meta is null) continue;
            _problems.Children.Add(Kit.Text(PhoneStrings.Table.Get(meta.TitleKey), "Garvora.Text.Section", 6));
            _problems.Children.Add(Kit.Caption(PhoneStrings.Table.Get(meta.FixKey), 0));
        }

        host.Log.Info("check", string.Join(" ", results.Select(r => $"{PhoneCheckSteps.Id(r.Step)}={r.Status}")) +
            (distinct.Count > 0 ? " · " + string.Join(",", distinct) : ""));
        // Подробности строк — в журнал.
        var failed = results.Where(r => r.Status is not CheckStatus.Ok and not CheckStatus.Skipped && r.Detail.Length > 0).ToList();
        if (failed.Count > 0)
            host.Log.Info("check", "подробности: " + string.Join("; ", failed.Select(r => PhoneCheckSteps.Id(r.Step) + ": " + r.Detail)));

        _results = results;
        _running = false;
        RenderState();
    }

    private static Control Row(CheckResult r)
    {
        // Skipped and any other status show a gray dash.
        var (mark, tint) = r.Status switch
        {
            CheckStatus.Ok => ("✓", Kit.Green),
            CheckStatus.Warning => ("⚠", Kit.Amber),
            CheckStatus.Error => ("✕", Kit.Red),
            _ => ("–", (IBrush)Kit.Gray),
        };
        var icon = new TextBlock
        {
            Text = mark,
            Width = 24,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = tint,
        };
        // Localized texts, when present, replace the raw Detail.
        var detail = r.Texts.Count > 0
            ? string.Join(r.Separator, r.Texts.Select(x => x.Render(PhoneStrings.Table.Get)))
            : r.Detail;
        // Подсказка дописывается к подробностям отдельной строкой, а не заменяет их.
        if (r.Hint is { } hint) detail += "\n" + hint.Render(PhoneStrings.Table.Get);
        return Kit.Row(icon, PhoneStrings.Table.Get(r.LabelKey), detail).TestId("check." + PhoneCheckSteps.Id(r.Step));
    }

    private void Share()
    {
        try
        {
            // Before any run `_reportLines` is empty, so only the title and the version/OS line
            // are copied.
            var old = string.Join(Environment.NewLine, new[] { PhoneStrings.ChkTitle, "Garvora Phone " + Program.Version + " · " + DeviceReports.OsLabel }.Concat(_reportLines));
            Compat.Clipboard.SetText(old);
            GarvoraToasts.Show(this, PhoneStrings.WinReportCopied);
        }
        catch (System.Runtime.InteropServices.COMException e) { Host.Log.Warn("check", "буфер обмена занят: " + e.Message); }
    }
}
