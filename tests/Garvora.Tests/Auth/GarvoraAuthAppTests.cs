using System.Runtime.Versioning;
using Garvora.Auth.Social;
using Garvora.Auth.UI;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;

namespace Garvora.Tests.Auth;

[Collection(AuthSerial.Name)]
public sealed class GarvoraAuthAppTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garvora-auth-").FullName;
    private readonly string? _bus = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    /// <summary>No session bus answers: neither Secret Service nor the desktop portal.</summary>
    public GarvoraAuthAppTests() =>
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", "unix:path=" + Path.Combine(_root, "no-bus"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", _bus);
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void Create_without_secret_service_keeps_the_credential_in_the_encrypted_file()
    {
        var layout = LinuxAppPaths.Resolve("auth-test", n => n == LinuxAppPaths.DataRootVariable ? _root : null).Ensure();
        var social = new SocialAppConfig("garvora-test");

        var (services, backend) = GarvoraAuthApp.Create(layout, social);

        Assert.Equal(SecretBackend.EncryptedFile, backend);
        Assert.Same(layout.Data, services.Layout);
        Assert.Same(social, services.Social);
        services.Secrets.Write("session", "token-1");
        Assert.Equal("token-1", services.Secrets.Read("session"));
        Assert.NotEmpty(Directory.GetFiles(layout.Data.Secrets));
        // The default opener is the https-only system browser.
        Assert.False(services.OpenBrowser("http://example.com/"));
    }

    [Theory, SupportedOSPlatform("linux")]
    [InlineData("https://accounts.example.com/auth?state=1", true)]
    [InlineData("HTTPS://example.com/", true)]
    [InlineData("http://example.com/", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("javascript:alert(1)", false)]
    public async Task SystemBrowser_hands_only_https_to_xdg_open(string url, bool handed)
    {
        var opened = Path.Combine(_root, "opened");
        var bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}.new' && mv '{opened}.new' '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);

        Assert.Equal(handed, new SystemBrowser().Open(url));

        if (handed)
        {
            // The launch may still run in the background: wait for the stand-in to record it.
            for (var i = 0; i < 100 && !File.Exists(opened); i++)
                await Task.Delay(50, TestContext.Current.CancellationToken);
            Assert.Equal(url, File.ReadAllText(opened));
        }
        else
        {
            Assert.False(File.Exists(opened));
        }
    }
}
