using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MilaNex.Core;
using MilaNex.Ui;

namespace MilaNex;

internal static class Program
{
    // Modes:
    //   (no args)             -> GUI
    //   --scheduled --profile "<name>" -> one measurement with that profile's settings, no window
    //   --history / --measure -> GUI opening on the History tab / starting a measurement at once
    [STAThread]
    private static int Main(string[] args)
    {
        Log.Init();

        // --scheduled is checked before any UI setup, so an unattended run never creates fonts,
        // scaling or a window, and it returns its own exit code instead of 0.
        if (Array.FindIndex(args, a => a.Equals("--scheduled", StringComparison.OrdinalIgnoreCase)) >= 0)
            return Scheduled(args);

        Theme.InitScale();
        Theme.InitFonts();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException routes UI-thread exceptions to ThreadException below, which logs them and
        // shows a message box instead of ending the app.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) =>
        {
            Log.E("app", "unhandled: " + e.Exception);
            MessageBox.Show(e.Exception.Message, "BELSAVEL Share Speed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // Exceptions on other threads cannot be caught here; the handler only logs them before the
        // process ends.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.E("app", "fatal: " + e.ExceptionObject);

        Application.Run(new MainForm
        {
            StartOnHistory = args.Any(a => a.Equals("--history", StringComparison.OrdinalIgnoreCase)),
            MeasureNow = args.Any(a => a.Equals("--measure", StringComparison.OrdinalIgnoreCase)),
        });
        return 0;
    }

    /// <summary>
    /// Runs one measurement with the named profile's settings and exits with the status code.
    ///
    /// The exit code also drives Windows Task Scheduler's LastTaskResult: 0 means the run
    /// completed, 4 that it completed with failed steps (the measurement itself is still saved),
    /// 1 that it could not measure at all, 2 a missing profile, 3 that another measurement is
    /// already running (skipping is the right behaviour there).
    /// </summary>
    private static int Scheduled(string[] args)
    {
        int i = Array.FindIndex(args, x => x.Equals("--profile", StringComparison.OrdinalIgnoreCase));
        // With no --profile, or --profile as the last argument, the name is empty, which matches
        // no profile unless one is saved with an empty name.
        string name = i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
        var profile = ProfileStore.Load().FirstOrDefault(x => x.Name == name);
        if (profile == null)
        {
            Log.E("schedule", $"profile \"{name}\" not found in {ProfileStore.FilePath}");
            return 2;   // a missing profile is a configuration fault, so the task shows it as failed
        }

        // The lock is held until Scheduled returns, which covers both the run and the Append, so a
        // manual run cannot start between measuring and saving.
        using var measurementLock = ShareTest.TryLock();
        if (measurementLock == null)
        {
            Log.W("schedule", "another measurement is running; this scheduled run is skipped");
            return 3;   // non-zero so the Task Scheduler history shows that this run did not happen
        }

        var r = new ShareTest().Run(profile.Options, "scheduled", profile.Name, CancellationToken.None);
        ResultStore.Append(r);
        // Any status other than "ok" or "partial", including "canceled" and "failed", maps to 1.
        return r.Status switch { "ok" => 0, "partial" => 4, _ => 1 };
    }
}
