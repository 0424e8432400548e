using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Garvora.Phone;
using Garvora.Phone.Ui;
using Garvora.Tests.Phone.Home;

namespace Garvora.Tests.Phone.Start;

/// <summary>
/// A1-A10: the built program run the way a user runs it (its launcher, <c>garvora-phone args</c>), with its own
/// home, XDG folders and data folder, against the cloud stand-in; a window gets an Xvfb display of its own.
/// </summary>
public sealed class CommandLineTests : IDisposable
{
    private static readonly string Launcher = ProgramLauncher();
    private readonly string _home = Directory.CreateTempSubdirectory("garvora-start-").FullName;
    private readonly List<Process> _started = [];
    private string? _display;

    private string Data => Path.Combine(_home, "data/garvora/phone");
    private string Log => string.Concat(Directory.GetFiles(Path.Combine(Data, "logs")).Select(File.ReadAllText));

    private Process Start(bool display, StringBuilder output, params string[] args)
    {
        var start = new ProcessStartInfo(Launcher, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DISPLAY"] = display ? Display() : null;
        Directory.CreateDirectory(Path.Combine(_home, "run"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        foreach (var (k, v) in new[] { ("HOME", ""), ("XDG_CONFIG_HOME", ".config"), ("XDG_DATA_HOME", ".local/share"),
                     ("XDG_STATE_HOME", ".local/state"), ("XDG_CACHE_HOME", ".cache"), ("XDG_RUNTIME_DIR", "run"), ("GARVORA_DATA_ROOT", "data") })
            start.Environment[k] = Path.Combine(_home, v);
        start.Environment["LANG"] = "de_DE.UTF-8";
        // The call-host control port is held by the test process's own phones.
        start.Environment.Remove("GARVORA_CALLHOST_PORT");
        var p = Process.Start(start)!;
        _started.Add(p);
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>An Xvfb display of this test's own (the server picks a free number), started on first use.</summary>
    private string Display()
    {
        if (_display is not null) return _display;
        var x = Process.Start(new ProcessStartInfo("Xvfb", ["-displayfd", "1", "-screen", "0", "1280x900x24", "-nolisten", "tcp"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        _started.Add(x);
        x.ErrorDataReceived += (_, _) => { };
        x.BeginErrorReadLine();
        return _display = ":" + x.StandardOutput.ReadLine();
    }

    private async Task<(int Code, string Output)> RunAsync(bool display, params string[] args)
    {
        var output = new StringBuilder();
        var p = Start(display, output, args);
        await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(120)).Token);
        p.WaitForExit();
        return (p.ExitCode, output.ToString());
    }

    private static async Task Until(Func<bool> done, int timeoutMs = 60000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!done())
        {
            if (Environment.TickCount64 > end) throw new TimeoutException("the program did not get there in time");
            await Task.Delay(100);
        }
    }

    private static string ProgramLauncher()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Garvora.sln"))) repo = Path.GetDirectoryName(repo)!;
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        return Path.Combine(repo, "Garvora.Phone/bin", config, "net10.0/garvora-phone");
    }

    private bool Logged(string text) => Directory.Exists(Path.Combine(Data, "logs")) && Log.Contains(text);

    [Fact] // A3
    public async Task Version_prints_the_version_and_exits()
    {
        var (code, output) = await RunAsync(false, "--version");
        Assert.Equal(0, code);
        Assert.Equal(Program.Version, output.Trim());
    }

    [Fact] // A1, A9, Q7: the window opens, the log tells version and install channel, autostart is on by default
    public async Task Start_claims_the_instance_logs_and_turns_autostart_on()
    {
        var autostart = Path.Combine(_home, ".config/autostart/garvora-phone.desktop");
        Start(true, new StringBuilder());
        await Until(() => File.Exists(Path.Combine(Data, "run/phone.sock")) && Logged("start: секреты") && File.Exists(autostart));
        Assert.Contains($"start: v{Program.Version} linux channel=unpacked lang=de autostart=False", Log);
        Assert.DoesNotContain("[Error]", Log);
        Assert.Contains($"Exec={Launcher} --autostart\n", File.ReadAllText(autostart));
    }

    [Theory] // A1: a crash report left from the last run goes to the cloud on start only with the user's consent
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_pending_crash_report_is_sent_only_with_consent(bool consent)
    {
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(Data, "telemetry"));
        File.WriteAllText(Path.Combine(Data, "phone-prefs.json"), $$"""{"anonymousErrorReports":{{(consent ? "true" : "false")}}}""");
        var pending = Path.Combine(Data, "telemetry", $"20250101000000000-{id}.json");
        File.WriteAllText(pending, $$"""{"id":"{{id}}","app":"phone","source":"unhandled","message":"boom"}""");
        Start(true, new StringBuilder());
        await Until(() => !File.Exists(pending));
        var received = await Cloud.Http.GetStringAsync(Cloud.Root + "/_stub/telemetry");
        Assert.Equal(consent, received.Contains(id));
    }

    [Fact] // A2, Q4
    public async Task A_second_launch_hands_its_link_to_the_first()
    {
        var first = new StringBuilder();
        Start(true, first);
        await Until(() => File.Exists(Path.Combine(Data, "run/phone.sock")));
        var (code, output) = await RunAsync(false, "tel:+4930123456");
        Assert.Equal(0, code);
        Assert.Contains("передано первому экземпляру", output);
        await Until(() => { lock (first) return first.ToString().Contains("второй запуск: ссылок 1"); });
    }

    [Fact] // A2: the slot is held but nobody answers on the socket
    public async Task A_second_launch_while_the_first_does_not_answer_exits_with_1()
    {
        Directory.CreateDirectory(Path.Combine(Data, "run"));
        using var held = new FileStream(Path.Combine(Data, "run/phone.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var (code, output) = await RunAsync(false, "tel:+4930123456");
        Assert.Equal(1, code);
        Assert.Contains("первый экземпляр не ответил", output);
    }

    [Fact] // A4
    public async Task Register_protocol_makes_the_program_the_tel_and_phone_handler()
    {
        await RunAsync(true, "--register-protocol", "--smoke", Path.Combine(_home, "smoke"));
        var entry = File.ReadAllText(Path.Combine(_home, ".local/share/applications/garvora-phone.desktop"));
        Assert.Contains($"Exec={Launcher} %U", entry);
        Assert.Contains("x-scheme-handler/tel;", entry);
        Assert.Contains("x-scheme-handler/phone;", entry);
        var mime = File.ReadAllText(Path.Combine(_home, ".config/mimeapps.list"));
        Assert.Contains("x-scheme-handler/tel=garvora-phone.desktop", mime);
        Assert.Contains("x-scheme-handler/phone=garvora-phone.desktop", mime);
    }

    [Theory] // A5: a code after --lang wins; none (at the end, or another flag after it) leaves the system's
    [InlineData("ru", "--smoke", "{0}", "--lang", "ru")]
    [InlineData("de", "--smoke", "{0}", "--lang")]
    [InlineData("de", "--lang", "--smoke", "{0}")]
    public async Task Lang_sets_the_interface_language(string shown, params string[] args)
    {
        await RunAsync(true, [.. args.Select(a => string.Format(a, Path.Combine(_home, "smoke")))]);
        Assert.Contains($" lang={shown} ", Log);
    }

    [AvaloniaFact] // A8: signed in with its place (an earlier start), a launch at login puts no window on the display
    public async Task An_autostart_launch_starts_hidden_in_the_tray()
    {
        using var first = await PlacesTests.AtHomeAsync(new Garvora.Tests.Phone.Phone(Path.Combine(_home, "data")));
        first.Window.Exit();
        first.Host.Dispose();
        Start(true, new StringBuilder(), "--autostart");
        await Until(() => Logged("автозапуск — окно в трее"));
        await Task.Delay(2000); // the desktop lifetime shows its main window as its loop starts, right after that line
        Assert.Contains("autostart=True", Log);
        Assert.Contains("IsUnMapped", Xwininfo(PhoneWindow.AppTitle));
    }

    /// <summary>What xwininfo (x11-utils) tells of the window with this title on the test's display.</summary>
    private string Xwininfo(string title)
    {
        using var p = Process.Start(new ProcessStartInfo("xwininfo", ["-display", Display(), "-name", title]) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Theory] // A10: without the Chromium runtime the CEF check fails (4) and says why; --smoke-no-cef skips it (0)
    [InlineData(false, 4, "Chromium runtime not found")]
    [InlineData(true, 0, "--smoke-no-cef")]
    public async Task Smoke_writes_the_window_and_a_report(bool noCef, int exit, string cefError)
    {
        var dir = Path.Combine(_home, "smoke");
        var (code, _) = await RunAsync(true, noCef ? ["--smoke", dir, "--smoke-no-cef"] : ["--smoke", dir]);
        Assert.Equal(exit, code);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(Path.Combine(dir, "window.png"))[..4]);
        var report = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "report.json")))!;
        Assert.Equal("Garvora Phone", (string?)report["geometry"]!["title"]);
        // The window takes its height from the work area of the display's one screen (which Xvfb does not name primary): 90% of 900.
        Assert.Equal(810, (double)report["geometry"]!["height"]!);
        Assert.False((bool)report["cef"]!["ok"]!);
        Assert.Contains(cefError, (string?)report["cef"]!["error"]);
    }

    public void Dispose()
    {
        // The programs first, their display last.
        foreach (var p in Enumerable.Reverse(_started))
        {
            try { p.Kill(true); p.WaitForExit(); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        try { Directory.Delete(_home, true); } catch (IOException) { }
    }
}
