using System.Globalization;
using Garvora.Core.Config;
using Garvora.Core.Platform;
using Garvora.Core.Telemetry;

namespace Garvora.Platform.Linux;

/// <summary>
/// Определение способа установки приложения на Linux: deb-пакет, snap или распакованный архив.
/// </summary>
public static class LinuxInstall
{
    /// <summary>
    /// Каталог, в который ставит приложения deb-пакет.
    /// </summary>
    public const string DebRoot = "/opt/garvora/";

    /// <summary>
    /// Список файлов deb-пакета приложения в базе dpkg.
    /// </summary>
    public static string DpkgList(string app) => "/var/lib/dpkg/info/garvora-" + app + ".list";

    /// <summary>
    /// Snap is tested before deb; anything that matches neither is Unpacked. The trailing "/" stops
    /// /snap/app from matching /snap/app2.
    /// </summary>
    public static LinuxInstallChannel Classify(
        string app, string? processPath, Func<string, string?> env, Func<string, bool> fileExists)
    {
        // Под snap процесс лежит внутри каталога $SNAP.
        if (XdgDirectories.Absolute(env("SNAP")) is { } snapRoot
            && env("SNAP_NAME") is { Length: > 0 }
            && processPath is not null
            && processPath.StartsWith(snapRoot + "/", StringComparison.Ordinal))
        {
            return LinuxInstallChannel.Snap;
        }

        // Deb: процесс в каталоге пакета и dpkg знает этот пакет.
        if (processPath?.StartsWith(DebRoot + app + "/", StringComparison.Ordinal) == true
            && fileExists(DpkgList(app)))
        {
            return LinuxInstallChannel.Deb;
        }

        return LinuxInstallChannel.Unpacked;
    }

    /// <summary>
    /// Uses the real process path, environment and file system.
    /// </summary>
    public static LinuxInstallChannel Current(string app) => Classify(
        app, Environment.ProcessPath, Environment.GetEnvironmentVariable, File.Exists);

    /// <summary>
    /// Кто обновляет приложение при данном способе установки.
    /// </summary>
    public static string UpdateOwner(LinuxInstallChannel channel) => channel switch
    {
        LinuxInstallChannel.Deb => "apt",
        LinuxInstallChannel.Snap => "snapd",
        _ => "none",
    };

    /// <summary>
    /// Короткое имя способа установки для тегов.
    /// </summary>
    public static string Tag(LinuxInstallChannel channel) => channel switch
    {
        LinuxInstallChannel.Deb => "deb",
        LinuxInstallChannel.Snap => "snap",
        _ => "unpacked",
    };
}

/// <summary>
/// Настройки телеметрии ошибок для Linux: платформа и каталог неотправленных отчётов в данных приложения.
/// </summary>
public static class LinuxTelemetry
{
    /// <summary>
    /// Pending reports go under Data.Root, which Ensure makes 0700.
    /// </summary>
    public static ErrorTelemetryOptions Options(
        LinuxAppLayout layout, string version, Func<BrandInfo?> brand) =>
        new(layout.App, version, brand)
        {
            Platform = "linux",
            PendingDirectory = Path.Combine(layout.Data.Root, "telemetry"),
        };

    /// <summary>
    /// Тег со способом установки.
    /// </summary>
    public static IReadOnlyDictionary<string, string> InstallTags(LinuxInstallChannel channel) =>
        new Dictionary<string, string>(StringComparer.Ordinal) { ["install"] = LinuxInstall.Tag(channel) };
}

/// <summary>
/// Uid текущего пользователя, прочитанный из /proc/self/status.
/// </summary>
internal static class LinuxUser
{
    /// <summary>
    /// /proc is read once per process. A failed read or parse is cached by Lazy and rethrown on
    /// every Uid call.
    /// </summary>
    private static readonly Lazy<uint> CachedUid = new(ReadUid);

    public static uint Uid() => CachedUid.Value;

    internal static uint ParseUid(IEnumerable<string> statusLines)
    {
        foreach (var line in statusLines)
        {
            // E.g. "Uid:\t1000\t1000\t1000\t1000" yields 1000, the real uid. The null separator
            // splits on any whitespace.
            if (line.StartsWith("Uid:", StringComparison.Ordinal))
            {
                // "Uid: реальный эффективный сохранённый файловый"
                return uint.Parse(line[4..].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0],
                    CultureInfo.InvariantCulture);
            }
        }

        // Throws rather than guessing a uid, since the uid goes into the fallback runtime path.
        throw new InvalidOperationException("в /proc/self/status нет строки Uid:");
    }

    private static uint ReadUid() => ParseUid(File.ReadLines("/proc/self/status"));
}
