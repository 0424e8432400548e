using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Autostart;
using Garvora.Platform.Notifications;

namespace Garvora.Platform.Linux.Protocol;

/// <summary>The Linux URL protocol layer: scheme registration, the launch-stream extractor, the install/uninstall file seam.</summary>
/// <remarks>
/// The desktop file is the registration. The install seam takes the per-user paths explicitly, so tests
/// drive it against a temp directory instead of the running user's real files.
/// </remarks>
public sealed class LinuxProtocol
{
    readonly string _surface;
    readonly IReadOnlyList<string> _schemes;

    public LinuxProtocol(string surface, IEnumerable<string> schemes)
    {
        _surface = surface;
        // The product's own contract scheme always rides along — action URLs arrive through it.
        var all = schemes.Select(s => s.ToLowerInvariant()).ToList();
        var contract = PushContract.Protocol(surface);
        if (!all.Contains(contract)) all.Insert(0, contract);
        _schemes = all;
    }

    public IReadOnlyList<string> Schemes => _schemes;

    /// <summary>The URLs this host processes out of a launch stream — shell actions and registered-scheme URLs; everything else is dead argv.</summary>
    public LaunchRequest Parse(IEnumerable<string> args)
    {
        var notifications = new List<string>();
        var uris = new List<string>();
        var fromAutostart = false;
        foreach (var raw in args)
        {
            var u = raw.Trim();
            if (u == "--autostart") { fromAutostart = true; continue; }
            var scheme = SchemeOf(u);
            // Both sides are lowercase, so MYAPP:x matches a registered myapp.
            if (scheme is null || !_schemes.Contains(scheme)) continue; // neither a URL we own nor an action we parse
            // Action URLs are kept whole, trimmed but otherwise unchanged.
            if (NotificationLaunch.Parse(u, _surface) is not null) notifications.Add(u);
            else uris.Add(u); // any other registered URL
        }
        return new LaunchRequest(notifications, uris, fromAutostart);
    }

    /// <summary>The lowercased RFC scheme before the first colon, or <c>null</c> (a scheme is a letter then letters/digits/+-.).</summary>
    internal static string? SchemeOf(string s)
    {
        var colon = s.IndexOf(':');
        // A missing colon, or one at index 0, means no scheme.
        if (colon <= 0) return null;
        for (var i = 0; i < colon; i++)
        {
            var c = s[i];
            var ok = i == 0 ? char.IsAsciiLetter(c) : char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.';
            if (!ok) return null;
        }
        return s[..colon].ToLowerInvariant();
    }

    // --- the file-based, per-user install seam ---

    /// <summary>Writes the per-user desktop file and default-associates the handlers; returns the desktop file's path.</summary>
    /// <param name="exec">The executable as shells should see it (prefer the AppImage launcher path — its <c>$APPIMAGE</c> moves).</param>
    public static string RegisterUser(
        string binary,
        string displayName,
        string exec,
        IEnumerable<string> schemes,
        Func<string, string?> env,
        ICoreLog? log = null,
        IReadOnlyList<string>? execArgs = null)
    {
        var xdg = XdgDirectories.From(env);
        var applications = Path.Combine(xdg.DataHome, "applications");
        Directory.CreateDirectory(applications);
        var desktopFile = Path.Combine(applications, binary + ".desktop");
        var mimes = schemes.Select(s => "x-scheme-handler/" + s).ToList();

        var content =
            "[Desktop Entry]\nType=Application\nVersion=1.0\n" +
            $"Name={displayName}\n" +
            $"Exec={LinuxAutostart.Quote(exec)}{(execArgs is { Count: > 0 } args ? " " + string.Join(' ', args.Select(LinuxAutostart.Quote)) : "")} %U\n" +
            "Terminal=false\nNoDisplay=true\n" +
            $"MimeType={string.Join(";", mimes)};\n" +
            $"StartupWMClass={binary}\n";
        // Written without a BOM, so the file starts directly with the group header.
        File.WriteAllText(desktopFile, content, new UTF8Encoding(false));

        // DefaultApp must win over any other app that claims the scheme — default application per mime.
        Directory.CreateDirectory(xdg.ConfigHome);
        var mimeapps = Path.Combine(xdg.ConfigHome, "mimeapps.list");
        var previous = File.Exists(mimeapps) ? File.ReadAllText(mimeapps) : "";
        // Existing lines for these mimes are overwritten, and other entries are kept.
        var updated = SetDefaults(previous, mimes.Select(m => m), binary + ".desktop");
        File.WriteAllText(mimeapps, updated, new UTF8Encoding(false));

        // A desktop that caches mime-info reads the fresh desktop file; absence of the tool is normal where no desktop uses the cache.
        TryRun("update-desktop-database", [applications], log);

        return desktopFile;
    }

    /// <summary>Removes the per-user desktop file and the default-association lines that point at it.</summary>
    public static void UnregisterUser(string binary, IEnumerable<string> schemes, Func<string, string?> env)
    {
        var xdg = XdgDirectories.From(env);
        var desktopFile = Path.Combine(xdg.DataHome, "applications", binary + ".desktop");
        if (File.Exists(desktopFile)) File.Delete(desktopFile);

        var mimeapps = Path.Combine(xdg.ConfigHome, "mimeapps.list");
        if (!File.Exists(mimeapps)) return;
        var mimes = schemes.Select(s => "x-scheme-handler/" + s).ToHashSet(StringComparer.Ordinal);
        // Remove only our own defaults and only where they point at THIS binary — someone else's that won since is left alone.
        var kept = File.ReadAllLines(mimeapps)
            .Where(l => { var eq = l.IndexOf('='); return eq <= 0 || !mimes.Contains(l[..eq].Trim()) || l[(eq + 1)..].Trim().TrimEnd(';') != binary + ".desktop"; });
        // Every line is rewritten with \n endings and a final newline.
        File.WriteAllText(mimeapps, string.Join('\n', kept) + "\n", new UTF8Encoding(false));
    }

    /// <summary>Sets the default application per mime inside the INI's <c>[Default Applications]</c> section, creating it when absent.</summary>
    internal static string SetDefaults(string mimeapps, IEnumerable<string> mimes, string desktopId)
    {
        var lines = mimeapps.Replace("\r\n", "\n").Split('\n').ToList();
        // Drops the empty entry left by a trailing newline, so repeated runs do not add blank
        // lines.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        var header = lines.FindIndex(l => l.Trim() == "[Default Applications]");
        if (header < 0)
        {
            // A blank line separates the new section from existing content.
            if (lines.Count > 0) lines.Add("");
            lines.Add("[Default Applications]");
            header = lines.Count - 1;
        }
        // The section runs to the next group header, or to the end of the file.
        var end = lines.FindIndex(header + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;

        foreach (var mime in mimes)
        {
            var entry = mime + "=" + desktopId;
            var at = lines.FindIndex(header + 1, end - header - 1, l => l.StartsWith(mime + "=", StringComparison.Ordinal));
            // New entries go at the section's end. Moving end keeps the next mime inside the
            // section too.
            if (at >= 0) lines[at] = entry; else { lines.Insert(end, entry); end++; }
        }
        return string.Join('\n', lines) + "\n";
    }

    static void TryRun(string tool, string[] args, ICoreLog? log)
    {
        try
        {
            var psi = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var process = Process.Start(psi);
            // Waits up to 5 s, then kills the process.
            if (process is not null && !process.WaitForExit(5000)) process.Kill();
        }
        catch (Win32Exception)
        {
            log?.Info("protocol", tool + " не найден — кэш mimeinfo не обновлён (нужен только части оболочек)");
        }
    }
}
