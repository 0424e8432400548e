/*
 * Drives the in-call screen from the phone engine's list of active calls. Render empties the top
 * bar, the scrolling top block, the consult slot, the action slot and the bottom slot, then
 * refills them from the current call. Tick runs between renders and only rewrites the status text,
 * the sound-check lines and the quality figures. The fields _callId and _consultId decide which
 * calls appear, and _keypad swaps the action grid for a DTMF pad. At most one sheet is open at a
 * time: _sheet points to it, _sheetHost shows it, and LayoutSheet places it beside the main frame
 * or over it, depending on the width. Controls that must keep their state (status line, quality
 * badge, caller card, ring panel, check lines) are created once, detached from their old parent
 * and added again on every render.
 */
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;
using Garvora.Phone.Calls;
using Garvora.Phone.Check;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Device;
using Garvora.Phone.NumberCard;
using Garvora.Phone.Ring;
using Garvora.Phone.Strings;
using Garvora.Phone.Transfer;
using Garvora.Phone.Ui.P2p;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Voip;

namespace Garvora.Phone.Ui;

/// <summary>The call screen: the line, the controls, the sheets. One render rebuilds
/// the layout from the engine's state on every change, so the layout code exists once.</summary>
public sealed class CallView : UserControl
{
    /// <summary>At what width the sheet goes beside the main frame instead of above it.</summary>
    private const double SideSheetFrom = 860;

    private readonly PhoneShell _shell;
    /// <summary>
    /// Root grid with a star column for the main frame and an Auto column that the sheet takes only
    /// in side layout.
    /// </summary>
    private readonly Grid _root;
    /// <summary>
    /// Capped at 480 wide. LayoutSheet collapses it while a sheet covers it on a narrow window.
    /// </summary>
    private readonly Border _mainFrame;
    private readonly DockPanel _topBar;
    private readonly StackPanel _top;
    /// <summary>The slot between the top block and the action row where the live consult panel
    /// lives — it has to be on screen while the call on hold is talked over.</summary>
    private readonly StackPanel _consultSlot;
    private readonly ContentControl _actionsSlot;
    private readonly ContentControl _bottomSlot;
    /// <summary>
    /// Shows whatever _sheet holds, and is collapsed while no sheet is open.
    /// </summary>
    private readonly Border _sheetHost;
    /// <summary>
    /// One status line reused across renders. Tick writes its text, and Render only moves it back
    /// into the freshly cleared top block.
    /// </summary>
    private readonly TextBlock _status;
    /// <summary>
    /// Persistent holder for the caller dossier. Its content is rebuilt only when _cardFor no
    /// longer matches the call's number.
    /// </summary>
    private readonly ContentControl _card;
    /// <summary>The endpoint quality badge.</summary>
    private readonly CallQualityRow _quality;
    /// <summary>Sound check, while it runs: what the measurement is doing, and its
    /// countdown — empty the whole time for any other call.</summary>
    private readonly TextBlock _checkLine;
    /// <summary>
    /// The countdown line paired with _checkLine. SoundCheckTick fills or clears both together.
    /// </summary>
    private readonly TextBlock _checkLeft;
    /// <summary>
    /// _callId is the call last rendered as the main one. _consultId is a second line started from
    /// a transfer or an add, and Render drops it once that call is no longer active.
    /// </summary>
    private string _callId, _consultId;
    /// <summary>
    /// While true, the DTMF keypad replaces the action grid. It resets to false whenever the main
    /// call changes.
    /// </summary>
    private bool _keypad;
    /// <summary>
    /// Digits sent on the current call, shown on the keypad and capped at the last 24.
    /// </summary>
    private string _dialed;
    /// <summary>
    /// The number the caller card was built for. Setting it to null forces the next render to
    /// rebuild the card.
    /// </summary>
    private string _cardFor;
    /// <summary>
    /// The open sheet, or null. Render also reads it to highlight the Transfer button, and Tick
    /// reads it to feed a quality sheet.
    /// </summary>
    private UserControl _sheet;
    /// <summary>
    /// Scrolls the top block and gives the ring panel the viewport height it pages against.
    /// </summary>
    private readonly ScrollViewer _scroll;
    /// <summary>The incoming call's ring panel, kept while the same ring lives (its own state must
    /// not be rebuilt every tick); dropped when the call leaves Ringing.</summary>
    private IncomingRingPanel _ring;
    /// <summary>
    /// Id of the call _ring was built for, so a different ringing call gets a fresh panel.
    /// </summary>
    private string _ringFor;
    /// <summary>Set when the server does not know the note route (older server): the sheet stops
    /// offering the note, quietly — never a fake success.</summary>
    private static bool _noteUnsupported;

