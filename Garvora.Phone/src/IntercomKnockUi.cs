using Garvora.Core.Support;
using Garvora.Phone.Intercom;
using Garvora.Voip.Intercom;

namespace Garvora.Phone.Ui;

/// <summary>
/// Поднять шедуллер запросов посетителя (<see cref="IntercomKnockHub"/>) для окна: пришедший запрос
/// показывается уведомлением, закрытый — снимается.
/// </summary>
internal static class IntercomKnockUi
{
    public static IntercomKnockHub? Start(PhoneHost host)
    {
        IntercomHub? icom = host.Intercom;
        // Without an intercom there is no hub, and callers get null.
        if (icom == null) return null;
        var hub = new IntercomKnockHub(host.Api, icom, host.IntercomTokenAsync,
            log: m => host.Log.Info("icom", m), isBusy: () => Busy(host));
        // Handlers are attached before Start, so the first request raised after Start reaches the
        // notice.
        hub.Rang += card => IntercomKnockNotice.Show(host, card);
        hub.Settled += IntercomKnockNotice.Remove;
        hub.Start();
        // Вход домофона читаем заранее, не дожидаясь открытия вкладки.
        _ = Prime(host, icom);
        return hub;
    }

    private static async Task Prime(PhoneHost host, IntercomHub icom)
    {
        try { await icom.RefreshEntryAsync(); }
        catch (Exception e) when (e is not OutOfMemoryException) { host.Log.Info("icom", "запросы посетителей: вход не прочитан — " + e.GetType().Name); }
    }

    /// <summary>Занят: идёт сеанс домофона в роли клиента или активный звонок.</summary>
    public static bool Busy(PhoneHost host)
    {
        try
        {
            // An InvalidOperationException while reading calls counts as not busy rather than
            // reaching the caller.
            return host.Intercom?.Session is { Role: IcomRole.Client } || host.Engine?.Calls.Any(c => c.IsActive) == true;
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Принять. Одна точка — карточка и уведомление зовут её одинаково; принятый запрос
    /// открывает страницу домофона.</summary>
    public static async Task AcceptAsync(PhoneShell shell)
    {
        IntercomKnockHub? hub = shell.Host.Knocks;
        if (hub == null) return;
        // Null means nothing was accepted, and the intercom page opens only for an accepted
        // request.
        if (await hub.AcceptAsync() == null) return;
        IntercomStaffPage.Open(shell, null, false);
    }
}
