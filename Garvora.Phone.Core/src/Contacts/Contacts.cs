using Garvora.Phone.Api;
using Garvora.Phone.Calllog;

namespace Garvora.Phone.Contacts;

/// <summary>The Contacts tab's sources.</summary>
public enum ContactSource { Colleagues, Mine, PhoneBook }

/// <summary>Access to the system phone book.</summary>
public enum PhoneBookAccess { NotDetermined, OnRequest, Granted, Denied }

/// <summary>An entry of any contact source, for searching: a name and its numbers.</summary>
public sealed record SearchItem(string Name, IReadOnlyList<string> Numbers);

/// <summary>A personal contact kept on this device.</summary>
public sealed record MyContact(string Id, string Name, string Number, string SecondaryNumber = "", string Description = "")
{
    /// <summary>The contact's numbers, the second one when it has one.</summary>
    public IReadOnlyList<string> Numbers => SecondaryNumber.Length > 0 ? [Number, SecondaryNumber] : [Number];
}

/// <summary>Lookups over the personal contacts.</summary>
public static class MyContacts
{
    /// <summary>The contact with this number, by either of its numbers; null when none.</summary>
    public static MyContact? FindByNumber(IEnumerable<MyContact> contacts, string? number) =>
        LocalLogMerge.PeerKey(number) is not { } key ? null
        : contacts.FirstOrDefault(c => c.Numbers.Any(n => LocalLogMerge.PeerKey(n) == key));

    public static SearchItem SearchItem(MyContact c) => new(c.Name, c.Numbers);
}

/// <summary>Which sources the tab offers and when the phone book may be searched.</summary>
public static class ContactSources
{
    /// <summary>
    /// Colleagues, my contacts and the phone book; the phone-book tab stays when access is denied,
    /// since that tab is where access is asked for or the settings are opened.
    /// </summary>
    public static IReadOnlyList<ContactSource> Tabs(PhoneBookAccess book) =>
        [ContactSource.Colleagues, ContactSource.Mine, ContactSource.PhoneBook];

    /// <summary>The phone book is searched only once access is granted or needs no prompt.</summary>
    public static bool BookSearchable(PhoneBookAccess book) => book is PhoneBookAccess.Granted or PhoneBookAccess.OnRequest;
}

/// <summary>Search over names and numbers of every source.</summary>
public static class ContactSearch
{
    /// <summary>A hit in another tab than the one open.</summary>
    public sealed record Hit(ContactSource Source, SearchItem Item);

    /// <summary>
    /// The query matches a word start of the name (any case), or its digits appear in a number.
    /// </summary>
    public static bool Matches(string query, SearchItem item)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        if (item.Name.Split(' ', '-', '.', ',').Any(w => w.StartsWith(q, StringComparison.CurrentCultureIgnoreCase))
            || item.Name.StartsWith(q, StringComparison.CurrentCultureIgnoreCase))
            return true;
        var digits = new string([.. q.Where(char.IsAsciiDigit)]);
        return digits.Length >= 2 && digits.Length * 2 >= q.Count(c => !char.IsWhiteSpace(c))
            && item.Numbers.Any(n => new string([.. n.Where(char.IsAsciiDigit)]).Contains(digits, StringComparison.Ordinal));
    }

    /// <summary>The directory's people and groups as search items.</summary>
    public static IReadOnlyList<SearchItem> Colleagues(PhoneDirectory? directory) =>
        [.. (directory?.Items ?? []).Where(e => !e.Me && e.Kind is null or "person" or "user" or "group")
            .Select(e => new SearchItem(e.Name, [e.Extension]))];

    /// <summary>Up to <paramref name="max"/> hits per other source, in tab order.</summary>
    public static IReadOnlyList<Hit> OtherSources(string query, ContactSource open, IReadOnlyList<SearchItem> colleagues,
        IReadOnlyList<SearchItem> mine, IReadOnlyList<SearchItem>? book, int max)
    {
        var hits = new List<Hit>();
        void Add(ContactSource s, IReadOnlyList<SearchItem>? items)
        {
            if (s == open || items is null) return;
            hits.AddRange(items.Where(i => Matches(query, i)).Take(max).Select(i => new Hit(s, i)));
        }
        Add(ContactSource.Colleagues, colleagues);
        Add(ContactSource.Mine, mine);
        Add(ContactSource.PhoneBook, book);
        return hits;
    }
}

/// <summary>The user's own order of colleagues and their favourites.</summary>
public static class ColleagueOrder
{
    /// <summary>Extensions in the saved order first, the rest after in their own order.</summary>
    public static IReadOnlyList<string> Arrange(IReadOnlyList<string> order, IReadOnlyList<string> extensions) =>
        Arrange(order, extensions, e => e);

    /// <summary>Items in the saved order of their keys first, the rest after in their own order.</summary>
    public static IReadOnlyList<T> Arrange<T>(IReadOnlyList<string> order, IEnumerable<T> items, Func<T, string> key)
    {
        var rank = Rank(order, [.. items.Select(key)]);
        return [.. items.Select((x, i) => (x, i)).OrderBy(p => rank.TryGetValue(key(p.x), out var r) ? r : int.MaxValue)
            .ThenBy(p => p.i).Select(p => p.x)];
    }

    /// <summary>Position of each saved extension that is still present.</summary>
    public static IReadOnlyDictionary<string, int> Rank(IReadOnlyList<string> order, IReadOnlyList<string> present)
    {
        var set = present.ToHashSet(StringComparer.Ordinal);
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var ext in order)
            if (set.Contains(ext) && !rank.ContainsKey(ext)) rank[ext] = rank.Count;
        return rank;
    }

    /// <summary>The row moved by <paramref name="delta"/> places, kept inside the list.</summary>
    public static IReadOnlyList<string> MoveBy(IReadOnlyList<string> rows, string ext, int delta)
    {
        var from = rows.ToList().IndexOf(ext);
        return from < 0 ? rows : Move(rows, from, Math.Clamp(from + delta, 0, rows.Count - 1));
    }

    public static IReadOnlyList<string> ToTop(IReadOnlyList<string> rows, string ext) => MoveBy(rows, ext, -rows.Count);

    /// <summary>The list with the row at <paramref name="from"/> placed at <paramref name="to"/>.</summary>
    public static IReadOnlyList<string> Move(IReadOnlyList<string> rows, int from, int to)
    {
        var list = rows.ToList();
        if (from < 0 || from >= list.Count || to < 0 || to >= list.Count || from == to) return list;
        var item = list[from];
        list.RemoveAt(from);
        list.Insert(to, item);
        return list;
    }

    /// <summary>The favourite items in the saved order, at most <paramref name="limit"/>.</summary>
    public static IReadOnlyList<T> Favorites<T>(IReadOnlyList<string> order, IReadOnlyList<string> favorites,
        IEnumerable<T> items, Func<T, string> key, int? limit)
    {
        var fav = favorites.ToHashSet(StringComparer.Ordinal);
        var picked = Arrange(order.Count > 0 ? order : favorites, items.Where(x => fav.Contains(key(x))), key);
        return limit is { } n ? [.. picked.Take(n)] : picked;
    }
}

/// <summary>Conference rooms of the place as the directory lists them.</summary>
public static class ConferenceRooms
{
    public static bool HasRooms(PhoneDirectory? directory) => directory?.Items.Any(e => e.Kind == "room") == true;

    public static IReadOnlyList<PhoneConference> FromDirectory(PhoneDirectory? directory) =>
        [.. (directory?.Items ?? []).Where(e => e.Kind == "room").Select(e => new PhoneConference(e.Extension, e.Name))];
}
