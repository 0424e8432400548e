using System;
using Avalonia.Threading;
using Garvora.Phone.Platform;

namespace Garvora.Phone.Ui;

/// <summary>A media length that may not be known yet.</summary>
public readonly record struct MediaDuration(TimeSpan? Length)
{
    public bool HasTimeSpan => Length is not null;

    public TimeSpan TimeSpan => Length ?? TimeSpan.Zero;
}

/// <summary>
/// Plays a call recording from its address through GStreamer (<see cref="GstPlayer"/>), with the
/// player calls the call card uses: open, play, pause, stop, close, the position (seekable) and the
/// length, and the opened, failed and ended events, raised on the UI thread.
/// </summary>
public sealed class MediaPlayer
{
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private GstPlayer? _gst;
    private bool _opened;
    private TimeSpan? _seek;

    public MediaPlayer() => _poll.Tick += (_, _) => Poll();

    public event EventHandler? MediaOpened;
    public event EventHandler? MediaFailed;
    public event EventHandler? MediaEnded;

    /// <summary>The recording's length once the stream is open.</summary>
    public MediaDuration NaturalDuration => new(_gst?.Duration);

    /// <summary>Where playback is; a move before the stream is open is kept until it is.</summary>
    public TimeSpan Position
    {
        get => _seek ?? _gst?.Position ?? TimeSpan.Zero;
        set
        {
            if (_gst is null) return;
            if (_opened) _gst.Seek(value);
            else _seek = value;
        }
    }

    /// <summary>Starts reading the stream paused; without GStreamer (or with a bad address) it fails at once.</summary>
    public void Open(Uri source)
    {
        Close();
        _gst = GstPlayer.TryCreate(source, 1);
        if (_gst is null)
        {
            Dispatcher.UIThread.Post(() => MediaFailed?.Invoke(this, EventArgs.Empty));
            return;
        }
        _poll.Start();
    }

    public void Play() => _gst?.Play();

    public void Pause() => _gst?.Pause();

    /// <summary>Stops at the start.</summary>
    public void Stop()
    {
        if (_gst is null) return;
        _gst.Pause();
        Position = TimeSpan.Zero;
    }

    public void Close()
    {
        _poll.Stop();
        _gst?.Dispose();
        _gst = null;
        _opened = false;
        _seek = null;
    }

    /// <summary>Reads the pipeline's bus: the first settle opens the stream (and applies a kept move), then its end or error.</summary>
    private void Poll()
    {
        if (_gst is not { } gst) return;
        var e = gst.Poll();
        if (e.HasFlag(GstEvent.Failed))
        {
            Close();
            MediaFailed?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (e.HasFlag(GstEvent.AsyncDone) && !_opened)
        {
            _opened = true;
            if (_seek is { } at) gst.Seek(at);
            _seek = null;
            MediaOpened?.Invoke(this, EventArgs.Empty);
        }
        if (e.HasFlag(GstEvent.Ended)) MediaEnded?.Invoke(this, EventArgs.Empty);
    }
}
