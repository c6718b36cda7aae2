/*
 * Defines the catalogue of reported metrics and how their values are shown. Each MetricDef holds a
 * key, names and tooltips in two languages, a unit, a group, which direction is better, a digit
 * count and a headline flag. Metrics.All lists them in display order with the headline entries
 * first, and ByKey indexes the same objects by key. Format turns a value into text, and Unit picks
 * one half of a unit written with '|'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MilaNex.Core
{
    /// <summary>Which direction of a value is better.</summary>
    public enum Better { Higher, Lower }

    /// <summary>
    /// One reportable metric. Names and tips carry both languages; a unit may too ("failai/s|files/s").
    /// </summary>
    public class MetricDef
    {
        /// <summary>
        /// Name and Tip choose between these pairs by the en flag. Key must be unique, because
        /// ByKey is built from it.
        /// </summary>
        public string Key, Lt, En, Unit, Group, TipLt, TipEn;
        public Better Better;
        /// <summary>
        /// Maximum number of decimals; Format lowers it for larger magnitudes.
        /// </summary>
        public int Digits;
        /// <summary>
        /// Marks the entries listed in the first block of All.
        /// </summary>
        public bool Headline;
        public string Name(bool en) { return en ? En : Lt; }
        public string Tip(bool en) { return en ? TipEn : TipLt; }

        public string Format(double? v)
        {
            // A missing or NaN value shows as an en dash, and an exact zero shows as a plain 0
            // without decimals.
            if (!v.HasValue || double.IsNaN(v.Value)) return "–";
            double x = v.Value;
            if (x == 0) return "0";
            int d = Digits;
            // With Digits 2: 3.456 gives 3.46, 12.345 gives 12.3 and 123.45 gives 123. With Digits
            // 1: 12.34 gives 12.3 and 150.2 gives 150. Negative values use their magnitude.
            if (d > 0 && Math.Abs(x) >= 100) d = 0; else if (d > 1 && Math.Abs(x) >= 10) d = 1;
            // The N format adds group separators and uses the current culture's decimal mark.
            return x.ToString("N" + d, CultureInfo.CurrentCulture);
        }
    }

    public static class Metrics
    {
        /// <summary>
        /// Positional shorthand that sets every field in one call, keeping the table below compact.
        /// </summary>
        static MetricDef M(string key, string lt, string en, string unit, string group, Better better, int digits, bool headline,
            string tipLt, string tipEn)
        {
            return new MetricDef { Key = key, Lt = lt, En = en, Unit = unit, Group = group, Better = better, Digits = digits, Headline = headline, TipLt = tipLt, TipEn = tipEn };
        }

        /// <summary>
        /// Order here is display order. Entries with empty tips simply have no tooltip text in
        /// either language.
        /// </summary>
        public static readonly List<MetricDef> All = new List<MetricDef>
        {
            // ---------- headline ----------
            M("large_read_mbs",  "Atsisiuntimas",        "Download",            "MB/s",   "large", Better.Higher, 1, true,
              "Didelio failo skaitymas iš tinklo disko, be Windows talpyklos", "Reading the large file from the share, bypassing the Windows cache"),
            M("large_write_mbs", "Įkėlimas",             "Upload",              "MB/s",   "large", Better.Higher, 1, true,
              "Didelio failo rašymas į tinklo diską", "Writing the large file to the share"),
            M("small_read_fps",  "Smulkių failų skaitymas", "Small files read",  "failai/s|files/s", "small", Better.Higher, 0, true,
              "Kiek smulkių failų per sekundę nuskaitoma iš tinklo disko", "Small files read from the share per second"),
            M("small_write_fps", "Smulkių failų rašymas", "Small files write",  "failai/s|files/s", "small", Better.Higher, 0, true,
              "Kiek smulkių failų per sekundę įrašoma į tinklo diską", "Small files written to the share per second"),
            M("ping_avg_ms",     "Vėlinimas (ping)",     "Latency (ping)",      "ms",     "net", Better.Lower, 2, true,
              "Vidutinis ICMP atsako laikas iki serverio", "Average ICMP round trip to the server"),
            M("meta_ms",         "Failo atidarymas SMB", "SMB file open",       "ms",     "net", Better.Lower, 2, true,
              "Tuščio failo sukūrimas ir uždarymas serveryje – kiek trunka kiekviena failo operacija",
              "Creating and closing an empty file on the server - the cost of every file operation"),
            M("doc_sim_ms",      "Dokumento atidarymas", "Document open",       "ms",     "doc", Better.Lower, 0, true,
              "Excel failo atidarymo imitacija: failas nuskaitomas ir sukuriamas užrakto failas, kaip daro Office",
              "Simulated Excel open: the file is read and a lock file is created, as Office does"),
            M("excel_open_ms",   "Atidarymas Excel",     "Opening in Excel",    "ms",     "doc", Better.Lower, 0, true,
              "Kiek laiko tikra Microsoft Excel programa atidaro failą iš tinklo disko (be Excel paleidimo)",
              "How long Microsoft Excel itself takes to open the file from the share (Excel start-up excluded)"),
            M("rand4k_iops",     "Atsitiktinis skaitymas 4K", "Random reads 4K", "IOPS", "large", Better.Higher, 0, true,
              "4 KB skaitymai atsitiktinėse failo vietose – taip dirba apskaitos ir duomenų bazių programos",
              "4 KB reads at random places in a file - how accounting and database programs work"),
            M("small_list_ms",   "Aplanko sąrašas",      "Folder listing",      "ms",     "small", Better.Lower, 0, true,
              "Kiek trunka gauti aplanko su visais smulkiais failais turinį", "Time to list the folder holding all the small files"),
            // ---------- secondary ----------
            M("large_read_mbit",   "Atsisiuntimas",        "Download",            "Mbit/s", "large", Better.Higher, 0, false, "", ""),
            M("large_write_mbit",  "Įkėlimas",             "Upload",              "Mbit/s", "large", Better.Higher, 0, false, "", ""),
            M("large_read_cv",     "Atsisiuntimo svyravimas", "Download variation", "%",    "large", Better.Lower, 0, false,
              "Kiek keičiasi greitis kas 0,25 s (variacijos koeficientas)", "How much the speed changes every 0.25 s (coefficient of variation)"),
            M("large_write_cv",    "Įkėlimo svyravimas",   "Upload variation",    "%",      "large", Better.Lower, 0, false,
              "Kiek keičiasi greitis kas 0,25 s (variacijos koeficientas)", "How much the speed changes every 0.25 s (coefficient of variation)"),
            M("rand4k_ms",         "Atsitiktinio skaitymo trukmė", "Random read time", "ms", "large", Better.Lower, 2, false, "", ""),
            M("small_read_mbs",    "Smulkių failų skaitymas", "Small files read",  "MB/s",   "small", Better.Higher, 1, false, "", ""),
            M("small_write_mbs",   "Smulkių failų rašymas", "Small files write",  "MB/s",   "small", Better.Higher, 1, false, "", ""),
            M("small_delete_fps",  "Smulkių failų trynimas", "Small files delete", "failai/s|files/s", "small", Better.Higher, 0, false, "", ""),
            M("ping_min_ms",       "Ping min.",            "Ping min",            "ms",     "net", Better.Lower, 2, false, "", ""),
            M("ping_max_ms",       "Ping maks.",           "Ping max",            "ms",     "net", Better.Lower, 2, false, "", ""),
            M("ping_jitter_ms",    "Svyravimas (jitter)",  "Jitter",              "ms",     "net", Better.Lower, 2, false,
              "Vidutinis skirtumas tarp gretimų ping atsakymų", "Average difference between consecutive ping replies"),
            M("ping_loss_pct",     "Prarasti paketai",     "Packet loss",         "%",      "net", Better.Lower, 0, false, "", ""),
            M("tcp_ms",            "TCP 445 prisijungimas", "TCP 445 connect",    "ms",     "net", Better.Lower, 2, false,
              "Kiek trunka užmegzti ryšį su serverio SMB prievadu", "Time to open a connection to the server's SMB port"),
            M("meta_p95_ms",       "SMB atidarymas, 95 %", "SMB open, 95th pct",  "ms",     "net", Better.Lower, 2, false, "", ""),
            M("excel_start_ms",    "Excel paleidimas",     "Excel start-up",      "ms",     "doc", Better.Lower, 0, false, "", ""),
            M("free_gb",           "Laisva vieta",         "Free space",          "GB",     "info", Better.Higher, 0, false, "", ""),
        };

        /// <summary>
        /// ToDictionary throws during type initialization if two entries share a key, so every Key
        /// in All must be unique.
        /// </summary>
        public static readonly Dictionary<string, MetricDef> ByKey = All.ToDictionary(m => m.Key);

        /// <summary>Splits a possibly bilingual unit ("failai/s|files/s").</summary>
        public static string Unit(MetricDef m, bool en)
        {
            // For "failai/s|files/s", en returns "files/s" and otherwise "failai/s". A unit
            // without '|' is returned whole.
            int i = m.Unit.IndexOf('|');
            if (i < 0) return m.Unit;
            return en ? m.Unit.Substring(i + 1) : m.Unit.Substring(0, i);
        }
    }
}
