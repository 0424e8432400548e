using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.DeskPhones;

/// <summary>Whether desk phones are bound by dialing a code from them: off, or with an optional or required PIN.</summary>
public enum DeskPhoneDialPolicy { Off, Optional, Required }

/// <summary>A desk phone bound to the user: its id, name, make, the number it rings for, how and when it was bound.</summary>
public sealed record MyDeskPhone(string PhoneId, string Label, string? Vendor = null, string? Model = null, string? Extension = null,
    string? Method = null, string? BoundAt = null);

/// <summary>A recent bind by dialing: which phone, for which number, when, and whether it is still bound.</summary>
public sealed record MyDialBind(string PhoneId, string Label, string? Extension, string? At, bool StillBound);

/// <summary>One of the user's numbers: whether it may be bound by dialing, and its PIN.</summary>
public sealed record MyBindExtension(string Extension, string OperatorId, bool BindByDial = true, bool PinSet = false, string? PinSetAt = null);

/// <summary>The "my desk phones" answer.</summary>
public sealed record MyDeskPhones
{
    public IReadOnlyList<MyDeskPhone> Phones { get; init; } = [];
    public IReadOnlyList<MyDialBind> DialBinds { get; init; } = [];
    public bool JournalUnreadable { get; init; }
    public DeskPhoneDialPolicy Policy { get; init; }
    public int PinMin { get; init; } = 4;
    public int PinMax { get; init; } = 8;
    public IReadOnlyList<MyBindExtension> Extensions { get; init; } = [];
}

/// <summary>What the page shows and how its answers are worded.</summary>
public static class MyDeskPhonesRules
{
    public static bool ShowRecent(MyDeskPhones d) => d.DialBinds.Count > 0 || d.JournalUnreadable;

    /// <summary>The number is named only when the user has more than one.</summary>
    public static bool ShowExtension(MyDeskPhones d) => d.Extensions.Count > 1;

    /// <summary>A "… {time}" text without a time loses its dangling tail.</summary>
    public static string TrimTime(string text) => text.Replace("{time}", "").TrimEnd(' ', '·', ',', '—', '-');

    /// <summary>Key of "bound … at {time}" by method ("dial", "admin", "provisioning").</summary>
    public static string BoundKey(string? method) => method switch
    {
        "dial" => "DphBoundByDial",
        "admin" => "DphBoundByAdmin",
        _ => "DphBoundAt",
    };

    /// <summary>Key of the PIN status ("set at {time}", "not set", "required, not set").</summary>
    public static string PinStatusKey(MyBindExtension e, DeskPhoneDialPolicy policy) =>
        e.PinSet ? "DphPinSetAt" : policy == DeskPhoneDialPolicy.Required ? "DphPinRequired" : "DphPinNotSet";

    /// <summary>A required PIN that is not set.</summary>
    public static bool PinWarning(MyBindExtension e, DeskPhoneDialPolicy policy) => policy == DeskPhoneDialPolicy.Required && !e.PinSet;

    public static bool PinValid(string? pin, int min, int max) =>
        pin is not null && pin.Length >= min && pin.Length <= max && pin.All(char.IsAsciiDigit);

    public static MyDeskPhones WithoutPhone(MyDeskPhones d, string phoneId) => d with
    {
        Phones = [.. d.Phones.Where(p => p.PhoneId != phoneId)],
        DialBinds = [.. d.DialBinds.Select(b => b.PhoneId == phoneId ? b with { StillBound = false } : b)],
    };

    public static MyDeskPhones WithPin(MyDeskPhones d, MyBindExtension saved) => d with
    {
        Extensions = [.. d.Extensions.Select(e => e.OperatorId == saved.OperatorId ? saved : e)],
    };

    /// <summary>Key (with {min}/{max}) of a known failure; null for an unknown one.</summary>
    public static string? ErrorKey(Exception e) => e switch
    {
        PhoneApiException { Offline: true } => "NoInternet",
        PhoneApiException { Code: "pin_invalid" } => "DphPinInvalid",
        PhoneApiException { Code: "no_extension" } => "NoWorkNumber",
        PhoneApiException { Code: "not_mine" or "not_found" } => "DphNotMine",
        _ => null,
    };

    /// <summary>The failure's code for the generic text.</summary>
    public static string FailCode(Exception e) => e is PhoneApiException api ? api.Code.Length > 0 ? api.Code : api.Status.ToString() : e.GetType().Name;

    /// <summary>An ISO time as the local short date and time; "" when none or unreadable.</summary>
    public static string Time(string? iso, CultureInfo culture) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToLocalTime().ToString("g", culture) : "";
}

