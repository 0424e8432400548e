using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvora.Core.Support;
using Garvora.Peer;
using Garvora.Peer.Events;
using Garvora.Phone.Calls;
using Garvora.Phone.LocalSip;
using Garvora.Voip.Blf;
using Garvora.Voip.Rtp;

namespace Garvora.Phone.P2p;

/// <summary>
/// P2P settings: on, this device's name, who sees it ("all", "own", "off"), strangers' calls
/// ("reject", "show"), calls over the internet through relays and always relayed, showing status,
/// and the relay contour ("auto", "com", "ru").
/// </summary>
public sealed record PeerSettings
{
    public const int NameMax = 64;

    public bool Enabled { get; init; }
    public string Name { get; init; } = Environment.MachineName;
    public string Visibility { get; init; } = "all";
    public string Strangers { get; init; } = "reject";
    public bool Internet { get; init; }
    public bool AlwaysRelay { get; init; }
    public bool ShowStatus { get; init; } = true;
    public string Contour { get; init; } = "auto";

    /// <summary>A name or alias as stored: trimmed, one line, at most <see cref="NameMax"/> characters.</summary>
    public static string Clamp(string? text)
    {
        var one = string.Join(' ', (text ?? "").Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        return one.Length > NameMax ? one[..NameMax].TrimEnd() : one;
    }
}

/// <summary>
/// A paired device: its key id, its own name and the user's alias for it (<see cref="Shown"/>), its
/// lamp, how it is reached ("lan", "push", ""), whether the codes were compared, where it was seen.
/// </summary>
public sealed record PeerDevice(string Hex, string Name, string PublicKey, string? Alias = null, bool Verified = false,
    string? Endpoint = null, BlfLamp.State Lamp = BlfLamp.State.Offline, string Reach = "")
{
    public string Shown => string.IsNullOrWhiteSpace(Alias) ? Name : Alias!;
}

/// <summary>A device announcing itself nearby: its name, the paired device it is (if any), and where.</summary>
public sealed record NearbyPeer(string? Name, string? PairedHex, IReadOnlyList<IPEndPoint> Endpoints);

/// <summary>What the P2P pages show.</summary>
public sealed record PeerHubState(bool Enabled, bool KeyError, IReadOnlyList<PeerDevice> Devices, bool InternetAvailable,
    IReadOnlyList<NearbyPeer> Nearby, string? MdnsError, PeerNode.SasState? Sas);

/// <summary>
/// P2P between the user's own devices: the settings and paired devices (kept in a JSON file),
/// the node on the local network, pairing, presence lamps and calls to paired devices.
/// Internet relays are not available here, so calls go over the local network only.
/// </summary>
public sealed class PeerHub : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _dir;
    private readonly ICoreLog _log;
    private readonly Func<IRtpAudioPort?>? _audio;
    private readonly object _gate = new();
    private Doc _doc;
    private PeerNode? _node;
    private bool _keyError;
    private Timer? _presence;
    private PhoneEngine? _engine;

    private sealed record Doc(PeerSettings Settings, List<PeerDevice> Devices, List<string> Logged);

    /// <param name="dir">the folder of the P2P key, settings and call list</param>
    /// <param name="audio">the sound device for peer calls; null sends silence</param>
    public PeerHub(string dir, ICoreLog log, Func<IRtpAudioPort?>? audio = null)
    {
        _dir = dir;
        _log = log;
        _audio = audio;
        _doc = Load();
        Log = new LocalCallLog(Path.Combine(dir, "p2p-calls.json"));
        if (_doc.Settings.Enabled) StartNode();
    }

    public event Action? Changed;
    /// <summary>A device was paired.</summary>
    public event Action<PeerDevice>? Paired;

    public PeerSettings Settings => _doc.Settings;
    public bool Enabled => _doc.Settings.Enabled && _node is not null;
    /// <summary>Calls with paired devices.</summary>
    public LocalCallLog Log { get; }

    public PeerHubState State => new(Enabled, _keyError, [.. _doc.Devices], false, Nearby(), _node?.MdnsError, _node?.Sas);

    public PeerDevice? Device(string hex) => _doc.Devices.FirstOrDefault(d => d.Hex == hex);

    /// <summary>Joins the call engine: peer calls go through the node, and their ends are listed in <see cref="Log"/>.</summary>
    public void Attach(PhoneEngine engine)
    {
        _engine = engine;
        if (_node is not null) engine.AttachPeer(_node.Calls);
        engine.Changed += () =>
        {
            foreach (var c in engine.Recent.Where(c => PhoneEngine.IsPeer(c.Id) && !_doc.Logged.Contains(c.Id)).ToList())
            {
                lock (_gate) _doc.Logged.Add(c.Id);
                Log.Add(LocalCallEntry.Of(c, "peer"));
            }
        };
    }

    /// <summary>Calls a paired device; the call id, or null when it cannot be called.</summary>
    public string? Call(string hex) =>
        Enabled && Device(hex) is { } d ? _engine?.Dial(PhoneEngine.PeerPrefix + hex, d.Shown) : null;

