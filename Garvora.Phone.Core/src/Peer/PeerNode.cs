using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Peer.Events;

namespace Garvora.Peer;

/// <summary>
/// This device's key: an ECDSA P-256 key kept in a file; its <see cref="Hex"/> (16 hex digits of the
/// SHA-256 of the public key) names the device to its peers.
/// </summary>
public sealed class PeerIdentity
{
    private PeerIdentity(ECDsa key)
    {
        Key = key;
        Public = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        Hex = HexOf(Public);
    }

    public ECDsa Key { get; }
    public string Public { get; }
    public string Hex { get; }

    /// <summary>The key in the file, or a new one written there; throws when the file is unreadable.</summary>
    public static PeerIdentity Load(string file)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(file)) key.ImportPkcs8PrivateKey(Convert.FromBase64String(File.ReadAllText(file).Trim()), out _);
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        }
        return new PeerIdentity(key);
    }

    public static string HexOf(string publicKey) =>
        Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(publicKey)))[..16];

    public string Sign(string text) => Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

    public static bool Verify(string publicKey, string text, string signature)
    {
        try
        {
            using var k = ECDsa.Create();
            k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return k.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }
}

/// <summary>A newline-delimited JSON connection to another device.</summary>
internal sealed class PeerLink(TcpClient tcp) : IDisposable
{
    private readonly StreamReader _in = new(tcp.GetStream(), Encoding.UTF8);
    private readonly StreamWriter _out = new(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    private readonly SemaphoreSlim _write = new(1, 1);

    public IPEndPoint? Remote => tcp.Client.RemoteEndPoint as IPEndPoint;

    public async Task SendAsync(JsonObject m)
    {
        await _write.WaitAsync();
        try { await _out.WriteLineAsync(m.ToJsonString()); }
        finally { _write.Release(); }
    }

    /// <summary>The next message; null when the other side closed.</summary>
    public async Task<JsonObject?> ReadAsync(CancellationToken ct)
    {
        var line = await _in.ReadLineAsync(ct);
        return line is null ? null : JsonNode.Parse(line) as JsonObject;
    }

    public void Dispose() => tcp.Dispose();
}

/// <summary>
/// This device on the local network: listens for its peers over TCP (pairing, presence, direct
/// checks, calls), announces itself by UDP multicast so nearby devices list it, and pairs with a
/// 6-digit code both people compare. Calls to and from peers go through <see cref="PeerCalls"/>.
/// </summary>
public sealed partial class PeerNode : IDisposable
{
    /// <summary>The listening port tried first; a busy one falls back to any free port.</summary>
    public const int DefaultPort = 47123;
    private static readonly IPEndPoint Group = new(IPAddress.Parse("239.255.71.84"), 47124);
    private static readonly TimeSpan TokenLife = TimeSpan.FromSeconds(120);

    /// <summary>A pairing's code comparison: its state ("connecting", "compare", "waiting", "done", "aborted"), code, other device's name, session id, and why it ended.</summary>
    public sealed record SasState(string St, string? Code, string Name, string Sid, string? Reason = null);

    private readonly PeerIdentity _me;
    private readonly Func<string> _name;
    private readonly Func<string, string?> _paired;
    private readonly ICoreLog _log;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<string, (string Name, IPEndPoint At, DateTime Seen)> _nearby = new();
    private readonly Queue<DateTime> _failures = new();
    private TcpListener? _listener;
    private UdpClient? _announce;
    private string? _token;
    private DateTime _tokenUntil;
    private Pairing? _pairing;

    /// <param name="paired">the stored public key of a paired device by its hex; null for strangers</param>
    public PeerNode(PeerIdentity me, Func<string> name, Func<string, string?> paired, ICoreLog log)
    {
        _me = me;
        _name = name;
        _paired = paired;
        _log = log;
        Calls = new PeerCalls(this);
    }

    public event Action<PeerEvent>? Event;

    public string Hex => _me.Hex;
    public int Port { get; private set; }
    /// <summary>Why the neighbour announcement could not start; null when it runs.</summary>
    public string? MdnsError { get; private set; }
    /// <summary>Pairing requests are taken while the add-device page is open (or with a link's token).</summary>
    public bool PairOpen { get; set; }
    /// <summary>Announce this device to neighbours.</summary>
    public bool Announce { get; set; } = true;
    /// <summary>Incoming calls from unpaired devices are refused.</summary>
    public bool RejectStrangers { get; set; } = true;
    public SasState? Sas => _pairing?.State;
    public PeerCalls Calls { get; }

