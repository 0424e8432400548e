/*
 * Holds the account deletion screens' texts in English and Russian and serves them through one
 * static property per text. Each property hands its own name to a private StringTable, which is
 * built once from a map of language code to texts, and the table returns the matching text. Both
 * language maps carry the same keys, so a new text needs an entry in each map and a property
 * below.
 */
using System.Collections.Generic;

namespace Garvora.Auth.UI.Strings;

/// <summary>Words of the account deletion screens, in the app's language.</summary>
public static class AccountDeletionStrings
{
    /// <summary>
    /// Outer keys are language codes ("en", "ru") and inner keys are text names. The field is
    /// private, so callers reach the texts only through the properties below. It is set up once,
    /// when the class is first used, and nothing in this class changes the maps afterwards.
    /// </summary>
    private static readonly StringTable Table = new(new Dictionary<string, IReadOnlyDictionary<string, string>>
    {
        ["en"] = new Dictionary<string, string>
        {
            ["DeleteCompany"] = "Delete company",
            ["DeleteLogin"] = "Delete my login",
            ["DeviceTitle"] = "Disconnect this device",
            ["Accepted"] = "Deletion request accepted",
            ["InProgress"] = "Deletion in progress",
            ["Stalled"] = "Deletion is taking longer than usual",
            ["Completed"] = "Deleted",
            ["RefundPending"] = "Refund is on its way",
            ["RefundCompleted"] = "Refund completed",
            ["RefundFailed"] = "Refund failed. Contact support.",
            ["StatusUnavailable"] = "The deletion status can't be shown right now.",
            ["ErrOffline"] = "No connection. Check the internet and try again.",
            ["ErrRateLimited"] = "Too many attempts. Wait a little and try again.",
            ["ErrReauthRequired"] = "Sign in again to confirm.",
            ["ErrConflict"] = "This request is already being handled.",
            ["ErrAckChanged"] = "The terms have changed. Read them and confirm again.",
            ["ErrServiceUnavailable"] = "The service is temporarily unavailable. Try again later.",
            ["ErrAccountDeleted"] = "This account has been deleted.",
            ["ErrPartnerLastAdmin"] = "You are the partner's last administrator. Appoint another one first.",
            ["ErrProtectedAccount"] = "This account is protected and can't be deleted.",
            ["ErrShowcaseLocked"] = "The demo account can't be deleted.",
            ["ErrIdentityOwnsAccount"] = "This login owns a company. Delete the company first.",
            ["ErrScopeForbidden"] = "You don't have the rights to do this.",
            ["ErrUnknown"] = "Something went wrong. Try again.",
            ["BadCredentials"] = "Wrong e-mail or password.",
            ["WrongAccount"] = "That is another account. Sign in with the one you are deleting.",
            ["OtherWay"] = "This sign-in method can't confirm the deletion. Choose another way.",
        },
        ["ru"] = new Dictionary<string, string>
        {
            ["DeleteCompany"] = "Удалить компанию",
            ["DeleteLogin"] = "Удалить мой вход",
            ["DeviceTitle"] = "Отключить это устройство",
            ["Accepted"] = "Запрос на удаление принят",
            ["InProgress"] = "Идёт удаление",
            ["Stalled"] = "Удаление идёт дольше обычного",
            ["Completed"] = "Удалено",
            ["RefundPending"] = "Возврат средств в пути",
            ["RefundCompleted"] = "Средства возвращены",
            ["RefundFailed"] = "Вернуть средства не удалось. Обратитесь в поддержку.",
            ["StatusUnavailable"] = "Состояние удаления сейчас не показать.",
            ["ErrOffline"] = "Нет связи. Проверьте интернет и повторите.",
            ["ErrRateLimited"] = "Слишком много попыток. Подождите немного и повторите.",
            ["ErrReauthRequired"] = "Войдите ещё раз, чтобы подтвердить.",
            ["ErrConflict"] = "Этот запрос уже выполняется.",
            ["ErrAckChanged"] = "Условия изменились. Прочитайте их и подтвердите снова.",
            ["ErrServiceUnavailable"] = "Сервис временно недоступен. Повторите позже.",
            ["ErrAccountDeleted"] = "Эта учётная запись удалена.",
            ["ErrPartnerLastAdmin"] = "Вы последний администратор партнёра. Сначала назначьте другого.",
            ["ErrProtectedAccount"] = "Эта учётная запись защищена, её нельзя удалить.",
            ["ErrShowcaseLocked"] = "Демонстрационную учётную запись удалить нельзя.",
            ["ErrIdentityOwnsAccount"] = "Этому входу принадлежит компания. Сначала удалите компанию.",
            ["ErrScopeForbidden"] = "У вас нет прав на это действие.",
            ["ErrUnknown"] = "Что-то пошло не так. Повторите.",
            ["BadCredentials"] = "Неверный адрес эл. почты или пароль.",
            ["WrongAccount"] = "Это другая учётная запись. Войдите в ту, которую удаляете.",
            ["OtherWay"] = "Этот способ входа не подтверждает удаление. Выберите другой.",
        },
    });

