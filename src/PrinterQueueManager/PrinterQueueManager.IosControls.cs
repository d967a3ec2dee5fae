/*
 * Draws four owner-painted Windows Forms controls from IosTheme colours, fonts and pixel scaling:
 * a share card with a right-aligned badge, a status pill, an animated switch and a bordered text
 * field. Each control clears its background to the parent's BackColor and then fills a rounded
 * path, so the corners outside the shape match whatever sits behind it. Callers change the card
 * through SetShareStatus and the pill through SetStatus, and both repaint at once. The switch
 * animates only a float position, and the text field wraps a borderless TextBox whose focus
 * changes trigger a repaint of the panel's outline.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// Repaints on every hover or press change, and derives its accent, border and badge colours
    /// from the lock state and BadgeTone each time it paints.
    /// </summary>
    public class IosShareActionCard : Control
    {
        bool _hover;
        bool _down;
        public string Subtitle { get; set; }
        public string BadgeText { get; private set; }
        public IosTone BadgeTone { get; private set; }
        bool _locked;
        public bool Locked { get { return _locked; } }

        public IosShareActionCard()
        {
            Text = "แชร์ปริ้นเตอร์ในออฟฟิศ";
            Subtitle = "แชร์เครื่องแม่/เครื่องลูก · ค้นหาในเครือข่าย";
            BadgeText = "คีย์เสริม";
            // Starts locked, so the badge shows a lock and purple colours until SetShareStatus
            // changes it.
            BadgeTone = IosTone.Accent; _locked = true;
            Cursor = Cursors.Hand;
            Height = IosTheme.Px(IosTheme.Compact ? 44 : 50);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        public void SetShareStatus(string badgeText, IosTone tone, bool locked)
        {
            // A null badge text is stored as empty, so measuring and drawing never receive null.
            BadgeText = badgeText ?? ""; BadgeTone = tone; _locked = locked; Invalidate();
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so a press dragged off the card does not stay
        /// drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : IosTheme.Canvas);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // When this call returns true, the card's own drawing is skipped entirely.
            if (SuiteButtons.PaintTool(this, e.Graphics)) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // In light mode one pixel at the bottom is kept free for the drop shadow drawn 1.2 px
            // below the card.
            int shadowSpace = IosTheme.Dark ? 0 : 1;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f - shadowSpace);
            // Stops before drawing anything when the control is too small to hold a rounded shape.
            if (r.Width < 4 || r.Height < 4) return;
            if (!IosTheme.Dark)
            {
                RectangleF shadow = new RectangleF(r.X, r.Y + 1.2f, r.Width, r.Height);
                using (GraphicsPath path = IosTheme.Round(shadow, IosTheme.Px(13)))
                using (var brush = new SolidBrush(Color.FromArgb(14, 15, 23, 42))) g.FillPath(brush, path);
            }
            Color pressFill = _down ? IosTheme.FieldBg : _hover ? IosTheme.SurfaceHover : IosTheme.Surface;
            // While locked, purple overrides the tone colour for the border and the hover accent.
            Color accent = _locked ? IosTheme.Purple : IosTheme.ToneColor(BadgeTone);
            Color border = _hover ? accent : IosTheme.Blend(accent, IosTheme.Surface, IosTheme.Dark ? .36f : .28f);
            using (GraphicsPath path = IosTheme.Round(r, IosTheme.Px(13)))
            {
                using (var brush = new SolidBrush(pressFill)) g.FillPath(brush, path);
                using (var pen = new Pen(border, _hover ? 1.35f : 1.1f)) g.DrawPath(pen, path);
            }
            int iconSize = IosTheme.Px(IosTheme.Compact ? 28 : 32);
            int iconX = IosTheme.Px(11);
            RectangleF iconRect = new RectangleF(iconX, (Height - iconSize) / 2f, iconSize, iconSize);
            Color iconFill = IosTheme.Blend(IosTheme.Purple, IosTheme.Surface, IosTheme.Dark ? .22f : .13f);
            using (GraphicsPath iconPath = IosTheme.Round(iconRect, IosTheme.Px(9)))
            using (var brush = new SolidBrush(iconFill)) g.FillPath(brush, iconPath);
            float inset = iconSize * .23f;
            Ui3IconPainter.DrawIcon(g, Ui3Icon.Network, new RectangleF(iconRect.X + inset, iconRect.Y + inset, iconSize - inset * 2, iconSize - inset * 2), IosTheme.Purple);
            Font badgeFont = IosTheme.F(8, true);
            Size badgeText = TextRenderer.MeasureText(g, BadgeText, badgeFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            int lockSize = _locked ? IosTheme.Px(11) : 0;
            int lockGap = _locked ? IosTheme.Px(4) : 0;
            int badgeHeight = Math.Max(IosTheme.Px(22), badgeText.Height + IosTheme.Px(6));
            // Worked example at scale 1 with a 50 px text while locked: 50 + 11 lock + 4 gap + 14
            // padding gives a 79 px badge, right-aligned with the same margin as the icon's left
            // edge.
            int badgeWidth = badgeText.Width + lockSize + lockGap + IosTheme.Px(14);
            Rectangle badgeRect = new Rectangle(Width - iconX - badgeWidth, (Height - badgeHeight) / 2, badgeWidth, badgeHeight);
            Color badgeFill = _locked ? IosTheme.Blend(IosTheme.Purple, IosTheme.Surface, IosTheme.Dark ? .22f : .12f) : IosTheme.ToneSoft(BadgeTone);
            Color badgeBorder = _locked ? IosTheme.Blend(IosTheme.Purple, IosTheme.Surface, IosTheme.Dark ? .45f : .32f) : IosTheme.ToneBorder(BadgeTone);
            // The Size named badgeText holds the measured text, and badgeText2 is the colour
            // shared by the lock glyph and the label.
            Color badgeText2 = _locked ? IosTheme.Dark ? IosTheme.Purple : Color.FromArgb(109, 40, 217) : IosTheme.ToneText(BadgeTone);
            using (GraphicsPath badgePath = IosTheme.Round(new RectangleF(badgeRect.X + .5f, badgeRect.Y + .5f,
                badgeRect.Width - 1, badgeRect.Height - 1), badgeRect.Height / 2f))
            {
                using (var brush = new SolidBrush(badgeFill)) g.FillPath(brush, badgePath);
                using (var pen = new Pen(badgeBorder, 1)) g.DrawPath(pen, badgePath);
            }
            int contentX = badgeRect.X + IosTheme.Px(7);
            if (_locked)
            {
                // The lock is vertically centred in the badge, and the text start then moves past
                // the lock and the gap.
                IosTheme.DrawLock(g, new Rectangle(contentX, badgeRect.Y + (badgeRect.Height - lockSize) / 2, lockSize, lockSize), badgeText2);
                contentX += lockSize + lockGap;
            }
            TextRenderer.DrawText(g, BadgeText, badgeFont, new Rectangle(contentX, badgeRect.Y,
                badgeRect.Right - contentX - IosTheme.Px(5), badgeRect.Height), badgeText2,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            int textX = (int)iconRect.Right + IosTheme.Px(10);
            // The title column runs from the icon to 8 px before the badge and never shrinks below
            // 10 px, so a wide badge clips the titles with an ellipsis.
            int textW = Math.Max(10, badgeRect.Left - textX - IosTheme.Px(8));
            Font titleFont = IosTheme.F(9.25f, true); Font subFont = IosTheme.F(7.75f, false);
            int titleH = TextRenderer.MeasureText(g, "Ag", titleFont).Height;
            int subH = TextRenderer.MeasureText(g, "Ag", subFont).Height;
            int textBlock = titleH + IosTheme.Px(1) + subH;
            // Title and subtitle are centred as one block, but never start closer than 4 px to the
            // top.
            int y = Math.Max(IosTheme.Px(4), (Height - textBlock) / 2);
            TextRenderer.DrawText(g, Text, titleFont, new Rectangle(textX, y, textW, titleH + 2), IosTheme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, Subtitle, subFont, new Rectangle(textX, y + titleH + IosTheme.Px(1), textW, subH + 2), IosTheme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }

    /// <summary>
    /// Shows a coloured dot and bold text in a fully rounded capsule whose colours all come from
    /// Tone.
    /// </summary>
    public class IosStatusPill : Control
    {
        public IosTone Tone { get; set; }
        public IosStatusPill() { Height = IosTheme.Px(28); Tone = IosTone.Success; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        public void SetStatus(string text, IosTone tone)
        {
            // Only this method resizes the pill: width is the text width in the painted font plus
            // 36 px, covering the 24 px left inset for the dot and a small right margin. Setting
            // Text or Tone directly keeps the old width.
            Text = text; Tone = tone; Width = TextRenderer.MeasureText(text, IosTheme.F(9, true)).Width + IosTheme.Px(36); Invalidate();
        }
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent != null ? Parent.BackColor : IosTheme.Surface); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath p = IosTheme.Round(r, r.Height / 2f))
            {
                using (var brush = new SolidBrush(IosTheme.ToneSoft(Tone))) g.FillPath(brush, p);
                using (var pen = new Pen(IosTheme.ToneBorder(Tone), 1)) g.DrawPath(pen, p);
            }
            using (var brush = new SolidBrush(IosTheme.ToneColor(Tone))) g.FillEllipse(brush, IosTheme.Px(12), Height / 2 - IosTheme.Px(4), IosTheme.Px(8), IosTheme.Px(8));
            TextRenderer.DrawText(g, Text, IosTheme.F(9, true), new Rectangle(IosTheme.Px(24), 0, Width - IosTheme.Px(28), Height), IosTheme.ToneText(Tone), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Raises CheckedChanged only when clicked; assigning Checked starts the slide but raises no
    /// event.
    /// </summary>
    public class IosSwitch : Control
    {
        bool _checked;
        /// <summary>
        /// Knob position from 0 (off) to 1 (on), used both to place the knob and to blend the track
        /// colour.
        /// </summary>
        float _pos;
        readonly System.Windows.Forms.Timer _anim;
        public bool Checked { get { return _checked; } set { if (_checked != value) { _checked = value; _anim.Start(); } } }
        public event EventHandler CheckedChanged;
        public void SetCheckedSilently(bool value)
        {
            // Jumps straight to the end position without animating or raising CheckedChanged; a
            // running timer then finds the target reached and stops on its next tick.
            _checked = value; _pos = value ? 1f : 0f; Invalidate();
        }
        public IosSwitch()
        {
            Size = IosTheme.Px(46, 28); Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            _anim = new System.Windows.Forms.Timer(); _anim.Interval = 15;
            _anim.Tick += delegate
            {
                float target = _checked ? 1f : 0f; float step = 0.2f;
                // Moves 0.2 per 15 ms tick and snaps once within one step: from 0 the positions
                // are 0.2, 0.4, 0.6, 0.8, then 1, when the timer stops.
                if (Math.Abs(_pos - target) <= step) { _pos = target; _anim.Stop(); }
                else _pos += target > _pos ? step : -step;
                Invalidate();
            };
        }
        /// <summary>
        /// The event fires after the toggle, so handlers read the new Checked value.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Checked = !Checked; if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(1, 1, Width - 3, Height - 3);
            Color on = IosTheme.Green, off = IosTheme.SwitchOff;
            Color track = IosTheme.Blend(on, off, _pos);
            // A disabled switch keeps its position but its track is washed halfway toward the
            // surface colour.
            if (!Enabled) track = IosTheme.Blend(track, IosTheme.Surface, 0.5f);
            using (GraphicsPath p = IosTheme.Round(r, r.Height / 2))
            using (var brush = new SolidBrush(track)) g.FillPath(brush, p);
            float pad = 2f * IosTheme.S;
            float knob = r.Height - 2 * pad;
            // At scale 1 and size 46 by 28, r is 43 by 25, the knob is 21 and travel is 18, so x
            // runs from 3 off to 21 on.
            float x = r.X + pad + (r.Width - knob - 2 * pad) * _pos;
            RectangleF k = new RectangleF(x, r.Y + pad, knob, knob);
            using (var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillEllipse(shadow, k.X, k.Y + 1, k.Width, k.Height);
            using (var brush = new SolidBrush(Color.White)) g.FillEllipse(brush, k);
        }
        protected override void Dispose(bool disposing) { if (disposing) _anim.Dispose(); base.Dispose(disposing); }
    }

    public class IosTextField : Panel
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Exposed so callers read and edit the text directly; the panel only handles layout and
        /// the outline.
        /// </summary>
        public TextBox Box { get; private set; }
        public IosTextField(string cue, Font font)
        {
            // Height is set before Box exists, which can trigger layout early, so OnLayout must
            // tolerate a null Box.
            Height = IosTheme.Px(38);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Box = new TextBox(); Box.BorderStyle = BorderStyle.None; Box.Font = font;
            Box.BackColor = IosTheme.FieldBg; Box.ForeColor = IosTheme.TextPrimary;
            Controls.Add(Box);
            // The cue text is sent each time the box gets a native handle, so a recreated handle
            // receives it again.
            Box.HandleCreated += delegate { SendMessage(Box.Handle, 0x1501, (IntPtr)1, cue); };
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
            // Clicks on the panel's padding move focus into the box.
            Click += delegate { Box.Focus(); };
        }
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (Box != null)
            {
                // The box is inset 12 px from the left and centred vertically, with width reduced
                // by 24 px but never below 20.
                Box.Location = new Point(IosTheme.Px(12), (Height - Box.Height) / 2);
                Box.Width = Math.Max(20, Width - IosTheme.Px(24));
            }
        }
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent != null ? Parent.BackColor : IosTheme.Surface); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = IosTheme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), IosTheme.Px(10)))
            {
                using (var brush = new SolidBrush(IosTheme.FieldBg)) g.FillPath(brush, p);
                // The accent outline appears only while the inner box has focus; its width grows
                // with the scale but never drops below 1.5.
                if (Box != null && Box.Focused)
                {
                    using (var pen = new Pen(IosTheme.Accent, Math.Max(1.5f, 1.5f * IosTheme.S))) g.DrawPath(pen, p);
                }
            }
        }
    }
}
