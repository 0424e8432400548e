using System.Text;

namespace Garvora.Platform.Notifications;

/// <summary>Общий с сервером и Windows-приложением договор о ссылках уведомлений.</summary>
public static class PushContract
{
    /// <summary>Собственная схема поверхности: <c>phone</c> → <c>garvora-phone</c>.</summary>
    public static string Protocol(string surface) => "garvora-" + surface.ToLowerInvariant();
}

/// <summary>Нажатие на уведомление: действие, вид уведомления (<c>type</c>) и его данные.</summary>
public sealed record NotificationActivation(string Action, string Type, IReadOnlyDictionary<string, string> Data);

/// <summary>
/// Ссылки активации уведомлений: <c>garvora-&lt;surface&gt;://action/&lt;action&gt;?ключ=значение&amp;…</c>.
/// </summary>
public static class NotificationLaunch
{
    /// <summary>Действие нажатия на само уведомление, не на кнопку.</summary>
    public const string OpenAction = "open";

    /// <summary>Ссылка активации для действия и данных уведомления.</summary>
    internal static string Url(string surface, string action, IReadOnlyDictionary<string, string> data)
    {
        var sb = new StringBuilder(PushContract.Protocol(surface)).Append("://action/").Append(Uri.EscapeDataString(action));
        var sep = '?';
        foreach (var (k, v) in data)
        {
            sb.Append(sep).Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v));
            sep = '&';
        }
        return sb.ToString();
    }

    /// <summary>Разбор ссылки активации этой поверхности; чужая схема, не <c>action</c> или пустое действие — null.</summary>
    public static NotificationActivation? Parse(string url, string surface)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
            || u.Scheme != PushContract.Protocol(surface) || u.Host != "action")
            return null;
        var action = Uri.UnescapeDataString(u.AbsolutePath.Trim('/'));
        if (action.Length == 0) return null;
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // A key without '=' carries an empty value; a repeated key keeps its last value.
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            data[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return new NotificationActivation(action, data.GetValueOrDefault("type") ?? "", data);
    }

    /// <summary>Первая ссылка активации этой поверхности среди аргументов запуска.</summary>
    public static NotificationActivation? FromArgs(IEnumerable<string> args, string surface)
        => args.Select(a => Parse(a, surface)).FirstOrDefault(a => a is not null);
}
