using Avalonia.Input;
using Garvora.Phone.Api;
using Garvora.Phone.Home;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Linq;
using System.Threading.Tasks;

namespace Garvora.Phone.Ui;

/// <summary>
/// «Моё расписание»: показ пункта меню, открытие экрана, сохранение графика и подтверждение выхода.
/// </summary>
internal static class MyPlanFlow
{
    /// <summary>В меню только когда связи видны и читаемы.</summary>
    public static bool Show(PhoneMyConnections? c)
        => c != null && HomeRules.ShowConnections(c) && !c.Unreadable;

    public static Task OpenAsync(PhoneShell shell)
    {
        var data = HomeData.For(shell);
        var c = data.Connections;
        // No connections loaded: opening does nothing.
        if (c == null) return Task.CompletedTask;
        var pages = shell.Pages.Pages;
        var at = pages.ToList().FindIndex(static p => p is MyPlanPage);
        if (at >= 0)
        {
            // Уже открыт: единственный экземпляр, без дублей. Стек режется ровно до него.
            if (at < pages.Count - 1) shell.Pages.Pop(pages[at + 1]);
            return Task.CompletedTask;
        }
        // The connection id is null when there is no account.
        shell.Pages.Push(new MyPlanPage(shell, c, shell.Host.Connector.Account?.ConnectionId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Сохранение графика.
    /// Видимые исходы: успех, оффлайн, конфликт (обновить вариант), прямой исполнитель не поддержан,
    /// самоуправление отключено.
    /// </summary>
    public static async Task SaveAsync(PhoneShell shell, MyPlanPage page)
    {
        // Skips when nothing changed or a save is already in flight, so repeated taps send one
        // request.
        if (!page.Dirty || page.Saving) return;
        var data = HomeData.For(shell);
        page.Saving = true;
        var r = await data.SavePlanAsync(page.Request);
        page.Saving = false;
        switch (r)
        {
            case SendOutcome.Done:
                GarvoraToasts.Show(shell, PhoneStrings.PlanSaved, null, null);
                page.Leave();
                break;
            case SendOutcome.RetryLater:
                // Оффлайн: сообщаем и уходим с экрана.
                GarvoraToasts.Show(shell, PhoneStrings.PlanOffline, null, null);
                page.Leave();
                break;
            // Coded rejections must stay above the general Rejected case, which would otherwise
            // catch them first.
            case SendOutcome.Rejected { Code: "rev_conflict" }:
                // Свежий вариант на сервере — форма сбрасывается на него.
                if (data.Connections is { } fresh) page.Reset(fresh, PhoneStrings.PlanConflict);
                break;
            case SendOutcome.Rejected { Code: "executor_feature_required" }:
                page.DirectUnsupported();
                break;
            case SendOutcome.Rejected { Code: "self_service_disabled" }:
                // Самоуправление закрыто пока форма была открыта — сброс с автоматическим уходом.
                page.Reset(data.Connections ?? page.Source, null, locked: true);
                break;
            // Any other code shows a generic error and keeps the page open with its edits.
            case SendOutcome.Rejected rej:
                GarvoraToasts.Show(shell, PhoneStrings.AppErrGeneric(rej.Code), null, null);
                break;
        }
    }

    /// <summary>Подтверждение отказа от правок: без него остаёмся.</summary>
    public static Task<bool> ConfirmDiscard(PhoneShell shell)
        => GarvoraDialogs.ShowAsync(shell, new GarvoraDialog
        {
            Title = PhoneStrings.PlanDiscardTitle,
            PrimaryText = PhoneStrings.PlanDiscard,
            SecondaryText = PhoneStrings.PlanKeepEditing,
            ShowSecondary = true,
            IsDestructive = true,
        });
}
