using Garvora.Phone.Calls;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.Push;

/// <summary>Вид push о звонке.</summary>
public enum CallPushType
{
    /// <summary>Звонок идёт: разбудить регистрацию и ждать INVITE.</summary>
    Incoming,
    /// <summary>Звонок снят до ответа.</summary>
    Cancel,
}

/// <summary>Push о звонке АТС: id звонка у АТС, бренд и подключение, линия и время отправки (мс).</summary>
public sealed record CallPush(
    CallPushType Type, string CallId, string? Brand, string? ConnectionId,
    string? Line, string? LineNumber, string? LineId, string? FreePhone, long AtMs)
{
    /// <summary>Тип push и уведомления звонка; отмена — <see cref="CancelType"/>.</summary>
    public const string IncomingType = "call";
    public const string CancelType = "call.cancel";

    /// <summary>Push звонка из полей тела или данных уведомления; без <c>callId</c> — null.</summary>
    internal static CallPush? Of(IReadOnlyDictionary<string, string> d)
    {
        var type = d.GetValueOrDefault("type") switch { IncomingType => CallPushType.Incoming, CancelType => CallPushType.Cancel, _ => (CallPushType?)null };
        if (type is null || d.GetValueOrDefault("callId") is not { Length: > 0 } id) return null;
        return new CallPush(type.Value, id, d.GetValueOrDefault("brand"), d.GetValueOrDefault("connectionId"),
            d.GetValueOrDefault("line"), d.GetValueOrDefault("lineNumber"), d.GetValueOrDefault("lineId"),
            d.GetValueOrDefault("freePhone"), long.TryParse(d.GetValueOrDefault("at"), out var at) ? at : 0);
    }
}

/// <summary>Нажатие уведомления о звонке: push и «ответить» (иначе — просто открыть).</summary>
public sealed record PhoneWakeActivation(CallPush Push, bool Answer)
{
    public const string AnswerAction = "answer";

    public static PhoneWakeActivation? FromArgs(IEnumerable<string> args) =>
        NotificationLaunch.FromArgs(args, PushJson.Surface) is { } a && CallPush.Of(a.Data) is { Type: CallPushType.Incoming } push
            ? new PhoneWakeActivation(push, a.Action == AnswerAction)
            : null;
}

/// <summary>Что сделать с пришедшим по SIP звонком, о котором уже был push.</summary>
public enum WakeInviteAction
{
    /// <summary>Звонит как обычно.</summary>
    None,
    /// <summary>Человек уже нажал «ответить» на уведомлении.</summary>
    AnswerNow,
    /// <summary>Человек отклонил звонок на уведомлении: отклонить как занято.</summary>
    DeclineFromCard,
    /// <summary>Звонок отменён до прихода INVITE: тихо отклонить опоздавший вызов.</summary>
    CloseCardDeclined,
    /// <summary>Звонок уже принят в другом месте: снять вызов у всех.</summary>
    CloseCardAccepted,
}

/// <summary>Решение по push: разбудить регистрацию, ответить на уже пришедший звонок, счесть пропущенным, ждать INVITE (мс).</summary>
public sealed record WakePushOutcome(bool Register, string? AnswerNow, bool Missed, int? WaitMs);

/// <summary>Разбор попытки, не ставшей звонком: звонок, бренд, исход, когда пришёл push, когда закончилась, шаги.</summary>
public sealed record WakeTrace(string CallId, string? Brand, string Outcome, long PushAtMs, long EndedAtMs, IReadOnlyList<string> Steps);

/// <summary>Звонки, о которых пришёл push, до прихода их INVITE или конца попытки.</summary>
public sealed class PushCallBook
{
    /// <summary>Одна попытка: push, когда получен, и что с ней случилось.</summary>
    public sealed class Entry(CallPush push, long atMs)
    {
        public CallPush Push { get; } = push;
        public long AtMs { get; } = atMs;
        public bool Answer { get; set; }
        public bool Invited { get; set; }
        public bool Cancelled { get; set; }
        public List<string> Steps { get; } = [];
    }

    private readonly Dictionary<string, Entry> _byCall = new(StringComparer.Ordinal);

    public Entry? this[string callId] => _byCall.GetValueOrDefault(callId);

    public IReadOnlyCollection<Entry> All => _byCall.Values;

    /// <summary>Новая попытка или та же, если push повторился.</summary>
    public Entry Put(CallPush push, long nowMs)
    {
        if (!_byCall.TryGetValue(push.CallId, out var e)) _byCall[push.CallId] = e = new Entry(push, nowMs);
        return e;
    }

