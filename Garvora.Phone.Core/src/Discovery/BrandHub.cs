using Garvora.Core.Config;
using Garvora.Phone.Api;

namespace Garvora.Phone.Discovery;

/// <summary>What the search found at a brand for this person.</summary>
public enum BrandStatus { Present, Connected, NoPlaces, NoAccount, NeedsSignin, LinkRequired, Error, Disconnected, Burnt }

/// <summary>A brand's result: its status, how many places it offers, and its cloud circuit.</summary>
public sealed record BrandOutcome(string Brand, BrandStatus Status, int Places = 0, BrandCircuit? Circuit = null);

/// <summary>How signing in to one brand went.</summary>
public enum BrandSignIn { Connected, BadCredentials, NoAccount, LinkRequired, Error }

/// <summary>The search: whether it runs, and every brand's result so far.</summary>
public sealed record BrandHubState(bool Running, IReadOnlyList<BrandOutcome> All)
{
    public static readonly BrandHubState Idle = new(false, []);
}

/// <summary>What the other brands are searched with: the password sign-in, held only for the search.</summary>
public abstract class DiscoveryCredential
{
    /// <summary>E-mail and password; the password is copied out of the span and wiped by <see cref="Clear"/>.</summary>
    public sealed class Password : DiscoveryCredential
    {
        private readonly char[] _secret;

        public Password(string email, ReadOnlySpan<char> secret)
        {
            Email = email;
            _secret = secret.ToArray();
        }

        public string Email { get; }
        public string Reveal() => new(_secret);
        public override void Clear() => Array.Clear(_secret);
    }

    public virtual void Clear() { }
}

/// <summary>How a brand is reached: signing in, counting its places, re-attaching a disconnected one.</summary>
public interface IBrandAccess
{
    /// <summary>The brands besides the main one that the cloud knows.</summary>
    Task<IReadOnlyList<BrandInfo>> BrandsAsync(CancellationToken ct);
    Task<BrandSignIn> SignInAsync(BrandInfo brand, string email, string password, CancellationToken ct);
    /// <summary>The e-mail of the main brand's session.</summary>
    Task<string?> EmailAsync(CancellationToken ct);
    /// <summary>The brand's session still works (not revoked).</summary>
    Task<bool> SignedInAsync(BrandInfo brand, CancellationToken ct);
    /// <summary>How many places the signed-in brand offers.</summary>
    Task<int> PlacesAsync(BrandInfo brand, CancellationToken ct);
    /// <summary>Re-attaches the brand's places after the user disconnected it.</summary>
    Task ReconnectAsync(BrandInfo brand, CancellationToken ct);
}

/// <summary>
/// Finds the person's places at the other brands of the cloud: signs in to each with the same
/// credential and counts its places. Brands in another circuit (e.g. <c>ru</c>) are searched only
/// after the person agreed for that circuit. <see cref="Changed"/> is raised on every change.
/// </summary>
public sealed class BrandHub(string mainBrand, IBrandAccess access)
{
    private readonly Dictionary<string, bool> _consent = new(StringComparer.Ordinal);
    private readonly HashSet<string> _burnt = new(StringComparer.Ordinal);
    private IReadOnlyList<BrandInfo> _brands = [];
    private DiscoveryCredential? _held;

    public event Action? Changed;
    public BrandHubState State { get; private set; } = BrandHubState.Idle;
    public string MainBrand => mainBrand;

    /// <summary>A sign-in form is offered where a password would find the account.</summary>
    public static bool SignInOffered(BrandOutcome? o) => o?.Status is BrandStatus.NeedsSignin or BrandStatus.LinkRequired;

    /// <summary>The other brands' outcomes, in search order.</summary>
    public IReadOnlyList<BrandOutcome> Visible() => State.All;

    /// <summary>
    /// The circuit that needs the person's consent and its brands; null when none. A declined
    /// circuit is asked again only when <paramref name="brandChanged"/> (the account page).
    /// </summary>
    public (BrandCircuit Circuit, IReadOnlyList<string> Names)? ConsentQuestion(bool brandChanged)
    {
        var home = Circuit(mainBrand);
        var foreign = _brands.Where(b => BrandCircuit.Of(b) != home)
            .GroupBy(BrandCircuit.Of)
            .FirstOrDefault(g => !_consent.TryGetValue(g.Key.Id, out var yes) || (!yes && brandChanged));
        return foreign is null ? null : (foreign.Key, [.. foreign.Select(b => b.Domain)]);
    }

    public void SetConsent(BrandCircuit circuit, bool yes)
    {
        _consent[circuit.Id] = yes;
        Changed?.Invoke();
    }

    /// <summary>Searches every allowed brand; a password credential is held for later consent.</summary>
    public async Task StartAsync(DiscoveryCredential? credential, CancellationToken ct = default)
    {
        if (credential is not null) _held = credential;
        SetState(State with { Running = true });
        var results = new List<BrandOutcome>();
        try
        {
            _brands = await access.BrandsAsync(ct);
            foreach (var brand in _brands.Where(b => b.Domain != mainBrand))
            {
                var circuit = BrandCircuit.Of(brand);
                if (circuit != Circuit(mainBrand) && _consent.GetValueOrDefault(circuit.Id) != true) continue;
                results.Add(await SearchAsync(brand, ct));
                SetState(new BrandHubState(true, [.. results]));
            }
        }
        catch (PhoneApiException) { results.Add(new BrandOutcome(mainBrand, BrandStatus.Error)); }
        finally { SetState(new BrandHubState(false, [.. results])); }
    }

