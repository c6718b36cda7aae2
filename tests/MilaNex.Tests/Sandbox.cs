using System;
using System.IO;
using System.Reflection;
using MilaNex.Core;
using Xunit;

// The stores are static, so tests never run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilaNex.Tests
{
    /// <summary>
    /// Gives every test its own folder and points the results, the profiles file, the logs and
    /// the Task Scheduler stand-in there, never at the user's own.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "milanex-test-" + Guid.NewGuid().ToString("N"));

        protected Sandbox()
        {
            Directory.CreateDirectory(Dir);
            // Mono reads these each time it works out ApplicationData and LocalApplicationData.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            ResultStore.Folder = Path.Combine(Dir, "results");
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>Runs milanex-cli's own Main and returns its exit code and what it printed.</summary>
        protected static (int Code, string Output) Cli(params string[] args)
        {
            var was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { return ((int)Assembly.Load("milanex-cli").EntryPoint.Invoke(null, new object[] { args }), sw.ToString()); }
            finally { Console.SetOut(was); }
        }
    }
}