    /// <summary>
    /// Builds the fixed layout once. Nothing call-specific is shown until Render runs.
    /// </summary>
    public CallView(PhoneShell shell)
    {
        _shell = shell;
        // Tapping the quality badge opens a quality sheet. Afterwards Tick keeps its figures
        // current, because _sheet is then a CallQualitySheet.
        _quality = new CallQualityRow(() => {
            // The quality badge cannot be tapped from under the sheet that holds its info,
            // so the report opens a sheet of its own — live, not a snapshot of when it was opened.
            var quality = new CallQualitySheet(() => { CloseSheet(); Render(); });
            OpenSheet(quality);
            // Primes the sheet at once so it is not blank until the next Tick. The figures are
            // null when the engine has no reading.
            if (_callId != null) quality.Update(Engine.QualityOf(_callId)?.Figures);
        });
        _root = new();
        _root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _mainFrame = new() { MaxWidth = 480 };
        _topBar = new() { Margin = new(8, 4, 8, 0), MinHeight = 44 };
        _top = new() { Margin = new(16, 0, 16, 8) };
        _consultSlot = new() { Margin = new(16, 0, 16, 0) };
        _actionsSlot = new() { Margin = new(8, 4, 8, 0) };
        _bottomSlot = new()
        {
            Margin = new(8, 12, 8, 16),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        _sheetHost = new() { Visibility = Visibility.Collapsed };
        _status = Kit.Caption("");
        _card = new();
        _checkLine = Kit.Text("", "Garvora.Text.Section");
        _checkLeft = Kit.Text("", "Garvora.Text.Body");
        _dialed = "";

        // Five rows: top bar, scroll area, consult slot, actions and bottom. Only the scroll row
        // stretches, so the buttons stay pinned under the scrolling content.
        var frame = new Grid();
        frame.RowDefinitions.Add(new() { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        frame.RowDefinitions.Add(new() { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new() { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new() { Height = GridLength.Auto });

        // Horizontal scrolling is disabled, so the top block is measured to the frame width and
        // its text wraps instead of running off the side.
        _scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _top,
        };
        // The ring panel pages inside the card once it is too tall.
        _scroll.SizeChanged += (_, _) => _ring?.Relayout();

        // The index from Select becomes the grid row, so the array order is the top-to-bottom
        // order of the rows.
        foreach (var (child, row) in new Control[] { _topBar, _scroll, _consultSlot, _actionsSlot, _bottomSlot }.Select((c, i) => (c, i)))
        {
            Grid.SetRow(child, row);
            frame.Children.Add(child);
        }
        _mainFrame.Child = frame;
        _root.Children.Add(_mainFrame);
        // Resource references, not fixed brushes, so the sheet host follows a theme change.
        _sheetHost.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        _sheetHost.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        _root.Children.Add(_sheetHost);
        Content = _root;
        // Any width change re-decides between side and overlay layout for an open sheet.
        SizeChanged += (_, _) => LayoutSheet();
        // Tunnel routing lets this view see Escape on its way down, before the focused child does.
        // OnKey still yields when a child has handled the key or a dialog is open.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        // The caller's dossier can change from anywhere — every open surface asks again.
        var hub = NumberCardHub.Of(shell);
        Loaded += (_, _) => hub.CallerChanged += OnCallerChanged;
        Unloaded += (_, _) => hub.CallerChanged -= OnCallerChanged;
    }

    /// <summary>The panel of the current incoming call — the same one across ticks of that ring,
    /// parented into the card; reparented when the card is rebuilt, so its state follows.</summary>
    private Control RingPanelFor(PhoneCallView c)
    {
        // A new panel is built only when none exists or a different call is ringing. The same ring
        // reuses its panel across renders.
        if (_ring == null || _ringFor != c.Id)
        {
            // The page height is the viewport minus the panel grid's offset inside the scroll,
            // minus 8 of padding. Example: a viewport of 600 with the grid at y 200 gives 600 −
            // 200 − 8 = 392. The result is null until both controls are loaded and the viewport
            // has a height.
            var panel = new IncomingRingPanel(c, RingHub.Of(_shell)) { Margin = new(0, 8, 0, 0) };
            // The page is the card's share of what is left — from the top of the card
            // down to the bottom padding below the row.
            panel.AvailableHeight = () => panel.IsLoaded && _scroll.IsLoaded && _scroll.ViewportHeight > 0
                ? _scroll.ViewportHeight - (panel.GridHost.TranslatePoint(default, _scroll)?.Y ?? 0) - 8
                : null;
            _ring = panel;
            _ringFor = c.Id;
        }
        (_ring.Parent as Panel)?.Children.Remove(_ring);
        // The Remove just above detaches the panel from whatever panel held it. A control can have
        // only one parent, and the caller is about to add it to the top block again.
        return _ring;
    }

    /// <summary>
    /// Reacts only when the changed number is the one the card shows; changes for other numbers are
    /// ignored.
    /// </summary>
    private void OnCallerChanged(string number)
    {
        if (!NumberCardHistory.SameNumber(_cardFor, number)) return;
        _cardFor = null; // the dossier moved — ask again, the same ask the live list makes
        Render();
    }

    private PhoneEngine Engine => _shell.Host.Engine;

    /// <summary>The call this screen is about: the one it was holding, else the ringing one, else a
    /// non-consult call.</summary>
    private PhoneCallView Main(IReadOnlyList<PhoneCallView> calls) => calls.FirstOrDefault(c => c.Id == _callId)
        ?? calls.FirstOrDefault(c => c.IsRinging)
        ?? calls.FirstOrDefault(c => c.Id != _consultId);

    /// <summary>
    /// The slots are cleared before any early return, so a call that has ended leaves an empty
    /// screen rather than stale buttons.
    /// </summary>
    public void Render()
    {
        // Only calls that report IsActive count, both for picking the main call and for keeping
        // the consult.
        var calls = Engine.Calls.Where(c => c.IsActive).ToList();
        var call = Main(calls);
        // Forgets the consult line once that call has left the active list, for example after it
        // was hung up.
        if (_consultId != null && calls.All(c => c.Id != _consultId)) _consultId = null;
        _topBar.Children.Clear();
        _top.Children.Clear();
        _consultSlot.Children.Clear();
        _actionsSlot.Content = null;
        _bottomSlot.Content = null;
        // With no active call, any open sheet closes. _callId keeps its old value, but Main
        // ignores it because that id is no longer among the calls.
        if (call == null) { CloseSheet(); return; } // remote end: no buttons, no confirmation

        // Switching to another call closes the keypad and clears the digits, so digits sent on one
        // call are never shown on the next.
        if (_callId != call.Id) { _keypad = false; _dialed = ""; }
        _callId = call.Id;
        var view = _shell.View;
        var features = PhoneShellFeatures.Features(_shell);
        // True when this call is the sound check's test call. The caller information, the card and
        // most rows are then left out.
        var check = CheckHub.For(_shell.Host).Sound.IsCheckCall(call.Id);
        var consult = _consultId != null ? calls.FirstOrDefault(x => x.Id == _consultId) : null;

        // The signed-in account's location, at the right of the top bar.
        if (_shell.Host.Connector.Account?.LocationName is { Length: > 0 } location)
        {
            var place = Kit.Caption(location);
            place.VerticalAlignment = VerticalAlignment.Center;
            place.TextTrimming = TextTrimming.CharacterEllipsis;
            place.TextWrapping = TextWrapping.NoWrap;
            place.MaxWidth = 220;
            DockPanel.SetDock(place, Dock.Right);
            _topBar.Children.Add(place);
        }
        // The one way back to the queue while a call is on — the call is shrunk, not hung up.
        // Nothing while the phone rings, where the Reject below is the one way out.
        if (!call.IsRinging)
        {
            var minimize = new StackPanel { Orientation = Orientation.Horizontal };
            minimize.Children.Add(new GarvoraIcon
            {
                Concept = "minimize", VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0, 0, 6, 0),
            });
            minimize.Children.Add(new TextBlock { Text = PhoneStrings.Minimize, VerticalAlignment = VerticalAlignment.Center });
            // The button's plain label is replaced by an icon-and-text row; the same string is
            // still passed in as its label.
            var back = Kit.TextButton(PhoneStrings.Minimize, "call_minimize", _shell.MinimizeCall);
            back.Content = minimize;
            _topBar.Children.Add(back);
        }
        _topBar.Children.Add(new Border()); // takes the rest of the row

        // The hub picks the display name, and the call's own name is offered as a hint only while
        // it is unresolved. Otherwise a resolved call name is the fallback. A null name makes the
        // number the headline.
        var name = IncomingCallerHub.Of(_shell).Pick(call.Number, call.NameResolved ? null : call.Name).Name
            ?? (call.NameResolved ? call.Name : null);
        if (check) name = PhoneStrings.SoundCheck;
        // Compact means the keypad is open or the UI size is Compact. It trades the 96px avatar
        // for a spacer 4 high.
        var compact = _keypad || _shell.View.Size == PhoneUiSize.Compact;
        if (view.Visible(PhoneUiElement.CallAvatar, true, true) && consult == null && !check && !compact)
        {
            var avatar = Kit.Avatar(name, call.Number, 96);
            avatar.Margin = new(0, 16, 0, 12);
            avatar.HorizontalAlignment = HorizontalAlignment.Center;
            _top.Children.Add(avatar.TestId(PhoneUiElements.Id(PhoneUiElement.CallAvatar)));
        }
        else _top.Children.Add(new Border { Height = compact ? 4 : 16 });
        _top.Children.Add(Centered(Kit.Text(name ?? call.Number, "Garvora.Text.Headline")));
        // The number goes under the name only when a name is shown; without one, the headline
        // already is the number.
        if (name != null && view.Visible(PhoneUiElement.CallerNumber, true, true))
            _top.Children.Add(Centered(Kit.Caption(call.Number))
                .TestId(PhoneUiElements.Id(PhoneUiElement.CallerNumber)));
        // The organization the tenant marked the number with — never under sound check.
        if (!check)
        {
            // The element id given to the brand line depends on the state: Ringing uses
            // BrandConnected, and every other state uses BrandOutbound.
            if (_shell.Host.CallBrandLine(call) is { } brandLine)
                _top.Children.Add(BrandRows.Line(brandLine, call.State == VoipCallState.Ringing
                    ? PhoneUiElement.BrandConnected : PhoneUiElement.BrandOutbound));
        }
        // What they said they were calling about.
        if (!check && CallLineRow.For(call) is { } reason)
            _top.Children.Add(reason.TestId(PhoneUiElements.Id(PhoneUiElement.TransferReason)));
        // The greeting line.
        if (!check && GreetingHintRow.For(IncomingCallerHub.Of(_shell).GreetingHint(call)) is { } greeting)
        {
            greeting.HorizontalAlignment = HorizontalAlignment.Center;
            _top.Children.Add(greeting.TestId(PhoneUiElements.Id(PhoneUiElement.GreetingHintRow)));
        }
        // The origin rows — never under sound check.
        if (!check && CloudLineUi.OriginRows(call) is { } origin)
            _top.Children.Add(origin);
        // Translate auto-on chip.
        if (!check && TranslateAutoRow.For(call, CallTranslateHub.UiTagOf(_shell.Host)) is { } translateAuto)
            _top.Children.Add(translateAuto);
        // The note that the system picked up on its own, and why.
        if (call.AutoAnswered is { } auto)
            _top.Children.Add(Centered(Kit.Caption(auto switch
            {
                "intercom" => PhoneStrings.AaCallIntercom, "page" => PhoneStrings.AaCallPage, _ => PhoneStrings.AaCallAuto,
            })).TestId("call-auto-answered"));
        // Where the call is placed.
        if (!check && !string.IsNullOrWhiteSpace(call.Place))
            _top.Children.Add(Centered(Kit.Caption(PhoneStrings.WorkCallAt(call.Place)))
                .TestId("call_place"));

        // The shared status line is detached from its last parent before it is added to the
        // freshly cleared top block.
        _ = _status.Parent is Panel p1 ? p1.Children.Remove(_status) : false; _status.Margin = new(0, 4, 0, 0);
        _top.Children.Add(Centered(_status));
        // Tick runs here so the status text is current on this render instead of waiting for the
        // next timer tick.
        Tick();

        // A reconnecting signalling line takes precedence. The media-reconnecting banner shows
        // only when the line itself is not reconnecting with a talking call.
        if (Engine.Line.Reconnecting && call.IsTalking)
            _top.Children.Add(Banner(StateBannerKind.Brand, PhoneStrings.Reconnecting)
                .TestId(PhoneUiElements.Id(PhoneUiElement.CallReconnectingBanner)));
        else if (call.MediaReconnecting && call.IsActive)
            _top.Children.Add(Banner(StateBannerKind.Brand, PhoneStrings.Reconnecting)
                .TestId("call_media_reconnecting"));
        // The media warning is held back while this side holds, while the peer holds, or while
        // media reconnects. Issue codes IssueText does not know yield null, so no banner appears
        // for them.
        if (call.MediaIssue is { } issue && call.IsActive && !call.HeldLocal
            && call.State != VoipCallState.PeerHold && !call.MediaReconnecting && IssueText(issue) is { } issueText)
            _top.Children.Add(Banner(StateBannerKind.Warning, issueText).TestId("call_media_issue_" + issue));
        // Leaving the ringing state, or a sound check, drops the panel, so the next ring starts
        // with a fresh one.
        if (call.IsRinging && !check)
            _top.Children.Add(RingPanelFor(call));
        else _ring = null;

        // The recording line — one chip.
        var recChip = RecordingChip.For(_shell, call);
        recChip.HorizontalAlignment = HorizontalAlignment.Center;
        _top.Children.Add(recChip);

        // The two check lines are moved into a new centred block on each render, keeping their
        // text between ticks.
        if (check)
        {
            // The smoothness verdict — measured locally on the test call itself.
            var block = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 8) };
            foreach (var line in new[] { _checkLine, _checkLeft })
            {
                (line.Parent as Panel)?.Children.Remove(line);
                line.HorizontalAlignment = HorizontalAlignment.Center;
                line.TextAlignment = TextAlignment.Center;
                line.TextWrapping = TextWrapping.Wrap;
                block.Children.Add(line);
            }
            _top.Children.Add(block);
            // Fills the check lines right away rather than on the next Tick.
            SoundCheckTick();
        }
        // The quality badge shows only while the call is talking, is not held here, and the
        // setting allows it.
        if (view.Visible(PhoneUiElement.CallQualityBadge, true, true) && call.IsTalking && !call.HeldLocal)
        {
            var badge = _quality.Root;
            (badge.Parent as Panel)?.Children.Remove(badge);
            _top.Children.Add(badge.TestId(PhoneUiElements.Id(PhoneUiElement.CallQualityBadge)));
        }
        // Trust signal: which path the audio takes — direct, …via TURN, …via the relay.
        if (CloudLineUi.PathBadge(call, () => OpenSheet(new CallQualitySheet(() => { CloseSheet(); Render(); }))) is { } pathBadge)
            _top.Children.Add(pathBadge);
        // Partner-call trust signals, and a warning banner for a stranger peer.
        var peer = PhoneEngine.IsPeer(call.Id);
        // The peer path chip and the stranger banner decide for themselves whether to appear, and
        // they return null when they have nothing to show.
        if (P2pUi.PathChip(call) is { } peerPathChip) _top.Children.Add(peerPathChip);
        if (P2pUi.StrangerBanner(_shell.Host, call, () =>
            {
                // The call is minimized, not ended, so the page opens over the tab stack.
                _shell.MinimizeCall();
                _shell.Pages.Push(new Garvora.Phone.Ui.P2p.P2pAddDevicePage(_shell.Host));
            }) is { } stranger)
            _top.Children.Add(stranger);

        var live = LiveAssistPanel.Of(_shell);
        // The secretary's intercom subscription.
        if (!check) CallIntercomMenu.Of(_shell).Follow(call, this);
        // Live toggles, the secretary summary, the feature rows, translate and the coach panel are
        // all skipped while ringing and on peer calls, and most of them also on a sound check.
        if (!call.IsRinging && !check && !peer) _top.Children.Add(live.Toggles(call).TestId("call.quickToggles"));
        // Secretary's one-line AI summary.
        if (!call.IsRinging && !check && !peer && SecretarySummary(call) is { } secretary)
            _top.Children.Add(secretary.TestId(PhoneUiElements.Id(PhoneUiElement.RingSecretarySummary)));

        // The feature set returns null when it has no rows for this call; the rows do show on a
        // sound check.
        if (!call.IsRinging && !peer && features.CallRows(this, call) is { } cloud)
            _top.Children.Add(cloud.TestId(PhoneUiElements.Id(PhoneUiElement.CallFeaturesCard)));

        if (!call.IsRinging && !check && !peer)
        {
            var translate = CallTranslateHub.Of(_shell);
            translate.Follow(call); // the tenant's engine policy — once per call-control session
            _top.Children.Add(translate.LineFor(call, () => OpenTranslate(call)));
            _top.Children.Add(live.Transcript(call).TestId("call.liveTranscript"));
            _top.Children.Add(live.Checklist(call).TestId("call.coachChecklist"));
        }

        // The caller card — not on a sound check nor on a peer call.
        if (!check && !peer)
            RenderCallerCard(call, view);
        // The coach panel is the last row of the top block; unlike the rows around it, it also
        // shows on a sound check.
        if (!call.IsRinging && !peer) _top.Children.Add(CoachPanel.For(_shell, call));

        // The ringing branch returns early, so a ringing call never gets the action grid or the
        // End button; its bottom slot holds the answer and reject row.
        if (call.IsRinging)
        {
            // On a sound check, or when the menu has no callback offer, decline is null. Otherwise
            // it opens the callback menu at the tapped anchor with the device's IANA time zone.
            var decline = check ? null
                : DeclineCallbackMenu.For(_shell, call, () => Engine.Reject(call.Id))
                    is { } declineOffer
                ? (Action<Control>)(anchor => DeclineCallbackMenu.Open(anchor, declineOffer,
                    Api.DeviceTimeZone.IanaId(), () => this))
                : null;
            // Reject, answer, an optional deflect (only off a sound check and when the engine can
            // deflect), and the optional decline menu.
            var accept = IncomingActions.Row(
                () => Engine.Reject(call.Id),
                () => _shell.AnswerCall(call.Id),
                !check && Engine.CanDeflect(call.Id) ? () => OpenDeflect(call) : null,
                decline);
            // Decline-all, never on a sound check.
            var declineAll = check ? null : DeclineAllRow.For(call, () => Engine.DeclineAll(call.Id));
            // Claim the room's desk-phone ring as this app's call.
            var claim = ClaimDeskPhoneRow.For(_shell.Host, call);
            // With no extra rows, the accept row goes into the slot on its own, without a wrapping
            // stack.
            if (declineAll == null && claim == null)
            {
                _bottomSlot.Content = accept;
                return;
            }
            var rows = new StackPanel { Children = { accept } };
            if (declineAll != null) rows.Children.Add(declineAll);
            if (claim != null) rows.Children.Add(claim);
            _bottomSlot.Content = rows;
            return;
        }

        // Consult: the held call gets a panel with the consult buttons.
        if (consult != null && !features.OwnsConsult(call, consult, _consultSlot, () => _consultId = null))
            _consultSlot.Children.Add(ConsultPanel(call, consult));

        // Talking calls enable the mic, hold and transfer. The outbound states enable the mic too,
        // so a mute can be set while dialing.
        var connected = call.IsTalking;
        var chosen = call.State is VoipCallState.Outbound or VoipCallState.Calling or VoipCallState.Early;
        // When the feature set reports the room as host, Hold and Transfer stay disabled.
        var roomHeld = features.IsRoomHost(call); // its Connected state is the room's concern
        // The keypad in place of the action row while it is open.
        if (_keypad)
        {
            // Each digit is sent to the engine at once and appended to the display. Example: 24
            // digits plus "5" make 25 characters, and [^24..] keeps the last 24, so the first
            // digit drops off.
            _actionsSlot.Content = CallButtons.DtmfKeypad(_dialed,
                d => { _dialed = (_dialed + d).Length > 24 ? (_dialed + d)[^24..] : _dialed + d; Engine.SendDtmf(call.Id, d); },
                () => { _keypad = false; Render(); });
        }
        else
        {
        // A 3×2 grid: mic, audio, keypad on the first row; hold, transfer, more on the second.
        var actions = new UniformGrid { Columns = 3, Rows = 2 };
        // The icon, the state text and the action label all flip with call.Muted, and the tap
        // sends the opposite of the current mute state.
        actions.Children.Add(CallButtons.Action(call.Muted ? "micOff" : "mic", PhoneStrings.Mic, call.Muted, connected || chosen, "call_mic",
            () => Engine.Mute(call.Id, !call.Muted),
            call.Muted ? PhoneStrings.MicOff : PhoneStrings.MicOn, null,
            actionLabel: call.Muted ? PhoneStrings.MicTurnOn : PhoneStrings.MicTurnOff));
        actions.Children.Add(CallButtons.Action("audio", PhoneStrings.Audio, false, true, "call_audio", () => AudioMenuAsync()));
        // Keypad only while connected: sending digits to a ringing dial has no peer yet.
        actions.Children.Add(CallButtons.Action("dialpad", PhoneStrings.Keypad, false, !peer && (connected || call.State == VoipCallState.Outbound), "call_keypad",
            () => { _keypad = true; Render(); }, null, null, PhoneStrings.KeypadInCall));
        // Hold is enabled only while talking and without room hosting, and the tap toggles the
        // local hold.
        actions.Children.Add(CallButtons.Action(call.HeldLocal ? "resume" : "hold",
            call.HeldLocal ? PhoneStrings.Resume : PhoneStrings.Hold, call.HeldLocal, connected && !roomHeld, "call_hold",
            () => Engine.Hold(call.Id, !call.HeldLocal), call.HeldLocal ? PhoneStrings.YouPutOnHold : null));
        // Transfer is highlighted while a blind transfer sheet or the lamp sheet is open. It is
        // enabled only on a talking, non-peer, non-room call that has no consult.
        actions.Children.Add(CallButtons.Action("transfer", PhoneStrings.Transfer,
            _sheet is CallTransferSheet { IsAdd: false } or LampTransferSheet, !peer && connected && consult == null && !roomHeld, "call_transfer", () => OpenTransfer(call)));
        // The rest of the call's actions, under More.
        Button more = null;
        // The variable is declared before it is assigned so the click lambda captures the button
        // itself and can use it as the menu anchor.
        more = CallButtons.Action("more", PhoneStrings.More, false, true, "call_more", () => OpenMore(call, more));
        actions.Children.Add(more);
        _actionsSlot.Content = actions.TestId(PhoneUiElements.Id(PhoneUiElement.CallActionGrid));
        }
        // Every non-ringing state ends with the red End button, whatever the action row shows.
        _bottomSlot.Content = CallButtons.Big("callEnd", Kit.Red, PhoneStrings.End, "call_end", () => Engine.Hangup(call.Id));
        // Render can run while a sheet is open, so the sheet is laid out again against the current
        // width.
        if (_sheet != null) LayoutSheet();
    }

    /// <summary>
    /// Centres any control, and its text as well when it is a TextBlock.
    /// </summary>
    private static T Centered<T>(T e) where T : Control
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        if (e is TextBlock t) t.TextAlignment = TextAlignment.Center;
        return e;
    }

