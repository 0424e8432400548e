/*
 * Manages the per-user autostart entry. The constructor works out the .desktop path under the XDG
 * config home, taking HOME from SNAP_USER_DATA under Snap, and builds the Exec command for the
 * install channel. Enable writes Render output through a temporary file, Disable deletes the file,
 * and IsEnabled reads it back.
 */
using System.Text;

namespace Garvora.Platform.Linux.Autostart;

/// <summary>
/// Запуск при входе в сеанс — файл <c>.desktop</c> в каталоге <c>autostart</c> пользователя.
/// </summary>
public sealed class LinuxAutostart
{
    /// <summary>
    /// Added to every Exec command, whatever the channel.
    /// </summary>
    public const string Argument = "--autostart";

    private readonly string _binary;
    private readonly string _displayName;
    private readonly string _exec;

    public string FilePath { get; }

    public LinuxAutostart(string binary, string displayName, LinuxInstallChannel channel,
        Func<string, string?> env, string? processPath)
    {
        _binary = binary;
        _displayName = displayName;

        // В Snap домашний каталог приложения — SNAP_USER_DATA.
        var dirs = LinuxAppPaths.IsSnap(env)
            ? XdgDirectories.From(name => name == "HOME" ? env("SNAP_USER_DATA") : null)
            : XdgDirectories.From(env);
        FilePath = Path.Combine(dirs.ConfigHome, "autostart", binary + ".desktop");

        // Deb gives "/usr/bin/{binary} --autostart"; Snap uses SNAP_NAME when set and non-empty,
        // else the binary name; any other channel quotes the process path, e.g. "/opt/My App/app"
        // becomes "\"/opt/My App/app\" --autostart".
        _exec = channel switch
        {
            LinuxInstallChannel.Deb => "/usr/bin/" + binary + " " + Argument,
            LinuxInstallChannel.Snap => (env("SNAP_NAME") is { Length: > 0 } snap ? snap : binary) + " " + Argument,
            _ => Quote(processPath ?? binary) + " " + Argument,
        };
    }

    public static LinuxAutostart For(string app, string binary, string displayName) =>
        new(binary, displayName, LinuxInstall.Current(app), Environment.GetEnvironmentVariable, Environment.ProcessPath);

    /// <summary>Файл есть и не выключен через <c>Hidden</c> или <c>X-GNOME-Autostart-enabled</c>.</summary>
    public bool IsEnabled
    {
        get
        {
            if (!File.Exists(FilePath)) return false;
            foreach (var line in File.ReadLines(FilePath))
            {
                // Matching ignores surrounding spaces and letter case, and one matching line
                // anywhere is enough to count as disabled.
                var l = line.Trim();
                if (l.Equals("Hidden=true", StringComparison.OrdinalIgnoreCase)) return false;
                if (l.Equals("X-GNOME-Autostart-enabled=false", StringComparison.OrdinalIgnoreCase)) return false;
            }
            // A file with neither line counts as enabled, even if Render did not write it.
            return true;
        }
    }

    public string Exec => _exec;

    public void Set(bool enabled)
    {
        if (enabled) Enable();
        else Disable();
    }

    public void Enable()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        // UTF-8 without a BOM, so the first line starts with "[Desktop Entry]".
        File.WriteAllText(tmp, Render(), new UTF8Encoding(false));
        // Writing to a temporary file and moving it over the target means the target is never seen
        // half-written.
        File.Move(tmp, FilePath, true);
    }

    public void Disable()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    /// <summary>
    /// Name and binary are inserted as they are, without escaping.
    /// </summary>
    public string Render() =>
        "[Desktop Entry]\n" +
        "Type=Application\n" +
        "Version=1.0\n" +
        "Name=" + _displayName + "\n" +
        "Exec=" + _exec + "\n" +
        "Icon=" + _binary + "\n" +
        "Terminal=false\n" +
        "NoDisplay=true\n" +
        "StartupWMClass=" + _binary + "\n" +
        "X-GNOME-Autostart-enabled=true\n" +
        "X-GNOME-Autostart-Delay=5\n";

    /// <summary>Путь без лишних символов — как есть, иначе в кавычках с экранированием.</summary>
    internal static string Quote(string arg)
    {
        // An empty string falls through and becomes "\"\"".
        if (arg.Length > 0 && arg.All(c => char.IsLetterOrDigit(c) || c is '+' or '-' or '.' or '/' or '_'))
            return arg;

        var sb = new StringBuilder("\"");
        foreach (var c in arg)
        {
            // Escapes with a backslash, so a$b becomes "a\$b" inside quotes.
            if (c is '"' or '$' or '\\' or '`') sb.Append('\\');
            sb.Append(c);
        }
        return sb.Append('"').ToString();
    }
}
