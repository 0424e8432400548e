using System.Net.WebSockets;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Garvora.UI.Controls;
using Garvora.Phone.Ui;

namespace Garvora.Tests.Phone.Intercom;

/// <summary>Reaching the intercom's screens as a signed-in user does.</summary>
internal static class IcomUi
{
    public static Task<PhoneShell> ShellAsync(Phone phone) => phone.ShellAsync();

    /// <summary>Anna joins the talk <paramref name="room"/> on the intercom's live socket, as her phone does.</summary>
    public static async Task<ClientWebSocket> AnnaJoinsAsync(string room)
    {
        var anna = new ClientWebSocket();
        anna.Options.SetRequestHeader("Authorization", "Bearer " + await Cloud.TokenAsync("anna@garvora.test", "garvora-anna"));
        await anna.ConnectAsync(new Uri($"ws{Cloud.Root[4..]}/v1/phone/intercom/live?loc=loc-main&role=talk&room={room}"), default);
        return anna;
    }

    /// <summary>Anna and Boris, everyone the talk <paramref name="room"/> of the main place invites, decline it as their phones do.</summary>
    public static async Task EveryoneDeclinesAsync(string room)
    {
        foreach (var (email, password) in new[] { ("anna@garvora.test", "garvora-anna"), ("boris@garvora.test", "garvora-boris") })
        {
            using var decline = new HttpRequestMessage(HttpMethod.Post, Cloud.Root + $"/v1/phone/places/o-demo/loc-main/intercom/talk/{room}/decline");
            decline.Headers.Authorization = new("Bearer", await Cloud.TokenAsync(email, password));
            (await Cloud.Http.SendAsync(decline)).EnsureSuccessStatusCode();
        }
    }

    /// <summary>Home's intercom row opens the intercom hub page.</summary>
    public static async Task<PhoneShell> HubAsync(Phone phone)
    {
        await ShellAsync(phone);
        await Ui.Until(() => phone.Find<Button>("control-cic-home-row") is not null);
        Ui.Click(phone.Find<Button>("control-cic-home-row")!);
        // With a conversation of this person's still open, the row opens it on top of the hub: back to the hub.
        // The window's shell of now: a session kept from an earlier run gets a new one when the cloud gives its line anew.
        PhoneShell Shell() => Ui.All<PhoneShell>(phone.Window).First();
        await Ui.Until(() => Shell().Pages.Pages.Any(p => p is IntercomHubPage));
        var shell = Shell();
        while (shell.Pages.Top is not IntercomHubPage) shell.Pages.Pop(shell.Pages.Top!);
        await Ui.Until(() => phone.Find<Control>("icom-hub") is not null);
        return shell;
    }

    /// <summary>A control by test id anywhere on screen, the shell's header strips included (they sit in its template).</summary>
    public static T? Seen<T>(Phone phone, string testId) where T : Control =>
        phone.Window.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.TestIdOf() == testId && c.IsEffectivelyVisible);

    public static bool Shows(Phone phone, string text) =>
        phone.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text, StringComparison.Ordinal) == true);
}
