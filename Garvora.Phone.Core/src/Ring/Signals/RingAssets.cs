using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;

namespace Garvora.Phone.Ring.Signals;

/// <summary>The kinds of call the PBX tells apart by ring signal.</summary>
public static class PbxRing
{
    public static readonly IReadOnlyList<string> Kinds = ["distributed", "direct", "internal", "transfer"];
}

/// <summary>A ring signal in effect for a kind and who set it ("connection", "operator", "location", "factory").</summary>
public sealed record RingKindView(string Signal, string Source);

/// <summary>A ring sound to choose: from the catalog or the place's own ("custom"), with its character ("calm", "urgent").</summary>
public sealed record RingChoice(string Id, string Title, string Source, string? Character);

/// <summary>A ring sound's description.</summary>
public sealed record RingAsset(string Id, string Title);

/// <summary>
/// The ring signals of this phone at the place: the user's own set (key "all" or a kind → signal
/// id), whether the PBX supports it, whether the user may change it, what a kind inherits and what
/// is in effect, and the sounds to choose from.
/// </summary>
public sealed record RingAssetsState(IReadOnlyDictionary<string, string>? RingSignals, bool FeatureReady, bool CanChange,
    string? AppOverride, IReadOnlyDictionary<string, RingKindView>? Inherited, IReadOnlyDictionary<string, RingKindView>? Effective,
    IReadOnlyList<RingChoice>? Choices, IReadOnlyList<RingAsset> Assets, long Rev)
{
    public IReadOnlyDictionary<string, RingKindView> InheritedOrEmpty => Inherited ?? new Dictionary<string, RingKindView>();
    public IReadOnlyDictionary<string, RingKindView> EffectiveOrEmpty => Effective ?? new Dictionary<string, RingKindView>();
    public RingAsset? Asset(string id) => Assets.FirstOrDefault(a => a.Id == id);
}

/// <summary>The sound file chosen for a ring and where it came from ("signal", "mine", "effective", "system").</summary>
public sealed record RingSelection(string? Path, string Kind, string? Signal)
{
    public string Describe() => Signal is null ? Kind : $"{Kind}:{Signal}";
}

/// <summary>Changes to the user's own ring set.</summary>
public static class RingPick
{
    /// <summary>The set after choosing <paramref name="value"/> (null: inherit) for a key; one sound for all replaces every kind.</summary>
    public static IReadOnlyDictionary<string, string>? NextSet(IReadOnlyDictionary<string, string>? own, string key, string? value, bool oneForAll)
    {
        var next = oneForAll ? new Dictionary<string, string>() : new Dictionary<string, string>(own ?? new Dictionary<string, string>());
        if (!oneForAll) next.Remove("all");
        if (value is null) next.Remove(key); else next[key] = value;
        return next.Count == 0 ? null : next;
    }

