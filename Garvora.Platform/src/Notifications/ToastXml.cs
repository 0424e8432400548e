using System.Xml.Linq;

namespace Garvora.Platform.Notifications;

/// <summary>XML тоста Windows из <see cref="AppNotification"/> — общий формат показа на обеих платформах.</summary>
public static class ToastXml
{
    /// <summary>
    /// The body click and every button carry an activation URL with the notification's data; a high
    /// notification gets the "urgent" scenario.
    /// </summary>
    public static string Build(string surface, AppNotification n)
    {
        var toast = new XElement("toast",
            new XAttribute("launch", NotificationLaunch.Url(surface, NotificationLaunch.OpenAction, n.Data)),
            new XAttribute("activationType", "protocol"),
            n.High ? new XAttribute("scenario", "urgent") : null,
            new XElement("visual", new XElement("binding", new XAttribute("template", "ToastGeneric"),
                new[] { n.Title, n.Body }.Where(t => t is not null).Select(t => new XElement("text", t)))),
            n.Buttons.Count == 0 ? null : new XElement("actions", n.Buttons.Select(b => new XElement("action",
                new XAttribute("content", b.Label),
                new XAttribute("arguments", NotificationLaunch.Url(surface, b.Action, n.Data)),
                new XAttribute("activationType", "protocol")))),
            n.Silent ? new XElement("audio", new XAttribute("silent", "true")) : null);
        return toast.ToString(SaveOptions.DisableFormatting);
    }
}
