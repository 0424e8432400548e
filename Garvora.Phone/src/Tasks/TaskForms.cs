using Avalonia.Controls;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;
using Garvora.Phone.Contacts;
using Garvora.Phone.Device;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Phone.Ui.Tasks;

/// <summary>Открытие формы задачи из контекста. Единая точка для четырёх входов + prefill.</summary>
public static class TaskForms
{
    public static void Open(PhoneShell shell, TaskPrefill p) => TaskFormDialog.Open(TaskHub.Of(shell), p);

    /// <summary>Контакт уже задан (строка журнала); имя — если мы показываем его на её месте.</summary>
    public static void OpenFromCall(PhoneShell shell, PhonePbxLogEntry e, string? name = null)
    {
        var phone = LogPeer.ExternalNumber(e);
        if (phone == null)
            return;
        Open(shell, TaskPrefill.FromCall(e, phone, name ?? e.PeerName ?? ""));
    }

    /// <summary>Пункт «задача на номер» (контекстное меню журнала / карточки).</summary>
    public static MenuItem? MenuItem(PhoneShell shell, string number, string name, PhonePbxLogEntry? entry = null)
    {
        var phone = SaveContactLogic.ExternalNumber(number);
        if (phone == null)
            return null;
        var mi = new MenuItem { Header = PhoneStrings.FormAdd }.TestId("task_form_open");
        mi.Click += (_, _) =>
        {
            // With a log row, its own number and peer are used rather than the number passed here.
            if (entry != null)
                OpenFromCall(shell, entry, name);
            else
                Open(shell, new TaskPrefill { Phone = phone, Name = name ?? "" });
        };
        return mi;
    }

    /// <summary>Кнопка «задача на номер» (шапка контакта и т.п.).</summary>
    public static Button? Button(PhoneShell shell, string number, string? name = null)
    {
        var phone = SaveContactLogic.ExternalNumber(number);
        if (phone == null)
            return null;
        return Kit.TextButton(PhoneStrings.FormAdd, "task_new_dial",
            () => Open(shell, new TaskPrefill { Phone = phone, Name = name ?? "" }));
    }

    /// <summary>«Перезвонить позже» для активного разговора: линия, звонок, время начала, роль.</summary>
    public static MenuItem? LiveMenuItem(PhoneShell shell, Calls.PhoneCallView c)
    {
        // Только действующий разговор; внешний номер обязателен.
        if (!c.IsActive || SaveContactLogic.ExternalNumber(c.Number) is not { } phone)
            return null;
        var mi = new MenuItem { Header = PhoneStrings.FormAdd }.TestId("call_task_callback");
        // The task is discarded so the click returns at once; the form appears once the lookup
        // finishes.
        mi.Click += (_, _) => _ = OpenLiveAsync(shell, c, phone);
        return mi;
    }

    /// <summary>«Перезвонить позже» из живого разговора. Звонок ищется в record/my: совпадение по
    /// pbx call_id; иначе — по номеру; иначе — единственный в списке. Нашли — задача помнит звонок.
    /// Сеть не получилась — задача собирается и без неё: номер, имя, начало и линия уже есть.</summary>
    private static async Task OpenLiveAsync(PhoneShell shell, Calls.PhoneCallView c, string phone)
    {
        var host = shell.Host;
        PhoneRecordCall? call = null;
        // Without an account the lookup is skipped and the form opens with no recorded call.
        if (host.Connector.Account is { } acc)
            try
            {
                var list = (await host.Api.MyRecordAsync(acc.OwnerId, acc.LocationId)).CallList;
                // Match order: pbx call id (skipped when it is null or empty), then the last 8
                // digits of the peer number, then the only entry in the list; otherwise no call is
                // attached.
                call = list.FirstOrDefault(x =>
                           c.PbxCallId is { Length: > 0 } and var id && x.CallId == id)
                    ?? list.FirstOrDefault(x =>
                           SaveContactLogic.ExternalNumber(x.PeerNumber) is { } num
                           && Tail(num) == Tail(phone))
                    ?? (list.Count == 1 ? list[0] : null);
            }
            catch (PhoneApiException ex)
            {
                // Only API errors are caught; the failure is logged and the form still opens
                // without the call.
                host.Log.Info("tasks", $"my-record: {ex.Status} {ex.Code}");
            }

        // Name comes from the live call first, then the recorded call, then empty. The time is the
        // moment the form opens, in Unix milliseconds.
        var prefill = TaskPrefill.FromLive(phone, c.Name ?? call?.PeerName ?? "",
            call, c.PbxCallId, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), c.LineId);
        Open(shell, prefill);
    }

    /// <summary>Последние 8 цифр: локальный и международный ввод выглядят по-разному, поэтому
    /// номера сводятся сравнением по хвосту.</summary>
    private static string Tail(string s)
    {
        var d = new string([.. s.Where(char.IsAsciiDigit)]);
        // Example: "+7 912 345-67-89" gives digits "79123456789" and tail "23456789". Shorter
        // inputs are returned whole.
        return d.Length <= 8 ? d : d[^8..];
    }
}

/// <summary>Поле набора номера → кнопка «Задача» по содержимому. Кнопка собирается из введённых
/// цифр, так что отдельный источник контакта не нужен.</summary>
public static class TaskDialEntry
{
    public static ContentControl Of(PhoneShell shell, Garvora.Phone.Compat.WpfTextBox input)
    {
        var host = new ContentControl { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        // Rebuilt on every edit; while the text is not an external number the host stays empty.
        void Refresh() => host.Content = TaskForms.Button(shell, input.Text, null);
        input.TextChanged += (_, _) => Refresh();
        Refresh();
        return host;
    }
}
