using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace MilaNex.Ui {

/// <summary>
/// A rounded owner-drawn button: an icon and, when Words is set, its text. Primary fills it with
/// the accent; with Toggle a click flips Checked, shown as an accent wash.
/// </summary>
internal class IconButton : Control {
	string _icon, _words;
	bool _primary, _checked, _hover, _left;
	public bool Toggle;

	public IconButton(string icon, string words) {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		_icon = icon; _words = words;
		Cursor = Cursors.Hand;
		Margin = new Padding(Theme.S(3));
		ButtonHeight = Theme.S(32);
		Theme.Changed += Invalidate;
	}
	public string Icon { get { return _icon; } set { _icon = value; Invalidate(); } }
	public string Words { get { return _words; } set { _words = value; Fit(); } }
	public bool Primary { get { return _primary; } set { _primary = value; Invalidate(); } }
	public bool Checked { get { return _checked; } set { _checked = value; Invalidate(); } }
	public int ButtonHeight { get { return Height; } set { Height = value; Fit(); } }

	/// <summary>Icon-only buttons are square; with words the width follows the text.</summary>
	void Fit() {
		Width = string.IsNullOrEmpty(_words) ? Height
			: Theme.S(12) + Height / 2 + Theme.S(6) + TextRenderer.MeasureText(_words, Theme.FontBold, Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(14);
		Invalidate();
	}

	protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
	protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
	protected override void OnMouseDown(MouseEventArgs e) { _left = e.Button == MouseButtons.Left; base.OnMouseDown(e); }
	protected override void OnClick(EventArgs e) {
		// A Control clicks on any mouse button; a button answers the left one only. The toggle
		// flips first, so Click handlers read the new state.
		if (!_left) return;
		if (Toggle) Checked = !Checked;
		base.OnClick(e);
	}
	protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
	protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		Color back = Gfx.ParentBack(this);
		g.Clear(back);
		g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		Color fill, border, ink;
		if (_primary) { fill = _hover ? Theme.AccentStrong : Theme.Accent; border = Color.Transparent; ink = Theme.AccentInk; }
		else if (_checked) { fill = Theme.Over(Theme.AccentWash, back); border = Theme.Accent; ink = Theme.Text; }
		else { fill = Theme.Over(_hover ? Theme.SurfaceHover : Theme.SurfaceRaised, back); border = _hover ? Theme.BorderStrong : Theme.Border; ink = Theme.Text; }
		// Disabled fades towards the background. The ink is blended in advance because
		// TextRenderer ignores alpha.
		float a = Enabled ? 1f : .4f;
		fill = Theme.Over(Theme.Faded(fill, a), back);
		ink = Theme.Over(Theme.Faded(ink, a), fill);
		Gfx.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Radius, fill, Theme.Faded(border, a));
		int ic = Height / 2;
		if (string.IsNullOrEmpty(_words)) {
			Icons.Draw(g, _icon, new RectangleF((Width - ic) / 2f, (Height - ic) / 2f, ic, ic), ink, 1.7f * Theme.Scale);
			return;
		}
		int x = Theme.S(12);
		Icons.Draw(g, _icon, new RectangleF(x, (Height - ic) / 2f, ic, ic), ink, 1.7f * Theme.Scale);
		TextRenderer.DrawText(g, _words, Theme.FontBold, new Rectangle(x + ic + Theme.S(6), 0, Width, Height), ink,
			TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}
}

/// <summary>
/// A pill with an optional icon, for choices (profiles, presets, views, periods, metrics). On marks
/// the chosen one, Modified adds a dot for unsaved settings, Tag holds what it stands for.
/// </summary>
internal class Chip : Control {
	readonly string _icon;
	bool _on, _modified, _hover, _left;

	public Chip(string text, string icon) {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		_icon = icon;
		Height = Theme.S(30);
		Margin = new Padding(Theme.S(3));
		Cursor = Cursors.Hand;
		Text = text;
		Theme.Changed += Invalidate;
	}
	public bool On { get { return _on; } set { _on = value; Invalidate(); } }
	public bool Modified { get { return _modified; } set { if (_modified != value) { _modified = value; Fit(); } } }

	/// <summary>The width follows the text, the icon and the modified dot.</summary>
	void Fit() {
		Width = 2 * Theme.S(12) + TextRenderer.MeasureText(Text, Theme.Font, Size.Empty, TextFormatFlags.NoPadding).Width
			+ (_icon != null ? Theme.S(14) + Theme.S(6) : 0) + (_modified ? Theme.S(12) : 0);
		Invalidate();
	}
	protected override void OnTextChanged(EventArgs e) { Fit(); base.OnTextChanged(e); }
	protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
	protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
	protected override void OnMouseDown(MouseEventArgs e) { _left = e.Button == MouseButtons.Left; base.OnMouseDown(e); }
	// The right button opens a profile's menu: it must not also select the profile and throw
	// away the edits the menu is about to save.
	protected override void OnClick(EventArgs e) { if (_left) base.OnClick(e); }
	protected override void OnDoubleClick(EventArgs e) { if (_left) base.OnDoubleClick(e); }
	protected override void Dispose(bool disposing) { Theme.Changed -= Invalidate; base.Dispose(disposing); }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		Color back = Gfx.ParentBack(this);
		g.Clear(back);
		g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		Color fill = _on ? Theme.Over(Theme.AccentWash, back) : (_hover ? Theme.Over(Theme.SurfaceHover, back) : back);
		Color border = _on ? Theme.Accent : (_hover ? Theme.BorderStrong : Theme.Border);
		Color ink = _on || _hover ? Theme.Text : Theme.TextMuted;
		Gfx.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f, fill, border);
		int x = Theme.S(12), ic = Theme.S(14);
		if (_icon != null) {
			Icons.Draw(g, _icon, new RectangleF(x, (Height - ic) / 2f, ic, ic), ink, 1.6f * Theme.Scale);
			x += ic + Theme.S(6);
		}
		TextRenderer.DrawText(g, Text, Theme.Font, new Rectangle(x, 0, Width - x, Height), ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
		if (_modified) {
			int d = Theme.S(6);
			using (SolidBrush b = new SolidBrush(Theme.Review)) g.FillEllipse(b, Width - Theme.S(12) - d, (Height - d) / 2f, d, d);
		}
	}
}

