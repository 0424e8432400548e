using System.Globalization;

namespace Garvora.Phone.Emergency;

/// <summary>
/// Экстренные номера: с компьютера их не набирают. Общие 112 и 911 — везде, остальные — по стране
/// (ISO-код региона).
/// </summary>
public static class EmergencyNumbers
{
    private static readonly string[] Everywhere = ["112", "911"];

    private static readonly Dictionary<string, string[]> ByCountry = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RU"] = ["101", "102", "103", "104"],
        ["BY"] = ["101", "102", "103", "104"],
        ["KZ"] = ["101", "102", "103", "104"],
        ["UA"] = ["101", "102", "103", "104"],
        ["GB"] = ["999"],
        ["IE"] = ["999"],
        ["DE"] = ["110"],
        ["AT"] = ["122", "133", "144"],
        ["FR"] = ["15", "17", "18"],
        ["AU"] = ["000"],
        ["NZ"] = ["111"],
        ["JP"] = ["110", "119"],
        ["CN"] = ["110", "119", "120"],
        ["IN"] = ["100", "101", "102", "108"],
    };

    /// <summary>Регион системы из текущей культуры (<c>LANG</c>); не определён — пустая строка.</summary>
    public static string SystemRegion()
    {
        try { return new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName; }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>Страны, чьи номера считаются экстренными: регион системы, если он известен.</summary>
    public static IReadOnlyList<string> Countries(string region) =>
        ByCountry.ContainsKey(region) ? [region.ToUpperInvariant()] : [];

    /// <summary>Номер без оформления: только цифры, <c>+</c>, <c>*</c> и <c>#</c>.</summary>
    public static string Normalize(string number) =>
        new(number.Where(c => char.IsAsciiDigit(c) || c is '+' or '*' or '#').ToArray());

    /// <summary>Экстренный ли номер (часть до <c>@</c>) для этих стран; номер с <c>+</c> — не короткий и не экстренный.</summary>
    public static bool IsEmergency(string number, IReadOnlyList<string> countries)
    {
        var n = Normalize(number.Split('@')[0]);
        return Everywhere.Contains(n) || countries.Any(c => ByCountry.TryGetValue(c, out var list) && list.Contains(n));
    }
}
