using Garvora.Phone.Push;

namespace Garvora.Phone.Home;

/// <summary>The launcher's quick actions.</summary>
public enum QuickKind { Dial, Pa, Availability, DndOn, DndOff }

/// <summary>Reads a quick action from the command line: <c>--quick=dial</c> or <c>--quick dial</c>.</summary>
public static class QuickArgs
{
    public const string Arg = "--quick";

    public static QuickKind? Parse(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            var value = args[i].StartsWith(Arg + "=", StringComparison.Ordinal) ? args[i][(Arg.Length + 1)..]
                : args[i] == Arg && i + 1 < args.Count ? args[i + 1] : null;
            if (value is null) continue;
            return value.ToLowerInvariant() switch
            {
                "dial" => QuickKind.Dial,
                "pa" => QuickKind.Pa,
                "availability" => QuickKind.Availability,
                "dnd-on" => QuickKind.DndOn,
                "dnd-off" => QuickKind.DndOff,
                _ => null,
            };
        }
        return null;
    }
}

/// <summary>DND as a shortcut sees it: state (null: unknown), whether it can be switched, a switch in flight and its target, and the administrator's leave.</summary>
public sealed record DndQuick(bool? On, bool Supported, bool Pending, bool? RequestedOn, bool Allowed);

/// <summary>One launcher shortcut: its id, kind (<see cref="Kinds"/>), and for a call the colleague.</summary>
public sealed record ShortcutSpec(string Id, string Kind, string? Name = null, string? Extension = null)
{
    public static class Kinds
    {
        public const string Dial = "dial";
        public const string DndOn = "dndOn";
        public const string DndOff = "dndOff";
        public const string Pa = "pa";
        public const string Directory = "directory";
        public const string Call = "call";
    }
}

/// <summary>The launcher shortcuts for the current state.</summary>
public static class ShortcutPlan
{
    /// <summary>Most favourites offered as shortcuts.</summary>
    public const int MaxFavorites = 3;

    /// <summary>
    /// Signed out: none. Otherwise Dial; the DND switch opposite to its known state when it can be
    /// switched; the PA tab at a place; the colleagues list and the first favourites when favourites are shown.
    /// </summary>
    public static IReadOnlyList<ShortcutSpec> Of(bool signedIn, DndQuick dnd, bool favoritesVisible,
        IReadOnlyList<(string Extension, string Name)> favorites, string? extension, string? locationId)
    {
        if (!signedIn) return [];
        var plan = new List<ShortcutSpec> { new("dial", ShortcutSpec.Kinds.Dial) };
        if (dnd is { Supported: true, Allowed: true, Pending: false, On: { } on })
            plan.Add(new("dnd", on ? ShortcutSpec.Kinds.DndOff : ShortcutSpec.Kinds.DndOn));
        if (locationId is not null && extension is not null) plan.Add(new("pa", ShortcutSpec.Kinds.Pa));
        if (favoritesVisible)
        {
            plan.Add(new("directory", ShortcutSpec.Kinds.Directory));
            plan.AddRange(favorites.Where(f => f.Extension != extension).Take(MaxFavorites)
                .Select(f => new ShortcutSpec("call:" + f.Extension, ShortcutSpec.Kinds.Call, f.Name, f.Extension)));
        }
        return plan;
    }
}

/// <summary>"Auto-answer while you were away": the PBX answered calls while the user was absent.</summary>
public sealed record AaAbsentEvent(string EventId, int Calls, long AtMs)
{
    /// <summary>The event of a PBX push of that kind; null for any other push.</summary>
    public static AaAbsentEvent? OfPush(PbxEventPush push)
    {
        if (push.Kind != PbxEventPush.AaAbsentKind) return null;
        var calls = push.Data.TryGetValue("calls", out var c) && int.TryParse(c, out var n) ? n : 1;
        var at = push.Data.TryGetValue("atMs", out var a) && long.TryParse(a, out var ms) ? ms : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return new AaAbsentEvent(push.EventId, calls, at);
    }
}
