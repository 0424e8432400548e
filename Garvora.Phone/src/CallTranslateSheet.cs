/*
 * Shows one call's translation settings and rebuilds its contents from the hub's per-call session
 * each time it renders. The body switches between a main view, drawn by RenderMain, and a language
 * picker, drawn by ShowPicker and RenderList. _pickGuest records which view is showing. Hub change
 * events are followed only between Loaded and Unloaded. They are merged into one posted render
 * through QueueRender and are ignored while the picker is open. Picking a row hands the code to
 * the session and returns to the main view. Done and a close requested by the session both invoke
 * the owner's close callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>The call page's translate sheet: the chosen languages, price and
/// status of the call's translation session, the Translate button and a
/// language picker.</summary>
internal sealed class CallTranslateSheet : UserControl
{
    private readonly StackPanel _body = new();
    /// <summary>
    /// The search box and list are created once and moved into each new picker, so the TextChanged
    /// handler wired in the constructor stays attached.
    /// </summary>
    private readonly WpfTextBox _search = new() { FontSize = 16, MinHeight = 36 };
    private readonly StackPanel _list = new();
    private readonly CallTranslateHub _hub;
    private readonly string _callId;
    private readonly Action _close;
    /// <summary>
    /// Null means the main view is showing; true means the guest side is being picked and false
    /// means the user's own side. QueueRender, RenderList and Pick all read it.
    /// </summary>
    private bool? _pickGuest;
    /// <summary>
    /// True while a render is posted to the dispatcher, so a burst of hub changes produces a single
    /// RenderMain.
    /// </summary>
    private bool _renderQueued;
    /// <summary>
    /// Maps each language code to its display label. It is rebuilt on every picker open, and
    /// RenderList indexes it by code for every language that Pick returns.
    /// </summary>
    private Dictionary<string, string> _names = new();

    /// <summary>The translate glyph shown on the turn-on press.</summary>
    internal const string TranslateGlyph = "\uF45B";

    public CallTranslateSheet(CallTranslateHub hub, string callId, Action close)
    {
        _hub = hub;
        _callId = callId;
        _close = close;
        this.TestId("translate-sheet").A11yName(PhoneStrings.CtrTitle);
        _search.TestId("translate-search").A11yName(PhoneStrings.CtrSearch);
        // Typing rebuilds only the list; RenderList returns at once when no picker is open.
        _search.TextChanged += (_, _) => RenderList();
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives
                .ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(16, 12, 20, 16), Child = _body },
        };
        Content = scroll;
        // Hub changes are only followed while the sheet is loaded.
        Loaded += (_, _) => _hub.Changed += QueueRender;
        // Leaving the tree stops following the hub and disarms the session if the hub still has
        // one. RenderMain also disarms before a close that the session requests.
        Unloaded += (_, _) =>
        {
            _hub.Changed -= QueueRender;
            Session?.Disarm();
        };
        // The first render runs in the constructor, before Loaded, so the sheet has content before
        // any hub change arrives.
        RenderMain();
    }

    /// <summary>
    /// Both properties query the hub again on each access, so they become null once the hub has no
    /// session for _callId.
    /// </summary>
    private CallTranslateSession? Session => _hub.For(_callId);
    private TranslateUi? Ui => _hub.For(_callId)?.Ui;

    /// <summary>Coalesces hub changes into one render; skipped while the
    /// picker owns the body.</summary>
    private void QueueRender()
    {
        if (_pickGuest is not null || _renderQueued)
            return;
        _renderQueued = true;
        // The flag is cleared inside the callback before rendering, so a change raised during
        // RenderMain queues another render. The picker check is repeated because the picker may
        // have opened between queueing and running.
        WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            _renderQueued = false;
            if (_pickGuest is null)
                RenderMain();
        });
    }

    private void RenderMain()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(PhoneStrings.CtrTitle, "Garvora.Text.Title"));
        var ui = Ui;
        // Here the view shows only a message and Done, because there is no session to read.
        if (ui is null)                 // the session is gone: Done still closes
        {
            _body.Children.Add(Kit.Text(PhoneStrings.CtrUnavailable, "Garvora.Text.Body", 8)
                .TestId("translate-state"));
            _body.Children.Add(DoneButton());
            return;
        }
        // The close is posted rather than called, so the rest of this render still completes
        // before the owner closes the sheet.
        if (ui.CloseSheet)
        {
            Session?.Disarm();
            WpfCompat.BeginInvoke(Dispatcher, _close);
        }
        _body.Children.Add(Kit.Caption(PhoneStrings.CtrIntro, 4));
        var mine = Kit.NavRow(PhoneStrings.CtrMyLang, _hub.LangName(ui.MyLang),
            "translate-my-lang", () => ShowPicker(guest: false),
            text => LanguageFlag.WithText(ui.MyLang, text));
        // Both language rows are disabled while the session reports Busy.
        mine.IsEnabled = !ui.Busy;
        _body.Children.Add(mine);
        // "auto" is the guest-side code for automatic detection. It shows the auto label instead
        // of a language name, and the block below adds a caption with either the detected language
        // or a waiting message.
        var guest = Kit.NavRow(PhoneStrings.CtrGuestLang,
            ui.GuestLang == "auto" ? PhoneStrings.CtrAuto : _hub.LangName(ui.GuestLang),
            "translate-guest-lang", () => ShowPicker(guest: true),
            text => LanguageFlag.WithText(ui.GuestLang, text));
        guest.IsEnabled = !ui.Busy;
        _body.Children.Add(guest);
        if (ui.GuestLang == "auto")
        {
            var detected = Kit.Caption(ui.Detected is { } d
                ? PhoneStrings.CtrAutoDetected(_hub.LangName(d))
                : PhoneStrings.CtrAutoWaiting, 2);
            detected.Margin = new Thickness(16, 0, 0, 4);
            _body.Children.Add(detected.TestId("translate-detected"));
        }
        _body.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 4) });
        var active = PhoneTranslateStates.IsActive(ui.State);
        // The disclosure caption appears only when the status asks for it and translation is not
        // active.
        if (ui.Status?.Disclose == true && !active)
            _body.Children.Add(Kit.Caption(PhoneStrings.CtrDisclose, 4));
        // The price caption is added only when CallTranslateLogic.Price yields a value for the
        // per-minute charge.
        if (CallTranslateLogic.Price(ui.Status?.ChargePerMinuteUsd) is { } price)
            _body.Children.Add(Kit.Caption(PhoneStrings.CtrPrice(price), 4));
        var session = Session;
        // A block from CallTranslateFlow, when it returns one for this session, goes between the
        // captions and the Translate button.
        if (session is not null &&
            CallTranslateFlow.Block(session, _hub.LangName, true, null) is { } block)
        {
            _body.Children.Add(block);
        }
        _body.Children.Add(TranslateButton(ui));
        if (StateText(ui) is { } stateText)
            _body.Children.Add(stateText);
        if (ui.SourceLabelKey is { } label)
        {
            var source = Kit.Caption(PhoneStrings.Table.Get(label), 0)
                .TestId("translate-source");
            source.TextWrapping = TextWrapping.Wrap;
            _body.Children.Add(source);
        }
        _body.Children.Add(DoneButton());
    }

    private Button TranslateButton(TranslateUi ui)
    {
        // The label, the icon choice and the primary style all derive from the model's Kind.
        // Progress kinds get a spinner, TurnOff gets its own glyph, and any other kind gets
        // TranslateGlyph.
        var model = ui.Button;
        var text = PhoneStrings.Table.Get(PhoneTranslateButtons.LabelKey(model.Kind));
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                PhoneTranslateButtons.Progress(model.Kind)
                    ? new Spinner { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
                        }
                    : new GarvoraIcon
                        {
                            Glyph = model.Kind == PhoneTranslateButton.TurnOff
                                ? "\uF13E" : TranslateGlyph,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
            },
        };
        // TurnOn is captured when the button is built, so a click applies this render's value. The
        // session is looked up only at click time, so a missing session makes the click do
        // nothing.
        var turnOn = model.TurnOn;
        var button = Kit.Button(text,
                primary: PhoneTranslateButtons.Style(model.Kind) ==
                    PhoneTranslateButtonStyle.Primary,
                testId: "translate-button",
                onClick: () => Session?.SetOnAsync(turnOn));
        // The icon-and-text panel replaces the content that Kit.Button was given.
        button.Content = content;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.MinHeight = 44;
        button.Margin = new Thickness(0, 12, 0, 4);
        button.IsEnabled = model.Enabled;
        return button;
    }

    /// <summary>The status line under the big button.</summary>
    private static TextBlock? StateText(TranslateUi ui)
    {
        // Arms are tried in order and the first match wins: an explained entry while not active,
        // the server's message, stuck, switching, same language, then the Starting or On label.
        // For example, an On state with no earlier match gives the On label with alert true, while
        // Starting gives alert false.
        var active = PhoneTranslateStates.IsActive(ui.State);
        (string Text, bool Alert)? line = ui switch
        {
            { Entry: TranslateEntry.Explained e } when !active =>
                (PhoneStrings.Table.Get(e.LabelKey), false),
            { MessageKey: { } key } => (PhoneStrings.Table.Get(key), true),   // server's words
            { Stuck: true }     => (PhoneStrings.CtrStateError, true),
            { Switching: true } => (PhoneStrings.CtrSwitching, false),
            { SameLang: true }  => (PhoneStrings.CtrTkSameLang, false),
            { State: PhoneTranslateState.Starting or PhoneTranslateState.On } =>
                (PhoneStrings.Table.Get(PhoneTranslateStates.LabelKey(ui.State)),
                    ui.State == PhoneTranslateState.On),
            _ => null,
        };
        if (line is not { } value)
            return null;
        var (text, alert) = value;
        var tb = Kit.Caption(text, 0).TestId("translate-state");
        tb.TextWrapping = TextWrapping.Wrap;
        if (alert)
            tb.Foreground = Kit.Red;
        // A polite live region lets screen readers announce a status change without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(tb, AutomationLiveSetting.Polite);
        return tb;
    }

    private Button DoneButton()
    {
        // Done calls the owner's close callback directly, and it is present even when the session
        // is gone.
        var b = Kit.Button(PhoneStrings.CtrDone, testId: "translate-done",
            onClick: _close);
        b.HorizontalAlignment = HorizontalAlignment.Right;
        b.Margin = new Thickness(0, 12, 0, 0);
        return b;
    }

    // ---- language picker -------------------------------------------------

    private void ShowPicker(bool guest)
    {
        // Setting this before anything else makes QueueRender ignore hub changes while the picker
        // is on screen.
        _pickGuest = guest;
        _body.Children.Clear();
        var back = Kit.TextButton("‹ " + (guest ? PhoneStrings.CtrGuestLang
                : PhoneStrings.CtrMyLang), "translate-picker-back", () => ShowMain());
        back.HorizontalAlignment = HorizontalAlignment.Left;
        var tasks = new StackPanel();
        tasks.Children.Add(back);
        tasks.Children.Add(Kit.Caption(PhoneStrings.CtrSearch, 8));
        var ui = _hub.UiTag;
        // The labels are built for the hub's current UI tag, so a reopened picker reflects any
        // change to that tag.
        _names = CallTranslateLanguages.All.ToDictionary(l => l.Code,
            l => CallTranslateLogic.Label(l, ui));
        // Clearing the text resets the filter on each open.
        _search.Text = "";
        // The search box and the list are kept across opens; they leave the picker drawn before.
        (_search.Parent as Panel)?.Children.Remove(_search);
        (_list.Parent as Panel)?.Children.Remove(_list);
        tasks.Children.Add(_search);
        tasks.Children.Add(_list);
        _body.Children.Add(TaskGroup.Of(tasks, "translate-picker", PhoneStrings.CtrPickTitle));
        // The list is rendered explicitly once the search box and list sit in the new picker.
        RenderList();
        // Focus the search box once the picker has been laid out.
        WpfCompat.BeginInvoke(Dispatcher, DispatcherPriority.Input,
            () => _search.Focus());
    }

    private void ShowMain()
    {
        // Clearing _pickGuest lets queued hub renders run again and turns RenderList into a no-op.
        _pickGuest = null;
        RenderMain();
    }

    private void RenderList()
    {
        // The method does nothing unless the picker is open and the hub still has a session.
        if (_pickGuest is not { } guest || Session is not { } session)
            return;
        _list.Children.Clear();
        var current = guest ? session.Ui.GuestLang : session.Ui.MyLang;
        var names = _names;
        // Pick splits the languages into recent and full lists from the hub's Recent entries and
        // the search text, using the labels in the names map.
        var m = CallTranslateLogic.Pick(_hub.Recent, _search.Text, l => names[l.Code]);
        // The Auto row is offered only for the guest side and only when the search text is empty
        // or whitespace.
        if (guest && _search.Text.Trim().Length == 0)
            _list.Children.Add(Row(PhoneStrings.CtrAuto, current == "auto",
                "translate-lang-auto", "auto"));
        // Headings and the recent section appear only when some recent language matches. Recent
        // rows get a "-recent" test id suffix, so they stay distinct from the same language in the
        // full list.
        if (m.Recent.Count > 0)
        {
            _list.Children.Add(Kit.Label(PhoneStrings.CtrRecent, 12));
            foreach (var lang in m.Recent)
                _list.Children.Add(Row(names[lang.Code], lang.Code == current,
                    PhoneTranslateModel.AnchorLang(lang.Code) + "-recent", lang.Code));
            _list.Children.Add(Kit.Label(PhoneStrings.CtrAllLangs, 12));
        }
        foreach (var lang in m.All)
            _list.Children.Add(Row(names[lang.Code], lang.Code == current,
                PhoneTranslateModel.AnchorLang(lang.Code), lang.Code));
        // The no-match caption depends only on the full list being empty.
        if (m.All.Count == 0)
            _list.Children.Add(Kit.Caption(PhoneStrings.CtrNoMatch, 12));
    }

    /// <summary>
    /// The language code doubles as the flag key, so the Auto row passes "auto" to LanguageFlag.Of.
    /// </summary>
    private Button Row(string title, bool selected, string testId, string code) =>
        LangRow(title, selected, testId, code, () => Pick(code));

    /// <summary>A language row: flag on the left, the title, and a check mark
    /// when selected.</summary>
    internal static Button LangRow(string title, bool selected, string testId,
        string flag, Action pick)
    {
        // The check mark is added first and docked right, and the flag is docked left. The title
        // is added last and fills the remaining width.
        var dock = new DockPanel { LastChildFill = true };
        if (selected)
        {
            var check = Kit.Text("✓", "Garvora.Text.Section");
            check.SetResourceReference(TextBlock.ForegroundProperty,
                "Garvora.Brand.Accent.Brush");
            DockPanel.SetDock(check, Dock.Right);
            dock.Children.Add(check);
        }
        var flagBox = LanguageFlag.Of(flag);
        flagBox.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(flagBox, Dock.Left);
        dock.Children.Add(flagBox);
        dock.Children.Add(Kit.Text(title));
        var b = new Button
        {
            Content = dock,
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 8, 6),
            MinHeight = 44,
        };
        if (selected)
            b.SetResourceReference(Button.BackgroundProperty,
                "Garvora.Brand.SurfaceAlt.Brush");
        b.TestId(testId).A11yName(title);
        // The item status carries the check mark or an empty string, so assistive technology
        // reports which row is selected.
        AutomationProperties.SetItemStatus(b, selected ? "✓" : "");
        b.Click += (_, _) => pick();
        return b;
    }

    /// <summary>Applies the picked language to the side being picked and
    /// returns to the main view.</summary>
    private void Pick(string code)
    {
        if (Session is not { } session || _pickGuest is not { } guest)
            return;
        // The pick calls are not awaited, so ShowMain redraws from the current state at once.
        // Later hub changes then queue fresh renders.
        if (guest)
            session.PickGuestAsync(code);
        else
            session.PickMineAsync(code);
        ShowMain();
    }
}
