/*
 * Shows and withdraws Windows toasts for tasks through a presenter created in the constructor. If
 * creation throws, the presenter stays null and every show or remove only logs or does nothing.
 * Offer toasts are tracked by task id in _shown, so Keep and Clear can withdraw them later. Note
 * toasts use a separate "note:" key and are not tracked. Parse maps launch arguments back to a
 * click action.
 */
using Garvora.Core.Support;
#pragma warning disable CA1416 // Windows-only: toast
using Garvora.Phone.Api;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Phone.Ui.Tasks;

/// <summary>
/// Тосты ЗАДАНИЙ с тегами <see cref="NotificationTag"/>:
///  • свежее задание — с кнопками ответа;
///  • заметка о заготовке — тихо, с кнопкой «Исправить».
/// </summary>
public sealed class TaskToast
{
    /// <summary>Группа и type тоста заданий.</summary>
    public const string Group = "task";
    public const string Type = "task";

    private readonly WindowsToastPresenter? _presenter;
    private readonly ICoreLog _log;
    /// <summary>
    /// Filled only by Offer. Ids are added even when Show returned early because the presenter was
    /// missing or disabled.
    /// </summary>
    private readonly HashSet<string> _shown = new();       // заданий на экране (снять тост)

    public TaskToast(ICoreLog log)
    {
        _log = log;
        try { _presenter = new WindowsToastPresenter("Garvora.Phone", PhoneWindow.AppTitle, package: WindowsAppPaths.Package(), log: log); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // тостов нет, заготовки живут дальше — деградация, не крах
            log.Warn("tasks", "toast недоступен", error);
        }
    }

    public void Offer(string taskId, PhoneCallback? c, TaskTexts tx, bool silent)
    {
        // Who and details are joined by a newline, skipping null or empty parts. With null details
        // the body is just the who line.
        var who = c == null ? PhoneStrings.TaskNewGeneric
            : string.Join("\n", new[] { TaskTexts.Who(c), tx.Details(c) }.Where(s => !string.IsNullOrEmpty(s)));
        Show(taskId, new AppNotification
        {
            Data = new Dictionary<string, string> { ["type"] = Type, ["task"] = taskId },
            Title = tx.Title(c), Body = who, Silent = silent,
            Buttons = TaskToastActions.OfferButtons.Select(b => new NotificationButton(b.Action, PhoneStrings.Table.Get(b.Key))).ToList()
        });
        _shown.Add(taskId);
    }

    public void Note(PhoneCallback c, string title, string text)
        => Show("note:" + c.Id, new AppNotification
        {
            Data = new Dictionary<string, string> { ["type"] = Type, ["task"] = c.Id, ["note"] = "1" },
            Title = title, Body = text, Silent = true,
            Buttons = [new NotificationButton("edit", PhoneStrings.TaskAiFix)]
        });

    /// <summary>Снять тосты заданий, которых больше нет в <paramref name="live"/>; остальные висят.</summary>
    public void Keep(IReadOnlySet<string> live)
    {
        // ToList takes a snapshot because Remove changes _shown while the loop runs.
        foreach (var id in _shown.Where(id => !live.Contains(id)).ToList()) Remove(id);
    }

    public void Remove(string taskId)
    {
        // The id is dropped from tracking before the presenter call, so it is forgotten even if
        // removal throws.
        _shown.Remove(taskId);
        try { _presenter?.Remove(Tag(taskId), Group); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _log.Warn("tasks", "toast не снят", error);        // закроет срок — не крах
        }
    }

    public void Clear()
    {
        foreach (var id in _shown.ToList()) Remove(id);
    }

    private void Show(string key, AppNotification n)
    {
        if (_presenter == null || _presenter.Disabled) return;
        try
        {
            // Each toast expires twelve hours after it is shown.
            _presenter.Show(ToastXml.Build("phone", n), Tag(key), Group,
                DateTimeOffset.UtcNow.AddHours(12));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _log.Warn("tasks", "toast задания не показан", error);
        }
    }

    /// <summary>Тег тоста задания: префикс «task:» перед ключом.</summary>
    public static string Tag(string key) => NotificationTag.For("task:" + key);

    public static TaskToastActions.Click? Parse(IEnumerable<string> args)
    {
        var activation = NotificationLaunch.FromArgs(args, "phone");
        // Null when the arguments are not a "phone" notification launch; otherwise
        // TaskToastActions decodes the click.
        return activation == null ? null
            : TaskToastActions.FromLaunch(activation.Type, activation.Data, activation.Action);
    }
}
#pragma warning restore CA1416
