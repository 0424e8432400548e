using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.DeskPhones;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Ring;

/// <summary>
/// F0.9.150: the claim-a-Free-phone row in an INCOMING call dialog. A Button
/// Claim/transferring…/failure/success line, with the outcome shown as a note under it.
/// </summary>
internal sealed class ClaimDeskPhoneRow : StackPanel
{
    private readonly FreePhoneClaims _claims;
    private readonly PhoneCallView _call;
    private readonly Button _button;
    private readonly TextBlock _note = Kit.Caption("");

    private ClaimDeskPhoneRow(FreePhoneClaims claims, PhoneCallView call)
    {
        _claims = claims; _call = call;
        Margin = new Avalonia.Thickness(4, 8, 4, 0);
        _button = Kit.Button(PhoneStrings.DphClaimButton, false, "call.claimDeskPhone",
            () => _claims.ClaimAsync(_call));
        _button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        _note.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        _note.TextAlignment = Avalonia.Media.TextAlignment.Center;
        _note.Margin = new Avalonia.Thickness(0, 4, 0, 0);
        _note.TestId("call.claimDeskPhone.note");
        Children.Add(_button);
        Children.Add(_note);
        // Unsubscribing before subscribing keeps one handler even if the row is loaded more than
        // once. Rendering here catches changes missed while unloaded, since Unloaded drops the
        // handler.
        Loaded += (_, _) => { claims.Changed -= OnChanged; claims.Changed += OnChanged; Render(); };
        Unloaded += (_, _) => claims.Changed -= OnChanged;
        Render();
    }

    /// <summary>the row, or null when this call has no contesting claim record.</summary>
    public static Control? For(PhoneHost host, PhoneCallView call) =>
        host.Claims.StateOf(call) is null ? null : new ClaimDeskPhoneRow(host.Claims, call);

    /// <summary>
    /// F0.9.151: the plain sentence a claim outcome announces — identical on the ring
    /// row and the phone-list menu entry. The label rides a named placeholder.
    /// </summary>
    public static string? Message(FreePhoneClaimState s) => s.MessageKey is null ? null
        : PhoneStrings.Table.Format(s.MessageKey, ("label", s.Label ?? ""));

    /// <summary>
    /// F0.9.151's phone-list row action: the claim button as a context-menu entry, so a
    /// call answered on ANOTHER device is still claimable from this one. Enabled while the
    /// claim can be pressed; once the claim finishes, its message is shown as a toast.
    /// </summary>
    public static MenuItem? MenuItem(PhoneHost host, Control anchor, PhoneCallView call)
    {
        FreePhoneClaimState? claim = host.Claims.StateOf(call);
        // No menu entry when the call has no claim record or its state hides the button.
        if (claim is null || !claim.ShowsButton) return null;
        // IsEnabled is read once, when the menu is built, and does not follow later state changes.
        var item = new MenuItem { Header = PhoneStrings.DphClaimButton, IsEnabled = claim.CanPress }.TestId("call.claimDeskPhone");
        item.Click += async (_, _) =>
        {
            FreePhoneClaimState? outcome = await host.Claims.ClaimAsync(call);
            // No toast when the claim yields no state or the state has no message key.
            if (outcome is null || Message(outcome) is not { } message) return;
            GarvoraToasts.Show(anchor, message);
        };
        return item;
    }

    private void OnChanged(string callId)
    {
        // Changed fires for every call, so only this row's call id triggers a re-render.
        if (callId == _call.Id) Render();
    }

    private void Render()
    {
        FreePhoneClaimState? s = _claims.StateOf(_call);
        // The row stays in the tree but collapses when the claim record disappears.
        if (s is null) { this.Visibility = Visibility.Collapsed; return; }
        this.Visibility = Visibility.Visible;
        _button.Visibility = s.ShowsButton ? Visibility.Visible : Visibility.Collapsed;
        _button.IsEnabled = s.CanPress;
        _button.Content = s.Stage == FreePhoneClaimStage.InProgress ? $"{PhoneStrings.DphClaimButton}…" : PhoneStrings.DphClaimButton;
        // Present and InProgress have no outcome yet, so the note stays hidden.
        string? message = s.Stage is FreePhoneClaimStage.Present or FreePhoneClaimStage.InProgress ? null : Message(s);
        _note.Text = message ?? "";
        _note.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        // Ok and ClaimedElsewhere use the brand colour, Unavailable is muted, and every other
        // outcome is shown as danger.
        Kit.Colored(_note, s.Stage is FreePhoneClaimStage.Ok or FreePhoneClaimStage.ClaimedElsewhere ? "Garvora.Brand.Brand.Brush"
            : s.Stage == FreePhoneClaimStage.Unavailable ? "Garvora.Brand.TextMuted.Brush" : "Garvora.Brand.Danger.Brush");
        AutomationProperties.SetName(_button, PhoneStrings.DphClaimButton);
        // Polite lets screen readers announce the outcome sentence once it appears.
        if (message is not null) AutomationProperties.SetLiveSetting(_note, AutomationLiveSetting.Polite);
    }
}
