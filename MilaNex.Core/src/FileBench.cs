/*
 * Times file-system operations through direct Win32 calls. WriteLarge and ReadLarge build a pool
 * of equal-sized slots and pass it to Run, which keeps every slot issued as an overlapped request,
 * waits for them oldest first, and records the total time and a throughput sample about every
 * quarter second into a Transfer. RandomReads, WriteSmall, ReadSmall, MetaRoundTrips and
 * SimulateOfficeOpen time synchronous operations on one handle. Parallel spreads an indexed
 * workload over threads that each own one aligned buffer. Unbuffered transfers are rounded up to
 * whole 4096-byte sectors and the file is then truncated back to the requested length.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace MilaNex.Core
{
    /// <summary>
    /// Low-level file I/O for benchmarking. File size and buffer size can be controlled
    /// independently, so both "large file" and "small file" tests use the same real path.
    /// </summary>
    public static class FileBench
    {
        /// <summary>
        /// Result of one timed transfer: the byte count, the wall-clock seconds, and the per-slice
        /// MB/s samples that Run appends.
        /// </summary>
        public class Transfer
        {
            public long Bytes;
            public double Seconds;
            public List<double> Slices = new List<double>();
            /// <summary>
            /// Mean throughput in MiB per second. For example, 104857600 bytes over 2 s gives 100 /
            /// 2 = 50. Zero seconds yields 0 instead of dividing by zero.
            /// </summary>
            public double MBps { get { return Seconds > 0 ? (Bytes / 1048576.0) / Seconds : 0; } }

            /// <summary>Coefficient of variation (%) of per-slice throughput. Last partial slice excluded.</summary>
            public double Cv
            {
                get
                {
                    // With three or more slices the last one is dropped, because it may cover only
                    // a partial interval; with two or fewer all are kept. For example, {40, 60,
                    // 10} becomes {40, 60}, while {40, 10} stays whole.
                    List<double> s = Slices.Count > 2 ? Slices.Take(Slices.Count - 1).ToList() : Slices;
                    if (s.Count < 2) return 0;
                    double avg = s.Average();
                    if (avg <= 0) return 0;
                    // This is the sample standard deviation, with an n-1 divisor, expressed as a
                    // percentage of the mean. For {40, 60} the mean is 50 and sd = sqrt((100 +
                    // 100) / 1) ≈ 14.14, so Cv ≈ 28.3.
                    double sd = Math.Sqrt(s.Sum(x => (x - avg) * (x - avg)) / (s.Count - 1));
                    return sd / avg * 100;
                }
            }
        }

        /// <summary>
        /// Alignment unit for the unbuffered transfers: chunk sizes are rounded down to it and
        /// transfer lengths are rounded up to it.
        /// </summary>
        public const int Sector = 4096;
        /// <summary>
        /// Parallel's worker threads also use this through FillRandom, so every access goes through
        /// the lock in FillRandom.
        /// </summary>
        static readonly Random Rng = new Random();

        /// <summary>
        /// Generates the bytes in a managed array and copies them into the unmanaged buffer, so
        /// size must not exceed what the buffer holds.
        /// </summary>
        static void FillRandom(IntPtr buffer, int size)
        {
            var b = new byte[size];
            lock (Rng) Rng.NextBytes(b);
            Marshal.Copy(b, 0, buffer, size);
        }

        /// <summary>
        /// Writes 'size' bytes through unbuffered overlapped I/O with 'depth' requests in flight.
        /// </summary>
        public static Transfer WriteLarge(string path, long size, int chunk, int depth, Action<long> progress, CancellationToken ct)
        {
            // Rounds the chunk down to a multiple of Sector, with a floor of one sector. For
            // example, 1000000 becomes 999424 (244 sectors) and 100 becomes 4096.
            chunk = Math.Max(Sector, (chunk / Sector) * Sector);
            var slots = new List<OverlappedSlot>();
            try
            {
                // At least one slot is created even when depth is zero or negative. Each slot owns
                // its own chunk-sized buffer, so depth is the number of requests that can be in
                // flight at once.
                for (int i = 0; i < Math.Max(1, depth); i++)
                {
                    var s = new OverlappedSlot(chunk);
                    // Filled once here; the same random bytes are written again each time the slot
                    // is reissued.
                    FillRandom(s.Buffer, chunk);      // incompressible so link compression cannot inflate the number
                    slots.Add(s);
                }
                // Share mode 0 keeps other handles off the file while it is open, and
                // CREATE_ALWAYS replaces any existing file.
                using (SafeFileHandle h = Native.CreateFile(path, Native.GENERIC_WRITE, 0, IntPtr.Zero, Native.CREATE_ALWAYS,
                    Native.FILE_FLAG_NO_BUFFERING | Native.FILE_FLAG_OVERLAPPED | Native.FILE_FLAG_SEQUENTIAL_SCAN, IntPtr.Zero))
                {
                    if (h.IsInvalid) throw Native.Error("create", path);
                    // Run moves whole sectors, so the target is rounded up. A size of 10000
                    // becomes 12288, and the extra 2288 bytes are cut off after the run.
                    long total = RoundToSector(size);
                    var r = Run(h, slots, total, true, progress, ct);
                    bool rounded = total != size;
                    // Truncates through the same handle, before it closes, so the file ends at the
                    // requested length.
                    if (rounded) Truncate(h, size, path);
                    // Replaces the count Run moved with the requested size, so MBps is based on
                    // the caller's size, while Seconds still includes the padding.
                    r.Bytes = size;
                    return r;
                }
            }
            finally { foreach (OverlappedSlot s in slots) s.Dispose(); }
        }

        /// <summary>
        /// Reads the whole existing file through the same pipeline as WriteLarge, with the same
        /// chunk rounding and slot count.
        /// </summary>
        public static Transfer ReadLarge(string path, int chunk, int depth, Action<long> progress, CancellationToken ct)
        {
            chunk = Math.Max(Sector, (chunk / Sector) * Sector);
            // The length is taken before the handle is opened, and it sets how many bytes are
            // requested.
            long size = new FileInfo(path).Length;
            var slots = new List<OverlappedSlot>();
            try
            {
                // Read buffers are not filled, because their contents are only overwritten.
                for (int i = 0; i < Math.Max(1, depth); i++) slots.Add(new OverlappedSlot(chunk));
                using (SafeFileHandle h = Native.CreateFile(path, Native.GENERIC_READ, Native.FILE_SHARE_READ, IntPtr.Zero, Native.OPEN_EXISTING,
                    Native.FILE_FLAG_NO_BUFFERING | Native.FILE_FLAG_OVERLAPPED | Native.FILE_FLAG_SEQUENTIAL_SCAN, IntPtr.Zero))
                {
                    // FILE_SHARE_READ lets other readers open the file during the test, but it
                    // does not let anyone write to it.
                    if (h.IsInvalid) throw Native.Error("open", path);
                    // Rounded up like the write side, so the two speeds cover the same bytes.
                    var r = Run(h, slots, RoundToSector(size), false, progress, ct);
                    // Caps the reported count at the file length, so the sector rounding can never
                    // report more bytes than the file holds.
                    r.Bytes = Math.Min(r.Bytes, size);
                    return r;
                }
            }
            finally { foreach (OverlappedSlot s in slots) s.Dispose(); }
        }

        /// <summary>
        /// Rounds up to a multiple of Sector: 0 stays 0, 1 becomes 4096, 4096 stays 4096, and 4097
        /// becomes 8192.
        /// </summary>
        static long RoundToSector(long n) { return (n + Sector - 1) / Sector * Sector; }

        /// <summary>
        /// Shared queue-depth pipeline for both directions. Every slot is kept in flight; the moment
        /// one completes, it is issued again for the next chunk.
        /// </summary>
        static Transfer Run(SafeFileHandle h, List<OverlappedSlot> slots, long total, bool write, Action<long> progress, CancellationToken ct)
        {
            var r = new Transfer();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // next is the file offset for the next request, done is the number of bytes completed
            // so far, and sliceBytes and sliceStart accumulate the current throughput slice.
            long next = 0, done = 0, sliceBytes = 0;
            double sliceStart = 0;
            // Holds slots in the order they were issued. Completions are awaited in that same
            // order, so the loop always blocks on the oldest outstanding request.
            var queue = new Queue<OverlappedSlot>();

            void Issue(OverlappedSlot s)
            {
                // The final request shrinks to whatever remains. For example, a total of 12288
                // with 8192 already issued gives want 4096. Since total is sector-rounded, want
                // stays sector-sized.
                int want = (int)Math.Min(s.BufferSize, total - next);
                // The slot is given its file offset, and next advances so the following Issue call
                // targets the next chunk.
                s.Arm(next);
                next += want;
                int ok;
                bool accepted = write
                    ? Native.WriteFile(h, s.Buffer, want, out ok, s.Ptr)
                    : Native.ReadFile(h, s.Buffer, want, out ok, s.Ptr);
                // A false return with ERROR_IO_PENDING means the request was accepted
                // asynchronously, so only other errors count as failures.
                if (!accepted)
                {
                    int e = Marshal.GetLastWin32Error();
                    // A read that begins at or past the end of the file is not queued, and the
                    // slot drops out of the pipeline.
                    if (e == Native.ERROR_HANDLE_EOF) { s.Pending = false; return; }   // read past end
                    if (e != Native.ERROR_IO_PENDING) throw new Win32Exception(e);
                }
                // Requests that finished at once and requests still pending are both queued,
                // because either way the result is collected with GetOverlappedResult.
                s.Pending = true;
                queue.Enqueue(s);
            }

            try
            {
                // Primes the pipeline with at most one request per slot, and stops early when the
                // total is smaller than the slots can cover.
                foreach (OverlappedSlot s in slots) { if (next >= total) break; Issue(s); }
                while (queue.Count > 0)
                {
                    OverlappedSlot s = queue.Dequeue();
                    int moved;
                    // The final true makes this call wait until the dequeued request has finished.
                    if (!Native.GetOverlappedResult(h, s.Ptr, out moved, true))
                    {
                        int e = Marshal.GetLastWin32Error();
                        // End of file counts as zero bytes moved, which also keeps this slot from
                        // being reissued below.
                        if (e == Native.ERROR_HANDLE_EOF) { moved = 0; }
                        else throw new Win32Exception(e);
                    }
                    s.Pending = false;
                    done += moved; sliceBytes += moved;
                    double now = clock.Elapsed.TotalSeconds;
                    // Closes a slice once at least 0.25 s has passed, dividing that slice's bytes
                    // by its real duration. For example, 30 MiB over 0.3 s gives 100 MB/s.
                    if (now - sliceStart >= 0.25)
                    {
                        r.Slices.Add(sliceBytes / 1048576.0 / (now - sliceStart));
                        sliceStart = now; sliceBytes = 0;
                    }
                    if (progress != null) progress(done);
                    // On cancellation the loop stops without reissuing; requests still queued are
                    // waited out in finally before the exception is thrown.
                    if (ct.IsCancellationRequested) break;
                    // A finished slot is reused at once for the next offset. A zero-byte
                    // completion or an exhausted range retires it, and the loop ends when the
                    // queue is empty.
                    if (moved > 0 && next < total) Issue(s);     // keep the pipe full
                }
            }
            finally
            {
                // Drain anything still in flight so no request outlives its buffer.
                foreach (OverlappedSlot s in queue)
                    if (s.Pending) { int moved; Native.GetOverlappedResult(h, s.Ptr, out moved, true); }
            }

            // Thrown only after the drain, so the caller's finally disposes the slots after the
            // queued requests have been waited on.
            ct.ThrowIfCancellationRequested();
            clock.Stop();
            // A trailing partial slice is kept only if it has bytes and lasted over 0.05 s, so a
            // tiny remainder cannot produce an extreme speed sample.
            if (sliceBytes > 0 && clock.Elapsed.TotalSeconds - sliceStart > 0.05)
                r.Slices.Add(sliceBytes / 1048576.0 / (clock.Elapsed.TotalSeconds - sliceStart));
            r.Bytes = done;
            r.Seconds = clock.Elapsed.TotalSeconds;
            return r;
        }

        /// <summary>
        /// Moves the file pointer to size and sets the end of file there, which removes the sector
        /// padding. If either call fails, it throws.
        /// </summary>
        static void Truncate(SafeFileHandle h, long size, string path)
        {
            long ignored;
            if (!Native.SetFilePointerEx(h, size, out ignored, Native.FILE_BEGIN) || !Native.SetEndOfFile(h))
                throw Native.Error("truncate", path);
        }

        /// <summary>
        /// Queue-depth-1 random 4K reads for a fixed time: the access pattern of accounting and
        /// database programs. Returns IOPS and mean latency in ms.
        /// </summary>
        public static Tuple<double, double> RandomReads(string path, int seconds, Action<double> progress, CancellationToken ct)
        {
            // Counts whole sectors only, so a trailing partial sector is never read. A file with
            // fewer than two of them is rejected.
            long blocks = new FileInfo(path).Length / Sector;
            if (blocks < 2) throw new InvalidOperationException("file too small for random reads");
            // One aligned sector-sized buffer is reused for every read and freed in finally.
            IntPtr buf = Native.AllocAligned(Sector);
            try
            {
                using (SafeFileHandle h = Native.CreateFile(path, Native.GENERIC_READ, Native.FILE_SHARE_READ, IntPtr.Zero, Native.OPEN_EXISTING,
                    Native.FILE_FLAG_NO_BUFFERING | Native.FILE_FLAG_RANDOM_ACCESS, IntPtr.Zero))
                {
                    if (h.IsInvalid) throw Native.Error("open", path);
                    var rnd = new Random();
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    int n = 0;
                    // Queue depth 1: each seek and synchronous read completes before the next one
                    // starts, so the number of reads in the time budget gives the IOPS.
                    while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
                    {
                        // NextDouble is below 1, so the block index stays within 0..blocks-1 and
                        // the offset is sector aligned. For example, 0.5 with 25600 blocks gives
                        // block 12800, at offset 52428800.
                        long block = (long)(rnd.NextDouble() * blocks) * Sector;
                        long ignored;
                        if (!Native.SetFilePointerEx(h, block, out ignored, Native.FILE_BEGIN)) throw Native.Error("seek", path);
                        int got;
                        // Anything other than a full sector is treated as a failure.
                        if (!Native.ReadFile(h, buf, Sector, out got, IntPtr.Zero) || got != Sector) throw Native.Error("read", path);
                        n++;
                        // Reports after every 64 reads, as the fraction of the time budget used so
                        // far.
                        if ((n & 63) == 0 && progress != null) progress(sw.Elapsed.TotalSeconds / seconds);
                    }
                    ct.ThrowIfCancellationRequested();
                    double elapsed = sw.Elapsed.TotalSeconds;
                    // Returns IOPS and mean ms per read. For example, 5000 reads in 5 s give 1000
                    // IOPS and 5000 / 5000 = 1.0 ms. Max(1, n) avoids dividing by zero when no
                    // read completed.
                    return Tuple.Create(n / elapsed, elapsed * 1000.0 / Math.Max(1, n));
                }
            }
            finally { Native.FreeAligned(buf); }
        }

        /// <summary>
        /// Creates a file of exact size from aligned data through unbuffered writes. The buffer must
        /// hold the size rounded up to a whole sector.
        /// </summary>
        public static void WriteSmall(string path, IntPtr data, long size)
        {
            // The rounded length is written so that every request is a whole number of sectors;
            // the file is then truncated to size.
            long rounded = RoundToSector(size);
            using (SafeFileHandle h = Native.CreateFile(path, Native.GENERIC_WRITE, 0, IntPtr.Zero, Native.CREATE_ALWAYS,
                Native.FILE_FLAG_NO_BUFFERING, IntPtr.Zero))
            {
                if (h.IsInvalid) throw Native.Error("create", path);
                long remaining = rounded;
                while (remaining > 0)
                {
                    // Writes up to 1 MiB per synchronous call. A rounded 2.5 MiB goes out as 1
                    // MiB, 1 MiB and then 0.5 MiB.
                    int step = (int)Math.Min(remaining, 1024 * 1024);
                    // The source pointer advances by the number of bytes already written.
                    IntPtr p = new IntPtr(data.ToInt64() + (rounded - remaining));
                    int w;
                    // A short write is treated as a failure.
                    if (!Native.WriteFile(h, p, step, out w, IntPtr.Zero) || w != step) throw Native.Error("write", path);
                    remaining -= step;
                }
                // Only needed when size was not already a multiple of Sector.
                if (rounded != size) Truncate(h, size, path);
            }
        }

        /// <summary>
        /// Sequential unbuffered read, returns bytes read. An aligned buffer is the caller's job.
        /// </summary>
        public static long ReadSmall(string path, IntPtr buffer, int bufferSize)
        {
            using (SafeFileHandle h = Native.CreateFile(path, Native.GENERIC_READ, Native.FILE_SHARE_READ, IntPtr.Zero, Native.OPEN_EXISTING,
                Native.FILE_FLAG_NO_BUFFERING, IntPtr.Zero))
            {
                if (h.IsInvalid) throw Native.Error("open", path);
                long total = 0;
                int got;
                do
                {
                    // Every read goes into the same buffer; the data is discarded and only the
                    // count is kept.
                    if (!Native.ReadFile(h, buffer, bufferSize, out got, IntPtr.Zero))
                    {
                        // An end-of-file error ends the loop normally, keeping the bytes counted
                        // so far.
                        if (Marshal.GetLastWin32Error() == Native.ERROR_HANDLE_EOF) break;
                        throw Native.Error("read", path);
                    }
                    if (got == 0) break;
                    total += got;
                } while (got >= bufferSize);
                return total;
            }
        }

        /// <summary>Runs 'work' over an index range using 'threads' parallel streams and returns elapsed seconds.</summary>
        public static double Parallel(int count, int threads, int bufferSize, bool random, Action<int, IntPtr> work, Action<int> progress, CancellationToken ct)
        {
            // nextIndex starts at -1, so the first Interlocked.Increment hands out 0, and no index
            // is handed to two workers.
            int nextIndex = -1, done = 0;
            // Holds the first exception from any worker; the other workers see it and stop taking
            // new indexes.
            Exception failure = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var workers = new List<Thread>();
            for (int t = 0; t < Math.Max(1, threads); t++)
            {
                var th = new Thread(() =>
                {
                    // Each thread owns one aligned buffer for its whole life and passes it to work
                    // for every index it takes.
                    IntPtr buf = Native.AllocAligned(bufferSize);
                    try
                    {
                        // Random content is generated once per thread and reused for every index
                        // that thread takes.
                        if (random) FillRandom(buf, bufferSize);
                        for (;;)
                        {
                            if (failure != null || ct.IsCancellationRequested) return;
                            int i = Interlocked.Increment(ref nextIndex);
                            if (i >= count) return;
                            work(i, buf);
                            int d = Interlocked.Increment(ref done);
                            // Reports after every 16th completion and on the last one. Because d
                            // comes from a shared counter, reports from different threads may
                            // arrive out of order.
                            if ((d & 15) == 0 || d == count) { if (progress != null) progress(d); }
                        }
                    }
                    catch (Exception ex) { Interlocked.CompareExchange(ref failure, ex, null); }
                    finally { Native.FreeAligned(buf); }
                }) { IsBackground = true, Name = "bench" + t };
                workers.Add(th); th.Start();
            }
            // Waits for every thread before the clock stops, so the elapsed time covers the
            // slowest stream.
            foreach (Thread th in workers) th.Join();
            sw.Stop();
            // A worker failure takes precedence over cancellation and is rethrown as an
            // IOException that wraps the original.
            if (failure != null) throw new IOException(failure.Message, failure);
            ct.ThrowIfCancellationRequested();
            return sw.Elapsed.TotalSeconds;
        }

        public static Tuple<int, double> List(string dir)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Count performs the enumeration, so the timed span covers the whole directory read.
            int n = new DirectoryInfo(dir).EnumerateFileSystemInfos().Count();
            return Tuple.Create(n, sw.Elapsed.TotalMilliseconds);
        }

        /// <summary>Create + close an empty file: the per-operation cost that dominates document open.</summary>
        public static List<double> MetaRoundTrips(string dir, int samples, CancellationToken ct)
        {
            var times = new List<double>();
            for (int i = 0; i < samples && !ct.IsCancellationRequested; i++)
            {
                // Each sample gets a distinct name. CREATE_NEW fails, and the method throws, if a
                // file with that name already exists.
                string p = Path.Combine(dir, "meta-" + i + ".tmp");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // DELETE access plus FILE_FLAG_DELETE_ON_CLOSE make closing the handle remove the
                // file, so the timing covers the create, the close and the deletion.
                using (SafeFileHandle h = Native.CreateFile(p, Native.GENERIC_WRITE | Native.DELETE, Native.FILE_SHARE_READ | Native.FILE_SHARE_DELETE, IntPtr.Zero, Native.CREATE_NEW,
                    Native.FILE_FLAG_DELETE_ON_CLOSE, IntPtr.Zero))
                {
                    if (h.IsInvalid) throw Native.Error("create", p);
                }
                times.Add(sw.Elapsed.TotalMilliseconds);
            }
            // Cancellation discards the samples already collected.
            ct.ThrowIfCancellationRequested();
            return times;
        }

        /// <summary>
        /// What Office does when a document is opened: read the whole file, then create a small
        /// hidden lock file next to it holding the user name. The lock file is deleted on close.
        /// </summary>
        public static double SimulateOfficeOpen(string path)
        {
            // The lock name is "~$" followed by the file name without its first two characters;
            // for example, report.xlsx gives ~$port.xlsx. A name shorter than two characters makes
            // Substring throw.
            string lockPath = Path.Combine(Path.GetDirectoryName(path), "~$" + Path.GetFileName(path).Substring(2));
            IntPtr buf = Native.AllocAligned(1024 * 1024);
            try
            {
                // The clock starts after the buffer is allocated, so it covers the open, the full
                // read, the lock-file write and closing both handles.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using (SafeFileHandle h = Native.CreateFile(path, Native.GENERIC_READ, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE,
                    IntPtr.Zero, Native.OPEN_EXISTING, Native.FILE_FLAG_SEQUENTIAL_SCAN | Native.FILE_FLAG_NO_BUFFERING, IntPtr.Zero))
                {
                    if (h.IsInvalid) throw Native.Error("open", path);
                    int n;
                    // Reads 1 MiB blocks until one fails, is empty or comes back short; the data
                    // is discarded.
                    while (Native.ReadFile(h, buf, 1024 * 1024, out n, IntPtr.Zero) && n > 0 && n >= 1024 * 1024) { }
                    // CREATE_ALWAYS overwrites an existing lock file. The hidden attribute and
                    // delete-on-close mean the file is gone once the handle closes.
                    using (SafeFileHandle l = Native.CreateFile(lockPath, Native.GENERIC_WRITE | Native.DELETE, Native.FILE_SHARE_READ | Native.FILE_SHARE_DELETE, IntPtr.Zero, Native.CREATE_ALWAYS,
                        Native.FILE_ATTRIBUTE_HIDDEN | Native.FILE_FLAG_DELETE_ON_CLOSE, IntPtr.Zero))
                    {
                        if (l.IsInvalid) throw Native.Error("create", lockPath);
                        // This is a fixed 165-byte record: the first byte holds the name length,
                        // capped at 54, followed by the ASCII user name; the rest stays zero.
                        var owner = new byte[165];
                        byte[] user = Encoding.ASCII.GetBytes(Environment.UserName);
                        owner[0] = (byte)Math.Min(54, user.Length);
                        Array.Copy(user, 0, owner, 1, Math.Min(54, user.Length));
                        // The lock handle is opened without FILE_FLAG_NO_BUFFERING, so this
                        // odd-sized write is made from plain unmanaged memory.
                        IntPtr p = Marshal.AllocHGlobal(owner.Length);
                        try
                        {
                            Marshal.Copy(owner, 0, p, owner.Length);
                            int w; if (!Native.WriteFile(l, p, owner.Length, out w, IntPtr.Zero)) throw Native.Error("write", lockPath);
                        }
                        finally { Marshal.FreeHGlobal(p); }
                    }
                }
                return sw.Elapsed.TotalMilliseconds;
            }
            finally { Native.FreeAligned(buf); }
        }

        /// <summary>Writes a byte array to a file at its exact size through unbuffered I/O.</summary>
        public static void WriteBytesUnbuffered(string path, byte[] data)
        {
            // The buffer is the sector-rounded length that WriteSmall requires, and the bytes past
            // data.Length are removed by its truncation.
            IntPtr buf = Native.AllocAligned((int)RoundToSector(data.Length));
            try
            {
                Marshal.Copy(data, 0, buf, data.Length);
                WriteSmall(path, buf, data.Length);
            }
            finally { Native.FreeAligned(buf); }
        }
    }
}
