/*
 * Holds the texts for the sign-in screen and for the intercom staff page's code prompt and errors.
 * Each one picks English or Russian through T when it is read.
 */
namespace Garvora.Phone.Strings;

/// <summary>Hubs: the sign-in screen and the intercom staff page.</summary>
public static partial class PhoneStrings
{
    public static string SignInEmail => T("E-mail", "Эл. почта");
    /// <summary>
    /// This is the only formatter here. Called directly, it interpolates provider. Read through
    /// Table.Get, it returns "Sign in with {provider}", and Table.Format fills it from a
    /// ("provider", value) pair.
    /// </summary>
    public static string SignInWith(string provider) => T($"Sign in with {provider}", $"Войти через {provider}");
    public static string SignInRefused => T("Wrong e-mail or password.", "Неверная почта или пароль.");
    public static string SignInNoBrowser => T("Couldn't open the browser. Try again.", "Не удалось открыть браузер. Повторите.");
    public static string SessionEnded => T("You were signed out: your session was ended. Sign in again.", "Вы вышли: сеанс завершён. Войдите снова.");
    public static string IcStaffCodeHint => T("Enter the code shown on the stand", "Введите код, который показывает стойка");
    public static string IcStaffCodeWrong => T("No stand shows this code. Check it and try again.", "Ни одна стойка не показывает этот код. Проверьте и повторите.");
    public static string CtrIcNoSession => T("No stand is connected to this phone.", "К этому телефону не подключена стойка.");
}
