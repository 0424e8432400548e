using Garvora.Auth.Social;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>
/// The auth services of one app: the store that keeps the credential, the app's data tree, the
/// social sign-in config, the browser social sign-in opens, and the log.
/// </summary>
public sealed class AuthServices
{
    private AuthServices(ISecretStore secrets, AppDataLayout layout, SocialAppConfig social,
        Func<string, bool> openBrowser, ICoreLog log)
    {
        Secrets = secrets;
        Layout = layout;
        Social = social;
        OpenBrowser = openBrowser;
        Log = log;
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

    /// <summary>Puts the services together; no log means <see cref="NullCoreLog"/>.</summary>
    public static AuthServices Create(ISecretStore secrets, AppDataLayout layout, SocialAppConfig social,
        Func<string, bool> openBrowser, ICoreLog? log = null) =>
        new(secrets, layout, social, openBrowser, log ?? NullCoreLog.Instance);
}
