using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace Stubs
{
    // Stands in for Schedule.Service, the Windows Task Scheduler: each task is kept as its XML in
    // a folder under the user's local application data. Nothing ever runs them.
    [ProgId("Schedule.Service")]
    public class ScheduleService
    {
        public void Connect() { Directory.CreateDirectory(TaskFolder.Dir); }

        // There are no subfolders: every path gives the one folder.
        public TaskFolder GetFolder(string path) { return new TaskFolder(); }
    }

    public class TaskFolder
    {
        internal static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilaNex", "tasks");

        static string PathOf(string name) { return Path.Combine(Dir, name + ".xml"); }

        // A missing task throws FileNotFoundException, the real service's "file not found".
        static string Existing(string name)
        {
            if (!File.Exists(PathOf(name))) throw new FileNotFoundException("Task not found: " + name, PathOf(name));
            return PathOf(name);
        }

        // Every registration creates or replaces the task, whatever the flags.
        public RegisteredTask RegisterTask(string name, string xml, int flags, string user, string password, int logonType, string sddl)
        {
            File.WriteAllText(PathOf(name), xml);
            return GetTask(name);
        }

        public void DeleteTask(string name, int flags) { File.Delete(Existing(name)); }

        public RegisteredTask GetTask(string name) { return new RegisteredTask(name, File.ReadAllText(Existing(name))); }

        public List<RegisteredTask> GetTasks(int flags)
        {
            return Directory.GetFiles(Dir, "*.xml").Select(f => GetTask(Path.GetFileNameWithoutExtension(f))).ToList();
        }
    }

    public class RegisteredTask
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public readonly string Name;
        public readonly bool Enabled;
        public readonly DateTime NextRunTime;
        // Never run: the real service then gives 1899-12-30 and SCHED_S_TASK_HAS_NOT_RUN.
        public readonly DateTime LastRunTime = new DateTime(1899, 12, 30);
        public readonly int LastTaskResult = 0x41303;
        public readonly TaskDefinition Definition = new TaskDefinition();

        internal RegisteredTask(string name, string xml)
        {
            Name = name;
            // Parsed from a string, so the UTF-16 of its declaration does not apply.
            var task = XDocument.Parse(xml).Root;
            Enabled = (bool)task.Element(Ns + "Settings").Element(Ns + "Enabled");

            // The first time at or after now: a TimeTrigger repeats at its Interval (PT<n>H), a
            // CalendarTrigger daily.
            var trigger = task.Element(Ns + "Triggers").Elements().First();
            var next = DateTime.Parse((string)trigger.Element(Ns + "StartBoundary"), CultureInfo.InvariantCulture);
            var interval = trigger.Descendants(Ns + "Interval").FirstOrDefault();
            long every = (interval != null ? XmlConvert.ToTimeSpan(interval.Value) : TimeSpan.FromDays(1)).Ticks;
            var now = DateTime.Now;
            if (next < now) next = next.AddTicks(((now - next).Ticks + every - 1) / every * every);
            NextRunTime = next;

            foreach (var exec in task.Element(Ns + "Actions").Elements(Ns + "Exec"))
                Definition.Actions.Add(new ExecAction { Path = (string)exec.Element(Ns + "Command"), Arguments = (string)exec.Element(Ns + "Arguments") });
        }
    }

    public class TaskDefinition { public readonly List<ExecAction> Actions = new List<ExecAction>(); }

    public class ExecAction { public string Path, Arguments; }
}
