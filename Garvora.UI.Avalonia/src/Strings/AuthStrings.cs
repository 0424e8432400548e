/*
 * Each property picks its wording again on every read from GarvoraLanguage.Culture, so a change of
 * language shows on the next read without reloading anything.
 */
using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>Words of the sign-in screens: Russian for a Russian app language, English otherwise.</summary>
public static class AuthStrings
{
    public static string TotpWrongCode => Pick("Wrong code. Check the authenticator app and try again.",
        "Неверный код. Проверьте приложение-аутентификатор и повторите.");

    public static string PasswordRule => Pick("The password is too weak: use at least 8 characters with letters and digits.",
        "Пароль слишком простой: нужно не меньше 8 символов, буквы и цифры.");

    public static string PasswordMismatch => Pick("The passwords don't match.", "Пароли не совпадают.");

    public static string Offline => Pick("No connection. Check the internet and try again.",
        "Нет связи. Проверьте интернет и повторите.");

    public static string CodeSent => Pick("We sent a code to your e-mail.", "Мы отправили код на вашу почту.");

    /// <summary>
    /// Only the neutral language is compared, so ru-RU and plain ru both get Russian, while the
    /// invariant culture, whose two-letter name is iv, gets English.
    /// </summary>
    private static string Pick(string en, string ru) =>
        GarvoraLanguage.Culture.TwoLetterISOLanguageName == "ru" ? ru : en;
}
