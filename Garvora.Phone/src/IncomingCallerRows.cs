namespace Garvora.Phone.Ui;

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Calllog;
using Garvora.Phone.Compat;
using Garvora.Phone.Ring;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Ring;
using Garvora.UI.Controls;

/// <summary>
/// The caller-card's rows: name line, source, caller note, the number-origin
/// badge, and the “today with us” chips, each from the resolved view, each
/// re-rendered when the caller's card arrives while the window stays open.
/// The familiar-with-us line and the ringing counter tick live.
/// </summary>
internal sealed class IncomingCallerRows
{
    public TextBlock NameSource { get; }
    public TextBlock Kind { get; }
    public TextBlock Origin { get; }
    public Control Note { get; }
    public Control Reason { get; }
    public Control Chips { get; }
    public Control Familiar { get; }
    public Control Wait { get; }
    public Control? CardLink { get; }

    private readonly PhoneCallView _call;
    private readonly IncomingCallerHub? _hub;
    private readonly TextBlock _title;
    private readonly string? _signaling;
    private readonly TextBlock _reasonText;
    private readonly Action<string>? _openChip;
    private readonly WrapPanel _chipRow = new();
    private readonly TextBlock _noteText;
    private readonly TextBlock _familiarText;
    private readonly TextBlock _waitText;
    private DispatcherTimer? _tick;

    public IncomingCallerRows(
        PhoneCallView call, IncomingCallerHub? hub, TextBlock title, Action? openCard,
        Action<string>? openChip = null)
    {
        _openChip = openChip;
        _call = call;
        _hub = hub;
        _title = title;
        // The signalling name is kept only when it was not resolved. A resolved name is passed on
        // as null, leaving the choice to the name picker.
        _signaling = call.NameResolved ? null : call.Name;
        NameSource = Muted(Kit.Caption(""));
        Kind = Kit.Caption("");
        Kind.TextTrimming = TextTrimming.CharacterEllipsis;
        Kind.TextWrapping = TextWrapping.NoWrap;
        Origin = Muted(Kit.Caption(""));
        _noteText = Kit.Caption("");
        _noteText.TextWrapping = TextWrapping.Wrap;
        _noteText.TextTrimming = TextTrimming.CharacterEllipsis;
        Note = Row("deviceEdit", _noteText, 2);
        _noteText.MaxLines = 2;
        _reasonText = Kit.Text("", "Garvora.Text.Body");
        _reasonText.TextTrimming = TextTrimming.CharacterEllipsis;
        _reasonText.TextWrapping = TextWrapping.NoWrap;
        _reasonText.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        // Reason and chips get fixed heights of 22 and 30 px only with a hub and an external
        // number, so the card does not shift when the caller's card arrives. Otherwise both are
        // collapsed, and stay collapsed whenever there is no hub.
        bool external = hub != null && IncomingCaller.External(call.Number);
        Reason = Tappable(_reasonText, openCard, external ? 22 : 0);
        Chips = Tappable(_chipRow, openCard, external ? 30 : 0);
        _familiarText = Muted(Kit.Caption(""));
        Familiar = _familiarText;
        _waitText = Kit.Caption("");
        Wait = Row("history", _waitText, 4);
        // The caller-card link exists only for external numbers with an open action; CardLink is
        // null otherwise.
        if (external && openCard != null)
        {
            Button link = Kit.TextButton(PhoneStrings.CallerCard, null, openCard);
            link.HorizontalAlignment = HorizontalAlignment.Left;
            link.Margin = new Thickness(0, 2, 0, 0);
            CardLink = link;
        }
        // Rendering in the constructor fills the rows before Attach, which is when the window is
        // known.
        Render();
    }

    /// <summary>Renders now, re-renders when the enrichment lands so long as the card is open.</summary>
    public void Attach(Window window)
    {
        // The subscription comes before the request, so a card raised during CardFor is not
        // missed. Unsubscribing on close keeps the hub from re-rendering a closed card.
        if (_hub != null && IncomingCaller.External(_call.Number))
        {
            _hub.CardArrived += OnCardArrived;
            window.Closed += (_, _) => _hub.CardArrived -= OnCardArrived;
            _hub.CardFor(_call.Number, _call.Id);
        }
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => RenderLive();
        _tick.Start();
        window.Closed += (_, _) => _tick?.Stop();
        // An immediate render shows the counter without waiting a second for the first tick.
        RenderLive();
    }

