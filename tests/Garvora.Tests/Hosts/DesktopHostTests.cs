using System.Runtime.InteropServices;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Protocol;
using Garvora.Tests.Platform;

namespace Garvora.Tests.Hosts;

/// <summary>R9 against a dbusmock desktop portal and xdg-utils' xdg-open; A4 against desktop-file-utils; N19's save dialog.</summary>
public class DesktopHostTests
{
    static string Opened() => File.Exists(Host.Env("GARVORA_BROWSER_LOG")) ? File.ReadAllText(Host.Env("GARVORA_BROWSER_LOG")) : "";

    [Fact] // R9
    public async Task OpenAsync_hands_the_link_to_the_portal_and_without_one_to_xdg_open()
    {
        var url = "https://example.org/" + Guid.NewGuid().ToString("N");

        Assert.True(await new UrlLauncher(address: Host.Session).OpenAsync(url));
        Assert.Contains($"[<''>, <'{url}'>, <@a{{sv}} {{}}>]",
            Host.Mock(Host.Session, UrlLauncher.PortalName, UrlLauncher.PortalPath, "GetMethodCalls", "OpenURI"));
        Assert.DoesNotContain(url, Opened());

        // On a bus without the portal the link goes to xdg-open, which hands it to $BROWSER.
        Assert.True(await new UrlLauncher(address: Host.System).OpenAsync(url + "/b"));
        Assert.Contains(url + "/b\n", Opened());
    }

    [Fact] // N19: Avalonia's X11 file picker asks the portal for a FileChooser (the mock portal has none), then
    // takes GTK 3's, loaded by this name; without it "Save report to a file" opens nothing
    public void The_save_dialog_has_gtks_file_chooser() => Assert.True(NativeLibrary.TryLoad("libgtk-3.so.0", out _));

    [Fact] // A4
    public void RegisterUser_leaves_a_valid_handler_that_the_desktop_tools_find()
    {
        using var home = new TempDir();
        (string Name, string Value)[] env = [("HOME", home.Path), ("XDG_DATA_HOME", home["data"]), ("XDG_CONFIG_HOME", home["config"])];

        var file = LinuxProtocol.RegisterUser("garvora-phone", "Garvora Phone", "/opt/garvora/run", ["tel", "phone"], TempDir.Env(env));

        Host.Run("desktop-file-validate", file);
        // update-desktop-database rebuilt the cache beside the desktop file.
        Assert.Contains("x-scheme-handler/tel=garvora-phone.desktop;", File.ReadAllText(home["data/applications/mimeinfo.cache"]));
        Assert.Equal("garvora-phone.desktop\n", Host.Run("env", [.. env.Select(v => $"{v.Name}={v.Value}"), "xdg-mime", "query", "default", "x-scheme-handler/phone"]));
    }
}
