using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Garvora.Auth;
using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Device;
using Garvora.Phone.Discovery;

namespace Garvora.Phone;

// The places this device can connect to, across the cloud's brands.
public sealed partial class PhoneHost
{
    private readonly ConcurrentDictionary<string, BrandInfo> _brands = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, AuthSessions> _brandSessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, PhoneApi> _brandApis = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, StatusApi> _brandStatus = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, IReadOnlyList<PhoneDeviceAccount>> _unlinked = new(StringComparer.Ordinal);

    /// <summary>The search of the person's places at the other brands.</summary>
    public BrandHub BrandHub { get; }

    /// <summary>The brand of the signed-in session (its domain).</summary>
    public string MainBrand => Auth.Sessions.Brand.Domain;

    /// <summary>This device holds lines of more than one brand.</summary>
    public bool MultiBrand => Connector.Lines.Select(BrandOf).Distinct().Count() > 1;

    /// <summary>The brand of the line at a place; the main brand when no line is there.</summary>
    public string BrandOfPlace(string ownerId, string locationId) =>
        Connector.Lines.FirstOrDefault(l => l.OwnerId == ownerId && l.LocationId == locationId) is { } line ? BrandOf(line) : MainBrand;

    /// <summary>The brand a call runs under, shown while lines of several brands are held.</summary>
    public string? CallBrandLine(PhoneCallView call) =>
        MultiBrand && Engine?.PlaceOf(call.Id) is { } key && Connector.Find(key) is { } line ? BrandOf(line) : null;

    /// <summary>The owner of a place run by somebody else than the signed-in business; null for the person's own.</summary>
    public string? ForeignOwner(string ownerId, string? locationId) =>
        ownerId.Length > 0 && ownerId != SessionOwner ? ownerId : null;

    /// <summary>A push of a brand or a connection this device holds no line of.</summary>
    public bool ForeignPush(string? brand, string? connectionId)
    {
        var of = string.IsNullOrEmpty(brand) ? MainBrand : brand;
        return !Connector.Lines.Any(l => BrandOf(l) == of && (connectionId is null || l.ConnectionId == connectionId));
    }

    /// <summary>The cloud API of a brand; "" and the main brand give <see cref="Api"/>.</summary>
    public PhoneApi ApiForBrand(string brand) => brand.Length == 0 || brand == MainBrand ? Api
        : _brandApis.GetOrAdd(brand, b => new PhoneApi(Brands.ApiRoot(InfoOf(b)), SessionOf(b).CurrentIdTokenAsync, _http) { Telemetry = Api.Telemetry });

    private StatusApi StatusFor(string brand) => brand.Length == 0 || brand == MainBrand ? StatusApi
        : _brandStatus.GetOrAdd(brand, b => new StatusApi(Brands.ApiRoot(InfoOf(b)), SessionOf(b).CurrentIdTokenAsync, _http) { Telemetry = Api.Telemetry });

    /// <summary>Starts the search of the other brands; a password sign-in's credential is held for it.</summary>
    public Task StartBrandsAsync(DiscoveryCredential? credential = null) => BrandHub.StartAsync(credential);

    /// <summary>Forgets the password the brands' search held.</summary>
    public void DropHeldCredential() => BrandHub.DropHeld();

    /// <summary>Disconnects this device from every place of a brand; the brand can be reconnected later.</summary>
    public async Task DisconnectBrandAsync(string brand)
    {
        var lines = Connector.Lines.Where(l => BrandOf(l) == brand).ToList();
        foreach (var line in lines) await Connector.DisconnectAsync(line);
        _unlinked[brand] = lines;
        BrandHub.Disconnected(brand);
        Engine?.Register();
        if (ResyncPush is { } resync) await resync();
    }

    /// <summary>The places of the main brand and of the brands the search found the person at.</summary>
    public async Task<PhonePlaceList?> PlacesAsync()
    {
        var main = await Api.PlacesAsync();
        var others = new List<PhonePlace>();
        foreach (var found in BrandHub.State.All.Where(o => o.Status == BrandStatus.Present && o.Brand != MainBrand))
        {
            try
            {
                if (await ApiForBrand(found.Brand).PlacesAsync() is { } list)
                    others.AddRange(list.Places.Select(p => p with { Brand = found.Brand }));
            }
            catch (PhoneApiException e) { Log.Warn("brands", $"места {found.Brand}: {e.Status} {e.Code}"); }
        }
        return main is null && others.Count == 0 ? null : new PhonePlaceList([.. main?.Places ?? [], .. others], main?.Owner ?? false);
    }

    public Task<IReadOnlyList<PhoneLocation>> LocationsAsync() => Api.LocationsAsync();

