/*
 * Saves a phone number either to the user's personal contacts or, through the action queue, to the
 * shared business base, including adding a note to a card that already exists there. OpenAsync
 * builds the starting dialog state from a number and an optional caller card. ResolveAsync builds
 * it from a rejected queued write and adjusts it by the server's error code. Both hand the state
 * to RunAsync, which reopens the dialog in a loop until the user cancels, a personal save
 * succeeds, or the queue accepts the write. It then dismisses the queue row it came from and shows
 * a result toast through Finish. MenuItem, Button and DialEntry create entry points only for
 * external numbers, labelling them "add note" when a target card is known.
 */
using System;
using System.Threading.Tasks;
using Garvora.UI.Controls;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui;

/// <summary>Сохранение номера в свою базу и доборка к уже сохранённому.</summary>
internal static class SaveContactFlow
{
    /// <summary>Открывает диалог сохранения номера. <paramref name="card"/> задаёт
    /// компанию звонящего; без неё известная компания ищется в кеше.</summary>
    public static Task OpenAsync(
        PhoneShell shell,
        string phone,
        string? name = null,
        PhoneCallerCard? card = null)
    {
        // A blank or whitespace-only number opens nothing and returns an already completed task.
        if (string.IsNullOrWhiteSpace(phone)) return Task.CompletedTask;

        var hub = ContactsHub.Of(shell);
        var scope = hub.Scope;

        // Без карточки компания берётся из кеша и из моей очереди действий.
        var target = SaveContactLogic.EntryTarget(card);
        // The target is looked up in the cache and in my queued actions only when no card was
        // given and the hub has a scope (a center id and name). The lookup uses the trimmed phone
        // and replaces the null that EntryTarget gives for a missing card.
        if (card is null && scope is (var centerId, var centerName))
        {
            target = SaveContactCopy.KnownTarget(shell.Host.Cache, centerId, centerName, phone.Trim(),
                shell.Host.Actions.Mine);
        }

        // With no scope, both center fields in the request are null.
        var request = new SaveContactRequest(phone.Trim(), name ?? "", target,
            scope?.CenterId, scope?.CenterName);

        // An existing personal contact with this number, if there is one, seeds the initial state.
        var existing = MyContacts.FindByNumber(hub.Mine, phone);
        return RunAsync(shell, SaveContactLogic.Initial(request, existing));
    }

    /// <summary>Повтор отклонённой записи из очереди: диалог открывается заново
    /// с учётом ошибки сервера.</summary>
    public static async Task ResolveAsync(PhoneShell shell, PendingAction row)
    {
        // Rows that QueuedWrite.Of cannot read are ignored and no dialog opens.
        if (QueuedWrite.Of(row) is not { } write) return;
        var hub = ContactsHub.Of(shell);
        var scope = hub.Scope;
        // The queued name is carried only for "create" writes, and the target starts null; note
        // writes get their target just below.
        var state = SaveContactLogic.Initial(
            new SaveContactRequest(write.Phone, write.Mode == "create" ? write.Name ?? "" : "", null,
                scope?.CenterId, scope?.CenterName),
            MyContacts.FindByNumber(hub.Mine, write.Phone));
        // A "note" write reopens in note mode against the queued counterparty (empty id if absent)
        // with the queued note. Any other mode keeps the queued name and note as name and
        // description, or the initial state's values where those are null.
        state = write.Mode == "note"
            ? state with
            {
                NoteMode = true,
                Target = new SaveTarget(write.CounterpartyId ?? "", write.Label, null),
                Note = write.Note ?? "",
            }
            : state with
            {
                Name = write.Name ?? state.Name,
                Description = write.Note ?? state.Description,
            };

        // Ответ сервера задаёт, с чего начать диалог: уже существующая карточка
        // переводит его в «Добавить сведения».
        switch (row.LastError)
        {
            // already_exists switches to note mode only if the rejected card can be read from the
            // row; otherwise no case matches and the state stays as built.
            case "already_exists"
                when RejectedCard.Of(row) is { } card:
                state = SaveContactLogic.ToNote(state,
                    new SaveTarget(card.Id, card.Name, card.Matches));
                break;
            case "not_found":
            case "counterparty_mismatch":
                state = SaveContactLogic.ToCreate(state);
                break;
            case "forbidden":
            case "quick_clients_disabled":
                // Без доступа к общей базе номер сохраняется в личную.
                if (SaveMine(shell, hub, state) is { } done)
                {
                    // On success the dialog is never shown: the row is dismissed first, then the
                    // toast appears.
                    await shell.Host.Actions.DismissAsync(row.Id);
                    Finish(shell, done);
                    return;
                }

                // When the personal save fails too, the dialog opens showing the no-access issue.
                state = state with { Issue = new SaveIssue.NoAccess() };
                break;
            case "name_required":
                // Сервер требует имя: диалог отмечает поле.
                state = state with { NameError = true };
                break;
            case "note_required":
                // Сервер требует описание: диалог отмечает поле.
                state = state with { NoteError = true };
                break;
        }
        // Passing the row makes RunAsync dismiss it once something is saved.
        await RunAsync(shell, state, resolves: row);
    }

