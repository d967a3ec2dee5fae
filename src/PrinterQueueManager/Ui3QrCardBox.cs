/*
 * Shows a shop's QR image in a rounded card, or a dashed placeholder with an icon and three short
 * prompt lines when no image is set. SetQrImage takes ownership of the bitmap: it disposes any
 * previous one, and Dispose releases the current one along with the control. Mouse enter and leave
 * flip a hover flag that recolours the border, the icon and the first prompt line. OnPaint
 * branches on whether an image is held. The placeholder branch scales its layout to the control's
 * size and falls back to a compact layout when the normal one would overflow.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    // กรอบ QR
    public class Ui3QrCardBox : Control
    {
        private Bitmap _qrImage;
        private bool _hover;

        /// <summary>
        /// Returns the held instance, which the box still owns and disposes when the image is
        /// replaced or the control is disposed.
        /// </summary>
        public Bitmap QrImage { get { return _qrImage; } }
        public bool HasQr { get { return _qrImage != null; } }

        public Ui3QrCardBox()
        {
            Size = new Size(146, 146);
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// Disposes the previous bitmap before storing the new one, so the old one must not be used
        /// afterwards. Passing null clears the image and brings back the placeholder.
        /// </summary>
        public void SetQrImage(Bitmap bmp)
        {
            if (_qrImage != null)
            {
                _qrImage.Dispose();
                _qrImage = null;
            }
            _qrImage = bmp;
            Invalidate();
        }

        /// <summary>
        /// Releases the held bitmap only on a managed dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _qrImage != null)
            {
                _qrImage.Dispose();
                _qrImage = null;
            }
            base.Dispose(disposing);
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
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The rectangle is inset 1 px and shrunk by 3 px so the border stays inside the
            // control. If either side is 4 px or less, nothing is drawn.
            Rectangle outer = new Rectangle(1, 1, Width - 3, Height - 3);
            if (outer.Width <= 4 || outer.Height <= 4)
                return;
            using (GraphicsPath path = Ui3Theme.CreateRoundedRect(outer, 12))
            {
                if (_qrImage != null)
                {
                    using (var bg = new SolidBrush(Color.White))
                        g.FillPath(bg, path);
                    // The image area keeps a 9 px margin on every side, so a 146 px square control
                    // gives 128 x 128. The image is drawn in the rectangle FitRect returns for its
                    // size inside that area.
                    Rectangle qrRc = new Rectangle(9, 9, Width - 18, Height - 18);
                    Rectangle drawRc = Ui3BrandLogoBox.FitRect(_qrImage.Width, _qrImage.Height, qrRc);
                    g.DrawImage(_qrImage, drawRc);
                    Color brd = _hover ? Ui3Theme.Primary : Color.FromArgb(203, 213, 225);
                    using (var pen = new Pen(brd, _hover ? 1.8f : 1.1f))
                        g.DrawPath(pen, path);
                    return;
                }
                using (var bg = new SolidBrush(Ui3Theme.SurfaceSubtle))
                    g.FillPath(bg, path);
                Color col = _hover ? Ui3Theme.Primary : Ui3Theme.BorderStrong;
                using (var pen = new Pen(col, 1.3f))
                {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawPath(pen, path);
                }
                // The scale is taken from the shorter side, measured against a 144 px reference.
                float layoutScale = Ui3Theme.GetLayoutScale(g, Math.Min(Width, Height), 144);
                // The text width leaves a scaled 6 on each side and is at least 10. At base
                // values, a 146 px wide box gives 134.
                int innerW = Math.Max(10, Width - Ui3Theme.Scale(layoutScale, 6) * 2);
                using (Font fBold = new Font("Segoe UI", 8.25f, FontStyle.Bold))
                using (Font fSec = new Font("Segoe UI", 7.5f, FontStyle.Regular))
                {
                    Font fitBold = Ui3Theme.FitFont(g, "วาง shop_qr.png", fBold, innerW, 0, 0.6f);
                    Size m1 = Ui3Theme.MeasureLine(g, "หรือคลิกใส่รูป QR", fSec);
                    Size m2 = Ui3Theme.MeasureLine(g, "Line แจ้งซ่อมร้าน", fSec);
                    // The secondary font is fitted against whichever of the two lines measures
                    // wider, so the same font fits both.
                    string sec = m1.Width >= m2.Width ? "หรือคลิกใส่รูป QR" : "Line แจ้งซ่อมร้าน";
                    Font fitSec = Ui3Theme.FitFont(g, sec, fSec, innerW, 0, 0.6f);
                    // The finally block disposes fitted fonts that differ from the local base
                    // fonts; the using blocks dispose the base fonts.
                    try
                    {
                        Size fbMeasure = Ui3Theme.MeasureLine(g, "วาง shop_qr.png", fitBold);
                        int h1 = fbMeasure.Height;
                        int h2 = Ui3Theme.MeasureLine(g, "หรือคลิกใส่รูป QR", fitSec).Height;
                        int iconSz = Ui3Theme.Scale(layoutScale, 36);
                        int gap1 = Ui3Theme.Scale(layoutScale, 8);
                        int lineH1 = Math.Max(Ui3Theme.Scale(layoutScale, 20), h1);
                        int gap2 = Ui3Theme.Scale(layoutScale, 2);
                        int lineH2 = Math.Max(Ui3Theme.Scale(layoutScale, 18), h2);
                        int lineH3 = Math.Max(Ui3Theme.Scale(layoutScale, 20), h2);
                        int topPad = Ui3Theme.Scale(layoutScale, 22);
                        // At base values the stack is 36+8+20+2+18+20 = 104 px, and with the 22 px
                        // top pad it needs 126 px, which fits a 146 px box.
                        int contentH = iconSz + gap1 + lineH1 + gap2 + lineH2 + lineH3;
                        // The compact layout shrinks lines to their measured heights, drops the
                        // small gap, shrinks the icon to the space left (at least 16) and centres
                        // the stack. For example, with Height 80, h1 15, h2 13 and gap1 4, the
                        // text takes 41, the icon is min(36, 27) = 27, the content is 72 and the
                        // top pad is 4.
                        if (topPad + contentH > Height - 3)
                        {
                            lineH1 = h1;
                            gap2 = 0;
                            lineH2 = h2;
                            lineH3 = h2;
                            gap1 = Math.Max(2, gap1 / 2);
                            int textSum = lineH1 + lineH2 + lineH3;
                            iconSz = Math.Max(16, Math.Min(iconSz, Height - 8 - gap1 - textSum));
                            contentH = iconSz + gap1 + textSum;
                            topPad = Math.Max(2, (Height - contentH) / 2);
                        }
                        Ui3IconPainter.DrawIcon(g, Ui3Icon.QrCode, new RectangleF((Width - iconSz) / 2f, topPad, iconSz, iconSz), _hover ? Ui3Theme.Primary : Ui3Theme.TextMuted);
                        // Each line's top is accumulated downward from the top pad.
                        int segTop = topPad + iconSz + gap1;
                        int y2 = segTop + lineH1 + gap2;
                        int y3 = y2 + lineH2;
                        int textX = (Width - innerW) / 2;
                        TextRenderer.DrawText(g, "วาง shop_qr.png", fitBold, new Rectangle(textX, segTop, innerW, lineH1), _hover ? Ui3Theme.Primary : Ui3Theme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                        TextRenderer.DrawText(g, "หรือคลิกใส่รูป QR", fitSec, new Rectangle(textX, y2, innerW, Math.Max(lineH2, lineH3)), Ui3Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                        TextRenderer.DrawText(g, "Line แจ้งซ่อมร้าน", fitSec, new Rectangle(textX, y3, innerW, lineH3), Ui3Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                    }
                    finally
                    {
                        if (fitBold != fBold) fitBold.Dispose();
                        if (fitSec != fSec) fitSec.Dispose();
                    }
                }
            }
        }
    }
}
