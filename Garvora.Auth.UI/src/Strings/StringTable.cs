using System.Collections.Generic;
using Garvora.UI.Localization;

namespace Garvora.Auth.UI.Strings;

/// <summary>
/// Texts by language code and key. The app's language (<see cref="GarvoraLanguage.Culture"/>)
/// is read on every call; a language or key without its own text reads the English one.
/// </summary>
public sealed class StringTable(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> texts)
{
    /// <summary>Whether <paramref name="lang"/>'s own table defines <paramref name="key"/>, not
    /// through the English fallback.</summary>
    public bool HasOwn(string key, string lang) =>
        texts.TryGetValue(lang, out var table) && table.ContainsKey(key);

    /// <summary>The key's text in the app's language, else in English.</summary>
    public string Get(string key) => Lookup(key).Text;

    /// <summary>The text with each <c>{name}</c> replaced by its value.</summary>
    public string Format(string key, params (string Name, object? Value)[] values)
    {
        var text = Get(key);
        foreach (var (name, value) in values)
            text = text.Replace("{" + name + "}", Convert.ToString(value, GarvoraLanguage.Culture));
        return text;
    }

    /// <summary>
    /// A count's text: the forms are split by '|' in the plural order of the language the text
    /// came from (English: one|other; Russian: one|few|many), and <c>{n}</c> takes the count.
    /// </summary>
    public string Plural(string key, long n)
    {
        var (text, lang) = Lookup(key);
        var forms = text.Split('|');
        var form = forms[Math.Min(PluralIndex(lang, n), forms.Length - 1)];
        return form.Replace("{n}", n.ToString(GarvoraLanguage.Culture));
    }

    private (string Text, string Lang) Lookup(string key)
    {
        var lang = GarvoraLanguage.Culture.TwoLetterISOLanguageName;
        return texts.TryGetValue(lang, out var own) && own.TryGetValue(key, out var text)
            ? (text, lang)
            : (texts["en"][key], "en");
    }

    /// <summary>The CLDR plural category's place in a text's forms.</summary>
    private static int PluralIndex(string lang, long n)
    {
        n = Math.Abs(n);
        return lang switch
        {
            "ru" => n % 10 == 1 && n % 100 != 11 ? 0
                : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? 1
                : 2,
            _ => n == 1 ? 0 : 1,
        };
    }
}
