using Garvora.Phone.Api;

namespace Garvora.Phone.Settings;

/// <summary>The signed-in person's translation languages, kept in <see cref="PhonePrefs"/>.</summary>
public sealed class PrefsTranslateMemory(PhonePrefs prefs, Func<string?> sub)
{
    /// <summary>Recently used languages, newest first; none without a person.</summary>
    public IReadOnlyList<string> Recent => sub() is { } s ? prefs.TranslateRecent(s) : [];

    /// <summary>Puts a language at the top of the recent ones.</summary>
    public void Remember(string lang)
    {
        if (sub() is { } s) prefs.RememberTranslate(s, lang);
    }
}

/// <summary>"My translation language" and the phone's own memory of languages.</summary>
public static class TranslateLangSettings
{
    /// <summary>A language the server accepted becomes a recent one; "follow the place" leaves the memory as it is.</summary>
    public static void Remember(PrefsTranslateMemory memory, MyTranslateLang saved)
    {
        if (saved.Lang is { } lang) memory.Remember(lang);
    }
}
