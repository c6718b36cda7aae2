/*
 * Defines the themed WinForms controls that show settings, result figures, test progress and
 * result history. Every control subscribes to Theme.Changed when built and unsubscribes in
 * Dispose, so a theme switch restyles or repaints the live controls. The three custom-drawn
 * controls paint everything in OnPaint and scale their sizes through Theme.S. MetricTile compares
 * a value with a usual value and draws a sparkline. StepStrip turns Progress updates or a stored
 * RunResult into a row of step markers. TimeChart lays out axes from stored points, then uses that
 * layout for drawing and for hover hit-testing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MilaNex.Core;

namespace MilaNex.Ui {

/// <summary>
/// A flat numeric input in the theme's raised surface colour.
/// </summary>
internal class NumberBox : NumericUpDown {
	/// <summary>
	/// Restyle runs once here so the first colours match the theme; the subscription it adds is
	/// removed again in Dispose.
	/// </summary>
	public NumberBox(int min, int max, int width) {
		Minimum = min;
		Maximum = max;
		Width = Theme.S(width);
		BorderStyle = BorderStyle.FixedSingle;
		Font = Theme.Font;
		TextAlign = HorizontalAlignment.Right;
		ThousandsSeparator = false;
		Margin = new Padding(3, Theme.S(5), 3, 3);
		Theme.Changed += Restyle;
		Restyle();
	}
	void Restyle() {
		BackColor = Theme.Over(Theme.SurfaceRaised, Theme.Surface);
		ForeColor = Theme.Text;
		// NumericUpDown draws through inner child controls, so they are recoloured too; otherwise
		// they would keep their old colours after a theme change.
		foreach (Control c in Controls) {
			c.BackColor = BackColor;
			c.ForeColor = ForeColor;
		}
	}
	protected override void Dispose(bool disposing) { Theme.Changed -= Restyle; base.Dispose(disposing); }
	/// <summary>
	/// The setter clamps into Minimum..Maximum before assigning, because Value throws outside that
	/// range; with min 1 and max 64, setting 100 stores 64. The getter truncates by casting.
	/// </summary>
	public int IntValue {
		get { return (int)Value; }
		set { Value = Math.Max(Minimum, Math.Min(Maximum, value)); }
	}
}

/// <summary>A small muted label, as used beside every setting control.</summary>
internal class Caption : Label {
	/// <summary>
	/// The colour is set directly here; later changes arrive through Restyle.
	/// </summary>
	public Caption() {
		AutoSize = true;
		Font = Theme.FontSmall;
		Margin = new Padding(Theme.S(8), Theme.S(10), Theme.S(2), 0);
		Theme.Changed += Restyle;
		ForeColor = Theme.TextMuted;
	}
	void Restyle() { ForeColor = Theme.TextMuted; }
	protected override void Dispose(bool disposing) { Theme.Changed -= Restyle; base.Dispose(disposing); }
}

/// <summary>A figure tile with an optional sparkline. Colours -- never a solid fill -- carry the finding.</summary>
internal class MetricTile : Control {
	public readonly MetricDef Metric;
	/// <summary>
	/// A null _value means there is no figure yet, and a null _usual means there is no baseline to
	/// compare against.
	/// </summary>
	double? _value, _usual;
	List<double> _spark = new List<double>();
	bool _hover, _live;
	string _liveText;
	public MetricTile(MetricDef m) {
		Metric = m;
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
			ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		Size = new Size(Theme.S(214), Theme.S(118));
		Margin = new Padding(Theme.S(5));
		Cursor = Cursors.Hand;
		Theme.Changed += Invalidate;
	}
	protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }
	/// <summary>
	/// Storing a result always leaves live mode. A null spark becomes an empty list, so painting
	/// never has to test for null.
	/// </summary>
	public void Set(double? value, double? usual, List<double> spark) {
		_value = value; _usual = usual; _spark = spark ?? new List<double>(); _live = false; Invalidate();
	}
	/// <summary>
	/// Passing null returns the tile to showing the stored figure.
	/// </summary>
	public void Live(string text) { _live = text != null; _liveText = text; Invalidate(); }

	/// <summary>
	/// Returns "info" unless both values exist. Otherwise the tone comes from the relative change
	/// and drives the border and the colour of a worse-than-usual line.
	/// </summary>
	public string ToneNow() {
		if (!_value.HasValue || !_usual.HasValue) return "info";
		return Stats.Tone(Stats.Relative(Metric, _value.Value, _usual.Value));
	}
	protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
	protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		g.Clear(Gfx.ParentBack(this));
		g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		string tone = ToneNow();
		Color border = tone == "review" ? Theme.ReviewBorder :
			tone == "blocking" ? Theme.BlockingBorder : (_hover ? Theme.BorderStrong : Theme.Border);
		Color fill = _hover ? Theme.Over(Theme.SurfaceHover, Theme.Surface) : Theme.Over(Theme.SurfaceRaised, Theme.Surface);
		// Flat fill with a thin hairline; the border thickens for review and blocking findings.
		Gfx.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 4, fill, border,
			tone == "review" || tone == "blocking" ? 1.5f : 1f);

		int pad = Theme.S(12);
		bool en = Strings.English;
		TextRenderer.DrawText(g, Metric.Name(en), Theme.FontSmall,
			new Rectangle(pad, Theme.S(9), Width - 2 * pad, Theme.S(18)), Theme.TextMuted,
			TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

		// In live mode only the given text is drawn; the unit, the comparison line and the
		// sparkline are all skipped below.
		string fig = _live ? _liveText : Metric.Format(_value);
		Size fs = TextRenderer.MeasureText(g, fig, Theme.FontFigure, Size.Empty, TextFormatFlags.NoPadding);
		TextRenderer.DrawText(g, fig, Theme.FontFigure, new Point(pad - Theme.S(1), Theme.S(30)), Theme.Text, TextFormatFlags.NoPadding);
		if (!_live) {
			// The unit starts just after the measured figure and is shifted down by the figure's
			// height, so it sits near the figure's baseline.
			TextRenderer.DrawText(g, Metrics.Unit(Metric, en), Theme.FontSmall,
				new Point(pad + fs.Width + Theme.S(4), Theme.S(30) + fs.Height - Theme.S(18)), Theme.TextMuted, TextFormatFlags.NoPadding);
		}

		string sub; Color subCol;
		// No value shows an empty line, and a value without a baseline shows the first-result
		// text. Otherwise the comparison line is built from the relative change.
		if (!_value.HasValue) { sub = ""; subCol = Theme.TextFaint; }
		else if (!_usual.HasValue) { sub = Strings.Get("vs_first"); subCol = Theme.TextFaint; }
		else {
			double r = Stats.Relative(Metric, _value.Value, _usual.Value);
			// Uses the absolute change, rounded to whole percent; r = -0.123 gives "12 %" after a
			// down arrow.
			string pct = (Math.Abs(r) * 100).ToString("0", CultureInfo.CurrentCulture) + " %";
			// Changes under 5 % count as the same. Gains are green, while a drop is coloured by
			// tone, so a small drop with tone "ok" stays muted.
			if (Math.Abs(r) < 0.05) { sub = Strings.Get("vs_usual_same"); subCol = Theme.TextMuted; }
			else if (r > 0) { sub = "\u25B2 " + Strings.F("vs_usual_better", pct); subCol = Theme.Ok; }
			else { sub = "\u25BC " + Strings.F("vs_usual_worse", pct); subCol = tone == "ok" ? Theme.TextMuted : (tone == "review" ? Theme.Review : Theme.Blocking); }
		}
		if (!_live) TextRenderer.DrawText(g, sub, Theme.FontSmall, new Rectangle(pad, Height - Theme.S(26), Width - 2 * pad, Theme.S(18)), subCol, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

		if (_spark.Count > 1 && !_live) {
			RectangleF box = new RectangleF(Width - pad - Theme.S(70), Theme.S(36), Theme.S(70), Theme.S(28));
			double lo = _spark.Min(), hi = _spark.Max();
			// A flat series has no range, so one unit is added on each side to avoid dividing by
			// zero; all values 5 give lo 4 and hi 6, and the line runs through the middle.
			if (hi - lo < 1e-9) { lo -= 1; hi += 1; }
			// Points are spaced evenly by index, not by time. Count is above 1 here, so the
			// divisor is never zero.
			PointF[] pts = _spark.Select((v, i) => new PointF(box.X + box.Width * i / (_spark.Count - 1),
				box.Bottom - (float)((v - lo) / (hi - lo)) * box.Height)).ToArray();
			g.SmoothingMode = SmoothingMode.AntiAlias;
			using (Pen p = new Pen(Theme.Faded(Theme.Accent, 0.8f), 1.5f) { LineJoin = LineJoin.Round }) g.DrawLines(p, pts);
			PointF last = pts[pts.Length - 1];
			// The dot marks the newest value at the right end.
			using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, last.X - 2.5f, last.Y - 2.5f, 5, 5);
		}
	}
}

/// <summary>
/// The row of step markers. While running it shows the sweep fraction under the active step.
/// </summary>
internal class StepStrip : Control {
	/// <summary>
	/// Steps with no entry paint as not yet reached.
	/// </summary>
	Dictionary<string, StepState> _state = new Dictionary<string, StepState>();
	string _current, _live;
	/// <summary>
	/// A value of -1 means no sweep fraction is known, and then no bar is drawn.
	/// </summary>
	double _fraction = -1;
	public bool Running { get; private set; }

	/// <summary>
	/// Maps a step to the result key whose presence shows that the step produced a figure;
	/// ShowStored relies on it.
	/// </summary>
	static readonly Dictionary<string, string> StepMetric = new Dictionary<string, string> {
		{ "network", "tcp_ms" }, { "meta", "meta_ms" }, { "large_write", "large_write_mbs" }, { "large_read", "large_read_mbs" },
		{ "random", "rand4k_iops" }, { "small_write", "small_write_fps" }, { "small_list", "small_list_ms" },
		{ "small_read", "small_read_fps" }, { "small_delete", "small_delete_fps" }, { "document", "doc_sim_ms" }, { "excel", "excel_open_ms" }
	};

	public StepStrip() {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		Height = Theme.S(54);
		Theme.Changed += Invalidate;
	}
	/// <summary>
	/// The ScanBeam subscription is held only while running, and every step state is cleared.
	/// </summary>
	public void Reset(bool running) {
		_state.Clear(); _current = null; _live = null; _fraction = -1;
		Running = running;
		if (running) ScanBeam.Subscribe(this); else ScanBeam.Unsubscribe(this);
		Invalidate();
	}
	/// <summary>
	/// A Running update makes that step current. When the current step leaves Running, its fraction
	/// and live text are dropped; updates for other steps leave the current one alone.
	/// </summary>
	public void Update(Progress p) {
		_state[p.Step] = p.State;
		if (p.State == StepState.Running) { _current = p.Step; _fraction = p.Fraction; _live = p.Live; }
		else if (_current == p.Step) { _fraction = -1; _live = null; }
		Invalidate();
	}
	/// <summary>
	/// A step is Done when its metric exists, and the network step also counts as Done when
	/// ping_avg_ms exists. Otherwise it is Failed if Error contains "step:", or Unavailable if not.
	/// Steps missing from the map count as Done.
	/// </summary>
	public void ShowStored(RunResult r) {
		Reset(false);
		foreach (string step in ShareTest.Steps) {
			string k; _state[step] = StepMetric.TryGetValue(step, out k)
				? (r[k].HasValue || (step == "network" && r["ping_avg_ms"].HasValue) ? StepState.Done
				   : (r.Error.Contains(step + ":") ? StepState.Failed : StepState.Unavailable))
				: StepState.Done;
		}
		Invalidate();
	}
	/// <summary>
	/// Keeps the step states but ends the running state and the beam subscription.
	/// </summary>
	public void Stop() { Running = false; ScanBeam.Unsubscribe(this); Invalidate(); }
	/// <summary>
	/// Unsubscribe on dispose as well, so the beam and theme changes do not keep reaching a
	/// disposed strip.
	/// </summary>
	protected override void Dispose(bool disposing) { ScanBeam.Unsubscribe(this); Theme.Changed -= Invalidate; base.Dispose(disposing); }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		g.Clear(Gfx.ParentBack(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;
		string[] steps = ShareTest.Steps;
		// The width, minus S(2) on each side, is split into equal cells. At scale 1 with width
		// 1104 and 11 steps, each cell is 100 and the centres fall at 52, 152 and so on.
		float cell = (float)(Width - Theme.S(4)) / steps.Length;
		int dot = Theme.S(14), y = Theme.S(4);
		for (int i = 0; i < steps.Length; i++) {
			// A missing step gets the enum's default value, which falls through to the switch's
			// default case unless that value is one of the listed states.
			StepState st; _state.TryGetValue(steps[i], out st);
			float cx = Theme.S(2) + cell * i + cell / 2;
			RectangleF box = new RectangleF(cx - dot / 2f, y, dot, dot);
			// The connector runs from the previous dot's right edge to this dot's left edge,
			// leaving a 2-pixel gap at each end.
			if (i > 0) using (Pen line = new Pen(Theme.Border, 2)) g.DrawLine(line, cx - cell + dot / 2f + 2, y + dot / 2f, cx - dot / 2f - 2, y + dot / 2f);
			switch (st) {
				case StepState.Done:
					using (SolidBrush b = new SolidBrush(Theme.OkBg)) g.FillEllipse(b, box);
					Icons.Draw(g, "check", RectangleF.Inflate(box, -2, -2), Theme.Ok, 2.6f); break;
				case StepState.Running:
					ScanBeam.Spinner(g, box, Theme.Accent); break;
				case StepState.Failed:
					using (SolidBrush b = new SolidBrush(Theme.BlockingBg)) g.FillEllipse(b, box);
					Icons.Draw(g, "x", RectangleF.Inflate(box, -2, -2), Theme.Blocking, 2.6f); break;
				case StepState.Unavailable:
					using (Pen p = new Pen(Theme.Border, 1.5f) { DashStyle = DashStyle.Dot }) g.DrawEllipse(p, box); break;
				default:
					using (Pen p = new Pen(Theme.BorderStrong, 1.5f)) g.DrawEllipse(p, box); break;
			}
			Color labelCol = st == StepState.Running ? Theme.Text : (st == StepState.Unavailable ? Theme.TextFaint : (st == StepState.Failed ? Theme.Blocking : Theme.TextMuted));
			Font labelF = st == StepState.Running ? Theme.FontSmallBold : Theme.FontSmall;
			TextRenderer.DrawText(g, Strings.Get("step_" + steps[i]), labelF,
				new Rectangle((int)(cx - cell / 2), y + dot + Theme.S(4), (int)cell, Theme.S(16)),
				labelCol, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
			// The bar appears only under the current step; another step still marked Running shows
			// a spinner without a bar.
			if (st == StepState.Running && _current == steps[i]) {
				float inner = cell - Theme.S(14), left = cx - inner / 2, yy = y + dot + Theme.S(23);
				if (_fraction >= 0) {
					Gfx.Fill(g, new RectangleF(left, yy, inner, Theme.S(4)), Theme.S(2), Theme.Border, Color.Transparent, 1);
					// The fraction is capped at 1 and the fill is at least S(4) wide, so 0 shows a
					// stub and 1.3 fills the whole bar.
					Gfx.Fill(g, new RectangleF(left, yy, Math.Max(Theme.S(4), inner * (float)Math.Min(1, _fraction)), Theme.S(4)), Theme.S(2), Theme.Accent, Color.Transparent, 1);
				}
			}
		}
	}
	public string LiveText { get { return _live; } }
	public string Current { get { return _current; } }
}

/// <summary>
/// Plots one metric's stored results against time, with the median line and a hover readout.
/// </summary>
internal class TimeChart : Control {
	/// <summary>
	/// When no metric is set, only the background is painted.
	/// </summary>
	MetricDef _m;
	/// <summary>
	/// Points are expected in ascending time order, because the first and last set the time range
	/// and gaps are measured between neighbours.
	/// </summary>
	List<Tuple<DateTime, double>> _pts = new List<Tuple<DateTime, double>>();
	/// <summary>
	/// Computed in OnPaint, then used by X, Y and OnMouseMove, so hover hit-testing uses the last
	/// painted layout.
	/// </summary>
	RectangleF _plot;
	double _min, _max;
	DateTime _t0, _t1;
	int _hover = -1;
	public TimeChart() {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		Theme.Changed += Invalidate;
	}
	protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }
	public void Set(MetricDef m, List<Tuple<DateTime, double>> pts) { _m = m; _pts = pts ?? new List<Tuple<DateTime, double>>(); _hover = -1; Invalidate(); }

	/// <summary>
	/// If the time range has no length, every point goes to the horizontal middle.
	/// </summary>
	float X(DateTime t) { return _t1 > _t0 ? _plot.X + (float)((t - _t0).TotalSeconds / (_t1 - _t0).TotalSeconds) * _plot.Width : _plot.X + _plot.Width / 2; }
	/// <summary>
	/// Assumes _max is greater than _min, which Nice guarantees.
	/// </summary>
	float Y(double v) { return _plot.Bottom - (float)((v - _min) / (_max - _min)) * _plot.Height; }

	/// <summary>
	/// Picks the point closest in x within S(30), and repaints only when the choice changes.
	/// </summary>
	protected override void OnMouseMove(MouseEventArgs e) {
		base.OnMouseMove(e);
		int best = -1; float bd = Theme.S(30);
		for (int i = 0; i < _pts.Count; i++) {
			float d = Math.Abs(X(_pts[i].Item1) - e.X);
			if (d < bd) { bd = d; best = i; }
		}
		if (best != _hover) { _hover = best; Invalidate(); }
	}
	protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		g.Clear(Gfx.ParentBack(this));
		g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		if (_m == null) return;
		bool en = Strings.English;
		TextRenderer.DrawText(g, Strings.F("chart_over_time", _m.Name(en)) + ", " + Metrics.Unit(_m, en), Theme.FontBold,
			new Point(0, 0), Theme.Text, TextFormatFlags.NoPadding);
		if (_pts.Count == 0) {
			TextRenderer.DrawText(g, Strings.Get("hist_empty"), Theme.Font, ClientRectangle, Theme.TextMuted,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			return;
		}
		// Left margin for the value labels, room above for the title and below for the time labels.
		int side = Theme.S(56), top = Theme.S(28), bottom = Theme.S(24);
		_plot = new RectangleF(side, top, Width - side - Theme.S(12), Height - top - bottom);
		double lo = _pts.Min(p => p.Item2), hi = _pts.Max(p => p.Item2);
		double step; Nice(lo, hi, out _min, out _max, out step);
		_t0 = _pts[0].Item1; _t1 = _pts[_pts.Count - 1].Item1;
		// Short spans are widened by 30 minutes on each side, so a single point sits in the middle
		// of a one-hour window.
		if (_t1 - _t0 < TimeSpan.FromHours(1)) { _t0 = _t0.AddMinutes(-30); _t1 = _t1.AddMinutes(30); }

		using (Pen grid = new Pen(Theme.Border)) {
			// The half-step tolerance keeps floating-point drift from skipping the top grid line.
			for (double v = _min; v <= _max + step / 2; v += step) {
				float y = Y(v);
				g.DrawLine(grid, _plot.X, y, _plot.Right, y);
				TextRenderer.DrawText(g, Fmt(v), Theme.FontSmall, new Rectangle(0, (int)y - Theme.S(8), side - Theme.S(6), Theme.S(16)), Theme.TextFaint, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			}
		}
		TimeSpan span = _t1 - _t0;
		// Allows about one label per S(110), clamped to 2–7 intervals; a 500-wide plot at scale 1
		// gives 4 intervals and 5 labels.
		int ticks = Math.Max(2, Math.Min(7, (int)(_plot.Width / Theme.S(110))));
		string fmt = span.TotalDays > 2 ? "MM-dd" : (span.TotalHours > 20 ? "MM-dd HH:mm" : "HH:mm");
		for (int i = 0; i <= ticks; i++) {
			DateTime t = _t0 + TimeSpan.FromTicks(span.Ticks * i / ticks);
			float x = X(t);
			TextRenderer.DrawText(g, t.ToString(fmt, CultureInfo.InvariantCulture), Theme.FontSmall, new Rectangle((int)x - Theme.S(50), (int)_plot.Bottom + Theme.S(6), Theme.S(100), Theme.S(16)), Theme.TextFaint, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
		}
		g.SmoothingMode = SmoothingMode.AntiAlias;
		// Each dot is coloured by its relative change from this median.
		double med = Stats.Median(_pts.Select(p => p.Item2));
		using (Pen mp = new Pen(Theme.Faded(Theme.TextMuted, 0.8f), 1.2f) { DashStyle = DashStyle.Dash }) g.DrawLine(mp, _plot.X, Y(med), _plot.Right, Y(med));
		TextRenderer.DrawText(g, Strings.F("chart_median", Fmt(med)), Theme.FontSmall, new Point((int)_plot.Right - Theme.S(140), (int)Y(med) - Theme.S(17)), Theme.TextMuted, TextFormatFlags.NoPadding);

		// A segment is skipped when its gap exceeds three times the median gap plus 60 s. With a
		// median gap of 600 s the limit is 1860 s, so a two-hour pause breaks the line.
		List<double> gaps = _pts.Zip(_pts.Skip(1), (a, b) => (b.Item1 - a.Item1).TotalSeconds).ToList();
		double medianGap = gaps.Count > 0 ? Stats.Median(gaps) : 0;
		using (Pen line = new Pen(Theme.Accent, 2) { LineJoin = LineJoin.Round }) for (int i = 1; i < _pts.Count; i++) {
			if (medianGap <= 0 || gaps[i - 1] <= medianGap * 3 + 60) g.DrawLine(line, X(_pts[i - 1].Item1), Y(_pts[i - 1].Item2), X(_pts[i].Item1), Y(_pts[i].Item2));
		}
		// Dots shrink for dense series so they do not merge.
		float rad = _pts.Count > 150 ? 1.5f : 3;
		for (int i = 0; i < _pts.Count; i++) {
			string t = Stats.Tone(Stats.Relative(_m, _pts[i].Item2, med));
			using (SolidBrush b = new SolidBrush(t == "blocking" ? Theme.Blocking : (t == "review" ? Theme.Review : Theme.Accent)))
				g.FillEllipse(b, X(_pts[i].Item1) - rad, Y(_pts[i].Item2) - rad, 2 * rad, 2 * rad);
		}
		if (_hover >= 0 && _hover < _pts.Count) {
			Tuple<DateTime, double> pt = _pts[_hover];
			float hx = X(pt.Item1), hy = Y(pt.Item2);
			using (Pen p = new Pen(Theme.BorderStrong)) g.DrawLine(p, hx, _plot.Y, hx, _plot.Bottom);
			using (SolidBrush b = new SolidBrush(Theme.Text)) g.FillEllipse(b, hx - 4, hy - 4, 8, 8);
			string tip = pt.Item1.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "   " + _m.Format(pt.Item2) + " " + Metrics.Unit(_m, en);
			Size tz = TextRenderer.MeasureText(tip, Theme.FontSmallBold);
			// The tooltip is kept inside the plot horizontally, with the right edge winning when
			// space is short. It sits above the point but never above the plot top.
			RectangleF tr = new RectangleF(Math.Min(Math.Max(_plot.X, hx - tz.Width / 2f - 8), _plot.Right - tz.Width - 16), Math.Max(_plot.Y, hy - Theme.S(36)), tz.Width + 16, tz.Height + 8);
			Gfx.Fill(g, tr, 3, Theme.Text, Color.Transparent, 1);
			TextRenderer.DrawText(g, tip, Theme.FontSmallBold, new Point((int)tr.X + 8, (int)tr.Y + 4), Theme.Bg, TextFormatFlags.NoPadding);
		}
	}
	string Fmt(double v) { return _m.Format(v); }
	/// <summary>A 1/2/5 ladder for readable axis values.</summary>
	public static void Nice(double lo, double hi, out double min, out double max, out double step) {
		// A flat range is opened by 20 % each way; all values 50 give lo 40 and hi just above 60.
		if (hi - lo < 1e-9) { lo *= .8; hi = hi * 1.2 + 1e-6; }
		// Aims for about four intervals. For lo 12 and hi 87: raw is 18.75, mag 10, f 1.875, so
		// step is 20, min is 0 and max is 100.
		double raw = (hi - lo) / 4;
		double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
		double f = raw / mag;
		step = (f < 1.5 ? 1 : (f < 3 ? 2 : (f < 7 ? 5 : 10))) * mag;
		// The axis never starts below zero.
		min = Math.Max(0, Math.Floor(lo / step) * step);
		max = Math.Ceiling(hi / step) * step;
		// Ensures at least one step, so Y never divides by zero.
		if (max <= min) max = min + step;
	}
}
}
