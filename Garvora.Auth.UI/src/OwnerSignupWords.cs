using System;
using System.Globalization;
using System.Linq;
using Garvora.Auth.Account;
using Garvora.Auth.Screens;
using Garvora.Auth.UI.Strings;
using Garvora.UI.Localization;

namespace Garvora.Auth.UI;

/// <summary>Maps the wizard's <b>view models</b> — keys and codes, never text — to text.
/// The one place a business type's label and a server code meet the dictionary; the screens
/// stay free of either.</summary>
internal static class OwnerSignupWords
{
    /// <summary>The wizard's four steps — the screen only knows a step number, never that
    /// there are four, so this is not a literal there.</summary>
    public const int TotalSteps = 4;

    /// <summary>A collection's own label key, or <c>null</c> to keep the caller's fallback.</summary>
    public static string? Label(string? labelKey)
    {
        // A blank key gives null, so the caller's own fallback text stays.
        if (string.IsNullOrWhiteSpace(labelKey))
        {
            return null;
        }
        // Ordinal prefix match. For example, "ownerSignup.businessType.fine_dining" becomes
        // Key("Type", "fine_dining"), which is "TypeFineDining" if the table defines it.
        if (labelKey.StartsWith("ownerSignup.businessType.", StringComparison.Ordinal))
        {
            return Key("Type", labelKey["ownerSignup.businessType.".Length..]);
        }
        if (labelKey.StartsWith("ownerSignup.businessGroup.", StringComparison.Ordinal))
        {
            return Key("Group", labelKey["ownerSignup.businessGroup.".Length..]);
        }
        // A key with any other prefix is not this wizard's, so the caller's fallback stands.
        return null;
    }

    /// <summary>One choice's text: its own <c>labelKey</c> first, then the key its id names.</summary>
    public static string BusinessType(BusinessTypeChoice c) => Label(c.LabelKey) ?? Key("Type", c.Id)!;

    /// <summary>A group badge by its own key, or <c>null</c> when there is none.</summary>
    public static string BusinessGroup(string group) => Key("Group", group)!;

    /// <summary>One key's own number, interpolated into the locale language's own plural
    /// category. Null for a key without a message of its own.</summary>
    public static string? Limit(string key, long n) => key switch
    {
        "locations" => OwnerSignupStrings.LimitLocations(n),
        "menuItems" => OwnerSignupStrings.LimitMenuItems(n),
        "devices" => OwnerSignupStrings.LimitDevices(n),
        _ => null,
    };

    /// <summary>
    /// Null counts as the first stage. Any stage this switch does not name, including new ones,
    /// shows the third stage text.
    /// </summary>
    public static string Stage(string stage) => stage switch
    {
        "reserve_location_id" or null => OwnerSignupStrings.CreatingStage1,
        "user_profile" or "location_canon" => OwnerSignupStrings.CreatingStage2,
        _ => OwnerSignupStrings.CreatingStage3,
    };

    /// <summary>Which number the bar shows for each step — page 4's code is the same
    /// third step as its sheet.</summary>
    public static int StepNumber(OwnerSignupStep step, SignInPage page) => step switch
    {
        OwnerSignupStep.Origin => 1,
        OwnerSignupStep.Account when page == SignInPage.RecoveryCode => 3,
        OwnerSignupStep.Account => 2,
        OwnerSignupStep.Summary => 4,
        _ => 0,
    };

    /// <summary>One progress problem as words: each code means what its step asked for.</summary>
    public static string Problem(OwnerSignupProblem p) => p.Kind switch
    {
        OwnerSignupProblemKind.RegistrationClosed => OwnerSignupStrings.ErrRegistrationClosed,
        OwnerSignupProblemKind.Offline => OwnerSignupStrings.Offline,
        OwnerSignupProblemKind.CountryInvalid => OwnerSignupStrings.CountryHint,
        OwnerSignupProblemKind.CompanyNameRequired => OwnerSignupStrings.CompanyNameRequired,
        OwnerSignupProblemKind.CompanyNameTooLong => OwnerSignupStrings.CompanyNameTooLong(120),
        OwnerSignupProblemKind.BusinessTypeRequired => OwnerSignupStrings.BusinessTypeHint,
        OwnerSignupProblemKind.CloudMismatch => OwnerSignupStrings.ErrCloudMismatch(p.Brand ?? ""),
        OwnerSignupProblemKind.ManagedIdentity => OwnerSignupStrings.ErrManagedIdentity,
        OwnerSignupProblemKind.InputConflict => OwnerSignupStrings.ErrInputConflict,
        OwnerSignupProblemKind.IdempotencyConflict => OwnerSignupStrings.ErrIdempotencyConflict,
        OwnerSignupProblemKind.Validation when p.Reason == "business_type_unknown" => OwnerSignupStrings.ErrBusinessTypeUnknown,
        OwnerSignupProblemKind.ReauthRequired => AccountDeletionStrings.ErrReauthRequired,
        OwnerSignupProblemKind.ServerUnreachable => OwnerSignupStrings.Offline,
        OwnerSignupProblemKind.Other => p.Code switch
        {
            "rate_limited" => OwnerSignupStrings.ErrRateLimited,
            "storage_unavailable" or "dependency_unavailable" => OwnerSignupStrings.ErrServiceUnavailable,
            "offline" => OwnerSignupStrings.Offline,
            _ => OwnerSignupStrings.ErrUnknown,
        },
        _ => OwnerSignupStrings.ErrUnknown,
    };

