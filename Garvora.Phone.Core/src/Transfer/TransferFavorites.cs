using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;

namespace Garvora.Phone.Transfer;

/// <summary>
/// A saved transfer target: a colleague ("ext"), a group ("group") or an outside number
/// ("external"), its label and the directory name; disabled when the server no longer allows it.
/// </summary>
public sealed record TransferFavorite(string Kind, string Target, string? Label, string? Name)
{
    public bool Disabled { get; init; }
    public string Key => Kind + ":" + Target;
    public bool External => Kind == "external";
    public string Title => !string.IsNullOrWhiteSpace(Label) ? Label : !string.IsNullOrWhiteSpace(Name) ? Name : Target;
}

/// <summary>The favorites in order, how many may be kept, and whether outside numbers are allowed.</summary>
public sealed record TransferFavoritesList(IReadOnlyList<TransferFavorite> Items, int Max, bool ExternalAllowed)
{
    public bool Full => Items.Count >= Max;
}

/// <summary>Editing rules of the favorites list.</summary>
public static class TransferFavoritesLogic
{
    /// <summary>The favorites whose title or number contains the query.</summary>
    public static IEnumerable<TransferFavorite> Shown(IReadOnlyList<TransferFavorite> items, string? query)
    {
        var q = query?.Trim() ?? "";
        return items.Where(f => q.Length == 0 || f.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase) || f.Target.Contains(q, StringComparison.Ordinal));
    }

    public static bool Contains(IReadOnlyList<TransferFavorite> items, string kind, string target) =>
        items.Any(f => f.Kind == kind && f.Target == target);

    public static IReadOnlyList<TransferFavorite> Remove(IReadOnlyList<TransferFavorite> items, string key) => [.. items.Where(f => f.Key != key)];

    /// <summary>Moves a favorite <paramref name="delta"/> places (kept inside the list).</summary>
    public static IReadOnlyList<TransferFavorite> MoveBy(IReadOnlyList<TransferFavorite> items, string key, int delta)
    {
        var list = items.ToList();
        var i = list.FindIndex(f => f.Key == key);
        if (i < 0) return items;
        var f = list[i];
        list.RemoveAt(i);
        list.Insert(Math.Clamp(i + delta, 0, list.Count), f);
        return list;
    }

    /// <summary>Moves a favorite to where <paramref name="targetKey"/> stands (a drag and drop).</summary>
    public static IReadOnlyList<TransferFavorite> MoveTo(IReadOnlyList<TransferFavorite> items, string key, string targetKey)
    {
        var to = items.ToList().FindIndex(f => f.Key == targetKey);
        var from = items.ToList().FindIndex(f => f.Key == key);
        return from < 0 || to < 0 ? items : MoveBy(items, key, to - from);
    }

    /// <summary>An outside number with only its digits and a leading +.</summary>
    public static string CleanNumber(string text)
    {
        var t = text.Trim();
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        return (t.StartsWith('+') ? "+" : "") + digits;
    }

    /// <summary>An outside number of 5 to 15 digits and a label of 1 to 60 characters.</summary>
    public static bool ExternalReady(string number, string label) =>
        CleanNumber(number).Count(char.IsAsciiDigit) is >= 5 and <= 15 && label.Trim().Length is > 0 and <= 60;

    /// <summary>PhoneStrings key of a failed save ("{max}" in the full one).</summary>
    public static string ErrorKey(PhoneApiException e) => e.Code switch
    {
        "too_many" => "XfErrMax",
        "rev_conflict" => "XfErrConflict",
        "external_not_allowed" => "XfErrExternal",
        _ => e.Offline ? "NoInternet" : "XfErrSave",
    };
}

/// <summary>Where the favorites live: <c>/v1/phone/owners/{owner}/transfer-favorites?ns=</c>.</summary>
public sealed class ApiTransferFavoritesBackend(PhoneApi api, string ns, string owner)
{
    private string Path => $"/v1/phone/owners/{Uri.EscapeDataString(owner)}/transfer-favorites?ns={Uri.EscapeDataString(ns)}";

    public async Task<TransferFavoritesList> GetAsync() => Parse(await api.CallAsync(HttpMethod.Get, Path));

    public async Task<TransferFavoritesList> PutAsync(IReadOnlyList<TransferFavorite> items) =>
        Parse(await api.CallAsync(HttpMethod.Put, Path, new JsonObject
        {
            ["items"] = new JsonArray([.. items.Select(f => (JsonNode)new JsonObject { ["kind"] = f.Kind, ["target"] = f.Target, ["label"] = f.Label, ["name"] = f.Name })]),
        }));

