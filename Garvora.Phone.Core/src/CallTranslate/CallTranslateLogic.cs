using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;

namespace Garvora.Phone.CallTranslate;

/// <summary>The states of a call's translation: off, starting, on (waiting for speech), translating, broken.</summary>
public enum PhoneTranslateState { Off, Starting, On, Translates, Broken }

public static class PhoneTranslateStates
{
    public static bool IsActive(PhoneTranslateState s) => s is PhoneTranslateState.Starting or PhoneTranslateState.On or PhoneTranslateState.Translates;

    /// <summary>PhoneStrings key of the state's name: CtrStateOff, CtrStateStarting, ...</summary>
    public static string LabelKey(PhoneTranslateState s) => "CtrState" + s;

    /// <summary>PhoneStrings key of the call line while the state lasts; null when the state's name is the line.</summary>
    public static string? LineKey(PhoneTranslateState s) => s is PhoneTranslateState.Starting or PhoneTranslateState.On ? "CtrLine" + s : null;
}

/// <summary>The sheet's main button: turn on, turn off, or starting (busy).</summary>
public enum PhoneTranslateButton { TurnOn, TurnOff, Starting }

public enum PhoneTranslateButtonStyle { Primary, Secondary }

public static class PhoneTranslateButtons
{
    public static string LabelKey(PhoneTranslateButton b) => "CtrBtn" + b;
    public static bool Progress(PhoneTranslateButton b) => b == PhoneTranslateButton.Starting;
    public static PhoneTranslateButtonStyle Style(PhoneTranslateButton b) => b == PhoneTranslateButton.TurnOn ? PhoneTranslateButtonStyle.Primary : PhoneTranslateButtonStyle.Secondary;
}

/// <summary>Anchors of the translate screens.</summary>
public static class PhoneTranslateModel
{
    public static string AnchorLang(string code) => "translate-lang-" + code;
}

/// <summary>
/// Whether translation can be used on calls of a place (<c>GET …/translate/dial</c>): why not, whether
/// the other side is told, and the price per minute.
/// </summary>
public sealed class TranslateStatus(bool available, string? why, bool disclose, decimal? chargePerMinuteUsd)
{
    public bool Available { get; } = available;
    public string? Why { get; } = why;
    public bool Disclose { get; } = disclose;
    public decimal? ChargePerMinuteUsd { get; } = chargePerMinuteUsd;

    internal static TranslateStatus Parse(JsonElement e) => new(
        e.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.True,
        e.TryGetProperty("why", out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() : null,
        e.TryGetProperty("disclose", out var d) && d.ValueKind == JsonValueKind.True,
        e.TryGetProperty("pricePerMinUsd", out var p) && p.TryGetDecimal(out var price) ? price : null);
}

/// <summary>The translate endpoints of a place.</summary>
public static class TranslateApi
{
    public static async Task<TranslateStatus> MyTranslateDialAsync(this PhoneApi api, string ownerId, string locationId, string uiTag) =>
        TranslateStatus.Parse(await api.CallAsync(HttpMethod.Get, PhoneApi.PlacePath(ownerId, locationId, "/translate/dial?ui=" + Uri.EscapeDataString(uiTag))));
}

/// <summary>Translation chosen on the dial screen for outgoing calls.</summary>
public static class DialTranslate
{
    public static bool Available(TranslateStatus? status) => status?.Available == true;

    /// <summary>PhoneStrings key of why it is not available: DtWhyOffline, DtWhyNoPlan, ...</summary>
    public static string? WhyKey(TranslateStatus? status) => status is null ? "DtWhyOffline"
        : status.Available ? null : "DtWhy" + Pascal(status.Why ?? "unavailable");

    /// <summary>The dial button's badge: "A" for auto, the language's short code, none when off.</summary>
    public static string? Badge(string? choice) => choice switch
    {
        null or "off" => null,
        "auto" => "A",
        _ => CallTranslateChip.Code(choice),
    };

    /// <summary>The language to translate an outgoing call into: the explicit one, else the dial choice; only for outside numbers while translation is available.</summary>
    public static string? CallLang(string? choice, string? explicitLang, bool external, bool available) =>
        !available || !external ? null : explicitLang ?? (choice is null or "off" ? null : choice);

