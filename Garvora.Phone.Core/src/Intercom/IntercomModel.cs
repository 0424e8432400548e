using System.Globalization;
using System.Text.Json.Serialization;

namespace Garvora.Phone.Intercom;

/// <summary>
/// A text of the intercom by string-table key ("ctrUnavailable"), with one named value — itself a
/// text when <see cref="Inner"/> is set — so the domain words it without the table.
/// </summary>
public sealed record IcText(string Key, string? Param, object? Value, IcText? Inner)
{
    public IcText(string key) : this(key, null, null, null) { }

    /// <summary>The text through the table's lookup (key, value name, value); the key in Pascal case.</summary>
    public string Text(Func<string, string?, object?, string> table) =>
        table(Pascal(Key), Param, Inner is { } inner ? inner.Text(table) : Value);

    /// <summary>"ctrIcTitle" → "CtrIcTitle": the table's member name.</summary>
    public static string Pascal(string key) => key.Length == 0 ? key : char.ToUpperInvariant(key[0]) + key[1..];
}

/// <summary>What fixes an intercom issue: nothing, trying again, or a page of the admin web.</summary>
public enum IntercomFix { None, Retry, Enable, Stands, Guests, Billing }

/// <summary>An intercom issue to explain: its text, its fix and the fix button's text (table keys).</summary>
public sealed record IntercomIssueCard(string TextKey, IntercomFix Fix, string? FixKey)
{
    /// <summary>The card of an entry's reason; the owner gets the admin fix, others are told to ask the owner.</summary>
    public static IntercomIssueCard Of(string? reason, bool owner) => reason switch
    {
        "intercom_off" or "off" => owner ? new("CtrIcWhyOff", IntercomFix.Enable, "CtrIsEnable") : new("CtrIsOffAskOwner", IntercomFix.None, null),
        "no_stands" => owner ? new("CtrIsHubStandHint", IntercomFix.Stands, "CtrIsMore") : new("CtrIsOffAskOwner", IntercomFix.None, null),
        "billing" or "limit" => owner ? new("CtrUnavailable", IntercomFix.Billing, "CtrIsMore") : new("CtrIsOffAskOwner", IntercomFix.None, null),
        "offline" or "network" => new("CtrIcNoServer", IntercomFix.Retry, "CtrRetry"),
        _ => new("CtrUnavailable", IntercomFix.Retry, "CtrRetry"),
    };

    /// <summary>Why the guest phone cannot be used, by the overview's reason.</summary>
    public static IntercomIssueCard OfGuest(string reason, bool owner)
    {
        var (main, _) = IntercomGuest.ReasonKeys(reason, owner);
        return new(main, owner && reason is "guest_off" or "intercom_off" ? IntercomFix.Guests : IntercomFix.None,
            owner && reason is "guest_off" or "intercom_off" ? "CtrIsMore" : null);
    }
}

/// <summary>The admin web's intercom pages.</summary>
public static class IntercomAdmin
{
    /// <summary>The admin path that fixes an issue for a place; null when none does.</summary>
    public static string? PathOf(IntercomFix fix, string? locationId) => fix switch
    {
        IntercomFix.Enable or IntercomFix.Guests => "intercom" + Loc(locationId),
        IntercomFix.Stands => "intercom/stands" + Loc(locationId),
        IntercomFix.Billing => "billing",
        _ => null,
    };

    /// <summary>"{base}/{lang}/{path}".</summary>
    public static string Url(string adminWebBase, string language, string path) =>
        $"{adminWebBase.TrimEnd('/')}/{language.Split('-')[0]}/{path.TrimStart('/')}";

    private static string Loc(string? locationId) => locationId is null ? "" : "?loc=" + Uri.EscapeDataString(locationId);
}

/// <summary>Money as the enable offer shows it.</summary>
public static class IntercomEnable
{
    public static string FmtUsd(decimal usd) => "$" + usd.ToString(usd == Math.Floor(usd) ? "0" : "0.00", CultureInfo.InvariantCulture);
}

/// <summary>Whether the intercom may be turned on here, its monthly cap, and whether the data-transfer consent is needed.</summary>
public sealed record IntercomEnableOffer(bool Can, decimal? MonthlyCapUsd = null, bool NeedsConsent = false);

/// <summary>Whether guests can be handed a phone code now, and why not.</summary>
public sealed record IntercomGuestAvail(bool Available, string Reason = "");

public sealed record IntercomPolicy(IntercomGuestAvail Guest);

/// <summary>The place's intercom: the enable offer and the policy.</summary>
public sealed record IntercomOverview(IntercomEnableOffer Enable, IntercomPolicy Policy);

/// <summary>
/// The person's intercom entry: whether they own the place, the intercom's state ("off", "setup",
/// "on"), why not, and a stand session they are already in.
/// </summary>
public sealed record IntercomEntry(bool Owner = false, string State = "off", string? Reason = null, string? StandDeviceId = null)
{
    public static readonly IntercomEntry None = new();
}

/// <summary>What a tap on the Home intercom row does.</summary>
public enum IntercomEntryTap { Enable, Setup, Join, Roster, Staff, Hub }

/// <summary>Whether the Home intercom row shows the guest QR button.</summary>
public enum IntercomEntryQr { None, Guest }

/// <summary>The Home intercom row: shown or not, its subtitle, QR button, tap and the tap's argument.</summary>
public sealed record IntercomEntryView(bool Visible, IcText? Subtitle, IntercomEntryQr Qr, IntercomEntryTap Tap, string? Arg)
{
    public static readonly IntercomEntryView Hidden = new(false, null, IntercomEntryQr.None, IntercomEntryTap.Hub, null);
}

