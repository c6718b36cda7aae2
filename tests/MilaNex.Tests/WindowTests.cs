/*
 * Drives the main window end to end. Each test builds a Window inside Window.Run and works its
 * controls through Get, Click, Key and Call. It then checks what lands in ProfileStore,
 * ResultStore, the task scheduler, the settings file and the window's notice. Dialog answers and
 * save paths are queued beforehand with Answer and SaveAs, and Pump runs the message loop until a
 * measurement ends. Office and Seed prepare a saved profile and past result rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MilaNex.Core;
using MilaNex.Ui;
using Xunit;

namespace MilaNex.Tests
{
    /// <summary>The window's jobs, under Xvfb, in English.</summary>
    public class WindowTests : Sandbox
    {
        /// <summary>
        /// The local folder every measurement here points at; it is not a network drive, which the
        /// measure test expects the window to say.
        /// </summary>
        readonly string Target;

        public WindowTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProfileStore.FilePath));
            // Written before any Window exists so Lang=en is read at start and the notice texts
            // compare in English.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(ProfileStore.FilePath), "settings.ini"), "Lang=en\n");
            Target = Path.Combine(Dir, "share");
            Directory.CreateDirectory(Target);
        }

        /// <summary>One saved profile that measures the test folder, small enough to be quick.</summary>
        void Office()
        {
            var p = new TestProfile { Name = "Office" };
            p.Options = new TestOptions { Target = Target, LargeMB = 2, SmallCount = 10, SmallKB = 10, DocKB = 64, RandomSeconds = 1 };
            // Save replaces the stored list, so Office is the only profile afterwards.
            ProfileStore.Save(new[] { p });
        }

        static void Seed(string profile, string target, params (double DaysAgo, double Download)[] runs)
        {
            foreach (var (ago, mbs) in runs)
            {
                var r = new RunResult { Started = DateTime.Now.AddDays(-ago), Profile = profile };
                // The target goes into Context so the results card can show it.
                r.Context["target"] = target;
                r["large_read_mbs"] = mbs;
                ResultStore.Append(r);
            }
        }

        [Fact]
        public void Start_opens_the_measure_view_with_a_default_profile() => Window.Run(() =>
        {
            using (var w = new Window())
            {
                // With no saved profiles, a default "Network drive" profile with an empty target
                // is created and the measure view is shown.
                Assert.True(w.Get<Control>("_measureView").Visible);
                Assert.False(w.Get<Control>("_historyCard").Visible);
                var p = ProfileStore.Load().Single();
                Assert.Equal("Network drive", p.Name);
                Assert.Equal("", p.Options.Target);
                Assert.Equal("", w.Get<ComboBox>("_cbPath").Text);
            }
        });

        [Fact]
        public void Measure_runs_the_typed_folder_with_a_preset_and_saves_the_row() => Window.Run(() =>
        {
            using (var w = new Window())
            {
                w.Get<ComboBox>("_cbPath").Text = Target;
                // The quick preset sets a 20 MB large file and 50 files; the document size is then
                // set by hand.
                w.Click("_presetQuick");
                Assert.Equal(20, w.Get<NumericUpDown>("_numLarge").Value);
                Assert.Equal(50, w.Get<NumericUpDown>("_numCount").Value);
                w.Get<NumericUpDown>("_numDoc").Value = 64;
                // The caption sums what the run will write with these settings.
                Assert.Equal("Writes ~25 MB", w.Get<Control>("_capWrites").Text);

                // F5 starts the run: busy turns on at once, and the notice warns that the folder
                // is local.
                w.Key(Keys.F5);
                Assert.True(w.Get<bool>("_busy"));
                Assert.Equal(Target + " is not a network drive. Measuring anyway, but the results show a local disk.", w.Notice);
                // Pump runs the message loop until the run has ended.
                Window.Pump(() => !w.Get<bool>("_busy"));

                Assert.StartsWith("Measurement finished in", w.Notice);
                var row = ResultStore.Load(DateTime.MinValue).Single();
                Assert.Equal("ok", row.Status);
                Assert.Equal("", row.Profile);     // the path was edited, so the run is filed under no profile
                // The options used are stored with the row.
                Assert.Equal("20", row["large_mb"]);
            }
        });

        [Fact]
        public void A_double_clicked_profile_chip_measures_and_Esc_or_Stop_cancel_without_saving() => Window.Run(() =>
        {
            Office();
            using (var w = new Window())
            {
                var chip = w.Get<FlowLayoutPanel>("_profileRow").Controls.Cast<Control>().First(c => c.Text == "Office");
                // Double-clicking a profile chip starts a measurement with that profile.
                Window.Click(chip, twice: true);
                Assert.True(w.Get<bool>("_busy"));
                // Esc cancels the running measurement: the test files are deleted and no row is
                // saved.
                w.Key(Keys.Escape);
                Window.Pump(() => !w.Get<bool>("_busy"));
                Assert.Equal("Measurement stopped, test files deleted.", w.Notice);

                // The Measure and Stop buttons do the same as the chip and Esc.
                w.Click("_btnMeasure");
                Assert.True(w.Get<bool>("_busy"));
                w.Click("_btnStop");
                Window.Pump(() => !w.Get<bool>("_busy"));
                Assert.Equal("Measurement stopped, test files deleted.", w.Notice);
                Assert.Empty(ResultStore.Load(DateTime.MinValue));
            }
        });

        [Fact]
        public void Measure_refuses_an_empty_field_a_missing_folder_and_a_second_run() => Window.Run(() =>
        {
            using (var w = new Window())
            {
                // With an empty path field the run is refused before anything starts.
                w.Click("_btnMeasure");
                Assert.Equal("Choose a folder on the network drive first.", w.Notice);

                var missing = Path.Combine(Dir, "gone");
                w.Get<ComboBox>("_cbPath").Text = missing;
                w.Click("_btnMeasure");
                Assert.Equal("The folder cannot be reached: " + missing, w.Notice);

                w.Get<ComboBox>("_cbPath").Text = Target;
                // While the lock is held here, the click is refused and the window stays idle.
                using (ShareTest.TryLock()) w.Click("_btnMeasure");
                Assert.StartsWith("Another measurement is already running", w.Notice);
                Assert.False(w.Get<bool>("_busy"));
            }
        });

        [Fact]
        public void Profiles_are_added_saved_renamed_and_deleted_through_their_dialogs() => Window.Run(() =>
        {
            using (var w = new Window())
            {
                // Answer sets the text the next input dialog returns, so it must come before the
                // click.
                Window.Answer("Office");
                w.Click("_btnAddProfile");
                Assert.Equal(new[] { "Network drive", "Office" }, ProfileStore.Load().Select(p => p.Name));
                var office = w.Get<TestProfile>("_active");
                Assert.Equal("Office", office.Name);

                // Names compare without case, so "office" clashes with "Office" and nothing is
                // added.
                Window.Answer("office");
                w.Click("_btnAddProfile");
                Assert.Equal("A profile with this name already exists.", w.Notice);
                Assert.Equal(2, ProfileStore.Load().Count);

                var chip = w.Get<FlowLayoutPanel>("_profileRow").Controls.Cast<Control>().First(c => c.Text == "Office");
                // Changing an option marks the active profile's chip as modified until it is
                // saved.
                w.Get<NumericUpDown>("_numLarge").Value = 7;
                Assert.True(((Chip)chip).Modified);
                w.Click("_btnSaveProfile");
                Assert.Equal(7, ProfileStore.Load()[1].Options.LargeMB);
                w.Get<NumericUpDown>("_numLarge").Value = 8;
                // Ctrl+S saves just as the button does.
                w.Key(Keys.Control | Keys.S);
                Assert.Equal(8, ProfileStore.Load()[1].Options.LargeMB);

                Window.Answer("Branch");
                // Call invokes the window's private method directly with the profile.
                w.Call("RenameProfile", office);
                Assert.Equal(new[] { "Network drive", "Branch" }, ProfileStore.Load().Select(p => p.Name));

                // A null answer leaves the profile in place; an empty answer deletes it.
                Window.Answer(null);
                w.Call("DeleteProfile", office);
                Assert.Equal(2, ProfileStore.Load().Count);
                Window.Answer("");
                w.Call("DeleteProfile", office);
                Assert.Equal(new[] { "Network drive" }, ProfileStore.Load().Select(p => p.Name));
            }
        });

        [Fact]
        public void Schedules_are_saved_with_the_profile_and_registered_with_the_task_scheduler() => Window.Run(() =>
        {
            Office();
            using (var w = new Window())
            {
                // Saving an every-2-hours schedule also registers the task, with the profile name
                // quoted in its arguments.
                w.Click("_schedHours");
                w.Get<NumericUpDown>("_numHours").Value = 2;
                w.Click("_btnSaveProfile");
                var saved = ProfileStore.Load().Single();
                Assert.Equal(ScheduleMode.EveryHours, saved.Schedule);
                Assert.Equal(2, saved.EveryHours);
                Assert.Equal("--scheduled --profile \"Office\"", Scheduler.Query("Office").Arguments);
                Assert.StartsWith("Next run ", w.Get<Control>("_capSchedInfo").Text);

                w.Click("_schedDaily");
                // A valid daily time is stored and shown at the end of the schedule caption.
                w.Get<TextBox>("_txtTime").Text = "07:30";
                w.Click("_btnSaveProfile");
                Assert.Equal("07:30", ProfileStore.Load().Single().DailyAt);
                Assert.EndsWith(" 07:30", w.Get<Control>("_capSchedInfo").Text);

                // An out-of-range time is refused with the daily-schedule notice, and the stored
                // 07:30 stays.
                w.Get<TextBox>("_txtTime").Text = "25:99";
                w.Click("_btnSaveProfile");
                Assert.Equal(Strings.Get("schedx_daily"), w.Notice);
                Assert.Equal("07:30", ProfileStore.Load().Single().DailyAt);
                // A time that does not parse at all is refused as well.
                w.Get<TextBox>("_txtTime").Text = "-1";
                w.Click("_btnSaveProfile");
                Assert.Equal("07:30", ProfileStore.Load().Single().DailyAt);

                // Saving with no schedule removes the task.
                w.Click("_schedNone");
                w.Click("_btnSaveProfile");
                Assert.False(Scheduler.Query("Office").Exists);
            }
        });

        [Fact]
        public void The_results_card_compares_the_last_run_with_the_profile_median() => Window.Run(() =>
        {
            Office();
            // Runs at 100 and 120, then 40, put the last run far below the others.
            Seed("Office", Target, (3, 100), (2, 120), (1, 40));
            using (var w = new Window())
            {
                // 40 is at least 60% under both 100 and 120, and Tone rates −0.6 as blocking.
                var tiles = w.Get<System.Collections.Generic.Dictionary<string, MetricTile>>("_tileByKey");
                Assert.Equal("blocking", tiles["large_read_mbs"].ToneNow());   // 40 against a median of 110
                // The card's meta ends with the profile name, and the context line starts with the
                // target stored by Seed.
                Assert.EndsWith(" · Office", w.Get<Card>("_resultsCard").Meta.Text);
                Assert.StartsWith(Target, w.Get<Control>("_context").Text);

                // CopySummary puts the summary on the clipboard and shows the copied notice.
                w.Call("CopySummary");
                Assert.Contains("Download", Clipboard.GetText());
                Assert.Equal(Strings.Get("copied"), w.Notice);
            }
        });

        [Fact]
        public void History_filters_by_profile_and_period_and_picks_the_metric() => Window.Run(() =>
        {
            Office();
            Seed("Office", Target, (60, 10), (2, 20), (1, 30));
            Seed("Other", Target, (1, 50));
            using (var w = new Window())
            {
                w.Click("_viewHistory");
                Assert.True(w.Get<Control>("_historyCard").Visible);
                // By default only the active profile's runs from the last 30 days count: the 2-day
                // and 1-day Office runs.
                var runs = w.Get<Grid>("_runsGrid");
                Assert.Equal(2, runs.Rows.Count);               // the active profile, last 30 days

                var filter = w.Get<ComboBox>("_cbProfile");
                filter.SelectedIndex = 0;                       // all profiles
                Window.Pump();
                // Other's one run joins the two recent Office runs.
                Assert.Equal(3, runs.Rows.Count);
                Window.Click(w.Get<Chip[]>("_periodChips").Last());   // all of the history
                // The 60-day Office run now counts too.
                Assert.Equal(4, runs.Rows.Count);
                Assert.Equal("Runs: 4", w.Get<Card>("_historyCard").Meta.Text);

                // Metric chips carry their MetricDef in Tag.
                var ping = w.Get<System.Collections.Generic.List<Chip>>("_metricChips").First(c => ((MetricDef)c.Tag).Key == "ping_avg_ms");
                Window.Click(ping);
                Assert.Equal("ping_avg_ms", w.Get<MetricDef>("_metric").Key);

                var stats = w.Get<Grid>("_statsGrid");
                // Clicking the first stats row selects that row's metric, here large_read_mbs.
                Window.Row(stats, 0);
                Assert.Equal("large_read_mbs", w.Get<MetricDef>("_metric").Key);
                // A separate grid, four row heights tall with ten rows, checks wheel scrolling on
                // its own.
                var grid = new Grid { Size = new System.Drawing.Size(100, Theme.S(28) * 4), Head = new[] { "" }, Widths = new[] { 1f } };
                for (int i = 0; i < 10; i++) grid.Add(new[] { "" });
                Window.Row(grid, 0, wheel: 1);                  // the click takes the row that the wheel brought under the pointer
                Assert.Equal(3, grid.Selected);

                w.Click("_viewMeasure");
                // Clicking a results tile opens the history on that tile's metric.
                Window.Click(w.Get<System.Collections.Generic.Dictionary<string, MetricTile>>("_tileByKey")["small_read_fps"]);
                Assert.True(w.Get<Control>("_historyCard").Visible);
                Assert.Equal("small_read_fps", w.Get<MetricDef>("_metric").Key);

                var file = Path.Combine(Dir, "export.csv");
                // SaveAs sets the path the next save dialog returns.
                Window.SaveAs(file);
                w.Click("_btnExport");
                // The four lines are a header and the three Office runs.
                Assert.Equal(4, File.ReadAllLines(file).Length);     // the tile opened the history on the active profile again
                Assert.Equal("Exported: export.csv", w.Notice);
            }
        });

        [Fact]
        public void The_log_card_shows_and_hides_copies_and_clears_and_is_kept() => Window.Run(() =>
        {
            using (var w = new Window())
            {
                // The log panel starts collapsed.
                Assert.True(w.Get<SplitContainer>("_split").Panel2Collapsed);
                w.Click("_btnLog");
                Assert.False(w.Get<SplitContainer>("_split").Panel2Collapsed);
                w.Click("_btnVerbose");
                w.Click("_btnCopyLog");
                Assert.Contains("BELSAVEL Share Speed", Clipboard.GetText());
                // With verbose on, the log box fills through the message loop, so Pump waits for
                // text before clearing it.
                Window.Pump(() => w.Get<TextBox>("_txtLog").TextLength > 0);
                w.Click("_btnClearLog");
                Assert.Equal("", w.Get<TextBox>("_txtLog").Text);
            }
            // A new window restores the open log panel and the verbose state, so both are kept in
            // the settings.
            using (var w = new Window())
            {
                Assert.False(w.Get<SplitContainer>("_split").Panel2Collapsed);
                Assert.True(w.Get<IconButton>("_btnVerbose").Checked);
            }
        });

        [Fact]
        public void Theme_and_language_switch_and_are_kept_in_the_settings() => Window.Run(() =>
        {
            using (var w = new Window())
            {
                // The theme starts dark; the button switches to light and then shows the moon
                // icon.
                Assert.True(Theme.Dark);
                w.Click("_btnTheme");
                Assert.False(Theme.Dark);
                Assert.Equal("moon", w.Get<IconButton>("_btnTheme").Icon);
                // The language chip switches to Lithuanian, as the view chip's text shows.
                w.Click("_chipLang");
                Assert.False(Strings.English);
                Assert.Equal("Matavimas", w.Get<Chip>("_viewMeasure").Text);
            }
            // Both choices are written to the settings, and the next window starts with them.
            var settings = AppSettings.Load();
            Assert.Equal("light", settings.Get("Theme", ""));
            Assert.Equal("lt", settings.Get("Lang", ""));
            using (var w = new Window())
            {
                Assert.False(Theme.Dark);
                Assert.False(Strings.English);
            }
        });

        [Fact]
        public void The_history_and_measure_switches_open_the_history_or_start_a_run() => Window.Run(() =>
        {
            Office();
            // history: true opens on the history card.
            using (var w = new Window(history: true))
                Assert.True(w.Get<Control>("_historyCard").Visible);
            // measure: true starts a run of the active profile at once and closes the form when it
            // finishes; the row is filed under Office.
            using (var w = new Window(measure: true))
            {
                Assert.True(w.Get<bool>("_busy"));
                Window.Pump(() => w.Form.IsDisposed);
                Assert.True(w.Form.IsDisposed);                 // closed once its run is done
                Assert.Equal("Office", ResultStore.Load(DateTime.MinValue).Single().Profile);
            }
        });

        [Fact]
        public void A_scheduled_run_measures_the_named_profile_without_a_window()
        {
            Office();
            // Calls the app's entry point through reflection with the given arguments; its return
            // value is the exit code.
            Func<string[], int> main = a => (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { a });

            // A scheduled run of a saved profile exits 0 and records trigger "scheduled" with that
            // profile.
            Assert.Equal(0, main(new[] { "--scheduled", "--profile", "Office" }));
            var row = ResultStore.Load(DateTime.MinValue).Single();
            Assert.Equal("scheduled", row["trigger"]);
            Assert.Equal("Office", row.Profile);

            // An unknown profile exits 2 and a held lock exits 3; neither adds a row.
            Assert.Equal(2, main(new[] { "--scheduled", "--profile", "Nobody" }));
            using (ShareTest.TryLock()) Assert.Equal(3, main(new[] { "--scheduled", "--profile", "Office" }));
            Assert.Single(ResultStore.Load(DateTime.MinValue));
        }
    }
}
