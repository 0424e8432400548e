using Garvora.Phone.Api;

namespace Garvora.Phone.Device;

/// <summary>The places of one owner, titled when the list holds several owners.</summary>
public sealed record PhonePlaceGroup(string? Title, string OwnerId, IReadOnlyList<PhonePlace> Places);

/// <summary>Rules over the places list of the connect screen.</summary>
public static class PhonePlaces
{
    /// <summary>
    /// The place to connect without asking: only on a first start (no line, no way back, not held
    /// off by an earlier disconnect) and only when exactly one place can be chosen.
    /// </summary>
    public static PhonePlace? AutoConnect(IReadOnlyList<PhonePlace> places, int lines, bool hasBack, bool heldOff)
    {
        if (lines > 0 || hasBack || heldOff) return null;
        var open = places.Where(p => p.Allowed && !p.Connected).Take(2).ToList();
        return open.Count == 1 ? open[0] : null;
    }

    /// <summary>Places by owner, in list order; each group is titled by its owner's name only when there is more than one owner.</summary>
    public static IReadOnlyList<PhonePlaceGroup> Groups(IReadOnlyList<PhonePlace> places)
    {
        var groups = places.GroupBy(p => p.OwnerId, StringComparer.Ordinal).ToList();
        return groups.Select(g => new PhonePlaceGroup(
            groups.Count > 1 ? g.First().OwnerName ?? g.Key : null, g.Key, g.ToList())).ToList();
    }
}
