/*
 * Creates, updates, deletes and reads Windows Task Scheduler tasks that rerun the program for a
 * named profile, each named by a fixed prefix plus the profile name. Register builds a task XML
 * definition from the profile's schedule and saves it in the root folder. Remove deletes that
 * task, and Query and All read tasks back. Every operation first calls Folder, which opens a fresh
 * scheduler connection, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;

namespace MilaNex.Core
{
    // Schedule in Windows Task Scheduler via the Schedule.Service COM — read and write made through
    // late binding (Type.GetTypeFromProgID): we never reference taskschd.dll nor ship its interop DLL.
    public static class Scheduler
    {
        /// <summary>
        /// Shared by TaskName and All: changing it hides tasks saved under the old prefix from All,
        /// Query and Remove.
        /// </summary>
        public const string Prefix = "BELSAVEL Share Speed - ";

        public static string TaskName(string profile) { return Prefix + profile; }

        private static object Folder()
        {
            // A connection is made per call; Connect with no arguments targets the local machine
            // as the current user.
            dynamic scheduler = Activator.CreateInstance(Com.TypeFromProgID("Schedule.Service"));
            scheduler.Connect();
            return scheduler.GetFolder("\\");
        }

        // Quotes one command-line argument so that quotes and backslashes in it survive parsing.
        private static string QuoteArg(string s)
        {
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in s ?? "")
            {
                // Backslashes are only counted here, because how many to write depends on whether
                // a quote follows. Example: a, backslash, quote, b becomes a, three backslashes,
                // quote, b: the run of one is doubled, and one more backslash escapes the quote.
                if (ch == '\\') { slashes++; continue; }
                if (ch == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                slashes = 0;
                sb.Append(ch);
            }
            // A trailing run is doubled so the closing quote stays unescaped: c plus one backslash
            // yields c, two backslashes, then the quote.
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }

        public static void Register(TestProfile p, string exe)
        {
            // None means no task, so any existing one is deleted instead.
            if (p.Schedule == ScheduleMode.None) { Remove(p.Name); return; }
            // User (not SYSTEM): the task runs in your session, under your network and keyring.
            string user = Environment.UserDomainName + "\\" + Environment.UserName;

            // Holds either an hourly repeating time trigger or a daily calendar trigger, inserted
            // into the task XML below.
            string trigger;
            var now = DateTime.Now;
            if (p.Schedule == ScheduleMode.EveryHours)
            {
                // start at the next whole hour
                var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1);
                // Format s writes local time as yyyy-MM-ddTHH:mm:ss with no offset. With now at
                // 14:37, start is 15:00. EveryHours 3 gives PT3H, and 0 or a negative value is
                // raised to PT1H.
                trigger = "<TimeTrigger><StartBoundary>" + start.ToString("s", CultureInfo.InvariantCulture) + "</StartBoundary>"
                        + "<Enabled>true</Enabled><Repetition><Interval>PT" + Math.Max(1, p.EveryHours) + "H</Interval>"
                        + "<StopAtDurationEnd>false</StopAtDurationEnd></Repetition></TimeTrigger>";
            }
            else
            {
                TimeSpan at;
                // An empty or unparseable DailyAt falls back to 08:00, as does one that is not a time
                // of day: TryParse reads a bare "14" as 14 days, and "-1" as minus one day.
                if (!TimeSpan.TryParse(p.DailyAt, CultureInfo.InvariantCulture, out at) || at < TimeSpan.Zero || at.TotalHours >= 24) at = new TimeSpan(8, 0, 0);
                // Start is today at the parsed time, so 07:30 gives today's date at 07:30, even if
                // that time has passed; DaysInterval 1 repeats it daily.
                var start = now.Date + at;
                trigger = "<CalendarTrigger><StartBoundary>" + start.ToString("s", CultureInfo.InvariantCulture) + "</StartBoundary>"
                        + "<Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>";
            }

            // Every inserted value goes through SecurityElement.Escape so characters such as & and
            // < stay valid XML. The profile name is first quoted by QuoteArg so it reaches the
            // program as one argument, then escaped.
            string xml =
@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Author>" + SecurityElement.Escape(user) + @"</Author><Description>" + SecurityElement.Escape("BELSAVEL Share Speed: " + p.Options.Target + " (UAB GalraRix)") + @"</Description></RegistrationInfo>
  <Triggers>" + trigger + @"</Triggers>
  <Principals><Principal id=""Author""><UserId>" + SecurityElement.Escape(user) + @"</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>
    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle><ExecutionTimeLimit>PT2H</ExecutionTimeLimit><Priority>7</Priority>
  </Settings>
  <Actions Context=""Author""><Exec>
    <Command>" + SecurityElement.Escape(exe) + @"</Command>
    <Arguments>" + SecurityElement.Escape("--scheduled --profile " + QuoteArg(p.Name)) + @"</Arguments>
    <WorkingDirectory>" + SecurityElement.Escape(System.IO.Path.GetDirectoryName(exe)) + @"</WorkingDirectory>
  </Exec></Actions>
</Task>";

            dynamic folder = Folder();
            const int TASK_CREATE_OR_UPDATE = 6;
            const int TASK_LOGON_INTERACTIVE_TOKEN = 3;
            // Create-or-update replaces any task of the same name. No password is passed, and the
            // interactive-token logon runs the task only while the user is logged on.
            folder.RegisterTask(TaskName(p.Name), xml, TASK_CREATE_OR_UPDATE, null, null, TASK_LOGON_INTERACTIVE_TOKEN, null);
            Log.I("schedule", "task \"" + TaskName(p.Name) + "\" saved: "
                  + (p.Schedule == ScheduleMode.EveryHours ? "every " + p.EveryHours + " h" : "daily at " + p.DailyAt));
        }

        public static void Remove(string profile)
        {
            // Only a not-found failure is swallowed, so removing a profile without a task does
            // nothing; other COM errors reach the caller.
            try
            {
                dynamic folder = Folder();
                folder.DeleteTask(TaskName(profile), 0);
                Log.I("schedule", "task \"" + TaskName(profile) + "\" removed");
            }
            catch (System.Runtime.InteropServices.COMException ce) when (ce.HResult == unchecked((int)0x80070002)) { /* missing — fine */ }
            catch (System.IO.FileNotFoundException) { /* missing — fine */ }
        }

        /// <summary>
        /// Snapshot of one task returned by Query; fields keep their defaults for whatever could
        /// not be read.
        /// </summary>
        public class Info
        {
            public bool Exists; public bool Enabled;
            public string Command = ""; public string Arguments = "";
            public DateTime? Next, Last;
            public int LastResult;
        }

        public static Info Query(string profile)
        {
            var info = new Info();
            // Any exception ends the read early, and fields set before it keep their values, so
            // Exists is false only when the connection or lookup failed.
            try
            {
                dynamic folder = Folder();
                dynamic task = folder.GetTask(TaskName(profile));
                info.Exists = true;
                info.Enabled = task.Enabled;
                DateTime next = task.NextRunTime, last = task.LastRunTime;
                // A run time in or before 1900 is treated as no run, leaving Next or Last null.
                if (next.Year > 1900) info.Next = next;
                if (last.Year > 1900) info.Last = last;
                info.LastResult = task.LastTaskResult;
                foreach (dynamic act in task.Definition.Actions)
                {
                    info.Command = (string)act.Path;
                    info.Arguments = (string)act.Arguments;
                    break; // the first action is ours
                }
            }
            catch (Exception) { /* no task — info.Exists stays false */ }
            return info;
        }

        // All schedules managed by this program (names with the prefix + profile name)
        public static List<string> All()
        {
            var list = new List<string>();
            try
            {
                dynamic folder = Folder();
                // Only tasks directly in the root folder are seen; matching names are returned
                // with the prefix stripped, giving profile names.
                foreach (dynamic t in folder.GetTasks(1))
                {
                    string n = (string)t.Name;
                    if (n.StartsWith(Prefix)) list.Add(n.Substring(Prefix.Length));
                }
            }
            catch (Exception ex) { Log.D("schedule", "list tasks: " + ex.Message); }
            // On failure the error is logged at debug level and the names collected so far are
            // returned instead of an exception.
            return list;
        }
    }
}