    public IReadOnlyList<(string Hex, string Name, IPEndPoint At)> Nearby =>
        [.. _nearby.Where(n => DateTime.UtcNow - n.Value.Seen < TimeSpan.FromSeconds(20)).Select(n => (n.Key, n.Value.Name, n.Value.At))];

    /// <summary>Starts listening and announcing.</summary>
    public void Start()
    {
        var port = int.TryParse(Environment.GetEnvironmentVariable("GARVORA_PEER_PORT"), out var p) ? p : DefaultPort;
        try { _listener = new TcpListener(IPAddress.Any, port); _listener.Start(); }
        catch (SocketException) { _listener = new TcpListener(IPAddress.Any, 0); _listener.Start(); }
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _log.Info("p2p", $"узел {Hex} слушает порт {Port}");
        _ = AcceptLoopAsync(_listener, _stop.Token);
        try
        {
            _announce = new UdpClient(AddressFamily.InterNetwork);
            _announce.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _announce.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
            _announce.JoinMulticastGroup(Group.Address);
            _announce.MulticastLoopback = true;
            _ = ListenNeighboursAsync(_announce, _stop.Token);
            _ = AnnounceLoopAsync(_announce, _stop.Token);
        }
        catch (SocketException e)
        {
            MdnsError = e.Message;
            _log.Warn("p2p", "объявление в сети недоступно: " + e.Message);
        }
    }

    /// <summary>"ip:port" of every local IPv4 address this device is reachable at.</summary>
    public IReadOnlyList<string> Addresses() =>
        [.. NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => $"{a.Address}:{Port}")];

    /// <summary>A one-time pairing link (valid two minutes) carrying this device's address and token.</summary>
    public string PairLink()
    {
        _token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        _tokenUntil = DateTime.UtcNow + TokenLife;
        var addr = Addresses().FirstOrDefault() ?? $"127.0.0.1:{Port}";
        return $"garvora-phone://p2p/pair?hex={Hex}&addr={Uri.EscapeDataString(addr)}&token={_token}&name={Uri.EscapeDataString(_name())}";
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        _announce?.Dispose();
        Calls.Dispose();
    }

    private void Raise(PeerEvent e) => Event?.Invoke(e);

    // ----- connections --------------------------------------------------------------------------

    /// <summary>
    /// Opens a signed link to a device for a purpose; the other side's hello, or null when refused or,
    /// for the paired device <paramref name="hex"/>, when another key answers.
    /// </summary>
    internal async Task<(PeerLink Link, JsonObject Hello)?> ConnectAsync(IPEndPoint at, string purpose, JsonObject? extra,
        CancellationToken ct, string? hex = null)
    {
        var tcp = new TcpClient();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await tcp.ConnectAsync(at, timeout.Token);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            // Nothing listens at an address that refuses: a device announced there is off.
            if (e is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
                foreach (var gone in _nearby.Where(n => n.Value.At.Equals(at))) _nearby.TryRemove(gone);
            tcp.Dispose();
            return null;
        }
        var link = new PeerLink(tcp);
        await link.SendAsync(Hello(purpose, extra));
        var hello = await link.ReadAsync(ct);
        if (hello is null || !Valid(hello) || (string?)hello["t"] != "hello" || hex is not null && (string?)hello["pub"] != _paired(hex))
        {
            link.Dispose();
            return null;
        }
        return (link, hello);
    }

