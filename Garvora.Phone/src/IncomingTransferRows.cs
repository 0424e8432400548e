namespace Garvora.Phone.Ui;

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Calllog;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Ring;
using Garvora.Phone.Ui.Ring;

/// <summary>
/// Transfer attribution for the incoming card: who handed this on and the note
/// they added, or a reserved line while the attempt is in flight. Own ticking
/// clock - the card's timers die with its window.
/// </summary>
internal sealed class IncomingTransferRows
{
    private const double NoteHeight = 34;

    private readonly PhoneCallView _call;
    private readonly IncomingCallerHub? _hub;
    private readonly TextBlock _byText;
    private readonly TextBlock _noteText;
    private readonly bool _reserved;
    private DispatcherTimer? _tick;

    /// <summary>Who handed the call on; hidden when nobody else did.</summary>
    public Control By { get; }

    /// <summary>The note added on handing the call on; its height is kept while another's transfer is in flight.</summary>
    public Control Note { get; }

    public IncomingTransferRows(PhoneCallView call, IncomingCallerHub? hub)
    {
        _call = call;
        _hub = hub;
        _byText = Kit.Caption("");
        _byText.TextTrimming = TextTrimming.CharacterEllipsis;
        _byText.TextWrapping = TextWrapping.NoWrap;
        _byText.Margin = new Thickness(0, 6, 0, 0);
        By = _byText;
        _noteText = Kit.Caption("");
        _noteText.FontStyle = FontStyle.Italic;
        _noteText.TextWrapping = TextWrapping.Wrap;
        _noteText.TextTrimming = TextTrimming.CharacterEllipsis;
        _noteText.MaxLines = 2;
        _noteText.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var box = new Border { Child = _noteText, Margin = new Thickness(0, 2, 0, 0) };
        // A call already marked as handed on by someone else's extension reserves the note box at
        // 34 px. The box stays visible even while empty, so the card does not jump when the note
        // lands.
        _reserved = call.XferBy != null && !Mine(call.XferBy);
        if (_reserved) box.Height = NoteHeight;
        Note = box;
        Render();
    }

    public void Attach(Window window)
    {
        // Each call starts a new one-second timer that re-reads the board. The closing window
        // stops it, so it never outlives the card.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => Render();
        _tick.Start();
        window.Closed += (_, _) => _tick?.Stop();
    }

    /// <summary>
    /// With no current RingHub this is always false, so every extension counts as someone else's.
    /// </summary>
    private static bool Mine(string ext) => RingHub.Current?.Board.MyExtensions.Contains(ext) ?? false;

    private void Render()
    {
        RingBoard? board = RingHub.Current?.Board;
        // The call's own transferrer wins; the board is only asked when the call carries none.
        var by = _call.XferBy ?? board?.TransferredByOf(_call.Id, _call.RingKey);
        if (by != null && Mine(by)) by = null; // handed on by one of OUR numbers is still ours
        (PhoneTexts t, string? extra) = _hub?.Words() ?? (CallsHub.Texts, null);
        string? named = by == null ? null : IncomingCaller.TransferredBy(by, board?.NameOf(by), t);
        _byText.Text = named ?? "";
        By.Visibility = named == null ? Visibility.Collapsed : Visibility.Visible;
        // A note is shown only when a transferrer is named. A board note with no transferrer, or
        // one that is ours, is dropped.
        string? note = by == null ? null : IncomingCaller.TransferNote(board?.TransferNoteOf(_call.Id, _call.RingKey), t, extra);
        _noteText.Text = note ?? "";
        AutomationProperties.SetName(Note, note ?? "");
        // The reserved box stays visible with empty text, keeping its height until the note
        // arrives.
        Note.Visibility = note != null || _reserved ? Visibility.Visible : Visibility.Collapsed;
    }
}
