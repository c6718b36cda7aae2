using System;
using System.Collections.Generic;

namespace MilaNex.Core
{
    /// <summary>Where a step stands; Pending is a step not reached yet.</summary>
    public enum StepState { Pending, Running, Done, Failed, Skipped, Unavailable }

    public class Progress
    {
        public string Step;
        public StepState State;
        /// <summary>
        /// Fractions are meant to lie in 0..1; -1 means the progress cannot be measured.
        /// </summary>
        public double Fraction = -1;        // -1 = indeterminate
        public string Live;
        public Dictionary<string, double?> Values;
    }

    /// <summary>
    /// One complete run: the options it was made with, the measured values and the context.
    /// </summary>
    public class RunResult
    {
        /// <summary>
        /// A short 12-hex-character id taken from a GUID.
        /// </summary>
        public string RunId = Guid.NewGuid().ToString("N").Substring(0, 12);
        public DateTime Started = DateTime.Now;
        public double DurationSec;
        public string Trigger = "manual";
        public string Profile = "";
        public TestOptions Options = new TestOptions();
        public string Status = "ok";
        public string Error = "";
        public readonly Dictionary<string, double?> Values = new Dictionary<string, double?>();
        public readonly Dictionary<string, string> Context = new Dictionary<string, string>();
        public readonly List<string> Notes = new List<string>();

        public double? this[string key]
        {
            // A missing key reads as null, the same as a value that was stored as null.
            get { double? v; return Values.TryGetValue(key, out v) ? v : null; }
            set { Values[key] = value; }
        }

        /// <summary>A context field, or an empty string when it is missing.</summary>
        public string Ctx(string key)
        {
            string v; return Context.TryGetValue(key, out v) ? v : "";
        }
    }
}
