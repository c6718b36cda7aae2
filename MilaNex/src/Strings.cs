/*
 * Looks up user-facing text by key and returns it in Lithuanian or English, depending on one
 * static flag. Get takes the two-element array for a key from the table and uses index 1 when
 * English is set, otherwise index 0. F passes that text to string.Format, so entries containing
 * {0} or {1} are filled from its arguments. Switching the flag only changes what later Get and F
 * calls return; nothing in this class tells already-shown controls to re-read their text.
 */
using System.Collections.Generic;

namespace MilaNex;

/// <summary>
/// In-app language: Lithuanian (default) or English. Each visible string has a key and its
/// Lithuanian and English text below.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// false selects the Lithuanian text at index 0 of each table entry and true selects the
    /// English text at index 1. It is a plain public field that any code can change at any time,
    /// and every following Get or F call reads the new value.
    /// </summary>
    public static bool English;

    /// <summary>
    /// Get() returns the text for the current language and falls back to the key when a string
    /// is missing, so a missing string just shows its key instead of breaking something.
    /// </summary>
    public static string Get(string key) => T.TryGetValue(key, out var t) ? (English ? t[1] : t[0]) : key;
    /// <summary>
    /// Formats with the current culture after the language lookup. For example, with English set,
    /// F("every_h", 3) returns "every 3 h", and with it unset it returns "kas 3 val.". For an
    /// unknown key, Get returns the key itself, which is then used as the format string. A key
    /// without braces therefore comes back unchanged. Supplying fewer arguments than the
    /// placeholders used in either language's text makes string.Format throw a FormatException, so
    /// both translations of one key should use the same placeholder numbers.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(Get(key), args);

    /// <summary>
    /// Keys are compared with the default, case-sensitive string comparer, so "Measure" and
    /// "measure" would be different entries. Get reads both t[0] and t[1], so every array must hold
    /// exactly the Lithuanian text first and the English text second; a one-element array would
    /// throw when English is selected. The entries use indexer-style initialisation, so a key
    /// written twice does not throw: the later line silently replaces the earlier one. Keys with
    /// the tipx_ prefix hold the longer description that accompanies the matching tip_ title.
    /// </summary>
    private static readonly Dictionary<string, string[]> T = new()
    {
        // [0] Lithuanian, [1] English.

        // Header buttons
        ["tip_theme_light"] = new[] { "Šviesi tema", "Light theme" },
        ["tip_theme_dark"]  = new[] { "Tamsi tema", "Dark theme" },
        ["tipx_theme"]      = new[] { "Perjungti programos spalvas", "Switch the app's colours" },

        ["tip_lang"]  = new[] { "Kalba", "Language" },
        ["tipx_lang"] = new[] { "Lietuvių / English", "Lietuvių / English" },

        ["tip_log"]  = new[] { "Žurnalas", "Log" },
        ["tipx_log"] = new[] { "Rodyti arba slėpti išsamų matavimo žurnalą", "Show or hide the detailed measurement log" },

        // Main tabs
        ["view_measure"]        = new[] { "Matavimas", "Measure" },
        ["view_history"]        = new[] { "Istorija", "History" },
        ["tipx_view_measure"]   = new[] { "Pasirinkti tinklo diską ir matuoti", "Choose a network drive and measure" },
        ["tipx_view_history"]   = new[] { "Visi išsaugoti matavimai: grafikai, suvestinė, eksportas", "Every saved run: charts, summary, export" },

        // Target card
        ["card_target"]   = new[] { "Tinklo diskas", "Network drive" },

        ["tip_add_profile"]  = new[] { "Naujas profilis", "New profile" },
        ["tipx_add_profile"] = new[] { "Išsaugoti dabartinį aplanką ir nustatymus kaip profilį. Kiekvienas profilis gali turėti savo tvarkaraštį.",
                                       "Save the current folder and settings as a profile. Each profile can have its own schedule." },

        ["profile_hint"]       = new[] { "Spustelėkite – pasirinkti, dukart – iškart matuoti, dešiniuoju pelės mygtuku – keisti.",
                                         "Click to select, double-click to measure now, right-click to change." },
        ["profile_modified"]   = new[] { "Nustatymai pakeisti – išsaugokite juos profilyje (dešinysis pelės mygtukas arba disketės mygtukas).",
                                         "Settings changed - save them to the profile (right-click or the save button)." },
        ["menu_update"]        = new[] { "Išsaugoti dabartinius nustatymus", "Save current settings" },
        ["menu_rename"]        = new[] { "Pervadinti…", "Rename…" },
        ["menu_delete"]        = new[] { "Ištrinti", "Delete" },
        ["profile_name"]       = new[] { "Profilio pavadinimas", "Profile name" },
        ["profile_delete_q"]   = new[] { "Ištrinti profilį „{0}“? Jo tvarkaraštis taip pat bus pašalintas. Matavimų istorija lieka.",
                                         "Delete profile \"{0}\"? Its schedule is removed too. The history stays." },
        ["profile_saved"]      = new[] { "Profilis „{0}“ išsaugotas.", "Profile \"{0}\" saved." },
        ["profile_exists"]     = new[] { "Profilis tokiu pavadinimu jau yra.", "A profile with this name already exists." },
        ["def_profile"]        = new[] { "Tinklo diskas", "Network drive" },

        ["tip_save_profile"]  = new[] { "Išsaugoti profilį", "Save profile" },
        ["tipx_save_profile"] = new[] { "Įrašyti aplanką, dydžius ir tvarkaraštį į pasirinktą profilį", "Store the folder, sizes and schedule in the selected profile" },

        ["tip_path"]          = new[] { "Aplankas tinklo diske", "Folder on the network drive" },
        ["tipx_path"]         = new[] { "Prijungtas diskas (pvz. Z:\\) arba kelias \\\\serveris\\bendrinamas. Reikia teisės rašyti: testo failai kuriami paslėptame aplanke .milanex ir po matavimo ištrinami.",
                                        "A mapped drive (e.g. Z:\\) or a \\\\server\\share path. Write access is needed: test files are created in a hidden .milanex folder and deleted after the run." },
        ["tip_browse"]        = new[] { "Pasirinkti aplanką", "Choose a folder" },
        ["tipx_browse"]       = new[] { "Naršyti iki aplanko tinklo diske", "Browse to a folder on the network drive" },
        ["browse_title"]      = new[] { "Pasirinkite aplanką tinklo diske, kuriame galima rašyti", "Choose a folder on the network drive you can write to" },

        // Size presets
        ["lbl_large"]         = new[] { "Didelis failas", "Large file" },
        ["tipx_large"]        = new[] { "Vieno didelio failo dydis MB: įkėlimas, atsisiuntimas ir atsitiktinis skaitymas. 0 – praleisti.", "Size of the one large file in MB: upload, download and random reads. 0 skips it." },
        ["lbl_small"]         = new[] { "Smulkūs failai", "Small files" },
        ["tipx_small"]        = new[] { "Kiek smulkių failų ir kokio dydžio (KB). 0 – praleisti.", "How many small files and how big (KB). 0 skips them." },
        ["lbl_threads"]       = new[] { "Gijos", "Threads" },
        ["tipx_threads"]      = new[] { "Kiek smulkių failų vienu metu. 1 – kaip kopijuoja Windows Explorer ir dauguma programų.", "Small files handled at once. 1 is how Windows Explorer and most programs copy." },
        ["lbl_doc"]           = new[] { "Excel failas", "Excel file" },
        ["tipx_doc"]          = new[] { "Bandomojo Excel failo dydis KB. 0 – praleisti dokumento testą.", "Size of the test Excel workbook in KB. 0 skips the document test." },
        ["tip_excel"]         = new[] { "Tikras atidarymas Excel programoje", "Real open in Excel" },
        ["tipx_excel"]        = new[] { "Įjungus failas atidaromas ir paslėptoje Microsoft Excel programoje – matuojamas tikras atidarymo laikas. Excel paleidimo laikas neįskaičiuojamas.",
                                        "When on, the workbook is also opened in a hidden Microsoft Excel to time a real open. Excel's start-up is not included." },
        ["tipx_excel_missing"] = new[] { "Microsoft Excel neįdiegtas – matuojama tik atidarymo imitacija.", "Microsoft Excel is not installed - only the simulated open is measured." },
        ["unit_mb"]           = new[] { "MB", "MB" },
        ["unit_kb"]           = new[] { "KB", "KB" },
        ["preset_quick"]      = new[] { "Greitas", "Quick" },
        ["presetx_quick"]     = new[] { "20 MB, 50 × 100 KB – tinka kas valandą", "20 MB, 50 × 100 KB - fine for hourly runs" },
        ["preset_std"]        = new[] { "Standartinis", "Standard" },
        ["presetx_std"]       = new[] { "100 MB, 100 × 100 KB (numatytasis)", "100 MB, 100 × 100 KB (default)" },
        ["preset_full"]       = new[] { "Išsamus", "Thorough" },
        ["presetx_full"]      = new[] { "1 GB, 1000 × 100 KB, 4 gijos – greitiems tinklams", "1 GB, 1000 × 100 KB, 4 threads - for fast networks" },

        ["will_write"] = new[] { "Įrašoma ~{0}", "Writes ~{0}" },

        // Schedule area
        ["lbl_schedule"]    = new[] { "Tvarkaraštis", "Schedule" },
        ["sched_none"]      = new[] { "Tik rankiniu būdu", "Manual only" },
        ["schedx_none"]     = new[] { "Matuojama tik paspaudus „Matuoti“", "Measures only when you press Measure" },
        ["sched_hours"]     = new[] { "Kas … val.", "Every … h" },
        ["schedx_hours"]    = new[] { "Windows užduočių planuoklis paleidžia matavimą kas nurodytą valandų skaičių, kai esate prisijungę", "Windows Task Scheduler runs the measurement every given number of hours while you are signed in" },
        ["sched_daily"]     = new[] { "Kasdien", "Daily" },
        ["schedx_daily"]    = new[] { "Kasdien nurodytu laiku (jei kompiuteris tuo metu išjungtas – kai tik įjungiamas)", "Every day at the given time (if the PC is off then, as soon as it is on)" },
        ["sched_next"]      = new[] { "Kitas matavimas {0}", "Next run {0}" },
        ["sched_last"]      = new[] { "paskutinis {0}", "last {0}" },
        ["sched_unsaved"]   = new[] { "Tvarkaraštis neišsaugotas", "Schedule not saved" },
        ["sched_moved"]     = new[] { "Užduotis paleidžia programą iš kito aplanko – išsaugokite profilį iš naujo", "The task starts the app from another folder - save the profile again" },
        ["sched_saved"]     = new[] { "Tvarkaraštis išsaugotas: {0}", "Schedule saved: {0}" },
        ["sched_removed"]   = new[] { "Tvarkaraštis pašalintas.", "Schedule removed." },
        ["sched_failed"]    = new[] { "Nepavyko išsaugoti tvarkaraščio: {0}", "Could not save the schedule: {0}" },
        ["sched_need_profile"] = new[] { "Tvarkaraštis priklauso profiliui – pirmiausia išsaugokite profilį.",
                                         "A schedule belongs to a profile - save a profile first." },
        ["every_h"]         = new[] { "kas {0} val.", "every {0} h" },
        ["daily_at"]        = new[] { "kasdien {0}", "daily at {0}" },

        // Action buttons
        ["measure"]     = new[] { "Matuoti", "Measure" },
        ["tipx_measure"] = new[] { "Pradėti matavimą su pasirinktais nustatymais (F5)", "Start measuring with the chosen settings (F5)" },
        ["tip_stop"]    = new[] { "Stabdyti", "Stop" },
        ["tipx_stop"]   = new[] { "Nutraukti matavimą (Esc). Testo failai bus ištrinti.", "Stop measuring (Esc). The test files are deleted." },

        // Results card
        ["card_results"]  = new[] { "Rezultatai", "Results" },
        ["results_empty"] = new[] { "Dar nėra matavimų. Pasirinkite aplanką tinklo diske ir spauskite „Matuoti“.",
                                    "No runs yet. Choose a folder on the network drive and press Measure." },
        ["tip_copy_summary"]  = new[] { "Kopijuoti rezultatus", "Copy results" },
        ["tipx_copy_summary"] = new[] { "Rezultatai ir tinklo duomenys tekstu – įklijuokite į laišką Contoso IT", "Results and network details as text - paste them into an email to Contoso IT" },
        ["copied"]            = new[] { "Nukopijuota.", "Copied." },
        ["vs_usual_better"] = new[] { "{0} geriau nei įprastai", "{0} better than usual" },
        ["vs_usual_worse"]  = new[] { "{0} blogiau nei įprastai", "{0} worse than usual" },
        ["vs_usual_same"]   = new[] { "kaip įprastai", "as usual" },
        ["vs_first"]        = new[] { "pirmas matavimas", "first run" },
        ["tile_hint"]       = new[] { "Spustelėkite – istorija. Palyginama su šio profilio 30 dienų mediana.", "Click for the history. Compared with this profile's 30-day median." },

        ["run_at"]  = new[] { "{0} · {1} s", "{0} · {1} s" },

        // Measurement steps
        ["step_prepare"]      = new[] { "Paruošimas", "Preparing" },
        ["step_network"]      = new[] { "Tinklas", "Network" },
        ["step_meta"]         = new[] { "SMB atidarymas", "SMB open" },
        ["step_large_write"]  = new[] { "Įkėlimas", "Upload" },
        ["step_large_read"]   = new[] { "Atsisiuntimas", "Download" },
        ["step_random"]       = new[] { "Atsitiktinis 4K", "Random 4K" },
        ["step_small_write"]  = new[] { "Smulkių rašymas", "Small write" },
        ["step_small_list"]   = new[] { "Sąrašas", "Listing" },
        ["step_small_read"]   = new[] { "Smulkių skaitymas", "Small read" },
        ["step_small_delete"]  = new[] { "Trynimas", "Delete" },
        ["step_document"]     = new[] { "Dokumentas", "Document" },
        ["step_excel"]        = new[] { "Excel", "Excel" },
        ["step_cleanup"]      = new[] { "Valymas", "Cleanup" },

        ["work_where"] = new[] { "Testo failai kuriami paslėptame aplanke {0} ir po matavimo ištrinami.",
                                 "Test files are created in the hidden folder {0} and deleted after the run." },

        // Network context
        ["ctx_adapter"] = new[] { "Tinklas", "Network" },
        ["ctx_wifi"]    = new[] { "Wi-Fi {0}, signalas {1} %", "Wi-Fi {0}, signal {1}%" },
        ["ctx_link"]    = new[] { "{0} Mbit/s ryšys", "{0} Mbit/s link" },
        ["ctx_smb"]     = new[] { "SMB {0}", "SMB {0}" },
        ["ctx_signed"]  = new[] { "pasirašymas", "signing" },
        ["ctx_encrypted"] = new[] { "šifravimas", "encryption" },
        ["ctx_free"]    = new[] { "laisva {0} GB", "{0} GB free" },
        ["ctx_vpn"]     = new[] { "VPN", "VPN" },

        // History
        ["card_history"] = new[] { "Istorija", "History" },

        ["hist_all_profiles"] = new[] { "Visi profiliai", "All profiles" },
        ["hist_no_profile"]   = new[] { "(be profilio)", "(no profile)" },

        ["period_1"]   = new[] { "24 val.", "24 h" },
        ["period_7"]   = new[] { "7 d.", "7 d" },
        ["period_30"]  = new[] { "30 d.", "30 d" },
        ["period_90"]  = new[] { "90 d.", "90 d" },
        ["period_all"] = new[] { "Visi", "All" },

        ["tip_export"]  = new[] { "Eksportuoti į Excel", "Export for Excel" },
        ["tipx_export"] = new[] { "Rodomi matavimai CSV faile su šio kompiuterio skyrikliais – atsidaro Excel programoje", "The runs shown, as a CSV file with this PC's separators - opens in Excel" },

        ["tip_results_folder"]  = new[] { "Rezultatų aplankas", "Results folder" },
        ["tipx_results_folder"] = new[] { "Atidaryti aplanką, kuriame saugomi visi matavimai (po vieną CSV failą per mėnesį)", "Open the folder that keeps every run (one CSV file per month)" },

        ["tip_reload"]  = new[] { "Atnaujinti", "Reload" },
        ["tipx_reload"] = new[] { "Iš naujo nuskaityti išsaugotus matavimus (ir suplanuotus)", "Read the saved runs again (scheduled ones too)" },

        ["chart_over_time"] = new[] { "{0} laike", "{0} over time" },
        ["chart_by_hour"]   = new[] { "Pagal paros valandą (mediana)", "By hour of day (median)" },
        ["chart_median"]    = new[] { "mediana {0}", "median {0}" },
        ["hist_empty"]      = new[] { "Šiam laikotarpiui matavimų nėra.", "No runs in this period." },

        ["col_metric"]  = new[] { "Rodiklis", "Metric" },
        ["col_last"]    = new[] { "Paskutinis", "Last" },
        ["col_median"]  = new[] { "Mediana", "Median" },
        ["col_best"]    = new[] { "Geriausias", "Best" },
        ["col_worst"]   = new[] { "Blogiausias", "Worst" },
        ["col_bad10"]   = new[] { "Blogiausi 10 %", "Worst 10%" },
        ["col_count"]  = new[] { "Kiek", "Runs" },
        ["col_time"]    = new[] { "Laikas", "Time" },
        ["col_profile"] = new[] { "Profilis", "Profile" },
        ["col_status"]  = new[] { "Būsena", "Status" },
        ["col_network"] = new[] { "Tinklas", "Network" },

        ["trig_manual"]    = new[] { "rankinis", "manual" },
        ["trig_scheduled"] = new[] { "suplanuotas", "scheduled" },
        ["trig_cli"]       = new[] { "komandinė eilutė", "command line" },

        ["status_ok"]       = new[] { "Gerai", "OK" },
        ["status_partial"]  = new[] { "Dalinai", "Partial" },
        ["status_failed"]   = new[] { "Nepavyko", "Failed" },
        ["status_canceled"] = new[] { "Nutraukta", "Stopped" },

        ["exported"]  = new[] { "Eksportuota: {0}", "Exported: {0}" },
        ["runs_n"]    = new[] { "Matavimų: {0}", "Runs: {0}" },

        // Status / error text
        ["ready"]           = new[] { "Pasiruošęs", "Ready" },
        ["running"]         = new[] { "Matuojama: {0}", "Measuring: {0}" },
        ["done"]            = new[] { "Matavimas baigtas per {0} s ir išsaugotas.", "Measurement finished in {0} s and saved." },
        ["done_partial"]    = new[] { "Matavimas baigtas, bet dalis žingsnių nepavyko: {0}", "Measurement finished, but some steps failed: {0}" },
        ["failed"]          = new[] { "Matuoti nepavyko: {0}", "Measuring failed: {0}" },
        ["canceled"]        = new[] { "Matavimas sustabdytas, testo failai ištrinti.", "Measurement stopped, test files deleted." },
        ["no_target"]       = new[] { "Pirmiausia nurodykite aplanką tinklo diske.", "Choose a folder on the network drive first." },
        ["not_found"]       = new[] { "Aplankas nepasiekiamas: {0}", "The folder cannot be reached: {0}" },
        ["busy_other"]      = new[] { "Šiame kompiuteryje jau vyksta kitas matavimas (galbūt suplanuotas). Palaukite, kol jis baigsis.",
                                      "Another measurement is already running on this PC (perhaps a scheduled one). Wait for it to finish." },
        ["local_warn"]      = new[] { "{0} – ne tinklo diskas. Matuojama, bet rezultatai rodo vietinį diską.",
                                      "{0} is not a network drive. Measuring anyway, but the results show a local disk." },

        ["details"]         = new[] { "Išsamiau", "Details" },

        ["close_running"]   = new[] { "Matavimas dar vyksta. Sustabdyti ir uždaryti?", "A measurement is running. Stop it and close?" },

        ["w_add"]    = new[] { "Pridėti", "Add" },
        ["w_save"]   = new[] { "Išsaugoti", "Save" },
        ["w_delete"] = new[] { "Ištrinti", "Delete" },
        ["w_cancel"] = new[] { "Atšaukti", "Cancel" },
        ["w_close"]  = new[] { "Uždaryti", "Close" },
        ["tip_close"] = new[] { "Uždaryti", "Close" },

        // Log card
        ["card_log"]       = new[] { "Žurnalas", "Log" },
        ["tip_verbose"]    = new[] { "Išsamiai", "Verbose" },
        ["tipx_verbose"]   = new[] { "Rodyti ir kiekvieno žingsnio detales", "Also show each step's detail" },
        ["tip_copylog"]    = new[] { "Kopijuoti žurnalą", "Copy log" },
        ["tipx_copylog"]   = new[] { "Visas šios sesijos žurnalas į iškarpinę – įklijuokite Contoso IT", "The whole session log to the clipboard - paste it to Contoso IT" },
        ["tip_openlogs"]   = new[] { "Žurnalų aplankas", "Log folder" },
        ["tip_clearlog"]   = new[] { "Valyti langą", "Clear window" },
        ["tipx_clearlog"]  = new[] { "Išvalo tik šį langą; žurnalo failas lieka", "Clears this window only; the log file stays" },
    };
}