    private static StateBanner Banner(StateBannerKind kind, string text)
        => new() { Kind = kind, Text = text, Margin = new(0, 8, 0, 0) };

    /// <summary>The panel under the call that is on hold while another one is in progress — the
    /// only time the call screen carries two calls at once.</summary>
    private Control ConsultPanel(PhoneCallView held, PhoneCallView consult)
    {
        // The held call's waiting line, then the consult's line as talking or calling, then an
        // optional merge and the two outcome buttons, all inside a card.
        var p = new StackPanel();
        p.Children.Add(Kit.Text(PhoneStrings.ConsultWaiting(held.Name ?? held.Number), "Garvora.Text.Body")
            .TestId("call_waiting_party"));
        p.Children.Add(Kit.Text(consult.IsTalking ? PhoneStrings.ConsultTalking(consult.Name ?? consult.Number)
            : PhoneStrings.ConsultCalling(consult.Name ?? consult.Number), "Garvora.Text.Section", 4));
        // Conference: the offer first, transfer beneath it — absent where the line cannot merge.
        if (PhoneShellFeatures.Features(_shell).MergeButton(held, consult) is { } merge)
            p.Children.Add(merge);
        // The two outcomes: end the business call and take the consult, or give it back.
        // Two buttons flow in two columns when the panel is too narrow for them side by side.
        var buttons = new UniformGrid2(2);
        // Join asks the engine for an attended transfer from the held call to the consult. The
        // toast reports either the transfer or the failure on the line.
        var join = Kit.Button(PhoneStrings.ConnectWith(consult.Name ?? consult.Number), false, "consult_join",
            () =>
            {
                GarvoraToasts.Show(this, Engine.TransferAttended(held.Id, consult.Id)
                    ? PhoneStrings.Transferring(held.Name ?? held.Number)
                    : PhoneStrings.TransferFailedOnLine);
            });
        // Join stays disabled until the consult call is talking.
        join.IsEnabled = consult.IsTalking;
        // Return hangs up the consult, takes the held call off hold and forgets the consult id.
        var back = Kit.Button(PhoneStrings.ReturnToCaller, false, "consult_return",
            () => { Engine.Hangup(consult.Id); Engine.Hold(held.Id, false); _consultId = null; });
        // A long button line wraps instead of forcing a sideways scroll.
        foreach (var b in new[] { join, back })
        {
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.MinHeight = 44;
            // A plain string label is swapped for a wrapping, centred TextBlock so a long name
            // breaks over lines.
            if (b.Content is string text) b.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            buttons.Add(b);
        }
        p.Children.Add(buttons.Panel);
        return Kit.Card(p, 4).TestId("call_consult");
    }

