/*
 * Rings the phone twice from the cloud with a header that allows declining for everyone. It then
 * taps the decline-all control that appears and checks that both calls end with the
 * declined-for-all reason.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Garvora.Phone.Api;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Calls;

/// <summary>E15: declining the ringing calls for everyone.</summary>
[Collection("calls-ring")]
public class DeclineTests
{
    [AvaloniaFact]
    public async Task Decline_all_is_offered_when_the_pbx_allows_it_and_ends_every_ring()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        foreach (var from in new[] { "+4915100000001", "+4915100000002" })
            await Cloud.StubAsync("ring", new { to = phone.Host.Connector.Account!.ConnectionId, from, headers = new Dictionary<string, string> { ["X-Garvora-Decline-All"] = "1" } });
        var id = PhoneUiElements.Id(PhoneUiElement.PhoneIncDeclineAll);
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 2 && phone.Find<Button>(id) is not null);
        phone.Tap(id);
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
        // The two most recent entries in Recent are these two rings.
        Assert.All(phone.Host.Engine!.Recent.Take(2), c => Assert.Equal("declined for all", c.EndReason));
    }
}
