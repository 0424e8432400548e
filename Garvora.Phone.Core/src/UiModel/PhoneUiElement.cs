/*
 * Names every element of the phone's screens and turns each name into a kebab-case test id.
 * PhoneUiElements also holds the catalogue of the elements the View page lets the user adjust.
 * Each catalogue entry records the element's group, label key, default on or off per preset,
 * optional modes with a default mode per preset, an item limit, a key explaining what hiding it
 * loses, and whether it belongs to the in-call view. Adjustable, LabelKey, HiddenKey, Control and
 * Modes all read that one table. An element missing from it has no label or hidden key, counts as
 * a Toggle, and offers Essentials and Disabled.
 */
namespace Garvora.Phone.UiModel;

/// <summary>Element of the phone's screens: its test id and, for the adjustable ones, a view setting.</summary>
public enum PhoneUiElement
{
    /// <summary>
    /// Id derives each element's test id from its member name, so renaming a member changes the
    /// test id it reports. Members with underscores, such as UI_CALL_PARK, keep their hyphenated
    /// form, "ui-call-park".
    /// </summary>
    Account, AccountBrand, AccountBrandDisconnect, AccountBrandReconnect, AccountBrands,
    AccountBrandsReconnect, AccountSignOutAll, AiConsentDialog, AnonymousHints, Blf, BlfFilters, BlfList,
    BlfLocal, BlfPickup, BlfRow, BlfTransfer, BoardConsole, BoardConsoleMonitor, BoardConsoleOperators,
    BoardConsoleReserve, BottomNav, BrandConnected, BrandOutbound, CallActionGrid, CallAutoAnswerBadge,
    CallAvatar, CallBar, CallBrand, CallDeclineCallbackAction, CallDossier, CallFeaturesCard, CallQualityBadge,
    CallReconnectingBanner, CallRingingActions, CallbacksAction, CallerCard, CallerNumber, CloudLine,
    CloudLineHome, CloudOrigin, CloudPathBadge, CoachPanel, ColleagueActionsMore, ColleaguePresenceSince,
    ColleaguesMeRow, CommerceOffer, CompatCardAccess, CompatConferences, CompatDescription, CompatOtherSources,
    CompatRow, Conn, ConnectToDevice, ContactsPeer, ControlCicHomeRow, ControlCicInvitation,
    DeviceDetailsDisconnectConfirm, DeviceDisconnect, DeviceDisconnectButton, DeviceEditButton, DeviceInfoRow,
    DeviceRow, DevicesCard, DevicesDisconnect, DevicesExpand, DevicesProperties, DiagServerContent, DiagState,
    DialTranslate, Favorites, GearButton, GesturesOpen, GesturesPage, GreetingHintRow, GuestCard, HelpSummary,
    HelpTechDetails, HomeCardConsole, HomeCardManage, HomeCardWall, HomeFavorites, HomeShortcuts, HoursCard,
    IcomHubBody, IcomPlaceRow, IcomStandsList, IncomingBrand, IncomingCallToast, IncomingCaller,
    IncomingCallerAvatar, IncomingCallerBranded, IncomingCallerChips, IncomingCallerCompanyLine,
    IncomingCallerDossier, IncomingCallerFamiliarity, IncomingCallerGreetingHint, IncomingCallerLocation,
    IncomingCallerNote, IncomingCallerNumber, IncomingCallerOpenInGarvora, IncomingCallerQueueWait,
    IncomingCallerReason, IncomingCallerSpeaker, IncomingCallerTransferBy, IncomingCallerTransferNote,
    IncomingCallerType, IncomingDeclineAll, IncomingDossierHistory, IncomingDossierLinks, IncomingDossierMoney,
    IncomingDossierNow, IncomingDossierRecent, IncomingDossierTimer, Input, IntercomArmStrip, IntercomMenu,
    IntercomSoloPage, KioskDisclosure, KioskMicLamp, KioskOverlayLangs, KioskOverlayLock, KioskOverlayLockPin,
    KioskOverlayServiceMenu, KioskPointFeed, KioskPointIdle, KioskPointListenIdle, KioskPointListenMode,
    KioskPointQuickLangs, KioskPointVolume, LampKinds, LampKnown, LampUpdates, LanguageMenu, LineCheck,
    LinesNav, ListMainItem, LogDuration, ManageRetry, ManageSettings, ManageTeam, ManageWizard,
    MissedCallBanner, MyPlanPage, MyQueues, OpenOnAnswerSwitch, OrderHistory, OrderInvoice, OrderPaymentStatus,
    OrderProvisioning, OrderTopUp, OwnSip, P2pPairingPanel, PageP2pAddDevice, PairGesturesNav, PaneRulesList,
    PbxBlocklistRows, PbxDayToggle, PbxDeleteDelete, PbxDeleteDisable, PbxHubContent,
    PbxManageTrunkAddCheckRetry, PbxOutboundControls, PbxOutboundPatterns, PbxRouteRuleSwitch, PbxRouteRuleWeb,
    PbxStaffCardCallsNav, PbxStaffCardDelete, PbxStaffCardDisable, PbxStaffCardPassword, PbxStaffCardPerson,
    PbxStaffCardRename, PbxStaffCardRing, PbxWizStepDone, PbxWizStepHours, PbxWizStepInbound, PbxWizStepNumber,
    PbxWizStepOwnerExt, PbxWizStepTeam, PbxWizStepTeamInvite, PbxWizStepTestCall, PbxWizStepVoicemail,
    PeerOnboarding, PeerPathChip, PeerSettings, PeerStranger, PhoneConferencesChip, PhoneIncDeclineAll,
    PhoneLocalHistoryNote, PhoneWallScreen, PlacesBrand, PlacesBrandStatus, PlacesLimit, PlacesRuConsent,
    PlanEntry, PmAuditList, PmCardConnection, PmCardIntercom, PmDeviceDiag, PmDeviceReset, PmDeviceRevoke,
    PmDeviceView, PmDeviceWake, PmDiag, PmDiagThisPhone, PmHub, PmHubService, PmLightToggle, PmMoreBilling,
    PmMoreStepByStep, PmQuickDiag, PmQuickStaff, PmQuickTrunk, PmRetry, PmRoute, PmRouteForm, PmRuleAllowRu,
    PmRuleHours, PmRulePresence, PmRuleRecording, PmRuleTranslate, PmRuleVoicemail, PmRunChain, PmStaff,
    PmStaffAdd, PmStaffAddBindNone, PmStaffAddSendInvite, PmTranslateRightLanguage, PmTranslateRightPerson,
    PmTranslateRightShared, PmTrunkAcl, PmTrunkAddForm, PmTrunkConnection, PmTrunkDiagRun, PmTrunkDiagView,
    PmTrunkEditFields, PmTrunkNumbersFound, PmTrunkNumbersList, PmTrunksScreen, PmUiLayoutCard, PmWebAdmin,
    PortIntercomGuestPolicy, PpDiagVerdict, PpPrivacyScreen, PpScreen, PresenceLine, ProblemStatus, QrCode,
    QueueAvailability, QuoteReview, ReadinessAction, RecChip, Recent, RecordingBanner, RemindLater,
    ReportSection, RingGridClosed, RingPlanBlocker, RingSecretarySummary, RingWhoLine, RingingNowStrip,
    RtSecGroup, SaCallsTab, SaHomeBody, SaHomeManageLines, SaHomeMemoryOnlyNote, SaRecentItem, SaveContact,
    SaveContactDialog, ScreenPaneStack, SearchProgress, SecretMemoryOnlyNote, SelRuleForm, SelRuleSecurity,
    SettingsView, ShipChain, SipLinesOpen, SipLocalAccountsRoot, SipLocalWipe, SipRow, StaffFireBanner,
    SvcPbxCardPanel, SvcPbxSetup, TabBar, TableAnswerUsernames, TableMoreItem, TableRecordButton,
    TableTimeDuration, TechDetails, TitleBarLanguageFlag, TransferFavoritesRow, TransferReason,
    TranslateDurationWarnCard, TranslateLangRow, TranslateOfferCard, TranslateOfferChip,
    TranslateStopReasonCard, TransportFallback, TrunkAutoTranslate, TrunkBtnDelete, TrunkBtnDisable,
    TrunkDelete, TrunkProbe, TrunkRegister, TrunkTestCall, TrunkToggle, UI_CALL_ADD_PARTICIPANT, UI_CALL_PARK,
    UI_CALL_RECORD, UI_DIAL_WAYS_LINE, UI_SETTINGS_DEFAULT_LINE
}

