using Garvora.Phone.Platform;

namespace Garvora.Tests.Hosts;

/// <summary>Q17 against pulseaudio with a null sink (.ci/hosts; its PULSE_SERVER is process-wide, so these run alone).</summary>
[Collection(HostSerial.Name)]
public class PlaybackHostTests
{
    /// <summary>A WAV file of <paramref name="seconds"/> of a 440 Hz tone (16-bit mono, 8 kHz).</summary>
    static string Tone(int seconds)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("garvora-tone-").FullName, "tone.wav");
        var samples = 8000 * seconds;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples * 2);
        for (var i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000)));
        return path;
    }

    [Fact] // Q17: without PipeWire the sound server's own player plays the file, as a ring's event stream
    public async Task A_ring_plays_through_paplay_to_the_sound_server_until_stopped()
    {
        using var play = LinuxAudioPlayback.Start(Tone(5), 0.5, role: "ring")!;
        Assert.Equal("paplay", play.Player);
        Assert.True(await Host.Until(() => Host.Run("pactl", "list", "sink-inputs").Contains("media.role = \"event\"")));
        play.Stop();
        Assert.True(await Host.Until(() => !play.Running && !Host.Run("pactl", "list", "sink-inputs").Contains("media.role = \"event\"")));
    }
}
