using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// A dialog the number card raises itself, shown through the same
/// <see cref="GarvoraDialogs"/> call as any other dialog, with a plain control automation peer.
/// </summary>
internal class NumberCardDialog : GarvoraDialog
{
    /// <summary>
    /// UI automation sees this dialog through a plain ControlAutomationPeer instead of the base
    /// dialog's peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new ControlAutomationPeer(this);
}