    /// <summary>
    /// Maps the two known media-issue codes to text. Any other code gives null, and the caller then
    /// shows no banner.
    /// </summary>
    private static string IssueText(string issue) => issue switch
    {
        "no_rtp_in" => PhoneStrings.CqNoAudioIn,
        "mic_silent" => PhoneStrings.CqMicSilent,
        _ => null,
    };

    /// <summary>
    /// Does nothing when no call is tracked or the tracked call is gone. Connected states show a
    /// running timer from ConnectedAt, and without ConnectedAt they show Connecting.
    /// </summary>
    public void Tick()
    {
        if (_callId == null || Engine.Calls.FirstOrDefault(x => x.Id == _callId) is not { } call) return;
        _status.Text = call.State switch
        {
            VoipCallState.Ringing => call.Answering ? PhoneStrings.Connecting : CallLineRow.IncomingTitle(call),
            VoipCallState.Outbound or VoipCallState.Calling or VoipCallState.Early => PhoneStrings.CallingName(call.Name ?? call.Number),
            VoipCallState.OnHold => PhoneStrings.YouPutOnHold,
            VoipCallState.PeerHold => PhoneStrings.TheyPutOnHold,
            _ => call.ConnectedAt is { } at
                ? PhoneStrings.InCallTimer(Kit.Duration(DateTimeOffset.UtcNow - at))
                : PhoneStrings.Connecting,
        };
        // The feature set gets its per-tick turn before the check lines and quality figures are
        // refreshed.
        PhoneShellFeatures.Features(_shell).Tick(this, call);
        SoundCheckTick();
        // Endpoint quality — while there is audio to assess; the sheet's figures update in place.
        var quality = call.IsTalking ? Engine.QualityOf(call.Id) : null;
        if (call.IsTalking && _shell.View.Visible(PhoneUiElement.CallQualityBadge, true, true))
            _quality.Update(quality, _shell.View.Setting(PhoneUiElement.CallQualityBadge).Mode);
        // An open quality sheet is given null figures while the call is held here or not talking.
        if (_sheet is CallQualitySheet shown)
            shown.Update(call.IsTalking && !call.HeldLocal ? quality?.Figures : null);
    }

