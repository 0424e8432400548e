/*
 * Connects PulseAudio's simple API to an RTP audio consumer. Start writes the stream properties
 * into the environment and then launches one capture thread and one playback thread. The capture
 * thread reads 10 ms blocks and hands each one to the capture callback. The playback thread asks
 * the playout callback to fill a zeroed block and writes it out. Both loops poll the shared
 * _running flag: Stop clears it and then waits for the threads, and errors are reported to OnError
 * as short codes.
 */
using System.Runtime.InteropServices;

using Garvora.Voip.Rtp;

namespace Garvora.Voip.Linux.Audio;

/// <summary>
/// PulseAudio (pa_simple) som ljudport till RTP-sidan. En capture- och en playback-trad
/// pa 48 kHz mono S16LE, 10 ms per block. Ekoslackning begars med <c>PULSE_PROP</c>-variabler.
/// </summary>
public sealed class PulseRtpAudioPort : IRtpAudioPort
{
    public const int Rate = 48000;
    /// <summary>
    /// 480 samples is 10 ms at 48000 Hz; the byte buffers are Chunk * 2 because S16 uses two bytes
    /// per sample, giving 960 bytes.
    /// </summary>
    const int Chunk = 480;

    readonly string _app;
    /// <summary>
    /// Sets the playback target buffer; the default of 40 gives 48000 * 2 * 40 / 1000 = 3840 bytes
    /// in PlayLoop.
    /// </summary>
    readonly int _playbackMs;
    readonly Lock _lock = new();
    Thread? _cap, _play;
    /// <summary>
    /// Volatile so the loops see the value Stop writes without taking _lock.
    /// </summary>
    volatile bool _running;

    public PulseRtpAudioPort(string app = "Garvora Phone", int playbackMs = 40)
    {
        _app = app;
        _playbackMs = playbackMs;
    }

    public int SampleRate => Rate;

    public Action<string>? OnError { get; set; }

    public static bool Available => Native.Available;

    /// <summary>Propertyer som satts pa alla Pulse-strommar.</summary>
    public static IReadOnlyDictionary<string, string> StreamProps { get; } = new Dictionary<string, string>
    {
        ["media.role"] = "phone",
        ["filter.want"] = "echo-cancel",
    };

    /// <summary>Satter de <c>PULSE_PROP_</c>-variabler som inte redan ar satta.</summary>
    internal static void ApplyProps(Func<string, string?> get, Action<string, string> set)
    {
        // Only missing variables are written, so a PULSE_PROP_ value already in the environment
        // takes priority over the default.
        foreach ((string n, string v) in StreamProps)
            if (get("PULSE_PROP_" + n) is null) set("PULSE_PROP_" + n, v);
    }

    public void Start(Action<short[]> capture, Action<short[]> playout)
    {
        lock (_lock)
        {
            // A second Start while running is ignored, and the callbacks passed to it are never
            // used.
            if (_running) return;
            if (!Available) { OnError?.Invoke("device"); return; }
            // Must run before either thread opens a stream, so that both streams carry the
            // properties. libpulse reads the native environment, which
            // Environment.SetEnvironmentVariable leaves alone on Linux, so it is set there too.
            ApplyProps(Environment.GetEnvironmentVariable, (n, v) => { Environment.SetEnvironmentVariable(n, v); Native.setenv(n, v, 1); });
            _running = true;
            _cap = new Thread(() => CaptureLoop(capture)) { IsBackground = true, Name = "rtp-pulse-capture", Priority = ThreadPriority.Highest };
            _play = new Thread(() => PlayLoop(playout)) { IsBackground = true, Name = "rtp-pulse-playback", Priority = ThreadPriority.Highest };
            _cap.Start();
            _play.Start();
        }
    }

    public void Stop()
    {
        Thread? cap, play;
        lock (_lock)
        {
            _running = false;
            cap = _cap;
            play = _play;
            _cap = _play = null;
        }
        // Joining happens outside the lock, each join waits at most one second, and a loop only
        // sees the cleared flag once its current blocking read or write returns.
        cap?.Join(1000);
        play?.Join(1000);
    }

    void CaptureLoop(Action<short[]> capture)
    {
        var s = Native.Open(_app, "Звонок — микрофон", true, Chunk * 2, out var error);
        // ErrAccess is reported as "mic" so a denied microphone can be told apart from other open
        // failures, which are reported as "record".
        if (s == IntPtr.Zero) { OnError?.Invoke(error == Native.ErrAccess ? "mic" : "record"); return; }
        var buf = new byte[Chunk * 2];
        try
        {
            while (_running)
            {
                if (Native.pa_simple_read(s, buf, (nuint)buf.Length, out _) != 0) { OnError?.Invoke("record"); return; }
                // A new array is created for each block, so capture receives a buffer this loop
                // never writes to again.
                var frame = new short[Chunk];
                // Copies 960 bytes into 480 shorts in host byte order.
                Buffer.BlockCopy(buf, 0, frame, 0, buf.Length);
                capture(frame);
            }
        }
        finally { Native.pa_simple_free(s); }
    }