    /// <summary>Changes the settings; turning P2P on or off starts or stops the node.</summary>
    public void Update(Func<PeerSettings, PeerSettings> change)
    {
        var before = _doc.Settings;
        var changed = change(before);
        var after = changed with { Name = PeerSettings.Clamp(changed.Name) };
        if (after == before) return;
        Save(_doc with { Settings = after });
        if (after.Enabled && _node is null) StartNode();
        else if (!after.Enabled && _node is not null) StopNode();
        Apply();
        Changed?.Invoke();
    }

    /// <summary>Forgets everything: key, paired devices, settings and the call list.</summary>
    public void Wipe()
    {
        StopNode();
        foreach (var file in new[] { "p2p.key", "p2p.json" }) File.Delete(Path.Combine(_dir, file));
        Log.Clear();
        _keyError = false;
        _doc = new Doc(new PeerSettings(), [], []);
        Changed?.Invoke();
    }

    public void SetAlias(string hex, string alias) => Change(hex, d => d with { Alias = alias.Length == 0 ? null : alias });

    public void MarkVerified(string hex) => Change(hex, d => d with { Verified = true });

    /// <summary>Removes the pairing here and tells the device.</summary>
    public void Unpair(string hex)
    {
        if (Device(hex) is not { } d) return;
        lock (_gate) Save(_doc with { Devices = [.. _doc.Devices.Where(x => x.Hex != hex)] });
        if (_node is not null && ParseAddress(d.Endpoint) is { } at) _ = _node.UnpairAsync(at, CancellationToken.None);
        Changed?.Invoke();
    }