    /// <summary>Цикл диалога сохранения: действия пользователя, проверка, запись
    /// в личную базу или в очередь отправки на сервер.</summary>
    private static async Task RunAsync(PhoneShell shell, SaveContactState state, PendingAction? resolves = null)
    {
        var hub = ContactsHub.Of(shell);
        var scope = hub.Scope;
        // sent and label are assigned only on the path that breaks out of the loop, and that is
        // the only way to reach the code after it.
        SaveContactState sent;
        string label;
        while (true)
        {
            // Each pass builds a new dialog from the current state and reads its State back, even
            // when it was cancelled.
            var dialog = new SaveContactDialog(state);
            var confirmed = await GarvoraDialogs.ShowAsync(shell, dialog);
            state = dialog.State;
            var action = dialog.Action;
            // Closing without confirming and without an action ends the flow with nothing saved
            // and the queue row left in place.
            if (!confirmed && action is null) return;

            // Actions that redirect the dialog restart the loop. An unmatched action, including
            // AddNote without an AlreadyInBase issue, falls through to validation and saving.
            switch (action)
            {
                case SaveAction.AddNote when state.Issue is SaveIssue.AlreadyInBase ab:
                    state = SaveContactLogic.ToNote(state, ab.Target);
                    continue;
                case SaveAction.AsNew:
                    state = SaveContactLogic.ToCreate(state);
                    continue;
                // A successful personal save dismisses the row and shows the toast; when it fails,
                // the case below flags the name field and reopens the dialog.
                case SaveAction.OnlyMine when SaveMine(shell, hub, state) is { } done:
                    await Resolved(shell, resolves);
                    Finish(shell, done);
                    return;
                case SaveAction.OnlyMine:
                    state = state with { NameError = true };
                    continue;
            }

            // Validate returns a corrected state to show when input is invalid, and null when the
            // state can be saved.
            if (SaveContactLogic.Validate(state) is { } invalid)
            {
                state = invalid;
                continue;
            }
            if (state.EffectivePlace == SavePlace.Mine)
            {
                if (SaveMine(shell, hub, state) is { } done)
                {
                    await Resolved(shell, resolves);
                    Finish(shell, done);
                    return;
                }
                state = state with { NameError = true };
                continue;
            }
            // Without a scope there is no center to send to, so the flow ends without saving or a
            // message.
            if (scope is not { } sc) return;

            // The sent state carries the request id from PhoneApi.NewRequestId, which goes into
            // the body as an empty string when null.
            sent = SaveContactLogic.Attempt(state, PhoneApi.NewRequestId);
            var call = SaveContactLogic.Call(sent);
            var body = PhoneApi.CallerSaveBody(sc.CenterId, sc.CenterName, sent.Phone.Trim(),
                call.Mode, call.Name, call.Note, call.CounterpartyId, sent.RequestId ?? "");
            // In note mode the label is the target card's name, otherwise the trimmed name; it is
            // passed to the queue and reused in the final toast.
            label = sent.NoteMode ? sent.Target?.Name ?? "" : sent.Name.Trim();
            // A non-null result from the queue means the write was accepted and ends the loop;
            // null reopens the dialog with Saving cleared and a NotSaved issue.
            if (await shell.Host.Actions.EnqueueCallerSaveAsync(body, label) is not null) break;
            state = sent with { Saving = false, Issue = new SaveIssue.NotSaved() };
        }

        await Resolved(shell, resolves);
        Finish(shell, sent.NoteMode ? new SaveDone.NoteAdded(label) : new SaveDone.ForBusiness(label));
    }

