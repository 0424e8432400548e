/*
 * Keeps one hub per PhoneShell that watches the call engine and the shell's data. It stamps when
 * calls end, decides which ended calls get a missed-call banner and schedules call-log refreshes.
 * Start subscribes and loads owner and terminology context, while Stop unsubscribes and clears
 * banners. OnEngine stamps newly ended calls and passes calls that were seen live to WatchMissed,
 * which waits on the ring board before Notify. OnData and OnEngine both re-plan the single _follow
 * timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Handoff;
using Garvora.Phone.Platform;
using Garvora.Phone.Ring;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Phone.Ui;

public sealed class CallsHub {
    /// <summary>
    /// Because the keys are weak, a hub lives only while its shell is reachable, and GetValue
    /// creates it at most once per shell.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, CallsHub> All = new();

    private readonly PhoneShell _shell;
    private readonly MissedCallNotice _notice;
    /// <summary>
    /// Maps a call id to the Unix-millisecond time this hub first saw the call in Recent; Locals
    /// falls back to the start time when a call has no stamp.
    /// </summary>
    private readonly Dictionary<string, long> _endedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds ids seen in engine.Calls; an ended call is watched for a banner only if its id is
    /// removed from here.
    /// </summary>
    private readonly HashSet<string> _active = new(StringComparer.Ordinal);
    private readonly DispatcherTimer _follow = new();
    private PhonePbxLogPage? _log;
    private bool _started;

    public const string MissedSource = "missed";

    private CallsHub(PhoneShell shell) {
        _shell = shell;
        _notice = new MissedCallNotice(shell.Host.Log);
        _follow.Tick += (_, _) => {
            _follow.Stop();
            _ = _shell.Data.RefreshLogAsync();
        };
    }

    public static CallsHub Of(PhoneShell shell) => All.GetValue(shell, static s => new CallsHub(s));

    public PhoneShell Shell => _shell;
    public event Action? Changed;
    public long? LogFetchedAt { get; private set; }
    public bool IsOwner { get; private set; }
    public string? TermsKey { get; private set; }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// A lookup that returns the key itself is treated as a missing string and reported as null.
    /// </summary>
    public static PhoneTexts Texts => new(key => {
        var v = PhoneStrings.Table.Get(key);
        return v == key ? null : v;
    }, GarvoraLanguage.Current);
    public PbxWords Words => new(Texts);
    public string Guest => VerticalTerms.Guest(TermsKey, Texts);

    // 我名下的全部分机
    public IReadOnlySet<string> MyExtensions {
        get {
            // A new set is built on each read, skipping null or empty extensions; if the data and
            // account extensions are equal, they count once.
            var x = new HashSet<string>(StringComparer.Ordinal);
            var own = _shell.Data.Extension?.Extension;
            if (own is { Length: > 0 }) x.Add(own);
            var cur = _shell.Host.Connector.Account?.Extension;
            if (cur is { Length: > 0 }) x.Add(cur);
            return x;
        }
    }

    public IReadOnlyList<LocalCall> Locals =>
        _shell.Host.Engine?.Recent
            .Select(c => LocalCall.Of(c, _endedAt.TryGetValue(c.Id, out var t) ? t : c.StartedAt.ToUnixTimeMilliseconds()))
            .ToList() ?? [];

    public void Start() {
        if (_started || _shell.Host.Engine is not { } engine) return;
        _started = true;
        // Calls already in Recent get their start time, so OnEngine later skips them and raises no
        // banner for them.
        foreach (var c in engine.Recent) _endedAt[c.Id] = c.StartedAt.ToUnixTimeMilliseconds();
        engine.Changed += OnEngine;
        _shell.Data.Changed += OnData;
        _ = LoadContextAsync();
    }

    /// <summary>The shell left the window: it stops following calls and data, and its notices go with it.</summary>
    public void Stop() {
        if (!_started || _shell.Host.Engine is not { } engine) return;
        _started = false;
        engine.Changed -= OnEngine;
        _shell.Data.Changed -= OnData;
        _follow.Stop();
        _notice.RemoveAll();
    }

    // 进通话记录列表就清我的未接来电横幅
    public void OnCallsShown() => _notice.RemoveAll();

    // 记录页打开时，数据过期才重拉
    public void RefreshIfStale() {
        if (CallLogRefresh.Stale(LogFetchedAt, Now)) _ = _shell.Data.RefreshLogAsync();
    }

    // 读不到主管信息按非主管处理，读不到门店档案时术语用默认
    private async Task LoadContextAsync() {
        try {
            IsOwner = (await _shell.Host.Api.StaffMeAsync()).IsOwner;
        }
        catch (PhoneApiException) { IsOwner = false; }
        // With no account, TermsKey keeps its value; any failure other than out-of-memory sets it
        // to null. Changed fires once after both lookups.
        if (_shell.Host.Connector.Account is { } account) {
            try {
                var txt = await _shell.Host.Auth.Storage.DownloadTextAsync(
                    _shell.Host.Auth.Sessions.Brand.DataBucket,
                    $"users/{account.OwnerId}/locations/{account.LocationId}/profile.location.json");
                TermsKey = VerticalTerms.KeyOfProfile(txt);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { TermsKey = null; }
        }
        Changed?.Invoke();
    }

    private void OnData() {
        // Only a new log object counts as a fresh fetch, so LogFetchedAt moves only when the
        // reference differs.
        if (!ReferenceEquals(_shell.Data.Log, _log)) {
            _log = _shell.Data.Log;
            LogFetchedAt = Now;
        }
        PlanFollow();
    }

    // 跟腿兜底轮询
    private void PlanFollow() {
        // Stopping first leaves at most one pending refresh, and because the tick handler stops
        // the timer too, each plan fires once.
        _follow.Stop();
        if (_shell.Data.Log is not { } log) return;
        var w = CallLogRefresh.Waiting(Locals, log.Items, LogFetchedAt, Now);
        if (CallLogRefresh.NextFollowInMs(w, LogFetchedAt, Now) is not { } ms) return;
        // Short waits are raised to 250 ms; for example, 40 ms becomes 250 ms.
        _follow.Interval = TimeSpan.FromMilliseconds(Math.Max(250, ms));
        _follow.Start();
    }

    private void OnEngine() {
        if (_shell.Host.Engine is not { } engine) return;
        var now = Now;
        var changed = false;
        foreach (var c in engine.Calls) {
            if (c.Outgoing || c.IsTalking) _notice.Remove(c.Number);
            _active.Add(c.Id);
        }
        foreach (var c in engine.Recent) {
            if (_endedAt.ContainsKey(c.Id)) continue;
            _endedAt[c.Id] = now;
            changed = true;
            // A ringing call is added to _active and later shows up in Recent, where it is stamped
            // now and watched if MissedCallRules accepts it. A call never seen live is stamped but
            // not watched.
            if (_active.Remove(c.Id) && MissedCallRules.Candidate(c, SsText.T)) WatchMissed(c);
        }
        if (changed) {
            Changed?.Invoke();
            PlanFollow();
        }
    }

    // 响铃熔断不代表没接到、无记录终端不代表没接到
    private void WatchMissed(PhoneCallView c) {
        var number = MissedCallRules.Number(c);
        if (number is null) return;
        var hub = RingHub.Of(_shell);
        var watch = hub.Board.BeginOutcome(c.Id, c.RingKey, false, c.AnsweredElsewhere);
        if (watch is null) {
            Notify(number, c.Name, null, CallLine.Short(c.Line, c.LineNumber));
            return;
        }
        var wait = hub.AwaitAnswer();
        var done = false;
        // Check runs on every ring-hub change and every 250 ms. It settles once an outcome exists,
        // the watch is done, or 2500 ms have passed since watch.EndedAt.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        void Check() {
            var x = watch.Evaluate();
            if (x.Outcome is not null || x.Done || Now - watch.EndedAt >= 2500) Settle(x.Outcome);
        }
        void Settle(RingOutcome? outcome) {
            // The done flag lets Settle run only once, however many ticks or events arrive; it
            // stops the timer, unsubscribes and disposes the wait before notifying.
            if (done) return;
            done = true;
            timer.Stop();
            hub.Changed -= Check;
            wait.Dispose();
            Notify(number, c.Name, outcome, CallLine.Short(c.Line, c.LineNumber));
        }
        hub.Changed += Check;
        timer.Tick += (_, _) => Check();
        timer.Start();
        Check();
    }

    private void Notify(string number, string? name, RingOutcome? outcome, string? line = null) {
        if (!MissedCallRules.Confirmed(outcome)) return;
        // No banner while the calls list is on screen, nor from a shell that has left the window.
        if (_shell.IsCallsVisible || !_started) return;
        // A missing name is looked up in the shell data; the third argument tells the banner
        // whether the account has a location id.
        var contactName = name ?? _shell.Data.NameOf(number);
        _notice.Show(number, contactName, _shell.Host.Connector.Account?.LocationId is not null, line);
    }

    // 未接通知的动作
    public void OnNoticeAction(string number, string? name, string action) {
        // The banner is removed before acting. "remind" shows a toast only when Remind returns
        // one, "callback" confirms a call tagged MissedSource, and anything else opens the Calls
        // tab.
        _notice.Remove(number);
        switch (action) {
            case "remind":
                if (ContactsHub.Of(_shell).Reminders.Remind(number, name ?? number, ReminderWhy.MissedCall) is { } linked)
                    GarvoraToasts.Show(_shell, linked);
                break;
            case "callback":
                _shell.ConfirmCall(new CallRequest(number, CallOrigin.Missed, name, MissedSource));
                break;
            default:
                _shell.OpenTab(PhoneTab.Calls);
                break;
        }
    }
}
