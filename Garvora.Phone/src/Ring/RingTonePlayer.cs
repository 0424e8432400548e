/*
 * Plays one ringtone at a time for several ringing calls, kept in a list where the most recently
 * started call sounds. Start, Stop, Retain and StopAll edit that list under one lock and then call
 * PlayTopLocked, which stops the current player and starts the last entry, falling back to its
 * backup file. Player events loop the tone or switch to the backup, and a generation counter makes
 * events from replaced players do nothing.
 */
using Garvora.Core.Support;
using Garvora.Phone.Platform;

namespace Garvora.Phone.Ui.Ring;

internal sealed class RingTonePlayer
{
    public static RingTonePlayer Shared { get; } = new();

    private readonly object _lock = new();
    /// <summary>
    /// The last entry is the one that sounds, and each call id appears at most once because Start
    /// removes it before appending.
    /// </summary>
    private readonly List<(string CallId, string Path, string? Backup, double Volume)> _ringing = [];
    private LinuxAudioPlayback? _player;
    private string? _playingCall;
    private string? _playingPath;
    /// <summary>
    /// Bumped on every start and stop, and captured by event handlers so they can tell whether
    /// their player is still the current one.
    /// </summary>
    private int _generation;
    private ICoreLog? _log;

    public string? PlayingCall
    {
        get { lock (_lock) return _playingCall; }
    }

    public string? PlayerName
    {
        get { lock (_lock) return _player?.Player; }
    }

    public bool Start(string callId, string? path, string? backup, double volume, ICoreLog? log)
    {
        _log = log;
        if (path is null || volume <= 0) return false;
        lock (_lock)
        {
            _ringing.RemoveAll(r => r.CallId == callId);
            // Re-adding moves the call to the top. A backup equal to the path is dropped so the
            // same file is not tried twice, and a volume of 1.7 becomes 1.
            _ringing.Add((callId, path, backup == path ? null : backup, Math.Clamp(volume, 0, 1)));
            PlayTopLocked();
            // False only when neither the file nor its backup could be started.
            return _playingCall == callId;
        }
    }

    public void Stop(string callId)
    {
        lock (_lock)
        {
            if (_ringing.RemoveAll(r => r.CallId == callId) == 0) return;
            // Stopping a call that is only queued leaves the current tone playing.
            if (_playingCall == callId) PlayTopLocked();
        }
    }

    public void Retain(IReadOnlySet<string> ringingIds)
    {
        lock (_lock)
        {
            foreach (var id in _ringing.Where(r => !ringingIds.Contains(r.CallId)).Select(r => r.CallId).ToList())
                _ringing.RemoveAll(r => r.CallId == id);
            if (_playingCall is not null && !ringingIds.Contains(_playingCall)) PlayTopLocked();
        }
    }

    public void StopAll()
    {
        lock (_lock)
        {
            _ringing.Clear();
            PlayTopLocked();
        }
    }

    private void PlayTopLocked()
    {
        StopPlayerLocked();
        if (_ringing.Count == 0) return;
        var top = _ringing[^1];
        if (!TryPlayLocked(top.CallId, top.Path, top.Volume) && top.Backup is { } backup)
            TryPlayLocked(top.CallId, backup, top.Volume);
    }

    private bool TryPlayLocked(string callId, string path, double volume)
    {
        if (!File.Exists(path)) return false;
        var p = LinuxAudioPlayback.Start(path, volume, _log, "ring");
        if (p is null) return false;
        var gen = ++_generation;
        // On a normal end the same file is started again, so the tone loops until the call leaves
        // the list. If that restart fails, the call is marked as not playing.
        p.Ended += () =>
        {
            lock (_lock)
            {
                if (gen != _generation || _playingCall != callId) return;
                _player?.Dispose();
                _player = null;
                if (!TryPlayLocked(callId, path, volume)) _playingCall = null;
            }
        };
        p.Failed += why =>
        {
            _log?.Warn("ring", "звонок прервался (" + Path.GetFileName(path) + "): " + why);
            lock (_lock)
            {
                if (gen != _generation) return;
                StopPlayerLocked();
                var cur = _ringing.LastOrDefault(x => x.CallId == callId);
                // The backup is read from the list entry. A call removed in the meantime yields a
                // default entry with no backup, so nothing is retried.
                if (cur.Backup is { } backup && backup != path) TryPlayLocked(callId, backup, cur.Volume);
            }
        };
        _player = p;
        _playingCall = callId;
        _playingPath = path;
        return true;
    }

    private void StopPlayerLocked()
    {
        _generation++;
        var p = _player;
        _player = null;
        _playingCall = null;
        _playingPath = null;
        p?.Dispose();
    }

    public static string? SystemRing()
    {
        var roots = new[]
        {
            "/usr/share/sounds",
            Environment.GetEnvironmentVariable("SNAP") is { Length: > 0 } snap ? snap + "/usr/share/sounds" : null,
        };
        // Searches roots, then themes, then names, then extensions, and returns the first file
        // that exists, e.g. /usr/share/sounds/Yaru/stereo/phone-incoming-call.oga before any .ogg.
        // Returns null when none exists.
        foreach (var root in roots.OfType<string>())
            foreach (var theme in new[] { "Yaru", "freedesktop", "ubuntu" })
                foreach (var stem in new[] { "phone-incoming-call", "bell", "complete" })
                    foreach (var ext in new[] { ".oga", ".ogg", ".wav" })
                    {
                        var p = $"{root}/{theme}/stereo/{stem}{ext}";
                        if (File.Exists(p)) return p;
                    }
        return null;
    }
}
