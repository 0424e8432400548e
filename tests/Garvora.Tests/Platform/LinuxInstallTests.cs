/*
 * Checks LinuxInstall.Classify, which decides from the process path, the SNAP and SNAP_NAME
 * variables and a dpkg list file whether the app came from a snap, a deb or an unpacked archive.
 * Tag and UpdateOwner map each channel to its label and updater, and LinuxTelemetry builds report
 * options and install tags from the app layout and channel.
 */
using Garvora.Platform.Linux;

namespace Garvora.Tests.Platform;

public class LinuxInstallTests
{
    [Fact] // A9
    public void Telemetry_options_name_the_platform_and_keep_reports_in_the_app_data()
    {
        using var root = new TempDir();
        var layout = LinuxAppPaths.Resolve("phone", TempDir.Env(("GARVORA_DATA_ROOT", root.Path)));
        // A path inside the app's /opt folder with the dpkg check returning true classifies as
        // deb, which the install tag below must report.
        var channel = LinuxInstall.Classify("phone", "/opt/garvora/phone/garvora-phone", _ => null, _ => true);

        var o = LinuxTelemetry.Options(layout, "1.2.3", () => null);

        Assert.Equal(("phone", "1.2.3", "linux"), (o.App, o.Version, o.Platform));
        // Pending reports live in a telemetry folder inside the app's data root.
        Assert.Equal(root["garvora/phone/telemetry"], o.PendingDirectory);
        Assert.Equal("deb", LinuxTelemetry.InstallTags(channel)["install"]);
    }

    /// <summary>
    /// Row two runs from revision 50 while SNAP names revision 5, and row three has an empty
    /// SNAP_NAME, so both are unpacked; row six's folder doesn't match the app key, so dpkg
    /// knowledge alone isn't enough.
    /// </summary>
    [Theory]
    [InlineData("/snap/g/5/bin/app", "/snap/g/5", "g", false, LinuxInstallChannel.Snap, "snap", "snapd")]
    [InlineData("/snap/g/50/bin/app", "/snap/g/5", "g", false, LinuxInstallChannel.Unpacked, "unpacked", "none")]
    [InlineData("/snap/g/5/bin/app", "/snap/g/5", "", false, LinuxInstallChannel.Unpacked, "unpacked", "none")]
    [InlineData("/opt/garvora/phone/app", null, null, true, LinuxInstallChannel.Deb, "deb", "apt")]
    [InlineData("/opt/garvora/phone/app", null, null, false, LinuxInstallChannel.Unpacked, "unpacked", "none")]
    [InlineData("/opt/garvora/phone2/app", null, null, true, LinuxInstallChannel.Unpacked, "unpacked", "none")]
    public void Classify_by_process_path_snap_and_dpkg(string path, string? snap, string? snapName, bool dpkgKnows,
        LinuxInstallChannel expected, string tag, string owner)
    {
        var channel = LinuxInstall.Classify("phone", path, TempDir.Env(("SNAP", snap!), ("SNAP_NAME", snapName!)),
            f => dpkgKnows && f == "/var/lib/dpkg/info/garvora-phone.list");
        Assert.Equal((expected, tag, owner), (channel, LinuxInstall.Tag(channel), LinuxInstall.UpdateOwner(channel)));
    }
}