    private void Render()
    {
        if (_hub == null)
        {
            // Without a card source a badge would claim what it cannot know.
            Hide(NameSource, Kind, Note, Familiar);
            // The name is picked from signalling and the number only, just to learn its source for
            // the origin line.
            CallerNamePick hubName = IncomingCaller.PickName(null, null, null, _signaling, _call.Number);
            Set(Origin, Origin, OriginWithoutHub(_call, hubName.Source));
            return;
        }
        CallerLines lines = _hub.Lines(_call, _signaling);
        // One word everywhere: header == card title.
        _title.Text = lines.Name.Title;
        Set(NameSource, NameSource, lines.NameSource);
        Set(Kind, Kind, lines.Kind);
        // The origin badge appends under the number only when it says something
        // the kind line does not already say.
        Set(Origin, Origin, lines.Kind == null ? lines.Origin : null);
        Set(_noteText, Note, lines.Note);
        if (lines.Note != null) AutomationProperties.SetName(Note, PhoneStrings.IncNote + ": " + lines.Note);
        _reasonText.Text = lines.Reason ?? "";
        AutomationProperties.SetName(Reason, lines.Reason ?? "");
        // Chips are rebuilt on every render, and the old handlers go with the old chips.
        _chipRow.Children.Clear();
        // Kinds pair with chip labels by index. A chip past the end of kinds gets no handler of
        // its own and leaves the click to the row's open-card action.
        IReadOnlyList<string> kinds = IncomingCaller.ChipKinds(_hub.Peek(_call.Number)?.Chips);
        for (int i = 0; i < lines.Chips.Count; i++)
        {
            Control chip = Chip(lines.Chips[i]);
            // A chip opens its own window. Without it the "click to open" cursor
            // on a chip was decorative: the whole row opened the card.
            if (_openChip is {} open && i < kinds.Count && chip is Border { } b)
            {
                // Copied per iteration so each handler opens its own kind.
                string kind = kinds[i];
                b.Cursor = Cursors.Hand;
                b.PointerPressed += (_, e) =>
                {
                    // Handled stops the press from reaching the enclosing row button, so a chip
                    // opens only its own window.
                    e.Handled = true;
                    open(kind);
                };
            }
            _chipRow.Children.Add(chip);
        }
        // Chip labels are read as one comma-separated name; with no chips the name is empty.
        AutomationProperties.SetName(Chips, string.Join(", ", lines.Chips));
    }

    /// <summary>
    /// Everything that ticks on the card's own clock: the familiar-with-us
    /// line and the “ringing for” counter.
    /// </summary>
    private void RenderLive()
    {
        RingHub? hub = RingHub.Current;
        PhoneRingingBlock? block = hub?.Board.BlockOf(_call.Id, _call.RingKey);
        PhoneTexts t = CallsHub.Texts;
        string? familiar = hub == null ? null : IncomingCaller.Familiar(block, hub.Board.MyExtensions, t);
        Set(_familiarText, Familiar, familiar);
        // The server's own start stamp against the server's clock once the block
        // carries it, so the counter does not jump; until then the watch's when,
        // then ours, against the local clock.
        string? waiting;
        if (block?.StartedAt is {} iso
            && DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset at))
        {
            // Hub is non-null here: the block can only be non-null when the hub was.
            waiting = IncomingCaller.Waiting(at.ToUnixTimeMilliseconds(), hub!.Board.NowServer, t);
        }
        else
        {
            // Fallback order: the hub's ringing-since for this call, then the call's own start
            // time.
            waiting = IncomingCaller.Waiting(
                hub?.RingingSince(_call.Id) ?? _call.StartedAt.ToUnixTimeMilliseconds(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), t);
        }
        // The counter shows only while ringing; once the call stops ringing, the row collapses.
        Set(_waitText, Wait, _call.IsRinging ? waiting : null);
    }

    /// <summary>
    /// Only null hides the host row. An empty string still shows an empty row.
    /// </summary>
    private static void Set(TextBlock text, Control host, string? value)
    {
        text.Text = value ?? "";
        host.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The phone's own origin line, for the reachable-without-a-card case.</summary>
    private static string? OriginWithoutHub(PhoneCallView call, string? source)
    {
        PhoneTexts t = CallsHub.Texts;
        // The number's origin is resolved as unregistered, with the country named in the UI
        // language.
        return CallerExtras.NumberOrigin(
            call.Number,
            call.LineNumber,
            source,
            registered: false,
            t,
            iso => CallerExtras.CountryName(iso, t.Language))?.Text;
    }

    private static void Hide(params Control[] rows)
    {
        foreach (Control row in rows) row.Visibility = Visibility.Collapsed;
    }

    private static TextBlock Muted(TextBlock t)
    {
        t.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.TextWrapping = TextWrapping.NoWrap;
        return t;
    }

    private static Control Row(string concept, TextBlock text, double top)
    {
        var row = new DockPanel { Margin = new Thickness(0, top, 0, 0) };
        var icon = new GarvoraIcon { Concept = concept, FontSize = 12, Margin = new Thickness(0, 2, 6, 0), VerticalAlignment = VerticalAlignment.Top };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// A positive height fixes the row's height; zero collapses it. Without an action the button is
    /// neither focusable nor shows a hand cursor.
    /// </summary>
    private static Control Tappable(Control content, Action? open, double height)
    {
        var b = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 4, 0, 0),
            Focusable = open != null,
            Cursor = open == null ? null : Cursors.Hand,
        };
        if (height > 0) b.Height = height;
        else b.Visibility = Visibility.Collapsed;
        if (open != null) b.Click += (_, _) => open();
        return b;
    }

    /// <summary>A service chip, outlined like the filter keys: the number is a pick.</summary>
    private static Control Chip(string label)
    {
        TextBlock text = Kit.Caption(label);
        var chip = new Border
        {
            Child = text,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 0),
        };
        chip.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return chip;
    }

    private void OnCardArrived(string number)
    {
        // The hub announces cards for any number; only this call's number triggers a re-render.
        if (number == _call.Number) Render();
    }
}
