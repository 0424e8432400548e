using System.Globalization;
using Garvora.Phone.Api;

namespace Garvora.Phone.Home;

/// <summary>What kind of device a row is.</summary>
public enum DeviceKind { Unknown, Android, Ios, Desktop, Browser, Extension, Poly }

/// <summary>A device's condition as the list shows it.</summary>
public enum DeviceStatus { Unknown, Online, Offline, Background, Disabled, NeverSeen }

/// <summary>An action icon of a row: absent, usable (<see cref="Edit"/>), shown but not usable now, or locked by a call on this device.</summary>
public enum DeviceIcon { None, Edit, Unavailable, Locked }

/// <summary>Where a moment falls relative to today in the place's clock.</summary>
public enum DeviceDay { Today, Yesterday, Tomorrow, Other }

/// <summary>This device's own facts: the time, its UI culture, its connection and device ids, and whether it is in a call.</summary>
public sealed record DeviceLocal(DateTimeOffset Now, string Culture, string? ConnectionId, string? DeviceId, bool InCall);

/// <summary>
/// One row of My devices: its name, kind and status, why it will not ring (a reason code, with
/// <see cref="Blocker"/> when it will not ring at all), its connection, relationship badge, and
/// the edit and disconnect icons.
/// </summary>
public sealed record DeviceRow(
    PhoneInventoryItem Item,
    string Name,
    DeviceKind Kind,
    DeviceStatus Status,
    string? Reason,
    bool Blocker,
    PhoneMyConnection? Connection,
    string? Badge,
    bool IsThis,
    DeviceIcon Edit,
    DeviceIcon Disconnect)
{
    public string ConnectionId => Item.ConnectionId;

    /// <summary>The user may change when the connection rings.</summary>
    public bool CanEditSchedule => Connection?.CanEditSchedule == true;
}

/// <summary>The list: the rows (null when the inventory could not be read), the quota, and the place's time zone.</summary>
public sealed record DeviceListView(IReadOnlyList<DeviceRow>? Rows, (int Used, int Max)? Limit, string? Timezone)
{
    public bool LimitReached => Limit is { } l && l.Used >= l.Max;
}

/// <summary>Limits of the device list.</summary>
public static class DeviceManagementRules
{
    /// <summary>Rows shown before the list folds.</summary>
    public const int CompactCap = 5;
}

/// <summary>Moments of the device list in the place's clock.</summary>
public static class DeviceTime
{
    /// <summary>The day and the short time of a moment; the time is a full date outside yesterday–tomorrow.</summary>
    public static (DeviceDay Day, string Time)? Of(DateTimeOffset at, TimeZoneInfo? zone, DateTimeOffset now, CultureInfo culture)
    {
        var z = zone ?? TimeZoneInfo.Local;
        var local = TimeZoneInfo.ConvertTime(at, z);
        var days = (local.Date - TimeZoneInfo.ConvertTime(now, z).Date).Days;
        var day = days switch { 0 => DeviceDay.Today, -1 => DeviceDay.Yesterday, 1 => DeviceDay.Tomorrow, _ => DeviceDay.Other };
        return (day, local.ToString(day == DeviceDay.Other ? "g" : "t", culture));
    }

    /// <summary>The same for an ISO time; null when it is missing, unreadable, or in the future while <paramref name="pastOnly"/>.</summary>
    public static (DeviceDay Day, string Time)? Of(string? iso, TimeZoneInfo? zone, DateTimeOffset now, CultureInfo culture, bool pastOnly = false) =>
        Parse(iso) is { } at && !(pastOnly && at > now) ? Of(at, zone, now, culture) : null;

    /// <summary>
    /// The last call of a device: whether to say anything (a SIP account without call records
    /// says nothing), the moment of the call, and its direction (<c>in</c>/<c>out</c>).
    /// </summary>
    public static (bool Show, (DeviceDay Day, string Time)? Parts, string? Direction) LastCall(PhoneInventoryItem item,
        TimeZoneInfo? zone, DateTimeOffset now, CultureInfo culture)
    {
        if (item.Kind == "sipAccount" && item.LastCallAt is null) return (false, null, null);
        return (true, Of(item.LastCallAt, zone, now, culture, pastOnly: true), item.LastCallDirection);
    }

