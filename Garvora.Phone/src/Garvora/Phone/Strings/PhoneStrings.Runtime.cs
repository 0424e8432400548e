/*
 * Holds texts that the UI reaches through Table by key rather than by member name in code: line,
 * lamp and cloud-line states, filter chips, translation, call quality, live assist, the callback
 * flow, outgoing lines, park and recording notices, the incoming caller card, transfer favorites,
 * PBX codes and call-log results. Table matches keys ordinally against member names, so every name
 * here is part of a data contract. Plain properties may carry "{name}" placeholders for
 * Table.Format. Methods are formatters whose parameter names are the names that callers pass.
 * Table.HasOwn counts each member here as its own text for "en" and "ru" only.
 */
namespace Garvora.Phone.Strings;

/// <summary>
/// Texts whose keys the domain builds at run time (a prefix joined to an enum value or a server
/// code, a *Key property, a PhoneTexts lookup) and the UI reads through <see cref="Table"/>.
/// Placeholders of PhoneTexts keys stay in the text as "{name}"; formatters take the names the callers pass.
/// </summary>
public static partial class PhoneStrings
{
    // Local SIP lines: LocalLineView.LabelKey ("SaLine" + status).
    public static string SaLineOff => T("Off", "Выключена");
    /// <summary>
    /// Key matching is exact and case-sensitive. If a key matches no member here and none in
    /// LinuxPhoneStrings, Table.Get returns the key itself without an error. Renaming one of these
    /// members therefore puts text such as "SaLineRegistering" on screen.
    /// </summary>
    public static string SaLineRegistering => T("Connecting…", "Подключается…");
    public static string SaLineReady => T("Connected", "Подключена");
    public static string SaLineTlsRejected => T("The server refused the secure connection (TLS)", "Сервер отклонил защищённое соединение (TLS)");
    public static string SaLineCertificateChanged => T("The server's certificate has changed", "Сертификат сервера изменился");
    public static string SaLineNoPassword => T("Password needed", "Нужен пароль");

    // Lamp states: LampBoard.LabelKey ("SaLamp" + BlfLamp.State); SaLampRinging stands in the settings texts.
    public static string SaLampUnknown => T("Unknown", "Неизвестно");
    /// <summary>
    /// The wording differs from the key suffix: Idle reads "Free" and Talking reads "On a call".
    /// The displayed text can change freely, but the suffix must stay as the state is named.
    /// </summary>
    public static string SaLampIdle => T("Free", "Свободен");
    public static string SaLampTalking => T("On a call", "Разговаривает");
    public static string SaLampBusy => T("Busy", "Занят");
    public static string SaLampOnHold => T("On hold", "На удержании");
    public static string SaLampAway => T("Away", "Отошёл");
    public static string SaLampOffline => T("Offline", "Не в сети");

    // Lamp board filter chips: LampBoard.FilterKey ("LampFilter" + LampFilter).
    public static string LampFilterAll => T("All", "Все");
    public static string LampFilterPeers => T("P2P devices", "P2P-устройства");
    /// <summary>
    /// The numbered suffixes Pbx1 and Pbx2 read "Colleagues" and "Groups". Only their texts may be
    /// reworded; the names are matched as they stand.
    /// </summary>
    public static string LampFilterPbx1 => T("Colleagues", "Коллеги");
    public static string LampFilterPbx2 => T("Groups", "Группы");
    public static string LampFilterKnown => T("My lamps", "Мои лампы");
    public static string LampFilterUpdates => T("Active", "Активные");
    public static string LampFilterService => T("Services", "Сервисы");

    // Cloud line: CloudLineStates.LabelKey ("ClState" + state), CloudPathBadges.LabelKey ("ClPath" + badge).
    public static string ClStateOff => T("Off", "Выключена");
    public static string ClStateConnecting => T("Connecting…", "Подключается…");
    public static string ClStateReady => T("Ready", "Готова");
    /// <summary>
    /// Failed reads "Not connected" and Off reads "Off", so a line that failed is shown differently
    /// from one that was turned off.
    /// </summary>
    public static string ClStateFailed => T("Not connected", "Не подключена");
    public static string ClPathDirect => T("Direct", "Напрямую");
    public static string ClPathCloud => T("Via the cloud", "Через облако");

