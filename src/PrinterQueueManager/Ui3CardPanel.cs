/*
 * The UI 3 card: a panel painted as a rounded Surface card with a thin border on the parent's
 * background. SyncThemeSurface picks up the palette after Ui3Theme.SetDarkMode. Derived cards
 * (Ui3StatCard) call base.OnPaint first and draw on top.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    public class Ui3CardPanel : Panel
    {
        int _radius = 12;

        public int CornerRadius
        {
            get { return _radius; }
            set { _radius = value; Invalidate(); }
        }

        public Ui3CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui3Theme.Surface;
        }

        /// <summary>Takes the current palette's surface for the card and its children, then repaints.</summary>
        public void SyncThemeSurface()
        {
            BackColor = Ui3Theme.Surface;
            Invalidate(true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Outside the rounded corners the parent's colour shows.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Ui3Theme.Canvas);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (Width <= 2 || Height <= 2) return;
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Ui3Theme.CreateRoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), _radius))
            using (var fill = new SolidBrush(BackColor))
            using (var border = new Pen(Ui3Theme.Border, 1f))
            {
                g.FillPath(fill, p);
                g.DrawPath(border, p);
            }
            g.SmoothingMode = old;
            base.OnPaint(e);
        }
    }
}
