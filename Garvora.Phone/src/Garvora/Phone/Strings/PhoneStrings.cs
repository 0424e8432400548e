/*
 * Serves every phone UI text in English or Russian, and lets keys that arrive as data reach those
 * texts by member name. Each public member passes both variants to T, which chooses by Lang: the
 * per-thread override _lang if it is set, otherwise the short code of GarvoraLanguage.Current.
 * Table builds a name-to-member map by reflection once. Get sets _lang for a single read, reads
 * the member, and falls back to LinuxPhoneStrings and then to the key itself. Format fills values
 * either by invoking a formatter with arguments matched to parameter names, or by replacing
 * "{name}" placeholders in plain text.
 */
using System.Globalization;
using System.Reflection;
using Garvora.UI.Localization;

namespace Garvora.Phone.Strings;

/// <summary>
/// Строки интерфейса телефона: английский и русский, прочие языки — по-английски.
/// Язык читается заново при каждом обращении, так что смена языка действует сразу.
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>Язык, заданный на время чтения через <see cref="Table.Get(string, string?)"/>.</summary>
    [ThreadStatic] private static string? _lang;

    /// <summary>Two-letter code of the language in use: "pt-BR" reads as "pt".</summary>
    private static string Lang => _lang ?? Short(GarvoraLanguage.Current);

    /// <summary>
    /// Split breaks at either '-' or '_' and keeps the first part, lowercased. "pt-BR" gives "pt"
    /// and "RU_ru" gives "ru". T compares against "ru" exactly, so this lowercasing is what lets
    /// regional or upper-case Russian codes select the Russian text.
    /// </summary>
    private static string Short(string code) => code.Split('-', '_')[0].ToLowerInvariant();

    /// <summary>The Russian text under "ru", the English one for every other language.</summary>
    private static string T(string en, string ru) => Lang == "ru" ? ru : en;

    /// <summary>English singular or plural form.</summary>
    private static string En(long n, string one, string other) => n == 1 ? one : other;

    /// <summary>Russian plural form: 1 звонок, 2 звонка, 5 звонков, 11 звонков, 21 звонок.</summary>
    private static string Ru(long n, string one, string few, string many)
    {
        // Only the last two digits decide the form, and the sign is dropped: -2 is treated as 2.
        // For long.MinValue, Math.Abs throws OverflowException.
        var d = Math.Abs(n) % 100;
        // The teens 11–14 always take many. Otherwise the last digit decides. 21 gives d 21, then
        // 21 % 10 is 1, so one. 112 gives 12, so many. 3 gives few, and 0 gives many.
        return d is >= 11 and <= 14 ? many : (d % 10) switch { 1 => one, >= 2 and <= 4 => few, _ => many };
    }

    /// <summary>
    /// Lookup by key for keys that come from data. A key is a member name of
    /// <see cref="PhoneStrings"/> or of <see cref="LinuxPhoneStrings.Table"/>; an unknown key
    /// comes back as it is.
    /// </summary>
    public static class Table
    {
        /// <summary>
        /// Built once, on first use of Table. It stores MemberInfo rather than text, so each read
        /// still follows the current language. Only public static string properties and public
        /// static string-returning methods qualify. IsSpecialName excludes the get_ accessors, and
        /// the private T, En and Ru fall outside the Public flag. ToDictionary throws on a repeated
        /// name, so an overloaded public string method, or a method sharing a property's name,
        /// makes Table's type initializer fail and every lookup throw TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<string, MemberInfo> Members = typeof(PhoneStrings)
            .GetMembers(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m is PropertyInfo { PropertyType: var t } ? t == typeof(string)
                : m is MethodInfo { IsSpecialName: false, ReturnType: var r } && r == typeof(string))
            .ToDictionary(m => m.Name, StringComparer.Ordinal);

        /// <summary>The text in the current language.</summary>
        public static string Get(string key) => Get(key, null);

        /// <summary>
        /// The text in <paramref name="lang"/> (null: the current language). A formatter comes
        /// back with its string parameters as "{name}" placeholders.
        /// </summary>
        public static string Get(string key, string? lang)
        {
            // The previous override is saved so it can be restored afterwards. A Get nested inside
            // another Get's read keeps the outer language when its own lang is null.
            var outer = _lang;
            // A null lang keeps whatever language is already in force. Any other code is shortened
            // first, so Get("Yes", "ru-RU") reads "Да". Because _lang is ThreadStatic, reads on
            // other threads don't see this override.
            _lang = lang is null ? outer : Short(lang);
            try
            {
                // An empty argument list means every string parameter of a formatter gets its
                // "{name}" placeholder, and other parameters get their default value.
                if (Members.TryGetValue(key, out var m)) return Read(m, []);
                // PhoneStrings members win over LinuxPhoneStrings for the same key. The effective
                // Lang is passed on, so an explicit lang reaches that table too. A key found in
                // neither is returned as given, so a typo shows up as text rather than as an
                // exception.
                return LinuxPhoneStrings.Table.ContainsKey(key) ? LinuxPhoneStrings.Get(key, Lang) : key;
            }
            finally { _lang = outer; }
        }

        /// <summary>
        /// The text with named values: a formatter gets them by parameter name, any other text
        /// has its "{name}" placeholders replaced.
        /// </summary>
        public static string Format(string key, params (string name, object? value)[] args)
        {
            // Only formatters are invoked with args here. This path doesn't set _lang, so the
            // current language applies. A property or a LinuxPhoneStrings key goes through the
            // replacement path below instead.
            if (Members.TryGetValue(key, out var m) && m is MethodInfo) return Read(m, args);
            // This read covers properties, LinuxPhoneStrings keys and unknown keys. For an unknown
            // key, the replacements run over the key itself.
            var text = Get(key);
            // Replacement is ordinal and runs pair by pair, so a value containing a later pair's
            // placeholder is filled in too. A null value becomes an empty string through
            // Convert.ToString. Numbers use CurrentCulture, not the UI language, so 1234.5 may
            // read "1234,5" under a culture that uses a decimal comma. Placeholders with no pair
            // stay as they are.
            foreach (var (name, value) in args)
                text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.CurrentCulture), StringComparison.Ordinal);
            return text;
        }

        /// <summary>True when the table has its own text for the key in that language (no fallback).</summary>
        public static bool HasOwn(string key, string lang) => Members.ContainsKey(key)
            ? Short(lang) is "en" or "ru"
            : LinuxPhoneStrings.Table.TryGetValue(key, out var byLang) && byLang.ContainsKey(Short(lang));

        /// <summary>
        /// Properties are read with a null target, since every member is static. Methods get one
        /// value per declared parameter, in declared order, so the order of pairs in Format doesn't
        /// matter. A conversion failure in Arg, such as ("max", "abc") for a long, throws before
        /// the method runs.
        /// </summary>
        private static string Read(MemberInfo m, (string name, object? value)[] args) => m is PropertyInfo p
            ? (string)p.GetValue(null)!
            : (string)((MethodInfo)m).Invoke(null, ((MethodInfo)m).GetParameters().Select(x => Arg(x, args)).ToArray())!;

        /// <summary>The named value converted to the parameter's type; a missing string stays "{name}".</summary>
        private static object? Arg(ParameterInfo p, (string name, object? value)[] args)
        {
            // The first pair whose name equals the parameter name wins; the match is
            // case-sensitive. A value already of the right type, or null, is passed as is, and for
            // a value-type parameter, reflection turns null into its default. A string parameter
            // takes the value's CurrentCulture text. Any other type goes through
            // Convert.ChangeType, for example int 7 becomes long 7.
            foreach (var (name, value) in args)
                if (name == p.Name)
                    return value is null || p.ParameterType.IsInstanceOfType(value) ? value
                        : p.ParameterType == typeof(string) ? Convert.ToString(value, CultureInfo.CurrentCulture)
                        : Convert.ChangeType(value, p.ParameterType, CultureInfo.CurrentCulture);
            // A parameter that can hold a string keeps a "{name}" marker, so the text still shows
            // where the value belongs. For the long parameters used here, Activator.CreateInstance
            // gives 0.
            return p.ParameterType.IsAssignableFrom(typeof(string)) ? "{" + p.Name + "}" : Activator.CreateInstance(p.ParameterType);
        }
    }

    // General words and screens.
    public static string AboutApp => T("About", "О приложении");
    /// <summary>
    /// Each member is a getter that calls T, so a stored result keeps the language it was read in.
    /// Read the member again after a language change.
    /// </summary>
    public static string AddColleaguesHint => T("Add colleagues to call them in one tap.", "Добавьте коллег, чтобы звонить им в одно касание.");
    public static string AddContact => T("Add contact", "Добавить контакт");
    public static string AddNote => T("Add note", "Добавить заметку");
    public static string AddParticipant => T("Add participant", "Добавить участника");
    /// <summary>
    /// Through Table.Get this returns "{who} didn't join". Format fills it from a ("who", …) pair.
    /// </summary>
    public static string AddParticipantFailed(string who) => T($"{who} didn't join", $"{who} не подключился");
    public static string AdvancedSettings => T("Advanced", "Дополнительно");
    public static string AllCallbacksDone => T("All callbacks done", "Все перезвоны сделаны");
    public static string AllCallsWithNumber => T("All calls with this number", "Все звонки с этим номером");
    public static string AllTips => T("All tips", "Все подсказки");
    public static string Allow => T("Allow", "Разрешить");
    public static string AlreadyInBase(string name) => T($"Already saved as {name}", $"Уже сохранён как {name}");
    public static string AlreadyTaken(string who) => T($"{who} is already handling it", $"Этим уже занимается {who}");
    public static string Answer => T("Answer", "Ответить");
    public static string Apply => T("Apply", "Применить");
    public static string AskManager => T("Ask your manager", "Обратитесь к руководителю");
    public static string Audio => T("Audio", "Звук");
    public static string Back => T("Back", "Назад");
    public static string BackToCall => T("Back to call", "Вернуться к звонку");
    public static string BadgeAiFilled => T("Filled in by AI", "Заполнено ИИ");
    public static string BaseSwitched(string name) => T($"Switched to {name}", $"Переключено на {name}");
    public static string Call => T("Call", "Позвонить");
    public static string CallAgain => T("Call again", "Позвонить ещё раз");
    public static string CallChangesNextCall => T("Changes apply from the next call.", "Изменения вступят в силу со следующего звонка.");
    public static string CallEnded => T("Call ended", "Звонок завершён");
    /// <summary>
    /// The Russian variant wraps place in «» quotes and the English doesn't, so place should be
    /// passed without its own quotes.
    /// </summary>
    public static string CallFrom(string place) => T($"Call from {place}", $"Звонок от имени «{place}»");
    public static string CallHelp => T("Call problems?", "Проблемы со звонками?");
    public static string CallLine(string line) => T($"Line: {line}", $"Линия: {line}");
    public static string CallStaysAt(string place) => T($"Your call continues at {place}", $"Звонок продолжается в «{place}»");
    public static string CallViaGarvoraPhone => T("Call this number with Garvora Phone?", "Позвонить на этот номер через Garvora Phone?");
    public static string CallerCard => T("Caller card", "Карточка звонящего");
    public static string CallingName(string name) => T($"Calling {name}…", $"Вызываем {name}…");
    public static string CallsWithNumber(string number) => T($"Calls with {number}", $"Звонки с {number}");
    public static string Cancel => T("Cancel", "Отмена");
    public static string CannotCallNow => T("Can't call right now", "Сейчас позвонить нельзя");
    public static string ChangeBase => T("Change", "Сменить");
    public static string ChangeWaiting(string change) => T($"{change} — waiting to be sent", $"{change} — ждёт отправки");
    public static string ChooseColleagues => T("Choose colleagues", "Выбрать коллег");
    public static string ChooseWorkplace => T("Choose workplace", "Выбрать место работы");
    public static string ClearSearch => T("Clear search", "Очистить поиск");
    public static string CloseKeypad => T("Hide keypad", "Скрыть клавиатуру");
    public static string ColleagueBusyTransfer(string name) => T($"{name} is on another call", $"{name} сейчас разговаривает");
    public static string ComeBack => T("I'm back", "Я вернулся");
    public static string ComfortTitle => T("Comfort", "Комфорт");
    public static string ConnectAnotherPlace => T("Connect another place…", "Подключить другое место…");
    public static string ConnectTelephony => T("Set up telephony", "Настроить телефонию");
    public static string ConnectWith(string name) => T($"Connect with {name}", $"Соединить с {name}");
    public static string Connecting => T("Connecting…", "Соединение…");
    public static string ContactDeleted => T("Contact deleted", "Контакт удалён");
    public static string ContactDescription => T("Description", "Описание");
    public static string ContactDescriptionHint => T("For example, a company or a role.", "Например, компания или должность.");
    public static string ContactName => T("Name", "Имя");
    public static string ContactSourceMine => T("My contacts", "Мои контакты");
    public static string ContactSourcePhone => T("Phone contacts", "Контакты телефона");
    public static string ContactsColleagues => T("Colleagues", "Коллеги");
    public static string ContactsConferences => T("Conferences", "Конференции");
    public static string ContactsOtherSources => T("Other sources", "Другие источники");
    public static string CopyNumber => T("Copy number", "Скопировать номер");
    public static string CustomizedByYou(string name) => T($"{name} (customized)", $"{name} (изменено вами)");
    public static string Decline => T("Decline", "Отклонить");
    public static string DefaultLine => T("Default line", "Линия по умолчанию");
    public static string DefaultLineChanged(string line) => T($"Calls now go out via {line}", $"Теперь звонки идут через {line}");
    public static string Delete => T("Delete", "Удалить");
    public static string DialEmptyHint => T("Type a number or a name", "Введите номер или имя");
    public static string DisconnectDeviceConfirm(string device) => T($"{device} will stop receiving calls.", $"{device} перестанет получать звонки.");
    /// <summary>
    /// place is nullable. A null interpolates as an empty string, giving "Disconnect from " and «»
    /// in Russian.
    /// </summary>
    public static string DisconnectFromPlace(string? place) => T($"Disconnect from {place}", $"Отключиться от «{place}»");
    public static string DisconnectFromPlaceEffect(string? place) => T($"This phone will stop ringing for {place}.", $"Этот телефон перестанет звонить для «{place}».");
    public static string Dnd => T("Do not disturb", "Не беспокоить");
    public static string DndIsOff => T("Do not disturb is off", "«Не беспокоить» выключено");
    public static string DndIsOn => T("Do not disturb is on", "«Не беспокоить» включено");
    public static string DndUnavailable => T("Do not disturb isn't available here", "Режим «Не беспокоить» здесь недоступен");
    public static string Done => T("Done", "Готово");
    public static string DontRememberStaff => T("Don't remember me for this caller", "Не закреплять этого звонящего за мной");
    public static string Edit => T("Edit", "Изменить");
    public static string End => T("End", "Завершить");
    public static string EndCallFirst => T("End the current call first", "Сначала завершите текущий звонок");
    public static string FavAdd => T("Add to favorites", "В избранное");
    public static string FavRemove => T("Remove from favorites", "Убрать из избранного");
    public static string Favorites => T("Favorites", "Избранное");
    public static string FilterAll => T("All", "Все");
    public static string FilterCallBack => T("Call back", "Перезвонить");
    public static string FilterMissed => T("Missed", "Пропущенные");
    public static string FindTip => T("Find a tip", "Найти подсказку");
    public static string ForgetExplain => T("Calls from this number will no longer come to you first.", "Звонки с этого номера больше не будут приходить сначала к вам.");
    public static string Forgotten => T("Done, you won't be linked to this caller", "Готово, звонящий больше не закреплён за вами");
    public static string FormAdd => T("＋ Add task", "＋ Добавить задачу");
    public static string FormClose => T("Close", "Закрыть");
    public static string FormComment => T("Comment", "Комментарий");
    public static string FormName => T("Task", "Задача");
    public static string GiveBack => T("Give back", "Вернуть");
    /// <summary>
    /// This has the same English text as Call but different Russian wording ("Звонок" against
    /// "Позвонить"), so the two keys can't be merged without changing the Russian.
    /// </summary>
    public static string GroupCall => T("Call", "Звонок");
    public static string HeardYourself => T("Did you hear yourself?", "Вы себя услышали?");
    public static string HelpNotChecked => T("Not checked yet", "Ещё не проверено");
    public static string HelpNow => T("Calls don't work now", "Звонки сейчас не работают");
    public static string HelpWarnAt(string time) => T($"Worked at {time}", $"Работало в {time}");
    public static string HelpWorksAt(string time) => T($"Works · checked at {time}", $"Работает · проверено в {time}");
    public static string Helpful => T("Helpful", "Полезно");
    public static string Hold => T("Hold", "Удержать");
    public static string HowCallWent => T("How the call went", "Как прошёл звонок");
    public static string InCallTimer(string elapsed) => T($"In call {elapsed}", $"Разговор {elapsed}");
    /// <summary>
    /// A null extension interpolates as an empty string and reads "Ext. ".
    /// </summary>
    public static string InternalNumber(string? extension) => T($"Ext. {extension}", $"Вн. {extension}");
    public static string JoinRoom => T("Join", "Войти");
    public static string Keypad => T("Keypad", "Клавиатура");
    public static string KeypadInCall => T("Send digits during the call", "Набрать цифры во время звонка");
    public static string LangHint => T("The language changes at once.", "Язык меняется сразу.");
    public static string LangSystem => T("As in the system", "Как в системе");
    public static string LangTitle => T("Language", "Язык");
    public static string LineAfterPbxUpdate => T("Lines appear after the PBX is updated.", "Линии появятся после обновления АТС.");
    public static string LineAuto => T("Automatic", "Автоматически");
    public static string LineDefaultMark => T("default", "по умолчанию");
    public static string LineNumberByProvider => T("number set by the provider", "номер задаёт оператор");
    public static string LineSearch => T("Search lines", "Поиск линии");
    public static string Listen => T("Listen", "Прослушать");
    public static string LoadFailed => T("Couldn't load", "Не удалось загрузить");
    public static string MainBase => T("Main base", "Основная база");
    public static string ManageUnavailable => T("Management isn't available right now.", "Управление сейчас недоступно.");
    public static string ManagerCanChange => T("A manager can change this", "Изменить может руководитель");
    public static string MarkedAs(string label) => T($"Marked: {label}", $"Отмечено: {label}");
    public static string Merge => T("Merge", "Объединить");
    public static string Mic => T("Microphone", "Микрофон");
    public static string MicOff => T("Mic off", "Микрофон выкл.");
    public static string MicOn => T("Mic", "Микрофон");
    public static string MicTurnOff => T("Mute", "Выключить микрофон");
    public static string MicTurnOn => T("Unmute", "Включить микрофон");
    public static string Minimize => T("Minimize", "Свернуть");
    public static string More => T("More", "Ещё");
    public static string MoveDown => T("Move down", "Ниже");
    public static string MoveUp => T("Move up", "Выше");
    public static string MyContactsHint => T("Only you see your contacts.", "Ваши контакты видите только вы.");
    public static string MyCustomView => T("My view", "Мой вид");
    public static string MyGroups => T("My groups", "Мои группы");
    public static string MyNumberDevices => T("Devices on my number", "Устройства на моём номере");
    public static string MyWorkNumber => T("My work number", "Мой рабочий номер");
    public static string NameOrExtension => T("Name or extension", "Имя или внутренний номер");
    public static string NameOrNumber => T("Name or number", "Имя или номер");
    public static string NameRequired => T("Enter a name", "Введите имя");
    public static string NeedCallBack => T("Need to call back", "Нужно перезвонить");
    public static string NextClose(string when) => T($"Closes {when}", $"Закроется {when}");
    public static string NextOpen(string when) => T($"Opens {when}", $"Откроется {when}");
    public static string No => T("No", "Нет");
    public static string NoBaseAccess => T("You can't change the phone book.", "У вас нет прав менять телефонную книгу.");
    public static string NoCallCard => T("No card for this caller", "Для этого звонящего нет карточки");
    public static string NoCallsYet => T("No calls yet", "Звонков пока нет");
    public static string NoColleagues => T("No colleagues yet", "Коллег пока нет");
    public static string NoGroups => T("You aren't in any groups.", "Вы не состоите в группах.");
    public static string NoInternet => T("No internet connection", "Нет подключения к интернету");
    public static string NoMissed => T("No missed calls", "Пропущенных нет");
    public static string NoTimezone => T("Time zone isn't set; the computer's time is used.", "Часовой пояс не задан, используется время компьютера.");
    public static string NoTipFound => T("No tip found", "Подсказка не найдена");
    public static string NoWorkNumber => T("You have no work number", "У вас нет рабочего номера");
    public static string NobodyFound => T("Nobody found", "Никого не найдено");
    public static string NotHelpful => T("Not helpful", "Не помогло");
    public static string NotNeeded => T("Not needed", "Не нужно");
    public static string NotReached => T("Didn't reach", "Не дозвонился");
    public static string NotRemembered => T("Nothing to forget", "Нечего забывать");
    public static string NotSavedRetry => T("Not saved. Try again.", "Не сохранено. Повторите.");
    public static string NotSent => T("Not sent", "Не отправлено");
    public static string NoteAdded(string name) => T($"Note added to {name}", $"Заметка добавлена к {name}");
    public static string NoteColleaguesSee => T("Colleagues will see this note.", "Эту заметку увидят коллеги.");
    public static string NoteFor(string name) => T($"Note for {name}", $"Заметка для {name}");
    public static string NoteHint => T("For example, what the caller asked for.", "Например, о чём просил звонящий.");
    public static string NoteRequired => T("Write a note", "Напишите заметку");
    public static string NoteText => T("Note", "Заметка");
    public static string NotificationSettings => T("Notifications", "Уведомления");
    public static string Number => T("Number", "Номер");
    public static string NumberCopied => T("Number copied", "Номер скопирован");
    public static string NumberNotInBase => T("This number isn't in the phone book", "Этого номера нет в телефонной книге");
    public static string OpenInWeb => T("Open on the web", "Открыть в веб-версии");
    public static string OpenSettings => T("Open settings", "Открыть настройки");
    public static string OtherCallFirst => T("Finish the other call first", "Сначала завершите другой звонок");
    public static string OutcomeAnswered => T("Answered", "Отвечен");
    /// <summary>
    /// The text appends "ago" to age, so age must already be a formatted duration in the current
    /// language.
    /// </summary>
    public static string PaDataAge(string age) => T($"{age} ago", $"{age} назад");
    public static string PaReasonNeedsCloud => T("Full details need a connection to the cloud.", "Для полных сведений нужно подключение к облаку.");
    public static string PaReasonNeedsPbx => T("This needs a PBX.", "Для этого нужна АТС.");
    public static string PaSourceCache => T("Saved copy", "Сохранённая копия");
    public static string PaSourcePbx => T("From the PBX", "Из АТС");
    public static string Park => T("Park", "Парковать");
    public static string Paste => T("Paste", "Вставить");
    public static string Pause => T("Pause", "Пауза");
    public static string PhoneNotConnected => T("Phone not connected", "Телефон не подключён");
    public static string PhoneState => T("Phone state", "Состояние телефона");
    public static string PlaybackPosition => T("Playback position", "Позиция воспроизведения");
    /// <summary>
    /// There are two string parameters. Format matches them by name, so the pairs "position" and
    /// "duration" may be passed in either order.
    /// </summary>
    public static string PositionOf(string position, string duration) => T($"{position} of {duration}", $"{position} из {duration}");
    public static string PresenceAssistant => T("Assistant", "Ассистент");
    public static string PresenceAvailable => T("Available", "На месте");
    public static string PresenceAway => T("Away", "Отошёл");
    public static string PresenceDialing => T("Calling", "Звонит");
    public static string PresenceGroup => T("Group", "Группа");
    public static string PresenceInCall => T("On a call", "Разговаривает");
    /// <summary>
    /// This is a lowercase fragment, "since {time}", with time passed as text that is already
    /// formatted.
    /// </summary>
    public static string PresenceInCallSince(string time) => T($"since {time}", $"с {time}");
    public static string PresenceOffline => T("Offline", "Не в сети");
    public static string PresenceRinging => T("Ringing", "Ему звонят");
    public static string PresenceUnknown => T("Unknown", "Неизвестно");
    public static string PresetSection => T("Presets", "Варианты");
    public static string PreviewTitle => T("Preview", "Предпросмотр");
    /// <summary>
    /// A null who leaves "Call " in English and "Позвонить: " in Russian.
    /// </summary>
    public static string QsCallTo(string? who) => T($"Call {who}", $"Позвонить: {who}");
    public static string QsColleagues => T("Colleagues", "Коллеги");
    public static string QsDndOff => T("Turn off Do not disturb", "Выключить «Не беспокоить»");
    public static string QsDndOn => T("Do not disturb", "Не беспокоить");
    public static string QsWaiting => T("Waiting…", "Ожидание…");
    public static string QuickClientsOff => T("Saving clients from calls is turned off.", "Сохранение клиентов из звонков отключено.");
    public static string Reached => T("Reached", "Дозвонился");
    public static string ReadyForCalls => T("Ready for calls", "Готов к звонкам");
    public static string Recognizing => T("Recognizing…", "Распознаём…");
    public static string Reconnecting => T("Reconnecting…", "Переподключение…");
    public static string RecordingLoadFailed => T("Couldn't load the recording", "Не удалось загрузить запись");
    public static string RecordingNeedsInternet => T("The recording needs an internet connection", "Для записи нужен интернет");
    public static string RecordingUnavailable => T("No recording", "Записи нет");
    public static string RemindCall => T("Call", "Позвонить");
    public static string RemindCancel => T("Cancel reminder", "Отменить напоминание");
    public static string RemindCancelled => T("Reminder cancelled", "Напоминание отменено");
    public static string RemindLater => T("Remind me later", "Напомнить позже");
    public static string RemindNotifBody(string name) => T($"Time to call {name}", $"Пора позвонить: {name}");
    public static string RemindNotifTitle(string name) => T($"Call back {name}", $"Перезвонить: {name}");
    public static string RemindPending(string name, string time) => T($"Call {name} at {time}", $"Позвонить {name} в {time}");
    public static string ReportContents => T("The report has the app version, settings and recent logs; no call audio.", "В отчёте версия приложения, настройки и недавние журналы, без звука звонков.");
    public static string ReportNotSaved => T("Couldn't save the report", "Не удалось сохранить отчёт");
    public static string ReportSaved => T("Report saved", "Отчёт сохранён");
    public static string ResetPreset => T("Reset to preset", "Вернуть как было");
    public static string Resume => T("Resume", "Вернуть");
    public static string Retry => T("Try again", "Повторить");
    public static string ReturnToCaller => T("Back to the caller", "Вернуться к звонящему");
    public static string RoomCodeHint => T("by code", "по коду");
    public static string RoomDisabled => T("turned off", "отключена");
    public static string RoomsByManager => T("Rooms are set up by your manager.", "Комнаты настраивает руководитель.");
    public static string RpGroupOnlyDirect => T("Group calls don't ring on this phone, only direct ones.", "Групповые звонки на этот телефон не приходят, только прямые.");
    public static string Save => T("Save", "Сохранить");
    public static string SaveContact => T("Save contact", "Сохранить контакт");
    public static string SaveOnlyForMe => T("Save only for me", "Сохранить только для себя");
    public static string SaveReport => T("Save report to a file", "Сохранить отчёт в файл");
    public static string SaveToBusiness => T("Company phone book", "Телефонная книга компании");
    public static string SaveToBusinessHint => T("Colleagues see it too", "Увидят и коллеги");
    public static string SaveToMine => T("My contacts", "Мои контакты");
    public static string SaveToMineHint => T("Only you see it", "Видите только вы");
    public static string SaveWhere => T("Where to save", "Куда сохранить");
    public static string SavedForBusiness(string name) => T($"{name} saved to the phone book", $"{name} сохранён в телефонной книге");
    public static string SavedForMe(string name) => T($"{name} saved to your contacts", $"{name} сохранён в ваших контактах");
    public static string ScheduleNoDays => T("Choose at least one day", "Выберите хотя бы один день");
    public static string ScheduleOverlap => T("Some hours overlap", "Часы пересекаются");
    /// <summary>
    /// The parameters are named from and to, so Format pairs must use exactly those names.
    /// </summary>
    public static string ScheduleOvernight(string from, string to) => T($"{from}–{to} runs past midnight", $"{from}–{to} — через полночь");
    public static string ScheduleSameTime => T("Start and end are the same", "Начало и конец совпадают");
    public static string ScopeMine => T("My calls", "Мои звонки");
    public static string ScopeWholePlace => T("Whole place", "Всё место");
    /// <summary>
    /// There is no plural handling; both languages use the abbreviation "s"/"с". Format with
    /// ("sec", 45) converts int to long and gives "45 s left", while Table.Get alone gives "0 s
    /// left".
    /// </summary>
    public static string SecondsLeft(long sec) => T($"{sec} s left", $"Осталось {sec} с");
    public static string SecureConnection => T("secure connection", "защищённое соединение");
    public static string SendToSupport => T("Send to support", "Отправить в поддержку");
    public static string SentAt(string time) => T($"Sent at {time}", $"Отправлено в {time}");
    public static string SeveralCardsNote(string name) => T($"There are several cards named {name}.", $"Карточек с именем {name} несколько.");
    public static string ShowAllCalls => T("Show all calls", "Показать все звонки");
    public static string SignOut => T("Sign out", "Выйти");
    public static string SignOutConfirm => T("Sign out?", "Выйти?");
    /// <summary>
    /// places is a single string, so any list of places must be joined before it is passed.
    /// SignOutEffectNoPlaces covers the case with no places.
    /// </summary>
    public static string SignOutEffect(string account, string places) => T($"{account} will be signed out. This phone stops ringing for {places}.", $"Будет выполнен выход из {account}. Телефон перестанет звонить для: {places}.");
    public static string SignOutEffectNoPlaces(string account) => T($"{account} will be signed out.", $"Будет выполнен выход из {account}.");
    public static string SipBackspace => T("Erase", "Стереть");
    public static string SipClose => T("Close", "Закрыть");
    public static string SipListening => T("Listening", "Прослушивание");
    public static string SizeTitle => T("Size", "Размер");
    public static string SoundAndNotifications => T("Sound and notifications", "Звук и уведомления");
    public static string SoundCheck => T("Sound check", "Проверка звука");
    public static string SoundCheckNoConnect => T("Couldn't start the sound check", "Не удалось начать проверку звука");
    public static string SoundCheckSpeak => T("Say something — you'll hear it back", "Скажите что-нибудь — вы услышите это обратно");
    public static string SsAccountTitle => T("Account", "Учётная запись");
    /// <summary>
    /// The English and Russian variants both quote change, with “” and «» respectively, so the
    /// value should come without quotes of its own.
    /// </summary>
    public static string StaleChangeAsk(string change, string time) => T($"“{change}” from {time} wasn't sent. Apply it now?", $"«{change}» от {time} не отправлено. Применить сейчас?");
    public static string StartTabTitle => T("Start screen", "Начальный экран");
    public static string StatusNotKnownYet => T("Status not known yet", "Статус пока неизвестен");
    public static string StepAway => T("Step away", "Отойти");
    public static string Summary => T("Summary", "Итоги");
    public static string TabCalls => T("Calls", "Звонки");
    public static string TabContacts => T("Contacts", "Контакты");
    public static string TabDial => T("Dial", "Набор");
    public static string TabHome => T("Home", "Главная");
    public static string TakeOn => T("Take on", "Взять себе");
    public static string TakenOn => T("You took this call", "Вы взяли этот звонок");
    public static string TalkFirst => T("Talk first", "Сначала поговорить");
    public static string TechDetails => T("Technical details", "Технические подробности");
    public static string ThanksFeedback => T("Thanks for the feedback", "Спасибо за отзыв");
    public static string ThemeTitle => T("Theme", "Тема");
    public static string TheyPutOnHold => T("You're on hold", "Вас поставили на удержание");
    public static string ThisPhone => T("This phone", "Этот телефон");
    public static string TipBase => T("Knowledge base", "База знаний");
    public static string TipQuery => T("What are you looking for?", "Что ищете?");
    public static string Tips => T("Tips", "Подсказки");
    public static string TipsUnavailable => T("Tips aren't available right now", "Подсказки сейчас недоступны");
    public static string TogHomeQueueLoad => T("Queue load", "Загрузка очередей");
    public static string Transcript => T("Transcript", "Расшифровка");
    public static string Transferring(string who) => T($"Transferring to {who}…", $"Переводим на {who}…");
    /// <summary>
    /// TurnOff and TurnOn are lowercase, unlike most texts here.
    /// </summary>
    public static string TurnOff => T("turn off", "выключить");
    public static string TurnOn => T("turn on", "включить");
    public static string Undo => T("Undo", "Отменить");
    public static string UpdatingStatuses => T("Updating statuses…", "Обновляем статусы…");
    public static string ViewButton => T("View", "Вид");
    public static string ViewChanged => T("View changed", "Вид изменён");
    public static string WaitingConfirmation => T("Waiting for confirmation…", "Ждём подтверждения…");
    public static string WakeMissedText => T("A call came while the computer was asleep.", "Пока компьютер спал, был звонок.");
    public static string WakeMissedTitle => T("Missed call", "Пропущенный звонок");
    public static string WaysOther => T("Other ways to call", "Другие способы позвонить");
    public static string WaysTitle => T("How to call", "Как позвонить");
    public static string WhatToShow => T("What to show", "Что показывать");
    public static string WhenPhoneRings => T("When this phone rings", "Когда звонит этот телефон");
    public static string WhereMyCallsGo => T("Where my calls go", "Куда идут мои звонки");
    public static string WhereYouTakeCalls => T("Where do you take calls?", "Где вы принимаете звонки?");
    public static string WhomToAdd => T("Whom to add?", "Кого добавить?");
    public static string WillDial(string number) => T($"Will dial {number}", $"Будет набран {number}");
    public static string WorkplaceTime(string zone) => T($"Workplace time: {zone}", $"Время места работы: {zone}");
    public static string Yes => T("Yes", "Да");
    public static string YouAreAvailable => T("You're available", "Вы на месте");
    public static string YouMark => T("you", "вы");
    public static string YouPutOnHold => T("On hold", "На удержании");
    public static string YouSteppedAway => T("You've stepped away", "Вы отошли");
    /// <summary>
    /// The second key name uses the minus sign "−", not a hyphen, so a text search for "Ctrl -"
    /// won't find this string.
    /// </summary>
    public static string ZoomHint => T("Also Ctrl + and Ctrl −", "Также Ctrl + и Ctrl −");
    public static string ZoomTitle => T("Zoom", "Масштаб");
}
