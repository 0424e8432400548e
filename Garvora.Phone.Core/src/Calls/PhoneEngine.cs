using Garvora.Core.Support;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Push;
using Garvora.Phone.SelfServe;
using Garvora.Voip;
using Garvora.Voip.Blf;
using Garvora.Voip.Cloud;
using Garvora.Voip.Local;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Calls;

/// <summary>
/// The call engine: keeps this phone's SIP lines registered through the media/SIP host, holds
/// every call and its state, and turns the user's actions (dial, answer, hold, transfer...) into
/// host requests and the host's far-end events into call states. State changes on the thread
/// given by <c>post</c> (the UI thread); <see cref="Changed"/>, <see cref="IncomingCall"/>,
/// <see cref="CloudChanged"/> and <see cref="MwiChanged"/> are raised there.
/// </summary>
public sealed class PhoneEngine : IDisposable
{
    /// <summary>Call ids and numbers of P2P calls start with this; cloud-line call ids with <see cref="CloudPrefix"/>.</summary>
    public const string PeerPrefix = "p2p:";
    public const string CloudPrefix = "cloud:";
    /// <summary>How many ended calls <see cref="Recent"/> keeps.</summary>
    public const int RecentMax = 50;
    /// <summary>Pause before a failed line tries again from the direct path.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    private readonly ISipMediaHost _host;
    private readonly Func<IReadOnlyList<EngineLine>> _lines;
    private readonly Action<Action> _post;
    private readonly ICoreLog _log;
    private ISipMediaHost? _peer;
    private readonly Dictionary<string, Reg> _regs = new(StringComparer.Ordinal);
    private readonly List<PhoneCallView> _calls = [];
    private readonly List<PhoneCallView> _recent = [];
    private readonly Dictionary<string, string> _lineOf = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CallQuality> _quality = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string? Line, string? Number, string? LineId, string? FreePhone)> _pushLines = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wakes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _blockedPeers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _remoteHeld = new(StringComparer.Ordinal);
    private readonly HashSet<(string Line, string Target)> _watches = [];
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// <paramref name="lines"/> gives the lines to keep registered, read again on every
    /// <see cref="Register"/>; <paramref name="post"/> runs an action on the UI thread.
    /// </summary>
    public PhoneEngine(ISipMediaHost host, Func<IReadOnlyList<EngineLine>> lines, Action<Action> post, ICoreLog log)
    {
        _host = host;
        _lines = lines;
        _post = post;
        _log = log;
        _host.Event += e => _post(() => On(e, false));
    }

    /// <summary>Registration and call states changed.</summary>
    public event Action? Changed;
    /// <summary>A call started ringing here.</summary>
    public event Action<PhoneCallView>? IncomingCall;
    /// <summary>The cloud line's state changed.</summary>
    public event Action? CloudChanged;
    /// <summary>The mailbox reported new message counts.</summary>
    public event Action<SipUaEvent.Mwi>? MwiChanged;
    /// <summary>A push-announced call that never came, offered for the call report.</summary>
    public event Action<WakeTrace>? AttemptOffered;
    /// <summary>A watched lamp changed: local line id, target, state, who rings it.</summary>
    public event Action<string, string, BlfLamp.State, string?>? LampChanged;

    /// <summary>Finds a local line by id, for <see cref="LocalLineState"/>; set by the local lines' hub.</summary>
    public Func<string, LocalLine?>? LocalLineOf { get; set; }

    /// <summary>Disconnects a place (by line key) at the cloud; set by the host. Throws PhoneApiException.</summary>
    public Func<string, Task>? DisconnectPlace { get; set; }
    /// <summary>The host's own periodic upkeep (transport refresh, device check), run by <see cref="MaintainAsync"/>.</summary>
    public Func<Task>? Maintain { get; set; }
    /// <summary>Send media through TURN relays only; applies to lines registered from now on.</summary>
    public bool ForceTurnsOnly { get; set; }

    public IReadOnlyList<PhoneCallView> Calls => [.. _calls];
    /// <summary>Ended calls, newest first.</summary>
    public IReadOnlyList<PhoneCallView> Recent => [.. _recent];
    /// <summary>Forgets the ended calls: after a sign-out, the next person is not shown them.</summary>
    public void ClearRecent() => _recent.Clear();
    public bool HasActiveCalls => _calls.Any(c => c.IsActive);

    /// <summary>The connected places' lines (not local or cloud ones).</summary>
    public IReadOnlyList<EngineLine> Places => [.. _regs.Values.Select(r => r.Line).Where(l => l.Kind == "place")];

    /// <summary>Registration of the line in view (the default line), or idle without lines.</summary>
    public PhoneLineState Line => ViewReg() is { } r ? r.State : PhoneLineState.Idle;

    /// <summary>The signalling path of the line in view.</summary>
    public SignalingPath SignalingPath => ViewReg()?.Path ?? SignalingPath.Direct;

    /// <summary>Media path of the last answered call and when (Unix ms).</summary>
    public (MediaPath Media, long At)? LastMediaPath { get; private set; }

    public SipUaEvent.Mwi? LastMwi { get; private set; }

    /// <summary>The cloud line, when this phone has one.</summary>
    public CloudLine? Cloud { get; private set; }
    public CloudLineSnapshot? CloudSnapshot => Cloud?.Snapshot;

    public static bool IsPeer(string? idOrNumber) => idOrNumber?.StartsWith(PeerPrefix, StringComparison.Ordinal) == true;
    public static bool IsCloud(string? id) => id?.StartsWith(CloudPrefix, StringComparison.Ordinal) == true;

    /// <summary>Lets P2P calls (numbers and ids starting with <see cref="PeerPrefix"/>) run through the peer host.</summary>
    public void AttachPeer(ISipMediaHost peer)
    {
        _peer = peer;
        peer.Event += e => _post(() => On(e, true));
    }

    /// <summary>Starts the engine: registers every line.</summary>
    public void Start()
    {
        _started = true;
        Register();
    }

    /// <summary>
    /// Brings the registrations in line with the line list: new lines register, dropped ones
    /// unregister (their calls end), changed accounts register again.
    /// </summary>
    public void Register()
    {
        _started = true;
        var lines = _lines();
        foreach (var key in _regs.Keys.Where(k => lines.All(l => l.Key != k)).ToList())
        {
            _regs[key].Timer?.Dispose();
            _regs.Remove(key);
            _host.Unregister(key);
            foreach (var c in _calls.Where(c => _lineOf.GetValueOrDefault(c.Id) == key).ToList())
                End(c.Id, null, "line removed");
        }
        foreach (var line in lines)
        {
            if (_regs.TryGetValue(line.Key, out var reg) && reg.Line.Account == line.Account)
            {
                reg.Line = line;
                if (reg.State.State is SipUaRegistrationState.Failed or SipUaRegistrationState.Idle && !line.Revoked) Send(reg, SignalingPath.Direct);
                continue;
            }
            reg = _regs[line.Key] = new Reg(line);
            if (!line.Revoked) Send(reg, SignalingPath.Direct);
        }
        UpdateCloud();
        Changed?.Invoke();
    }

    /// <summary>Registers the line in view again and waits (at most <paramref name="timeout"/>) for the answer.</summary>
    public async Task<PhoneLineState> ReregisterAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        if (ViewReg() is not { } reg) { Register(); return Line; }
        var done = new TaskCompletionSource();
        void OnChanged() { if (reg.State.State is SipUaRegistrationState.Registered or SipUaRegistrationState.Failed && !reg.State.Reconnecting) done.TrySetResult(); }
        Changed += OnChanged;
        try
        {
            Send(reg, SignalingPath.Direct);
            Changed?.Invoke();
            await done.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException) { }
        finally { Changed -= OnChanged; }
        return Line;
    }

    /// <summary>The host's upkeep, then any line that is not registered tries again.</summary>
    public async Task MaintainAsync()
    {
        if (Maintain is { } m) await m();
        if (!_started) return;
        Register();
    }

    /// <summary>The network changed: every line registers again (the host restarts call media on its own).</summary>
    public void NetworkChanged(string why, bool addressOnly)
    {
        _log.Info("sip", $"сеть: {why}{(addressOnly ? " (адрес)" : "")} — регистрация заново");
        foreach (var reg in _regs.Values.Where(r => !r.Line.Revoked))
        {
            if (reg.State.Registered) reg.State = reg.State with { Reconnecting = true };
            Send(reg, reg.Path);
        }
        Changed?.Invoke();
    }

    /// <summary>False while a call is being placed: its line must not change under it.</summary>
    public bool CanSwitchViewTo(string key) =>
        _regs.TryGetValue(key, out var r) && !r.Line.Revoked && !_calls.Any(c => c.Outgoing && c.State == VoipCallState.Calling);

    /// <summary>Disconnects the place in view: its calls end, its line drops, the cloud forgets this device there.</summary>
    public async Task DisconnectAsync()
    {
        if (ViewReg() is not { } reg) return;
        if (DisconnectPlace is { } disconnect) await disconnect(reg.Line.Key);
        foreach (var c in _calls.Where(c => _lineOf.GetValueOrDefault(c.Id) == reg.Line.Key).ToList()) Hangup(c.Id);
        Register();
    }

    /// <summary>
    /// Places a call from a local line (<paramref name="line"/>), a place's line
    /// (<paramref name="place"/>, a line key) or the line in view. Null when no registered line can
    /// place it.
    /// </summary>
    public string? Dial(string number, string? name = null, string? source = null,
        IReadOnlyList<(string Name, string Value)>? headers = null, string? place = null, string? line = null)
    {
        number = number.Trim();
        if (number.Length == 0) return null;
        string key;
        ISipMediaHost host;
        if (IsPeer(number))
        {
            if (_peer is null) return null;
            host = _peer;
            key = "peer";
        }
        else
        {
            var reg = line is not null ? _regs.Values.FirstOrDefault(r => r.Line.LocalLineId == line)
                : place is not null ? _regs.GetValueOrDefault(place)
                : ViewReg(registered: true);
            if (reg is null || !reg.State.Registered) return null;
            host = _host;
            key = reg.Line.Key;
        }
        var prefix = key == "peer" ? PeerPrefix : _regs.GetValueOrDefault(key)?.Line.Kind == "cloud" ? CloudPrefix : "";
        var id = prefix + NewId();
        var l = _regs.GetValueOrDefault(key)?.Line;
        _calls.Add(new PhoneCallView(id, true, number, name, VoipCallState.Calling, DateTimeOffset.UtcNow)
        {
            Source = source, LocalLineId = l?.LocalLineId, Place = PlaceName(l),
            PeerHex = key == "peer" ? number[PeerPrefix.Length..] : null,
        });
        _lineOf[id] = key;
        _log.Info("call", $"исходящий {id} с линии {key}");
        host.Invite(key, HostId(id), IsPeer(number) ? number[PeerPrefix.Length..] : number,
            headers?.GroupBy(h => h.Name).ToDictionary(g => g.Key, g => g.Last().Value));
        Changed?.Invoke();
        return id;
    }

    /// <summary>Answers a ringing call, holding any other call that is talking.</summary>
    public void Answer(string id, AutoAnswerDecision? auto = null)
    {
        if (Find(id) is not { IsRinging: true, Answering: false } call) return;
        foreach (var other in _calls.Where(c => c.Id != id && c.State == VoipCallState.Connected).ToList()) Hold(other.Id, true);
        Put(call with { Answering = true, AutoAnswered = auto?.Kind ?? call.AutoAnswered });
        HostOf(id).Answer(HostId(id));
        Changed?.Invoke();
    }

    /// <summary>Refuses a ringing call: busy here (486), or declined (603).</summary>
    public void Reject(string id, bool busy = false)
    {
        if (Find(id) is not { IsRinging: true }) return;
        HostOf(id).Reject(HostId(id), busy ? 486 : 603);
        End(id, busy ? 486 : 603, "rejected");
    }

    /// <summary>
    /// Declines the ringing call for everybody the PBX rings with it (603 with the
    /// "decline-all" reason), and with it every other ringing call that offers the same;
    /// <paramref name="elsewhere"/> records the one call as taken on another device.
    /// </summary>
    public void DeclineAll(string id, bool elsewhere = false)
    {
        if (Find(id) is not { IsRinging: true }) return;
        foreach (var c in _calls.Where(c => c.Id == id || !elsewhere && DeclineAllSignal.Offered(c)).ToList())
        {
            HostOf(c.Id).Reject(HostId(c.Id), 603);
            End(c.Id, 603, elsewhere ? "CANCEL answered elsewhere" : "declined for all");
        }
    }

    public void Hangup(string id)
    {
        if (Find(id) is not { IsActive: true }) return;
        HostOf(id).Hangup(HostId(id));
        End(id, null, "local BYE");
    }

    public void HangupAll()
    {
        foreach (var c in _calls.ToList()) Hangup(c.Id);
    }

    /// <summary>Puts a talking call on hold or takes it off.</summary>
    public void Hold(string id, bool on)
    {
        if (Find(id) is not { IsTalking: true } call || call.HeldLocal == on) return;
        HostOf(id).Hold(HostId(id), on);
        Put(call with { HeldLocal = on, State = StateOf(on, _remoteHeld.Contains(id)) });
        Changed?.Invoke();
    }

    public void Mute(string id, bool on)
    {
        if (Find(id) is not { IsActive: true } call || call.Muted == on) return;
        HostOf(id).Mute(HostId(id), on);
        Put(call with { Muted = on });
        Changed?.Invoke();
    }

    /// <summary>Sends DTMF digits (0-9, *, #, A-D) on a talking call.</summary>
    public void SendDtmf(string id, string digits)
    {
        if (Find(id) is not { IsTalking: true }) return;
        foreach (var d in digits.ToUpperInvariant().Where(d => char.IsAsciiDigit(d) || d is '*' or '#' or >= 'A' and <= 'D'))
            HostOf(id).SendDtmf(HostId(id), d);
    }

    /// <summary>Hands a talking call to a number (REFER); the call ends when the PBX accepts. False when it cannot be sent.</summary>
    public bool TransferBlind(string id, string target)
    {
        target = target.Trim();
        if (Find(id) is not { IsTalking: true } || target.Length == 0 || IsPeer(id) || IsPeer(target)) return false;
        _host.Refer(HostId(id), target);
        return true;
    }

    /// <summary>Joins the held call with the consult call (REFER with Replaces); both must be on the same line.</summary>
    public bool TransferAttended(string heldId, string consultId)
    {
        if (Find(heldId) is not { IsTalking: true } || Find(consultId) is not { } consult || !consult.IsTalking
            || IsPeer(heldId) || _lineOf.GetValueOrDefault(heldId) != _lineOf.GetValueOrDefault(consultId)) return false;
        _host.Refer(HostId(heldId), consult.Number, HostId(consultId));
        return true;
    }

    /// <summary>The ringing call can be sent on unanswered to a colleague.</summary>
    public bool CanDeflect(string id) => Find(id) is { IsRinging: true, Deflect: not null } c && !IsPeer(c.Id) && !IsCloud(c.Id);

    /// <summary>... and also to any other number (groups, outside numbers).</summary>
    public bool CanDeflectAny(string id) => CanDeflect(id) && Find(id)!.Deflect == "any";

    /// <summary>Sends a ringing call on without answering it (302).</summary>
    public bool Deflect(string id, string number)
    {
        number = number.Trim();
        if (!CanDeflect(id) || number.Length == 0) return false;
        _host.Refer(HostId(id), number);
        End(id, 302, "deflected");
        return true;
    }

    /// <summary>The line key of the place (or cloud line) a call runs on; null for local, peer and single-place calls' unknown lines.</summary>
    public string? PlaceOf(string id) =>
        _lineOf.GetValueOrDefault(id) is { } key && _regs.GetValueOrDefault(key)?.Line.Kind is "place" or "cloud" ? key : null;

    /// <summary>The PBX's reference of a call, for the PBX channel.</summary>
    public string? PaCallRefFor(string id) => Find(id)?.PbxCallId;

    /// <summary>Quality of a talking call from the last media figures; null until they come.</summary>
    public CallQuality? QualityOf(string id) => _quality.GetValueOrDefault(id);

    public Task<MediaStats?> StatsAsync(string id) =>
        Find(id) is { IsTalking: true } ? HostOf(id).StatsAsync(HostId(id)) : Task.FromResult<MediaStats?>(null);

    /// <summary>
    /// The echo meter of a talking call (the sound check's call to the PBX echo), null when the call
    /// is not talking. It probes the call through the media host and adds the call's RTP figures.
    /// </summary>
    public Garvora.Phone.Check.IEchoLoopMeter? EchoLoopMeter(string id, Action<string> log) =>
        Find(id) is { IsTalking: true } ? new EchoMeter(this, id, log) : null;

    private sealed class EchoMeter(PhoneEngine engine, string id, Action<string> log) : Garvora.Phone.Check.IEchoLoopMeter
    {
        public async Task<Garvora.Phone.Check.EchoLoopReport> MeasureAsync(int ms, CancellationToken ct)
        {
            var probe = await engine.HostOf(id).EchoProbeAsync(HostId(id), ms, ct).ConfigureAwait(false);
            var stats = await engine.StatsAsync(id).ConfigureAwait(false);
            var report = new Garvora.Phone.Check.EchoLoopReport(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                probe?.Echo == true, probe?.HeardRemote ?? stats?.PacketsReceived > 0,
                probe?.DelayMs ?? stats?.RttMs,
                stats?.PacketsReceived is not null ? VoiceQuality.LossPct(stats) : null,
                stats?.JitterMs,
                stats is not null ? VoiceQuality.Mos(stats) : null);
            log("echo loop: " + report.Summary);
            return report;
        }
    }

    /// <summary>
    /// When (and how) to pick up a ringing call by itself: the PBX's intercom/page request when
    /// the user allows intercom, else every call when auto-answer is on. Null: let it ring.
    /// </summary>
    public AutoAnswerDecision? AutoAnswerFor(string id, AutoAnswerSettings settings)
    {
        if (Find(id) is not { IsRinging: true, Answering: false } call) return null;
        if (call.AutoAnswer is { } pbx && settings.Intercom)
            return new AutoAnswerDecision(Math.Max(0, pbx.DelaySec), pbx.Kind == "page", pbx.Kind ?? "intercom");
        if (settings.Mode == AutoAnswerMode.All && !_calls.Any(c => c.Id != id && c.IsTalking))
            return new AutoAnswerDecision(Math.Max(0, settings.DelaySec), false, "auto");
        return null;
    }

    public void MarkAutoAnswered(string id, AutoAnswerDecision decision)
    {
        if (Find(id) is not { } call) return;
        Put(call with { AutoAnswered = decision.Kind });
        Changed?.Invoke();
    }

    /// <summary>Hangs up a stranger's P2P call and refuses that peer from now on.</summary>
    public void BlockPeer(string id)
    {
        if (Find(id) is not { PeerHex: { } hex }) return;
        _blockedPeers.Add(hex);
        if (Find(id)!.IsRinging) Reject(id); else Hangup(id);
    }

    /// <summary>Shows a supervisor's monitor call in its new mode.</summary>
    public void RelabelMonitor(string id, PhoneSsMonitorMode mode)
    {
        if (Find(id) is not { } call) return;
        Put(call with { Monitor = true, MonitorMode = mode });
        Changed?.Invoke();
    }

    /// <summary>A push announced this PBX call; its INVITE is expected.</summary>
    public void AttachWake(string pbxCallId) => _wakes.Add(pbxCallId);

    /// <summary>The push's line facts, used when the INVITE does not carry them.</summary>
    public void RememberPushLine(string pbxCallId, string? line, string? lineNumber, string? lineId, string? freePhone) =>
        _pushLines[pbxCallId] = (line, lineNumber, lineId, freePhone);

    /// <summary>A push came for a connection: every place line registers again so the INVITE can reach this phone.</summary>
    public void WakeRegister(string? connectionId)
    {
        _log.Info("sip", $"push: регистрация по подключению {connectionId}");
        foreach (var reg in _regs.Values.Where(r => r.Line.Kind == "place" && !r.Line.Revoked)) Send(reg, reg.Path);
        Changed?.Invoke();
    }

    public void OfferAttempt(WakeTrace attempt) => AttemptOffered?.Invoke(attempt);

    /// <summary>The state of a local line (SIP mode) for its settings page; null when the line is unknown.</summary>
    public LocalLineView? LocalLineState(string localLineId) => LocalLineOf?.Invoke(localLineId) is { } line
        ? LocalLineView.Of(line, LocalLineStateRaw(localLineId))
        : null;

    internal PhoneLineState? LocalLineStateRaw(string localLineId) =>
        _regs.Values.FirstOrDefault(r => r.Line.LocalLineId == localLineId)?.State;

    /// <summary>Watches (or stops watching) a lamp's target on a local line; kept across re-registrations.</summary>
    public void WatchLamp(string localLineId, string target, bool on)
    {
        var w = (localLineId, target);
        if (on ? !_watches.Add(w) : !_watches.Remove(w)) return;
        if (_regs.Values.FirstOrDefault(r => r.Line.LocalLineId == localLineId) is { State.Registered: true } reg)
            _host.Watch(reg.Line.Key, target, on);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var r in _regs.Values) r.Timer?.Dispose();
        _host.Dispose();
        _peer?.Dispose();
    }

    // ---- host events ----

    private void On(SipUaEvent e, bool peer)
    {
        if (_disposed) return;
        switch (e)
        {
            case SipUaEvent.Registration r: OnRegistration(r); break;
            case SipUaEvent.Incoming i: OnIncoming(i, peer); break;
            case SipUaEvent.Mwi m:
                LastMwi = m;
                MwiChanged?.Invoke(m);
                return;
            case SipUaEvent.Dialog d:
                if (_regs.GetValueOrDefault(d.LineKey)?.Line.LocalLineId is { } local)
                    LampChanged?.Invoke(local, d.Target, BlfLamp.Of(d.State), d.Peer);
                return;
            default:
                OnCallEvent(e, peer);
                break;
        }
    }

    private void OnRegistration(SipUaEvent.Registration r)
    {
        if (!_regs.TryGetValue(r.LineKey, out var reg)) return;
        reg.Path = r.Path;
        if (r.State == SipUaRegistrationState.Failed)
        {
            var revoked = r.Code == 403 && r.Reason?.Contains("revoked", StringComparison.OrdinalIgnoreCase) == true;
            var pin = r.Reason == "tls-pin-mismatch";
            // No answer from the registrar (no code): the same line tries the next path on 443.
            if (r.Code is null && !pin && r.Path != SignalingPath.Wss443)
            {
                reg.State = reg.State with { State = SipUaRegistrationState.Registering, Reconnecting = true };
                Send(reg, r.Path == SignalingPath.Direct ? SignalingPath.Tls443 : SignalingPath.Wss443);
            }
            else
            {
                reg.State = new PhoneLineState(r.State, r.Code, r.Reason, false, revoked, pin);
                _log.Warn("sip", $"регистрация {r.LineKey}: {r.Code} {r.Reason}");
                if (!revoked && !pin) reg.Timer = new Timer(_ => _post(() => { if (_regs.ContainsValue(reg) && !reg.State.Registered) Send(reg, SignalingPath.Direct); Changed?.Invoke(); }),
                    null, RetryAfter, Timeout.InfiniteTimeSpan);
            }
        }
        else reg.State = new PhoneLineState(r.State, r.Code, r.Reason);
        if (reg.State.Registered && reg.Line.LocalLineId is { } localId)
            foreach (var w in _watches.Where(w => w.Line == localId)) _host.Watch(reg.Line.Key, w.Target, true);
        UpdateCloud();
        Changed?.Invoke();
    }

    private void OnIncoming(SipUaEvent.Incoming i, bool peer)
    {
        var reg = _regs.GetValueOrDefault(i.LineKey);
        var prefix = peer ? PeerPrefix : reg?.Line.Kind == "cloud" ? CloudPrefix : "";
        var id = prefix + i.CallId;
        var h = new Dictionary<string, string>(i.Headers, StringComparer.OrdinalIgnoreCase);
        string? H(string name) => h.GetValueOrDefault("X-Garvora-" + name) is { Length: > 0 } v ? v : null;
        var pbxId = H("Call-Id");
        if (peer && H("Peer") is { } hex && _blockedPeers.Contains(hex))
        {
            _peer!.Reject(i.CallId, 603);
            return;
        }
        var push = pbxId is not null ? _pushLines.GetValueOrDefault(pbxId) : default;
        if (pbxId is not null && _wakes.Remove(pbxId)) _log.Info("wake", $"INVITE {pbxId} пришёл после push");
        var call = new PhoneCallView(id, false, i.From, i.Name, VoipCallState.Ringing, DateTimeOffset.UtcNow)
        {
            NameResolved = H("Name-Resolved") == "1",
            PbxCallId = pbxId,
            RingKey = H("Ring-Key") ?? pbxId,
            Ring = ParseRing(H("Ring")),
            Line = H("Line") ?? push.Line,
            LineNumber = H("Line-Number") ?? push.Number,
            LineId = H("Line-Id") ?? push.LineId,
            FreePhone = push.FreePhone,
            LocalLineId = reg?.Line.LocalLineId,
            Place = PlaceName(reg?.Line),
            AutoAnswer = H("Auto-Answer") is { } aa ? ParseAuto(aa) : null,
            XferBy = H("Xfer-By"),
            Greeting = H("Greeting"),
            TranslateAuto = H("Translate"),
            Monitor = H("Monitor") == "1",
            DeclineAllOffered = H("Decline-All") == "1",
            Deflect = H("Deflect"),
            CloudCallId = prefix == CloudPrefix ? H("Cloud-Call") ?? i.CallId : null,
            CloudOrigin = prefix == CloudPrefix ? CloudOrigin.Parse(H("Origin")) : null,
            PeerHex = peer ? H("Peer") : null,
            PeerPath = peer ? H("Peer-Path") : null,
            PeerStranger = peer && H("Peer-Stranger") == "1",
        };
        _calls.Add(call);
        _lineOf[id] = peer ? "peer" : i.LineKey;
        if (pbxId is not null) _pushLines.Remove(pbxId);
        UpdateCloud();
        Changed?.Invoke();
        IncomingCall?.Invoke(call);
    }

    private void OnCallEvent(SipUaEvent e, bool peer)
    {
        var hostId = e switch
        {
            SipUaEvent.Progress p => p.CallId, SipUaEvent.Answered a => a.CallId, SipUaEvent.Ended x => x.CallId,
            SipUaEvent.RemoteHold r => r.CallId, SipUaEvent.Transferred t => t.CallId,
            SipUaEvent.MediaState m => m.CallId, SipUaEvent.Stats s => s.CallId, _ => null,
        };
        if (hostId is null) return;
        var call = peer ? Find(PeerPrefix + hostId) : Find(hostId) ?? Find(CloudPrefix + hostId);
        if (call is null) return;
        switch (e)
        {
            case SipUaEvent.Progress:
                return;
            case SipUaEvent.Answered a:
                Put(call with
                {
                    State = VoipCallState.Connected, Answering = false, ConnectedAt = DateTimeOffset.UtcNow,
                    CloudPath = IsCloud(call.Id) ? CloudPathBadges.Of(a.Media) : null,
                    PeerPath = a.PeerPath ?? call.PeerPath,
                });
                if (a.Media is { } path) LastMediaPath = (path, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                UpdateCloud();
                break;
            case SipUaEvent.Ended x:
                End(call.Id, x.Code, x.Reason);
                return;
            case SipUaEvent.RemoteHold r:
                if (r.On) _remoteHeld.Add(call.Id); else _remoteHeld.Remove(call.Id);
                Put(call with { State = call.IsTalking ? StateOf(call.HeldLocal, r.On) : call.State });
                break;
            case SipUaEvent.Transferred t:
                _log.Info("call", $"перевод {call.Id}: {(t.Ok ? "принят" : "отказ " + t.Code)}");
                if (t.Ok) { End(call.Id, null, "transferred"); return; }
                break;
            case SipUaEvent.MediaState m:
                Put(call with { MediaIssue = m.Issue, MediaReconnecting = m.Reconnecting });
                break;
            case SipUaEvent.Stats s:
                _quality[call.Id] = CallQuality.Of(s.Figures);
                if (s.Figures.MediaPath is { } mp)
                {
                    LastMediaPath = (mp, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    if (IsCloud(call.Id)) Put(call with { CloudPath = CloudPathBadges.Of(mp) });
                }
                break;
        }
        Changed?.Invoke();
    }

    // ---- helpers ----

    private sealed class Reg(EngineLine line)
    {
        public EngineLine Line { get; set; } = line;
        public PhoneLineState State { get; set; } = PhoneLineState.Idle;
        public SignalingPath Path { get; set; }
        public Timer? Timer { get; set; }
    }

    private void Send(Reg reg, SignalingPath path)
    {
        reg.Timer?.Dispose();
        reg.Timer = null;
        reg.Path = path;
        reg.State = reg.State with { State = SipUaRegistrationState.Registering };
        _host.Register(reg.Line.Key, reg.Line.Account with { TurnsOnly = reg.Line.Account.TurnsOnly || ForceTurnsOnly }, path);
    }

    private Reg? ViewReg(bool registered = false)
    {
        var all = _regs.Values.Where(r => r.Line.Kind != "cloud" && (!registered || r.State.Registered)).ToList();
        return all.FirstOrDefault(r => r.Line.IsView) ?? all.FirstOrDefault();
    }

    /// <summary>The place's name, shown only when this phone serves more than one place.</summary>
    private string? PlaceName(EngineLine? line) =>
        line is { Kind: "place" } && _regs.Values.Count(r => r.Line.Kind == "place") > 1 ? line.LocationName : null;

    private PhoneCallView? Find(string id) => _calls.FirstOrDefault(c => c.Id == id);

    private void Put(PhoneCallView call)
    {
        var i = _calls.FindIndex(c => c.Id == call.Id);
        if (i >= 0) _calls[i] = call;
    }

    private void End(string id, int? code, string? reason)
    {
        if (Find(id) is not { } call) return;
        _calls.Remove(call);
        _quality.Remove(id);
        _lineOf.Remove(id);
        _remoteHeld.Remove(id);
        _recent.Insert(0, call with { State = VoipCallState.Ended, Answering = false, EndCode = code, EndReason = reason });
        if (_recent.Count > RecentMax) _recent.RemoveAt(_recent.Count - 1);
        _log.Info("call", $"конец {id}: {code} {reason}");
        UpdateCloud();
        Changed?.Invoke();
    }

    private static VoipCallState StateOf(bool localHold, bool remoteHold) =>
        localHold ? VoipCallState.LocalHold : remoteHold ? VoipCallState.RemoteHold : VoipCallState.Connected;

    private ISipMediaHost HostOf(string id) => IsPeer(id) && _peer is not null ? _peer : _host;

    private static string HostId(string id) =>
        IsPeer(id) ? id[PeerPrefix.Length..] : IsCloud(id) ? id[CloudPrefix.Length..] : id;

    private static string NewId() => Guid.NewGuid().ToString("N")[..16];

    /// <summary>The cloud line's snapshot from its registration and its call.</summary>
    private void UpdateCloud()
    {
        if (_regs.Values.FirstOrDefault(r => r.Line.Kind == "cloud") is not { } reg)
        {
            if (Cloud is null) return;
            Cloud = null;
            CloudChanged?.Invoke();
            return;
        }
        Cloud ??= new CloudLine();
        var status = reg.State.State switch
        {
            SipUaRegistrationState.Registered => "ready",
            SipUaRegistrationState.Registering => "connecting",
            SipUaRegistrationState.Failed => "failed",
            _ => "off",
        };
        var active = _calls.FirstOrDefault(c => IsCloud(c.Id) && c.IsTalking) is { CloudCallId: { } cid }
            ? new CloudActiveCall(cid, reg.Line.LocationId) : null;
        var before = Cloud.Snapshot;
        Cloud.Set(new CloudLineSnapshot(status, active));
        if (before != Cloud.Snapshot) CloudChanged?.Invoke();
    }

    private static CallRing? ParseRing(string? header)
    {
        if (header is null) return null;
        var d = header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].ToLowerInvariant(), p => p[1]);
        return new CallRing(d.GetValueOrDefault("kind"), d.GetValueOrDefault("signal"), d.GetValueOrDefault("group"));
    }

    /// <summary>"intercom;delay=2" → kind and delay.</summary>
    private static PbxAutoAnswer ParseAuto(string header)
    {
        var parts = header.Split(';', StringSplitOptions.TrimEntries);
        var delay = parts.Skip(1).Select(p => p.Split('=', 2)).FirstOrDefault(p => p[0] == "delay" && p.Length == 2) is { } d
            && int.TryParse(d[1], out var s) ? s : 0;
        return new PbxAutoAnswer(parts[0].Length > 0 ? parts[0] : null, delay);
    }
}
