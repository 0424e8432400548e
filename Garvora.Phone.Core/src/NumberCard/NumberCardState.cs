using System.Text.Json;
using Garvora.Phone.Api;

namespace Garvora.Phone.NumberCard;

/// <summary>What is wrong with a phone-book entry: in the draft, or as the server refused it.</summary>
public enum NumberCardProblem { NameRequired, NameTooLong, DescriptionTooLong, Forbidden, NotEditable, Failed }

/// <summary>The outcome of a CRM action, shown under the CRM block.</summary>
public enum CrmOutcome { Linked, Created, LinkFailed, CreateFailed, NameRequired }

/// <summary>The role a new CRM card gets.</summary>
public enum CrmRoleChoice { Customer, Supplier }

/// <summary>A card copy remembered for the number, with when it was read (Unix ms).</summary>
public sealed record NumberCardCopy(PhoneNumberCard Card, long At);

/// <summary>The phone-book fields as edited, against what the book holds.</summary>
public sealed record NumberCardDraft(string Name, string Description, string? SavedName, string? SavedDescription)
{
    public const int NameMax = 100;
    public const int DescriptionMax = 2000;

    public string TrimmedDescription => Description.Trim();
    public bool Dirty => Name.Trim() != (SavedName ?? "") || TrimmedDescription != (SavedDescription ?? "");
    /// <summary>Emptying both fields of an existing entry removes it.</summary>
    public bool Removes => Dirty && SavedName is not null && Name.Trim().Length == 0 && TrimmedDescription.Length == 0;
    public NumberCardProblem? Problem =>
        Name.Trim().Length > NameMax ? NumberCardProblem.NameTooLong
        : TrimmedDescription.Length > DescriptionMax ? NumberCardProblem.DescriptionTooLong
        : Name.Trim().Length == 0 && TrimmedDescription.Length > 0 ? NumberCardProblem.NameRequired
        : null;
    public bool CanSave => Dirty && Problem is null;

    public static NumberCardDraft Of(PhoneBookEntry? book) =>
        new(book?.Name ?? "", book?.Description ?? "", book?.Name, book?.Description ?? (book is null ? null : ""));
}

/// <summary>The CRM link search: query, role filter, results and the picked card.</summary>
public sealed record CrmLinkSearch(string Query, string? Role, bool Loading, bool Failed, IReadOnlyList<PhoneCrmHit> Items,
    int Total, PhoneCrmHit? Picked = null)
{
    public IReadOnlyList<PhoneCrmHit> List => Items;
}

/// <summary>A new CRM card being filled in; the request id stays for retries.</summary>
public sealed record CrmCreateDraft(string Name, bool Company, CrmRoleChoice Role, string Note, string RequestId)
{
    public bool CanSave => Name.Trim().Length > 0;
}

/// <summary>The number card page's state.</summary>
public sealed record NumberCardState
{
    public string Number { get; init; } = "";
    /// <summary>The name the opening row showed.</summary>
    public string RowName { get; init; } = "";
    public PhoneNumberCard? Card { get; init; }
    public bool Loading { get; init; }
    public bool Forbidden { get; init; }
    /// <summary>The card shown is a remembered copy, not this visit's answer.</summary>
    public bool FromCache { get; init; }
    public long? FetchedAt { get; init; }
    /// <summary>Why the last read failed; null when it did not.</summary>
    public string? Error { get; init; }
    public bool Saving { get; init; }
    public string? SaveNoteKey { get; init; }
    public bool SaveFailed { get; init; }
    public NumberCardDraft Draft { get; init; } = NumberCardDraft.Of(null);
    public IReadOnlyList<PhonePbxLogEntry> Items { get; init; } = [];
    public long? NextBefore { get; init; }
    public bool LoadingMore { get; init; }
    public bool MoreFailed { get; init; }
    public bool CrmBusy { get; init; }
    public CrmOutcome? CrmNote { get; init; }
    public string? CrmNoteName { get; init; }
    /// <summary>The CRM outcome is queued, not yet confirmed.</summary>
    public bool CrmQueued { get; init; }
    public CrmLinkSearch? CrmLink { get; init; }
    public CrmCreateDraft? CrmCreate { get; init; }

