using System.Text.Json;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.Calls;
using Garvora.Phone.Coach;
using Garvora.Phone.DeskPhones;
using Garvora.Phone.Device;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Push;
using Garvora.Phone.Ring.Signals;
using Garvora.Stubs.CallHost;
using Garvora.Voip;
using Garvora.Voip.Rtc;

namespace Garvora.Phone;

// The call side: the SIP/media host, the engine and its lines, SIP mode, ring signals, the PBX channel.
public sealed partial class PhoneHost
{
    private Task<PhoneEngine>? _engine;
    private readonly List<WakeTrace> _reports = [];
    private int _flushing;

    /// <summary>Renderers of the embedded Chromium run in its sandbox.</summary>
    public static bool CefSandbox { get; } = true;

    /// <summary>The call engine, once started (<see cref="StartEngineAsync"/>, <see cref="StartSipEngine"/>).</summary>
    public PhoneEngine? Engine { get; private set; }

    /// <summary>The Chromium runtime when the real call host runs; null with the stand-in.</summary>
    public CefRuntimeHost? Cef { get; private set; }

    /// <summary>The audio devices and media probes of the call host.</summary>
    public RtcMediaFactory? Media { get; private set; }

    /// <summary>SIP mode's own lines, lamps and call list.</summary>
    public LocalSipHub Local { get; }
    public RingAssets Rings { get; }

    /// <summary>The direct channel to the PBX of the place in view.</summary>
    public IPaChannel PaChannel { get; }
    public PaOps Ops { get; }
    public PaMedia PaMedia { get; }
    public FreePhoneClaims Claims { get; }

    /// <summary>The cloud's own SIP line at the place in view.</summary>
    public CloudLineSource Cloud { get; }

    /// <summary>Push wake attempts as they ended, for diagnostics.</summary>
    public List<WakeTrace> WakeTraces { get; } = [];

    /// <summary>The engine for a signed-in window: lines of the connected places. Not started yet.</summary>
    public Task<PhoneEngine> StartEngineAsync(Action<Action> post)
    {
        if (_engine is { IsFaulted: true }) _engine = null;
        return _engine ??= BuildEngineAsync(post);
    }

    /// <summary>The engine for SIP mode, started on the local lines.</summary>
    public PhoneEngine StartSipEngine(Action<Action> post)
    {
        var engine = StartEngineAsync(post).GetAwaiter().GetResult();
        engine.Start();
        return engine;
    }

    /// <summary>The PBX lines of a place (<c>GET …/my-lines</c>); <paramref name="withPbx"/> also asks the PBX for its own view.</summary>
    public async Task<PhoneMyLines> MyLinesAsync(string owner, string location, CancellationToken ct = default, bool withPbx = false)
    {
        if (withPbx) _ = Ops.RefreshAsync();
        return PhoneMyLines.Parse(await Api.CallAsync(HttpMethod.Get, PhoneApi.PlacePath(owner, location, "/my-lines"), null, ct));
    }

    /// <summary>The coach and transcript socket of a place.</summary>
    public CoachSocket SocketOf(string? owner, string location) => new(Api.ApiRoot, IdTokenAsync, owner, location, Refused);

    /// <summary>Sends the push attempts that ended without a call (<c>POST …/call-reports</c>); unsent ones wait for the next flush.</summary>
    public async Task FlushCallReportsAsync()
    {
        if (Connector.Account is not { } a || Interlocked.Exchange(ref _flushing, 1) == 1) return;
        try
        {
            while (true)
            {
                WakeTrace next;
                lock (_reports) { if (_reports.Count == 0) return; next = _reports[0]; }
                await Api.CallAsync(HttpMethod.Post, PhoneApi.PlacePath(a.OwnerId, a.LocationId, "/call-reports"),
                    JsonSerializer.SerializeToNode(next, PhoneJson.Options));
                lock (_reports) _reports.Remove(next);
            }
        }
        catch (PhoneApiException e) { Log.Info("wake", $"разбор попытки не отправлен: {e.Status} {e.Code}"); }
        finally { _flushing = 0; }
    }

