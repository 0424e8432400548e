/*
 * Drives the PBX diagnostics screen and holds two helpers that other sections use. PmDiagSection
 * keeps one PmDiagState, replaces it with `with` copies, and after each change calls Render, which
 * feeds the list pane and, once loaded, the chosen card pane (chain, server or audit) to the host.
 * Each async read (status, self-test, server data, audit pages) captures a generation counter
 * first and drops its answer if Page or Wipe bumped the counter meanwhile. A busy set blocks
 * duplicate runs and is shared with the state. PmHoldButton acts only after a full press-and-hold
 * polled by a timer, and PmSectionLoad packages the same generation-guarded load for other
 * sections.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using static Garvora.Phone.Compat.WpfCompat;
using ThicknessThickness = Avalonia.Thickness;
using HorizontalAlignmentHorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using MessageBoxMessageBox = Garvora.Phone.Compat.MessageBox;
using MessageBoxButtonMessageBoxButton = Garvora.Phone.Compat.MessageBoxButton;
using MessageBoxImageMessageBoxImage = Garvora.Phone.Compat.MessageBoxImage;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>الفحص/الحالة/السجل: بدء فحص ذاتي، حالة الخادم وإحصاءاته وأخطاؤه، وسجل التدقيق.</summary>
internal sealed class PmDiagSection
{
    private readonly PbxHub _hub;
    private readonly Func<PhoneSsContext?> _ctx;
    private readonly Func<PbxOverview?> _overview;
    private readonly PmDiagHost _host;
    private readonly DiagScreenPane _list;
    private readonly DiagChainScreenPane _chain;
    private readonly DiagServerScreenPane _server;
    private readonly DiagAuditScreenPane _audit;
    /// <summary>
    /// Keys of the operations now in flight ("run", "server", "audit"); the same set object goes
    /// into the initial state and rides along in every with-copy, so panes read it directly, while
    /// Page and Wipe clear it.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);
    /// <summary>
    /// Current screen state, swapped for a new copy on each change rather than edited field by
    /// field.
    /// </summary>
    private PmDiagState _s;
    private PmDeskPage? _page;
    /// <summary>
    /// The card control last handed to the host; Render compares against it so an unchanged card is
    /// not pushed again.
    /// </summary>
    private Control? _shown;
    /// <summary>
    /// Page generation, bumped by Page and Wipe; an async call started under an older value
    /// discards its result and skips rendering.
    /// </summary>
    private int _gen;

    public PmDiagSection(PbxHub hub, Func<PhoneSsContext?> ctx, Func<PbxOverview?> overview,
        PmDiagHost host)
    {
        _hub = hub;
        _ctx = ctx;
        _overview = overview;
        _host = host;
        // Starts in Loading with no trunks, no card and no data; the busy set is passed by
        // reference, not copied.
        _s = new PmDiagState(PbxHubLoad.Loading, null, null, null, [], null, PmDiagCard.None, null, null,
            null, null, null, false, null, null, false, null, _busy, DateTimeOffset.UtcNow);
        // Callbacks the panes invoke; the async ones discard their task because each task renders
        // its own outcome.
        var a = new PmDiagActions(
            Show: Show,
            RunChain: () => _ = RunAsync(),
            Fix: Fix,
            Open: host.Open,
            OpenRouteCheck: () => host.Open(new PbxOpen(PbxTarget.RouteCheck, null, null)),
            ThisPhone: host.ThisPhone,
            WebLogs: () => host.OpenAdmin("/telephony"),
            AuditFilter: g => { _s = _s with { AuditGroup = g }; Render(); },
            AuditMore: () => _ = AuditAsync(_s.Audit is not null),
            ReloadServer: () => _ = ServerAsync(),
            Why: key => host.Why(key),
            Retry: () => _ = LoadAsync(),
            SupportLines: () => PbxDiag.SupportLines(_s.Run));
        // The list pane's support slot gets a SupportButton when the hub has a shell, otherwise an
        // empty Border.
        _list = new DiagScreenPane(a, () => hub.Shell is { } shell
            ? new SupportButton(shell, "pbx-manage-diag", a.SupportLines)
            : new Border());
        _chain = new DiagChainScreenPane(a);
        _server = new DiagServerScreenPane(a);
        _audit = new DiagAuditScreenPane(a);
    }

    public PmDeskPage Page(PbxTarget target = PbxTarget.DiagIndex)
    {
        // Invalidates any read still running for the previous page.
        ++_gen;
        // Forgets in-flight markers from the previous page so the new page does not start out
        // blocked as busy.
        _busy.Clear();
        // Only DiagServer opens on the server card; every other target, including DiagIndex and
        // DiagSelftest, starts on the chain card.
        var card = target == PbxTarget.DiagServer ? PmDiagCard.Server : PmDiagCard.Chain;
        _s = _s with
        {
            Card = card,
            Run = Scope() is { } one ? PbxDiag.LastRun(one) : null,
            RunError = null,
            ServerStatus = null,
            ServerStats = null,
            Logs = null,
            ServerFailed = false,
            Audit = null,
            AuditNext = null,
            AuditFailed = false,
            AuditGroup = null,
        };
        // Reset so the next Render hands the card to the host even if it is the same control as
        // last time.
        _shown = null;
        _page = new PmDeskPage(SsText.T("pmDiagTitle"), _list.Root);
        Render();
        // The follow-up runs only after a successful load: the server card fetches server data,
        // and a DiagSelftest target starts a run when the diag.selftest check is enabled.
        _ = LoadAsync(() =>
        {
            if (card == PmDiagCard.Server)
            {
                _ = ServerAsync();
            }
            else if (target == PbxTarget.DiagSelftest && _s.S("diag.selftest").IsEnabled)
            {
                _ = RunAsync();
            }
        });
        return _page;
    }

    public void OnBack(PmDeskPage page)
    {
        // Going back from this page itself ends its work, so late replies are dropped.
        if (ReferenceEquals(page, _page))
        {
            Wipe();
        }
        // Back from a page opened here (a fix, a trunk): read again what a write there changed.
        else if (ReferenceEquals(_host.Top()?.List, _list.Root))
        {
            _ = LoadAsync();
        }
    }

    public void Wipe()
    {
        // Drops pending replies and the card along with audit and log data, but keeps trunks and
        // the last run, so a later Page shows those rows while it reloads.
        ++_gen;
        _busy.Clear();
        _s = _s with { Card = PmDiagCard.None, Audit = null, AuditNext = null, Logs = null };
    }

    private PbxManageApi Api => _hub.Host.PbxManage;

    private PbxScope? Scope()
    {
        // No location means no scope, and each read below then returns without doing anything.
        if (_hub.LocationId is not { } location)
        {
            return null;
        }

        return PbxHubModel.Scope(_hub.OwnerId, location, _hub.Host.Sub);
    }

    private async Task LoadAsync(Action? then = null)
    {
        if (Scope() is not { } scope)
        {
            return;
        }

        var gen = _gen;
        // Only the first load (no trunks yet) shows the loading state; a reload keeps the current
        // rows on screen until the new ones arrive.
        if (_s.Trunks is null)
        {
            Set(_s with { Load = PbxHubLoad.Loading });
        }

        try
        {
            // Health is started before the status await so both requests run at once; apart from
            // revoked rights, a health failure comes back as null and the load still succeeds.
            var healthT = TryHealth(scope);
            var canon = await Api.StatusAsync(scope);
            var health = await healthT;
            // The page moved on while reading: keep nothing and render nothing.
            if (gen != _gen)
            {
                return;
            }

            _s = _s with
            {
                Load = PbxHubLoad.Loaded,
                Trunks = PbxTrunkCanon.Parse(canon.Raw),
                Ops = PbxStaffModel.Operators(canon.Raw),
                Health = health,
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (gen != _gen)
            {
                return;
            }

            // Maps the exception to a load state; trunks, operators and health are cleared so the
            // error view does not show stale rows.
            var failed = PbxHubModel.LoadOf(exception);
            _s = _s with { Load = failed, Trunks = null, Ops = [], Health = null };
            Render();
            if (failed == PbxHubLoad.AccessRevoked)
            {
                _host.Revoked();
            }

            return;
        }

        // Reached only on success for the current generation, so the follow-up never runs after a
        // failure.
        Render();
        then?.Invoke();
    }

    private async Task<IReadOnlyList<PbxDeviceHealth>?> TryHealth(PbxScope scope)
    {
        try
        {
            return await PbxStaffApi.DeviceHealthAsync(Api, scope);
        }
        catch (PbxManageException failed) when (failed.Action == PbxErrorAction.Revoked)
        {
            // Lost rights are rethrown so LoadAsync reports AccessRevoked and tells the host,
            // instead of quietly showing no health row.
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // صفُّ الصحة إشارة تجميلية: عطله لا يُسقط صفحة الإدارة كلها.
            return null;
        }
    }

    private async Task RunAsync()
    {
        // Does nothing without a scope or when the diag.selftest "run" check is off.
        if (Scope() is not { } scope || !_s.S("diag.selftest", "run").IsEnabled)
        {
            return;
        }

        var gen = _gen;
        _busy.Add("run");
        // Switches to the chain card at once so the busy state of the run is visible.
        Set(_s with { Card = PmDiagCard.Chain, RunError = null });
        try
        {
            var run = await PbxDiagApi.SelftestAsync(Api, scope);
            if (run is not null)
            {
                // The run is remembered for the scope before the generation check, so a run that
                // finishes after the page changed still shows up as the last run later.
                PbxDiag.Remember(scope, run);
            }

            if (gen != _gen)
            {
                return;
            }

            // A null reply keeps the previous run on screen and adds the generic error; for
            // example, a held run plus a null reply gives Run unchanged and RunError
            // "pmErrGeneric".
            _s = _s with { Run = run ?? _s.Run, RunError = run is null ? "pmErrGeneric" : null };
        }
        catch (PbxManageException failed)
        {
            if (gen != _gen)
            {
                return;
            }

            // The exception's own message key is shown as the run error.
            _s = _s with { RunError = failed.Key };
            if (failed.Action == PbxErrorAction.Revoked)
            {
                _host.Revoked();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (gen != _gen)
            {
                return;
            }

            _s = _s with { RunError = "pmErrGeneric" };
        }
        finally
        {
            _busy.Remove("run");
        }

        if (gen == _gen)
        {
            Render();
        }
    }

    private async Task ServerAsync()
    {
        // Skips when server reads are off or already in flight, so repeated Show calls do not
        // stack requests.
        if (Scope() is not { } scope || !_s.S("diag.server").IsEnabled
            || _busy.Contains("server"))
        {
            return;
        }

        var gen = _gen;
        _busy.Add("server");
        Set(_s with { ServerFailed = false });
        // All three reads start before any await so they run together; each turns its own failure
        // into null, except revoked rights, which surface at the await that meets them.
        var statusT = Try(() => PbxDiagApi.VmStatusAsync(Api, scope));
        var statsT = Try(() => PbxDiagApi.VmStatsAsync(Api, scope));
        var logsT = TryLogs(scope);
        try
        {
            var status = await statusT;
            var stats = await statsT;
            var logs = await logsT;
            if (gen != _gen)
            {
                return;
            }

            _s = _s with
            {
                ServerStatus = status,
                ServerStats = stats,
                Logs = logs,
                ServerFailed = status is null && stats is null,
                Now = DateTimeOffset.UtcNow,
            };
        }
        catch (PbxManageException failed) when (failed.Action == PbxErrorAction.Revoked)
        {
            if (gen != _gen)
            {
                return;
            }

            _s = _s with { ServerFailed = true };
            _host.Revoked();
        }
        finally
        {
            _busy.Remove("server");
        }

        if (gen == _gen)
        {
            Render();
        }
    }

    /// <summary>
    /// Turns any failure except revoked rights and cancellation into null, so one broken server
    /// read does not hide the others.
    /// </summary>
    private static async Task<JsonElement?> Try(Func<Task<JsonElement>> call)
    {
        try
        {
            return await call();
        }
        catch (PbxManageException failed) when (failed.Action == PbxErrorAction.Revoked)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<IReadOnlyList<PbxDiagLogLine>?> TryLogs(PbxScope scope)
    {
        try
        {
            // Error lines are asked for relative to the current UTC time.
            return await PbxDiagApi.ErrorsHourAsync(Api, scope, DateTimeOffset.UtcNow);
        }
        catch (PbxManageException failed) when (failed.Action == PbxErrorAction.Revoked)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return null;
        }
    }

    private async Task AuditAsync(bool more)
    {
        // Skips while an audit page is loading, and skips a "more" request when no next cursor is
        // held.
        if (Scope() is not { } scope || _busy.Contains("audit")
            || (more && _s.AuditNext is null))
        {
            return;
        }

        var gen = _gen;
        _busy.Add("audit");
        Set(_s with { AuditFailed = false });
        try
        {
            // The cursor is sent only for "more"; a first load passes null and starts from the
            // beginning.
            var page = await PbxDiagApi.AuditAsync(Api, scope, more ? _s.AuditNext : null);
            if (gen != _gen)
            {
                return;
            }

            if (page is null)
            {
                _s = _s with { AuditFailed = true };
            }
            else
            {
                _s = _s with
                {
                    Audit = more && _s.Audit is { } kept ? [.. kept, .. page.Rows] : page.Rows,
                    AuditNext = page.Next,
                    Now = DateTimeOffset.UtcNow,
                };
            }
        }
        catch (PbxManageException failed)
        {
            if (gen != _gen)
            {
                return;
            }

            _s = _s with { AuditFailed = true };
            if (failed.Action == PbxErrorAction.Revoked)
            {
                _host.Revoked();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (gen != _gen)
            {
                return;
            }

            _s = _s with { AuditFailed = true };
        }
        finally
        {
            _busy.Remove("audit");
        }

        if (gen == _gen)
        {
            Render();
        }
    }

    /// <summary>
    /// Every state change that should be seen immediately goes through here so state and screen
    /// stay in step.
    /// </summary>
    private void Set(PmDiagState s)
    {
        _s = s;
        Render();
    }

    private void Show(PmDiagCard card)
    {
        _s = _s with { Card = card };
        Render();
        // Opening the server card fetches only when neither status nor stats are held and server
        // diagnostics are enabled; opening the audit card fetches the first page only when no rows
        // are held.
        if (card == PmDiagCard.Server && _s.ServerStatus is null && _s.ServerStats is null
            && _s.S("diag.server").IsEnabled)
        {
            _ = ServerAsync();
        }

        if (card == PmDiagCard.Audit && _s.Audit is null)
        {
            _ = AuditAsync(false);
        }
    }

    private void Fix(PbxDiagFix fix)
    {
        // The problem trunk from the current rows lets Go point a fix at a specific trunk; an
        // outcome not matched below does nothing.
        var problem = PbxDiag.ProblemTrunkId(_s.TrunkRows);
        switch (PbxDiag.Go(fix, _s.S, problem))
        {
            case PbxDiagGo.Open open:
                _host.Open(open.To);
                break;
            case PbxDiagGo.Server:
                Show(PmDiagCard.Server);
                break;
            case PbxDiagGo.Browser browser:
                _host.OpenAdmin(browser.Path);
                break;
            case PbxDiagGo.Why why:
                _host.Why(why.Key);
                break;
        }
    }

    private void Render()
    {
        // Context, overview and clock are refreshed on every render so panes never draw with stale
        // values.
        _s = _s with { Ctx = _ctx(), Overview = _overview(), Now = DateTimeOffset.UtcNow };
        _list.Render(_s);
        Control? next = null;
        // Cards appear only once loaded; while loading or failed, next stays null and any card is
        // taken down.
        if (_s.Load == PbxHubLoad.Loaded)
        {
            switch (_s.Card)
            {
                case PmDiagCard.Chain:
                    _chain.Render(_s);
                    next = _chain.Root;
                    break;
                case PmDiagCard.Server:
                    _server.Render(_s);
                    next = _server.Root;
                    break;
                case PmDiagCard.Audit:
                    _audit.Render(_s);
                    next = _audit.Root;
                    break;
            }
        }

        // Hands the card over only if it changed and this section's list is the top page;
        // rendering while a fix page is on top leaves _shown alone, so a later render still shows
        // the card.
        if (ReferenceEquals(next, _shown) || _host.Top() is not { } top || !ReferenceEquals(top.List, _list.Root))
        {
            return;
        }

        _shown = next;
        _host.ShowCard(next);
    }
}

/// <summary>زر ضغط-مطول: لا يُحسب الإفلات المبكر تأكيداً، ويُنفَّذ الإجراء عند اكتمال الضغط فقط.</summary>
internal sealed class PmHoldButton : StackPanel
{
    private readonly Button _button;
    private readonly ProgressBar _bar;
    private readonly TextBlock _hint;
    private readonly DispatcherTimer _timer;
    private readonly PbxHoldGesture _gesture;

    public PmHoldButton(string label, string testId, Action confirmed)
    {
        // Range 0 to 1 matches the gesture's progress value, which is copied straight into Value.
        _bar = new ProgressBar { Height = 3, Minimum = 0, Maximum = 1, Value = 0, Margin = new ThicknessThickness(0, 2, 0, 0) };
        // Polled every 40 ms; the hold is judged from timestamps and the pressed state, not from
        // click events.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _gesture = new PbxHoldGesture();
        // The button's own click action is empty, so a plain click can never confirm.
        _button = Kit.Button(label, false, testId, () => { });
        _button.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        AutomationProperties.SetHelpText(_button, SsText.T("pmHoldToConfirm"));
        _button.ToolTip = SsText.T("pmHoldToConfirm");
        _hint = Kit.Caption(SsText.T("pmHoldToConfirm")).TestId($"{testId}_hint");
        _hint.Visibility = Visibility.Collapsed;
        _bar.Visibility = Visibility.Collapsed;
        Margin = new ThicknessThickness(0, 6, 8, 0);
        HorizontalAlignment = HorizontalAlignmentHorizontalAlignment.Left;
        Children.Add(_button);
        Children.Add(_bar);
        Children.Add(_hint);
        _button.Click += (_, _) =>
        {
            // A click that ends before the hold is full only shows the hint.
            if (_gesture.Progress < 1)
            {
                _hint.Visibility = Visibility.Visible;
            }
        };
        _timer.Tick += (_, _) =>
        {
            // Each tick passes the time and pressed state to the gesture, which answers true once
            // the hold completes.
            var full = _gesture.Tick(DateTimeOffset.UtcNow, _button.IsPressed);
            _bar.Visibility = _gesture.Progress > 0 ? Visibility.Visible : Visibility.Collapsed;
            _bar.Value = _gesture.Progress;
            // Letting go too soon shows the hint so the user learns to hold.
            if (_gesture.ReleasedEarly)
            {
                _hint.Visibility = Visibility.Visible;
            }

            if (full)
            {
                _hint.Visibility = Visibility.Collapsed;
                confirmed();
            }
        };
        // The timer runs only while the control is loaded, so no ticks fire for a button that is
        // off screen.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    public Button Button => _button;
}

/// <summary>
/// The load routine the staff, trunk, route and rules sections share: a read whose answer is kept only
/// while the page that asked for it is still the one shown (its generation), a failure taken as the page
/// shows it (lost rights also tell the window), then the page drawn and, once loaded, the follow-up.
/// </summary>
internal static class PmSectionLoad
{
    /// <param name="generation">The section's page generation now; a change while reading drops the answer.</param>
    /// <param name="read">Reads, and answers how the reply is taken into the section.</param>
    /// <param name="load">Records the page's load state.</param>
    public static async Task RunAsync(Func<int> generation, Func<Task<Action>> read, Action<PbxHubLoad> load,
        Action revoked, Action render, Action? then)
    {
        // Captured before the read so a page change during it can be detected afterwards.
        var gen = generation();
        // Stays Loaded unless the read throws.
        var state = PbxHubLoad.Loaded;
        try
        {
            // read returns an apply step, so the reply changes the section only after the
            // generation check; if the page moved on, the step never runs and nothing is drawn.
            var take = await read();
            if (gen != generation()) return;
            take();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen != generation()) return;
            state = PbxHubModel.LoadOf(e);
        }
        // The load state is recorded before revoked and render run, so both see it; the follow-up
        // runs only when loaded.
        load(state);
        if (state == PbxHubLoad.AccessRevoked) revoked();
        render();
        if (state == PbxHubLoad.Loaded) then?.Invoke();
    }
}
