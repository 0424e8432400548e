/*
 * Turns server-sent scoped text keys into display strings from PhoneStrings, and supplies the
 * common frame for the self-serve modal windows. SsText first tries the key with its first letter
 * upper-cased as a public PhoneStrings key. It then tries the Fallback map, then a generic string,
 * so a scoped key is never shown as is. SsWindow gives each derived window one visual tree: a
 * ScreenScaffold holding a ScrollViewer holding the Body stack panel. Derived constructors fill
 * Body after the base constructor returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Garvora.Phone.Ui.SelfServe;

// ---------------------------------------------------------------------------
//  Strings — the scoped-key → public-``PhoneStrings`` seam.
//
//    The server emits SCOPED keys (``sse*`` / ``brd*``); they resolve
//  structurally — the identical PascalCase ``PhoneStrings`` member, or the
//  hand-bound path below. A scoped key is never displayed raw: an unknown
//  ``sse`` key falls back to ``LoadFailed``, any other to ``Summary``.
// ---------------------------------------------------------------------------
internal static class SsText
{
    /// <summary>
    /// Scoped key → existing public key. An unknown ``sse`` key routes to
    /// LoadFailed, any other unknown key to Summary.
    /// </summary>
    private static readonly Dictionary<string, string> Fallback = new(StringComparer.Ordinal)
    {
        ["noInternet"] = "NoInternet", ["dndUnavailable"] = "DndUnavailable",
        ["presenceAvailable"] = "PresenceAvailable", ["presenceRinging"] = "PresenceRinging",
        ["presenceInCall"] = "PresenceInCall", ["presenceOffline"] = "PresenceOffline",
        ["presenceAway"] = "PresenceAway",
        ["dnd"] = "Dnd",

        ["ssPbxCardTitle"] = "RptPbxTitle", ["ssPbxNone"] = "CbWhyPbxOffline",
        ["ssPbxNoneHint"] = "AppErrPbxNotReady", ["ssPbxProspect"] = "WaitingConfirmation",
        ["ssPbxProspectHint"] = "WaitingConfirmation", ["ssPbxOrdered"] = "WaitingConfirmation",
        ["ssPbxOrderedHint"] = "WaitingConfirmation", ["ssPbxActive"] = "RptPbxOk",
        ["ssPbxActiveHint"] = "RptPbxOk", ["ssPbxSuspended"] = "ChkProbPbxOffline",
        ["ssPbxSuspendedHint"] = "ChkProbPbxOffline", ["ssPbxEnded"] = "CbWhyPbxOffline",
        ["ssPbxEndedHint"] = "CbWhyPbxOffline", ["ssSetupCta"] = "Settings",
        ["ssManageTitle"] = "Settings", ["ssManageReadOnly"] = "AppUnreadable",
        ["ssManageRevoked"] = "AccessDisabled",
        ["ssWizardTitle"] = "Settings",
        ["ssSettingsTitle"] = "Settings", ["ssTeamTitle"] = "Favorites",
        ["ssMoneyTitle"] = "OpenInWeb", ["ssOfferTitle"] = "RptPbxTitle",
        ["ssOfferSize"] = "SizeTitle", ["ssOfferByoc"] = "AppErrPbxNotReady",
        ["ssCommerceNoneTitle"] = "CbWhyPbxOffline", ["ssCommerceNoneBody"] = "AppErrForbidden",
        ["ssCommerceExternal"] = "OpenInWeb", ["ssCommerceExternalHint"] = "OpenInWeb",
        ["ssCommerceProgramHint"] = "OpenInWeb",
        ["ssWhyStorefrontUnknown"] = "AppErrForbidden", ["ssWhyStorefrontNotEligible"] = "AppErrForbidden",
        ["ssWhyMerchantUnavailable"] = "AppErrForbidden", ["ssWhyJurisdictionBlocked"] = "AppErrForbidden",
        ["ssWhyCloudMismatch"] = "AppErrForbidden", ["ssWhySalesClosed"] = "AppErrForbidden",
        ["ssQuoteTitle"] = "Summary", ["ssQuoteConsent"] = "AiConsentAllow",
        ["ssQuoteConfirm"] = "Done", ["ssQuoteExpired"] = "LoadFailed",
        ["ssQuoteEstimateHint"] = "Summary", ["ssQuoteNotIncluded"] = "Summary",
        ["ssQuoteOffer"] = "OpenInWeb", ["ssTopUpTitle"] = "OpenInWeb",
        ["ssTopUpCta"] = "OpenInWeb", ["ssInvoiceCta"] = "OpenInWeb",
        ["ssPaymentTitle"] = "Summary", ["ssPaymentChecking"] = "WaitingConfirmation",
        ["ssPaymentCheckingHint"] = "WaitingConfirmation", ["ssPaymentCredited"] = "Done",
        ["ssPaymentFailed"] = "LoadFailed", ["ssPaymentRetry"] = "Retry",
        ["ssPaymentSlow"] = "WaitingConfirmation", ["ssPaymentDisputed"] = "AppErrForbidden",
        ["ssPaymentRefunded"] = "Cancel",
        ["ssActivate"] = "TrStart",
        ["ssProvTitle"] = "WaitingConfirmation", ["ssProvRequest"] = "WaitingConfirmation",
        ["ssProvMachine"] = "WaitingConfirmation", ["ssProvNetwork"] = "WaitingConfirmation",
        ["ssProvReady"] = "RptPbxOk", ["ssProvRetrying"] = "WaitingConfirmation",
        ["ssProvFailed"] = "LoadFailed", ["ssProvNoCharge"] = "Summary",
        ["ssCancelOrder"] = "Cancel", ["ssCancelOrderConfirm"] = "Cancel", ["ssKeepOrder"] = "Back",
        ["ssHistoryTitle"] = "Summary", ["ssHistoryEmpty"] = "StatusNotKnownYet",
        ["ssNextRetry"] = "Retry", ["ssNextQuote"] = "Summary",
        ["ssBack"] = "Back",
        ["ssQuoteTaxIncluded"] = "Summary",

        ["brdWallTitle"] = "TogHomeQueueLoad", ["brdConsoleTitle"] = "Summary",
        ["brdStale"] = "StatusNotKnownYet", ["brdStaleHint"] = "StatusNotKnownYet",
        ["brdNoData"] = "StatusNotKnownYet", ["brdNoDataHint"] = "StatusNotKnownYet",
        ["brdWaiting"] = "RingStripInQueue", ["brdLongestWait"] = "RingStripInQueue",
        ["brdReady"] = "ReadyForCalls", ["brdMissedToday"] = "FilterMissed",
        ["brdAnswered"] = "OutcomeAnswered", ["brdAbandoned"] = "FilterMissed",
        ["brdSl"] = "Summary", ["brdAsa"] = "Summary", ["brdCsat"] = "Summary",
        ["brdOutbound"] = "Summary", ["brdSummary"] = "Summary",
        ["brdLiveCalls"] = "ShowAllCalls", ["brdNoLiveCalls"] = "StatusNotKnownYet",
        ["brdOperators"] = "Favorites", ["brdMoreOperators"] = "Favorites",
        ["brdQueues"] = "RingStripInQueue", ["brdNoQueues"] = "StatusNotKnownYet",
        ["brdQualityGood"] = "RptPbxOk", ["brdQualityPoor"] = "ChkProbPbxOffline",
        ["brdActReady"] = "ComeBack", ["brdActPause"] = "Pause", ["brdActPauseReason"] = "Pause",
        ["brdActDnd"] = "Dnd", ["brdReserve"] = "AskManager", ["brdReserveHint"] = "AskManager",
        ["brdCmdSending"] = "QsWaiting", ["brdCmdAccepted"] = "WaitingConfirmation",
        ["brdCmdApplied"] = "Done", ["brdReadOnly"] = "ManagerCanChange",
        ["brdOpWrapup"] = "GridPaused",
        ["brdMonitorTitle"] = "Listen", ["brdMonListen"] = "Listen", ["brdMonWhisper"] = "Listen",
        ["brdMonBarge"] = "Listen", ["brdMonThisPhone"] = "SipListening",
        ["brdMonOffline"] = "PresenceOffline", ["brdMonBusy"] = "PresenceInCall",
        ["brdMonUnsupported"] = "AppErrPbxNotReady", ["brdMonPolicy"] = "AppErrForbidden",
        ["brdMonRinging"] = "SipListening", ["brdMonStopping"] = "WaitingConfirmation",
        ["brdMonEnded"] = "Done", ["brdMonCallEnded"] = "Done", ["brdMonNoAnswer"] = "LoadFailed",
        ["brdMonNeedsTalk"] = "PresenceInCall", ["brdMonAlready"] = "SipListening",
        ["brdMonOtherSession"] = "SipListening", ["brdMonStop"] = "SipClose",
        ["brdMonEndMyCall"] = "Listen", ["brdMonEndMyCallHint"] = "PresenceInCall",
        ["brdMonConfirmWhisper"] = "Listen", ["brdMonConfirmBarge"] = "Listen", ["brdMonKeepOpen"] = "SipListening",
        ["brdFullscreen"] = "CtrIcFullscreen", ["brdKeepAwake"] = "Summary",
        ["sseUnknown"] = "LoadFailed", ["sseScopeForbidden"] = "AppErrForbidden",
        ["sseTargetForbidden"] = "AppErrForbidden", ["sseOwnerOnly"] = "AppErrForbidden",
        ["sseRouteForbidden"] = "AppErrForbidden", ["ssePolicyForbidden"] = "AppErrForbidden",
        ["sseCommerceNotAllowed"] = "AppErrForbidden", ["sseTargetUnsupported"] = "AppErrPbxNotReady",
        ["sseRateLimited"] = "LoadFailed", ["sseDependencyUnavailable"] = "AppErrOffline",
        ["sseStorageUnavailable"] = "AppErrOffline", ["sseAuthRequired"] = "AppErrForbidden",
        ["sseSessionExpired"] = "AppErrForbidden", ["sseQuoteStale"] = "LoadFailed",
        ["sseNotFound"] = "LoadFailed"
    };

    /// <summary>
    /// Lookup order is the PascalCase public key, then the Fallback map, then LoadFailed for keys
    /// starting with lowercase sse, then Summary. For example, ssBack becomes SsBack, and if the
    /// table has no en entry for SsBack, the map sends it to Back. The prefix test is ordinal, so a
    /// key such as ssEnded, with a capital E, is not treated as an sse key.
    /// </summary>
    public static string T(string key)
    {
        var pascal = Pascal(key);
        // A key counts as public only when the table reports its own en entry under the PascalCase
        // name.
        if (Strings.PhoneStrings.Table.HasOwn(pascal, "en"))
            return Strings.PhoneStrings.Table.Get(pascal);
        // Fallback values are public key names, so the mapped name is looked up in the table again
        // rather than shown.
        if (Fallback.TryGetValue(key, out var bound))
            return Strings.PhoneStrings.Table.Get(bound);
        // Unmapped server error keys read as a load failure; every other unmapped key ends on the
        // neutral Summary text.
        if (key.StartsWith("sse", StringComparison.Ordinal))
            return Strings.PhoneStrings.Table.Get("LoadFailed");
        return Strings.PhoneStrings.Table.Get("Summary");
    }

    /// <summary>
    /// With a public key, the table's Format fills the named placeholders. Otherwise the string
    /// forms of the values are joined with " · ", and null or empty ones are dropped, since
    /// Convert.ToString gives an empty string for null. Example: values ("n", 3) and ("m", null)
    /// give "3" for an unmapped key, the mapped text followed by ": 3" for a key in Fallback, and
    /// T(key) when no value survives.
    /// </summary>
    public static string F(string key, params (string Name, object? Value)[] values)
    {
        var pascal = Pascal(key);
        if (Strings.PhoneStrings.Table.HasOwn(pascal, "en"))
            return Strings.PhoneStrings.Table.Format(pascal, values);
        // Unknown SCOPED key → only the server's named values, never the raw key.
        var body = string.Join(" · ", Array.ConvertAll(values, static v => Convert.ToString(v.Value)!)
            .Where(static s => !string.IsNullOrEmpty(s)));
        // With no usable values there is nothing to show, so the plain T text is used; it still
        // never exposes the key.
        if (body.Length == 0) return T(key);
        // Only keys present in Fallback get their T text as a label before the values; any other
        // key shows the joined values alone.
        return Fallback.ContainsKey(key) ? T(key) + ": " + body : body;
    }

    /// <summary>True when a structural public key exists.</summary>
    public static bool Has(string key) =>
        Strings.PhoneStrings.Table.HasOwn(Pascal(key), "en");

    /// <summary>
    /// Upper-cases only the first character, using the invariant culture, so ssPbxCardTitle becomes
    /// SsPbxCardTitle. An empty key is returned unchanged, which keeps key[0] from being read.
    /// </summary>
    private static string Pascal(string key) =>
        key.Length == 0 ? key : char.ToUpperInvariant(key[0]) + key[1..];
}

// ---------------------------------------------------------------------------
//  Shared window chrome for the modal windows.
// ---------------------------------------------------------------------------
internal abstract class SsWindow : Avalonia.Controls.Window
{
    protected SsWindow(PbxHub hub, string title, double width, double height)
    {
        Hub = hub;
        // The caption bar gets the app suffix; the scaffold header below shows the bare title.
        Title = title + " · Garvora Phone";
        Width = width; Height = height;
        // MinWidth is capped at 380, so a 520-wide window can shrink to 380, while a 300-wide one
        // cannot shrink below 300; MinHeight is 420 for every window.
        MinWidth = Math.Min(width, 380); MinHeight = 420;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;

        // The scaffold's back action simply closes the window.
        Scaffold = new Garvora.UI.Controls.ScreenScaffold { Title = title, BackCommand = new SsCommand(Close) };
        // Body is the surface derived windows fill; it scrolls inside Scroll, which becomes the
        // scaffold's content.
        Body = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(16, 8, 16, 16) };
        Scroll = new Avalonia.Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = Body
        };
        Scaffold.Content = Scroll;
        Content = Scaffold;
        // The background is bound by resource key to the brand brush rather than set to a fixed
        // brush.
        Compat.WpfCompat.SetResourceReference(this,
            Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "Garvora.Brand.Bg.Brush");

        // An automation id that a derived constructor gives Body is only in place after this base
        // constructor returns, so the copy to Scroll waits for Loaded. It copies only when Body
        // has an id and Scroll has none, so an id set on Scroll directly is kept.
        Loaded += (_, _) =>
        {
            var id = Avalonia.Automation.AutomationProperties.GetAutomationId(Body);
            if (!string.IsNullOrEmpty(id) &&
                string.IsNullOrEmpty(Avalonia.Automation.AutomationProperties.GetAutomationId(Scroll)))
                Avalonia.Automation.AutomationProperties.SetAutomationId(Scroll, id);
        };
    }

    protected PbxHub Hub { get; }
    protected Garvora.UI.Controls.ScreenScaffold Scaffold { get; }
    protected Avalonia.Controls.StackPanel Body { get; }
    protected Avalonia.Controls.ScrollViewer Scroll { get; }

    protected void Toast(string text) =>
        Garvora.UI.Controls.GarvoraToasts.Show(Scaffold, text);

    /// <summary>
    /// Builds the standard primary Retry button; testId becomes its test id and retry runs on
    /// click.
    /// </summary>
    protected static Avalonia.Controls.Button RetryButton(string testId, Action retry) =>
        Kit.Button(Strings.PhoneStrings.Retry, primary: true, testId: testId, onClick: retry);
}
