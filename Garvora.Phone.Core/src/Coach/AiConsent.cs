using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;

namespace Garvora.Phone.Coach;

/// <summary>The user's decision on AI features: not asked yet (or snoozed), allowed, refused.</summary>
public enum AiConsentState { Unknown, Granted, Declined }

/// <summary>
/// The user's AI consent as the server keeps it (<c>GET/PUT /v1/phone/ai-consent</c>): the decision,
/// whether any place of the user runs AI features, who processes the audio (Yandex Cloud or AWS),
/// the privacy policy, and the staff name used when taking on a call's work.
/// </summary>
public sealed record AiConsentInfo(AiConsentState State, bool Offered, bool Yandex, string? PrivacyUrl, string? StaffName)
{
    public static AiConsentInfo None { get; } = new(AiConsentState.Unknown, false, false, null, null);

    public static AiConsentInfo Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return None;
        string? S(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return new AiConsentInfo(AiConsent.StateOf(S("state")),
            e.TryGetProperty("offered", out var o) && o.ValueKind == JsonValueKind.True,
            S("processor") == "yandex",
            S("privacyUrl"),
            S("staffName"));
    }
}

/// <summary>Rules of AI consent.</summary>
public static class AiConsent
{
    /// <summary>The policy page when the server names none.</summary>
    public const string DefaultPrivacyUrl = "https://garvora.com/privacy/ai";

    /// <summary>How long "not now" holds off the next question.</summary>
    public static readonly TimeSpan SnoozeFor = TimeSpan.FromDays(3);

    public static AiConsentState StateOf(string? s) => s switch
    {
        "granted" => AiConsentState.Granted,
        "declined" => AiConsentState.Declined,
        _ => AiConsentState.Unknown,
    };

    public static string Word(AiConsentState s) => s switch
    {
        AiConsentState.Granted => "granted",
        AiConsentState.Declined => "declined",
        _ => "unknown",
    };

    /// <summary>The settings switch shows once the user decided, or while AI features are allowed.</summary>
    public static bool SettingVisible(AiConsentState state, bool coachAllowed) => state != AiConsentState.Unknown || coachAllowed;

    /// <summary>Whether to ask in the background: AI offered, not decided, not snoozed, not on a call.</summary>
    public static bool ShouldPrompt(AiConsentInfo info, DateTimeOffset? snoozedUntil, DateTimeOffset now, bool onCall) =>
        info.Offered && info.State == AiConsentState.Unknown && !onCall && (snoozedUntil is not { } until || now >= until);

    public static async Task<AiConsentInfo> AiConsentAsync(this PhoneApi api, CancellationToken ct = default) =>
        AiConsentInfo.Parse(await api.CallAsync(HttpMethod.Get, "/v1/phone/ai-consent", null, ct).ConfigureAwait(false));

    public static async Task<AiConsentInfo> SetAiConsentAsync(this PhoneApi api, AiConsentState state, CancellationToken ct = default) =>
        AiConsentInfo.Parse(await api.CallAsync(HttpMethod.Put, "/v1/phone/ai-consent",
            new JsonObject { ["state"] = Word(state) }, ct).ConfigureAwait(false));
}
