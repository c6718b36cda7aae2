/*
 * Parses the command line and runs either a measurement or a history summary, turning the outcome
 * into a process exit code. Run builds TestOptions from flags and holds the lock from
 * ShareTest.TryLock for the whole measurement; a null lock means another measurement is active. It
 * then prints every metric that has a value, plus selected context keys, and appends the result
 * unless --no-save is given. History loads stored results from a cut-off date, can filter them by
 * profile, and prints summary statistics for headline metrics. Flags match case-insensitively, and
 * missing or unparsable values fall back to defaults.
 */
using System;
using System.Linq;
using System.Threading;
using MilaNex.Core;

namespace MilaNex.Cli
{
    static class Program
    {
        static int Main(string[] args)
        {
            Log.EchoToConsole = true;
            Log.ConsoleLevel = Has(args, "--verbose") ? LogLevel.Debug : LogLevel.Info;
            Log.Init(null);

            // With no arguments the command is empty, which reaches the usage text and returns 0;
            // an unknown command prints the same text but returns 2.
            var cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                switch (cmd)
                {
                    case "run":     return Run(args);
                    case "history": return History(args);
                    default:
                        Console.WriteLine("milanex-cli " + Log.AppVersion + " (Northwind Labs)");
                        Console.WriteLine("  run --target <folder|\\\\server\\share> [--large-mb 100] [--files 100] [--file-kb 100] [--threads 1]");
                        Console.WriteLine("      [--doc-kb 1024] [--random-s 5] [--ping 20] [--qd 4] [--no-excel] [--no-save] [--verbose]");
                        Console.WriteLine("  history [--days 30] [--profile <name>]");
                        return cmd.Length == 0 ? 0 : 2;
                }
            }
            catch (Exception ex)
            {
                // An exception from either command prints only its message to stderr and gives
                // exit code 1.
                Console.Error.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        static int Run(string[] a)
        {
            var o = new TestOptions
            {
                Target = Arg(a, "--target", ""),
                LargeMB = Int(a, "--large-mb", 100),
                SmallCount = Int(a, "--files", 100),
                SmallKB = Int(a, "--file-kb", 100),
                Threads = Math.Max(1, Math.Min(16, Int(a, "--threads", 1))),
                DocKB = Int(a, "--doc-kb", 1024),
                RandomSeconds = Int(a, "--random-s", 5),
                PingCount = Int(a, "--ping", 20),
                QueueDepth = Math.Max(1, Math.Min(32, Int(a, "--qd", 4))),
                Excel = !Has(a, "--no-excel")
            };

            using (var lk = ShareTest.TryLock())
            {
                if (lk == null) { Console.Error.WriteLine("another measurement is running on this PC"); return 3; }
                var cts = new CancellationTokenSource();
                // Setting e.Cancel keeps the process alive on Ctrl+C, and the cancelled token is
                // passed to ShareTest.Run.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };

                var r = new ShareTest().Run(o, "cli", Arg(a, "--profile", ""), cts.Token);

                Console.WriteLine();
                foreach (var m in Metrics.All)
                {
                    var v = r[m.Key];
                    // Metrics without a value in this result are skipped rather than printed as
                    // blank.
                    if (v != null)
                        Console.WriteLine("  {0,-28} {1,12} {2}", m.En, m.Format(v), Metrics.Unit(m, true));
                }

                // Only context keys with a non-empty value are printed.
                foreach (var k in new[] { "adapter", "adapter_type", "link_mbps", "wifi_signal", "smb_dialect", "smb_signed", "smb_encrypted" })
                    if (r.Ctx(k).Length > 0) Console.WriteLine("  {0,-28} {1}", k, r.Ctx(k));
                Console.WriteLine("  status: " + r.Status + (r.Error.Length > 0 ? " - " + r.Error : ""));

                if (!Has(a, "--no-save")) ResultStore.Append(r);
                // Exit codes are 0 for "ok", 4 for "partial", 1 for any other status, and 3 when
                // the lock is held elsewhere.
                return r.Status == "ok" ? 0 : r.Status == "partial" ? 4 : 1;
            }
        }

        static int History(string[] a)
        {
            var since = DateTime.Now.AddDays(-Int(a, "--days", 30));
            // A null default means no profile filter is applied when --profile is absent.
            var prof = Arg(a, "--profile", null);
            var rows = ResultStore.Load(since);
            if (prof != null) rows = rows.Where(r => r.Profile == prof).ToList();
            Console.WriteLine("{0} runs in {1}", rows.Count, ResultStore.Folder);
            foreach (var m in Metrics.All.Where(x => x.Headline))
            {
                var s = Stats.Summarise(m, rows);
                // A headline metric with no values in the loaded rows prints nothing.
                if (s.Count == 0) continue;
                Console.WriteLine("  {0,-28} median {1,9}  best {2,9}  worst {3,9}  last {4,9} {5}",
                    m.En, m.Format(s.Median), m.Format(s.Best), m.Format(s.Worst), m.Format(s.Last), Metrics.Unit(m, true));
            }
            return 0;
        }

        static bool Has(string[] a, string k) { return a.Any(x => x.Equals(k, StringComparison.OrdinalIgnoreCase)); }
        static string Arg(string[] a, string k, string def)
        {
            var i = Array.FindIndex(a, x => x.Equals(k, StringComparison.OrdinalIgnoreCase));
            // The value is the token after the flag, even if that token is another flag: "--target
            // --verbose" yields "--verbose". A flag given last yields the default.
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : def;
        }
        static int Int(string[] a, string k, int def)
        {
            // Parsing uses the invariant culture and allows a leading sign, so "--files abc" falls
            // back to 100 while "--days -5" gives -5.
            int v; return int.TryParse(Arg(a, k, null), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }
}
