/*
 * Holds the personalization panel's texts and the form action labels as fixed Russian and English
 * sets, each built once as a static instance. Callers pick a set with ForLanguage, which looks
 * only at the start of the language tag. Problem titles, reasons, fix labels and action labels are
 * looked up by enum value, so each dictionary must hold every value a caller asks for.
 */
namespace Garvora.UiPersonalization;

/// <summary>Тексты панели личного вида и проблем синхронизации (русский и английский).</summary>
public sealed class PersonalizationStrings
{
    /// <summary>
    /// Every text is required and init-only. An instance that leaves one out does not compile, and
    /// none can change after construction.
    /// </summary>
    public required string PanelTitle { get; init; }
    /// <summary>Preset line; {0} is the preset name.</summary>
    public required string Preset { get; init; }
    /// <summary>Preset line when the view differs from its preset; {0} is the preset name.</summary>
    public required string Customized { get; init; }
    public required string Reset { get; init; }
    public required string ResetHint { get; init; }
    public required string SyncTitle { get; init; }
    public required string SyncHint { get; init; }
    public required string SyncOff { get; init; }
    public required string SyncReady { get; init; }
    public required string SyncBlocked { get; init; }
    /// <summary>
    /// Both problem dictionaries hold the same four codes in each set. Reading a code that isn't
    /// listed through the indexer throws KeyNotFoundException; TryGetValue returns false instead.
    /// </summary>
    public required IReadOnlyDictionary<ProblemCode, string> ProblemTitle { get; init; }
    public required IReadOnlyDictionary<ProblemCode, string> ProblemReason { get; init; }
    /// <summary>
    /// FixLabel holds a single entry, ConfirmIdentity, in both sets.
    /// </summary>
    public required IReadOnlyDictionary<ProblemFix, string> FixLabel { get; init; }

    /// <summary>
    /// Ru and En are get-only static properties that are set once, so ForLanguage always returns
    /// one of these two shared objects.
    /// </summary>
    public static PersonalizationStrings Ru { get; } = new()
    {
        PanelTitle = "Вид",
        Preset = "Вид: {0}",
        Customized = "Вид: {0}, изменён",
        Reset = "Вернуть вид",
        ResetHint = "Сбросит ваши изменения к выбранному виду.",
        SyncTitle = "Синхронизировать с аккаунтом",
        SyncHint = "Вид будет одинаковым на всех ваших устройствах.",
        SyncOff = "Синхронизация выключена",
        SyncReady = "Вид синхронизируется с аккаунтом",
        SyncBlocked = "Синхронизация приостановлена",
        ProblemTitle = new Dictionary<ProblemCode, string>
        {
            [ProblemCode.AppNotServed] = "Синхронизация недоступна",
            [ProblemCode.NoIdentity] = "Подтвердите, кто вы",
            [ProblemCode.SharedDevice] = "Общее устройство",
            [ProblemCode.Offline] = "Нет сети",
        },
        ProblemReason = new Dictionary<ProblemCode, string>
        {
            [ProblemCode.AppNotServed] = "Облако пока не хранит вид этого приложения.",
            [ProblemCode.NoIdentity] = "Вид сохраняется в аккаунте, а аккаунт не подтверждён.",
            [ProblemCode.SharedDevice] = "На общем устройстве личный вид не синхронизируется.",
            [ProblemCode.Offline] = "Синхронизация продолжится, когда появится сеть.",
        },
        FixLabel = new Dictionary<ProblemFix, string> { [ProblemFix.ConfirmIdentity] = "Подтвердить" },
    };

    /// <summary>
    /// ForLanguage below checks whether the tag starts with "ru", ignoring case. So "ru", "RU" and
    /// "ru-RU" pick Ru, while "en-US", "uk" or an empty tag pick En. A null tag throws, because
    /// StartsWith is called on it.
    /// </summary>
    public static PersonalizationStrings En { get; } = new()
    {
        PanelTitle = "View",
        Preset = "View: {0}",
        Customized = "View: {0}, changed",
        Reset = "Restore view",
        ResetHint = "Drops your changes back to the chosen view.",
        SyncTitle = "Sync with account",
        SyncHint = "Your view will be the same on all your devices.",
        SyncOff = "Sync is off",
        SyncReady = "View syncs with your account",
        SyncBlocked = "Sync is paused",
        ProblemTitle = new Dictionary<ProblemCode, string>
        {
            [ProblemCode.AppNotServed] = "Sync unavailable",
            [ProblemCode.NoIdentity] = "Confirm who you are",
            [ProblemCode.SharedDevice] = "Shared device",
            [ProblemCode.Offline] = "No network",
        },
        ProblemReason = new Dictionary<ProblemCode, string>
        {
            [ProblemCode.AppNotServed] = "The cloud does not keep this app's view yet.",
            [ProblemCode.NoIdentity] = "The view is kept in your account, and the account is not confirmed.",
            [ProblemCode.SharedDevice] = "A personal view does not sync on a shared device.",
            [ProblemCode.Offline] = "Sync resumes when the network is back.",
        },
        FixLabel = new Dictionary<ProblemFix, string> { [ProblemFix.ConfirmIdentity] = "Confirm" },
    };

    /// <summary>Russian for "ru" and its regional tags, English otherwise.</summary>
    public static PersonalizationStrings ForLanguage(string language) =>
        language.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;
}

/// <summary>Тексты форм: кнопки действий на проблему от сервера.</summary>
public sealed class FormStrings
{
    /// <summary>
    /// Action is keyed by NativeProblemAction and holds Retry and SignIn in both sets.
    /// FormStrings.ForLanguage uses the same "ru" prefix rule, so the two classes always pick the
    /// same language for a given tag.
    /// </summary>
    public required IReadOnlyDictionary<NativeProblemAction, string> Action { get; init; }

    public static FormStrings Ru { get; } = new()
    {
        Action = new Dictionary<NativeProblemAction, string>
        {
            [NativeProblemAction.Retry] = "Повторить",
            [NativeProblemAction.SignIn] = "Войти",
        },
    };

    public static FormStrings En { get; } = new()
    {
        Action = new Dictionary<NativeProblemAction, string>
        {
            [NativeProblemAction.Retry] = "Retry",
            [NativeProblemAction.SignIn] = "Sign in",
        },
    };

    /// <summary>Russian for "ru" and its regional tags, English otherwise.</summary>
    public static FormStrings ForLanguage(string language) =>
        language.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;
}
