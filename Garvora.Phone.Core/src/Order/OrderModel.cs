/*
 * Turns the server's order answers into records, builds and reads the checkout return link, and
 * formats order values for display. The readers in J fill defaults for missing or mistyped fields,
 * so a partial answer still parses. PhoneOrderPorts makes the order calls in the order the data
 * allows: a quote first, whose QuoteId and TermsVersion the create and activate calls send back,
 * then the order id those later calls use. An OrderAttempt is saved through IOrderAttemptStore, in
 * a file or in memory, so that a CheckoutReturnLink coming back from the browser can be matched
 * against the latest attempt.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Garvora.Phone.Api;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Order;

/// <summary>A price offer for a PBX size, in minor units of its currency, valid until <see cref="ExpiresAt"/> (Unix ms).</summary>
public sealed record PhoneOrderQuote(string QuoteId, string PresetId, long DailyMinor, string Currency, long Estimate30DaysMinor,
    string TaxMode, int? TaxRateBps, string Country, string Cloud, long RequiredBalanceMinor, long RecommendedTopUpMinor,
    long? AvailableBalanceMinor, string TermsVersion, long ExpiresAt, bool SalesAvailable)
{
    /// <summary>
    /// The bound itself counts as expired: at nowMs equal to ExpiresAt the quote is already out of
    /// date.
    /// </summary>
    public bool Expired(long nowMs) => nowMs >= ExpiresAt;

    /// <summary>
    /// Missing or mistyped fields become "" or 0, with "EUR" as the currency and "included" as the
    /// tax mode. taxRateBps and availableBalanceMinor stay null when absent, so only those two tell
    /// "no value" apart from zero.
    /// </summary>
    public static PhoneOrderQuote Parse(JsonElement e) => new(J.S(e, "quoteId"), J.S(e, "presetId"), J.L(e, "dailyMinor") ?? 0,
        J.S(e, "currency", "EUR"), J.L(e, "estimate30DaysMinor") ?? 0, J.S(e, "taxMode", "included"), (int?)J.L(e, "taxRateBps"),
        J.S(e, "country"), J.S(e, "cloud"), J.L(e, "requiredBalanceMinor") ?? 0, J.L(e, "recommendedTopUpMinor") ?? 0,
        J.L(e, "availableBalanceMinor"), J.S(e, "termsVersion"), J.L(e, "expiresAt") ?? 0, J.B(e, "salesAvailable"));
}

/// <summary>An order of a place's PBX and where it stands.</summary>
public sealed record PhoneOrder(string Id, string State, string? PaymentStatus, string? VmStatus, bool Terminal, PhoneOrderQuote Quote)
{
    /// <summary>
    /// The quote is read with GetProperty, so unlike the other fields an answer without "quote"
    /// throws KeyNotFoundException instead of taking a default.
    /// </summary>
    public static PhoneOrder Parse(JsonElement e) => new(J.S(e, "id"), J.S(e, "state"), J.Str(e, "paymentStatus"), J.Str(e, "vmStatus"),
        J.B(e, "terminal"), PhoneOrderQuote.Parse(e.GetProperty("quote")));
}

/// <summary>The order's payment: its state and amount.</summary>
public sealed record PhoneOrderPayment(string State, long AmountMinor, string Currency)
{
    /// <summary>
    /// Anything but a JSON object gives null, including JSON null and an absent property, whose
    /// default JsonElement is Undefined.
    /// </summary>
    public static PhoneOrderPayment? Parse(JsonElement e) => e.ValueKind == JsonValueKind.Object
        ? new(J.S(e, "state"), J.L(e, "amountMinor") ?? 0, J.S(e, "currency", "EUR")) : null;
}

/// <summary>How a checkout ended, as the return link says.</summary>
public enum ReturnResult { Paid, Cancelled, Failed }

/// <summary>Whether a return link belongs to the latest open attempt.</summary>
public enum ReturnMatch { Current, Completed }

/// <summary>The link the checkout sends the browser back with: <c>garvora-phone://checkout/return?attempt=&amp;order=&amp;result=</c>.</summary>
public sealed record CheckoutReturnLink(string AttemptId, string? OrderId, ReturnResult Result)
{
    public const string Path = "checkout/return";

    /// <summary>The link in <paramref name="arg"/>, or null when it is not one (wrong scheme or path, no attempt).</summary>
    public static CheckoutReturnLink? Parse(string arg, string? path, string scheme)
    {
        // The scheme is compared without regard to case.
        if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(scheme, StringComparison.OrdinalIgnoreCase)) return null;
        if (!(uri.Host + uri.AbsolutePath).Trim('/').Equals(path ?? Path, StringComparison.OrdinalIgnoreCase)) return null;
        var q = HttpUtility.ParseQueryString(uri.Query);
        // A link without a non-empty attempt is not a return link, but the order id may be
        // missing.
        if (q["attempt"] is not { Length: > 0 } attempt) return null;
        // The mapping is case-sensitive: "paid" or "success" means Paid, "cancel" or "cancelled"
        // means Cancelled, and any other value, or none, means Failed.
        return new(attempt, q["order"], q["result"] switch
        {
            "paid" or "success" => ReturnResult.Paid,
            "cancel" or "cancelled" => ReturnResult.Cancelled,
            _ => ReturnResult.Failed,
        });
    }

    public static string For(string scheme, string attemptId, string orderId) =>
        $"{scheme}://{Path}?attempt={Uri.EscapeDataString(attemptId)}&order={Uri.EscapeDataString(orderId)}";
}

/// <summary>One order attempt kept on disk, so a checkout return finds the order it belongs to.</summary>
public sealed record OrderAttempt(string AttemptId, string LocationId, string? OrderId, bool Done);

public static class ReturnMatches
{
    /// <summary>
    /// The result is Current only when a latest attempt exists, is not Done, and has the link's
    /// attempt id. No stored attempt, a finished one, or another id all give Completed.
    /// </summary>
    public static ReturnMatch Of(CheckoutReturnLink link, OrderAttempt? latest) =>
        latest is { Done: false } && latest.AttemptId == link.AttemptId ? ReturnMatch.Current : ReturnMatch.Completed;
}

/// <summary>Where the latest order attempt is kept.</summary>
public interface IOrderAttemptStore
{
    OrderAttempt? Load();
    void Save(OrderAttempt attempt);
    void Clear();
}

/// <summary>The attempt in a JSON file of the session.</summary>
public sealed class FileOrderAttemptStore(string path) : IOrderAttemptStore
{
    public OrderAttempt? Load()
    {
        // A missing, unreadable or malformed file reads as no attempt. Save also uses the
        // serializer's default options, so the two agree on property names.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<OrderAttempt>(File.ReadAllText(path)) : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Save(OrderAttempt attempt)
    {
        // The directory is created first, because WriteAllText fails when it is missing. The path
        // must have a directory part.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Each save replaces the whole file, so only the latest attempt is kept.
        File.WriteAllText(path, JsonSerializer.Serialize(attempt));
    }

    /// <summary>
    /// File.Delete does nothing when the file is absent, as long as its directory exists.
    /// </summary>
    public void Clear() => File.Delete(path);
}

/// <summary>The attempt in memory, for a phone without a session.</summary>
public sealed class MemoryOrderAttemptStore : IOrderAttemptStore
{
    /// <summary>
    /// This store holds a single attempt, which lives only as long as the instance.
    /// </summary>
    private OrderAttempt? _attempt;

    public OrderAttempt? Load() => _attempt;
    public void Save(OrderAttempt attempt) => _attempt = attempt;
    public void Clear() => _attempt = null;
}

/// <summary>The self-serve sizes.</summary>
public static class OrderPresets
{
    public static IReadOnlyList<string> SelfServe { get; } = ["small", "medium", "large"];
}

/// <summary>Order values as shown: money, sizes, rates, countries, placement, times.</summary>
public static class OrderText
{
    /// <summary>12345 EUR → "123.45 EUR" in the culture's digits.</summary>
    public static string Money(long minor, string currency, CultureInfo culture)
    {
        // These currencies are shown without decimals and all others with two. 12345 EUR becomes
        // "123.45 EUR", and 12345 JPY becomes "12,345 JPY" under en-US.
        var digits = currency.ToUpperInvariant() is "JPY" or "KRW" or "VND" or "CLP" or "ISK" ? 0 : 2;
        return (minor / (decimal)Math.Pow(10, digits)).ToString("N" + digits, culture) + " " + currency.ToUpperInvariant();
    }

    /// <summary>
    /// An unknown size id is shown as given.
    /// </summary>
    public static string Preset(string id) => id switch
    {
        "small" => "S · 1–5", "medium" => "M · 6–20", "large" => "L · 21–50", _ => id,
    };

    /// <summary>1900 basis points → "19 %".</summary>
    public static string Rate(int bps) => (bps / 100m).ToString("0.##", CultureInfo.CurrentCulture) + " %";

    public static string Country(string code, CultureInfo culture)
    {
        // A code that RegionInfo rejects is shown as given.
        try { return new RegionInfo(code).DisplayName; }
        catch (ArgumentException) { return code; }
    }

    /// <summary>A cloud region such as "de-fra": its country, then the site.</summary>
    public static string Placement(string cloud, CultureInfo culture)
    {
        // Only the first dash splits the value: "de-fra" gives the country for "de" plus " · FRA",
        // and "us-east-1" gives "us" and "EAST-1". A value without a dash is treated entirely as a
        // country code.
        var parts = cloud.Split('-', 2);
        return parts.Length == 2 ? Country(parts[0], culture) + " · " + parts[1].ToUpperInvariant() : Country(cloud, culture);
    }

    /// <summary>
    /// "g" is the culture's short date and short time, after conversion to the device's local zone.
    /// </summary>
    public static string DateTime(long unixMs, CultureInfo culture) =>
        DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("g", culture);
}

/// <summary>The order calls on the phone's cloud API, for one place's ordering person.</summary>
public sealed class PhoneOrderPorts(Func<PhoneApi> api, Func<PhoneSsClient> client, Func<string?> foreignOwner)
{
    private JsonObject Client()
    {
        var c = client();
        // The calling client's kind, version and language, sent with every quote request.
        return new JsonObject { ["kind"] = c.Kind, ["version"] = c.Version, ["language"] = c.Language };
    }

    public Task<PhoneContextResult> ContextAsync(string location) => api().PhoneContextAsync(location, client(), foreignOwner());

    /// <summary>
    /// foreignOwner() may be null, which is then sent as JSON null.
    /// </summary>
    public async Task<PhoneOrderQuote> QuoteAsync(string location, string presetId) => PhoneOrderQuote.Parse(
        await api().CallAsync(HttpMethod.Post, "/v1/phone/orders/quote", new JsonObject
        {
            ["locationId"] = location, ["presetId"] = presetId, ["foreignOwner"] = foreignOwner(), ["client"] = Client(),
        }));

    /// <summary>
    /// consent is always sent as true. attemptId ties the created order to the stored OrderAttempt
    /// and the return link.
    /// </summary>
    public Task<JsonElement> CreateAsync(string location, PhoneOrderQuote quote, string attemptId) =>
        api().CallAsync(HttpMethod.Post, "/v1/phone/orders", new JsonObject
        {
            ["locationId"] = location, ["quoteId"] = quote.QuoteId, ["consent"] = true, ["attemptId"] = attemptId,
            ["termsVersion"] = quote.TermsVersion,
        });

    public Task<JsonElement> OrderAsync(string orderId) =>
        api().CallAsync(HttpMethod.Get, "/v1/phone/orders/" + Uri.EscapeDataString(orderId));

    /// <summary>
    /// An answer without a "url" property throws from GetProperty.
    /// </summary>
    public async Task<string> CheckoutUrlAsync(string orderId, string returnUrl) =>
        (await api().CallAsync(HttpMethod.Post, "/v1/phone/orders/" + Uri.EscapeDataString(orderId) + "/checkout",
            new JsonObject { ["returnUrl"] = returnUrl })).GetProperty("url").GetString()!;

    /// <summary>
    /// Activation sends back the same quote id and terms version that were used to create the
    /// order.
    /// </summary>
    public Task<JsonElement> ActivateAsync(string orderId, PhoneOrderQuote quote) =>
        api().CallAsync(HttpMethod.Post, "/v1/phone/orders/" + Uri.EscapeDataString(orderId) + "/activate",
            new JsonObject { ["quoteId"] = quote.QuoteId, ["consent"] = true, ["termsVersion"] = quote.TermsVersion });

    public Task<JsonElement> CancelAsync(string orderId) =>
        api().CallAsync(HttpMethod.Post, "/v1/phone/orders/" + Uri.EscapeDataString(orderId) + "/cancel", new JsonObject());
}

internal static class J
{
    /// <summary>
    /// A value is found only when the element is an object and the property has the expected JSON
    /// kind. Anything else gives null, or the fallback in S.
    /// </summary>
    public static string? Str(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    public static string S(JsonElement e, string n, string fallback = "") => Str(e, n) ?? fallback;
    /// <summary>
    /// GetInt64 throws FormatException for a number with a fraction or outside the long range.
    /// </summary>
    public static long? L(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
        && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
    /// <summary>
    /// Only a literal true counts. false, a missing property and the string "true" all give false.
    /// </summary>
    public static bool B(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
        && v.ValueKind == JsonValueKind.True;
}
