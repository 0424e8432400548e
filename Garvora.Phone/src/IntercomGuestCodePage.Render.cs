namespace Garvora.Phone.Ui;

using Avalonia.Controls;
using Garvora.UI.Controls;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;

public sealed partial class IntercomGuestCodePage
{
    /// <summary>
    /// Shows the hub's guest code: the QR of its link (redrawn only when the link or the page size
    /// changes), the TTL, a status line (waiting, no code, or the bare code when it has no link) and the invite.
    /// </summary>
    void Render()
    {
        var code = _hub.GuestCode;
        // Once a code has been on screen, a later empty answer keeps the page up (see Open).
        if (code != null) _seen = true;
        var url = code?.Url;
        var size = KioskLayout.QrSize(Bounds.Width, Bounds.Height);
        if (url != _qrFor || size != _qrSize)
        {
            _qrFor = url;
            _qrSize = size;
            _qrBox.Child = url == null ? null : IntercomUi.Qr(url, size)?.TestId("icom-guest-code-qr").A11yName(PhoneStrings.CtrIcGuestQr);
        }
        _ttl.Text = url == null ? "" : PhoneStrings.CtrIcCodeTtl(IntercomGuest.TtlText(code!, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        _status.Children.Clear();
        if (code == null && !_seen)
            _status.Children.Add(new Spinner { Width = 32, Height = 32, Margin = new Avalonia.Thickness(0, 12, 0, 0) });
        else if (code == null)
            _status.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.CtrIcGuestNoCode, 12), "Garvora.Brand.Danger.Brush").TestId("icom-guest-code-none"));
        else if (url == null)
            _status.Children.Add(Kit.Text(PhoneStrings.CtrIcPairCode(code.Code), "Garvora.Text.Title", 12).TestId("icom-guest-code-text"));
        // While the first code is still being requested a second request would only race it.
        _new.IsEnabled = _seen;
        RenderInvite();
    }
}