    // Call translation: states, the call line, the sheet's button, why it is unavailable, stop and fix, offers.
    public static string CtrStateOff => T("Translation is off", "Перевод выключен");
    /// <summary>
    /// CtrStateStarting and CtrLineStarting hold identical texts under two keys. Each key is looked
    /// up on its own, so rewording one leaves the other unchanged.
    /// </summary>
    public static string CtrStateStarting => T("Starting translation…", "Запускаем перевод…");
    public static string CtrStateOn => T("Translation is on, no speech yet", "Перевод включён, речи пока нет");
    public static string CtrStateTranslates => T("Translating", "Переводим");
    public static string CtrStateBroken => T("Translation isn't working", "Перевод не работает");
    public static string CtrLineStarting => T("Starting translation…", "Запускаем перевод…");
    public static string CtrLineOn => T("Translation on · waiting for speech", "Перевод включён · ждём речь");
    /// <summary>
    /// Read through Table.Get, this returns "Translating · {lang}". Table.Format with ("lang",
    /// "Spanish") invokes the method and gives "Translating · Spanish". If no lang pair is passed,
    /// the literal placeholder stays.
    /// </summary>
    public static string CtrLineTranslates(string lang) => T($"Translating · {lang}", $"Переводим · {lang}");
    public static string CtrLineTranslatesAuto(string lang) => T($"Translating · {lang} (auto)", $"Переводим · {lang} (авто)");
    public static string CtrBtnTurnOn => T("Turn on translation", "Включить перевод");
    public static string CtrBtnTurnOff => T("Turn off translation", "Выключить перевод");
    public static string CtrBtnStarting => T("Starting…", "Запускаем…");
    public static string CtrFailed => T("Couldn't change translation. Try again.", "Не удалось изменить перевод. Повторите.");
    /// <summary>
    /// The Russian variant inserts "для языка" before the value, so lang is expected to be a
    /// language name that reads well on its own.
    /// </summary>
    public static string CtrStopSideFailed(string lang) => T($"Translation for {lang} stopped", $"Перевод для языка {lang} остановился");
    public static string CtrFixRestart => T("Turn on again", "Включить снова");
    public static string CtrFixRetry => T("Try again", "Повторить");
    /// <summary>
    /// The Russian variant puts the language after a colon ("говорит: {lang}"), so the value needs
    /// no grammatical case ending. The English variant puts it inline.
    /// </summary>
    public static string CtrOfferStart(string lang) => T($"The guest seems to speak {lang}. Turn on translation?", $"Похоже, гость говорит: {lang}. Включить перевод?");
    public static string CtrOfferStartYes => T("Translate", "Переводить");
    public static string CtrOfferStartNo => T("Not now", "Не сейчас");
    /// <summary>
    /// The DtWhy texts each give one reason why translation can't be offered: no server connection,
    /// not in the plan, or not available here right now.
    /// </summary>
    public static string DtWhyOffline => T("Can't check translation: no connection to the server.", "Не удалось проверить перевод: нет связи с сервером.");
    public static string DtWhyNoPlan => T("Translation isn't included in this place's plan.", "Перевод не входит в тариф этого места.");
    public static string DtWhyUnavailable => T("Translation isn't available for calls here right now.", "Перевод звонков здесь сейчас недоступен.");

    // Call quality card: QualityCard.LevelKey ("CqLevel" + level), its figures, the call row's warning.
    public static string CqLevelBad => T("Bad", "Плохое");
    /// <summary>
    /// Five levels run from Bad to Excellent. A level whose key has no member here is shown as its
    /// raw key, so a new level needs a member added as well.
    /// </summary>
    public static string CqLevelPoor => T("Poor", "Слабое");
    public static string CqLevelFair => T("Fair", "Среднее");
    public static string CqLevelGood => T("Good", "Хорошее");
    public static string CqLevelExcellent => T("Excellent", "Отличное");
    public static string CqFigDelay => T("Delay", "Задержка");
    public static string CqFigLoss => T("Lost packets", "Потери пакетов");
    public static string CqFigJitter => T("Jitter", "Джиттер");
    public static string CqFigMos => T("Quality (MOS)", "Качество (MOS)");
    /// <summary>
    /// CqUnstable is a separate key from the levels. It is read on its own for the call row's
    /// warning, not through the "CqLevel" prefix.
    /// </summary>
    public static string CqUnstable => T("Unstable connection", "Связь нестабильна");

