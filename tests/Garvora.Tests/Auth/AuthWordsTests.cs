/*
 * Checks the exact texts that AccountDeletionWords and OwnerSignupWords give the deletion and
 * owner sign-up screens, row by row, including null where a screen should show nothing and the
 * generic fallback for codes they do not know. Both classes read the language set through
 * GarvoraLanguage.SetOverride, which is a static call and so is shared between tests. xUnit builds
 * a new instance for every test, so the constructor resets the language to English before each one
 * and Dispose clears it afterwards. The collection attribute keeps this class from running in
 * parallel with the other classes of that collection.
 */
using Garvora.Auth.Account;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.UI.Localization;

namespace Garvora.Tests.Auth;

[Collection(AuthSerial.Name)]
public sealed class AuthWordsTests : IDisposable
{
    public AuthWordsTests() => GarvoraLanguage.SetOverride("en");

    public void Dispose() => GarvoraLanguage.SetOverride(null);

    /// <summary>
    /// The German row expects the English texts, so a language without its own texts falls back to
    /// English. The Russian row shows that the same four calls follow the app language where texts
    /// exist. The last text carries the brand passed in.
    /// </summary>
    [Theory]
    [InlineData("en", "Deletion is taking longer than usual", "You are the partner's last administrator. Appoint another one first.",
        "Up to 5 locations", "Sign-up in your country goes through Acme. Sign up in the Acme app.")]
    [InlineData("ru", "Удаление идёт дольше обычного", "Вы последний администратор партнёра. Сначала назначьте другого.",
        "До 5 точек", "Регистрация в вашей стране идёт через Acme. Зарегистрируйтесь в приложении Acme.")]
    [InlineData("de", "Deletion is taking longer than usual", "You are the partner's last administrator. Appoint another one first.",
        "Up to 5 locations", "Sign-up in your country goes through Acme. Sign up in the Acme app.")]
    public void Words_follow_the_app_language_and_fall_back_to_english(
        string lang, string stalled, string lastAdmin, string limit, string cloud)
    {
        // This is set after the constructor's English default, so each row's language applies to
        // the four calls below.
        GarvoraLanguage.SetOverride(lang);
        Assert.Equal(stalled, AccountDeletionWords.State(DeletionState.Stalled));
        // The code "scope_forbidden" gives this text only with the reason "partner_last_admin".
        // With reason "other", the same code gives the generic rights text instead.
        Assert.Equal(lastAdmin, AccountDeletionWords.Problem(new DeletionProblem.Server("scope_forbidden", "partner_last_admin")));
        Assert.Equal(limit, OwnerSignupWords.Limit("locations", 5));
        Assert.Equal(cloud, OwnerSignupWords.Problem(new(OwnerSignupProblemKind.CloudMismatch, Brand: "Acme")));
    }

    /// <summary>
    /// The visible title and its id are checked from one row, so changing one for a kind without
    /// the other fails here.
    /// </summary>
    [Theory]
    [InlineData(AccountKind.Company, "Delete company", "account.deleteCompany")]
    [InlineData(AccountKind.OwnerLogin, "Delete my login", "account.deleteLogin")]
    [InlineData(AccountKind.Device, "Disconnect this device", "account.disconnectDevice")]
    public void Deletion_entry_title_and_id_stay_paired(AccountKind kind, string title, string id)
    {
        Assert.Equal(title, AccountDeletionWords.Entry(kind));
        Assert.Equal(id, AccountDeletionWords.EntryId(kind));
    }

    [Theory]
    [InlineData(DeletionState.InProgress, "Deletion in progress")]
    [InlineData(DeletionState.Completed, "Deleted")]
    [InlineData((DeletionState)42, "Deletion request accepted")]
    public void Deletion_state_unknown_values_read_as_accepted(DeletionState state, string expected) =>
        Assert.Equal(expected, AccountDeletionWords.State(state));

    /// <summary>
    /// Only "pending" and "failed" produce a line. Any other value, such as "partial", and null
    /// both give null, so no refund line is shown.
    /// </summary>
    [Theory]
    [InlineData("pending", "Refund is on its way")]
    [InlineData("failed", "Refund failed. Contact support.")]
    [InlineData("partial", null)]
    [InlineData(null, null)]
    public void Deletion_refund_line_only_for_known_refund_states(string? refund, string? expected) =>
        Assert.Equal(expected, AccountDeletionWords.Refund(new DeletionStatus(DeletionState.Completed, refund)));

