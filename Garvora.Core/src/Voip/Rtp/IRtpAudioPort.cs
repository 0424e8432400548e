namespace Garvora.Voip.Rtp;

/// <summary>
/// The sound device seen from the RTP stack: 10 ms blocks of mono 16-bit samples are read from
/// the microphone through <c>capture</c> and asked for the speaker through <c>playout</c>.
/// </summary>
public interface IRtpAudioPort
{
    /// <summary>Samples per second of every block in both directions.</summary>
    int SampleRate { get; }

    /// <summary>Called with the direction ("capture" or "playback") when the device fails.</summary>
    Action<string>? OnError { get; set; }

    /// <summary>
    /// Starts both directions: <paramref name="capture"/> receives each recorded block,
    /// <paramref name="playout"/> fills each block that is to be played.
    /// </summary>
    void Start(Action<short[]> capture, Action<short[]> playout);

    void Stop();
}