    /// <summary>The lines while the sound check runs: the phase, and the
    /// countdown once the voice is over — empty for any other call.</summary>
    private void SoundCheckTick()
    {
        // Clears both lines and stops when there is no check run or the tracked call is not the
        // check call.
        if (_callId == null || CheckHub.For(_shell.Host).Sound.Run is not { } run
            || !CheckHub.For(_shell.Host).Sound.IsCheckCall(_callId)) { _checkLine.Text = _checkLeft.Text = ""; return; }
        // The measuring phase shows its line with no countdown.
        if (run.Phase == SoundCheckPhase.Measuring)
        {
            _checkLine.Text = PhoneStrings.CqMeasuring;
            _checkLeft.Text = "";
            _checkLine.TestId("sound_check_measuring");
        }
        else if (run.LeftSec is { } left)
        {
            // Outside measuring, a known LeftSec shows the speak prompt and its countdown. When
            // LeftSec is null, the lines keep their last text.
            _checkLine.Text = PhoneStrings.SoundCheckSpeak;
            _checkLeft.Text = PhoneStrings.SecondsLeft(left);
            _checkLine.TestId("sound_check_speak");
        }
        // The countdown line keeps its test id whether it is filled or empty.
        _checkLeft.TestId("sound_check_left");
    }

    /// <summary>The media-path badge's Via word: Direct · Via TURN ·
    /// Via relay. Unknown = no path picture (never guessed).</summary>
    internal static string MediaPathWord(MediaPath? path) => path switch
    {
        MediaPath.Host => PhoneStrings.MediaPathDirect,
        MediaPath.RelayUdp => PhoneStrings.MediaPathTurnUdp,
        MediaPath.RelayTcp => PhoneStrings.MediaPathTurnTcp,
        MediaPath.RelayTls => PhoneStrings.MediaPathTurnTls,
        _ => PhoneStrings.MediaPathUnknown,
    };

