namespace MilaNex.Core
{
    /// <summary>
    /// Every number the run is made of. A comparison is only valid between runs whose options
    /// are equal - changing queue depth or chunk size changes which bottleneck is being measured.
    /// </summary>
    public class TestOptions
    {
        public string Target = "";             // \\server\share\folder
        public int LargeMB = 100;              // large-file size
        public int QueueDepth = 4;             // overlapped requests in flight on the large file
        public int ChunkKB = 1024;             // size of one large-file request
        public int SmallCount = 100;           // number of small files
        public int SmallKB = 100;              // size of each small file
        public int Threads = 1;                // parallel streams for the small-file component
        public int PingCount = 20;
        public int MetaSamples = 30;           // file open/close round trips
        public int RandomSeconds = 5;
        public int DocKB = 1024;               // document-open simulation size
        public bool Excel = true;              // open the real document in Microsoft Excel and time it

        /// <summary>
        /// A shallow copy is enough because every field is a value type or a string.
        /// </summary>
        public TestOptions Clone() { return (TestOptions)MemberwiseClone(); }

        public long BytesNeeded
        {
            // Disk space needed: the large file, each small file rounded to 4 KB, and three
            // document-sized files each with 64 KB extra; for example, with the defaults 104857600
            // + 100 × 102400 + 3 × 1114112 = 118437536 bytes.
            get { return LargeMB * 1024L * 1024L + SmallCount * Round4K(SmallKB * 1024L) + 3L * Round4K(DocKB * 1024L + 65536L); }
        }

        public static long Round4K(long n) { return (n + 4095) / 4096 * 4096; }

        public string Describe()
        {
            // The invariant culture keeps the text the same whatever the regional settings.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "large {0} MB (qd {1}, {2} KB chunks), small {3} x {4} KB on {5} thread(s), ping {6}, meta {7}, random {8} s, doc {9} KB, excel {10}",
                LargeMB, QueueDepth, ChunkKB, SmallCount, SmallKB, Threads, PingCount, MetaSamples, RandomSeconds, DocKB, Excel);
        }
    }
}
