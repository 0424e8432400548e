/*
 * Plays one URI through a GStreamer playbin pipeline by calling the native library directly.
 * Initialisation runs once, lazily, through Ready. TryCreate builds the pipeline paused and takes
 * its bus; Play, Pause and Seek change state or position, and Position and Duration convert
 * nanoseconds to TimeSpan. Poll drains end, error and seek-done messages from the bus, and Dispose
 * clears both handles so later calls do nothing or return null.
 */
namespace Garvora.Phone.Platform;

using System;
using System.Globalization;
using System.Runtime.InteropServices;

/// <summary>Плеер на GStreamer (<c>playbin</c>) через нативные вызовы
/// <c>libgstreamer-1.0.so.0</c>: старт, пауза, позиция/длительность, перемотка,
/// сообщения шины.</summary>
public sealed partial class GstPlayer : IDisposable
{
    private const string Lib = "libgstreamer-1.0.so.0";

    /// <summary><c>GST_FORMAT_TIME</c>.</summary>
    private const int FormatTime = 3;

    /// <summary><c>GST_STATE_NULL</c>.</summary>
    private const int StateNull = 1;

    /// <summary><c>GST_STATE_PAUSED</c>.</summary>
    private const int StatePaused = 3;

    /// <summary><c>GST_STATE_PLAYING</c>.</summary>
    private const int StatePlaying = 4;

    /// <summary><c>GST_MESSAGE_EOS</c>.</summary>
    private const int MsgEos = 1;

    /// <summary><c>GST_MESSAGE_ERROR</c>.</summary>
    private const int MsgError = 2;

    /// <summary><c>GST_MESSAGE_ASYNC_DONE</c> — завершение перемотки.</summary>
    private const int MsgAsyncDone = 0x200000;

    /// <summary><c>GST_SEEK_FLAG_FLUSH</c>.</summary>
    private const int SeekFlush = 1;

    /// <summary><c>GST_SEEK_FLAG_KEY_UNIT</c>.</summary>
    private const int SeekKeyUnit = 4;

    /// <summary>
    /// Pipeline element from gst_parse_launch; it is zero once disposed, and every member checks it
    /// before calling into GStreamer.
    /// </summary>
    private IntPtr _pipe;

    private IntPtr _bus;

    [LibraryImport(GstPlayer.Lib)]
    static private partial int gst_element_set_state(IntPtr element, int state);

    [LibraryImport(GstPlayer.Lib)]
    static private partial IntPtr gst_element_get_bus(IntPtr element);

    [LibraryImport(GstPlayer.Lib)]
    static private partial IntPtr gst_bus_pop_filtered(IntPtr bus, int types);

    [LibraryImport(GstPlayer.Lib)]
    static private partial void gst_mini_object_unref(IntPtr obj);

    [LibraryImport(GstPlayer.Lib)]
    static private partial void gst_object_unref(IntPtr obj);

    [LibraryImport("libglib-2.0.so.0")]
    static private partial void g_error_free(IntPtr error);

    [LibraryImport(GstPlayer.Lib)]
    [return: MarshalAs(UnmanagedType.I4)]
    static private partial bool gst_init_check(IntPtr argc, IntPtr argv, out IntPtr error);

    [LibraryImport(GstPlayer.Lib, StringMarshalling = StringMarshalling.Utf8)]
    static private partial IntPtr gst_parse_launch(string description, out IntPtr error);

    [LibraryImport(GstPlayer.Lib)]
    [return: MarshalAs(UnmanagedType.I4)]
    static private partial bool gst_element_query_position(IntPtr element, int format, out long cur);

    [LibraryImport(GstPlayer.Lib)]
    [return: MarshalAs(UnmanagedType.I4)]
    static private partial bool gst_element_query_duration(IntPtr element, int format, out long duration);

    [LibraryImport(GstPlayer.Lib)]
    [return: MarshalAs(UnmanagedType.I4)]
    static private partial bool gst_element_seek_simple(IntPtr element, int format, int flags, long pos);

    static public bool Available => GstPlayer.Ready.Value;

    private GstPlayer(IntPtr pipe)
    {
        _pipe = pipe;
        _bus = GstPlayer.gst_element_get_bus(pipe);
    }

    /// <summary>Конвейер <c>playbin</c> с заданным URI и громкостью; URI
    /// передаётся в кавычках с экранированием. Ошибка разбора пайплайна
    /// (например, в системе нет <c>playbin</c>) — <c>null</c>. Созданный
    /// конвейер сразу ставится на паузу.</summary>
    static public GstPlayer? TryCreate(Uri uri, double volume)
    {
        if (!GstPlayer.Ready.Value)
        {
            return null;
        }

        // Backslashes are doubled before quotes are escaped, so the added escape characters are
        // not escaped again; a quote in the URI becomes backslash-quote inside the quoted property
        // value.
        var escaped = uri.AbsoluteUri.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
        // Volume is clamped to 0..1 and written with a dot and up to three decimals regardless of
        // culture, so 1.7 becomes 1 and 0.25 stays 0.25.
        var vol = Math.Clamp(volume, 0, 1).ToString("0.###", CultureInfo.InvariantCulture);
        var pipe = GstPlayer.gst_parse_launch("playbin uri=\"" + escaped + "\" volume=" + vol, out var err);
        // The error is freed whenever it is set, even when a pipeline also came back; only a null
        // pipeline counts as failure.
        if (err != IntPtr.Zero)
        {
            GstPlayer.g_error_free(err);
        }

        if (pipe == IntPtr.Zero)
        {
            return null;
        }

        var player = new GstPlayer(pipe);
        // The pipeline starts paused so it prepares the media without playing; Play moves it on to
        // the playing state.
        GstPlayer.gst_element_set_state(pipe, GstPlayer.StatePaused);
        return player;
    }

