// Stands in for the embedded Chromium (CEF) WebRTC runtime and the SIP server/PBX behind it: it plays the far end of every call.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Garvora.Core.Config;
using Garvora.Voip;
using Garvora.Voip.Rtc;

namespace Garvora.Stubs.CallHost;

/// <summary>
/// The media/SIP host the engine drives when CEF is absent. Rules:
/// registration succeeds unless the password is "wrong" (401) or the host ends in ".invalid" (no
/// answer on any path); a dialled number ending in 0 is busy (486), in 9 rings unanswered, any
/// other is answered after <see cref="RingFor"/>; "*43" answers at once. Incoming calls arrive
/// through <see cref="Ring"/>, the far end hangs up through <see cref="HangUpFarEnd"/>. What the phone
/// does with a call the PBX rang (answer, decline, hang up, transfer) and a line registering or
/// unregistering go to the PBX, the cloud stand-in at <c>GARVORA_API_ROOT</c>, as it would over SIP
/// (<see cref="Tell"/>, <see cref="Report"/>).
/// </summary>
public sealed class StandInCallHost : ISipMediaHost
{
    private readonly ConcurrentDictionary<string, string> _lineOfCall = new();
    private readonly ConcurrentDictionary<string, SipAccount> _lines = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _answeredAt = new();
    private readonly ConcurrentDictionary<string, string> _targetOf = new();
    private readonly ConcurrentDictionary<string, string> _pbxOf = new();
    private readonly ConcurrentQueue<(string CallId, char Digit)> _dtmf = new();

    /// <summary>How long an outgoing call rings before the far end answers or says busy.</summary>
    public TimeSpan RingFor { get; init; } = TimeSpan.FromMilliseconds(600);

    /// <summary>How long the registrar takes to answer.</summary>
    public TimeSpan Latency { get; init; } = TimeSpan.FromMilliseconds(50);

    public event Action<SipUaEvent>? Event;

    /// <summary>Digits the far ends received, in order.</summary>
    public IReadOnlyList<(string CallId, char Digit)> Dtmf => [.. _dtmf];

    /// <summary>Lines registered now.</summary>
    public IReadOnlyCollection<string> Registered => [.. _lines.Keys];

