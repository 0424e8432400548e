using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Garvora.Phone.Api;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Calls;

/// <summary>E15: declining a ringing call for everyone.</summary>
[Collection("calls-ring")]
public class DeclineTests
{
    [AvaloniaFact]
    public async Task Decline_all_is_offered_when_the_pbx_allows_it_and_ends_the_ring()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        await Cloud.StubAsync("ring", new { to = phone.Host.Connector.Account!.ConnectionId, from = "+4915100000001", headers = new Dictionary<string, string> { ["X-Garvora-Decline-All"] = "1" } });
        var id = PhoneUiElements.Id(PhoneUiElement.PhoneIncDeclineAll);
        await Ui.Until(() => phone.Find<Button>(id) is not null);
        phone.Tap(id);
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
        Assert.Equal("declined for all", phone.Host.Engine!.Recent[0].EndReason);
    }
}
