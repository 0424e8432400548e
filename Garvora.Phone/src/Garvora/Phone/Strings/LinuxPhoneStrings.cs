/*
 * Supplies the user-facing texts of the Linux phone build in many languages from one static lookup
 * table. The outer key names a message and the inner key is a language code. `Get` resolves a text
 * in up to three steps: the requested or current language, then English, then the message key
 * itself. The three public properties are shortcuts that call `Get` on every read, so they never
 * cache a text. The table is built once, when the class is first used, and nothing in this class
 * changes it afterwards.
 */
using System.Collections.Generic;

namespace Garvora.Phone.Strings;

/// <summary>
/// Локализуемые строки линукс-телефона.
/// </summary>
internal static class LinuxPhoneStrings
{
    internal static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Table = new Dictionary<string, IReadOnlyDictionary<string, string>>
    {
        // CEF-диагностика: движок звонков не загрузился — первый видимый симптом.
        ["CefMissing"] = new Dictionary<string, string>
        {
            ["en"] = "Calls can't start: the call engine (Chromium Embedded Framework) didn't load. Reinstall Garvora Phone and start it again.",
            ["ru"] = "Звонки не запускаются: движок звонков (Chromium Embedded Framework) не загрузился. Переустановите Garvora Phone и запустите его снова.",
            ["ab"] = "Адәҵарақәа рзыҟаӡом: адәҵарақәа рмотор (Chromium Embedded Framework) аладагалара ауам. Garvora Phone еиҭашәырҵа, нас иаашәырт.",
            ["ar"] = "تعذّر بدء المكالمات: لم يتم تحميل محرك المكالمات (Chromium Embedded Framework). أعد تثبيت Garvora Phone وشغّله من جديد.",
            ["az"] = "Zənglər başlamır: zəng mühərriki (Chromium Embedded Framework) yüklənmədi. Garvora Phone-u yenidən quraşdırın və yenidən işə salın.",
            ["bg"] = "Обажданията не стартират: двигателят за обаждания (Chromium Embedded Framework) не се зареди. Преинсталирайте Garvora Phone и го стартирайте отново.",
            ["bn"] = "কল শুরু হচ্ছে না: কল ইঞ্জিন (Chromium Embedded Framework) লোড হয়নি। Garvora Phone আবার ইনস্টল করে আবার চালু করুন।",
            ["cs"] = "Hovory nelze spustit: modul hovorů (Chromium Embedded Framework) se nenačetl. Přeinstalujte Garvora Phone a spusťte jej znovu.",
            ["da"] = "Opkald kan ikke starte: opkaldsmotoren (Chromium Embedded Framework) blev ikke indlæst. Geninstaller Garvora Phone, og start det igen.",
            ["de"] = "Anrufe können nicht starten: Die Anruf-Engine (Chromium Embedded Framework) wurde nicht geladen. Installieren Sie Garvora Phone neu und starten Sie es erneut.",
            ["el"] = "Οι κλήσεις δεν ξεκινούν: η μηχανή κλήσεων (Chromium Embedded Framework) δεν φορτώθηκε. Εγκαταστήστε ξανά το Garvora Phone και ανοίξτε το πάλι.",
            ["es"] = "No se pueden iniciar las llamadas: el motor de llamadas (Chromium Embedded Framework) no se cargó. Reinstala Garvora Phone y vuelve a abrirlo.",
            ["fa"] = "تماس\u200Cها شروع نمی\u200Cشوند: موتور تماس (Chromium Embedded Framework) بارگیری نشد. Garvora Phone را دوباره نصب و اجرا کنید.",
            ["fi"] = "Puhelut eivät käynnisty: puhelumoottori (Chromium Embedded Framework) ei latautunut. Asenna Garvora Phone uudelleen ja käynnistä se uudestaan.",
            ["fr"] = "Impossible de lancer les appels : le moteur d’appel (Chromium Embedded Framework) ne s’est pas chargé. Réinstallez Garvora Phone et relancez-le.",
            ["he"] = "לא ניתן להתחיל שיחות: מנוע השיחות (Chromium Embedded Framework) לא נטען. התקינו מחדש את Garvora Phone והפעילו אותו שוב.",
            ["hi"] = "कॉल शुरू नहीं हो रहीं: कॉल इंजन (Chromium Embedded Framework) लोड नहीं हुआ। Garvora Phone को फिर से इंस्टॉल करें और दोबारा चालू करें।",
            ["hr"] = "Pozivi se ne mogu pokrenuti: pogon poziva (Chromium Embedded Framework) nije se učitao. Ponovno instalirajte Garvora Phone i pokrenite ga ponovno.",
            ["hu"] = "A hívások nem indulnak: a hívómotor (Chromium Embedded Framework) nem töltődött be. Telepítse újra a Garvora Phone-t, és indítsa el újra.",
            ["hy"] = "Զանգերը չեն մեկնարկում. զանգերի շարժիչը (Chromium Embedded Framework) չբեռնվեց։ Վերատեղադրեք Garvora Phone-ը և նորից գործարկեք։",
            ["id"] = "Panggilan tidak dapat dimulai: mesin panggilan (Chromium Embedded Framework) tidak termuat. Instal ulang Garvora Phone lalu jalankan lagi.",
            ["it"] = "Impossibile avviare le chiamate: il motore delle chiamate (Chromium Embedded Framework) non è stato caricato. Reinstalla Garvora Phone e avvialo di nuovo.",
            ["ja"] = "通話を開始できません: 通話エンジン（Chromium Embedded Framework）を読み込めませんでした。Garvora Phone を再インストールして、もう一度起動してください。",
            ["ka"] = "ზარები ვერ იწყება: ზარების ძრავა (Chromium Embedded Framework) არ ჩაიტვირთა. ხელახლა დააინსტალირეთ Garvora Phone და კვლავ გაუშვით.",
            ["kk"] = "Қоңыраулар басталмайды: қоңырау қозғалтқышы (Chromium Embedded Framework) жүктелмеді. Garvora Phone-ды қайта орнатып, қайта іске қосыңыз.",
            ["ko"] = "통화를 시작할 수 없습니다: 통화 엔진(Chromium Embedded Framework)을 불러오지 못했습니다. Garvora Phone을 다시 설치한 뒤 다시 실행하세요.",
            ["lt"] = "Skambučių pradėti nepavyksta: skambučių variklis (Chromium Embedded Framework) neįsikėlė. Iš naujo įdiekite Garvora Phone ir paleiskite dar kartą.",
            ["mk"] = "Повиците не можат да започнат: моторот за повици (Chromium Embedded Framework) не се вчита. Повторно инсталирајте го Garvora Phone и стартувајте го пак.",
            ["ms"] = "Panggilan tidak dapat bermula: enjin panggilan (Chromium Embedded Framework) tidak dimuatkan. Pasang semula Garvora Phone dan mulakannya sekali lagi.",
            ["mt"] = "Is-sejħiet ma jistgħux jibdew: il-magna tas-sejħiet (Chromium Embedded Framework) ma tellgħetx. Erġa’ installa Garvora Phone u erġa’ ibdih.",
            ["nl"] = "Gesprekken kunnen niet starten: de gespreksengine (Chromium Embedded Framework) is niet geladen. Installeer Garvora Phone opnieuw en start het opnieuw.",
            ["no"] = "Samtaler kan ikke starte: samtalemotoren (Chromium Embedded Framework) ble ikke lastet inn. Installer Garvora Phone på nytt, og start det igjen.",
            ["pl"] = "Nie można rozpocząć połączeń: silnik połączeń (Chromium Embedded Framework) się nie załadował. Zainstaluj ponownie Garvora Phone i uruchom go jeszcze raz.",
            ["pt"] = "Não é possível iniciar chamadas: o motor de chamadas (Chromium Embedded Framework) não carregou. Reinstale o Garvora Phone e abra-o novamente.",
            ["ro"] = "Apelurile nu pot porni: motorul de apeluri (Chromium Embedded Framework) nu s-a încărcat. Reinstalați Garvora Phone și porniți-l din nou.",
            ["sq"] = "Thirrjet nuk mund të nisin: motori i thirrjeve (Chromium Embedded Framework) nuk u ngarkua. Riinstaloni Garvora Phone dhe nisni përsëri.",
            ["sr"] = "Позиви не могу да почну: мотор позива (Chromium Embedded Framework) се није учитао. Поново инсталирајте Garvora Phone и покрените га поново.",
            ["sv"] = "Samtal kan inte starta: samtalsmotorn (Chromium Embedded Framework) lästes inte in. Installera om Garvora Phone och starta det igen.",
            ["th"] = "เริ่มการโทรไม่ได้: เอนจินการโทร (Chromium Embedded Framework) โหลดไม่สำเร็จ ติดตั้ง Garvora Phone ใหม่แล้วเปิดอีกครั้ง",
            ["tr"] = "Aramalar başlatılamıyor: arama motoru (Chromium Embedded Framework) yüklenmedi. Garvora Phone’u yeniden yükleyip tekrar başlatın.",
            ["uk"] = "Дзвінки не запускаються: рушій дзвінків (Chromium Embedded Framework) не завантажився. Перевстановіть Garvora Phone і запустіть його знову.",
            ["ur"] = "کالز شروع نہیں ہو رہیں: کال انجن (Chromium Embedded Framework) لوڈ نہیں ہوا۔ Garvora Phone دوبارہ انسٹال کریں اور پھر سے چلائیں۔",
            ["uz"] = "Qo‘ng‘iroqlar boshlanmayapti: qo‘ng‘iroq dvigateli (Chromium Embedded Framework) yuklanmadi. Garvora Phone’ni qayta o‘rnating va qaytadan ishga tushiring.",
            ["vi"] = "Không thể bắt đầu cuộc gọi: công cụ gọi (Chromium Embedded Framework) chưa tải được. Hãy cài đặt lại Garvora Phone và mở lại.",
            ["zh"] = "无法开始通话：通话引擎（Chromium Embedded Framework）未能加载。请重新安装 Garvora Phone 并再次启动。",
        },

        // PBX-управление (Linux-сторона): настройка АТС открывается в браузере.
        ["ManageInBrowser"] = new Dictionary<string, string>
        {
            ["en"] = "PBX setup opens in your browser — sign in there with the same account. Come back here when you're done: the app picks up the changes.",
            ["ru"] = "Настройка АТС открывается в браузере — войдите там под той же учётной записью. Закончите и вернитесь сюда: приложение подхватит изменения.",
            ["ab"] = "АТС архиара абраузер аҟны иаатуеит — уаҟа анаӡара ҭашәала ари аккаунт ала. Ишәхыркәшаны абра шәхынҳә: априложение аҽыԥсахрақәа ааннакылоит.",
            ["ar"] = "يُفتح إعداد المقسم في المتصفح — سجّل الدخول هناك بالحساب نفسه. عند الانتهاء عُد إلى هنا: سيلتقط التطبيق التغييرات.",
            ["az"] = "ATS ayarları brauzerdə açılır — orada eyni hesabla daxil olun. Bitirdikdən sonra bura qayıdın: tətbiq dəyişiklikləri götürəcək.",
            ["bg"] = "Настройката на централата се отваря в браузъра — влезте там със същия профил. Когато приключите, върнете се тук: приложението ще вземе промените.",
            ["bn"] = "PBX সেটআপ ব্রাউজারে খোলে — সেখানে একই অ্যাকাউন্টে সাইন ইন করুন। শেষ হলে এখানে ফিরে আসুন: অ্যাপ পরিবর্তনগুলো নিয়ে নেবে।",
            ["cs"] = "Nastavení ústředny se otevře v prohlížeči — přihlaste se tam stejným účtem. Až budete hotovi, vraťte se sem: aplikace změny převezme.",
            ["da"] = "Opsætning af telefonanlægget åbner i browseren — log ind der med den samme konto. Kom tilbage hertil, når du er færdig: appen henter ændringerne.",
            ["de"] = "Die TK-Anlagen-Einrichtung öffnet sich im Browser — melden Sie sich dort mit demselben Konto an. Kommen Sie danach hierher zurück: Die App übernimmt die Änderungen.",
            ["el"] = "Η ρύθμιση του τηλεφωνικού κέντρου ανοίγει στο πρόγραμμα περιήγησης — συνδεθείτε εκεί με τον ίδιο λογαριασμό. Όταν τελειώσετε, επιστρέψτε εδώ: η εφαρμογή θα πάρει τις αλλαγές.",
            ["es"] = "La configuración de la centralita se abre en el navegador: inicia sesión allí con la misma cuenta. Cuando termines, vuelve aquí: la aplicación recogerá los cambios.",
            ["fa"] = "تنظیمات مرکز تلفن در مرورگر باز می\u200Cشود — آنجا با همان حساب وارد شوید. پس از پایان به اینجا برگردید: برنامه تغییرات را دریافت می\u200Cکند.",
            ["fi"] = "Vaihteen asetukset avautuvat selaimeen — kirjaudu sinne samalla tilillä. Palaa tänne, kun olet valmis: sovellus ottaa muutokset käyttöön.",
            ["fr"] = "La configuration du standard s’ouvre dans le navigateur — connectez-vous-y avec le même compte. Revenez ici une fois terminé : l’application récupérera les modifications.",
            ["he"] = "הגדרת המרכזייה נפתחת בדפדפן — התחברו שם עם אותו חשבון. בסיום חזרו לכאן: האפליקציה תקלוט את השינויים.",
            ["hi"] = "PBX सेटअप ब्राउज़र में खुलता है — वहाँ उसी खाते से साइन इन करें। काम पूरा होने पर यहाँ लौटें: ऐप बदलाव ले लेगा।",
            ["hr"] = "Postavke centrale otvaraju se u pregledniku — ondje se prijavite istim računom. Kad završite, vratite se ovamo: aplikacija će preuzeti promjene.",
            ["hu"] = "Az alközpont beállítása a böngészőben nyílik meg — ott jelentkezzen be ugyanazzal a fiókkal. Ha végzett, térjen vissza ide: az alkalmazás átveszi a változásokat.",
            ["hy"] = "Կայանի կարգավորումը բացվում է դիտարկիչում — մուտք գործեք այնտեղ նույն հաշվով։ Ավարտելուց հետո վերադարձեք այստեղ. հավելվածը կվերցնի փոփոխությունները։",
            ["id"] = "Pengaturan PBX terbuka di browser — masuk di sana dengan akun yang sama. Setelah selesai, kembali ke sini: aplikasi akan mengambil perubahannya.",
            ["it"] = "La configurazione del centralino si apre nel browser: accedi lì con lo stesso account. Quando hai finito, torna qui: l’app recepirà le modifiche.",
            ["ja"] = "PBX の設定はブラウザーで開きます。同じアカウントでサインインしてください。終わったらここに戻ってください。アプリが変更を反映します。",
            ["ka"] = "სატელეფონო სადგურის დაყენება ბრაუზერში იხსნება — შედით იქ იმავე ანგარიშით. დასრულების შემდეგ დაბრუნდით აქ: აპი ცვლილებებს აიღებს.",
            ["kk"] = "АТС баптауы браузерде ашылады — сол жерде сол тіркелгімен кіріңіз. Аяқтаған соң осында оралыңыз: қолданба өзгерістерді алады.",
            ["ko"] = "PBX 설정은 브라우저에서 열립니다. 같은 계정으로 로그인하세요. 다 마치면 여기로 돌아오세요. 앱이 변경 사항을 반영합니다.",
            ["lt"] = "Stoties nustatymai atsidaro naršyklėje — prisijunkite ten ta pačia paskyra. Baigę grįžkite čia: programėlė perims pakeitimus.",
            ["mk"] = "Поставувањето на централата се отвора во прелистувачот — најавете се таму со истата сметка. Кога ќе завршите, вратете се тука: апликацијата ќе ги преземе промените.",
            ["ms"] = "Persediaan PBX dibuka dalam pelayar — log masuk di sana dengan akaun yang sama. Apabila selesai, kembali ke sini: aplikasi akan mengambil perubahan.",
            ["mt"] = "L-issettjar tal-PBX jinfetaħ fil-browser — idħol hemm bl-istess kont. Meta tlesti, erġa’ lura hawn: l-app tieħu l-bidliet.",
            ["nl"] = "De instellingen van de telefooncentrale openen in de browser — meld je daar aan met hetzelfde account. Kom hier terug als je klaar bent: de app neemt de wijzigingen over.",
            ["no"] = "Oppsett av sentralbordet åpnes i nettleseren — logg på der med samme konto. Kom tilbake hit når du er ferdig: appen henter endringene.",
            ["pl"] = "Konfiguracja centrali otwiera się w przeglądarce — zaloguj się tam tym samym kontem. Gdy skończysz, wróć tutaj: aplikacja pobierze zmiany.",
            ["pt"] = "A configuração do PBX abre no navegador — entre lá com a mesma conta. Quando terminar, volte aqui: o aplicativo vai aplicar as alterações.",
            ["ro"] = "Configurarea centralei se deschide în browser — conectați-vă acolo cu același cont. Când terminați, reveniți aici: aplicația va prelua modificările.",
            ["sq"] = "Konfigurimi i centralit hapet në shfletues — hyni atje me të njëjtën llogari. Kur të mbaroni, kthehuni këtu: aplikacioni do t’i marrë ndryshimet.",
            ["sr"] = "Подешавање централе отвара се у прегледачу — пријавите се тамо истим налогом. Када завршите, вратите се овде: апликација ће преузети измене.",
            ["sv"] = "Inställningen av växeln öppnas i webbläsaren — logga in där med samma konto. Kom tillbaka hit när du är klar: appen hämtar ändringarna.",
            ["th"] = "การตั้งค่าตู้สาขาจะเปิดในเบราว์เซอร์ — ลงชื่อเข้าใช้ที่นั่นด้วยบัญชีเดียวกัน เมื่อเสร็จแล้วให้กลับมาที่นี่ แอปจะรับการเปลี่ยนแปลงเอง",
            ["tr"] = "Santral kurulumu tarayıcıda açılır — orada aynı hesapla oturum açın. İşiniz bitince buraya dönün: uygulama değişiklikleri alır.",
            ["uk"] = "Налаштування АТС відкривається в браузері — увійдіть там тим самим обліковим записом. Завершіть і поверніться сюди: застосунок підхопить зміни.",
            ["ur"] = "PBX کی ترتیب براؤزر میں کھلتی ہے — وہاں اسی اکاؤنٹ سے سائن ان کریں۔ کام مکمل ہونے پر یہاں واپس آئیں: ایپ تبدیلیاں لے لے گی۔",
            ["uz"] = "ATS sozlamalari brauzerda ochiladi — u yerda xuddi shu hisob bilan kiring. Tugatgach, bu yerga qayting: ilova o‘zgarishlarni oladi.",
            ["vi"] = "Phần cài đặt tổng đài mở trong trình duyệt — hãy đăng nhập ở đó bằng cùng tài khoản. Xong thì quay lại đây: ứng dụng sẽ nhận các thay đổi.",
            ["zh"] = "交换机设置会在浏览器中打开——请用同一账户登录。完成后回到这里：应用会获取更改。"
        },
        ["OpenInBrowser"] = new Dictionary<string, string>
    {
        ["en"] = "Open in browser",
        ["ru"] = "Открыть в браузере",
        ["ab"] = "Абраузер аҟны иаатлатәуп",
        ["ar"] = "فتح في المتصفح",
        ["az"] = "Brauzerdə aç",
        ["bg"] = "Отвори в браузъра",
        ["bn"] = "ব্রাউজারে খুলুন",
        ["cs"] = "Otevřít v prohlížeči",
        ["da"] = "Åbn i browser",
        ["de"] = "Im Browser öffnen",
        ["el"] = "Άνοιγμα στο πρόγραμμα περιήγησης",
        ["es"] = "Abrir en el navegador",
        ["fa"] = "باز کردن در مرورگر",
        ["fi"] = "Avaa selaimessa",
        ["fr"] = "Ouvrir dans le navigateur",
        ["he"] = "פתיחה בדפדפן",
        ["hi"] = "ब्राउज़र में खोलें",
        ["hr"] = "Otvori u pregledniku",
        ["hu"] = "Megnyitás böngészőben",
        ["hy"] = "Բացել դիտարկիչում",
        ["id"] = "Buka di browser",
        ["it"] = "Apri nel browser",
        ["ja"] = "ブラウザーで開く",
        ["ka"] = "ბრაუზერში გახსნა",
        ["kk"] = "Браузерде ашу",
        ["ko"] = "브라우저에서 열기",
        ["lt"] = "Atidaryti naršyklėje",
        ["mk"] = "Отвори во прелистувач",
        ["ms"] = "Buka dalam pelayar",
        ["mt"] = "Iftaħ fil-browser",
        ["nl"] = "Openen in browser",
        ["no"] = "Åpne i nettleser",
        ["pl"] = "Otwórz w przeglądarce",
        ["pt"] = "Abrir no navegador",
        ["ro"] = "Deschide în browser",
        ["sq"] = "Hape në shfletues",
        ["sr"] = "Отвори у прегледачу",
        ["sv"] = "Öppna i webbläsaren",
        ["th"] = "เปิดในเบราว์เซอร์",
        ["tr"] = "Tarayıcıda aç",
        ["uk"] = "Відкрити в браузері",
        ["ur"] = "براؤزر میں کھولیں",
        ["uz"] = "Brauzerda ochish",
        ["vi"] = "Mở trong trình duyệt",
        ["zh"] = "在浏览器中打开"
    }
};

