/*
 * Persists each finished run as one row of a per-month CSV history, reads those files back into
 * name-keyed records, and exports them in the user's locale. Append and Load share one layout: a
 * header row naming the columns, invariant-culture numbers, and a small CSV writer and reader
 * (Quote, ReadRecords, Split) so cells with commas, quotes or newlines round-trip. Rows are
 * matched to columns by header name, so files written with an older column list still load. Writes
 * within the process are serialised by one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MilaNex.Core
{
    /// <summary>One parsed history row (generic — values are keyed on the MetricDef.Key).</summary>
    public class RunRecord
    {
        public DateTime Time;
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string this[string key] => Fields.TryGetValue(key, out var v) ? v : "";
        /// <summary>
        /// Parsed with the invariant culture, matching how Append writes numbers; an empty or
        /// non-numeric cell yields null rather than zero.
        /// </summary>
        public double? Value(string key) => double.TryParse(this[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
        public string Profile => this["profile"];
        public string Target => this["target"];
        public string Status => this["status"];
    }

    public static class ResultStore
    {
        /// <summary>Where the history CSV is kept (under the user's local application data by default).</summary>
        public static string Folder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilaNex", "results");

        private static readonly string[] Head = {
            "time","run_id","trigger","profile","status","error","duration_s","target","unc","server","server_ip","dns_ms","computer","user","adapter","adapter_type","link_mbps","local_ip","wifi_ssid","wifi_signal","smb_dialect","smb_signed","smb_encrypted","large_mb","small_count","small_kb","threads","doc_kb","app","notes" };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly object Sync = new object();

        /// <summary>The full column list = fixed head + a column per metric.</summary>
        public static IEnumerable<string> Columns => Head.Concat(Metrics.All.Select(m => m.Key));

        public static string Append(RunResult r)
        {
            // culture-invariant canonical strings
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["time"] = r.Started.ToString("yyyy-MM-ddTHH:mm:sszzz", Inv), ["run_id"] = r.RunId, ["trigger"] = r.Trigger, ["profile"] = r.Profile,
                ["status"] = r.Status, ["error"] = r.Error, ["duration_s"] = r.DurationSec.ToString("0.0", Inv),
                ["large_mb"] = r.Options.LargeMB.ToString(Inv), ["small_count"] = r.Options.SmallCount.ToString(Inv), ["small_kb"] = r.Options.SmallKB.ToString(Inv), ["threads"] = r.Options.Threads.ToString(Inv), ["notes"] = string.Join("; ", r.Notes),
            };
            // Context entries only fill gaps: one named like a fixed field, such as "status",
            // cannot overwrite the run's own value.
            foreach (var kv in r.Context) if (!row.ContainsKey(kv.Key)) row[kv.Key] = kv.Value;
            // Missing and NaN measurements are left out, so they become empty cells and read back
            // as null from RunRecord.Value.
            foreach (var v in r.Values)
                if (v.Value.HasValue && !double.IsNaN(v.Value.Value)) row[v.Key] = v.Value.Value.ToString("0.###", Inv);

            lock (Sync)
            {
                Directory.CreateDirectory(Folder);
                // One file per month of the run's start time, even if the run ended in the
                // following month.
                var file = Path.Combine(Folder, "results-" + r.Started.ToString("yyyy-MM", Inv) + ".csv");
                var cols = Columns.ToList();
                var fresh = !File.Exists(file) || new FileInfo(file).Length == 0;
                if (!fresh)
                {
                    // keep the existing header; columns it lacks are not stored
                    using (var rd = new StreamReader(file, Encoding.UTF8)) cols = Split(rd.ReadLine() ?? "");
                    // The row is laid out to match that file's header, so values for columns
                    // absent from it are dropped until a new month's file starts.
                    if (Columns.Any(c => !cols.Contains(c, StringComparer.OrdinalIgnoreCase)))
                        Log.D("store", "existing file has older columns; new columns are not stored in " + Path.GetFileName(file));
                }
                var sb = new StringBuilder();
                if (fresh) sb.AppendLine(string.Join(",", cols));
                sb.AppendLine(string.Join(",", cols.Select(c => Quote(row.TryGetValue(c, out var v) ? v : ""))));
                // Attempts 0 to 9 sleep 200 ms after an IOException; the eleventh failure
                // propagates to the caller, so a write can wait about two seconds.
                for (int i = 0; ; i++)
                {
                    try { File.AppendAllText(file, sb.ToString(), new UTF8Encoding(fresh)); break; } // BOM only on brand new files
                    catch (IOException) when (i < 10) { System.Threading.Thread.Sleep(200); }
                }
                Log.I("store", "saved to " + file);
                return file;
            }
        }

        /// <summary>
        /// Returns rows whose time parses and is at or after from, across all monthly files, sorted
        /// by time; unreadable files are logged and skipped.
        /// </summary>
        public static List<RunRecord> Load(DateTime from)
        {
            var result = new List<RunRecord>();
            if (!Directory.Exists(Folder)) return result;
            foreach (var file in Directory.GetFiles(Folder, "results-*.csv").OrderBy(x => x))
            {
                var stamp = Path.GetFileNameWithoutExtension(file);
                // The text after the eight-character "results-" prefix is parsed as a month; a
                // file is skipped only when the first day of the next month is before from. Names
                // that do not parse are read in full.
                if (DateTime.TryParseExact(stamp.Substring(8, Math.Min(7, stamp.Length - 8)), "yyyy-MM", Inv, DateTimeStyles.None, out var month) && month.AddMonths(1) < from)
                    continue; // whole file too old
                try
                {
                    string[] lines;
                    // Sharing write and delete lets history be read while another writer has the
                    // file open.
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var rd = new StreamReader(fs, Encoding.UTF8)) lines = ReadRecords(rd).ToArray();
                    if (lines.Length < 2) continue;
                    var cols = Split(lines[0]);
                    foreach (var line in lines.Skip(1))
                    {
                        var cells = Split(line);
                        var rec = new RunRecord();
                        // Cells map to header names by position; extra cells are ignored and
                        // missing trailing cells read as empty.
                        for (int i = 0; i < cols.Count && i < cells.Count; i++) rec.Fields[cols[i]] = cells[i];
                        // Rows with an unparsable time are dropped; Time is assigned inside the
                        // condition, before the cutoff test.
                        if (DateTime.TryParse(rec["time"], Inv, DateTimeStyles.None, out var t) && (rec.Time = t) >= from)
                            result.Add(rec);
                    }
                }
                catch (Exception e) { Log.W("store", "cannot read " + file + ": " + e.Message); }
            }
            return result.OrderBy(x => x.Time).ToList();
        }

        /// <summary>Export as CSV in the user's locale (list separator, decimal separator).</summary>
        public static void Export(IEnumerable<RunRecord> records, string path)
        {
            var cult = CultureInfo.CurrentCulture;
            var sep = cult.TextInfo.ListSeparator;
            var cols = Columns.ToList();
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(sep, cols));
            foreach (var r in records)
                sb.AppendLine(string.Join(sep, cols.Select(c =>
                {
                    if (c == "time") return r.Time.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                    var raw = r[c];
                    // Only metric columns holding a number are re-rendered with the current
                    // culture's decimal separator and left unquoted; everything else is quoted
                    // against the list separator.
                    if (Metrics.ByKey.ContainsKey(c) && double.TryParse(raw, NumberStyles.Float, Inv, out var d)) return d.ToString(cult);
                    return Quote(raw, sep);
                })));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Quotes a cell only when it contains a quote, CR, LF or the separator, doubling inner
        /// quotes: a"b becomes "a""b". Null becomes an empty cell.
        /// </summary>
        private static string Quote(string v, string sep = ",")
        {
            if (v == null) return "";
            return (v.IndexOfAny(new[] { '"', '\n', '\r' }) >= 0 || v.Contains(sep)) ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }

        // Proper CSV reading so notes containing newlines round-trip.
        private static IEnumerable<string> ReadRecords(TextReader rd)
        {
            string line;
            string acc = null;
            // An odd quote count means a quoted field continues, so the next line is joined with
            // "\n" (a CRLF inside a field comes back as LF). Blank lines are skipped, and an
            // unterminated final record is still returned.
            while ((line = rd.ReadLine()) != null)
            {
                acc = acc == null ? line : acc + "\n" + line;
                if (acc.Count(c => c == '"') % 2 == 0) { if (acc.Length > 0) yield return acc; acc = null; }
            }
            if (!string.IsNullOrEmpty(acc)) yield return acc;
        }

        /// <summary>
        /// Splits on commas only, honouring quotes and doubled quotes: a,"b,c","""" gives three
        /// cells, a, then b,c, then one quote character. An empty line yields one empty cell.
        /// </summary>
        private static List<string> Split(string line)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    if (c == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else q = false; }
                    else sb.Append(c);
                }
                else if (c == '"') q = true;
                else if (c == ',') { list.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            list.Add(sb.ToString());
            return list;
        }
    }
}