/// <summary>
/// A rounded surface: a header with the title, muted Meta text beside it and Actions on the right,
/// then the Body.
/// </summary>
internal class Card : Panel {
	public readonly Label TitleLabel, Meta;
	public readonly FlowLayoutPanel Actions;
	public readonly Panel Body;
	readonly Panel _head;
	public int HeadHeight { get { return _head.Height; } }

	public Card(string title) {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		// A 2 px frame keeps the rounded border visible around the square children.
		Padding = new Padding(Theme.S(2));
		_head = new Panel { Dock = DockStyle.Top, Height = Theme.S(50) };
		TitleLabel = new Label { AutoSize = true, Font = Theme.FontTitle, Text = title };
		Meta = new Label { AutoSize = true, Font = Theme.FontSmall };
		Actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
		_head.Controls.AddRange(new Control[] { TitleLabel, Meta, Actions });
		// Labels resize with their text, which lays the header out again; a grown action panel
		// does not always, so it asks for it.
		_head.Layout += delegate {
			int h = _head.Height;
			TitleLabel.Location = new Point(Theme.S(16), (h - TitleLabel.Height) / 2);
			Meta.Location = new Point(TitleLabel.Right + Theme.S(8), TitleLabel.Bottom - Meta.Height - Theme.S(1));
			Actions.Location = new Point(_head.Width - Actions.Width - Theme.S(10), (h - Actions.Height) / 2);
		};
		Actions.SizeChanged += delegate { _head.PerformLayout(); };
		Body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Theme.S(16), 0, Theme.S(16), Theme.S(12)) };
		// Docking runs from the last added: the header takes the top, the body the rest.
		Controls.Add(Body);
		Controls.Add(_head);
		Theme.Changed += Restyle;
		Restyle();
	}
	void Restyle() {
		_head.BackColor = Body.BackColor = Actions.BackColor = Theme.Surface;
		TitleLabel.ForeColor = Theme.Text;
		Meta.ForeColor = Theme.TextMuted;
		Invalidate();
	}
	protected override void Dispose(bool disposing) { Theme.Changed -= Restyle; base.Dispose(disposing); }
	protected override void OnPaint(PaintEventArgs e) {
		e.Graphics.Clear(Gfx.ParentBack(this));
		Gfx.Fill(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Radius, Theme.Surface, Theme.Border);
	}
}

