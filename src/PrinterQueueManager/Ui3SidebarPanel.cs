/*
 * Fills a panel's background with a vertical gradient between the theme's sidebar top and bottom
 * colours, and draws a one-pixel dark line down its right edge.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    // Sidebar สี gradient
    public class Ui3SidebarPanel : Panel
    {
        public Ui3SidebarPanel()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Rectangle r = ClientRectangle;
            // Skips painting when the panel is collapsed, because a gradient brush cannot be built
            // on an empty rectangle.
            if (r.Width <= 0 || r.Height <= 0)
                return;
            using (var br = new LinearGradientBrush(r, Ui3Theme.SidebarTop, Ui3Theme.SidebarBottom, 90f))
                e.Graphics.FillRectangle(br, r);
            using (var pen = new Pen(Color.FromArgb(30, 41, 59), 1f))
                e.Graphics.DrawLine(pen, r.Right - 1, 0, r.Right - 1, r.Bottom);
        }
    }
}
