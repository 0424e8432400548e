using Garvora.Voip;

namespace Garvora.Phone.Api;

/// <summary>The PBX voicemail box as its message-waiting notices report it.</summary>
public static class PaVoicemail
{
    /// <summary>New messages; null until the PBX has reported a mailbox.</summary>
    public static int? NewCount(SipUaEvent.Mwi? mwi) => mwi is null ? null : Math.Max(0, mwi.New);

    /// <summary>Listening dials the voicemail service, so it waits until no call is going on.</summary>
    public static bool CanListen(bool inCall) => !inCall;
}