    /// <summary>The Secretary's one-line AI summary when this call comes from a Secretary board,
    /// matched by the ring key; else null.</summary>
    private Control SecretarySummary(PhoneCallView c)
    {
        // The summary comes from the current ring board, matched by the board's key for this call
        // and its ring key. With no board or no match, nothing is added.
        var summary = RingHub.Current?.Board is { } board
            ? RingWho.Secretary(board.MyCalls, board.KeyOf(c.Id, c.RingKey))?.Summary : null;
        if (summary == null) return null;
        var panel = new StackPanel { Margin = new(16, 8, 16, 0) };
        var caption = Kit.Caption(PhoneStrings.IncSecretarySummary);
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        panel.Children.Add(caption);
        var body = Kit.Text(summary, "Garvora.Text.Body");
        body.TextWrapping = TextWrapping.Wrap;
        body.TextTrimming = TextTrimming.CharacterEllipsis;
        body.MaxLines = 4;
        panel.Children.Add(body);
        panel.Cursor = Garvora.Phone.Compat.Cursors.Hand;
        panel.Background = Brushes.Transparent; // a click target: the gesture only grows the text, it restores nothing
        // MaxLines 0 lifts the four-line limit, so one release shows the whole summary.
        panel.PointerReleased += (_, _) => body.MaxLines = 0; // reveal the whole summary
        // Screen readers get the caption and the full summary, even while the text is clipped.
        AutomationProperties.SetName(panel, PhoneStrings.IncSecretarySummary + ": " + summary);
        return panel;
    }

