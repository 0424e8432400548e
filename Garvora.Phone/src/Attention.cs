using Avalonia.Controls;
using Garvora.Core.Support;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.Ui;

/// <summary>Очередь требует внимания: строка звонка — «не сохранился контакт», строка
/// телефонной работы — соединение / разговор / протокол. Здесь — их человеческие формулировки
/// (число от сервера показывается строкой, но слово «Failed» телефонист никогда не видит),
/// действие «разобрать» и всплывашка: пока окно свёрнуто, строка в ленте ничего не говорит.</summary>
internal static class Attention
{
    private static WindowsToastPresenter? _presenter;
    private static bool _tried;
    private const string Group = "attention";

    /// <summary>Одна точная строка причины — тот же текст идёт на карточку ошибки, во всплывашку
    /// и в «разбор вручную», чтобы телефонист не получал три разных описания одного отказа.</summary>
    public static string Text(PendingAction a)
    {
        // The queued write can fail to read. Labels and phone then fall back to empty strings, so
        // the text is still built.
        var w = QueuedWrite.Of(a);
        // Any kind other than caller.save, phonebook.number and the "callback." prefix reads as a
        // connection rejection, with LastError shown as it came.
        return a.Kind switch
        {
            "caller.save" => $"{w?.Mode switch { "note" => PhoneStrings.AttnNote(w?.Label ?? ""), "link" => PhoneStrings.AttnLink(w?.Label ?? ""), _ => PhoneStrings.AttnContact(w?.Label ?? "") }} — {CallerReason(a)}",
            "phonebook.number" => $"{PhoneStrings.AttnBook(w?.Phone ?? "")} — {PhoneStrings.Table.Get(NumberCard.NumberCardWords.Key(NumberCard.NumberCardWords.FailureOfCode(a.LastError)))}",
            var s when s.StartsWith("callback.", StringComparison.Ordinal) => PhoneStrings.WorkActionRejected(PhoneStrings.WorkActionCallback, a.LastError ?? ""),
            _ => PhoneStrings.WorkActionRejected(PhoneStrings.WorkActionConnection, a.LastError ?? ""),
        };
    }

    /// <summary>Код отказа сервера превращается в формулировку для телефониста.</summary>
    private static string CallerReason(PendingAction a) => a.LastError switch
    {
        "already_exists" => PhoneStrings.AlreadyInBase(RejectedCard.Of(a)?.Name ?? ""),
        "not_found" => PhoneStrings.NumberNotInBase,
        "quick_clients_disabled" => PhoneStrings.QuickClientsOff,
        "forbidden" => PhoneStrings.NoBaseAccess,
        "name_required" => PhoneStrings.NameRequired,
        "note_required" => PhoneStrings.NoteRequired,
        _ => PhoneStrings.NotSavedRetry,
    };

    /// <summary>
    /// One fix button: its label, its test id and its handler. The test id carries the row id, so
    /// buttons from different rows stay distinct.
    /// </summary>
    public sealed record Act(string Label, string TestId, Func<Task> Run);

    public static Act? ActionOf(PhoneShell shell, PendingAction a)
    {
        var w = QueuedWrite.Of(a);
        // Without a readable queued write there is nothing to fix, so no button is offered.
        if (w is null) return null;
        switch (a.Kind)
        {
            case "caller.save":
                // A save started from a number card is fixed on that card. Other caller saves fall
                // through to the reason-specific offers below.
                if (w.Source == "card")
                    return new(PhoneStrings.AttnFix, $"attention_fix_{a.Id}", () => OpenCard(shell, a, w.Phone));
                break;
            case "phonebook.number":
                return new(PhoneStrings.AttnFix, $"attention_fix_{a.Id}", () => OpenCard(shell, a, w.Phone));
            // Only caller and phonebook writes offer a fix. Callback and connection rows get none.
            default:
                return null;
        }

        // Every branch hands the row to the same resolver. Only the label tells the operator what
        // it will do.
        switch (a.LastError)
        {
            case "already_exists":
                return new(PhoneStrings.AttnAddNoteTo(RejectedCard.Of(a)?.Name ?? ""), $"attention_add_note_{a.Id}", () => SaveContactFlow.ResolveAsync(shell, a));
            case "not_found" or "counterparty_mismatch":
                return new(PhoneStrings.AttnSaveAsNew, $"attention_as_new_{a.Id}", () => SaveContactFlow.ResolveAsync(shell, a));
            case "quick_clients_disabled" or "forbidden":
                return new(PhoneStrings.SaveOnlyForMe, $"attention_only_mine_{a.Id}", () => SaveContactFlow.ResolveAsync(shell, a));
            default:
                return new(PhoneStrings.AttnFix, $"attention_fix_{a.Id}", () => SaveContactFlow.ResolveAsync(shell, a));
        }
    }

    /// <summary>«Разобрать» на карточке номера: строка снимается из очереди, и открывается
    /// карточка, где запись можно поправить.</summary>
    private static async Task OpenCard(PhoneShell shell, PendingAction a, string? phone)
    {
        // Dismissal is awaited first. If it throws, the card doesn't open and the row stays
        // queued.
        await shell.Host.Actions.DismissAsync(a.Id);
        NumberCardHub.Open(shell, phone, null, null);
    }

    /// <summary>Всплывашка — единственный след, пока окно свёрнуто: строка ленты / индикатор
    /// входящего ничего не рассказывают ни о чём, кроме лампочки. Один тег на строку: её повтор
    /// обновляет всплывашку, а не множит. Без презентера слов нет.</summary>
    public static void Notify(PhoneHost host, PendingAction a)
    {
        try
        {
            if (!_tried)
            {
                // Set before construction, so a presenter that fails to build is never retried.
                // Later calls just return.
                _tried = true;
                _presenter = new WindowsToastPresenter("Garvora.Phone", PhoneWindow.AppTitle, null, Garvora.Platform.WindowsAppPaths.Package(), host.Log);
            }
            // Returns both when there is no presenter and when it reports itself disabled.
            if (_presenter is not { Disabled: false }) return;
            // A tag per row id makes a repeat replace the toast. It is silent and expires a day
            // after it is shown.
            _presenter.Show(ToastXml.Build("phone", new AppNotification { Data = new Dictionary<string, string> { ["type"] = "phone.attention" }, Title = PhoneStrings.AttnTitle, Body = Text(a), Silent = true }), NotificationTag.For($"attention:{a.Id}"), Group, DateTimeOffset.UtcNow.AddDays(1));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed notification is only logged, so queue handling carries on.
            host.Log.Warn(Group, "уведомление не показано", ex);
        }
    }
}
