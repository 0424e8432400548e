using Garvora.Core.Support;
using Garvora.Phone;
using Garvora.Phone.Ui;
using Garvora.Platform.Linux;

namespace Garvora.Tests.Phone.Home;

/// <summary>
/// A <see cref="Phone"/>-like start whose keyring items (session, device id, lines) are its own: the
/// program's app key gets a suffix, so signing out, disconnecting or losing this device does not reach
/// the other phones of the run, which share the keyring under the plain key.
/// </summary>
public sealed class OwnPhone : IDisposable
{
    public string Data { get; } = Directory.CreateTempSubdirectory("garvora-own-").FullName;
    public PhoneHost Host { get; }
    public PhoneWindow Window { get; }

    public OwnPhone()
    {
        var env = new Dictionary<string, string?> { [LinuxAppPaths.DataRootVariable] = Data, ["XDG_RUNTIME_DIR"] = Path.Combine(Data, "run") };
        var app = Program.App + "-" + Guid.NewGuid().ToString("n")[..12];
        Host = new PhoneHost(LinuxAppPaths.Resolve(app, n => env.GetValueOrDefault(n) ?? Environment.GetEnvironmentVariable(n)).Ensure(), NullCoreLog.Instance);
        Window = new PhoneWindow(Host, NullCoreLog.Instance);
        Window.ShowFront([]);
    }

    public void Dispose()
    {
        Window.Exit();
        Host.Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
