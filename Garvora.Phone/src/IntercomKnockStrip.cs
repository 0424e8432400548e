/*
 * Renders the visitor-request card above the calls window and rebuilds its whole content from the
 * hub's current card on every change. Subscriptions to the hub and window are made on Loaded and
 * removed on Unloaded, and hub changes reach Update through the dispatcher. Update picks one of
 * four views: hidden when there is no hub or the card is Closed, a closing note, a revoke
 * confirmation, or the normal button row. Confirmation and revoke state live in the strip's fields
 * and are tied to one card id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Visibility = Garvora.Phone.Compat.Visibility;

namespace Garvora.Phone.Ui;

/// <summary>
/// Полоска карточки запроса посетителя над окном звонков: запрос, его код и язык, кнопки
/// «Принять», «Позже», «Не наш» с подтверждением отзыва; после закрытия запроса — его заметка.
/// </summary>
public sealed class IntercomKnockStrip : ContentControl
{
    private readonly PhoneShell _shell;
    private IntercomKnockHub? _hub;
    private Window? _window;
    /// <summary>
    /// Id of the card whose "not ours" confirmation is open; null means the normal button row is
    /// shown.
    /// </summary>
    private string? _confirmFor;
    /// <summary>
    /// Revoke failure text, shown only inside the confirmation view and cleared whenever the
    /// confirmation is opened, cancelled or dropped.
    /// </summary>
    private string? _revokeError;
    /// <summary>
    /// True while a revoke request is in flight; it disables both confirmation buttons and stops a
    /// second revoke.
    /// </summary>
    private bool _revoking;

    public IntercomKnockStrip(PhoneShell shell)
    {
        _shell = shell;
        this.Visibility = Visibility.Collapsed;
        Margin = new Thickness(12, 4, 12, 4);
        // Update runs once at load so a request that already exists is shown without waiting for
        // the next hub change.
        Loaded += (_, _) =>
        {
            _hub = _shell.Host.Knocks;
            if (_hub != null) _hub.Changed += Queue;
            _window = this.GetWindow();
            if (_window != null) _window.Activated += OnActivated;
            Update();
        };
        Unloaded += (_, _) =>
        {
            if (_hub != null) _hub.Changed -= Queue;
            if (_window != null) _window.Activated -= OnActivated;
            _window = null;
        };
    }

    /// <summary>Окно снова активно — сверить карточку сразу, не дожидаясь очередного цикла.</summary>
    private void OnActivated(object? sender, EventArgs e) => _hub?.Resync();

    /// <summary>
    /// Hub changes are always rendered through the window dispatcher, so Update touches controls
    /// only from there.
    /// </summary>
    private void Queue() => this.Dispatcher.BeginInvoke(Update);

    private void Update()
    {
        IntercomKnockHub? hub = _hub;
        IntercomKnockCard card = hub?.Card ?? IntercomKnockCard.None;
        if (hub == null || card.State == IntercomKnockState.Closed)
        {
            _confirmFor = null; _revokeError = null;
            Content = null;
            this.Visibility = Visibility.Collapsed;
            return;
        }
        // A different request replaced the one under confirmation, e.g. confirmation open for A
        // while the card is now B: the confirmation and its error are dropped and the normal row
        // is shown.
        if (_confirmFor != card.Id) { _confirmFor = null; _revokeError = null; }

        var col = new StackPanel();
        // A note card shows only its text and a close button and returns early, so no accept or
        // revoke buttons appear.
        if (card.Note)
        {
            var noteText = Kit.Text(
                // Ключ, а не текст: дойдёт и язык, выставленный позже.
                IntercomSimpleUi.Str(card.NoteKey ?? "ctrIsKnockGone"),
                "Garvora.Text.Title").TestId("icom-knock-note");
            noteText.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(noteText);
            col.Children.Add(Row(Kit.Button(PhoneStrings.CtrIcGuestClose, false,
                "icom-knock-note-close", hub.CloseNote)));
            Show(col);
            return;
        }

        var title = Kit.Text(PhoneStrings.CtrIsKnockTitle, "Garvora.Text.Title");
        title.TextWrapping = TextWrapping.Wrap;
        col.Children.Add(title);
        col.Children.Add(Kit.Caption(PhoneStrings.CtrIsKnockCode(card.Label), 2)
            .TestId("icom-knock-code"));
        if (card.Lang is { Length: > 0 } lang)
            col.Children.Add(Kit.Caption(PhoneStrings.CtrIsGuestLang(IntercomUi.LangName(lang)), 2)
                .TestId("icom-knock-lang"));
        if (_confirmFor == card.Id)
        {
            var confirm = Kit.Text(PhoneStrings.CtrIsRevokeConfirm(card.Label),
                "Garvora.Text.Body", 8);
            confirm.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(confirm);
            if (_revokeError is { } re) col.Children.Add(Error(re));
            var del = Kit.Button(PhoneStrings.CtrIsKnockRevoke, false,
                "icom-knock-revoke", () => _ = Revoke(hub));
            del.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            // Revoke checks the flag itself as well, since a click can arrive before the disabled
            // state is rendered.
            del.IsEnabled = !_revoking;
            var keep = Kit.TextButton(PhoneStrings.CtrIcCancel, "icom-knock-revoke-cancel",
                () => { _confirmFor = null; _revokeError = null; Update(); });
            keep.IsEnabled = !_revoking;
            col.Children.Add(Row(del, keep));
            Show(col);
            return;
        }
        if (hub.ErrorKey is { } key) col.Children.Add(Error(PhoneStrings.Table.Get(key)));
        // A busy card keeps all three buttons visible but disabled.
        bool busy = card.State == IntercomKnockState.Busy;
        var accept = Kit.Button(PhoneStrings.CtrIsKnockAccept, true,
            "icom-knock-accept", () => _ = IntercomKnockUi.AcceptAsync(_shell));
        var later = Kit.Button(PhoneStrings.CtrIsKnockLater, false,
            "icom-knock-later", () => _ = hub.LaterAsync());
        var notOurs = Kit.TextButton(PhoneStrings.CtrIsKnockNotOurs,
            "icom-knock-not-ours", () => { _confirmFor = card.Id; _revokeError = null; Update(); });
        accept.IsEnabled = later.IsEnabled = notOurs.IsEnabled = !busy;
        col.Children.Add(Row(accept, later, notOurs));
        Show(col);
    }

    private async Task Revoke(IntercomKnockHub hub)
    {
        if (_revoking) return;
        // Rendering before the await shows the disabled buttons for the whole request; the finally
        // clears the flag even when RevokeAsync throws.
        _revoking = true; _revokeError = null; Update();
        bool deleted;
        try { deleted = await hub.RevokeAsync(); }
        finally { _revoking = false; }
        // On failure _confirmFor is unchanged, so the confirmation stays open with the no-server
        // error and can be retried; after a successful revoke the hub's card decides what the next
        // Update shows.
        if (!deleted) _revokeError = PhoneStrings.CtrIcNoServer;
        Update();
    }

    private static TextBlock Error(string text)
    {
        var t = Kit.Colored(Kit.Caption(text, 8), "Garvora.Brand.Danger.Brush").TestId("icom-knock-error");
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    private static WrapPanel Row(params Button[] buttons)
    {
        var p = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // Right and bottom margins keep spacing between buttons when the wrap panel breaks them
        // onto a new line.
        foreach (var b in buttons) { b.Margin = new Thickness(0, 0, 8, 4); p.Children.Add(b); }
        return p;
    }

    private void Show(StackPanel col)
    {
        var stack = new IdStack();
        stack.Children.Add(col);
        Content = Kit.Card(stack.TestId(PhoneUiElements.Id(PhoneUiElement.ShipChain)), 0).TestId("icom-knock");
        // Живая область: экранный диктор объявит запрос сразу.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Assertive);
        this.Visibility = Visibility.Visible;
    }
}
