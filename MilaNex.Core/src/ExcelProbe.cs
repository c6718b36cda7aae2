using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace MilaNex.Core
{
    /// <summary>Times how long Excel takes to start and to open a workbook.</summary>
    public static class ExcelProbe
    {
        public class Result
        {
            public double StartMs;  // creating the Excel.Application object
            public double OpenMs;   // Workbooks.Open
            public string Error;
        }

        public static bool Installed => Com.TypeFromProgID("Excel.Application") != null;

        /// <summary>Measures Excel creation and opening <paramref name="path"/>, logging
        /// results with tag "excel". Runs on its own STA thread; everything is released on
        /// that thread, and if Excel does not come back within the timeout the Excel process is killed.</summary>
        public static Result Measure(string path, int timeoutSec, CancellationToken ct)
        {
            var res = new Result();
            int pid = 0;

            // The thread writes res and pid, and the caller reads them only after Join or after
            // the timeout.
            var t = new Thread(() =>
            {
                dynamic xl = null;
                try
                {
                    var w = Stopwatch.StartNew();
                    xl = Activator.CreateInstance(Com.TypeFromProgID("Excel.Application"));
                    res.StartMs = w.Elapsed.TotalMilliseconds;
                    try
                    {
                        // Excel's main window handle yields its process id, the only handle this
                        // code has for killing a stuck instance. A failure leaves pid at 0 and the
                        // run continues.
                        Native.GetWindowThreadProcessId(
                            new IntPtr((long)xl.Hwnd), out var p);
                        pid = (int)p;
                    }
                    catch { }
                    xl.Visible = false;
                    xl.DisplayAlerts = false;
                    xl.ScreenUpdating = false;
                    xl.AskToUpdateLinks = false;
                    xl.AutomationSecurity = 3;   // msoAutomationSecurityForceDisable

                    Log.D("excel", "Excel " + Convert.ToString(xl.Version) +
                                   " started in " + res.StartMs.ToString("0") + " ms (pid " + pid + ")");

                    w.Restart();
                    // The second and third arguments are UpdateLinks = 0 and ReadOnly = true, so
                    // no link prompt appears and the file is never locked for writing.
                    dynamic wb = xl.Workbooks.Open(path, 0, true);
                    res.OpenMs = w.Elapsed.TotalMilliseconds;
                    Log.D("excel", "opened " + System.IO.Path.GetFileName(path) + ": " +
                                   Convert.ToString(wb.Worksheets[1].UsedRange.Rows.Count) + " rows");

                    try { wb.Close(false); } catch (Exception e) { Log.D("excel", "close: " + e.Message); }
                    try { xl.Quit(); } catch (Exception e) { Log.D("excel", "quit: " + e.Message); }
                }
                catch (Exception e)
                {
                    // A timeout or cancellation already set by the caller is kept, since the
                    // failed COM call is only the result of killing Excel.
                    res.Error = res.Error ?? e.Message;
                }
                finally
                {
                    // Release on the STA thread that created the object; the process may not exit
                    // while a reference is still held.
                    if (xl != null) try { Marshal.FinalReleaseComObject(xl); } catch { }
                }
            })
            { IsBackground = true, Name = "excel" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            var sw = Stopwatch.StartNew();
            // Poll every 200 ms rather than block, so a cancellation or the timeout is noticed
            // while Excel hangs inside a COM call.
            while (!t.Join(200))
            {
                if (sw.Elapsed.TotalSeconds > timeoutSec || ct.IsCancellationRequested)
                {
                    res.Error = ct.IsCancellationRequested ? "canceled" : "Excel did not answer in " + timeoutSec + " s";
                    // The thread cannot be interrupted inside Excel; killing the process makes the
                    // pending COM call fail so the thread can finish. If pid is still 0, nothing
                    // is killed and the thread is left running as a background thread.
                    Kill(pid);
                    t.Join(5000);
                    break;
                }
            }
            // Quit and the final release do not end the process at once, so wait up to 8 seconds
            // before forcing it closed.
            if (pid != 0)
            {
                try
                {
                    var p = Process.GetProcessById(pid);
                    if (!p.WaitForExit(8000))
                    {
                        Log.D("excel", "Excel pid " + pid + " still running, closing it");
                        Kill(pid);
                    }
                }
                catch (ArgumentException) { }     // already exited
            }
            return res;
        }

        private static void Kill(int pid)
        {
            if (pid == 0) return;
            try { Process.GetProcessById(pid).Kill(); } catch { }
        }
    }
}
