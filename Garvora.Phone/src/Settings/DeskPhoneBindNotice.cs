using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Garvora.Phone.DeskPhones;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Platform;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// Показ доставленного дезк-фона и действия с ним.
///
/// <para>Появление, замена и пропажа мониторов не косается разговоров, поэтому жест берётся
/// прямо здесь: подключение стоит новая строка, «Отвязать» снимает её и знает, что на
/// устройстве ещё есть другие мониторы.</para>
///
/// <para>Каждая кнопка — аргумент запуска; после нажатия ещё срабатывает обычная активация,
/// поэтому без метки <c>alert</c> она откроет экран «Мои дезк-фоны». И под каждой кнопкой —
/// действие: кнопка без действия в уведомлении — ошибка сборки.</para>
/// </summary>
public sealed class DeskPhoneBindNotice
{
    public const string Group = "deskphone";

    /// <summary>
    /// This caps the detach request at 20 seconds. A timeout surfaces as cancellation and is
    /// reported as Failed.
    /// </summary>
    static readonly TimeSpan Budget = TimeSpan.FromSeconds(20);

    readonly PhoneHost _host;
    readonly ICoreLog _log;
    readonly WindowsToastPresenter? _presenter;
    string? _lastTag;
    int _seq;

    public DeskPhoneBindNotice(PhoneHost host, ICoreLog log)
    {
        _host = host;
        _log = log;
        // If the presenter cannot be built, it stays null and ShowOutcome silently shows nothing;
        // out-of-memory still propagates.
        try
        {
            _presenter = new WindowsToastPresenter("Garvora.Phone", PhoneWindow.AppTitle,
                exePath: null, package: WindowsAppPaths.Package(), log);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Warn("deskphones", "toast недоступен", ex);
        }
    }

    public static DeskPhoneBindPush? Parse(IEnumerable<string>? args) => DeskPhoneBindPush.FromArgs(args);

    public async Task DetachAsync(DeskPhoneBindPush p)
    {
        DeskPhoneNoticeOutcome outcome;
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(Budget);
            outcome = await DeskPhoneNoticeDetach.RunAsync(_host.Api, p, cts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.IO.IOException)
        {
            outcome = new DeskPhoneNoticeOutcome(DeskPhoneNoticeResult.Failed, null);
        }
        _log.Info("deskphones", $"«Отвязать» из уведомления {p.PhoneId}: {outcome.Result}");
        var text = outcome.Result switch
        {
            DeskPhoneNoticeResult.Detached => PhoneStrings.DphDetached(outcome.Label ?? p.PhoneId),
            DeskPhoneNoticeResult.NotMine => PhoneStrings.DphNotMine,
            _ => PhoneStrings.DphNoticeDetachFailed,
        };
        ShowOutcome(p, text);
    }

    /// <summary>
    /// Итог отвязки вместо снятого уведомления: иначе «Дезк-фон отвязан» останется висеть.
    /// Сотрудник уже видел запрос напрямую, дублировать его как новое уведомление здесь не
    /// о чем — обычный итог, погасший сам, как повторное назначение.
    /// </summary>
    void ShowOutcome(DeskPhoneBindPush p, string text)
    {
        if (_presenter is null || _presenter.Disabled) return;
        // These keys are launch arguments that come back when the notification is clicked.
        var data = new Dictionary<string, string> { ["type"] = DeskPhoneBindPush.Type, ["alert"] = "pbx.phone" };
        if (p.OwnerId is not null) data["ownerId"] = p.OwnerId;
        if (p.LocationId is not null) data["loc"] = p.LocationId;
        if (p.PhoneId is not null) data["phoneId"] = p.PhoneId;
        try
        {
            // The previous outcome is removed first, so at most one outcome notification from this
            // instance is visible.
            if (_lastTag is not null) _presenter.Remove(_lastTag, Group);
            // The counter keeps tags unique even when the message or phone id repeats: two
            // detaches of phone P give "deskphone:P:1" and "deskphone:P:2".
            var tag = NotificationTag.For($"deskphone:{p.MessageId ?? p.PhoneId}:{++_seq}");
            var xml = ToastXml.Build("phone", new AppNotification
            {
                Data = data, Title = PhoneStrings.DphTitle, Body = text, Silent = true,
            });
            _presenter.Show(xml, tag, Group, expiresUtc: DateTimeOffset.UtcNow.AddHours(12));
            // The tag is recorded only after Show succeeded, so a failed show never gets removed
            // later.
            _lastTag = tag;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warn("deskphones", "итог отвязки не показан", ex);
        }
    }

    /// <summary>Нажатие на строку — экран оборудования под той же учёткой.</summary>
    public static void Open(PhoneShell shell, DeskPhoneBindPush p)
    {
        // The stack is emptied so the desk-phone page opens directly above the root and not on top
        // of whatever was open.
        shell.Pages.PopAll();
        shell.Pages.Push(new MyDeskPhonesPage(shell, p.OwnerId, p.LocationId, p.PhoneId));
    }

    /// <summary>«В админке» — страница дезк-фона в браузере; без адреса бренда ссылки нет.</summary>
    public static void OpenAdmin(PhoneHost host, DeskPhoneBindPush p)
    {
        var url = p.AdminUrl(host.Auth.Sessions.Brand.AdminWebBase, Garvora.UI.Localization.GarvoraLanguage.Current);
        // A null URL means no admin address, and nothing is opened.
        if (url is not null) PbxHub.OpenExternal(url);
    }
}
