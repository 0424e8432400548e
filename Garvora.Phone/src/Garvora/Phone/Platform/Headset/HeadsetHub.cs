using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Calls;

namespace Garvora.Phone.Platform.Headset;

/// <summary>A button press the hub understands.</summary>
public enum HeadsetKey { PlayPause, Phone, Pickup, Hangup, MicMute }

/// <summary>What a press does to the calls.</summary>
public sealed record HeadsetAction(string Kind, string CallId, bool On = false)
{
    public const string Answer = "answer", Hangup = "hangup", Mute = "mute";
}

/// <summary>
/// The rules of headset and media keys. A ringing incoming call is answered by the play/pause, phone
/// or pick-up key. Without one, the phone or hang-up key ends the call being talked on (play/pause
/// from the keyboard never ends a call), and mic-mute flips its mute.
/// Headset keys count with <c>HeadsetButtons</c> on; the window's media key with <c>MediaKeyAnswer</c> on.
/// </summary>
public static class HeadsetLogic
{
    public static HeadsetAction? Decide(HeadsetKey key, bool fromHeadset, IReadOnlyList<PhoneCallView> calls, bool headsetButtons, bool mediaKeyAnswer)
    {
        if (fromHeadset ? !headsetButtons : !mediaKeyAnswer) return null;
        var ringing = calls.FirstOrDefault(c => c.IsRinging);
        var talking = calls.FirstOrDefault(c => c.IsTalking && c.State != Garvora.Voip.VoipCallState.LocalHold)
            ?? calls.FirstOrDefault(c => c.IsTalking);
        if (ringing is not null && key is HeadsetKey.PlayPause or HeadsetKey.Phone or HeadsetKey.Pickup)
            return new HeadsetAction(HeadsetAction.Answer, ringing.Id);
        if (talking is null) return null;
        return key switch
        {
            HeadsetKey.Phone or HeadsetKey.Hangup when fromHeadset => new HeadsetAction(HeadsetAction.Hangup, talking.Id),
            HeadsetKey.MicMute when fromHeadset => new HeadsetAction(HeadsetAction.Mute, talking.Id, !talking.Muted),
            _ => null,
        };
    }

    /// <summary>The key of a Linux input event code, or null.</summary>
    public static HeadsetKey? OfEvdev(ushort code) => code switch
    {
        164 => HeadsetKey.PlayPause,   // KEY_PLAYPAUSE
        200 => HeadsetKey.PlayPause,   // KEY_PLAYCD
        169 => HeadsetKey.Phone,       // KEY_PHONE
        0x1bc => HeadsetKey.Pickup,    // KEY_PICKUP_PHONE
        0x1bd => HeadsetKey.Hangup,    // KEY_HANGUP_PHONE
        248 => HeadsetKey.MicMute,     // KEY_MICMUTE
        _ => null,
    };

    /// <summary>Whether an input device's name reads like a headset or a speakerphone.</summary>
    public static bool LooksLikeHeadset(string name) =>
        new[] { "headset", "headphone", "earbud", "speakerphone", "jabra", "plantronics", "poly ", "sennheiser", "epos", "yealink", "avrcp", "hands-free", "handsfree" }
            .Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Call control from headset buttons and the keyboard's play/pause key. Headset buttons are read
/// from the Linux input devices of connected headsets (<c>/dev/input/event*</c>; the user needs
/// read access, usually the <c>input</c> group; without it the hub logs once and only the window's
/// key works). The keyboard key counts while the phone window has focus. Answering goes through
/// the window's answer callback (it also closes the incoming popup); hanging up and muting go to
/// the engine.
/// </summary>
public sealed class HeadsetHub : IDisposable
{
    private readonly PhoneHost _host;
    private readonly Window _window;
    private readonly Action<string> _answer;
    private readonly ICoreLog _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly Dictionary<string, Task> _readers = [];
    private DispatcherTimer? _rescan;
    private bool _deniedLogged;

    /// <summary>The running hub, for settings to tell it the prefs changed.</summary>
    public static HeadsetHub? Current { get; private set; }

    public HeadsetHub(PhoneHost host, Window window, Action<string> answer, ICoreLog log)
    {
        _host = host;
        _window = window;
        _answer = answer;
        _log = log;
    }

    public void Start()
    {
        Current = this;
        _window.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        PrefsChanged();
        // Headsets come and go: look for new ones every 10 seconds.
        _rescan = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _rescan.Tick += (_, _) => Scan();
        _rescan.Start();
    }

    /// <summary>The headset or media-key setting changed.</summary>
    public void PrefsChanged()
    {
        if (_host.Prefs.HeadsetButtons) Scan();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.MediaPlayPause or Key.Play && Press(HeadsetKey.PlayPause, false)) e.Handled = true;
    }

    private bool Press(HeadsetKey key, bool fromHeadset)
    {
        if (_host.Engine is not { } engine) return false;
        var action = HeadsetLogic.Decide(key, fromHeadset, engine.Calls, _host.Prefs.HeadsetButtons, _host.Prefs.MediaKeyAnswer);
        if (action is null) return false;
        _log.Info("headset", $"{key} → {action.Kind}");
        switch (action.Kind)
        {
            case HeadsetAction.Answer: _answer(action.CallId); break;
            case HeadsetAction.Hangup: engine.Hangup(action.CallId); break;
            case HeadsetAction.Mute: engine.Mute(action.CallId, action.On); break;
        }
        return true;
    }

    private void Scan()
    {
        if (_cts.IsCancellationRequested || !_host.Prefs.HeadsetButtons) return;
        const string sys = "/sys/class/input";
        if (!Directory.Exists(sys)) return;
        foreach (var dir in Directory.EnumerateDirectories(sys, "event*"))
        {
            var ev = Path.GetFileName(dir);
            var dev = "/dev/input/" + ev;
            lock (_readers) if (_readers.ContainsKey(dev)) continue;
            string name;
            try { name = File.ReadAllText(Path.Combine(dir, "device", "name")).Trim(); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            if (!HeadsetLogic.LooksLikeHeadset(name)) continue;
            FileStream stream;
            try { stream = new FileStream(dev, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, false); }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                if (!_deniedLogged) _log.Info("headset", $"no access to {dev} ({name}); add the user to the 'input' group for headset buttons");
                _deniedLogged = true;
                continue;
            }
            _log.Info("headset", $"listening to {name} ({dev})");
            lock (_readers) _readers[dev] = Task.Run(() => Read(dev, stream, _cts.Token));
        }
    }

    /// <summary>Reads <c>struct input_event</c> records (24 bytes on 64-bit: time, type, code, value) until the device goes away.</summary>
    private void Read(string dev, FileStream stream, CancellationToken ct)
    {
        var buf = new byte[24];
        using var reg = ct.Register(stream.Dispose);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var got = 0;
                while (got < buf.Length)
                {
                    var n = stream.Read(buf, got, buf.Length - got);
                    if (n == 0) return;
                    got += n;
                }
                var type = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(16));
                var code = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(18));
                var value = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(20));
                // EV_KEY, pressed (not released or repeated).
                if (type != 1 || value != 1 || HeadsetLogic.OfEvdev(code) is not { } key) continue;
                Dispatcher.UIThread.Post(() => Press(key, true));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        finally
        {
            stream.Dispose();
            lock (_readers) _readers.Remove(dev);
        }
    }

    public void Dispose()
    {
        if (Current == this) Current = null;
        _rescan?.Stop();
        _window.RemoveHandler(InputElement.KeyDownEvent, OnKey);
        _cts.Cancel();
    }
}
