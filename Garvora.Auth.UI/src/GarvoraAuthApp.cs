using System;
using Garvora.Core.Support;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;

namespace Garvora.Auth.UI;

/// <summary>
/// Composes the auth services for Linux: XDG paths, the system secret store and the https-only
/// browser.
/// </summary>
public static class GarvoraAuthApp
{
    /// <summary>XDG bases per app (<see cref="LinuxAppPaths"/>); the credential in the
    /// system's secret store; socials via <see cref="SystemBrowser"/>.</summary>
    public static AuthServices Create(string app, Garvora.Auth.Social.SocialAppConfig social,
        ICoreLog? log = null, Func<string, bool>? openBrowser = null) =>
        Create(LinuxAppPaths.For(app), social, log, openBrowser).Services;

    /// <summary>Same composition over an explicit layout — the credential's backend included,
    /// for the entry's weaker-store banner (<see cref="LinuxSecrets.Open"/>).</summary>
    public static (AuthServices Services, SecretBackend Backend) Create(LinuxAppLayout layout,
        Garvora.Auth.Social.SocialAppConfig social, ICoreLog? log = null, Func<string, bool>? openBrowser = null)
    {
        // The secret store opens first, and its backend travels back with the services so the
        // entry screen can tell which store holds the credential.
        var (secretStore, backend) = LinuxSecrets.Open(layout, log);
        // A caller's own opener replaces the system browser entirely.
        openBrowser ??= new SystemBrowser(log).Open;
        var services = AuthServices.Create(secretStore, layout.Data, social, openBrowser, log);
        return (services, backend);
    }
}
