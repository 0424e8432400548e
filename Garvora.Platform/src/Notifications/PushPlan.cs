using Garvora.Core.Telemetry;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Что делать после расчёта регистрации: сначала ротация, удаление прежней записи и отправка новой.
/// </summary>
public sealed record PushPlan(bool RotateFirst, bool DeletePrevious, bool Put);

/// <summary>
/// Сохранённая push-регистрация: кто, на какой установке и поверхности, через какого провайдера, с каким токеном
/// и когда она была сделана.
/// </summary>
public sealed record Registered(
    string Identity,
    string OwnerId,
    string InstallationId,
    string Surface,
    string Provider,
    string Token,
    long AtMs);

/// <summary>
/// Decides when to renew push registration and which event ids count as already seen.
/// </summary>
public static class PushRules
{
    /// <summary>
    /// Раз в полсуток регистрация повторяется, даже если ничего не изменилось.
    /// </summary>
    public const long RefreshIntervalMs = 12L * 60 * 60 * 1000;

    /// <summary>
    /// 7 days = 604,800,000 ms; Prune forgets ids that are this old or older.
    /// </summary>
    public const long SeenTtlMs = 7L * 24 * 3600 * 1000;
    /// <summary>
    /// Upper bound on remembered event ids; Prune keeps only the newest this many.
    /// </summary>
    public const int SeenMax = 500;

    /// <summary>
    /// Сравнивает прошлую регистрацию с текущим состоянием: смена личности или ожидающая ротация — ротация сначала;
    /// сменились провайдер, установка или поверхность — прежняя запись удаляется; новая отправляется, если записи
    /// не было, что-то поменялось, часы ушли назад или истёк интервал обновления.
    /// </summary>
    /// <param name="force">Отправить регистрацию в любом случае.</param>
    public static PushPlan Plan(
        Registered? prev, bool rotatePending, string identity, string installationId, string surface, string provider,
        string token, long nowMs, bool force = false)
    {
        var identityChanged = prev != null && prev.Identity != identity;
        var refresh = rotatePending || identityChanged;
        // Only counted when the identity is unchanged. An identity change already forces rotation,
        // so DeletePrevious stays false then.
        var critChanged = prev != null && !identityChanged
                                       && (prev.Provider != provider || prev.InstallationId != installationId
                                                                     || prev.Surface != surface);
        // A clock that went backwards also re-sends. Example: AtMs 1,000 and now 43,201,000 gives
        // a gap of 43,200,000, which equals RefreshIntervalMs, so Put is true.
        var refreshRequired = prev == null || identityChanged || critChanged || prev.Token != token
                                           || nowMs < prev.AtMs || nowMs - prev.AtMs >= RefreshIntervalMs;
        return new PushPlan(refresh, critChanged, force || refresh || refreshRequired);
    }

    /// <summary>
    /// Первое ли это получение события с таким id. Пустой id всегда считается новым.
    /// </summary>
    /// <returns>Признак первого получения и обновлённый набор увиденных id.</returns>
    public static (bool Fresh, Dictionary<string, long> Seen) FirstDelivery(
        IReadOnlyDictionary<string, long> seen, string eventId, long nowMs)
    {
        // Prune runs before the lookup, so an id older than SeenTtlMs counts as fresh again.
        var kept = Prune(seen, nowMs);
        if (string.IsNullOrWhiteSpace(eventId))
        {
            // A blank id is never stored, so it can never be reported as a repeat.
            return (true, kept);
        }

        if (kept.ContainsKey(eventId))
        {
            return (false, kept);
        }

        kept[eventId] = nowMs;
        // Prune runs again so the added id does not push the set past SeenMax.
        return (true, Prune(kept, nowMs));
    }

    /// <summary>
    /// Оставляет записи не из будущего и не старше срока давности; сверх предела остаются самые свежие.
    /// </summary>
    public static Dictionary<string, long> Prune(IReadOnlyDictionary<string, long> seen, long nowMs)
    {
        // Timestamps after nowMs are dropped explicitly. Their negative age is always below the
        // TTL, so they would otherwise never expire.
        var kept = seen.Where(p => p.Value <= nowMs && nowMs - p.Value < SeenTtlMs).ToList();
        if (kept.Count > SeenMax)
        {
            kept = kept.OrderByDescending(p => p.Value).Take(SeenMax).ToList();
        }

        // Ordinal keys, so ids that differ only in case or culture stay separate.
        return kept.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// События после курсора (ordinal-сравнение id); без курсора — все.
    /// </summary>
    public static IReadOnlyList<InboxEvent> After(IReadOnlyList<InboxEvent> events, string? cursor)
        => string.IsNullOrEmpty(cursor) ? events : [.. events.Where(e => string.CompareOrdinal(e.EventId, cursor) > 0)];
}