    private async Task<PhoneEngine> BuildEngineAsync(Action<Action> post)
    {
        ISipMediaHost sip;
        if (CefRuntimeHost.Available)
        {
            Cef = CefRuntimeHost.Start(new CefOptions
            {
                CachePath = Path.Combine(_layout.Cache, "cef"), FakeMedia = FakeMedia, Sandbox = CefSandbox,
            }, m => Log.Info("cef", m));
            (var rtc, Media) = await CefRtcHost.StartAsync(Cef, m => Log.Info("cef", m)).ConfigureAwait(false);
            sip = rtc;
        }
        else
        {
            var standIn = new StandInCallHost();
            if (int.TryParse(Environment.GetEnvironmentVariable("GARVORA_CALLHOST_PORT"), out var port)) standIn.ListenControl(port);
            (sip, Media) = (standIn, new StandInMedia());
            Log.Info("rtc", "среды Chromium нет — звонки ведёт подставной узел" + (port > 0 ? $", управление на порту {port}" : ""));
        }
        if (Prefs.AudioInput is not null || Prefs.AudioOutput is not null)
            _ = Media.SelectDevicesAsync(Prefs.AudioInput, Prefs.AudioOutput);
        var engine = new PhoneEngine(SipTrace ? new SipTraceHost(sip, Log) : sip, EngineLines, post, Log)
        {
            DisconnectPlace = key => Connector.DisconnectAsync(Connector.Find(key) ?? throw new InvalidOperationException("нет линии " + key)),
            Maintain = MaintainAsync,
            ForceTurnsOnly = Prefs.ForceTurnsOnly,
        };
        Local.Follow(engine);
        engine.AttemptOffered += t =>
        {
            lock (_reports) _reports.Add(t);
            _ = FlushCallReportsAsync();
        };
        Engine = engine;
        return engine;
    }

    /// <summary>Signed in: a line per connected place, the one in view first choice, and the local lines; SIP mode: the local lines.</summary>
    private IReadOnlyList<EngineLine> EngineLines()
    {
        if (!SignedIn) return Local.EngineLines();
        var view = Connector.Account;
        var key = view is null ? null : PhoneDeviceConnector.LineKey(view);
        IEnumerable<EngineLine> lines = Connector.Lines.Select(a => new EngineLine(PhoneDeviceConnector.LineKey(a), a.ToVoip(UserAgent, Prefs.ForceTurnsOnly),
            "place", a.LocationId, a.LocationName, PhoneDeviceConnector.LineKey(a) == key, a.Revoked));
        if (view is not null && Cloud.Config is { } cloud)
            lines = lines.Append(new EngineLine("cloud", (view with { Sip = cloud }).ToVoip(UserAgent, Prefs.ForceTurnsOnly),
                "cloud", view.LocationId, view.LocationName));
        return [.. lines, .. Local.EngineLines().Select(l => l with { IsView = false })];
    }

    /// <summary>The engine's upkeep: relay credentials, the lines' status at the cloud, the PBX's grant.</summary>
    private async Task MaintainAsync()
    {
        if (!SignedIn) return;
        await Connector.RefreshTransportIfDueAsync();
        await Connector.VerifyAsync();
        await Cloud.RefreshAsync(Connector.Account);
        await Pa.RefreshAsync();
    }

    /// <summary>The place in view (owner, location).</summary>
    private (string, string)? Scope() => Connector.Account is { } a ? (a.OwnerId, a.LocationId) : null;

    /// <summary>The free desk phone a call rings on, as the push named it; its label comes with the claim's answer.</summary>
    private static (string PhoneId, string? Label)? FreePhoneOf(PhoneCallView call) => call.FreePhone is { } id ? (id, null) : null;