    internal static TransferFavoritesList Parse(JsonElement e)
    {
        string? S(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var items = e.TryGetProperty("items", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(x => S(x, "target") is not null).Select(x => new TransferFavorite(S(x, "kind") ?? "ext", S(x, "target")!, S(x, "label"), S(x, "name"))
                { Disabled = x.TryGetProperty("disabled", out var d) && d.ValueKind == JsonValueKind.True }).ToList()
            : [];
        return new TransferFavoritesList(items, e.TryGetProperty("max", out var m) && m.TryGetInt32(out var max) ? max : 30,
            e.TryGetProperty("externalAllowed", out var x2) && x2.ValueKind == JsonValueKind.True);
    }
}

/// <summary>
/// The favorites of one place: shown at once from the cached copy, then from the server
/// (<see cref="RefreshAsync"/>); <see cref="Hidden"/> when the server has no favorites for this
/// place. Saves go to the server and the cache.
/// </summary>
public sealed class TransferFavoritesRepo(ApiTransferFavoritesBackend backend, string? cachedJson, Action<string?> saveCache)
{
    public TransferFavoritesList? List { get; private set; } = cachedJson is { Length: > 0 } json ? ReadCache(json) : null;
    public bool Hidden { get; private set; }

    public event Action? Changed;

    public async Task RefreshAsync()
    {
        try { Set(await backend.GetAsync()); }
        catch (PhoneApiException e) when (e.Status == 404) { Hidden = true; Changed?.Invoke(); }
        catch (PhoneApiException) { }
    }

    /// <summary>Saves the new order or set; the error, or null when it was saved.</summary>
    public async Task<PhoneApiException?> SaveAsync(IReadOnlyList<TransferFavorite> next)
    {
        var before = List;
        if (before is not null) { List = before with { Items = next }; Changed?.Invoke(); }
        try { Set(await backend.PutAsync(next)); return null; }
        catch (PhoneApiException e)
        {
            List = before;
            Changed?.Invoke();
            return e;
        }
    }

    private void Set(TransferFavoritesList list)
    {
        List = list;
        Hidden = false;
        saveCache(JsonSerializer.Serialize(new
        {
            items = list.Items.Select(f => new { kind = f.Kind, target = f.Target, label = f.Label, name = f.Name, disabled = f.Disabled }),
            max = list.Max, externalAllowed = list.ExternalAllowed,
        }));
        Changed?.Invoke();
    }

    private static TransferFavoritesList? ReadCache(string json)
    {
        try { return ApiTransferFavoritesBackend.Parse(JsonDocument.Parse(json).RootElement); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// A note to a colleague with a handed-on call: a preset chip and free text. <see cref="Text"/>
/// is what is sent.
/// </summary>
public sealed record TransferNoteDraft(string? Preset, string Text)
{
    /// <summary>The preset chips: id and PhoneStrings key.</summary>
    public static readonly IReadOnlyList<(string Id, string Key)> Chips =
        [("vip", "XfNoteVip"), ("angry", "XfNoteAngry"), ("repeat", "XfNoteRepeat"), ("sales", "XfNoteSales")];

    public bool Empty => Text.Length == 0;

    /// <summary>The draft from the chosen chip (its text in the UI language) and the typed text.</summary>
    public static TransferNoteDraft Of(string? preset, string? typed, PhoneTexts t)
    {
        var chip = Chips.FirstOrDefault(c => c.Id == preset);
        var parts = new[] { chip.Id is null ? null : t.Get(chip.Key) ?? chip.Id, typed?.Trim() }.Where(p => !string.IsNullOrEmpty(p));
        return new TransferNoteDraft(chip.Id, string.Join(". ", parts));
    }

    /// <summary>A note can go only with a real transfer (not a pick or a deflection) of a call on the board, while the server takes notes.</summary>
    public static bool Allowed(bool picking, bool deflecting, string? boardKey, bool supported) =>
        !picking && !deflecting && !string.IsNullOrEmpty(boardKey) && supported;
}

/// <summary>The transfer note endpoint.</summary>
public static class TransferNoteApi
{
    /// <summary>Sends the note to the colleague the call goes to: <c>POST /v1/phone/places/{owner}/{location}/calls/{key}/transfer-note</c>.</summary>
    public static Task MyTransferNoteAsync(this PhoneApi api, string ownerId, string locationId, string boardKey, TransferNoteDraft draft) =>
        api.CallAsync(HttpMethod.Post, PhoneApi.PlacePath(ownerId, locationId, "/calls/" + Uri.EscapeDataString(boardKey) + "/transfer-note"),
            new JsonObject { ["preset"] = draft.Preset, ["text"] = draft.Text });
}
