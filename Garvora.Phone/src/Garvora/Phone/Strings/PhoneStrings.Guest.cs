/*
 * Supplies the guest code page's message for when no code is available.
 */
namespace Garvora.Phone.Strings;

/// <summary>The guest QR code page.</summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// Calls T again on every read, since this is an expression-bodied property.
    /// </summary>
    public static string CtrIcGuestNoCode => T("No code right now. Press New code to get one.", "Кода сейчас нет. Нажмите «Новый код», чтобы получить его.");
}
