/*
 * Keeps one hub per PhoneShell, stored in a weak table keyed by the shell. The hub owns the
 * call-me-first connect flow, the call recorder and, created on first need, the conference/park
 * features of the open engine. It caches the user's lines for one minute. It builds every sheet
 * these features show: ways to call, number pickers, manual number entry, connect progress,
 * default line and the recording explainer. It also builds the in-call rows and menu items.
 * Changes from the PBX operations queue, the connect flow and the recorder become the hub's
 * Changed event and a coalesced repaint of the call view. Each call-view Tick or CallRows call
 * records which view and call id those repaints target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux.Desktop;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Phone.Ui;

/// Per-shell holder of [Connect] (call-me-first connect flow), the call
/// [Recorder] and lazily the per-engine [CallFeatures] (conference/park,
/// attached to the shell while its tree is live). Owns every dialog the
/// feature needs so the call, contacts and history screens just ask.
internal sealed class CallFeaturesHub {
    /// <summary>
    /// Entries live as long as their shell, so GetValue in For builds the hub once and later calls
    /// return the same instance.
    /// </summary>
    static readonly ConditionalWeakTable<PhoneShell, CallFeaturesHub> ByShell = [];
    /// <summary>
    /// Shared per engine: every hub reading Calls for the same engine gets the same CallFeatures
    /// instance.
    /// </summary>
    static readonly ConditionalWeakTable<PhoneEngine, CallFeatures> ByEngine = [];
    /// <summary>
    /// An unforced RefreshAsync within this span of the last stamped fetch returns without
    /// fetching.
    /// </summary>
    private static readonly TimeSpan LinesTtl = TimeSpan.FromMinutes(1);

    private readonly PhoneShell _shell;
    /// <summary>
    /// Starts at MinValue so the first unforced refresh always fetches. It is stamped after a
    /// success or a 403/404 answer. Other API errors leave it unchanged, so the next call retries.
    /// </summary>
    private DateTimeOffset _linesAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Re-entrancy guard: while a refresh is in flight, every further RefreshAsync call returns at
    /// once, even a forced one.
    /// </summary>
    private bool _linesBusy;
    /// <summary>
    /// Raw cache/network result; readers go through Lines, which overlays the offline projection.
    /// </summary>
    private PhoneMyLines _lines = PhoneMyLines.None;
    private CallFeatures? _calls;
    /// <summary>
    /// True while the shell is loaded; CallFeatures events are only subscribed while this is set.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Weak so the hub, which lives as long as the shell, does not keep a closed call view alive.
    /// </summary>
    private WeakReference<CallView>? _callView;
    /// <summary>
    /// Set while a repaint is queued on the dispatcher, so a burst of changes yields one render.
    /// </summary>
    private bool _renderQueued;
    // CallRecord: repaint only when the recorder's state changed.
    private TextBlock? _recordText;
    /// <summary>
    /// Call id whose recorder state RecorderChanged compares; set by Bind.
    /// </summary>
    private string? _recordFor;
    /// <summary>
    /// Last recorder state drawn or seen. AddRecordRow also sets it, so a change notification
    /// carrying the state already on screen does not repaint again.
    /// </summary>
    private CallRecordState? _lastRecord;

    // One hub per shell.
    public static CallFeaturesHub For(PhoneShell shell) => ByShell.GetValue(shell, s => new CallFeaturesHub(s));

    /// Fires on the UI thread when line capabilities or connect offers become
    /// available.
    public event Action? Changed;

    /// <summary>
    /// Null when the connector has no account; connect, recording, line refresh and default-line
    /// writes all read it through this property on each use.
    /// </summary>
    private (string Owner, string Location)? Scope => _shell.Host.Connector.Account is { } a ? (a.OwnerId, a.LocationId) : null;
    public PhoneConnect Connect { get; }
    public CallRecorder Recorder { get; }
    // The offline projection's lines are overlaid at read time only (never
    // stomps the cache/network result).
    public PhoneMyLines Lines { get => PaSelfProjection.Lines(_lines, _shell.Host.Ops.View) ?? _lines; private set => _lines = value; }

    /// <summary>
    /// Wires the backends, forwards their events to Changed and starts a forced lines fetch. The
    /// dispatcher is captured here, so it belongs to the thread that builds the hub.
    /// </summary>
    private CallFeaturesHub(PhoneShell shell) {
        _shell = shell;
        var host = shell.Host;
        Connect = new PhoneConnect(
            new PaConnectBackend(new ApiConnectBackend(host.Api), host.Ops),
            () => Scope?.Owner,
            () => host.Sub is { } s && Scope is { } sc ? $"{s}:{sc.Owner}" : null);
        // CallRecord: a PA-gated REST client + the local REC indicator/notifier.
        Recorder = new CallRecorder(
            new PaRecordBackend(new ApiRecordBackend(host.Api, () => Scope), host.Ops, id => host.Engine?.PaCallRefFor(id)));
        // Main-thread invalidation: the queue's changes repaint the screens
        // already bound to the shared hub state.
        var ui = Avalonia.Threading.Dispatcher.CurrentDispatcher;
        // Queue changes may arrive off the UI thread, so they are marshalled to the captured
        // dispatcher before Changed fires.
        host.Ops.Changed += _ => ui.InvokeAsync(() => Changed?.Invoke());
        Connect.Changed += () => Changed?.Invoke();
        // Autofill chips learn new numbers after each successful manual connect.
        Connect.ManualAccepted += phone => { if (host.Sub is { } sub) host.Prefs.RememberMyPhone(sub, phone); };
        Recorder.Changed += RecorderChanged;
        // Each recorder event becomes a toast built from its string key.
        Recorder.Event += (_, ev) => Toast(T(PhoneText.Of(ev.Key)));
        // Subscribe to the engine's CallFeatures events while the shell is
        // loaded; detach on Unloaded so the engine doesn't pin this shell.
        Attach();
        shell.Loaded += (_, _) => Attach();
        shell.Unloaded += (_, _) => Detach();
        // Not awaited: the constructor returns before lines arrive, and Changed fires when the
        // fetch finishes.
        RefreshAsync(force: true);
    }

    // Materialise `_calls` on demand from the open engine (main-thread only).
    public CallFeatures? Calls {
        get {
            // Created only when an engine is open; with no engine this returns null and the next
            // read tries again. Once set, the cached value is returned.
            if (_calls is not { } c && _shell.Host.Engine is { } e) {
                _calls = ByEngine.GetValue(e,
                    e2 => new CallFeatures(new EngineCallLegs(e2), null));
                // Assigned on the instance shared through ByEngine.
                _calls.RoomName = PhoneStrings.Conference;
                // When the shell is not loaded yet, Attach subscribes later instead.
                if (_attached) Subscribe(_calls, true);
            }
            return _calls;
        }
    }

    /// <summary>
    /// Idempotent; subscribes to already-materialised features. Features created later are
    /// subscribed in the Calls getter.
    /// </summary>
    private void Attach() {
        if (_attached) return;
        _attached = true;
        if (_calls is { } c) Subscribe(c, true);
    }

    /// <summary>
    /// Idempotent counterpart of Attach; unsubscribing on Unloaded lets the engine-held features
    /// stop pointing at this hub.
    /// </summary>
    private void Detach() {
        if (!_attached) return;
        _attached = false;
        if (_calls is { } c) Subscribe(c, false);
    }

    private void Subscribe(CallFeatures f, bool on) {
        // Notices become toasts and feature changes queue a repaint; the off branch removes
        // exactly the same two handlers.
        if (on) { f.Notice += OnNotice; f.Changed += QueueCallRender; }
        else { f.Notice -= OnNotice; f.Changed -= QueueCallRender; }
    }

    private void OnNotice(PhoneText t) => Toast(T(t));

    /// <summary>
    /// Example: an unforced call 30 s after a stamped fetch returns at once, while one after 61 s
    /// fetches again. That early return happens before the try, so it fires no Changed. Every path
    /// past it, including the missing-account return, fires Changed and queues a repaint in
    /// finally.
    /// </summary>
    public async Task RefreshAsync(bool force = false) {
        if (_linesBusy || (!force && DateTimeOffset.UtcNow - _linesAt < LinesTtl)) return;
        _linesBusy = true;
        try {
            // The return skips the connect-offers refresh and does not stamp _linesAt, so the next
            // call retries.
            if (Scope is not { } sc) { Lines = PhoneMyLines.None; return; }
            try {
                // On success the new lines replace the cache and the one-minute window restarts.
                Lines = await _shell.Host.MyLinesAsync(sc.Owner, sc.Location, default, true);
                _linesAt = DateTimeOffset.UtcNow;
            } catch (PhoneApiException ex) when (ex.Status is 403 or 404) {
                // No conference/park permission, or no shared line at all.
                Lines = PhoneMyLines.None;
                _linesAt = DateTimeOffset.UtcNow;
            } catch (PhoneApiException ex) {
                // Other statuses keep the previous Lines and leave the stamp unchanged.
                _shell.Host.Log.Warn("lines", $"my-lines: {ex.Status} {ex.Code}");
            }
            // Offers probe alongside so ordering is ready.
            await Connect.RefreshAsync();
        } finally {
            _linesBusy = false;
            Changed?.Invoke();
            QueueCallRender();
        }
    }

    /// <summary>
    /// Connect line for the account's location; the location passed is null when there is no
    /// account.
    /// </summary>
    public PhoneClickLine? ConnectLine => Connect.LineFor(Scope?.Location);

    /// The ways to call this number.
    public IReadOnlyList<CallWay> Ways(string number) => Ways(number, null);

    /// <summary>
    /// While a connect session is running (not at a terminal step), pending is true so the planner
    /// can account for it.
    /// </summary>
    private IReadOnlyList<CallWay> Ways(string number, CallLinePick? selected) => CallWays.Plan(Lines, ConnectLine, number,
        pending: Connect.Active is { Step.Terminal: false }, selected);

    /// <summary>
    /// Adds nothing when the number has no way to call; the click starts the sheet without awaiting
    /// it.
    /// </summary>
    public void AddWaysMenuItem(WpfContextMenu menu, string number, string? name) {
        if (Ways(number).Count == 0) return;
        var item = new MenuItem { Header = PhoneStrings.WaysOther };
        item.Click += (_, _) => ShowWaysAsync(number, name);
        menu.Items.Add(item);
    }

    /// The choice sheet: caller header, an optional line picker (searchable
    /// when there are many lines) and the ways to call via the chosen line.
    public async Task ShowWaysAsync(string number, string? name, string? translateLang = null) {
        // Same guard as the menu item, so direct callers with no ways get no empty sheet.
        if (Ways(number).Count == 0) return;
        // Line picks for this number; the starting selection comes from CallWays.Selected with no
        // prior choice.
        var picks = CallWays.Lines(Lines, number);
        var selected = CallWays.Selected(picks, null);
        // Captured by the nested functions, so the search text survives full re-renders.
        var query = "";
        CallWay? picked = null;
        var dialog = new GarvoraDialog {
            Title = PhoneStrings.WaysTitle, PrimaryText = PhoneStrings.Cancel, ShowSecondary = false,
        };
        // The dialog keeps this one container; each Render swaps only its Content.
        var host = new ContentControl();

        // Rebuilds the whole sheet. A line pick calls it again, so the ways list below is
        // re-planned for the newly selected line.
        void Render() {
            var box = new StackPanel();
            box.Children.Add(Kit.Caption(name is null ? number : $"{name} · {number}"));
            if (picks.Count > 0) {
                var pickerBox = new StackPanel().TestId("dial.waysLine");
                pickerBox.Children.Add(Kit.Label(PhoneStrings.LwLine, 10));
                var lines = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.UI_DIAL_WAYS_LINE));

                // Re-filters only the line list, so typing does not rebuild the search box it
                // reads from.
                void RenderLines() {
                    lines.Children.Clear();
                    foreach (var p in CallWays.Filter(picks, query)) {
                        // The auto row is current only when the selection is auto. A concrete row
                        // is current when its Via matches and the selection is not auto, so the
                        // two never show a check together.
                        lines.Children.Add(LinePickRow(p, p.Auto
                            ? selected is { Auto: true } : !p.Auto && p.Via == selected?.Via && selected is not { Auto: true },
                            () => { selected = p; Render(); }));
                    }
                }

                // Search appears only when CallWays.Searchable judges the list long enough.
                if (CallWays.Searchable(picks)) {
                    var search = new WpfTextBox {
                        Text = query,
                        Margin = new(0, 4, 0, 4), MinHeight = 32,
                    }.TestId("line_search");
                    AutomationProperties.SetName(search, PhoneStrings.LineSearch);
                    search.ToolTip = PhoneStrings.LineSearch;
                    // A null Text is treated as an empty query.
                    search.TextChanged += (_, _) => { query = search.Text ?? ""; RenderLines(); };
                    pickerBox.Children.Add(Kit.Caption(PhoneStrings.LineSearch));
                    pickerBox.Children.Add(search);
                }
                // Height capped at 320 so long line lists scroll inside the sheet.
                pickerBox.Children.Add(new ScrollViewer {
                    Content = lines,
                    MaxHeight = 320,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                });
                RenderLines();

                box.Children.Add(pickerBox);
                box.Children.Add(Kit.Caption(PhoneStrings.LwWaysViaLine, 10));
            }
            // Picking a way records it and closes with true; the action runs after the dialog
            // returns.
            foreach (var w in Ways(number, selected)) {
                box.Children.Add(WayRow(w, () => { picked = w; dialog.RequestClose(true); }));
            }
            host.Content = box.TestId("call_ways_sheet");
        }
        Render(); // caller header + ways + the expandable line picker
        dialog.Content = host;
        await GarvoraDialogs.ShowAsync(_shell, dialog);
        // A cancelled sheet leaves picked null, so nothing happens. Kinds other than Direct and
        // Consult are ignored here.
        switch (picked?.Kind) {
            case CallWayKind.Direct: DialVia(number, name, picked.Via, translateLang); break;
            case CallWayKind.Consult: await StartConnectAsync(number, via: picked.Via); break;
        }
    }

    /// One choose-line row: the `auto` rule or a concrete line; disabled
    /// picks render as a dimmed, non-clickable row.
    private static Control LinePickRow(CallLinePick p, bool current, Action pick) {
        // Auto rule, the default line marked as default, or the plain line label.
        var label = p.Auto ? PhoneStrings.LineAuto :
            p.IsDefault ? $"{p.Line.Label} · {PhoneStrings.LineDefaultMark}" : p.Line.Label;
        var row = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        row.Children.Add(Kit.Text((current ? "✓ " : "") + label, "Garvora.Text.Section"));
        if (p.Number is { } pickNumber) row.Children.Add(Kit.Caption(T(pickNumber)));
        if (p.InboundOnly)
            row.Children.Add(Kit.Colored(Kit.Caption("⚠ " + PhoneStrings.LwInboundOnly, 2), "Garvora.Brand.Warning.Brush").TestId("dial.lineInboundOnly"));
        if (p.Hint is { } pickHint) row.Children.Add(Kit.Caption(T(pickHint), 2));
        // Check prefix plus label and, for inbound-only lines, that note; OfType drops the null
        // entry. Example: current inbound-only "Sales" gives "✓ Sales, " followed by the
        // inbound-only text.
        var automation = (current ? "✓ " : "") + string.Join(", ", new[] { label, p.InboundOnly ? PhoneStrings.LwInboundOnly : null }.OfType<string>());
        // Disabled picks are a dimmed Border rather than a button, so there is nothing to click.
        if (!p.Enabled) {
            var disabled = new Border { Child = row, Padding = new(12, 8), MinHeight = 56, Opacity = .55,
                Margin = new(0, 4, 0, 0) };
            AutomationProperties.SetName(disabled, automation);
            return disabled.TestId(p.TestId);
        }
        var b = Kit.Button(label, testId: p.TestId, onClick: pick);
        b.Content = row;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.MinHeight = 56;
        b.Margin = new(0, 4, 0, 0);
        AutomationProperties.SetName(b, automation);
        // The current line also gets the alternate surface and brand border.
        if (current) {
            WpfCompat.SetResourceReference(b, TemplatedControl.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            WpfCompat.SetResourceReference(b, TemplatedControl.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        }
        return b;
    }

    /// <summary>
    /// One way to call: title plus hint. Disabled ways are a dimmed Border with the title as
    /// automation name; enabled ones are a full-width button.
    /// </summary>
    private static Control WayRow(CallWay w, Action pick) {
        var row = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        var title = T(w.Title);
        row.Children.Add(Kit.Text(title, "Garvora.Text.Section"));
        row.Children.Add(Kit.Caption(T(w.Hint)));
        if (!w.Enabled) {
            var b = new Border { Child = row, Padding = new(12, 8), MinHeight = 56, Opacity = .55 };
            AutomationProperties.SetName(b, title);
            return b.TestId(w.TestId);
        }
        var button = Kit.Button(title, testId: w.TestId, onClick: pick);
        button.Content = row;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.MinHeight = 56;
        button.Margin = new(0, 4, 0, 0);
        return button;
    }

    /// <summary>
    /// Silently does nothing without an engine.
    /// </summary>
    public void DialVia(string number, string? name, string via, string? translateLang = null) {
        if (_shell.Host.Engine is not { } e) return;
        // Refuses while any call is talking, outgoing or still trying, so only one live call is
        // set up at a time.
        if (e.Calls.Any(c => c.IsTalking || c.State == VoipCallState.Outgoing || c.State == VoipCallState.Trying)) {
            Toast(PhoneStrings.EndCallFirst);
            return;
        }
        // Translate headers are derived from the chosen line and language. A null from Dial means
        // the engine did not place the call.
        if (e.Dial(number, name, headers: DialTranslate.Headers(via, translateLang)) is null) {
            Toast(PhoneStrings.CannotCallNow);
            return;
        }
        // The calls screen opens only after a successful dial.
        _shell.ShowCalls();
    }

    /// <summary>
    /// Every construction in this file sets exactly one of Own or Phone.
    /// </summary>
    private sealed record ConnectPick(PhoneMyNumber? Own = null, string? Phone = null);

    public async Task StartConnectAsync(string number, string? via = null) {
        // Order: line → numbers → progress.
        if (ConnectLine is not { } line || !line.CanOrder) return;
        // Recent manual numbers only apply to manual lines.
        var recent = line.Manual ? RecentMyPhones() : [];
        // A non-manual line with exactly one own number skips any sheet. A manual line with no own
        // and no recent numbers goes straight to typed entry. Everything else shows the picker
        // sheet, which may return null.
        var pick = !line.Manual && line.Numbers.Count == 1
            ? new ConnectPick(line.Numbers[0])
            : line.Manual && line.Numbers.Count == 0 && recent.Count == 0
                ? await AskMyPhoneAsync(number)
                : await PickNumberAsync(line, recent, number);
        // `own` is a number we already own; `phone` is a typed or recent
        // number — Start accepts only one (never both).
        bool started = pick?.Own is { } own
            ? Connect.Start(line, own, number, via)
            : pick?.Phone is { } phone && Connect.StartManual(line, phone, number, via);
        // Nothing is shown when the pick was cancelled or Start/StartManual refused it.
        if (!started) return;
        await ShowConnectProgressAsync();
    }

    /// <summary>
    /// Empty when there is no subscriber id to key the preferences by.
    /// </summary>
    private IReadOnlyList<string> RecentMyPhones() =>
        _shell.Host.Sub is { } sub ? _shell.Host.Prefs.RecentMyPhones(sub) : [];

    /// One sheet for every multi-number case. Each own number is a button;
    /// recent manual numbers can be reused or removed; a manual line always
    /// adds "other number", and a line whose manual entry is still pending
    /// shows a dimmed wait notice instead of a dead input. Returns null on
    /// cancel.
    private async Task<ConnectPick?> PickNumberAsync(PhoneClickLine line,
        IReadOnlyList<string> recent, string number) {
        // Other is kept separate from picked so the typed-entry dialog opens only after this sheet
        // has closed.
        ConnectPick? picked = null;
        var other = false;
        var dialog = new GarvoraDialog { Title = PhoneStrings.CbChooseNumber, PrimaryText = PhoneStrings.Cancel,
            ShowSecondary = false };
        var box = new StackPanel();
        box.Children.Add(Kit.Caption(PhoneStrings.CbHowItWorks));
        foreach (var n in line.Numbers) {
            var row = NumberRow(CallWays.NumberLabel(n), $"connect_number_{n.ConnectionId}",
                () => { picked = new ConnectPick(Own: n); dialog.RequestClose(true); });
            // Own numbers stay visible but cannot be chosen while the line cannot connect.
            row.IsEnabled = line.CanConnect;
            box.Children.Add(row);
        }
        var recentBox = new StackPanel();
        // Rebuilds the recent rows. Removing one forgets it in preferences, reloads the list from
        // there into the captured recent variable and redraws.
        void RenderRecent() {
            recentBox.Children.Clear();
            for (var i = 0; i < recent.Count; i++) {
                var phone = recent[i];
                var row = new DockPanel {
                    Margin = new(0, 6, 0, 0),
                    LastChildFill = true,
                };
                // Rows show only the last four digits of the stored number.
                var last4 = ManualPhone.Last4(phone);
                var remove = Kit.TextButton(
                    PhoneStrings.CmRemoveRecent(last4),
                    $"connect_manual_remove_{i}",
                    () => {
                        if (_shell.Host.Sub is { } sub) _shell.Host.Prefs.ForgetMyPhone(sub, phone);
                        recent = RecentMyPhones();
                        RenderRecent();
                    });
                remove.Margin = new(8, 0, 0, 0);
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                var use = NumberRow(PhoneStrings.CmRecent(last4), $"connect_manual_recent_{i}",
                    () => { picked = new ConnectPick(Phone: phone); dialog.RequestClose(true); });
                use.Margin = new(0);
                // A recent number equal to the number being called is disabled, since a call
                // cannot connect a number to itself.
                use.IsEnabled = !ManualPhone.Same(phone, number);
                row.Children.Add(use);
                recentBox.Children.Add(row);
            }
            // The explanatory note appears only when there is at least one recent row.
            if (recent.Count > 0) recentBox.Children.Add(Kit.Caption(PhoneStrings.CmRecentNote, 4));
        }
        RenderRecent();
        box.Children.Add(recentBox);
        // Manual lines offer typed entry. Lines with manual entry pending get a dimmed,
        // non-clickable notice under the same test id.
        if (line.Manual) {
            box.Children.Add(NumberRow(PhoneStrings.CmOtherNumber, "dial.connectManual",
                () => { other = true; dialog.RequestClose(true); }));
        } else if (line.ManualPending) {
            var wait = new StackPanel();
            wait.Children.Add(Kit.Text(PhoneStrings.CmOtherNumber, "Garvora.Text.Section"));
            wait.Children.Add(Kit.Caption(PhoneStrings.LineAfterPbxUpdate));
            box.Children.Add(new Border { Child = wait, Padding = new(12, 8), Margin = new(0, 6, 0, 0), Opacity = .55 }
                .TestId("dial.connectManual"));
        }
        dialog.Content = box.TestId("connect_number_sheet");
        await GarvoraDialogs.ShowAsync(_shell, dialog);
        // Typed entry can itself be cancelled, in which case null is returned.
        return other ? await AskMyPhoneAsync(number) : picked;
    }

    /// <summary>
    /// Full-width, left-aligned number button used for own, recent and other-number rows.
    /// </summary>
    private static Button NumberRow(string text, string testId, Action pick) {
        var b = Kit.Button(text, testId: testId, onClick: pick);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.MinHeight = 48;
        b.Margin = new(0, 6, 0, 0);
        return b;
    }

    /// Asks for the user's own phone number to be called first; the primary
    /// action stays disabled until the number is valid and differs from the
    /// number being called.
    private async Task<ConnectPick?> AskMyPhoneAsync(string number) {
        // Input capped at 32 characters.
        var input = new WpfTextBox { MaxLength = 32,
            MinHeight = 32, Margin = new(0, 4, 0, 0) };
        input.TestId("connect_manual_input");
        var label = PhoneStrings.CmMyPhoneLabel;
        AutomationProperties.SetName(input, label);
        // Error caption starts empty and collapsed; Validate shows it only when there is text to
        // explain.
        var error = Kit.Colored(Kit.Caption("", 4), "Garvora.Brand.Danger.Brush");
        error.TestId("connect_manual_error");
        error.Visibility = Visibility.Collapsed;
        // Primary starts disabled until Validate accepts the input. Backdrop clicks do not close
        // the dialog, so the typed entry is not lost by a stray click.
        var dialog = new GarvoraDialog {
            Title = PhoneStrings.CbChooseNumber,
            PrimaryText = PhoneStrings.CmCallMe, SecondaryText = PhoneStrings.Cancel,
            PrimaryTestId = "connect_manual_submit", SecondaryTestId = "connect_manual_cancel",
            IsPrimaryEnabled = false, CloseOnBackdrop = false,
        };
        var box = new StackPanel { MaxWidth = 460 };
        box.Children.Add(Kit.Caption(PhoneStrings.CmManualHint(number)));
        box.Children.Add(Kit.Caption(label, 10));
        box.Children.Add(input);
        box.Children.Add(error);
        // null = valid; "" = not valid yet but nothing to explain; else the reason.
        string? Why() {
            var typed = input.Text.Trim();
            if (ManualPhone.Clean(typed) is { } clean)
                return ManualPhone.Same(clean, number) ? PhoneStrings.CmWhySameNumber : null;
            // Empty or only phone-number characters so far — nothing worth explaining.
            if (typed.Length == 0 || !typed.Any(c => !(char.IsAsciiDigit(c) ||
                c is ' ' or '(' or ')' or '+' or '-' or '.' or '/' or '\u00A0'))) return "";
            return PhoneStrings.CmWhyMyPhoneInvalid;
        }
        // Enables primary only for null and shows the caption only for a non-empty reason.
        void Validate() {
            var why = Why();
            dialog.IsPrimaryEnabled = why is null;
            error.Text = why ?? "";
            error.Visibility = error.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        input.TextChanged += (_, _) => Validate();
        // Enter = primary.
        input.KeyDown += (_, e) => {
            // Enter while invalid is left unhandled and does not close.
            if (e.Key != Key.Enter || Why() is not null) return;
            e.Handled = true;
            dialog.RequestClose(true);
        };
        // Focus is set once the box is in the tree, so typing can start at once.
        input.Loaded += (_, _) => input.Focus();
        // Runs once before showing, so the initial state matches an empty input.
        Validate();
        dialog.Content = box.TestId("dial.connectManual");
        // Validation is checked again after close, and the cleaned form is returned, not the raw
        // text; cancel or invalid input returns null.
        return await GarvoraDialogs.ShowAsync(_shell, dialog) && Why() is null
            && ManualPhone.Clean(input.Text) is { } clean ? new ConnectPick(Phone: clean) : null;
    }

    /// <summary>
    /// Live view of the active connect session. It redraws on each Connect.Changed, closes itself
    /// when the session goes away, and auto-hides after the ready or held acknowledgement.
    /// </summary>
    private async Task ShowConnectProgressAsync() {
        var dialog = new GarvoraDialog { Title = PhoneStrings.WaysTitle, ShowSecondary = false,
            PrimaryTestId = "connect_hide" };
        var title = Kit.Text("", "Garvora.Text.Section").TestId("connect_progress_title");
        var detail = Kit.Caption("", 4);
        var bar = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 10, 0, 0) };
        var notice = Kit.Text("", "Garvora.Text.Body", 8).TestId("connect_notice");
        notice.Foreground = Kit.Red;
        var cancel = Kit.Button(PhoneStrings.CbCancel, testId: "connect_cancel",
            onClick: () => Connect.CancelAsync());
        cancel.Margin = new(0, 12, 0, 0);
        var box = new StackPanel { MaxWidth = 460 };
        foreach (var c in new Control[] { title, detail, bar, notice, cancel }) box.Children.Add(c);
        dialog.Content = box.TestId("connect_progress");

        // AutoHide: the ready/held ack auto-closes 6 s after it is reached.
        DispatcherTimer? autoHide = null;
        void Update() {
            // Active becomes null when the session ends, which closes this sheet.
            if (Connect.Active is not { } s) { dialog.RequestClose(true); return; }
            var (head, sub) = ConnectFlow.Text(s.Step, s.Last4, s.Number, s.Fast);
            title.Text = T(head);
            detail.Text = sub is null ? "" : T(sub);
            detail.Visibility = sub is null ? Visibility.Collapsed : Visibility.Visible;
            // The indeterminate bar is hidden once the step is terminal.
            bar.Visibility = s.Step.Terminal ? Visibility.Collapsed : Visibility.Visible;
            notice.Text = s.NoticeCode is { } nc ? T(PhoneText.Of(ConnectFlow.ReasonKey(nc))) : "";
            notice.Visibility = s.NoticeCode is null ? Visibility.Collapsed : Visibility.Visible;
            cancel.Visibility = s.Step.Cancellable ? Visibility.Visible : Visibility.Collapsed;
            cancel.IsEnabled = s.CanCancel;
            // The primary button reads Done at a terminal step and close otherwise.
            dialog.PrimaryText = s.Step.Terminal ? PhoneStrings.Done : PhoneStrings.SipClose;
            // The timer starts only when not already running, so repeated updates during the
            // acknowledgement do not restart the 6 s countdown.
            if (s.Step.Phase is ConnectPhase.AckReady or ConnectPhase.AckHeld &&
                autoHide?.IsEnabled != true) {
                autoHide?.Start();
            }
        }
        // Created before the first Update; the earlier null declaration exists only so Update can
        // capture it.
        autoHide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // One-shot: the tick stops the timer before closing.
        autoHide.Tick += (_, _) => { autoHide.Stop(); dialog.RequestClose(true); };
        // Subscribed before the first Update so no change between them is missed.
        Connect.Changed += Update;
        Update();
        try {
            await GarvoraDialogs.ShowAsync(_shell, dialog);
        } finally {
            // These run for every way the dialog closes: hide, auto-hide or session end.
            Connect.Changed -= Update;
            // Stop the auto-hide timer on every dialog close.
            autoHide.Stop();
            // Clears the session from the connect flow after the sheet is gone.
            Connect.Dismiss();
        }
    }

    /// Default-line row on the phone preferences surface: hidden when there
    /// is no setting, a read-only row with the manager wording when the rule
    /// can't be changed, else an open action.
    public Control DefaultLineRow() {
        // Starts hidden and stays hidden until a default-line setting exists.
        var host = new ContentControl();
        host.Visibility = Visibility.Collapsed;
        host.TestId(PhoneUiElements.Id(PhoneUiElement.UI_SETTINGS_DEFAULT_LINE));
        void Render() {
            if (DefaultLineSetting.Of(Lines) is not { } s) { host.Visibility = Visibility.Collapsed; return; }
            // Changeable rules open the picker; otherwise a read-only row with the manager
            // wording.
            host.Content = s.CanChange
                ? Kit.NavRow(PhoneStrings.DefaultLine, s.CurrentLabel, "default_line_change",
                    () => PickDefaultAsync(s))
                : Kit.InfoRow(PhoneStrings.DefaultLine, $"{s.CurrentLabel} · {PhoneStrings.ManagerCanChange}");
            host.Visibility = Visibility.Visible;
        }
        // Redraws whenever the hub's lines change; removed on Unloaded so a discarded row stops
        // listening.
        Changed += Render;
        host.Unloaded += (_, _) => Changed -= Render;
        Render();
        // Forced refresh each time the row is built, not awaited; it is skipped when another
        // refresh is in flight.
        RefreshAsync(force: true);
        return host;
    }

    private async Task PickDefaultAsync(DefaultLineSetting s) {
        PhoneLine? picked = null;
        var dialog = new GarvoraDialog { Title = PhoneStrings.DefaultLine, PrimaryText = PhoneStrings.Cancel,
            ShowSecondary = false };
        var box = new StackPanel();
        // One button per line; the current default is marked and highlighted.
        foreach (var l in s.Lines) {
            // Current is decided by comparing Via with the current line's Via.
            var current = l.Via == s.Current?.Via;
            var row = new StackPanel();
            row.Children.Add(Kit.Text(current ? $"{l.Label} · {PhoneStrings.LineDefaultMark}" : l.Label,
                "Garvora.Text.Section"));
            // Lines without a number show the provider wording; the caption is omitted when it
            // would repeat the label.
            var number = l.Number ?? PhoneStrings.LineNumberByProvider;
            if (number != l.Label) row.Children.Add(Kit.Caption(number));
            var b = Kit.Button(l.Label, testId: $"line_{l.Via}", onClick: () => {
                picked = l;
                dialog.RequestClose(true);
            });
            b.Content = row;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.MinHeight = 56;
            b.Margin = new(0, 4, 0, 0);
            if (current) WpfCompat.SetResourceReference(b, TemplatedControl.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            box.Children.Add(b);
        }
        dialog.Content = box.TestId("line_sheet");
        await GarvoraDialogs.ShowAsync(_shell, dialog);
        // No-op pick or no scope → nothing to write.
        if (picked is null || picked.Via == s.Current?.Via || Scope is not { } sc) return;
        try {
            // When the call returns fresh lines, they replace the cache after KeepInboundOnly
            // combines them with the previous raw value.
            if (await PaCallActions.SetDefaultLineAsync(
                    _shell.Host.Ops, picked.Via) is { } fresh) Lines = fresh.KeepInboundOnly(_lines);
            // The PBX channel's own view is laid over Lines when read, so it takes the new default too.
            await _shell.Host.Ops.RefreshAsync();
            // Stamped so an unforced refresh within the next minute does not overwrite the lines
            // just written.
            _linesAt = DateTimeOffset.UtcNow;
            Changed?.Invoke();
            Toast(PhoneStrings.DefaultLineChanged(picked.Label));
        } catch (PhoneApiException ex) {
            // Offline failures get the no-internet toast; others map to a message key chosen by
            // DefaultLineSetting.ErrorKey.
            Toast(ex.Offline ? PhoneStrings.NoInternet : T(PhoneText.Of(DefaultLineSetting.ErrorKey(ex))));
        } catch (PaOpException ex) {
            // Uses the operation's own string key, or the needs-PBX key when it has none.
            Toast(T(PhoneText.Of(ex.Result.StringKey ?? "PaReasonNeedsPbx")));
        }
    }

    /// <summary>
    /// Formats a PhoneText by key, passing each argument as a name/value pair with the value boxed
    /// to object.
    /// </summary>
    public static string T(PhoneText t) =>
        PhoneStrings.Table.Format(t.Key, t.Args.Select(a => (a.Key, (object)a.Value)).ToArray());

    /// <summary>
    /// All toasts are shown against the owning shell.
    /// </summary>
    private void Toast(string text) => GarvoraToasts.Show(_shell, text);

    // ================================================ CALL-FEATURES
    private PhoneEngine? Engine => _shell.Host.Engine;

    // Remembers the call view to repaint and the call whose recording
    // state is tracked.
    private void Bind(CallView view, PhoneCallView c) {
        _callView = new(view);
        _recordFor = c.Id;
        // Materialise the engine's call features so their events reach this view.
        _ = Calls;
    }

    /// Coalesce a burst of changes into one re-render, dispatched on the
    /// view's own UI dispatcher.
    private void QueueCallRender() {
        // Returns when a repaint is already queued or the view has been collected.
        if (_renderQueued || _callView is not { } w || !w.TryGetTarget(out var view)) return;
        _renderQueued = true;
        view.Dispatcher.BeginInvoke(() => {
            // Cleared before rendering, so changes raised during the render queue another pass.
            _renderQueued = false;
            // A view that was unloaded in the meantime is not rendered.
            if (view.IsLoaded) view.Render();
        });
    }

    /// <summary>
    /// Repaints only when the bound call's recorder state differs from the last one drawn or seen.
    /// </summary>
    private void RecorderChanged() {
        if (_recordFor is null) return;
        var st = Recorder.State(_recordFor);
        if (st == _lastRecord) return; // only a state change repaints
        _lastRecord = st;
        QueueCallRender();
    }

    /// Called periodically by the call view: advances the recorder and
    /// refreshes the recording indicator.
    public void Tick(CallView view, PhoneCallView c) {
        Bind(view, c);
        // Number of talking calls passed to the recorder; 1 is passed when there is no engine.
        var active = (Engine?.Calls.Count(x => x.IsTalking) ?? 1);
        // Not awaited; the call view drives this on its own schedule.
        Recorder.TickAsync(c.Id, c.Number, c.IsTalking, active);
        // Updates only the timer text in place, without a full render, and only when the last
        // render drew the indicator.
        if (_recordText is not null && Recorder.Seconds(c.Id) is { } sec)
            _recordText.Text = RecordOnText(sec);
    }

    /// The in-call section: merged-room notes + recording row (null when the
    /// call has neither).
    public Control? CallRows(CallView view, PhoneCallView c) {
        // Returns null when neither conference notes nor a recording row were added, so the caller
        // can skip the section.
        Bind(view, c);
        var box = new StackPanel { Margin = new(0, 4, 0, 4) };
        if (Calls?.HostRoom(c.Id) is { } room) AddRoomNotes(box, c, room);
        AddRecordRow(box, c);
        return box.Children.Count > 0 ? box : null;
    }

    private void AddRoomNotes(Panel box, PhoneCallView c, RoomInfo room) {
        // The count adds one for the host. Example: members A and B give the three-member text
        // followed by " · A, B".
        var members = PhoneStrings.ConferenceMembers(room.Members.Count + 1) +
            (room.Members.Count > 0
                ? $" · {string.Join(", ", room.Members)}" : "");
        box.Children.Add(Kit.Text(members, "Garvora.Text.Body").TestId("call_conference_members"));
        box.Children.Add(Kit.Caption(PhoneStrings.ConferenceHostHint));
        // Failed additions are listed one per line; Done dismisses them through the features.
        if (room.NotJoined.Count > 0) {
            var warn = Kit.Text(
                string.Join("\n", room.NotJoined.Select(n => PhoneStrings.AddParticipantFailed(n))),
                "Garvora.Text.Body", 4).TestId("call_add_failed");
            warn.Foreground = Kit.Red;
            box.Children.Add(warn);
            box.Children.Add(Kit.TextButton(PhoneStrings.Done, "call_add_failed_done",
                () => Calls?.DismissNotes(c.Id)));
        }
    }

    /// <summary>
    /// Resets the indicator reference so Tick only ever updates the one drawn in this render.
    /// </summary>
    private void AddRecordRow(Panel box, PhoneCallView c) {
        var st = Recorder.State(c.Id);
        _lastRecord = st;
        _recordText = null;
        // Idle draws nothing and Starting draws a caption. Every other phase draws a stop button
        // beside a consent wait notice or the running timer.
        switch (st.Session.Phase) {
            case RecordPhase.Idle:
                break;
            case RecordPhase.Starting:
                box.Children.Add(Kit.Caption(PhoneStrings.RecordStarting).TestId("record-starting"));
                break;
            default: {
                var row = new DockPanel { Margin = new(0, 4, 0, 4), LastChildFill = true };
                var stop = Kit.Button(PhoneStrings.RecordStop, testId: "record-stop",
                    onClick: () => Recorder.StopAsync(c.Id));
                // Stop is disabled while a stop is already in progress.
                stop.IsEnabled = st.Session.Phase != RecordPhase.Stopping;
                DockPanel.SetDock(stop, Dock.Right);
                row.Children.Add(stop);
                if (st.Session.Phase == RecordPhase.AwaitingConsent) {
                    row.Children.Add(Kit.Text(
                        PhoneStrings.RecordConsentWait, "Garvora.Text.Body").TestId("record-consent"));
                } else {
                    // Shows 00:00 when the recorder reports no seconds yet.
                    _recordText = Kit.Text(RecordOnText(Recorder.Seconds(c.Id).GetValueOrDefault()),
                        "Garvora.Text.Section").TestId("record-indicator");
                    _recordText.Foreground = Kit.Red;
                    _recordText.VerticalAlignment = VerticalAlignment.Center;
                    row.Children.Add(_recordText);
                }
                box.Children.Add(row);
                break;
            }
        }
    }

    /// <summary>
    /// Example: 125 s gives "02:05". Minutes are not wrapped, so 6000 s gives "100:00".
    /// </summary>
    private static string RecordOnText(int sec) => "⏺ " +
        PhoneStrings.RecordOn($"{sec / 60:00}:{sec % 60:00}");

    /// True when this call's conference is room-hosted.
    public bool IsRoomHost(PhoneCallView c) => Calls?.HostRoom(c.Id) is not null;

    /// Starts the add-participant handoff; returns the pending call's id to
    /// show via [CallView.ShowConsult].
    public string? StartAddParticipant(PhoneCallView c, string target, string? name)
        => Calls?.StartConsult(c.Id, target, name, ConsultPurpose.AddToRoom);

    /// <summary>
    /// Add participant needs conference permission, no consult in progress, no other active call
    /// and a talking call. Park also needs the call not to host a room or be a room call. Record
    /// needs a talking call whose state allows starting.
    /// </summary>
    public void AddMoreItems(ItemsControl menu, PhoneCallView c, CallView view) {
        var f = Calls;
        if (f is not null && Lines.Conference && f.ConsultFor(c.Id) is null &&
            (Engine?.Calls.Any(x => x.Id != c.Id && x.IsActive) != true) && c.IsTalking) {
            menu.Items.Add(Item(PhoneStrings.AddParticipant, PhoneUiElements.Id(PhoneUiElement.UI_CALL_ADD_PARTICIPANT),
                () => view.OpenAddParticipant(c)));
        }
        if (f is not null && Lines.ParkSupported && f.ConsultFor(c.Id) is null &&
            (Engine?.Calls.Any(x => x.Id != c.Id && x.IsActive) != true) && c.IsTalking &&
            f.HostRoom(c.Id) is null && !f.IsRoomCall(c)) {
            menu.Items.Add(Item(PhoneStrings.Park, PhoneUiElements.Id(PhoneUiElement.UI_CALL_PARK), () => {
                // When no park consult can start, a toast asks the user to deal with the other
                // call first.
                if (f.StartPark(c.Id) is { } pending) view.ShowConsult(c, pending);
                else Toast(PhoneStrings.OtherCallFirst);
            }));
        }
        if (c.IsTalking && Recorder.State(c.Id).CanStart) {
            menu.Items.Add(Item(PhoneStrings.Record, PhoneUiElements.Id(PhoneUiElement.UI_CALL_RECORD), () => RecordSheetAsync(c)));
        }
    }

    /// <summary>
    /// Menu item whose click runs the action, tagged with the given test id.
    /// </summary>
    private static MenuItem Item(string text, string testId, Action act) {
        var i = new MenuItem { Header = text }.TestId(testId);
        i.Click += (_, _) => act();
        return i;
    }

    // ------------------------------------------------ CallRecord: the explainer
    private async Task RecordSheetAsync(PhoneCallView c) {
        // Nothing is shown when the recorder has no policy for this call.
        var policy = Recorder.State(c.Id).Policy;
        if (policy is null) return;
        var box = new StackPanel { MaxWidth = 460 };
        // Sheet text comes from RecordSheet, given formatters for region names and law dates.
        foreach (var t in RecordSheet.Lines(policy, RegionName, LawDate))
            box.Children.Add(Kit.Text(T(t), "Garvora.Text.Body", 6));
        var dialog = new GarvoraDialog { Title = PhoneStrings.RecordTitle, Content = box.TestId("record-sheet") };
        dialog.PrimaryText = PhoneStrings.RecordBegin;
        dialog.PrimaryTestId = "record-begin";
        dialog.SecondaryText = PhoneStrings.Cancel;
        dialog.ShowSecondary = true;
        // Recording starts only when the user confirms with the primary button.
        if (await GarvoraDialogs.ShowAsync(_shell, dialog)) await Recorder.StartAsync(c.Id);
    }

    // Region display name for a code; null when the region is unknown.
    private static string? RegionName(string code) {
        // RegionInfo throws ArgumentException for codes it does not know, which maps to null.
        try { return new System.Globalization.RegionInfo(code).DisplayName; } catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form under the invariant culture and shows it as the
    /// current culture's short date; any other text is returned unchanged.
    /// </summary>
    private static string LawDate(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("d", CultureInfo.CurrentCulture) : iso;

    /// <summary>
    /// Draws the consult card only for a park, a merge in progress or a room-hosted held call. It
    /// returns false otherwise, or without call features, so the caller draws its own card.
    /// </summary>
    public bool OwnsConsult(PhoneCallView held, PhoneCallView consult, Panel body, Action clear) {
        var f = Calls;
        if (f is null) return false;
        var park = f.Park(consult);
        var merging = f.Merging(held.Id) || f.Merging(consult.Id);
        var room = f.HostRoom(held.Id);
        if (park is null && !merging && room is null) return false;
        var box = new StackPanel { Margin = new(0, 8, 0, 8) };
        box.Children.Add(Kit.Text(PhoneStrings.ConsultWaiting(held.Name ?? held.Number), "Garvora.Text.Body")
            .TestId("call_waiting_party"));
        // While merging there is nothing to act on, so the card has no buttons.
        if (merging) {
            // Holding until the merge is confirmed.
            box.Children.Add(Kit.Text(PhoneStrings.ConferenceStarting, "Garvora.Text.Section", 6)
                .TestId("call_conference_starting"));
            body.Children.Add(Kit.Card(box).TestId("call_consult"));
            return true;
        }
        var row = new UniformGrid2(2);
        // Going back hangs up the consult, takes the held call off hold, then lets the caller
        // clear its state.
        var back = Kit.Button(PhoneStrings.ReturnToCaller, testId: "consult_return", onClick: () => {
            Engine?.Hangup(consult.Id);
            Engine?.Hold(held.Id, false);
            clear();
        });
        back.HorizontalAlignment = HorizontalAlignment.Stretch;
        Button action;
        if (park is not null) {
            // Parking.
            box.Children.Add(Kit.Text(T(park.Text), "Garvora.Text.Section", 6).TestId(park.TestId));
            action = Kit.Button(PhoneStrings.Done, primary: true, testId: "consult_park_done",
                onClick: () => f.CompletePark(held.Id, consult.Id));
            // Done needs the park to be completable and not already completing for the held call.
            action.IsEnabled = park.CanComplete && !f.Parking(held.Id);
        } else {
            box.Children.Add(Kit.Text(consult.IsTalking
                ? PhoneStrings.ConsultTalking(consult.Name ?? consult.Number)
                : PhoneStrings.ConsultCalling(consult.Name ?? consult.Number), "Garvora.Text.Body"));
            action = Kit.Button(PhoneStrings.Merge, primary: true, testId: "consult_merge",
                onClick: () => f.Merge(held.Id, consult.Id));
            // Merge is enabled only when the features allow it under the line's conference
            // permission.
            action.IsEnabled = f.CanMerge(held.Id, consult, Lines.Conference);
        }
        action.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.Add(action);
        row.Add(back);
        box.Children.Add(row.Panel);
        body.Children.Add(Kit.Card(box).TestId("call_consult"));
        return true;
    }

    /// Merge-only action: the same guarded button OwnsConsult draws, for
    /// callers rendering the consult pair themselves. Null unless a merge is
    /// possible now (conference permission).
    public Control? MergeButton(PhoneCallView held, PhoneCallView consult) {
        // Uses the same CanMerge check as the consult card, so both places agree on when merging
        // is offered.
        var f = Calls;
        if (f is null || !f.CanMerge(held.Id, consult, Lines.Conference)) return null;
        var b = Kit.Button(PhoneStrings.Merge, primary: true, testId: "consult_merge",
            onClick: () => f.Merge(held.Id, consult.Id));
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.MinHeight = 44;
        b.Margin = new(4, 8, 4, 0);
        return b;
    }

}