    /// <summary>
    /// Each property passes nameof of itself as the key, so a property and its key must be spelled
    /// alike. For example, renaming DeleteCompany to RemoveCompany would ask the table for
    /// "RemoveCompany", and neither map holds that key. The properties are expression-bodied, so
    /// every read calls Table.Get again and nothing is cached here. A caller that stores a returned
    /// string keeps only that one result.
    /// </summary>
    public static string DeleteCompany => Table.Get(nameof(DeleteCompany));
    public static string DeleteLogin => Table.Get(nameof(DeleteLogin));
    public static string DeviceTitle => Table.Get(nameof(DeviceTitle));
    /// <summary>
    /// The deletion request's states, from Accepted to Completed, come first. The three refund
    /// states follow, then the text for when no status can be shown.
    /// </summary>
    public static string Accepted => Table.Get(nameof(Accepted));
    public static string InProgress => Table.Get(nameof(InProgress));
    public static string Stalled => Table.Get(nameof(Stalled));
    public static string Completed => Table.Get(nameof(Completed));
    public static string RefundPending => Table.Get(nameof(RefundPending));
    public static string RefundCompleted => Table.Get(nameof(RefundCompleted));
    public static string RefundFailed => Table.Get(nameof(RefundFailed));
    public static string StatusUnavailable => Table.Get(nameof(StatusUnavailable));
    /// <summary>
    /// Each Err… property is one error case. The English and Russian entries under a key carry the
    /// same message, so a new case needs both.
    /// </summary>
    public static string ErrOffline => Table.Get(nameof(ErrOffline));
    public static string ErrRateLimited => Table.Get(nameof(ErrRateLimited));
    public static string ErrReauthRequired => Table.Get(nameof(ErrReauthRequired));
    public static string ErrConflict => Table.Get(nameof(ErrConflict));
    public static string ErrAckChanged => Table.Get(nameof(ErrAckChanged));
    public static string ErrServiceUnavailable => Table.Get(nameof(ErrServiceUnavailable));
    public static string ErrAccountDeleted => Table.Get(nameof(ErrAccountDeleted));
    public static string ErrPartnerLastAdmin => Table.Get(nameof(ErrPartnerLastAdmin));
    public static string ErrProtectedAccount => Table.Get(nameof(ErrProtectedAccount));
    public static string ErrShowcaseLocked => Table.Get(nameof(ErrShowcaseLocked));
    public static string ErrIdentityOwnsAccount => Table.Get(nameof(ErrIdentityOwnsAccount));
    public static string ErrScopeForbidden => Table.Get(nameof(ErrScopeForbidden));
    public static string ErrUnknown => Table.Get(nameof(ErrUnknown));
    /// <summary>
    /// The last three texts cover confirming the deletion by signing in: wrong credentials, a
    /// different account, or a sign-in method that can't confirm.
    /// </summary>
    public static string BadCredentials => Table.Get(nameof(BadCredentials));
    public static string WrongAccount => Table.Get(nameof(WrongAccount));
    public static string OtherWay => Table.Get(nameof(OtherWay));
}
