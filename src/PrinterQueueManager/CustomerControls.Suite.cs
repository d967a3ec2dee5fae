/*
 * The two customer-window controls that the hub restyles through SuiteButtons: the printer list,
 * whose row buttons the hub draws with PaintRow, and the quick-tool tile, which the hub draws with
 * PaintTool. Outside the hub both paint themselves from IosTheme. The list draws each PrinterRow
 * with its brand tile (PrinterBrandBadge.DrawBrandTile), name, detail, status pill and driver
 * badge, ordered by Rank, and turns clicks into row events carrying the printer name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// Scrolling list of printers. A left click on a row raises RowClicked, a click on its purge or
    /// test button raises RowPurgeClicked or RowTestClicked, and a right click raises
    /// RowRightClicked with the point in list coordinates.
    /// </summary>
    public class IosPrinterList : ScrollableControl
    {
        /// <summary>
        /// Row events pass the printer name, not the row index, because SetRows re-sorts the rows
        /// and an index would then point at a different printer.
        /// </summary>
        public event Action<string> RowClicked;
        public event Action<string> RowPurgeClicked;
        public event Action<string> RowTestClicked;
        public event Action<string, Point> RowRightClicked;
        public string EmptyText { get; set; }
        List<PrinterRow> _rows = new List<PrinterRow>();
        /// <summary>
        /// Index of the row under the mouse, or -1 for none. SetRows and OnMouseLeave reset it, and
        /// OnPaint uses it to decide which row gets the hover fill and hover-state buttons.
        /// </summary>
        int _hover = -1;
        /// <summary>
        /// Button captions indexed like ButtonRect's which argument: 0 is purge, 1 is test.
        /// </summary>
        static readonly string[] ButtonTexts = { "ล้างคิว", "ทดสอบ" };

        public IosPrinterList()
        {
            EmptyText = "";
            AutoScroll = true;
            // ResizeRedraw matters here because ButtonRect anchors the buttons to the right edge,
            // so a width change moves them.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Every row has this one height, which lets RowRect and RowAt convert between index and y
        /// position by multiplying and dividing.
        /// </summary>
        int RowHeight { get { return IosTheme.Px(IosTheme.Compact ? 54 : 60); } }

        /// <summary>
        /// Replaces the rows, highest Rank first and then by name. A filtered list (search text
        /// given) starts from the top; a plain refresh keeps the scroll position.
        /// </summary>
        public void SetRows(List<PrinterRow> rows, bool filtered)
        {
            // A copy is sorted, so the caller's list keeps its own order. A null argument becomes
            // an empty list and shows EmptyText.
            List<PrinterRow> sorted = new List<PrinterRow>(rows ?? new List<PrinterRow>());
            sorted.Sort(delegate(PrinterRow a, PrinterRow b)
            {
                // Comparing b with a gives descending Rank. Ties fall back to a culture-aware,
                // case-insensitive name order, so ranks 5, 2, 2 with names "b" and "A" on the 2s
                // sort as 5, A, b.
                int c = b.Rank.CompareTo(a.Rank);
                return c != 0 ? c : String.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            _rows = sorted;
            _hover = -1;
            // Only the height is set, so the list scrolls vertically only; 10 rows of height 60
            // give a scroll range of 600.
            AutoScrollMinSize = new Size(0, _rows.Count * RowHeight);
            // A plain refresh skips this line and keeps the user's scroll offset.
            if (filtered) AutoScrollPosition = Point.Empty;
            Invalidate();
        }

        /// <summary>
        /// AutoScrollPosition.Y is zero or negative once scrolled, so adding it shifts rows up: row
        /// 2 at height 60, scrolled by 100, starts at y 20.
        /// </summary>
        Rectangle RowRect(int i) { return new Rectangle(0, AutoScrollPosition.Y + i * RowHeight, ClientSize.Width, RowHeight); }

        /// <summary>Purge (0) and test (1) buttons at the right end of a row.</summary>
        Rectangle ButtonRect(Rectangle row, int which)
        {
            int w = IosTheme.Px(64), h = IosTheme.Px(30), gap = IosTheme.Px(6);
            // Buttons are placed leftward from a 12-unit right margin: the test button (1) starts
            // at Right-12-w and the purge button (0) at Right-12-2w-gap, so purge sits left of
            // test with the gap between them.
            int x = row.Right - IosTheme.Px(12) - (2 - which) * w - (1 - which) * gap;
            return new Rectangle(x, row.Y + (row.Height - h) / 2, w, h);
        }

        int RowAt(Point p)
        {
            // This reverses RowRect: at height 60 and scroll -100, y 20 gives (20+100)/60 = 2. The
            // p.Y check is needed because integer division truncates toward zero, so y -30 with no
            // scroll would otherwise give row 0.
            int i = (p.Y - AutoScrollPosition.Y) / RowHeight;
            return p.Y >= 0 && i >= 0 && i < _rows.Count ? i : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = RowAt(e.Location);
            if (i != _hover) { _hover = i; Invalidate(); }
            // The hand cursor appears over the whole row, buttons included, and the default cursor
            // appears below the last row.
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The base call runs first, so ordinary MouseUp subscribers see the click before any
            // row event is raised.
            base.OnMouseUp(e);
            int i = RowAt(e.Location);
            if (i < 0) return;
            string name = _rows[i].Name;
            // A right click raises RowRightClicked anywhere in the row, buttons included. Middle
            // and other buttons raise nothing.
            if (e.Button == MouseButtons.Right) { if (RowRightClicked != null) RowRightClicked(name, e.Location); return; }
            if (e.Button != MouseButtons.Left) return;
            Rectangle row = RowRect(i);
            // The purge rectangle is tested before the test rectangle. A left click outside both
            // raises RowClicked.
            if (ButtonRect(row, 0).Contains(e.Location)) { if (RowPurgeClicked != null) RowPurgeClicked(name); }
            else if (ButtonRect(row, 1).Contains(e.Location)) { if (RowTestClicked != null) RowTestClicked(name); }
            else if (RowClicked != null) RowClicked(name);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(IosTheme.Surface);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // With no rows, EmptyText is drawn centred and word-wrapped. It defaults to "", so
            // nothing appears unless a caller sets it.
            if (_rows.Count == 0)
            {
                TextRenderer.DrawText(g, EmptyText, IosTheme.F(9.5f, false), ClientRectangle, IosTheme.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                return;
            }
            int pad = IosTheme.Px(14), tile = IosTheme.Px(38);
            TextFormatFlags one = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            for (int i = 0; i < _rows.Count; i++)
            {
                PrinterRow r = _rows[i];
                Rectangle row = RowRect(i);
                // Rows lying wholly outside the client area are skipped, so painting cost follows
                // the visible rows rather than the list length.
                if (row.Bottom < 0 || row.Top > ClientSize.Height) continue;
                // The hover fill is drawn only while the control is enabled.
                if (i == _hover && Enabled) using (var b = new SolidBrush(IosTheme.SurfaceHover)) g.FillRectangle(b, row);
                // A separator goes above each row except the first, starting past the brand tile
                // so it lines up with the text column.
                if (i > 0) using (var pen = new Pen(IosTheme.Separator)) g.DrawLine(pen, pad + tile + IosTheme.Px(12), row.Top, row.Right - pad, row.Top);

                PrinterBrandBadge.DrawBrandTile(g, new Rectangle(pad, row.Y + (row.Height - tile) / 2, tile, tile), r.BrandKey, r.PortKind, r.PillTone, r.IsVirtual);

                // Buttons first, so the pill and texts take the room left of them.
                int right = ButtonRect(row, 0).Left - IosTheme.Px(10);
                for (int k = 0; k < 2; k++)
                {
                    Rectangle br = ButtonRect(row, k);
                    // When SuiteButtons.PaintRow returns true it has drawn the button; otherwise
                    // the default capsule is drawn here. A button shows hover only when its row is
                    // hovered and the current mouse position is inside that button.
                    if (!SuiteButtons.PaintRow(this, g, br, ButtonTexts[k], i == _hover && br.Contains(PointToClient(MousePosition))))
                    {
                        using (GraphicsPath p = IosTheme.Round(br, br.Height / 2f))
                        {
                            using (var b = new SolidBrush(IosTheme.FieldBg)) g.FillPath(b, p);
                            using (var pen = new Pen(IosTheme.Separator)) g.DrawPath(pen, p);
                        }
                        TextRenderer.DrawText(g, ButtonTexts[k], IosTheme.F(8.5f, false), br, Enabled ? IosTheme.TextSecondary : IosTheme.TextMuted,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                    }
                }

                Font pf = IosTheme.F(8.5f, true);
                string pill = r.PillText ?? "";
                // The pill is its text width plus 18 units of padding. An empty PillText draws no
                // pill, but the 8-unit gap below is still reserved.
                int pw = pill.Length == 0 ? 0 : TextRenderer.MeasureText(g, pill, pf).Width + IosTheme.Px(18);
                int ph = IosTheme.Px(24);
                if (pw > 0) IosTheme.DrawPill(g, new Rectangle(right - pw, row.Y + (row.Height - ph) / 2, pw, ph), pill, r.PillTone, pf);
                right -= pw + IosTheme.Px(8);

                int x = pad + tile + IosTheme.Px(12);
                // The text column keeps a width of at least 10, even when the buttons and pill
                // leave no room.
                int tw = Math.Max(10, right - x);
                Font nf = IosTheme.F(10f, true), df = IosTheme.F(8.75f, false);
                // Measuring "Ag" gives each font's full line height, so the name and detail lines
                // are centred together as one block.
                int nh = TextRenderer.MeasureText(g, "Ag", nf).Height, dh = TextRenderer.MeasureText(g, "Ag", df).Height;
                int y = row.Y + (row.Height - nh - dh) / 2;
                // The default-printer marker is part of the name string, so EndEllipsis can cut it
                // off on a narrow row.
                string name = (r.Name ?? "") + (r.IsDefault ? "  ★ เครื่องหลัก" : "");
                TextRenderer.DrawText(g, name, nf, new Rectangle(x, y, tw, nh), Enabled ? IosTheme.TextPrimary : IosTheme.TextMuted, one);
                string detail = r.Detail ?? "";
                int dx = x;
                if (!String.IsNullOrEmpty(r.Badge))
                {
                    // The driver-origin badge leads the detail line in its tone colour.
                    int bw = TextRenderer.MeasureText(g, r.Badge, df).Width;
                    TextRenderer.DrawText(g, r.Badge, df, new Rectangle(dx, y + nh, Math.Min(bw, tw), dh), IosTheme.ToneText(r.BadgeTone), one);
                    dx += bw + IosTheme.Px(6);
                }
                // The detail text is drawn only if the badge left room, and it is clipped to the
                // end of the text column.
                if (dx < x + tw) TextRenderer.DrawText(g, detail, df, new Rectangle(dx, y + nh, x + tw - dx, dh), IosTheme.TextSecondary, one);
            }
        }
    }

    /// <summary>
    /// Square quick-tool tile: icon tile, title and subtitle, with a lock while the licence is
    /// missing. The hub restyles it through SuiteButtons.PaintTool.
    /// </summary>
    public class IosQuickToolTile : Control
    {
        /// <summary>
        /// _hover and _locked affect painting only. _tone is fixed at construction and gives the
        /// accent colour.
        /// </summary>
        bool _hover, _locked;
        readonly IosTone _tone;
        public string Subtitle { get; private set; }
        public Ui3Icon Icon { get; private set; }
        /// <summary>
        /// The setter repaints only when the value actually changes.
        /// </summary>
        public bool Locked { get { return _locked; } set { if (_locked != value) { _locked = value; Invalidate(); } } }

        public IosQuickToolTile(string title, string subtitle, Ui3Icon icon, IosTone tone)
        {
            Text = title; Subtitle = subtitle; Icon = icon; _tone = tone;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// Clearing to the parent's BackColor lets the rounded corners blend into the parent, with
        /// Canvas used when there is no parent.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent != null ? Parent.BackColor : IosTheme.Canvas); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // When the hub's PaintTool returns true it has drawn the whole tile, and the default
            // painting below is skipped.
            if (SuiteButtons.PaintTool(this, e.Graphics)) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the antialiased one-pixel border inside the control's
            // bounds.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            if (r.Width < 4 || r.Height < 4) return;
            Color accent = IosTheme.ToneColor(_tone);
            using (GraphicsPath p = IosTheme.Round(r, IosTheme.Px(13)))
            {
                using (var b = new SolidBrush(_hover && Enabled ? IosTheme.SurfaceHover : IosTheme.Surface)) g.FillPath(b, p);
                using (var pen = new Pen(_hover && Enabled ? accent : IosTheme.Separator)) g.DrawPath(pen, p);
            }
            int tile = IosTheme.Px(IosTheme.Compact ? 26 : 30);
            Font tf = IosTheme.F(9.25f, true), sf = IosTheme.F(7.75f, false);
            int th = TextRenderer.MeasureText(g, "Ag", tf).Height, sh = TextRenderer.MeasureText(g, "Ag", sf).Height;
            // The icon, a 4-unit gap and the two text lines are centred vertically, but the top
            // never goes above a 4-unit margin, so the text can overflow the bottom of a short
            // tile.
            int top = Math.Max(IosTheme.Px(4), (Height - tile - IosTheme.Px(4) - th - sh) / 2);
            // The icon tile turns gray when the tile is disabled or locked.
            IosTheme.DrawIconTile(g, new Rectangle((Width - tile) / 2, top, tile, tile), Enabled && !_locked ? accent : IosTheme.Gray, Icon);
            if (_locked)
            {
                int ls = IosTheme.Px(11);
                // The lock sits in the top-right corner, 8 units from each edge.
                IosTheme.DrawLock(g, new Rectangle(Width - ls - IosTheme.Px(8), IosTheme.Px(8), ls, ls), IosTheme.TextMuted);
            }
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            int y = top + tile + IosTheme.Px(4);
            TextRenderer.DrawText(g, Text, tf, new Rectangle(2, y, Width - 4, th), Enabled ? IosTheme.TextPrimary : IosTheme.TextMuted, flags);
            TextRenderer.DrawText(g, Subtitle, sf, new Rectangle(2, y + th, Width - 4, sh), IosTheme.TextMuted, flags);
        }
    }
}
