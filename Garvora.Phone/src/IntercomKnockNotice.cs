using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using PhoneStrings = Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>
/// Системное уведомление о запросе посетителя: показ, когда окно не на виду, снятие закрытого
/// запроса и разбор нажатия «Принять».
/// </summary>
internal static class IntercomKnockNotice
{
    public const string Type = "icom.knock";
    public const string AcceptAction = "accept";
    private const string Group = "icom-knock";
    private static WindowsToastPresenter? _presenter;
    private static bool _tried;

    /// <summary>Окно, по которому судят, видит ли пользователь запрос сам.</summary>
    private static Window? _window;

    public static void Bind(Window window) => _window = window;

    /// <summary>Разобрать аргументы запуска от нажатия на уведомление.</summary>
    public static (string Knock, string Action)? Parse(string[] args)
    {
        NotificationActivation? a = NotificationLaunch.FromArgs(args, "phone");
        // Only activations of this type with a non-empty request id are returned.
        return a?.Type == Type && a.Data.TryGetValue("knock", out string? k) && k.Length > 0
            ? (k, a.Action) : null;
    }

    public static AppNotification Of(IntercomKnockCard card) => new()
    {
        Data = new Dictionary<string, string> { ["type"] = Type, ["knock"] = card.Id },
        Title = PhoneStrings.CtrIsKnockTitle,
        Body = PhoneStrings.CtrIsKnockPushBody(card.Label),
        // Запрос посетителя срочный, как входящий звонок.
        High = true,
        Buttons = new NotificationButton[] { new(AcceptAction, PhoneStrings.CtrIsKnockAccept) },
    };

    public static void Show(PhoneHost host, IntercomKnockCard card)
    {
        Window? w = _window;
        // With no bound window there is no way to tell if the strip is seen, so the notice is
        // always posted.
        if (w == null) { Post(host, card); return; }
        // Window state is read on the window's dispatcher because Show may be called from another
        // thread.
        w.Dispatcher.BeginInvoke(() =>
        {
            // Окно на виду — полоска в нём уже показывает запрос.
            if (w.IsVisible && w.IsActive && w.WindowState != WindowState.Minimized) return;
            Post(host, card);
        });
    }

    private static void Post(PhoneHost host, IntercomKnockCard card)
    {
        try
        {
            // The flag is set before construction, so a constructor that throws still counts as
            // the single attempt.
            if (!_tried)
            {
                // Презентер создаётся один раз; не вышло — больше не пытаемся.
                _tried = true;
                _presenter = new WindowsToastPresenter("Garvora.Phone",
                    PhoneWindow.AppTitle, null, WindowsAppPaths.Package(), host.Log);
            }
            // If the presenter was never created or is disabled, the notice is skipped silently.
            if (_presenter is not { Disabled: false }) return;
            // The tag comes from the request id, so Remove can find this notice. It expires after
            // 60 seconds.
            _presenter.Show(ToastXml.Build("phone", Of(card)), Tag(card.Id),
                Group, DateTimeOffset.UtcNow.AddSeconds(60));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            host.Log.Warn("icom", "уведомление запроса посетителя не показано", e);
        }
    }

    /// <summary>Запрос закрыт — убрать его уведомление.</summary>
    public static void Remove(string knockId)
    {
        // If no presenter exists, there is nothing to remove; failures here are ignored.
        try { _presenter?.Remove(Tag(knockId), Group); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>Тег уведомления по номеру запроса.</summary>
    private static string Tag(string knockId) => NotificationTag.For("knock:" + knockId);

    public static void OnActivation(PhoneShell? shell, string knockId, string action)
    {
        IntercomKnockHub? hub = shell?.Host.Knocks;
        if (hub == null) return;
        // Сначала сверить карточку: принимаем, только если это всё ещё тот же запрос.
        hub.Resync();
        // Accept only when the action is accept, the card is still arriving and its id matches the
        // notification's. Any other activation just resyncs.
        if (action == AcceptAction && hub.Card is { State: IntercomKnockState.Arriving } c && c.Id == knockId)
            _ = IntercomKnockUi.AcceptAsync(shell!);
    }
}
