/*
 * Gives the shell's texts for when the Garvora cloud can't be reached: a banner saying whether
 * calls still go through the PBX, and chips that show an end time. Each property picks English or
 * Russian through T on every read.
 */
namespace Garvora.Phone.Strings;

/// <summary>The shell's autonomy banner and chips (the phone without the cloud).</summary>
public static partial class PhoneStrings
{
    public static string PaCloudDownPhoneWorks => T("No connection to the Garvora cloud. Calls still go through your PBX.", "Нет связи с облаком Garvora. Звонки по-прежнему идут через вашу АТС.");
    public static string PaCheckingAudio => T("No connection to the Garvora cloud. Calls go through your PBX; the audio path is being checked.", "Нет связи с облаком Garvora. Звонки идут через АТС; путь звука проверяется.");
    public static string PaCloudDownNoLine => T("No connection to the Garvora cloud or your PBX: calls can't be made now.", "Нет связи ни с облаком Garvora, ни с АТС: звонить сейчас нельзя.");
    /// <summary>
    /// {time} is a literal placeholder, not interpolation. The property returns it unchanged, and
    /// Table.Format with a ("time", value) pair replaces it.
    /// </summary>
    public static string PaChipGrant => T("The PBX works on its own until {time}", "АТС работает сама до {time}");
    public static string PaChipTurn => T("Relay access until {time}", "Доступ к ретранслятору до {time}");
    public static string PaChipTurnExpired => T("Relay access has expired", "Доступ к ретранслятору истёк");
}