/// <summary>
/// The banner under the header: a tone (ok, review, blocking, info), an icon, one line of text,
/// optional extra buttons and a close button. Hidden until shown.
/// </summary>
internal class Notice : Panel {
	readonly FlowLayoutPanel _buttons;
	readonly IconButton _close;
	readonly Timer _hide = new Timer();
	string _tone = "info", _icon, _text = "";

	public Notice() {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		Height = Theme.S(44);
		Margin = new Padding(0, 0, 0, Theme.S(10));
		Padding = new Padding(0, Theme.S(5), Theme.S(6), Theme.S(5));
		Visible = false;
		_close = new IconButton("x", null) { ButtonHeight = Theme.S(28) };
		_close.Click += delegate { Visible = false; };
		_buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
		_buttons.Controls.Add(_close);
		Controls.Add(_buttons);
		_hide.Tick += delegate { _hide.Stop(); Visible = false; };
		Theme.Changed += Restyle;
	}
	public void CloseTip(string text) { Tips.Set(_close, text); }

	/// <summary>autoHideSeconds 0 keeps it until closed or replaced.</summary>
	public void Show(string tone, string icon, string text, int autoHideSeconds, params Control[] extra) {
		_tone = tone; _icon = icon; _text = text ?? "";
		// The last notice's extras go; the close button stays last.
		foreach (Control c in _buttons.Controls.Cast<Control>().Where(c => c != _close).ToList()) { _buttons.Controls.Remove(c); c.Dispose(); }
		_buttons.Controls.AddRange(extra);
		_buttons.Controls.SetChildIndex(_close, _buttons.Controls.Count - 1);
		_hide.Stop();
		if (autoHideSeconds > 0) { _hide.Interval = autoHideSeconds * 1000; _hide.Start(); }
		Restyle();
		Visible = true;
	}

	void Tone(out Color bg, out Color border, out Color ink) {
		switch (_tone) {
			case "ok": bg = Theme.OkBg; border = Theme.OkBorder; ink = Theme.Ok; break;
			case "review": bg = Theme.ReviewBg; border = Theme.ReviewBorder; ink = Theme.Review; break;
			case "blocking": bg = Theme.BlockingBg; border = Theme.BlockingBorder; ink = Theme.Blocking; break;
			default: bg = Theme.InfoBg; border = Theme.Border; ink = Theme.TextMuted; break;
		}
	}
	// The buttons find their background through ParentBack, so their panel carries the tone.
	void Restyle() {
		Color bg, border, ink; Tone(out bg, out border, out ink);
		_buttons.BackColor = bg;
		Invalidate(true);
	}
	protected override void Dispose(bool disposing) { Theme.Changed -= Restyle; base.Dispose(disposing); }
	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		g.Clear(Gfx.ParentBack(this));
		g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		Color bg, border, ink; Tone(out bg, out border, out ink);
		Gfx.Fill(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Radius, bg, border);
		int ic = Theme.S(18);
		Icons.Draw(g, _icon, new RectangleF(Theme.S(14), (Height - ic) / 2f, ic, ic), ink, 1.8f * Theme.Scale);
		int x = Theme.S(14) + ic + Theme.S(10);
		TextRenderer.DrawText(g, _text, Theme.Font, new Rectangle(x, 0, _buttons.Left - Theme.S(8) - x, Height), Theme.Text,
			TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
	}
}

/// <summary>A drop-down list drawn in the theme's colours.</summary>
internal class ThemedCombo : ComboBox {
	public ThemedCombo() {
		DropDownStyle = ComboBoxStyle.DropDownList;
		DrawMode = DrawMode.OwnerDrawFixed;
		FlatStyle = FlatStyle.Flat;
		Font = Theme.Font;
		ItemHeight = Theme.S(22);
		Margin = new Padding(3, 3, Theme.S(8), 3);
		Theme.Changed += Restyle;
		Restyle();
	}
	void Restyle() {
		BackColor = Theme.Over(Theme.SurfaceRaised, Theme.Surface);
		ForeColor = Theme.Text;
		Invalidate();
	}
	protected override void Dispose(bool disposing) { Theme.Changed -= Restyle; base.Dispose(disposing); }
	protected override void OnDrawItem(DrawItemEventArgs e) {
		// The closed box comes through here too; only the open list shows the selection wash.
		bool sel = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
		using (SolidBrush b = new SolidBrush(sel ? Theme.Over(Theme.AccentWash, BackColor) : BackColor)) e.Graphics.FillRectangle(b, e.Bounds);
		if (e.Index >= 0)
			TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, Rectangle.Inflate(e.Bounds, -Theme.S(6), 0), ForeColor,
				TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
	}
}