    // Live assist: audio capture ("LaCapture" + state), topics ("LaTopic" + id), checklist points ("LaCheck" + id).
    public static string LaCaptureStarting => T("Connecting the assistant to the call's audio…", "Подключаем помощника к звуку звонка…");
    /// <summary>
    /// An id with no matching "LaTopic" or "LaCheck" member comes back from Table.Get as its key,
    /// for example "LaCheckRefund". New topics and checklist points each need a member here.
    /// </summary>
    public static string LaCaptureLive => T("The assistant is listening to the call", "Помощник слушает звонок");
    public static string LaCaptureFailed => T("The assistant couldn't get the call's audio", "Помощнику не удалось получить звук звонка");
    public static string LaTopicGeneral => T("General", "Общий");
    public static string LaTopicBooking => T("Booking", "Бронирование");
    public static string LaTopicDelivery => T("Delivery", "Доставка");
    public static string LaTopicComplaint => T("Complaint", "Жалоба");
    public static string LaCheckGreet => T("Greet the caller", "Поприветствовать");
    /// <summary>
    /// LaCheckGreet and LaCheckGreeting carry the same texts. Both names are looked up
    /// independently, so removing either one makes that id show its raw key.
    /// </summary>
    public static string LaCheckGreeting => T("Greet the caller", "Поприветствовать");
    public static string LaCheckName => T("Ask the name", "Узнать имя");
    public static string LaCheckNeed => T("Find out what they need", "Выяснить, что нужно");
    public static string LaCheckPhone => T("Confirm the phone number", "Уточнить номер телефона");
    public static string LaCheckGoodbye => T("Say goodbye", "Попрощаться");
    public static string LaCheckDate => T("Agree on the date", "Согласовать дату");
    public static string LaCheckTime => T("Agree on the time", "Согласовать время");
    public static string LaCheckParty => T("Ask how many people", "Узнать, сколько будет гостей");
    public static string LaCheckConfirm => T("Confirm the booking", "Подтвердить бронь");
    public static string LaCheckAddress => T("Take the delivery address", "Записать адрес доставки");
    public static string LaCheckOrder => T("Take the order", "Принять заказ");
    public static string LaCheckPayment => T("Agree on payment", "Согласовать оплату");
    public static string LaCheckEta => T("Tell when it arrives", "Назвать время доставки");
    public static string LaCheckListen => T("Hear the complaint out", "Выслушать жалобу");
    public static string LaCheckApology => T("Apologise", "Извиниться");
    public static string LaCheckSolution => T("Offer a solution", "Предложить решение");
    public static string LaCheckFollowup => T("Agree on the next step", "Договориться о следующем шаге");

    // "Call me first": ConnectFlow texts and ReasonKey ("CbWhy" + code).
    public static string CbOffer => T("Call me first", "Сначала позвонить мне");
    /// <summary>
    /// The text places last4 after an ellipsis ("…{last4}"), so the value is shown as the end of a
    /// longer number. Through Table.Get, the placeholder itself reads "…{last4}".
    /// </summary>
    public static string CbOfferVia(string last4) => T($"Call me first at …{last4}", $"Сначала позвонить мне на …{last4}");
    public static string CbOrdering => T("Ordering the call…", "Заказываем звонок…");
    public static string CbOrderingHint(string last4) => T($"The PBX will call your number ending {last4}.", $"АТС позвонит на ваш номер, оканчивающийся на {last4}.");
    public static string CbRingingYou(string last4) => T($"Calling you at …{last4}", $"Звоним вам на …{last4}");
    /// <summary>
    /// This hint takes number, not last4. A Format call for this key must pass ("number", …). A
    /// ("last4", …) pair matches no parameter, so "{number}" stays in the text.
    /// </summary>
    public static string CbRingingYouHint(string number) => T($"Answer, and we'll connect you to {number}.", $"Ответьте, и мы соединим вас с {number}.");
    public static string CbReady(string number) => T($"Calling {number}…", $"Вызываем {number}…");
    /// <summary>
    /// CbReadyFast and CbConnected return the same text but are separate keys, each read by name.
    /// </summary>
    public static string CbReadyFast(string number) => T($"Connected to {number}", $"Соединено с {number}");
    public static string CbHeld(string number) => T($"Waiting for {number} in the queue", $"Ждём {number} в очереди");
    public static string CbHeldHint => T("Stay on the line; you'll be connected as soon as possible.", "Оставайтесь на линии, вас соединят, как только это будет возможно.");
    public static string CbConnected(string number) => T($"Connected to {number}", $"Соединено с {number}");
    public static string CbCancelled => T("Call cancelled", "Звонок отменён");
    public static string CbFailed => T("Couldn't connect the call", "Не удалось соединить звонок");
    /// <summary>
    /// Only two reason codes have texts. Any other code appended to "CbWhy" comes back from
    /// Table.Get unchanged.
    /// </summary>
    public static string CbWhyOffline => T("No internet connection", "Нет подключения к интернету");
    public static string CbWhyFailed => T("The PBX couldn't place the call", "АТС не смогла совершить звонок");

