namespace Garvora.Auth.Account;

/// <summary>Where an account deletion stands on the server.</summary>
public enum DeletionState
{
    Accepted,
    InProgress,
    Stalled,
    Completed,
}

/// <summary>A deletion's status; <paramref name="RefundStatus"/> is the server's refund code
/// (<c>pending</c>, <c>completed</c>, <c>failed</c>) or null when there is nothing to refund.</summary>
public sealed record DeletionStatus(DeletionState State, string? RefundStatus = null);

/// <summary>Why a deletion step failed.</summary>
public abstract record DeletionProblem
{
    private DeletionProblem() { }

    /// <summary>The deletion status could not be read.</summary>
    public sealed record StatusUnavailable : DeletionProblem;

    /// <summary>The server refused: its error code and, for some codes, the reason.</summary>
    public sealed record Server(string Code, string? Reason = null) : DeletionProblem;

    /// <summary>Signing in again to confirm the deletion failed.</summary>
    public sealed record Reauth(ReauthProblem Problem) : DeletionProblem;
}

/// <summary>Why the repeated sign-in before a deletion failed.</summary>
public enum ReauthProblem
{
    AuthFailed,
    TotpFailed,
    AccountMismatch,
    RateLimited,
    Offline,
    UnsupportedMethod,
}
