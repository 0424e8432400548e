using Garvora.Auth.Social;
using Garvora.Auth.UI;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;
using Garvora.Tests.Hosts;

namespace Garvora.Tests.Auth;

/// <summary>Runs against the session bus of .ci/hosts: an unlocked keyring and a portal mock.</summary>
public sealed class GarvoraAuthAppTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garvora-auth-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Create_keeps_the_credential_in_the_keyring_and_opens_links_through_the_portal()
    {
        var layout = LinuxAppPaths.Resolve("auth-test", n => n == LinuxAppPaths.DataRootVariable ? _root : null).Ensure();
        var social = new SocialAppConfig("garvora-test");

        var (services, backend) = GarvoraAuthApp.Create(layout, social);

        Assert.Equal(SecretBackend.SecretService, backend);
        Assert.Same(layout.Data, services.Layout);
        Assert.Same(social, services.Social);
        services.Secrets.Write("session", "token-1");
        Assert.Equal("token-1", services.Secrets.Read("session"));
        Assert.Empty(Directory.GetFiles(layout.Data.Secrets));
        services.Secrets.Delete("session");
        // The default opener is the https-only system browser, handing on to the desktop portal.
        Assert.False(services.OpenBrowser("http://example.com/"));
        Assert.True(services.OpenBrowser("https://accounts.example.com/auth?state=1"));
        // The launch runs in the background: wait for the portal to record it.
        Assert.True(await Host.Until(() => Host.Mock(Host.Session, UrlLauncher.PortalName, UrlLauncher.PortalPath,
            "GetMethodCalls", "OpenURI").Contains("https://accounts.example.com/auth?state=1")));
    }

    [Theory]
    [InlineData("http://example.com/")]
    [InlineData("file:///etc/passwd")]
    [InlineData("javascript:alert(1)")]
    public void SystemBrowser_refuses_all_but_https(string url) =>
        Assert.False(new SystemBrowser().Open(url));
}
