namespace Garvora.Phone.Ui;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.UI.Controls;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;

/// <summary>
/// Port side: the kiosk setup screen — owns its own window; opening goes through
/// <see cref="IntercomKioskWindow.Open"/>.
/// </summary>
public static class IntercomPointPage
{
    /// <param name="shell">The shell the screen's buttons route through.</param>
    /// <param name="open">FORCE open: full kiosk window now; otherwise <see cref="IntercomKioskWindow.Open"/> decides.</param>
    public static void Open(PhoneShell shell, bool open = false) => IntercomKioskWindow.Open(shell, open);
}
