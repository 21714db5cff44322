/*
 * Maps short text keys to user-facing strings in English, Russian or Romanian and fills in their
 * placeholders. The current language code in Lang is set once, when the class is first used, by
 * passing Settings.Language through Pick. After that only Use changes it. Translate reads Lang on
 * every call, so after Use every later lookup returns the new language, but strings already handed
 * out keep the old one. Pick and FromCulture ensure that Lang is always exactly "en", "ru" or
 * "ro", whatever choice string comes in.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CrossDisk;

/// <summary>English / Русский / Română.</summary>
public static class Localizer
{
    /// <summary>
    /// Each value is a tuple in the fixed order English, Russian, Romanian, and Translate picks the
    /// field by name, so a new entry must keep that order or the languages will be swapped on
    /// screen. Keys use the default string comparer, so lookups are case-sensitive: "Eject" does
    /// not find "eject". The indexer form of the initializer assigns rather than adds, so a key
    /// written twice does not throw and the later entry replaces the earlier one. Texts containing
    /// {0}, {1} or {2} are format templates, and callers must pass at least as many arguments as
    /// the highest index plus one.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ru, string Ro)> Texts = new()
    {
        ["tagline"] = ("Mac disks on Windows", "Диски Mac в Windows", "Discuri Mac în Windows"),
        ["disks"] = ("Disks", "Диски", "Discuri"),
        ["about"] = ("About", "О программе", "Despre program"),

        ["refresh"] = ("Refresh", "Обновить", "Reîmprospătează"),
        ["mount"] = ("Mount", "Подключить", "Conectează"),
        ["eject"] = ("Eject", "Извлечь", "Scoate"),
        ["show"] = ("Show", "Показать", "Arată"),

        ["no_disks"] = ("No Mac disks found", "Диски Mac не найдены", "Nu s-au găsit discuri Mac"),
        ["list_failed"] = ("CrossDisk cannot look for disks", "CrossDisk не может искать диски",
            "CrossDisk nu poate căuta discuri"),
        ["list_failed_hint"] = ("Reinstalling CrossDisk usually helps. Details: {0}",
            "Обычно помогает переустановка CrossDisk. Подробности: {0}",
            "De obicei ajută reinstalarea CrossDisk. Detalii: {0}"),
        ["no_disks_hint"] = (
            "Connect a disk formatted on a Mac (Mac OS Extended or APFS) and press Refresh.",
            "Подключите диск, отформатированный на Mac (Mac OS Extended или APFS), и нажмите «Обновить».",
            "Conectați un disc formatat pe Mac (Mac OS Extended sau APFS) și apăsați „Reîmprospătează”."),
        ["read_only"] = ("read only", "только чтение", "doar citire"),
        ["read_write"] = ("read and write", "чтение и запись", "citire și scriere"),
        ["mount_rw"] = ("Mount for writing", "Подключить для записи", "Conectează pentru scriere"),
        ["mount_rw_tip"] = ("Files on the disk can be added, changed and deleted from Windows. New: use it on disks you have a copy of.",
            "Файлы на диске можно добавлять, менять и удалять из Windows. Новая возможность: используйте на дисках, копия которых у вас есть.",
            "Fișierele de pe disc pot fi adăugate, modificate și șterse din Windows. Funcție nouă: folosiți-o pe discuri de care aveți o copie."),
        ["cancel"] = ("Cancel", "Отмена", "Anulează"),
        ["allow_write"] = ("Allow writing", "Разрешить запись", "Permite scrierea"),
        ["dont_ask"] = ("Do not ask again", "Больше не спрашивать", "Nu mai întreba"),
        ["settings"] = ("Settings", "Настройки", "Setări"),
        ["on"] = ("On", "Вкл.", "Activat"),
        ["off"] = ("Off", "Выкл.", "Dezactivat"),
        ["set_ask_write"] = ("Explain before mounting for writing", "Предупреждать перед подключением для записи",
            "Avertizează înainte de conectarea pentru scriere"),
        ["set_ask_write_hint"] = ("Shows what writing to a Mac disk means and asks to confirm, each time a disk is mounted for writing.",
            "Каждый раз перед подключением диска для записи показывает, что это значит, и просит подтвердить.",
            "De fiecare dată înainte de a conecta un disc pentru scriere, arată ce înseamnă aceasta și cere confirmare."),
        ["rw_title"] = ("Mount “{0}” for writing?", "Подключить «{0}» для записи?", "Conectați „{0}” pentru scriere?"),
        ["rw_text"] = (
            "Windows will be able to add, change and delete files on this Mac disk.\n\n" +
            "• Writing to APFS is new in CrossDisk. Keep a copy of anything important on the disk.\n" +
            "• Before unplugging the disk, press Eject in CrossDisk and wait for “can be unplugged”.\n" +
            "• Files deleted in Explorer are deleted at once: there is no Recycle Bin on a Mac disk.\n\n" +
            "If the disk has something CrossDisk cannot write safely (snapshots, damage), it is mounted for reading only and the reason is shown.",
            "Windows сможет добавлять, изменять и удалять файлы на этом диске Mac.\n\n" +
            "• Запись на APFS в CrossDisk новая. Держите копию всего важного, что есть на диске.\n" +
            "• Перед отключением диска нажмите «Извлечь» в CrossDisk и дождитесь сообщения «можно отключать».\n" +
            "• Файлы, удалённые в Проводнике, удаляются сразу: корзины на диске Mac нет.\n\n" +
            "Если на диске есть то, что CrossDisk не может записывать безопасно (снимки, повреждения), он подключается только для чтения, и причина будет показана.",
            "Windows va putea adăuga, modifica și șterge fișiere pe acest disc Mac.\n\n" +
            "• Scrierea pe APFS este nouă în CrossDisk. Păstrați o copie a tot ce este important de pe disc.\n" +
            "• Înainte de a deconecta discul, apăsați „Scoate” în CrossDisk și așteptați mesajul „poate fi deconectat”.\n" +
            "• Fișierele șterse în Explorer sunt șterse imediat: pe un disc Mac nu există Coș de reciclare.\n\n" +
            "Dacă discul are ceva ce CrossDisk nu poate scrie în siguranță (instantanee, deteriorări), este conectat doar pentru citire și motivul este afișat."),
        ["ro_reason"] = ("Not writable: {0}", "Запись недоступна: {0}", "Scrierea nu este disponibilă: {0}"),
        ["mounted_ok_rw"] = ("“{0}” is mounted as {1}: (read and write). Press Eject before unplugging it.",
            "«{0}» подключён как {1}: (чтение и запись). Перед отключением нажмите «Извлечь».",
            "„{0}” este conectat ca {1}: (citire și scriere). Înainte de deconectare apăsați „Scoate”."),
        ["mounted_ro_instead"] = ("“{0}” is mounted as {1}: for reading only. Writing is not possible: {2}",
            "«{0}» подключён как {1}: только для чтения. Запись невозможна: {2}",
            "„{0}” este conectat ca {1}: doar pentru citire. Scrierea nu este posibilă: {2}"),

        ["mounted_at"] = ("mounted as {0}:", "подключён как {0}:", "conectat ca {0}:"),
        ["not_mounted"] = ("not mounted", "не подключён", "neconectat"),
        // Password-protected disk.
        ["encrypted"] = ("encrypted", "зашифрован", "criptat"),
        ["password"] = ("Password", "Пароль", "Parolă"),
        ["password_title"] = ("“{0}” is protected with a password", "«{0}» защищён паролем", "„{0}” este protejat cu parolă"),
        ["password_text"] = ("Enter the password that was set for this disk on the Mac. CrossDisk does not keep it.",
            "Введите пароль, который задали для этого диска на Mac. CrossDisk его не сохраняет.",
            "Introduceți parola setată pentru acest disc pe Mac. CrossDisk nu o păstrează."),
        ["password_hint"] = ("Hint: {0}", "Подсказка: {0}", "Indiciu: {0}"),
        ["password_wrong"] = ("Wrong password. Try again.", "Неверный пароль. Попробуйте ещё раз.", "Parolă greșită. Încercați din nou."),
        ["unlock"] = ("Open", "Открыть", "Deschide"),

        ["no_service"] = ("The CrossDisk service does not answer. Restart the computer or install CrossDisk again.",
            "Служба CrossDisk не отвечает. Перезагрузите компьютер или установите CrossDisk заново.",
            "Serviciul CrossDisk nu răspunde. Reporniți computerul sau reinstalați CrossDisk."),
        ["no_letter"] = ("No free drive letter.", "Нет свободной буквы диска.", "Nu există nicio literă de unitate liberă."),
        ["no_dokan"] = ("CrossDisk needs Dokan (a free driver that lets programs show disks in Windows). Install it and start CrossDisk again.",
            "Для работы CrossDisk нужен Dokan (бесплатный драйвер, который позволяет программам показывать диски в Windows). Установите его и запустите CrossDisk заново.",
            "CrossDisk are nevoie de Dokan (un driver gratuit care permite programelor să afișeze discuri în Windows). Instalați-l și porniți din nou CrossDisk."),
        ["get_dokan"] = ("Open the Dokan page", "Открыть страницу Dokan", "Deschide pagina Dokan"),
        ["mount_failed"] = ("Could not mount “{0}”: {1}", "Не удалось подключить «{0}»: {1}", "Nu s-a putut conecta „{0}”: {1}"),
        ["mounted_ok"] = ("“{0}” is mounted as {1}: (read only)", "«{0}» подключён как {1}: (только чтение)", "„{0}” este conectat ca {1}: (doar citire)"),
        ["ejected"] = ("“{0}” can be unplugged", "«{0}» можно отключать", "„{0}” poate fi deconectat"),

        ["about_text"] = ("CrossDisk shows disks formatted on a Mac (Mac OS Extended and APFS) as ordinary drives in Windows. Disks are mounted for reading unless you ask for writing (APFS only).",
            "CrossDisk показывает диски, отформатированные на Mac (Mac OS Extended и APFS), как обычные диски Windows. Диски подключаются только для чтения, пока вы сами не выберете запись (только APFS).",
            "CrossDisk afișează discurile formatate pe Mac (Mac OS Extended și APFS) ca unități obișnuite în Windows. Discurile sunt conectate doar pentru citire, până când alegeți singur scrierea (doar APFS)."),
        ["licences"] = ("Licences", "Лицензии", "Licențe"),
        ["licences_text"] = ("CrossDisk uses Dokan (dokan-dev/dokany), a separate program under the GNU LGPL 3.0; its source code is at github.com/dokan-dev/dokany. Unicode tables: unicode-normalization (MIT / Apache 2.0, Unicode 3.0 licence).",
            "CrossDisk использует Dokan (dokan-dev/dokany), отдельную программу под лицензией GNU LGPL 3.0; её исходный код: github.com/dokan-dev/dokany. Таблицы Unicode: unicode-normalization (MIT / Apache 2.0, лицензия Unicode 3.0).",
            "CrossDisk folosește Dokan (dokan-dev/dokany), un program separat sub licența GNU LGPL 3.0; codul său sursă: github.com/dokan-dev/dokany. Tabele Unicode: unicode-normalization (MIT / Apache 2.0, licența Unicode 3.0)."),

        ["language"] = ("Program language", "Язык программы", "Limba programului"),
        ["language_hint"] = ("“As in Windows”: Romanian or Russian when Windows is in one of them, otherwise English.",
            "«Как в системе»: румынский или русский, если Windows на одном из них, иначе английский.",
            "„Ca în sistem”: româna sau rusa, dacă Windows este în una dintre aceste limbi, altfel engleza."),
        ["lang_auto"] = ("As in Windows", "Как в системе", "Ca în sistem"),

        ["licence"] = ("Licence", "Лицензия", "Licență"),
        ["lic_what"] = ("Reading Mac disks is always free. Writing to them needs the trial or a key.",
            "Чтение дисков Mac всегда бесплатно. Для записи на них нужен пробный период или ключ.",
            "Citirea discurilor Mac este mereu gratuită. Scrierea pe ele necesită perioada de probă sau o cheie."),
        ["lic_state_trial"] = ("Trial: {0} days left", "Пробный период: осталось дней: {0}", "Perioadă de probă: zile rămase: {0}"),
        ["lic_state_trialExpired"] = ("The trial has ended", "Пробный период закончился", "Perioada de probă s-a încheiat"),
        ["lic_state_licensed"] = ("Licensed", "Лицензия активна", "Licență activă"),
        ["lic_state_checkNeeded"] = ("The key needs an online check", "Ключ нужно подтвердить через интернет", "Cheia trebuie confirmată prin internet"),
        ["lic_state_clockBack"] = ("The computer's date is wrong", "На компьютере неверная дата", "Data computerului este greșită"),
        ["lic_state_trialChecking"] = ("Checking the trial…", "Проверка пробного периода…", "Se verifică perioada de probă…"),
        ["lic_state_trialOffline"] = ("The trial needs the internet", "Пробному периоду нужен интернет", "Perioada de probă are nevoie de internet"),
        ["lic_state_none"] = ("The trial has not started yet", "Пробный период ещё не начат", "Perioada de probă nu a început încă"),
        ["lic_state_unknown"] = ("The CrossDisk service does not answer", "Служба CrossDisk не отвечает", "Serviciul CrossDisk nu răspunde"),
        ["lic_note_trialOffline"] = ("Disks can be read. Writing starts once CrossDisk reaches its server: connect to the internet.",
            "Диски можно читать. Запись станет доступна, когда CrossDisk свяжется со своим сервером: подключитесь к интернету.",
            "Discurile pot fi citite. Scrierea devine disponibilă când CrossDisk ajunge la serverul său: conectați-vă la internet."),
        ["lic_note_checkNeeded"] = ("CrossDisk has not reached its server for 30 days. Connect to the internet and press Check now. Disks can be read meanwhile.",
            "CrossDisk не связывался с сервером 30 дней. Подключитесь к интернету и нажмите «Проверить сейчас». Читать диски можно и сейчас.",
            "CrossDisk nu a contactat serverul de 30 de zile. Conectați-vă la internet și apăsați „Verifică acum”. Discurile pot fi citite între timp."),
        ["lic_note_clockBack"] = ("Set the right date and time in Windows, then press Check now.",
            "Установите в Windows правильные дату и время и нажмите «Проверить сейчас».",
            "Setați data și ora corecte în Windows, apoi apăsați „Verifică acum”."),
        ["lic_note_trialExpired"] = ("Disks can still be read. To write to them, enter a key.",
            "Диски по-прежнему можно читать. Чтобы записывать на них, введите ключ.",
            "Discurile pot fi citite în continuare. Pentru a scrie pe ele, introduceți o cheie."),
        ["lic_owner"] = ("Licensed to {0}", "Владелец: {0}", "Titular: {0}"),
        ["lic_key"] = ("Licence key", "Ключ лицензии", "Cheie de licență"),
        ["lic_key_hint"] = ("The key is in the e-mail sent after the purchase.", "Ключ в письме, которое пришло после покупки.", "Cheia este în e-mailul primit după cumpărare."),
        ["lic_activate"] = ("Activate", "Активировать", "Activează"),
        ["lic_buy"] = ("Buy a key", "Купить ключ", "Cumpără o cheie"),
        ["lic_check_now"] = ("Check now", "Проверить сейчас", "Verifică acum"),
        ["lic_retry"] = ("Try again", "Повторить", "Încearcă din nou"),
        ["lic_deactivate"] = ("Disconnect this computer", "Отключить этот компьютер", "Deconectează acest computer"),
        ["lic_deactivate_note"] = ("Frees this computer's place on the key (a key works on up to 3 computers). Disks stay readable here.",
            "Освобождает место этого компьютера в ключе (ключ работает на 3 компьютерах). Читать диски здесь можно и дальше.",
            "Eliberează locul acestui computer din cheie (o cheie funcționează pe cel mult 3 computere). Discurile pot fi citite în continuare aici."),
        ["lic_working"] = ("Asking the licence server…", "Связь с сервером лицензий…", "Se contactează serverul de licențe…"),
        ["lic_activated"] = ("The key is activated. Disks can now be mounted for writing.",
            "Ключ активирован. Теперь диски можно подключать для записи.", "Cheia este activată. Acum discurile pot fi conectate pentru scriere."),
        ["lic_deactivated"] = ("This computer is disconnected from the key.", "Этот компьютер отключён от ключа.", "Acest computer este deconectat de la cheie."),
        ["lic_checked"] = ("Checked.", "Проверено.", "Verificat."),
        ["lic_err_network"] = ("No connection to the licence server. Check the internet and try again.",
            "Нет связи с сервером лицензий. Проверьте интернет и попробуйте ещё раз.",
            "Nu există conexiune cu serverul de licențe. Verificați internetul și încercați din nou."),
        ["lic_err_invalid_key"] = ("This key is not valid. Copy it from the e-mail exactly.",
            "Такого ключа нет. Скопируйте его из письма без изменений.", "Această cheie nu este validă. Copiați-o exact din e-mail."),
        ["lic_err_revoked"] = ("This key has been revoked (for example after a refund).",
            "Этот ключ отозван (например, после возврата денег).", "Această cheie a fost revocată (de exemplu, după o rambursare)."),
        ["lic_err_wrong_platform"] = ("This key is for CrossDisk for Mac. Windows needs a key for Windows or for Mac + Windows.",
            "Этот ключ для CrossDisk для Mac. Для Windows нужен ключ для Windows или для Mac + Windows.",
            "Această cheie este pentru CrossDisk pentru Mac. Pentru Windows este necesară o cheie pentru Windows sau pentru Mac + Windows."),
        ["lic_err_limit"] = ("This key is already used on 3 computers. Disconnect one of them in CrossDisk (Licence page), or write to support@vendor.example.",
            "Ключ уже используется на 3 компьютерах. Отключите один из них в CrossDisk (страница «Лицензия») или напишите на support@vendor.example.",
            "Cheia este deja folosită pe 3 computere. Deconectați unul dintre ele în CrossDisk (pagina „Licență”) sau scrieți la support@vendor.example."),
        ["lic_err_deactivated"] = ("This computer was disconnected from the key. Enter the key again.",
            "Этот компьютер был отключён от ключа. Введите ключ заново.", "Acest computer a fost deconectat de la cheie. Introduceți din nou cheia."),
        ["lic_err_machine"] = ("CrossDisk cannot identify this computer. Write to support@vendor.example.",
            "CrossDisk не может определить этот компьютер. Напишите на support@vendor.example.",
            "CrossDisk nu poate identifica acest computer. Scrieți la support@vendor.example."),
        ["lic_err_server"] = ("Licence server error ({0}). Try again later.", "Ошибка сервера лицензий ({0}). Попробуйте позже.",
            "Eroare a serverului de licențe ({0}). Încercați mai târziu."),
        ["mounted_ro_licence"] = ("“{0}” is mounted as {1}: for reading only. Writing needs the trial or a key: {2}",
            "«{0}» подключён как {1}: только для чтения. Для записи нужен пробный период или ключ: {2}",
            "„{0}” este conectat ca {1}: doar pentru citire. Scrierea necesită perioada de probă sau o cheie: {2}"),

        ["upd_available"] = ("CrossDisk {0} is available", "Доступна версия CrossDisk {0}", "Este disponibilă versiunea CrossDisk {0}"),
        ["upd_notes"] = ("What's new", "Что нового", "Ce este nou"),
        ["upd_download"] = ("Download", "Скачать", "Descarcă"),
        ["upd_later"] = ("Later", "Позже", "Mai târziu"),
        ["ok"] = ("OK", "OK", "OK"),
        ["open_licence"] = ("Licence", "Лицензия", "Licență"),

        ["version"] = ("Version {0}", "Версия {0}", "Versiunea {0}"),
        ["copyright"] = ("© 2026 CrossDisk · Antreprenor Independent Alex Sample",
            "© 2026 CrossDisk · Antreprenor Independent Alex Sample",
            "© 2026 CrossDisk · Antreprenor Independent Alex Sample"),
    };

    /// <summary>"as in Windows": ro and ru, else en.</summary>
    public static string Pick(string choice)
    {
        // Only the exact lowercase codes "en", "ru" and "ro" are kept as given. Any other value
        // falls through to the Windows display language, including "auto", "EN", an empty string
        // or null, because null matches none of the constant patterns. For example, "ru" stays
        // "ru", while "auto" on a Windows set to Romanian gives "ro".
        return choice is "en" or "ru" or "ro" ? choice : FromCulture();
    }

    /// <summary>
    /// Reads CurrentUICulture, the display language, not the regional format culture, so a Russian
    /// date format on an English Windows still yields "en". Both "ro" and "mo" map to Romanian, so
    /// ro-RO and ro-MD both give "ro". Every other two-letter name gives "en", including "iv",
    /// which the invariant culture reports. The culture is read afresh on each call, so Use with a
    /// non-explicit choice picks up the culture current at that moment.
    /// </summary>
    private static string FromCulture() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch { "ru" => "ru", "ro" or "mo" => "ro", _ => "en" };

    /// <summary>
    /// The static initializer runs once, when Localizer is first touched, and reads
    /// Settings.Language only then. Changing the setting later does not alter Lang until Use is
    /// called. The setter is private, so Use is the only way to change the language from outside,
    /// and because it also goes through Pick, Lang never holds anything but "en", "ru" or "ro".
    /// </summary>
    public static string Lang { get; private set; } = Pick(Settings.Language);

    /// <summary>
    /// Applies the same normalization as at startup. For example, Use("ro") sets "ro", and
    /// Use("xx") on an English Windows sets "en". Only later Translate calls see the change, so any
    /// text already shown has to be fetched again to appear in the new language.
    /// </summary>
    public static void Use(string choice) => Lang = Pick(choice);

    /// <summary>
    /// Looks the key up, chooses the field for the current language, and formats it only when
    /// arguments are given. Calling it with no arguments passes an empty array, not null, which is
    /// what the Length check below relies on.
    /// </summary>
    public static string Translate(string key, params object[] args)
    {
        // An unknown key returns the key itself, so a misspelt key shows up as raw text, such as
        // "ejct", instead of throwing. The discard arm gives English for any Lang other than "ru"
        // or "ro", which in practice means "en". For example, with Lang "ro", the key "eject"
        // returns "Scoate".
        var text = Texts.TryGetValue(key, out var v)
            ? Lang switch { "ru" => v.Ru, "ro" => v.Ro, _ => v.En }
            : key;
        // Without arguments the text is returned as it stands, so a template comes back with its
        // literal "{0}" and literal braces in plain texts are harmless. With arguments,
        // string.Format fills the positional slots: "mounted_at" with "E" in English gives
        // "mounted as E:". If a template names an index past the arguments given, such as
        // "mounted_ok" called with only a name, string.Format throws a FormatException. An unknown
        // key is formatted as its own text, and since keys contain no braces, the arguments have
        // no effect.
        return args.Length == 0 ? text : string.Format(text, args);
    }
}
