using Garvora.Phone.Emergency;

namespace Garvora.Phone.Handoff;

/// <summary>Откуда пришла просьба позвонить.</summary>
public enum CallOrigin
{
    /// <summary>Ссылка <c>tel:</c> и подобные из другой программы.</summary>
    Link,
    /// <summary>«Перезвонить» из уведомления о пропущенном.</summary>
    Missed,
}

/// <summary>
/// Просьба позвонить снаружи окна: номер, откуда, имя и <paramref name="Source"/> — кто попросил
/// (<c>shortcut</c>, <c>missed</c>, <c>business</c>, <c>work</c> или имя другой программы).
/// </summary>
public sealed record CallRequest(string Number, CallOrigin Origin, string? DisplayName = null, string? Source = null);

/// <summary>
/// Разбор ссылок звонка: <c>tel:</c>, <c>callto:</c>, <c>phone:</c> (регистр схемы не важен, <c>//</c> после
/// схемы допускается). Параметры <c>?name=…&amp;source=…</c> дают имя и источник.
/// </summary>
public static class CallRequestParser
{
    private static readonly string[] Schemes = ["tel", "callto", "phone"];

    /// <summary>Просьба звонка из аргумента; не ссылка звонка или в ней нет номера — null.</summary>
    public static CallRequest? Parse(string arg)
    {
        if (Body(arg) is not { } body) return null;
        var query = body.IndexOf('?');
        var number = DialTarget(Uri.UnescapeDataString(query < 0 ? body : body[..query]).Split(';')[0]);
        if (number is null) return null;
        string? name = null, source = null;
        if (query >= 0)
            foreach (var pair in body[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                var value = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                if (value.Length == 0) continue;
                switch (pair[..eq].ToLowerInvariant())
                {
                    case "name": name = value; break;
                    case "source": source = value; break;
                }
            }
        return new CallRequest(number, CallOrigin.Link, name, source);
    }

    /// <summary>Ссылка звонка без номера (<c>tel:</c> пустая или без цифр): открыть набор пустым.</summary>
    public static bool IsLinkWithoutNumber(string arg) => Body(arg) is not null && Parse(arg) is null;

    /// <summary>
    /// Что набирать из введённого: без пробелов, дефисов, скобок и точек; <c>+</c> только в начале. Нет
    /// цифр или остались посторонние знаки (кроме <c>*</c>, <c>#</c> и адреса после <c>@</c>) — null.
    /// </summary>
    public static string? DialTarget(string typed)
    {
        var at = typed.IndexOf('@');
        var user = (at < 0 ? typed : typed[..at]).Trim();
        var plus = user.StartsWith('+');
        var digits = new string(user.Where(c => !char.IsWhiteSpace(c) && c is not ('-' or '(' or ')' or '.' or '/')).ToArray())
            .TrimStart('+');
        if (!digits.Any(char.IsAsciiDigit) || !digits.All(c => char.IsAsciiDigit(c) || c is '*' or '#')) return null;
        return (plus ? "+" : "") + digits + (at < 0 ? "" : typed[at..].Trim());
    }

    /// <summary>Часть ссылки после схемы (без <c>//</c>); не ссылка звонка — null.</summary>
    private static string? Body(string arg)
    {
        var s = arg.Trim();
        var colon = s.IndexOf(':');
        if (colon <= 0 || !Schemes.Contains(s[..colon], StringComparer.OrdinalIgnoreCase)) return null;
        return s[(colon + 1)..].TrimStart('/');
    }
}

/// <summary>Куда вести просьбу звонка.</summary>
public enum CallRouteKind
{
    /// <summary>Открыть набор с этим номером: человек сам нажмёт «Позвонить».</summary>
    Number,
    /// <summary>Экстренный номер: окно «с компьютера нельзя», не набирать.</summary>
    Emergency,
    /// <summary>Просьба от названного источника: спросить и позвонить.</summary>
    Confirm,
}

/// <summary>Решение по просьбе звонка: вид и номер (для экстренного — нормализованный).</summary>
public sealed record CallRoute(CallRouteKind Kind, string Number);

/// <summary>Маршрут просьбы звонка.</summary>
public static class CallRoutes
{
    /// <summary>Экстренный — всегда окно; с источником — подтверждение; голая ссылка — в набор.</summary>
    public static CallRoute Of(CallRequest request, IReadOnlyList<string> emergencyCountries) =>
        EmergencyNumbers.IsEmergency(request.Number, emergencyCountries)
            ? new CallRoute(CallRouteKind.Emergency, EmergencyNumbers.Normalize(request.Number.Split('@')[0]))
            : new CallRoute(request.Source is null ? CallRouteKind.Number : CallRouteKind.Confirm, request.Number);
}

/// <summary>Кто открывает ссылки <c>tel:</c> в системе.</summary>
public enum TelLinkState
{
    /// <summary>Этот телефон.</summary>
    Ready,
    /// <summary>Никто не назначен: система спросит.</summary>
    Ask,
    /// <summary>Другое приложение.</summary>
    Other,
}

/// <summary>Назначение ссылок <c>tel:</c>; <paramref name="App"/> — имя другого приложения, если известно.</summary>
public sealed record TelLinkStatus(TelLinkState State, string? App = null);

/// <summary>Правила подсказки про ссылки <c>tel:</c>.</summary>
public static class TelLinks
{
    /// <summary>Подсказка — пока её не закрыли, звонка нет и ссылки открывает не этот телефон.</summary>
    public static bool ShowHint(bool dismissed, TelLinkState state, bool callLive) =>
        !dismissed && !callLive && state != TelLinkState.Ready;
}
