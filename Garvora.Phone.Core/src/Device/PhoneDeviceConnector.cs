using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Phone.Api;

namespace Garvora.Phone.Device;

/// <summary>
/// The lines of this device: one per place it is connected to, one of them in view
/// (<see cref="Account"/>). Connects and disconnects places through the cloud, keeps the lines
/// (with their SIP passwords) in the secret store, and notices places it has lost.
/// </summary>
public sealed class PhoneDeviceConnector
{
    private const string LinesSecret = "phone.lines";
    private const string DeviceSecret = "phone.device-id";
    // TURN credentials this close to their expiry are renewed.
    private static readonly TimeSpan TransportRenewBefore = TimeSpan.FromMinutes(10);

    private readonly ISecretStore _secrets;
    private readonly Func<string, PhoneApi> _apiFor;
    private readonly Func<string, StatusApi> _statusFor;
    private readonly ICoreLog _log;
    private readonly object _gate = new();
    private Stored _state;
    private readonly List<PlaceLoss> _losses = new();

    /// <param name="apiFor">the cloud API of a brand ("" is the main brand)</param>
    /// <param name="statusFor">the status endpoint of a brand</param>
    public PhoneDeviceConnector(ISecretStore secrets, Func<string, PhoneApi> apiFor, Func<string, StatusApi> statusFor, ICoreLog log)
    {
        _secrets = secrets;
        _apiFor = apiFor;
        _statusFor = statusFor;
        _log = log;
        _state = Load();
        DeviceId = secrets.Read(DeviceSecret) ?? NewDeviceId(secrets);
    }

    /// <summary>This installation's device id, made once and kept.</summary>
    public string DeviceId { get; }

    /// <summary>The line in view; null when the device is connected nowhere.</summary>
    public PhoneDeviceAccount? Account
    {
        get
        {
            lock (_gate) return _state.Lines.FirstOrDefault(l => LineKey(l) == _state.View) ?? _state.Lines.FirstOrDefault();
        }
    }

    /// <summary>Every line of the device.</summary>
    public IReadOnlyList<PhoneDeviceAccount> Lines
    {
        get { lock (_gate) return _state.Lines.ToList(); }
    }

    /// <summary>The lines other than the one in view.</summary>
    public IReadOnlyList<PhoneDeviceAccount> Others =>
        Account is { } view ? Lines.Where(l => LineKey(l) != LineKey(view)).ToList() : Lines;

    /// <summary>The user disconnected the last line on purpose: the connect screen does not connect by itself.</summary>
    public bool HeldOff
    {
        get { lock (_gate) return _state.HeldOff; }
    }

    /// <summary>The last status the cloud gave for the line in view.</summary>
    public PhoneDeviceStatus? LastStatus { get; private set; }

    /// <summary>Places lost and not yet shown to the user, oldest first.</summary>
    public IReadOnlyList<PlaceLoss> PendingLosses
    {
        get { lock (_gate) return _losses.ToList(); }
    }

    /// <summary>A place was lost; raised on the thread that found it.</summary>
    public event Action<PlaceLoss>? PlaceLost;

    /// <summary>A line's key: its place and connection.</summary>
    public static string LineKey(PhoneDeviceAccount account) =>
        $"{account.OwnerId}/{account.LocationId}/{account.ConnectionId}";

    /// <summary>The name this computer gets in the device lists.</summary>
    public static string DeviceLabel(string machineName) =>
        string.IsNullOrWhiteSpace(machineName) ? "Linux" : $"{machineName.Trim()} (Linux)";

    /// <summary>The line with this key, or else the line at this location.</summary>
    public PhoneDeviceAccount? Find(string place) =>
        Lines.FirstOrDefault(l => LineKey(l) == place) ?? Lines.FirstOrDefault(l => l.LocationId == place);

    /// <summary>The line a call's place names (a line key).</summary>
    public PhoneDeviceAccount? LineOf(string placeId) => Find(placeId);

    public bool IsRevoked(PhoneDeviceAccount account) => account.Revoked;

    /// <summary>Puts the line with this key in view; false when the device has no such line.</summary>
    public bool SwitchView(string key)
    {
        lock (_gate)
        {
            if (_state.Lines.All(l => LineKey(l) != key)) return false;
            _state = _state with { View = key };
            Save();
        }
        LastStatus = null;
        return true;
    }

    /// <summary>The shown losses are cleared.</summary>
    public void AcknowledgeLosses()
    {
        lock (_gate) _losses.Clear();
    }

