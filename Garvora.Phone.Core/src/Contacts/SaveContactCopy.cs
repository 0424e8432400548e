using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Cache;
using Garvora.Phone.Offline;

namespace Garvora.Phone.Contacts;

/// <summary>
/// The client-base card a number was last saved to, kept in the disk cache per place (the base's
/// centre is the place's location), so a later save offers "add a note" to it.
/// </summary>
public static class SaveContactCopy
{
    private static string Key(string centerId, string phone) =>
        $"sc:{centerId}:{Calllog.LocalLogMerge.PeerKey(phone) ?? phone}";

    /// <summary>Remembers the card a delivered caller save made or grew.</summary>
    public static void Remember(PhoneCache cache, string ownerId, string locationId, string phone, PhoneCallerSaved result)
    {
        if (result.CounterpartyId.Length == 0) return;
        cache.Put(Key(locationId, phone), new JsonObject { ["id"] = result.CounterpartyId, ["name"] = result.Name }.ToJsonString());
    }

    /// <summary>The card for the number: a queued note or link of mine first, then the remembered one; null when none.</summary>
    public static SaveTarget? KnownTarget(PhoneCache cache, string centerId, string centerName, string phone, IReadOnlyList<PendingAction> mine)
    {
        foreach (var a in mine.Where(a => !a.Rejected))
            if (QueuedWrite.Of(a) is { Mode: "note" or "link", CounterpartyId: { Length: > 0 } id } w
                && w.LocationId == centerId && Calllog.MissedCallRules.SameNumber(w.Phone, phone))
                return new SaveTarget(id, w.Label, null);
        return cache.Peek(Key(centerId, phone), e => new SaveTarget(
            e.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
            e.TryGetProperty("name", out var n) ? n.GetString() : null, null)) is { } hit
            && hit.Data.Id.Length > 0 ? hit.Data : null;
    }
}