    public bool Remove(string callId, out Entry? entry) => _byCall.Remove(callId, out entry);
}

/// <summary>
/// Гонка push и SIP: push будит регистрацию и ждёт INVITE; пришёл — звонок идёт как обычно (или сразу ответ,
/// если человек уже нажал «ответить»); не пришёл за отведённое время — попытка считается пропущенной.
/// </summary>
public sealed class PhoneWakeFlow(
    PushCallBook book, Action<string>? trace = null, ICollection<WakeTrace>? traces = null, Func<DateTimeOffset>? now = null)
{
    /// <summary>Сколько ждать INVITE после push; при холодном старте процесса — дольше.</summary>
    public const int InviteWaitMs = 12_000;
    public const int ColdInviteWaitMs = 25_000;

    /// <summary>Push старше этого пришёл, когда звонок уже кончился.</summary>
    public const long LateMs = 45_000;

    private long Now => (now?.Invoke() ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();

    /// <summary>Push о звонке из тела push; не он — null.</summary>
    public static CallPush? FromRaw(string json) => PushJson.Fields(json) is { } d ? CallPush.Of(d) : null;

    public WakePushOutcome OnPush(CallPush push, bool answer, IReadOnlyList<PhoneCallView> calls, bool cold = false)
    {
        // The INVITE won the race: nothing to wait for; a pressed "answer" answers it now.
        if (calls.FirstOrDefault(c => c.PbxCallId == push.CallId) is { } live)
        {
            trace?.Invoke($"push {push.CallId}: звонок уже здесь");
            return new WakePushOutcome(false, answer ? live.Id : null, false, null);
        }
        var e = book.Put(push, Now);
        e.Answer |= answer;
        if (push.AtMs > 0 && Now - push.AtMs > LateMs)
        {
            e.Steps.Add("late");
            return new WakePushOutcome(false, null, true, null);
        }
        e.Steps.Add(answer ? "push+answer" : "push");
        trace?.Invoke($"push {push.CallId}: будим регистрацию, ждём INVITE");
        return new WakePushOutcome(true, null, false, cold ? ColdInviteWaitMs : InviteWaitMs);
    }

    /// <summary>Отмена до INVITE; true — попытка ещё отслеживалась.</summary>
    public bool OnCancel(string callId)
    {
        if (book[callId] is not { Invited: false } e) return false;
        e.Cancelled = true;
        e.Steps.Add("cancel");
        return true;
    }

    public WakeInviteAction OnInvite(PhoneCallView call)
    {
        if (call.PbxCallId is not { } id || book[id] is not { } e) return WakeInviteAction.None;
        e.Invited = true;
        e.Steps.Add("invite");
        return e.Cancelled ? WakeInviteAction.CloseCardDeclined : e.Answer ? WakeInviteAction.AnswerNow : WakeInviteAction.None;
    }

    /// <summary>Звонки движка: пришедший — отмечен, закончившийся после прихода — попытка закрыта.</summary>
    public void Observe(IReadOnlyList<PhoneCallView> calls)
    {
        foreach (var e in book.All.ToList())
        {
            if (calls.Any(c => c.PbxCallId == e.Push.CallId)) e.Invited = true;
            else if (e.Invited) book.Remove(e.Push.CallId, out _);
        }
    }

    /// <summary>Исход попытки на момент отказа таймера.</summary>
    public string TimeoutOutcome(string callId) => book[callId] switch
    {
        { Invited: true } => "invited",
        { Cancelled: true } => "cancelled",
        _ => "no-invite",
    };

    /// <summary>Таймер ожидания INVITE истёк; true — звонок так и не пришёл и считается пропущенным.</summary>
    public bool OnInviteTimeout(string callId)
    {
        if (book[callId] is not { } e || e.Invited) return false;
        e.Steps.Add("timeout");
        return true;
    }

    /// <summary>Закрыть попытку; разбор — только если звонок так и не пришёл.</summary>
    public WakeTrace? EndAttempt(string callId, string outcome)
    {
        if (!book.Remove(callId, out var e) || e!.Invited) return null;
        var t = new WakeTrace(callId, e.Push.Brand, outcome, e.Push.AtMs > 0 ? e.Push.AtMs : e.AtMs, Now, [.. e.Steps]);
        traces?.Add(t);
        trace?.Invoke($"push {callId}: попытка без звонка — {outcome}");
        return t;
    }
}
