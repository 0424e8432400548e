using Garvora.Core.Support;
using Garvora.Platform.Linux;
using System.Threading.Tasks;

namespace Garvora.Auth.UI;

/// <summary>
/// Rendszerböngésző: csak <c>https://</c> linket nyit meg, a <see cref="UrlLauncher"/>-rel.
/// </summary>
public sealed class SystemBrowser
{
    private readonly UrlLauncher _launcher;
    private readonly ICoreLog _log;

    public SystemBrowser(ICoreLog? log = null)
    {
        _launcher = new UrlLauncher(log);
        _log = log ?? NullCoreLog.Instance;
    }

    /// <returns>A megnyitás <b>elindult</b> — a tényleges siker
    /// <see cref="UrlLauncher"/> background taskban vár (<see cref="UrlLauncher.OpenAsync"/>);
    /// nem blokkolunk a UI-szálon.</returns>
    public bool Open(string url)
    {
        if (!url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var task = _launcher.OpenAsync(url);
        // If the launcher has not finished yet, true only means the launch started; a later
        // failure is logged, never returned.
        if (!task.IsCompleted)
        {
            // Runs on the default scheduler, off the UI thread. A faulted or cancelled launch, or
            // one that reports false, logs a warning.
            task.ContinueWith(t =>
            {
                if (!t.IsCompletedSuccessfully || !t.Result)
                {
                    _log.Warn("browser", "браузер не открылся (портал и xdg-open отказали)");
                }
            }, TaskScheduler.Default);
            return true;
        }
        // When the launcher has already finished, its own result is returned. A faulted or
        // cancelled launch gives false.
        return task.IsCompletedSuccessfully && task.Result;
    }
}
