/*
 * Turns account kinds, deletion states, refund statuses, deletion problems and stall times into
 * localized text from the deletion string tables. Server answers are matched by their code and
 * reason strings, and the server's own message text is never shown. Each switch ends in a
 * catch-all that gives a generic string, or null for the refund line. The methods share no state;
 * only `When` reads the app culture and the local time zone.
 */
using System;
using Garvora.Auth.Account;
using Garvora.Auth.UI.Strings;
using Garvora.UI.Localization;

namespace Garvora.Auth.UI;

/// <summary>Maps account and deletion answers to words, never to the server's text.</summary>
internal static class AccountDeletionWords
{
    /// <summary>
    /// Any kind other than Company or OwnerLogin, including values added later, gets the
    /// device-disconnect title.
    /// </summary>
    public static string Entry(AccountKind kind) => kind switch
    {
        AccountKind.Company => AccountDeletionStrings.DeleteCompany,
        AccountKind.OwnerLogin => AccountDeletionStrings.DeleteLogin,
        _ => AccountDeletionStrings.DeviceTitle,
    };

    /// <summary>
    /// The ids follow the same three cases as `Entry`, so the label and its id agree for every
    /// kind, and the fallback also gives "account.disconnectDevice".
    /// </summary>
    public static string EntryId(AccountKind kind) => kind switch
    {
        AccountKind.Company => "account.deleteCompany",
        AccountKind.OwnerLogin => "account.deleteLogin",
        _ => "account.disconnectDevice",
    };

    /// <summary>
    /// Any state not listed here, not just Accepted itself, shows the Accepted text.
    /// </summary>
    public static string State(DeletionState state) => state switch
    {
        DeletionState.InProgress => AccountDeletionStrings.InProgress,
        DeletionState.Stalled => AccountDeletionStrings.Stalled,
        DeletionState.Completed => AccountDeletionStrings.Completed,
        _ => AccountDeletionStrings.Accepted,
    };

    /// <summary>The refund status of a billed definitive deletion; absent for every account
    /// without billing or with nothing to refund — the screen then shows no refund line at all.</summary>
    public static string? Refund(DeletionStatus status) => status.RefundStatus switch
    {
        "pending" => AccountDeletionStrings.RefundPending,
        "completed" => AccountDeletionStrings.RefundCompleted,
        "failed" => AccountDeletionStrings.RefundFailed,
        _ => null,
    };

    /// <summary>
    /// A null problem returns null through the null-forgiving operator, so callers must check for
    /// it. "auth_required" is specific only with reason "account_deleted" and otherwise falls to
    /// ErrUnknown. "scope_forbidden" is narrowed by reason: for example, reason "protected_account"
    /// gives ErrProtectedAccount, and any other reason gives the generic ErrScopeForbidden. A wrong
    /// TOTP code reuses the shared sign-in string.
    /// </summary>
    public static string Problem(DeletionProblem? problem) => problem switch
    {
        null => null!,
        DeletionProblem.StatusUnavailable => AccountDeletionStrings.StatusUnavailable,
        DeletionProblem.Server s => s.Code switch
        {
            "offline" => AccountDeletionStrings.ErrOffline,
            "rate_limited" => AccountDeletionStrings.ErrRateLimited,
            "reauth_required" => AccountDeletionStrings.ErrReauthRequired,
            "idempotency_conflict" => AccountDeletionStrings.ErrConflict,
            "validation_failed" => AccountDeletionStrings.ErrAckChanged,
            "storage_unavailable" or "dependency_unavailable" => AccountDeletionStrings.ErrServiceUnavailable,
            "auth_required" when s.Reason == "account_deleted" => AccountDeletionStrings.ErrAccountDeleted,
            "scope_forbidden" => s.Reason switch
            {
                "partner_last_admin" => AccountDeletionStrings.ErrPartnerLastAdmin,
                "protected_account" => AccountDeletionStrings.ErrProtectedAccount,
                "showcase_locked" => AccountDeletionStrings.ErrShowcaseLocked,
                "identity_owns_account" => AccountDeletionStrings.ErrIdentityOwnsAccount,
                _ => AccountDeletionStrings.ErrScopeForbidden,
            },
            _ => AccountDeletionStrings.ErrUnknown,
        },
        DeletionProblem.Reauth r => r.Problem switch
        {
            ReauthProblem.AuthFailed => AccountDeletionStrings.BadCredentials,
            ReauthProblem.TotpFailed => Garvora.UI.Strings.AuthStrings.TotpWrongCode,
            ReauthProblem.AccountMismatch => AccountDeletionStrings.WrongAccount,
            ReauthProblem.RateLimited => AccountDeletionStrings.ErrRateLimited,
            ReauthProblem.Offline => AccountDeletionStrings.ErrOffline,
            ReauthProblem.UnsupportedMethod => AccountDeletionStrings.OtherWay,
            _ => AccountDeletionStrings.ErrUnknown,
        },
        _ => AccountDeletionStrings.ErrUnknown,
    };

    /// <summary>The stalled time in the app's own locale — nothing shows its UTC instant.</summary>
    public static string When(DateTimeOffset at) => at.ToLocalTime().ToString("g", GarvoraLanguage.Culture);
}