/// <summary>How an adjustable element is set on the View page.</summary>
public enum PhoneUiControl { Toggle, Choice }

/// <summary>Groups of the View page's "what to show" list.</summary>
public enum PhoneUiGroup { Home, ListsAndCall, Incoming }

/// <summary>Element ids and the catalogue of elements the View page adjusts.</summary>
public static class PhoneUiElements
{
    /// <summary>One adjustable element: its group, label, defaults per preset, modes and limit.</summary>
    internal sealed record Spec(PhoneUiGroup Group, string Label, bool Mine, bool Queues,
        PhoneUiMode[]? Modes = null, PhoneUiMode? MineMode = null, PhoneUiMode? QueuesMode = null,
        int? Limit = null, string? Hidden = null, bool OnCall = false);

    /// <summary>
    /// Modes of the ringing-now strip. Its catalogue entry sets Mine as the default for the Mine
    /// preset and All for the Queues preset. Entries without a mode array show as a plain toggle,
    /// and Modes then offers Essentials as the on state next to Disabled.
    /// </summary>
    private static readonly PhoneUiMode[] StripModes = [PhoneUiMode.All, PhoneUiMode.Mine, PhoneUiMode.Disabled];
    /// <summary>
    /// Modes of the coach panel, which defaults to Optional in the Mine preset and Essentials in
    /// the Queues preset. Elsewhere in the catalogue, Limit caps the number of items: 6 home
    /// favourites, 5 recent calls, 8 favourites.
    /// </summary>
    private static readonly PhoneUiMode[] CoachModes = [PhoneUiMode.Essentials, PhoneUiMode.Optional, PhoneUiMode.Disabled];

