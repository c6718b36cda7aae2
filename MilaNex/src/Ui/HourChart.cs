/*
 * Shows one metric's readings folded onto the 24 hours of the day, one bar per hour at that hour's
 * median, drawn from zero up against a gridded value axis. Set rebuilds the per-hour medians and
 * sample counts and requests a repaint. OnPaint then scales the bars to the largest median and
 * colours each one by how far it sits from the median of all hours. Mouse tracking stores the hour
 * under the pointer; paint uses it to fade the other bars and to draw a tooltip with the value and
 * count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MilaNex.Core;

namespace MilaNex.Ui
{
    // 24 hour-of-day bars of the per-hour median, coloured by tone against the
    // median of all hours; hovering a bar shows its value and sample count.
    internal class HourChart : Control
    {
        private MetricDef _m;
        /// <summary>
        /// Null marks an hour with no samples, and paint skips its bar.
        /// </summary>
        private double?[] _hours = new double?[24];
        private int[] _counts = new int[24];
        private int _hover = -1;

        public HourChart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            Theme.Changed += Invalidate;
        }

        protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }

        public void Set(MetricDef m, List<Tuple<DateTime, double>> pts)
        {
            _m = m;
            _hours = new double?[24];
            _counts = new int[24];
            // Points are grouped by clock hour only, so readings from different days share a bar.
            // A null list yields an all-empty chart.
            foreach (var g in (pts ?? new List<Tuple<DateTime, double>>()).GroupBy(p => p.Item1.Hour))
            {
                _hours[g.Key] = Stats.Median(g.Select(p => p.Item2));
                _counts[g.Key] = g.Count();
            }
            Invalidate();
        }

        /// <summary>
        /// The plot area leaves room on the left for axis labels, on top for the title and tooltip,
        /// and below for the hour labels.
        /// </summary>
        private RectangleF Plot => new RectangleF(Theme.S(56), Theme.S(28), Width - Theme.S(68), Height - Theme.S(52));

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = Plot;
            // Bar width is a 24th of the plot. With a 480 px plot, X at p.X+45 falls on hour 45/20
            // = 2.
            int h = p.Width > 0 && e.X >= p.X && e.X < p.Right ? (int)((e.X - p.X) / (p.Width / 24f)) : -1;
            if (h != _hover) { _hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Gfx.ParentBack(this));
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            if (_m == null) return;

            TextRenderer.DrawText(g, Strings.Get("chart_by_hour"), Theme.FontBold, new Point(0, 0),
                                  Theme.Text, TextFormatFlags.NoPadding);
            var vals = _hours.Where(v => v != null).Select(v => v.Value).ToList();
            if (vals.Count == 0) return;

            var p = Plot;
            double lo = 0, hi, step;
            // Nice supplies the axis top and step; lo is then forced back to 0 so the bars always
            // rise from zero.
            TimeChart.Nice(0, vals.Max(), out lo, out hi, out step);
            lo = 0;
            // The half-step allowance keeps floating-point drift from dropping the top gridline.
            for (double v = lo; v <= hi + step / 2; v += step)
            {
                float y = p.Bottom - (float)((v - lo) / (hi - lo)) * p.Height;
                using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, p.X, y, p.Right, y);
                TextRenderer.DrawText(g, _m.Format(v), Theme.FontSmall,
                    new Rectangle(0, (int)y - Theme.S(8), Theme.S(50), Theme.S(16)), Theme.TextFaint,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // The reference for colouring is the median of the hourly medians, not of the raw
            // samples.
            double med = Stats.Median(vals);
            float bw = p.Width / 24f;
            for (int h = 0; h < 24; h++)
            {
                float x = p.X + h * bw;
                // Hour labels appear every third hour, each given two bars of width.
                if (h % 3 == 0)
                    TextRenderer.DrawText(g, h.ToString("00"), Theme.FontSmall,
                        new Rectangle((int)x, (int)p.Bottom + Theme.S(5), (int)bw * 2, Theme.S(16)),
                        Theme.TextFaint, TextFormatFlags.NoPadding);
                if (_hours[h] == null) continue;
                double val = _hours[h].Value;
                float y = p.Bottom - (float)((val - lo) / (hi - lo)) * p.Height;
                string tone = Stats.Tone(Stats.Relative(_m, val, med));
                Color c = tone == "blocking" ? Theme.Blocking : tone == "review" ? Theme.Review : Theme.Accent;
                // While the pointer is over a bar, every other bar is faded so the hovered one
                // stands out.
                if (_hover >= 0 && _hover != h) c = Theme.Faded(c, 0.55f);
                // The minimum 2 px height keeps hours with a zero median visible.
                Gfx.Fill(g, new RectangleF(x + bw * 0.15f, y, bw * 0.7f, Math.Max(2, p.Bottom - y)),
                         Theme.S(2), c, Color.Transparent, 1);
            }
            // The bound check also covers rounding at the plot's right edge, where the hour index
            // could reach 24.
            if (_hover >= 0 && _hover < 24 && _hours[_hover] != null)
            {
                string tip = _hover.ToString("00") + ":00–" + _hover.ToString("00") + ":59   "
                    + _m.Format(_hours[_hover]) + " " + Metrics.Unit(_m, Strings.English)
                    + "   (" + _counts[_hover] + ")";
                var s = TextRenderer.MeasureText(tip, Theme.FontSmallBold);
                // The tooltip starts at the hovered bar but is pushed left so it ends inside the
                // plot.
                float tx = Math.Min(p.X + _hover * bw, p.Right - s.Width - 16);
                var rect = new RectangleF(tx, p.Y - Theme.S(4), s.Width + 16, s.Height + 8);
                Gfx.Fill(g, rect, 3, Theme.Text, Color.Transparent, 1);
                TextRenderer.DrawText(g, tip, Theme.FontSmallBold, new Point((int)rect.X + 8, (int)rect.Y + 4),
                                      Theme.Bg, TextFormatFlags.NoPadding);
            }
        }
    }
}