    void PlayLoop(Action<short[]> playout)
    {
        var s = Native.Open(_app, "Звонок — собеседник", false, Rate * 2 * _playbackMs / 1000, out _);
        if (s == IntPtr.Zero) { OnError?.Invoke("playback"); return; }
        var frame = new short[Chunk];
        var buf = new byte[Chunk * 2];
        try
        {
            while (_running)
            {
                // Clearing first means a callback that fills only part of the frame, or none of
                // it, leaves silence in the rest.
                Array.Clear(frame);
                playout(frame);
                Buffer.BlockCopy(frame, 0, buf, 0, buf.Length);
                if (Native.pa_simple_write(s, buf, (nuint)buf.Length, out _) != 0) { OnError?.Invoke("playback"); return; }
            }
        }
        finally { Native.pa_simple_free(s); }
    }

    /// <summary>P/Invoke mot libpulse-simple: <c>pa_sample_spec</c> och <c>pa_buffer_attr</c>
    /// (<c>MaxLength,TLength,Prebuf,Minreq,Fragsize</c>); <c>uint.MaxValue</c> later servern valja.</summary>
    internal static class Native
    {
        const string Lib = "libpulse-simple.so.0";
        /// <summary>Skiljer nekad mikrofon fran ovriga fel vid oppning.</summary>
        public const int ErrAccess = 1;
        const int StreamPlayback = 1, StreamRecord = 2, SampleS16Le = 3;

        static bool? _loaded;

        /// <summary>Om libpulse-simple gar att ladda; resultatet cachas.</summary>
        public static bool Available => _loaded ??= NativeLibrary.TryLoad(Lib, typeof(Native).Assembly, null, out _);

        [DllImport(Lib)] static extern IntPtr pa_simple_new(string? server, string name, int dir, string? dev, string streamName, ref SampleSpec ss, IntPtr map, ref BufferAttr attr, out int error);
        [DllImport(Lib)] public static extern int pa_simple_write(IntPtr s, byte[] data, nuint bytes, out int error);
        [DllImport(Lib)] public static extern int pa_simple_read(IntPtr s, byte[] data, nuint bytes, out int error);
        [DllImport(Lib)] public static extern void pa_simple_free(IntPtr s);
        [DllImport("libc.so.6")] public static extern int setenv(string name, string value, int overwrite);

        /// <summary>Under snap utan <c>PULSE_SERVER</c> pekas servern ut som Pulse-socketen
        /// bredvid <c>XDG_RUNTIME_DIR</c>; annars <c>null</c> (standardservern).</summary>
        public static string? Server(Func<string, string?>? env = null)
        {
            env ??= Environment.GetEnvironmentVariable;
            // An explicit PULSE_SERVER is left to libpulse, so null is returned.
            if ((env("PULSE_SERVER") ?? "").Length > 0) return null; // en uttrycklig server galler redan
            if ((env("SNAP_NAME") ?? "").Length == 0 || (env("XDG_RUNTIME_DIR") ?? "").Length == 0) return null;
            // For example, XDG_RUNTIME_DIR "/run/user/1000/snap.app/" is trimmed to
            // "/run/user/1000/snap.app", its parent is "/run/user/1000", and the result is
            // "unix:/run/user/1000/pulse/native".
            var parent = Path.GetDirectoryName(env("XDG_RUNTIME_DIR")!.TrimEnd('/'));
            return parent is null ? null : "unix:" + Path.Combine(parent, "pulse", "native");
        }

        public static IntPtr Open(string app, string stream, bool record, int bytes, out int error)
        {
            var ss = new SampleSpec { Format = SampleS16Le, Rate = 48000, Channels = 1 };
            // Recording sets only FragSize, to one 960-byte block, and lets the server choose the
            // rest. Playback sets TLength from playbackMs, and sets prebuf and minreq to 960
            // bytes, which is one 10 ms block.
            var ba = record
                ? new BufferAttr { MaxLength = uint.MaxValue, TLength = uint.MaxValue, PreBuf = uint.MaxValue, MinReq = uint.MaxValue, FragSize = (uint)bytes }
                : new BufferAttr { MaxLength = uint.MaxValue, TLength = (uint)bytes, PreBuf = 960, MinReq = 960, FragSize = uint.MaxValue };
            return pa_simple_new(Server(null), app, record ? StreamRecord : StreamPlayback, null, stream, ref ss, IntPtr.Zero, ref ba, out error);
        }

        /// <summary>
        /// The field order and types follow the C pa_sample_spec layout of an int format, a 32-bit
        /// rate and an 8-bit channel count, which the ref marshalling passes as a sequential
        /// struct.
        /// </summary>
        struct SampleSpec { public int Format; public uint Rate; public byte Channels; }
        struct BufferAttr { public uint MaxLength, TLength, PreBuf, MinReq, FragSize; }
    }
}