    /// <summary>Whether the same answer — the same screen — is worth asking again.</summary>
    public static bool Retryable(OwnerSignupProblem p) => p.Kind is
        OwnerSignupProblemKind.Offline or OwnerSignupProblemKind.ServerUnreachable ||
        (p.Kind == OwnerSignupProblemKind.Other && p.Retryable);

    /// <summary>One account message as words: the password rules by their meaning, the
    /// server's answer by its code — never by its text.</summary>
    public static string? Account(SignInMessage m) => m.Kind switch
    {
        SignInMessageKind.None => null,
        SignInMessageKind.PasswordRule => OwnerSignupStrings.PasswordRule,
        SignInMessageKind.PasswordMismatch => OwnerSignupStrings.PasswordMismatch,
        SignInMessageKind.Offline => OwnerSignupStrings.Offline,
        SignInMessageKind.CodeSent => m.Detail switch
        {
            "email_taken" => OwnerSignupStrings.EmailTaken,
            "weak_password" => OwnerSignupStrings.PasswordRule,
            "code_wrong" or "code_expired" => OwnerSignupStrings.ConfirmWrong,
            "busy" => OwnerSignupStrings.ErrRateLimited,
            "invalid" => OwnerSignupStrings.EmailInvalid,
            _ => OwnerSignupStrings.ErrUnknown,
        },
        _ => SignInTexts.Of(m),
    };

    /// <summary>Whether the email's availability answer is a registered state rather than
    /// the typing resting.</summary>
    public static bool EmailTaken(SignInMessage m) =>
        m.Kind == SignInMessageKind.CodeSent && m.Detail == "email_taken";

    /// <summary>
    /// The region name for an ISO region code, in the app's language where the runtime can give it.
    /// </summary>
    public static string CountryName(string code)
    {
        try
        {
            var region = new RegionInfo(code);
            // The app's own language first: when the runtime's UI language is the same, its
            // display name; otherwise the English or the region's own name.
            var app = GarvoraLanguage.Culture;
            // Only the two-letter language is compared, so "en-GB" against "en-US" counts as the
            // same language and DisplayName is used.
            if (string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                              app.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            {
                return region.DisplayName;
            }
            return app.TwoLetterISOLanguageName == "en" ? region.EnglishName : region.NativeName;
        }
        catch (ArgumentException)
        {
            // RegionInfo throws ArgumentException for a code it does not know.
            return code; // A code this runtime does not name is shown as it is.
        }
    }

    /// <summary>A collection's own key: the prefix plus its id's segments upper-cased —
    /// the SAME code, nothing smarter: an id whose key nothing defines must stay visibly
    /// unmapped, not wear a sibling's spelling.</summary>
    private static string? Key(string prefix, string? id)
    {
        // A blank id maps to no key, and the caller then gets null.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }
        // RemoveEmptyEntries leaves each segment at least one character long, so p[0] cannot
        // throw. For example, "__fine__dining" still becomes "FineDining". Only each segment's
        // first letter is upper-cased; the rest keeps its case. At most 45 segments are split out,
        // and the last keeps any remaining underscores.
        var suffix = string.Concat(id.Split('_', 45, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
        var key = prefix + suffix;
        // A key counts only when the "en" table defines it itself. Any other id yields null
        // instead of a near match.
        return OwnerSignupStrings.Table.HasOwn(key, "en") ? OwnerSignupStrings.Table.Get(key) : null;
    }
}
