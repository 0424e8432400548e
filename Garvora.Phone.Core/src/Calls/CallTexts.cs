namespace Garvora.Phone.Calls;

/// <summary>A text of the phone's string table by key, with named values for its placeholders.</summary>
public sealed record PhoneText(string Key, IReadOnlyList<KeyValuePair<string, string>> Args)
{
    public static PhoneText Of(string key, params (string Name, string Value)[] args) =>
        new(key, [.. args.Select(a => new KeyValuePair<string, string>(a.Name, a.Value))]);
}

/// <summary>How a PBX line (label and number) is written on a call.</summary>
public static class CallLine
{
    /// <summary>"Label · number", or whichever of the two is known; null when neither.</summary>
    public static string? Full(string? line, string? number) =>
        (string.IsNullOrWhiteSpace(line), string.IsNullOrWhiteSpace(number)) switch
        {
            (false, false) when line!.Trim() != number!.Trim() => $"{line.Trim()} · {number.Trim()}",
            (false, _) => line!.Trim(),
            (true, false) => number!.Trim(),
            _ => null,
        };

    /// <summary>The label alone, else the number: the short form for a notification.</summary>
    public static string? Short(string? line, string? number) =>
        !string.IsNullOrWhiteSpace(line) ? line.Trim() : string.IsNullOrWhiteSpace(number) ? null : number.Trim();
}

/// <summary>Which way a number goes out.</summary>
public static class CallVia
{
    /// <summary>The shortest outside number; anything shorter (without a leading +) is an extension or a service code.</summary>
    public const int ExternalDigits = 7;

    /// <summary>An outside number rather than a colleague's extension or a feature code (*43, *5).</summary>
    public static bool IsExternal(string? number)
    {
        if (string.IsNullOrWhiteSpace(number) || number.Contains('*') || number.Contains('#') || PhoneEngine.IsPeer(number)) return false;
        var digits = number.Count(char.IsAsciiDigit);
        return number.TrimStart().StartsWith('+') ? digits >= 3 : digits >= ExternalDigits;
    }
}
