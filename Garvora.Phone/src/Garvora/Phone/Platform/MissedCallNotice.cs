/*
 * Shows and withdraws missed-call toasts through WindowsToastPresenter, keyed by a tag derived
 * from the caller's number. Show builds the payload, buttons and text and records tag and number
 * in _shown once the presenter accepts the toast; Remove and RemoveAll drop entries found there,
 * and Parse reads the same payload back from launch arguments.
 */
namespace Garvora.Phone.Platform;

using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Support;
using Garvora.Phone.Calllog;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;

/// <summary>Уведомления о пропущенных звонках на Linux.</summary>
internal sealed class MissedCallNotice
{
    public const string Surface = "phone";

    public const string Group = "missed";

    public const string MissedType = "missed";

    public const string ActionCallback = "callback";

    public const string ActionRemind = "remind";

    /// <summary>
    /// Null when construction failed; Show then returns false and Drop skips the presenter.
    /// </summary>
    private readonly WindowsToastPresenter? _presenter;

    private readonly ICoreLog _log;

    private readonly bool _packaged;

    /// <summary>Показанные уведомления: тег → номер; снятие по номеру не трогает
    /// чужие пропущенные.</summary>
    private readonly Dictionary<string, string> _shown = new(StringComparer.Ordinal);

    public MissedCallNotice(ICoreLog log)
    {
        this._log = log;
        var package = WindowsAppPaths.Package();
        this._packaged = package.IsPackaged;
        try
        {
            this._presenter = new WindowsToastPresenter("Garvora.Phone", PhoneWindow.AppTitle, null, package, log);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Warn("notify", "toast пропущенного недоступен", ex);
        }
    }

    /// <param name="number">Номер звонившего — из него же тег уведомления.</param>
    public bool Show(string number, string? name, bool canRemind, string? line = null)
    {
        if (this._presenter is null || this._presenter.Disabled)
        {
            return false;
        }

        // Type and number go into the payload so Parse can recognise the launch and recover the
        // number; a name is added only when it is not blank.
        var data = new Dictionary<string, string> { ["type"] = MissedType, ["number"] = number };
        if (!string.IsNullOrWhiteSpace(name))
        {
            data["name"] = name!;
        }

        // Call back is always offered; remind later only when canRemind is set.
        var buttons = new List<NotificationButton> { new(ActionCallback, PhoneStrings.FilterCallBack) };
        if (canRemind)
        {
            buttons.Add(new NotificationButton(ActionRemind, PhoneStrings.RemindLater));
        }

        // The toast header is a fixed string; the caller title and the detail text form the body.
        var title = MissedCallRules.Title(name, number);
        var tail = MissedCallNotice.Tail(MissedCallRules.Text(name, number), line);
        var n = new AppNotification
        {
            Data = data,
            Title = PhoneStrings.WakeMissedTitle,
            // Линия (провайдер) дописывается к тексту; пустая линия хвоста не даёт.
            Body = title + (tail is not null ? "\n" + tail : string.Empty),
            Buttons = buttons,
        };

        try
        {
            // Numbers with the same peer key get the same tag, so a repeat call overwrites the one
            // _shown entry instead of adding another.
            var tag = Tag(number);
            this._presenter.Show(ToastXml.Build(Surface, n), tag, Group);
            this._shown[tag] = number;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            this._log.Warn("notify", "toast пропущенного не показан", ex);
            return false;
        }
    }

    /// <summary>
    /// Joins detail text and line with a middle dot: text A and line B give A · B, a null text
    /// gives just B, and a blank line leaves the text unchanged.
    /// </summary>
    private static string? Tail(string? text, string? line)
    {
        if (!string.IsNullOrWhiteSpace(line))
        {
            return text is not null ? text + " · " + line : line;
        }

        return text;
    }

    /// <summary>Снять показанные уведомления по номеру.</summary>
    public void Remove(string number)
    {
        // Iterates a copy because Drop removes entries from _shown; numbers are matched with
        // SameNumber rather than by recomputing the tag.
        foreach (var (tag, shown) in this._shown.ToList())
        {
            if (MissedCallRules.SameNumber(shown, number))
            {
                this.Drop(tag);
            }
        }
    }

    public void RemoveAll()
    {
        foreach (var tag in this._shown.Keys.ToList())
        {
            this.Drop(tag);
        }

        this.RemoveServerToasts();
    }

    private void RemoveServerToasts()
    {
        if (this._packaged && this._presenter is not null)
        {
            return;
        }
    }

    public bool Any => this._shown.Count > 0;

    private void Drop(string tag)
    {
        // The entry is forgotten before the presenter call, so a failure to remove the toast is
        // only logged.
        this._shown.Remove(tag);
        try
        {
            this._presenter?.Remove(tag, Group);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            this._log.Warn("notify", "toast пропущенного не снят", ex);
        }
    }

    /// <summary>
    /// Falls back to the raw number when no peer key can be derived.
    /// </summary>
    public static string Tag(string? number) =>
        NotificationTag.For("missed:" + (LocalLogMerge.PeerKey(number) ?? number));

    public static (string Number, string? Name, string Action)? Parse(IEnumerable<string> args)
    {
        var launch = NotificationLaunch.FromArgs(args, MissedCallNotice.Surface);
        // Null unless the launch belongs to this surface and type and carries a non-empty number;
        // the name stays optional.
        return launch is not null && launch.Type == MissedCallNotice.MissedType && launch.Data.TryGetValue("number", out var number) && number.Length > 0
            ? (number, launch.Data.GetValueOrDefault("name"), launch.Action)
            : null;
    }
}
