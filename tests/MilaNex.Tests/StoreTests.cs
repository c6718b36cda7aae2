/*
 * Covers the on-disk stores in the sandbox. ResultStore rows must keep quoted notes, filter by
 * time and sort, append into a monthly file while keeping an older header, and export in the
 * current culture's separators. It also covers ProfileStore save, load and name cleaning,
 * TestOptions.BytesNeeded and Workbook.Build's output.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MilaNex.Core;
using Xunit;

namespace MilaNex.Tests
{
    public class StoreTests : Sandbox
    {
        /// <summary>
        /// Builds a run under profile "office" with only a download value and, optionally, one
        /// note.
        /// </summary>
        static RunResult Run(DateTime started, double download, string note = null)
        {
            var r = new RunResult { Started = started, Profile = "office" };
            r["large_read_mbs"] = download;
            if (note != null) r.Notes.Add(note);
            return r;
        }

        [Fact]
        public void Append_and_Load_keep_notes_whole_leave_out_old_rows_and_sort_by_time()
        {
            var now = DateTime.Now;
            // The note holds a comma, quotes and a newline, all of which must be quoted in CSV to
            // stay in one cell.
            ResultStore.Append(Run(now.AddMinutes(-1), 50, "one, \"two\"\nthree"));
            ResultStore.Append(Run(now.AddMinutes(-5), 40));
            // A run 40 days old falls before the one-day cut-off and must be left out.
            ResultStore.Append(Run(now.AddDays(-40), 30));

            var rows = ResultStore.Load(now.AddDays(-1));

            // The runs were appended newest first but load oldest first: 40 (five minutes ago),
            // then 50.
            Assert.Equal(new double?[] { 40, 50 }, rows.Select(x => x.Value("large_read_mbs")).ToArray());
            Assert.Equal("one, \"two\"\nthree", rows[1]["notes"]);
            Assert.Equal("office", rows[1].Profile);
        }

        [Fact]
        public void Append_to_a_file_with_an_older_header_keeps_its_columns()
        {
            var t = new DateTime(2024, 3, 5, 10, 0, 0);
            Directory.CreateDirectory(ResultStore.Folder);
            // The file is named by the run's month, so Append writes into this prepared file.
            var file = Path.Combine(ResultStore.Folder, "results-2024-03.csv");
            // The header lacks the other columns; Append must follow it rather than rewrite it.
            File.WriteAllText(file, "time,profile,large_read_mbs\n");

            ResultStore.Append(Run(t, 12.5));

            var lines = File.ReadAllLines(file);
            Assert.Equal("time,profile,large_read_mbs", lines[0]);
            // Only time, profile and large_read_mbs are written, in that order.
            Assert.EndsWith(",office,12.5", lines[1]);
            Assert.Equal(12.5, ResultStore.Load(t.AddDays(-1)).Single().Value("large_read_mbs"));
        }

        [Fact]
        public void Export_uses_the_culture_list_and_decimal_separators()
        {
            var t = DateTime.Now;
            ResultStore.Append(Run(t, 12.5, "a;b"));
            // A cloned invariant culture with ';' as list separator and ',' as decimal mark makes
            // the export's separators differ from the store's.
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.TextInfo.ListSeparator = ";";
            culture.NumberFormat.NumberDecimalSeparator = ",";
            // The thread culture is restored in finally so later tests do not inherit it.
            var was = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = culture;
            var path = Path.Combine(Dir, "export.csv");
            try { ResultStore.Export(ResultStore.Load(t.AddDays(-1)), path); }
            finally { Thread.CurrentThread.CurrentCulture = was; }

            var lines = File.ReadAllLines(path);
            var head = lines[0].Split(';').ToList();
            var cells = lines[1].Split(';');
            Assert.Equal("12,5", cells[head.IndexOf("large_read_mbs") + 1]);   // the quoted note holds one more ';'
            // The note containing ';' must be quoted.
            Assert.Contains("\"a;b\"", lines[1]);
        }

        [Fact]
        public void Profiles_save_and_load_and_names_are_cleaned()
        {
            var p = new TestProfile { Name = "Office", Schedule = ScheduleMode.Daily, DailyAt = "07:30" };
            p.Options.Target = @"\\fs\share\dir";
            p.Options.LargeMB = 20;
            p.Options.Excel = false;
            ProfileStore.Save(new[] { p, new TestProfile { Name = "Second", Schedule = ScheduleMode.EveryHours, EveryHours = 2 } });

            var back = ProfileStore.Load();

            Assert.Equal(new[] { "Office", "Second" }, back.Select(x => x.Name).ToArray());
            Assert.Equal(@"\\fs\share\dir", back[0].Options.Target);
            Assert.Equal(20, back[0].Options.LargeMB);
            Assert.False(back[0].Options.Excel);
            Assert.Equal(ScheduleMode.Daily, back[0].Schedule);
            Assert.Equal("07:30", back[0].DailyAt);
            Assert.Equal(ScheduleMode.EveryHours, back[1].Schedule);
            Assert.Equal(2, back[1].EveryHours);
            // The profile file lives under the sandbox Dir.
            Assert.StartsWith(Dir, ProfileStore.FilePath);

            // Brackets, slashes, the backslash, quotes and surrounding whitespace are removed.
            Assert.Equal("abc", ProfileStore.CleanName(" [a/b\\c\"]\t"));
            // Names are cut to 40 characters.
            Assert.Equal(40, ProfileStore.CleanName(new string('x', 50)).Length);
        }

        [Fact]
        public void BytesNeeded_counts_the_large_file_small_files_and_documents()
        {
            Assert.Equal(118439936, new TestOptions().BytesNeeded);
            // With no large file, one 1 KB file and 8 KB documents, the total is 4096 + 3 × (8192
            // + 65536) = 225280 bytes.
            Assert.Equal(4096 + 3 * (8192 + 65536), new TestOptions { LargeMB = 0, SmallCount = 1, SmallKB = 1, DocKB = 8 }.BytesNeeded);
        }

        [Fact]
        public void Workbook_is_an_xlsx_of_report_rows_near_the_asked_size()
        {
            var bytes = Workbook.Build(256);

            // Build(256) targets 262144 bytes; the range allows for the overshoot of the last rows
            // and the zip directory.
            Assert.InRange(bytes.Length, 250 * 1024, 270 * 1024);
            using (var zip = new ZipArchive(new MemoryStream(bytes)))
            {
                // The four fixed package parts must be present.
                foreach (var part in new[] { "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels" })
                    Assert.NotNull(zip.GetEntry(part));
                string sheet;
                using (var rd = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open())) sheet = rd.ReadToEnd();
                // More than 1000 row elements show the size comes from report rows.
                Assert.True(Regex.Matches(sheet, "<row ").Count > 1000);
            }
        }
    }
}
