using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Board;

namespace Garvora.Phone.Calls;

/// <summary>Where the playback of a PBX recording stands.</summary>
public enum PaPlaybackState { Idle, Loading, Playing, Paused, Failed }

/// <summary>The sound output a PBX recording plays through (the platform's player).</summary>
public interface IPaMediaOutput
{
    /// <summary>Plays <paramref name="source"/> (of type <paramref name="mime"/>) from the start, stopping anything playing.</summary>
    void Play(Stream source, string mime);

    void Pause();

    void Resume();

    void Stop();
}

/// <summary>
/// The PBX's recordings over its direct channel: <c>media.fetch {file}</c> →
/// <c>{data: base64, mime}</c>. <see cref="Equipped"/> is whether this phone has the channel.
/// </summary>
public sealed class PaMedia(IPaChannel? channel)
{
    /// <summary>Files larger than this are refused (the channel is not meant for long recordings).</summary>
    public const int MaxBytes = 32 * 1024 * 1024;

    public bool Equipped => channel is not null;

    /// <summary>A playback of PBX files through <paramref name="output"/>.</summary>
    public PaPlayback CreatePlayback(IPaMediaOutput output) => new(this, output);

    /// <summary>The file's bytes and type; throws <see cref="IOException"/> when the PBX does not give it.</summary>
    public async Task<(byte[] Data, string Mime)> FetchAsync(string file, CancellationToken ct = default)
    {
        if (channel is null) throw new IOException("no pbx channel");
        var r = await channel.CallAsync("media.fetch", new JsonObject { ["file"] = file }).WaitAsync(ct).ConfigureAwait(false);
        if (!r.Ok) throw new IOException("pbx refused the file: " + (r.Code ?? "error"));
        if (r.Data.ValueKind != JsonValueKind.Object || !r.Data.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.String)
            throw new IOException("pbx gave no file");
        var text = d.GetString()!;
        if (text.Length / 4 * 3 > MaxBytes) throw new IOException("pbx file too large");
        var mime = r.Data.TryGetProperty("mime", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "audio/wav";
        return (Convert.FromBase64String(text), mime);
    }
}

/// <summary>
/// Playing one PBX recording at a time: load, play, pause, resume. The output reports its end and
/// its failures back (<see cref="OnOutputEnded"/>, <see cref="OnOutputFailed"/>). Changes are raised
/// with the new state; callers marshal them to their UI thread.
/// </summary>
public sealed class PaPlayback : IDisposable
{
    private readonly PaMedia _media;
    private readonly IPaMediaOutput _output;
    private CancellationTokenSource? _load;
    private string? _file;

    internal PaPlayback(PaMedia media, IPaMediaOutput output)
    {
        _media = media;
        _output = output;
    }

    public event Action<PaPlaybackState>? Changed;

    public PaPlaybackState State { get; private set; }

    /// <summary>Why the last playback failed (a code), null otherwise.</summary>
    public string? Error { get; private set; }

    /// <summary>The file being played or last played.</summary>
    public string? File => _file;

    /// <summary>Loads <paramref name="file"/> from the PBX and plays it from the start.</summary>
    public async Task PlayAsync(string file)
    {
        _load?.Cancel();
        var cts = _load = new CancellationTokenSource();
        _file = file;
        _output.Stop();
        Set(PaPlaybackState.Loading, null);
        try
        {
            var (data, mime) = await _media.FetchAsync(file, cts.Token).ConfigureAwait(false);
            if (cts.IsCancellationRequested) return;
            _output.Play(new MemoryStream(data, false), mime);
            Set(PaPlaybackState.Playing, null);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or FormatException)
        {
            if (!cts.IsCancellationRequested) Set(PaPlaybackState.Failed, e.Message);
        }
    }

    public void Pause()
    {
        if (State != PaPlaybackState.Playing) return;
        _output.Pause();
        Set(PaPlaybackState.Paused, null);
    }

    /// <summary>Resumes a paused playback; false when there is nothing to resume (then play again).</summary>
    public bool Resume()
    {
        if (State != PaPlaybackState.Paused) return false;
        _output.Resume();
        Set(PaPlaybackState.Playing, null);
        return true;
    }

    public void Stop()
    {
        _load?.Cancel();
        _output.Stop();
        if (State != PaPlaybackState.Idle) Set(PaPlaybackState.Idle, null);
    }

    /// <summary>The output played to the end.</summary>
    public void OnOutputEnded()
    {
        if (State is PaPlaybackState.Playing or PaPlaybackState.Paused) Set(PaPlaybackState.Idle, null);
    }

    /// <summary>The output could not play (no player, unreadable file…).</summary>
    public void OnOutputFailed(string why)
    {
        if (State != PaPlaybackState.Idle) Set(PaPlaybackState.Failed, why);
    }

    private void Set(PaPlaybackState s, string? error)
    {
        State = s;
        Error = error;
        Changed?.Invoke(s);
    }

    public void Dispose()
    {
        _load?.Cancel();
        _load?.Dispose();
        _load = null;
    }
}
