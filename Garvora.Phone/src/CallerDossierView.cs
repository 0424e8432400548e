/*
 * Builds the caller dossier panel for an incoming or live call: a caller header, then "now",
 * recent, history and money sections, a row of links, and optionally an action bar with a call
 * timer. Render reads display lines and the cached card from the hub and rebuilds every section.
 * It runs at construction, when the hub's CardFor task completes, and whenever the hub raises
 * CardArrived for this number. The bar is driven by a DossierBarState derived from
 * DossierBarInput; Update recomputes it and rebuilds the bar only on a change, otherwise it just
 * refreshes the timer. The hub subscription and the one-second timer are attached on Loaded and
 * released on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Calllog;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.Phone.UiModel;
namespace Garvora.Phone.Ui;
internal sealed class CallerDossierView : Grid
{
    /// <summary>
    /// Height of the placeholder border each section shows until the dossier reports itself loaded.
    /// </summary>
    const double SkeletonHeight = 44;
    /// <summary>
    /// Sort key for the "now" rows: Render orders them by the position of their Id in this array.
    /// An Id not listed gets index -1, so it sorts ahead of every listed one.
    /// </summary>
    static readonly string[] NowRows = { "dossier_now_callbacks", "dossier_now_tasks",
        "dossier_now_visit", "dossier_now_order", "dossier_now_deals" };
    readonly IncomingCallerHub _hub;
    readonly string _number, _signaling;
    readonly PhoneCallView? _call;
    /// <summary>
    /// Any of these callbacks may be null; the matching link or header is then left out, or the
    /// button's click does nothing.
    /// </summary>
    readonly DossierHandlers _h;
    /// <summary>
    /// When true, Render leaves out the number-card link.
    /// </summary>
    readonly bool _inNumberCard;
    readonly ScrollViewer _scroll;
    readonly TextBlock _name, _source, _kind, _origin, _note;
    readonly StackPanel _nowRows = new(), _recentRows = new(), _historyRows = new(), _moneyRows = new();
    readonly Control _now, _recent, _history, _money;
    readonly WrapPanel _links = new();
    readonly ContentControl _bar = new();
    /// <summary>
    /// Last bar input and the state derived from it; Update compares both against new values to
    /// decide whether the bar must be rebuilt.
    /// </summary>
    DossierBarInput _input;
    DossierBarState _state;
    /// <summary>
    /// Live call used for the mute state and the connected time. It is null until Update supplies
    /// one, and the timer then shows 0:00.
    /// </summary>
    PhoneCallView? _live;
    DispatcherTimer? _tick;
    /// <summary>
    /// Timer text of the current bar, or null when the bar has no timer action.
    /// </summary>
    TextBlock? _timer;
    /// <summary>
    /// Set once the hub's card lookup has finished, so Render can tell "still loading" apart from
    /// "no card exists".
    /// </summary>
    bool _loadDone;
    public CallerDossierView(IncomingCallerHub hub, string number, string signaling, PhoneCallView? call,
        DossierHandlers handlers, DossierBarInput input, bool bar, bool inNumberCard = false)
    {
        _hub = hub; _number = number; _signaling = signaling; _call = call; _h = handlers;
        _inNumberCard = inNumberCard;
        _input = input;
        _state = DossierBar.Of(input);
        // Row 0 holds the header, row 1 the content (with the bar it takes the remaining height,
        // so it can scroll), and row 2 the action rail.
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = bar ? new(1, GridUnitType.Star) : GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The header with its back button is built only when the bar is shown and a Close handler
        // exists.
        if (bar && handlers.Close is { } close)
        {
            var head = new DockPanel { Margin = new(0, 0, 0, 4) };
            var back = new Button { Content = new GarvoraIcon { Glyph = "\uF36A", FontSize = 10 },
                Width = 32, Height = 28, MinHeight = 0, MinWidth = 0, Focusable = false };
            WpfCompat.SetResourceReference(back, WpfCompat.get_StyleProperty(), "Garvora.Style.IconButton");
            back.TestId("dossier_close").A11yName(UiStrings.Close);
            back.ToolTip = UiStrings.Close;
            back.Click += (_, _) => close();
            DockPanel.SetDock(back, Dock.Right);
            head.Children.Add(back);
            head.Children.Add(Kit.Text(PhoneStrings.IncDosTitle, "Garvora.Text.Section"));
            Grid.SetRow(head, 0);
            Children.Add(head);
        }
        var content = new StackPanel();
        var who = new StackPanel();
        _name = Kit.Text(number, "Garvora.Text.Title");
        _name.TextTrimming = TextTrimming.CharacterEllipsis;
        who.Children.Add(_name);
        _source = Muted(Kit.Caption(""));
        _kind = Kit.Caption("");
        _kind.TextWrapping = TextWrapping.Wrap;
        _origin = Muted(Kit.Caption(""));
        _note = Kit.Caption("");
        _note.TextWrapping = TextWrapping.Wrap;
        who.Children.Add(_source);
        who.Children.Add(_kind);
        who.Children.Add(_origin);
        who.Children.Add(_note);
        // CallLineRow.For may return null, and then no line row is added.
        if (call is not null && CallLineRow.For(call) is { } line)
        {
            line.HorizontalAlignment = HorizontalAlignment.Left;
            who.Children.Add(line);
        }
        content.Children.Add(who.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCaller)));
        content.Children.Add((_now = Section(PhoneStrings.IncDosNow, _nowRows))
            .TestId(PhoneUiElements.Id(PhoneUiElement.IncomingDossierNow)));
        content.Children.Add((_recent = Section(PhoneStrings.IncDosRecent, _recentRows))
            .TestId(PhoneUiElements.Id(PhoneUiElement.IncomingDossierRecent)));
        content.Children.Add((_history = Section(PhoneStrings.IncDosHistory, _historyRows))
            .TestId(PhoneUiElements.Id(PhoneUiElement.IncomingDossierHistory)));
        // The money section starts collapsed; FillMoney shows it only when the dossier carries
        // money rows.
        _money = Section(PhoneStrings.IncDosMoney, _moneyRows);
        WpfCompat.set_Visibility(_money, Visibility.Collapsed);
        content.Children.Add(_money.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingDossierMoney)));
        _links.Margin = new(0, 10, 0, 0);
        content.Children.Add(_links.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingDossierLinks)));
        if (bar)
        {
            _scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new(0, 0, 4, 0) };
            Grid.SetRow(_scroll, 1);
            Children.Add(_scroll);
            var rail = new Border { Child = _bar, BorderThickness = new(0, 1, 0, 0), Padding = new(0, 8, 0, 0), Margin = new(0, 8, 0, 0) };
            WpfCompat.SetResourceReference(rail, Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
            Grid.SetRow(rail, 2);
            Children.Add(rail.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingDossierTimer)));
        }
        else
        {
            Grid.SetRow(content, 1);
            Children.Add(content);
        }
        // The first render uses whatever the hub already holds; the card lookup started on Loaded
        // fills in the rest later.
        Render();
        RenderBar();
        Loaded += (_, _) =>
        {
            // Unsubscribing first keeps a single subscription if the view is loaded again after
            // being unloaded.
            _hub.CardArrived -= OnCard;
            _hub.CardArrived += OnCard;
            // Not awaited here; when it completes, it triggers its own render.
            AwaitCardAsync();
            // Only bar views tick, and the null check keeps a repeated Loaded from starting a
            // second timer.
            if (_tick is null && bar)
            {
                _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _tick.Tick += (_, _) => RenderTimer();
                _tick.Start();
            }
        };
        Unloaded += (_, _) =>
        {
            _hub.CardArrived -= OnCard;
            _tick?.Stop();
            _tick = null;
        };
    }
    void RenderBar()
    {
        // At least one column, so an empty action list still yields a valid grid.
        var grid = new UniformGrid2(Math.Max(1, _state.Actions.Count));
        // Cleared so that RenderTimer cannot update a text block from an earlier bar; BarItem
        // assigns it again if the new state has a timer action.
        _timer = null;
        foreach (var action in _state.Actions)
        {
            var button = BarItem(action);
            // Unknown action ids map to null and are skipped.
            if (button is not null) grid.Add(button);
        }
        _bar.Content = _state.Actions.Count == 0 ? null : grid.Panel;
        // An empty action list collapses the whole rail content.
        WpfCompat.set_Visibility(_bar, _state.Actions.Count == 0 ? Visibility.Collapsed : Visibility.Visible);
        RenderTimer();
    }
    /// <summary>
    /// The timer case also stores its text block in _timer. The mic case passes the negation of the
    /// live call's mute flag to Mute, so each click toggles it; with no live call, the call counts
    /// as unmuted. The taken case names the answerer when LabelName is set and otherwise shows the
    /// generic colleague text.
    /// </summary>
    Control? BarItem(string id) => id switch
    {
        "call_decline" => IncomingActions.Decline(() => _h.Decline?.Invoke(), _h.DeclineMenu),
        "call_deflect" => IncomingActions.Top(CallButtons.Big("transfer", Kit.Blue, PhoneStrings.Transfer, "call_deflect", () => _h.Deflect?.Invoke())),
        "call_answer" => IncomingActions.Top(CallButtons.Big("phone", Kit.Green, PhoneStrings.Answer, "call_answer", () => _h.Answer?.Invoke())),
        "dossier_bar_timer" => _timer = Centered(Kit.Text("0:00", "Garvora.Text.Title").TestId("dossier_bar_timer")),
        "dossier_bar_mic" => CallButtons.Action(_live?.Muted == true ? "micOff" : "mic", PhoneStrings.Mic, _live?.Muted == true, _h.Mute is not null, "dossier_bar_mic",
            () => _h.Mute?.Invoke(_live?.Muted != true), _live?.Muted == true ? PhoneStrings.MicOff : PhoneStrings.MicOn),
        "dossier_bar_speaker" => CallButtons.Action("audio", PhoneStrings.Audio, false, _h.Audio is not null, "dossier_bar_speaker", () => _h.Audio?.Invoke()),
        "dossier_bar_end" => CallButtons.Big("callEnd", Kit.Red, PhoneStrings.End, "dossier_bar_end", () => _h.End?.Invoke()),
        "dossier_bar_back" => CallButtons.Action("phone", PhoneStrings.BackToCall, false, true, "dossier_bar_back", () => _h.Close?.Invoke()),
        "dossier_bar_missed" => Centered(Kit.Text(PhoneStrings.IncBarMissed, "Garvora.Text.Section").TestId("dossier_bar_missed")),
        "dossier_bar_call_back" => Kit.Button(PhoneStrings.TaskCall, true, "dossier_bar_call_back", () => _h.CallBack?.Invoke()),
        "dossier_bar_task" => Kit.Button(PhoneStrings.IncBarTaskCallback, false, "dossier_bar_task", () => _h.TaskCallBack?.Invoke()),
        "dossier_bar_taken" => Centered(Kit.Text(_state.LabelName is { } name ? PhoneStrings.RingAnsweredBy(name) : PhoneStrings.GridOutcomeColleague, "Garvora.Text.Section").TestId("dossier_bar_taken")),
        "dossier_bar_locked" => Centered(Kit.Text(PhoneStrings.IncBarLocked, "Garvora.Text.Section").TestId("dossier_bar_locked")),
        _ => null,
    };
    void RenderTimer()
    {
        if (_timer is null) return;
        // Elapsed whole seconds since the live call connected. With no live call or no connect
        // time, the difference is zero, and negative values clamp to zero. For example, 125 s
        // gives "2:05", and minutes do not roll into hours, so 3725 s gives "62:05".
        var sec = (int)Math.Max(0, (DateTimeOffset.UtcNow - (_live?.ConnectedAt ?? DateTimeOffset.UtcNow)).TotalSeconds);
        _timer.Text = $"{sec / 60}:{sec % 60:00}";
    }

    public DossierBarState State => _state;

    /// <summary>
    /// A new live call with unchanged input and state only refreshes the timer; the mic button
    /// keeps its old look until the bar is rebuilt.
    /// </summary>
    public void Update(DossierBarInput input, PhoneCallView? live)
    {
        _live = live;
        var state = DossierBar.Of(input);
        var segment = state != _state || input != _input;
        _input = input;
        _state = state;
        if (segment) RenderBar();
        else RenderTimer();
    }

    /// <summary>
    /// Unknown section names fall back to the "now" section. Before load, the scroll is deferred to
    /// Loaded, and that handler stays attached, so it runs on every later load as well.
    /// </summary>
    public void ScrollTo(string section)
    {
        Control target = section switch
        {
            "history" => _history,
            "recentCalls" => _recent,
            _ => _now,
        };
        if (IsLoaded)
        {
            target.BringIntoView();
            return;
        }
        Loaded += (_, _) => target.BringIntoView();
    }

    /// <summary>
    /// Marks loading as done and re-renders whether or not a card was found.
    /// </summary>
    async System.Threading.Tasks.Task AwaitCardAsync()
    {
        await _hub.CardFor(_number, null);
        _loadDone = true;
        Render();
    }

    void OnCard(string number)
    {
        // CardArrived fires for every number, so arrivals for other callers are ignored.
        if (number == _number) Render();
    }

    void Render()
    {
        Action<string>? business;
        // Without a call, a placeholder ringing view built from the number and signaling lets the
        // hub still produce header lines.
        var lines = _hub.Lines(_call ?? new PhoneCallView("", false, _number, _signaling, Garvora.Voip.VoipCallState.Ringing, DateTimeOffset.UtcNow), _signaling);
        _name.Text = lines.Name.Title;
        Set(_source, lines.NameSource);
        Set(_kind, lines.Kind);
        // Origin is shown only when no kind line is present.
        Set(_origin, lines.Kind is null ? lines.Origin : null);
        Set(_note, lines.Note is null ? null : PhoneStrings.IncNote + ": " + lines.Note);
        var (texts, unreachable) = _hub.Words();
        var card = _hub.Peek(_number);
        var dossier = CallerDossier.Build(card, texts, unreachable, Garvora.Phone.Api.DeviceTimeZone.IanaId(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // When the lookup has finished without a card, the sections are forced out of skeleton
        // mode and recent and history are hidden. The "now" section then shows the no-card
        // message.
        if (card is null && _loadDone) dossier = dossier with { Loaded = true, ShowRecent = false, ShowHistory = false };
        Fill(_nowRows, dossier.Loaded,
            dossier.Now.OrderBy(r => Array.IndexOf(NowRows, r.Id)).ToList(),
            card is null ? PhoneStrings.NoCallCard : PhoneStrings.IncDosNowEmpty);
        WpfCompat.set_Visibility(_recent, dossier.ShowRecent ? Visibility.Visible : Visibility.Collapsed);
        Fill(_recentRows, dossier.Loaded, dossier.Recent, PhoneStrings.IncDosRecentEmpty);
        WpfCompat.set_Visibility(_history, dossier.ShowHistory ? Visibility.Visible : Visibility.Collapsed);
        Fill(_historyRows, dossier.Loaded, dossier.History, PhoneStrings.IncDosHistoryEmpty);
        FillMoney(dossier.Money, texts);
        // Links are rebuilt on each render, and the row is collapsed when none apply.
        _links.Children.Clear();
        if (!_inNumberCard && _h.NumberCard is { } number)
            _links.Children.Add(Link(PhoneStrings.BrdNumTitle, "dossier_link_number_card", number));
        if (_h.AllCalls is { } all) _links.Children.Add(Link(PhoneStrings.AllCallsWithNumber, "dossier_link_all_calls", all));
        // The business link needs both an id from the dossier and a handler; the handler is copied
        // to a local so the lambda can capture it.
        if (dossier.BusinessId is { } business_id && (business = _h.Business) is not null)
            _links.Children.Add(Link(PhoneStrings.IncDosOpenBusiness, "dossier_link_business", () => business(business_id)));
        WpfCompat.set_Visibility(_links, _links.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// Null money collapses the section. Accent rows use the danger brush, and each row's key picks
    /// its test id, with unrecognised keys getting the debt id.
    /// </summary>
    void FillMoney(IReadOnlyList<MoneyRow>? money, PhoneTexts? texts)
    {
        _moneyRows.Children.Clear();
        WpfCompat.set_Visibility(_money, money is null ? Visibility.Collapsed : Visibility.Visible);
        if (money is null) return;
        var culture = IncomingCallerHub.UiCulture();
        foreach (var row in money)
        {
            var text = Kit.Text(CallerExtras.MoneyText(row, texts, culture), "Garvora.Text.Body");
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new(0, 3, 0, 3);
            if (row.Accent) WpfCompat.SetResourceReference(text, TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            AutomationProperties.SetName(text, text.Text);
            _moneyRows.Children.Add(text.TestId(row.Key switch
            {
                "incMoneyOverdue" => "dossier_money_overdue",
                "incMoneyOther" => "dossier_money_other",
                _ => "dossier_money_debt",
            }));
        }
    }

    /// <summary>
    /// Three outcomes: a skeleton block while not loaded, a muted empty caption for no items, or
    /// one control per row.
    /// </summary>
    void Fill(StackPanel rows, bool loaded, IReadOnlyList<DossierRow> items, string empty)
    {
        rows.Children.Clear();
        if (!loaded)
        {
            rows.Children.Add(new Border { Height = SkeletonHeight });
            return;
        }
        if (items.Count == 0)
        {
            rows.Children.Add(Muted(Kit.Caption(empty)));
            return;
        }
        foreach (var row in items) rows.Children.Add(Row(row));
    }
    Control Row(DossierRow row)
    {
        var content = new StackPanel { Margin = new(0, 3, 0, 3) };
        var text = Kit.Text(row.Text, "Garvora.Text.Body");
        text.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(text);
        if (row.Second is not null) content.Children.Add(Kit.Caption(row.Second));
        if (row.Third is { } third) content.Children.Add(Muted(Kit.Caption(third)));
        // Accessible name made of the non-null parts joined by ". "; for example, "Paid", null,
        // "Today" gives "Paid. Today".
        var name = string.Join(". ", new[] { row.Text, row.Second, row.Third }.Where(s => s is not null));
        // A row becomes a clickable button only when it has a call id and an OpenCall handler
        // exists.
        if (row.CallId is { } callId && _h.OpenCall is { } open)
        {
            var button = new Button { Content = content, Background = Brushes.Transparent, BorderThickness = new(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new(0), Cursor = Cursors.Hand };
            button.Click += (_, _) => open(callId);
            AutomationProperties.SetName(button, name);
            return button.TestId(row.Id);
        }
        AutomationProperties.SetName(content, name);
        return content.TestId(row.Id);
    }
    static Control Section(string title, StackPanel rows)
    {
        var panel = new StackPanel { Margin = new(0, 12, 0, 0) };
        panel.Children.Add(Kit.Label(title));
        panel.Children.Add(rows);
        return panel;
    }
    static Button Link(string text, string testId, Action click)
    {
        var button = Kit.TextButton(text, testId, click);
        button.Margin = new(0, 0, 12, 0);
        return button;
    }

    static T Centered<T>(T element) where T : Control
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        // Text blocks are also centre-aligned and wrapped, so long labels stay centred across
        // lines.
        if (element is TextBlock text)
        {
            text.TextAlignment = TextAlignment.Center;
            text.TextWrapping = TextWrapping.Wrap;
        }
        return element;
    }

    static TextBlock Muted(TextBlock text)
    {
        WpfCompat.SetResourceReference(text, TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }
    /// <summary>
    /// Null hides the block, while an empty string still leaves it visible with no text.
    /// </summary>
    static void Set(TextBlock text, string? value)
    {
        text.Text = value ?? "";
        WpfCompat.set_Visibility(text, value is null ? Visibility.Collapsed : Visibility.Visible);
    }
}
