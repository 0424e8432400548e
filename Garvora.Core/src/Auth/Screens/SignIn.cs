namespace Garvora.Auth.Screens;

/// <summary>The owner signup wizard's steps.</summary>
public enum OwnerSignupStep
{
    Origin,
    Account,
    Summary,
}

/// <summary>The page a sign-in shows: the e-mail entry, or the code sent to confirm it.</summary>
public enum SignInPage
{
    Email,
    RecoveryCode,
}

/// <summary>What a sign-in message says; the words come from its kind, never from the server.</summary>
public enum SignInMessageKind
{
    None,
    PasswordRule,
    PasswordMismatch,
    Offline,
    CodeSent,
}

/// <summary>One sign-in message: its kind and, for a server answer, the answer's code.</summary>
public sealed record SignInMessage(SignInMessageKind Kind, string? Detail = null);
