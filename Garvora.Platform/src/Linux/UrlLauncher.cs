using System.ComponentModel;
using System.Diagnostics;
using Garvora.Core.Support;
using Tmds.DBus.Protocol;

namespace Garvora.Platform.Linux;

/// <summary>
/// Открывает ссылку в программе пользователя: сначала портал рабочего стола (OpenURI на сессионной шине —
/// работает и из песочницы snap/flatpak), затем <c>xdg-open</c>.
/// </summary>
public sealed class UrlLauncher
{
    public const string PortalName = "org.freedesktop.portal.Desktop";
    public const string PortalPath = "/org/freedesktop/portal/desktop";
    public const string OpenUriInterface = "org.freedesktop.portal.OpenURI";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly ICoreLog _log;
    private readonly string? _address;

    /// <param name="address">Адрес сессионной шины; по умолчанию — из окружения.</param>
    public UrlLauncher(ICoreLog? log = null, string? address = null)
    {
        _log = log ?? NullCoreLog.Instance;
        _address = address ?? DBusAddress.Session;
    }

    /// <summary>True — портал принял ссылку или <c>xdg-open</c> завершился успешно.</summary>
    public async Task<bool> OpenAsync(string url)
        => await PortalAsync(url).ConfigureAwait(false) || await XdgOpenAsync(url).ConfigureAwait(false);

    private async Task<bool> PortalAsync(string url)
    {
        if (string.IsNullOrEmpty(_address)) return false;
        using var c = new DBusConnection(_address);
        try
        {
            await c.ConnectAsync().AsTask().WaitAsync(Timeout).ConfigureAwait(false);
            // OpenURI(s parent_window, s uri, a{sv} options) returns the request handle once the
            // portal has taken the URL; the chooser, if any, runs after that.
            await c.CallMethodAsync(OpenUriMessage(c, url), (m, _) => m.GetBodyReader().ReadObjectPath())
                .WaitAsync(Timeout).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is DBusExceptionBase or IOException or TimeoutException
                                       or System.Net.Sockets.SocketException or InvalidOperationException)
        {
            _log.Info("browser", "портал OpenURI недоступен: " + ex.Message);
            return false;
        }
    }

    private static MessageBuffer OpenUriMessage(DBusConnection c, string url)
    {
        var w = c.GetMessageWriter();
        try
        {
            w.WriteMethodCallHeader(PortalName, PortalPath, OpenUriInterface, "OpenURI", "ssa{sv}");
            w.WriteString("");
            w.WriteString(url);
            w.WriteDictionaryEnd(w.WriteDictionaryStart());
            return w.CreateMessage();
        }
        finally
        {
            w.Dispose();
        }
    }

    private async Task<bool> XdgOpenAsync(string url)
    {
        try
        {
            var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            psi.ArgumentList.Add(url);
            using var p = Process.Start(psi);
            if (p is null) return false;
            await p.WaitForExitAsync().WaitAsync(Timeout).ConfigureAwait(false);
            return p.ExitCode == 0;
        }
        catch (Win32Exception ex)
        {
            _log.Warn("browser", "xdg-open не найден", ex);
            return false;
        }
        catch (TimeoutException)
        {
            // Still running after the timeout: the browser was started in the foreground.
            return true;
        }
    }
}
