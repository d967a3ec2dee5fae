/*
 * The flat themed dialog button of the printer dialogs (accent fill when primary, surface
 * otherwise), moved here from PCQA_TestCare.cs; the hub's SuiteButtons paints it first when it is
 * attached to a themed window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    // =================================================
    //  THEMED DIALOG BUTTON — flat themed button
    // =================================================
    internal class ThemedDialogButton : Button
    {
        /// <summary>
        /// Set once in the constructor. Primary buttons use the accent fill with white bold text;
        /// others use the surface colors.
        /// </summary>
        private readonly bool _primary;
        /// <summary>
        /// Hover and press state tracked from mouse events. Each change calls Invalidate so OnPaint
        /// picks the matching colors.
        /// </summary>
        private bool _hover, _down;

        internal bool SuitePrimary { get { return _primary; } }

        public ThemedDialogButton(bool primary)
        {
            _primary = primary;
            // Flat style with UseVisualStyleBackColor off keeps the base Button from drawing a
            // system face. UserPaint then hands all drawing to OnPaint.
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so dragging off while holding the button does not
        /// leave it drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        /// <summary>
        /// Releasing any mouse button clears _down, while only a left press sets it.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e)
        {
            // Shows the hand cursor only while enabled, and repaints to switch to or from the
            // disabled colors.
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }
        /// <summary>
        /// Focus changes repaint so the dotted focus ring appears and disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        /// <summary>
        /// Clears to the parent's color so the area outside the rounded corners matches what is
        /// behind the button. With no parent it falls back to the canvas color.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            Color parentBg = Parent != null ? Parent.BackColor : IosTheme.Canvas;
            pevent.Graphics.Clear(parentBg);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // SuiteButtons.Paint gets the first chance to draw. When it returns true, all of the
            // themed drawing below is skipped.
            if (SuiteButtons.Paint(this, e.Graphics)) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color parentBg = Parent != null ? Parent.BackColor : IosTheme.Canvas;
            g.Clear(parentBg);

            // Inset 0.5px from edge so AA pen stroke lands fully inside the control.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // A button under 4 px in either direction shows only the parent color.
            if (r.Width < 4 || r.Height < 4) return;

            Color fill, fg, border;
            // Disabled buttons look the same whether primary or not. Enabled primary buttons cycle
            // pressed, hover and normal accent shades, with the border equal to the fill so no
            // outline shows. Enabled secondary buttons use a surface fill that turns to the field
            // color when pressed, with an accent border on hover.
            if (_primary)
            {
                if (!Enabled) { fill = IosTheme.FieldBg; fg = IosTheme.TextMuted; border = IosTheme.Separator; }
                else
                {
                    fill = _down ? IosTheme.AccentDark : (_hover ? IosTheme.AccentHover : IosTheme.Accent);
                    fg = Color.White;
                    border = fill;
                }
            }
            else
            {
                if (!Enabled) { fill = IosTheme.FieldBg; fg = IosTheme.TextMuted; border = IosTheme.Separator; }
                else
                {
                    fill = _down ? IosTheme.FieldBg : (_hover ? IosTheme.SurfaceHover : IosTheme.Surface);
                    fg = IosTheme.TextPrimary;
                    border = _hover ? IosTheme.Accent : IosTheme.Separator;
                }
            }

            float radius = IosTheme.Px(8);
            using (GraphicsPath path = IosTheme.Round(r, radius))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                using (Pen p = new Pen(border, 1f)) g.DrawPath(p, path);
                // The focus ring is inset 2 px inside the border with a slightly smaller radius,
                // never below 2. It is white on primary buttons so it shows against the accent
                // fill, and ShowFocusCues hides it when the window is not showing keyboard cues.
                if (Focused && ShowFocusCues)
                {
                    RectangleF rr = new RectangleF(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
                    using (GraphicsPath p2 = IosTheme.Round(rr, Math.Max(2, IosTheme.Px(6))))
                    using (Pen fp = new Pen(_primary ? Color.White : IosTheme.Accent, 1f))
                    {
                        fp.DashStyle = DashStyle.Dot;
                        g.DrawPath(fp, p2);
                    }
                }
            }

            Font f = _primary ? IosTheme.F(9.25f, true) : IosTheme.F(9.25f);
            // Text stays on one line and is centered. It keeps 6 scaled pixels of margin on each
            // side, is at least 10 px wide, and is cut with an ellipsis when too long.
            TextRenderer.DrawText(g, Text, f,
                new Rectangle(IosTheme.Px(6), 0, Math.Max(10, Width - IosTheme.Px(12)), Height), fg,
                TextFormatFlags.SingleLine | TextFormatFlags.Left |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
                TextFormatFlags.HorizontalCenter);
        }
    }
}
