/*
 * Checks LinuxAutostart, which writes or deletes a login desktop entry under the config home and
 * reports whether it is enabled. The command and entry location depend on the install channel and
 * on snap variables.
 */
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Autostart;

namespace Garvora.Tests.Platform;

public class LinuxAutostartTests
{
    [Fact] // Q7
    public void Enable_writes_the_login_entry_and_hidden_turns_it_off()
    {
        using var home = new TempDir();
        // The executable path contains a space, so the Exec line must quote it.
        var a = new LinuxAutostart("garvora-phone", "Garvora Phone", LinuxInstallChannel.Unpacked,
            TempDir.Env(("HOME", home.Path), ("XDG_CONFIG_HOME", home["cfg"])), "/opt/My App/run");
        Assert.False(a.IsEnabled);

        a.Set(true);
        Assert.Equal(home["cfg/autostart/garvora-phone.desktop"], a.FilePath);
        Assert.True(a.IsEnabled);
        Assert.Contains("\nExec=\"/opt/My App/run\" --autostart\n", File.ReadAllText(a.FilePath));

        // A padded, upper-case hidden key still counts, so IsEnabled must read false.
        File.AppendAllText(a.FilePath, " hidden=TRUE \n");
        Assert.False(a.IsEnabled);
        a.Set(false);
        // Set(false) deletes the entry rather than rewriting it.
        Assert.False(File.Exists(a.FilePath));
    }

    /// <summary>
    /// Deb uses the packaged /usr/bin path, a named snap runs the snap name with config under
    /// SNAP_USER_DATA, a snap without a name falls back to the app id and home config, and Unpacked
    /// runs the given path.
    /// </summary>
    [Theory]
    [InlineData(LinuxInstallChannel.Deb, null, "/usr/bin/garvora-phone --autostart", "/home/u/.config")]
    [InlineData(LinuxInstallChannel.Snap, "g", "g --autostart", "/home/u/snap/g/5/.config")]
    [InlineData(LinuxInstallChannel.Snap, null, "garvora-phone --autostart", "/home/u/.config")]
    [InlineData(LinuxInstallChannel.Unpacked, null, "/opt/app/run --autostart", "/home/u/.config")]
    public void Exec_and_file_follow_the_install_channel(LinuxInstallChannel channel, string? snapName, string exec, string configHome)
    {
        var env = TempDir.Env(("HOME", "/home/u"), ("SNAP_NAME", snapName!), ("SNAP_USER_DATA", "/home/u/snap/g/5"));
        var a = new LinuxAutostart("garvora-phone", "Garvora Phone", channel, env, "/opt/app/run");
        Assert.Equal((exec, configHome + "/autostart/garvora-phone.desktop"), (a.Exec, a.FilePath));
    }
}
