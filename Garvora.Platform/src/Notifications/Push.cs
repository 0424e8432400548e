/*
 * Contracts for push registration: a provider that reports whether it is available and yields or
 * rotates a token, a store that loads and saves PushState, and the result codes a sync can report.
 */
namespace Garvora.Platform.Notifications;

/// <summary>Поставщик push-токена.</summary>
public interface IPushProvider
{
    string Id { get; }

    Task<bool> IsAvailableAsync(CancellationToken ct = default);

    Task<string?> TokenAsync(CancellationToken ct = default);

    Task<bool> RotateAsync(CancellationToken ct = default);
}

/// <summary>Хранилище состояния push-регистрации.</summary>
public interface IPushStateStore
{
    Task<PushState> LoadAsync(CancellationToken ct = default);

    Task SaveAsync(PushState state, CancellationToken ct = default);
}

/// <summary>Итог синхронизации push-регистрации.</summary>
public enum PushSyncResult
{
    Registered = 0,
    Unchanged = 1,
    SignedOut = 2,
    NoProvider = 3,
    NoToken = 4,
    RotateFailed = 5,
    Failed = 6,
    Rejected = 7,
}
