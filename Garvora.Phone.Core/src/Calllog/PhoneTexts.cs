using System.Globalization;

namespace Garvora.Phone.Calllog;

/// <summary>
/// Texts for the domain's wording, read by key through the app's string table (null: no text in
/// that language, then the English fallback is used), with the UI language for formatting.
/// </summary>
public sealed class PhoneTexts(Func<string, string?> lookup, string language)
{
    /// <summary>The UI language code, e.g. "ru" or "en-US".</summary>
    public string Language { get; } = language;

    /// <summary>The text of a key; null when the table has none.</summary>
    public string? Get(string key) => lookup(key);

    /// <summary>The text of a key, else the English fallback; "{name}" placeholders are filled.</summary>
    public string Text(string key, string fallback, params (string Name, object? Value)[] args)
    {
        var text = lookup(key) ?? fallback;
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.CurrentCulture), StringComparison.Ordinal);
        return text;
    }

    /// <summary>A call length: "0:42", "12:05", "1:02:07".</summary>
    public string Duration(int sec)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, sec));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>"Incoming call", "Outgoing call" or "Internal call".</summary>
    public string DirectionTitle(string direction) => direction switch
    {
        "outbound" => Text("LogDirOutbound", "Outgoing call"),
        "internal" => Text("LogDirInternal", "Internal call"),
        _ => Text("LogDirInbound", "Incoming call"),
    };

    /// <summary>A transcript speaker: "agent"/"me" is the user, anything else the caller.</summary>
    public string Speaker(string speaker) => speaker is "agent" or "me" or "staff"
        ? Text("LaSpeakerMe", "Me") : Text("LaSpeakerGuest", "Caller");

    /// <summary>The label of a special outcome code (voicemail, queue timeout, ...); unknown codes read as they are.</summary>
    public string SpecialLabel(string code) => Text("LogSpecial" + Pascal(code), code);

    /// <summary>An arrow for the call's direction: ↙ in, ↗ out, ↔ internal.</summary>
    public static string DirectionArrow(string? direction) => direction switch
    {
        "outbound" => "↗",
        "internal" => "↔",
        _ => "↙",
    };

    /// <summary>"queue_timeout" → "QueueTimeout".</summary>
    internal static string Pascal(string code) =>
        string.Concat(code.Split('_', '-', '.', ' ').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}

/// <summary>Words of the PBX call trace: parties, who hung up, steps.</summary>
public sealed class PbxWords(PhoneTexts texts)
{
    public PhoneTexts Texts { get; } = texts;

    /// <summary>"ext. 101".</summary>
    public string Extension(string ext) => Texts.Text("LogExt", "ext. {ext}", ("ext", ext));

    /// <summary>Who hung up, or null for an unknown code.</summary>
    public string? HangupBy(string code) => code switch
    {
        "caller" => Texts.Text("LogHangupCaller", "the caller"),
        "callee" => Texts.Text("LogHangupCallee", "the called party"),
        "system" => Texts.Text("LogHangupSystem", "the PBX"),
        _ => null,
    };
}
