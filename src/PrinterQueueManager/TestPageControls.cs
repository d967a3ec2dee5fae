/*
 * Provides reusable Windows Forms pieces that paint themselves: plain records for a test question
 * and a test set, and custom controls drawn with the IosTheme and Ui3Theme palettes instead of the
 * system look. Most controls turn on user painting and double buffering, then redraw everything in
 * OnPaint from public fields, so setting a field does not repaint by itself. VStack supplies the
 * stacking rule that TintCard inherits: each child is measured through IMeasure when it implements
 * it, then placed top to bottom. Ui3BadgeGrid draws over chosen grid cells, and Ui3BrandLogoBox
 * draws a small tile, using FitRect to size a custom logo inside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// Holds the text for one question: the question, a hint, and a problem title with its fix. The
    /// constructor stores each argument as given, nulls included.
    /// </summary>
    public class TestQuestion
    {
        public string Question;
        public string Hint;
        public string ProblemTitle;
        public string ProblemFix;
        public TestQuestion(string q, string hint, string problem, string fix)
        {
            Question = q; Hint = hint; ProblemTitle = problem; ProblemFix = fix;
        }
    }

    // =================================================
    //  METADATA ของแต่ละชุดทดสอบ
    // =================================================

    public class TestSetInfo
    {
        /// <summary>
        /// Plain data with no defaults set here. TileColor starts as Color.Empty, and Kind and Icon
        /// start at their enum's zero value until assigned.
        /// </summary>
        public TestKind Kind;
        public string Title;
        public string Description;
        public int Pages;
        public string Ink;
        public bool Recommended;
        public Ui3Icon Icon;
        public Color TileColor;
    }

    // =================================================
    //  TEST STEP HEADER — แถบหัวในหน้าทดสอบ
    //  (progress dots + bubble ไอคอน + ชื่อ/รายละเอียด)
    // =================================================

    public class TestStepHeader : Control
    {
        public IosTone Tone = IosTone.Success;
        public Ui3Icon StepIcon = Ui3Icon.Check;
        public string Title = "";
        public string Subtitle = "";
        public int QIndex = -1;   // -1 = ไม่มีแถบความคืบหน้า
        /// <summary>
        /// Divisor for the fill fraction and the second number in the label. It is only read when
        /// QIndex is zero or more.
        /// </summary>
        public int QCount = 0;
        public bool Centered = false;

        /// <summary>
        /// UserPaint with AllPaintingInWmPaint lets OnPaint draw the whole control, including the
        /// canvas clear. ResizeRedraw repaints on every size change because the whole layout
        /// depends on Width.
        /// </summary>
        public TestStepHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Background painting is folded into this call, so clearing to the canvas first is
            // what wipes the previous frame.
            g.Clear(IosTheme.Canvas);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // top is the y where the bubble starts. It moves down to 42 scaled pixels only when
            // the progress bar is drawn.
            int top = 0;

            // --- แถบความคืบหน้า ---
            if (QIndex >= 0)
            {
                // The label uses QIndex + 1, so index 0 reads as question 1 of QCount.
                TextRenderer.DrawText(g, string.Format("ข้อ {0} จาก {1}", QIndex + 1, QCount),
                    IosTheme.F(8.5f), new Rectangle(0, 0, Width, IosTheme.Px(18)),
                    IosTheme.TextSecondary, TextFormatFlags.NoPrefix);
                // The track spans the width minus one pixel so the antialiased edge is not
                // clipped. It is 5 scaled pixels tall at y 22.
                RectangleF r = new RectangleF(0, IosTheme.Px(22), Width - 1, IosTheme.Px(5));
                using (GraphicsPath p = IosTheme.Round(r, 2.5f))
                using (SolidBrush b = new SolidBrush(IosTheme.FieldBg)) g.FillPath(b, p);
                // Fill length follows the one-based position. On a 401 px control with QIndex 2
                // and QCount 5, w = 400 * 3 / 5 = 240, so the last question fills the track
                // completely.
                float w = (Width - 1) * (QIndex + 1) / (float)QCount;
                RectangleF r2 = new RectangleF(0, IosTheme.Px(22), w, IosTheme.Px(5));
                using (GraphicsPath p = IosTheme.Round(r2, 2.5f))
                using (SolidBrush b = new SolidBrush(IosTheme.Accent)) g.FillPath(b, p);
                top = IosTheme.Px(42);
            }

            // --- bubble ไอคอน + ข้อความ ---
            int bs = Centered ? IosTheme.Px(68) : IosTheme.Px(52);
            Rectangle bubble = Centered ? new Rectangle((Width - bs) / 2, top, bs, bs)
                                        : new Rectangle(0, top, bs, bs);
            using (SolidBrush b = new SolidBrush(IosTheme.ToneSoft(Tone)))
                g.FillEllipse(b, bubble);
            // The icon is inset by a quarter of the bubble on each side. A 52 px bubble gets a 13
            // px pad and a 26 px icon.
            int pad = bs / 4;
            Ui3IconPainter.DrawIcon(g, StepIcon,
                new RectangleF(bubble.X + pad, bubble.Y + pad, bs - 2 * pad, bs - 2 * pad),
                IosTheme.ToneColor(Tone));

            // WordBreak lets long titles and subtitles wrap inside their rectangles. NoPrefix
            // keeps ampersands literal.
            TextFormatFlags tf = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak |
                (Centered ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left);
            if (Centered)
            {
                // The title sits 12 scaled pixels below the bubble. The subtitle starts 32 below
                // the title's top, keeps 10 scaled pixels of margin on each side, and takes the
                // remaining height.
                int ty = bubble.Bottom + IosTheme.Px(12);
                TextRenderer.DrawText(g, Title, IosTheme.F(14, true),
                    new Rectangle(0, ty, Width, IosTheme.Px(30)), IosTheme.TextPrimary, tf);
                TextRenderer.DrawText(g, Subtitle, IosTheme.F(9.5f),
                    new Rectangle(IosTheme.Px(10), ty + IosTheme.Px(32),
                        Width - IosTheme.Px(20), Height - ty - IosTheme.Px(32)),
                    IosTheme.TextSecondary, tf);
            }
            else
            {
                int tx = bubble.Right + IosTheme.Px(14);
                TextRenderer.DrawText(g, Title, IosTheme.F(13, true),
                    new Rectangle(tx, top + 2, Width - tx, 52), IosTheme.TextPrimary, tf);
                // The left-aligned title can wrap onto several lines. Its height, measured with
                // the same font, flags and width, decides where the subtitle starts instead of a
                // fixed offset.
                Size titleSize = TextRenderer.MeasureText(g, Title, IosTheme.F(13, true),
                    new Size(Width - tx, 200), tf);
                TextRenderer.DrawText(g, Subtitle, IosTheme.F(9.25f),
                    new Rectangle(tx, top + 4 + titleSize.Height, Width - tx,
                        Height - top - titleSize.Height), IosTheme.TextSecondary, tf);
            }
        }
    }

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

    // =================================================
    //  VSTACK — วางลูกเรียงแนวตั้งแบบ autolayout
    // =================================================

    public class VStack : Panel, IMeasure
    {
        /// <summary>
        /// Space between two shown children only; there is none before the first child or after the
        /// last.
        /// </summary>
        public int Gap;
        public VStack()
        {
            Gap = IosTheme.Px(8);
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }
        /// <summary>
        /// Children that implement IMeasure report a height for the given width, which lets
        /// wrapping content grow. Any other control keeps its current Height.
        /// </summary>
        public static int HeightOf(Control c, int width)
        {
            IMeasure m = c as IMeasure;
            return (m != null) ? m.MeasureHeight(width) : c.Height;
        }
        /// <summary>
        /// Computes the height needed at a given outer width, using the same skip rules as
        /// OnLayout, so a parent can size this stack before it is laid out. With padding 12 top and
        /// bottom, gap 8 and children of 30, 0 and 40, the result is 12 + 30 + 8 + 40 + 12 = 102.
        /// </summary>
        public virtual int MeasureHeight(int width)
        {
            int iw = width - Padding.Horizontal, y = Padding.Top, n = 0;
            foreach (Control c in Controls)
            {
                // A string Tag of "hidden" removes the child from the stack even if it reports a
                // height.
                if ((c.Tag as string) == "hidden") continue;
                int h = HeightOf(c, iw);
                if (h <= 0) continue;
                if (n > 0) y += Gap;
                y += h; n++;
            }
            return y + Padding.Bottom;
        }
        /// <summary>
        /// Places children in Controls order at the left padding and full inner width, and sets
        /// Visible on each one. Children tagged hidden or measuring zero or less are hidden, and
        /// all others are shown, so a child hidden elsewhere becomes visible again here.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            int iw = Width - Padding.Horizontal, y = Padding.Top, n = 0;
            foreach (Control c in Controls)
            {
                if ((c.Tag as string) == "hidden") { c.Visible = false; continue; }
                int h = HeightOf(c, iw);
                if (h <= 0) { c.Visible = false; continue; }
                c.Visible = true;
                if (n > 0) y += Gap;
                c.SetBounds(Padding.Left, y, iw, h);
                y += h; n++;
            }
        }
    }

    // =================================================
    //  TINT CARD — การ์ดโทนสี (step / note banner)
    // =================================================

    public class TintCard : VStack
    {
        /// <summary>
        /// Fill is the card color. Border stays Color.Empty unless set, and while it is empty no
        /// outline is drawn.
        /// </summary>
        public Color Fill;
        public Color Border;
        public TintCard(Color fill)
        {
            Fill = fill;
            // BackColor also takes the fill, so children that inherit their parent's back color
            // blend into the card rather than the canvas.
            BackColor = fill;
            Border = Color.Empty;
            Padding = IosTheme.Pad(14, 12, 14, 12);
        }
        /// <summary>
        /// Paints the parent's color first so the corners outside the 12 scaled pixel radius match
        /// the surroundings. It then draws the rounded fill and the optional one-pixel border, and
        /// a card under 4 px in either direction gets only the parent color.
        /// </summary>
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : IosTheme.Canvas);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            if (r.Width < 4 || r.Height < 4) return;
            using (System.Drawing.Drawing2D.GraphicsPath p = IosTheme.Round(r, IosTheme.Px(12)))
            {
                using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(Fill))
                    g.FillPath(b, p);
                if (!Border.IsEmpty)
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(Border))
                        g.DrawPath(pen, p);
            }
        }
    }

    // =================================================
    //  UI3 BADGE GRID — DataGridView that draws pill badges in marked cells/columns
    // =================================================

    public class Ui3BadgeGrid : DataGridView
    {
        /// <summary>
        /// Column names, matched without regard to case, whose cells always draw as pills even
        /// without a style in the cell Tag.
        /// </summary>
        public HashSet<string> PillColumns { get; private set; }

        /// <summary>
        /// Fixes a read-only, full-row-select look with no row adding or deleting and fixed header
        /// and row heights, then applies the current Ui3Theme colors.
        /// </summary>
        public Ui3BadgeGrid()
        {
            PillColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DoubleBuffered = true;
            BorderStyle = BorderStyle.None;
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            RowHeadersVisible = false;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            ReadOnly = true;
            MultiSelect = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            EnableHeadersVisualStyles = false;
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            ColumnHeadersHeight = 38;
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.75f, FontStyle.Bold);
            ColumnHeadersDefaultCellStyle.Padding = new Padding(10, 0, 8, 0);
            DefaultCellStyle.Font = new Font("Segoe UI", 9.25f, FontStyle.Regular);
            DefaultCellStyle.Padding = new Padding(10, 4, 8, 4);
            RowTemplate.Height = 40;
            ApplyTheme();
        }

        /// <summary>
        /// Copies the Ui3Theme palette into the grid and its default cell styles. Header selection
        /// colors equal the normal ones so headers never look highlighted. Colors are copied rather
        /// than bound, so call this again after the theme changes.
        /// </summary>
        public void ApplyTheme()
        {
            BackgroundColor = Ui3Theme.Surface;
            GridColor = Ui3Theme.GridLine;
            ColumnHeadersDefaultCellStyle.BackColor = Ui3Theme.SurfaceSubtle;
            ColumnHeadersDefaultCellStyle.ForeColor = Ui3Theme.TextSecondary;
            ColumnHeadersDefaultCellStyle.SelectionBackColor = Ui3Theme.SurfaceSubtle;
            ColumnHeadersDefaultCellStyle.SelectionForeColor = Ui3Theme.TextSecondary;
            DefaultCellStyle.BackColor = Ui3Theme.Surface;
            DefaultCellStyle.ForeColor = Ui3Theme.TextPrimary;
            DefaultCellStyle.SelectionBackColor = Ui3Theme.GridSelectionBg;
            DefaultCellStyle.SelectionForeColor = Ui3Theme.TextPrimary;
            Invalidate();
        }

        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            // Header cells, with row or column index -1, and unmarked cells fall through to normal
            // painting.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                string colName = Columns[e.ColumnIndex].Name;
                // A Ui3PillStyle in the cell's Tag both marks the cell as a pill and sets its
                // colors. Cells in PillColumns without one use the neutral pill colors.
                Ui3PillStyle style = Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as Ui3PillStyle;
                if (style != null || PillColumns.Contains(colName))
                {
                    if (style == null) style = new Ui3PillStyle(Ui3Theme.NeutralPillBg, Ui3Theme.NeutralPillFg, Ui3Theme.Border);
                    // Paints only the cell background, using selection colors when the cell is
                    // selected, before the pill is drawn on top.
                    e.PaintBackground(e.CellBounds, true);
                    string text = e.FormattedValue == null ? "" : e.FormattedValue.ToString();
                    // A null or empty value leaves the cell blank but still gets the bottom
                    // separator.
                    if (!string.IsNullOrEmpty(text))
                    {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        using (Font f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                        {
                            Size sz = TextRenderer.MeasureText(e.Graphics, text, f, new Size(e.CellBounds.Width - 16, 26), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                            // Pill width is the text width plus 16, capped at the cell width minus
                            // 14, and at least 20. Height is the text height plus 6, capped at the
                            // cell height minus 4 but never under 24. In a 40 px row with text
                            // measuring 50 by 15, the pill is 66 by 24, starts 8 px in, and sits 8
                            // px down.
                            int w = Math.Min(e.CellBounds.Width - 14, sz.Width + 16);
                            int h = Math.Max(24, Math.Min(sz.Height + 6, e.CellBounds.Height - 4));
                            int x = e.CellBounds.X + 8;
                            int y = e.CellBounds.Y + (e.CellBounds.Height - h) / 2;
                            Rectangle pillRect = new Rectangle(x, y, Math.Max(20, w), h);
                            // A radius of half the height rounds the ends fully into a pill.
                            using (GraphicsPath path = Ui3Theme.CreateRoundedRect(pillRect, h / 2))
                            using (SolidBrush fill = new SolidBrush(style.BackColor))
                            using (Pen border = new Pen(style.BorderColor, 1f))
                            {
                                e.Graphics.FillPath(fill, path);
                                e.Graphics.DrawPath(border, path);
                            }
                            Rectangle textRect = new Rectangle(pillRect.X + 6, pillRect.Y, Math.Max(8, pillRect.Width - 12), pillRect.Height);
                            TextRenderer.DrawText(e.Graphics, text, f, textRect, style.ForeColor,
                                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                        }
                    }
                    // Because e.Handled skips the default painting, the horizontal grid line is
                    // drawn by hand along the bottom edge to match the other cells.
                    using (Pen sep = new Pen(GridColor, 1f))
                        e.Graphics.DrawLine(sep, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
                    e.Handled = true;
                    return;
                }
            }
            base.OnCellPainting(e);
        }
    }

    // =================================================
    //  UI3 BRAND LOGO — 42x42 rounded gradient with printer icon (or custom bitmap)
    // =================================================

    public class Ui3BrandLogoBox : Control
    {
        /// <summary>
        /// Owned by this control once passed to SetLogo. It is disposed when replaced or when the
        /// control is disposed.
        /// </summary>
        private Bitmap _customLogo;
        public bool HasCustomLogo { get { return _customLogo != null; } }

        public Ui3BrandLogoBox()
        {
            Size = new Size(42, 42);
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// The previous bitmap is disposed here, so a caller must not keep using it, nor dispose
        /// the new one while it is shown. Passing null returns to the default gradient tile.
        /// </summary>
        public void SetLogo(Bitmap logo)
        {
            if (_customLogo != null) { _customLogo.Dispose(); _customLogo = null; }
            _customLogo = logo;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (_customLogo != null) { _customLogo.Dispose(); _customLogo = null; } }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            Rectangle rect = new Rectangle(1, 1, Width - 2, Height - 2);
            // The tile is inset one pixel, and a control 4 px or smaller in either direction shows
            // nothing.
            if (rect.Width <= 2 || rect.Height <= 2) return;
            using (GraphicsPath path = Ui3Theme.CreateRoundedRect(rect, 11))
            {
                if (_customLogo != null)
                {
                    // Thin accent frame + white tile so transparent PNG corners never flash the canvas.
                    using (SolidBrush tile = new SolidBrush(Color.White))
                        g.FillPath(tile, path);
                    // Saving the state and clipping to the rounded path keeps the logo inside the
                    // corners. Restore drops the clip before the frame is stroked, so the border
                    // is not cut off.
                    GraphicsState state = g.Save();
                    g.SetClip(path);
                    Rectangle inner = new Rectangle(3, 3, Width - 6, Height - 6);
                    // The logo is fitted into a rectangle 3 px in from each edge, keeping its
                    // aspect ratio.
                    Rectangle fit = FitRect(_customLogo.Width, _customLogo.Height, inner);
                    g.DrawImage(_customLogo, fit);
                    g.Restore(state);
                    using (Pen border = new Pen(Color.FromArgb(56, 189, 248), 1.25f))
                        g.DrawPath(border, path);
                    return;
                }
                // Without a custom logo, a diagonal gradient fills the tile and a white printer
                // icon is drawn over it.
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(56, 189, 248), Color.FromArgb(37, 99, 235), 45f))
                    g.FillPath(brush, path);
                // Offsets and icon size scale from a 42 px design. At 42 by 42 the icon is 22 px
                // square at (10, 10), which centers it.
                float inset = Width * 10f / 42f;
                float ps = Math.Min(Width, Height) * 22f / 42f;
                Ui3IconPainter.DrawIcon(g, Ui3Icon.Printer,
                    new RectangleF(inset, Height * 10f / 42f, ps, ps), Color.White);
            }
        }

        /// <summary>
        /// Scales the source to the largest size that fits the target without distortion, then
        /// centers it. Zero or negative sizes return the target unchanged. A 200 by 100 image in a
        /// 36 by 36 box gives scale 0.18, a size of 36 by 18, and a placement 9 px down.
        /// </summary>
        public static Rectangle FitRect(int srcW, int srcH, Rectangle target)
        {
            if (srcW <= 0 || srcH <= 0 || target.Width <= 0 || target.Height <= 0)
                return target;
            double scale = Math.Min((double)target.Width / srcW, (double)target.Height / srcH);
            // Each side is at least 1 px, so a very thin image still draws.
            int w = Math.Max(1, (int)Math.Round(srcW * scale));
            int h = Math.Max(1, (int)Math.Round(srcH * scale));
            int x = target.X + (target.Width - w) / 2;
            int y = target.Y + (target.Height - h) / 2;
            return new Rectangle(x, y, w, h);
        }
    }
}