    internal static DateTimeOffset? Parse(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;
}

/// <summary>Builds My devices from the number's inventory and connections.</summary>
public static class MyDevices
{
    /// <summary>
    /// The rows in shown order: <paramref name="order"/> (the connection ids shown before) when
    /// given, else this device first, then the ones that will not ring, then by name. Unnamed
    /// devices are named after their type and a number.
    /// </summary>
    public static DeviceListView Build(PhoneMyExtension ext, PhoneMyConnections? connections, DeviceLocal local, bool? localLine,
        Func<DeviceKind, string> typeName, Func<string, int, string> fallbackName, string? ownerId, string? locationId,
        IReadOnlyList<string>? order)
    {
        var tz = connections?.Timezone;
        if (ext.DeviceInventory is not { } inventory) return new DeviceListView(null, null, tz);
        var unnamed = new Dictionary<DeviceKind, int>();
        var rows = inventory.Items.Select(item =>
        {
            var kind = KindOf(item.Platform);
            var conn = connections?.List.FirstOrDefault(c => c.Id == item.ConnectionId);
            var isThis = item.ConnectionId == local.ConnectionId || item.DeviceId is { } d && d == local.DeviceId;
            var name = item.Name ?? conn?.Label ?? Next(kind);
            var status = isThis && localLine is { } registered ? registered ? DeviceStatus.Online : DeviceStatus.Offline : StatusOf(item.Status);
            var (reason, blocker) = ReasonOf(item);
            var disconnect = !item.Actions.Disconnect.Allowed ? DeviceIcon.None
                : isThis && local.InCall ? DeviceIcon.Locked
                : item.Actions.Disconnect.Reason == "in_call" ? DeviceIcon.Unavailable : DeviceIcon.Edit;
            var edit = item.Actions.Edit.Allowed && conn is not null ? DeviceIcon.Edit : DeviceIcon.None;
            return new DeviceRow(item, name, kind, status, reason, blocker, conn,
                isThis ? "thisComputer" : null, isThis, edit, disconnect);

            string Next(DeviceKind k)
            {
                unnamed[k] = unnamed.GetValueOrDefault(k) + 1;
                return fallbackName(typeName(k), unnamed[k]);
            }
        }).ToList();
        var at = order?.Select((id, i) => (id, i)).DistinctBy(x => x.id).ToDictionary(x => x.id, x => x.i);
        var sorted = at is not null
            ? rows.OrderBy(r => at.GetValueOrDefault(r.ConnectionId, int.MaxValue)).ToList()
            : rows.OrderByDescending(r => r.IsThis).ThenByDescending(r => r.Blocker)
                .ThenBy(r => r.Status == DeviceStatus.Online ? 0 : 1).ThenBy(r => r.Name, StringComparer.CurrentCulture).ToList();
        (int, int)? limit = inventory.Limit is { } max ? (inventory.Items.Count(i => i.CountsTowardLimit), max) : null;
        return new DeviceListView(sorted, limit, tz);
    }

    /// <summary>Rows past the fold that will not ring.</summary>
    public static int HiddenBlockers(IReadOnlyList<DeviceRow> rows, int cap) => rows.Skip(cap).Count(r => r.Blocker);

    /// <summary>Phones sharing this SIP account, when more than one.</summary>
    public static int? PhonesOnAccount(PhoneInventoryItem item) => item.Phones is > 1 ? item.Phones : null;

    /// <summary>When the device was connected, in the place's zone.</summary>
    public static DateTimeOffset? ConnectedLocal(string? connectedAt, TimeZoneInfo? zone) =>
        DeviceTime.Parse(connectedAt) is { } at ? TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local) : null;

    private static DeviceKind KindOf(string? platform) => platform switch
    {
        "android" => DeviceKind.Android,
        "ios" => DeviceKind.Ios,
        "desktop" or "linux" or "windows" or "macos" => DeviceKind.Desktop,
        "browser" => DeviceKind.Browser,
        "extension" => DeviceKind.Extension,
        "poly" or "deskPhone" => DeviceKind.Poly,
        _ => DeviceKind.Unknown,
    };

    private static DeviceStatus StatusOf(string? status) => status switch
    {
        "online" or "connected" => DeviceStatus.Online,
        "offline" => DeviceStatus.Offline,
        "background" => DeviceStatus.Background,
        "disabled" => DeviceStatus.Disabled,
        "neverSeen" => DeviceStatus.NeverSeen,
        _ => DeviceStatus.Unknown,
    };

    /// <summary>Why the device will not ring: out of the plan or a blocking problem (it never rings), a closed schedule, or only one kind of call.</summary>
    private static (string? Reason, bool Blocker) ReasonOf(PhoneInventoryItem item)
    {
        if (item.RingPlan is { Included: false }) return ("notInRingPlan", true);
        if (item.Health.Problems.FirstOrDefault(p => p.Severity == "blocker") is { } p) return ("problem:" + p.Code, true);
        if (item.ScheduleState?.OpenNow == false) return ("scheduleClosed", false);
        return item.RingPlan switch
        {
            { Direct: true, Group: false } => ("onlyDirect", false),
            { Group: true, Direct: false } => ("onlyGroup", false),
            _ => (null, false),
        };
    }
}
