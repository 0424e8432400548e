using Garvora.Platform.Linux.Power;

namespace Garvora.Phone.Platform;

/// <summary>
/// Linux: keeps the screen awake until <see cref="Release"/> is called, through the process's shared
/// <see cref="KeepAwake"/> inhibitor (<c>org.freedesktop.ScreenSaver.Inhibit</c>, else logind). Best effort.
/// </summary>
public sealed class ScreenInhibit
{
    private IDisposable? _hold;

    public Task HoldAsync(string reason)
    {
        // Only one hold is kept at a time; further calls are ignored until Release.
        _hold ??= KeepAwake.Hold(reason);
        return Task.CompletedTask;
    }

    public void Release() => Interlocked.Exchange(ref _hold, null)?.Dispose();
}