    /// <summary>Forgets the password the search held.</summary>
    public void DropHeld()
    {
        _held?.Clear();
        _held = null;
    }

    /// <summary>Signs in to one brand with a password typed for it, then counts its places.</summary>
    public async Task<BrandSignIn> SignInBrandAsync(string brand, string password)
    {
        if (_brands.FirstOrDefault(b => b.Domain == brand) is not { } info) return BrandSignIn.Error;
        var email = (_held as DiscoveryCredential.Password)?.Email ?? await access.EmailAsync(CancellationToken.None);
        if (email is null) return BrandSignIn.Error;
        var result = await access.SignInAsync(info, email, password, CancellationToken.None);
        if (result == BrandSignIn.Connected) Put(await CountAsync(info, CancellationToken.None));
        return result;
    }

    /// <summary>Re-attaches a brand the person had disconnected.</summary>
    public async Task ReconnectAsync(string brand)
    {
        if (_brands.FirstOrDefault(b => b.Domain == brand) is not { } info) return;
        _burnt.Remove(brand);
        try
        {
            await access.ReconnectAsync(info, CancellationToken.None);
            Put(await CountAsync(info, CancellationToken.None));
        }
        catch (PhoneApiException) { Put(new BrandOutcome(brand, BrandStatus.Error, 0, BrandCircuit.Of(info))); }
    }

    /// <summary>The person disconnected the brand on this device: its row says so until reconnected.</summary>
    public void Disconnected(string brand)
    {
        _burnt.Add(brand);
        Put(new BrandOutcome(brand, BrandStatus.Disconnected));
    }

    private async Task<BrandOutcome> SearchAsync(BrandInfo brand, CancellationToken ct)
    {
        if (_burnt.Contains(brand.Domain)) return new(brand.Domain, BrandStatus.Disconnected, 0, BrandCircuit.Of(brand));
        try
        {
            if (await access.SignedInAsync(brand, ct)) return await CountAsync(brand, ct);
            if (_held is not DiscoveryCredential.Password pw) return new(brand.Domain, BrandStatus.NeedsSignin, 0, BrandCircuit.Of(brand));
            return await access.SignInAsync(brand, pw.Email, pw.Reveal(), ct) switch
            {
                BrandSignIn.Connected => await CountAsync(brand, ct),
                BrandSignIn.NoAccount => new(brand.Domain, BrandStatus.NoAccount, 0, BrandCircuit.Of(brand)),
                BrandSignIn.LinkRequired => new(brand.Domain, BrandStatus.LinkRequired, 0, BrandCircuit.Of(brand)),
                BrandSignIn.BadCredentials => new(brand.Domain, BrandStatus.NeedsSignin, 0, BrandCircuit.Of(brand)),
                _ => new(brand.Domain, BrandStatus.Error, 0, BrandCircuit.Of(brand)),
            };
        }
        catch (PhoneApiException e) when (e.Status == 410)
        {
            return new(brand.Domain, BrandStatus.Burnt, 0, BrandCircuit.Of(brand));
        }
        catch (PhoneApiException)
        {
            return new(brand.Domain, BrandStatus.Error, 0, BrandCircuit.Of(brand));
        }
    }

    private async Task<BrandOutcome> CountAsync(BrandInfo brand, CancellationToken ct)
    {
        var places = await access.PlacesAsync(brand, ct);
        return new(brand.Domain, places > 0 ? BrandStatus.Present : BrandStatus.NoPlaces, places, BrandCircuit.Of(brand));
    }

    private void Put(BrandOutcome o) =>
        SetState(State with { All = [.. State.All.Where(x => x.Brand != o.Brand), o] });

    private void SetState(BrandHubState s)
    {
        State = s;
        Changed?.Invoke();
    }

    private BrandCircuit Circuit(string domain) => BrandCircuit.Of(new BrandInfo(domain, "", ""));
}

/// <summary>How many places the connect screen may offer at once.</summary>
public static class DiscoveryPlaces
{
    /// <summary>
    /// The cap: whether the selectable places exceed <paramref name="limit"/>, how many there are,
    /// and which to tick on first connect — the allowed ones, the main brand's first, up to the limit.
    /// </summary>
    public sealed record CapResult(bool Capped, int Total, IReadOnlySet<string> Checked);

    public static CapResult Cap(IReadOnlyList<PhonePlace> places, IReadOnlySet<string> connected, string mainBrand,
        IReadOnlyList<BrandOutcome> brands, int limit)
    {
        var shown = places.Where(p => p.Allowed || connected.Contains(p.PlaceKey)).ToList();
        var present = brands.Where(b => b.Status == BrandStatus.Present).Select(b => b.Brand).ToHashSet(StringComparer.Ordinal);
        var room = Math.Max(0, limit - connected.Count);
        var check = shown.Where(p => p.Allowed && !connected.Contains(p.PlaceKey)
                && (p.Brand.Length == 0 || p.Brand == mainBrand || present.Contains(p.Brand)))
            .OrderBy(p => p.Brand.Length == 0 || p.Brand == mainBrand ? 0 : 1)
            .Take(room).Select(p => p.PlaceKey).ToHashSet(StringComparer.Ordinal);
        return new CapResult(shown.Count > limit, shown.Count, check);
    }
}
