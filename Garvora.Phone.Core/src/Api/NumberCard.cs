namespace Garvora.Phone.Api;

/// <summary>
/// The number card: the place's phone-book entry for the number, the name the PBX shows for it,
/// the caller card from the client base, the CRM link, and the first page of its call history.
/// <see cref="Partial"/> says some part could not be read.
/// </summary>
public sealed record PhoneNumberCard
{
    public string Number { get; init; } = "";
    public PhoneBookEntry? Book { get; init; }
    public string? ShownName { get; init; }
    public PhoneCallerCard? Caller { get; init; }
    public PhoneCardCrm? Crm { get; init; }
    public PhoneCardHistory History { get; init; } = new("location", false, [], null);
    public bool Partial { get; init; }
    /// <summary>The user may write the phone-book entry.</summary>
    public bool Editable { get; init; }
}

/// <summary>A phone-book entry: name, description, how many numbers share it, and its last writer.</summary>
public sealed record PhoneBookEntry(string Name, string? Description = null, int Phones = 1,
    string? UpdatedByName = null, long? UpdatedAtMs = null);

/// <summary>The number's calls: whose (<c>mine</c> or <c>location</c>), whether the server capped the list, the rows and the next older page.</summary>
public sealed record PhoneCardHistory(string Scope, bool AtCap, IReadOnlyList<PhonePbxLogEntry> Items, long? NextBefore);

/// <summary>What the CRM allows for the number (<c>link</c>, <c>create</c>), the record it is linked to, and whether its records are of two kinds (company and person).</summary>
public sealed record PhoneCardCrm(IReadOnlyList<string> Caps, PhoneCrmHit? Link, bool Kinds = false);

/// <summary>A CRM record: a company or a person, its roles, and whether it already holds the number.</summary>
public sealed record PhoneCrmHit(string Id, string Name, string Kind, IReadOnlyList<string> RoleList, bool Linked);

/// <summary>
/// The caller card from the client base: the counterparty, how often they called, their recent
/// visits and orders, and their open callbacks.
/// </summary>
public sealed record PhoneCallerCard
{
    public PhoneCounterparty? Counterparty { get; init; }
    public int? LastCalls { get; init; }
    public IReadOnlyList<PhoneClientVisit> VisitList { get; init; } = [];
    public IReadOnlyList<PhoneClientOrder> OrderList { get; init; } = [];
    public int? OpenCallbacks { get; init; }

    /// <summary>Nothing to show.</summary>
    public bool IsEmpty => Counterparty is null && LastCalls is not > 0 && VisitList.Count == 0
        && OrderList.Count == 0 && OpenCallbacks is not > 0;
}

public sealed record PhoneCounterparty(string Id, string Name);

/// <summary>A visit: its date as the base writes it and its status.</summary>
public sealed record PhoneClientVisit(string At, string Status);

public sealed record PhoneClientOrder(long? AtMs, decimal? Total, string? Number);

/// <summary>What a phone-book save stored: the entry (null when removed) and the name the PBX now shows.</summary>
public sealed record PhoneNumberSaveResult(PhoneBookEntry? Book, string? ShownName);

/// <summary>What a caller save did: the card it made or added to, and how (<c>created</c>, <c>noted</c>, <c>linked</c>).</summary>
public sealed record PhoneCallerSaved(string CounterpartyId, string Name, string Result);
