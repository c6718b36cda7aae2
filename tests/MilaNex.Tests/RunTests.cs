/*
 * Exercises a whole measurement and its parts: the run command and its exit codes, the history
 * command's per-profile medians, step failure and cancellation inside ShareTest, the FileBench
 * helpers, UNC path parsing in NetProbe and task registration through Scheduler. Every measured
 * folder is made under the sandbox Dir.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MilaNex.Core;
using Xunit;

namespace MilaNex.Tests
{
    public class RunTests : Sandbox
    {
        /// <summary>
        /// Creates a named subfolder under Dir to measure; different names keep two runs in one
        /// test apart.
        /// </summary>
        string Target(string name = "share")
        {
            var t = Path.Combine(Dir, name);
            Directory.CreateDirectory(t);
            return t;
        }

        /// <summary>
        /// Options small enough for a quick run; PingCount 0 asks for no ping samples.
        /// </summary>
        static TestOptions Small(string target) => new TestOptions
        {
            Target = target, LargeMB = 1, SmallCount = 10, SmallKB = 10, DocKB = 64, RandomSeconds = 1, MetaSamples = 5, PingCount = 0
        };

        [Fact]
        public void Cli_run_measures_the_folder_and_saves_one_row()
        {
            var target = Target();

            // The flags give a 2 MB large file, ten 10 KB files, a 64 KB document and one second
            // of random reads.
            var run = Cli("run", "--target", target, "--large-mb", "2", "--files", "10", "--file-kb", "10", "--doc-kb", "64", "--random-s", "1");

            Assert.Equal(0, run.Code);
            Assert.Contains("status: ok", run.Output);
            // Load keeps rows from the last hour; Single fails if the run saved no row or more
            // than one.
            var row = ResultStore.Load(DateTime.Now.AddHours(-1)).Single();
            Assert.Equal("ok", row.Status);
            Assert.Equal("cli", row["trigger"]);
            // Each of these metrics must be positive, which means every step produced a value.
            foreach (var key in new[] { "meta_ms", "large_write_mbs", "large_read_mbs", "rand4k_iops", "small_write_fps", "small_list_ms", "small_read_fps", "doc_sim_ms", "excel_open_ms" })
                Assert.True(row.Value(key) > 0, key);
            // The work folder may remain, but it must be empty once the run has cleaned up.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(target, ShareTest.WorkDirName)));
        }

        [Fact]
        public void Cli_run_fails_on_a_missing_or_empty_target_and_waits_for_the_lock()
        {
            // A folder that does not exist fails the run with exit code 1; --no-save keeps the row
            // out of the store.
            var missing = Cli("run", "--target", Path.Combine(Dir, "nowhere"), "--no-save");
            Assert.Equal(1, missing.Code);
            Assert.Contains("status: failed", missing.Output);
            // Leaving out --target also fails with exit code 1.
            Assert.Equal(1, Cli("run", "--no-save").Code);

            // While the run lock is held here, a second run exits with 3 instead of measuring.
            using (ShareTest.TryLock()) Assert.Equal(3, Cli("run", "--target", Target()).Code);
            // None of the three runs wrote a row, even when loading from the earliest time.
            Assert.Empty(ResultStore.Load(DateTime.MinValue));
        }

        [Fact]
        public void Cli_history_shows_the_medians_of_one_profile()
        {
            // Profile A gets two runs (10 and 30) and B gets one (99). A's median is 20, and B's
            // value must not appear in A's line.
            foreach (var (profile, mbs) in new[] { ("A", 10.0), ("A", 30.0), ("B", 99.0) })
            {
                var r = new RunResult { Profile = profile };
                r["large_read_mbs"] = mbs;
                ResultStore.Append(r);
            }

            var h = Cli("history", "--profile", "A");

            Assert.Contains("2 runs in", h.Output);
            // The history line for large_read_mbs is labelled Download; N1 formats with the
            // current culture.
            var line = h.Output.Split('\n').Single(l => l.Contains("Download"));
            Assert.Contains(20.0.ToString("N1"), line);
            Assert.DoesNotContain(99.0.ToString("N1"), line);
        }

        [Fact]
        public void A_failed_step_makes_the_run_partial_and_a_cancel_makes_it_canceled()
        {
            var test = new ShareTest();
            // Throwing from the Progress handler when small_list reports Done makes that step
            // fail. The run carries on, so later steps such as small_read still produce values.
            test.Progress += p => { if (p.Step == "small_list" && p.State == StepState.Done) throw new IOException("listing broke"); };
            var r = test.Run(Small(Target()), "manual", "", CancellationToken.None);
            Assert.Equal("partial", r.Status);
            // The error is the step key, a colon and the exception message.
            Assert.Equal("small_list: listing broke", r.Error);
            Assert.True(r["small_read_fps"] > 0);

            var cts = new CancellationTokenSource();
            var canceled = new ShareTest();
            // Cancelling the token as soon as large_write reports progress ends the run as
            // canceled rather than failed.
            canceled.Progress += p => { if (p.Step == "large_write") cts.Cancel(); };
            Assert.Equal("canceled", canceled.Run(Small(Target("b")), "manual", "", cts.Token).Status);
        }

        [Fact]
        public void FileBench_writes_odd_sizes_exactly_refuses_tiny_random_files_and_leaves_no_meta_files()
        {
            var dir = Target();
            var big = Path.Combine(dir, "odd.bin");
            // 100001 is not a multiple of the 65536 block size, so the last block is short. Both
            // the written file and the bytes read back must match it exactly.
            FileBench.WriteLarge(big, 100001, 65536, 4, null, CancellationToken.None);
            Assert.Equal(100001, new FileInfo(big).Length);
            Assert.Equal(100001, FileBench.ReadLarge(big, 65536, 4, null, CancellationToken.None).Bytes);

            var tiny = Path.Combine(dir, "tiny.bin");
            File.WriteAllBytes(tiny, new byte[4096]);
            // A 4096-byte file is refused for random reads with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => FileBench.RandomReads(tiny, 1, null, CancellationToken.None));

            var meta = Target("meta");
            // Five metadata round trips give five samples and leave nothing behind in the folder.
            Assert.Equal(5, FileBench.MetaRoundTrips(meta, 5, CancellationToken.None).Count);
            Assert.Empty(Directory.GetFileSystemEntries(meta));
        }

        [Fact]
        public void NetProbe_splits_unc_paths()
        {
            // Surrounding spaces and the trailing backslash are dropped.
            Assert.Equal(@"\\fs\share\dir", NetProbe.ToUnc(@" \\fs\share\dir\ "));
            Assert.Null(NetProbe.ToUnc(@"Z:\docs"));        // no drive letter is mapped here
            Assert.Null(NetProbe.ToUnc("docs"));
            Assert.Equal("fs", NetProbe.ServerOf(@"\\fs\share\dir"));
            // The server part stops at the first '@', so a \\host@SSL@443 path yields host.
            Assert.Equal("host", NetProbe.ServerOf(@"\\host@SSL@443\dav"));
            Assert.Equal("share", NetProbe.ShareOf(@"\\fs\share\dir"));
            // A path that names only a server has no share.
            Assert.Null(NetProbe.ShareOf(@"\\fs"));
            Assert.Null(NetProbe.ServerOf(@"C:\fs"));
        }

        [Fact]
        public void Scheduler_registers_queries_and_removes_the_task()
        {
            // The name contains quotes so the test can check how they are escaped in the task
            // arguments.
            var p = new TestProfile { Name = "Office \"A\"", Schedule = ScheduleMode.EveryHours, EveryHours = 2 };
            p.Options.Target = Target();

            Scheduler.Register(p, "/opt/milanex/MilaNex.exe");
            var info = Scheduler.Query(p.Name);

            Assert.True(info.Exists);
            Assert.Equal("/opt/milanex/MilaNex.exe", info.Command);
            // Quotes inside the profile name are escaped with backslashes, and the whole name is
            // quoted.
            Assert.Equal("--scheduled --profile \"Office \\\"A\\\"\"", info.Arguments);
            // For the every-2-hours schedule the next run is expected within the coming hour, and
            // nothing has run yet.
            Assert.InRange(info.Next.Value, DateTime.Now, DateTime.Now.AddHours(1));
            Assert.Null(info.Last);
            Assert.Contains(p.Name, Scheduler.All());

            p.Schedule = ScheduleMode.Daily;
            // A daily time one minute in the past falls on the next day, so the next run is 23 to
            // 24 hours away.
            p.DailyAt = DateTime.Now.AddMinutes(-1).ToString("HH:mm");
            Scheduler.Register(p, "/opt/milanex/MilaNex.exe");
            Assert.InRange(Scheduler.Query(p.Name).Next.Value, DateTime.Now.AddHours(23), DateTime.Now.AddHours(24));

            // Registering a profile with no schedule removes its task.
            p.Schedule = ScheduleMode.None;
            Scheduler.Register(p, "/opt/milanex/MilaNex.exe");
            Assert.False(Scheduler.Query(p.Name).Exists);
        }
    }
}