    /// <summary>The card below the call — a `CallerDossierView`. Suppressed for
    /// short numbers (internal extensions), star codes, and where the card is hidden.</summary>
    private void RenderCallerCard(PhoneCallView c, PhoneUiPrefs view)
    {
        // Skipped when the card is hidden, for numbers of five characters or fewer such as "1042",
        // and for numbers starting with '*'.
        if (!view.Visible(PhoneUiElement.CallerCard, true, true) || c.Number.Length <= 5 || c.Number.StartsWith('*')) return;
        (_card.Parent as Panel)?.Children.Remove(_card);
        _card.Margin = new Thickness(0, 12, 0, 0);
        // The card is re-added on every render because the top block was cleared, even when its
        // content is kept.
        _top.Children.Add(_card.TestId(PhoneUiElements.Id(PhoneUiElement.CallerCard)));
        // The same number keeps the existing dossier and its loaded state. Only a new number, or a
        // cleared _cardFor, rebuilds it.
        if (_cardFor == c.Number) return; // a card for this number is already up
        _cardFor = c.Number;
        var number = c.Number;
        var hub = IncomingCallerHub.Of(_shell);
        // The NumberCard link exists only when an account is signed in and ExternalNumber returns
        // a form of the number.
        var ext = SaveContactLogic.ExternalNumber(number);
        var handlers = new DossierHandlers
        {
            NumberCard = _shell.Host.Connector.Account != null && ext != null
                ? () => NumberCardHub.Open(_shell, ext, hub.Peek(number)?.Counterparty?.Name) : null,
            AllCalls = () => CallsPages.AllCalls(_shell, number),
            OpenCall = id =>
            {
                // Opens the log entry whose call id, or whose transfer origin, matches. Without a
                // match, it falls back to all calls for this number.
                var match = _shell.Data.Log?.Items.FirstOrDefault(x => x.CallId == id || x.TransferOf == id);
                if (match != null) CallsPages.Detail(_shell, new LogItem.Server(match));
                else CallsPages.AllCalls(_shell, number);
            },
        };
        var stack = new StackPanel();
        stack.Children.Add(new CallerDossierView(hub, number, c.NameResolved ? null : c.Name, c, handlers,
            new DossierBarInput("none"), false, false));
        var entries = new WrapPanel();
        stack.Children.Add(entries);
        _card.Content = Kit.Card(stack, 0); // the dossier brings its own padding
        // Not awaited; the Save entry appears once the card data arrives.
        SaveEntryAsync(hub, number, entries);
    }

    /// <summary>The card's own Save entry, when the number can be saved as a contact.</summary>
    private async Task SaveEntryAsync(IncomingCallerHub hub, string number, WrapPanel entries)
    {
        var card = await hub.CardFor(number);
        // Guards against a late result: if the card moved to another number while loading, this
        // entry is dropped.
        if (_cardFor != number) return; // the call changed while the card was loading
        if (SaveContactFlow.Button(_shell, number, null, card) is { } save) entries.Children.Add(save);
    }

    private async Task AudioMenuAsync()
    {
        // Without media support, the audio button does nothing.
        if (_shell.Host.Media is not { } media) return;
        var devices = await media.DevicesAsync();
        await GarvoraDialogs.ShowAsync(this, AudioDevicesUi.Picker(_shell.Host, devices));
    }

    /// <summary>The corporate transfer sheet: the lamp list of colleagues. No line, no
    /// list — the rep transfers to a number (the cloud sheet below).</summary>
    private void OpenTransfer(PhoneCallView c)
    {
        // Calls on a local line get the lamp sheet with a blind transfer. All others go to the
        // cloud transfer sheet.
        if (c.LocalLineId is { } lineId)
        {
            OpenSheet(new LampTransferSheet(_shell.Host, lineId, c.Name ?? c.Number, number =>
            {
                CloseSheet();
                // A failed blind transfer shows the other-PBX message rather than a success toast.
                if (Engine.TransferBlind(c.Id, number))
                    GarvoraToasts.Show(this, PhoneStrings.Transferring(c.Name ?? c.Number));
                else GarvoraToasts.Show(this, PhoneStrings.SaTransferOtherPbx);
                Render();
            }, CloseSheet));
            return;
        }
        OpenCloudTransfer(c);
    }

    private void OpenCloudTransfer(PhoneCallView c)
    {
        OpenSheet(new CallTransferSheet(_shell, c.Name ?? c.Number,
            (number, name) => // consult transfer
            {
                CloseSheet();
                // A consult is refused while any other active call exists, so there are never more
                // than two lines on screen.
                if (Engine.Calls.Any(x => x.Id != c.Id && x.IsActive)) { GarvoraToasts.Show(this, PhoneStrings.OtherCallFirst); return; }
                Engine.Hold(c.Id, true);
                // The current call is put on hold, then the consult is dialled at the same place
                // as the held call.
                _consultId = Engine.Dial(number, name ?? _shell.Data.NameOf(number), place: Engine.PlaceOf(c.Id));
                // When dialling fails, the id is null and the held call is resumed.
                if (_consultId == null) Engine.Hold(c.Id, false);
                // Pinning _callId keeps the held call as the main one, so Main does not pick the
                // consult.
                _callId = c.Id;
                Render();
            },
            (number, _) => // blind transfer — the call is handed over and hung up here
            {
                CloseSheet();
                if (Engine.TransferBlind(c.Id, number))
                    GarvoraToasts.Show(this, PhoneStrings.Transferring(c.Name ?? c.Number));
                Render();
            },
            CloseSheet,
            sendNote: NoteSender(c)));
    }

