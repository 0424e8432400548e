/*
 * Reads the fields a D-Bus notification needs out of Windows toast XML; Parse returns null when
 * the text is not XML or its root is not toast.
 */
using System.Xml;
using System.Xml.Linq;
using Garvora.Platform.Notifications;

namespace Garvora.Platform.Linux.Notifications;

/// <summary>Разобранный XML тоста Windows: серверу уведомлений D-Bus нужны
/// заголовок, текст, кнопки и сценарий.</summary>
public sealed record ToastContent(string? Title, string? Body, string? Launch, IReadOnlyList<NotificationButton> Buttons, string? Scenario, bool Silent)
{
	public static ToastContent? Parse(string toastXml)
	{
		XDocument x;
		try {
			x = XDocument.Parse(toastXml);
		} catch (XmlException) {
			return null;
		}
		var toast = x.Root;
		if (toast is null || toast.Name.LocalName != "toast") return null;
		// The first text element becomes the title and the second the body; any further ones are
		// ignored.
		var texts = toast.Descendants("text").Select(t => t.Value).ToList();
		var buttons = toast.Descendants("action")
			.Select(a => new NotificationButton(
				(string?)a.Attribute("arguments") ?? "",
				(string?)a.Attribute("content") ?? ""))
			.Where(b => b.Action.Length > 0)
			.ToList();
		return new ToastContent(
			texts.ElementAtOrDefault(0),
			texts.ElementAtOrDefault(1),
			(string?)toast.Attribute("launch"),
			buttons,
			(string?)toast.Attribute("scenario"),
			string.Equals((string?)toast.Element("audio")?.Attribute("silent"), "true", StringComparison.OrdinalIgnoreCase));
	}
}
