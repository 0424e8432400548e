using System.Globalization;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;
using Garvora.Phone.Ring;

namespace Garvora.Phone.Calls;

/// <summary>The name chosen for a caller and where it came from ("card", "book", "directory", "signaling"); null when only the number is known.</summary>
public sealed record CallerNamePick(string? Name, string? Source);

/// <summary>The caller's title line: the name, else the number.</summary>
public sealed record CallerTitle(string Title);

/// <summary>The lines of an incoming caller's card.</summary>
public sealed record CallerLines(CallerTitle Name, string? NameSource, string? Kind, string? Origin, string? Note,
    string? Reason, IReadOnlyList<string> Chips);

/// <summary>The card's chips: the kinds a caller card can show a chip for, in order.</summary>
public static class CallerCardChips
{
    public const string Callbacks = "callbacks", Visits = "visits", Orders = "orders";

    extension(PhoneCallerCard card)
    {
        /// <summary>The chip kinds this card has something for.</summary>
        public IReadOnlyList<string> Chips => [..
            new[] { (Callbacks, card.OpenCallbacks is > 0), (Visits, card.VisitList.Count > 0), (Orders, card.OrderList.Count > 0) }
                .Where(c => c.Item2).Select(c => c.Item1)];
    }
}

/// <summary>Rules and words of the incoming caller's card.</summary>
public static class IncomingCaller
{
    /// <summary>An outside caller: a card can exist for it (not an extension, a star code or a P2P device).</summary>
    public static bool External(string? number) => CallVia.IsExternal(number);

    /// <summary>The first name known: the caller card's, the phone book's, the directory's, what the call signalled.</summary>
    public static CallerNamePick PickName(string? card, string? book, string? directory, string? signaling, string number)
    {
        foreach (var (name, source) in new[] { (card, "card"), (book, "book"), (directory, "directory"), (signaling, "signaling") })
            if (!string.IsNullOrWhiteSpace(name) && name.Trim() != number) return new CallerNamePick(name.Trim(), source);
        return new CallerNamePick(null, null);
    }

    /// <summary>The known chip kinds, in the card's order.</summary>
    public static IReadOnlyList<string> ChipKinds(IReadOnlyList<string>? chips) =>
        chips is null ? [] : [.. new[] { CallerCardChips.Callbacks, CallerCardChips.Visits, CallerCardChips.Orders }.Where(chips.Contains)];

    /// <summary>The chip labels of a card.</summary>
    public static IReadOnlyList<string> ChipLabels(PhoneCallerCard? card, PhoneTexts t) => card is null ? [] : [.. ChipKinds(card.Chips).Select(k => k switch
    {
        CallerCardChips.Callbacks => t.Text("IncChipCallbacks", "Callbacks: {count}", ("count", card.OpenCallbacks)),
        CallerCardChips.Visits => t.Text("IncChipVisits", "Visits: {count}", ("count", card.VisitList.Count)),
        _ => t.Text("IncChipOrders", "Orders: {count}", ("count", card.OrderList.Count)),
    })];

    /// <summary>"Talked with you before" when the caller last spoke to one of the user's extensions, "Talked with {name}" otherwise.</summary>
    public static string? Familiar(PhoneRingingBlock? block, IReadOnlySet<string> mine, PhoneTexts t) => block?.LastAgent switch
    {
        null or "" => null,
        { } ext when mine.Contains(ext) => t.Text("IncFamiliarYou", "Talked with you before"),
        { } ext => t.Text("IncFamiliarWith", "Talked with {name} before", ("name", block.LastAgentName ?? ext)),
    };

    /// <summary>"Waiting 1:05" from when the call started to now (Unix ms); null before it started.</summary>
    public static string? Waiting(long fromMs, long nowMs, PhoneTexts t) =>
        nowMs < fromMs ? null : t.Text("IncWaiting", "Waiting {time}", ("time", t.Duration((int)((nowMs - fromMs) / 1000))));

    /// <summary>"Transferred by {name}".</summary>
    public static string TransferredBy(string by, string? name, PhoneTexts t) =>
        t.Text("IncTransferredBy", "Transferred by {name}", ("name", string.IsNullOrWhiteSpace(name) ? by : $"{name} ({by})"));

    /// <summary>The colleague's note on a handed-on call, with the guest word when there is one; null without a note.</summary>
    public static string? TransferNote(string? note, PhoneTexts t, string? guest) =>
        string.IsNullOrWhiteSpace(note) ? null
        : guest is null ? t.Text("IncTransferNote", "Note: {note}", ("note", note.Trim()))
        : t.Text("IncTransferNoteGuest", "About the {guest}: {note}", ("guest", guest), ("note", note.Trim()));

    /// <summary>Where the name came from, in words; null for the card itself and for no name.</summary>
    public static string? SourceText(string? source, PhoneTexts t) => source switch
    {
        "book" => t.Text("IncSourceBook", "From your phone book"),
        "directory" => t.Text("IncSourceDirectory", "Colleague"),
        "signaling" => t.Text("IncSourceSignaling", "Name sent by the caller"),
        _ => null,
    };

    /// <summary>The culture the card formats money and dates in: the UI language.</summary>
    public static CultureInfo Culture(string language)
    {
        try { return CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}