    /// <summary>
    /// The code picks the text, and the reason refines it only for some codes. "auth_required" with
    /// "account_deleted" gets its own text, but with "token_expired" it falls to the generic one.
    /// "scope_forbidden" with "showcase_locked" gets its own text, and with any other reason the
    /// rights text. An unknown code such as "teapot" gives the generic text.
    /// </summary>
    [Theory]
    [InlineData("offline", null, "No connection. Check the internet and try again.")]
    [InlineData("auth_required", "account_deleted", "This account has been deleted.")]
    [InlineData("auth_required", "token_expired", "Something went wrong. Try again.")]
    [InlineData("scope_forbidden", "showcase_locked", "The demo account can't be deleted.")]
    [InlineData("scope_forbidden", "other", "You don't have the rights to do this.")]
    [InlineData("dependency_unavailable", null, "The service is temporarily unavailable. Try again later.")]
    [InlineData("teapot", null, "Something went wrong. Try again.")]
    public void Deletion_server_problem_reads_its_code_then_its_reason(string code, string? reason, string expected) =>
        Assert.Equal(expected, AccountDeletionWords.Problem(new DeletionProblem.Server(code, reason)));

    [Theory]
    [InlineData(ReauthProblem.TotpFailed, "Wrong code. Check the authenticator app and try again.")]
    [InlineData(ReauthProblem.AccountMismatch, "That is another account. Sign in with the one you are deleting.")]
    [InlineData(ReauthProblem.UnsupportedMethod, "This sign-in method can't confirm the deletion. Choose another way.")]
    public void Deletion_reauth_problem_words(ReauthProblem problem, string expected) =>
        Assert.Equal(expected, AccountDeletionWords.Problem(new DeletionProblem.Reauth(problem)));

    [Fact]
    public void Deletion_without_problem_shows_nothing_and_unreadable_status_says_so()
    {
        // No problem gives null, so the screen shows no problem text at all.
        Assert.Null(AccountDeletionWords.Problem(null));
        Assert.Equal("The deletion status can't be shown right now.",
            AccountDeletionWords.Problem(new DeletionProblem.StatusUnavailable()));
    }

    /// <summary>
    /// A label key counts only under "ownerSignup.businessType." or "ownerSignup.businessGroup.".
    /// "someone.else.cafe" is ignored and the id "bar" is used. A null or blank key also falls back
    /// to the id, and the leading and doubled underscores in "__fine__dining" do not change the
    /// label. "sushi_bar" gives null rather than borrowing the label of "bar".
    /// </summary>
    [Theory]
    [InlineData("ownerSignup.businessType.cafe", "bar", "Café")]
    [InlineData("ownerSignup.businessGroup.quick_service", "bar", "Quick service")]
    [InlineData("someone.else.cafe", "bar", "Bar")]
    [InlineData(null, "fine_dining", "Fine dining")]
    [InlineData(" ", "__fine__dining", "Fine dining")]
    [InlineData(null, "sushi_bar", null)]
    public void Business_type_takes_its_label_key_then_its_id_and_never_a_near_match(string? labelKey, string id, string? expected) =>
        Assert.Equal(expected, OwnerSignupWords.BusinessType(new BusinessTypeChoice(id, labelKey)));

    /// <summary>
    /// The Russian rows use 21 and 11 because 21 takes the same form as 1 while 11 does not, which
    /// a plain n == 1 check would get wrong. An unknown key such as "seats" gives null.
    /// </summary>
    [Theory]
    [InlineData("en", "locations", 1, "Up to 1 location")]
    [InlineData("en", "devices", 2, "Up to 2 devices")]
    [InlineData("ru", "devices", 21, "До 21 устройства")]
    [InlineData("ru", "menuItems", 3, "До 3 позиций меню")]
    [InlineData("ru", "locations", 11, "До 11 точек")]
    [InlineData("en", "seats", 5, null)]
    public void Limit_uses_the_language_plural(string lang, string key, long n, string? expected)
    {
        GarvoraLanguage.SetOverride(lang);
        Assert.Equal(expected, OwnerSignupWords.Limit(key, n));
    }

    /// <summary>
    /// A null stage gives the first text, and a stage the method doesn't list gives "Finishing…"
    /// instead of null.
    /// </summary>
    [Theory]
    [InlineData(null, "Reserving your location…")]
    [InlineData("location_canon", "Setting up your profile and location…")]
    [InlineData("some_new_stage", "Finishing…")]
    public void Creating_stage_words(string? stage, string expected) =>
        Assert.Equal(expected, OwnerSignupWords.Stage(stage!));

