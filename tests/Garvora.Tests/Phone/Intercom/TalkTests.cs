using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Intercom;

/// <summary>J13, J14, J15: talking with a colleague; the colleague's side is played through the cloud stand-in.</summary>
public class TalkTests
{
    [AvaloniaFact]
    public async Task A_talk_started_from_the_roster_shows_what_the_colleague_says()
    {
        using var phone = new Phone();
        await IcomUi.HubAsync(phone);
        // The hub's own load reads who can be talked to; the colleague card then opens the roster.
        await Ui.Until(() => phone.Host.Talk!.Roster.Available);
        Ui.Click(phone.Find<Button>("icom-hub-colleague")!);
        await Ui.Until(() => Ui.All<Button>(phone.Window).Any(b => b.TestIdOf() == "talk-roster-colleague" && b.IsEnabled));
        // An extension nobody has is refused as such.
        Ui.Click(phone.Find<Button>("talk-roster-more")!);
        await Ui.Until(() => phone.Find<TextBox>("talk-roster-dial-number") is not null);
        phone.Find<TextBox>("talk-roster-dial-number")!.Text = "999";
        Ui.Click(phone.Find<Button>("talk-roster-dial-go")!);
        await Ui.Until(() => phone.Find<TextBlock>("talk-roster-error")?.Text == "No colleague or group in the app has this number.");
        Ui.Click(Ui.All<Button>(phone.Window).First(b => b.TestIdOf() == "talk-roster-colleague"
            && Ui.All<TextBlock>(b).Any(t => t.Text == "Anna Berg")));
        await Ui.Until(() => phone.Find<Control>("talk-screen") is not null && phone.Find<Control>("talk-ptt") is not null);

        var room = phone.Host.Talk!.Session!.Room;
        // J14: alone in the talk, Dana is not told that everyone speaks one language.
        await Ui.Until(() => phone.Find<Control>("talk-waiting") is not null);
        Assert.Null(phone.Find<Control>("talk-same-lang"));
        // Anna (German) joins the talk of Dana (English): they do not speak the same language.
        using var anna = await IcomUi.AnnaJoinsAsync(room);
        await Ui.Until(() => Ui.Texts(phone.Find<Control>("talk-member-u-anna")).Contains(PhoneStrings.CtrTkOnLine));
        Assert.Null(phone.Find<Control>("talk-same-lang"));
        await Cloud.StubAsync("intercom/say", new { location = "loc-main", room, email = "anna@garvora.test", text = "Hallo", translated = "Hello from Anna" });
        await Ui.Until(() => IcomUi.Shows(phone, "Hello from Anna"));
        Ui.Click(phone.Find<Button>("talk-end")!);
        await Ui.Until(() => phone.Find<Control>("talk-screen") is null);
    }

    [AvaloniaFact]
    public async Task A_colleagues_invitation_shows_on_the_strip_and_can_be_declined()
    {
        // The invitation comes while the program runs, after Home's intercom row read the invitations.
        using var phone = new Phone();
        await IcomUi.ShellAsync(phone);
        await Ui.Until(() => phone.Find<Button>("control-cic-home-row") is not null && phone.Host.Talk!.Roster.Available);
        var token = await Cloud.TokenAsync("anna@garvora.test", "garvora-anna");
        using var talk = new HttpRequestMessage(HttpMethod.Post, Cloud.Root + "/v1/phone/places/o-demo/loc-main/intercom/talk") { Content = JsonContent.Create(new { to = "101" }) };
        talk.Headers.Authorization = new("Bearer", token);
        (await Cloud.Http.SendAsync(talk)).EnsureSuccessStatusCode();
        await Ui.Until(() => IcomUi.Seen<Control>(phone, "talk-incoming") is not null && IcomUi.Shows(phone, "Anna Berg wants to talk"));
        Ui.Click(IcomUi.Seen<Button>(phone, "talk-incoming-decline")!);
        await Ui.Until(() => IcomUi.Seen<Control>(phone, "talk-incoming") is null);
        Assert.Null(IcomUi.Seen<Control>(phone, "talk-incoming"));
    }
}
