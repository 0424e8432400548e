/*
 * Checks LinuxProtocol, which sorts launch arguments into notification actions, URIs of registered
 * schemes and the autostart flag, and which registers or removes the app as a URL scheme handler.
 * NotificationLaunch turns an action URL back into a button, type and data, but only for the
 * surface it was built for. Registration writes a desktop file and edits mimeapps.list in place,
 * keeping other handlers.
 */
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Linux.Protocol;
using Garvora.Platform.Notifications;

namespace Garvora.Tests.Platform;

public class LinuxProtocolTests
{
    [Fact] // Q9
    public void Parse_splits_launch_arguments_into_actions_uris_and_autostart()
    {
        // The action URL is the one a notification button hands back to the launched app.
        var toast = ToastContent.Parse(ToastXml.Build("phone", new AppNotification
        {
            Data = new Dictionary<string, string> { ["type"] = "missed", ["number"] = "+49 30 1" },
            Buttons = [new NotificationButton("callback", "Call back")],
        }))!;
        // A real action URL is taken from a notification built with type, number and a callback
        // button, so the parse below sees the same form.
        var action = toast.Buttons[0].Action;
        // The extra scheme is given upper-case; Schemes lists the app's own scheme first and
        // lower-cases the rest.
        var protocol = new LinuxProtocol("phone", ["TEL"]);

        // Expected sorting: the padded "TEL:+123" is trimmed but keeps its case, the action URL
        // goes to Notifications, https and garbage are dropped, and an own-scheme URL that isn't
        // an action stays a URI.
        var r = protocol.Parse(["--autostart", " TEL:+123 ", action, "https://example.org", "garbage", "garvora-phone://other"]);

        Assert.Equal(["garvora-phone", "tel"], protocol.Schemes);
        Assert.Equal([action], r.Notifications);
        Assert.Equal(["TEL:+123", "garvora-phone://other"], r.Uris);
        Assert.True(r.FromAutostart);
        var activation = NotificationLaunch.FromArgs(r.Notifications, "phone")!;
        // The round trip must give back the button id and the notification data.
        Assert.Equal(("callback", "missed", "+49 30 1"), (activation.Action, activation.Type, activation.Data["number"]));
    }

    /// <summary>
    /// Scheme and host are matched case-insensitively; an empty action, a host other than "action",
    /// another surface or text that isn't a URL all give null.
    /// </summary>
    [Theory]
    [InlineData("garvora-phone://action/open?type=x", "phone", "open")]
    [InlineData("GARVORA-PHONE://ACTION/accept", "phone", "accept")]
    [InlineData("garvora-phone://action/", "phone", null)]
    [InlineData("garvora-phone://open/accept", "phone", null)]
    [InlineData("garvora-phone://action/accept", "pos", null)]
    [InlineData("not a url", "phone", null)]
    public void Action_urls_belong_to_their_surface(string url, string surface, string? action)
        => Assert.Equal(action, NotificationLaunch.Parse(url, surface)?.Action);

    [Fact] // A4
    public void RegisterUser_writes_the_handler_and_unregister_removes_only_ours()
    {
        using var home = new TempDir();
        var env = TempDir.Env(("HOME", home.Path), ("XDG_DATA_HOME", home["data"]), ("XDG_CONFIG_HOME", home["config"]));
        Directory.CreateDirectory(home["config"]);
        // Another app already owns tel, and an unrelated type shows which lines must survive.
        File.WriteAllText(home["config/mimeapps.list"],
            "[Default Applications]\nx-scheme-handler/tel=other.desktop\ntext/html=browser.desktop\n");

        var file = LinuxProtocol.RegisterUser("garvora-phone", "Garvora Phone", "/opt/My App/run", ["tel", "phone"], env,
            execArgs: ["/x/app.dll"]);

        Assert.Equal(home["data/applications/garvora-phone.desktop"], file);
        var desktop = File.ReadAllText(file);
        Assert.Contains("Exec=\"/opt/My App/run\" /x/app.dll %U\n", desktop);
        Assert.Contains("MimeType=x-scheme-handler/tel;x-scheme-handler/phone;\n", desktop);
        // The tel line is rewritten in place, text/html is untouched and the new phone association
        // is appended at the end.
        Assert.Equal("[Default Applications]\nx-scheme-handler/tel=garvora-phone.desktop\ntext/html=browser.desktop\n"
                     + "x-scheme-handler/phone=garvora-phone.desktop\n", File.ReadAllText(home["config/mimeapps.list"]));

        // Another app's association is added after registering; it must outlive the unregister.
        File.AppendAllText(home["config/mimeapps.list"], "[Added Associations]\nx-scheme-handler/phone=other.desktop\n");
        LinuxProtocol.UnregisterUser("garvora-phone", ["tel", "phone"], env);
        Assert.False(File.Exists(file));
        // Only lines pointing to this app's desktop file are removed, while the other
        // application's phone association is kept.
        Assert.Equal("[Default Applications]\ntext/html=browser.desktop\n[Added Associations]\nx-scheme-handler/phone=other.desktop\n",
            File.ReadAllText(home["config/mimeapps.list"]));
    }
}
