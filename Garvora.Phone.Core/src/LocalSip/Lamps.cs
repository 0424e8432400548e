using Garvora.Phone.Api;
using Garvora.Voip.Blf;

namespace Garvora.Phone.LocalSip;

/// <summary>Where a lamp comes from: the Garvora directory, a local SIP line, or a P2P device.</summary>
public enum LampSource { Garvora, Local, Peer }

/// <summary>The board's filter chips: all, P2P devices, colleagues, groups, known lamps, lamps with activity, service numbers.</summary>
public enum LampFilter { All, Peers, Pbx1, Pbx2, Known, Updates, Service }

/// <summary>
/// One lamp on the board: its key, name, the number it dials, where it comes from, its state,
/// the local line it is watched on, who rings it (or a P2P device's reach), whether it is the
/// user's own, and the directory kind ("person", "group", "room", "bot").
/// </summary>
public sealed record LampRow(string Key, string Name, string Target, LampSource Source, BlfLamp.State State,
    string? LineId = null, string? Peer = null, bool Me = false, string? Kind = null)
{
    /// <summary>Free to take a call.</summary>
    public bool Free => State == BlfLamp.State.Idle;
}

/// <summary>A lamp the user set on a local line: the extension it watches and its name.</summary>
public sealed record LocalLamp(string LineId, string Target, string Name);

/// <summary>The call the user is on, for lamp actions: its state and line ("garvora" for a cloud call).</summary>
public sealed record OwnCall(string State, string LineId);

/// <summary>How a local line picks up a colleague's ringing call.</summary>
public sealed record LocalPickup(string Mode, string Prefix, string GroupCode);

/// <summary>Lamp board rules: building rows, filtering, labels and actions.</summary>
public static class LampBoard
{
    /// <summary>PhoneStrings key of a state: SaLampIdle, SaLampRinging, SaLampTalking, ...</summary>
    public static string LabelKey(BlfLamp.State s) => "SaLamp" + s;

    /// <summary>PhoneStrings key of a filter chip: LampFilterAll, LampFilterPeers, ...</summary>
    public static string FilterKey(LampFilter f) => "LampFilter" + f;

    /// <summary>
    /// Lamps of the directory entries whose name or extension contains <paramref name="query"/>;
    /// <paramref name="ordered"/> keeps the given order, otherwise the user's own line comes
    /// first and the rest by name.
    /// </summary>
    public static IReadOnlyList<LampRow> FromDirectory(IEnumerable<PhoneDirectoryEntry> entries, string query, bool ordered)
    {
        var rows = entries
            .Where(e => query.Length == 0 || e.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || e.Extension.Contains(query, StringComparison.Ordinal))
            .Select(e => new LampRow("garvora:" + e.Extension, e.Name, e.Extension, LampSource.Garvora,
                e.InCall == true && BlfLamp.Of(e.Presence) is BlfLamp.State.Idle or BlfLamp.State.Unknown ? BlfLamp.State.Talking : BlfLamp.Of(e.Presence),
                Me: e.Me, Kind: e.Kind ?? "person"));
        return ordered ? [.. rows] : [.. rows.OrderByDescending(r => r.Me).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>The rows a filter chip keeps.</summary>
    public static IReadOnlyList<LampRow> Filter(IEnumerable<LampRow> rows, LampFilter f) => [.. rows.Where(r => f switch
    {
        LampFilter.Peers => r.Source == LampSource.Peer,
        LampFilter.Pbx1 => r.Source == LampSource.Garvora && r.Kind is null or "person",
        LampFilter.Pbx2 => r.Source == LampSource.Garvora && r.Kind == "group",
        LampFilter.Service => r.Source == LampSource.Garvora && r.Kind is "room" or "bot",
        LampFilter.Known => r.Source == LampSource.Local,
        LampFilter.Updates => r.State is BlfLamp.State.Ringing or BlfLamp.State.Talking or BlfLamp.State.OnHold or BlfLamp.State.Busy,
        _ => true,
    })];

    /// <summary>
    /// What a lamp offers: a call; while it rings and the line can, a pickup (prefix, Replaces or
    /// the group code); while the user talks on the same line (or both are cloud), a blind
    /// transfer to it, shown disabled ("otherPbx") when the call is on another line.
    /// </summary>
    public static BlfActions.Result Actions(LampRow r, OwnCall? own, LocalPickup? pickup)
    {
        var actions = new List<string>();
        var disabled = new Dictionary<string, string>();
        string? prefix = null, replaces = null, group = null;
        if (!r.Me) actions.Add("call");
        if (r.State == BlfLamp.State.Ringing && pickup is not null && !r.Me)
        {
            if (pickup.Mode == "prefix" && pickup.Prefix.Length > 0) prefix = pickup.Prefix + r.Target;
            if (pickup.Mode == "replaces") replaces = r.Target;
            if (pickup.GroupCode.Length > 0) group = pickup.GroupCode;
            if (prefix is not null || replaces is not null) actions.Add("pickup");
        }
        if (own is not null && !r.Me && r.Source != LampSource.Peer)
        {
            var sameLine = r.Source == LampSource.Local ? own.LineId == r.LineId : own.LineId == "garvora";
            if (sameLine) actions.Add("transferBlind");
            else disabled["transfer"] = "otherPbx";
        }
        return new BlfActions.Result(new BlfActions.DialPlan(prefix, replaces, group), actions, disabled);
    }
}
