/*
 * Formats timestamped, level-tagged lines. Each line is appended to an in-memory session list,
 * written and flushed to a per-day file once Init has opened it, optionally echoed to the console,
 * and raised through the Line event. Init picks the directory and opens the file; before it runs,
 * or if opening fails, lines still reach memory and listeners. One lock serializes the list, the
 * file and the console, while the event is raised outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MilaNex.Core
{
    /// <summary>
    /// Declaration order matters: Write compares levels with &gt;=, so Debug &lt; Info &lt; Warn
    /// &lt; Error.
    /// </summary>
    public enum LogLevel { Debug, Info, Warn, Error }

    /// <summary>
    /// Session log: every line is kept in memory for this session and appended to one file per day
    /// under %LOCALAPPDATA%\MilaNex\logs.
    /// </summary>
    public static class Log
    {
        public static string Directory { get; private set; }
        public static string FilePath { get; private set; }
        /// <summary>
        /// Minimum level that is echoed when EchoToConsole is set; it does not filter the file or
        /// the session list.
        /// </summary>
        public static LogLevel ConsoleLevel { get; set; } = LogLevel.Info;
        public static bool EchoToConsole { get; set; }

        readonly static object Sync = new object();
        /// <summary>
        /// Stays null until Init opens the file, or when opening fails; Write then skips the file.
        /// </summary>
        static StreamWriter _file;
        readonly static List<string> Session = new List<string>();

        /// <summary>Fires for every line, already formatted.</summary>
        public static event Action<LogLevel, string> Line;

        public static string AppVersion
        {
            // Uses the first three fields of the executing assembly's version.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        public static void Init(string directory = null)
        {
            try
            {
                Directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilaNex", "logs");
                System.IO.Directory.CreateDirectory(Directory);
                // One file per local date. FileMode.Append keeps earlier lines, and
                // FileShare.ReadWrite lets other handles open the file while it is in use.
                FilePath = Path.Combine(Directory, "milanex-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                _file = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            }
            catch (Exception e)
            {
                // The logger keeps running in memory only, and it logs why the file could not be
                // opened.
                _file = null;
                Write(LogLevel.Warn, "log", "cannot open log file: " + e.Message);
            }
            Write(LogLevel.Info, "app", string.Format(
                "BELSAVEL Share Speed {0} | {1}-bit process | {2} | user {3}\\{4} | session {5}",
                AppVersion, Environment.Is64BitProcess ? 64 : 32, WindowsVersion(),
                Environment.UserDomainName, Environment.UserName, Process.GetCurrentProcess().SessionId));
        }

        static string WindowsVersion()
        {
            try
            {
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // A missing key or value falls back to "?" for the build and "Windows" for the
                    // product.
                    string build = k == null ? "?" : (k.GetValue("CurrentBuild") as string ?? "?");
                    string product = k == null ? "Windows" : (k.GetValue("ProductName") as string ?? "Windows");
                    int b;
                    // Builds 22000 and above are shown as Windows 11 even when ProductName says
                    // Windows 10.
                    if (int.TryParse(build, out b) && b >= 22000) product = product.Replace("Windows 10", "Windows 11");
                    // A missing UBR value prints as 0.
                    return product + " " + (k == null ? null : k.GetValue("DisplayVersion") as string) + " build " + build + "." + ((k == null ? null : k.GetValue("UBR")) ?? 0);
                }
            }
            catch { return Environment.OSVersion.VersionString; }
        }

        public static void D(string area, string msg) { Write(LogLevel.Debug, area, msg); }
        public static void I(string area, string msg) { Write(LogLevel.Info, area, msg); }
        public static void W(string area, string msg) { Write(LogLevel.Warn, area, msg); }
        public static void E(string area, string msg) { Write(LogLevel.Error, area, msg); }

        /// <summary>Multi-line payloads get indented so the level tag stays on one line.</summary>
        public static void Block(LogLevel level, string area, string header, string body, int max = 6000)
        {
            if (body == null) body = "";
            // An over-long body is cut and a count is appended. For example, with max 6000, a
            // 6500-character body keeps 6000 characters plus "... (500 more chars)".
            if (body.Length > max) body = body.Substring(0, max) + "\n... (" + (body.Length - max) + " more chars)";
            // CRLF is normalized first, so each body line gets exactly one four-space indent.
            Write(level, area, header + Environment.NewLine + "    " + body.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "    "));
        }

        static void Write(LogLevel level, string area, string msg)
        {
            // Any level not matched earlier is tagged ERR.
            string tag = level == LogLevel.Warn ? "WRN" : level == LogLevel.Info ? "INF" : level == LogLevel.Debug ? "DBG" : "ERR";
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + tag + " [" + area + "] " + msg;
            lock (Sync)
            {
                Session.Add(line);
                // Caps memory use: when the count exceeds 50000, the oldest 10000 lines are
                // dropped, leaving 40001.
                if (Session.Count > 50000) Session.RemoveRange(0, 10000);
                // Flushed on every line; file errors are swallowed so that logging never throws.
                try { if (_file != null) { _file.WriteLine(line); _file.Flush(); } } catch { }
                if (EchoToConsole && level >= ConsoleLevel) { try { Console.WriteLine(line); } catch { } }
            }
            // Raised outside the lock, and exceptions from handlers are swallowed.
            try { if (Line != null) Line(level, line); } catch { }
        }

        /// <summary>Everything logged this session.</summary>
        public static string SessionText()
        {
            lock (Sync) return string.Join(Environment.NewLine, Session);
        }

        public static void ClearSession()
        {
            lock (Sync) Session.Clear();
        }
    }
}
