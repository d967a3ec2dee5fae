/*
 * Draws two sidebar widgets by hand and holds one colour record for status pills. Ui3NavButton
 * paints a menu entry from three inputs: the active flag set through SetActive, a hover flag kept
 * by the mouse enter and leave handlers, and an optional badge set through SetBadge. Each of these
 * changes calls Invalidate, so OnPaint redraws from the current fields. OnPaint lays the entry out
 * from left to right: a highlight, an icon, the label, and on the right a badge whose width
 * decides how much room the label keeps. Ui3PillLabel paints a rounded status tag, and SetStyle
 * derives its width from the text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    // ปุ่มเมนูด้านซ้าย — รูปแบบ UI3 พร้อม badge
    public class Ui3NavButton : Control
    {
        /// <summary>
        /// Only the mouse enter and leave handlers set this; OnPaint reads it to choose the hover
        /// fill and the colours.
        /// </summary>
        private bool _hover;
        /// <summary>
        /// These fonts are shared by every button and never disposed here; OnPaint compares each
        /// fitted font against them before disposing it.
        /// </summary>
        private static readonly Font NavFontRegular = new Font("Segoe UI", 9.25f, FontStyle.Regular);
        private static readonly Font NavFontBold = new Font("Segoe UI", 9.25f, FontStyle.Bold);
        private static readonly Font NavBadgeFont = new Font("Segoe UI", 7.75f, FontStyle.Bold);

        public Ui3Icon Icon { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// An empty string means no badge, since OnPaint tests IsNullOrEmpty. This setter does not
        /// repaint, while SetBadge does.
        /// </summary>
        private string _badgeText;
        public string BadgeText
        {
            get { return _badgeText; }
            set { _badgeText = value; }
        }

        public Color BadgeBackColor { get; set; }

        public Ui3NavButton()
        {
            Icon = Ui3Icon.Printer;
            _badgeText = "";
            BadgeBackColor = Ui3Theme.WarningAccent;
            Height = 42;
            Font = NavFontRegular;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// Repaints only when the state actually changes, and swaps between the shared regular and
        /// bold fonts at the same time. Setting IsActive directly changes neither the font nor
        /// triggers a repaint.
        /// </summary>
        public void SetActive(bool active)
        {
            if (IsActive != active)
            {
                IsActive = active;
                Font = active ? NavFontBold : NavFontRegular;
                Invalidate();
            }
        }

        /// <summary>
        /// Null text becomes empty, which hides the badge on the next paint.
        /// </summary>
        public void SetBadge(string text, Color bg)
        {
            _badgeText = text ?? "";
            BadgeBackColor = bg;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // hp is the side inset of the highlight. For example, with hp 12 on a button 200 px
            // wide and 42 px tall, rc starts at 12,2 and is 176 x 38.
            float layoutScale = Ui3Theme.GetLayoutScale(g, Height, 42);
            int hp = Ui3Theme.Scale(layoutScale, 12);
            Rectangle rc = new Rectangle(hp, 2, Width - hp * 2, Height - 4);
            // The highlight is skipped when the button is narrower than twice the inset, because a
            // gradient brush cannot be built on an empty rectangle.
            bool drawnHighlight = rc.Width > 0 && rc.Height > 0;

            if (IsActive && drawnHighlight)
            {
                using (GraphicsPath path = Ui3Theme.CreateRoundedRect(rc, Ui3Theme.Scale(layoutScale, 10)))
                using (var br = new LinearGradientBrush(rc, Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), 0f))
                    g.FillPath(br, path);
                // The accent bar sits at the highlight's left edge and is inset from the top and
                // bottom. With an inset of 9 on a 42 px button it is 24 px tall, and it is left
                // out when the inset leaves no height.
                int accW = Ui3Theme.Scale(layoutScale, 4);
                int accInsetY = Ui3Theme.Scale(layoutScale, 9);
                Rectangle accRect = new Rectangle(hp, accInsetY, accW, Height - accInsetY * 2);
                if (accRect.Height > 0)
                {
                    using (GraphicsPath path2 = Ui3Theme.CreateRoundedRect(accRect, Ui3Theme.Scale(layoutScale, 2)))
                    using (var br2 = new SolidBrush(Ui3Theme.SidebarActiveAccent))
                        g.FillPath(br2, path2);
                }
            }
            else if (_hover && drawnHighlight)
            {
                using (GraphicsPath path = Ui3Theme.CreateRoundedRect(rc, Ui3Theme.Scale(layoutScale, 10)))
                using (var br = new SolidBrush(Ui3Theme.SidebarHover))
                    g.FillPath(br, path);
            }

            // Hover turns the label white, like the active state, but gives the icon the accent
            // colour instead, so hover and active still look different.
            Color textColor = IsActive
                ? Color.White
                : _hover
                    ? Color.White
                    : Ui3Theme.SidebarText;
            Color iconColor = IsActive
                ? Color.White
                : _hover
                    ? Ui3Theme.SidebarActiveAccent
                    : Ui3Theme.SidebarTextMuted;

            int pad = Ui3Theme.Scale(layoutScale, 26);
            // The icon is capped at Height - 8 (but never below 8) so it fits short buttons. It is
            // centred vertically at a fixed scaled left offset.
            int iconSize = Math.Min(Ui3Theme.Scale(layoutScale, 16), Math.Max(8, Height - 8));
            Ui3IconPainter.DrawIcon(g, Icon, new RectangleF(pad, (Height - iconSize) / 2f, iconSize, iconSize), iconColor);

            // This is the space kept free to the right of the label. When a badge is present it
            // widens below, so the label's ellipsis stops before the badge.
            int rightReserve = Ui3Theme.Scale(layoutScale, 18);
            if (!string.IsNullOrEmpty(_badgeText))
            {
                // The fitted font may be a new instance; the finally block disposes it unless it
                // is the shared badge font, even if drawing throws.
                Font badgeFont = Ui3Theme.FitFont(g, _badgeText, NavBadgeFont, 0, Height - 6, 0.75f);
                try
                {
                    Size btxt = TextRenderer.MeasureText(g, _badgeText, badgeFont);
                    // The badge is at least the scaled 22 wide, otherwise the text width plus 10.
                    // At base values, text 14 wide gives max(22, 24) = 24. Its height is capped at
                    // Height - 4 (at least 4) so it stays inside the button.
                    int badgeW = Math.Max(Ui3Theme.Scale(layoutScale, 22), btxt.Width + Ui3Theme.Scale(layoutScale, 10));
                    int badgeH = Math.Min(Math.Max(Ui3Theme.Scale(layoutScale, 20), btxt.Height + 2), Math.Max(4, Height - 4));
                    // The badge's right edge sits a scaled 22 from the button's right. A corner
                    // radius of half its height gives fully round ends.
                    Rectangle badgeRc = new Rectangle(Width - Ui3Theme.Scale(layoutScale, 22) - badgeW, (Height - badgeH) / 2, badgeW, badgeH);
                    using (GraphicsPath bp = Ui3Theme.CreateRoundedRect(badgeRc, badgeH / 2))
                    using (var bb = new SolidBrush(BadgeBackColor))
                        g.FillPath(bb, bp);
                    TextRenderer.DrawText(g, _badgeText, badgeFont, badgeRc, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    // The extra 28 is the badge's 22 right margin plus a 6 gap between the label
                    // and the badge.
                    rightReserve = badgeW + Ui3Theme.Scale(layoutScale, 28);
                }
                finally
                {
                    if (badgeFont != NavBadgeFont)
                        badgeFont.Dispose();
                }
            }

            int labelX = Ui3Theme.Scale(layoutScale, 50);
            // The label starts past the icon. Its width never drops below 10, even when the badge
            // reserve takes all the space, so long text is cut with an ellipsis.
            Rectangle textRc = new Rectangle(labelX, 0, Math.Max(10, Width - labelX - rightReserve), Height);
            Font fitted = Ui3Theme.FitFont(g, Text, Font, textRc.Width, Height - 2, 0.8f);
            try
            {
                TextRenderer.DrawText(g, Text, fitted, textRc, textColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            finally
            {
                // Font may be a shared static or one assigned by a caller; only a different font
                // returned by FitFont is disposed.
                if (fitted != Font) fitted.Dispose();
            }
        }
    }

    // ป้ายสถานะแบบ pill
    public class Ui3PillLabel : Control
    {
        public Color PillBackColor { get; set; }
        public Color PillForeColor { get; set; }
        public Color PillBorderColor { get; set; }
        public Color DotColor { get; set; }
        public bool ShowDot { get; set; }

        public Ui3PillLabel()
        {
            PillBackColor = Ui3Theme.SuccessSoft;
            PillForeColor = Ui3Theme.Success;
            PillBorderColor = Ui3Theme.SuccessBorder;
            DotColor = Ui3Theme.Success;
            ShowDot = true;
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            Height = 28;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// Derives the width from the text: at least 70, otherwise the text width plus 32 with the
        /// dot or plus 20 without it. For example, text measuring 50 with the dot gives 82. ShowDot
        /// is read at call time, so it must be set before this call.
        /// </summary>
        public void SetStyle(string text, Color bg, Color fg, Color border, Color dot)
        {
            Text = text ?? "";
            PillBackColor = bg;
            PillForeColor = fg;
            PillBorderColor = border;
            DotColor = dot;
            Width = Math.Max(70, TextRenderer.MeasureText(Text, Font).Width + (ShowDot ? 32 : 20));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the control so the border's right and bottom
            // edges fall inside it. A radius of half the height rounds the ends fully.
            Rectangle outer = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Ui3Theme.CreateRoundedRect(outer, outer.Height / 2))
            using (var bg = new SolidBrush(PillBackColor))
            using (var pen = new Pen(PillBorderColor))
            {
                g.FillPath(bg, path);
                g.DrawPath(pen, path);
            }
            // The dot is 8 px wide at x 10, centred vertically (y 10 at height 28). The text moves
            // from x 10 to x 22 to clear it and keeps an 8 px right margin.
            int textX = 10;
            if (ShowDot)
            {
                using (var dot = new SolidBrush(DotColor))
                    g.FillEllipse(dot, 10, (Height - 8) / 2, 8, 8);
                textX = 22;
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(textX, 0, Width - textX - 8, Height), PillForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Bundles back, fore and border colours in the same order as SetStyle's first three colour
    /// arguments.
    /// </summary>
    public class Ui3PillStyle
    {
        public Color BackColor;
        public Color ForeColor;
        public Color BorderColor;

        public Ui3PillStyle(Color bg, Color fg, Color border)
        {
            BackColor = bg;
            ForeColor = fg;
            BorderColor = border;
        }
    }
}