    internal JsonObject Hello(string purpose, JsonObject? extra = null)
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var m = new JsonObject
        {
            ["t"] = "hello", ["hex"] = Hex, ["name"] = _name(), ["pub"] = _me.Public, ["purpose"] = purpose, ["ts"] = ts,
            ["port"] = Port, ["sig"] = _me.Sign($"{purpose}|{ts}|{Hex}"),
        };
        foreach (var (k, v) in extra ?? []) m[k] = v?.DeepClone();
        return m;
    }

    /// <summary>The hello is signed by the key its hex names, within five minutes.</summary>
    private static bool Valid(JsonObject hello) =>
        (string?)hello["pub"] is { } pub && (string?)hello["hex"] == PeerIdentity.HexOf(pub)
        && (long?)hello["ts"] is { } ts && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) < 300
        && (string?)hello["sig"] is { } sig && PeerIdentity.Verify(pub, $"{hello["purpose"]}|{ts}|{hello["hex"]}", sig);

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(ct); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = ServeAsync(new PeerLink(tcp), ct);
        }
    }

    private async Task ServeAsync(PeerLink link, CancellationToken ct)
    {
        var keep = false;
        try
        {
            if (await link.ReadAsync(ct) is not { } hello || !Valid(hello)) return;
            var hex = (string)hello["hex"]!;
            var paired = _paired(hex) is { } stored && stored == (string?)hello["pub"];
            switch ((string?)hello["purpose"])
            {
                case "pair":
                    keep = await ServePairAsync(link, hello, ct);
                    break;
                case "ping" when paired:
                    await link.SendAsync(Hello("ping", new JsonObject { ["busy"] = Calls.Busy }));
                    Raise(new PeerEvent.Presence(hex, Endpoint(link, hello), (bool?)hello["busy"] == true));
                    break;
                case "check":
                    await link.SendAsync(Hello("check"));
                    break;
                case "unpair" when paired:
                    await link.SendAsync(Hello("unpair"));
                    Raise(new PeerEvent.Unpaired(hex));
                    break;
                case "call":
                    keep = true;
                    await link.SendAsync(Hello("call"));
                    _ = Calls.ServeAsync(link, hello, paired, ct);
                    break;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or System.Text.Json.JsonException or OperationCanceledException)
        {
            _log.Info("p2p", "входящее соединение оборвалось: " + e.Message);
        }
        finally
        {
            if (!keep) link.Dispose();
        }
    }

    private static IPEndPoint? Endpoint(PeerLink link, JsonObject hello) =>
        link.Remote is { } r && (int?)hello["port"] is { } port ? new IPEndPoint(r.Address, port) : null;

    // ----- presence, checks, unpair ---------------------------------------------------------------

    /// <summary>Asks a paired device how it is; null when it does not answer.</summary>
    public async Task<bool?> PingAsync(string hex, IPEndPoint at, CancellationToken ct)
    {
        if (await ConnectAsync(at, "ping", new JsonObject { ["busy"] = Calls.Busy }, ct, hex) is not var (link, hello)) return null;
        using (link) return (bool?)hello["busy"] == true;
    }

    /// <summary>
    /// Whether the paired device answers directly: "ok", or why not ("lan_isolated": it announces itself
    /// here but does not answer; "unreachable": it does not answer, or another key does).
    /// </summary>
    public async Task<string> CheckAsync(string hex, IPEndPoint? at, CancellationToken ct)
    {
        if (at is null) return MdnsError is null ? "different_networks" : "mdns_blocked";
        if (await ConnectAsync(at, "check", null, ct) is not var (link, hello))
            return Nearby.Any(n => n.Hex == hex) ? "lan_isolated" : "unreachable";
        link.Dispose();
        return (string?)hello["pub"] == _paired(hex) ? "ok" : "unreachable";
    }

    /// <summary>Tells a device the pairing is gone (best effort).</summary>
    public async Task UnpairAsync(IPEndPoint at, CancellationToken ct)
    {
        if (await ConnectAsync(at, "unpair", null, ct) is var (link, _)) link.Dispose();
    }

    // ----- neighbours -------------------------------------------------------------------------------

    private async Task AnnounceLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (Announce)
            {
                var m = Encoding.UTF8.GetBytes(new JsonObject { ["hex"] = Hex, ["name"] = _name(), ["port"] = Port }.ToJsonString());
                try { await udp.SendAsync(m, Group, ct); }
                catch (SocketException e) { MdnsError = e.Message; }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task ListenNeighboursAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(ct); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            try
            {
                if (JsonNode.Parse(r.Buffer) is not JsonObject m || (string?)m["hex"] is not { } hex || hex == Hex
                    || (int?)m["port"] is not { } port) continue;
                var fresh = !_nearby.ContainsKey(hex);
                _nearby[hex] = ((string?)m["name"] ?? "", new IPEndPoint(r.RemoteEndPoint.Address, port), DateTime.UtcNow);
                if (fresh) Raise(new PeerEvent.Nearby());
            }
            catch (System.Text.Json.JsonException) { }
        }
    }
}