/// <summary>The desk-phone endpoints.</summary>
public static class DeskPhonesApi
{
    private static string Path(string ownerId, string locationId, string rest) => PhoneApi.PlacePath(ownerId, locationId, "/my/desk-phones" + rest);

    /// <summary><c>GET …/my/desk-phones</c></summary>
    public static Task<MyDeskPhones> MyDeskPhonesAsync(this PhoneApi api, string ownerId, string locationId, CancellationToken ct = default) =>
        api.SendAsync<MyDeskPhones>(HttpMethod.Get, Path(ownerId, locationId, ""), ct: ct);

    /// <summary><c>DELETE …/my/desk-phones/{phoneId}</c>: unbinds the phone from the user.</summary>
    public static Task MyDeskPhoneDetachAsync(this PhoneApi api, string ownerId, string locationId, string phoneId, string requestId,
        CancellationToken ct = default) =>
        api.SendAsync(HttpMethod.Delete, Path(ownerId, locationId, "/" + Uri.EscapeDataString(phoneId)), null, requestId, ct);

    /// <summary><c>PUT …/my/desk-phones/pins/{operatorId}</c> <c>{"pin"}</c> (null removes it): the number's new state.</summary>
    public static Task<MyBindExtension> MyBindPinAsync(this PhoneApi api, string ownerId, string locationId, string operatorId, string? pin,
        string requestId, CancellationToken ct = default) =>
        api.SendAsync<MyBindExtension>(HttpMethod.Put, Path(ownerId, locationId, "/pins/" + Uri.EscapeDataString(operatorId)),
            new JsonObject { ["pin"] = pin }, requestId, ct);
}

/// <summary>
/// The push that a desk phone was bound to the user ("deskphone.bind"), as its notification's
/// activation carries it; <see cref="Detach"/> when its "Unbind" button was pressed.
/// </summary>
public sealed record DeskPhoneBindPush(string? OwnerId, string? LocationId, string? PhoneId, string? MessageId, string? Label, bool Detach)
{
    public const string Type = "deskphone.bind";

    /// <summary>Detaching needs the place and the phone.</summary>
    public bool CanDetach => OwnerId is not null && LocationId is not null && PhoneId is not null;

    /// <summary>The bind push among launch arguments; null when there is none.</summary>
    public static DeskPhoneBindPush? FromArgs(IEnumerable<string>? args)
    {
        if (args is null || NotificationLaunch.FromArgs(args, "phone") is not { Type: Type } a) return null;
        string? D(string k) => a.Data.GetValueOrDefault(k) is { Length: > 0 } v ? v : null;
        return new(D("ownerId"), D("loc"), D("phoneId"), D("messageId"), D("label"), a.Action == "detach");
    }

    /// <summary>The phone's page in the admin web; null without its address or the phone.</summary>
    public string? AdminUrl(string? adminWebBase, string language) =>
        adminWebBase is { Length: > 0 } b && PhoneId is not null
            ? $"{b.TrimEnd('/')}/{language.Split('-')[0]}/pbx/phones/{Uri.EscapeDataString(PhoneId)}"
              + (LocationId is null ? "" : "?loc=" + Uri.EscapeDataString(LocationId))
            : null;
}

/// <summary>How "Unbind" from the notification ended.</summary>
public enum DeskPhoneNoticeResult { Detached, NotMine, Failed }

public sealed record DeskPhoneNoticeOutcome(DeskPhoneNoticeResult Result, string? Label);

/// <summary>"Unbind" straight from the notification: only a phone still bound to the user is unbound.</summary>
public static class DeskPhoneNoticeDetach
{
    public static async Task<DeskPhoneNoticeOutcome> RunAsync(PhoneApi api, DeskPhoneBindPush p, CancellationToken ct)
    {
        if (!p.CanDetach) return new(DeskPhoneNoticeResult.Failed, null);
        try
        {
            var mine = await api.MyDeskPhonesAsync(p.OwnerId!, p.LocationId!, ct);
            if (mine.Phones.FirstOrDefault(x => x.PhoneId == p.PhoneId) is not { } phone)
                return new(DeskPhoneNoticeResult.NotMine, p.Label);
            await api.MyDeskPhoneDetachAsync(p.OwnerId!, p.LocationId!, phone.PhoneId, p.MessageId ?? PhoneApi.NewRequestId(), ct);
            return new(DeskPhoneNoticeResult.Detached, phone.Label);
        }
        catch (PhoneApiException e) when (e.Code is "not_mine" or "not_found")
        {
            return new(DeskPhoneNoticeResult.NotMine, p.Label);
        }
        catch (PhoneApiException)
        {
            return new(DeskPhoneNoticeResult.Failed, p.Label);
        }
    }
}
