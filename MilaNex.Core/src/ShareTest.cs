/*
 * Measures how a target folder, usually a network share, behaves under typical file work, by
 * running a fixed series of steps inside a hidden work folder it creates there. Run drives the
 * whole sequence and writes every figure into one RunResult, which the _run field also exposes to
 * Report. Each measurement goes through Step, which reports progress, turns an ordinary failure
 * into a note so later steps still run, and lets a cancellation end the run. TryLock gives callers
 * a machine-wide lock so only one run holds it at a time. The work folder is removed in every
 * outcome, and old leftovers from this machine are cleared at the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace MilaNex.Core
{
    /// <summary>Orchestrates one measurement run. Produces a RunResult and, optionally, progress events.</summary>
    public class ShareTest
    {
        /// <summary>
        /// Invariant culture keeps log figures and the timestamp in folder names the same on every
        /// machine; only the live MB/s text in LiveBytes uses the user's culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The hidden work folder created inside the target during a run, removed when the run ends.</summary>
        public const string WorkDirName = ".milanex";

        /// <summary>The overall steps a run goes through, in the order they are reported on the progress event.</summary>
        public static readonly string[] Steps =
        {
            "prepare", "network", "meta", "large_write", "large_read", "random",
            "small_write", "small_list", "small_read", "small_delete", "document", "excel", "cleanup"
        };

        /// <summary>Fires while a run is going, so a small window can show what is happening now.</summary>
        public event Action<Progress> Progress;

        // The run being measured; its values go out with each finished step.
        RunResult _run;

        /// <summary>
        /// Event handlers run synchronously on the run's thread. A copy of the values is attached
        /// only on Done, so a listener keeps a snapshot that later writes to the run cannot change.
        /// Fraction stays -1 when the caller gives none.
        /// </summary>
        void Report(string step, StepState state, double fraction = -1, string live = null)
        {
            Progress?.Invoke(new Progress
            {
                Step = step, State = state, Fraction = fraction, Live = live,
                Values = state == StepState.Done && _run != null
                    ? new Dictionary<string, double?>(_run.Values) : null
            });
        }

        /// <summary>Tries to take the single run lock. The returned handle releases it when disposed.</summary>
        public static IDisposable TryLock()
        {
            // The Global\ prefix makes the semaphore visible across all sessions on the machine,
            // and the count of 1 allows one holder. WaitOne(0) does not wait: it fails at once
            // when another holder has it, and the caller then gets null.
            var sem = new Semaphore(1, 1, @"Global\MilaNex-run-lock");
            if (sem.WaitOne(0)) return new RunLock(sem);
            // Another process already holds it: the semaphore must not keep being released by mistake.
            sem.Dispose();
            return null;
        }

        sealed class RunLock : IDisposable
        {
            Semaphore _s;
            public RunLock(Semaphore s) { _s = s; }
            public void Dispose()
            {
                // Swapping the field to null means only the first Dispose releases, so a second or
                // concurrent Dispose cannot release the semaphore twice.
                var s = Interlocked.Exchange(ref _s, null);
                if (s == null) return;
                // A failed release is only logged, so Dispose never throws and the handle is still
                // closed.
                try { s.Release(); } catch (Exception ex) { Log.W("run", "release run lock: " + ex.Message); }
                s.Dispose();
            }
        }

        /// <summary>Measures the target. Nothing is thrown for an observed failure; it is recorded in the result.</summary>
        public RunResult Run(TestOptions o, string trigger, string profile, CancellationToken ct)
        {
            // _run is set before anything is reported, so each Done event from this point carries
            // this run's values.
            var r = _run = new RunResult { Trigger = trigger, Profile = profile ?? "", Options = o.Clone() };
            var clock = Stopwatch.StartNew();
            string work = null;
            Log.I("run", "run " + r.RunId + " (" + trigger + (string.IsNullOrEmpty(profile) ? "" : ", profile " + profile) + ") on " + o.Target);
            Log.I("run", "options: " + o.Describe());
            try
            {
                Report("prepare", StepState.Running);
                // Environment variables are expanded first, so a target written as %NAME%\folder
                // works. An empty result throws, which the outer catch records as a failed run.
                string target = Environment.ExpandEnvironmentVariables(o.Target ?? "").Trim();
                if (target.Length == 0) throw new ArgumentException("no target folder");
                // Example: "Z:" becomes "Z:\", so the check and all later paths point at the drive
                // root.
                if (target.Length == 2 && target[1] == ':') target += @"\"; // "X:" is the current folder of drive X, not its root
                if (!Directory.Exists(target)) throw new DirectoryNotFoundException(target);
                string unc = NetProbe.ToUnc(target);
                var server = NetProbe.ServerOf(unc);
                r.Context["target"] = o.Target;
                r.Context["unc"] = unc ?? "";
                r.Context["server"] = server ?? "";
                r.Context["computer"] = Environment.MachineName;
                r.Context["user"] = Environment.UserDomainName + @"\" + Environment.UserName;
                r.Context["app"] = Log.AppVersion;
                if (unc == null)
                {
                    r.Notes.Add("local disk, not a network share");
                    Log.W("run", target + " is not a network drive; measuring it anyway");
                }
                else Log.I("run", "share: " + unc);
                var free = NetProbe.FreeGb(target);
                r["free_gb"] = free;
                // A free figure of null skips the check. Example: a run needing exactly 2 GB
                // requires 2.2 GB free, so 2.1 GB free stops the run here before anything is
                // written.
                if (free != null && free * 1073741824.0 < o.BytesNeeded * 1.1)
                    throw new IOException(string.Format(Inv, "not enough free space: {0:0.0} GB free, the run needs {1:0.0} GB", free, o.BytesNeeded / 1073741824.0));
                string dir = Path.Combine(target, WorkDirName);
                var di = Directory.CreateDirectory(dir);
                // Hiding the folder is best effort; a refusal from the server does not stop the
                // run.
                try { di.Attributes |= FileAttributes.Hidden; } catch { }
                // Leftovers are cleaned before this run's folder exists, so the new folder can
                // never be taken for a stale one.
                CleanStale(dir);
                // The machine-name prefix is the pattern CleanStale matches; the time and four
                // RunId characters keep two runs from the same machine apart.
                work = Path.Combine(dir, Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Inv) + "-" + r.RunId.Substring(0, 4));
                Directory.CreateDirectory(work);
                Log.D("run", "work folder " + work);
                Report("prepare", StepState.Done);

                // ---------- network ----------
                IPAddress ip = null;
                // The network step needs a server name, which exists only for a UNC path; for a
                // local disk ip stays null.
                if (server != null)
                {
                    Step(r, "network", () =>
                    {
                        ip = NetProbe.Resolve(server, r);
                        r.Context["server_ip"] = ip.ToString();
                        if (o.PingCount > 0)
                            NetProbe.Ping(ip, o.PingCount, r, f => Report("network", StepState.Running, f * 0.8), ct);
                        NetProbe.Adapter(NetProbe.TcpConnect(ip, 5, r, ct), r);
                    });
                }
                else Report("network", StepState.Skipped);

                if (o.MetaSamples > 0)
                    Step(r, "meta", () =>
                    {
                        // Create, close, delete, over and over: catches a slow file server that uploads fine but
                        // hates the frequent small pokes Word and Excel put on it while saving and locking.
                        var mm = FileBench.MetaRoundTrips(work, o.MetaSamples, ct);
                        // Sorting is needed for the 95% index. Example: with 20 samples, ceil(19)
                        // - 1 = 18 picks the 19th smallest value; Math.Min keeps the index inside
                        // the list.
                        mm.Sort();
                        r["meta_ms"] = Median(mm);
                        r["meta_p95_ms"] = mm[Math.Min(mm.Count - 1, (int)Math.Ceiling(mm.Count * 0.95) - 1)];
                        Log.I("meta", string.Format(Inv, "create+close round trip: median {0:0.00} ms, 95% {1:0.00} ms, min {2:0.00} ({3} samples)",
                            r["meta_ms"], r["meta_p95_ms"], mm[0], mm.Count));
                    });
                else Report("meta", StepState.Skipped);

                // ---------- large file ----------
                string big = Path.Combine(work, "large.bin");
                bool haveBig = false;
                if (o.LargeMB > 0)
                {
                    long size = o.LargeMB * 1048576L;
                    Step(r, "large_write", () =>
                    {
                        var t = FileBench.WriteLarge(big, size, o.ChunkKB * 1024, o.QueueDepth,
                            LiveBytes("large_write", size), ct);
                        // Set only after the write returns, so a failed write skips the read and
                        // random steps that need the file.
                        haveBig = true;
                        r["large_write_mbs"] = t.MBps;
                        // 8.388608 is 1048576 × 8 / 1,000,000, turning MB/s in 2^20 bytes into
                        // decimal Mbit/s: 100 MB/s gives about 839 Mbit/s.
                        r["large_write_mbit"] = t.MBps * 8.388608;
                        r["large_write_cv"] = t.Cv;
                        Log.I("large", string.Format(Inv, "upload {0} MB in {1:0.00} s = {2:0.0} MB/s ({3:0} Mbit/s), variation {4:0}%", o.LargeMB, t.Seconds, t.MBps, t.MBps * 8.388608, t.Cv));
                    });
                    if (haveBig)
                    {
                        Step(r, "large_read", () =>
                        {
                            var t = FileBench.ReadLarge(big, o.ChunkKB * 1024, o.QueueDepth,
                                LiveBytes("large_read", size), ct);
                            r["large_read_mbs"] = t.MBps;
                            r["large_read_mbit"] = t.MBps * 8.388608;
                            r["large_read_cv"] = t.Cv;
                            Log.I("large", string.Format(Inv, "download {0} MB in {1:0.00} s = {2:0.0} MB/s ({3:0} Mbit/s), variation {4:0}%", o.LargeMB, t.Seconds, t.MBps, t.MBps * 8.388608, t.Cv));
                        });
                        if (o.RandomSeconds > 0)
                            Step(r, "random", () =>
                            {
                                var v = FileBench.RandomReads(big, o.RandomSeconds, f => Report("random", StepState.Running, f), ct);
                                r["rand4k_iops"] = v.Item1;
                                r["rand4k_ms"] = v.Item2;
                                Log.I("random", string.Format(Inv, "random 4 KB reads: {0:0} IOPS, {1:0.00} ms each", v.Item1, v.Item2));
                            });
                        else Report("random", StepState.Skipped);
                    }
                    else
                    {
                        Report("large_read", StepState.Skipped);
                        Report("random", StepState.Skipped);
                    }
                    // The large file is deleted here, whatever the outcome, before the small-file
                    // steps add their own files.
                    TryDelete(big);
                }
                else foreach (var s in new[] { "large_write", "large_read", "random" }) Report(s, StepState.Skipped);

                // ---------- small files ----------
                if (o.SmallCount > 0 && o.SmallKB > 0)
                {
                    string smallDir = Path.Combine(work, "small");
                    Directory.CreateDirectory(smallDir);
                    long fileSize = o.SmallKB * 1024L;
                    int buf = (int)TestOptions.Round4K(fileSize);
                    // Index 7 gives f00007.dat; D5 keeps names the same length and in order up to
                    // 99999 files.
                    Func<int, string> pathOf = i => Path.Combine(smallDir, "f" + i.ToString("D5", Inv) + ".dat");
                    int written = 0;
                    Step(r, "small_write", () =>
                    {
                        var elapsed = FileBench.Parallel(o.SmallCount, o.Threads, buf, true,
                            (i, b) => FileBench.WriteSmall(pathOf(i), b, fileSize),
                            d => { written = d; Report("small_write", StepState.Running, (double)d / o.SmallCount, d + "/" + o.SmallCount); }, ct);
                        // written is also updated by the progress callback, but it reaches the
                        // full count here only after the parallel write returns. The list, read
                        // and delete steps then run only when every file exists.
                        written = o.SmallCount;
                        r["small_write_fps"] = o.SmallCount / elapsed;
                        // Example: 1000 files of 64 KB in 2 s give 62.5 MB / 2 = 31.25 MB/s and
                        // 500 files/s.
                        r["small_write_mbs"] = o.SmallCount * (double)fileSize / 1048576.0 / elapsed;
                        Log.I("small", string.Format(Inv, "wrote {0} x {1} KB in {2:0.00} s = {3:0} files/s, {4:0.0} MB/s ({5} thread(s))",
                            o.SmallCount, o.SmallKB, elapsed, r["small_write_fps"], r["small_write_mbs"], o.Threads));
                    });
                    if (written == o.SmallCount)
                    {
                        Step(r, "small_list", () =>
                        {
                            var l = FileBench.List(smallDir);
                            r["small_list_ms"] = l.Item2;
                            Log.I("small", string.Format(Inv, "listed {0} entries in {1:0} ms", l.Item1, l.Item2));
                        });
                        int readBuf = buf + 4096; // small files are read with a buffer a bit bigger than the file,
                                                  // so the read is not the file size exactly
                        Step(r, "small_read", () =>
                        {
                            var elapsed = FileBench.Parallel(o.SmallCount, o.Threads, readBuf, false,
                                (i, b) => FileBench.ReadSmall(pathOf(i), b, readBuf),
                                d => Report("small_read", StepState.Running, (double)d / o.SmallCount, d + "/" + o.SmallCount), ct);
                            r["small_read_fps"] = o.SmallCount / elapsed;
                            r["small_read_mbs"] = o.SmallCount * (double)fileSize / 1048576.0 / elapsed;
                            Log.I("small", string.Format(Inv, "read {0} files in {1:0.00} s = {2:0} files/s, {3:0.0} MB/s", o.SmallCount, elapsed, r["small_read_fps"], r["small_read_mbs"]));
                        });
                        Step(r, "small_delete", () =>
                        {
                            var elapsed = FileBench.Parallel(o.SmallCount, o.Threads, 4096, false,
                                (i, b) => File.Delete(pathOf(i)),
                                d => Report("small_delete", StepState.Running, (double)d / o.SmallCount, d + "/" + o.SmallCount), ct);
                            r["small_delete_fps"] = o.SmallCount / elapsed;
                            Log.I("small", string.Format(Inv, "deleted {0} files in {1:0.00} s = {2:0} files/s", o.SmallCount, elapsed, r["small_delete_fps"]));
                        });
                    }
                    else foreach (var s in new[] { "small_list", "small_read", "small_delete" }) Report(s, StepState.Skipped);
                }
                else foreach (var s in new[] { "small_write", "small_list", "small_read", "small_delete" }) Report(s, StepState.Skipped);

                // ---------- document ----------
                if (o.DocKB > 0)
                {
                    byte[] xlsx = null;
                    Step(r, "document", () =>
                    {
                        xlsx = Workbook.Build(o.DocKB);
                        var sims = new List<double>();
                        // Three simulated opens; the median of three is the middle one, so a
                        // single slow or fast open does not set the result. Cancellation is
                        // checked after each open.
                        for (int i = 0; i < 3; i++)
                        {
                            string p = Path.Combine(work, "Ataskaita-sim" + i + ".xlsx");
                            FileBench.WriteBytesUnbuffered(p, xlsx);
                            sims.Add(FileBench.SimulateOfficeOpen(p));
                            ct.ThrowIfCancellationRequested();
                        }
                        r["doc_sim_ms"] = Median(sims);
                        // Integer division rounds the size down to whole KB.
                        r.Context["doc_kb"] = (xlsx.Length / 1024).ToString(Inv);
                        Log.I("doc", string.Format(Inv, "simulated Office open of {0} KB workbook: median {1:0} ms ({2})", xlsx.Length / 1024, r["doc_sim_ms"], string.Join(", ", sims.Select(t => t.ToString("0", Inv)))));
                    });
                    // xlsx stays null when the document step failed before building it, and Excel
                    // is then skipped.
                    if (o.Excel && xlsx != null)
                    {
                        if (!ExcelProbe.Installed) { Report("excel", StepState.Skipped); Log.I("excel", "Microsoft Excel is not installed; real open time skipped"); }
                        else Step(r, "excel", () =>
                        {
                            string p = Path.Combine(work, "Ataskaita-excel.xlsx");
                            FileBench.WriteBytesUnbuffered(p, xlsx);
                            var x = ExcelProbe.Measure(p, 90, ct);
                            // Turning the probe's error into an exception makes Step record the
                            // Excel step as failed instead of storing empty times.
                            if (x.Error != null) throw new IOException("Excel: " + x.Error);
                            r["excel_open_ms"] = x.OpenMs; r["excel_start_ms"] = x.StartMs;
                            Log.I("excel", string.Format(Inv, "Excel opened the workbook in {0:0} ms (Excel start-up {1:0} ms, not included)", x.OpenMs, x.StartMs));
                        });
                    }
                    else Report("excel", StepState.Skipped);
                }
                else { Report("document", StepState.Skipped); Report("excel", StepState.Skipped); }

                // ---------- SMB facts ----------
                if (server != null) NetProbe.SmbInfo(server, NetProbe.ShareOf(unc), ip, r);
            }
            catch (OperationCanceledException)
            {
                // A canceled run leaves Error untouched; the status alone says what happened.
                r.Status = "canceled"; Log.W("run", "canceled");
            }
            catch (Exception ex)
            {
                r.Status = "failed"; r.Error = ex.Message;
                Log.E("run", "run failed: " + ex.Message);
                Log.D("run", ex.ToString());
            }
            finally
            {
                // The work folder is removed even when the run fails or is canceled. It is only kept when
                // the file server itself stops the removal, and that is logged.
                Report("cleanup", StepState.Running);
                // work is still null when the run failed before the work folder was made, and
                // nothing is removed.
                if (work != null) Remove(work);
                Report("cleanup", StepState.Done);
            }
            // Any note from Step turns an otherwise ok run into partial. Substring(8) strips
            // "failed: ", so a note "failed: excel: timeout" adds "excel: timeout" to the error
            // text.
            if (r.Status == "ok" && r.Notes.Any(n => n.StartsWith("failed:"))) r.Status = "partial";
            if (r.Status == "partial" && r.Error.Length == 0)
                r.Error = string.Join("; ", r.Notes.Where(n => n.StartsWith("failed:")).Select(n => n.Substring(8)));
            // The duration includes the cleanup.
            r.DurationSec = clock.Elapsed.TotalSeconds;
            Log.I("run", string.Format(Inv, "run {0} {1} in {2:0.0} s", r.RunId, r.Status, r.DurationSec));
            return r;
        }

        // Works out bytes per second while a big transfer goes, about four times a second.
        Action<long> LiveBytes(string step, long total)
        {
            // Each call makes its own stopwatch and counters, so one transfer's speed never mixes
            // with another's.
            var sw = Stopwatch.StartNew();
            long lastBytes = 0;
            double lastT = 0, mbps = 0;
            return delegate (long done)
            {
                double now = sw.Elapsed.TotalSeconds;
                // Updates closer than 0.25 s are dropped, except the final one where done equals
                // total, so the bar always reaches its end.
                if (now - lastT < 0.25 && done < total) return; // four times a second is enough
                // Math.Max keeps the division finite when two calls come almost at the same
                // moment.
                double inst = (done - lastBytes) / 1048576.0 / Math.Max(0.001, now - lastT);
                // Example: a smoothed 100 MB/s followed by a 50 MB/s interval shows 60 + 20 = 80
                // MB/s.
                mbps = mbps == 0 ? inst : mbps * 0.6 + inst * 0.4; // smoothed, so it does not jump around
                lastBytes = done;
                lastT = now;
                Report(step, StepState.Running, (double)done / total, mbps.ToString("0.0", CultureInfo.CurrentCulture) + " MB/s");
            };
        }

        /// <summary>
        /// Runs one step between Running and Done or Failed events. An ordinary failure is logged
        /// and kept as a "failed: name: message" note that Run later reads to set the partial
        /// status; the exception is swallowed so the next step still runs. A cancellation, plain or
        /// inside an IOException, is rethrown and ends the run.
        /// </summary>
        void Step(RunResult r, string name, Action body)
        {
            Report(name, StepState.Running);
            try { body(); Report(name, StepState.Done); }
            catch (OperationCanceledException) { Report(name, StepState.Failed); throw; }
            catch (Exception ex)
            {
                // A cancellation can arrive wrapped in an IOException; it still cancels the whole run.
                if (ex is IOException && ex.InnerException is OperationCanceledException) { Report(name, StepState.Failed); throw ex.InnerException; }
                Report(name, StepState.Failed);
                r.Notes.Add("failed: " + name + ": " + ex.Message);
                Log.E(name, ex.Message);
                Log.D(name, ex.ToString());
            }
        }

        static double Median(List<double> v)
        {
            // An empty list gives NaN. The values are sorted into a new list, so the caller's
            // order stays. Example: 3, 1, 2, 5 sorts to 1, 2, 3, 5, and the median is (2 + 3) / 2
            // = 2.5.
            if (v.Count == 0) return double.NaN;
            var s = v.OrderBy(x => x).ToList();
            return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2.0;
        }

        static void TryDelete(string p)
        {
            // A file that could not be deleted is only logged; the work folder removal at the end
            // takes it with the rest.
            try { if (File.Exists(p)) File.Delete(p); }
            catch (Exception ex) { Log.D("run", "delete " + p + ": " + ex.Message); }
        }

        // Removes the work folder. Retried a few times, because the file server can keep a handle open for a moment.
        static void Remove(string dir)
        {
            // Up to three attempts with half a second after each failure. A folder that is already
            // gone counts as removed.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    Log.D("run", "removed work folder");
                    return;
                }
                catch (Exception ex)
                {
                    Log.D("run", "remove work folder: " + ex.Message);
                    Thread.Sleep(500);
                }
            }
            // The next-run removal is CleanStale, which takes only this machine's folders older
            // than six hours.
            Log.W("run", "could not remove " + dir + "; it is removed on the next run");
        }

        // Work folders left by a run that died hard can be a few gigabytes. Leftover ones from this machine are
        // removed at the start of the next run, but only 6 hours old ones, so it never touches a parallel run.
        static void CleanStale(string root)
        {
            try
            {
                // Only names starting with this machine's name match, so folders made by other
                // machines on the same share are never touched. The age uses local creation time.
                foreach (var d in new DirectoryInfo(root).GetDirectories(Environment.MachineName + "-*"))
                    if (d.CreationTime < DateTime.Now.AddHours(-6))
                    {
                        Log.I("run", "removing an old work folder " + d.Name);
                        Remove(d.FullName);
                    }
            }
            catch (Exception ex) { Log.D("run", "stale check: " + ex.Message); }
        }
    }
}
