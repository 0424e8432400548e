/*
 * Describes the phone shell as static data: bottom tabs, screens, and per-screen tables of blocks,
 * settings rows, title keys and header actions, all keyed by PhoneScreen. PhoneTabs turns a tab
 * into a lowercase id and a label key, and PhoneScreens.Of maps a tab to its root screen. The
 * table readers return an empty list for a screen with no entry, except TitleKey, which indexes
 * directly. A view implementing IScreenHeader names its screen and supplies a handler, or null to
 * hide the action, for each action that screen offers.
 */
namespace Garvora.Phone.UiModel;

/// <summary>The shell's bottom tabs.</summary>
public enum PhoneTab { Home, Dial, Calls, Contacts }

/// <summary>The phone's screens: tab roots and pages.</summary>
public enum PhoneScreen
{
    /// <summary>
    /// Only Home, Dial, Calls and Contacts are tab roots; every screen here must also have an entry
    /// in Titles.
    /// </summary>
    Home, Dial, Calls, Contacts, Settings, View, Sound, Gestures, LanguageSheet, TranslateLang, TransferFavorites,
    MyNumber, MyGroups, MyDeskPhones, SaLines, About, Account, Diagnostics, Help, Check, CallDetail, NumberCard,
    Blf, PeerSettings, P2pDevices, P2pAddDevice,
}

/// <summary>A block of a screen or a row of a settings section, by test id.</summary>
public sealed record PhoneScreenItem(string TestId, string Kind, string? TitleKey, string? Hint);

/// <summary>A settings section and its rows.</summary>
public sealed record PhoneScreenSection(string Id, IReadOnlyList<PhoneScreenItem>? Rows);

/// <summary>A header action of a screen: its id, the PhoneStrings key of its name and its icon.</summary>
public sealed record PhoneScreenAction(string Action, string TitleKey, string Icon);

/// <summary>A tab view that names its screen and answers the screen's header actions (null hides one).</summary>
public interface IScreenHeader
{
    /// <summary>
    /// The screen whose ActionTable entry supplies the header actions offered to this view.
    /// </summary>
    PhoneScreen Screen { get; }
    /// <summary>
    /// Called per action of Screen; a null result hides that action.
    /// </summary>
    Action? HeaderAction(PhoneScreenAction a);
}

/// <summary>Tab ids and names.</summary>
public static class PhoneTabs
{
    /// <summary>
    /// Enum.GetValues lists the tabs in declared order: Home, Dial, Calls, Contacts.
    /// </summary>
    public static IReadOnlyList<PhoneTab> All { get; } = Enum.GetValues<PhoneTab>();
    /// <summary>
    /// The invariant lowercase name, e.g. PhoneTab.Calls gives "calls".
    /// </summary>
    public static string Id(PhoneTab t) => t.ToString().ToLowerInvariant();
    /// <summary>
    /// Casting to PhoneTab? makes a miss return null rather than Home. The comparison is ordinal,
    /// so "Calls" or null find nothing and only "calls" gives Calls.
    /// </summary>
    public static PhoneTab? Of(string? id) => All.Cast<PhoneTab?>().FirstOrDefault(t => Id(t!.Value) == id);
    /// <summary>
    /// E.g. PhoneTab.Dial gives "TabDial", the same key Titles uses for the Dial screen.
    /// </summary>
    public static string LabelKey(PhoneTab t) => "Tab" + t;
}

/// <summary>What each screen shows, in order: blocks, settings sections, title and header actions.</summary>
public static class PhoneScreens
{
    /// <summary>
    /// A screen block with no title or hint of its own; only its test id identifies it.
    /// </summary>
    private static PhoneScreenItem B(string id) => new(id, "block", null, null);
    /// <summary>
    /// A settings row that opens another page; "row" and "switch" rows are built inline because
    /// they carry a title key.
    /// </summary>
    private static PhoneScreenItem Nav(string id) => new(id, "nav", null, null);

    /// <summary>
    /// Screens missing here, such as Dial or Settings, get no blocks from Blocks. A test id may
    /// appear on several screens: "home.hours", "home.devices" and "home.groups" show on both Home
    /// and MyNumber.
    /// </summary>
    private static readonly Dictionary<PhoneScreen, PhoneScreenItem[]> BlockTable = new()
    {
        [PhoneScreen.Home] =
        [
            B("pending_actions"), B("global.connectionProblem"), B("global.ringPlanBanner"), B("home.identity"),
            B("home.checkConnection"), B("home.presenceButtons"), B("home.telLinksHint"), B("home.voicemail"), B("home.ringingNow"),
            B("home_task_offers"), B("home.callbacks"), B("remind-pending"), B("home.favorites"), B("home.groups"),
            B("home.hours"), B("home.devices"), B("home_pbx"), B("task_new"),
        ],
        [PhoneScreen.About] = [B("app_version"), B("global.techDetails")],
        [PhoneScreen.Account] =
            [B("account.brands"), B("account.brandDisconnect"), B("account_device_disconnect"), B("account.signOutAll")],
        [PhoneScreen.MyNumber] = [B("this_phone"), B("home.hours"), B("settings.myPlan"), B("home.devices"), B("home.groups")],
        [PhoneScreen.MyGroups] = [B("no_groups"), B("home.groups")],
        [PhoneScreen.Check] = [B("check_summary"), B("check_run"), B("check.problems"), B("check_step"), B("global.deviceReport")],
        [PhoneScreen.Diagnostics] = [B("diag_account")],
        [PhoneScreen.MyDeskPhones] = [B("dph_intro"), B("dph_phones"), B("dph_recent"), B("dph_pin")],
    };