    /// <summary>
    /// Connects this device to a place: <c>POST …/places/{owner}/{location}/devices</c>. The new line
    /// comes into view unless <paramref name="keepView"/> and a line is already in view.
    /// </summary>
    public async Task<ConnectOutcome> ConnectAsync(string ownerId, PhoneLocation location, string brand, string label,
        bool keepView, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["deviceId"] = DeviceId, ["label"] = label, ["platform"] = "desktop", ["os"] = "linux",
        };
        PhoneDeviceConnection made;
        try
        {
            made = await _apiFor(brand).SendAsync<PhoneDeviceConnection>(HttpMethod.Post,
                PhoneApi.PlacePath(ownerId, location.Id, "/devices"), body, PhoneApi.NewRequestId(), ct).ConfigureAwait(false);
        }
        catch (PhoneApiException e)
        {
            _log.Info("device", $"connect {location.Id}: {e.Status} {e.Code}");
            return e switch
            {
                { Offline: true } => new ConnectOutcome.Offline(),
                { Code: "no_extension" } => new ConnectOutcome.NoExtension(),
                { Code: "self_service_disabled" } => new ConnectOutcome.SelfServiceDisabled(),
                { Code: "device_limit" } => new ConnectOutcome.DeviceLimit(DevicesOf(e.Answer)),
                { Code: "not_deployed" } => new ConnectOutcome.NotDeployed(),
                { Code: "pbx_not_ready" } => new ConnectOutcome.PbxNotReady(),
                _ => new ConnectOutcome.Failed(e.Status, e.Code),
            };
        }
        var account = new PhoneDeviceAccount(ownerId, location.Id, made.LocationName ?? location.Name, made.ConnectionId,
            made.Extension, made.DisplayName, made.Sip, made.Transport ?? PhoneTransport.None, brand);
        lock (_gate)
        {
            var lines = _state.Lines.Where(l => !(l.OwnerId == ownerId && l.LocationId == location.Id)).Append(account).ToList();
            var view = keepView && _state.View is { } v && lines.Any(l => LineKey(l) == v) ? v : LineKey(account);
            _state = new Stored(lines, view, false);
            Save();
        }
        return new ConnectOutcome.Connected(account);
    }

    /// <summary>
    /// Disconnects this device from the line's place (<c>DELETE …/devices/{deviceId}</c>) and drops
    /// the line; another line, if any, comes into view. An already-gone device counts as done.
    /// </summary>
    public async Task DisconnectAsync(PhoneDeviceAccount account, CancellationToken ct = default)
    {
        try
        {
            await _apiFor(account.Brand).SendAsync(HttpMethod.Delete,
                PhoneApi.PlacePath(account.OwnerId, account.LocationId, $"/devices/{Uri.EscapeDataString(DeviceId)}"),
                null, PhoneApi.NewRequestId(), ct).ConfigureAwait(false);
        }
        catch (PhoneApiException e) when (e.Status == 404) { }
        lock (_gate)
        {
            var lines = _state.Lines.Where(l => LineKey(l) != LineKey(account)).ToList();
            _state = new Stored(lines, _state.View == LineKey(account) ? lines.Select(LineKey).FirstOrDefault() : _state.View,
                lines.Count == 0);
            Save();
        }
        LastStatus = null;
    }

    /// <summary>Forgets every line (sign-out); the device id stays.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _state = new Stored([], null, false);
            _losses.Clear();
            _secrets.Delete(LinesSecret);
        }
        LastStatus = null;
    }

    /// <summary>
    /// Asks the cloud about every line (<see cref="StatusApi"/>): a place that took the line away is
    /// dropped, a revoked line is marked, and each loss is queued and raised. The status of the
    /// line in view is kept in <see cref="LastStatus"/>.
    /// </summary>
    public async Task VerifyAsync(CancellationToken ct = default)
    {
        var view = Account;
        foreach (var line in Lines)
        {
            PhoneDeviceStatus status;
            try
            {
                status = await _statusFor(line.Brand).ReportAsync(line.OwnerId, line.LocationId, DeviceId, line.ConnectionId,
                    null, ct).ConfigureAwait(false);
            }
            catch (PhoneApiException e) when (e.Status is 403 or 404 or 410)
            {
                // 403: the person is no longer staff of the place; 404/410: the place or the line is gone.
                status = new PhoneDeviceStatus(false, e.Status == 403 ? "staffRemoved" : "deleted");
            }
            catch (PhoneApiException e)
            {
                _log.Warn("device", $"status {line.LocationId}: {e.Status} {e.Code}");
                continue;
            }
            if (view is not null && LineKey(line) == LineKey(view)) LastStatus = status;
            if (status.Connected)
            {
                if (line.Revoked) Replace(line, line with { Revoked = false });
                continue;
            }
            var reason = status.LossReason switch
            {
                "staffRemoved" => PlaceLossReason.StaffRemoved,
                "deviceRevoked" => PlaceLossReason.DeviceRevoked,
                _ => PlaceLossReason.Deleted,
            };
            Lose(line, reason);
        }
    }

    /// <summary>
    /// Renews the line's relay credentials (<c>GET …/devices/{deviceId}/transport</c>) when forced or
    /// when they are about to expire.
    /// </summary>
    public async Task RefreshTransportIfDueAsync(bool force = false, CancellationToken ct = default)
    {
        if (Account is not { } line) return;
        var due = force || line.Transport.TurnExpiresAt is { } exp && exp - DateTimeOffset.UtcNow < TransportRenewBefore;
        if (!due) return;
        PhoneTransport transport;
        try
        {
            transport = await _apiFor(line.Brand).SendAsync<PhoneTransport>(HttpMethod.Get,
                PhoneApi.PlacePath(line.OwnerId, line.LocationId, $"/devices/{Uri.EscapeDataString(DeviceId)}/transport"), ct: ct)
                .ConfigureAwait(false);
        }
        catch (PhoneApiException e)
        {
            // Callers treat any failed renewal as an HTTP failure and keep the credentials they hold.
            throw new HttpRequestException($"{e.Status} {e.Code}", e);
        }
        Replace(line, line with { Transport = transport });
    }

    private void Lose(PhoneDeviceAccount line, PlaceLossReason reason)
    {
        var withdrawn = reason != PlaceLossReason.DeviceRevoked;
        if (!withdrawn && line.Revoked) return;
        var loss = new PlaceLoss(line.OwnerId, line.LocationId, line.LocationName, reason, withdrawn);
        lock (_gate)
        {
            var lines = withdrawn
                ? _state.Lines.Where(l => LineKey(l) != LineKey(line)).ToList()
                : _state.Lines.Select(l => LineKey(l) == LineKey(line) ? l with { Revoked = true } : l).ToList();
            var view = lines.Any(l => LineKey(l) == _state.View) ? _state.View : lines.Select(LineKey).FirstOrDefault();
            _state = _state with { Lines = lines, View = view };
            _losses.Add(loss);
            Save();
        }
        _log.Info("device", $"place lost {line.LocationId}: {reason}");
        PlaceLost?.Invoke(loss);
    }

    private void Replace(PhoneDeviceAccount old, PhoneDeviceAccount now)
    {
        lock (_gate)
        {
            _state = _state with { Lines = _state.Lines.Select(l => LineKey(l) == LineKey(old) ? now : l).ToList() };
            Save();
        }
    }

    private static IReadOnlyList<PhoneDevice> DevicesOf(JsonElement answer)
    {
        try
        {
            return answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("devices", out var list)
                ? list.Deserialize<List<PhoneDevice>>(PhoneJson.Options) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }

    private Stored Load()
    {
        try
        {
            return _secrets.Read(LinesSecret) is { } json
                ? JsonSerializer.Deserialize<Stored>(json, PhoneJson.Options) ?? Stored.Empty
                : Stored.Empty;
        }
        catch (JsonException e)
        {
            _log.Warn("device", "stored lines unreadable: " + e.Message);
            return Stored.Empty;
        }
    }

    private void Save() => _secrets.Write(LinesSecret, JsonSerializer.Serialize(_state, PhoneJson.Options));

    private static string NewDeviceId(ISecretStore secrets)
    {
        var id = Guid.NewGuid().ToString("N");
        secrets.Write(DeviceSecret, id);
        return id;
    }

    /// <summary>The lines as kept: all of them, the key in view, and the held-off mark.</summary>
    private sealed record Stored(IReadOnlyList<PhoneDeviceAccount> Lines, string? View, bool HeldOff)
    {
        public static readonly Stored Empty = new([], null, false);
    }

    /// <summary>The connect answer: the connection made for this device, the user's number there, and the line's SIP login and transport.</summary>
    private sealed record PhoneDeviceConnection(string ConnectionId, string? Extension, string? DisplayName,
        string? LocationName, PhoneSipCredentials Sip, PhoneTransport? Transport);
}
