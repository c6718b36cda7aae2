/*
 * Shows themed tooltips for controls through one shared, owner-drawn ToolTip. Set stores each
 * control's title and description in Map and registers the control with the ToolTip. When a tip is
 * about to appear, the Popup handler reads Map to size the box and the Draw handler reads it again
 * to paint the title and description. Gfx supplies the rounded-rectangle and parent-colour helpers
 * used by painted cards and buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MilaNex.Ui;

/// <summary>
/// Owner-drawn tooltip with padding, a bold title and a faded description.
/// Tips.Set keeps the text in AccessibleName/AccessibleDescription so screen readers pick it up.
/// </summary>
internal static class Tips
{
    /// <summary>
    /// Pad is the inner margin in pixels; MaxW caps the text width, and longer text wraps onto more
    /// lines.
    /// </summary>
    private const int Pad = 8, MaxW = 360;

    private static readonly ToolTip Tt = new()
    {
        OwnerDraw = true, InitialDelay = 350, ReshowDelay = 150, AutoPopDelay = 20000,
        UseAnimation = false, UseFading = false,
    };

    private static readonly System.Collections.Generic.Dictionary<Control, Tuple<string, string>> Map = new();

    static Tips()
    {
        Tt.Popup += (s, e) =>
        {
            if (!Map.TryGetValue(e.AssociatedControl, out var t)) return;
            using var g = e.AssociatedControl.CreateGraphics();
            var sz = Measure(g, t.Item1, t.Item2);
            // For example, measured text of 200×30 gives a box of 218×44. The height is two pixels
            // less than the full padding because drawing starts at Pad - 1.
            e.ToolTipSize = new Size(sz.Width + 2 * Pad, sz.Height + 2 * Pad - 2);
        };
        Tt.Draw += (s, e) =>
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The fill happens before the lookup, so even an unregistered control gets a themed
            // box. The colours are inverted: the theme's text colour becomes the background and Bg
            // becomes the ink.
            using (var b = new SolidBrush(Theme.Text)) g.FillRectangle(b, e.Bounds);
            if (!Map.TryGetValue(e.AssociatedControl, out var t)) return;
            int y = Pad - 1;
            if (!string.IsNullOrEmpty(t.Item1))
            {
                TextRenderer.DrawText(g, t.Item1, Theme.FontSmallBold, new Rectangle(Pad, y, MaxW, 1000), Theme.Bg,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // Moves down by the title's wrapped height plus the same 2-pixel gap that Measure
                // adds.
                y += TextRenderer.MeasureText(g, t.Item1, Theme.FontSmallBold, new Size(MaxW, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 2;
            }
            // A description identical to the title is skipped, so it is not drawn twice.
            if (!string.IsNullOrEmpty(t.Item2) && t.Item2 != t.Item1)
                TextRenderer.DrawText(g, t.Item2, Theme.FontSmall, new Rectangle(Pad, y, MaxW, 1000), Theme.Faded(Theme.Bg, .85f),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        };
    }

    private static Size Measure(Graphics g, string title, string text)
    {
        int w = 0, h = 0;
        if (!string.IsNullOrEmpty(title))
        {
            var s = TextRenderer.MeasureText(g, title, Theme.FontSmallBold, new Size(MaxW, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            w = s.Width; h = s.Height;
        }
        if (!string.IsNullOrEmpty(text) && text != title)
        {
            var s = TextRenderer.MeasureText(g, text, Theme.FontSmall, new Size(MaxW, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            w = Math.Max(w, s.Width); h += s.Height + (h > 0 ? 2 : 0);
        }
        // The two extra pixels of width keep the wrapped text from being clipped against the box
        // edge.
        return new Size(Math.Min(MaxW, w) + 2, h);
    }

    public static void Set(Control c, string title, string text = null)
    {
        Map[c] = Tuple.Create(title, text);
        // The ToolTip needs non-empty text to pop up, so the title is used, or the description
        // when there is no title.
        Tt.SetToolTip(c, title ?? text ?? "");
        c.AccessibleName = title;
        c.AccessibleDescription = text;
    }
}

/// <summary>Rounded rect and ParentBack, shared by everything that paints cards or buttons.</summary>
internal static class Gfx
{
    public static System.Drawing.Drawing2D.GraphicsPath Round(RectangleF r, float radius)
    {
        var gp = new System.Drawing.Drawing2D.GraphicsPath();
        // The radius is clamped to half the shorter side. For example, a 10×6 rectangle asked for
        // radius 4 gets radius 3.
        Icons.AddRoundRect(gp, r.X, r.Y, r.Width, r.Height, Math.Min(radius, Math.Min(r.Width, r.Height) / 2));
        return gp;
    }

    /// <summary>Anti-aliased fill and border of a rounded rectangle.</summary>
    public static void Fill(Graphics g, RectangleF r, float radius, Color fill, Color border, float borderWidth = 1f)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var gp = Round(r, radius);
        // Fully transparent colours are not painted.
        if (fill.A > 0) { using var b = new SolidBrush(fill); g.FillPath(b, gp); }
        if (border.A > 0 && borderWidth > 0) { using var p = new Pen(border, borderWidth); g.DrawPath(p, gp); }
    }

    /// <summary>The first opaque background colour among the control's parents.</summary>
    public static Color ParentBack(Control c)
    {
        // Skips translucent parents and falls back to Bg when no opaque parent exists.
        for (Control p = c.Parent; p != null; p = p.Parent)
            if (p.BackColor.A == 255) return p.BackColor;
        return Theme.Bg;
    }
}
