using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MilaNex.Ui {

/// <summary>
/// Line icons drawn on a 24-unit grid and scaled into any box, so they stay sharp at every DPI and
/// take the ink of whatever draws them. An unknown name draws nothing.
/// </summary>
internal static class Icons {
	public static void AddRoundRect(GraphicsPath gp, float x, float y, float w, float h, float r) {
		// AddArc throws on a zero-sized arc, so square corners get a plain rectangle.
		if (r <= 0) { gp.AddRectangle(new RectangleF(x, y, w, h)); return; }
		float d = 2 * r;
		gp.AddArc(x, y, d, d, 180, 90);
		gp.AddArc(x + w - d, y, d, d, 270, 90);
		gp.AddArc(x + w - d, y + h - d, d, d, 0, 90);
		gp.AddArc(x, y + h - d, d, d, 90, 90);
		gp.CloseFigure();
	}

	/// <summary>The stroke is in pixels whatever the box size, so small icons keep a visible line.</summary>
	public static void Draw(Graphics g, string name, RectangleF r, Color c, float stroke) {
		GraphicsState state = g.Save();
		g.SmoothingMode = SmoothingMode.AntiAlias;
		float k = Math.Min(r.Width, r.Height) / 24f;
		g.TranslateTransform(r.X + (r.Width - 24 * k) / 2, r.Y + (r.Height - 24 * k) / 2);
		g.ScaleTransform(k, k);
		using (Pen p = new Pen(c, stroke / k) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
		using (SolidBrush b = new SolidBrush(c))
			Shape(g, name, p, b);
		g.Restore(state);
	}

	/// <summary>For menu items, which take images rather than painting.</summary>
	public static Bitmap Bitmap(string name, int size, Color c) {
		Bitmap bmp = new Bitmap(size, size);
		using (Graphics g = Graphics.FromImage(bmp)) Draw(g, name, new RectangleF(0, 0, size, size), c, 1.5f * Theme.Scale);
		return bmp;
	}

	static void Shape(Graphics g, string name, Pen p, Brush b) {
		switch (name) {
			case "gauge":
				g.DrawArc(p, 3, 5, 18, 18, 150, 240); g.DrawLine(p, 12, 14, 16.5f, 9.5f); g.FillEllipse(b, 10.5f, 12.5f, 3, 3); break;
			case "chart":
				g.DrawLines(p, Pts(3, 3, 3, 21, 21, 21)); g.DrawLines(p, Pts(7, 16, 11, 11, 14, 14, 20, 7)); break;
			case "sun":
				g.DrawEllipse(p, 8, 8, 8, 8);
				for (int i = 0; i < 8; i++) {
					float dx = (float)Math.Cos(i * Math.PI / 4), dy = (float)Math.Sin(i * Math.PI / 4);
					g.DrawLine(p, 12 + 7 * dx, 12 + 7 * dy, 12 + 10 * dx, 12 + 10 * dy);
				}
				break;
			case "moon":
				// The outer circle's arc outside the bite, then the bite's arc back; the angles are
				// where the two circles cross.
				using (GraphicsPath gp = new GraphicsPath()) {
					gp.AddArc(3, 3, 18, 18, 7.5f, 255f); gp.AddArc(10, -1, 15, 15, 207.2f, -144.3f); gp.CloseFigure();
					g.DrawPath(p, gp);
				}
				break;
			case "journal":
				Round(g, p, 5, 3, 14, 18); g.DrawLine(p, 9, 3, 9, 21); g.DrawLine(p, 12, 8, 16, 8); g.DrawLine(p, 12, 12, 16, 12); break;
			case "play":
				g.DrawPolygon(p, Pts(8, 5, 19, 12, 8, 19)); break;
			case "x":
				g.DrawLine(p, 6, 6, 18, 18); g.DrawLine(p, 18, 6, 6, 18); break;
			case "plus":
				g.DrawLine(p, 12, 5, 12, 19); g.DrawLine(p, 5, 12, 19, 12); break;
			case "save":
				g.DrawPolygon(p, Pts(4, 4, 17, 4, 20, 7, 20, 20, 4, 20)); g.DrawLines(p, Pts(8, 4, 8, 9, 15, 9, 15, 4)); g.DrawRectangle(p, 8, 14, 8, 6); break;
			case "folder":
				g.DrawPolygon(p, Pts(3, 6, 9, 6, 11, 8, 21, 8, 21, 19, 3, 19)); break;
			case "sheet":
				Round(g, p, 4, 3, 16, 18); g.DrawLine(p, 4, 9, 20, 9); g.DrawLine(p, 4, 15, 20, 15); g.DrawLine(p, 10, 3, 10, 21); break;
			case "clock":
				g.DrawEllipse(p, 3, 3, 18, 18); g.DrawLines(p, Pts(12, 7, 12, 12, 15.5f, 14)); break;
			case "calendar":
				Round(g, p, 3, 5, 18, 16); g.DrawLine(p, 3, 10, 21, 10); g.DrawLine(p, 8, 3, 8, 7); g.DrawLine(p, 16, 3, 16, 7); break;
			case "server":
				Round(g, p, 4, 4, 16, 7); Round(g, p, 4, 13, 16, 7); g.FillEllipse(b, 7, 6.5f, 2, 2); g.FillEllipse(b, 7, 15.5f, 2, 2); break;
			case "copy":
				Round(g, p, 8, 8, 12, 12); g.DrawLines(p, Pts(16, 4, 4, 4, 4, 16)); break;
			case "eye":
				using (GraphicsPath gp = new GraphicsPath()) {
					gp.AddBezier(2, 12, 6, 5, 18, 5, 22, 12); gp.AddBezier(22, 12, 18, 19, 6, 19, 2, 12);
					g.DrawPath(p, gp);
				}
				g.DrawEllipse(p, 9, 9, 6, 6); break;
			case "refresh":
				// The head sits where the arc ends (330°) and points along it.
				g.DrawArc(p, 4, 4, 16, 16, 40, 290); g.DrawLines(p, Pts(20, 4.1f, 18.9f, 8, 15.1f, 7)); break;
			case "download":
				g.DrawLine(p, 12, 4, 12, 15); g.DrawLines(p, Pts(7, 10, 12, 15, 17, 10)); g.DrawLines(p, Pts(4, 17, 4, 20, 20, 20, 20, 17)); break;
			case "edit":
				g.DrawPolygon(p, Pts(4, 20, 5, 15, 16, 4, 20, 8, 9, 19)); g.DrawLine(p, 13.5f, 6.5f, 17.5f, 10.5f); break;
			case "trash":
				g.DrawLine(p, 4, 7, 20, 7); g.DrawLines(p, Pts(9, 7, 9, 4, 15, 4, 15, 7)); g.DrawLines(p, Pts(6, 7, 7, 20, 17, 20, 18, 7));
				g.DrawLine(p, 10, 11, 10, 16); g.DrawLine(p, 14, 11, 14, 16); break;
			case "check":
				g.DrawLines(p, Pts(5, 12.5f, 10, 17, 19, 7)); break;
			case "alert":
				g.DrawPolygon(p, Pts(12, 3, 22, 20, 2, 20)); g.DrawLine(p, 12, 9, 12, 13.5f); g.FillEllipse(b, 11, 16, 2, 2); break;
			case "check-circle":
				g.DrawEllipse(p, 3, 3, 18, 18); g.DrawLines(p, Pts(8, 12.5f, 11, 15.5f, 16.5f, 9)); break;
			case "x-circle":
				g.DrawEllipse(p, 3, 3, 18, 18); g.DrawLine(p, 9, 9, 15, 15); g.DrawLine(p, 15, 9, 9, 15); break;
			case "dot":
				g.FillEllipse(b, 8, 8, 8, 8); break;
		}
	}

	static void Round(Graphics g, Pen p, float x, float y, float w, float h) {
		using (GraphicsPath gp = new GraphicsPath()) { AddRoundRect(gp, x, y, w, h, 2); g.DrawPath(p, gp); }
	}

	static PointF[] Pts(params float[] xy) {
		PointF[] pts = new PointF[xy.Length / 2];
		for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(xy[2 * i], xy[2 * i + 1]);
		return pts;
	}
}

/// <summary>
/// One UI timer that repaints what shows a run in progress (the step strip, the status bar) so
/// their spinners turn. It runs only while something is subscribed.
/// </summary>
internal static class ScanBeam {
	static readonly List<Control> Subscribers = new List<Control>();
	static readonly Timer Beat = new Timer { Interval = 40 };

	static ScanBeam() {
		Beat.Tick += delegate { foreach (Control c in Subscribers) c.Invalidate(); };
	}
	public static void Subscribe(Control c) {
		if (!Subscribers.Contains(c)) Subscribers.Add(c);
		Beat.Start();
	}
	public static void Unsubscribe(Control c) {
		Subscribers.Remove(c);
		if (Subscribers.Count == 0) Beat.Stop();
	}

	/// <summary>A faint ring with a turning arc.</summary>
	public static void Spinner(Graphics g, RectangleF r, Color c) {
		g.SmoothingMode = SmoothingMode.AntiAlias;
		float w = Math.Max(1.5f, r.Width / 7);
		RectangleF ring = RectangleF.Inflate(r, -w / 2, -w / 2);
		using (Pen p = new Pen(Theme.Faded(c, .25f), w)) g.DrawEllipse(p, ring);
		// The angle comes from the clock, not from a count of ticks, so every spinner on screen
		// turns in step: one turn a second.
		float a = Environment.TickCount % 1000 * .36f;
		using (Pen p = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(p, ring, a, 100);
	}
}
}
