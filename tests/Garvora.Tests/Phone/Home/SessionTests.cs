using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Phone;
using Garvora.Phone.Coach;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Platform.Linux;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Home;

/// <summary>B2/B9 rules: a stored session whose id token has expired is renewed on the next start, unless the
/// cloud ended the session meanwhile; then the start leads to sign-in. A session the cloud ends while the
/// program runs ends at the first refusal.</summary>
public class SessionTests
{
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_expired_id_token_is_renewed_unless_the_session_was_revoked(bool revoked)
    {
        var data = Directory.CreateTempSubdirectory("garvora-session-").FullName;
        var env = new Dictionary<string, string?> { [LinuxAppPaths.DataRootVariable] = data, ["XDG_RUNTIME_DIR"] = Path.Combine(data, "run") };
        var layout = LinuxAppPaths.Resolve(Program.App + "-" + Guid.NewGuid().ToString("n")[..12], n => env.GetValueOrDefault(n) ?? Environment.GetEnvironmentVariable(n)).Ensure();
        string expired;
        using (var first = new PhoneHost(layout, NullCoreLog.Instance))
        {
            await first.Auth.Sessions.SignInAsync("anna@garvora.test", "garvora-anna");
            var stored = JsonNode.Parse(first.Auth.Secrets.Read("auth.session")!)!;
            var parts = stored["idToken"]!.GetValue<string>().Split('.');
            var claims = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '='))))!;
            if (revoked) await Cloud.StubAsync("revoke-session", new { sid = claims["sid"]!.GetValue<string>() });
            claims["exp"] = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
            parts[1] = Convert.ToBase64String(Encoding.UTF8.GetBytes(claims.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            expired = string.Join('.', parts);
            stored["idToken"] = expired;
            first.Auth.Secrets.Write("auth.session", stored.ToJsonString());
        }
        using var next = new PhoneHost(layout, NullCoreLog.Instance);
        if (revoked)
        {
            // The next start of the program itself leads to the sign-in screen.
            var window = new PhoneWindow(next, NullCoreLog.Instance);
            window.ShowFront([]);
            await Ui.Until(() => Ui.Find<TextBox>(window, "sign-in-email") is not null);
            window.Exit();
        }
        else await next.Auth.Sessions.RestoreAsync();
        Assert.Equal(!revoked, await next.Auth.Sessions.IsSignedInAsync());
        Assert.Equal(revoked ? null : "anna@garvora.test", await next.Auth.Sessions.CurrentEmailAsync());
        Assert.NotEqual(expired, next.Auth.Sessions.LastKnownIdToken);
        try { Directory.Delete(data, true); } catch (IOException) { }
    }

    /// <summary>B1/F14: one person's AI consent "Not now" (kept on this computer) is wiped when another person signs in here.</summary>
    [AvaloniaFact]
    public async Task One_persons_ai_consent_snooze_is_wiped_when_another_signs_in()
    {
        var data = Directory.CreateTempSubdirectory("garvora-session-").FullName;
        var env = new Dictionary<string, string?> { [LinuxAppPaths.DataRootVariable] = data, ["XDG_RUNTIME_DIR"] = Path.Combine(data, "run") };
        using (var host = new PhoneHost(LinuxAppPaths.Resolve(Program.App + "-" + Guid.NewGuid().ToString("n")[..12], n => env.GetValueOrDefault(n) ?? Environment.GetEnvironmentVariable(n)).Ensure(), NullCoreLog.Instance))
        {
            await host.Person.EnterAsync("u-anna", false);
            new AiConsentStore(() => null, () => false, host.AiConsentFile).Snooze();
            await host.Person.EnterAsync("u-boris", false);
            Assert.False(File.Exists(host.AiConsentFile));
        }
        try { Directory.Delete(data, true); } catch (IOException) { }
    }

    /// <summary>B2/B3: a window signed in on the sign-in screen after a sign-out counts as started: bringing it to the front (a notice, a call, a link) keeps its shell.</summary>
    [AvaloniaFact]
    public async Task A_window_signed_in_after_a_sign_out_keeps_its_shell_when_brought_to_the_front()
    {
        using var phone = new Phone();
        await phone.ShellAsync("anna@garvora.test", "garvora-anna");
        await Ui.SignOutAsync(phone.Window);
        var shell = await phone.ShellAsync();
        phone.Window.BringToFront();
        Assert.Same(shell, Ui.All<PhoneShell>(phone.Window).SingleOrDefault());
    }

    /// <summary>B9: the cloud ends the session while the window is at home: the first refused request ends it as sign-out does, and says why.</summary>
    [AvaloniaFact]
    public async Task A_session_the_cloud_ended_ends_at_the_first_refused_request()
    {
        using var own = new OwnPhone();
        await PlacesTests.HomeAsync(own.Window, "anna@garvora.test", "garvora-anna");
        await Cloud.StubAsync("revoke-session", new { sid = Jwt.Claim(own.Host.Auth.Sessions.LastKnownIdToken, "sid") });
        await own.Host.Connector.VerifyAsync();
        await Ui.Until(() => Ui.Find<TextBox>(own.Window, "sign-in-email") is not null);
        Assert.Contains(own.Window.GetVisualDescendants().OfType<Control>(), c => c.TestIdOf() == "toast" && AutomationProperties.GetName(c) == PhoneStrings.SessionEnded);
        Assert.Null(own.Host.Connector.Account);
    }

    /// <summary>B9: a place's coach socket that the cloud closes with 4401 (it ended every session of the person) ends the session by itself.</summary>
    [AvaloniaFact]
    public async Task A_coach_socket_closed_with_4401_ends_the_session()
    {
        var data = Directory.CreateTempSubdirectory("garvora-session-").FullName;
        var env = new Dictionary<string, string?> { [LinuxAppPaths.DataRootVariable] = data, ["XDG_RUNTIME_DIR"] = Path.Combine(data, "run") };
        using var host = new PhoneHost(LinuxAppPaths.Resolve(Program.App + "-" + Guid.NewGuid().ToString("n")[..12], n => env.GetValueOrDefault(n) ?? Environment.GetEnvironmentVariable(n)).Ensure(), NullCoreLog.Instance);
        await host.Auth.Sessions.SignInAsync("carla@garvora.test", "garvora-carla");
        host.SignedIn = true;
        var ended = new TaskCompletionSource<string>();
        host.SessionRevoked += who => ended.TrySetResult(who);
        var open = new TaskCompletionSource();
        using var stop = new CancellationTokenSource();
        _ = host.SocketOf("o-deli", "loc-deli-north").Coach(new ClientWebSocketCoachTransport()).RunAsync("loc-deli-north", _ => open.TrySetResult(), stop.Token);
        while (!open.Task.IsCompleted)
        {
            await Cloud.StubAsync("coach", new { owner = "o-deli", location = "loc-deli-north", frame = new { type = "said", text = "hello" } });
            await Task.WhenAny(open.Task, Task.Delay(200));
        }
        await Cloud.StubAsync("revoke-session", new { email = "carla@garvora.test" });
        Assert.Equal("server", await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await stop.CancelAsync();
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
