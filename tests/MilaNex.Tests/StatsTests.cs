/*
 * Checks Stats on hand-made RunRecord sets. It covers median, best, worst, last and the bad-side
 * 10th percentile, which flip with the metric's direction, and the relative change and tone
 * against a reference. The Best values show that download is higher-is-better and ping
 * lower-is-better.
 */
using System;
using System.Linq;
using MilaNex.Core;
using Xunit;

namespace MilaNex.Tests
{
    public class StatsTests
    {
        static readonly MetricDef Download = Metrics.ByKey["large_read_mbs"], Ping = Metrics.ByKey["ping_avg_ms"];

        /// <summary>
        /// Each value becomes one record that holds only that key, as invariant text.
        /// </summary>
        static RunRecord[] Runs(string key, params double[] values) =>
            values.Select(v => { var r = new RunRecord(); r.Fields[key] = v.ToString(System.Globalization.CultureInfo.InvariantCulture); return r; }).ToArray();

        [Fact]
        public void Summarise_takes_the_direction_into_account()
        {
            // Sorted, the values are 10, 20, 30, 40: the median is 25, Last is the final input 20,
            // and P10Bad 13 = 10 + 0.3 × (20 − 10) is taken from the low end.
            var up = Stats.Summarise(Download, Runs("large_read_mbs", 40, 10, 30, 20));
            Assert.Equal(4, up.Count);
            Assert.Equal(25, up.Median);
            Assert.Equal(40, up.Best);
            Assert.Equal(10, up.Worst);
            Assert.Equal(20, up.Last);
            Assert.Equal(13, up.P10Bad, 6);

            // For ping, high is bad, so best is 10 and P10Bad comes from the high end: 30 + 0.7 ×
            // (40 − 30) = 37.
            var down = Stats.Summarise(Ping, Runs("ping_avg_ms", 40, 10, 30, 20));
            Assert.Equal(10, down.Best);
            Assert.Equal(40, down.Worst);
            Assert.Equal(37, down.P10Bad, 6);

            // Records that lack the metric's key give a NaN median.
            Assert.True(double.IsNaN(Stats.Summarise(Download, Runs("ping_avg_ms", 1)).Median));
        }

        [Fact]
        public void Relative_and_Tone_rate_against_the_reference()
        {
            // 30 against 20 is +0.5 for download. 10 ms against 20 ms rates +1.0 for ping, a gain
            // because lower is better. A zero reference gives NaN.
            Assert.Equal(0.5, Stats.Relative(Download, 30, 20), 6);
            Assert.Equal(1.0, Stats.Relative(Ping, 10, 20), 6);
            Assert.True(double.IsNaN(Stats.Relative(Download, 30, 0)));

            // The boundary value −0.5 still counts as review, −0.6 is blocking and NaN is info.
            Assert.Equal("ok", Stats.Tone(-0.25));
            Assert.Equal("review", Stats.Tone(-0.5));
            Assert.Equal("blocking", Stats.Tone(-0.6));
            Assert.Equal("info", Stats.Tone(double.NaN));
        }
    }
}
