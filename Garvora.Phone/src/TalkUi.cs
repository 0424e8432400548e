/*
 * Shared helpers for talk screens: language codes become labels in the current UI language, error
 * keys and microphone states become display strings, and sessions are started. Start asks the hub
 * for a session with an extension or a group. On success it opens the talk screen; otherwise it
 * passes the localized error to the caller's callback or, when none is given, to a toast.
 */
using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Phone.Ui;

/// <summary>UI helpers for talk: language labels, error and mic texts, and starting a session</summary>
internal static class TalkUi
{
    public static string UiTag => GarvoraLanguage.Current;

    /// <summary>
    /// An unknown code falls back to the code itself, or to empty when it is null.
    /// </summary>
    public static string LangName(string code)
        => CallTranslateLanguages.ByCode(code) is { } l
            ? CallTranslateLogic.Label(l, UiTag) : code ?? "";

    public static string Error(string key)
        => PhoneStrings.Table.Get(key);

    public static string MicText(TalkView v) => v.Mic switch
    {
        TalkMicState.BlockedOtherTransmits =>
            PhoneStrings.CtrTkFloorBusy(v.FloorName ?? ""),
        TalkMicState.WaitingForYou =>
            PhoneStrings.CtrTkMicPeer(v.FloorName ?? ""),
        TalkMicState.BufferFull => PhoneStrings.CtrTkMicListening,
        TalkMicState.LateResponse => PhoneStrings.CtrIcMicPlayback,
        TalkMicState.Listening => PhoneStrings.CtrIcListening,
        _ => v.FloorName is { } n ? PhoneStrings.CtrTkFloorBusy(n) : PhoneStrings.CtrIcTalkHint,
    };

    public static async Task Start(PhoneShell shell, string? extension, string? group,
        Action<string>? error = null)
    {
        var hub = shell.Host.Talk;
        // Without a hub nothing happens and no error is reported.
        if (hub == null) return;
        var r = await hub.StartAsync(extension, group);
        if (r.Session is { } session)
        {
            TalkScreenPage.Open(shell, session);
            return;
        }
        if (r.ErrorKey is { } key)
            (error ?? (t => GarvoraToasts.Show(shell, t)))(Error(key));
    }
}