    /// <summary>The adjustable elements in View page order.</summary>
    internal static readonly IReadOnlyDictionary<PhoneUiElement, Spec> Specs = new Dictionary<PhoneUiElement, Spec>
    {
        [PhoneUiElement.HoursCard] = new(PhoneUiGroup.Home, "ViewElHoursCard", true, false),
        [PhoneUiElement.DevicesCard] = new(PhoneUiGroup.Home, "ViewElDevicesCard", true, false),
        [PhoneUiElement.HomeFavorites] = new(PhoneUiGroup.Home, "ViewElHomeFavorites", true, true, Limit: 6),
        [PhoneUiElement.QueueAvailability] = new(PhoneUiGroup.Home, "ViewElQueueAvailability", true, true),
        [PhoneUiElement.MyQueues] = new(PhoneUiGroup.Home, "ViewElMyQueues", true, true),
        [PhoneUiElement.RingingNowStrip] = new(PhoneUiGroup.Home, "ViewElRingingNowStrip", true, true,
            StripModes, PhoneUiMode.Mine, PhoneUiMode.All),
        [PhoneUiElement.LineCheck] = new(PhoneUiGroup.Home, "ViewElLineCheck", false, false, Hidden: "ViewHiddenLineCheck"),
        [PhoneUiElement.Recent] = new(PhoneUiGroup.ListsAndCall, "ViewElRecent", true, true, Limit: 5),
        [PhoneUiElement.Favorites] = new(PhoneUiGroup.ListsAndCall, "ViewElFavorites", true, true, Limit: 8),
        [PhoneUiElement.ColleaguePresenceSince] = new(PhoneUiGroup.ListsAndCall, "ViewElPresenceSince", false, true),
        [PhoneUiElement.LampKinds] = new(PhoneUiGroup.ListsAndCall, "ViewElLampKinds", true, true),
        [PhoneUiElement.LampKnown] = new(PhoneUiGroup.ListsAndCall, "ViewElLampKnown", true, true),
        [PhoneUiElement.TableTimeDuration] = new(PhoneUiGroup.ListsAndCall, "ViewElDuration", true, true),
        [PhoneUiElement.TableRecordButton] = new(PhoneUiGroup.ListsAndCall, "ViewElRecordButton", false, true),
        [PhoneUiElement.TableAnswerUsernames] = new(PhoneUiGroup.ListsAndCall, "ViewElAnsweredBy", false, true),
        [PhoneUiElement.CallAvatar] = new(PhoneUiGroup.ListsAndCall, "ViewElCallAvatar", true, true, OnCall: true),
        [PhoneUiElement.CallerNumber] = new(PhoneUiGroup.ListsAndCall, "ViewElCallerNumber", true, true, OnCall: true),
        [PhoneUiElement.CallQualityBadge] = new(PhoneUiGroup.ListsAndCall, "ViewElQualityBadge", true, true,
            Hidden: "ViewHiddenQualityBadge", OnCall: true),
        [PhoneUiElement.RecChip] = new(PhoneUiGroup.ListsAndCall, "ViewElRecChip", true, true, OnCall: true),
        [PhoneUiElement.CallerCard] = new(PhoneUiGroup.ListsAndCall, "CallerCard", true, true, OnCall: true),
        [PhoneUiElement.CallDossier] = new(PhoneUiGroup.ListsAndCall, "ViewElDossier", true, true, OnCall: true),
        [PhoneUiElement.GuestCard] = new(PhoneUiGroup.ListsAndCall, "ViewElGuestCard", false, true, OnCall: true),
        [PhoneUiElement.CoachPanel] = new(PhoneUiGroup.ListsAndCall, "ViewElCoach", true, true,
            CoachModes, PhoneUiMode.Optional, PhoneUiMode.Essentials, OnCall: true),
        [PhoneUiElement.IncomingCallerAvatar] = new(PhoneUiGroup.Incoming, "ViewElIncomingAvatar", true, true),
        [PhoneUiElement.IncomingCallerNumber] = new(PhoneUiGroup.Incoming, "ViewElIncomingNumber", true, true),
        [PhoneUiElement.RingWhoLine] = new(PhoneUiGroup.Incoming, "ViewElRingWho", true, true),
        [PhoneUiElement.IncomingCallToast] = new(PhoneUiGroup.Incoming, "ViewElIncomingToast", true, true,
            Hidden: "ViewHiddenIncomingToast"),
    };