    /// <summary>
    /// Only Settings has sections; each section lists its rows in display order.
    /// </summary>
    private static readonly Dictionary<PhoneScreen, PhoneScreenSection[]> SectionTable = new()
    {
        [PhoneScreen.Settings] =
        [
            new("settings_main",
            [
                Nav("settings_my_number"), Nav("settings_my_groups"), Nav("settings_sound"), Nav("settings_call_help"),
                Nav("settings_my_desk_phones"), Nav("settings.transferFavorites"), new("dial.defaultLine", "row", null, null),
                new("settings.openClientOnAnswer", "switch", "IncOpenOnAnswer", null), new("global.aiConsent", "row", null, null),
                Nav("settings_about"),
            ]),
            new("settings_interface_group",
                [Nav("settings.language"), Nav("global.viewButton"), Nav("settings.gestures"), Nav("settings.sipLines")]),
            new("settings_account", [Nav("account.screen"), new("sign_out", "row", "SignOut", null)]),
        ],
    };

    /// <summary>
    /// TitleKey indexes this table directly, so a screen without an entry throws
    /// KeyNotFoundException. PeerSettings and P2pDevices share the title "PpMyDevices".
    /// </summary>
    private static readonly Dictionary<PhoneScreen, string> Titles = new()
    {
        [PhoneScreen.Home] = "TabHome", [PhoneScreen.Dial] = "TabDial", [PhoneScreen.Calls] = "TabCalls",
        [PhoneScreen.Contacts] = "TabContacts", [PhoneScreen.Settings] = "Settings", [PhoneScreen.View] = "ViewButton",
        [PhoneScreen.Sound] = "SoundAndNotifications", [PhoneScreen.Gestures] = "SaGestures",
        [PhoneScreen.LanguageSheet] = "LangTitle", [PhoneScreen.TranslateLang] = "CtrSetLangTitle",
        [PhoneScreen.TransferFavorites] = "XfTitle", [PhoneScreen.MyNumber] = "MyWorkNumber",
        [PhoneScreen.MyGroups] = "MyGroups", [PhoneScreen.MyDeskPhones] = "DphTitle", [PhoneScreen.SaLines] = "SaLinesTitle",
        [PhoneScreen.About] = "AboutApp", [PhoneScreen.Account] = "SsAccountTitle", [PhoneScreen.Diagnostics] = "SaDiagTitle",
        [PhoneScreen.Help] = "CallHelp", [PhoneScreen.Check] = "ChkTitle", [PhoneScreen.CallDetail] = "ScreenCallDetail",
        [PhoneScreen.NumberCard] = "BrdNumTitle", [PhoneScreen.Blf] = "SaBlfTitle", [PhoneScreen.PeerSettings] = "PpMyDevices",
        [PhoneScreen.P2pDevices] = "PpMyDevices", [PhoneScreen.P2pAddDevice] = "PpAdd",
    };

    /// <summary>
    /// Each read builds a new record, but records compare by value, so the copies are equal.
    /// </summary>
    private static PhoneScreenAction Settings => new("settings", "Settings", "settings");
    private static PhoneScreenAction Refresh => new("refresh", "ScreenActRefresh", "refresh");
    private static PhoneScreenAction Share => new("share", "ScreenActShare", "share");

    /// <summary>
    /// Array order is header order: Calls shows search, add, refresh, then settings. Screens
    /// missing here offer no actions.
    /// </summary>
    private static readonly Dictionary<PhoneScreen, PhoneScreenAction[]> ActionTable = new()
    {
        [PhoneScreen.Home] = [Settings],
        [PhoneScreen.Dial] = [new("search", "ScreenActSearch", "search"), Settings],
        [PhoneScreen.Calls] =
            [new("search", "ScreenActSearch", "search"), new("add", "ScreenActNewTask", "add"), Refresh, Settings],
        [PhoneScreen.Contacts] = [Settings],
        [PhoneScreen.View] = [new("done", "Done", "check")],
        [PhoneScreen.TransferFavorites] = [Refresh],
        [PhoneScreen.MyNumber] = [Refresh],
        [PhoneScreen.MyGroups] = [Refresh],
        [PhoneScreen.MyDeskPhones] = [Refresh],
        [PhoneScreen.SaLines] = [new("add", "SaLinesAdd", "add")],
        [PhoneScreen.Diagnostics] = [Share],
        [PhoneScreen.Check] = [Share],
        [PhoneScreen.CallDetail] = [new("more", "More", "more")],
    };

    /// <summary>The root screen of a tab.</summary>
    public static PhoneScreen Of(PhoneTab tab) => tab switch
    {
        PhoneTab.Dial => PhoneScreen.Dial,
        PhoneTab.Calls => PhoneScreen.Calls,
        PhoneTab.Contacts => PhoneScreen.Contacts,
        _ => PhoneScreen.Home,
    };

    /// <summary>The screen's blocks in order; none for a screen without a block list.</summary>
    public static IReadOnlyList<PhoneScreenItem> Blocks(PhoneScreen screen) => BlockTable.GetValueOrDefault(screen) ?? [];

    /// <summary>The screen's settings sections in order.</summary>
    public static IReadOnlyList<PhoneScreenSection> Sections(PhoneScreen screen) => SectionTable.GetValueOrDefault(screen) ?? [];

    /// <summary>PhoneStrings key of the screen's title.</summary>
    public static string TitleKey(PhoneScreen screen) => Titles[screen];

    /// <summary>The header actions the screen offers, in order.</summary>
    public static IReadOnlyList<PhoneScreenAction> Actions(PhoneScreen screen) => ActionTable.GetValueOrDefault(screen) ?? [];
}
