/*
 * Holds the UI's icon glyphs as one-character string constants and maps concept names to them. A
 * constant only draws as an icon when its text uses the font that FontFamily points to; nothing
 * here sets that font on a control. ForConcept is a switch over fixed camelCase keys such as
 * "micOff" or "replyAll", compared exactly and case-sensitively, so "MicOff" or "mic off" returns
 * null, as does any unlisted name, and callers must handle that null. A new glyph needs both a
 * constant and a switch arm, or ForConcept will never return it.
 */
using Avalonia.Media;

namespace Garvora.UI.Theme;

/// <summary>
/// Иконки Fluent System Icons (Microsoft) — векторный шрифт, рисуется глифом.
/// </summary>
public static class GarvoraIcons
{
    /// <summary>
    /// Avalonia resource URI: the part before # locates the font folder embedded in the
    /// Garvora.UI.Avalonia assembly, and the part after it names the family to load from there.
    /// </summary>
    public const string FontFamily = "avares://Garvora.UI.Avalonia/Assets/Fonts#FluentSystemIcons-Regular";

    /// <summary>
    /// Every glyph value here and below is a single code point in the Unicode Private Use Area, so
    /// it carries no meaning outside this font; swapping the font file without checking these
    /// values can change every icon.
    /// </summary>
    public const string Orders      = "\uF7A9";
    public const string Map         = "\uF52E";
    public const string Earnings    = "\uF5A5";
    public const string Settings    = "\uF6AA";
    public const string Clients     = "\uF4EE";
    public const string Pipeline    = "\uF407";
    public const string Flyers      = "\uF379";
    public const string More        = "\uE825";
    public const string Tables      = "\uF463";
    public const string Scan        = "\uF04C";
    public const string Add         = "\uF10A";
    public const string Menu        = "\uF8FE";
    public const string Labels      = "\uF77D";
    public const string Codes       = "\uF635";
    public const string Locations   = "\uE22F";

    /// <summary>
    /// Call-control glyphs; paired states such as Mic and MicOff or Hold and Resume use separate
    /// code points rather than one glyph restyled.
    /// </summary>
    public const string Phone       = "\uE271";
    public const string Account     = "\uE929";
    public const string Home        = "\uF481";
    public const string Dialpad     = "\uF35F";
    public const string History     = "\uF47F";
    public const string Calendar    = "\uE24F";
    public const string Contacts    = "\uF5A9";
    public const string Search      = "\uF690";
    public const string Back        = "\uF15C";
    public const string Refresh     = "\uF13E";
    public const string Share       = "\uF6B0";
    public const string Mic         = "\uE7FA";
    public const string MicOff      = "\uF541";
    public const string Audio       = "\uEB43";
    public const string Hold        = "\uF5A2";
    public const string Resume      = "\uF606";
    public const string Transfer    = "\uF24A";
    public const string CallEnd     = "\uF248";
    public const string Minimize    = "\uF2A4";

    /// <summary>
    /// Several device constants share values: DeviceAndroid and DeviceIos hold the same glyph, and
    /// DeviceDeskPhone equals Phone, so these concepts look identical on screen. Each is still its
    /// own literal, so editing one does not move the other.
    /// </summary>
    public const string DeviceEdit  = "\uF3DE";
    public const string DeviceAndroid = "\uF5E1";
    public const string DeviceIos     = "\uF5E1";
    public const string DeviceDesktop = "\uF35A";
    public const string DeviceBrowser = "\uF45B";
    public const string DeviceExtension = "\uE9EA";
    public const string DeviceDeskPhone = "\uE271";
    public const string DeviceUnknown   = "\uF5E6";

    /// <summary>
    /// Mail glyphs, reached through ForConcept under the same names in camelCase.
    /// </summary>
    public const string Mail        = "\uF507";
    public const string Inbox       = "\uF515";
    public const string Send        = "\uF69A";
    public const string Drafts      = "\uF3C0";
    public const string ScheduleSend = "\uEA8F";
    public const string Snooze      = "\uF6F5";
    public const string Trash       = "\uF34D";
    public const string Folder      = "\uF419";
    public const string Reply       = "\uF178";
    public const string ReplyAll    = "\uF17C";
    public const string Forward     = "\uF158";
    public const string Compose     = "\uF315";
    public const string Attach      = "\uF1AA";
    public const string Star        = "\uF710";
    public const string MarkUnread  = "\uF527";
    public const string Translate   = "\uF834";
    /// <summary>
    /// OpenWeb has the same value as DeviceBrowser, so both draw one glyph.
    /// </summary>
    public const string OpenWeb     = "\uF45B";

    /// <summary>
    /// Глиф по имени концепта; <c>null</c>, если концепт неизвестен.
    /// </summary>
    public static string? ForConcept(string concept) => concept switch
    {
        "orders"           => Orders,
        "map"              => Map,
        "earnings"         => Earnings,
        "settings"         => Settings,
        "clients"          => Clients,
        "pipeline"         => Pipeline,
        "flyers"           => Flyers,
        "more"             => More,
        "tables"           => Tables,
        "scan"             => Scan,
        "add"              => Add,
        "menu"             => Menu,
        "labels"           => Labels,
        "codes"            => Codes,
        "locations"        => Locations,
        "phone"            => Phone,
        "account"          => Account,
        "home"             => Home,
        "dialpad"          => Dialpad,
        "history"          => History,
        "calendar"         => Calendar,
        "contacts"         => Contacts,
        "search"           => Search,
        "back"             => Back,
        "refresh"          => Refresh,
        "share"            => Share,
        "mic"              => Mic,
        "micOff"           => MicOff,
        "audio"            => Audio,
        "hold"             => Hold,
        "resume"           => Resume,
        "transfer"         => Transfer,
        "callEnd"          => CallEnd,
        "minimize"         => Minimize,
        "deviceEdit"       => DeviceEdit,
        "deviceAndroid"    => DeviceAndroid,
        "deviceIos"        => DeviceIos,
        "deviceDesktop"    => DeviceDesktop,
        "deviceBrowser"    => DeviceBrowser,
        "deviceExtension"  => DeviceExtension,
        "deviceDeskPhone"  => DeviceDeskPhone,
        "deviceUnknown"    => DeviceUnknown,
        "mail"             => Mail,
        "inbox"            => Inbox,
        "send"             => Send,
        "drafts"           => Drafts,
        "scheduleSend"     => ScheduleSend,
        "snooze"           => Snooze,
        "trash"            => Trash,
        "folder"           => Folder,
        "reply"            => Reply,
        "replyAll"         => ReplyAll,
        "forward"          => Forward,
        "compose"          => Compose,
        "attach"           => Attach,
        "star"             => Star,
        "markUnread"       => MarkUnread,
        "translate"        => Translate,
        "openWeb"          => OpenWeb,
        _                  => null,
    };
}
