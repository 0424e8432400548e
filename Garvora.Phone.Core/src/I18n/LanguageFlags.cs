using System.Globalization;

namespace Garvora.Phone.I18n;

/// <summary>Which flag picture stands for a language.</summary>
public static class LanguageFlags
{
    /// <summary>
    /// The flag file of the language's country: the tag's own region ("pt-BR" gives "br.png"),
    /// else the country the language is mainly written in ("ru" gives "ru.png"). Null where no
    /// country stands for the language (Esperanto) or the tag is not a known culture.
    /// </summary>
    public static string? ImageFile(string languageTag)
    {
        try
        {
            var region = new RegionInfo(CultureInfo.CreateSpecificCulture(languageTag).Name);
            return region.TwoLetterISORegionName is { Length: 2 } code && char.IsLetter(code[0])
                ? code.ToLowerInvariant() + ".png"
                : null;
        }
        catch (Exception e) when (e is ArgumentException or CultureNotFoundException)
        {
            return null;
        }
    }
}
