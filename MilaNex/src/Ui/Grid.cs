/*
 * Owner-drawn table that paints a header row, a scrolled window of body rows and a scrollbar
 * thumb, all from public arrays and lists that callers fill directly or through Add. Rows, Tones
 * and Tags are parallel lists indexed by row, so one index picks a row's cells, its per-cell ink
 * names and its tag. Mouse moves and wheel turns both turn the pointer's Y into a row index
 * through _scroll, and a mouse down promotes that hovered row to Selected and raises RowClick.
 * OnPaint reads the same _scroll and _hover values to decide which rows to draw and which one to
 * shade.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MilaNex.Ui
{
    // Owner-drawn list with a header row, explicit hover and selection
    // rows, and a thin vector scrollbar. Column widths are fractions.
    internal class Grid : Control
    {
        private int RowH => Theme.S(28);
        /// <summary>
        /// Head sets the column count; Widths and AlignRight are read by column index, and Widths
        /// needs an entry for every Head column.
        /// </summary>
        public string[] Head = new string[0];
        public float[] Widths = new float[0];
        public bool[] AlignRight = new bool[0];
        public readonly List<string[]> Rows = new List<string[]>();
        /// <summary>
        /// Null for a row, or a shorter array, leaves the uncovered cells in the normal text
        /// colour.
        /// </summary>
        public readonly List<string[]> Tones = new List<string[]>();  // per cell: ok|review|blocking|muted
        public readonly List<object> Tags = new List<object>();
        public int Selected = -1;

        /// <summary>
        /// Index of the first body row shown at the top.
        /// </summary>
        private int _scroll;
        /// <summary>
        /// Row index under the pointer, or -1 over the header, below the last row or outside the
        /// control.
        /// </summary>
        private int _hover = -1;
        public event Action<int> RowClick;

        public Grid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Theme.Changed += Invalidate;
        }

        protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }

        public void Clear()
        {
            // Scroll and selection are reset as well, so indices from the old rows cannot point
            // into the new ones.
            Rows.Clear(); Tones.Clear(); Tags.Clear(); _scroll = 0; Selected = -1; Invalidate();
        }

        public void Add(string[] cells, string[] tones = null, object tag = null)
        {
            // All three lists grow together, so any row index is valid in each of them. No repaint
            // happens here, so callers invalidate after a batch.
            Rows.Add(cells); Tones.Add(tones); Tags.Add(tag);
        }

        /// <summary>
        /// Body rows that fit below the header, at least 1. With Height 300 and RowH 28 this gives
        /// (300-28)/28 = 9.
        /// </summary>
        private int VisibleRows => Math.Max(1, (Height - RowH) / RowH);

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Each wheel notch moves three rows, and a positive Delta scrolls up. The result is
            // clamped to 0..Count-VisibleRows. With 50 rows and 9 visible the top row stays within
            // 0..41.
            _scroll = Math.Max(0, Math.Min(Math.Max(0, Rows.Count - VisibleRows),
                                           _scroll - Math.Sign(e.Delta) * 3));
            // The rows move under a still pointer, so the hovered row is found again as in
            // OnMouseMove.
            _hover = e.Y < RowH ? -1 : _scroll + (e.Y - RowH) / RowH;
            if (_hover >= Rows.Count) _hover = -1;
            Invalidate(); base.OnMouseWheel(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // With RowH 28 and _scroll 10, a pointer at Y 100 lands on row 10+(100-28)/28 = 12.
            int r = e.Y < RowH ? -1 : _scroll + (e.Y - RowH) / RowH;
            if (r >= Rows.Count) r = -1;
            if (r != _hover) { _hover = r; Invalidate(); }
            // Only rows with a click handler are interactive; plain grids stay arrow.
            Cursor = (r >= 0 && RowClick != null) ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            // The row comes from _hover, so a click only counts if a mouse move or wheel turn has
            // already tracked the pointer onto a row.
            if (_hover >= 0) { Selected = _hover; Invalidate(); RowClick?.Invoke(_hover); }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Gfx.ParentBack(this));
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int pad = Theme.S(8);
            var cols = new float[Head.Length + 1];
            // cols holds prefix sums of column edges. With Widths {0.5,0.3,0.2} and Width 400 the
            // edges are {0,200,320,400}.
            for (int i = 0; i < Head.Length; i++) cols[i + 1] = cols[i] + Widths[i] * Width;

            // Header band: muted ink, hairline rule.
            for (int i = 0; i < Head.Length; i++)
                Cell(g, Head[i], new RectangleF(cols[i], 0, cols[i + 1] - cols[i], RowH), Theme.FontSmallBold,
                     Theme.TextMuted, i < AlignRight.Length && AlignRight[i], pad);
            using (var pen = new Pen(Theme.BorderStrong)) g.DrawLine(pen, 0, RowH - 1, Width, RowH - 1);

            // The loop draws up to VisibleRows+1 rows, so a partially visible row at the bottom is
            // still painted.
            for (int i = 0, r = _scroll; r < Rows.Count && i <= VisibleRows; r++, i++)
            {
                float y = RowH + i * RowH;
                // Selection takes precedence over hover when the same row is both.
                if (r == Selected || r == _hover)
                    using (var sel = new SolidBrush(r == Selected ? Theme.Over(Theme.AccentWash, Theme.Surface) : Theme.Over(Theme.SurfaceHover, Theme.Surface)))
                        g.FillRectangle(sel, 0, y, Width, RowH);
                var entry = Rows[r];
                var entryTones = Tones[r];
                // A row shorter than Head leaves its trailing columns blank, and extra cells
                // beyond Head are ignored.
                for (int c = 0; c < Head.Length && c < entry.Length; c++)
                {
                    string tone = entryTones != null && c < entryTones.Length ? entryTones[c] : null;
                    Color ink = tone == "ok" ? Theme.Ok : tone == "review" ? Theme.Review
                              : tone == "blocking" ? Theme.Blocking : tone == "muted" ? Theme.TextMuted : Theme.Text;
                    Cell(g, entry[c], new RectangleF(cols[c], y, cols[c + 1] - cols[c], RowH), c == 0 ? Theme.FontBold : Theme.Font,
                         ink, c < AlignRight.Length && AlignRight[c], pad);
                }
                using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, 0, y + RowH - 1, Width, y + RowH - 1);
            }

            // Thin vector scrollbar.
            if (Rows.Count > VisibleRows)
            {
                float barH = Height - RowH;
                // The thumb height is proportional to the visible share, but never less than
                // S(20). With 272 px of track, 9 visible and 50 rows, it is 272*9/50, about 49.
                float th = Math.Max(Theme.S(20), barH * VisibleRows / Rows.Count);
                // At _scroll 41 of 41 the thumb top is 28+(272-49), so it ends exactly at the
                // bottom edge.
                float ty = RowH + (barH - th) * _scroll / Math.Max(1, Rows.Count - VisibleRows);
                Gfx.Fill(g, new RectangleF(Width - Theme.S(5), ty, Theme.S(4), th), Theme.S(2),
                         Theme.BorderStrong, Color.Transparent, 1);
            }
        }

        private static void Cell(Graphics g, string text, RectangleF r, Font f, Color ink, bool right, int pad)
        {
            // The padding is taken off both sides, so text never touches the column edges.
            var rc = new Rectangle((int)r.X + pad, (int)r.Y, (int)r.Width - pad * 2, (int)r.Height);
            TextRenderer.DrawText(g, text ?? "", f, rc, ink,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
              | TextFormatFlags.NoPadding | (right ? TextFormatFlags.Right : 0));
        }
    }
}