    /// <summary>The 12-digit safety number both devices show for their pair; null for an unknown device.</summary>
    public void SafetyNumber(string hex, Action<string?> done)
    {
        if (Device(hex) is not { } d || _node is null || Identity() is not { } me) { done(null); return; }
        var keys = new[] { me.Public, d.PublicKey }.Order(StringComparer.Ordinal);
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(string.Join("|", keys)));
        done((BitConverter.ToUInt64(hash, 0) % 1_000_000_000_000UL).ToString("D12", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Whether the device answers directly: "ok", "lan_isolated", "mdns_blocked", "different_networks", "unreachable".</summary>
    public void CheckDirect(string hex, Action<string> done)
    {
        if (_node is not { } node) { done("unreachable"); return; }
        var at = ParseAddress(Device(hex)?.Endpoint);
        _ = Task.Run(async () => done(await node.CheckAsync(hex, at, CancellationToken.None)));
    }

    /// <summary>While the add page is open, pairing requests are accepted.</summary>
    public void SetAddDeviceOpen(bool open)
    {
        if (_node is not null) _node.PairOpen = open;
    }

    public void PairQrShow(Action<string> link) => PairLinkShow(link);

    public void PairLinkShow(Action<string> link)
    {
        if (_node is not null) link(_node.PairLink());
    }

    /// <summary>Pairs through a link (<c>…/p2p/pair?…&amp;addr=&amp;token=</c>); the device, or null when it failed.</summary>
    public void PairWithLink(string text, Action<PeerDevice?> done)
    {
        if (_node is null || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)) { done(null); return; }
        var q = uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2))
            .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "", StringComparer.Ordinal);
        if (ParseAddress(q.GetValueOrDefault("addr")) is not { } at || _node.PairByCode(at, q.GetValueOrDefault("token")) is not { } sid)
        {
            done(null);
            return;
        }
        void Watch()
        {
            if (_node?.Sas is not { } s || s.Sid != sid) return;
            if (s.St == "done") { Changed -= Watch; done(Device(q.GetValueOrDefault("hex") ?? "")); }
            else if (s.St == "aborted") { Changed -= Watch; done(null); }
        }
        Changed += Watch;
    }

    /// <summary>Starts pairing with a device's address; null when it cannot start.</summary>
    public string? PairByCode(IPEndPoint at) => _node?.PairByCode(at);

    public void PairCodeAnswer(string sid, bool match) => _node?.PairCodeAnswer(sid, match);
    public void PairCodeCancel(string sid) => _node?.PairCodeCancel(sid);
    public void SasDismiss() => _node?.SasDismiss();

    /// <summary>"ip:port" this device can be paired at.</summary>
    public IReadOnlyList<string> MyAddresses() => _node?.Addresses() ?? [];

    /// <summary>"192.168.1.5", "192.168.1.5:47123" or "[fe80::1]:47123"; null when it is no address.</summary>
    public static IPEndPoint? ParseAddress(string? text)
    {
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        if (IPEndPoint.TryParse(s, out var ep) && ep.Address.ToString() != "0.0.0.0")
            return ep.Port == 0 ? new IPEndPoint(ep.Address, PeerNode.DefaultPort) : ep;
        return null;
    }

    /// <summary>The paired devices as lamps on the board.</summary>
    public IReadOnlyList<LampRow> Rows() =>
        [.. _doc.Devices.Select(d => new LampRow("peer:" + d.Hex, d.Shown, PhoneEngine.PeerPrefix + d.Hex, LampSource.Peer, d.Lamp,
            Peer: d.Reach.Length > 0 ? d.Reach : null))];

    /// <summary>While a board shows the lamps, paired devices are asked how they are every ten seconds.</summary>
    public void WatchPresence(bool on)
    {
        _presence?.Dispose();
        _presence = on ? new Timer(_ => _ = PingAllAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(10)) : null;
    }

    /// <summary>The network changed: presence is asked again.</summary>
    public void OnNetworkChanged()
    {
        if (_node is not null) _ = PingAllAsync();
    }

    public void Dispose()
    {
        _presence?.Dispose();
        _node?.Dispose();
    }

    private async Task PingAllAsync()
    {
        if (_node is not { } node) return;
        foreach (var d in _doc.Devices.ToList())
        {
            var at = ParseAddress(d.Endpoint) ?? node.Nearby.FirstOrDefault(n => n.Hex == d.Hex).At;
            var busy = at is null ? null : await node.PingAsync(d.Hex, at, CancellationToken.None);
            Change(d.Hex, x => x with
            {
                Lamp = busy is null ? BlfLamp.State.Offline : busy.Value ? BlfLamp.State.Busy : BlfLamp.State.Idle,
                Reach = busy is null ? "" : "lan",
                Endpoint = busy is null ? x.Endpoint : at?.ToString(),
            });
        }
    }

    private IReadOnlyList<NearbyPeer> Nearby() => _node is null ? []
        : [.. _node.Nearby.Select(n => new NearbyPeer(n.Name, Device(n.Hex)?.Hex, [n.At]))];

    private PeerIdentity? Identity()
    {
        try { return PeerIdentity.Load(Path.Combine(_dir, "p2p.key")); }
        catch (Exception e) when (e is IOException or FormatException or CryptographicException or UnauthorizedAccessException)
        {
            _log.Warn("p2p", "ключ устройства не читается: " + e.Message);
            _keyError = true;
            return null;
        }
    }

    private void StartNode()
    {
        if (Identity() is not { } me) return;
        var node = new PeerNode(me, () => _doc.Settings.Name, hex => Device(hex)?.PublicKey, _log);
        node.Calls.EndpointOf = hex => ParseAddress(Device(hex)?.Endpoint) ?? node.Nearby.FirstOrDefault(n => n.Hex == hex).At;
        node.Calls.Audio = _audio;
        node.Event += OnNode;
        // Set before Start: its first announcement goes out at once, so a hidden device must not send it.
        node.Announce = _doc.Settings.Visibility != "off";
        try { node.Start(); }
        catch (System.Net.Sockets.SocketException e)
        {
            _log.Warn("p2p", "узел не запустился: " + e.Message);
            node.Dispose();
            return;
        }
        _node = node;
        Apply();
        _engine?.AttachPeer(node.Calls);
    }

    private void StopNode()
    {
        _node?.Dispose();
        _node = null;
    }

    private void Apply()
    {
        if (_node is null) return;
        _node.Announce = _doc.Settings.Visibility != "off";
        _node.RejectStrangers = _doc.Settings.Strangers != "show";
    }

    private void OnNode(PeerEvent e)
    {
        switch (e)
        {
            case PeerEvent.Paired p:
                var device = new PeerDevice(p.Hex, p.Name, p.PublicKey, Endpoint: p.At.ToString(),
                    Lamp: BlfLamp.State.Idle, Reach: "lan");
                lock (_gate) Save(_doc with { Devices = [.. _doc.Devices.Where(d => d.Hex != p.Hex), device] });
                Paired?.Invoke(device);
                break;
            case PeerEvent.Unpaired u:
                lock (_gate) Save(_doc with { Devices = [.. _doc.Devices.Where(d => d.Hex != u.Hex)] });
                break;
            case PeerEvent.Presence s:
                Change(s.Hex, d => d with { Lamp = s.Busy ? BlfLamp.State.Busy : BlfLamp.State.Idle, Reach = "lan",
                    Endpoint = s.At?.ToString() ?? d.Endpoint }, silent: true);
                break;
        }
        Changed?.Invoke();
    }

    private void Change(string hex, Func<PeerDevice, PeerDevice> f, bool silent = false)
    {
        lock (_gate)
        {
            if (Device(hex) is not { } d || f(d) is var next && next == d) return;
            Save(_doc with { Devices = [.. _doc.Devices.Select(x => x.Hex == hex ? next : x)] });
        }
        if (!silent) Changed?.Invoke();
    }

    private Doc Load()
    {
        try
        {
            var file = Path.Combine(_dir, "p2p.json");
            if (File.Exists(file) && JsonSerializer.Deserialize<Doc>(File.ReadAllText(file), Json) is { } doc)
                return doc with { Devices = doc.Devices ?? [], Logged = doc.Logged ?? [] };
        }
        catch (JsonException e) { _log.Warn("p2p", "настройки P2P не читаются: " + e.Message); }
        return new Doc(new PeerSettings(), [], []);
    }

    private void Save(Doc doc)
    {
        _doc = doc with { Logged = [.. doc.Logged.TakeLast(200)] };
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "p2p.json"), JsonSerializer.Serialize(_doc, Json));
    }
}
