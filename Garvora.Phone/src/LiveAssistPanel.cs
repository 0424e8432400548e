using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Coach;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// The live call-assist UI (transcript, checklist, toggles, guest card, paused reason). One
/// instance per shell — the role panel and the in-call panel show the same call, so each group
/// belongs to one surface at a time and is re-rendered whenever the assist session or the consent
/// changes.
/// </summary>
internal sealed class LiveAssistPanel
{
    /// <summary>
    /// One panel per shell, held weakly, so the table never keeps a shell alive and both surfaces
    /// of that shell always get the same instance.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, LiveAssistPanel> All = new();
    private readonly PhoneShell _shell;
    private readonly ContactsHub _hub;
    private readonly StackPanel _toggles = new();
    private readonly UiaGroup _togglesRoot = new() { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly UiaGroup _transcript = new()
    {
        Margin = new Thickness(0, 8, 0, 0),
    };
    private readonly UiaGroup _checklist = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel _lines = new();
    private readonly ScrollViewer _scroll;
    private readonly Button _jump;
    private bool _follow = true;
    private PhoneCallView? _call;
    /// <summary>
    /// Set while a render is queued on the dispatcher, so a burst of Assist and Consent changes
    /// costs a single Render.
    /// </summary>
    private bool _queued;
    private LiveAssistPanel(PhoneShell shell)
    {
        _shell = shell;
        _hub = ContactsHub.Of(shell);
        _togglesRoot.Child = _toggles;
        AutomationProperties.SetName(_transcript, PhoneStrings.LaTranscriptTitle);
        AutomationProperties.SetName(_checklist, PhoneStrings.LaChecklistTitle);
        _scroll = new ScrollViewer
        {
            MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _lines, Margin = new Thickness(0, 4, 0, 0),
        };
        _scroll.ScrollChanged += (_, e) =>
        {
            // Only the user's own scrolling counts — arriving lines reach ScrollChanged with no delta.
            if (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0) return;
            // Within 4 pixels of the bottom still counts as following: with ScrollableHeight 300,
            // an offset of 296 or more keeps following.
            _follow = _scroll.VerticalOffset >= _scroll.ScrollableHeight - 4;
            _jump.Visibility = _follow ? Visibility.Collapsed : Visibility.Visible;
        };
        _jump = Kit.TextButton(PhoneStrings.LaJumpLatest, "transcript-jump-latest", () =>
        {
            _follow = true;
            _scroll.ScrollToEnd();
            _jump.Visibility = Visibility.Collapsed;
        });
        _jump.Visibility = Visibility.Collapsed;
        _hub.Assist.Changed += Queue;
        _hub.Consent.Changed += Queue;
    }
    public static LiveAssistPanel Of(PhoneShell shell) => All.GetValue(shell, s => new LiveAssistPanel(s));
    /// <summary>The chip group for one surface's call.</summary>
    public Control Toggles(PhoneCallView call) => Attach(_togglesRoot, call);
    public Control Transcript(PhoneCallView call) => Attach(_transcript, call);
    public Control Checklist(PhoneCallView call) => Attach(_checklist, call);
    private T Attach<T>(T root, PhoneCallView call) where T : Control
    {
        // A group belongs to one surface at a time: reusing the role group for the in-call row would
        // leave it in the taskbar panel too, and both carry the same test ids.
        (root.Parent as Panel)?.Children.Remove(root);
        // A different call starts at the bottom again; re-attaching the same call keeps where the
        // user had scrolled.
        if (_call?.Id != call.Id)
        {
            _follow = true;
        }
        _call = call;
        Render();
        return root;
    }
    /// <summary>The live session, but only while it is the open call's.</summary>
    private CallAssistSession? Session => _call is { } call && _hub.Assist.CallId == call.Id
        ? _hub.Assist.Session : null;
    private bool Allowed => _hub.Consent.CoachAllowed;
    /// <summary>
    /// Event handlers may fire off the UI thread; rendering always happens on the shell's
    /// dispatcher.
    /// </summary>
    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        WpfCompat.BeginInvoke(_shell.Dispatcher, () =>
        {
            // Cleared before Render, so a change raised during the render queues one more pass
            // instead of being lost.
            _queued = false;
            Render();
        });
    }
    private void Render()
    {
        var session = Session;
        var call = _call;
        // Nothing shows while ringing, without a session, or before any call is attached.
        if (session is null || call is null || call.IsRinging)
        {
            foreach (var r in new Control[] { _togglesRoot, _transcript, _checklist })
            {
                r.Visibility = Visibility.Collapsed;
            }
            return;
        }
        // The admin's data changes the moment you're talking (assistants come and go, parties got
        // shared), while the open call's guest card is a snapshot taken when you answered. A stale
        // snapshot is worse than an empty one: it hands the model the previous guest's name.
        if (call.IsTalking && Allowed)
        {
            _ = session.LoadStatusAsync();
        }
        // One view for all three groups, so chips, transcript and checklist agree on consent and
        // on/off state.
        var view = session.View(Allowed);
        RenderToggles(session, view);
        RenderTranscript(session, view);
        RenderChecklist(session, view);
    }
    private void RenderToggles(CallAssistSession session, LiveAssistView view)
    {
        // Rebuilt from scratch each render; the chips hold no state of their own.
        _toggles.Children.Clear();
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var kind in new[] { PhoneLiveAssistToggle.Transcript, PhoneLiveAssistToggle.Coach })
        {
            var state = view.Chips.Of(kind);
            if (state is PhoneLiveAssistChipState.Hidden)
            {
                continue;
            }
            // No AI consent: the chip is still shown, but labelled and announced as what tapping it
            // does, and tapping it opens the consent card (TapAsync).
            var label = PhoneStrings.Table.Get(PhoneLiveAssistToggles.LabelKey(kind));
            var on = state == PhoneLiveAssistChipState.Enabled &&
                     (kind == PhoneLiveAssistToggle.Transcript ? view.TranscriptOn : view.CoachOn);
            var stateWord = state == PhoneLiveAssistChipState.NeedsConsent
                ? label + ". " + PhoneStrings.LaChipNeedsConsent
                : on
                    ? PhoneStrings.LaChipStateOn(label)
                    : PhoneStrings.LaChipStateOff(label);
            var chip = PhoneChips.Toggle(label, on,
                PhoneLiveAssistToggles.Anchor(kind), stateWord,
                () => _ = TapAsync(kind));
            if (state == PhoneLiveAssistChipState.NeedsConsent)
            {
                chip.ToolTip = PhoneStrings.LaChipNeedsConsent;
            }
            row.Children.Add(chip);
        }
        // With both chips hidden the status caption is dropped as well, since the whole group
        // collapses.
        if (row.Children.Count == 0)
        {
            _togglesRoot.Visibility = Visibility.Collapsed;
            return;
        }
        _toggles.Children.Add(row);
        if (view.StatusKey is { } statusKey)
        {
            var status = Kit.Caption(PhoneStrings.Table.Get(statusKey));
            status.TextAlignment = TextAlignment.Center;
            status.TextWrapping = TextWrapping.Wrap;
            if (view.Capture.State == PhoneLiveAssistCapture.Failed)
            {
                // The one state worth colour: the user turned something on and it isn't working.
                Kit.Colored(status, "Garvora.Brand.Danger.Brush");
            }
            _toggles.Children.Add(status.TestId("call-capture-state"));
        }
        _togglesRoot.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// One chip's tap. From <see cref="PhoneLiveAssistChipState.NeedsConsent"/> the AI consent card
    /// opens; accepting it turns the feature on in the same tap.
    /// </summary>
    private async Task TapAsync(PhoneLiveAssistToggle kind)
    {
        var session = Session;
        if (session is null)
        {
            return;
        }
        // Read at tap time rather than captured at render, so the toggle flips the state as it is
        // now.
        var view = session.View(Allowed);
        bool wish;
        if (view.Chips.Of(kind) == PhoneLiveAssistChipState.NeedsConsent)
        {
            // The consent card is awaited; if the call's session changed meanwhile, the tap is
            // dropped so the wish never lands on another call.
            if (!await AiConsentUi.ShowFromCallAsync(_shell) || Session != session)
            {
                return;
            }
            // Enabling is the whole point of the tap; the card's own accept only turned AI on.
            wish = true;
        }
        else
        {
            wish = !(kind == PhoneLiveAssistToggle.Transcript ? view.TranscriptOn : view.CoachOn);
        }
        // The panel reads this only at the next call start, so the open session still applies its
        // own captured copy.
        var host = _shell.Host;
        if (kind == PhoneLiveAssistToggle.Transcript)
        {
            // The preference is only stored with a subscriber; the open session still gets the
            // change below either way.
            if (host.Sub is { } sub)
            {
                host.Prefs.SetLiveTranscriptOn(sub, wish);
            }
        }
        else
        {
            host.SetView(LiveAssistLogic.WithCoach(_shell.View, wish));
        }
        var change = kind == PhoneLiveAssistToggle.Transcript
            ? (wish ? PhoneLiveAssistChange.TranscriptOn : PhoneLiveAssistChange.TranscriptOff)
            : (wish ? PhoneLiveAssistChange.CoachOn : PhoneLiveAssistChange.CoachOff);
        // Allowed is read after the consent card, so an accept in this tap already counts here.
        await session.SetWishAsync(change, Allowed);
    }
    private void RenderTranscript(CallAssistSession session, LiveAssistView view)
    {
        // Hidden both when the view hides it and when the session's AI is off.
        if (!view.TranscriptShown || !session.AiOn)
        {
            _transcript.Visibility = Visibility.Collapsed;
            return;
        }
        var feed = session.Feed;
        var stack = new StackPanel();
        stack.Children.Add(Kit.Label(PhoneStrings.LaTranscriptTitle));
        if (feed.Catchup is { } catchup)
        {
            var card = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            card.Children.Add(Kit.Caption(PhoneStrings.LaCatchupTitle));
            card.Children.Add(Wrap(Kit.Text(catchup.Text)));
            stack.Children.Add(UiaGroup.Of(Kit.Card(card), "transcript-catchup", PhoneStrings.LaCatchupTitle));
        }
        // The same line panel and scroller are reused across renders, which is what keeps the
        // user's scroll offset.
        _lines.Children.Clear();
        foreach (var line in feed.Lines)
        {
            _lines.Children.Add(LineView(line));
        }
        if (feed.Partial is { } partial)
        {
            // In-progress text: visibly provisional (muted) and never a committed transcript line.
            var p = new TextBlock { TextWrapping = TextWrapping.Wrap, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 2, 0, 2) };
            // Partial text is always attributed to the guest.
            WpfCompat.Runs(p).Add(new Run(PhoneStrings.LaSpeakerGuest + ": ") { FontWeight = FontWeights.SemiBold });
            WpfCompat.Runs(p).Add(new Run(partial + " "));
            WpfCompat.Runs(p).Add(new Run(PhoneStrings.LaPartial));
            p.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
            _lines.Children.Add(p.TestId("transcript-partial"));
        }
        // The empty caption shows only with no lines, no partial and no catch-up card.
        if (_lines.Children.Count == 0 && feed.Catchup is null)
        {
            _lines.Children.Add(Kit.Caption(PhoneStrings.LaTranscriptEmpty));
        }
        (_scroll.Parent as Panel)?.Children.Remove(_scroll);
        (_jump.Parent as Panel)?.Children.Remove(_jump);
        stack.Children.Add(_scroll);
        stack.Children.Add(_jump);
        var only = Kit.Caption(PhoneStrings.LaTranscriptOnlyNow, 4);
        only.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(only);
        _transcript.Child = Kit.Card(stack);
        _transcript.Visibility = Visibility.Visible;
        if (_follow)
        {
            // Deferred to Loaded priority so the new lines are measured before scrolling; _follow
            // is checked again because the user may have scrolled up in between.
            WpfCompat.BeginInvoke(_scroll.Dispatcher, () => { if (_follow) _scroll.ScrollToEnd(); }, DispatcherPriority.Loaded);
        }
    }
    private static TextBlock LineView(CoachFeedLine l)
    {
        // A speaker the model doesn't know is shown as the guest.
        var speaker = PhoneLiveAssistSpeakers.Of(l.Speaker) ?? PhoneLiveAssistSpeaker.Guest;
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        var name = new Run(PhoneStrings.Table.Get(PhoneLiveAssistSpeakers.LabelKey(speaker)) + ": ") { FontWeight = FontWeights.SemiBold };
        if (PhoneLiveAssistSpeakers.Tone(speaker) == "accent")
        {
            name.SetResourceReference(TextElement.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        }
        WpfCompat.Runs(tb).Add(name);
        WpfCompat.Runs(tb).Add(new Run(l.Text));
        return tb.TestId(PhoneLiveAssistModel.AnchorTranscriptLine(PhoneLiveAssistSpeakers.Id(speaker)));
    }
    private void RenderChecklist(CallAssistSession session, LiveAssistView view)
    {
        var feed = session.Feed;
        // Collapsed as well when the feed carries no checklist at all.
        if (!view.CoachShown || !session.AiOn || !feed.HasChecklist)
        {
            _checklist.Visibility = Visibility.Collapsed;
            return;
        }
        var items = LiveAssistLogic.Checklist(feed);
        var stack = new StackPanel();
        var head = new DockPanel();
        // Progress rides the header line end: the card below is the whole checklist, so this says
        // how long it is before the list makes you count rows.
        if (items.Count > 0)
        {
            var progress = Kit.Caption(
                PhoneStrings.LaChecklistProgress(items.Count(i => i.Done), items.Count));
            progress.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(progress, Dock.Right);
            head.Children.Add(progress);
        }
        head.Children.Add(Kit.Label(PhoneStrings.LaChecklistTitle));
        stack.Children.Add(head);
        // The button's own action does nothing; the Click handler below opens the topic menu under
        // it.
        var topic = Kit.TextButton(PhoneStrings.Table.Get(LiveAssistLogic.TopicKey(feed.Nudges.Active)) + " ▾",
            "checklist-topic", () => { });
        var menu = new WpfContextMenu();
        foreach (var id in CoachFeed.Topics)
        {
            var mi = new MenuItem
            {
                Header = PhoneStrings.Table.Get(LiveAssistLogic.TopicKey(id)),
                IsChecked = feed.Nudges.Active == id,
            };
            // Picking a topic pins it on the session; the checkmark follows on the next render
            // from Nudges.Active.
            mi.Click += (_, _) => session.PinTopic(id);
            menu.Items.Add(mi);
        }
        topic.ContextMenu = menu;
        topic.Click += (_, _) => { menu.PlacementTarget = topic; menu.IsOpen = true; };
        topic.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(topic);
        foreach (var item in items)
        {
            var cb = new WpfCheckBox
            {
                Content = Wrap(new TextBlock { Text = PhoneStrings.Table.Get(item.LabelKey) }),
                IsChecked = item.Done, Margin = new Thickness(0, 3, 0, 3),
            };
            var id = item.Id;
            // IsChecked is read after the click has toggled it, so this passes the new state.
            cb.Click += (_, _) => session.ToggleItem(id, cb.IsChecked == true);
            stack.Children.Add(cb.TestId(PhoneLiveAssistModel.AnchorChecklistItem(item.Id)));
        }
        foreach (var alert in feed.Alerts)
        {
            // The detail is appended only when present, e.g. "⚠ text — detail".
            var warn = Wrap(Kit.Caption("⚠ " + alert.Text +
                (alert.Detail is { } d ? " — " + d : ""), 4));
            stack.Children.Add(Kit.Colored(warn, "Garvora.Brand.Warning.Brush").TestId("checklist-alert-" + alert.Kind));
        }
        _checklist.Child = Kit.Card(stack);
        _checklist.Visibility = Visibility.Visible;
    }
    private static TextBlock Wrap(TextBlock t)
    {
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }
    /// <summary>
    /// The reason the feed paused. Null while the feed is live.
    /// </summary>
    public static Control? PausedLine(CoachFeedState feed)
    {
        // Callers get null while the feed is live and show nothing.
        if (!feed.Paused)
        {
            return null;
        }
        return Kit.Colored(Wrap(Kit.Caption(
            PhoneStrings.Table.Get(PhoneLiveAssistModel.PausedKey(feed.PausedReason)), 2)),
            "Garvora.Brand.Warning.Brush").TestId("coach-paused");
    }
    /// <summary>
    /// The guest-card preview: who is calling — name, open orders, reservation and an open
    /// callback. Null with no card.
    /// </summary>
    public static Control? GuestCard(CoachFeedState feed)
    {
        if (feed.GuestCard is not { } card)
        {
            return null;
        }
        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        stack.Children.Add(Kit.Caption(PhoneStrings.LaGuestTitle));
        // A guest not known, or known without a name, is shown as new.
        stack.Children.Add(Kit.Text(card.Known ? card.Name ?? PhoneStrings.LaGuestNew : PhoneStrings.LaGuestNew, "Garvora.Text.Section"));
        // Zero or missing order counts add no line.
        if (card.OrdersCount is { } n && n > 0)
        {
            stack.Children.Add(Kit.Caption(PhoneStrings.LaGuestOrders(n)));
        }
        if (card.ReservationStart is { } start)
        {
            // Parsed invariantly, taken as UTC when no offset is given, and shown in local short
            // date-time; an unparsable value is shown as it came.
            var when = System.DateTimeOffset.TryParse(start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
                    ? at.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                    : start;
            // Party size joins the same line, e.g. "<date time> · 4"; zero or missing adds
            // nothing.
            if (card.PartySize is { } party && party > 0)
            {
                when += " · " + party.ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
            stack.Children.Add(Kit.Caption(PhoneStrings.LaGuestReservation(when)));
        }
        if (card.OpenCallback)
        {
            stack.Children.Add(Kit.Caption(PhoneStrings.LaGuestCallback));
        }
        return UiaGroup.Of(stack, "coach-guest-card", PhoneStrings.LaGuestTitle);
    }
}
