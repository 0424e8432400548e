/*
 * Plays a media stream by copying it to a temporary file and starting LinuxAudioPlayback on it,
 * reporting end or failure to Playback. State changes go through the dispatch delegate while the
 * copy runs on a worker task; a cancellation token per Play lets a later Play or Stop discard a
 * copy that finishes afterwards, and Drop stops the player and deletes its file.
 */
namespace Garvora.Phone.Platform;

using System;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Support;
using System.IO;
using Garvora.Phone.Calls;

/// <summary>Media output through the system player: the stream is written to a
/// temporary file that <see cref="LinuxAudioPlayback"/> plays.</summary>
public sealed class PaMediaPlayerOutput : IPaMediaOutput, IDisposable
{
    private readonly Action<Action> _dispatch;

    private LinuxAudioPlayback? _player;

    private string? _file;

    private CancellationTokenSource? _cts;

    public PaMediaPlayerOutput(Action<Action> dispatch)
    {
        this._dispatch = dispatch;
    }

    public PaPlayback? Playback { get; set; }

    public void Play(Stream source, string mime)
    {
        this._dispatch(() =>
        {
            // A new Play first tears down the current playback and cancels any copy still in
            // progress.
            this.Drop();
            var cts = this._cts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                // A fresh GUID name with CreateNew avoids clashing with existing files; the
                // extension comes from the mime type.
                var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + PaMediaPlayerOutput.Ext(mime));
                try
                {
                    await using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
                    await source.CopyToAsync(stream).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed copy removes the partial file and reports only the exception type
                    // name.
                    PaMediaPlayerOutput.TryDelete(file);
                    this._dispatch(() => this.Playback?.OnOutputFailed(ex.GetType().Name));
                    return;
                }

                this._dispatch(() =>
                {
                    // Stop or a newer Play cancelled this token during the copy, so the file is no
                    // longer wanted.
                    if (cts.IsCancellationRequested)
                    {
                        PaMediaPlayerOutput.TryDelete(file);
                        return;
                    }

                    // Recorded before starting so Drop deletes the file even when no player could
                    // be launched.
                    this._file = file;
                    var started = LinuxAudioPlayback.Start(file, volume: 1, role: "event");
                    if (started is null)
                    {
                        this.Playback?.OnOutputFailed("no-player");
                        return;
                    }

                    // Player events pass through dispatch before reaching Playback.
                    started.Ended += () => this._dispatch(() => this.Playback?.OnOutputEnded());
                    started.Failed += why => this._dispatch(() => this.Playback?.OnOutputFailed(why));
                    this._player = started;
                });
            });
        });
    }

    public void Pause() => this._dispatch(() => this._player?.Pause());

    public void Resume() => this._dispatch(() => this._player?.Resume());

    public void Stop() => this._dispatch(this.Drop);

    private void Drop()
    {
        this._cts?.Cancel();
        this._cts = null;
        this._player?.Dispose();
        this._player = null;
        var file = this._file;
        if (file is not null)
        {
            PaMediaPlayerOutput.TryDelete(file);
        }

        this._file = null;
    }

    /// <summary>
    /// Unlisted mime types fall back to .wav, so audio/aac is written as .wav, which also keeps
    /// aplay as a candidate player.
    /// </summary>
    private static string Ext(string mime) => mime switch
    {
        "audio/wav" or "audio/x-wav" or "audio/wave" => ".wav",
        "audio/ogg" or "audio/opus" => ".ogg",
        "audio/mp3" or "audio/mpeg" => ".mp3",
        "audio/flac" => ".flac",
        _ => ".wav",
    };

    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void Dispose() => this.Stop();
}
