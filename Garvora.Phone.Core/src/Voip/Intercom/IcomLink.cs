namespace Garvora.Voip.Intercom;

/// <summary>Rules of the intercom wire protocol the phone and the stand speak.</summary>
public static class IcomLink
{
    /// <summary>
    /// A language the wire can carry: a two-letter lowercase ISO 639-1 code ("en", "ru"). Regional
    /// or script variants ("pt-BR", "zh-Hant") and three-letter codes are not carried.
    /// </summary>
    public static bool IsWireLang(string? code) => code is { Length: 2 } c && c.All(ch => ch is >= 'a' and <= 'z');
}
