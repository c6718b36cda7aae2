/*
 * Reduces one metric's values across runs to summary figures and rates a value against a
 * reference, flipping comparisons for metrics where lower is better so that "better" reads the
 * same way in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MilaNex.Core
{
    public static class Stats
    {
        /// <summary>
        /// Linear interpolation on an ascending list with p in 0..1: for 10,20,30,40 and p=0.1,
        /// i=0.3, giving 10+(20-10)*0.3 = 13. Empty input gives NaN.
        /// </summary>
        public static double Percentile(IList<double> sorted, double p)
        {
            if (sorted.Count == 0) return double.NaN;
            double i = (sorted.Count - 1) * p;
            int lo = (int)Math.Floor(i), hi = (int)Math.Ceiling(i);
            return sorted[lo] + (sorted[hi] - sorted[lo]) * (i - lo);
        }

        public static double Median(IEnumerable<double> v) => Percentile(v.OrderBy(x => x).ToList(), 0.5);

        public class Summary
        {
            public int Count;
            public double Median, Best, Worst, P10Bad;
            public double Last = double.NaN;
        }

        /// Sum up a metric over a set of runs, taking the direction into account.
        public static Summary Summarise(MetricDef m, IList<RunRecord> runs)
        {
            var vals = runs.Select(r => r.Value(m.Key)).Where(v => v.HasValue).Select(v => v.Value).ToList();
            var s = new Summary { Count = vals.Count };
            if (vals.Count == 0) { s.Median = s.Best = s.Worst = s.P10Bad = double.NaN; return s; }
            // Last follows the order of runs, so it is the newest value when runs come
            // time-sorted, as Load returns them.
            s.Last = vals[vals.Count - 1];
            var sorted = vals.OrderBy(x => x).ToList();
            s.Median = Percentile(sorted, 0.5);
            bool higher = m.Better == Better.Higher;
            s.Best = higher ? sorted[sorted.Count - 1] : sorted[0];
            s.Worst = higher ? sorted[0] : sorted[sorted.Count - 1];
            // P10Bad sits a tenth of the way in from the bad end: the 10th percentile when higher
            // is better, the 90th when lower is better.
            s.P10Bad = Percentile(sorted, higher ? 0.1 : 0.9);
            return s;
        }

        /// A value relative to a reference, taking the direction into account: > 0 means better than the reference.
        public static double Relative(MetricDef m, double value, double reference)
        {
            if (double.IsNaN(reference) || reference <= 0 || double.IsNaN(value)) return double.NaN;
            // For lower-is-better the ratio is inverted: reference 100, value 125 gives 100/125-1
            // = -0.2. The 1e-9 floor avoids dividing by zero.
            return m.Better == Better.Higher ? value / reference - 1 : reference / Math.Max(value, 1e-9) - 1;
        }

        /// <summary>
        /// Grades by the ratio 1+relative: -0.2 gives 0.8, which is "ok"; 0.5 up to 0.75 is
        /// "review"; below 0.5 is "blocking"; NaN is "info".
        /// </summary>
        public static string Tone(double relative)
        {
            if (double.IsNaN(relative)) return "info";
            double f = 1 + relative;
            if (f >= 0.75) return "ok";
            if (f >= 0.5) return "review";
            return "blocking";
        }
    }
}