/// <summary>Context menus in the theme's colours instead of the system's.</summary>
internal class ThemedMenuRenderer : ToolStripProfessionalRenderer {
	protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
		using (SolidBrush b = new SolidBrush(Theme.SurfaceRaised)) e.Graphics.FillRectangle(b, e.AffectedBounds);
	}
	protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) {
		using (SolidBrush b = new SolidBrush(Theme.SurfaceRaised)) e.Graphics.FillRectangle(b, e.AffectedBounds);
	}
	protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
		using (Pen p = new Pen(Theme.BorderStrong)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
	}
	protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
		if (!e.Item.Selected) return;
		using (SolidBrush b = new SolidBrush(Theme.SurfaceHover)) e.Graphics.FillRectangle(b, 2, 0, e.Item.Width - 4, e.Item.Height);
	}
	protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
		e.TextColor = Theme.Text;
		base.OnRenderItemText(e);
	}
	protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
		using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, Theme.S(4), e.Item.Height / 2, e.Item.Width - Theme.S(4), e.Item.Height / 2);
	}
}

/// <summary>Small themed modal questions. Enter is OK and Esc cancels, whatever has the focus.</summary>
internal static class Dialogs {
	/// <summary>The typed text, or null when cancelled.</summary>
	public static string Ask(IWin32Window owner, string title, string prompt, string initial, string okText, string okIcon, string cancelText) {
		TextBox box = new TextBox {
			Text = initial ?? "", Font = Theme.Font, BorderStyle = BorderStyle.FixedSingle,
			BackColor = Theme.Over(Theme.SurfaceRaised, Theme.Surface), ForeColor = Theme.Text,
		};
		return Show(owner, title, prompt, okText, okIcon, cancelText, box) ? box.Text : null;
	}
	public static bool Confirm(IWin32Window owner, string title, string text, string okText, string okIcon, string cancelText) {
		return Show(owner, title, text, okText, okIcon, cancelText, null);
	}

	static bool Show(IWin32Window owner, string title, string text, string okText, string okIcon, string cancelText, Control input) {
		int w = Theme.S(420), pad = Theme.S(18), y = pad;
		using (Form f = new Form {
			Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
			MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, KeyPreview = true,
			AutoScaleMode = AutoScaleMode.None, BackColor = Theme.Surface, Font = Theme.Font,
		}) {
			int textH = TextRenderer.MeasureText(text, Theme.Font, new Size(w - 2 * pad, 0), TextFormatFlags.WordBreak).Height;
			f.Controls.Add(new Label { Text = text, Font = Theme.Font, ForeColor = Theme.Text, Bounds = new Rectangle(pad, y, w - 2 * pad, textH) });
			y += textH;
			if (input != null) {
				input.SetBounds(pad, y + Theme.S(8), w - 2 * pad, input.Height);
				f.Controls.Add(input);
				y += Theme.S(8) + input.Height;
			}
			IconButton ok = new IconButton(okIcon, okText) { Primary = true };
			IconButton cancel = new IconButton("x", cancelText);
			ok.Click += delegate { f.DialogResult = DialogResult.OK; };
			cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; };
			y += Theme.S(18);
			ok.Location = new Point(w - pad - ok.Width, y);
			cancel.Location = new Point(ok.Left - Theme.S(8) - cancel.Width, y);
			f.Controls.AddRange(new Control[] { ok, cancel });
			f.ClientSize = new Size(w, y + ok.Height + pad);
			f.KeyDown += (s, e) => {
				if (e.KeyCode == Keys.Enter) f.DialogResult = DialogResult.OK;
				else if (e.KeyCode == Keys.Escape) f.DialogResult = DialogResult.Cancel;
				else return;
				e.Handled = e.SuppressKeyPress = true;
			};
			f.HandleCreated += delegate { Theme.TitleBar(f); };
			return f.ShowDialog(owner) == DialogResult.OK;
		}
	}
}
}
