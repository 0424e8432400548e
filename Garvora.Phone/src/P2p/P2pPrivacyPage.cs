/*
 * Fixed information page that shows a body text and a caption from the string table. It subscribes
 * to no hub events, so its content changes only when Render runs again.
 */
using Avalonia.Controls;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.P2p;

// "What they can see" page.
public sealed class P2pPrivacyPage : PhonePage
{
    public P2pPrivacyPage(PhoneHost host)
        : base(host, PhoneScreen.P2pDevices, PhoneUiElements.Id(PhoneUiElement.PpPrivacyScreen))
    {
    }

    protected override string PageTitle => PhoneStrings.PpSeesTitle;

    protected override void Render()
    {
        Body.Children.Clear();
        StackPanel stack = new StackPanel().TestId("p2p-privacy");
        stack.Children.Add(Kit.Text(PhoneStrings.PpSeesBody, "Garvora.Text.Body", 0));
        stack.Children.Add(Kit.Caption(PhoneStrings.PpSeesLanOnly, 12));
        Body.Children.Add(stack);
    }
}
