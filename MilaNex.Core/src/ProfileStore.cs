/*
 * Test profiles, each a name, a set of test options and a schedule, are kept in one INI file where
 * every profile is a bracketed section followed by key=value lines. Load rebuilds the list from
 * that file, and Save rewrites the whole file from a list using the same keys Load reads, so every
 * field survives a save and load. CleanName reduces a user-entered name to text that can stand
 * inside a section header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
namespace MilaNex.Core {
    /// <summary>How a profile is run by the Task Scheduler: not at all, every N hours, or daily at a time.</summary>
    public enum ScheduleMode { None, EveryHours, Daily }
    /// <summary>A saved test configuration with its schedule.</summary>
    public class TestProfile {
        public string Name = "";
        public TestOptions Options = new TestOptions();
        public ScheduleMode Schedule;
        /// <summary>
        /// These defaults remain for a profile whose section omits the key.
        /// </summary>
        public int EveryHours = 1;
        public string DailyAt = "08:00";
        /// <summary>
        /// MemberwiseClone copies the other fields, which are strings, ints and an enum, so only
        /// Options needs replacing to keep an edited clone apart from the original.
        /// </summary>
        public TestProfile Clone() { var c = (TestProfile)MemberwiseClone(); c.Options = Options.Clone(); return c; }
    }
    /// <summary>Profiles in one INI file under %APPDATA%.</summary>
    public static class ProfileStore {
        /// <summary>
        /// Computed on every access from the roaming application data folder, giving
        /// %APPDATA%\MilaNex\profiles.ini.
        /// </summary>
        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilaNex", "profiles.ini");
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static List<TestProfile> Load() {
            var list = new List<TestProfile>();
            // A missing file means no profiles, not an error.
            if (!File.Exists(FilePath)) return list;
            TestProfile cur = null;
            foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                var line = raw.Trim();
                // A bracketed line opens a new profile; a repeated name gives a second profile,
                // not a merge.
                if (line.StartsWith("[") && line.EndsWith("]")) { cur = new TestProfile { Name = line.Substring(1, line.Length - 2) }; list.Add(cur); continue; }
                var eq = line.IndexOf('=');
                // Lines before the first section and lines without '=' are skipped, and unknown
                // keys fall through the switch below.
                if (cur == null || eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                // A value that does not parse keeps the current one, which is the TestOptions
                // default unless the key appeared earlier.
                int I(int def) => int.TryParse(val, NumberStyles.Integer, Inv, out int x) ? x : def;
                var o = cur.Options;
                // Keys are case-insensitive, and for a repeated key the last value wins.
                switch (key.ToLowerInvariant()) {
                    case "target": o.Target = val; break;
                    case "largemb": o.LargeMB = I(o.LargeMB); break;
                    case "smallcount": o.SmallCount = I(o.SmallCount); break;
                    case "smallkb": o.SmallKB = I(o.SmallKB); break;
                    case "threads": o.Threads = I(o.Threads); break;
                    case "dockb": o.DocKB = I(o.DocKB); break;
                    case "randomseconds": o.RandomSeconds = I(o.RandomSeconds); break;
                    case "pingcount": o.PingCount = I(o.PingCount); break;
                    case "queuedepth": o.QueueDepth = I(o.QueueDepth); break;
                    case "excel": o.Excel = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    // Matching ignores case; on a failed parse the out parameter becomes
                    // ScheduleMode.None.
                    case "schedule": Enum.TryParse(val, true, out cur.Schedule); break;
                    // Zero, negative or unreadable values become 1.
                    case "everyhours": cur.EveryHours = Math.Max(1, I(1)); break;
                    case "dailyat": cur.DailyAt = val; break;
                }
            }
            return list;
        }
        public static void Save(IEnumerable<TestProfile> profiles) {
            var b = new StringBuilder();
            foreach (var p in profiles) {
                var o = p.Options;
                b.AppendLine("[" + p.Name + "]");
                // Load trims values, so spaces around Target or DailyAt do not survive a save and
                // load.
                b.AppendLine("Target=" + o.Target);
                b.AppendLine("LargeMB=" + o.LargeMB.ToString(Inv));
                b.AppendLine("SmallCount=" + o.SmallCount.ToString(Inv));
                b.AppendLine("SmallKB=" + o.SmallKB.ToString(Inv));
                b.AppendLine("Threads=" + o.Threads.ToString(Inv));
                b.AppendLine("DocKB=" + o.DocKB.ToString(Inv));
                b.AppendLine("RandomSeconds=" + o.RandomSeconds.ToString(Inv));
                b.AppendLine("PingCount=" + o.PingCount.ToString(Inv));
                b.AppendLine("QueueDepth=" + o.QueueDepth.ToString(Inv));
                // Written as 1 or 0, though Load also accepts "true".
                b.AppendLine("Excel=" + (o.Excel ? "1" : "0"));
                b.AppendLine("Schedule=" + p.Schedule);
                b.AppendLine("EveryHours=" + p.EveryHours.ToString(Inv));
                b.AppendLine("DailyAt=" + p.DailyAt);
                b.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The whole file is overwritten as UTF-8 without a byte-order mark, which Load's UTF-8
            // reading accepts.
            File.WriteAllText(FilePath, b.ToString(), new UTF8Encoding(false));
        }
        public static string CleanName(string name) {
            // Dropping brackets keeps a name from closing its section header early; slashes,
            // quotes and control characters go too, and null becomes empty.
            name = new string((name ?? "").Where(c => c != '[' && c != ']' && c != '\\' && c != '/' && c != '"' && !char.IsControl(c)).ToArray()).Trim();
            // Capped at 40 characters after trimming.
            return name.Length > 40 ? name.Substring(0, 40) : name;
        }
    }
}