    public static bool SameSet(IReadOnlyDictionary<string, string>? a, IReadOnlyDictionary<string, string>? b) =>
        (a?.Count ?? 0) == (b?.Count ?? 0) && (a ?? new Dictionary<string, string>()).All(kv => b!.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>A set names kinds one by one (not a single sound for all).</summary>
    public static bool IsByKind(IReadOnlyDictionary<string, string>? own) => own is not null && own.Keys.Any(k => k != "all");
}

/// <summary>
/// The place's ring signals (<c>host.Rings</c>): loads them from the cloud, saves the user's own set,
/// keeps the sound files on disk and picks the file for a ringing call. Endpoints:
/// <c>GET/PUT /v1/phone/places/{owner}/{location}/ring-signals</c>, sounds at <c>…/ring-signals/assets/{id}</c>.
/// </summary>
public sealed class RingAssets(Func<PhoneApi> api, Func<(string Owner, string Location)?> scope, string cacheDir,
    Func<bool> pbxSignalsOn, ICoreLog log)
{
    /// <summary>How long a loaded state stays fresh for <see cref="MaintainAsync"/>.</summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromHours(6);

    private DateTimeOffset _loadedAt = DateTimeOffset.MinValue;

    public RingAssetsState? Current { get; private set; }

    public event Action? Changed;

    /// <summary>The place in view changed: the old place's state is dropped and the new one loaded.</summary>
    public void AccountChanged()
    {
        Current = null;
        _loadedAt = DateTimeOffset.MinValue;
        Changed?.Invoke();
        _ = MaintainAsync();
    }

    /// <summary>Reloads when the state is older than <see cref="Fresh"/> and fetches the sounds in effect; failures are logged.</summary>
    public async Task MaintainAsync()
    {
        try
        {
            await RefreshAsync(false);
            if (Current is { } s)
                foreach (var id in s.EffectiveOrEmpty.Values.Select(v => v.Signal).Concat(s.RingSignals?.Values ?? []).Distinct().Where(id => id != "factory"))
                    await FileAsync(id);
        }
        catch (Exception e) when (e is PhoneApiException or IOException) { log.Warn("ring", "сигналы звонков: " + e.Message); }
    }

    public async Task RefreshAsync(bool force)
    {
        if (scope() is not { } s) { Current = null; return; }
        if (!force && Current is not null && DateTimeOffset.UtcNow - _loadedAt < Fresh) return;
        Current = Parse(await api().CallAsync(HttpMethod.Get, PhoneApi.PlacePath(s.Owner, s.Location, "/ring-signals")));
        _loadedAt = DateTimeOffset.UtcNow;
        Changed?.Invoke();
    }

    /// <summary>Saves the user's own set (null removes it) at the revision loaded.</summary>
    public async Task SetMineAsync(IReadOnlyDictionary<string, string>? set)
    {
        if (scope() is not { } s) return;
        var body = new JsonObject { ["rev"] = Current?.Rev ?? 0, ["ringSignals"] = set is null ? null : new JsonObject(set.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))) };
        Current = Parse(await api().CallAsync(HttpMethod.Put, PhoneApi.PlacePath(s.Owner, s.Location, "/ring-signals"), body));
        _loadedAt = DateTimeOffset.UtcNow;
        Changed?.Invoke();
    }

    /// <summary>The sound of a choice on disk, fetched when missing.</summary>
    public async Task<string> PreviewFileAsync(RingChoice c) =>
        await FileAsync(c.Id) ?? throw new IOException("ring sound " + c.Id + " is not available");

    /// <summary>
    /// The file to ring with: the signal the PBX sent (when on and on disk), the user's own sound
    /// for the call's kind, the sound in effect for it, else <paramref name="fallback"/>.
    /// </summary>
    public RingSelection Select(CallRing? ring, string? fallback)
    {
        if (pbxSignalsOn() && Current is { } s)
        {
            var kind = ring?.Kind;
            foreach (var (id, how) in new[]
            {
                (ring?.Signal, "signal"),
                (kind is null ? null : s.RingSignals?.GetValueOrDefault(kind) ?? s.RingSignals?.GetValueOrDefault("all"), "mine"),
                (kind is null ? null : s.EffectiveOrEmpty.GetValueOrDefault(kind)?.Signal, "effective"),
            })
                if (id is not null && id != "factory" && Cached(id) is { } path) return new RingSelection(path, how, id);
        }
        return new RingSelection(fallback, "system", null);
    }

    /// <summary>"Ring sound · kind" for the incoming window; null when the ring carries nothing to say.</summary>
    public string? Label(CallRing? ring, Func<string, string?> kindName)
    {
        if (ring?.Kind is not { } kind) return null;
        var sel = Select(ring, null);
        var title = sel.Signal is { } id ? Current?.Choices?.FirstOrDefault(c => c.Id == id)?.Title ?? Current?.Asset(id)?.Title : null;
        return string.Join(" · ", new[] { kindName(kind), title }.Where(x => !string.IsNullOrEmpty(x)));
    }

    private string? Cached(string id)
    {
        var path = Path.Combine(cacheDir, Safe(id));
        return File.Exists(path) ? path : null;
    }

    private async Task<string?> FileAsync(string id)
    {
        if (Cached(id) is { } hit) return hit;
        if (scope() is not { } s) return null;
        var e = await api().CallAsync(HttpMethod.Get, PhoneApi.PlacePath(s.Owner, s.Location, "/ring-signals/assets/" + Uri.EscapeDataString(id)));
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("data", out var data) || data.GetString() is not { } b64) return null;
        Directory.CreateDirectory(cacheDir);
        var path = Path.Combine(cacheDir, Safe(id));
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(b64));
        return path;
    }

    private static string Safe(string id) => string.Concat(id.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_'));

    private static RingAssetsState Parse(JsonElement e)
    {
        string? S(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        IReadOnlyDictionary<string, string>? Set(string n) => e.TryGetProperty(n, out var o) && o.ValueKind == JsonValueKind.Object
            ? o.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String).ToDictionary(p => p.Name, p => p.Value.GetString()!) : null;
        IReadOnlyDictionary<string, RingKindView>? Kinds(string n) => e.TryGetProperty(n, out var o) && o.ValueKind == JsonValueKind.Object
            ? o.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Object)
                .ToDictionary(p => p.Name, p => new RingKindView(S(p.Value, "signal") ?? "factory", S(p.Value, "source") ?? "factory")) : null;
        return new RingAssetsState(Set("ringSignals"),
            e.TryGetProperty("featureReady", out var f) && f.ValueKind != JsonValueKind.False,
            e.TryGetProperty("canChange", out var c) && c.ValueKind == JsonValueKind.True,
            S(e, "appOverride"), Kinds("inherited"), Kinds("effective"),
            e.TryGetProperty("choices", out var ch) && ch.ValueKind == JsonValueKind.Array
                ? [.. ch.EnumerateArray().Select(x => new RingChoice(S(x, "id") ?? "", S(x, "title") ?? S(x, "id") ?? "", S(x, "source") ?? "catalog", S(x, "character")))]
                : null,
            e.TryGetProperty("assets", out var a) && a.ValueKind == JsonValueKind.Array
                ? [.. a.EnumerateArray().Select(x => new RingAsset(S(x, "id") ?? "", S(x, "title") ?? S(x, "id") ?? ""))] : [],
            e.TryGetProperty("rev", out var r) && r.TryGetInt64(out var rev) ? rev : 0);
    }
}