/// <summary>What a tap on a stand row does.</summary>
public enum IntercomStandTap { Pick, JoinMine, AvailableLine, Control }

/// <summary>A stand of the place: its name, state text, tap, device and whether it can be used now.</summary>
public sealed record IntercomStandRow(string Title, IcText State, IntercomStandTap Tap, string DeviceId, bool Enabled);

/// <summary>The stands card: the rows, whether this computer may be placed as a stand, and the card's state.</summary>
public sealed record IntercomStandRows(IReadOnlyList<IntercomStandRow> Rows, string? Place, bool CardEnabled, string? CardWhyKey);

/// <summary>A stand as the cloud lists it.</summary>
public sealed record IntercomStand(string DeviceId, string Title, string State, bool Mine = false, bool Free = false);

/// <summary>The one-time code a guest's phone joins with: the code, its link and when it expires (Unix ms).</summary>
public sealed record IntercomGuestCode(string Code, string? Url, long ExpiresAt);

/// <summary>Guest-code rules: time left and why guests are not possible.</summary>
public static class IntercomGuest
{
    public static string TtlText(IntercomGuestCode code, long nowMs) =>
        IntercomCode.Countdown(IntercomCode.SecondsLeft(code.ExpiresAt, nowMs));

    /// <summary>The reason's text and, for the owner, its diagnosis (table keys).</summary>
    public static (string Main, string? Detail) ReasonKeys(string reason, bool owner) => reason switch
    {
        "intercom_off" => (owner ? "CtrIcWhyOff" : "CtrIsOffAskOwner", null),
        "suspicious" => ("CtrIcGuestSilent", null),
        "guest_off" => ("CtrIcGuestOff", null),
        "offline" => ("CtrIcNoServer", null),
        _ => ("CtrUnavailable", owner ? "CtrIcGuestPolicy" : null),
    };
}

/// <summary>Countdowns of pairing and guest codes.</summary>
public static class IntercomCode
{
    public static int SecondsLeft(long expiresAtMs, long nowMs) => (int)Math.Max(0, Math.Ceiling((expiresAtMs - nowMs) / 1000.0));

    /// <summary>"1:05", "0:09".</summary>
    public static string Countdown(int seconds) => $"{seconds / 60}:{seconds % 60:00}";
}

/// <summary>Table keys of intercom states.</summary>
public static class IntercomKeys
{
    /// <summary>Key of a reason code ("CtrIcNoServer"...); null for one without a text.</summary>
    public static string? ExplainKey(string reason) => reason switch
    {
        "offline" or "network" => "CtrIcNoServer",
        "busy" => "CtrIcPeerTalking",
        "unpaired" => "CtrIcUnlockedByUnpair",
        "mic_busy" => "CtrErrMicBusy",
        "mic_denied" => "CtrErrMicDenied",
        "unavailable" => "CtrUnavailable",
        _ => null,
    };

    /// <summary>Key of the peer-language line by where the language came from: chosen, detected, or none yet.</summary>
    public static string PeerLangKey(string? source) => source switch
    {
        null => "CtrAutoWaiting",
        "auto" => "CtrAutoDetected",
        _ => "CtrIsGuestLang",
    };

    public static string LabelKey(IntercomPairState s) => s switch
    {
        IntercomPairState.Waiting => "CtrIcWaitPair",
        IntercomPairState.Paired => "CtrIcBarOn",
        _ => "CtrIcConnecting",
    };

    public static string LabelKey(IntercomMicState s) => s == IntercomMicState.On ? "CtrIcListening" : "CtrIcIdle";
}

/// <summary>A stand's pairing with a staff phone.</summary>
public enum IntercomPairState { Connecting, Waiting, Paired }

/// <summary>The stand's microphone.</summary>
public enum IntercomMicState { Off, On }

/// <summary>Who talks at the stand.</summary>
public enum IntercomTalkState { Idle, Talking }

/// <summary>One line of the conversation: said here or by the other side, what was said and its translation.</summary>
public sealed record IntercomLine(bool Mine, string Source, string Translated, bool Original = false);

/// <summary>How a language offer is put: the same language, a switch, or an announcement of a language heard.</summary>
public enum LangOfferKind { Same, Switch, Announce }

/// <summary>An offer to change the conversation's language: its id, kind, from which language, to which, and whether it was folded away.</summary>
public sealed record LangLockOffer(string Id, LangOfferKind Kind, string? From, string Lang, bool Collapsed = false);

/// <summary>A notice that the staff changed the language ("changed"): to which, and the one before.</summary>
public sealed record LangNotice(string Kind, string Lang, string? Prev);

/// <summary>
/// An intercom conversation's view: the device, mode, microphone, talk and pairing state, codes,
/// languages, the feed, listening mode and what the guest must be told.
/// </summary>
public sealed record IntercomView
{
    public string? DeviceLabel { get; init; }
    public bool Mode { get; init; }
    public bool AutoOff { get; init; }
    public IntercomMicState Mic { get; init; }
    public string? MicIssue { get; init; }
    public IntercomTalkState Talk { get; init; }
    public IntercomPairState Pair { get; init; }
    public string? Reason { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
    public long CodeExpiresAt { get; init; }
    public string? PeerLang { get; init; }
    public string? PeerLangSource { get; init; }
    public LangLockOffer? LangOffer { get; init; }
    public LangNotice? LangNotice { get; init; }
    public IReadOnlyList<IntercomLine> Feed { get; init; } = [];
    /// <summary>How the stand listens: "touch", "near", "all".</summary>
    public string Listen { get; init; } = "touch";
    public bool FarHint { get; init; }
    public IReadOnlyList<string> Disclose { get; init; } = [];
    public static readonly IntercomView Empty = new();
}
