/*
 * Runs a one-shot smoke check of the Linux phone shell. After the window opens, it saves a PNG
 * screenshot and a report.json into the given directory, then shuts the app down. The report
 * covers version, install layout, fonts, audio, an AppArmor sysctl, window geometry and,
 * optionally, a Cef probe. The probe starts the runtime with fake media and inspects /proc for
 * sandboxed renderer processes. Exit codes are 0 on success, 2 from the watchdog, 3 on an
 * unhandled error and 4 when the Cef check fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Desktop;
using Garvora.Voip.Linux;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Platform;

/// <summary>
/// Сборочная проверка шелла Linux: флаг <c>--smoke</c> пишет в каталог скриншот окна и
/// <c>report.json</c> (шелл/версия/раскладка/шрифты/аудио/Cef) и выходит.
/// </summary>
public static class PhoneSmoke
{
    public const string Arg = "--smoke";
    /// <summary>
    /// Also written as the Error text of the Cef report when the Cef probe is skipped.
    /// </summary>
    public const string NoCefArg = "--smoke-no-cef";

    /// <summary>
    /// With the default SandboxRequested of true, the skipped-Cef report has Ok false. Shutdown
    /// ignores that case because cef is false.
    /// </summary>
    public sealed record CefReport(bool Sandboxed, string? Version, string? Dir, System.Collections.Generic.IReadOnlyList<string>? Renderers, string? Error, bool SandboxRequested = true)
    {
        /// <summary>
        /// Успех: при запрошенной песочнице — рендеры в песочнице, иначе — отсутствие ошибки.
        /// </summary>
        public bool Ok => SandboxRequested ? Sandboxed : Error is null;
    }

    public static void Attach(Window window, IClassicDesktopStyleApplicationLifetime life, string dir, bool cef)
    {
        // This watchdog fires after 90 s no matter what, so a start that hangs still exits with
        // code 2.
        DispatcherTimer.RunOnce(() => life.Shutdown(2), TimeSpan.FromSeconds(90)); // ремень хрупкого старта
        // The capture runs once, 3 s after the window opens.
        window.Opened += (_, _) => DispatcherTimer.RunOnce(async () =>
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Bounds are truncated to whole pixels and clamped to at least 1, so a zero-sized
                // window still yields a 1×1 bitmap at 96 DPI.
                using (var bmp = new RenderTargetBitmap(
                    new PixelSize(Math.Max(1, (int)window.Bounds.Width),
                        Math.Max(1, (int)window.Bounds.Height)), new Avalonia.Vector(96, 96)))
                {
                    bmp.Render(window);
                    bmp.Save(Path.Combine(dir, "window.png"), new PngBitmapEncoderOptions());
                }

                var engine = cef ? await CefAsync() : new CefReport(false, null, null, null, NoCefArg);

                var report = new
                {
                    shell = "phone",
                    version = Program.Version,
                    layout = LinuxInstall.Tag(LinuxInstall.Current("phone")),
                    fonts = Fonts(),
                    // Без GStreamer звука просто нет — штатно, без робота; но «звука нет» должно быть ВИДНО,
                    // а не обнаруживаться кнопкой «Проверить звук», нажатой в пустоту.
                    audio = new { player = LinuxAudio.Player(), gstreamer = GstPlayer.Available },
                    cef = engine,
                    apparmor_restrict_unprivileged_userns =
                        ReadSys("/proc/sys/kernel/apparmor_restrict_unprivileged_userns"),
                    geometry = new { width = window.Bounds.Width, height = window.Bounds.Height, title = window.Title },
                };
                // The camelCase policy turns CefReport members into sandboxed, ok and so on.
                // Relaxed escaping keeps non-ASCII text, such as the Cyrillic error strings,
                // readable.
                await File.WriteAllTextAsync(Path.Combine(dir, "report.json"),
                    JsonSerializer.Serialize(report, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    }));
                life.Shutdown(!cef || engine.Ok ? 0 : 4);
            }
            catch (Exception ex) { await Console.Error.WriteLineAsync("smoke: " + ex); life.Shutdown(3); }
        }, TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Поднимает Cef, ждёт готовности медиа и проверяет, что рендер-процессы helper-а работают в песочнице.
    /// </summary>
    private static async Task<CefReport> CefAsync()
    {
        // The temporary cache directory is deleted in finally, whatever the outcome.
        var cache = Directory.CreateTempSubdirectory("garvora-phone-smoke-").FullName;
        CefRuntimeHost? cefHost = null;
        try
        {
            // Start runs on the thread pool with a 45 s cap. The media wait below has a 30 s cap.
            // A timeout from either lands in the catch as an error report.
            cefHost = await Task.Run(() => CefRuntimeHost.Start(new CefOptions
            {
                CachePath = cache, FakeMedia = true, Sandbox = PhoneHost.CefSandbox,
            }, _ => { })).WaitAsync(TimeSpan.FromSeconds(45));
            var (rtc, media) = await CefRtcHost.StartAsync(cefHost, _ => { });
            await media.Ready.WaitAsync(TimeSpan.FromSeconds(30));

            // Признак песочницы: userns рендера (через /proc/<pid>/ns/user — ссылка «user:[inode]») отличается от
            // userns хоста.
            var myNs = Ns(Environment.ProcessId);
            var renderers = new System.Collections.Generic.List<string>();
            var sandboxed = false;
            foreach (var p in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(p), out var pid)) continue;
                string cmd;
                // cmdline separates arguments with NUL characters. A process can exit during the
                // scan, so any read failure just skips it.
                try { cmd = File.ReadAllText(p + "/cmdline").Replace('\0', ' '); } catch { continue; }
                if (!cmd.StartsWith(cefHost.Layout.Helper, StringComparison.Ordinal) || !cmd.Contains("--type=renderer")) continue;
                string? seccomp = null;
                try
                {
                    // The value is the Seccomp field of /proc status. 2 is filter mode; a failed
                    // read leaves it null.
                    seccomp = File.ReadLines(p + "/status").FirstOrDefault(l => l.StartsWith("Seccomp:"))?
                        .Split(':')[1].Trim();
                }
                catch { }
                // Ns returns null on failure. If both lookups fail, the namespaces compare equal
                // and count as shared.
                var other = Ns(pid) != myNs;
                renderers.Add($"pid {pid}: userns {(other ? "свой" : "общий")}, seccomp {seccomp}");
                // The first renderer sets the flag, and each later one ANDs into it. So the result
                // is true only when every matching renderer has its own userns and seccomp 2; with
                // no renderers it stays false.
                sandboxed = renderers.Count == 1
                    ? other && seccomp == "2"
                    : sandboxed && other && seccomp == "2";
            }
            media.Dispose();
            rtc.Dispose();
            // With the sandbox off, Error is null, so Ok is true.
            if (!PhoneHost.CefSandbox)
                return new CefReport(false, cefHost.Version, cefHost.Layout.Dir, renderers, null, false);
            return new CefReport(sandboxed, cefHost.Version, cefHost.Layout.Dir, renderers,
                sandboxed ? null : "рендер не в песочнице");
        }
        catch (Exception ex) { return new CefReport(false, cefHost?.Version, cefHost?.Layout.Dir, null,
            ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the report already built.
            try { cefHost?.Dispose(); } catch { }
            try { Directory.Delete(cache, true); } catch { }
        }
    }

    private static string? Ns(int pid)
    {
        // The link target has the form user:[inode].
        try { return new FileInfo($"/proc/{pid}/ns/user").LinkTarget; } catch { return null; }
    }

    private static string? ReadSys(string path)
    {
        try { return File.ReadAllText(path).Trim(); } catch { return null; }
    }

    /// <summary>
    /// Returns the font count, the first 8 names in ordinal order and the default family. Any
    /// exception becomes an error field instead.
    /// </summary>
    private static object Fonts()
    {
        try
        {
            var names = Avalonia.Media.FontManager.Current.SystemFonts.Select(f => f.Name)
                .Order(StringComparer.Ordinal).ToArray();
            return new { count = names.Length, sample = names.Take(8),
                default_font = Avalonia.Media.FontManager.Current.DefaultFontFamily.Name };
        }
        catch (Exception ex) { return new { error = ex.Message }; }
    }
}