    /// <summary>
    /// Returns the text for `key` in `language`, or in the current UI language when `language` is
    /// null. It never reports a missing entry: it degrades to English and then to the key itself.
    /// For example, Get("OpenInBrowser", "de") returns "Im Browser öffnen", while
    /// Get("OpenInBrowser", "de-AT") finds no exact match and returns "Open in browser". Passing a
    /// null `key` makes Dictionary.TryGetValue throw ArgumentNullException.
    /// </summary>
    internal static string Get(string key, string? language = null)
    {
        // Only null selects the current language. An explicit empty string is not null, so it is
        // looked up as given, matches no entry and ends in the English fallback. The current
        // language is read on each call, so a language switch shows up on the next lookup.
        var lang = language ?? global::Garvora.UI.Localization.GarvoraLanguage.Current;
        // An unknown message key skips both language lookups and goes straight to the final return
        // of the key.
        if (Table.TryGetValue(key, out var byLang))
        {
            // The match uses the dictionary's default comparer, which is exact and case-sensitive.
            // A regional or differently cased code such as "pt-BR" or "EN" therefore misses and
            // falls through to English, even when a close translation exists. If the resolved
            // language were null, this call would throw ArgumentNullException rather than fall
            // back.
            if (byLang.TryGetValue(lang, out var value))
            {
                // An exact hit for the resolved language wins over every fallback.
                return value;
            }

            // English is the second choice whenever a message lacks the requested language. Every
            // message should keep an "en" entry, because otherwise the lookup falls through to the
            // raw key.
            if (byLang.TryGetValue("en", out var fallback))
            {
                // Used, for example, when the language is "pt-BR": "pt" exists in the table but is
                // not tried, so the English sentence is returned.
                return fallback;
            }
        }

        // The last resort returns the key itself, such as "CefMissing", so a missing message shows
        // its identifier on screen instead of throwing. A caller therefore cannot tell a fallback
        // from a real translation by looking for null or an exception.
        return key;
    }

    /// <summary>
    /// Expression-bodied, so every read calls Get with the current language and reflects a language
    /// change made at run time.
    /// </summary>
    public static string ManageInBrowser => Get("ManageInBrowser");
    /// <summary>
    /// Button-style label used next to the ManageInBrowser explanation; it resolves through the
    /// same fallback chain as every other entry.
    /// </summary>
    public static string OpenInBrowser => Get("OpenInBrowser");
    /// <summary>
    /// Text for the case where the embedded call engine failed to load; it tells the user to
    /// reinstall and start again.
    /// </summary>
    public static string CefMissing => Get("CefMissing");
}