    /// <summary>Connects this device to a place of a brand (<see cref="PhoneDeviceConnector.ConnectAsync"/>).</summary>
    public Task<ConnectOutcome> ConnectPlaceAsync(string? ownerId, PhoneLocation location, string brand, string label, bool keepView) =>
        Connector.ConnectAsync(ownerId ?? "", location, brand, label, keepView);

    private string BrandOf(PhoneDeviceAccount line) => line.Brand.Length > 0 ? line.Brand : MainBrand;

    /// <summary>The business the session belongs to.</summary>
    private string? SessionOwner
    {
        get
        {
            var token = Auth.Sessions.LastKnownIdToken;
            return Jwt.Claim(token, "custom:ownerId") ?? Jwt.Claim(token, "sub");
        }
    }

    private BrandInfo InfoOf(string domain) => _brands.GetValueOrDefault(domain) ?? new BrandInfo(domain, "", "");

    /// <summary>The session of another brand, kept under its own names in the secret store.</summary>
    private AuthSessions SessionOf(string domain) => _brandSessions.GetOrAdd(domain, d =>
    {
        var sessions = AuthServices.Create(new BrandSecrets(Auth.Secrets, d), Auth.Layout, Auth.Social, Auth.OpenBrowser, Log, InfoOf(d)).Sessions;
        sessions.RestoreAsync().GetAwaiter().GetResult();
        return sessions;
    });

    private async Task SignOutBrandsAsync()
    {
        BrandHub.DropHeld();
        foreach (var sessions in _brandSessions.Values) await sessions.SignOutAsync();
    }

    /// <summary>How the brands' search reaches a brand: the brand list and a session per brand.</summary>
    private sealed class BrandAccess(PhoneHost host) : IBrandAccess
    {
        private sealed record BrandList(IReadOnlyList<BrandInfo>? Brands);

        /// <summary><c>GET /v1/brands</c>: the brands of the cloud.</summary>
        public async Task<IReadOnlyList<BrandInfo>> BrandsAsync(CancellationToken ct)
        {
            var list = (await host.Api.CallAsync(HttpMethod.Get, "/v1/brands", null, ct)).Deserialize<BrandList>(PhoneJson.Options)?.Brands ?? [];
            foreach (var b in list) host._brands[b.Domain] = b;
            return list;
        }

        public async Task<BrandSignIn> SignInAsync(BrandInfo brand, string email, string password, CancellationToken ct)
        {
            try
            {
                await host.SessionOf(brand.Domain).SignInAsync(email, password, ct);
                return BrandSignIn.Connected;
            }
            catch (HttpRequestException e)
            {
                return e.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => BrandSignIn.BadCredentials,
                    HttpStatusCode.NotFound => BrandSignIn.NoAccount,
                    HttpStatusCode.Conflict => BrandSignIn.LinkRequired,
                    _ => BrandSignIn.Error,
                };
            }
        }

        public Task<string?> EmailAsync(CancellationToken ct) => host.Auth.Sessions.CurrentEmailAsync(ct);

        public Task<bool> SignedInAsync(BrandInfo brand, CancellationToken ct) => host.SessionOf(brand.Domain).IsSignedInAsync(ct);

        public async Task<int> PlacesAsync(BrandInfo brand, CancellationToken ct) =>
            (await host.ApiForBrand(brand.Domain).PlacesAsync(ct))?.Places.Count(p => p.Allowed || p.Connected) ?? 0;

        /// <summary>Connects this device again to the brand's places it was disconnected from.</summary>
        public async Task ReconnectAsync(BrandInfo brand, CancellationToken ct)
        {
            if (!host._unlinked.TryRemove(brand.Domain, out var lines)) return;
            var label = PhoneDeviceConnector.DeviceLabel(Environment.MachineName);
            foreach (var l in lines)
                await host.Connector.ConnectAsync(l.OwnerId, new PhoneLocation(l.LocationId, l.LocationName), brand.Domain, label, true, ct);
            host.Engine?.Register();
        }
    }

    /// <summary>A brand's own names in the app's secret store.</summary>
    private sealed class BrandSecrets(ISecretStore inner, string brand) : ISecretStore
    {
        private readonly HashSet<string> _written = [];

        private string Name(string name) => $"brand.{brand.ToLowerInvariant()}.{name}";
        public string? Read(string name) => inner.Read(Name(name));

        public void Write(string name, string? value)
        {
            lock (_written) _written.Add(name);
            inner.Write(Name(name), value);
        }

        public void Delete(string name) => inner.Delete(Name(name));

        public void Clear()
        {
            lock (_written) foreach (var name in _written) inner.Delete(Name(name));
        }
    }
}