    // Outgoing lines: DefaultLineSetting.ErrorKey, line picks, ways to call, line readiness on the dial screen.
    public static string DefaultLineForbidden => T("You can't change the default line", "Вы не можете менять линию по умолчанию");
    /// <summary>
    /// Three separate outcomes of changing the default line: not allowed, the line no longer
    /// exists, and a general failure.
    /// </summary>
    public static string DefaultLineGone => T("This line is no longer available", "Эта линия больше недоступна");
    public static string DefaultLineFailed => T("Couldn't change the default line", "Не удалось сменить линию по умолчанию");
    public static string LwAutoHint => T("The PBX picks the line", "Линию выбирает АТС");
    /// <summary>
    /// LwNumber only wraps a number that is already formatted; the method does no number formatting
    /// itself.
    /// </summary>
    public static string LwNumber(string number) => T($"Number {number}", $"Номер {number}");
    public static string LwInboundOnlyHint => T("This line takes incoming calls only", "Эта линия только для входящих");
    public static string WayDirect => T("Call from this computer", "Позвонить с этого компьютера");
    /// <summary>
    /// The line text is inserted as passed. With Table.Format, the pair must be named "line" to
    /// match this parameter.
    /// </summary>
    public static string WayDirectVia(string line) => T($"Call from this computer via {line}", $"Позвонить с этого компьютера через {line}");
    public static string WayDirectHint => T("The call goes through the app.", "Звонок идёт через приложение.");
    public static string WayCallMeFirst => T("Call me first", "Сначала позвонить мне");
    public static string WayCallMeFirstHint => T("The PBX calls your phone, then connects you to the number.", "АТС звонит на ваш телефон, затем соединяет с номером.");
    public static string LrNoLine => T("This computer has no line for calls", "У этого компьютера нет линии для звонков");
    public static string LrLineOff => T("Calls on this computer are turned off", "Звонки на этом компьютере выключены");
    public static string LrReady => T("Ready for calls", "Готов к звонкам");
    public static string LrOffline => T("No internet connection", "Нет подключения к интернету");
    public static string LrConnecting => T("Connecting the line…", "Подключаем линию…");
    public static string LrFailedElsewhere => T("The line works on another device but not here", "Линия работает на другом устройстве, но не здесь");
    /// <summary>
    /// The code is shown as passed, untranslated. A null code sent through Format reaches the
    /// method as null and interpolates to an empty string, giving "The line didn't connect: ".
    /// </summary>
    public static string LrFailed(string code) => T($"The line didn't connect: {code}", $"Линия не подключилась: {code}");

    // Park, conference and recording: notices and the recording explainer (PhoneText keys).
    public static string ParkCalling => T("Calling the park service…", "Вызываем службу парковки…");
    /// <summary>
    /// The Russian variant quotes the button label «Готово», which matches the Russian text of
    /// Done. Renaming that button means changing this text too.
    /// </summary>
    public static string ParkReady => T("The park service answered. Note the spot and press Done.", "Служба парковки ответила. Запомните место и нажмите «Готово».");
    public static string ParkFailed => T("Couldn't park the call", "Не удалось припарковать звонок");
    public static string ConferenceFailed => T("Couldn't start the conference", "Не удалось собрать конференцию");
    public static string RecordStarted => T("Recording started", "Запись началась");
    public static string RecordFailed => T("Couldn't start recording", "Не удалось начать запись");
    public static string RecordStopped => T("Recording stopped", "Запись остановлена");
    public static string RecordStopFailed => T("Couldn't stop recording", "Не удалось остановить запись");
    public static string RecordDeclined => T("The other side didn't agree to recording", "Собеседник не согласился на запись");
    public static string RecordLaw(string region) => T($"Recording follows the rules of {region}.", $"Запись ведётся по правилам: {region}.");
    /// <summary>
    /// Both record-law formatters take region. If a Format call for the dated key passes ("region",
    /// …) but no ("date", …), "{date}" stays in the result.
    /// </summary>
    public static string RecordLawDated(string region, string date) => T($"Recording follows the rules of {region} as of {date}.", $"Запись ведётся по правилам: {region}, на {date}.");
    public static string RecordBothConsent => T("The other side will be asked to agree before recording starts.", "Перед записью у собеседника спросят согласие.");
    public static string RecordAnnounced => T("The other side will be told that the call is recorded.", "Собеседнику сообщат, что звонок записывается.");
    public static string RecordStoredHint => T("The recording is kept with the call in the call history.", "Запись хранится вместе со звонком в истории звонков.");

