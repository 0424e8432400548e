using Garvora.Phone.Api;
using Garvora.Phone.Calllog;

namespace Garvora.Phone.Contacts;

/// <summary>Where a new contact goes: the place's client base, or my own contacts.</summary>
public enum SavePlace { Business, Mine }

/// <summary>The dialog's other ways out: add a note to the found card, save as new, save only for me.</summary>
public enum SaveAction { AddNote, AsNew, OnlyMine }

/// <summary>A card of the client base: its id, name and how many cards hold the number.</summary>
public sealed record SaveTarget(string Id, string? Name, int? Matches)
{
    public bool Several => Matches > 1;
}

/// <summary>What the save was asked for: number, name, a known card, and the place's base (centre).</summary>
public sealed record SaveContactRequest(string Phone, string Name, SaveTarget? Target, string? CenterId, string? CenterName);

/// <summary>Why the save dialog shows a note instead of saving.</summary>
public abstract record SaveIssue
{
    public sealed record AlreadyInBase(SaveTarget Target) : SaveIssue;
    public sealed record NotInBase : SaveIssue;
    public sealed record QuickClientsOff : SaveIssue;
    public sealed record NoAccess : SaveIssue;
    public sealed record NotSaved : SaveIssue;
}

/// <summary>A finished save, for its toast.</summary>
public abstract record SaveDone(string Name)
{
    public sealed record ForMe(string Name) : SaveDone(Name);
    public sealed record ForBusiness(string Name) : SaveDone(Name);
    public sealed record NoteAdded(string Name) : SaveDone(Name);
}

/// <summary>The save dialog's state: a new contact, or a note to an existing card (<see cref="NoteMode"/>).</summary>
public sealed record SaveContactState
{
    public string Phone { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Note { get; init; } = "";
    public bool NoteMode { get; init; }
    public SaveTarget? Target { get; init; }
    public SaveIssue? Issue { get; init; }
    public SavePlace Place { get; init; }
    /// <summary>The place has a client base the user may write to.</summary>
    public bool BusinessAllowed { get; init; }
    public bool NameError { get; init; }
    public bool NoteError { get; init; }
    public bool Saving { get; init; }
    /// <summary>Id of the write; kept for retries so the server applies it once.</summary>
    public string? RequestId { get; init; }

    /// <summary>Without a client base a contact always goes to my own contacts.</summary>
    public SavePlace EffectivePlace => BusinessAllowed ? Place : SavePlace.Mine;
}

/// <summary>The write a save sends: <c>create</c> with name and description, or <c>note</c> to a card.</summary>
public sealed record SaveCall(string Mode, string? Name, string? Note, string? CounterpartyId);

/// <summary>The steps of saving a number.</summary>
public static class SaveContactLogic
{
    /// <summary>The outside number to save; null for extensions and service codes.</summary>
    public static string? ExternalNumber(string? number) => LogPeer.External(number);

    /// <summary>A name that is just a number is no name.</summary>
    public static bool LooksLikeNumber(string text) => LogPeer.IsPhoneLike(text.Trim());

    /// <summary>The caller card's counterparty as the card to add to; null without one.</summary>
    public static SaveTarget? EntryTarget(PhoneCallerCard? card) =>
        card?.Counterparty is { } c ? new SaveTarget(c.Id, c.Name, null) : null;

    /// <summary>The first state: a note when a card is known, else a new contact (my saved one as a start).</summary>
    public static SaveContactState Initial(SaveContactRequest r, MyContact? existing)
    {
        var business = r.CenterId is { Length: > 0 };
        var state = new SaveContactState
        {
            Phone = r.Phone,
            Name = r.Name.Length > 0 && !LooksLikeNumber(r.Name) ? r.Name : existing?.Name ?? "",
            Description = existing?.Description ?? "",
            BusinessAllowed = business,
            Place = business ? SavePlace.Business : SavePlace.Mine,
        };
        return r.Target is { } t && business ? ToNote(state, t) : state;
    }

    public static SaveContactState ToNote(SaveContactState s, SaveTarget target) =>
        s with { NoteMode = true, Target = target, Issue = null, NoteError = false, RequestId = null };

    public static SaveContactState ToCreate(SaveContactState s) =>
        s with { NoteMode = false, Target = null, Issue = null, NameError = false, RequestId = null };

    /// <summary>The state with its missing field marked; null when it can be saved.</summary>
    public static SaveContactState? Validate(SaveContactState s) =>
        s.NoteMode
            ? s.Note.Trim().Length == 0 || s.Target is null ? s with { NoteError = true } : null
            : s.Name.Trim().Length == 0 || s.Phone.Trim().Length == 0 ? s with { NameError = true } : null;

    /// <summary>The state being sent; a retry of the same save keeps its request id.</summary>
    public static SaveContactState Attempt(SaveContactState s, Func<string> newRequestId) =>
        s with { Saving = true, Issue = null, NameError = false, NoteError = false, RequestId = s.RequestId ?? newRequestId() };

    public static SaveCall Call(SaveContactState s) => s.NoteMode
        ? new SaveCall("note", null, s.Note.Trim(), s.Target?.Id)
        : new SaveCall("create", s.Name.Trim(), s.Description.Trim().Length > 0 ? s.Description.Trim() : null, null);

    /// <summary>My own contact from the state, keeping an existing one's id and second number; null without a name.</summary>
    public static MyContact? MineContact(SaveContactState s, MyContact? existing)
    {
        var name = s.Name.Trim();
        var phone = s.Phone.Trim();
        if (name.Length == 0 || phone.Length == 0) return null;
        return new MyContact(existing?.Id ?? "", name, phone, existing?.SecondaryNumber ?? "",
            s.Description.Trim().Length > 0 ? s.Description.Trim() : existing?.Description ?? "");
    }
}
