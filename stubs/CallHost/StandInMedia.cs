// Stands in for the embedded Chromium (CEF) media runtime's audio side: device list and choice, relay and microphone probes.
using System.Diagnostics;
using Garvora.Voip.Rtc;

namespace Garvora.Stubs.CallHost;

/// <summary>
/// Lists the PulseAudio/PipeWire sources and sinks (through <c>pactl</c>) as the call devices and
/// remembers the choice; it has no relay or microphone path of its own, so those probes report
/// that honestly instead of a figure.
/// </summary>
public sealed class StandInMedia : RtcMediaFactory
{
    private const string NoRuntime = "no media runtime";

    public override Task Ready => Task.CompletedTask;

    /// <summary>The devices chosen last (null: system default).</summary>
    public (string? Input, string? Output) Selected { get; private set; }

    public override async Task<IReadOnlyList<AudioDevice>> DevicesAsync()
    {
        var list = new List<AudioDevice>();
        foreach (var (what, kind) in new[] { ("sources", "input"), ("sinks", "output") })
            foreach (var line in (await PactlAsync("list", "short", what)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var cols = line.Split('\t');
                // Monitors of sinks are not microphones.
                if (cols.Length < 2 || cols[1].EndsWith(".monitor", StringComparison.Ordinal)) continue;
                list.Add(new AudioDevice(cols[1], cols[1], kind));
            }
        return list;
    }

    public override Task SelectDevicesAsync(string? input, string? output)
    {
        Selected = (input, output);
        return Task.CompletedTask;
    }

    public override Task<(int Count, bool Started, string? Final)> ProbeRelayAsync(IReadOnlyList<IceServer> servers, int waitMs) =>
        Task.FromResult((0, false, (string?)NoRuntime));

    public override Task<RelayMediaProbe> ProbeRelayMediaAsync(IReadOnlyList<IceServer> servers, int budgetMs, int packets, int intervalMs) =>
        Task.FromResult(new RelayMediaProbe(0, 0, null, NoRuntime));

    public override Task<(bool Ok, double Peak, int Frames, string? Error)> MicLevelAsync(int ms) =>
        Task.FromResult((false, 0.0, 0, (string?)NoRuntime));

    /// <summary>pactl's output, or empty when it is missing or fails.</summary>
    private static async Task<string> PactlAsync(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("pactl") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var text = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode == 0 ? text : "";
        }
        catch (System.ComponentModel.Win32Exception) { return ""; }
    }
}
