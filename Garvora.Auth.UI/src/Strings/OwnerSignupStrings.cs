/*
 * Supplies the owner signup wizard's texts in English and Russian from one public StringTable.
 * Plain texts come through properties that pass their own names to Table.Get. Counted texts pass a
 * key and a number to Table.Plural. The cloud-mismatch text passes a brand to Table.Format, or
 * falls back to a separate unnamed text. Business type and group names have keys but no
 * properties, so other code reads them from Table by key.
 */
using System.Collections.Generic;

namespace Garvora.Auth.UI.Strings;

/// <summary>Words of the owner signup wizard, in the app's language. Business types are
/// <c>Type…</c> keys and their groups <c>Group…</c> keys (see <see cref="OwnerSignupWords"/>).</summary>
public static class OwnerSignupStrings
{
    /// <summary>
    /// The table is public because the Type… and Group… keys are read from outside the class.
    /// Counted values hold pipe-separated forms with an {n} slot: two forms in English and three in
    /// Russian, and an edit must keep that count. ErrCloudMismatchUnnamed has no property. The
    /// ErrCloudMismatch method reaches it when the brand has length zero. A brand of only spaces
    /// still takes the {brand} text, and a null brand throws on its Length read.
    /// </summary>
    public static readonly StringTable Table = new(new Dictionary<string, IReadOnlyDictionary<string, string>>
    {
        ["en"] = new Dictionary<string, string>
        {
            ["TypeRestaurant"] = "Restaurant",
            ["TypeFineDining"] = "Fine dining",
            ["TypeCafe"] = "Café",
            ["TypeBar"] = "Bar",
            ["TypeFastFood"] = "Fast food",
            ["TypeBakery"] = "Bakery",
            ["GroupDining"] = "Dining",
            ["GroupQuickService"] = "Quick service",
            ["LimitLocations"] = "Up to {n} location|Up to {n} locations",
            ["LimitMenuItems"] = "Up to {n} menu item|Up to {n} menu items",
            ["LimitDevices"] = "Up to {n} device|Up to {n} devices",
            ["CreatingStage1"] = "Reserving your location…",
            ["CreatingStage2"] = "Setting up your profile and location…",
            ["CreatingStage3"] = "Finishing…",
            ["ErrRegistrationClosed"] = "Sign-up is closed right now.",
            ["Offline"] = "No connection. Check the internet and try again.",
            ["CountryHint"] = "Choose your country.",
            ["CompanyNameRequired"] = "Enter the company name.",
            ["CompanyNameTooLong"] = "The company name can be at most {n} character long.|The company name can be at most {n} characters long.",
            ["BusinessTypeHint"] = "Choose your type of business.",
            ["ErrCloudMismatch"] = "Sign-up in your country goes through {brand}. Sign up in the {brand} app.",
            ["ErrCloudMismatchUnnamed"] = "Sign-up in your country goes through another service.",
            ["ErrManagedIdentity"] = "Your organization manages this login, so it can't own a company.",
            ["ErrInputConflict"] = "These details differ from your earlier attempt. Check them and try again.",
            ["ErrIdempotencyConflict"] = "Your company is already being created. Wait a moment.",
            ["ErrBusinessTypeUnknown"] = "This type of business is no longer offered. Choose another.",
            ["ErrRateLimited"] = "Too many attempts. Wait a little and try again.",
            ["ErrServiceUnavailable"] = "The service is temporarily unavailable. Try again later.",
            ["ErrUnknown"] = "Something went wrong. Try again.",
            ["PasswordRule"] = "The password is too weak: use at least 8 characters with letters and digits.",
            ["PasswordMismatch"] = "The passwords don't match.",
            ["EmailTaken"] = "This e-mail is already registered. Sign in instead.",
            ["ConfirmWrong"] = "The code is wrong or has expired.",
            ["EmailInvalid"] = "Enter a valid e-mail address.",
        },
        ["ru"] = new Dictionary<string, string>
        {
            ["TypeRestaurant"] = "Ресторан",
            ["TypeFineDining"] = "Ресторан высокой кухни",
            ["TypeCafe"] = "Кафе",
            ["TypeBar"] = "Бар",
            ["TypeFastFood"] = "Фастфуд",
            ["TypeBakery"] = "Пекарня",
            ["GroupDining"] = "Рестораны и кафе",
            ["GroupQuickService"] = "Быстрое обслуживание",
            ["LimitLocations"] = "До {n} точки|До {n} точек|До {n} точек",
            ["LimitMenuItems"] = "До {n} позиции меню|До {n} позиций меню|До {n} позиций меню",
            ["LimitDevices"] = "До {n} устройства|До {n} устройств|До {n} устройств",
            ["CreatingStage1"] = "Резервируем вашу точку…",
            ["CreatingStage2"] = "Настраиваем профиль и точку…",
            ["CreatingStage3"] = "Завершаем…",
            ["ErrRegistrationClosed"] = "Регистрация сейчас закрыта.",
            ["Offline"] = "Нет связи. Проверьте интернет и повторите.",
            ["CountryHint"] = "Выберите страну.",
            ["CompanyNameRequired"] = "Введите название компании.",
            ["CompanyNameTooLong"] = "Название компании — не длиннее {n} символа.|Название компании — не длиннее {n} символов.|Название компании — не длиннее {n} символов.",
            ["BusinessTypeHint"] = "Выберите вид бизнеса.",
            ["ErrCloudMismatch"] = "Регистрация в вашей стране идёт через {brand}. Зарегистрируйтесь в приложении {brand}.",
            ["ErrCloudMismatchUnnamed"] = "Регистрация в вашей стране идёт через другой сервис.",
            ["ErrManagedIdentity"] = "Этим входом управляет ваша организация, поэтому он не может владеть компанией.",
            ["ErrInputConflict"] = "Данные отличаются от прежней попытки. Проверьте их и повторите.",
            ["ErrIdempotencyConflict"] = "Компания уже создаётся. Подождите немного.",
            ["ErrBusinessTypeUnknown"] = "Этот вид бизнеса больше не предлагается. Выберите другой.",
            ["ErrRateLimited"] = "Слишком много попыток. Подождите немного и повторите.",
            ["ErrServiceUnavailable"] = "Сервис временно недоступен. Повторите позже.",
            ["ErrUnknown"] = "Что-то пошло не так. Повторите.",
            ["PasswordRule"] = "Пароль слишком простой: нужно не меньше 8 символов, буквы и цифры.",
            ["PasswordMismatch"] = "Пароли не совпадают.",
            ["EmailTaken"] = "Этот адрес уже зарегистрирован. Войдите.",
            ["ConfirmWrong"] = "Код неверный или устарел.",
            ["EmailInvalid"] = "Введите правильный адрес эл. почты.",
        },
    });

