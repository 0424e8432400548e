/*
 * Builds the remind-me-later controls for a directory entry and shows reminders as system toasts:
 * a context-menu item, a button for entry cards, and a card of pending reminders that rebuilds
 * itself. Each entry point first asks ReminderBook.Offer whether the entry qualifies. Placing,
 * cancelling and calling all go through the reminder book held by the shell's ContactsHub. Remind
 * shows any refusal reason as an in-app toast. PendingHost listens to the book's Changed event
 * only while it is loaded and rebuilds its content through PendingCard. ReminderToast wraps a
 * Windows toast presenter that may fail to construct; Show then does nothing and Remove has
 * nothing to remove.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.UI.Controls;
using Garvora.Platform.Notifications;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Core.Support;

namespace Garvora.Phone.Ui;

/// <summary>Внутренние напоминания фразы «позови, когда придёт».</summary>
internal static class RemindLaterUi
{
    /// <summary>Пункты контекстного меню: поставить напоминание и, если оно уже стоит, снять.</summary>
    public static void AddMenuItems(PhoneShell shell, WpfContextMenu menu, PhoneDirectoryEntry e)
    {
        // When Offer refuses, no items are added at all, not even the cancel item for a reminder
        // that already exists.
        if (!ReminderBook.Offer(e)) return;
        var reminders = ContactsHub.Of(shell).Reminders;
        var item = new MenuItem { Header = PhoneStrings.RemindLater }.TestId(
            PhoneUiElements.Id(PhoneUiElement.RemindLater));
        // The handler captures the extension and name when the menu is built.
        item.Click += (_, _) => Remind(shell, e.Extension, e.Name);
        menu.Items.Add(item);

        // Only the first reminder in Here with this extension gets a cancel item. Its id is
        // captured now, so clicking cancels that id even if the book has changed since the menu
        // opened.
        if (reminders.Here.FirstOrDefault(r => r.Extension == e.Extension) is { } current)
        {
            var cancel = new MenuItem { Header = PhoneStrings.RemindCancel }.TestId("remind-cancel");
            cancel.Click += (_, _) =>
            {
                reminders.Cancel(current.Id);
                GarvoraToasts.Show(shell, PhoneStrings.RemindCancelled);
            };
            menu.Items.Add(cancel);
        }
    }

    /// <summary>Кнопка в анкетах телефона и журнала; без права, как пункт меню, не строится.</summary>
    public static Button? Button(
        PhoneShell shell,
        PhoneDirectoryEntry e,
        Action? after = null)
    {
        // Returning null lets callers leave the button out, matching AddMenuItems.
        if (!ReminderBook.Offer(e)) return null;
        return Kit.TextButton("⏰ " + PhoneStrings.RemindLater,
            PhoneUiElements.Id(PhoneUiElement.RemindLater), () =>
        {
            Remind(shell, e.Extension, e.Name);
            // The after callback runs once Remind returns, whether or not the book refused the
            // reminder.
            after?.Invoke();
        });
    }

    /// <summary>Постановка напоминания; причина отказа показывается тостом.</summary>
    public static void Remind(PhoneShell shell, string extension, string name)
    {
        // The book returns a refusal text, or null on success; reminders placed from here always
        // carry ReminderWhy.Pending.
        var why = ContactsHub.Of(shell).Reminders.Remind(extension, name, ReminderWhy.Pending);
        if (why is not null) GarvoraToasts.Show(shell, why);
    }

    /// <summary>Карточка ждущих напоминаний; пересобирается при каждом изменении
    /// книги, пока хост на экране. Без напоминаний хост пуст.</summary>
    public static Avalonia.Controls.ContentControl PendingHost(PhoneShell shell)
    {
        var host = new Avalonia.Controls.ContentControl();
        var reminders = ContactsHub.Of(shell).Reminders;
        void Refresh() => host.Content = PendingCard(shell);
        // The host subscribes on Loaded and unsubscribes on Unloaded, so a host that is off screen
        // is not rebuilt. The Refresh call right after subscribing builds the first content, and
        // each later load subscribes again.
        host.Loaded += (_, _) =>
        {
            reminders.Changed += Refresh;
            Refresh();
        };
        host.Unloaded += (_, _) => reminders.Changed -= Refresh;
        return host;
    }

    /// <summary>
    /// Returns null when Here is empty, which leaves the host blank; otherwise it adds one row per
    /// reminder with cancel and call buttons.
    /// </summary>
    private static Avalonia.Controls.Control? PendingCard(PhoneShell shell)
    {
        var reminders = ContactsHub.Of(shell).Reminders;
        var here = reminders.Here;
        if (here.Count == 0) return null;
        var stack = new Avalonia.Controls.StackPanel();
        foreach (var r in here)
        {
            // The foreach variable is fresh on each pass, so every row's buttons act on that row's
            // reminder.
            var cancel = Kit.TextButton(PhoneStrings.RemindCancel, "remind-cancel",
                () => reminders.Cancel(r.Id));
            var call = Kit.Button(PhoneStrings.RemindCall, primary: true,
                testId: "remind-call", onClick: () => reminders.Call(r));
            stack.Children.Add(Kit.Row(
                new Avalonia.Controls.TextBlock { Text = "⏰", Width = 28,
                    VerticalAlignment = VerticalAlignment.Center },
                PhoneStrings.RemindPending(r.Name, PhoneReminders.ClockTime(r.DueAt)),
                null, cancel, call));
        }
        return Kit.Card(stack, 0).TestId("remind-pending");
    }
}

/// <summary>Системный тост напоминания на самом ПК.</summary>
internal sealed class ReminderToast
{
    /// <summary>
    /// Show and Remove pass the same group, so Remove looks for toasts in the group Show used.
    /// </summary>
    private const string Group = "remind";
    private readonly WindowsToastPresenter? _presenter;
    private readonly Garvora.Core.Support.ICoreLog _log;

    public ReminderToast(Garvora.Core.Support.ICoreLog log)
    {
        _log = log;
        // Any construction failure except out-of-memory is logged and leaves _presenter null,
        // which makes Enabled false.
        try
        {
            _presenter = new WindowsToastPresenter(
                "Garvora.Phone", PhoneWindow.AppTitle,
                package: Garvora.Platform.WindowsAppPaths.Package(), log: log);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log.Warn("notify", "toast напоминаний недоступен", e);
        }
    }

    /// <summary>
    /// False both when the presenter is missing and when it reports itself disabled.
    /// </summary>
    public bool Enabled => _presenter is { Disabled: false };

    public void Show(ColleagueReminder r)
    {
        if (!Enabled) return;
        // Pending reminders get a body that names the colleague, and Declined ones get the
        // missed-wake title; any other reason passes a null body.
        var why = r.Why switch
        {
            ReminderWhy.Pending => PhoneStrings.RemindNotifBody(r.Name),
            ReminderWhy.Declined => PhoneStrings.WakeMissedTitle,
            _ => null,
        };
        try
        {
            // The null-forgiving operator relies on the Enabled check above, which fails when
            // _presenter is null.
            _presenter!.Show(ReminderNotice.Xml(r, PhoneStrings.RemindNotifTitle(r.Name),
                    why, PhoneStrings.RemindCall),
                ReminderNotice.Tag(r), Group);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Warn("notify", "напоминание не показано", e);
        }
    }

    public void Remove(string id)
    {
        try
        {
            // The id is split at its first '/', so "a/b/c" gives "a" and "b/c"; an id without '/'
            // removes nothing. A reminder is rebuilt from the two parts, with fixed values for its
            // other fields, only to derive the tag through ReminderNotice.Tag.
            var parts = id.Split('/', 2);
            if (parts.Length == 2)
                _presenter?.Remove(ReminderNotice.Tag(new ColleagueReminder(parts[0], parts[1], "", 0, ReminderWhy.Pending, false)), Group);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Warn("notify", "напоминание не снято", e);
        }
    }
}