    public void Register(string lineKey, SipAccount account, SignalingPath path) => Later(Latency, () =>
    {
        if (account.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase))
            Raise(new SipUaEvent.Registration(lineKey, SipUaRegistrationState.Failed, null, "timeout", path));
        else if (account.Password == "wrong")
            Raise(new SipUaEvent.Registration(lineKey, SipUaRegistrationState.Failed, 401, "Unauthorized", path));
        else
        {
            _lines[lineKey] = account;
            Report("registration", new { user = account.Username, registered = true });
            Raise(new SipUaEvent.Registration(lineKey, SipUaRegistrationState.Registered, 200, "OK", path));
        }
    });

    public void Unregister(string lineKey)
    {
        foreach (var (call, line) in _lineOfCall)
            if (line == lineKey) { Tell(call, "ended"); Forget(call); }
        Drop(lineKey);
    }

    public void Invite(string lineKey, string callId, string target, IReadOnlyDictionary<string, string>? headers)
    {
        _lineOfCall[callId] = lineKey;
        _targetOf[callId] = target;
        if (target == "*43") { Later(Latency, () => Answer(callId, true)); return; }
        Later(Latency, () => { if (_lineOfCall.ContainsKey(callId)) Raise(new SipUaEvent.Progress(callId, 180)); });
        if (target.EndsWith('9')) return;
        Later(RingFor, () =>
        {
            if (!_lineOfCall.ContainsKey(callId)) return;
            if (target.EndsWith('0')) { Forget(callId); Raise(new SipUaEvent.Ended(callId, 486, "Busy Here")); }
            else Answer(callId, true);
        });
    }

    public void Answer(string callId) => Later(Latency, () => Answer(callId, false));

    public void Reject(string callId, int code)
    {
        Tell(callId, "declined");
        Forget(callId);
    }

    public void Hangup(string callId)
    {
        Tell(callId, "ended");
        Forget(callId);
    }

    public void Hold(string callId, bool on) { }

    public void Mute(string callId, bool on) { }

    public void SendDtmf(string callId, char digit) => _dtmf.Enqueue((callId, digit));

    /// <summary>The PBX takes a REFER to any number but one ending in 0; a ringing call is deflected without an answer.</summary>
    public void Refer(string callId, string target, string? replacesCallId = null)
    {
        if (!_answeredAt.ContainsKey(callId)) { Tell(callId, "transferred"); Forget(callId); return; }
        Later(Latency, () =>
        {
            var ok = !target.EndsWith('0');
            Raise(new SipUaEvent.Transferred(callId, ok, ok ? 202 : 603));
            if (!ok) return;
            Tell(callId, "transferred");
            Forget(callId);
            if (replacesCallId is not null) { Tell(replacesCallId, "transferred"); Forget(replacesCallId); Raise(new SipUaEvent.Ended(replacesCallId, null, "BYE")); }
        });
    }

    /// <summary>A watched extension reports idle at once; <see cref="SetLamp"/> changes it.</summary>
    public void Watch(string lineKey, string target, bool on)
    {
        if (on) Later(Latency, () => Raise(new SipUaEvent.Dialog(lineKey, target, "terminated", null)));
    }

    /// <summary>The watched extension's dialog state changes ("early" ringing, "confirmed" talking, "terminated" idle).</summary>
    public void SetLamp(string lineKey, string target, string state, string? from = null) =>
        Raise(new SipUaEvent.Dialog(lineKey, target, state, from));

    public Task<MediaStats?> StatsAsync(string callId) =>
        Task.FromResult(_answeredAt.TryGetValue(callId, out var at) ? Stats(at) : null);

    /// <summary>
    /// The echo service "*43" sends the probe back after one round trip (40 ms); any other answered
    /// far end is heard but does not echo. Waits the probe's <paramref name="ms"/> (at most 2 s).
    /// </summary>
    public async Task<EchoProbe?> EchoProbeAsync(string callId, int ms, CancellationToken ct)
    {
        if (!_answeredAt.ContainsKey(callId)) return null;
        await Task.Delay(Math.Clamp(ms, 0, 2000), ct).ConfigureAwait(false);
        var echo = _targetOf.GetValueOrDefault(callId) == "*43";
        return new EchoProbe(echo, true, echo ? 40 : null);
    }

    /// <summary>
    /// An incoming call: the far end <paramref name="from"/> calls this phone on a registered line
    /// (the first one when <paramref name="lineKey"/> is null). Returns its call id, or null when
    /// no line is registered.
    /// </summary>
    public string? Ring(string from, string? name = null, string? lineKey = null, IReadOnlyDictionary<string, string>? headers = null)
    {
        lineKey ??= _lines.Keys.Order().FirstOrDefault();
        if (lineKey is null || !_lines.ContainsKey(lineKey)) return null;
        var callId = "in-" + Guid.NewGuid().ToString("N")[..12];
        _lineOfCall[callId] = lineKey;
        var h = new Dictionary<string, string>(headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        if (h.TryGetValue("X-Garvora-Call-Id", out var pbx)) _pbxOf[callId] = pbx;
        h.TryAdd("X-Garvora-Call-Id", callId);
        h.TryAdd("X-Garvora-Deflect", "any");
        Raise(new SipUaEvent.Incoming(lineKey, callId, from, name, h));
        return callId;
    }

    /// <summary>The caller gives up on a ringing call; <paramref name="answeredElsewhere"/> when another phone took it.</summary>
    public void CancelIncoming(string callId, bool answeredElsewhere = false)
    {
        if (!Forget(callId)) return;
        Raise(new SipUaEvent.Ended(callId, 487, answeredElsewhere ? "CANCEL answered elsewhere" : "CANCEL"));
    }

    /// <summary>The far end hangs up a call (BYE).</summary>
    public void HangUpFarEnd(string callId)
    {
        if (Forget(callId)) Raise(new SipUaEvent.Ended(callId, null, "BYE"));
    }

    /// <summary>The far end puts the call on hold or takes it off.</summary>
    public void HoldFarEnd(string callId, bool on) => Raise(new SipUaEvent.RemoteHold(callId, on));

    /// <summary>The mailbox of a line reports its messages.</summary>
    public void Mwi(string lineKey, int newCount, int oldCount) =>
        Raise(new SipUaEvent.Mwi(lineKey, newCount > 0, newCount, oldCount));

    /// <summary>
    /// Lets another process (the cloud stand-in) ring, hang up and report mail over HTTP on
    /// 127.0.0.1:<paramref name="port"/>: POST /ring {"from","name","line","user","headers"} → {"callId"},
    /// POST /hangup {"callId"}, POST /cancel {"callId","elsewhere"}, POST /mwi {"line","new","old"}.
    /// Hosts of one process share the port: a ring goes to the host whose line logs in as "user"
    /// (else the newest host with a line), a call's control to the host that has the call.
    /// </summary>
    public void ListenControl(int port)
    {
        lock (Hosts)
        {
            Hosts.Add(this);
            if (s_control is not null) return;
            s_control = new HttpListener();
            s_control.Prefixes.Add($"http://127.0.0.1:{port}/");
            s_control.Start();
        }
        var listener = s_control;
        _ = Task.Run(async () =>
        {
            while (listener is { IsListening: true } l)
            {
                HttpListenerContext ctx;
                try { ctx = await l.GetContextAsync(); } catch (Exception) { return; }
                try { Route(ctx); } catch (Exception e) { ctx.Response.StatusCode = 400; Write(ctx, new { error = e.Message }); }
            }
        });
    }

    public void Dispose()
    {
        foreach (var call in _lineOfCall.Keys) Tell(call, "ended");
        foreach (var line in _lines.Keys) Drop(line);
        lock (Hosts)
        {
            if (!Hosts.Remove(this) || Hosts.Count > 0) return;
            s_control?.Close();
            s_control = null;
        }
    }

    private static readonly List<StandInCallHost> Hosts = [];
    private static HttpListener? s_control;
    private static readonly HttpClient Pbx = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static Task s_told = Task.CompletedTask;

    private static void Route(HttpListenerContext ctx)
    {
        var body = JsonDocument.Parse(ctx.Request.InputStream).RootElement;
        string? S(string n) => body.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        StandInCallHost? host;
        lock (Hosts)
            host = S("callId") is { } call ? Hosts.LastOrDefault(h => h._lineOfCall.ContainsKey(call))
                : S("user") is { } user ? Hosts.LastOrDefault(h => h._lines.Values.Any(a => a.Username == user))
                : Hosts.LastOrDefault(h => !h._lines.IsEmpty);
        if (host is null) { ctx.Response.StatusCode = 409; Write(ctx, new { callId = (string?)null }); return; }
        host.Control(ctx, body);
    }

    private void Control(HttpListenerContext ctx, JsonElement body)
    {
        string? S(string n) => body.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        switch (ctx.Request.Url?.AbsolutePath)
        {
            case "/ring":
                var headers = body.TryGetProperty("headers", out var h) && h.ValueKind == JsonValueKind.Object
                    ? h.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString()) : null;
                var line = S("line") ?? _lines.FirstOrDefault(l => l.Value.Username == S("user")).Key;
                var id = Ring(S("from") ?? "", S("name"), line, headers);
                ctx.Response.StatusCode = id is null ? 409 : 200;
                Write(ctx, new { callId = id });
                return;
            case "/hangup": HangUpFarEnd(S("callId") ?? ""); break;
            case "/cancel": CancelIncoming(S("callId") ?? "", body.TryGetProperty("elsewhere", out var e) && e.ValueKind == JsonValueKind.True); break;
            case "/mwi": Mwi(S("line") ?? "", body.GetProperty("new").GetInt32(), body.GetProperty("old").GetInt32()); break;
            default: ctx.Response.StatusCode = 404; break;
        }
        Write(ctx, new { ok = ctx.Response.StatusCode == 200 });
    }

    private static void Write(HttpListenerContext ctx, object value)
    {
        ctx.Response.ContentType = "application/json";
        JsonSerializer.Serialize(ctx.Response.OutputStream, value);
        ctx.Response.Close();
    }

    private void Answer(string callId, bool outgoing)
    {
        if (!_lineOfCall.ContainsKey(callId)) return;
        var at = DateTimeOffset.UtcNow;
        _answeredAt[callId] = at;
        if (!outgoing) Tell(callId, "answered");
        Raise(new SipUaEvent.Answered(callId, MediaPath.Host));
        Raise(new SipUaEvent.Stats(callId, Stats(at)));
    }

    /// <summary>A clean direct path: 40 ms round trip, 2 ms jitter, no loss, 50 packets a second.</summary>
    private static MediaStats Stats(DateTimeOffset answeredAt) =>
        new(MediaPath.Host, "opus", 40, 2, 0, (long)(DateTimeOffset.UtcNow - answeredAt).TotalSeconds * 50, "connected");

    /// <summary>
    /// The PBX sees what the phone does with a call it rang (<paramref name="what"/>: answered, declined,
    /// ended, transferred): <c>call-event</c> {"callId","hostCallId","event","user"}. Calls the PBX did not ring are not told.
    /// </summary>
    private void Tell(string callId, string what)
    {
        if (!_pbxOf.TryGetValue(callId, out var pbx)) return;
        Report("call-event", new
        {
            callId = pbx, hostCallId = callId, @event = what,
            user = _lineOfCall.TryGetValue(callId, out var line) && _lines.TryGetValue(line, out var a) ? a.Username : null,
        });
    }

    /// <summary>The line unregisters; the PBX hears it (<c>registration</c>) once no phone of this process is registered as its user.</summary>
    private void Drop(string lineKey)
    {
        if (!_lines.TryRemove(lineKey, out var a)) return;
        lock (Hosts)
            if (!Hosts.Any(h => h._lines.Values.Any(l => l.Username == a.Username))) Report("registration", new { user = a.Username, registered = false });
    }

    /// <summary>
    /// Tells the PBX what it sees over SIP: POST <c>{GARVORA_API_ROOT}/_stub/{control}</c>, one after another in
    /// the order they happen.
    /// </summary>
    private static void Report(string control, object value)
    {
        if (Environment.GetEnvironmentVariable(Brands.ApiRootVariable) is not { Length: > 0 } root) return;
        var body = JsonSerializer.Serialize(value);
        lock (Hosts)
            s_told = s_told.ContinueWith(async _ =>
            {
                try { (await Pbx.PostAsync(root.TrimEnd('/') + "/_stub/" + control, new StringContent(body, System.Text.Encoding.UTF8, "application/json"))).Dispose(); }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
            }, TaskScheduler.Default).Unwrap();
    }

    private bool Forget(string callId)
    {
        _pbxOf.TryRemove(callId, out _);
        _answeredAt.TryRemove(callId, out _);
        _targetOf.TryRemove(callId, out _);
        return _lineOfCall.TryRemove(callId, out _);
    }

    private void Raise(SipUaEvent e) => Event?.Invoke(e);

    private static void Later(TimeSpan delay, Action action) =>
        _ = Task.Delay(delay).ContinueWith(_ => action(), TaskScheduler.Default);
}
