/*
 * Builds the solo intercom page and keeps redrawing it from the state a SoloHub exposes: its UI
 * state, a session view that may be null, its plan and its device list. OnShown subscribes once to
 * the hub's Changed event and opens the hub, and OnClosed unsubscribes and closes it. Every change
 * goes through Queue, which posts at most one Render to the dispatcher at a time. Render rebuilds
 * the top area, the two side panes and the bottom bar. The talk button keeps its own press state
 * so that a tap latches the mic and a hold is push-to-talk, and Render leaves the bottom bar alone
 * while a press is in progress.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using PhoneStrings = Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>
/// The solo intercom: one device shared by a staff member and a guest, each
/// side in its own language. A plain stack page driven by <see cref="SoloHub"/>.
/// </summary>
public sealed class IntercomSoloPage : StackPage
{
    private readonly PhoneShell _shell;
    private readonly SoloHub _hub;
    /// <summary>
    /// The three containers are created once and refilled on each render, so the dock layout built
    /// in the constructor never changes.
    /// </summary>
    private readonly StackPanel _top = new IdStack();
    private readonly Grid _sides = new IdGrid();
    private readonly StackPanel _bottom = new IdStack();
    /// <summary>
    /// _queued marks a render already posted, _hooked marks the Changed subscription, and _devOpen
    /// remembers whether the audio disclosure was open, since that disclosure is recreated on every
    /// render.
    /// </summary>
    private bool _queued, _hooked, _devOpen;
    /// <summary>Hold past this and it is a push-to-talk, else a toggle.</summary>
    private const int TapMs = 350;

    /// <summary>
    /// Returns without pushing when the host has no solo hub or a solo page is already on top, so
    /// repeated opens never stack duplicates.
    /// </summary>
    public static void Open(PhoneShell shell)
    {
        var hub = shell.Host.Solo;
        if (hub is null || shell.Pages.Top is IntercomSoloPage) return;
        shell.Pages.Push(new IntercomSoloPage(shell, hub));
    }

    private IntercomSoloPage(PhoneShell shell, SoloHub hub)
    {
        _shell = shell;
        _hub = hub;
        Title = PhoneStrings.CtrSoTitle;
        var dock = new IdDock { LastChildFill = true };
        // The top area scrolls within 420 units of height, so a long run of notes or an offer
        // cannot squeeze the side panes out of view.
        var scroll = new ScrollViewer { Focusable = false, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, MaxHeight = 420, Content = _top };
        DockPanel.SetDock(scroll, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom);
        dock.Children.Add(scroll);
        dock.Children.Add(_bottom);
        // The sides are added last, so LastChildFill gives them whatever height is left between
        // the top area and the bottom bar.
        dock.Children.Add(_sides.TestId("icom-solo-feed"));
        dock.TestId("icom-solo");
        Content = new IdBorder
        {
            Padding = new Avalonia.Thickness(16, 12, 20, 16),
            Child = dock,
        }.TestId(Garvora.Phone.UiModel.PhoneUiElements.Id(Garvora.Phone.UiModel.PhoneUiElement.IntercomSoloPage));
        // This first render uses whatever state the hub already holds, before OpenAsync has run.
        Render();
    }

    protected override void OnShown()
    {
        // However often OnShown runs, the handler is added only once.
        if (!_hooked) { _hooked = true; _hub.Changed += Queue; }
        // The load is not awaited, so the page shows at once and redraws when the hub has opened.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        await _hub.OpenAsync();
        // Queues a redraw after opening even if the hub raised no Changed event along the way.
        Queue();
    }

    protected override void OnClosed()
    {
        // Back out of the page: the solo session stops.
        if (_hooked) { _hooked = false; _hub.Changed -= Queue; }
        // The hub is closed whether or not the handler was attached.
        _hub.Close();
    }

    private void Queue()
    {
        // Coalesces bursts: any number of Changed events before the dispatcher runs yield one
        // Render. The flag is cleared inside the callback before Render, so a change raised during
        // a render queues a fresh one.
        if (_queued) return;
        _queued = true;
        WpfCompat.BeginInvoke(Dispatcher, () => { _queued = false; Render(); });
    }

    private void Render()
    {
        // Every render replaces the controls, the bottom bar only while the talk button is not
        // held. Focus is captured before the clearing and restored at the end so keyboard users
        // keep their place.
        var focusTag = IntercomFocus.Capture(this);
        // u is the hub's standing UI state and v the current session's view, which may be null.
        // Throughout, values are read from v first and fall back to u.
        var u = _hub.Ui;
        var v = _hub.View;
        var caps = u.HardCaps;
        // on is true only when a view exists and reports On, which decides between the stop and
        // start buttons below.
        var on = v?.On == true;
        var plan = v?.Plan ?? u.Plan;

        _top.Children.Clear();
        _top.Children.Add(Langs(u, v));

        // STATE LINE. One fixed key per state; nothing when there is none.
        if (SoloRules.StateKey(v, caps) is { } stateKey)
        {
            var state = Kit.Text(IntercomSimpleUi.Str(stateKey), "Garvora.Text.Section", 12).TestId("icom-solo-state");
            state.TextWrapping = TextWrapping.Wrap;
            // State keys are PhoneStrings member names resolved by IntercomSimpleUi.Str, so the
            // missing-headset state is recognised by comparing against its nameof and coloured as
            // danger.
            if (stateKey == nameof(PhoneStrings.CtrSoNoHeadset)) Kit.Colored(state, "Garvora.Brand.Danger.Brush");
            // A polite live region lets screen readers announce the new state without interrupting
            // speech already in progress.
            Avalonia.Automation.AutomationProperties.SetLiveSetting(state, Avalonia.Automation.AutomationLiveSetting.Polite);
            _top.Children.Add(state);
        }

        // HINT, always.
        var hint = Kit.Caption(IntercomSimpleUi.Str(SoloRules.HintKey(v, caps)), 4);
        hint.TextWrapping = TextWrapping.Wrap;
        _top.Children.Add(hint);

        // NOTES, one caption each, in a card.
        var notes = SoloRules.NoteKeys(v, plan, caps);
        // The notes card is added only when SoloRules returns at least one key.
        if (notes.Count > 0)
        {
            var noteStack = new IdStack();
            foreach (var note in notes)
            {
                var n = Kit.Caption(IntercomSimpleUi.Str(note), 4);
                n.TextWrapping = TextWrapping.Wrap;
                noteStack.Children.Add(n);
            }
            _top.Children.Add(Kit.Card(noteStack.TestId("icom-solo-note"), 8));
        }

        // Each optional block below adds nothing when its source is absent: no error key, no open
        // offer, or a plan in which SoloRules hides the mode choice.
        if (u.ErrorKey is { } errorKey) _top.Children.Add(Error(IntercomSimpleUi.Str(errorKey)));
        if (Offer(v) is { } offer) _top.Children.Add(offer);
        if (SoloRules.ShowMode(plan)) _top.Children.Add(Mode(plan));
        _top.Children.Add(Devices(caps));
        _top.Children.Add(Kit.SwitchRow(PhoneStrings.CtrSoGuestFacing, PhoneStrings.CtrSoGuestFacingHint, v?.GuestFacing ?? u.GuestFacing, "icom-solo-guest-facing", on2 => _hub.SetGuestFacing(on2)));
        RenderSides(u, v);

        // While the talk button is held, the bottom bar stays: a new button would take the
        // pointer's capture and end the hold. The release draws it again.
        if (_down) { IntercomFocus.Restore(this, focusTag); return; }
        _bottom.Children.Clear();
        // Whether the talk button appears is up to SoloRules.ShowTalk, and the button is built
        // from the session plan rather than the fallback plan.
        if (SoloRules.ShowTalk(v)) _bottom.Children.Add(Talk(v!.Plan));
        // Only one reason is shown. Availability that is explicitly false wins over a session
        // failure. A null Available counts as neither false nor a failure, so it shows nothing
        // here. The owner flag is false when the host has no intercom.
        if (u.Available == false)
            _bottom.Children.Add(Error(Garvora.Phone.Intercom.CallIntercomLogic.ReasonText(u.Reason!, _shell.Host.Intercom?.Entry.Owner == true, IntercomSimpleUi.Str)));
        else if (v?.Fail is { } fail)
            _bottom.Children.Add(Error(Garvora.Phone.Intercom.CallIntercomLogic.ReasonText(fail, _shell.Host.Intercom?.Entry.Owner == true, IntercomSimpleUi.Str)));
        if (on)
        {
            var stop = Kit.Button(PhoneStrings.CtrIcGuestEnd, false, "icom-solo-stop", () => _hub.Stop());
            stop.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            _bottom.Children.Add(stop);
        }
        else
        {
            // The label reads connecting while probing or loading. StartAsync is not awaited; its
            // results come back through Changed.
            var start = Kit.Button((u.Probing || u.Loading) ? PhoneStrings.CtrIcConnecting : PhoneStrings.CtrSoStart, true, "icom-solo-start", () => _ = _hub.StartAsync());
            start.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            // Enabled only with a headset, availability known to be true and no probe running. For
            // example, a headset present with Available still null leaves the button disabled.
            // Loading alone does not disable it.
            start.IsEnabled = caps.Headset && u.Available == true && !u.Probing;
            _bottom.Children.Add(start);
        }
        IntercomFocus.Restore(this, focusTag);
    }

    private static Control Error(string text)
    {
        var t = Kit.Colored(Kit.Caption(text, 8), "Garvora.Brand.Danger.Brush");
        t.TextWrapping = TextWrapping.Wrap;
        // Announced at once by screen readers.
        Avalonia.Automation.AutomationProperties.SetLiveSetting(t, Avalonia.Automation.AutomationLiveSetting.Assertive);
        return t;
    }

    /// <summary>
    /// Two equal LANGUAGE chips. Mine is what I want speech in, the guest's
    /// what they understand. No auto on my side.
    /// </summary>
    private Control Langs(SoloUi u, SoloView? v)
    {
        // My language falls back from the session view to the staff setting, then to the language
        // derived from the UI tag.
        var mine = v?.MyLang ?? u.StaffLang ?? SoloHub.LangOfUi(IntercomUi.UiTag);
        // A null guest language means auto-detect and is shown with the auto label.
        var guest = v?.PeerLang ?? u.PeerChosen;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var myBox = LangBox(PhoneStrings.CtrMyLang, IntercomUi.LangName(mine), "icom-solo-my-lang", () => PickLang(false));
        var peerBox = LangBox(PhoneStrings.CtrGuestLang, guest is null ? PhoneStrings.CtrAuto : IntercomUi.LangName(guest), "icom-solo-guest-lang", () => PickLang(true));
        peerBox.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        Grid.SetColumn(peerBox, 1);
        grid.Children.Add(myBox);
        grid.Children.Add(peerBox);
        return grid;
    }

    private static Button LangBox(string label, string value, string testId, Action onClick)
    {
        var b = Kit.NavRow(label, value, testId, onClick);
        // The automation name joins the label and the value so a screen reader reads both, for
        // example the label, a colon, then the language name.
        Avalonia.Automation.AutomationProperties.SetName(b, label + ": " + value);
        return b;
    }

    /// <summary>
    /// Opens the language list for my side or the guest's. For the guest a
    /// null pick means auto; for my side it is ignored.
    /// </summary>
    private async Task PickLang(bool guest)
    {
        var u = _hub.Ui;
        // For the guest side this reads PeerChosen, the user's explicit choice, not the detected
        // PeerLang; view first, then UI state.
        var current = guest ? _hub.View?.PeerChosen ?? u.PeerChosen : _hub.View?.MyLang ?? u.StaffLang;
        // The dialog is declared before the list so the pick callback can close it. A pick can
        // only happen after the dialog below has been assigned and shown.
        GarvoraDialog? dialog = null;
        var list = IntercomUi.LangList(current, code =>
        {
            // A null code is passed on for the guest to mean auto. For my side a null is dropped,
            // though the dialog still closes.
            if (guest) _hub.SetPeerLang(code);
            else if (code is not null) _hub.SetMyLang(code);
            dialog?.RequestClose(true);
        }, guest, testId: guest ? "icom-solo-guest-lang-list" : "icom-solo-my-lang-list");
        dialog = new GarvoraDialog
        {
            Title = guest ? PhoneStrings.CtrGuestLang : PhoneStrings.CtrMyLang,
            Content = new ScrollViewer { MaxHeight = 420, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = list },
            PrimaryText = PhoneStrings.CtrIcGuestClose,
            ShowSecondary = false,
        }.TestId("icom-solo-lang-pick");
        await GarvoraDialogs.ShowAsync(_shell, dialog);
    }

    /// <summary>
    /// One YES / NO prompt for both offer kinds: switch to another language,
    /// or keep the same one.
    /// </summary>
    private Control? Offer(SoloView? v)
    {
        var offer = v?.Offer;
        // Returns null for no offer or a collapsed one, so Render adds nothing.
        if (offer is null || offer.Collapsed) return null;
        // Any kind other than "same" is treated as a switch offer.
        var same = offer.Kind == "same";
        var name = IntercomUi.LangName(offer.Lang);
        // v is non-null here because offer came from it. When the offer names no source language,
        // the guest's current language is used.
        var from = IntercomUi.LangName(offer.From ?? v!.PeerLang);
        var stack = new IdStack();
        var body = Kit.Text(same ? PhoneStrings.CtrOfferSame : PhoneStrings.CtrOfferSwitch(name), "Garvora.Text.Body", 0);
        body.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(body);
        var row = new Avalonia.Controls.WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        // Both answers send the offer id captured at render time, so a reply always refers to the
        // offer that was on screen.
        row.Children.Add(Kit.Button(same ? PhoneStrings.CtrOfferSameYes : PhoneStrings.CtrOfferSwitchYes(name), true, "icom-lang-offer-yes", () => _hub.AnswerOffer(offer.Id, true)));
        var no = Kit.Button(same ? PhoneStrings.CtrOfferSameNo : PhoneStrings.CtrOfferSwitchNo(from), false, "icom-lang-offer-no", () => _hub.AnswerOffer(offer.Id, false));
        no.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        row.Children.Add(no);
        stack.Children.Add(row);
        return Kit.Card(stack.TestId("icom-lang-offer"), 8);
    }

    private Control Mode(SoloPlan plan)
    {
        var stack = new IdStack();
        // Two equal buttons, the current mode primary.
        var row = new Avalonia.Controls.WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        // The button whose mode matches plan.Talk is the primary one. The strings "auto" and "ptt"
        // are both compared here and sent to SetTalk.
        row.Children.Add(Kit.Button(PhoneStrings.CtrSoModeAuto, plan.Talk == "auto", "icom-solo-mode-auto", () => _hub.SetTalk("auto")));
        var ptt = Kit.Button(PhoneStrings.CtrSoModePtt, plan.Talk == "ptt", "icom-solo-mode-ptt", () => _hub.SetTalk("ptt"));
        ptt.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        row.Children.Add(ptt);
        stack.Children.Add(row);
        var hint = Kit.Caption(PhoneStrings.CtrSoModeHint, 4);
        hint.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(hint);
        return stack.TestId("icom-solo-mode");
    }

    /// <summary>
    /// THE TALK BUTTON. It handles pointer press and release itself: a short
    /// tap latches the mic open until the next tap, a hold is push-to-talk.
    /// A click without a pointer toggles.
    /// </summary>
    private Control Talk(SoloPlan plan)
    {
        var stack = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        // The label switches to done while the mic is latched. A click right after a pointer
        // release is swallowed through _pointer, so only clicks without a pointer, such as
        // keyboard ones, reach Toggle.
        var button = Kit.Button(_latched ? PhoneStrings.CtrSoTalkDone : PhoneStrings.CtrSoTalk, true, "icom-solo-talk", () => { if (_pointer) { _pointer = false; return; } Toggle(); });
        button.MinHeight = 64;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Tunnel routing with handled events included lets these handlers see press and release
        // even though the Button handles them itself. Only the left button starts a press.
        button.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) Press();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        button.AddHandler(InputElement.PointerReleasedEvent, (_, _) => Release(), Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        // Losing capture mid-press, for example when the button is replaced, ends the press as a
        // release would.
        button.PointerCaptureLost += delegate
        {
            if (_down) Release();
        };
        stack.Children.Add(button);
        var hint = Kit.Caption(IntercomSimpleUi.Str(SoloRules.TalkHintKey(plan)), 4);
        hint.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(hint);
        return stack;
    }

    /// <summary>
    /// _latched means a tap left the mic open, _down means a press is in progress, _pointer marks
    /// the next click as coming from a pointer, and _downAt is when the press began.
    /// </summary>
    private bool _latched, _down, _pointer;
    private DateTime _downAt;

    private void Press()
    {
        // Repeated press events during one press are ignored.
        if (_down) return;
        _down = true;
        _downAt = DateTime.UtcNow;
        // When already latched, the press does not open the mic again; the release that follows
        // closes it.
        if (!_latched) _hub.Ptt(true);
    }

    private void Release()
    {
        if (!_down) return;
        _down = false;
        _pointer = true;
        // With TapMs at 350, a 200 ms press counts as a tap and latches the mic open, while a 600
        // ms press is a hold and closes the mic on release. Any release while latched unlatches
        // and closes, whatever its length.
        var tap = (DateTime.UtcNow - _downAt).TotalMilliseconds < TapMs;
        if (_latched) { _latched = false; _hub.Ptt(false); }
        else if (tap) _latched = true;     // one tap opens, next ends
        else _hub.Ptt(false);              // hold = push-to-talk
        // Queues a redraw for the new label. Because _down is now false, that render also rebuilds
        // the bottom bar.
        Queue();
    }

    private void Toggle()
    {
        // Flips the latch and sends the new state straight to the hub, with no timing involved.
        _latched = !_latched;
        _hub.Ptt(_latched);
        Queue();
    }

    private Control Devices(SoloCaps caps)
    {
        // The disclosure starts open when the user left it open, or when capabilities are known
        // and no headset was found, which puts the device pickers in view.
        return Kit.Disclosure(PhoneStrings.Audio, "icom-solo-devices", () =>
        {
            var prefs = _shell.Host.Prefs;
            var stack = new IdStack();
            stack.Children.Add(Kit.Label(PhoneStrings.CtrSoForMe, 4));
            stack.Children.Add(Kit.Caption(PhoneStrings.Mic, 0));
            // My pickers store the choice and apply both current ids to the media layer at once.
            // The guest pickers below only store the preference.
            stack.Children.Add(Picker("input", prefs.AudioInput, "icom-solo-dev-me-in", id =>
            {
                prefs.AudioInput = id;
                _ = _shell.Host.Media?.SelectDevicesAsync(id, prefs.AudioOutput);
            }));
            stack.Children.Add(Kit.Caption(PhoneStrings.WinSpeaker, 0));
            stack.Children.Add(Picker("output", prefs.AudioOutput, "icom-solo-dev-me-out", id =>
            {
                prefs.AudioOutput = id;
                _ = _shell.Host.Media?.SelectDevicesAsync(prefs.AudioInput, id);
            }));
            stack.Children.Add(Kit.Label(PhoneStrings.CtrSoForGuest, 12));
            stack.Children.Add(Kit.Caption(PhoneStrings.Mic, 0));
            stack.Children.Add(Picker("input", prefs.SoloGuestInput, "icom-solo-dev-guest-in", id => prefs.SoloGuestInput = id));
            stack.Children.Add(Kit.Caption(PhoneStrings.WinSpeaker, 0));
            stack.Children.Add(Picker("output", prefs.SoloGuestOutput, "icom-solo-dev-guest-out", id => prefs.SoloGuestOutput = id));
            return stack;
        }, open: _devOpen || (!caps.Headset && _hub.Ui.Caps is not null), toggled: o => _devOpen = o);
    }

    /// <summary>
    /// A mic/speaker picker for one slot, system default first. A pick is
    /// stored and the devices are checked again.
    /// </summary>
    private ComboBox Picker(string kind, string? selected, string testId, Action<string?> onPick)
    {
        var box = new ComboBox { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Avalonia.Thickness(0, 2, 0, 8) };
        box.TestId(testId);
        // The first entry carries a null tag, meaning the system default.
        box.Items.Add(new ComboBoxItem { Content = PhoneStrings.WinSystemDefault, Tag = null });
        // Only devices of the requested kind are listed, and the ids "default" and
        // "communications" are left out.
        foreach (var device in _hub.Devices.Where(d => d.Kind == kind && d.Id is not ("default" or "communications")))
            box.Items.Add(new ComboBoxItem { Content = device.Label.Length > 0 ? device.Label : device.Id, Tag = device.Id });
        // FindIndex gives -1 when the stored id is not listed, and Max turns that into 0, the
        // system default. A null selection matches the default entry directly.
        box.SelectedIndex = Math.Max(0, box.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (string?)i.Tag == selected));
        // The handler is attached after the initial selection, so setting SelectedIndex does not
        // fire a pick. Each real pick stores the choice, then rechecks devices with warnings.
        box.SelectionChanged += delegate
        {
            onPick((box.SelectedItem as ComboBoxItem)?.Tag as string);
            _ = _hub.CheckDevicesAsync(warn: true);
        };
        return box;
    }

    /// <summary>
    /// THE TWO SIDES: mine, and the guest's, turned 180 degrees for someone
    /// facing me across the screen. The guest side exists only while the
    /// guest panel is shown.
    /// </summary>
    private void RenderSides(SoloUi u, SoloView? v)
    {
        // Rows and children are both cleared, so a hidden guest side leaves no empty row behind.
        _sides.Children.Clear();
        _sides.RowDefinitions.Clear();
        var guestShown = SoloRules.GuestPanelShown(v, v?.GuestFacing ?? u.GuestFacing);
        // Without a session view, empty panels stand in: mine in the staff language, the guest's
        // in the chosen or default guest language.
        var me = v?.Me ?? SoloPanel.Empty("me", u.StaffLang, false);
        var guest = v?.Guest ?? SoloPanel.Empty("guest", u.PeerChosen ?? u.DefaultGuestLang, guestShown);
        _sides.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var meSide = Side(me, false);
        meSide.TestId("icom-solo-me-panel");
        _sides.Children.Add(meSide);
        if (!guestShown) return;   // a hidden panel occupies nothing
        _sides.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var guestSide = Side(guest, true);
        guestSide.TestId("icom-solo-guest-panel");
        guestSide.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        // The rotation is about the centre, so the guest pane turns in place within its row.
        guestSide.RenderTransformOrigin = Avalonia.RelativePoint.Center;
        guestSide.RenderTransform = new Avalonia.Media.RotateTransform(180);
        Grid.SetRow(guestSide, 1);
        _sides.Children.Add(guestSide);
    }

    /// <summary>
    /// One pane: heading, a wait line on an empty guest side, then each line.
    /// Own turns are a caption under "heard you", partner turns are larger.
    /// Scrolled to the end.
    /// </summary>
    private static Border Side(SoloPanel panel, bool guest)
    {
        var lang = panel.Lang;
        var stack = new IdStack();
        // The heading uses the guest pane's language on the guest side and no language on my side.
        stack.Children.Add(Kit.Colored(Kit.Text(IntercomSoloUi.In(guest ? nameof(PhoneStrings.CtrSoForGuest) : nameof(PhoneStrings.CtrSoForMe), guest ? lang : null), "Garvora.Text.Section", 0), "Garvora.Brand.Brand.Brush"));
        // The wait line appears only on the guest side and only before any line exists.
        if (panel.Lines.Count == 0 && guest)
        {
            // Nothing heard yet: tell the guest to wait.
            var wait = Kit.Text(IntercomSoloUi.In(nameof(PhoneStrings.CtrSoGuestWait), lang), "Garvora.Text.Body", 6);
            wait.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(wait);
        }
        foreach (var line in panel.Lines)
        {
            if (line.Own)
            {
                // Each own line is preceded by a heard-you caption in the pane's language.
                stack.Children.Add(Kit.Caption(IntercomSoloUi.In(nameof(PhoneStrings.CtrSoHeardYou), guest ? lang : null), 6));
                // Shown trimmed.
                var own = Kit.Caption(line.Text.Trim(), 0);
                own.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(own.TestId("icom-solo-own"));
            }
            else
            {
                // Partner lines use a larger style on the guest side than on mine.
                var partner = Kit.Text(line.Text.Trim(), guest ? "Garvora.Text.Title" : "Garvora.Text.Section", 6);
                partner.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(partner.TestId("icom-solo-line"));
            }
        }
        var scroll = new ScrollViewer { Focusable = false, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = stack };
        // Asks the viewer to start at its end, so the newest line is in view.
        scroll.ScrollToEnd();
        // The border brushes are chosen by side through SoloSideStyle.
        return SoloSideStyle.WithBrushes(new IdBorder
        {
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Avalonia.Thickness(12),
            BorderThickness = new Avalonia.Thickness(1),
            Child = scroll,
        }, guest);
    }
}
