namespace Garvora.Phone.Platform;

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary><c>kill(2)</c> для паузы и остановки проигрывания и поиск плеера в <c>PATH</c>.</summary>
static public partial class LinuxAudio
{
    [LibraryImport("libc", EntryPoint = "kill")]
    static internal partial int kill(int pid, int sig);

    /// <summary>Полный путь к исполняемому файлу из <c>PATH</c> или <c>null</c>.</summary>
    static public string? Which(string exe)
    {
        // An unset PATH falls back to /usr/bin:/bin and empty entries are skipped. The first
        // directory in PATH order wins.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin").Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Чем проигрывать на этой системе — фактический выбор в
    /// <see cref="LinuxAudioPlayback.Start"/> повторяет тот же перебор.</summary>
    static public string? Player() => new[] { "pw-play", "paplay", "aplay" }.FirstOrDefault(e => LinuxAudio.Which(e) is not null);
}
