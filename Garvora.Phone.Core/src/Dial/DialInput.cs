using System.Text;

namespace Garvora.Phone.Dial;

/// <summary>
/// What the dial box holds and what calling it dials. A dialable text is made only of digits,
/// <c>*</c>, <c>#</c>, a leading <c>+</c> and separators (spaces, dashes, dots, brackets, slashes);
/// calling it dials it without the separators. Letters make it a name, not a number.
/// </summary>
public static class DialInput
{
    private const string Separators = " -.()/\u00A0\u2010\u2011\u2012\u2013\u2014";

    /// <summary>
    /// The number to dial for <paramref name="text"/>: separators dropped, a <c>tel:</c>/<c>sip:</c>
    /// prefix and URI parameters removed, full-width or other Unicode digits read as ASCII. Null when
    /// the text is not a number (letters, two plus signs, a plus not at the start, no digit/<c>*</c>/<c>#</c>).
    /// </summary>
    public static string? DialableOf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = StripScheme(text.Trim());
        var sb = new StringBuilder(t.Length);
        foreach (var ch in t)
        {
            if (char.IsDigit(ch)) sb.Append((char)('0' + (int)char.GetNumericValue(ch)));
            else if (ch is '*' or '#') sb.Append(ch);
            else if (ch == '+' && sb.Length == 0) sb.Append('+');
            else if (Separators.IndexOf(ch) >= 0) continue;
            else return null;
        }
        return sb.Length == 0 || sb.ToString() == "+" ? null : sb.ToString();
    }

    /// <summary>
    /// Pasted text as it goes into the box: a dialable paste becomes its number; otherwise the first
    /// number-looking run in it (at least 3 digits: "Call me at +7 (495) 123-45-67 today" gives
    /// "+74951234567"); failing that the text trimmed, on one line.
    /// </summary>
    public static string FromPaste(string text)
    {
        if (DialableOf(text) is { } whole) return whole;
        var t = StripScheme(text.Trim());
        var best = "";
        var run = new StringBuilder();
        void Close()
        {
            if (DialableOf(run.ToString()) is { } n && n.Count(char.IsAsciiDigit) >= 3 && best.Length == 0) best = n;
            run.Clear();
        }
        foreach (var ch in t)
        {
            if (char.IsDigit(ch) || ch is '*' or '#' || Separators.IndexOf(ch) >= 0 && run.Length > 0) run.Append(ch);
            else if (ch == '+' && run.ToString().Trim().Length == 0) { run.Clear(); run.Append('+'); }
            else Close();
        }
        Close();
        if (best.Length > 0) return best;
        return string.Join(' ', t.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    /// <summary>What calling the box will dial, when that differs from what is shown; null otherwise (empty, a name, or already clean).</summary>
    public static string? WillDial(string? text)
    {
        var t = text?.Trim() ?? "";
        return DialableOf(t) is { } n && n != t ? n : null;
    }

    /// <summary>
    /// Whether a saved number matches what is typed: the typed digits (at least 2) appear in the
    /// number's digits, ignoring separators and the plus sign. A null number never matches.
    /// </summary>
    public static bool NumberMatches(string? number, string? typed)
    {
        if (number is null || typed is null) return false;
        var q = Digits(typed);
        if (q.Length < 2 || q.Length != typed.Count(c => !char.IsWhiteSpace(c) && Separators.IndexOf(c) < 0 && c != '+')) return false;
        return Digits(number).Contains(q, StringComparison.Ordinal);
    }

    private static string Digits(string s) => new(s.Where(char.IsDigit).Select(c => (char)('0' + (int)char.GetNumericValue(c))).ToArray());

    private static string StripScheme(string t)
    {
        foreach (var scheme in new[] { "tel:", "callto:", "sip:", "sips:" })
            if (t.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) { t = t[scheme.Length..]; break; }
        // tel:+1-555;ext=1 / sip:100@pbx — the number part only.
        var cut = t.IndexOfAny([';', '@', '?']);
        return cut > 0 ? t[..cut] : t;
    }
}
