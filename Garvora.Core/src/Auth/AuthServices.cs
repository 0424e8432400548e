using Garvora.Auth.Social;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>
/// The auth services of one app: the store that keeps the credential, the app's data tree, the
/// social sign-in config, the browser social sign-in opens, the log, and the session and data store
/// of the brand's cloud.
/// </summary>
public sealed class AuthServices
{
    private AuthServices(ISecretStore secrets, AppDataLayout layout, SocialAppConfig social,
        Func<string, bool> openBrowser, ICoreLog log, BrandInfo brand)
    {
        Secrets = secrets;
        Layout = layout;
        Social = social;
        OpenBrowser = openBrowser;
        Log = log;
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        Sessions = new AuthSessions(secrets, brand, http, log);
        Storage = new AuthStorage(Sessions, http);
    }

    /// <summary>Where the credential is kept.</summary>
    public ISecretStore Secrets { get; }

    /// <summary>The app's data directories.</summary>
    public AppDataLayout Layout { get; }

    /// <summary>The sign-in providers' config.</summary>
    public SocialAppConfig Social { get; }

    /// <summary>Opens a sign-in page; false when nothing could open it.</summary>
    public Func<string, bool> OpenBrowser { get; }

    public ICoreLog Log { get; }

    /// <summary>The signed-in session (id token, sign-in, sign-out).</summary>
    public AuthSessions Sessions { get; }

    /// <summary>The brand's data store.</summary>
    public AuthStorage Storage { get; }

    /// <summary>Puts the services together; no log means <see cref="NullCoreLog"/>, no brand <see cref="Brands.Legacy"/>.</summary>
    public static AuthServices Create(ISecretStore secrets, AppDataLayout layout, SocialAppConfig social,
        Func<string, bool> openBrowser, ICoreLog? log = null, BrandInfo? brand = null) =>
        new(secrets, layout, social, openBrowser, log ?? NullCoreLog.Instance, brand ?? Brands.Legacy);
}