    // Incoming caller card (PhoneTexts lookups).
    public static string IncChipCallbacks => T("Callbacks: {count}", "Перезвоны: {count}");
    /// <summary>
    /// The IncChip texts are properties, not methods, so Format fills "{count}" by text
    /// replacement. For example, ("count", 3) gives "Callbacks: 3". There are no plural forms, so a
    /// count of 1 reads the same way.
    /// </summary>
    public static string IncChipVisits => T("Visits: {count}", "Визиты: {count}");
    public static string IncChipOrders => T("Orders: {count}", "Заказы: {count}");
    public static string IncFamiliarYou => T("Talked with you before", "Уже говорил(а) с вами");
    /// <summary>
    /// IncFamiliarWith keeps a literal {name} placeholder. It must go through Table.Format, because
    /// reading it through Get alone puts the braces on screen.
    /// </summary>
    public static string IncFamiliarWith => T("Talked with {name} before", "Уже говорил(а) с {name}");
    public static string IncWaiting => T("Waiting {time}", "Ждёт {time}");
    public static string IncTransferredBy => T("Transferred by {name}", "Перевёл(а) {name}");
    public static string IncTransferNote => T("Note: {note}", "Заметка: {note}");
    /// <summary>
    /// This text has two placeholders. Format replaces them in the order the pairs are passed, so
    /// text inserted by an earlier pair is scanned again by later replacements.
    /// </summary>
    public static string IncTransferNoteGuest => T("About the {guest}: {note}", "Заметка ({guest}): {note}");
    public static string IncSourceBook => T("From your phone book", "Из вашей телефонной книги");
    public static string IncSourceDirectory => T("Colleague", "Коллега");
    public static string IncSourceSignaling => T("Name sent by the caller", "Имя передал звонящий");
    public static string IncKindClient => T("Client", "Клиент");
    public static string IncCbDone => T("A callback task is made", "Задача на перезвон создана");
    public static string IncDeclineCbDone => T("Declined. A callback task is made", "Отклонено. Задача на перезвон создана");
    public static string IncDeclineCbQueued => T("Declined. The callback task will be sent when online", "Отклонено. Задача на перезвон уйдёт, когда появится связь");
    /// <summary>
    /// The passed code appears verbatim after the colon, with no translation.
    /// </summary>
    public static string IncDeclineCbRejected => T("The callback task was not made: {code}", "Задача на перезвон не создана: {code}");
    public static string IncDeclineCbClosed => T("The callback task is closed", "Задача на перезвон закрыта");

    // Transfer favorites: TransferFavoritesLogic.ErrorKey and the note chips of TransferNoteDraft.
    public static string XfErrMax(long max) => T($"You can keep up to {max} favorites", $"В избранном может быть не больше {max}");
    /// <summary>
    /// XfErrMax takes a long. Format with ("max", 20) converts the int to long through
    /// Convert.ChangeType and gives "You can keep up to 20 favorites". Table.Get alone passes the
    /// default 0 and reads "up to 0 favorites".
    /// </summary>
    public static string XfErrConflict => T("Favorites were changed elsewhere. Open them again and repeat.", "Избранное изменили в другом месте. Откройте его заново и повторите.");
    public static string XfErrExternal => T("Transfers to outside numbers aren't allowed here", "Переводы на внешние номера здесь запрещены");
    public static string XfErrSave => T("Couldn't save favorites", "Не удалось сохранить избранное");
    public static string XfNoteVip => T("VIP", "VIP");
    public static string XfNoteAngry => T("Upset caller", "Недоволен");
    public static string XfNoteRepeat => T("Calling again", "Звонит повторно");
    public static string XfNoteSales => T("About a purchase", "По покупке");

    // PBX codes the server sends as they are and the panes read as keys: a routing rule's kind, the opening hours' next change.
    public static string TimeCondition => T("Depends on the date and time", "Зависит от даты и времени");
    /// <summary>
    /// For TimeCondition, Opens and Closes, the member names themselves are the looked-up keys,
    /// with no prefix. These names must match the incoming codes character for character.
    /// </summary>
    public static string Opens => T("Closed now, opens on schedule", "Сейчас закрыто, откроется по расписанию");
    public static string Closes => T("Open now, closes on schedule", "Сейчас открыто, закроется по расписанию");

    // Call log: special outcomes ("LogSpecial" + code) and step results ("TraceResult" + result) the server sends.
    public static string LogSpecialConnect => T("“Call me first” call", "Звонок «Сначала позвонить мне»");
    /// <summary>
    /// Only these special outcomes and one trace result have texts. Any other code appended to
    /// "LogSpecial" or "TraceResult" comes back from Table.Get as its key.
    /// </summary>
    public static string LogSpecialTestCall => T("Test call", "Проверочный звонок");
    public static string TraceResultMissed => T("missed", "пропущен");
}
