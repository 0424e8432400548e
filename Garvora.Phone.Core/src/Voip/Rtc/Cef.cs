using Garvora.Voip;

namespace Garvora.Voip.Rtc;

/// <summary>How the embedded Chromium runtime is started.</summary>
public sealed class CefOptions
{
    /// <summary>The browser cache and profile directory.</summary>
    public string? CachePath { get; init; }

    /// <summary>Fake microphone and speaker (for checks without sound hardware).</summary>
    public bool FakeMedia { get; init; }

    /// <summary>Run renderers in the Chromium sandbox.</summary>
    public bool Sandbox { get; init; } = true;

    /// <summary>Where to look for the runtime; null looks in the usual places (<see cref="CefRuntimeHost.Locate"/>).</summary>
    public string? RuntimeDir { get; init; }
}

/// <summary>The files of an installed runtime: its directory, the helper binary, the library.</summary>
public sealed record CefLayout(string Dir, string Helper, string Library);

/// <summary>The embedded Chromium runtime (WebRTC + SIP over WebSocket) is not installed or cannot run here.</summary>
public sealed class CefUnavailableException(string message) : Exception(message);

/// <summary>
/// The embedded Chromium runtime the real call host runs in. It is looked for in
/// <c>$GARVORA_CEF_DIR</c>, then <c>&lt;app&gt;/cef</c>, then <c>/opt/garvora-phone/cef</c>; a directory
/// counts when it holds <c>libcef.so</c> and the helper <c>garvora-cef-helper</c>.
/// <para>
/// This build carries no Chromium bridge (<see cref="CefRtcHost.BridgeBuilt"/> is false), so
/// <see cref="Start"/> always throws <see cref="CefUnavailableException"/> and the program uses the
/// stand-in call host. <see cref="Available"/> tells the host which to pick without trying.
/// </para>
/// </summary>
public sealed class CefRuntimeHost : IDisposable
{
    public const string LibraryName = "libcef.so";
    public const string HelperName = "garvora-cef-helper";

    private CefRuntimeHost(CefLayout layout, string version)
    {
        Layout = layout;
        Version = version;
    }

    public CefLayout Layout { get; }

    /// <summary>The runtime's version (from its <c>VERSION</c> file), or "unknown".</summary>
    public string Version { get; }

    /// <summary>The runtime is installed and this build can drive it.</summary>
    public static bool Available => CefRtcHost.BridgeBuilt && Locate(null) is not null;

    /// <summary>The installed runtime, or null.</summary>
    public static CefLayout? Locate(string? dir)
    {
        var candidates = new List<string>();
        if (dir is { Length: > 0 }) candidates.Add(dir);
        if (Environment.GetEnvironmentVariable("GARVORA_CEF_DIR") is { Length: > 0 } env) candidates.Add(env);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "cef"));
        candidates.Add("/opt/garvora-phone/cef");
        foreach (var c in candidates)
        {
            var lib = Path.Combine(c, LibraryName);
            var helper = Path.Combine(c, HelperName);
            if (File.Exists(lib) && File.Exists(helper)) return new CefLayout(c, helper, lib);
        }
        return null;
    }

    /// <summary>Starts the runtime; throws <see cref="CefUnavailableException"/> when it is missing or cannot be driven.</summary>
    public static CefRuntimeHost Start(CefOptions options, Action<string> log)
    {
        var layout = Locate(options.RuntimeDir)
            ?? throw new CefUnavailableException("Chromium runtime not found (GARVORA_CEF_DIR, <app>/cef, /opt/garvora-phone/cef)");
        if (!CefRtcHost.BridgeBuilt)
            throw new CefUnavailableException("this build has no Chromium bridge; the stand-in call host is used");
        var versionFile = Path.Combine(layout.Dir, "VERSION");
        var version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "unknown";
        log("cef: runtime " + version + " at " + layout.Dir);
        return new CefRuntimeHost(layout, version);
    }

    public void Dispose() { }
}

/// <summary>
/// The real call host: the SIP user agent and WebRTC media inside the Chromium runtime. It is an
/// <see cref="ISipMediaHost"/> and comes with the runtime's <see cref="RtcMediaFactory"/>.
/// Not part of this build: <see cref="StartAsync"/> throws <see cref="CefUnavailableException"/>.
/// </summary>
public abstract class CefRtcHost : ISipMediaHost, IDisposable
{
    /// <summary>Whether this build contains the Chromium bridge. It does not.</summary>
    public const bool BridgeBuilt = false;

    /// <summary>The call host and the media factory inside a started runtime.</summary>
    public static Task<(CefRtcHost Rtc, RtcMediaFactory Media)> StartAsync(CefRuntimeHost runtime, Action<string> log) =>
        Task.FromException<(CefRtcHost, RtcMediaFactory)>(new CefUnavailableException("this build has no Chromium bridge"));

    public abstract event Action<SipUaEvent>? Event;
    public abstract void Register(string lineKey, SipAccount account, SignalingPath path);
    public abstract void Unregister(string lineKey);
    public abstract void Invite(string lineKey, string callId, string target, IReadOnlyDictionary<string, string>? headers);
    public abstract void Answer(string callId);
    public abstract void Reject(string callId, int code);
    public abstract void Hangup(string callId);
    public abstract void Hold(string callId, bool on);
    public abstract void Mute(string callId, bool on);
    public abstract void SendDtmf(string callId, char digit);
    public abstract void Refer(string callId, string target, string? replacesCallId = null);
    public abstract void Watch(string lineKey, string target, bool on);
    public abstract Task<MediaStats?> StatsAsync(string callId);
    public abstract void Dispose();
}
