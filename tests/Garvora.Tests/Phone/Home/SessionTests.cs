using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Core.Support;
using Garvora.Phone;
using Garvora.Phone.Ui;
using Garvora.Platform.Linux;

namespace Garvora.Tests.Phone.Home;

/// <summary>B2/B9 rules: a stored session whose id token has expired is renewed on the next start, unless the
/// cloud ended the session meanwhile; then the start leads to sign-in.</summary>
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
            window.Close();
        }
        else await next.Auth.Sessions.RestoreAsync();
        Assert.Equal(!revoked, await next.Auth.Sessions.IsSignedInAsync());
        Assert.Equal(revoked ? null : "anna@garvora.test", await next.Auth.Sessions.CurrentEmailAsync());
        Assert.NotEqual(expired, next.Auth.Sessions.LastKnownIdToken);
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
