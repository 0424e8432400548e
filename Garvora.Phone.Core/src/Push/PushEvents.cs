using System.Text.Json;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.Push;

/// <summary>Что сделать с событием АТС.</summary>
public enum PbxEventAction
{
    /// <summary>Ничего.</summary>
    None,
    /// <summary>Повтор уже полученного события.</summary>
    Ignore,
    /// <summary>Тихо обновить журнал звонков.</summary>
    RefreshLog,
    /// <summary>Открыть журнал с событием «автоответ, пока вас не было».</summary>
    AaAbsent,
    /// <summary>Открыть свежий список звонков.</summary>
    OpenCalls,
}

/// <summary>
/// Событие АТС из push или из нажатого уведомления: id события, вид (<c>missed</c>, <c>voicemail</c>,
/// <c>aa_absent</c>, …) и все поля как пришли.
/// </summary>
public sealed record PbxEventPush(string EventId, string Kind, IReadOnlyDictionary<string, string> Data)
{
    /// <summary>Тип push и уведомления события АТС.</summary>
    public const string Type = "pbx.event";

    /// <summary>Вид «автоответ, пока вас не было».</summary>
    public const string AaAbsentKind = "aa_absent";

    /// <summary>Пришло в фоне: журнал обновляется тихо.</summary>
    public PbxEventAction OnRaw() => PbxEventAction.RefreshLog;

    /// <summary>Человек нажал уведомление: автоответ — в журнал с событием, прочее — в список звонков.</summary>
    public PbxEventAction OnClick() => Kind == AaAbsentKind ? PbxEventAction.AaAbsent : PbxEventAction.OpenCalls;

    /// <summary>Событие из тела push (JSON-объект с <c>type</c> = <see cref="Type"/>, <c>eventId</c> и <c>kind</c>).</summary>
    public static PbxEventPush? FromRaw(string json) =>
        PushJson.Fields(json) is { } data && data.GetValueOrDefault("type") == Type ? Of(data) : null;

    /// <summary>Событие из ссылки нажатого уведомления среди аргументов запуска.</summary>
    public static PbxEventPush? FromArgs(IEnumerable<string>? args) =>
        args is not null && NotificationLaunch.FromArgs(args, PushJson.Surface) is { Type: Type } a ? Of(a.Data) : null;

    private static PbxEventPush? Of(IReadOnlyDictionary<string, string> data) =>
        data.GetValueOrDefault("kind") is { Length: > 0 } kind
            ? new PbxEventPush(data.GetValueOrDefault("eventId") ?? "", kind, data)
            : null;
}

/// <summary>Отсев повторов событий АТС по id (<see cref="PushRules.FirstDelivery"/>).</summary>
public sealed class PbxEventDedup(Func<DateTimeOffset>? now = null)
{
    private Dictionary<string, long> _seen = new(StringComparer.Ordinal);

    /// <summary>Первое ли это получение события; событие без id всегда новое.</summary>
    public bool Fresh(PbxEventPush ev)
    {
        (var fresh, _seen) = PushRules.FirstDelivery(_seen, ev.EventId, (now?.Invoke() ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds());
        return fresh;
    }
}

/// <summary>Здоровье канала входящих на этом ПК для сервера: показываются ли уведомления, есть ли микрофон (null — неизвестно).</summary>
public sealed record PhonePushHealth(bool? Notifications, bool? Mic);

/// <summary>Разбор тела push: плоский JSON-объект, значения — строками.</summary>
internal static class PushJson
{
    /// <summary>Поверхность ссылок уведомлений телефона.</summary>
    public const string Surface = "phone";

    public static Dictionary<string, string>? Fields(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var data = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Object or JsonValueKind.Array))
                    data[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
            return data;
        }
        catch (JsonException) { return null; }
    }
}