    /// <summary>Снимает строку очереди, из которой открыт диалог.</summary>
    private static async Task Resolved(PhoneShell shell, PendingAction? row)
    {
        if (row is not null) await shell.Host.Actions.DismissAsync(row.Id);
    }

    /// <summary>Сохранение в личную базу; null, если сохранить не вышло.</summary>
    private static SaveDone? SaveMine(PhoneShell shell, ContactsHub hub, SaveContactState s)
    {
        // Both a state that cannot form a contact and a failed hub save give null, which callers
        // treat as a name problem.
        var mine = SaveContactLogic.MineContact(s, MyContacts.FindByNumber(hub.Mine, s.Phone));
        if (mine is null) return null;
        var saved = hub.SaveMine(mine);
        return saved is null ? null : new SaveDone.ForMe(saved.Name);
    }

    private static void Finish(PhoneShell shell, SaveDone done)
    {
        // ForMe and NoteAdded have their own texts; every other SaveDone, ForBusiness included,
        // uses SavedForBusiness.
        var text = done switch
        {
            SaveDone.ForMe f => PhoneStrings.SavedForMe(f.Name),
            SaveDone.NoteAdded n => PhoneStrings.NoteAdded(n.Name),
            _ => PhoneStrings.SavedForBusiness(done.Name),
        };
        GarvoraToasts.Show(shell, text);
    }

    /// <summary>Пункт для меню «Недавние»; для номера, который не внешний, пункта нет.</summary>
    public static Avalonia.Controls.MenuItem? MenuItem(
        PhoneShell shell, string number, string name, PhoneCallerCard? card = null)
    {
        // ExternalNumber gives null for a number that is not external, and that number gets no
        // item.
        var phone = SaveContactLogic.ExternalNumber(number);
        if (phone is null) return null;
        // The header says "add note" only when the given card yields a target; unlike Button, the
        // cache and queue are not checked here.
        var growing = SaveContactLogic.EntryTarget(card) is not null;
        var item = new Avalonia.Controls.MenuItem
        {
            Header = growing ? PhoneStrings.AddNote : PhoneStrings.SaveContact,
        }.TestId(PhoneUiElements.Id(PhoneUiElement.SaveContact));
        // The dialog opens with the number as returned by ExternalNumber, not the raw input.
        item.Click += (_, _) => OpenAsync(shell, phone, name, card);
        return item;
    }

    /// <summary>Кнопка для анкеты; для номера, который не внешний, кнопки нет.</summary>
    public static Avalonia.Controls.Button? Button(PhoneShell shell, string number, string name,
        PhoneCallerCard? card = null, Action? before = null)
    {
        var phone = SaveContactLogic.ExternalNumber(number);
        if (phone is null) return null;
        // With no card, Button also checks the cache and my queued actions, the same lookup
        // OpenAsync does, so the label matches the dialog's starting mode.
        var growing = SaveContactLogic.EntryTarget(card) is not null
                      || (card is null
                          && ContactsHub.Of(shell).Scope is (var centerId, var centerName)
                          && SaveContactCopy.KnownTarget(shell.Host.Cache,
                              centerId, centerName, phone, shell.Host.Actions.Mine) is not null);
        return Kit.TextButton(growing ? PhoneStrings.AddNote : PhoneStrings.SaveContact,
            PhoneUiElements.Id(PhoneUiElement.SaveContact), () =>
        {
            // before runs ahead of opening the dialog.
            before?.Invoke();
            OpenAsync(shell, phone, name, card);
        });
    }

    /// <summary>Кнопка сохранения под полем набора; пересобирается при каждом
    /// изменении набранного номера.</summary>
    public static Avalonia.Controls.ContentControl DialEntry(PhoneShell shell,
        Garvora.Phone.Compat.WpfTextBox input)
    {
        var host = new Avalonia.Controls.ContentControl
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        // The first Refresh builds the button for the current text, and each change rebuilds it,
        // so the host goes empty whenever the typed number is not external.
        Refresh();
        input.TextChanged += (_, _) => Refresh();
        return host;

        void Refresh()
            => host.Content = SaveContactFlow.Button(shell, input.Text, null);
    }
}
