using Garvora.Phone.Api;
using Garvora.Phone.Strings;

namespace Garvora.Phone.Tasks;

/// <summary>The words of task cards, notifications and the edit dialog.</summary>
public sealed class TaskTexts
{
    /// <summary>Who to call back: the name and the number, or the number alone.</summary>
    public static string Who(PhoneCallback c) => c.Name is { Length: > 0 } n ? $"{n} · {c.Phone}" : c.Phone;

    /// <summary>The card's title: the line the call came on, else "Callbacks".</summary>
    public string Title(PhoneCallback? c) => c?.LineLabel is { Length: > 0 } line ? line : PhoneStrings.TaskTitleNoLine;

    /// <summary>What the task says: its comment, else the caller's wish the assistant heard; null when neither.</summary>
    public string? Details(PhoneCallback c) =>
        c.Comment is { Length: > 0 } comment ? comment
        : c.Preparation?.CallbackWish is { Length: > 0 } wish ? PhoneStrings.TaskAiWish(wish) : null;

    /// <summary>How long the caller has been waiting since the missed call.</summary>
    public string Age(PhoneCallback c, long nowMs) =>
        Ui.Kit.Duration(TimeSpan.FromMilliseconds(Math.Max(0, nowMs - (c.LastMissedAtMs ?? (c.MissedAtMs > 0 ? c.MissedAtMs : c.CreatedAtMs ?? nowMs)))));

    /// <summary>Who holds the task, when someone does.</summary>
    public string? To(PhoneCallback c, Func<string, string?> nameOf) =>
        (c.AssigneeName ?? (c.Assignee is { } who ? nameOf(who) : null)) is { } name ? PhoneStrings.AlreadyTaken(name) : null;

    public string Badge(CallbackTaskBadge? badge) => badge switch
    {
        CallbackTaskBadge.Mine => PhoneStrings.TakenOn,
        CallbackTaskBadge.Preparing => PhoneStrings.TaskEditAiStill,
        CallbackTaskBadge.Overdue => PhoneStrings.NeedCallBack,
        _ => PhoneStrings.TaskSourceTask,
    };

    /// <summary>The button that gives a held task back.</summary>
    public string ReleaseLabel(PhoneCallback c) => PhoneStrings.GiveBack;

    /// <summary>The title of a task the assistant is preparing.</summary>
    public string PreparingTitle(PhoneCallback c) => CallbackTaskRules.NeedsManual(c) ? PhoneStrings.TaskNeedsManual : PhoneStrings.TaskEditAiStill;
}