    /// <summary>The note channel, alive only where it can work: a cloud
    /// session reporting its own live call. No note service (local extension, server without
    /// the route) → null and the sheet shows no note controls at all — never a fake success.</summary>
    private Func<TransferNoteDraft, Task> NoteSender(PhoneCallView c)
    {
        // A note is offered only for a signed-in account's own cloud session. A set place, a local
        // line, a peer or a cloud call id all mean no note sender.
        if (_shell.Host.Connector.Account is not { } account || c.Place != null
            || c.LocalLineId != null || c.PeerHex != null || c.CloudCallId != null)
            return null;
        // The note route is keyed by this agent's own call on the board.
        var key = RingHub.Current?.Board.MyCallOf(c.Id, c.RingKey)?.Key;
        // Allowed also receives !_noteUnsupported, so once the server has refused the route, the
        // note stops being offered.
        if (!TransferNoteDraft.Allowed(false, false, key, !_noteUnsupported)) return null;
        return async draft =>
        {
            // A 404 other than call_not_mine marks the route as unknown for every screen in the
            // process, then rethrows so the sheet reports the failure.
            try { await _shell.Host.Api.MyTransferNoteAsync(account.OwnerId, account.LocationId, key, draft); }
            catch (PhoneApiException e) when (e.Status == 404 && e.Code != "call_not_mine")
            { _noteUnsupported = true; throw; } // the server predates the route — the sheet says so
        };
    }

    /// <summary>Transfer an incoming call without answering it. No transfer note on this
    /// sheet: a note needs a session the caller is on, and a ringing call is none yet.</summary>
    internal void OpenDeflect(PhoneCallView c)
    {
        // Pins the ringing call as the main one so the screen stays on it while the sheet is open.
        _callId = c.Id;
        OpenSheet(new CallTransferSheet(_shell, c.Name ?? c.Number,
            (_, _) => CloseSheet(), // no consult transfer on a call nobody has answered
            (number, name) => // blind, to a number typed here
            {
                CloseSheet();
                // Deflects the unanswered call to the number; the toast names the picked name or,
                // without one, the number.
                if (Engine.Deflect(c.Id, number)) GarvoraToasts.Show(this, PhoneStrings.Transferring(name ?? number));
                Render();
            },
            CloseSheet, deflect: true, deflectAny: Engine.CanDeflectAny(c.Id)));
    }

    /// <summary>Add someone into this call: the picked number is started as a second line
    /// beside this call; without one, the user is told to finish the other call first.</summary>
    internal void OpenAddParticipant(PhoneCallView c)
    {
        // The sheet's first callback starts the extra line through the feature set. Its blind
        // callback only closes the sheet.
        OpenSheet(new CallTransferSheet(_shell, "",
            (number, name) =>
            {
                CloseSheet();
                // A returned call id becomes the consult line beside this call. A null id means
                // another call must end first.
                if (PhoneShellFeatures.Features(_shell).StartAddParticipant(c, number, name ?? _shell.Data.NameOf(number)) is { } cid)
                {
                    _consultId = cid; _callId = c.Id; Render();
                    return;
                }
                GarvoraToasts.Show(this, PhoneStrings.OtherCallFirst);
            }, (_, _) => CloseSheet(), CloseSheet, PhoneStrings.WhomToAdd,
            deflect: false, deflectAny: false));
    }

    /// <summary>Shows a consult call the dialer just started as the panel's second line.</summary>
    internal void ShowConsult(PhoneCallView held, string consultId)
    {
        // Pinning both ids makes the held call main and shows the new call in the consult panel on
        // the next render.
        _consultId = consultId;
        _callId = held.Id;
        Render();
    }

    /// <summary>The Translate sheet, opened from the line's secondary action
    /// while the call lives.</summary>
    internal void OpenTranslate(PhoneCallView c)
        => OpenSheet(new CallTranslateSheet(CallTranslateHub.Of(_shell), c.Id, () => { CloseSheet(); Render(); }));

    private void OpenSheet(UserControl sheet)
    {
        // Opening a sheet replaces any sheet already open; only one is held.
        _sheet = sheet;
        _sheetHost.Child = sheet;
        _sheetHost.Visibility = Visibility.Visible;
        LayoutSheet();
        // Renders so the buttons reflect the open sheet, such as the highlighted Transfer.
        Render(); // buttons reflect what is happening behind the sheet
    }

    private void CloseSheet()
    {
        // Returns early when no sheet is open, so a repeated close does no layout work.
        if (_sheet == null) return;
        _sheet = null;
        _sheetHost.Child = null;
        _sheetHost.Visibility = Visibility.Collapsed;
        LayoutSheet();
    }

    /// <summary>The sheet goes beside the main frame once the window is wide — the call
    /// stays visible behind it (≥860px, 400px column); narrower it covers the frame.</summary>
    private void LayoutSheet()
    {
        // Example: at 900 wide the sheet takes column 1, is 400 wide with a 1px left border, and
        // the frame stays visible. At 700 it spans both columns at auto width and the frame
        // collapses.
        var side = this.ActualWidth >= SideSheetFrom;
        _mainFrame.Visibility = _sheet != null && !side ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(_sheetHost, side ? 1 : 0);
        Grid.SetColumnSpan(_sheetHost, side ? 1 : 2);
        _sheetHost.Width = side ? 400 : double.NaN;
        _sheetHost.BorderThickness = new Thickness(side ? 1 : 0, 0, 0, 0);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Escape peels dialogs one at a time — a confirm/alert over the sheet
        // must eat the key first, or one Escape throws away sheet AND dialog.
        if (e.Key != Key.Escape || _sheet == null || e.Handled || DialogHost.For(this)?.IsOpen == true) return;
        // Closes the sheet and renders, so the buttons lose the sheet's highlight; the key is then
        // marked handled.
        CloseSheet();
        Render();
        e.Handled = true;
    }

    /// <summary>
    /// The More menu is anchored to the button that opened it.
    /// </summary>
    private void OpenMore(PhoneCallView c, Button anchor)
        => CallMoreMenu.Open(_shell, this, c, anchor);
}
