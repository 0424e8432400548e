/*
 * Checks whether the desktop has a default handler for a URI scheme by asking xdg-mime, and opens
 * messenger links through the shell.
 */
namespace Garvora.Phone.Platform;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Garvora.Core.Support;

/// <summary>Открытие диплинка мессенджера на Linux.</summary>
static public class MessengerLauncher
{
    public const string Platform = "linux";

    /// <summary>Есть ли обработчик схемы — запрос <c>xdg-mime query default
    /// x-scheme-handler/…</c>; зависший процесс через 5 с снимается.</summary>
    static public Task<bool> SchemeAvailableAsync(string scheme) => Task.Run(() =>
    {
        try
        {
            var info = new ProcessStartInfo("xdg-mime")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in new[] { "query", "default", "x-scheme-handler/" + scheme })
            {
                info.ArgumentList.Add(a);
            }

            using var proc = Process.Start(info);
            if (proc is null)
            {
                return false;
            }

            var output = proc.StandardOutput.ReadToEnd();
            if (!proc.WaitForExit(5000))
            {
                proc.Kill();
                return false;
            }

            // A scheme counts as handled only when xdg-mime exits with code 0 and prints a
            // non-blank handler name; empty output means no default is set.
            return proc.ExitCode == 0 && output.Trim().Length > 0;
        }
        catch (Win32Exception)
        {
            // A missing xdg-mime or any start failure reads as no handler rather than an error.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    });

    static public bool Open(string uri, ICoreLog? log)
    {
        try
        {
            // With shell execution the URI itself is the file name, so the desktop opener for its
            // scheme handles it; the returned process, if any, is disposed at once since nothing
            // waits on it.
            var info = new ProcessStartInfo(uri) { UseShellExecute = true };
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Win32Exception ex)
        {
            log?.Warn("open-in", $"ссылка мессенджера не открылась: {ex.Message}");
            return false;
        }
        catch (InvalidOperationException ex)
        {
            log?.Warn("open-in", $"ссылка мессенджера не открылась: {ex.Message}");
            return false;
        }
    }
}
