using System.Diagnostics;

namespace Garvora.Tests.Hosts;

/// <summary>The outside hosts that .ci/hosts starts: their addresses from the environment it exports,
/// and the tools (gdbus and the like) the tests drive them with. A missing host fails the test.</summary>
internal static class Host
{
    public static string Session => Env("DBUS_SESSION_BUS_ADDRESS");
    public static string System => Env("DBUS_SYSTEM_BUS_ADDRESS");
    /// <summary>A bus whose gnome-keyring was never unlocked: it has no default collection.</summary>
    public static string BareKeyring => Env("GARVORA_BARE_KEYRING_BUS");

    public static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
        : throw new InvalidOperationException($"{name} is not set: run the tests after `source .ci/hosts`");

    /// <summary>Runs a tool to its end and returns its output; a failing tool fails the test.</summary>
    public static string Run(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{tool} {string.Join(' ', args)}: {error}");
        return output.Result;
    }

    /// <summary>Calls the python3-dbusmock control interface (org.freedesktop.DBus.Mock) of a mock object.</summary>
    public static string Mock(string bus, string name, string path, string method, params string[] args) =>
        Run("gdbus", ["call", "--address", bus, "--dest", name, "--object-path", path,
            "--method", "org.freedesktop.DBus.Mock." + method, "--", .. args]);

    /// <summary>Polls until the condition holds, for up to 20 s.</summary>
    public static async Task<bool> Until(Func<bool> done)
    {
        for (var i = 0; i < 200; i++)
        {
            if (done()) return true;
            await Task.Delay(100, TestContext.Current.CancellationToken);
        }
        return done();
    }
}

/// <summary>Host tests that set process-wide state (environment variables) run alone, after the parallel ones.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class HostSerial
{
    public const string Name = "Hosts: process-wide state";
}
