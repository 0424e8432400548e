using System.Collections.Concurrent;
using Garvora.Tests.Platform;
using Garvora.Voip.Linux.Audio;

namespace Garvora.Tests.Hosts;

/// <summary>R6 against pulseaudio with a null sink (the default source is its monitor). These tests set
/// process-wide environment variables, so they run alone.</summary>
[Collection(HostSerial.Name)]
public class PulseHostTests
{
    [Fact] // R6
    public async Task Call_audio_goes_out_to_the_sink_and_comes_back_from_its_monitor()
    {
        int played = 0, heard = 0;
        string? error = null;
        var port = new PulseRtpAudioPort("Garvora Test") { OnError = e => error = e };

        port.Start(
            frame => { if (frame.Any(s => Math.Abs((int)s) > 1000)) Interlocked.Increment(ref heard); },
            frame =>
            {
                // A 1 kHz square wave.
                for (var i = 0; i < frame.Length; i++) frame[i] = (short)(i / 24 % 2 == 0 ? 8000 : -8000);
                Interlocked.Increment(ref played);
            });
        string streams;
        try
        {
            Assert.True(await Host.Until(() => heard > 0 || error is not null));
            streams = Host.Run("pactl", "list", "sink-inputs") + Host.Run("pactl", "list", "source-outputs");
        }
        finally { port.Stop(); }

        Assert.Null(error);
        Assert.True(played > 0 && heard > 0);
        // Both streams carry the phone role and ask for echo cancellation.
        Assert.Equal(2, streams.Split("media.role = \"phone\"").Length - 1);
        Assert.Equal(2, streams.Split("filter.want = \"echo-cancel\"").Length - 1);
    }

    [Fact]
    public async Task Without_a_pulse_server_both_streams_report_an_error()
    {
        // Under snap the port looks for the server beside XDG_RUNTIME_DIR, where none listens here.
        using var dir = new TempDir();
        string[] names = ["PULSE_SERVER", "SNAP_NAME", "XDG_RUNTIME_DIR"];
        var saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
        var errors = new ConcurrentQueue<string>();
        var port = new PulseRtpAudioPort { OnError = errors.Enqueue };
        try
        {
            Environment.SetEnvironmentVariable("PULSE_SERVER", null);
            Environment.SetEnvironmentVariable("SNAP_NAME", "garvora-phone");
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", dir["snap.garvora-phone"]);
            port.Start(_ => { }, _ => { });
            Assert.True(await Host.Until(() => errors.Count == 2));
        }
        finally
        {
            port.Stop();
            for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]);
        }
        Assert.Equal(["playback", "record"], errors.Order());
    }
}