    /// <summary>Test id of an element: its name in kebab case, e.g. CallBar → "call-bar", UI_CALL_PARK → "ui-call-park".</summary>
    public static string Id(this PhoneUiElement e)
    {
        // An undefined enum value formats as its number, e.g. 999, and passes through unchanged as
        // "999".
        var name = e.ToString();
        // Eight extra characters leave room for a few inserted hyphens; the builder grows if more
        // are needed.
        var sb = new System.Text.StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            // Each character is lowercased on the way out; hyphens are added only before certain
            // capitals, as tested below.
            var c = name[i];
            // Each underscore becomes exactly one hyphen. The next capital then sees '_' before
            // it, which is neither lowercase nor a digit, so no second hyphen follows.
            if (c == '_') { sb.Append('-'); continue; }
            // A capital starts a new word after a lowercase letter or a digit: CallBar gives
            // "call-bar". It also starts one at the end of a capital run when a lowercase letter
            // follows, so a name like ABCDef would give "abc-def". Capitals inside a run stay
            // joined, so the first two letters of UI_CALL_PARK give "ui".
            if (char.IsUpper(c) && i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])
                || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                sb.Append('-');
            // Invariant lowercasing gives the same id under every culture.
            sb.Append(char.ToLowerInvariant(c));
        }
        // E.g. P2pPairingPanel gives "p2p-pairing-panel", and PmUiLayoutCard gives
        // "pm-ui-layout-card".
        return sb.ToString();
    }

    /// <summary>The adjustable elements of a group, in page order.</summary>
    public static IReadOnlyList<PhoneUiElement> Adjustable(PhoneUiGroup group) =>
        [.. Specs.Where(s => s.Value.Group == group).Select(s => s.Key)];

    /// <summary>PhoneStrings key of the element's name on the View page; null when it has none.</summary>
    public static string? LabelKey(PhoneUiElement e) => Specs.GetValueOrDefault(e)?.Label;

    /// <summary>PhoneStrings key saying what is lost while the element is off; null when nothing notable.</summary>
    public static string? HiddenKey(PhoneUiElement e) => Specs.GetValueOrDefault(e)?.Hidden;

    /// <summary>A toggle, or a choice of modes for elements that have them.</summary>
    public static PhoneUiControl Control(PhoneUiElement e) =>
        Specs.GetValueOrDefault(e)?.Modes is null ? PhoneUiControl.Toggle : PhoneUiControl.Choice;

    /// <summary>The modes offered for an element; an element without modes offers On and Disabled.</summary>
    public static IReadOnlyList<PhoneUiMode> Modes(PhoneUiElement e) =>
        Specs.GetValueOrDefault(e)?.Modes ?? [PhoneUiMode.Essentials, PhoneUiMode.Disabled];
}