    /// <summary>
    /// Runs once through Ready; a missing library, missing export or wrong architecture all mean
    /// GStreamer is unavailable.
    /// </summary>
    private static bool Init()
    {
        try
        {
            if (GstPlayer.gst_init_check(IntPtr.Zero, IntPtr.Zero, out var err))
            {
                return true;
            }

            return GstPlayer.FreeFalse(err);
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch (BadImageFormatException)
        {
            return false;
        }
    }

    private static bool FreeFalse(IntPtr err)
    {
        if (err != IntPtr.Zero)
        {
            GstPlayer.g_error_free(err);
        }

        return false;
    }

    public void Play() => SetState(GstPlayer.StatePlaying);

    public void Pause() => SetState(GstPlayer.StatePaused);

    public TimeSpan? Position
    {
        get
        {
            if (_pipe == IntPtr.Zero || !GstPlayer.gst_element_query_position(_pipe, GstPlayer.FormatTime, out var v) || v < 0)
            {
                return null;
            }

            // GStreamer reports nanoseconds and a tick is 100 ns, so 1 500 000 000 ns becomes 15
            // 000 000 ticks, which is 1.5 s; a failed query or negative value gives null.
            return TimeSpan.FromTicks(v / 100);
        }
    }

    public TimeSpan? Duration
    {
        get
        {
            // Unlike Position, a zero duration also gives null, as do a failed query or a negative
            // value.
            if (_pipe == IntPtr.Zero || !GstPlayer.gst_element_query_duration(_pipe, GstPlayer.FormatTime, out var v) || v <= 0)
            {
                return null;
            }

            return TimeSpan.FromTicks(v / 100);
        }
    }

    public void Seek(TimeSpan at)
    {
        if (_pipe != IntPtr.Zero)
        {
            // Ticks are multiplied back to nanoseconds and negative times are clamped to zero;
            // flush drops queued data, key-unit snaps to a keyframe, and completion shows up in
            // Poll as AsyncDone.
            GstPlayer.gst_element_seek_simple(_pipe, GstPlayer.FormatTime, GstPlayer.SeekFlush | GstPlayer.SeekKeyUnit, Math.Max(0, at.Ticks) * 100);
        }
    }

    /// <summary>Конец дорожки, ошибка конвейера и <see cref="GstEvent.AsyncDone"/> —
    /// завершение перемотки.</summary>
    public GstEvent Poll()
    {
        var events = GstEvent.None;
        // Pops until the bus is empty, so one call reports everything queued since the last Poll;
        // the mask passes only end, error and async-done messages.
        while (_bus != IntPtr.Zero)
        {
            var msg = GstPlayer.gst_bus_pop_filtered(_bus, GstPlayer.MsgEos | GstPlayer.MsgError | GstPlayer.MsgAsyncDone);
            if (msg == IntPtr.Zero)
            {
                break;
            }

            // GstMessage.type идёт сразу за GstMiniObject (64 байта на 64-битной платформе).
            var type = Marshal.ReadInt32(msg, 64);
            // Results are OR-ed together, so an end and a failure arriving before the same poll
            // are both reported.
            events |= type switch
            {
                GstPlayer.MsgEos => GstEvent.Ended,
                GstPlayer.MsgError => GstEvent.Failed,
                GstPlayer.MsgAsyncDone => GstEvent.AsyncDone,
                _ => GstEvent.None,
            };
            GstPlayer.gst_mini_object_unref(msg);
        }

        return events;
    }

    private void SetState(int s)
    {
        if (_pipe != IntPtr.Zero)
        {
            GstPlayer.gst_element_set_state(_pipe, s);
        }
    }

    public void Dispose()
    {
        if (_pipe == IntPtr.Zero)
        {
            return;
        }

        // Moving to the null state first shuts playback down before the references are dropped.
        GstPlayer.gst_element_set_state(_pipe, GstPlayer.StateNull);
        if (_bus != IntPtr.Zero)
        {
            GstPlayer.gst_object_unref(_bus);
        }

        GstPlayer.gst_object_unref(_pipe);
        // Zeroing both handles makes a second Dispose return early and turns later calls into
        // no-ops.
        _pipe = IntPtr.Zero;
        _bus = IntPtr.Zero;
    }

    /// <summary>
    /// Lazy with default thread safety runs Init at most once.
    /// </summary>
    private static readonly Lazy<bool> Ready = new(Init);
}
