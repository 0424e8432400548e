using System.Globalization;
using Garvora.Phone.Api;

namespace Garvora.Phone.Calllog;

/// <summary>A row of the caller dossier: its test id, the text, two smaller lines, and the call it opens.</summary>
public sealed record DossierRow(string Id, string Text, string? Second = null, string? Third = null, string? CallId = null);

/// <summary>A money line of the dossier: its kind (<c>incMoneyDebt</c>, <c>incMoneyOverdue</c>, <c>incMoneyOther</c>), the sum, its currency, and whether it needs attention.</summary>
public sealed record MoneyRow(string Key, decimal Amount, string? Currency, bool Accent);

/// <summary>Where a caller's number is from, in one line, and its country.</summary>
public sealed record CallerOrigin(string Text, string Iso);

/// <summary>More about a caller: the country of the number, money lines.</summary>
public static class CallerExtras
{
    // ITU calling codes → the main country (ISO 3166 alpha-2).
    private const string Codes =
        "1:US 7:RU 20:EG 27:ZA 30:GR 31:NL 32:BE 33:FR 34:ES 36:HU 39:IT 40:RO 41:CH 43:AT 44:GB 45:DK 46:SE 47:NO 48:PL 49:DE " +
        "51:PE 52:MX 53:CU 54:AR 55:BR 56:CL 57:CO 58:VE 60:MY 61:AU 62:ID 63:PH 64:NZ 65:SG 66:TH 81:JP 82:KR 84:VN 86:CN " +
        "90:TR 91:IN 92:PK 93:AF 94:LK 95:MM 98:IR 211:SS 212:MA 213:DZ 216:TN 218:LY 220:GM 221:SN 222:MR 223:ML 224:GN " +
        "225:CI 226:BF 227:NE 228:TG 229:BJ 230:MU 231:LR 232:SL 233:GH 234:NG 235:TD 236:CF 237:CM 238:CV 239:ST 240:GQ " +
        "241:GA 242:CG 243:CD 244:AO 245:GW 248:SC 249:SD 250:RW 251:ET 252:SO 253:DJ 254:KE 255:TZ 256:UG 257:BI 258:MZ " +
        "260:ZM 261:MG 262:RE 263:ZW 264:NA 265:MW 266:LS 267:BW 268:SZ 269:KM 290:SH 291:ER 297:AW 298:FO 299:GL 350:GI " +
        "351:PT 352:LU 353:IE 354:IS 355:AL 356:MT 357:CY 358:FI 359:BG 370:LT 371:LV 372:EE 373:MD 374:AM 375:BY 376:AD " +
        "377:MC 378:SM 380:UA 381:RS 382:ME 383:XK 385:HR 386:SI 387:BA 389:MK 420:CZ 421:SK 423:LI 500:FK 501:BZ 502:GT " +
        "503:SV 504:HN 505:NI 506:CR 507:PA 508:PM 509:HT 590:GP 591:BO 592:GY 593:EC 594:GF 595:PY 596:MQ 597:SR 598:UY " +
        "599:CW 670:TL 672:NF 673:BN 674:NR 675:PG 676:TO 677:SB 678:VU 679:FJ 680:PW 681:WF 682:CK 683:NU 685:WS 686:KI " +
        "687:NC 688:TV 689:PF 690:TK 691:FM 692:MH 850:KP 852:HK 853:MO 855:KH 856:LA 880:BD 886:TW 960:MV 961:LB 962:JO " +
        "963:SY 964:IQ 965:KW 966:SA 967:YE 968:OM 970:PS 971:AE 972:IL 973:BH 974:QA 975:BT 976:MN 977:NP 992:TJ 993:TM " +
        "994:AZ 995:GE 996:KG 998:UZ";

    private static readonly Dictionary<string, string> ByCode =
        Codes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).ToDictionary(p => p[0], p => p[1]);

    /// <summary>The country (ISO alpha-2) of an international number ("+49…", "0049…"); null for a local or short one.</summary>
    public static string? CountryOf(string? number)
    {
        if (number is null) return null;
        var t = number.Trim();
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        if (!t.StartsWith('+'))
        {
            if (!digits.StartsWith("00", StringComparison.Ordinal)) return null;
            digits = digits[2..];
        }
        if (digits.Length < 8) return null;
        for (var n = 3; n >= 1; n--)
            if (ByCode.TryGetValue(digits[..n], out var iso)) return iso;
        return null;
    }

    /// <summary>
    /// "Germany" for a caller from another country than the line's (or from abroad when the line's
    /// country is unknown); null for a local number, or for a known caller whose name came from a source.
    /// </summary>
    public static CallerOrigin? NumberOrigin(string number, string? lineNumber, string? source, bool registered, PhoneTexts t,
        Func<string, string?> countryName)
    {
        if (registered && source is not null) return null;
        if (CountryOf(number) is not { } iso || iso == CountryOf(lineNumber)) return null;
        var name = countryName(iso) ?? iso;
        return new CallerOrigin(t.Text("IncOriginCountry", "From {country}", ("country", name)), iso);
    }

    /// <summary>
    /// The country's name in <paramref name="language"/> (as the system's ICU data spells it in a culture's
    /// display name, "немецкий (Германия)" → "Германия"); English when the language is unknown; null for an unknown code.
    /// </summary>
    public static string? CountryName(string iso, string? language)
    {
        RegionInfo region;
        try { region = new RegionInfo(iso); }
        catch (ArgumentException) { return null; }
        if (language is null || language.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return region.EnglishName;
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(language);
            var shown = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .FirstOrDefault(c => c.Name.EndsWith("-" + region.TwoLetterISORegionName, StringComparison.OrdinalIgnoreCase))?.DisplayName;
            var open = shown?.LastIndexOf('(') ?? -1;
            return open >= 0 && shown!.EndsWith(')') ? shown[(open + 1)..^1].Split(", ")[^1] : region.EnglishName;
        }
        catch (CultureNotFoundException) { return region.EnglishName; }
        finally { CultureInfo.CurrentUICulture = ui; }
    }

    /// <summary>"Debt: 1 250,00 EUR".</summary>
    public static string MoneyText(MoneyRow row, PhoneTexts? texts, CultureInfo culture)
    {
        var sum = row.Amount.ToString("N2", culture) + (row.Currency is { Length: > 0 } c ? " " + c : "");
        var label = row.Key switch
        {
            "incMoneyOverdue" => texts?.Text("IncMoneyOverdue", "Overdue") ?? "Overdue",
            "incMoneyOther" => texts?.Text("IncMoneyOther", "Other") ?? "Other",
            _ => texts?.Text("IncMoneyDebt", "Debt") ?? "Debt",
        };
        return label + ": " + sum;
    }
}
