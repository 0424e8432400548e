using Garvora.Phone.Api;
using Garvora.Phone.Calllog;

namespace Garvora.Phone.NumberCard;

/// <summary>
/// Names learnt for numbers from number cards and saves, with queued writes laid over them. A
/// learn that changes nothing returns the same memo, so listeners can compare by reference.
/// </summary>
public sealed class NumberNameMemo
{
    public static readonly NumberNameMemo Empty = new(new Dictionary<string, string>(), new HashSet<string>(), new HashSet<string>());

    private readonly IReadOnlyDictionary<string, string> _names;
    private readonly IReadOnlySet<string> _cleared;
    private readonly IReadOnlySet<string> _pending;

    private NumberNameMemo(IReadOnlyDictionary<string, string> names, IReadOnlySet<string> cleared, IReadOnlySet<string> pending)
    {
        _names = names;
        _cleared = cleared;
        _pending = pending;
    }

    /// <summary>The key of a number: its last ten digits; null when it has none.</summary>
    public static string? Key(string? number) => LocalLogMerge.PeerKey(number);

    /// <summary>The learnt (or pending) name of the number; null when none.</summary>
    public string? Name(string? number) => Key(number) is { } k ? _names.GetValueOrDefault(k) : null;

    /// <summary>The number's name was removed: an older row name must not bring it back.</summary>
    public bool IsCleared(string? number) => Key(number) is { } k && _cleared.Contains(k);

    /// <summary>The name comes from a write not yet confirmed.</summary>
    public bool IsPending(string? number) => Key(number) is { } k && _pending.Contains(k);

    /// <summary>The card's book name (or the name the PBX shows) for the number.</summary>
    public NumberNameMemo Learn(string number, PhoneNumberCard card) => Set(number, card.Book?.Name ?? card.ShownName, false);

    /// <summary>A save's result: its book name, or cleared when the entry was removed.</summary>
    public NumberNameMemo Learn(string number, PhoneNumberSaveResult r) => Set(number, r.Book?.Name ?? r.ShownName, false);

    /// <summary>This memo with queued names laid over it (an empty name clears).</summary>
    public NumberNameMemo With(IEnumerable<(string Phone, string Name)> pending)
    {
        var m = this;
        foreach (var (phone, name) in pending) m = m.Set(phone, name, true);
        return m;
    }

    private NumberNameMemo Set(string number, string? name, bool pending)
    {
        if (Key(number) is not { } k) return this;
        var value = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        var cleared = value is null && (_names.ContainsKey(k) || pending || _cleared.Contains(k));
        if (_names.GetValueOrDefault(k) == value && _cleared.Contains(k) == cleared && _pending.Contains(k) == pending)
            return this;
        var names = new Dictionary<string, string>(_names);
        if (value is null) names.Remove(k);
        else names[k] = value;
        var clearedSet = new HashSet<string>(_cleared);
        if (cleared) clearedSet.Add(k);
        else clearedSet.Remove(k);
        var pend = new HashSet<string>(_pending);
        if (pending) pend.Add(k);
        else pend.Remove(k);
        return new(names, clearedSet, pend);
    }
}

/// <summary>Which name a call row or call shows: pending save, learnt name, then what the PBX or caller sent.</summary>
public static class NumberTitle
{
    /// <summary>
    /// The number-card name of the row's peer (else the caller card's <paramref name="cardName"/>),
    /// and the row to title by (without the PBX's name once the number's name was removed).
    /// </summary>
    public static (string? NumberName, PhonePbxLogEntry Titled) Names(PhonePbxLogEntry e, NumberNameMemo memo, string? cardName = null)
    {
        var number = new LogItem.Server(e).PeerNumber;
        return (memo.Name(number) ?? (string.IsNullOrWhiteSpace(cardName) ? null : cardName),
            memo.IsCleared(number) ? e with { PeerName = null } : e);
    }

    /// <summary>The name of a call: learnt name, else the signalled one unless the number's name was removed.</summary>
    public static string? CallName(string number, string? signalName, NumberNameMemo memo) =>
        memo.Name(number) ?? (memo.IsCleared(number) || string.IsNullOrWhiteSpace(signalName) || signalName == number ? null : signalName);
}

/// <summary>History and names of a number card.</summary>
public static class NumberCardHistory
{
    public static bool SameNumber(string? a, string? b) => NumberNameMemo.Key(a) is { } k && k == NumberNameMemo.Key(b);

    /// <summary>The place keeps no call log for the card (no history scope).</summary>
    public static bool NoLog(PhoneNumberCard card) => card.History.Scope is not ("mine" or "location");

    /// <summary>The name the PBX shows when it differs from the book entry; else null.</summary>
    public static string? ShownDiffers(PhoneNumberCard card) =>
        card.ShownName is { Length: > 0 } shown && shown != card.Book?.Name ? shown : null;
}

/// <summary>What the number card's CRM block may do.</summary>
public static class NumberCardCrm
{
    /// <summary>The CRM's abilities for the number; null when the place has no CRM.</summary>
    public static IReadOnlyList<string>? Caps(PhoneNumberCard card) => card.Crm?.Caps;
    public static bool Linked(PhoneNumberCard card) => card.Crm?.Link is not null;
    public static bool CanLink(PhoneNumberCard card) => Caps(card)?.Contains("link") == true;
    public static bool CanCreate(PhoneNumberCard card) => Caps(card)?.Contains("create") == true && !Linked(card);
}