    /// <summary>
    /// The number is not the enum's position. Account reads 2 on the email page but 3 on the
    /// recovery-code page, so Summary reads 4.
    /// </summary>
    [Theory]
    [InlineData(OwnerSignupStep.Origin, SignInPage.Email, 1)]
    [InlineData(OwnerSignupStep.Account, SignInPage.Email, 2)]
    [InlineData(OwnerSignupStep.Account, SignInPage.RecoveryCode, 3)]
    [InlineData(OwnerSignupStep.Summary, SignInPage.RecoveryCode, 4)]
    public void Step_number_counts_the_code_page_as_the_third_step(OwnerSignupStep step, SignInPage page, int expected) =>
        Assert.Equal(expected, OwnerSignupWords.StepNumber(step, page));

    /// <summary>
    /// Retryable is not just the server's flag. ServerUnreachable offers a retry with the flag
    /// false, and a validation failure offers none with it true. Other offers one for
    /// "rate_limited", but not for the unknown "teapot". A validation failure gets its own text
    /// only for the reason "business_type_unknown"; "name" gets the generic one. CloudMismatch
    /// without a brand gives the brandless text.
    /// </summary>
    [Theory]
    [InlineData(OwnerSignupProblemKind.ServerUnreachable, null, null, false, "No connection. Check the internet and try again.", true)]
    [InlineData(OwnerSignupProblemKind.Validation, "validation_failed", "business_type_unknown", false,
        "This type of business is no longer offered. Choose another.", false)]
    [InlineData(OwnerSignupProblemKind.Validation, "validation_failed", "name", true, "Something went wrong. Try again.", false)]
    [InlineData(OwnerSignupProblemKind.CompanyNameTooLong, null, null, false, "The company name can be at most 120 characters long.", false)]
    [InlineData(OwnerSignupProblemKind.CloudMismatch, null, null, false, "Sign-up in your country goes through another service.", false)]
    [InlineData(OwnerSignupProblemKind.ReauthRequired, null, null, false, "Sign in again to confirm.", false)]
    [InlineData(OwnerSignupProblemKind.Other, "rate_limited", null, true, "Too many attempts. Wait a little and try again.", true)]
    [InlineData(OwnerSignupProblemKind.Other, "teapot", null, false, "Something went wrong. Try again.", false)]
    public void Signup_problem_words_and_whether_to_offer_a_retry(OwnerSignupProblemKind kind, string? code, string? reason,
        bool serverRetryable, string expected, bool retryable)
    {
        var problem = new OwnerSignupProblem(kind, code, reason, null, serverRetryable);
        Assert.Equal(expected, OwnerSignupWords.Problem(problem));
        Assert.Equal(retryable, OwnerSignupWords.Retryable(problem));
    }

    /// <summary>
    /// For CodeSent the text comes from the detail code, not the kind. Only "email_taken" also
    /// makes EmailTaken true, and an unknown detail gives the generic text. None gives null.
    /// </summary>
    [Theory]
    [InlineData(SignInMessageKind.None, null, null, false)]
    [InlineData(SignInMessageKind.PasswordMismatch, null, "The passwords don't match.", false)]
    [InlineData(SignInMessageKind.CodeSent, "email_taken", "This e-mail is already registered. Sign in instead.", true)]
    [InlineData(SignInMessageKind.CodeSent, "code_expired", "The code is wrong or has expired.", false)]
    [InlineData(SignInMessageKind.CodeSent, "teapot", "Something went wrong. Try again.", false)]
    public void Signup_account_message_reads_the_server_code_never_its_text(SignInMessageKind kind, string? detail,
        string? expected, bool emailTaken)
    {
        var message = new SignInMessage(kind, detail);
        Assert.Equal(expected, OwnerSignupWords.Account(message));
        Assert.Equal(emailTaken, OwnerSignupWords.EmailTaken(message));
    }

    /// <summary>
    /// A code that is not a known region comes back unchanged, instead of null or an exception.
    /// </summary>
    [Theory]
    [InlineData("en", "DE", "Germany")]
    [InlineData("ru", "DE", "Deutschland")]
    [InlineData("en", "no-such-region", "no-such-region")]
    public void Country_name_in_the_app_language_or_the_code_itself(string lang, string code, string expected)
    {
        GarvoraLanguage.SetOverride(lang);
        Assert.Equal(expected, OwnerSignupWords.CountryName(code));
    }
}