    /// <summary>The INVITE headers: the line to go out through (X-Garvora-Via) and the translation (X-Garvora-Translate).</summary>
    public static IReadOnlyList<(string Name, string Value)> Headers(string? via, string? lang)
    {
        var list = new List<(string, string)>();
        if (via is { Length: > 0 } && via != "auto") list.Add(("X-Garvora-Via", via));
        if (lang is { Length: > 0 }) list.Add(("X-Garvora-Translate", lang));
        return list;
    }

    internal static string Pascal(string code) =>
        string.Concat(code.Split('_', '-', '.').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}

/// <summary>Names, lists and offer words of translation.</summary>
public static class CallTranslateLogic
{
    /// <summary>The languages matching a search: the recent ones and all, each by its name in the UI.</summary>
    public sealed record Picked(IReadOnlyList<CallTranslateLanguages.Language> Recent, IReadOnlyList<CallTranslateLanguages.Language> All);

    /// <summary>The words of an offer: the question, the answers, what happens meanwhile, the languages.</summary>
    public sealed record OfferWords(string QuestionKey, string YesKey, string NoKey, string? ContinuesKey, string? Lang, string? From);

    /// <summary>
    /// Cloud translation is allowed with an https API root outside the RU contour (hosts ending in
    /// ".ru" keep voice inside the country and have no cloud translation).
    /// </summary>
    public static bool CloudAllowed(string apiRoot) =>
        Uri.TryCreate(apiRoot, UriKind.Absolute, out var u) && u.Scheme is "https" or "http"
        && !u.Host.EndsWith(".ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>The language's name in the UI's language.</summary>
    public static string DisplayName(CallTranslateLanguages.Language l, string uiTag)
    {
        var ui = uiTag.Split('-', '_')[0].ToLowerInvariant();
        return ui == l.Code ? l.SelfName : ui == "ru" ? l.NameRu : l.NameEn;
    }

    /// <summary>The name in the UI's language with its own name after it when they differ: "German (Deutsch)".</summary>
    public static string Label(CallTranslateLanguages.Language l, string uiTag)
    {
        var name = DisplayName(l, uiTag);
        return name == l.SelfName ? name : $"{name} ({l.SelfName})";
    }

    public static Picked Pick(IReadOnlyList<string> recent, string? query, Func<CallTranslateLanguages.Language, string> nameOf)
    {
        var q = query?.Trim() ?? "";
        bool Match(CallTranslateLanguages.Language l) => q.Length == 0 || nameOf(l).Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || l.Code.Equals(q, StringComparison.OrdinalIgnoreCase) || l.SelfName.Contains(q, StringComparison.CurrentCultureIgnoreCase);
        var all = CallTranslateLanguages.All.Where(Match).OrderBy(nameOf, StringComparer.CurrentCultureIgnoreCase).ToList();
        var rec = q.Length > 0 ? [] : recent.Select(CallTranslateLanguages.ByCode).OfType<CallTranslateLanguages.Language>().Distinct().Take(5).ToList();
        return new Picked(rec, all);
    }

    /// <summary>The price of a minute, "$0.04" (the sheet's text says "per minute"); null when free or unknown.</summary>
    public static string? Price(decimal? usdPerMinute) =>
        usdPerMinute is { } p && p > 0 ? "$" + p.ToString("0.00##", CultureInfo.InvariantCulture) : null;

    /// <summary>Whole minutes between two stamps (Unix ms); 0 without a start.</summary>
    public static int Minutes(long? sinceMs, long nowMs) => sinceMs is { } s && nowMs > s ? (int)((nowMs - s) / 60_000) : 0;

    public static OfferWords OfferTexts(TranslateOffer o, string? currentGuest) => o.Kind == "switch"
        ? new("CtrOfferSwitch", "CtrOfferSwitchYes", "CtrOfferSwitchNo", "CtrOfferContinues", o.Lang, o.From ?? currentGuest)
        : new("CtrOfferStart", "CtrOfferStartYes", "CtrOfferStartNo", null, o.Lang, o.From);

    /// <summary>
    /// The note on a ringing call the PBX will translate by itself: the language tag and its name
    /// in the UI (no name for "auto"); null when the call is not translated.
    /// </summary>
    public static (string? Tag, string? Name)? IncomingHint(string? translateAuto, string? uiTag)
    {
        if (string.IsNullOrWhiteSpace(translateAuto)) return null;
        if (translateAuto == "auto" || CallTranslateLanguages.ByCode(translateAuto) is not { } l) return (translateAuto, null);
        return (translateAuto, DisplayName(l, uiTag ?? "en"));
    }
}
