/*
 * Checks how LinuxAppPaths builds an app's directory layout from an environment map: under an
 * explicit data root, from XDG config and runtime variables, and from snap user data. Ensure and
 * EnsurePrivateDirectory must leave every folder owner-only, tighten looser existing folders and
 * refuse symlinks, and app keys that break the naming rules are rejected.
 */
using Garvora.Platform.Linux;

namespace Garvora.Tests.Platform;

public class LinuxAppPathsTests
{
    /// <summary>
    /// Owner read, write and execute with no group or other bits, the mode every layout folder must
    /// end with.
    /// </summary>
    const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    [Fact] // Q20
    public void Layout_under_the_data_root_is_created_private()
    {
        using var root = new TempDir();
        var layout = LinuxAppPaths.Resolve("phone", TempDir.Env(("GARVORA_DATA_ROOT", root.Path))).Ensure();

        // With only the data root set, config sits inside the app's data folder and Snap stays
        // false.
        Assert.Equal((root["garvora/phone"], root["garvora/phone/config"], false), (layout.Data.Root, layout.Config, layout.Snap));
        foreach (var dir in new[] { layout.Data.Root, layout.Data.Secrets, layout.Config, layout.Cache, layout.State, layout.Runtime })
            Assert.Equal(Private, File.GetUnixFileMode(dir));
    }

    /// <summary>
    /// Row two shows a relative XDG_CONFIG_HOME being ignored in favour of HOME/.config; row three
    /// a runtime dir that doesn't exist; row four snap user data moving config under it and setting
    /// Snap.
    /// </summary>
    [Theory]
    [InlineData(null, "/cfg", "/run/user/1", true, "/cfg/garvora/phone", "/run/user/1/garvora", false)]
    [InlineData(null, "cfg", "/run/user/1", true, "/home/u/.config/garvora/phone", "/run/user/1/garvora", false)]
    [InlineData(null, "/cfg", "/gone/1", false, "/cfg/garvora/phone", null, false)]
    [InlineData("/home/u/snap/g/5", "/cfg", null, true, "/home/u/snap/g/5/.config/garvora/phone", null, true)]
    public void Resolve_follows_xdg_and_snap(string? snapUserData, string xdgConfig, string? xdgRuntime, bool runtimeExists,
        string config, string? runtime, bool snap)
    {
        var env = TempDir.Env(("HOME", "/home/u"), ("XDG_CONFIG_HOME", xdgConfig), ("XDG_RUNTIME_DIR", xdgRuntime!),
            ("SNAP_NAME", snapUserData is null ? "" : "g"), ("SNAP_USER_DATA", snapUserData!));
        // The third argument answers whether the runtime directory exists, so no real path is
        // checked.
        var layout = LinuxAppPaths.Resolve("phone", env, _ => runtimeExists);

        Assert.Equal((config, snap), (layout.Config, layout.Snap));
        // Without a usable XDG_RUNTIME_DIR the runtime dir is a per-uid folder under the temp path.
        if (runtime is null) Assert.StartsWith(Path.Combine(Path.GetTempPath(), "garvora-"), layout.Runtime);
        else Assert.Equal(runtime, layout.Runtime);
    }

    /// <summary>
    /// Rejected keys: empty, a leading hyphen, uppercase, an underscore, and a 33-character key.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("-chat")]
    [InlineData("Chat")]
    [InlineData("a_b")]
    [InlineData("abcdefghijabcdefghijabcdefghijabc")]
    public void Bad_app_keys_are_rejected(string app)
        => Assert.Throws<ArgumentException>(() => LinuxAppPaths.Resolve(app, _ => null));

    [Fact]
    public void Existing_dirs_are_tightened_and_symlinks_refused()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(t["open"]);
        // The folder is first opened to group and other read so the call below has something to
        // tighten.
        File.SetUnixFileMode(t["open"], Private | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        LinuxAppPaths.EnsurePrivateDirectory(t["open"]);
        Assert.Equal(Private, File.GetUnixFileMode(t["open"]));

        // A symlink to the now private folder must still be refused with IOException.
        Directory.CreateSymbolicLink(t["link"], t["open"]);
        Assert.Throws<IOException>(() => LinuxAppPaths.EnsurePrivateDirectory(t["link"]));
    }
}
