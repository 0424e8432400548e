/*
 * Builds and maintains the call-log screen for one PhoneShell, and registers itself per shell so
 * that other code can reach it through Of. While the view is loaded it subscribes to the shell's
 * log data, the calls hub, home data and number-card names, and each of these events calls Render.
 * Render packs everything the list depends on into one composite key and rebuilds the chips and
 * the list only when that key changes or a caller forces it. RenderList merges this phone's local
 * calls with the loaded server page and groups them into attempt rows. It then applies the number,
 * search and kind filters and draws one card per row. While recent local calls exist, the view
 * also holds the PBX board and re-renders when the set of live call ids changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Home;
using Garvora.Phone.NumberCard;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.Ui.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Phone.Ui;

// The call log: filtered by scope (mine/location), by kind (all/missed/
// callbacks), searched and narrowed to one number, paged by load-more.
// Refreshes when the data, the hub, the callbacks or the number names change,
// and when the window comes back to the front.
public sealed class CallsView : UserControl, IScreenHeader
{
    /// <summary>
    /// Maps each shell to its view without keeping the shell alive. AddOrUpdate in the constructor
    /// replaces any earlier view for the same shell, so Of returns the most recently constructed
    /// one.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, CallsView> Views = new();

    private readonly PhoneShell _shell;
    private readonly CallsHub _hub;
    private readonly ContentControl _scope;
    private readonly SearchBox _search;
    private readonly DispatcherTimer _searchDebounce;
    private readonly ContentControl _filters;
    private readonly StackPanel _list;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Keys of attempt rows whose earlier attempts are expanded. The set is joined into the render
    /// key, so toggling one changes the key.
    /// </summary>
    private readonly HashSet<string> _openAttempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Captured on Loaded so that Unloaded can detach the same Activated handler. It stays null
    /// when no window is found, and then activation triggers no refresh.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// The kind filter. ShowCallbacks, ShowNumber and the filter chips set it, and it is part of
    /// the render key.
    /// </summary>
    private LogFilter _filter = LogFilter.All;
    /// <summary>
    /// The number the list is narrowed to, or null for the whole log. While it is set, the row menu
    /// leaves out its own "all calls with this number" item.
    /// </summary>
    private string? _number;

    // Call ids of this phone's own calls that the board still reports as live.
    private HashSet<string> _liveIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Non-null exactly while HoldLive has taken a board hold and subscribed to board.Changed.
    /// Disposing it releases the hold.
    /// </summary>
    private IDisposable? _liveHold;

    // The last thing the list was cut from; new data or a chip click re-cuts,
    // anything else leaves the widgets alone.
    private object? _rendered;

    public CallsView(PhoneShell shell)
    {
        _shell = shell;
        _hub = CallsHub.Of(shell);
        // Registers this instance as the shell's current view for the static Of lookup.
        Views.AddOrUpdate(shell, this);

        var header = new StackPanel { Margin = new Thickness(16, 0, 16, 4) };
        _scope = new ContentControl();

        _search = new SearchBox { Margin = new Thickness(0, 4, 0, 4) }.TestId("calllog_search_field");
        _search.Placeholder = PhoneStrings.LsrHint;
        // Each text change restarts a 350 ms timer, so a search goes out only after typing pauses.
        // Typing "123" quickly therefore sends one SearchAsync with "123" instead of three
        // searches.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // The timer stops itself on its first tick, so each pause sends exactly one search instead
        // of one every 350 ms.
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); _shell.Data.SearchAsync(_search.Text); };
        _search.PropertyChanged += (_, e) =>
        {
            if (e.Property != SearchBox.TextProperty) return;
            _searchDebounce.Stop();
            _searchDebounce.Start();
        };

        _filters = new ContentControl();
        header.Children.Add(_search);
        header.Children.Add(_scope);
        header.Children.Add(_filters);
        DockPanel.SetDock(header, Dock.Top);

        _list = new StackPanel();
        _scroll = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(16, 0, 16, 16), Child = _list },
        };
        // The header is docked to the top, and the scroll viewer, added last, takes the remaining
        // height.
        Content = new DockPanel { Children = { header, _scroll } };

        // Subscriptions live only between Loaded and Unloaded, so a view taken out of the tree
        // stops reacting to events that span the whole shell. The final render is forced so the
        // list is drawn even if the key equals the last one.
        Loaded += (_, _) =>
        {
            shell.Data.Changed += Render;
            _hub.Changed += Render;
            HomeData.For(shell).Changed += Render;
            NumberCardHub.Of(shell).NamesChanged += Render;
            _window = WpfCompat.GetWindow(this);
            if (_window != null) _window.Activated += OnActivated;
            Render(force: true);
        };
        Unloaded += (_, _) =>
        {
            // Mirrors the Loaded subscriptions one for one. It also releases the board hold, so no
            // live tracking outlives the view.
            shell.Data.Changed -= Render;
            _hub.Changed -= Render;
            HomeData.For(shell).Changed -= Render;
            NumberCardHub.Of(shell).NamesChanged -= Render;
            if (_window != null) _window.Activated -= OnActivated;
            HoldLive(false);
        };
    }

    /// <summary>
    /// Returns null when no view has been constructed for this shell.
    /// </summary>
    public static CallsView? Of(PhoneShell shell) => Views.TryGetValue(shell, out var v) ? v : null;
    public PhoneScreen Screen => PhoneScreen.Calls;

    /// <summary>
    /// Maps a header action name to a handler, and unknown names yield null. The "refresh" handler
    /// reloads the log with a null scope and reloads home data, and neither call is awaited.
    /// </summary>
    public Action? HeaderAction(PhoneScreenAction a) => a.Action switch
    {
        "search" => () => _search.Focus(),
        "add" => () => TaskForms.Open(_shell, new TaskPrefill()),
        "refresh" => () => { _shell.Data.RefreshLogAsync(null); HomeData.For(_shell).RefreshAsync(); },
        "settings" => _shell.OpenSettings,
        _ => null,
    };

    // The window came back to the front: the hub re-reads the log if it has
    // gone stale.
    private void OnActivated(object? sender, EventArgs e)
    {
        // Activation while the screen is hidden does nothing. Otherwise the hub is told the calls
        // are shown before it is asked to refresh if stale.
        if (!IsVisible) return;
        _hub.OnCallsShown();
        _hub.RefreshIfStale();
    }

    // Callbacks shortcut from Home.
    public void ShowCallbacks()
    {
        // The number narrowing is cleared so that callbacks are matched against the whole log.
        // Home data is reloaded because the callback list comes from there, and the render is
        // forced because the filter may already have been CallBack.
        _number = null;
        _filter = LogFilter.CallBack;
        HomeData.For(_shell).RefreshAsync();
        Render(force: true);
        WpfCompat.ScrollToTop(_scroll);
    }

    // This number's whole history.
    public void ShowNumber(string number)
    {
        // The server-side number filter is requested, and the list is drawn at once. Until the
        // filtered feed arrives, RenderList narrows the rows locally with LogFilters.ByNumber, and
        // the data's Changed event then re-renders.
        _number = number;
        _filter = LogFilter.All;
        _shell.Data.FilterNumberAsync(number);
        Render(force: true);
        WpfCompat.ScrollToTop(_scroll);
    }

    public void OpenDetail(LogItem item, bool focusRecording = false, bool stacked = false) =>
        CallsPages.Detail(_shell, item, focusRecording, stacked);

    public void OpenNumberCard(string number, string name, string? line, bool stacked = false) =>
        CallsPages.NumberCard(_shell, number, name, line, stacked);

    // ---- list -------------------------------------------------------------

    // Data changed; the same cut as last time tears nothing out.
    private void Render() => Render(false);

    private void Render(bool force)
    {
        var data = _shell.Data;
        // Strings are joined so that changes in content, such as a local call's duration or a
        // pending action's state, alter the key even when the collections are the same objects.
        // Tuple equality compares element by element, so every listed input takes part. The last
        // five inputs sit in an inner tuple.
        var key = (data.Log, string.Join(",", _hub.Locals.Select(l => l.Id + ":" + l.DurationSec)), data.LastError, data.Offline,
            _filter, _number, string.Join(",", _openAttempts), _hub.TermsKey,
            ContactsHub.Of(_shell).Mine.Count, _shell.View, NumberCardHub.Of(_shell).Names, data.LogNote,
            string.Join(",", data.Pending.Select(p => p.Id + p.State)), data.LogScope,
            HomeData.For(_shell).Callbacks, string.Join(",", _liveIds.Order(StringComparer.Ordinal)),
                (data.SearchText, data.Feed, data.LogOfflineFromMs, data.LogCloudFromCallId));
        // Runs before the key check, so the board hold follows the set of recent local calls even
        // when nothing is redrawn.
        HoldLive(IsLoaded && LiveCandidates().Count > 0);
        // An equal key with no force leaves the widgets untouched, which keeps focus and scroll as
        // they are.
        if (!force && Equals(key, _rendered)) return;
        _rendered = key;
        RenderChips();
        // The chips are rebuilt first, and then RenderList is run through FocusKeeper.Rebuild.
        FocusKeeper.Rebuild(_list, RenderList);
    }

    // Scope radios: one's own calls "mine", the whole place's "location".
    private void RenderChips()
    {
        // Any scope value other than "mine" or "location" leaves both scope chips unselected. A
        // scope chip reloads the log with its scope.
        var scope = _shell.Data.LogScope;
        var scopeChips = new[]
        {
            PhoneChips.Filter(PhoneStrings.ScopeMine, scope == "mine", "calllog_mine",
                "calls-scope", () => _shell.Data.RefreshLogAsync("mine")),
            PhoneChips.Filter(PhoneStrings.ScopeWholePlace, scope == "location", "calllog_location",
                "calls-scope", () => _shell.Data.RefreshLogAsync("location")),
        };
        // A kind chip is selected when its filter is current. Clicking it sets the filter, reloads
        // home data for CallBack, and forces a render.
        Control Chip(string label, LogFilter f, string id) => PhoneChips.Filter(label, _filter == f, id,
            "calls-filter", () =>
            {
                _filter = f;
                if (f == LogFilter.CallBack) HomeData.For(_shell).RefreshAsync();
                Render(force: true);
            });
        _scope.Content = PhoneChips.Row(scopeChips);
        // The CallBack chip carries the count of callbacks still open.
        var pendingCallbacks = HomeRules.OpenCallbackList(HomeData.For(_shell).Callbacks).Count;
        // If three callbacks are still open, the CallBack chip reads as its label, " · ", then 3.
        // With none open it shows the bare label.
        _filters.Content = PhoneChips.Row(new[]
        {
            Chip(PhoneStrings.FilterAll, LogFilter.All, "calllog_filter_all"),
            Chip(PhoneStrings.FilterMissed, LogFilter.Missed, "calllog_filter_missed"),
            Chip(pendingCallbacks > 0
                ? $"{PhoneStrings.FilterCallBack} · {pendingCallbacks}"
                : PhoneStrings.FilterCallBack, LogFilter.CallBack, "calllog_filter_call_back"),
        }, "calllog_filters");
    }

    // Builds the list itself - a rebuild is FocusKeeper's job, not this one's.
    private void RenderList()
    {
        // The list is rebuilt from nothing on every call, and the caller (see RenderList's header)
        // decides when that happens.
        _list.Children.Clear();
        var v = _shell.View;
        var page = _shell.Data.Log;
        // A page that has not loaded yet gives an empty item list. The loading or failure box is
        // chosen further down.
        var items = page?.Items ?? [];
        // A search or number feed came filtered from the cloud: only the local calls it would find join it.
        var data = _shell.Data;
        // With a number feed, only local calls whose peer key matches the feed number are kept.
        // Otherwise, with search text, a local call is kept when its name or number contains the
        // text, ignoring case under the current culture, so a search for "anna" keeps a local call
        // named "Anna K". With neither set, all local calls are kept.
        var locals = _hub.Locals.Where(l => data.FeedNumber is { } n ? LocalLogMerge.PeerKey(l.Number) == LocalLogMerge.PeerKey(n)
            : data.SearchText is not { } q || new[] { l.Name, l.Number }.Any(s => s?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true)).ToList();
        // Merge is told whether the loaded page has no older page behind it. The merged items are
        // then grouped into rows, each with a latest item and its earlier attempts.
        var rows = CallAttempts.Group(LocalLogMerge.Merge(locals, items, page?.NextBefore == null));
        if (Freshness.PendingBanner(_shell) is { } pendingBanner) _list.Children.Add(pendingBanner.TestId("pending_actions"));
        if (Freshness.Line(_shell.Data.LogNote, 2) is { } note) _list.Children.Add(note);

        // In number view, a heading with a "show all calls" button is shown. The button clears the
        // number both here and on the data side, then forces a render.
        if (_number is { } focusNumber)
        {
            var head = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var reset = Kit.TextButton(PhoneStrings.ShowAllCalls, "calllog_show_all", () =>
            {
                _number = null;
                _shell.Data.FilterNumberAsync(null);
                Render(force: true);
            });
            DockPanel.SetDock(reset, Dock.Right);
            head.Children.Add(reset);
            var headTitle = Kit.Text(PhoneStrings.CallsWithNumber(focusNumber), "Garvora.Text.Section", 0);
            headTitle.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(headTitle);
            _list.Children.Add(head.TestId("calllog_by_number"));
            // A feed already filtered to this number server-side needs no
            // second pass here.
            if (_shell.Data.FeedNumber == null)
                rows = LogFilters.ByNumber(rows, focusNumber);
        }

        // Search text without a feed yet shows only the "type more" caption and returns. No rows,
        // no Older button and no offline note are drawn in that case.
        if (_shell.Data.SearchText != null)
        {
            if (_shell.Data.Feed == null)
            {
                _list.Children.Add(Kit.Caption(PhoneStrings.LsrTypeMore, 0).TestId("calllog_search_type_more"));
                return;
            }
            _list.Children.Add(Kit.Text(PhoneStrings.LsrInLog, "Garvora.Text.Section", 0).TestId("calllog_search_results"));
            // Nothing found needs a loaded page without an older page and no rows, this phone's own calls
            // included. An empty page with more behind it falls through, so the Older button still shows.
            if (page != null && rows.Count == 0 && page.NextBefore == null)
            {
                _list.Children.Add(new EmptyState { Title = PhoneStrings.LsrNothing }.TestId("calllog_search_nothing"));
                // The offline-history note still appears under the "nothing found" state.
                HistoryOffline();
                return;
            }
        }

        // Only rows whose latest item is a missed server entry count, so rows from this phone
        // alone never do. The same list is the Missed filter's content, while the banner shows
        // only on the unfiltered whole-log view.
        var missedRows = rows.Where(r => r.Latest is LogItem.Server { Entry.IsMissed: true }).ToList();
        if (missedRows.Count > 0 && _filter == LogFilter.All && _number == null)
            _list.Children.Add(new StateBanner
            {
                Kind = StateBannerKind.Missed,
                Text = $"{PhoneStrings.FilterMissed}: {missedRows.Count}",
            }.TestId(PhoneUiElements.Id(PhoneUiElement.MissedCallBanner)));

        if (page?.NoExtension == true)
            _list.Children.Add(Kit.Caption(PhoneStrings.NoWorkNumber, 0));

        if (_filter == LogFilter.CallBack)
        {
            // The CallBack filter draws its own loading and empty states from home data. It then
            // falls through to the Older button or offline note below.
            RenderCallbacks(rows, v);
        }
        else
        {
            var shown = _filter == LogFilter.Missed ? missedRows : rows.ToList();
            var cloudCut = _shell.Data.LogCloudFromCallId;
            foreach (var row in shown)
            {
                // A caption is inserted above any row whose latest server entry has the call id
                // stored as LogCloudFromCallId.
                if (cloudCut != null && row.Latest is LogItem.Server { Entry.CallId: var cf } && cf == cloudCut)
                    _list.Children.Add(Kit.Caption(PhoneStrings.LsrEarlierFromCloud, top: 8).TestId("calls-history-cloud-divider"));
                _list.Children.Add(Row(row, v));
            }

            // Local rows are already drawn at this point. With no page, a failure box is shown if
            // there was an error or the phone is offline, and a spinner otherwise. The return
            // skips the Older button and the offline note.
            if (page == null)
            {
                _list.Children.Add(_shell.Data.LastError != null || _shell.Data.Offline
                    ? new EmptyState { Title = PhoneStrings.LoadFailed }
                    : new LoadingBox());
                return;
            }
            if (shown.Count == 0)
                _list.Children.Add(new EmptyState { Title = _filter == LogFilter.Missed ? PhoneStrings.NoMissed : PhoneStrings.NoCallsYet }.TestId("calllog_empty"));
        }

        // Either more pages exist and the Older button is offered, or the end is reached and the
        // offline-history note is shown if there is one.
        if (page?.NextBefore != null)
            _list.Children.Add(OlderButton());
        else
            HistoryOffline();
    }

    // The grey note at the end of the list: history before this date was
    // kept offline on this phone.
    private void HistoryOffline()
    {
        // Without an offline start time there is no note. The time is in Unix milliseconds and is
        // shown as a short local date in the current culture.
        if (_shell.Data.LogOfflineFromMs is not { } since) return;
        var from = DateTimeOffset.FromUnixTimeMilliseconds(since).ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
        _list.Children.Add(Kit.Caption(PhoneStrings.LsrEarlierOffline(from), top: 8).TestId(PhoneUiElements.Id(PhoneUiElement.PhoneLocalHistoryNote)));
    }

    // CallBack filter: the open callbacks, each on its log row where there is
    // one, with the mark buttons under it.
    private void RenderCallbacks(IReadOnlyList<CallAttempts.Row> rows, PhoneUiPrefs view)
    {
        var home = HomeData.For(_shell);
        // Null callbacks means home data has not loaded. Offline shows a failure box, and
        // otherwise a spinner.
        if (home.Callbacks == null)
        {
            _list.Children.Add(_shell.Data.Offline
                ? new EmptyState { Title = PhoneStrings.LoadFailed }
                : new LoadingBox());
            return;
        }
        // Only open callbacks are matched against the log rows. Each match carries the callback
        // and, where found, its row.
        var matched = LogFilters.Callbacks(HomeRules.OpenCallbackList(home.Callbacks), rows);
        if (matched.Count == 0)
        {
            _list.Children.Add(new EmptyState { Title = PhoneStrings.AllCallbacksDone }.TestId("calllog_empty"));
            return;
        }
        foreach (var match in matched)
            // A callback without a log row gets its own standalone card.
            _list.Children.Add(match.Row is { } r ? Row(r, view, match.Callback) : CallbackRow(match.Callback));
    }

    /// <summary>
    /// One card per row holds the latest item's row, then the expandable earlier attempts when
    /// there are any, then the callback strip when a callback is given. An item of an unrecognised
    /// kind shows as an empty text block.
    /// </summary>
    private Control Row(CallAttempts.Row row, PhoneUiPrefs view, PhoneCallback? callback = null)
    {
        var inner = new StackPanel();
        inner.Children.Add(row.Latest switch
        {
            LogItem.Server s => ServerRow(s.Entry, view),
            LogItem.Local l => LocalRow(l.Call, view),
            _ => new TextBlock(),
        });
        if (row.Earlier.Count > 0)
            AttemptsBlock(inner, row);
        if (callback != null)
            CallbackStrip(inner, callback);
        return Card(inner);
    }

    /// <summary>
    /// The corner radius and background are resource references, so the card follows theme changes.
    /// </summary>
    private static Border Card(Control content)
    {
        var card = new Border
        {
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = content,
        };
        WpfCompat.SetResourceReference(card, Border.CornerRadiusProperty, "Garvora.Radius.Small");
        WpfCompat.SetResourceReference(card, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return card;
    }

    private Control CallbackRow(PhoneCallback cb)
    {
        var header = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Missed time = the number's last miss, with MissedAtMs as the fallback.
        var when = cb.LastMissedAtMs ?? cb.MissedAtMs;
        var meta = new List<string>();
        // A missed time of zero or less is left out of the caption instead of being shown as the
        // epoch.
        if (when > 0) meta.Add(When(when));
        if (cb.LineLabel is { } line) meta.Add(line);
        // The title always shows the inbound arrow in red. It reads "name · phone" when the
        // callback has a non-empty name, and the phone alone otherwise.
        var title = Kit.Text($"{PhoneTexts.DirectionArrow("inbound")} " +
            (cb.Name is { Length: > 0 } n ? $"{n} · {cb.Phone}" : cb.Phone),
            "Garvora.Text.Title", 0);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextWrapping = TextWrapping.NoWrap;
        title.Foreground = Kit.Red;
        header.Children.Add(title);
        header.Children.Add(Kit.Caption(string.Join(" · ", meta), 0));

        var btn = PhoneChips.RoundCall(PhoneStrings.FilterCallBack, "callback_call_" + cb.Id, () => CallBack(cb), 48);

        var inner = new StackPanel();
        inner.Children.Add(Line(header, btn));
        CallbackStrip(inner, cb);
        return Card(inner).TestId("callback_item_" + cb.Id);
    }

    // A callback's bottom strip: the remaining-attempt count, the task badge
    // or comment, and the edit/cancel/mark buttons.
    private void CallbackStrip(StackPanel box, PhoneCallback cb)
    {
        // The first line under a callback gives its Attempts count.
        box.Children.Add(Kit.Caption(PhoneStrings.WorkCallbackOpen(cb.Attempts), top: 2));

        var hub = TaskHub.Of(_shell);
        // For a task, or any callback with an assignee, one caption joins the non-empty parts with
        // " · ": the task source label, the badge computed for the current user at the current
        // time, and the task details. A task without a badge therefore shows only the source label
        // and the details.
        if (CallbackTaskRules.IsTask(cb) || cb.Assignee != null)
        {
            var texts = hub.Texts;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var badge = CallbackTaskRules.Badge(cb, hub.Me, now);
            var details = new[]
            {
                CallbackTaskRules.IsTask(cb) ? PhoneStrings.TaskSourceTask : null,
                badge is { } ? texts.Badge(badge) : null,
                CallbackTaskRules.IsTask(cb) ? texts.Details(cb) : null,
            }.Where(s => !string.IsNullOrEmpty(s));
            box.Children.Add(Kit.Caption(string.Join(" · ", details), top: 0).TestId("task_badge_" + cb.Id));
        }
        else if (cb.Comment is { Length: > 0 } comment)
        {
            // Otherwise a non-empty comment is shown, and nothing when it is empty.
            box.Children.Add(Kit.Caption(comment, top: 0));
        }

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Edit and cancel appear only when CallbackTaskRules allows them for the current user.
        // Reached and Not reached are always present and mark the callback "done" or "gaveup".
        if (CallbackTaskRules.CanEdit(cb, hub.Me))
            actions.Children.Add(Kit.TextButton(PhoneStrings.TaskAiFix, "task_edit_" + cb.Id, () => TaskEditDialog.Open(hub, cb.Id)));
        if (CallbackTaskRules.CanCancel(cb, hub.Me))
            actions.Children.Add(Kit.TextButton(PhoneStrings.TaskCancelTask, "task_cancel_" + cb.Id, () => hub.CancelAsync(cb)));
        actions.Children.Add(Kit.TextButton(PhoneStrings.Reached, "mark_reached", () => Mark(cb, "done")));
        actions.Children.Add(Kit.TextButton(PhoneStrings.NotReached, "mark_not_reached", () => Mark(cb, "gaveup")));
        box.Children.Add(actions);
    }

    // A callback task dials through the task hub; any other callback is an
    // ordinary call back to the number.
    private void CallBack(PhoneCallback cb)
    {
        // Task callbacks dial through the task hub and return. Any other callback dials its phone
        // with its name and "missed".
        if (CallbackTaskRules.IsTask(cb)) { TaskHub.Of(_shell).DialAsync(cb); return; }
        _shell.Dial(cb.Phone, cb.Name, "missed");
    }

    private async Task Mark(PhoneCallback cb, string status)
    {
        var data = HomeData.For(_shell);
        // The outcome of the mark decides which toast is shown.
        var outcome = await data.MarkCallbackAsync(cb, status);
        var label = status == "done" ? PhoneStrings.Reached : PhoneStrings.NotReached;
        // On rejection only an error toast with the code appears. Otherwise the toast confirms the
        // mark, adds a waiting-for-network note when the send is deferred, and offers an undo that
        // marks the callback back to "new".
        if (outcome is SendOutcome.Rejected rejected)
            // A rejected mark shows the reason and offers no undo.
            GarvoraToasts.Show(_shell, PhoneStrings.AppErrGeneric(rejected.Code));
        else
            GarvoraToasts.Show(_shell, outcome is SendOutcome.RetryLater
                ? $"{PhoneStrings.MarkedAs(label)} · {PhoneStrings.WorkWaitingForNetwork(1)}"
                : PhoneStrings.MarkedAs(label),
                PhoneStrings.Undo, () => data.MarkCallbackAsync(cb, "new"));
    }

    // The visit's older attempts, expandable - collapsed by default,
    // remembered per visit while the screen lives.
    private void AttemptsBlock(StackPanel box, CallAttempts.Row row)
    {
        // Whether the row is expanded comes from _openAttempts, keyed by the row's key, so the
        // state survives rebuilds while the view lives.
        var open = _openAttempts.Contains(row.Key);
        var toggle = Kit.TextButton(
            PhoneStrings.LogAttempts(row.Attempts) + " · " + (open ? PhoneStrings.LogAttemptsHide : PhoneStrings.LogAttemptsShow),
            "calllog_attempts_" + row.Key,
            () =>
            {
                // Remove returns false when the key is absent, and then Add runs, so one line
                // flips the state. The forced render redraws with the new state.
                if (!_openAttempts.Remove(row.Key)) _openAttempts.Add(row.Key);
                Render(force: true);
            });
        toggle.Margin = new Thickness(8, 0, 0, 0);
        box.Children.Add(toggle);
        if (!open) return;
        foreach (var a in row.Earlier)
        {
            // Each earlier attempt line holds its time and then an outcome. Server attempts show
            // their outcome text, local ones show "live" or "not answered here", and others show
            // nothing. Empty parts are dropped so that no trailing " · " is left.
            var parts = new List<string>
            {
                When(a.AtMs),
                a switch
                {
                    LogItem.Server s => Outcome(s.Entry),
                    LogItem.Local l when IsLive(l.Call) => PhoneStrings.LogCallLive,
                    LogItem.Local { Call.NotAnsweredHere: true } => PhoneStrings.LogNotAnsweredHere,
                    _ => "",
                },
            };
            var attemptRow = Kit.Caption(string.Join(" · ", parts.Where(t => t.Length > 0)), top: 0);
            attemptRow.Margin = new Thickness(36, 6, 0, 6);
            // Each earlier attempt is its own click target and opens that attempt's detail, not
            // the row's latest.
            box.Children.Add(Clickable(attemptRow, "calllog_attempt_" + a.Key, attemptRow.Text ?? "",
                () => OpenDetail(a)));
        }
    }

    private Control ServerRow(PhonePbxLogEntry e, PhoneUiPrefs view)
    {
        var bw = _hub.Words;
        var isConference = LogPeer.IsConference(e);
        // The peer is the "To" party for outbound calls and the "From" party otherwise.
        var peer = CallAttempts.Outbound(e) ? e.To : e.From;
        // The number falls back from the entry's peer number to the party's number and then its
        // extension, and is empty when none exists.
        var peerNumber = e.PeerNumber ?? peer.Number ?? peer.Extension ?? "";
        var saved = MyContacts.FindByNumber(ContactsHub.Of(_shell).Mine, e.PeerNumber)?.Name;
        var namesMemo = NumberCardHub.Of(_shell).Names;
        var (numberName, titled) = NumberTitle.Names(e, namesMemo);
        // LogPeer.Title picks from the titled names, the saved contact, the number-card name and
        // the conference label. When it returns null, the title is the party text.
        var title = LogPeer.Title(titled, saved, numberName, PhoneStrings.Conference) ?? PbxTraceText.Party(peer, bw);
        // A number-card name that is written but not confirmed yet.
        if (saved == null && numberName != null && namesMemo.IsPending(e.PeerNumber))
            title = "🕓 " + title;
        // The name used for dialling and menus prefers the saved contact, then the number-card
        // name, then the trace and party names, and finally the data's lookup.
        var name = saved ?? numberName ?? titled.PeerName ?? peer.Name ?? _shell.Data.NameOf(peerNumber);
        var outcome = Outcome(e);
        // An outcome that reads the same as the title, ignoring case, is blanked so the row does
        // not repeat itself.
        if (string.Equals(outcome, title, StringComparison.CurrentCultureIgnoreCase)) outcome = "";

        // Two lines - the name, then the outcome underneath, so it is never
        // squeezed out by a long number.
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 8, 0, 8) };
        var titleText = Kit.Text(PhoneTexts.DirectionArrow(e.Direction) + " " + title, "Garvora.Text.Title", 0);
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        titleText.TextWrapping = TextWrapping.NoWrap;
        if (e.IsMissed) titleText.Foreground = Kit.Red;
        texts.Children.Add(titleText);
        var meta = new WrapPanel();
        if (e.StartedAtMs is { } started)
        {
            var at = Kit.Caption(When(started), 0);
            at.VerticalAlignment = VerticalAlignment.Center;
            meta.Children.Add(at);
        }
        // Duration and recording each appear only when the view preferences show them. The
        // duration also needs CallDurationChip to return a chip.
        if (view.Visible(PhoneUiElement.TableTimeDuration) && CallDurationChip.Of(e.DurationSec) is { } duration)
            meta.Children.Add(duration);
        if (view.Visible(PhoneUiElement.TableRecordButton) && e.Recorded)
        {
            // The recording button shows only an icon. Its automation name and tooltip carry the
            // label, and clicking it opens the detail focused on the recording.
            var icon = new GarvoraIcon { Glyph = "\uE7FA", FontSize = 14 };
            WpfCompat.SetResourceReference(icon, TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            var recording = Kit.TextButton("", PhoneUiElements.Id(PhoneUiElement.TableRecordButton),
                () => OpenDetail(new LogItem.Server(e), focusRecording: true));
            recording.Content = icon;
            recording.Padding = new Thickness(6, 0, 6, 0);
            recording.MinHeight = 24;
            AutomationProperties.SetName(recording, PhoneStrings.WorkRecording);
            recording.ToolTip = PhoneStrings.WorkRecording;
            meta.Children.Add(recording);
        }
        texts.Children.Add(meta);
        if (outcome.Length > 0) texts.Children.Add(Kit.Caption(outcome, 0));
        // Which line an inbound call came in on.
        if (e.Direction != "outbound" && !isConference && CallLine.Full(e.LineLabel, e.LineNumber) is { } line)
        {
            var lineText = Kit.Caption(PhoneStrings.CallLine(line), 0).TestId("calls_row_line");
            lineText.TextTrimming = TextTrimming.CharacterEllipsis;
            lineText.TextWrapping = TextWrapping.NoWrap;
            texts.Children.Add(lineText);
        }
        // "Answered by" appears only when no colleague answer is recorded, an answering party
        // exists, and the preference shows it.
        if (view.Visible(PhoneUiElement.TableAnswerUsernames) && e.AnsweredByColleague == null && e.AnsweredBy is { } answeredBy)
            texts.Children.Add(Kit.Caption(PhoneStrings.WorkAnsweredByLabel + ": " + PbxTraceText.Party(answeredBy, bw), 0)
                .TestId(PhoneUiElements.Id(PhoneUiElement.TableAnswerUsernames)));

        // One menu object serves both the "more" button and the row's context menu.
        var menu = RowMenu(peerNumber, name, e);
        // A multi-person conference can't be called back.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A call button needs a peer number and a call that is not a conference. Its label says
        // "Call back" for missed calls and "Call" otherwise.
        if (e.PeerNumber is { } peerNo && !isConference)
            actions.Children.Add(PhoneChips.RoundCall(
                e.IsMissed ? PhoneStrings.FilterCallBack : PhoneStrings.Call,
                "callback_" + e.CallId, () => _shell.Dial(peerNo, name), 48));
        actions.Children.Add(ColleagueRow.MoreButton(menu).TestId(PhoneUiElements.Id(PhoneUiElement.TableMoreItem)));
        var row = Line(texts, actions);
        row.TestId(PhoneUiElements.Id(PhoneUiElement.ListMainItem));
        // The whole row opens the entry's detail, and its automation name is the displayed title.
        var button = Clickable(row, "pbx_" + e.CallId, titleText.Text ?? "",
            () => OpenDetail(new LogItem.Server(e)));
        button.ContextMenu = menu;
        return button;
    }

    // Ids of this phone's own calls started within the last three hours; the
    // board then decides which of them are still live.
    private HashSet<string> LiveCandidates()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Local calls without a PBX call id are skipped. 10_800_000 ms is 3 hours, so a call
        // started 2 hours ago is a candidate and one started 3 hours and 1 minute ago is not.
        return _hub.Locals.Where(l => !string.IsNullOrWhiteSpace(l.PbxCallId)
            && now - l.StartedAtMs <= 10_800_000L).Select(l => l.PbxCallId!).ToHashSet(StringComparer.Ordinal);
    }

    private void HoldLive(bool on)
    {
        // Both branches act only on a change of state, so repeated calls with the same value do
        // nothing. Releasing also clears the live ids, and on the next redraw no row shows as
        // live.
        var board = PbxHub.For(_shell).Board;
        if (on && _liveHold == null)
        {
            board.Changed += OnBoardChanged;
            _liveHold = board.Hold();
        }
        else if (!on && _liveHold != null)
        {
            board.Changed -= OnBoardChanged;
            _liveHold.Dispose();
            _liveHold = null;
            if (_liveIds.Count > 0) _liveIds = new(StringComparer.Ordinal);
        }
    }

    // Runs on the thread that ticked the board - hop to the dispatcher.
    private void OnBoardChanged() => WpfCompat.BeginInvoke(Dispatcher, () =>
    {
        // A change queued before the hold was released can still arrive afterwards, and this check
        // drops it.
        if (_liveHold == null) return;
        var ids = LiveCallPanel.LiveIds(PbxHub.For(_shell), LiveCandidates());
        // The live ids are compared as a set, so a board tick that leaves the set the same causes
        // no redraw.
        if (ids.SetEquals(_liveIds)) return;
        _liveIds = ids;
        Render(force: true);
    });

    /// <summary>
    /// Only a local call with a non-empty PBX id that the board reports as live counts.
    /// </summary>
    private bool IsLive(LocalCall c) => c.PbxCallId is { Length: > 0 } id && _liveIds.Contains(id);

    private Control LocalRow(LocalCall c, PhoneUiPrefs view)
    {
        // A blank name falls back to the number.
        var name = string.IsNullOrWhiteSpace(c.Name) ? c.Number : c.Name!;
        // "Live" takes precedence over "not answered here".
        var suffix = IsLive(c) ? PhoneStrings.LogCallLive
            : c.NotAnsweredHere ? PhoneStrings.LogNotAnsweredHere
            : "";
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 8, 0, 8) };
        var titleText = Kit.Text($"{PhoneTexts.DirectionArrow(c.Outgoing ? "outbound" : "inbound")} {name}",
            "Garvora.Text.Title", 0);
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        titleText.TextWrapping = TextWrapping.NoWrap;
        texts.Children.Add(titleText);
        var meta = new WrapPanel();
        var at = Kit.Caption(When(c.StartedAtMs), 0);
        at.VerticalAlignment = VerticalAlignment.Center;
        meta.Children.Add(at);
        // Duration is shown only for connected calls that are no longer live, when the preference
        // allows and a chip is produced.
        if (!IsLive(c) && c.Connected && view.Visible(PhoneUiElement.TableTimeDuration) && CallDurationChip.Of(c.DurationSec) is { } durBtn)
            meta.Children.Add(durBtn);
        texts.Children.Add(meta);
        if (suffix.Length > 0) texts.Children.Add(Kit.Caption(suffix, 0));
        // Every local row is labelled as coming from this phone.
        texts.Children.Add(Kit.Caption(PhoneStrings.LogFromThisPhone, 0).TestId("calllog_from_this_phone"));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        WpfContextMenu? localMenu = null;

        // Only numbers that LogPeer.IsPhoneLike accepts get a call button and a menu. Other rows
        // have no context menu.
        if (LogPeer.IsPhoneLike(c.Number))
        {
            localMenu = RowMenu(c.Number, c.Name);
            actions.Children.Add(PhoneChips.RoundCall(PhoneStrings.Call, "callback_local_" + c.Id, () => _shell.Dial(c.Number, c.Name), 48));
            actions.Children.Add(ColleagueRow.MoreButton(localMenu).TestId(PhoneUiElements.Id(PhoneUiElement.TableMoreItem)));
        }

        var row = Line(texts, actions);
        row.TestId(PhoneUiElements.Id(PhoneUiElement.ListMainItem));
        var button = Clickable(row, "local_" + c.Id, titleText.Text ?? "",
            () => OpenDetail(new LogItem.Local(c)));
        button.ContextMenu = localMenu;
        return button;
    }

    private string Outcome(PhonePbxLogEntry e) =>
        CallOutcomeText.Of(e, _hub.MyExtensions, _hub.Guest, _hub.Words,
            RingHub.Of(_shell).Board.AnsweredByDisplay);

    private static string When(long ms)
    {
        // The time is shown as the general short date and time in the current culture, in local
        // time.
        var t = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return t.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }

    // Texts and actions side by side; a plain Grid, not a DockPanel, so the
    // actions column keeps its natural width however long the name gets.
    private static Grid Line(Control texts, Control actions)
    {
        // The star column holds the texts, and the auto column keeps the actions at their natural
        // width.
        var g = new Grid { MinHeight = 56 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(texts);
        Grid.SetColumn(actions, 1);
        g.Children.Add(actions);
        return g;
    }

    // The row as one click-to-open target: a real Button carrying the
    // content, so Enter and Space reach it.
    internal static Button Clickable(Control content, string testId, string name, Action open)
    {
        // The plain row template removes button chrome, and the transparent background keeps the
        // row looking like the page.
        var b = new Button
        {
            Content = content,
            Template = RowTemplate,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            Cursor = Compat.Cursors.Hand,
        }.TestId(testId);
        AutomationProperties.SetName(b, name);
        // A small button inside the row claims its own clicks; the row opens
        // on the rest of it.
        b.Click += (_, e) => { if (e.Source == b) open(); };
        return b;
    }

    private Button OlderButton()
    {
        // MoreLogAsync loads the next page. The resulting data change re-renders the list with the
        // Older button moved down or gone.
        var button = Kit.TextButton(PhoneStrings.LogSearchOlder, "calllog_older", () => _shell.Data.MoreLogAsync());
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.MinHeight = 44;
        return button;
    }

    private WpfContextMenu RowMenu(string number, string name, PhonePbxLogEntry? entry = null)
    {
        // Items go in a fixed order. The number card, open-in, save and create-task items are
        // added only when their factories return one.
        var menu = new WpfContextMenu();
        var card = NumberCardHub.MenuItem(_shell, number, name, entry?.LineLabel);
        if (card != null) menu.Items.Add(card);
        var callAgain = new MenuItem { Header = PhoneStrings.CallAgain };
        callAgain.Click += (_, _) => _shell.Dial(number, name);
        menu.Items.Add(callAgain);
        var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
        copy.Click += (_, _) => ContactsView.Copy(_shell, number);
        menu.Items.Add(copy);
        var openIn = OpenInMenu.MenuItem(_shell, number, entry?.LineNumber);
        if (openIn != null) menu.Items.Add(openIn);
        // "All calls with this number" - only off a per-number view.
        if (_number == null && SaveContactLogic.ExternalNumber(number) != null)
        {
            // Offered only outside number view, and only when SaveContactLogic finds an external
            // number.
            var allCallsWithThisNumber = new MenuItem { Header = PhoneStrings.CallsWithNumber(number) }.TestId("row_all_calls");
            allCallsWithThisNumber.Click += (_, _) => ShowNumber(number);
            menu.Items.Add(allCallsWithThisNumber);
        }
        // The shell's features may add further items for this number.
        PhoneShellFeatures.Features(_shell).AddWaysMenuItem(menu, number, name);
        var save = SaveContactFlow.MenuItem(_shell, number, name);
        if (save != null) menu.Items.Add(save);
        var createTask = TaskForms.MenuItem(_shell, number, name, entry);
        if (createTask is not null) menu.Items.Add(createTask);
        return menu;
    }

    // A plain template: content, no chrome - the rows sit right on the page.
    private static readonly IControlTemplate RowTemplate = Tpl.Make<ContentControl>((c, scope) =>
    {
        // A soft highlight while the pointer or keyboard is on this row.
        var bd = new Border { CornerRadius = new CornerRadius(6) };
        // The border takes the button's Padding, so the zero padding set in Clickable applies
        // here.
        bd.Bind(Decorator.PaddingProperty, c.GetObservable(TemplatedControl.PaddingProperty));
        bd.Child = Tpl.Presenter(c, scope);
        // Pointer-over or focus paints the theme surface brush. Otherwise the border rebinds to
        // the control's own Background, which Clickable sets to transparent.
        Tpl.OnState(c, st =>
        {
            if (st.Over || st.Focused) Tpl.Res(bd, Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
            else bd.Bind(Border.BackgroundProperty, c.GetObservable(TemplatedControl.BackgroundProperty));
        });
        return bd;
    });

    /// <summary>
    /// Kind filters for the list. CallBack replaces the rows with open callbacks.
    /// </summary>
    private enum LogFilter
    {
        All,
        Missed,
        CallBack,
    }
}
