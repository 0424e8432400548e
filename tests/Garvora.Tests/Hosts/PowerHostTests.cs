using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Power;
using Garvora.Platform.Linux.Resources;

namespace Garvora.Tests.Hosts;

/// <summary>Q12 against a dbusmock ScreenSaver object on the session bus and dbusmock's logind on the
/// system bus; Q10 against the same logind.</summary>
public class PowerHostTests
{
    const string Login = "org.freedesktop.login1", LoginPath = "/org/freedesktop/login1";

    static string ScreenSaverCalls() => Regex.Replace(
        Host.Mock(Host.Session, "org.freedesktop.ScreenSaver", "/org/freedesktop/ScreenSaver", "GetCalls"), @"\((uint64 )?\d+, ", "(");

    static string Inhibitors() => Host.Run("gdbus", "call", "--address", Host.System, "--dest", Login,
        "--object-path", LoginPath, "--method", "org.freedesktop.login1.Manager.ListInhibitors");

    /// <remarks>KeepAwake.Default is this inhibitor on the same two buses; the program's own holds
    /// (wall board, kiosk, guest code) share it, so the test takes one of its own.</remarks>
    [Fact] // Q12
    public async Task Hold_inhibits_the_screensaver_until_the_last_hold_ends()
    {
        Host.Mock(Host.Session, "org.freedesktop.ScreenSaver", "/org/freedesktop/ScreenSaver", "ClearCalls");
        var inhibitor = new IdleInhibitor(KeepAwake.AppName, Host.Session, Host.System);

        var wall = inhibitor.Hold("call wall is open");
        await inhibitor.Settled;
        var kiosk = inhibitor.Hold("kiosk");
        wall.Dispose();
        await inhibitor.Settled;
        Assert.Equal((true, InhibitPath.ScreenSaver), (inhibitor.Active, inhibitor.Path));
        kiosk.Dispose();
        await inhibitor.Settled;

        Assert.Equal((false, InhibitPath.None), (inhibitor.Active, inhibitor.Path));
        // The cookie Inhibit answered (42) goes back with UnInhibit; the second hold sent nothing.
        const string calls = "([('Inhibit', [<'Garvora'>, <'call wall is open'>]), ('UnInhibit', [<uint32 42>])],)\n";
        Assert.True(await Host.Until(() => ScreenSaverCalls() == calls), ScreenSaverCalls());
    }

    [Theory]
    [InlineData("DBUS_SYSTEM_BUS_ADDRESS", InhibitPath.Logind)]
    [InlineData("GARVORA_BARE_KEYRING_BUS", InhibitPath.Unavailable)] // a system bus without logind
    public async Task Without_a_screensaver_the_hold_takes_a_logind_lock(string systemBus, InhibitPath path)
    {
        var log = new ConcurrentQueue<string>();
        // The system bus stands in as a session bus on which no ScreenSaver answers.
        var inhibitor = new IdleInhibitor("garvora-test", Host.System, Host.Env(systemBus), log.Enqueue);

        using (inhibitor.Hold("guest code"))
        {
            await inhibitor.Settled;
            Assert.Equal(path, inhibitor.Path);
            Assert.Equal(path == InhibitPath.Logind, Inhibitors().Contains("('idle:sleep', 'garvora-test', 'guest code', 'block'"));
        }
        await inhibitor.Settled;

        Assert.Equal(InhibitPath.None, inhibitor.Path);
        Assert.Contains(log, m => m.StartsWith("ScreenSaver.Inhibit: "));
        // logind drops the lock once its file descriptor is closed.
        Assert.True(await Host.Until(() => !Inhibitors().Contains("garvora-test")));
    }

    [Fact] // Q10
    public async Task Sleep_watcher_reports_suspend_and_resume_from_logind()
    {
        var seen = new ConcurrentQueue<bool>();
        void Emit(bool sleeping) => Host.Mock(Host.System, Login, LoginPath, "EmitSignal",
            "org.freedesktop.login1.Manager", "PrepareForSleep", "b", sleeping ? "[<true>]" : "[<false>]");

        using var watcher = LogindSleepWatcher.Start(seen.Enqueue, NullCoreLog.Instance, Host.System);

        Assert.NotNull(watcher);
        // The watcher subscribes in the background: suspend is announced until it is heard.
        Assert.True(await Host.Until(() => { Emit(true); return seen.Contains(true); }));
        Emit(false);
        Assert.True(await Host.Until(() => seen.Contains(false)));
        Assert.Equal([true, false], seen.Distinct());
    }
}
