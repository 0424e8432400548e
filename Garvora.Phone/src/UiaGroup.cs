/*
 * Wraps a control in a border that reports itself to automation as a group, with an optional
 * accessible name and a test id.
 */
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Garvora.UI.Controls;
namespace Garvora.Phone.Ui;
internal sealed class UiaGroup : Border
{
    /// <summary>
    /// The name is applied only when one is given; the group then passes through TestId before
    /// being returned.
    /// </summary>
    public static UiaGroup Of(Control child, string testId, string? name = null) { var group = new UiaGroup { Child = child }; if (name != null) Avalonia.Automation.AutomationProperties.SetName(group, name); return group.TestId(testId); }
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);
    /// <summary>
    /// Reports control type Group and class name UiaGroup.
    /// </summary>
    private sealed class Peer(UiaGroup owner) : ControlAutomationPeer(owner) { protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group; protected override string GetClassNameCore() => nameof(UiaGroup); }
}