    /// <summary>
    /// Each property passes its own name as the key, so renaming one without renaming its key in
    /// both maps breaks the lookup. Every read calls the table again instead of caching.
    /// </summary>
    public static string CreatingStage1 => Table.Get(nameof(CreatingStage1));
    public static string CreatingStage2 => Table.Get(nameof(CreatingStage2));
    public static string CreatingStage3 => Table.Get(nameof(CreatingStage3));
    /// <summary>
    /// CreatingStage1 to CreatingStage3 are three fixed progress texts. Nothing here decides which
    /// one is shown.
    /// </summary>
    public static string ErrRegistrationClosed => Table.Get(nameof(ErrRegistrationClosed));
    public static string Offline => Table.Get(nameof(Offline));
    public static string CountryHint => Table.Get(nameof(CountryHint));
    public static string CompanyNameRequired => Table.Get(nameof(CompanyNameRequired));
    public static string BusinessTypeHint => Table.Get(nameof(BusinessTypeHint));
    public static string ErrManagedIdentity => Table.Get(nameof(ErrManagedIdentity));
    public static string ErrInputConflict => Table.Get(nameof(ErrInputConflict));
    public static string ErrIdempotencyConflict => Table.Get(nameof(ErrIdempotencyConflict));
    public static string ErrBusinessTypeUnknown => Table.Get(nameof(ErrBusinessTypeUnknown));
    public static string ErrRateLimited => Table.Get(nameof(ErrRateLimited));
    public static string ErrServiceUnavailable => Table.Get(nameof(ErrServiceUnavailable));
    public static string ErrUnknown => Table.Get(nameof(ErrUnknown));
    /// <summary>
    /// PasswordRule writes the minimum of 8 characters into both languages' text. The number is not
    /// passed in, so changing it means editing both entries by hand.
    /// </summary>
    public static string PasswordRule => Table.Get(nameof(PasswordRule));
    public static string PasswordMismatch => Table.Get(nameof(PasswordMismatch));
    public static string EmailTaken => Table.Get(nameof(EmailTaken));
    public static string ConfirmWrong => Table.Get(nameof(ConfirmWrong));
    public static string EmailInvalid => Table.Get(nameof(EmailInvalid));

    /// <summary>
    /// Each counted text takes its number as a long and hands it to Table.Plural with the key. That
    /// call works from the entry's pipe-separated forms and its {n} slot.
    /// </summary>
    public static string LimitLocations(long n) => Table.Plural(nameof(LimitLocations), n);
    public static string LimitMenuItems(long n) => Table.Plural(nameof(LimitMenuItems), n);
    public static string LimitDevices(long n) => Table.Plural(nameof(LimitDevices), n);
    /// <summary>
    /// CompanyNameTooLong uses the same plural path, with the maximum length as the count. The
    /// message quotes whatever limit the caller passes, and no limit is stored here.
    /// </summary>
    public static string CompanyNameTooLong(int max) => Table.Plural(nameof(CompanyNameTooLong), max);

    /// <summary>The brand whose cloud serves the country; a blank brand gives the unnamed text.</summary>
    public static string ErrCloudMismatch(string brand) => brand.Length > 0
        ? Table.Format(nameof(ErrCloudMismatch), ("brand", brand))
        : Table.Get("ErrCloudMismatchUnnamed");
}
