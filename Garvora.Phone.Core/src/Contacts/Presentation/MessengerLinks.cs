namespace Garvora.Phone.Contacts.Presentation;

/// <summary>A messenger opened as an installed app, or as a web page the number is pasted into.</summary>
public enum MessengerMode { App, Web }

/// <summary>A messenger: id, name, how it opens, its app scheme and link templates ({d}: digits).</summary>
public sealed record Messenger(string Id, string Name, MessengerMode Mode, string? Scheme, string? AppLink, string? WebLink);

/// <summary>A number to open in a messenger: the messenger, the international digits and its web page.</summary>
public sealed record MessengerTarget(Messenger Messenger, string Digits, string? WebUri);

/// <summary>"Open in" links of phone numbers.</summary>
public static class MessengerLinks
{
    private static readonly Messenger[] All =
    [
        new("whatsapp", "WhatsApp", MessengerMode.App, "whatsapp", "whatsapp://send?phone={d}", "https://wa.me/{d}"),
        new("telegram", "Telegram", MessengerMode.App, "tg", "tg://resolve?phone={d}", "https://t.me/+{d}"),
        new("viber", "Viber", MessengerMode.App, "viber", "viber://chat?number=%2B{d}", null),
        new("signal", "Signal", MessengerMode.App, "sgnl", "sgnl://signal.me/#p/+{d}", null),
        new("max", "Max", MessengerMode.Web, null, null, "https://web.max.ru/"),
    ];

    /// <summary>Messengers chosen when the user has not picked any.</summary>
    private static readonly string[] Defaults = ["whatsapp", "telegram"];

    private static readonly Dictionary<string, string> CallingCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RU"] = "7", ["KZ"] = "7", ["BY"] = "375", ["UA"] = "380", ["US"] = "1", ["CA"] = "1", ["GB"] = "44",
        ["DE"] = "49", ["FR"] = "33", ["IT"] = "39", ["ES"] = "34", ["PL"] = "48", ["NL"] = "31", ["TR"] = "90",
        ["AM"] = "374", ["GE"] = "995", ["UZ"] = "998", ["AZ"] = "994", ["KG"] = "996", ["IL"] = "972", ["AE"] = "971",
    };

    /// <summary>The messengers offered on a platform ("linux": all of them).</summary>
    public static IReadOnlyList<Messenger> For(string platform) => All;

    /// <summary>The chosen messengers in listed order; the defaults while nothing was chosen.</summary>
    public static IReadOnlyList<Messenger> Enabled(string platform, IReadOnlyList<string>? chosen)
    {
        var ids = (chosen ?? Defaults).ToHashSet(StringComparer.Ordinal);
        return [.. For(platform).Where(m => ids.Contains(m.Id))];
    }

    /// <summary>The country calling code of the line's number ("+7 495…" → "7"), else of the region.</summary>
    public static string? HomeCode(string? lineNumber, string? region)
    {
        var line = lineNumber?.Trim();
        if (line is { Length: > 0 } && (line.StartsWith('+') || line.StartsWith("00")))
        {
            var digits = new string([.. line.Where(char.IsAsciiDigit)]).TrimStart('0');
            var code = CallingCodes.Values.Where(digits.StartsWith).OrderByDescending(c => c.Length).FirstOrDefault();
            if (code is not null) return code;
        }
        return region is not null && CallingCodes.TryGetValue(region, out var c) ? c : null;
    }

    /// <summary>
    /// The international digits of a number (no plus): "+7 (999) 1…" and "8 999 1…" at home code 7
    /// both give "79991…"; extensions and numbers that cannot be made international give null.
    /// </summary>
    public static string? Digits(string number, string? homeCode)
    {
        var raw = number.Trim();
        var digits = new string([.. raw.Where(char.IsAsciiDigit)]);
        if (digits.Length < 7) return null;
        if (raw.StartsWith('+')) return digits;
        if (digits.StartsWith("00")) return digits[2..];
        if (homeCode == "7" && digits.Length == 11 && digits[0] == '8') return "7" + digits[1..];
        if (homeCode is not null && digits.StartsWith(homeCode) && digits.Length >= 10) return digits;
        if (homeCode is not null && digits[0] == '0') return homeCode + digits[1..];
        return homeCode is not null ? homeCode + digits : digits.Length >= 10 ? digits : null;
    }

    public static MessengerTarget Target(Messenger m, string digits) =>
        new(m, digits, m.WebLink?.Replace("{d}", digits, StringComparison.Ordinal));

    /// <summary>The URI scheme whose handler means the app is installed.</summary>
    public static string? AppScheme(Messenger m) => m.Scheme;

    /// <summary>The app link when the app is installed, else its universal web link; null when neither.</summary>
    public static string? DesktopUri(MessengerTarget t, bool hasApp) =>
        hasApp && t.Messenger.AppLink is { } app ? app.Replace("{d}", t.Digits, StringComparison.Ordinal) : t.WebUri;
}