    public bool Editable => Card?.Editable == true;
}

/// <summary>Keys of CRM outcomes.</summary>
public static class CrmOutcomes
{
    public static bool IsFailure(this CrmOutcome o) => o is CrmOutcome.LinkFailed or CrmOutcome.CreateFailed or CrmOutcome.NameRequired;
    /// <summary>The outcome's text takes the card's name as "{name}".</summary>
    public static bool HasName(this CrmOutcome o) => o is CrmOutcome.Linked or CrmOutcome.Created;
    public static string Key(this CrmOutcome o) => "WorkCrmOutcome" + o;
}

/// <summary>CRM roles: the key of a role and the role of a card.</summary>
public static class CrmRoles
{
    public static string Key(this CrmRoleChoice r) => "WorkCrmRole" + r;
    public static CrmRoleChoice Choice(IReadOnlyList<string> roles) =>
        roles.Contains("supplier") && !roles.Contains("customer") ? CrmRoleChoice.Supplier : CrmRoleChoice.Customer;
}

/// <summary>Keys of phone-book problems, and the problem of a server's refusal code.</summary>
public static class NumberCardWords
{
    public static string Key(NumberCardProblem p) => "BrdNumProb" + p;

    public static NumberCardProblem FailureOfCode(string? code) => code switch
    {
        "name_required" => NumberCardProblem.NameRequired,
        "name_too_long" => NumberCardProblem.NameTooLong,
        "description_too_long" => NumberCardProblem.DescriptionTooLong,
        "forbidden" => NumberCardProblem.Forbidden,
        "read_only" or "not_editable" => NumberCardProblem.NotEditable,
        _ => NumberCardProblem.Failed,
    };
}

/// <summary>How the card's writes are queued: the phone-book entry, and caller saves (CRM link, new card).</summary>
public sealed class NumberCardQueue(Func<string, string, Task<bool>> phonebook, Func<System.Text.Json.Nodes.JsonObject, string, Task<bool>> callerSave)
{
    public Task<bool> Phonebook(string name, string description) => phonebook(name, description);
    public Task<bool> CallerSave(System.Text.Json.Nodes.JsonObject body, string label) => callerSave(body, label);
}

/// <summary>The number card's endpoints.</summary>
public static class NumberCardApi
{
    /// <summary><c>GET …/numbers/{number}</c>: the number card, as sent.</summary>
    public static Task<JsonElement> NumberCardRawAsync(this PhoneApi api, string ownerId, string locationId, string number,
        CancellationToken ct = default) =>
        api.CallAsync(HttpMethod.Get, PhoneApi.PlacePath(ownerId, locationId, "/numbers/" + Uri.EscapeDataString(number)), ct: ct);

    /// <summary><c>GET …/crm/search?q=&amp;role=&amp;number=</c>: CRM cards, <c>{"items":[…],"total":n}</c>.</summary>
    public static async Task<(IReadOnlyList<PhoneCrmHit> Items, int Total)> CrmSearchAsync(this PhoneApi api, string ownerId,
        string locationId, string query, string? role, string number, CancellationToken ct = default)
    {
        var path = "/crm/search?q=" + Uri.EscapeDataString(query) + "&number=" + Uri.EscapeDataString(number)
            + (role is null ? "" : "&role=" + Uri.EscapeDataString(role));
        var answer = await api.CallAsync(HttpMethod.Get, PhoneApi.PlacePath(ownerId, locationId, path), ct: ct).ConfigureAwait(false);
        var items = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("items", out var i)
            ? i.Deserialize<List<PhoneCrmHit>>(PhoneJson.Options) ?? [] : [];
        var total = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("total", out var t) && t.TryGetInt32(out var n)
            ? n : items.Count;
        return (items, total);
    }
}
