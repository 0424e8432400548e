using System.Globalization;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.Contacts;

/// <summary>Why a colleague reminder was set.</summary>
public enum ReminderWhy { Pending, Declined, MissedCall, CallLog }

/// <summary>
/// "Call this colleague at <see cref="DueAt"/>" (Unix ms), kept per place (<see cref="Scope"/>)
/// and extension; <see cref="Fired"/> once its notice was shown.
/// </summary>
public sealed record ColleagueReminder(string Scope, string Extension, string Name, long DueAt, ReminderWhy Why, bool Fired)
{
    /// <summary>"scope/extension": one reminder per colleague and place.</summary>
    public string Id => Scope + "/" + Extension;
}

/// <summary>The reminder's desktop notice.</summary>
public static class ReminderNotice
{
    public const string Type = "remind";
    public const string CallAction = "call";

    /// <summary>Toast XML: title, reason, a Call button; the click carries the reminder's id.</summary>
    public static string Xml(ColleagueReminder r, string title, string? body, string callLabel) =>
        ToastXml.Build("phone", new AppNotification
        {
            Data = new Dictionary<string, string> { ["type"] = Type, ["id"] = r.Id, ["extension"] = r.Extension, ["name"] = r.Name },
            Title = title,
            Body = body,
            Buttons = [new NotificationButton(CallAction, callLabel)],
        });

    public static string Tag(ColleagueReminder r) => NotificationTag.For("remind:" + r.Id);
}

/// <summary>Clock texts of reminders.</summary>
public static class PhoneReminders
{
    /// <summary>The due time as a local short time ("14:35").</summary>
    public static string ClockTime(long dueAt) =>
        DateTimeOffset.FromUnixTimeMilliseconds(dueAt).ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
}