    /// <summary>The cloud line of a place (<c>GET …/cloud-line</c>: its SIP login; 404 when the place gives none).</summary>
    public sealed class CloudLineSource(Func<string, PhoneApi> apiFor, ICoreLog log)
    {
        /// <summary>The cloud line's SIP login; null when this phone has no cloud line.</summary>
        public PhoneSipCredentials? Config { get; private set; }

        public async Task RefreshAsync(PhoneDeviceAccount? place)
        {
            try
            {
                Config = place is null ? null : (await apiFor(place.Brand).CallAsync(HttpMethod.Get,
                    PhoneApi.PlacePath(place.OwnerId, place.LocationId, "/cloud-line"))).Deserialize<PhoneSipCredentials>(PhoneJson.Options);
            }
            catch (PhoneApiException e) when (e.Status == 404) { Config = null; }
            catch (PhoneApiException e) { log.Info("cloud", $"облачная линия: {e.Status} {e.Code}"); }
        }
    }

    /// <summary>--sip-trace: every request to the call host and every answer from it goes to the log ("sip").</summary>
    private sealed class SipTraceHost : ISipMediaHost
    {
        private readonly ISipMediaHost _inner;
        private readonly ICoreLog _log;

        public SipTraceHost(ISipMediaHost inner, ICoreLog log)
        {
            (_inner, _log) = (inner, log);
            inner.Event += e =>
            {
                _log.Info("sip", "← " + e);
                Event?.Invoke(e);
            };
        }

        public event Action<SipUaEvent>? Event;

        private void Out(string line) => _log.Info("sip", "→ " + line);

        public void Register(string lineKey, SipAccount account, SignalingPath path)
        {
            Out($"REGISTER {lineKey} {account.Username}@{account.Host}:{account.Port};transport={account.Transport} ({path})");
            _inner.Register(lineKey, account, path);
        }

        public void Unregister(string lineKey) { Out("REGISTER expires=0 " + lineKey); _inner.Unregister(lineKey); }

        public void Invite(string lineKey, string callId, string target, IReadOnlyDictionary<string, string>? headers)
        {
            Out($"INVITE {target} {callId} on {lineKey}" + (headers is { Count: > 0 } ? " " + string.Join("; ", headers.Select(h => h.Key + ": " + h.Value)) : ""));
            _inner.Invite(lineKey, callId, target, headers);
        }

        public void Answer(string callId) { Out("200 OK " + callId); _inner.Answer(callId); }
        public void Reject(string callId, int code) { Out($"{code} {callId}"); _inner.Reject(callId, code); }
        public void Hangup(string callId) { Out("BYE " + callId); _inner.Hangup(callId); }
        public void Hold(string callId, bool on) { Out($"re-INVITE {(on ? "hold" : "resume")} {callId}"); _inner.Hold(callId, on); }
        public void Mute(string callId, bool on) { Out($"mute {on} {callId}"); _inner.Mute(callId, on); }
        public void SendDtmf(string callId, char digit) { Out($"DTMF {digit} {callId}"); _inner.SendDtmf(callId, digit); }

        public void Refer(string callId, string target, string? replacesCallId = null)
        {
            Out($"REFER {callId} → {target}" + (replacesCallId is null ? "" : " replaces " + replacesCallId));
            _inner.Refer(callId, target, replacesCallId);
        }

        public void Watch(string lineKey, string target, bool on) { Out($"SUBSCRIBE dialog {target} on {lineKey}{(on ? "" : " expires=0")}"); _inner.Watch(lineKey, target, on); }
        public Task<MediaStats?> StatsAsync(string callId) => _inner.StatsAsync(callId);
        public Task<EchoProbe?> EchoProbeAsync(string callId, int ms, CancellationToken ct) => _inner.EchoProbeAsync(callId, ms, ct);
        public void Dispose() => _inner.Dispose();
    }
}
