using System.Text.Json;
using Garvora.Phone.Api;
using Garvora.Voip;

namespace Garvora.Phone.Calls;

/// <summary>
/// One outgoing line of the place (a PBX trunk number): <see cref="Via"/> is the id the dial
/// header names, the label, its number (null: the provider's), and whether it only takes calls in.
/// </summary>
public sealed record PhoneLine(string Via, string Label, string? Number = null, bool InboundOnly = false);

/// <summary>
/// The user's lines at a place (<c>GET /v1/phone/my-lines</c>): the lines, the default one, whether
/// the user may change it, and whether conferences and park work there.
/// </summary>
public sealed record PhoneMyLines(IReadOnlyList<PhoneLine> Lines, string? DefaultVia, bool DefaultEditable,
    bool Conference, bool ParkSupported)
{
    public static readonly PhoneMyLines None = new([], null, false, false, false);

    public PhoneLine? Default => Lines.FirstOrDefault(l => l.Via == DefaultVia);

    /// <summary>
    /// A fresh answer keeps the inbound-only lines <paramref name="previous"/> knew and this one
    /// does not carry (the PBX channel's answer lists outgoing lines only).
    /// </summary>
    public PhoneMyLines KeepInboundOnly(PhoneMyLines previous) => this with
    {
        Lines = [.. Lines, .. previous.Lines.Where(p => p.InboundOnly && Lines.All(l => l.Via != p.Via))],
    };

    /// <summary>Reads the answer <c>{lines:[{via,label,number,inboundOnly}], defaultVia, defaultEditable, conference, park}</c>.</summary>
    public static PhoneMyLines Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return None;
        string? S(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        bool B(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        var lines = e.TryGetProperty("lines", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Where(l => S(l, "via") is not null)
                .Select(l => new PhoneLine(S(l, "via")!, S(l, "label") ?? S(l, "number") ?? S(l, "via")!, S(l, "number"), B(l, "inboundOnly"))).ToList()
            : [];
        return new PhoneMyLines(lines, S(e, "defaultVia"), B(e, "defaultEditable"), B(e, "conference"), B(e, "park"));
    }
}

/// <summary>
/// The default outgoing line row: the lines to choose from, the current default, whether the user
/// may change it (else the manager owns the rule).
/// </summary>
public sealed record DefaultLineSetting(IReadOnlyList<PhoneLine> Lines, PhoneLine? Current, bool CanChange)
{
    public string CurrentLabel => Current?.Label ?? "—";

    /// <summary>The setting, or null when the place has fewer than two outgoing lines.</summary>
    public static DefaultLineSetting? Of(PhoneMyLines lines)
    {
        var outgoing = lines.Lines.Where(l => !l.InboundOnly).ToList();
        return outgoing.Count < 2 ? null : new DefaultLineSetting(outgoing, lines.Default, lines.DefaultEditable);
    }

    /// <summary>PhoneStrings key of a failed change: not allowed, line gone, or a general failure.</summary>
    public static string ErrorKey(PhoneApiException e) => e.Status switch
    {
        403 => "DefaultLineForbidden",
        404 or 409 => "DefaultLineGone",
        _ => "DefaultLineFailed",
    };
}

/// <summary>One of the user's own numbers the PBX can ring first ("call me first").</summary>
public sealed record PhoneMyNumber(string ConnectionId, string Number, string? Label = null);

/// <summary>
/// The "call me first" offer at a place: the user's numbers, whether another number can be typed
/// (or will be once the PBX is updated), whether a connect can be ordered and placed now, and the
/// last four digits of the number the PBX would pick.
/// </summary>
public sealed record PhoneClickLine(string LocationId, IReadOnlyList<PhoneMyNumber> Numbers, bool Manual, bool ManualPending,
    bool CanOrder, bool CanConnect, string? CandidateLast4 = null);

/// <summary>A row of the line picker: "auto" (the PBX's rule) or one line.</summary>
public sealed record CallLinePick(bool Auto, PhoneLine Line, bool IsDefault, bool Enabled, PhoneText? Number, PhoneText? Hint, string TestId)
{
    public string? Via => Auto ? null : Line.Via;
    public bool InboundOnly => Line.InboundOnly;
}

public enum CallWayKind { Direct, Consult }

/// <summary>One way to call a number: directly through a line, or "call me first" through one.</summary>
public sealed record CallWay(CallWayKind Kind, string Via, PhoneText Title, PhoneText Hint, bool Enabled, string TestId);

/// <summary>The ways sheet: which lines can carry the call and how.</summary>
public static class CallWays
{
    /// <summary>A picker longer than this gets a search box.</summary>
    public const int SearchFrom = 7;

    /// <summary>The line picks for a number: "auto" first, then every line; inbound-only lines shown but not selectable.</summary>
    public static IReadOnlyList<CallLinePick> Lines(PhoneMyLines lines, string number)
    {
        if (lines.Lines.Count(l => !l.InboundOnly) < 2) return [];
        var auto = new CallLinePick(true, lines.Default ?? lines.Lines[0], false, true, null, PhoneText.Of("LwAutoHint"), "line_auto");
        return [auto, .. lines.Lines.Select(l => new CallLinePick(false, l, l.Via == lines.DefaultVia, !l.InboundOnly,
            l.Number is { } n ? PhoneText.Of("LwNumber", ("number", n)) : PhoneText.Of("LineNumberByProvider"),
            l.InboundOnly ? PhoneText.Of("LwInboundOnlyHint") : null, "line_" + l.Via))];
    }

    /// <summary>The pick in effect: the one chosen, else "auto".</summary>
    public static CallLinePick? Selected(IReadOnlyList<CallLinePick> picks, string? via) =>
        picks.FirstOrDefault(p => !p.Auto && p.Via == via && p.Enabled) ?? picks.FirstOrDefault(p => p.Auto);

    public static bool Searchable(IReadOnlyList<CallLinePick> picks) => picks.Count >= SearchFrom;

    /// <summary>Picks whose label or number contains the query ("auto" always stays).</summary>
    public static IReadOnlyList<CallLinePick> Filter(IReadOnlyList<CallLinePick> picks, string query) =>
        query.Trim().Length == 0 ? picks : [.. picks.Where(p => p.Auto || p.Line.Label.Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase)
            || (p.Line.Number?.Contains(query.Trim(), StringComparison.Ordinal) ?? false))];

    /// <summary>
    /// The ways to call <paramref name="number"/> with the chosen line: directly when the place has
    /// lines to choose from, and "call me first" when the connect line can order one (disabled
    /// while a connect is still running).
    /// </summary>
    public static IReadOnlyList<CallWay> Plan(PhoneMyLines lines, PhoneClickLine? connect, string number, bool pending, CallLinePick? selected)
    {
        var ways = new List<CallWay>();
        var via = selected?.Via ?? "auto";
        var label = selected is { Auto: false } s ? s.Line.Label : null;
        if (Lines(lines, number).Count > 0)
            ways.Add(new CallWay(CallWayKind.Direct, via,
                label is null ? PhoneText.Of("WayDirect") : PhoneText.Of("WayDirectVia", ("line", label)),
                PhoneText.Of("WayDirectHint"), selected?.Enabled ?? true, "way_direct"));
        if (connect is { CanOrder: true } && CallVia.IsExternal(number))
            ways.Add(new CallWay(CallWayKind.Consult, via, PhoneText.Of("WayCallMeFirst"), PhoneText.Of("WayCallMeFirstHint"),
                !pending && connect.CanConnect, "way_connect"));
        return ways;
    }

    /// <summary>How an own number reads in the picker: "Label · number", or the number.</summary>
    public static string NumberLabel(PhoneMyNumber n) =>
        string.IsNullOrWhiteSpace(n.Label) || n.Label == n.Number ? n.Number : $"{n.Label} · {n.Number}";
}

/// <summary>A phone number the user types for "call me first".</summary>
public static class ManualPhone
{
    /// <summary>
    /// The number with only its digits (and a leading +), or null when it is not a phone number:
    /// fewer than 7 digits, more than 15, or other characters than spaces, dashes, dots, slashes and brackets.
    /// </summary>
    public static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        if (t.Any(c => !(char.IsAsciiDigit(c) || c is ' ' or '(' or ')' or '+' or '-' or '.' or '/' or '\u00A0'))) return null;
        if (t.IndexOf('+') is > 0 || t.Count(c => c == '+') > 1) return null;
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        return digits.Length is < 7 or > 15 ? null : (t.StartsWith('+') ? "+" : "") + digits;
    }

    /// <summary>The same number, whatever the formatting (the last 10 digits decide).</summary>
    public static bool Same(string? a, string? b)
    {
        static string Tail(string? s) { var d = new string((s ?? "").Where(char.IsAsciiDigit).ToArray()); return d.Length > 10 ? d[^10..] : d; }
        var x = Tail(a);
        return x.Length > 0 && x == Tail(b);
    }

    public static string Last4(string number)
    {
        var d = new string(number.Where(char.IsAsciiDigit).ToArray());
        return d.Length > 4 ? d[^4..] : d;
    }
}

/// <summary>
/// Whether this computer can take and place calls now, as the dial screen tells it: no account,
/// the line switched off, offline, registering, registered, or failed (with what the server sees).
/// </summary>
public sealed record LineReadiness(bool NoLine, bool Ready, bool Problem, PhoneText Text)
{
    public static LineReadiness Of(PhoneLineState? line, bool hasAccount, bool enabled, bool offline, bool? serverSeesRegistered)
    {
        if (!hasAccount) return new(true, false, false, PhoneText.Of("LrNoLine"));
        if (!enabled) return new(true, false, true, PhoneText.Of("LrLineOff"));
        if (line?.Registered == true) return new(false, true, false, PhoneText.Of("LrReady"));
        if (offline) return new(false, false, true, PhoneText.Of("LrOffline"));
        if (line is null || line.State is SipUaRegistrationState.Idle or SipUaRegistrationState.Registering || line.Reconnecting)
            return new(false, false, false, PhoneText.Of("LrConnecting"));
        return new(false, false, true, serverSeesRegistered == true
            ? PhoneText.Of("LrFailedElsewhere")
            : PhoneText.Of("LrFailed", ("code", line.Code?.ToString() ?? line.Reason ?? "—")));
    }
}
