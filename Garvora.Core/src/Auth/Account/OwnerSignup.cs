namespace Garvora.Auth.Account;

/// <summary>One business type the signup offers: its id and, when it has one, its own label key.</summary>
public sealed record BusinessTypeChoice(string Id, string? LabelKey = null);

/// <summary>A failed signup step: what kind, the server's code and reason, the brand whose cloud
/// the account belongs to, and whether the server says asking again may help.</summary>
public sealed record OwnerSignupProblem(
    OwnerSignupProblemKind Kind,
    string? Code = null,
    string? Reason = null,
    string? Brand = null,
    bool Retryable = false);

/// <summary>What went wrong in an owner signup.</summary>
public enum OwnerSignupProblemKind
{
    RegistrationClosed,
    Offline,
    CountryInvalid,
    CompanyNameRequired,
    CompanyNameTooLong,
    BusinessTypeRequired,
    CloudMismatch,
    ManagedIdentity,
    InputConflict,
    IdempotencyConflict,
    Validation,
    ReauthRequired,
    ServerUnreachable,
    Other,
}
